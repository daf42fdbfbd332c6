/*
 * Builds and refreshes parts of the heads-up display: the credits list, the debug strip for the
 * selected hex, and the decoration toolbar with its status line, catalogue tray and light-colour
 * strips. The Build methods run once, create elements through the Btn, Text and Box helpers, and
 * wire each button to a call on the shared controller. The Refresh, Place and Mark methods then
 * run again as state or layout changes. The debug strip and the status line are positioned by hand
 * from the geometry the layout reports, so GeometryChangedEvent callbacks refit them. Writes are
 * guarded by change checks so that a refit does not trigger another one.
 */
using System.Collections.Generic;
using Torlavex.Live;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;

#pragma warning disable CA1416

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// The credits, in two sections: assets and data, grouped, then software.
        /// Without a credits list, a note says where to find it instead.
        static void FillCredits(VisualElement scroll)
        {
            // Credits.Load() returning null is the only case handled separately: a single help
            // paragraph is added and no section titles appear.
            var credits = Credits.Load();
            if (credits == null)
            {
                Text(scroll, "The credits list is missing from this build. See CREDITS.md in the game's repository.",
                    "help-paragraph");
                return;
            }
            Text(scroll, "Assets and data", "credits-section-title", "w7");
            // Asset groups each get a title above their entries. Software groups further down get
            // none, so their entries run on as one flat list.
            foreach (var group in credits.Section("assets"))
            {
                Text(scroll, group.Title, "credits-group-title", "w6");
                foreach (var entry in group.Entries) CreditEntry(scroll, entry);
            }
            Text(scroll, "Software", "credits-section-title", "w7");
            foreach (var group in credits.Section("software"))
                foreach (var entry in group.Entries) CreditEntry(scroll, entry);
        }

        /// One credit: the work, the person behind it, what was changed, how it is
        /// released, and links that open in the reader's browser.
        static void CreditEntry(VisualElement parent, Credits.Entry entry)
        {
            var row = Box(parent, "credits-entry");
            Text(row, entry.Title, "credits-title", "w6");
            // The author line is always present, with fallback wording when the field is null or
            // empty, so every entry has the same two leading lines.
            Text(row, string.IsNullOrEmpty(entry.Author) ? "Author not recorded" : "by " + entry.Author,
                "credits-author");
            if (!string.IsNullOrEmpty(entry.Changes)) Text(row, "Changes: " + entry.Changes, "credits-detail");
            if (!string.IsNullOrEmpty(entry.Note)) Text(row, entry.Note, "credits-detail");
            // The links row is created even when no link or licence follows, so it can be empty.
            var links = Box(row, "credits-links");
            if (!string.IsNullOrEmpty(entry.Source)) Link(links, "Source", entry.Source);
            // The licence is skipped entirely when null; `licence` is the non-null value bound by
            // the pattern.
            if (entry.License is { } licence)
            {
                // The licence opens its own text; where there is none, it is said in
                // words, so that it is never a dead button.
                if (!string.IsNullOrEmpty(licence.Url)) Link(links, licence.Name, licence.Url);
                else Text(links, licence.Name, "credits-license");
            }
            if (!string.IsNullOrEmpty(entry.AuthorUrl)) Link(links, "Author", entry.AuthorUrl);
        }

        /// Underlined means it goes somewhere; the address is what its tooltip shows.
        static void Link(VisualElement parent, string text, string url)
        {
            // The label is wrapped in <u> rich-text tags so it renders underlined. The lambda
            // captures this call's url, so each link opens its own address.
            var button = Btn(parent, "<u>" + text + "</u>", () => { Application.OpenURL(url); },
                "help-link", "credits-link");
            button.tooltip = url;
            // The address is kept on the control as well.
            button.userData = url;
        }

        /// The info toggle in the title row.
        public Button DebugInfoButton => debugInfoButton;

        /// The debug strip above the toolbar.
        public VisualElement DebugStrip => debugStrip;

        /// Its copy button (⌘⇧C does the same).
        public Button DebugCopyButton => debugCopy;

        /// What it says, both lines joined; null before it is built.
        public string DebugStripText =>
            debugStrip == null ? null : debugStripId.text + " · " + debugStripDetails.text;

        /// Its details line.
        public Label DebugStripDetailsLabel => debugStripDetails;

        /// Its id line.
        public Label DebugStripIdLabel => debugStripId;

        /// Whether the strip itself is showing.
        public bool DebugStripShown => debugStrip != null && !debugStrip.ClassListContains("hidden");

        /// Built once: the info toggle beside the title, and the strip in the overlay
        /// layer, placed above the toolbar.
        void BuildDebugStrip(VisualElement titleRow, VisualElement toolbar)
        {
            // The toggle starts with the hidden class. Only RefreshDebugStrip shows it, once debug
            // info is on and the menu is active.
            debugInfoButton = Btn(titleRow, "i", ToggleDebugStrip, "debug-info-button", "hidden");
            debugInfoButton.name = "debug-info-button";
            debugInfoButton.tooltip = "Extra debug info: hex id, weed pressure, soil seeds, soil level, fertilizer, ground cover";

            debugStripToolbar = toolbar;
            // The strip lives in the overlay layer rather than in the toolbar, so nothing in the
            // layout flow places it; PlaceDebugStrip sets its left, width and bottom by hand.
            debugStrip = Box(overlayLayer, "debug-strip", "glass", "hidden");
            debugStrip.name = "debug-strip";
            InheritSizing(debugStrip, "tray", new Vector2(0f, 1f));
            debugStripDetails = Text(debugStrip, "", "debug-strip-details");
            debugStripId = Text(debugStrip, "", "debug-strip-id", "mono");
            // Copying goes straight to the controller. The button's "Copied" label comes from the
            // controller's HexIdsCopiedAt time, which RefreshDebugStrip reads.
            debugCopy = Btn(debugStrip, "Copy", () => controller.CopySelectedHexIds(), "debug-strip-copy");
            debugCopy.name = "debug-strip-copy";
            debugCopy.tooltip = "Copy hex ids (⌘⇧C)";
            SetPicking(debugStrip);
            UiFonts.Apply(debugStrip);

            // Width and place follow the toolbar and the seed bank, which the layout
            // reports, and are refitted on every change to either.
            toolbar.RegisterCallback<GeometryChangedEvent>(_ => PlaceDebugStrip());
            // With no seed bank this callback is not registered, and PlaceDebugStrip returns early
            // anyway while dockSeedBank is null.
            dockSeedBank?.RegisterCallback<GeometryChangedEvent>(_ => PlaceDebugStrip());
        }

        /// The info toggle itself: flips the strip, which the next refresh shows.
        void ToggleDebugStrip()
        {
            debugStripOpen = !debugStripOpen;
            // The strip is not shown or hidden here; marking the HUD dirty leaves that to the next
            // RefreshDebugStrip.
            dirty = true;
        }

        /// Shows the toggle while debug info is on and the menu is active, and the
        /// strip while its surface is shown, with the selected hex's id and details.
        void RefreshDebugStrip(Torlavex.Presentation.SelectView select, bool active)
        {
            // Before BuildDebugStrip has run there is nothing to refresh.
            if (debugInfoButton == null) return;
            // For example, with debug info shown but the menu inactive, both the toggle and the
            // wish for the strip are false, whatever debugStripOpen holds.
            var tray = active && Torlavex.Presentation.DebugInfo.Shown;
            Show(debugInfoButton, tray);
            debugInfoButton.EnableInClassList("active", debugStripOpen);
            debugStripWanted = tray && debugStripOpen;
            // Actual visibility comes from Surfaces.Shows for the strip's surface, not directly
            // from debugStripWanted, so both are consulted at different steps.
            var shown = Surfaces.Shows(debugStripSurface);
            Show(debugStrip, shown);
            if (!shown) return;

            // Labels are written only when their text differs, so a steady selection does not
            // re-set them on every refresh.
            var id = select.DebugId ?? "No hex selected";
            if (debugStripId.text != id) debugStripId.text = id;
            var details = select.DebugDetails
                ?? "Select a hex to see its weed pressure, seeds in soil, fertilizer and ground cover.";
            if (debugStripDetails.text != details) debugStripDetails.text = details;
            debugStrip.tooltip = select.DebugTooltip;

            // The copy button hides when no hex is selected, because there would be no ids to
            // copy.
            Show(debugCopy, select.DebugId != null);
            // For example, copied at 10.0 s: at 11.2 s the gap is 1.2 < 1.5, so it reads "Copied";
            // at 11.6 s it is back to "Copy". The label only changes when a refresh runs.
            var copied = Time.unscaledTime - controller.HexIdsCopiedAt < CopiedSeconds ? "Copied" : "Copy";
            if (debugCopy.text != copied) debugCopy.text = copied;

            // Placing after Show matters: PlaceDebugStrip returns while the hidden class is
            // present.
            PlaceDebugStrip();
            debugStrip.BringToFront();
        }

        /// From the action options' left edge to the seed bank's right edge, 6 px
        /// above the toolbar.
        void PlaceDebugStrip()
        {
            // Any missing anchor, or a hidden strip, leaves the last placement untouched.
            if (debugStrip == null || debugStrip.ClassListContains("hidden") || actionOptions == null || dockSeedBank == null
                || debugStripToolbar == null) return;
            // All three anchors are converted into root-local coordinates, so left, right and
            // bottom share one space.
            var left = root.WorldToLocal(actionOptions.worldBound.min).x;
            var right = root.WorldToLocal(dockSeedBank.worldBound.max).x;
            // Before the layout has reported these: wait for the next refit.
            var bottom = root.WorldToLocal(debugStripToolbar.worldBound.min).y;
            // A span with right at or before left is treated like unreported layout and skipped.
            if (float.IsNaN(left) || float.IsNaN(right) || float.IsNaN(bottom) || right <= left) return;
            var rootHeight = root.layout.height;
            if (float.IsNaN(rootHeight) || rootHeight <= 0f) return;

            SetIfChanged(debugStrip.style.left, left, v => debugStrip.style.left = v);
            // The span is divided by MenuScale of the strip before it becomes the width; left and
            // bottom are written unscaled.
            SetIfChanged(debugStrip.style.width, (right - left) / MenuScale(debugStrip), v => debugStrip.style.width = v);
            // The bottom offset is measured up from the root's lower edge. With a root height of
            // 800 and the toolbar top at 700, bottom is 800 - 700 + 6 = 106, leaving a 6 px gap.
            SetIfChanged(debugStrip.style.bottom, rootHeight - bottom + 6f,
                v => debugStrip.style.bottom = v);
        }

        /// Writing unconditionally on every refit would feed the geometry change back
        /// into itself, so a set value is only written again once it has moved by
        /// half a pixel or more.
        static void SetIfChanged(StyleLength now, float wanted, System.Action<float> set)
        {
            // Only a set length (keyword Undefined) is compared. A keyword value such as auto is
            // always overwritten. For example, 120.3 now and 120.6 wanted differ by 0.3, so
            // nothing is written; 121 wanted differs by 0.7, so it is written.
            if (now.keyword == StyleKeyword.Undefined && Mathf.Abs(now.value.value - wanted) < 0.5f) return;
            set(wanted);
        }

        /// The Decorate button in the toolbar, the decoration bar after the action
        /// options, and the status line and catalogue tray above the toolbar. Built
        /// once.
        void BuildDecor()
        {
            // Tool-change feedback is raised before the controller toggles decorate mode.
            decorButton = Btn(toolbar, "", () =>
            {
                Feedback.Raise(Feedback.Kind.ToolChanged);
                controller.ToggleDecorMode();
            }, "verb", "decor-button");
            decorButton.name = "decor-button";
            decorButton.tooltip = DecorateTip;
            decorButton.Add(VectorIcon.Sparkle(26));
            decorButtonLabel = Text(decorButton, "Decorate", "verb-label");
            Text(decorButton, "O", "verb-key", "mono");
            // The controller closes the catalogue and the lights, and steps back,
            // through these.
            controller.DecorCatalogueClose = CloseDecorCatalogue;
            // These four delegates let the controller call back into the HUD without holding a
            // reference to its elements; they must be assigned before the controller uses them.
            controller.DecorLightsClose = CloseColourStripByStep;
            controller.DecorBackLast = Frame5DecorBackLast;
            controller.DecorWallHeightToggle = ToggleDecorWallHeightStrip;
            KeepDecorKeysFromNavigation();

            decorBar = Box(null, "decor-bar", "hidden");
            decorBar.name = "decor-bar";
            // The bar is inserted directly after the action options, so it sits between them and
            // the following toolbar items.
            toolbar.Insert(toolbar.IndexOf(actionOptions) + 1, decorBar);

            var barRow = Box(decorBar, "decor-bar-row");

            // Place and Edit as the two ends of one pill.
            var tools = Box(barRow, "decor-tools");
            decorToolPlace = DecorToolButton(tools, "decor-tool-place", "Place",
                DecorTool.Place, "decor-tool", "decor-tool-first");
            decorToolEdit = DecorToolButton(tools, "decor-tool-edit", "Edit",
                DecorTool.Edit, "decor-tool", "decor-tool-last");

            // 'F' switches between them.
            Text(decorToolPlace, "F", "verb-key", "mono");
            // Both halves show the same key, because one key toggles between the two tools.
            Text(decorToolEdit, "F", "verb-key", "mono");
            decorToolPlace.tooltip = "Place (F or Tab)";
            decorToolEdit.tooltip = "Edit (F or Tab)";

            // The picked item: its picture and count above its name; tapping it
            // opens the catalogue.
            decorItemButton = Btn(barRow, "", OpenDecorCatalogue, "decor-item");
            decorItemButton.name = "decor-catalogue";
            decorItemPicture = Box(decorItemButton, "decor-item-picture");
            decorItemPicture.name = "decor-item-picture";
            // The count label sits inside the picture box so it overlays the picture rather than
            // the words.
            decorItemCount = DecorCountLabel(decorItemPicture, "decor-item-count");
            var words = Box(decorItemButton, "decor-item-words");
            decorItemEyebrow = Text(words, "Catalogue", "decor-item-eyebrow");
            decorItemName = Text(words, "", "decor-item-name", "w6");

            // Room for the selection's swatches.
            decorSwatches = Box(barRow, "decor-swatches");

            // While a wall is in hand, turn left and right undo and redo it instead.
            decorTurnLeft = DecorBarButton(barRow, "decor-turn-left",
                VectorIcon.Turn(16, false), "Turn left", ",",
                () =>
                {
                    // Both turn buttons branch on DecorWallInHand at press time, so the same
                    // button changes meaning as soon as a wall is picked up or put down. Turns are
                    // steps of 15 either way.
                    if (controller.DecorWallInHand) controller.UndoDecorWall(); else controller.TurnDecor(-15);
                });
            decorTurnRight = DecorBarButton(barRow, "decor-turn-right",
                VectorIcon.Turn(16, true), "Turn right", ".",
                () =>
                {
                    if (controller.DecorWallInHand) controller.RedoDecorWall(); else controller.TurnDecor(15);
                });
            // Height; with a wall in hand it switches the wall's corner.
            decorHeight = DecorBarButton(barRow, "decor-height",
                VectorIcon.Height(16), "Height", "H",
                () =>
                {
                    // The height button follows the same wall-in-hand switch as the turn buttons.
                    if (controller.DecorWallInHand) controller.SwitchDecorWallCorner();
                    else controller.StartDecorHeight();
                });
            decorHeight.tooltip = "Height (H): raise or lower · orchid up its tree · spotlight tilt · ] and [ step";
            decorMove = DecorBarButton(barRow, "decor-move",
                VectorIcon.Move(16), "Move", "M", () => controller.StartDecorMove());
            // Remove; with a wall in hand it cancels the wall.
            decorRemove = DecorBarButton(barRow, "decor-remove",
                VectorIcon.Close(14), "Remove", "Del",
                () =>
                {
                    // With a wall in hand, Remove cancels the wall rather than removing a placed
                    // decoration.
                    if (controller.DecorWallInHand) controller.CancelDecorWall();
                    else controller.RemoveDecor();
                });
            // Collect seeds or cuttings; a close icon waits, hidden, beside its own.
            decorCollect = DecorBarButton(barRow, "decor-collect",
                VectorIcon.Seed(16), "Collect", "", () => controller.CollectDecor());
            // An empty key string is passed for Collect, so its key label is blank.
            decorCollect.tooltip = CollectTip;
            decorCollectWallIcon = VectorIcon.Close(14);
            decorCollectWallIcon.style.display = DisplayStyle.None;
            // The close icon goes in at child index 1, next to the seed icon that DecorBarButton
            // added first. It stays hidden until something sets its display.
            decorCollect.Insert(1, decorCollectWallIcon);

            // The status line, ignoring the pointer; refitted when its height
            // changes.
            decorStatus = Text(null, "", "decor-status", "glass", "hidden");
            decorStatus.name = "decor-status";
            // Ignoring the pointer lets clicks pass through the status line to whatever lies
            // beneath it.
            decorStatus.pickingMode = PickingMode.Ignore;
            decorStatus.RegisterCallback<GeometryChangedEvent>(e =>
            {
                // Only a height change of more than 0.25 px refits. Width or position changes,
                // including those from the margin PlaceDecorStatus sets, do not retrigger it.
                if (Mathf.Abs(e.newRect.height - e.oldRect.height) > 0.25f) PlaceDecorStatus();
            });
            // The light strip is built for pointer use (touch false) and has no parent yet; it is
            // attached elsewhere.
            decorLightStrip = BuildDecorLightStrip(null, "decor-light", false, "decor-light-strip");

            // The catalogue tray, above the toolbar; its size feeds the panel
            // scales.
            decorStrip = Box(null, "decor-strip", "glass", "hidden");
            decorStrip.name = "decor-strip";
            // The tray carries two geometry callbacks: the panel scales are applied first, then
            // the status line is refitted.
            decorStrip.RegisterCallback<GeometryChangedEvent>(_ => ApplyPanelScales());
            // Each insert goes at the toolbar's current index and pushes the toolbar down by one.
            // The sibling order ends up tray, status line, toolbar, which puts the status line
            // directly above the toolbar.
            toolbar.parent.Insert(toolbar.parent.IndexOf(toolbar), decorStrip);

            // The status line goes above the toolbar too.
            toolbar.parent.Insert(toolbar.parent.IndexOf(toolbar), decorStatus);

            // Refit the status line whenever the tray's geometry changes.
            decorStrip.RegisterCallback<GeometryChangedEvent>(_ => PlaceDecorStatus());

            BuildDecorWallOverlays();
        }

        /// Shows the status line while decorating with text to show, lifts it above
        /// whatever strip or catalogue tray is shown, and rescales the panels when
        /// the height above the tray has changed.
        private void PlaceDecorStatus()
        {
            // The frame-5 placement runs first, even when the status line has not been built.
            PlaceFrame5DecorStatus();
            if (decorStatus == null) return;
            // The status line never shows on touch, outside decorate mode, or with empty text.
            var shows = decorShown && !touchActive && !string.IsNullOrEmpty(decorStatus.text);
            Show(decorStatus, shows);
            // Remembered beyond its own visibility.
            if (shows && decorStatus.layout.height > 0f) decorStatusHeight = decorStatus.layout.height;
            // For example, a colour strip 40 px high with an 8 px bottom margin gives 48, so the
            // status line's margin becomes 54 and it sits above the strip.
            var margin = DecorStatusGap + DecorStripOrCatalogueHeight;
            if (Mathf.Abs(decorStatus.resolvedStyle.marginBottom - margin) > 0.25f)
                decorStatus.style.marginBottom = margin;
            // The panels are rescaled only when the total over the tray has moved by more than
            // 0.25 px since decorOverTrayApplied.
            if (Mathf.Abs(DecorOverTrayHeight - decorOverTrayApplied) > 0.25f)
                ApplyPanelScales();
        }

        /// The height of what stands above the toolbar, margin included: without
        /// touch, the colour strip or else the wall height strip where laid out;
        /// otherwise the catalogue tray's.
        private float DecorStripOrCatalogueHeight
        {
            get
            {
                if (!touchActive)
                {
                    // A layout height of zero means the strip is not laid out. The colour strip
                    // wins over the wall height strip when both are laid out.
                    if (decorColourStrip != null && decorColourStrip.layout.height > 0f)
                        return decorColourStrip.layout.height + decorColourStrip.resolvedStyle.marginBottom;
                    if (decorWallHeightStrip != null && decorWallHeightStrip.layout.height > 0f)
                        return decorWallHeightStrip.layout.height + decorWallHeightStrip.resolvedStyle.marginBottom;
                }
                // On touch the strips are never counted; only the catalogue's shown height is
                // used.
                return DecorCatalogueShownHeight;
            }
        }

        /// Everything above the toolbar while decorating: the strip or catalogue
        /// height, plus the status line's remembered height and gap.
        private float DecorOverTrayHeight =>
            DecorStripOrCatalogueHeight + (decorStatus != null && decorShown && !touchActive
                ? decorStatusHeight + DecorStatusGap : 0);

        /// <summary>
        /// Builds one half of the Place/Edit pill. The press raises tool-change feedback, then sets
        /// the controller's tool to the value captured for this button.
        /// </summary>
        Button DecorToolButton(VisualElement parent, string name, string label,
            DecorTool tool, params string[] classes)
        {
            var button = Btn(parent, label, () =>
            {
                Feedback.Raise(Feedback.Kind.ToolChanged);
                controller.SetDecorTool(tool);
            }, classes);
            button.name = name;
            return button;
        }

        /// Twelve colour boxes in a row, a cursor ring over one of them, and a Test
        /// button. On touch a box steps its colour and holding fills the strip;
        /// otherwise a click presses the box and a right click steps it back.
        DecorStripParts BuildDecorLightStrip(VisualElement parent, string prefix, bool touch,
            params string[] classes)
        {
            // The same builder serves both light strips; the prefix keeps their element names
            // distinct.
            var parts = new DecorStripParts { Root = Box(parent, classes) };
            parts.Root.name = prefix + "-strip";
            var row = Box(parts.Root, "decor-light-boxes");
            for (var i = 0; i < 12; i++)
            {
                // The loop variable is copied so each handler keeps its own box number. The
                // handlers all share i, which has reached 12 by the time any of them runs.
                var index = i;
                // Needed inside its own click handler.
                Button box = null;
                // A click that ends a hold is not a press.
                box = Btn(row, "", () =>
                {
                    // TakeHeld swallows the click that ends a hold, so a hold on touch fills the
                    // strip without also stepping the box.
                    if (TakeHeld(box)) return;
                    Feedback.Raise(Feedback.Kind.Selection);
                    if (touch) controller.StepDecorLightBox(index, 1);
                    else controller.PressDecorLightBox(index);
                }, "decor-light-box");
                box.name = string.Format("{0}-box-{1}", prefix, i);
                parts.Boxes.Add(box);
                // Touch and pointer differ here: touch gets a hold that fills from this box,
                // pointer gets a secondary-button press that steps back one colour.
                if (touch) OnHold(box, () => controller.FillDecorLightStrip(index));
                else box.RegisterCallback<PointerDownEvent>(e =>
                {
                    // Button 1 is the secondary (right) button. Stopping propagation keeps the
                    // press from reaching the elements around the box.
                    if (e.button != 1) return;
                    e.StopPropagation();
                    Feedback.Raise(Feedback.Kind.Selection);
                    controller.StepDecorLightBox(index, -1);
                });
            }
            // The first and last boxes get end classes so the row can be styled as one piece.
            parts.Boxes[0].AddToClassList("decor-light-box-first");
            parts.Boxes[^1].AddToClassList("decor-light-box-last");
            parts.Cursor = Box(row, "decor-light-cursor-ring");
            parts.Cursor.pickingMode = PickingMode.Ignore;
            // One box's width.
            parts.Cursor.style.width = Length.Percent(100f / 12f);
            parts.Test = Btn(parts.Root, "Test", () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                controller.ToggleDecorLightTest();
            }, "decor-light-test");
            parts.Test.name = prefix + "-test";
            parts.Test.tooltip = "Preview, for you alone";
            return parts;
        }

        /// Paints the boxes with the strip's colours, marks the cursor's box, and
        /// places the cursor ring over it, hidden when there is no cursor.
        static void MarkDecorStrip(DecorStripParts parts,
            IReadOnlyList<int> colors, int cursor)
        {
            // StripOf expands the colours into the per-box mix. Each of the twelve mix entries
            // indexes LightColors, which gives a name for the tooltip and a colour for the
            // background.
            var mix = Torlavex.Live.DecorLooks.StripOf(colors);
            for (var i = 0; i < parts.Boxes.Count; i++)
            {
                var (res, col) = Torlavex.Live.DecorLooks.LightColors[mix[i]];
                parts.Boxes[i].style.backgroundColor = col;
                parts.Boxes[i].tooltip = res + ": click for the next colour, double-click to fill to the end";
                parts.Boxes[i].EnableInClassList("decor-light-cursor", i == cursor);
            }
            // A negative cursor means no cursor: the ring hides and Test loses its active class.
            parts.Cursor.style.display = cursor < 0 ? DisplayStyle.None : DisplayStyle.Flex;
            if (cursor >= 0)
                parts.Cursor.style.left = Length.Percent(100f * cursor / parts.Boxes.Count);
            parts.Test.EnableInClassList("active", cursor >= 0);
        }

        /// Redraws the lights only when the controller's cursor has moved.
        void MoveDecorLightCursor()
        {
            // The cached decorLightCursor is compared first, so repeated calls with an unchanged
            // cursor draw nothing.
            if (controller == null || controller.DecorLightCursor == decorLightCursor) return;
            decorLightCursor = controller.DecorLightCursor;
            ShowDecorLight(controller.DecorLightChoice());
        }

        /// Both light strips at once: hidden without a light, otherwise left to
        /// their style and marked with its colours and the cursor.
        void ShowDecorLight(
            (Torlavex.Live.DecorLooks.Look Look, IReadOnlyList<int> Colors)? light)
        {
            foreach (var strip in new[] { decorLightStrip, frDecorLightStrip })
                if (strip != null)
                {
                // Hidden visibility keeps the strip's room in the layout. The null keyword hands
                // visibility back to the stylesheet instead of forcing it visible.
                strip.Root.style.visibility = light != null ? new StyleEnum<Visibility>(StyleKeyword.Null) : Visibility.Hidden;
                // The cursor is read live from the controller rather than from the cached field.
                if (light != null) MarkDecorStrip(strip, light.Value.Colors, controller.DecorLightCursor);
                }
            // The light button is updated even when both strips are missing.
            ShowDecorLightButton(light);
        }

        /// <summary>
        /// Every bar button raises selection feedback before its action runs. Its children are
        /// added as icon, label, then key label.
        /// </summary>
        Button DecorBarButton(VisualElement parent, string name, VectorIcon icon,
            string label, string key, System.Action run)
        {
            var button = Btn(parent, "", () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                run();
            }, "decor-bar-button");
            button.name = name;
            button.Add(icon);
            Text(button, label, "decor-bar-label");
            Text(button, key, "verb-key", "mono");
            return button;
        }

        // In decor mode the keyboard drives the decor: a submit must not also press the
        // focused control.
        void KeepDecorKeysFromNavigation()
            => root.RegisterCallback<NavigationSubmitEvent>(e => { if (controller.DecorMode) e.StopPropagation(); }, TrickleDown.TrickleDown);
    }
}
