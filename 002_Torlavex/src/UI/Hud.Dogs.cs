/*
 * Handles the Hud's dog features: it decides from skill progress and site and tutorial state
 * whether dogs can be adopted, keeps the LAND chip and the Frame5 dogs button in step with the
 * roster, and builds two dialogs. One is a roster list with follow and dismiss buttons; the other
 * is an adoption dialog with breed cards on desktop or a list plus dossier on touch, a name field
 * and an Adopt button. Adopting submits a "dogs.adopt" action, stores its id in dgPendingId and
 * listens on the session's ActionResolved until that id is answered. Fields such as dgSelected,
 * dgName, dgProblem, dgAdopt, dgCards and dgDossiers are filled by OpenDogs, cleared on close, and
 * read back by RefreshDogsDialog. Capture helpers set dgCaptureFake and dgCaptureName so that
 * counts, rosters and dialogs render with one dog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.UI.TechTree;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Membership in dialogs is checked as well as the field, so a dlDialog reference that is
        /// no longer among the open dialogs does not count as open.
        /// </summary>
        public bool DogListOpen => dlDialog != null && dialogs.Contains(dlDialog);
        /// <summary>
        /// Touch input with Frame5 uses the Frame5 button, and every other case uses the LAND chip;
        /// DogsCountForTest makes the same choice.
        /// </summary>
        public Button DogsButtonForTest => touchActive && Frame5 ? fr5Dogs : landDogs;
        public bool DogsButtonShownForTest
        {
            get
            {
                var b = DogsButtonForTest;
                // Counts as shown only when every check passes; of the ancestors, only the direct
                // parent is checked for the hidden class.
                return b != null
                    && !b.ClassListContains("hidden")
                    && b.panel != null
                    && b.resolvedStyle.display == DisplayStyle.Flex
                    && b.resolvedStyle.visibility == Visibility.Visible
                    && (b.parent == null || !b.parent.ClassListContains("hidden"));
            }
        }
        public string DogsCountForTest => (touchActive && Frame5 ? (TextElement)fr5DogsCount : landDogsCount)?.text;
        public bool DogsOpenForTest => DogsOpen();
        long DogTier()
        {
            // Returns tier 0 when there is no tree or the skill source is disabled.
            var src = SkillSource;
            var tree = src?.Tree;
            if (tree == null || !src.Enabled) return 0;
            var shown = ShownProgress(tree, src.Progress);
            // In god mode a GodValues entry for "dogs.breedTier" overrides the tier; otherwise the
            // tier is the effective value over the set of skills owned in the shown progress.
            return shown.GodMode && GameplayConfig.GodValues.TryGetValue("dogs.breedTier", out var god)
                ? god
                : SkillRules.Effective(tree, "dogs.breedTier", SkillRules.OwnSet(tree, shown));
        }
        bool DogsOpen()
        {
            // A null tutorial passes this check; only an unwon tutorial, or being outside site
            // mode, closes adoption.
            if (!SiteMode || TutorialNow is { Won: false }) return false;
            // Adoption is open when at least one breed is offered at the current tier.
            return DogAdoption.Open(DogAdoption.Load(), DogTier()).Count > 0;
        }
        int DogCount()
        {
            // A live roster with dogs always wins; an empty or missing array gives 1 when
            // dgCaptureFake is set, else 0.
            if (controller?.World?["dogs"] is JArray a && a.Count > 0) return a.Count;
            return dgCaptureFake ? 1 : 0;
        }
        /// <summary>
        /// The live roster; for screenshot captures without dogs, a single stand-in dog.
        /// </summary>
        JArray DogsHere()
        {
            // Uses the same order as DogCount so the count and the roster agree; with no dogs and
            // no capture flag it returns null, not an empty array.
            if (controller?.World?["dogs"] is JArray live && live.Count > 0) return live;
            if (!dgCaptureFake) return null;
            // The built dog takes the first configured breed's id, which is null when there are no
            // breeds.
            DogAdoption.Breed first = DogAdoption.Load().Breeds.FirstOrDefault();
            return new JArray(new JObject
            {
                ["id"] = "dog-1",
                ["breed"] = first?.Id,
                ["name"] = dgCaptureName ?? "Nalu",
            });
        }
        (int count, int cap) DogRoom()
        {
            var config = DogAdoption.Load();
            return (DogCount(), DogAdoption.Cap(config));
        }
        string DogsMenuLine()
        {
            var (count, cap) = DogRoom();
            // With zero dogs the menu line asks the player to adopt instead of showing a count
            // against the cap.
            return count == 0 ? "Adopt a dog" : DogAdoption.RoomText(count, cap);
        }
        /// <summary>
        /// The LAND chip, built once and hidden until dogs can be adopted.
        /// </summary>
        void BuildLandDogs(VisualElement row)
        {
            // Both elements are built hidden; RefreshLandDogs alone decides when they appear.
            landDogsDivider = Box(row, "land-dogs-divider");
            landDogsDivider.name = "land-dogs-divider";
            landDogs = Btn(row, "", OpenDogsEntry, "land-dogs");
            landDogs.name = "land-dogs";
            landDogs.tooltip = "See and follow your dogs, or adopt one.";
            var icon = VectorIcon.Dog(SolderaApproachMeters);
            icon.name = "land-dogs-icon";
            icon.StrokeToken = "text";
            // The icon and the count ignore picking, so clicks on them reach the chip button.
            icon.pickingMode = PickingMode.Ignore;
            landDogs.Add(icon);
            landDogsCount = Text(landDogs, "", "land-dogs-count", "w7", "tabular");
            landDogsCount.pickingMode = PickingMode.Ignore;
            Show(landDogsDivider, false);
            Show(landDogs, false);
            // Setting landDogsBuilt makes the next RefreshLandDogs run even if its key has not
            // changed.
            landDogsBuilt = true;
        }
        void RefreshLandDogs()
        {
            if (landDogs == null && fr5Dogs == null) return;
            var src = SkillSource;
            // The key covers every input that affects visibility and count text; a missing
            // Progress gives -1 rather than 0, so it differs from empty progress.
            var key = (src?.Tree, src?.Enabled ?? false, src?.Progress?.Owned.Count ?? -1, (int?)src?.Progress?.DevNodes?.Count ?? -1,
                src?.Progress?.GodMode ?? false, skPending.Count, dgCaptureFake, SiteMode,
                TutorialNow is { Won: false }, DogCount());
            // Skips all work when nothing in the key changed, unless the chip was just built.
            if (!landDogsBuilt && key == landDogsKey) return;
            // landDogsBuilt is a one-shot flag and is reset as soon as it has forced one refresh.
            landDogsBuilt = false;
            landDogsKey = key;
            var wanted = DogsOpen();
            if (landDogs != null) { Show(landDogs, wanted); Show(landDogsDivider, wanted); }
            // The Frame5 button is reapplied only when the wanted state differs from what it last
            // showed.
            if (fr5Dogs != null && wanted != fr5DogsShown) ApplyFrame5Dogs(wanted);
            // While dogs are unavailable the count text is left as it was.
            if (!wanted) return;
            var (count, cap) = DogRoom();
            var text = DogAdoption.RoomText(count, cap);
            if (landDogsCount != null && landDogsCount.text != text) landDogsCount.text = text;
            if (fr5DogsCount != null && fr5DogsCount.text != text) fr5DogsCount.text = text;
        }
        /// <summary>
        /// The Adopt action on the dog-owner skill's info panel, shown only while a dog can
        /// actually be adopted.
        /// </summary>
        void DogSkillButton(SkillNode node, bool owned)
        {
            // Adds nothing unless the node is "animals-dog-owner", it is owned and adoption is
            // open; the later cap check also hides it when the roster is full.
            if (node.Id != "animals-dog-owner" || !owned || !DogsOpen()) return;
            var (count, cap) = DogRoom();
            if (count >= cap) return;
            Btn(skInfoButton, "Adopt a dog", OpenDogs, "tt-unlock", "dogs-skill-adopt").name = "skills-adopt-dog";
        }
        List<(string Id, string Name, string Breed, string Portrait)> DogRoster()
            => DogAdoption.Roster(DogsHere(), DogAdoption.Load());
        /// <summary>
        /// With no dog yet it adopts straight away; once there are dogs the entry point is the
        /// roster, whose Adopt row leads to the adoption dialog itself.
        /// </summary>
        public void OpenDogsEntry()
        {
            // The capture dog counts as a roster entry, so capture mode opens the list here.
            if (DogRoster().Count > 0) OpenDogList();
            else OpenDogs();
        }
        /// <summary>
        /// The dogs you have, each with a portrait, a follow button and a dismiss button.
        /// </summary>
        public void OpenDogList()
        {
            // Opening twice does not stack dialogs: while a list is open this returns without
            // building.
            if (DogListOpen) return;
            var roster = DogRoster();
            var (count, cap) = DogRoom();
            // Touch here excludes tablet sizes, so tablets get the wide list; OpenDogs picks its
            // touch layout differently.
            var touch = touchActive && !TabletSizes;
            var box = Box(null, "help-dialog", "glass", "dog-list-dialog");
            box.EnableInClassList("dog-list-phone", touch);
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help" };
            dlDialog = dialog;
            // Only clears dlDialog if it still points at this dialog, so closing an older list
            // cannot unset a newer one.
            dialog.OnClose = () => { if (dlDialog == dialog) dlDialog = null; };
            DialogHeader(box, dialog, DogAdoption.CountText(count, cap).ToUpperInvariant(), "Your dogs");
            var rows = Box(DialogBody(box), "dog-list-rows");
            rows.name = "dog-list-rows";
            // The followed id is read once; the matching row is labelled "Following" and gets the
            // dog-list-following class.
            var following = controller?.FollowedAnimal;
            foreach (var (id, name, breed, portrait) in roster)
            {
                var row = Box(rows, "dog-list-row");
                row.name = "dog-row-" + id;
                var picture = Box(row, "dog-list-portrait");
                // Roster entries without a portrait skip the resource lookup; a missing texture
                // falls back to a paw icon, 24 on touch and 28 otherwise.
                var texture = portrait == null ? null : Resources.Load<Texture2D>("UI/Dogs/" + portrait);
                if (texture != null) picture.style.backgroundImage = texture;
                else
                {
                    picture.AddToClassList("dog-portrait-none");
                    picture.Add(VectorIcon.Paw(touch ? 24 : 28));
                }
                var text = Box(row, "dog-list-text");
                Text(text, name, "dog-list-name", "w7");
                if (!string.IsNullOrEmpty(breed)) Text(text, breed, "dog-list-breed");

                var isFollowed = following == id;
                var buttons = Box(row, "dog-list-buttons");
                var follow = Btn(buttons, isFollowed ? "Following" : "Follow", () => FollowDog(id),
                    "dialog-button", "dog-list-follow");
                follow.name = "dog-follow-" + id;
                follow.EnableInClassList("dog-list-following", isFollowed);
                Btn(buttons, "Dismiss", () => AskDismissDog(id), "dialog-button", "dog-list-dismiss").name = "dog-dismiss-" + id;
            }
            // The Adopt footer appears only below the cap, for example 1 dog with cap 2, and it
            // closes the list before opening the adoption dialog.
            if (count < cap)
            {
                var foot = Box(box, "dialog-actions");
                Btn(foot, "Adopt a dog", () => { CloseDialog(dialog); OpenDogs(); }, "dialog-button", "dog-list-adopt").name = "dog-list-adopt";
            }
            OpenDialog(dialog, SurfaceScope.Site);
        }
        void FollowDog(string id)
        {
            // Following closes the list first, then hands the id to the controller.
            if (dlDialog != null) CloseDialog(dlDialog);
            controller?.FollowAnimal(id);
        }

        public void OpenDogs()
        {
            // Guards against a second adoption dialog while one is open.
            if (DogsDialogOpen) return;
            var breeds = DogAdoption.Open(DogAdoption.Load(), DogTier());
            var (count, cap) = DogRoom();
            // When full, the dialog shows the "dogs-full" problem, omits the name field and Adopt
            // button, labels cancel "Close", and cards ignore clicks.
            var full = count >= cap;
            var box = Box(null, "help-dialog", "glass", "dogs-dialog");
            // Phone and tablet layouts pick from a list with one dossier shown at a time.
            var touch = PhoneLayout || TabletLayout;
            box.EnableInClassList("dogs-phone", touch);
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help" };
            dgDialog = dialog;
            // Clearing these references makes refreshes and problem reports skip the closed
            // dialog's elements; dgSelected survives, so reopening keeps the last breed if it is
            // still offered.
            dialog.OnClose = () =>
            {
                if (dgDialog == dialog) dgDialog = null;
                dgName = null; dgProblem = null; dgAdopt = null;
                dgCards.Clear(); dgDossiers.Clear(); dgPendingId = null;
            };

            DialogHeader(box, dialog, DogAdoption.CountText(count, cap).ToUpperInvariant(), "Adopt a dog");
            var body = DialogBody(box);
            if (full) Text(body, GameText.Problem("dogs-full"), "dialog-text", "dogs-lead").name = "dogs-full";
            else if (!touch) Text(body, "Choose a dog. It lives on your property and roams near its home.",
                "dialog-text", "dogs-lead");
            // Both maps are emptied before building, so they hold only this dialog's elements.
            dgCards.Clear();
            dgDossiers.Clear();
            if (touch) DogsPicker(body, breeds);
            else
            {
                var cards = Box(body, "dogs-cards");
                cards.name = "dogs-cards";
                foreach (var breed in breeds) DogCard(cards, breed, full);
            }
            var foot = touch ? Box(box, "dogs-foot") : body;
            if (!full)
            {
                var row = Box(foot, "dogs-name-row");
                Text(row, "Name your dog", "feedback-label", "dogs-name-label");
                // Existing dog names, or null when there are none, and the current count are
                // handed to SuggestName for the starting value.
                var taken = DogsHere()?.OfType<JObject>().Select(d => (string)d["name"]);
                dgName = new TextField { maxLength = SbStorageDefault, value = DogAdoption.SuggestName(taken, count) };
                dgName.name = "dogs-name";
                dgName.AddToClassList("feedback-input");
                dgName.AddToClassList("dogs-name");
                // Any edit clears a shown problem; the refresh then sets the name problem again if
                // the new text is still rejected.
                dgName.RegisterValueChangedCallback(_ => { if (dgProblem != null) dgProblem.text = ""; RefreshDogsDialog(); });
                row.Add(dgName);
            }
            // Touch puts the actions in the foot and the problem line under the box; desktop puts
            // the actions under the box and the problem in the body.
            var actions = Box(touch ? foot : box, "dialog-actions");
            dgProblem = Text(touch ? box : body, "", "dogs-problem");
            dgProblem.name = "dogs-problem";
            Btn(actions, full ? "Close" : RazeCancelLabel, () => CloseDialog(dialog), "dialog-button", "dogs-cancel").name = "dogs-cancel";
            if (!full)
            {
                dgAdopt = Btn(actions, "Adopt", AdoptSelectedDog, "dialog-button", "primary-button", "dogs-adopt");
                dgAdopt.name = "dogs-adopt";
            }
            // A selection that is no longer offered is dropped; touch layouts preselect the first breed.
            if (dgSelected != null && breeds.All(b => b.Id != dgSelected)) dgSelected = null;
            if (touch && dgSelected == null) dgSelected = breeds.FirstOrDefault()?.Id;
            // Refreshing before opening sets the selected class, the Adopt button state and the
            // hidden empty problem line.
            RefreshDogsDialog();
            OpenDialog(dialog, SurfaceScope.Site);
        }
        void DogCard(VisualElement parent, DogAdoption.Breed breed, bool full)
        {
            var card = new Button(() =>
            {
                // Clicks are ignored while full or while an adoption is waiting for its answer.
                if (full || dgPendingId != null) return;
                dgSelected = breed.Id;
                RefreshDogsDialog();
            }) { text = "" };
            card.AddToClassList("dog-card");
            card.name = "dog-card-" + breed.Id;
            parent.Add(card);
            DogPortrait(card, breed, "dog-portrait");
            Text(card, breed.Name, "dog-name", "w7");
            Text(card, DogAdoption.Size(breed), "dog-size");
            Text(card, breed.Blurb ?? "", "dog-blurb");
            DogHelps(card, breed);
            DogWatch(card, breed);
            // Registering the card lets RefreshDogsDialog toggle its "selected" class.
            dgCards[breed.Id] = card;
        }
        // The breed's portrait when there is one; otherwise the frame is marked as having none.
        static VisualElement DogPortrait(VisualElement parent, DogAdoption.Breed breed, params string[] classes)
        {
            var frame = Box(parent, classes);
            // Looks up the texture by breed id under UI/Dogs, whereas roster rows use each entry's
            // own portrait field.
            var texture = Resources.Load<Texture2D>("UI/Dogs/" + breed.Id);
            if (texture != null) frame.style.backgroundImage = texture;
            else frame.AddToClassList("dog-portrait-none");
            return frame;
        }
        static void DogHelps(VisualElement parent, DogAdoption.Breed breed)
        {
            Text(parent, "Helps with", "dog-section", "w6");
            // Shows the circle description and then the raw number, so a Circle of 3 reads as
            // Circle(3) followed by ", 3 hexes".
            DogTrait(parent, "Roams", $"{DogAdoption.Circle(breed.Circle)}, {breed.Circle} hexes");
            DogTrait(parent, "Goats", DogAdoption.Level(breed.Goats));
            DogTrait(parent, "Pigs", DogAdoption.PigLevel(breed.Pigs));
        }
        static void DogWatch(VisualElement parent, DogAdoption.Breed breed)
        {
            Text(parent, "Watch out for", "dog-section", "w6");
            DogTrait(parent, "Digs", DogAdoption.Level(breed.Dig));
            DogTrait(parent, "Chases birds", DogAdoption.Level(breed.Birds));
        }
        // Touch layout: a list of breeds, with the dossier of the selected one shown beside it.
        void DogsPicker(VisualElement body, List<DogAdoption.Breed> breeds)
        {
            var picker = Box(body, "dogs-pick");
            // Reuses the name "dogs-cards" so both layouts expose the same element name.
            picker.name = "dogs-cards";
            var list = Box(picker, "dogs-list");
            var briefs = Box(picker, "dogs-dossiers");
            foreach (var breed in breeds)
            {
                var row = new Button(() =>
                {
                    // Unlike desktop cards, rows do not check full, because a full dialog has no
                    // Adopt button to use the selection.
                    if (dgPendingId != null) return;
                    dgSelected = breed.Id;
                    RefreshDogsDialog();
                }) { text = "" };
                row.AddToClassList("dog-row");
                row.name = "dog-card-" + breed.Id;
                list.Add(row);
                DogPortrait(row, breed, "dog-row-portrait");
                Text(row, breed.Name, "dog-row-name", "w7");
                dgCards[breed.Id] = row;
                var dossier = Box(briefs, "dog-dossier");
                dossier.name = "dog-dossier-" + breed.Id;
                var top = Box(dossier, "dog-dossier-top");
                DogPortrait(top, breed, "dog-portrait", "dog-dossier-portrait");
                var words = Box(top, "dog-dossier-words");
                Text(words, breed.Name, "dog-name", "w7");
                Text(words, DogAdoption.Size(breed), "dog-size");
                Text(words, breed.Blurb ?? "", "dog-blurb");
                var traits = Box(dossier, "dog-dossier-traits");
                DogHelps(Box(traits, "dog-dossier-group", "dog-dossier-helps"), breed);
                DogWatch(Box(traits, "dog-dossier-group"), breed);
                // Row and dossier share the breed id as key, so the refresh can show only the
                // selected dossier.
                dgDossiers[breed.Id] = dossier;
            }
        }
        static void DogTrait(VisualElement card, string what, string level)
        {
            var row = Box(card, "dog-trait");
            Text(row, what, "dog-trait-name");
            Text(row, level, "dog-trait-level", "w6");
        }
        void RefreshDogsDialog()
        {
            // Returns when neither the open check nor the stored dialog shows an adoption dialog.
            if (!DogsDialogOpen && dgDialog == null) return;
            foreach (var (id, card) in dgCards) card.EnableInClassList("selected", id == dgSelected);
            foreach (var (id, dossier) in dgDossiers) Show(dossier, id == dgSelected);
            var name = dgName == null ? null : DogAdoption.Name(dgName.value);
            // Name returns null for text it rejects; the problem is set only for non-blank text,
            // so an empty field just disables Adopt.
            if (dgName != null && name == null && !string.IsNullOrWhiteSpace(dgName.value) && dgProblem != null)
                dgProblem.text = GameText.Problem("dogs-name");
            if (dgAdopt != null)
            {
                // Adopt needs a chosen breed, an accepted name and no answer pending; while
                // pending the label reads "Adopting…".
                dgAdopt.SetEnabled(dgSelected != null && name != null && dgPendingId == null);
                var label = dgPendingId != null ? "Adopting…" : "Adopt";
                if (dgAdopt.text != label) dgAdopt.text = label;
            }
            // The problem line is visible only while it has text.
            if (dgProblem != null) Show(dgProblem, !string.IsNullOrEmpty(dgProblem.text));
        }
        void ShowDogsProblem(string text)
        {
            // With no problem element the message goes to the controller's general report instead.
            if (dgProblem == null) { controller.ReportProblem(text); return; }
            dgProblem.text = text;
            RefreshDogsDialog();
        }
        void AdoptSelectedDog()
        {
            // Rejects a second submit while one is pending, or when no breed or field exists.
            if (dgSelected == null || dgName == null || dgPendingId != null) return;
            var name = DogAdoption.Name(dgName.value);
            // The name is checked again at submit time and a rejection is reported in the dialog.
            if (name == null) { ShowDogsProblem(GameText.Problem("dogs-name")); return; }
            var session = controller.Session;
            var (sent, id, reason) = controller.Submit(new JObject
            {
                ["type"] = "dogs.adopt", ["breed"] = dgSelected, ["name"] = name,
            }, null, true);
            // A send failure, a missing id or a missing session all report the returned reason and
            // leave nothing pending.
            if (!sent || id == null || session == null) { ShowDogsProblem(GameText.Problem(reason)); return; }
            dgPendingId = id;
            // Removes any earlier handler before adding this one, so only one listener is attached
            // at a time.
            UnbindDogAdoption();
            Action<JObject, bool, string> answered = null;
            answered = (action, ok, why) =>
            {
                // Resolutions of other actions are ignored; on a match the handler unsubscribes
                // before handling the answer.
                if ((string)action["id"] != id) return;
                UnbindDogAdoption();
                DogAdoptAnswered(name, ok, why);
            };
            // Session and delegate are kept so UnbindDogAdoption can remove exactly this handler.
            dgSession = session;
            dgAnswered = answered;
            session.ActionResolved += answered;
            RefreshDogsDialog();
        }
        void UnbindDogAdoption()
        {
            // Unsubscribes only when both are known, then forgets both.
            if (dgSession != null && dgAnswered != null) dgSession.ActionResolved -= dgAnswered;
            dgSession = null;
            dgAnswered = null;
        }
        static string DogArrivingText(string name) => name + " is on the way.";
        void DogAdoptAnswered(string name, bool accepted, string reason)
        {
            // Pending is cleared on both outcomes, so after a rejection Adopt becomes usable
            // again.
            dgPendingId = null;
            if (accepted)
            {
                // On acceptance the dialog closes, the selection resets, a three-second toast
                // names the dog, and dirty is set.
                if (dgDialog != null) CloseDialog(dgDialog);
                dgSelected = null;
                Toast.Show(DogArrivingText(name), 3f, null);
                dirty = true;
                return;
            }
            // A rejection shows its reason only if the dialog is still open; the refresh restores
            // the Adopt label.
            if (dgDialog != null) ShowDogsProblem(GameText.Problem(reason));
            RefreshDogsDialog();
        }
        // Screenshot flows. longName fills the name field to its limit; dgCaptureFake stands in a dog.
        static string DogsCaptureLongName => new('W', SbStorageDefault);
        void DogsCaptureAdopt(bool longName = false)
        {
            dgCaptureName = longName ? DogsCaptureLongName : null;
            dgCaptureFake = true;
            // Preselects the first open breed before OpenDogs, so the offered-breed check keeps
            // it.
            dgSelected = DogAdoption.Open(DogAdoption.Load(), DogTier()).FirstOrDefault()?.Id;
            OpenDogs();
            // The name is set after the dialog exists, using the long name or "Koa".
            if (dgName != null) dgName.value = dgCaptureName ?? "Koa";
            RefreshDogsDialog();
        }
        void DogsCaptureList(bool longName = false)
        {
            dgCaptureName = longName ? DogsCaptureLongName : null;
            dgCaptureFake = true;
            OpenDogList();
        }
        void DogsCaptureHome()
        {
            Toast.Show(DogArrivingText(DogsCaptureLongName), 3f, null);
        }
        void DogsCaptureSkill(bool touch)
        {
            dgCaptureFake = true;
            // Touch opens skills through the capture path; otherwise the panel is toggled only
            // when closed.
            if (touch) OpenSkillsForCapture();
            else if (!SkillsOpen) ToggleSkills(false);
            var tree = SkillSource?.Tree;
            // Returns without selecting anything when the tree lacks the dog-owner node.
            if (tree == null || !tree.ById.TryGetValue("animals-dog-owner", out var node)) return;
            skBranch = node.Branch;
            skSelected = node.Id;
            skSignature = null;
            RefreshSkills();
        }
        void DogsCaptureButton()
        {
            dgCaptureFake = true;
            // With the flag set, DogCount reports 1, so the refresh shows the chip and its count.
            RefreshNowForTest();
        }
        public bool FailureNoticeVisible =>
            failureNotice != null && !failureNotice.ClassListContains("hidden");
        public string FailureNoticeText =>
            FailureNoticeVisible ? failureNoticeText.text : "";
        public VisualElement FailureNoticeElement => failureNotice;
    }
}
