/*
 * Drives the decor bar while an item is in hand. It swaps the bar's words, key hints and enabled
 * states between wall drawing and normal decorating, and picks the one status sentence for the
 * current decor state. It also builds colour choices three ways: inline swatches, a single chooser
 * button that opens the colour page, or a button that toggles a horizontally scrolling colour
 * strip. The page and strip share binding fields (decorColourPageOf, decorColourChoose,
 * decorColourShow, decorColourShown) and registered surfaces. CloseColourPage is the one teardown
 * for both, and it runs before any strip opens and whenever the bound look, chooser or mode
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Live;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, Play.IFieldProjector
    {
        /// <summary>The wall row's controls name the hand's words, not the plant's.</summary>
        void ShowDecorWallControls()
        {
            // Finds the first Label carrying the class inside the button and writes it only when
            // the text differs, so calling this every refresh does not rewrite unchanged labels; a
            // null button or a missing label is skipped.
            void Label(VisualElement button, string className, string text)
            {
                var label = button?.Q<Label>(null, className);
                if (label != null && label.text != text) label.text = text;
            }
            // decorWallControls remembers that wall words are showing, so the plant words are
            // restored once on the first pass after the wall leaves the hand, and every later pass
            // returns at once.
            bool on = controller.DecorWallInHand;
            if (!on && !decorWallControls) return;
            decorWallControls = on;
            var draft = controller.DecorWallDraft;
            Label(decorTurnLeft, "decor-bar-label", on ? "Undo" : "Turn left");
            Label(decorTurnRight, "decor-bar-label", on ? "Redo" : "Turn right");
            Label(decorHeight, "decor-bar-label", on ? "Corner" : "Height");
            Label(decorMove, "decor-bar-label", on ? "Done" : "Move");
            Label(decorRemove, "decor-bar-label", on ? RazeCancelLabel : "Remove");
            // When the controller gives no remove label, the fallback is the "Remove point"
            // wording on the desktop bar and plain "Remove" on the Frame 5 bar.
            Label(decorCollect, "decor-bar-label", on ? (controller.DecorWallRemoveLabel ?? "Remove point") : "Collect");
            Label(frDecorRemove, "fr-label", on ? (controller.DecorWallRemoveLabel ?? "Remove") : "Remove");
            frDecorRemove?.EnableInClassList("fr5-decor-wall-remove", on);
            if (decorCollect != null)
            {
                decorCollect.tooltip = on ? WallRemoveTip : CollectTip;
                // The button's first child and decorCollectWallIcon swap display, so only one of
                // the two icons shows at a time.
                decorCollect[0].style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
                decorCollectWallIcon.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // Any content in the draft counts as drawing; this later decides whether Cancel can
            // appear.
            bool drawing = !draft.Empty;
            if (decorHeight != null) decorHeight.tooltip = on
                ? WallCornerTip
                : "Height (H): raise or lower · orchid up its tree · spotlight tilt · ] and [ step";
            // In wall mode Undo shows a backspace hint, Done shows Enter and Cancel shows Esc,
            // while Redo and Corner get empty hints.
            Label(decorTurnLeft, "verb-key", on ? "⌫" : ",");
            Label(decorTurnRight, "verb-key", on ? "" : ".");
            Label(decorHeight, "verb-key", on ? "" : "H");
            Label(decorMove, "verb-key", on ? "Enter" : "M");
            Label(decorRemove, "verb-key", on ? "Esc" : "Del");
            Label(frDecorTurnLeft, "fr-label", on ? "Undo" : "Turn left");
            Label(frDecorTurnRight, "fr-label", on ? "Redo" : "Turn right");
            Label(frDecorHeight, "fr-label", on ? "Corner" : "Height");
            Label(frDecorPlace, "fr-label", on ? "Done" : "Put here");
            // Outside wall mode the wall-height button is hidden and its strip closed, and the
            // method returns before the enabled states below, which are set only for wall mode.
            if (!on)
            {
                if (frDecorWallHeight != null) Show(frDecorWallHeight, false);
                CloseDecorWallHeightStrip();
                return;
            }
            // An empty draft counts as buildable, so the Frame 5 Done stays enabled at the start,
            // while the desktop Done below follows DecorWallBuildable alone.
            bool buildable = draft.Empty || controller.DecorWallBuildable;
            // decorMove gates the whole desktop row; the other desktop buttons are used without
            // null checks, so they must exist whenever decorMove does.
            if (decorMove != null)
            {
                decorTurnLeft.SetEnabled(draft.CanUndo);
                decorTurnRight.SetEnabled(draft.CanRedo);
                // Corner is enabled only when DecorWallCornerTarget is above zero.
                decorHeight.SetEnabled(controller.DecorWallCornerTarget > 0);
                decorHeight.EnableInClassList("active", false);
                decorMove.SetEnabled(controller.DecorWallBuildable);
                // Move is never shown as active while a wall is held.
                decorMove.EnableInClassList("active", false); // a held wall is a draft
                decorRemove.SetEnabled(true);
                decorCollect?.SetEnabled(controller.DecorWallCanRemove);
            }
            if (frDecorPlace != null)
            {
                frDecorTurnLeft.SetEnabled(draft.CanUndo);
                frDecorTurnRight.SetEnabled(draft.CanRedo);
                Show(frDecorHeight, true);
                frDecorHeight.SetEnabled(controller.DecorWallCornerTarget > 0);
                // The wall-height button shows and is enabled only under fr5DecorD, and its open
                // look follows whether decorWallHeightStrip currently exists.
                Show(frDecorWallHeight, fr5DecorD);
                frDecorWallHeight?.SetEnabled(fr5DecorD);
                frDecorWallHeight?.EnableInClassList("decor-colour-open-on", decorWallHeightStrip != null);
                Show(frDecorMove, false);
                Show(frDecorCollect, false);
                Show(frDecorLetGo, false);
                Show(frDecorSet, false);
                Show(frDecorPlace, true);
                frDecorPlace.SetEnabled(buildable);
                Show(frDecorUndo, false);
                // A non-null remove label means removal is on offer: Remove then replaces Cancel,
                // and Cancel shows only while drawing, so the two never appear together.
                bool removing = controller.DecorWallRemoveLabel != null;
                Show(frDecorCancel, drawing && !removing);
                Show(frDecorRemove, removing);
                frDecorRemove.SetEnabled(controller.DecorWallCanRemove);
                // Separator 1 is shown only alongside Remove, and only on the fr5DecorD layout
                // when at least two separators exist.
                if (fr5DecorD && frDecorSeps != null && frDecorSeps.Length > 1)
                    Show(frDecorSeps[1], removing);
            }
            // SetValueWithoutNotify keeps the slider in step with the draft without firing its
            // change callback, and the comparison skips redundant writes; a draft of 240 cm reads
            // as "240 cm".
            if (decorWallHeightSlider != null && decorWallHeightSlider.value != draft.HeightCm)
                decorWallHeightSlider.SetValueWithoutNotify(draft.HeightCm);
            if (decorWallHeightValue != null)
                decorWallHeightValue.text = $"{draft.HeightCm} cm";
        }

        /// <summary>
        /// The status line while decorating: the wall draft, the placement ghost,
        /// the height and move states, or a transient note.
        /// </summary>
        string DecorStatus()
        {
            // A held wall takes precedence over every other decor status.
            if (controller.DecorWallInHand) return DecorWallStatus();
            // When nothing is being edited, the order is: orchid status, then the missing-ghost
            // prompt, then a ghost refusal, then the joined note, then the placing prompt.
            if (!controller.DecorEditing)
            {
                var orchidHere = controller.OrchidStatus(touchActive);
                if (orchidHere != null) return orchidHere;
                var hover = controller.DecorGhost;
                if (hover == null) return touchActive ? "Tap a spot." : "Click to place. Hold and drag to turn.";
                // Only the refusal element of the ghost's eleven-part tuple is read here.
                var (_, _, _, _, _, refusal, _, _, _, _, _) = hover.Value;
                if (refusal != null) return controller.DecorProblem(refusal);
                if (controller.DecorJoined) return JoinedWords;
                return touchActive ? "Drag into place." : "Click to place. Hold and drag to turn.";
            }
            // Applies when the shown height has reached the upper limit, or when the limits are
            // inverted (To below From), which leaves no room at all; for example, a shown height
            // of 180 with To of 180 reads as the height words followed by " - Max height reached".
            if (controller.DecorHeightOn && controller.DecorHeightShown is { } could
                && controller.DecorHeightLimits is { } cloud && (could.Item2 >= cloud.high || cloud.high < cloud.low))
            {
                var word = HeightWords(could.Item1, could.Item2);
                if (cloud.high < cloud.low)
                {
                    // The cause is chosen by an exact match on Why; any other reason gets the
                    // tree-too-small wording.
                    var cause = cloud.highWhy == "This stem is too thin here"
                        ? "this stem is too thin for this orchid" : "this tree is too small for this orchid";
                    return touchActive ? $"{word}: {cause}." : $"{word}: {cause}. Esc cancels.";
                }
                return word + " - Max height reached";
            }
            // A lift at its highest gets the max-height wording even when height mode is not on.
            if (controller.DecorLiftAtHighest && controller.DecorHeightShown is { } top && top.Item1 == Play.SiteController.DecorHeightKind.Lift)
                return HeightWords(top.Item1, top.Item2) + " - Max height reached";
            if (controller.DecorHeightOn && controller.DecorHeightShown is { } shown)
                return touchActive
                    ? HeightWords(shown.Item1, shown.Item2) + ". Drag up or down."
                    : HeightWords(shown.Item1, shown.Item2) + " - Click to set or Esc to cancel";
            if (controller.DecorMoving)
            {
                if (controller.DecorMoveRefusal != null) return controller.DecorProblem(controller.DecorMoveRefusal);
                if (controller.DecorJoined) return JoinedWords;
                // A mouse move done by dragging gets an empty status line rather than a click
                // prompt.
                return touchActive ? "Drag to place" : controller.DecorMoveByDrag ? "" : "Click to place.";
            }
            if (controller.DecorNote != null) return controller.DecorNote;
            // With no movement or note to report, the line depends on how many items are selected.
            var n = controller.DecorSelection.Count;
            if (n == 0) return touchActive ? "Tap an item." : "Click an item.";
            // Two or more selected items that resolve to a light choice read as a count, for
            // example "3 lights".
            if (n > 1 && controller.DecorLightChoice() is { } light)
                return $"{n} lights";
            return touchActive ? "" : "Drag to move.";
        }

        /// <summary>The note for a joined placement; the modifier key for a free
        /// placement is named per platform.</summary>
        string JoinedWords => touchActive
            ? "Joined."
            : $"Joined. Hold {AltKeyName} to place it freely.";

        /// <summary>
        /// Both the macOS editor and the macOS player name the key Option; every other platform
        /// says Alt.
        /// </summary>
        static string AltKeyName => UnityEngine.Application.platform == RuntimePlatform.OSXEditor
            || UnityEngine.Application.platform == RuntimePlatform.OSXPlayer
            ? "Option" : "Alt";

        /// <summary>
        /// Build one swatch per offered palette into a decor-bar swatch row, stamp
        /// the picked one, and bind placement. Each swatch is named `{prefix}-{index}`.
        /// `look.OfferedCount < 2` is the single-colourway case and reads as nothing
        /// to choose; more than four offers turn into the colour chooser.
        /// </summary>
        void FillSwatches(VisualElement row, DecorLooks.Look look, int chosen, Action<int> choose, string prefix, string swatchClass = "decor-swatch")
        {
            // The row is cleared first, so a rebuild never stacks swatches on old ones.
            row.Clear();
            // On touch, an open colour page bound to another look or chooser is closed;
            // object.Equals treats delegates with the same target and method as the same chooser.
            // Tile rows are left out of this.
            if (touchActive && swatchClass != "decor-tile-swatch" && (decorColourPageOf != look.Id || !object.Equals(decorColourChoose, choose))) CloseColourPage();
            // Keeps an open page's highlight matching the chosen palette, calling decorColourShow
            // only when the highlighted palette differs.
            if (touchActive && swatchClass != "decor-tile-swatch" && decorColourShown != chosen) decorColourShow?.Invoke(chosen);
            // With fewer than two offers the row stays empty.
            if (look.OfferedCount < 2) return;
            var palette = swatchClass == "decor-tile-swatch" || row != frDecorSwatches;
            // More than four offers collapse into the chooser button instead of inline swatches.
            if (look.OfferedCount > (swatchClass == "decor-tile-swatch" ? SwatchesOnATile : palette ? SwatchesInARow : SwatchesInTheFrame5Bar)) { FillColourChooser(row, look, chosen, choose, prefix, swatchClass == "decor-tile-swatch"); return; }
            for (int colourOption = 0; colourOption < look.Palettes.Count; colourOption++)
            {
                if (!look.Offers(colourOption)) continue;
                // Each pass copies the index, so every click handler captures its own value
                // instead of the shared loop variable.
                var index = colourOption;
                var sw = Btn(row, "", () => { Feedback.Raise(Feedback.Kind.Selection); choose(index); }, swatchClass);
                // Names use the palette index, not the position among offers, so gaps appear:
                // offers 0, 2 and 5 give prefix-0, prefix-2 and prefix-5.
                sw.name = $"{prefix}-{colourOption}";
                sw.userData = colourOption;
                sw.tooltip = look.Palettes[colourOption].Name;
                // A palette with no colours shows gray, and a second colour becomes an accent box
                // inside the swatch.
                sw.style.backgroundColor = look.Palettes[colourOption].Colors.Length > 0 ? look.Palettes[colourOption].Colors[0] : Color.gray;
                if (look.Palettes[colourOption].Colors.Length > 1)
                    Box(sw, "decor-swatch-accent").style.backgroundColor = look.Palettes[colourOption].Colors[1];
                sw.EnableInClassList("decor-swatch-chosen", colourOption == chosen);
            }
        }

        /// <summary>Close the colour page and the colour strip and release their surfaces.</summary>
        void CloseColourPage()
        {
            // Closes the page unconditionally; the strip part below runs only when a strip exists.
            decorColourPage?.RemoveFromHierarchy(); decorColourPage = null;
            if (decorColourStrip != null) { decorColourStrip.RemoveFromHierarchy(); decorColourStrip = null; Surfaces.Closed(decorColourStripSurface); decorColourButton?.RemoveFromClassList("decor-colour-open-on");
                // When the strip was showing lights and the light test is running, the test is
                // switched off with it.
                if (decorColourStripLit && controller != null && controller.DecorLightTesting) controller.ToggleDecorLightTest();
                // Clearing the swatch signature and setting dirty forces the bar's swatches to be
                // rebuilt on the next refresh, and ShowDecorStrip re-lays the bar without the
                // strip.
                decorColourStripLit = decorColourStripPalettes = false; decorSwatchSignature = null; dirty = true; ShowDecorStrip(); }
            // The page bindings and page surface are always released, even when nothing was open.
            decorColourPageOf = null; decorColourChoose = null; decorColourShow = null; Surfaces.Closed(decorColourSurface);
        }

        /// <summary>On touch, keep the colour page inside the safe area and above the
        /// Frame 5 decor bar: at the side in landscape, along the bottom in portrait.</summary>
        void PlaceColourPage()
        {
            // Off touch, the generic inside-the-surface rule is used instead of the placement
            // below.
            if (!touchActive) { KeepSurfaceInside(decorColourSurface); return; }
            var page = decorColourPage;
            if (page == null) return;
            page.EnableInClassList("decor-colour-side", phLandscape);
            // SetIfChanged skips writing a style that already holds the value.
            SetIfChanged(page.style.right, phSafe.Right + 4f, v => page.style.right = v);
            var bottom = phSafe.Bottom + 4f;
            // The bottom edge is the larger of the safe inset plus 4 and the height from the
            // root's bottom to the top of a visible decor bar plus 4; for example, a root ending
            // at 800 and a bar starting at 700 give 104.
            if (frDecor != null && !frDecor.ClassListContains("hidden") && frDecor.worldBound.height > 0f)
                bottom = Mathf.Max(bottom, root.worldBound.yMax - frDecor.worldBound.yMin + 4f);
            SetIfChanged(page.style.bottom, bottom, v => page.style.bottom = v);
            // In landscape the page is pinned at top, right and bottom with left cleared, forming
            // a side column; in portrait top is cleared and left and right are pinned, forming a
            // bottom band.
            if (phLandscape)
            {
                page.style.left = StyleKeyword.Null;
                SetIfChanged(page.style.top, phSafe.Top + 4f, v => page.style.top = v);
            }
            else
            {
                page.style.top = StyleKeyword.Null;
                SetIfChanged(page.style.left, phSafe.Left + 4f, v => page.style.left = v);
            }
        }

        /// <summary>The bounded colour picker: a row with many colours turns into one
        /// button showing the current colour, which opens the colour page.</summary>
        void FillColourChooser(VisualElement row, DecorLooks.Look look, int chosen,
            Action<int> choose, string prefix, bool tile)
        {
            // Tile rows get only a colour count, with no button.
            if (tile) { Text(row, $"{look.OfferedCount} colours", "decor-tile-colours"); return; }
            var open = Btn(row, "", () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                // The page opens with the look, choice and chooser that were captured when this
                // row was filled.
                OpenColourPage(look, chosen, choose, prefix);
            }, "decor-colour-open");
            open.name = prefix + "-open";
            var sample = Box(open, "decor-colour-sample");
            // A choice outside the palettes, such as -1, leaves the sample blank and labels it
            // "Mixed colours".
            if (chosen >= 0 && chosen < look.Palettes.Count)
            {
                sample.style.backgroundColor = look.Palettes[chosen].Colors[0];
                if (look.Palettes[chosen].Colors.Length > 1)
                    Box(sample, "decor-swatch-accent").style.backgroundColor = look.Palettes[chosen].Colors[1];
            }
            var label = Box(open, "decor-colour-label");
            Text(label, chosen >= 0 && chosen < look.Palettes.Count ? look.Palettes[chosen].Name : "Mixed colours", "decor-colour-name");
            Text(label, $"{look.OfferedCount} colours", "decor-colour-count");
        }

        /// <summary>The decor bar's colour control: one button that shows the current
        /// palette or light colour and opens or closes the colour strip.</summary>
        void FillDecorColours(VisualElement row, VisualElement picture, DecorLooks.Look look, int chosen, Action<int> choose,
            bool swatches, bool lit)
        {
            // The stored references are cleared before rebuilding, so later updates never touch
            // elements from an earlier row; ShowDecorColourButton returns early while
            // decorColourSample is null.
            row.Clear();
            decorColourButton = null;
            decorColourSample = null;
            decorColourName = null;
            decorColourPicture = picture;
            // The Frame 5 swatch row always gets the button, even with nothing to pick, in which
            // case it is disabled.
            bool palette = row == frDecorSwatches;
            // Palettes count only when swatches are asked for and at least two are offered; the
            // flag is stored for ShowDecorLightButton to read.
            bool palettes = decorColourButtonPalettes = swatches && look.OfferedCount >= 2;
            // An open strip is closed when its look, chooser, palette mode or light mode no longer
            // matches this fill.
            if (decorColourStrip != null && (decorColourPageOf != look.Id || !object.Equals(decorColourChoose, choose) || decorColourStripPalettes != palettes || decorColourStripLit != lit)) CloseColourPage();
            if (decorColourStrip != null && decorColourShown != chosen) decorColourShow?.Invoke(chosen);
            if (!palettes && !lit && !palette) return;
            // One press toggles: it closes an open strip or opens a fresh one.
            var open = decorColourButton = Btn(row, "", () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                if (decorColourStrip != null) CloseColourPage();
                else OpenColourStrip(look, chosen, choose, palettes, lit);
            }, "decor-colour-open");
            open.name = "decor-swatch-open";
            open.tooltip = "Open or close the colors";
            decorColourSample = Box(open, "decor-colour-sample");
            var label = Box(open, "decor-colour-label");
            Text(label, "Colors…", "decor-colour-eyebrow");
            decorColourName = Text(label, "", "decor-colour-name");
            open.EnableInClassList("decor-colour-open-on", decorColourStrip != null);
            open.SetEnabled(palettes || lit);
            // Palettes take precedence over light colours for what the button shows.
            if (palettes) ShowDecorColourButton(look, chosen);
            else if (lit) ShowDecorLightButton(controller.DecorLightChoice());
        }

        /// <summary>
        /// This small control holds the current palette, and the real colour row
        /// stays one press away.
        /// </summary>
        void ShowDecorColourButton(DecorLooks.Look look, int palette)
        {
            if (decorColourSample == null) return;
            // Clearing removes the previous accent box before a new one is added.
            decorColourSample.Clear();
            var ready = palette >= 0 && palette < look.Palettes.Count;
            // A null style keyword clears the inline colour, so the stylesheet's colour shows for
            // an out-of-range palette.
            decorColourSample.style.backgroundColor = ready ? look.Palettes[palette].Colors[0] : new StyleColor(StyleKeyword.Null);
            if (ready && look.Palettes[palette].Colors.Length > 1)
                Box(decorColourSample, "decor-swatch-accent").style.backgroundColor = look.Palettes[palette].Colors[1];
            decorColourName.text = ready ? look.Palettes[palette].Name : "Mixed colors";
        }

        /// <summary>Without palettes, the button shows the first light colour of the
        /// selected lights' strip.</summary>
        void ShowDecorLightButton((DecorLooks.Look look, IReadOnlyList<int> part)? light)
        {
            // Nothing changes when palettes own the button, when there is no sample yet, or when
            // no light is chosen.
            if (decorColourSample == null || decorColourButtonPalettes || light is not { } shown) return;
            // The first entry of the strip built from the selected parts indexes LightColors,
            // which yields a name and colour pair.
            var (name, color) = DecorLooks.LightColors[DecorLooks.StripOf(shown.part)[0]];
            decorColourSample.Clear();
            decorColourSample.style.backgroundColor = color;
            decorColourName.text = name;
        }

        /// <summary>
        /// Builds the colour strip beside the decor bar and binds it to the look and chooser. A
        /// palette row scrolls horizontally to the chosen swatch, and light colours appear either
        /// in their own row (Frame 5) or after the palettes.
        /// </summary>
        void OpenColourStrip(DecorLooks.Look look, int chosen, Action<int> choose, bool palettes, bool lit)
        {
            // Any page, strip or wall-height strip is closed first, so at most one of these panels
            // is open.
            CloseColourPage(); CloseDecorWallHeightStrip(); bool frame5 = Frame5DecorColours;
            // Frame 5 needs its bar; otherwise the strip is desktop-only and needs decorStrip
            // attached to a parent.
            if (frame5 ? frDecor == null : touchActive || (decorStrip?.parent == null)) return;
            // The surface is registered once and then reused, and its Close points back to
            // CloseColourPage.
            decorColourStripSurface ??= Surfaces.Register(new Surface { Id = "decor-colour-strip",
                Kind = SurfaceKind.Panel, Scope = SurfaceScope.Field, Attach = SurfaceAttach.Edge,
                Layer = SurfaceLayer.Frame, Modality = SurfaceModality.None, Owner = this,
                Close = CloseColourPage });
            // When the surface system refuses to open, nothing is built and no bindings change.
            if (!Surfaces.Open(decorColourStripSurface)) return;
            // These bindings are what FillDecorColours compares to decide whether the open strip
            // is stale.
            decorColourPageOf = look.Id; decorColourChoose = choose; decorColourStripPalettes = palettes; decorColourStripLit = lit;
            var strip = decorColourStrip = Box(null, "decor-colour-strip", frame5 ? "fr5-decor-colour-strip" : "glass");
            strip.name = "decor-colour-strip";
            if (frame5) frDecor.Add(strip);
            else decorStrip.parent.Insert(decorStrip.parent.IndexOf(decorStrip), strip);
            decorColourStripSurface.Element = strip;
            var lightParts = frame5 ? frDecorLightStrip : decorLightStrip;
            VisualElement colourRow = strip, lightRow = strip;
            // Lit Frame 5 strips put the lights in the first row and, when palettes exist, the
            // palettes in a second row.
            if (frame5 && lit) { strip.AddToClassList("fr5-decor-colour-strip-lit");
                lightRow = Box(strip, "fr5-decor-strip-row"); lightRow.Add(lightParts.Root);
                if (palettes) colourRow = Box(strip, "fr5-decor-strip-row", "fr5-decor-strip-row-next"); }
            // decorColourShown records the highlighted palette, so fill passes can tell when
            // decorColourShow must refresh it.
            var buttons = new List<VisualElement>(); decorColourShown = chosen; decorColourShow = Show;
            // A passing preview marks only the hovered swatch; Show also commits it as the shown
            // palette.
            void Preview(int index)
            {
                foreach (var button in buttons)
                    button.EnableInClassList("decor-swatch-chosen", button.name == $"decor-swatch-{index}");
            }
            void Show(int index)
            {
                decorColourShown = index;
                Preview(index);
            }
            if (palettes)
            {
                var scroll = new ScrollView(ScrollViewMode.Horizontal) { name = "decor-colour-row" };
                scroll.AddToClassList("decor-colour-strip-scroll");
                // The scrollbar is hidden; scrolling is done by arrows outside Frame 5 and by
                // dragging the content.
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                // No side arrows in Frame 5: its colour strip simply scrolls horizontally.
                var back = frame5 ? null : ColourArrow(colourRow, "decor-colour-back", false, scroll);
                colourRow.Add(scroll);
                var next = frame5 ? null : ColourArrow(colourRow, "decor-colour-next", true, scroll);
                // The side arrows show only while there is more to scroll their way.
                void AfterScrollMotion()
                {
                    if (back == null || next == null) return;
                    var limit = Mathf.Max(0f, scroll.contentContainer.layout.width - scroll.contentViewport.layout.width);
                    back.EnableInClassList("hidden", !(scroll.scrollOffset.x > 0.5f));
                    next.EnableInClassList("hidden", !(scroll.scrollOffset.x < limit - 0.5f));
                }
                VisualElement chosenSwatch = null;
                // Swatches follow OffersSorted order, and each carries its palette index in its
                // name.
                foreach (var offer in look.OffersSorted)
                {
                    var swatch = Btn(scroll.contentContainer, "", () =>
                    {
                        Feedback.Raise(Feedback.Kind.Selection);
                        choose(offer);
                    }, "decor-colour-swatch");
                    swatch.name = $"decor-swatch-{offer}";
                    swatch.tooltip = ColourWords(look, offer, 3);
                    swatch.style.backgroundColor = look.Palettes[offer].Colors[0];
                    if (look.Palettes[offer].Colors.Length > 1)
                        Box(swatch, "decor-swatch-accent").style.backgroundColor = look.Palettes[offer].Colors[1];
                    swatch.EnableInClassList("decor-swatch-chosen", offer == chosen);
                    if (offer == chosen) chosenSwatch = swatch;
                    // Hovering previews a palette, and leaving returns to the choice captured when
                    // the strip opened.
                    swatch.RegisterCallback<PointerEnterEvent>(_ => Preview(offer));
                    swatch.RegisterCallback<PointerLeaveEvent>(_ => Preview(chosen));
                    buttons.Add(swatch);
                }
                // A fresh strip starts at the chosen palette's section, without a
                // scroll animation.
                bool placed = false;
                scroll.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    // Geometry changes fire repeatedly, and the placed flag makes the initial
                    // scroll happen only on the first change.
                    if (placed || chosenSwatch == null) return;
                    // By default the chosen swatch's left edge lands 4 px inside the viewport.
                    var offset = chosenSwatch.worldBound.x - scroll.contentViewport.worldBound.x - 4f;
                    var swatchEdge = chosenSwatch.resolvedStyle.borderBottomLeftRadius;
                    // Outside Frame 5, with rounded swatches and a viewport wide enough, the
                    // swatch's right edge is aligned instead, leaving 24 px plus the corner radius
                    // at the right.
                    if (!frame5 && swatchEdge > 0f && scroll.contentViewport.worldBound.width - 28f - 2f * swatchEdge >= 1f)
                        offset = chosenSwatch.worldBound.xMax - scroll.contentViewport.worldBound.xMax + 24f + swatchEdge;
                    // The offset is clamped to the scrollable range; with 600 of content in a 200
                    // viewport, an offset of 450 becomes 400.
                    scroll.scrollOffset = new Vector2(Mathf.Clamp(offset, 0f, Mathf.Max(0f,
                        scroll.contentContainer.layout.width - scroll.contentViewport.layout.width)), 0f);
                    placed = true; AfterScrollMotion();
                });
                // Every scroll change, as well as the first placement, calls AfterScrollMotion.
                scroll.horizontalScroller.valueChanged += _ => AfterScrollMotion();
            }
            // Outside Frame 5 the light colours follow the palettes in the same strip.
            if (lit && !frame5)
            {
                strip.AddToClassList("decor-colour-strip-lights");
                // When both palettes and lights are shown, a divider line separates them.
                if (palettes) Box(strip, "decor-colour-strip-line");
                strip.Add(lightParts.Root);
                Box(strip, "decor-colour-strip-room");
            }
            // The close X goes in the light row, which is the strip itself unless Frame 5 split it
            // into rows.
            CloseX(lightRow, "decor-colour-close", CloseColourPage, "decor-colour-strip-x");
            UiFonts.Apply(strip);
            decorColourButton?.EnableInClassList("decor-colour-open-on", true);
            ShowDecorStrip(); dirty = true;
        }

        /// <summary>A side arrow that pages the colour strip by about its visible
        /// width. It starts hidden.</summary>
        Button ColourArrow(VisualElement parent, string name, bool right, ScrollView scroll)
        {
            var arrow = Btn(parent, "", () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                // The limit is how far the content can scroll; it is never negative, even when the
                // content is narrower than the viewport.
                var limit = Mathf.Max(0f,
                    scroll.contentContainer.layout.width - scroll.contentViewport.layout.width);
                // Each press jumps by the viewport width minus PhotoWordsProbeSize, but never less
                // than PhotoWordsProbeSize, signed by direction; for a probe P and a viewport 300,
                // that is 300 - P when that exceeds P.
                var jump = Mathf.Max(PhotoWordsProbeSize, scroll.contentViewport.layout.width - PhotoWordsProbeSize) * (right ? 1f : -1f);
                scroll.scrollOffset = new Vector2(Mathf.Clamp(scroll.scrollOffset.x + jump, 0f, limit), 0f);
            }, "decor-colour-arrow");
            arrow.name = name;
            arrow.tooltip = right ? "Scroll right" : "Scroll left";
            arrow.Add(VectorIcon.ChevronSide(16f, right));
            Show(arrow, false);
            return arrow;
        }

        /// <summary>Closes the nearest open panel first.
        /// Wall-height opens after the colour strip, so it closes first.</summary>
        bool CloseColourStripByStep()
        {
            // The wall-height strip closes before the colour strip, and each call closes only one
            // panel; true means a panel was closed, false means nothing was open.
            if (decorWallHeightStrip != null) { CloseDecorWallHeightStrip(); Feedback.Raise(Feedback.Kind.Selection); return true; }
            if (decorColourStrip == null) return false;
            CloseColourPage();
            Feedback.Raise(Feedback.Kind.Selection);
            return true;
        }
    }
}
