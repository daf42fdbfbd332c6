/*
 * Draws one focus ring on the top layer that follows the focused control, finds the deepest
 * visible element under a point, runs the ask-then-release flow for a dog, and mounts or opens the
 * Dog Lab panel. UpdateFocusRing climbs from the focused element to a known control and asks
 * FocusOutline for its style, hiding the ring whenever any check fails. AskDismissDog hides an
 * open Dogs List behind its own dialog. Choosing to let go hands off to LetDogGo, which records
 * the id in a per-site pending set and either releases at once or polls until the camera frames
 * the dog. OpenDogLab keeps the breed selection but resets every other stage setting on each open,
 * and DogLabClosed clears the drag and view state.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // Keyboard-focus ring: one ring on the top layer that traces the focused control,
        // styled per surface by FocusOutline.
        private void UpdateFocusRing()
        {
            // Focus often lands on an inner child of a composite field, so the loop climbs to the
            // nearest recognised control type; if none is found, control ends as null and the ring
            // hides.
            var control = root.panel?.focusController?.focusedElement as VisualElement;
            while (control != null && !(control is Button || control is TextField || control is IntegerField
                || control is DropdownField || control is Toggle || control is Slider))
            {
                control = control.parent;
            }
            // A control no longer attached to a panel gets no outline, which hides the ring.
            var outline = control?.panel == null ? null : FocusOutline(control);
            // The ring shows when focusRingOn is set or the surface's outline is an always-on one,
            // and only if every ancestor is displayed and visible.
            if (outline == null || !(focusRingOn || outline.Value.always) || !Displayed(control))
            {
                Show(focusRing, false);
                return;
            }
            // A field's ring traces its input shell; a button is traced by its own box.
            VisualElement box = control is Button ? control : (control.Q(null, "unity-base-field__input") ?? control);
            Rect cell = box.worldBound;
            // worldBound is NaN before the first layout, and a zero width leaves nothing to trace.
            if (float.IsNaN(cell.width) || cell.width <= 0f)
            {
                Show(focusRing, false);
                return;
            }
            // A scrolled-past control is still the focus target, but a ring at its old spot
            // floats over another row.
            for (VisualElement parent = control.parent; parent != null; parent = parent.parent)
            {
                // Every enclosing ScrollView is checked, not only the nearest, so an outer scroll
                // that clips the control also hides the ring.
                if (parent is ScrollView scroll && !scroll.contentViewport.worldBound.Overlaps(cell))
                {
                    Show(focusRing, false);
                    return;
                }
            }
            // The ring's left, top, width and height are set in root's local space.
            Rect local = root.WorldToLocal(cell);
            // Worked example: offset 3 and width 3 give o = 6, so a 100x40 box at (10,20) gets a
            // ring at (4,14) sized 112x52, and each corner radius grows by 6 so the ring stays
            // concentric with the box.
            float o = outline.Value.offset + outline.Value.width;
            focusRing.style.left = local.x - o;
            focusRing.style.top = local.y - o;
            focusRing.style.width = local.width + 2 * o;
            focusRing.style.height = local.height + 2 * o;
            focusRing.style.borderTopWidth = focusRing.style.borderRightWidth =
                focusRing.style.borderBottomWidth = focusRing.style.borderLeftWidth = outline.Value.width;
            focusRing.style.borderTopColor = focusRing.style.borderRightColor =
                focusRing.style.borderBottomColor = focusRing.style.borderLeftColor = outline.Value.color;
            focusRing.style.borderTopLeftRadius = focusRing.style.borderTopRightRadius =
                focusRing.style.borderBottomRightRadius = focusRing.style.borderBottomLeftRadius =
                    Mathf.Max(0f, box.resolvedStyle.borderTopLeftRadius + o);
            Show(focusRing, true);
            // The ring must sit above everything else on the top layer.
            if (topLayer.IndexOf(focusRing) != topLayer.childCount - 1)
            {
                focusRing.BringToFront();
            }
        }

        /// <summary>The surface's outline: color, width, outward offset, and whether it
        /// shows without keyboard focus.</summary>
        private static (Color color, float width, float offset, bool always)? FocusOutline(VisualElement control)
        {
            // The climb starts at the control itself, so a control that carries sb-dialog counts
            // as being in a dialog.
            bool inDialog = false;
            for (VisualElement parent = control; parent != null; parent = parent.parent)
            {
                if (parent.ClassListContains("sb-dialog"))
                {
                    inDialog = true;
                    break;
                }
            }
            bool isField = control is TextField || control is IntegerField;
            // The dialog style is checked first, so buttons inside a dialog take the dialog style,
            // and text and integer fields there show their ring without keyboard focus.
            if (inDialog)
            {
                return Outline(new Color32(56, 111, 136, 255), 3f, 2f, isField); // #386f88
            }
            if (control is Button)
            {
                // Only a pouch card whose direct parent is a species group gets this style; every
                // other button takes the default button ring with offset 3.
                if (control.ClassListContains("pouch-card") && control.parent?.ClassListContains("species-group") == true)
                {
                    return Outline(new Color32(90, 148, 181, 255), 3f, 2f, false); // #5a94b5
                }
                return Outline(new Color32(242, 198, 95, 255), 3f, 3f, false); // #f2c65f
            }
            // Dropdowns, toggles, sliders and fields outside dialogs land here with width 2 and
            // offset 0, and only TextField and IntegerField are always shown.
            return Outline(new Color32(0, 95, 204, 255), 2f, 0f, isField); // #005fcc, text entry
        }

        private static (Color, float, float, bool) Outline(Color color, float width, float offset, bool always)
        {
            return (color, width, offset, always);
        }

        /// <summary>
        /// Any ancestor with display None or visibility Hidden makes the element count as not
        /// displayed.
        /// </summary>
        private static bool Displayed(VisualElement element)
        {
            for (; element != null; element = element.parent)
            {
                if (element.resolvedStyle.display == DisplayStyle.None ||
                    element.resolvedStyle.visibility == Visibility.Hidden)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Depth-first hit test that tries the last child first, so the topmost painted element
        /// wins. It skips the ring, tooltip and halos, ignores pickingMode, and returns null when
        /// nothing is hit. An element tagged interface-layer is never returned itself; only its
        /// descendants can be hit.
        /// </summary>
        private UnityEngine.UIElements.VisualElement PickAny(VisualElement element, UnityEngine.Vector2 point)
        {
            if (element == tooltipLabel || element == focusRing || element is TutorialHalo)
            {
                return null;
            }
            // A hidden or out-of-bounds element prunes its whole subtree, even when a child
            // overflows its bounds.
            if (element.resolvedStyle.display == DisplayStyle.None ||
                element.resolvedStyle.visibility == Visibility.Hidden ||
                !element.worldBound.Contains(point))
            {
                return null;
            }
            for (int i = element.childCount - 1; i >= 0; i--)
            {
                VisualElement hit = PickAny(element[i], point);
                if (hit != null)
                {
                    return hit;
                }
            }
            return element.ClassListContains("interface-layer") ? null : element;
        }

        /// <summary>Open, so the Dogs List stays quiet under it.</summary>
        public bool DogDismissOpen => ddDialog != null && dialogs.Contains(ddDialog);

        /// <summary>Ask whether to release a dog. No-op while the ask is already up, the
        /// dog's release is already pending, or the dog is not here.</summary>
        public void AskDismissDog(string id)
        {
            if (id == null || DogDismissOpen)
            {
                return;
            }
            // Pending ids count only for the current site, so an id left pending on an earlier
            // site does not block a new ask.
            if (controller != null && ddPendingSite == controller.Site && ddPending.Contains(id))
            {
                return;
            }
            JObject dog = null;
            // A null result from DogsHere is treated as empty, and the dog is matched by its "id"
            // string.
            foreach (JToken t in DogsHere() ?? new JArray())
            {
                if (t is JObject o && (string)o["id"] == id)
                {
                    dog = o;
                    break;
                }
            }
            if (dog == null)
            {
                return;
            }
            string name = (string)dog["name"] ?? "Your dog";
            // sex may be null and is passed to DogWords as it is.
            string sex = (string)dog["sex"];

            // The Dogs List is hidden only when it is open, and the backdrop is chosen by whether
            // the list sits behind.
            Dialog list = dlDialog != null && dialogs.Contains(dlDialog) ? dlDialog : null;
            if (list?.Box != null)
            {
                list.Box.style.display = DisplayStyle.None; // until the decision is made
            }
            // Both closures capture lettingGo. Let go sets it before closing, so OnClose leaves
            // the list hidden, and LetDogGo then closes the list.
            bool lettingGo = false;
            VisualElement box = Box(null, "help-dialog", "glass", "confirm-dialog", "dog-dismiss-dialog");
            box.name = "dog-dismiss-dialog";
            Dialog dialog = ddDialog = new Dialog
            {
                Box = box,
                Backdrop = list != null ? "backdrop-none" : "backdrop-help",
            };
            dialog.OnClose = () =>
            {
                // ddDialog is cleared only while it still points at this dialog, so closing an
                // older ask never clears a newer one.
                if (ddDialog == dialog)
                {
                    ddDialog = null;
                }
                // The list is shown again only if it is the same list that is still open and the
                // dialog closed by some path other than letting go.
                if (!lettingGo && list != null && list == dlDialog && dialogs.Contains(list) && list.Box != null)
                {
                    list.Box.style.display = DisplayStyle.Flex; // the list behind shows again
                }
            };

            VisualElement photo = Box(box, "dog-dismiss-photo");
            photo.name = "dog-dismiss-photo";
            if ((string)dog["breed"] is string breed
                && (Resources.Load<Texture2D>("UI/Dogs/" + breed) is Texture2D art))
            {
                // The breed's own headshot from UI/Dogs, named for the breed. No resource,
                // or no breed, leaves the fallback look with a paw.
                photo.style.backgroundImage = art;
            }
            else
            {
                photo.AddToClassList("dog-portrait-none");
                photo.Add(VectorIcon.Paw(48f));
            }

            Text(box, DogWords.DismissQuestion(name, sex), "dialog-text", "dog-dismiss-text").name = "dog-dismiss-text";
            VisualElement actions = Box(box, "clear-dialog-actions");
            // Order matters: setting the flag, then closing, which runs OnClose, and only then
            // releasing.
            Btn(actions, DogWords.LetGo(sex), () => { lettingGo = true; CloseDialog(dialog); LetDogGo(id);
            }, "clear-dialog-button", "dog-dismiss-go").name = "dog-dismiss-go";
            Button stay = Btn(actions, "Stay!", () => CloseDialog(dialog), "clear-dialog-button", "dog-dismiss-stay", "w6");
            stay.name = "dog-dismiss-stay";
            // The dialog starts with focus on Stay.
            dialog.Focus = stay;
            OpenDialog(dialog, SurfaceScope.Site);
        }

        // ---- Dog Dismissed --------------------------------------------------------
        // The backend release is deferred until the camera has framed the dog, so letting
        // her go is watched.
        private void LetDogGo(string id)
        {
            // The Dogs List is closed before any checks, so it goes even when nothing is released.
            if (dlDialog != null)
            {
                CloseDialog(dlDialog);
            }
            // With no active site the id is never added to the pending set, so a later attempt can
            // try again.
            if (controller == null || !controller.SiteActive)
            {
                return;
            }
            SiteData site = controller.Site;
            // Example: the first release on site B after releasing dogs on site A clears A's ids
            // before adding the new one.
            if (ddPendingSite != site) // a new site starts a fresh pending set
            {
                ddPending.Clear();
                ddPendingSite = site;
            }
            // Add returning false means this id is already pending, so a second request is
            // ignored.
            if (!ddPending.Add(id))
            {
                return;
            }
            // A dog that is not shown is released at once without camera work. One that is shown
            // and already framed is followed and released immediately. Only one that is shown but
            // not yet framed is chased.
            bool shown = controller.AnimalShown(id);
            bool chasing = shown && !controller.AnimalFramed(id);
            if (shown)
            {
                controller.FollowAnimal(id);
            }
            if (!chasing)
            {
                Release();
                return;
            }
            // realtimeSinceStartup keeps the timeout running even when game time is paused or
            // scaled.
            float start = UnityEngine.Time.realtimeSinceStartup;
            IVisualElementScheduledItem wait = null;
            // Polls every 50 ms. The callback reads wait only when it runs later, after the
            // assignment has completed.
            wait = root.schedule.Execute(() =>
            {
                // On a site change, polling stops without a release. The id stays in the old
                // site's pending set until the next LetDogGo clears it.
                if (controller.Site != site)
                {
                    wait.Pause(); // the site that owned her is gone
                }
                else if (bootstrap.FrameIsOurs() && controller.AnimalFramed(id))
                {
                    wait.Pause(); // on her
                    Release();
                }
                else if (UnityEngine.Time.realtimeSinceStartup - start >= SiteController.AnimalFramingMaxWaitSeconds)
                {
                    wait.Pause(); // lost her (paused, wiped): let go anyway rather than hang
                    Release();
                }
            }).Every(50L);
            return;

            void Release()
            {
                // Ids with the "dog:" prefix go to DismissDog with the four prefix characters
                // removed; all others go to DismissAnimal. The returned value is discarded.
                _ = id.StartsWith("dog:")
                    ? bootstrap.DismissDog(id.Substring(4))
                    : bootstrap.DismissAnimal(id);
            }
        }

        // ---- Dog Lab ---------------------------------------------------------------

        /// <summary>Mounts the Dog Lab panel under the given root with the given host, so
        /// tests can drive it without the bootstrap.</summary>
        public VisualElement MountDogLabForTest(VisualElement panelRoot, IDogLab host)
        {
            // The override persists, so DogLabHost prefers this host from then on.
            dogLabHostOverride = host;
            if (string.IsNullOrEmpty(dogLabSelectedBreedId) && host.DogCatalog != null && host.DogCatalog.Breeds.Count > 0)
            {
                // A mounted panel is shown without OpenDogLab, so it needs a selection too.
                dogLabSelectedBreedId = host.DogCatalog.Breeds[0].Id;
            }
            // The panel is built only once; later mounts reuse dogLabBox and move it only when its
            // parent differs.
            if (dogLabDialog == null)
            {
                BuildDogLab(host.DogCatalog);
            }
            if (dogLabBox.parent != panelRoot)
            {
                panelRoot.Add(dogLabBox);
            }
            SetPicking(dogLabBox);
            // The box itself is set to Position after SetPicking, so it receives pointer events.
            dogLabBox.pickingMode = PickingMode.Position;
            UiFonts.Apply(dogLabBox);
            RefreshDogLab();
            return dogLabBox;
        }

        public bool DogLabOpenForTest => dogLabDialog != null && dialogs.Contains(dogLabDialog);
        public VisualElement DogLabBoxForTest => dogLabBox;
        public VisualElement DogLabViewForTest => dogLabView;
        public string DogLabSelectedBreedForTest => dogLabSelectedBreedId;

        /// <summary>
        /// The test override wins; otherwise bootstrap is used if it implements IDogLab, else the
        /// result is null.
        /// </summary>
        private IDogLab DogLabHost => dogLabHostOverride ?? bootstrap as IDogLab;

        public void OpenDogLab()
        {
            IDogLab host = DogLabHost;
            if (host == null || DogLabOpenForTest)
            {
                return;
            }
            DogLabCatalog catalog = host.DogCatalog;
            // An empty or missing catalog shows a six-second toast and opens nothing.
            if (catalog == null || catalog.Breeds.Count == 0)
            {
                Toast.Show("Dog Lab breed data is missing (Resources/Gameplay/dog-breeds.json).", 6f);
                return;
            }
            if (touchActive)
            {
                Feedback.Raise(Feedback.Kind.ToolChanged);
            }
            if (dogLabDialog == null)
            {
                BuildDogLab(catalog);
            }
            // The stage is opened before the selection and settings are pushed to it.
            host.OpenDogStage();
            // keep the selection across open/close; fall back to the first breed
            if (string.IsNullOrEmpty(dogLabSelectedBreedId) || catalog.FindBreed(dogLabSelectedBreedId) == null)
            {
                dogLabSelectedBreedId = catalog.Breeds[0].Id;
            }
            // Apart from the breed, every stage setting returns to its defaults on each open, and
            // each is then pushed to the host.
            dogLabActiveMotion = "stand";
            dogLabSpeed = 1f;
            dogLabActivePreset = "full";
            dogLabLighting = DogLabLighting.Studio;
            dogLabWeather = DogLabWeather.Clear;
            dogLabGround = DogLabGround.Flat;
            dogLabExpression = DogLabExpression.Auto;
            host.ShowDogBreed(dogLabSelectedBreedId);
            host.SetDogLighting(dogLabLighting);
            host.SetDogWeather(dogLabWeather);
            host.SetDogGround(dogLabGround);
            host.SetDogExpression(dogLabExpression);
            host.TriggerDogMotion(dogLabActiveMotion, dogLabSpeed);
            host.ResetDogView(); // the Reset chip promises a known start, not the last one
            // dogLabFit is cleared before FitDogLab runs for this open.
            dogLabFit = null;
            if (!OpenDialog(dogLabDialog, SurfaceScope.Site))
            {
                return; // the dialog did not open
            }
            FitDogLab();
            RefreshDogLab();
        }

        private void DogLabClosed()
        {
            // -1 marks no pointer as dragging. The shown state and the view image are cleared
            // before the host's stage closes, and a null host skips the close.
            dogLabDragPointer = -1;
            dogLabShown = null;
            if (dogLabView != null)
            {
                dogLabView.style.backgroundImage = StyleKeyword.None;
            }
            DogLabHost?.CloseDogStage();
        }
    }
}
