/*
 * Drives two coroutine runs against the live game window, each ending the application with an exit
 * code: 0 when the run finishes, 2 or 3 when something it needs never appears. Both wait on
 * real-time deadlines for objects reached through SiteBootstrap, so the waits keep counting even
 * if game time is paused. The credits run opens the panel, scrolls it to fixed fractions of its
 * scrollable height and captures each position, then returns to the globe for two more shots. The
 * decor run picks a chicken, submits decor.place commands around it and forces perch visits
 * through static overrides. It then captures chickens and birds on the items and writes a JSON
 * report before clearing those overrides.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>
    /// Screenshot runs that drive the real game window and quit with an exit code when done.
    /// </summary>
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        /// <summary>The Credits panel, scrolled through in steps, then the globe with and without it.</summary>
        private IEnumerator CreditsCapture(string folder)
        {
            var output = Path.Combine(folder, "credits");
            Directory.CreateDirectory(output);
            var shots = new CreditsScope { output = output };
            var bootstrap = GetComponent<SiteBootstrap>();
            // Waits up to 60 seconds for both the interface and the view's world, but only a
            // missing interface aborts, so the run goes on if the world alone never loaded.
            float timeout = Time.realtimeSinceStartup + 60;
            while ((bootstrap?.Interface == null || bootstrap.View?.World == null)
                   && Time.realtimeSinceStartup < timeout)
                yield return null;
            if (bootstrap?.Interface == null)
            {
                Debug.LogError("Window capture: no site interface for the Credits panel.");
                Application.Quit(2);
                yield break;
            }

            var home = bootstrap.Interface;
            home.CloseDialogsForTest();
            home.OpenCreditsFromOutside();
            // StepsBefore frames pass so the panel is built and laid out before its list and sizes
            // are read.
            for (int i = 0; i < StepsBefore; i++)
                yield return null;
            var scroll = home.CreditsList;
            if (scroll == null)
            {
                Debug.LogError("Window capture: the Credits panel did not open.");
                Application.Quit(3);
                yield break;
            }

            // The scrollable distance is content height minus viewport height, clamped at zero;
            // with 1200 pt of content in a 400 pt viewport it is 800, giving offsets 96, 360 and
            // 800 for the three fractions below.
            float extent = Mathf.Max(0f,
                scroll.contentContainer.layout.height - scroll.contentViewport.layout.height);
            Debug.Log($"Window capture: Credits panel with {scroll.Query<VisualElement>(null, "credits-entry").ToList().Count} entries, {extent:0} pt to scroll.");

            yield return shots.Shot("credits-top");
            foreach (var (name, fraction) in new[]
                     {
                         ("credits-models", 0.12f), ("credits-sounds", 0.45f), ("credits-end", 1f)
                     })
            {
                // Each offset is absolute rather than added to the last one, and six frames pass
                // so the scrolled layout is drawn before the capture.
                scroll.scrollOffset = new Vector2(0, extent * fraction);
                for (int i = 0; i < 6; i++)
                    yield return null;
                yield return shots.Shot(name);
            }

            home.CloseDialogsForTest();
            var director = bootstrap.Director;
            // Without a director the two globe shots are skipped and the run still exits with 0.
            if (director != null)
            {
                director.ReturnToGlobe();
                timeout = Time.realtimeSinceStartup + 30;
                // Waits until the director reports the globe, its cover is inactive and no travel
                // is running; after 30 seconds it stops waiting and captures whatever is shown,
                // after a further three-second pause.
                while (director.Current != Torlavex.Globe.GameDirector.Mode.Globe || director.Cover.Active || director.Traveling)
                {
                    if (Time.realtimeSinceStartup >= timeout)
                        break;
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(3);
                yield return shots.Shot("globe-no-credit-line");
                // The panel is reopened over the globe for the last shot and is still open when
                // the application quits.
                home.OpenCreditsFromOutside();
                for (int i = 0; i < StepsBefore; i++)
                    yield return null;
                yield return shots.Shot("globe-credits");
            }
            Application.Quit(0);
        }

        // rock-perch/: waits up to 120 s for a chicken perched on a shown rock, frames it close and
        // shoots it, then writes rock-perch.json with the heights behind its footing
        // (SiteAnimals.RockPerchProbe). Quits 0 with a probe, 2 without one.
        private IEnumerator RockPerchCapture(string folder)
        {
            var bootstrap = GetComponent<SiteBootstrap>();
            var output = Path.Combine(folder, "rock-perch");
            Directory.CreateDirectory(output);
            var animals = bootstrap != null ? bootstrap.Animals : null;
            List<(string, double)> probe = null;
            int chosen = -1;
            float deadline = Time.realtimeSinceStartup + 120f;
            while (probe == null && Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForSecondsRealtime(0.25f);
                var chickens = animals?.Scene?.Chickens;
                for (int k = 0; chickens != null && k < chickens.Length && probe == null; k++)
                    if (chickens[k].perched && (probe = animals.RockPerchProbe(k)) != null) chosen = k;
            }
            if (probe == null || bootstrap.CameraController == null)
            {
                Debug.LogError("Rock perch capture: no chicken perched on a rock after 120 s.");
                Application.Quit(2);
                yield break;
            }
            var state = animals.Scene.Chickens[chosen];
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(state.position.x, state.height, state.position.y), 4f, 0.35f, -1.2f);
            for (int i = 0; i < StepsBefore; i++) yield return null;
            yield return new WaitForEndOfFrame();
            SaveShot(output, "rock-perch.png");
            // NaN heights (a foot not standing, no drawn surface) are written as null.
            var report = new JObject { ["chicken"] = chosen };
            foreach (var (name, value) in probe)
                report[name] = double.IsNaN(value) ? JValue.CreateNull() : new JValue(System.Math.Round(value, 3));
            File.WriteAllText(Path.Combine(output, "rock-perch.json"), report.ToString());
            Application.Quit(0);
        }

        // pueo-perch/: what the Dev "Pueo perch now" button does (the pueo flies to the seated tree
        // nearest the view and sits there), with the view gliding to the tree. The hour, daylight
        // and wildlife time are stamped when the visit starts, when the owl lands (with a shot) and
        // when it leaves, in pueo-perch.json. Quits 0 when it landed on the tree, 1 when not, 2
        // when there is no tree to sit on.
        private IEnumerator PueoPerchCapture(string folder)
        {
            var bootstrap = GetComponent<SiteBootstrap>();
            var output = Path.Combine(folder, "pueo-perch");
            Directory.CreateDirectory(output);
            float deadline = Time.realtimeSinceStartup + 90f;
            while ((bootstrap?.Living?.WildlifeBuilds ?? 0) == 0 && Time.realtimeSinceStartup < deadline)
                yield return null;
            var living = bootstrap?.Living;
            var pick = living != null && bootstrap.Lighting != null && bootstrap.CameraController != null ? living.PueoPerchNow() : null;
            if (pick == null)
            {
                Debug.LogError("Pueo perch: no site, lighting, camera or tree to sit on after 90 s.");
                Application.Quit(2);
                yield break;
            }
            var pueo = new PueoInfo { named = pick.Value.plant.Id, info = new JObject(), lighting = bootstrap.Lighting, wildlife = living.Creatures };
            pueo.info["tree"] = pueo.named;
            pueo.info["height"] = living.PueoTrees.Where(pueo.IsNamed).Select(t => t.height).FirstOrDefault();
            bootstrap.CameraController.GlideTo(new Vector2(pick.Value.plant.WorldX, pick.Value.plant.WorldZ));
            pueo.Stamp("start");
            bool landed = false;
            deadline = Time.realtimeSinceStartup + 60f + bootstrap.Dev.PueoDevSit;
            while (Time.realtimeSinceStartup < deadline)
            {
                var visit = pueo.wildlife.OwlVisit;
                // The visit is over once it is cleared or its end has passed.
                if (landed && (!visit.HasValue || pueo.wildlife.Time > visit.Value.end))
                {
                    pueo.Stamp("left");
                    break;
                }
                if (!landed && visit.HasValue && pueo.wildlife.Time > visit.Value.Landed && living.PueoVisitId == pueo.named)
                {
                    landed = true;
                    pueo.Stamp("landed");
                    yield return new WaitForEndOfFrame();
                    SaveShot(output, "pueo-perch-landed.png");
                }
                yield return null;
            }
            pueo.info["landed"] = landed;
            File.WriteAllText(Path.Combine(output, "pueo-perch.json"), pueo.info.ToString());
            Application.Quit(landed ? 0 : 1);
        }

        // pueo-nearest/: frames the view at two places (where it starts, A, and by the seated tree
        // farthest from A, B), forces a pueo visit at each as "Pueo perch now" does, and checks that
        // the owl sits on the seated tree nearest the view (PueoScene.Check). Writes
        // pueo-nearest.json; quits 0 when every check passes, 1 when one fails, 2 without trees.
        private IEnumerator PueoNearestCapture(string folder)
        {
            var bootstrap = GetComponent<SiteBootstrap>();
            var scene = new PueoScene { bootstrap = bootstrap, output = Path.Combine(folder, "pueo-nearest"),
                results = new JArray(), passed = true, yaw = -1.2f };
            Directory.CreateDirectory(scene.output);
            float deadline = Time.realtimeSinceStartup + 90f;
            while ((bootstrap?.Living?.WildlifeBuilds ?? 0) == 0 && Time.realtimeSinceStartup < deadline)
                yield return null;
            scene.living = bootstrap?.Living;
            scene.controller = bootstrap?.CameraController;
            if (scene.living == null || scene.controller == null || SeatedPueo(scene.living) == 0)
            {
                Debug.LogError("Pueo nearest: no site, camera or seated pueo tree after 90 s.");
                Application.Quit(2);
                yield break;
            }
            scene.wildlife = scene.living.Creatures;
            scene.placeA = scene.controller.Target;
            scene.byDistanceToA = scene.DistanceToA;
            var far = scene.living.PueoTrees.Where(t => scene.living.PueoSeated(t.plant)).OrderByDescending(scene.byDistanceToA).First();
            foreach (var (label, place) in new[] { ("A", scene.placeA), ("B", TreePosition(far)) })
            {
                var (x, z) = SiteFrame.FromUnity(place);
                scene.controller.Frame(SiteFrame.ToUnity(x, bootstrap.GroundY(x, z), z), 40f, 0.5f, scene.yaw);
                yield return null;
                var look = scene.controller.Target;
                var expected = scene.Nearest(look, 70f);
                scene.living.PueoPerchNow();
                yield return scene.Check("nearest", label, look, expected);
            }
            File.WriteAllText(Path.Combine(scene.output, "pueo-nearest.json"),
                new JObject { ["passed"] = scene.passed, ["results"] = scene.results }.ToString());
            Application.Quit(scene.passed ? 0 : 1);
        }

        /// <summary>
        /// Places four decor items beside a chicken standing on open ground, then photographs the
        /// chickens and birds that perch on them and writes a summary of what was seen.
        /// </summary>
        private IEnumerator DecorPerchCapture(string folder)
        {
            var bootstrap = GetComponent<SiteBootstrap>();
            var output = Path.Combine(folder, "decor-perch");
            Directory.CreateDirectory(output);
            var camera = bootstrap != null ? bootstrap.CameraController : null;
            // The controller is looked up only when a camera exists, so the single null check
            // below covers all three.
            var controller = camera != null ? bootstrap.Controller : null;
            if (bootstrap == null || camera == null || controller == null)
            {
                Debug.LogError("Decor perch capture: no site, camera or controller.");
                Application.Quit(2);
                yield break;
            }
            // The placing, shooting and perch checks of PlacementScope.
            var decor = new PlacementScope { site = bootstrap.Site, bootstrap = bootstrap, camera = camera, output = output,
                placed = new List<(string, Vector2)>(), living = bootstrap.Living };

            // With -windowHideInterface the hover display and every UIDocument root are hidden, so
            // the shots show only the world.
            if (LaunchArguments.Has("-windowHideInterface"))
            {
                SiteController.HideHover = true;
                foreach (var document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                    if (document.rootVisualElement != null)
                        document.rootVisualElement.style.display = DisplayStyle.None;
            }

            var lighting = bootstrap.Lighting;
            if (lighting != null)
            {
                // Stopping the clock at hour 10.5 keeps the lighting identical in every shot of
                // the run.
                lighting.advanceTime = false;
                lighting.hour = 10.5f;
                lighting.Apply();
            }

            // With -windowDecorBefore the garden bench is put on the chicken's own spot instead of
            // 1.8 to the side, and the capture loop later only looks for a chicken inside the
            // items.
            bool before = LaunchArguments.Has("-windowDecorBefore");
            var items = new (string item, Vector2 offset, int yaw)[]
            {
                ("garden-bench", before ? Vector2.zero : new Vector2(1.8f, 0.3f), 90),
                ("low-stone-wall", new Vector2(-2f, 0f), 0),
                ("stone-bench", new Vector2(0f, 2.4f), 0),
                ("rest-platform", new Vector2(0f, -2.4f), 0),
            };
            var site = bootstrap.Site;
            float started = Time.realtimeSinceStartup;
            float deadline = started + 90f;
            int chosen = -1;
            // Checks every quarter second for up to 90 seconds; the first chicken in array order
            // that passes all tests is chosen.
            while (chosen < 0 && Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForSecondsRealtime(0.25f);
                var chickens = bootstrap.Animals?.Scene?.Chickens;
                if (chickens == null)
                    continue;
                // Ask for company at first, and settle for less as time goes on.
                float waited = Time.realtimeSinceStartup - started;
                // After 45 seconds of waiting the threshold is 1, so the chicken's IsNeighbor
                // count less one must be at least 1; after 60 seconds any chicken passing the
                // other tests will do.
                int company = waited < 30f ? 2 : waited < 60f ? 1 : 0;
                for (int k = 0; k < chickens.Length && chosen < 0; k++)
                {
                    var chicken = chickens[k];
                    var slot = new ChickenSlot { c = chicken, shots = decor };
                    // The chicken must be on foot (not perched, flapping, away or on a wall) and
                    // every one of the four items must pass FitsOffset at its offset from it.
                    if (!chicken.perched && !chicken.flapping && !chicken.away && !chicken.wall
                        && chickens.Count(slot.IsNeighbor) - 1 >= company
                        && items.All(item => slot.FitsOffset(item)))
                        chosen = k;
                }
            }
            if (chosen < 0)
            {
                Debug.LogError("Decor perch capture: no chicken on foot on open ground after 90 s.");
                Application.Quit(2);
                yield break;
            }

            var scene = decor.scene = bootstrap.Animals.Scene;
            Vector2 spot = scene.Chickens[chosen].position;
            var placed = decor.placed;
            foreach (var (item, offset, yaw) in items)
            {
                Vector2 at = spot + offset;
                var cell = decor.NearestCell(at);
                placed.Add((item, at));
                var place = new JObject();
                place["type"] = "decor.place";
                place["cell"] = cell.index;
                place["item"] = item;
                place["palette"] = 0;
                place["yaw"] = yaw;
                // Each item is given as a cell index plus its offset from that cell's x and z,
                // scaled by SearchRadius and rounded, so an offset of 0.5 along x is sent as
                // Mathf.RoundToInt(0.5 * SearchRadius).
                place["x"] = Mathf.RoundToInt((at.x - cell.x) * SearchRadius);
                place["z"] = Mathf.RoundToInt((at.y - cell.z) * SearchRadius);
                controller.Submit(place, null, false);
            }

            var space = DecorSpace.Active;
            deadline = Time.realtimeSinceStartup + 20f;
            // Waits up to 20 seconds for all four items; only an empty space aborts, so a partial
            // placement continues and the report's items field records how many arrived.
            while (space.Count < items.Length && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (space.Count == 0)
            {
                Debug.LogError("Decor perch capture: the items were not placed.");
                Application.Quit(2);
                yield break;
            }
            // The active space is replaced with a fresh one, while the local space still holds the
            // placed items for the inside checks below.
            if (before)
                DecorSpace.Active = new DecorSpace();

            // These static overrides stay set for the whole capture and are cleared just before
            // the successful exit; the early exits above return before they are set.
            ChickenPerchVisits.ChanceOverride = 1f;
            ChickenPerchVisits.CheckOverride = 4;
            // The camera is framed on a point 0.4 above the ground at the chosen spot, and every
            // perch shot is given this same point.
            var frameAt = decor.frameAt = SiteFrame.ToUnity(spot.x, bootstrap.GroundY(spot.x, spot.y) + 0.4f, spot.y);
            camera.Frame(frameAt, 7f, 0.5f, 0.6f);

            // The shots set is both the report's list of names and the guard that keeps each name
            // from being captured twice.
            var shots = new HashSet<string>();
            int frames = 0, framesInside = 0, birds = 0;
            var report = new JObject();
            report["before"] = before;
            report["items"] = space.Count;
            report["at"] = $"{spot.x:0.0},{spot.y:0.0}";
            var living = bootstrap.Living;
            deadline = Time.realtimeSinceStartup + 300f;
            while (Time.realtimeSinceStartup < deadline)
            {
                yield return null;
                frames++;
                birds = Mathf.Max(birds, living?.Creatures?.BirdCount ?? 0);

                for (int k = 0; k < scene.Chickens.Length; k++)
                {
                    var chicken = scene.Chickens[k];
                    // At most one chicken is counted per frame, so framesInside counts frames with
                    // a chicken inside an item, not chickens.
                    if (chicken.wall || chicken.flapping || !space.Inside(chicken.position, 0f, chicken.height, null))
                        continue;
                    framesInside++;
                    if (before && shots.Add("chicken-inside"))
                        yield return decor.ShootPair("chicken-inside",
                            SiteFrame.ToUnity(chicken.position.x,
                                bootstrap.GroundY(chicken.position.x, chicken.position.y) + 0.25f,
                                chicken.position.y), 2.4f);
                    break;
                }

                if (before)
                {
                    // In before mode the loop ends once a shot exists and the time left is under
                    // CelGoatModelYaw; otherwise it runs to the 300-second deadline.
                    if (shots.Count > 0 && Time.realtimeSinceStartup > deadline - CelGoatModelYaw)
                        break;
                    continue;
                }

                // Perches of items a chicken was already photographed on stay closed to the others.
                foreach (var body in space.Bodies)
                    if (shots.Contains("chicken-" + decor.NearestPlaced(body)))
                        foreach (var perch in body.Perches)
                            perch.Taken = true;

                for (int k = 0; k < scene.Chickens.Length; k++)
                {
                    var perch = scene.Visits.On(k);
                    // shots.Add rejects a name already present, so each item gets one chicken
                    // shot, from the first chicken found on it.
                    if (perch == null || !shots.Add("chicken-" + decor.NearestPlaced(perch.Owner)))
                        continue;
                    // Waits CarryToleranceDb seconds of real time before the shot, with the name
                    // already recorded even if the chicken leaves meanwhile.
                    float settle = Time.realtimeSinceStartup + CarryToleranceDb;
                    while (Time.realtimeSinceStartup < settle)
                        yield return null;
                    yield return decor.ShootPair("chicken-on-" + decor.NearestPlaced(perch.Owner),
                        perch.Top + Vector3.up * 0.2f, 2.4f);
                }

                // Iterates a copy of the bodies because the loop yields in the middle and the live
                // collection may change across those frames.
                foreach (var body in space.Bodies.ToList())
                {
                    if (shots.Contains("bird-" + decor.NearestPlaced(body)))
                        continue;
                    foreach (var perch in body.Perches)
                    {
                        // The bird is looked up again after a 0.4-second pause, so only a bird
                        // still on the perch is photographed.
                        if (!decor.RestingBirdAt(perch).HasValue)
                            continue;
                        float settle = Time.realtimeSinceStartup + 0.4f;
                        while (Time.realtimeSinceStartup < settle)
                            yield return null;
                        var bird = decor.RestingBirdAt(perch);
                        if (bird.HasValue)
                        {
                            shots.Add("bird-" + decor.NearestPlaced(body));
                            yield return decor.ShootPair("bird-on-" + decor.NearestPlaced(body),
                                bird.Value + Vector3.up * FlatEnough, 1.3f);
                            // One bird shot per item is enough, so the remaining perches of this
                            // body are skipped.
                            break;
                        }
                    }
                }

                // The run ends early once three chicken-perch shots and two bird-perch shots exist
                // and one of the birds was on the low stone wall.
                if (shots.Count(IsChickenPerch) >= 3 && shots.Count(IsBirdPerch) >= 2
                    && shots.Contains("bird-low-stone-wall"))
                    break;
            }

            // frames counts loop frames, and birds is the highest BirdCount seen in any frame.
            report["frames"] = frames;
            report["framesInside"] = framesInside;
            report["birds"] = birds;
            report["landings"] = scene.Visits.Landings;
            report["shots"] = new JArray(shots);
            File.WriteAllText(Path.Combine(output, "decor-perch.json"), report.ToString());
            Debug.Log("Decor perch capture: " + report.ToString(Formatting.None));
            // Clearing the overrides restores the normal perch-visit chance and check count for
            // any code still running before the quit.
            ChickenPerchVisits.ChanceOverride = null;
            ChickenPerchVisits.CheckOverride = null;
            Application.Quit(0);

            bool IsChickenPerch(string shot) => shot.StartsWith("chicken-");
            bool IsBirdPerch(string shot) => shot.StartsWith("bird-");
        }
    }
}
