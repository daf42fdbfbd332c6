#if UNITY_EDITOR || DEVELOPMENT_BUILD
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.UI;

namespace Torlavex.Play {
    public sealed partial class PlayerSelfTest : MonoBehaviour {
        // The Dogs button and its list: it shows with Dog Owner, adopts two dogs,
        // follows one of them and lets the other go.
        System.Collections.IEnumerator DogListTest() {
            hud = bootstrap.Interface;
            controller = bootstrap.Controller;
            var camera = bootstrap.CameraController;
            if (Torlavex.LaunchArguments.Value("-touchLayout") != null) {
                playTouch = true;
                yield return TouchLayoutForTutorials();
            }
            var layout = playTouch ? Torlavex.LaunchArguments.Value("-touchLayout") : "desktop";
            Debug.Log($"SelfTest: dog list, window {Screen.width}×{Screen.height}, {(playTouch ? $"taps on the {layout} layout" : "clicks")}.");
            Check(controller.DeveloperToolsEnabled,
                "the authority allows developer actions (the test adopts with God Mode)");
            if (!controller.DeveloperToolsEnabled) yield break;
            var captures = !Application.isBatchMode
                && Torlavex.LaunchArguments.Has("-selfTestCaptures");
            var cap = Torlavex.UI.DogAdoption.Cap(Torlavex.UI.DogAdoption.Load());
            var step = new DogsStep { test = this, captures = captures, layout = layout, controller = controller, hud = hud, cap = cap };
            // A picture, only with -selfTestCaptures and a visible window.
            IEnumerator Shot(string name) { if (captures) yield return SaveWindow($"dogs-{layout}-{name}"); }
            hud.ForceRefresh();
            yield return Frames(3);

            // Without Dog Owner the button is hidden; God Mode gives it.
            Check(hud.DogsButtonForTest != null, $"the {layout} layout has a Dogs button");
            if (hud.DogsButtonForTest == null) yield break;
            if (!hud.DogsOpenForTest)
                Check(!hud.DogsButtonShownForTest, "without Dog Owner the Dogs button is hidden");
            else
                Debug.Log("SelfTest: the player already has Dog Owner; the hidden check is skipped.");
            yield return GodModeForPouch(true);
            hud.ForceRefresh();
            yield return WaitFor(() => hud.DogsOpenForTest && hud.DogsButtonShownForTest, 5f);
            Check(hud.DogsOpenForTest && hud.DogsButtonShownForTest, "with Dog Owner (God Mode) the Dogs button shows");
            Check(hud.DogsCountForTest == step.dogsCount(),
                $"it says the property's dogs, \"{hud.DogsCountForTest}\" (the world: {step.dogsCount()})");

            // Without a dog the button opens the adoption screen directly.
            yield return Shot("0-button");
            if (step.dogs().Length == 0) {
                yield return step.pressDogs("the Dogs button, no dog here");
                Check(hud.DogsDialogOpen && !hud.DogListOpen,
                    "with no dog here the Dogs button opens the adoption screen directly");
                yield return Shot("0-adopt");
            }
            else {
                yield return step.pressDogs("the Dogs button, a dog here");
                Check(hud.DogListOpen && !hud.DogsDialogOpen,
                    $"with a dog here ({step.dogsCount()}) the Dogs button opens the list");
            }
            hud.CloseDialogsForTest();
            yield return Frames(3);

            // Koa and Lani, through the real request.
            foreach (var (breed, dogName) in new[] {
                    ("beagle", "Koa"), ("german-shepherd", "Lani"),
                })
            {
                if (step.dogs().Any(d => (string)d["name"] == dogName)) continue;
                var (accepted, _, message) = controller.Submit(new JObject {
                    ["type"] = "dogs.adopt", ["breed"] = breed, ["name"] = dogName,
                }, null, true);
                Check(accepted, $"{dogName} the {breed} can be adopted ({message ?? "accepted"})");
                yield return WaitFor(() => step.dogs().Any(d => (string)d["name"] == dogName), 10f);
                hud.ForceRefresh();
                yield return WaitFor(() => hud.DogsCountForTest == step.dogsCount(), 5f);
                Check(hud.DogsCountForTest == step.dogsCount(),
                    $"after {dogName}'s adoption the button says \"{hud.DogsCountForTest}\" (the world: {step.dogsCount()})");
            }
            var lani = step.lani = (string)step.dogs().FirstOrDefault(d => (string)d["name"] == "Lani")?["id"];
            var koa = step.koa = (string)step.dogs().FirstOrDefault(d => (string)d["name"] == "Koa")?["id"];
            Check(lani != null && koa != null && lani != koa, $"the world holds Koa ({koa ?? "none"}) and Lani ({lani ?? "none"})");
            if (lani == null || koa == null) yield break;
            yield return WaitFor(() => step.dogNode(lani) != null, 10f);
            Check(step.dogNode(lani) != null && step.dogNode(koa) != null, "both dogs are drawn");
            if (step.dogNode(lani) == null) yield break;
            // The button comes after the drawing: that updates it.
            hud.ForceRefresh();
            yield return Frames(3);
            yield return step.pressDogs("the Dogs button");
            Check(hud.DogListOpen, "the Dogs button opens \"Your dogs\" where dogs live");
            step.root = hud.InterfaceRoot;
            Check(step.rowName(koa) == "Koa" && step.rowName(lani) == "Lani",
                $"a row names each dog (\"{step.rowName(koa)}\", \"{step.rowName(lani)}\")");
            var herSite = bootstrap.Site?.siteId == "pacific-flight";
            var bridgeRows = step.root
                .Query<Label>(className: "dog-list-name").ToList()
                .Count(label => label.text == "Bridge");
            Check(bridgeRows == (herSite ? 1 : 0),
                $"Bridge has one row where she lives, as any dog (here: {herSite}, rows {bridgeRows})");
            Check(SiteAnimals.Active?.Dog == null, "no schedule Bridge is drawn beside the dogs");
            yield return Shot("1-list");
            var follow = step.root.Q<Button>($"dog-follow-{lani}");
            Check(follow != null && follow.enabledSelf && follow.text == "Follow",
                $"Lani's row has Follow (\"{follow?.text}\")");
            if (follow == null) yield break;
            // A tap pulls the button into view first, as any tap on a row does.
            step.root.Q<VisualElement>($"dog-row-{lani}")?.GetFirstAncestorOfType<ScrollView>()?.ScrollTo(follow);
            yield return Frames(3);

            var zoomBefore = camera.Distance;
            step.near = 13f;
            Check(zoomBefore > 2 * step.near, $"before Follow the camera is far from the field ({zoomBefore:0} m zoom)");
            if (playTouch) yield return TapInterface(follow, "Follow on Lani's row");
            else yield return ClickInterface(follow);
            yield return Frames(3);
            Check(!hud.DogListOpen, "Follow closes the list, so the field shows");
            Check(controller.SelectedAnimal == lani,
                $"Follow on Lani's row selects Lani ({controller.SelectedAnimal ?? "nothing"} selected; Koa is {koa})");
            Check(controller.FollowedAnimal == lani && camera.Following && camera.FollowName == "Lani",
                $"and follows her (followed {controller.FollowedAnimal ?? "none"}, the chip says \"{camera.FollowName}\")");
            var elapsed = 0f;
            while (elapsed < 6f && !(step.laniInView()
                    && camera.Distance < step.near && step.laniNear()))
            {
                yield return null;
                elapsed += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            }
            Check(step.laniInView(), $"the camera goes to Lani: she shows in the middle of the screen "
                + $"({elapsed:0.0} s of camera time, viewport {step.laniOnScreen().x:0.00}, "
                + $"{step.laniOnScreen().y:0.00})");
            Check(camera.Distance < step.near,
                $"and zooms in close enough to see her ({camera.Distance:0.0} m zoom, from {zoomBefore:0} m, "
                + $"goal {FootstepsWalkSeconds} m, {elapsed:0.0} s of camera time)");
            Check(step.laniNear(), $"and arrives beside her ({step.laniDistance():0.0} m from her, "
                + $"{camera.HeightAboveGround:0.0} m above ground, pitch {camera.Pitch:0.00})");
            var lanisObject = step.dogNode(lani);
            var lanisCamera = Camera.main;
            var lanisPoint = step.laniCentre();
            var lanisView = lanisCamera != null && lanisObject != null
                ? ShotRecord.Blocker(lanisCamera.transform.position, lanisPoint,
                    ShotRecord.SightOf(bootstrap, lanisCamera.transform.position, new[] { lanisPoint }, null, 0f))
                : "no camera or dog";
            Check(lanisView == null, $"Lani is not hidden from the follow camera ("
                + $"{lanisView ?? "clear"}, {camera.HeightAboveGround:0.0} m above ground, "
                + $"{step.laniDistance():0.0} m away)");
            if (lanisObject != null)
                ShotRecord.SetSubject("Lani", new[] { lanisObject.transform.position }, FootstepsWalkSeconds,
                    null, true, new[] { SwayCalmLevel, 0.6f });
            yield return Shot("2-followed");

            // The list shows who is followed.
            ShotRecord.Record();
            ShotRecord.ClearSubject();
            hud.OpenDogsEntry();
            yield return Frames(5);
            var following = step.root.Q<Button>($"dog-follow-{lani}");
            Check(following?.text == "Following" && following.ClassListContains("dog-list-following"),
                $"the list shows Lani followed (\"{following?.text}\")");
            Check(step.root.Q<Button>($"dog-follow-{koa}")?.text == "Follow", "Koa's row still offers Follow");
            hud.CloseDialogsForTest();
            controller.StopFollow();
            yield return Frames(3);

            // Letting Koa go: the question speaks of him or her as the dog is.
            var sexes = step.dogs().Select(d => (string)d["sex"]).ToArray();
            Check(sexes.All(sex => sex == "male" || sex == "female"),
                $"every dog has a sex ({string.Join(", ", sexes.Select(s => s ?? "none"))})");
            if (herSite)
                Check((string)step.dogs().FirstOrDefault(d => (string)d["name"] == "Bridge")?["sex"] == "female", "Bridge is female");
            var koaSex = (string)step.dogs().FirstOrDefault(d => (string)d["id"] == koa)?["sex"];
            yield return step.dismissKoa();
            Check(hud.DogDismissOpen, "Dismiss opens the question");
            var question = step.root.Q<Label>("dog-dismiss-text")?.text;
            Check(question == DogWords.DismissQuestion("Koa", koaSex)
                && question.StartsWith($"Koa was a good {(koaSex == "male" ? "boy, but he'll" : "girl, but she'll")}"),
                $"the question names Koa with {koaSex} words: \"{question}\"");
            var letGo = step.root.Q<Button>("dog-dismiss-go");
            var stay = step.root.Q<Button>("dog-dismiss-stay");
            Check(letGo?.text == (koaSex == "male" ? "Let him go" : "Let her go") && stay?.text == "Stay!",
                $"its buttons say \"{letGo?.text}\" and \"{stay?.text}\"");
            var list = step.root.Q<VisualElement>(className: "dog-list-dialog");
            Check(list != null && list.resolvedStyle.display == DisplayStyle.None,
                "Your dogs hides behind the dismiss question so nothing peeks through");
            var photo = step.root.Q<VisualElement>("dog-dismiss-photo");
            Check(photo != null && photo.resolvedStyle.backgroundImage.texture != null && photo.layout.height >= ShotPanSpeed,
                $"it shows Koa's picture large ({photo?.layout.width:0} × {photo?.layout.height:0} px)");
            yield return Shot("3-dismiss");
            if (stay == null || letGo == null) yield break;
            yield return step.press(stay, "Stay!", false);
            Check(!hud.DogDismissOpen && hud.DogListOpen, "Stay! closes the question and keeps the list");
            Check(list != null && list.resolvedStyle.display == DisplayStyle.Flex, "and shows Your dogs again");
            Check(step.dogs().Any(d => (string)d["id"] == koa), "and Koa stays");
            yield return step.dismissKoa();
            letGo = step.root.Q<Button>("dog-dismiss-go");
            Check(hud.DogDismissOpen && letGo != null, "Dismiss asks again");
            if (letGo == null) yield break;
            var countBefore = step.dogs().Length;
            yield return step.press(letGo, letGo.text, true);
            Check(!hud.DogDismissOpen && !hud.DogListOpen, "Let go closes the question and the list, so the field shows");
            yield return WaitFor(() => step.dogs().All(d => (string)d["id"] != koa), 10f);
            Check(step.dogs().All(d => (string)d["id"] != koa) && step.dogs().Length == countBefore - 1,
                $"the authority lets Koa go ({step.dogs().Length} dogs, from {countBefore})");
            var dogsView = step.dogsView = bootstrap.View?.AdoptedDogs;
            yield return WaitFor(() => step.leavingKoa() != null, 3f);

            // Koa's goodbye: barks, runs off and fades, in frame the whole way.
            Check(step.leavingKoa().HasValue, "the drawn Koa says goodbye instead of vanishing");
            var origin = step.leavingKoa()?.Item2 != null ? step.leavingKoa().Value.Item2.transform.position : Vector3.zero;
            Check(step.dogNode(koa) == null
                && dogsView?.Pick(new Ray(origin + Vector3.up * 5f, Vector3.down), 20f)?.Item1 != koa,
                "and is no dog of the field: it cannot be picked");
            var barkInFrame = false;
            var runInFrame = false;
            var fadeInFrame = false;
            var barkView = default(Vector3);
            var runView = default(Vector3);
            var fadeView = default(Vector3);
            var film = captures && Torlavex.LaunchArguments.Has("-dogDismissFilm");
            var filmFrame = 0;
            var nextFilm = 0f;
            var barks = 0;
            var ran = 0f;
            var lowestOpacity = 1f;
            var barked = false;
            var running = false;
            var fading = false;
            var simSeconds = 0f;
            var wallSeconds = 0f;
            while (step.leavingKoa() is { } goodbye && simSeconds < FootstepsWalkSeconds && wallSeconds < 45f) {
                barks = Mathf.Max(barks, goodbye.Item5);
                if (goodbye.Item2 != null)
                    ran = Mathf.Max(ran, Vector3.Distance(origin, goodbye.Item2.transform.position));
                lowestOpacity = Mathf.Min(lowestOpacity, goodbye.Item3);
                if (!barked && goodbye.Item5 >= 1) {
                    barked = true;
                    barkView = ViewportOf(goodbye.Item2);
                    barkInFrame = WellInView(barkView);
                    yield return Shot("4-goodbye-bark");
                }
                else if (!running && ran > 3.5f) {
                    running = true;
                    runView = ViewportOf(goodbye.Item2);
                    runInFrame = WellInView(runView);
                    yield return Shot("5-goodbye-run");
                }
                else if (!fading && goodbye.Item3 < 0.85f) {
                    fading = true;
                    fadeView = ViewportOf(goodbye.Item2);
                    fadeInFrame = WellInView(fadeView);
                    yield return Shot("5b-goodbye-fade");
                }
                else if (film && simSeconds >= nextFilm) {
                    nextFilm = simSeconds + 0.08f;
                    yield return Shot($"film-{filmFrame++:000}");
                }
                else yield return null;
                simSeconds += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                wallSeconds += Time.unscaledDeltaTime;
            }
            if (film)
                for (var extra = 0; extra < 6; extra++) {
                    yield return Shot($"film-{filmFrame++:000}");
                    yield return Frames(2);
                }
            Check(barkInFrame, $"Koa is in frame while barking (viewport {barkView.x:0.00}, {barkView.y:0.00})");
            Check(runInFrame, $"Koa is in frame while running off (viewport {runView.x:0.00}, {runView.y:0.00})");
            Check(fadeInFrame, $"Koa is in frame while fading out (viewport {fadeView.x:0.00}, {fadeView.y:0.00})");
            Check(barks == 2, $"Koa barks 2 times ({barks})");
            Check(ran >= 6f, $"runs off a distance ({ran:0.0} m)");
            Check(!step.leavingKoa().HasValue,
                $"and fades from view, then is gone ({simSeconds:0.0} s sim, {wallSeconds:0.0} s wall; opacity reached {lowestOpacity:0.00} while it showed)");
            yield return Shot("6-gone");

            // Lani stays, and Koa's place is free again.
            Check(step.dogs().Any(d => (string)d["id"] == lani), "Lani stays");
            hud.ForceRefresh();
            yield return WaitFor(() => hud.DogsCountForTest == step.dogsCount(), 5f);
            Check(hud.DogsCountForTest == step.dogsCount(),
                $"the button says \"{hud.DogsCountForTest}\" (the world: {step.dogsCount()})");
            hud.OpenDogsEntry();
            yield return Frames(5);
            Check(step.root.Q<VisualElement>($"dog-row-{koa}") == null && step.root.Q<VisualElement>($"dog-row-{lani}") != null,
                "the list has no Koa row, and Lani's");
            Check(step.root.Q<Button>("dog-list-adopt") != null, "and offers Adopt a dog: Koa's place is free");
            hud.CloseDialogsForTest();
            yield return Frames(3);
            yield return GodModeForPouch(false);
        }
    }
}
#endif
