/*
 * Builds the Hud's screen layers, writes the one-line status of a chosen tree, and runs a stack of
 * modal dialogs, including the help dialog and the problem dialog. Open dialogs live in the
 * `dialogs` list, bottom first and top last. OpenDialog registers a dialog's Surface and appends
 * it, CloseDialog removes it, releases its focus and runs its OnClose, and both then call
 * ShowTopDialog. ShowTopDialog rebuilds the dialog layer from the list, so the list is the only
 * record of what is open. BuildLayers must run before any dialog opens, because the rendering
 * reads all four layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Enables the button exactly when problem is null, and uses the problem as its tooltip
        /// when there is one, else what the button does; each property is written only when it
        /// differs, so calling this on every refresh with the same inputs changes nothing.
        /// </summary>
        private static void SetTreeButton(Button button, string problem, string does)
        {
            if (button.enabledSelf != (problem == null))
            {
                button.SetEnabled(problem == null);
            }
            string tooltip = problem ?? does;
            if (button.tooltip != tooltip)
            {
                button.tooltip = tooltip;
            }
        }

        private FallenTrees.Times TimesOf(JObject plant)
        {
            // The site id is null when no site is loaded, and is passed on as it is.
            return FallenTrees.TimesOf(plant, controller.Site?.siteId);
        }

        private FallenTrees.Phase Phase(TreeTarget t)
        {
            // Compares the plant's timings with the world's rule time, the same clock TreeLine
            // reads.
            return FallenTrees.PhaseAt(TimesOf(t.plant), FallenTrees.RuleTime(controller.World));
        }

        private string SpeciesName(string species)
        {
            // Falls back to the raw species key when there is no catalog or the catalog has no
            // name for it.
            return controller.Catalog?.Name(species) ?? species;
        }

        private string TreeName(JObject plant)
        {
            // A plant with id "7" reads as its species name followed by " (7)".
            return SpeciesName((string)plant["species"]) + " (" + (string)plant["id"] + ")";
        }

        private string TreeLine(TreeTarget? target, string why)
        {
            // Whole seconds, rounded up, never below zero.
            string In(long ms)
            {
                // Adding 999 before the integer division makes 1 ms and 1000 ms both show 1 s, and
                // 1001 ms show 2 s; a past moment such as -1500 ms truncates to 0, and Max keeps
                // the result at 0. N0 adds the current culture's group separators.
                return string.Format("{0:N0} s", Math.Max(0L, (ms + 999L) / 1000L));
            }
            if (!target.HasValue)
            {
                // The caller's reason is appended after "none" and closed with a full stop.
                return "Tree: none. " + why + ".";
            }
            TreeTarget tree = target.Value;
            // Mapped trees are checked before the living or dead state, so they never show
            // timings.
            if (tree.Mapped)
            {
                return "Tree: " + SpeciesName((string)tree.plant["species"]) + ", a map tree. Map palms and map trees that are not invasive stay · map kiawe can die and fall.";
            }
            string name = TreeName(tree.plant);
            if (!tree.dead)
            {
                // The cast gives null when the flag is missing, so only an explicit true marks a
                // living map tree.
                if ((bool?)tree.plant["preExisting"] == true)
                {
                    return "Tree: " + name + ", living map tree";
                }
                return "Tree: " + name + ", living";
            }
            // One clock reading serves the phase and every countdown, so all the numbers in the
            // line agree with each other.
            long now = FallenTrees.RuleTime(controller.World);
            FallenTrees.Times times = TimesOf(tree.plant);
            switch (FallenTrees.PhaseAt(times, now))
            {
                case FallenTrees.Phase.Dying:
                    // A standing tree has no fall time to count down, so its line ends with the
                    // raze.
                    if (times.Stands)
                    {
                        return "Tree: " + name + ", dying, bare in " + In(times.BareAt - now) + ", then stands until a raze";
                    }
                    return "Tree: " + name + ", dying, bare in " + In(times.BareAt - now) + ", falls in " + In(times.FallAt - now);
                case FallenTrees.Phase.Snag:
                    if (times.Stands)
                    {
                        return "Tree: " + name + ", snag, stands until a raze";
                    }
                    return "Tree: " + name + ", snag, falls in " + In(times.FallAt - now);
                case FallenTrees.Phase.Log:
                    // A held log never times out; otherwise Trunk decides whether it turns into a
                    // stump or disappears when GoneAt is reached.
                    if (times.Held)
                    {
                        return "Tree: " + name + ", log, class " + ClassNames[FallenTrees.ClassAt(times, now)] + ", stays until a raze";
                    }
                    return "Tree: " + name + ", log, class " + ClassNames[FallenTrees.ClassAt(times, now)] + ", " + (times.Trunk ? "a stump" : "gone") + " in " + In(times.GoneAt - now);
                case FallenTrees.Phase.Trunk:
                    // A stump gets no countdown here.
                    return "Tree: " + name + ", stump; Decay removes it";
                default:
                    // Any other phase is reported as gone.
                    return "Tree: " + name + ", gone";
            }
        }

        public bool DialogOpen => dialogs.Count > 0;
        public VisualElement TopDialogForTest
        {
            get
            {
                if (dialogs.Count <= 0)
                {
                    return null;
                }
                // The last entry is the top dialog, the one that takes input.
                return dialogs[dialogs.Count - 1].Box;
            }
        }

        private void BuildLayers()
        {
            // Layers are created under the root in drawing order: overlay, halo, dialog, top. Each
            // later one draws above the ones before it.
            overlayLayer = Box(root, "interface-layer", "overlay-layer");
            // Ignore lets presses fall through the layer's own box to the panels beneath, while
            // its children can still be picked.
            overlayLayer.pickingMode = PickingMode.Ignore;
            haloLayer = Box(root, "interface-layer", "halo-layer");
            haloLayer.name = "tutorial-halo-layer";
            haloLayer.pickingMode = PickingMode.Ignore;
            dialogLayer = new PressSieve(TeachPassesAt);
            dialogLayer.AddToClassList("dialog-layer");
            // The dialog layer starts hidden; ShowTopDialog shows it once the stack is not empty.
            dialogLayer.AddToClassList("hidden");
            root.Add(dialogLayer);
            // Position lets the layer's bare area receive presses, which the backdrop close below
            // depends on.
            dialogLayer.pickingMode = PickingMode.Position;
            // A press and release on the bare pane closes the dialog when it is the only one open.
            CloseOnBackdrop(dialogLayer, () => dialogs.Count == 1 ? dialogs[0] : null);
            // Added last, so whatever AboveDialogs places here draws over every dialog.
            topLayer = Box(root, "interface-layer", "top-layer");
            topLayer.pickingMode = PickingMode.Ignore;
        }

        private VisualElement AboveDialogs(VisualElement element)
        {
            // Returns the same element so the call can wrap a construction expression.
            topLayer.Add(element);
            element.AddToClassList("above-dialogs");
            return element;
        }

        /// Every panel under the root, with the overlay and top layers unwrapped into the
        /// elements they hold.
        public IEnumerable<VisualElement> InterfacePanels()
        {
            // The walk is lazy and reads the root's children when the caller enumerates; only the
            // overlay and top layers are opened up, while the halo and dialog layers come back as
            // single panels.
            foreach (VisualElement child in root.Children())
            {
                if (child == overlayLayer || child == topLayer)
                {
                    foreach (VisualElement inner in child.Children())
                    {
                        yield return inner;
                    }
                    continue;
                }
                yield return child;
            }
        }

        public VisualElement OverlayLayerForTest => overlayLayer;
        public VisualElement HaloLayerForTest => haloLayer;
        public VisualElement DialogLayerForTest => dialogLayer;
        public VisualElement TopLayerForTest => topLayer;

        /// <summary>
        /// The scope given to dialogs opened from the current mode, such as the help dialog.
        /// </summary>
        private SurfaceScope Here => SiteMode ? SurfaceScope.Site : SurfaceScope.Planet;
        private static string DialogId(VisualElement box)
        {
            // A named box uses its name; an unnamed one uses its last class that
            // SharedDialogClasses lacks. For example, Box(null, "help-dialog", "glass",
            // "controls-dialog") picks the last of those three that isn't shared, and "dialog" is
            // the fallback when every class is shared.
            string id = string.IsNullOrEmpty(box.name) ? box.GetClasses().LastOrDefault(c => !SharedDialogClasses.Contains(c)) : null;
            if (id != null)
            {
                return id;
            }
            return string.IsNullOrEmpty(box.name) ? "dialog" : box.name;
        }

        // A dialog's scrolling middle.
        private static ScrollView DialogBody(VisualElement box)
        {
            // The horizontal scroller is hidden, so long content scrolls only vertically.
            var body = new ScrollView(ScrollViewMode.Vertical)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden
            };
            body.AddToClassList("dialog-body");
            box.Add(body);
            return body;
        }

        /// The dialog's header row: its titles, and an X that closes it like its other close
        /// controls.
        private Button DialogHeader(VisualElement box, Dialog dialog, string eyebrow, string title)
        {
            return DialogHeader(box, () => CloseDialog(dialog), eyebrow, title);
        }

        /// <summary>
        /// This overload takes any close action, so it can also head a box that isn't a stacked
        /// Dialog; the X it returns is what callers such as OpenHelp focus.
        /// </summary>
        private Button DialogHeader(VisualElement box, Action close, string eyebrow, string title)
        {
            VisualElement row = Box(box, DialogHeaderRow);
            VisualElement titles = Box(row, "dialog-titles");
            if (eyebrow != null)
            {
                Text(titles, eyebrow, "dialog-eyebrow", "w8");
            }
            Text(titles, title, "dialog-title", "w7");
            return CloseX(row, "dialog-close", close, DialogClose);
        }

        private bool OpenDialog(Dialog dialog, SurfaceScope scope)
        {
            // Opening a dialog that is already on the stack changes nothing and counts as success.
            if (dialogs.Contains(dialog))
            {
                return true;
            }
            // The Surface is built once per Dialog and cached, so a reopened dialog keeps its id;
            // FreeId picks an id that doesn't clash, starting from DialogId.
            Surface surface = dialog.Surface ?? (dialog.Surface = new Surface
            {
                Id = Surfaces.FreeId(DialogId(dialog.Box), this),
                Kind = SurfaceKind.Dialog,
                Scope = scope,
                Attach = SurfaceAttach.Center,
                Layer = SurfaceLayer.Dialog,
                Modality = SurfaceModality.Modal,
                Element = dialog.Box,
                Owner = this,
                Close = () => CloseDialog(dialog)
            });
            if (surface.Scope != scope)
            {
                // A cached Surface keeps the scope of its first opening, so reopening the same
                // Dialog under another scope throws instead.
                throw new ArgumentException(string.Format("The dialog {0} has the scope {1}, not {2}.", surface.Id, surface.Scope, scope));
            }
            // A refused opening still runs the close, so nobody is left waiting on a dialog
            // that will never open.
            if (!surface.IsOpen && !Surfaces.Open(surface))
            {
                // OnClose runs here with the dialog never on the stack, so its callbacks must cope
                // with a dialog that never opened.
                dialog.OnClose?.Invoke();
                return false;
            }
            if (!Surfaces.Registered.Contains(surface))
            {
                // Registration happens only once, even across many openings.
                Surfaces.Register(surface);
            }
            if (string.IsNullOrEmpty(dialog.Box.name))
            {
                // Naming the box after its surface id makes DialogId return that same id on later
                // openings.
                dialog.Box.name = surface.Id;
            }
            // Held movement is switched off before the modal dialog joins the stack.
            controller.SetMoveHeld(false, false);
            dialogs.Add(dialog);
            SetPicking(dialog.Box);
            dialog.Box.pickingMode = PickingMode.Position;
            UiFonts.Apply(dialog.Box);
            ShowTopDialog();
            // Focus is deferred to a later scheduler tick, after ShowTopDialog has placed the box
            // and shown the layer; a dialog without a Focus element focuses nothing.
            dialog.Box.schedule.Execute(delegate ()
            {
                dialog.Focus?.Focus();
            });
            return true;
        }

        /// <summary>
        /// The layer's children become a list that mirrors the stack. The bottom dialog sits
        /// directly in the layer, and each higher dialog sits inside its holder, so a stacked
        /// dialog's backdrop covers the ones beneath it.
        /// </summary>
        private void ShowTopDialog()
        {
            foreach (string backdrop in Backdrops)
            {
                dialogLayer.RemoveFromClassList(backdrop);
            }
            Show(dialogLayer, dialogs.Count > 0);
            // This case applies only when the teaching dialog is the only one open and its step is
            // a tool card.
            bool visibleTeaching = dialogs.Count == 1 && dialogs[0] == teachDialog && IsToolCard(teachStep);
            // The overlay hides while any dialog is open, except in the teaching case above, where
            // the player still needs it.
            Show(overlayLayer, dialogs.Count == 0 || visibleTeaching);
            // The dialog cover stays off for a teaching tool card shown on its own.
            Surfaces.Cover(DialogCover, dialogs.Count > 0 && !visibleTeaching);
            var rendered = dialogs.Select((dialog, index) => index == 0 ? dialog.Box : DialogHolder(dialog)).ToList();
            // A copy is walked because children not in the rendered list are removed during the
            // loop.
            foreach (VisualElement child in dialogLayer.Children().ToList()) 
            {
                if (!rendered.Contains(child))
                {
                    child.RemoveFromHierarchy();
                }
            }
            if (dialogs.Count == 0) 
            {
                return;
            }
            // Only the bottom dialog's backdrop class goes on the layer itself; stacked dialogs
            // carry theirs on their holders.
            dialogLayer.AddToClassList(dialogs[0].Backdrop);
            for (int i = 0; i < rendered.Count; i++)
            {
                // A stacked dialog's box is moved into its holder when it isn't already there.
                if (i > 0 && dialogs[i].Box.parent != rendered[i])
                {
                    rendered[i].Add(dialogs[i].Box);
                }
                // Each rendered element is put at its stack index. With three dialogs the layer
                // ends up as [box 0, holder 1, holder 2], and later siblings draw on top.
                if (rendered[i].parent != dialogLayer || dialogLayer.IndexOf(rendered[i]) != i)
                {
                    dialogLayer.Insert(i, rendered[i]);
                }
            }
            PadDialogHolders();
        }

        private VisualElement DialogHolder(Dialog dialog)
        {
            // A holder is made once per dialog, on first stacking, and reused on later renders.
            if (dialog.Holder == null) 
            {
                dialog.Holder = Box(null, "dialog-stacked");
                dialog.Holder.pickingMode = PickingMode.Position;
                CloseOnBackdrop(dialog.Holder, () =>
                    dialogs.Count > 0 && dialogs[dialogs.Count - 1] == dialog ? dialog : null);
            }
            foreach (string backdrop in Backdrops)
            {
                // Each render switches the holder to exactly its own dialog's backdrop class.
                dialog.Holder.EnableInClassList(backdrop, backdrop == dialog.Backdrop);
            }
            return dialog.Holder;
        }

        private void CloseOnBackdrop(VisualElement backdrop, Func<Dialog> dialogOf)
        {
            bool pressed = false;
            // Records whether the press landed on the backdrop itself, not on a child such as the
            // dialog box.
            backdrop.RegisterCallback<PointerDownEvent>(e => pressed = e.target == backdrop, TrickleDown.NoTrickleDown);
            backdrop.RegisterCallback<PointerUpEvent>(e =>
            {
                // The flag is cleared on every release, so a press on the backdrop followed by a
                // release elsewhere doesn't carry over to the next release.
                bool pressedOnBackdrop = pressed;
                pressed = false;
                // A drag that starts inside a dialog and ends on the backdrop, or the reverse,
                // closes nothing; press and release must both hit the backdrop.
                if (pressedOnBackdrop && e.target == backdrop)
                {
                    // The dialog is looked up at release time, so the stack as it is then decides,
                    // and it closes only if it allows closing from outside.
                    Dialog dialog = dialogOf();
                    if (dialog != null && dialog.CloseOutside)
                    {
                        CloseDialog(dialog);
                    }
                }
            }, TrickleDown.NoTrickleDown);
        }

        // A stacked dialog's holder takes the dialog layer's padding.
        private void PadDialogHolders()
        {
            // The bottom dialog has no holder. The others got theirs in ShowTopDialog, which calls
            // this only after building them.
            foreach (Dialog dialog in dialogs.Skip(1))
            {
                IStyle style = dialog.Holder.style;
                // The layer's inline padding is copied, so a stacked dialog sits inset like the
                // bottom one.
                style.paddingLeft = dialogLayer.style.paddingLeft;
                style.paddingRight = dialogLayer.style.paddingRight;
                style.paddingTop = dialogLayer.style.paddingTop;
                style.paddingBottom = dialogLayer.style.paddingBottom;
            }
        }

        private void CloseDialog(Dialog dialog)
        {
            // Closing a dialog that isn't on the stack only logs a warning, so a second press on a
            // close button does nothing more.
            if (!dialogs.Remove(dialog))
            {
                Debug.LogWarning(string.Format("A dialog button was pressed, but its dialog is not open ({0} dialog(s) open).", dialogs.Count));
                return;
            }
            // Focus and keyboards are released while the box is still whole, before the surface
            // goes and callbacks run.
            ReleaseFocus(dialog.Box);
            Surfaces.Remove(dialog.Surface);
            // OnClose runs after removal, so a callback that opens another dialog sees this one
            // gone; the ShowTopDialog that follows then renders the result.
            dialog.OnClose?.Invoke();
            ShowTopDialog();
            dirty = true;
        }

        private void ReleaseFocus(VisualElement box)
        {
            // The focus inside the closing dialog is blurred, and any on-screen keyboard its
            // text fields still hold is closed with it.
            if (FocusedElement is VisualElement focused && box.Contains(focused))
            {
                // Logged only when the blurred element is a text box.
                if (KeyboardCover.IsTextBox(focused))
                {
                    Debug.Log("On-screen keyboard: the " + focused.GetType().Name + " " + focused.name + " loses the focus with its dialog.");
                }
                focused.Blur();
            }
            // If focus has moved to a text box outside the closing dialog, that text box now owns
            // the keyboard, so nothing more is closed.
            if (FocusedElement is VisualElement building && KeyboardCover.IsTextBox(building) && !box.Contains(building))
            {
                return;
            }
            // Every text field in the box has its on-screen keyboard switched off, and the held
            // dialogKeyboard reference is dropped if it was one of them.
            foreach (VisualElement field in box.Query<VisualElement>().Where(KeyboardCover.IsTextBox).ToList())
            {
                TouchScreenKeyboard touch = KeyboardCover.TextEdition(field)?.touchScreenKeyboard;
                if (touch != null)
                {
                    Debug.Log(string.Format("On-screen keyboard: the {0} {1} closes with its dialog (it was {2}, {3}).", field.GetType().Name, field.name, touch.active ? "active" : "inactive", touch.status));
                    touch.active = false;
                    if (touch == dialogKeyboard)
                    {
                        dialogKeyboard = null;
                    }
                }
            }
            // Any keyboard still held after the fields are checked closes with the dialog too.
            if (dialogKeyboard == null)
            {
                return;
            }
            Debug.Log(string.Format("On-screen keyboard: the one held closes with its dialog (it was {0}, {1}).", dialogKeyboard.active ? "active" : "inactive", dialogKeyboard.status));
            dialogKeyboard.active = false;
            dialogKeyboard = null;
        }

        private void CloseTopDialog()
        {
            // Does nothing when no dialog is open or when the top one blocks Escape; only the top
            // dialog is ever closed here.
            if (dialogs.Count == 0 || dialogs[dialogs.Count - 1].BlockEscape)
            {
                return;
            }
            CloseDialog(dialogs[dialogs.Count - 1]);
        }

        private void RefreshOpenDialogs()
        {
            // A refresh can close the dialog, so walk a copy.
            foreach (Dialog dialog in dialogs.ToList())
            {
                dialog.Refresh?.Invoke();
            }
        }

        private void OpenHelp()
        {
            // Touch input gets the help page instead of this dialog.
            if (touchActive)
            {
                OpenHelpPage();
                return;
            }
            VisualElement box = Box(null, "help-dialog", "glass", "controls-dialog");
            // The X in the header becomes the first focus.
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help" };
            dialog.Focus = DialogHeader(box, dialog, "CONTROLS", "Explore and restore");
            ScrollView scroll = DialogBody(box);
            // The project's own guide, above the app's own rows.
            ProjectGuide(scroll);
            if (touchActive)
            {
                PhoneHelp(scroll);
                OpenDialog(dialog, Here);
                return;
            }
            // Mouse and keyboard help follows the project guide.
            SelectThenActHelpDialog(scroll);
            OpenDialog(dialog, Here);
        }

        private void SelectThenActHelpDialog(VisualElement scroll)
        {
            Text(scroll, "Select land or a thing first, then choose what to do. The action bar at the bottom right shows the actions that fit, with their keys. Point at an action to preview it on the map. Red hexes are ones it skips.", "help-paragraph");
            HelpSection(scroll, "Camera", SelectThenActHelp.CameraNow);
            HelpSection(scroll, "Planetary view", SelectThenActHelp.PlanetaryView);
            HelpSection(scroll, "Select", SelectThenActHelp.Selecting);
            // The pouch count shown defaults to 5 when there is no current pouch.
            HelpSection(scroll, "Act on the selection", SelectThenActHelp.ActingFor(current?.Pouch?.Count ?? 5));
            HelpSection(scroll, "Act on one thing (click it)", new[]
            {
                ("A plant", "The first click selects its hex. Click it again to pick its row in the action box's plant list. “Collect” (C) and “Raze” (R) then act only on the picked plants. A double-click picks every plant of its species nearby."),
                (PestKind.AnyOne(PestKind.ForSite(controller.Site)) ?? "", "“Shoo” (H) · “Follow” (F)."),
                ("A dog or a chicken", "“Follow” (F)."),
                ("A fence post", "“Delete” (Del) removes the post and its lines. Shift + Del marks the fence lines from it instead (up to 20), and Del then deletes only those lines. “Fence” (F) starts a fence line at the post."),
            });
            HelpSection(scroll, "Fence (F)", new[]
            {
                ("One hex or a post", "F starts fencing there. With nothing selected, select a hex first."),
                ("Several hexes", "Select a single hex to start fencing. In God Mode, F fences around them, and Shift + F fences around even one hex."),
                ("Click", "Each click builds a line from the last corner to it, one segment each second. A line that already stands isn't built again."),
                ("Delete (⌫)", "Undo: take the last leg away and get its wood back."),
                ("Done · F · Esc · right click", "Stop fencing. Fencing also stops when a leg closes a loop.")
            });
            HelpSection(scroll, "Large actions", new[]
            {
                ("Any size", "“Plant”, “Fertilize” and “Fence” start at once and run one hex each second. A new action waits for the ones before it, and its button shows the progress. “Raze” asks first."),
                ("Results", "The status messages say what happened, for example \"Skipped 3: occupied.\"")
            });
            var secondMouseRows = HelpSection(scroll, "More", new[]
            {
                ("`", "Show geographic and rendering details."),
                ("⇧`", "Open or close the Dev panel.")
            });
            // These indexes follow the order of the two rows above: the first shows only with
            // developer tools enabled, the second only when the Dev panel key works.
            Show(secondMouseRows[0], controller.DeveloperToolsEnabled);
            Show(secondMouseRows[1], controller.DevPanelKeyWorks());
        }

        // A titled list of key rows; returns the rows it made.
        private static List<VisualElement> HelpSection(VisualElement parent, string title, (string key, string does)[] rows)
        {
            // Rows are added in array order, and the returned list keeps that order, which callers
            // index into.
            Text(parent, title, "help-section-title", "w7");
            var made = new List<VisualElement>();
            foreach (var (key, does) in rows)
            {
                VisualElement row = Box(parent, "help-row");
                Text(row, key, "help-term", "w5");
                Text(row, does, "help-definition");
                made.Add(row);
            }
            return made;
        }

        // The project's guide, shown only when its title, note, limits and three activities
        // all stay within their lengths.
        private void ProjectGuide(VisualElement parent)
        {
            // A text is within bounds when it is there and no longer than its cap.
            static bool Bounded(string text, int most) => text != null && text.Length <= most;
            var shown = bootstrap.Site.guide;
            // Titles are capped at 120 and the note at 600; the limits text and the activity texts
            // are capped at MostNewMessages; there must be exactly three activities, none of them
            // null.
            if (shown == null || !Bounded(shown.title, 120) || !Bounded(shown.sourceNote, 600) || !Bounded(shown.limits, MostNewMessages) || shown.activities is null || shown.activities.Count != 3 || !shown.activities.All(a => a is not null && Bounded(a.title, 120) && Bounded(a.text, MostNewMessages)))
            {
                return; // No guide, or one out of bounds: the app's own rows stand on their own.
            }
            VisualElement guide = Box(parent, "project-guide");
            var body = Box(null, "project-guide-body", "hidden"); // Built before the toggle, which opens and shuts it.
            // Clicking the summary shows the body when it carries "hidden" and hides it otherwise;
            // the body starts hidden, so the guide opens collapsed.
            Text(Btn(guide, "", () => Show(body, body.ClassListContains("hidden")), "project-guide-summary"), "Optional project guide · " + shown.title, "project-guide-summary-text");
            guide.Add(body);
            // The source note comes first and the limits text comes after the activities.
            Text(body, shown.sourceNote, "project-guide-note");
            foreach (var activity in shown.activities)
            {
                VisualElement row = Box(body, "project-guide-activity");
                Text(row, "•", "project-guide-bullet");
                VisualElement row_text = Box(row, "project-guide-activity-text");
                Text(row_text, activity.title, "project-guide-activity-title", "w6");
                Text(row_text, activity.text, "project-guide-text");
            }
            Text(body, shown.limits, "project-guide-note");
        }

        public string ProblemTitle { get; private set; }
        public void ShowProblem(string title, SiteProblemText text, string detail, Action retry = null, Action<bool> closed = null, SavedWorldRecovery savedWorlds = null, Action startOver = null)
        {
            // Only one problem dialog is open at a time; an open one is closed first, and its own
            // closed callback runs with its own retried flag.
            if (problemDialog != null && dialogs.Contains(problemDialog))
            {
                CloseDialog(problemDialog);
            }
            var box = Box(null, "confirm-dialog", "problem-dialog", "glass");
            if (startOver != null)
            {
                box.AddToClassList("problem-can-start-over");
            }
            // Each call has its own flag. It is set only by Retry or a saved-world reopen, so
            // closing by Back to globe, Reset or the backdrop reports false.
            bool retried = false;
            Dialog dialog = null;
            dialog = new Dialog { Box = box, Backdrop = "backdrop-help", OnClose = () =>
            {
                // The public problem fields are cleared on any close, including a refused opening,
                // before the caller's callback runs.
                ProblemTitle = null;
                ProblemDetails = null;
                ProblemLink = null;
                ProblemLinkIsMain = false;
                closed?.Invoke(retried);
            } };
            problemDialog = dialog;
            var words = new ScrollView(ScrollViewMode.Vertical);
            words.AddToClassList("problem-scroll");
            box.Add(words);
            Text(words, "PROJECT NOT AVAILABLE", "dialog-eyebrow", "w8");
            Text(words, title, "dialog-title", "w7");
            Text(words, text.Explanation, "dialog-text");
            Text(words, text.Action, "dialog-text", "w7");
            if (savedWorlds != null)
            {
                // Saved worlds can be opened from here; opening one closes this dialog and
                // reopens through the recovery's own callback, else through the retry.
                ShowSavedWorlds(SavedWorldsList(words, false), savedWorlds, () =>
                {
                    // Set before CloseDialog, so the closed callback sees true.
                    retried = true;
                    CloseDialog(dialog);
                    if (savedWorlds.AfterReopen != null)
                    {
                        savedWorlds.AfterReopen();
                    }
                    else
                    {
                        retry?.Invoke();
                    }
                });
            }
            if (text.Developers != null)
            {
                // Rich text is off so tags in the developer text, the detail and the log path show
                // as written.
                Text(words, text.Developers, "problem-note").enableRichText = false;
            }
            if (!string.IsNullOrEmpty(detail))
            {
                Text(words, "Details: " + detail, "problem-note").enableRichText = false;
            }
            Text(words, "Log: " + LogPath, "problem-note").enableRichText = false;
            // Where a failure to open the log folder is shown.
            Label logFolderError = Text(words, "", "problem-note", "problem");
            logFolderError.enableRichText = false;
            Show(logFolderError, false);
            // With no link, the copied text has six lines: title, explanation, action, "Details:
            // …", "Log: …" and "App: …". The Details line is copied even when detail is empty,
            // though the dialog hides it.
            string details = title + "\n" + text.Explanation + "\n" + text.Action + (text.LinkUrl != null ? "\n" + text.LinkLabel + ": " + text.LinkUrl : "") + "\nDetails: " + detail + "\nLog: " + LogPath + "\nApp: " + BuildInfo.Identity;
            VisualElement actions = Box(box, "dialog-actions");
            VisualElement moreActions = actions;
            // With a start-over action, Reset comes first and the other buttons go in their own
            // box after it.
            if (startOver != null)
            {
                Btn(actions, "Reset…", () =>
                {
                    // The dialog closes before startOver runs, so retried is still false when the
                    // closed callback fires.
                    CloseDialog(dialog);
                    startOver();
                }, "dialog-button", "problem-start-over");
                moreActions = Box(actions, "problem-actions-rest");
            }
            Button copy = null;
            copy = Btn(moreActions, "Copy details", () =>
            {
                // The copy result is stored, and the button shows it for 2000 ms before its label
                // returns to "Copy details".
                ProblemCopied = Clipboard.Copy(details, out _);
                copy.text = ProblemCopied ? "Copied" : "Couldn't copy";
                copy.schedule.Execute(() => copy.text = "Copy details").ExecuteLater(2000);
            }, "dialog-button");
            // Phones and tablets get no log folder button.
            if (!InterfaceLayout.PhoneOrTablet)
            {
                Btn(moreActions, "Open log folder", () => OpenLogFolder(error =>
                {
                    // A null error clears and hides the label; an error shows it and scrolls the
                    // text so it is visible.
                    logFolderError.text = error ?? "";
                    Show(logFolderError, error != null);
                    if (error != null)
                    {
                        words.ScrollTo(logFolderError);
                    }
                }), "dialog-button");
            }
            // The problem's web link, when it has one; the dialog stays open behind it.
            Button link = text.LinkUrl == null ? null : Btn(moreActions, text.LinkLabel, () => VersionGap.Open(text.LinkUrl), "dialog-button");
            // When the link is the main action it gets the primary style and the first focus;
            // otherwise Back to globe does, so exactly one button is primary.
            if (text.LinkIsAction)
            {
                link.AddToClassList("primary-button");
            }
            if (retry != null)
            {
                // The dialog closes before retry runs, so a retry that fails again can open a new
                // problem dialog without meeting this one.
                Btn(moreActions, "Retry", delegate { retried = true; CloseDialog(dialog); retry(); }, "dialog-button");
            }
            Button close = Btn(moreActions, "Back to globe", () => CloseDialog(dialog), "dialog-button");
            if (!text.LinkIsAction)
            {
                close.AddToClassList("primary-button");
            }
            dialog.Focus = text.LinkIsAction ? link : close;
            // The public problem fields are set last, after the details text is complete.
            ProblemLink = text.LinkUrl;
            ProblemLinkIsMain = text.LinkIsAction;
            ProblemTitle = title;
            ProblemDetails = details;
            // Counted and reported before opening, so a refused opening is still counted.
            ProblemsShown++;
            KitExitReport.Noted(title);
            Debug.LogError("Problem shown: " + details.Replace('\n', ' '));
            // App scope keeps the dialog independent of site or planet mode; if the opening is
            // refused, OnClose clears the fields just set and the closed callback gets false.
            OpenDialog(dialog, SurfaceScope.App);
        }
    }
}
