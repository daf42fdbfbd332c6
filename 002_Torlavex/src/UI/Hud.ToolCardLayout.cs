/*
 * Lays out the on-screen tutorial card and its helpers, picking a place for the card that keeps
 * the highlighted tools uncovered and reporting what it chose. PlaceToolCard gathers candidate
 * rectangles into a ToolCardFit, ranks them, writes the winner into the card's style, and
 * remembers the winner's label in toolCardPlace so the log fires only on a change. The ForTest
 * members read the same card, tools and halos back for automated checks. A separate glow path
 * starts when ToolGlowSkillsClosed consumes toolGlowNext, feeds glowing elements through
 * ToolGlowTargets, and ends through EndToolGlow on a press or a switched tool. Picture strips, the
 * Tend-hex selection for captures and the credits dialog round out the interface work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>What the tool card's placement works with while it picks a place.</summary>
        private sealed class ToolCardFit
        {
            public Rect Bars;
            public Rect Area;
            public Rect Inner;
            public List<(string, Rect)> Tools;
            public List<Rect> Glows;
            public List<(string, int, Rect)> Places;
            public float LaidWidth;
            public float LaidHeight;
            public Rect All;
            public string[] Sides;
            public Vector2 Middle;
            public (string, int, Rect) Best;
        }

        /// <summary>
        /// Returns the screen area, and as a side effect moves and sizes teachCard. The card width
        /// is TeachPaperWidth clamped to at most the band width minus 8 and never below 0.
        /// </summary>
        private Rect PlaceToolCard(Rect bars, Rect layer)
        {
            var fit = new ToolCardFit { Bars = bars, Area = SurfaceArea() };
            fit.Inner = Inset(fit.Area, ToolCardMargin);
            float width = Mathf.Max(0f, Mathf.Min(TeachPaperWidth(layer.width), fit.Bars.width - 8f));
            fit.Tools = ToolCardTools();
            fit.Glows = fit.Tools.Select(t => Inset(t.Item2, -12f)).ToList();
            fit.Places = new List<(string, int, Rect)>();
            fit.LaidWidth = teachCard.layout.width;
            fit.LaidHeight = teachCard.layout.height;

            // Before UI Toolkit has measured the card, its layout size is NaN or zero, so no real
            // height is known. A single zero-height place centred on the band is used instead.
            if (float.IsNaN(fit.LaidWidth) || float.IsNaN(fit.LaidHeight) || fit.LaidWidth <= 0f || fit.LaidHeight <= 0f)
            {
                fit.Places.Add(("the band's middle, before its first layout", 0,
                    new Rect(fit.Bars.center.x - width / 2f, fit.Bars.center.y, width, 0f)));
            }
            else
            {
                fit.All = fit.Glows.Count == 0
                    ? fit.Inner
                    : fit.Glows.Aggregate((a, b) => Rect.MinMaxRect(
                        Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                        Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax)));
                fit.Sides = new[] { "under the tools", "over the tools", "left of the tools", "right of the tools" };
                // The base width gets rank 0 and a 1.5x width gets rank 6. The wider set is tried
                // only when it is more than 1 pt wider: with width 400 and Inner 500 wide it
                // becomes min(500, 600) = 500 and is added, but with Inner 400 wide it stays 400
                // and is skipped.
                AddToolCardPlaces(fit, width, 0, "");
                float wider = Mathf.Min(fit.Inner.width, width * ToolCardWiden);
                if (wider > width + 1f)
                {
                    AddToolCardPlaces(fit, wider, 6, ", wider");
                }
                if (fit.Tools.Count > 0)
                {
                    // These are the free room beside the tools' glow union, keeping 16 pt clear of
                    // it. A narrower side place (rank 12) is offered only when that room is at
                    // least half the width but short of the full width, because a full-width side
                    // place was already tried. For example, All.xMin 300 and Inner.xMin 16 give
                    // left 268, which for width 400 passes (268 ≥ 200 and < 399.5).
                    float left = fit.All.xMin - 16f - fit.Inner.xMin;
                    float right = fit.Inner.xMax - fit.All.xMax - 16f;
                    if (left >= width * ToolCardNarrowest && left < width - 0.5f)
                    {
                        AddToolCardPlace(fit, fit.Sides[2] + ", narrower", 12, left, 2);
                    }
                    if (right >= width * ToolCardNarrowest && right < width - 0.5f)
                    {
                        AddToolCardPlace(fit, fit.Sides[3] + ", narrower", 12, right, 3);
                    }
                }
                // This is the last resort when no candidate was added: the card goes at the top of
                // Inner with rank 13. Its height is estimated for the new width rather than
                // measured.
                if (fit.Places.Count == 0)
                {
                    fit.Places.Add(("the screen's top, too tall", 13,
                        new Rect(fit.Inner.center.x - width / 2f, fit.Inner.yMin, width,
                            ToolCardHeightAt(width, fit.LaidWidth, fit.LaidHeight))));
                }
            }

            // Middle is the plain average of the tool centres, or the middle of Inner when there
            // are no tools, and the ranking helpers read it.
            fit.Middle = fit.Tools.Count == 0
                ? fit.Inner.center
                : fit.Tools.Aggregate(Vector2.zero, (sum, t) => sum + t.Item2.center) / fit.Tools.Count;
            // Candidates are sorted by PlaceOrder, then PlaceThenOrder, then the rank, then
            // PlaceTieBreak descending, and the first is taken. Places is never empty here,
            // because both branches above add at least one.
            fit.Best = fit.Places
                .OrderBy(p => PlaceOrder(fit, p))
                .ThenBy(p => PlaceThenOrder(fit, p))
                .ThenBy(p => p.Item2)
                .ThenByDescending(p => PlaceTieBreak(fit, p))
                .First();
            (string, int, Rect) kept = fit.Places.FirstOrDefault(p => IsKeptPlace(fit, p));
            // A default tuple has a null label, which is how "no kept place" shows. A kept place
            // beats the best only if its cover and spill are each no more than 0.5 above the
            // best's. This lets the card stay where IsKeptPlace says instead of moving for a
            // near-equal score.
            if (kept.Item1 != null
                && PlaceCover(fit, kept.Item3) <= PlaceCover(fit, fit.Best.Item3) + 0.5f
                && PlaceSpill(fit, kept.Item3) <= PlaceSpill(fit, fit.Best.Item3) + 0.5f)
            {
                fit.Best = kept;
            }

            // The log line is written only when the chosen label differs from the stored one. This
            // keeps repeated calls with the same outcome quiet.
            if (toolCardPlace != fit.Best.Item1)
            {
                toolCardPlace = fit.Best.Item1;
                List<string> covered = fit.Tools.Where(t => IsCoveredTool(fit, t)).Select(t => t.Item1).ToList();
                Debug.Log(string.Format("Tool card: {0}'s paper ({1:0} x {2:0} pt) stands at {3} {4}, of {5} places,",
                              ToolCardShown, fit.Best.Item3.width, fit.Best.Item3.height, fit.Best.Item1,
                              Points(fit.Best.Item3), fit.Places.Count)
                          + " screen " + Points(fit.Area) + ", band " + Points(fit.Bars)
                          + "; tools " + string.Join(", ", fit.Tools.Select(t => t.Item1 + " " + Points(t.Item2)))
                          + (covered.Count > 0 ? "; it covers " + string.Join(", ", covered) : "") + ".");
            }

            IStyle card = teachCard.style;
            // Each style property is written only when it differs by more than 0.5 or still
            // carries a keyword such as auto. Rewriting an identical value is avoided. Left and
            // top are relative to the screen area's origin, not the panel.
            if (Mathf.Abs(card.width.value.value - fit.Best.Item3.width) > 0.5f || card.width.keyword != StyleKeyword.Undefined)
            {
                card.width = fit.Best.Item3.width;
            }
            float x = fit.Best.Item3.x - fit.Area.x;
            float y = fit.Best.Item3.y - fit.Area.y;
            if (Mathf.Abs(card.left.value.value - x) > 0.5f || card.left.keyword != StyleKeyword.Undefined)
            {
                card.left = x;
            }
            if (Mathf.Abs(card.top.value.value - y) > 0.5f || card.top.keyword != StyleKeyword.Undefined)
            {
                card.top = y;
            }
            IStyle box = teachBox.style;
            // The box's four paddings are zeroed together, and the check reads only the top one. A
            // box whose top padding is already 0 is therefore left untouched.
            if (box.paddingTop.value.value != 0f || box.paddingTop.keyword != StyleKeyword.Undefined)
            {
                box.paddingTop = box.paddingBottom = box.paddingLeft = box.paddingRight = 0f;
            }
            return fit.Area;
        }

        /// <summary>
        /// Estimates the card's height at another width from its measured height plus how much the
        /// paragraph and title heights change. Each text is re-measured at its current content
        /// width shifted by the same width difference. For example, laidWidth 400, target 600 and a
        /// paragraph 360 wide are measured at 560 and 360, and the difference is added.
        /// </summary>
        private float ToolCardHeightAt(float width, float laidWidth, float laidHeight)
        {
            float Change(TextElement text)
            {
                float Tall(float across)
                {
                    return text.MeasureTextSize(text.text, across, VisualElement.MeasureMode.Exactly, 0f,
                        VisualElement.MeasureMode.Undefined).y;
                }

                // A hidden or unmeasured text contributes no change. The shifted width is kept at
                // least 1 so the measurement never gets a zero or negative width.
                if (text == null || TeachShown(text) == null || text.contentRect.width <= 0f)
                {
                    return 0f;
                }
                float now = text.contentRect.width;
                return Tall(Mathf.Max(1f, now + width - laidWidth)) - Tall(now);
            }

            // Within half a point of the measured width, the measured height is returned as is and
            // nothing is re-measured.
            if (Mathf.Abs(width - laidWidth) < 0.5f)
            {
                return laidHeight;
            }
            // The paragraph's change may be negative when the card widens and the text wraps less.
            // The title's change only ever adds height.
            return laidHeight + Change(teachText) + Mathf.Max(0f, Change(teachTitle));
        }

        public bool ToolCardLaidOutForTest
        {
            get
            {
                // Counts as laid out only once the card is open and its world bounds have a real
                // width and a positive height. The card's first layout pass clears this.
                return ToolCardOpen && teachCard != null
                    && !float.IsNaN(teachCard.worldBound.width)
                    && teachCard.worldBound.height > 0f;
            }
        }

        /// <summary>
        /// Returns null when the card has no problem, otherwise every problem joined by "; ". The
        /// bounds checks allow 0.5 pt of slack, and the paragraph check allows 1 pt.
        /// </summary>
        public string ToolCardProblemForTest()
        {
            if (!ToolCardOpen || teachCard == null)
            {
                return "does not show";
            }
            var problems = new List<string>();
            Rect paper = teachCard.worldBound;
            Rect screen = SurfaceArea();
            if (paper.xMin < screen.xMin - 0.5f || paper.yMin < screen.yMin - 0.5f
                || paper.xMax > screen.xMax + 0.5f || paper.yMax > screen.yMax + 0.5f)
            {
                problems.Add("its paper " + Points(paper) + " reaches past the screen " + Points(screen));
            }
            ScrollView scroll = teachCard.Query<ScrollView>().ToList().FirstOrDefault(s => TeachShown(s) != null);
            if (scroll != null)
            {
                problems.Add("its words are in a scroll view " + Points(scroll.worldBound));
            }
            IResolvedStyle look = teachCard.resolvedStyle;
            // The paper's inside is its world bounds minus border and padding on each side,
            // widened by 0.5 so rounding does not count as overflow.
            Rect inside = Rect.MinMaxRect(
                paper.xMin + look.borderLeftWidth + look.paddingLeft - 0.5f,
                paper.yMin + look.borderTopWidth + look.paddingTop - 0.5f,
                paper.xMax - look.borderRightWidth - look.paddingRight + 0.5f,
                paper.yMax - look.borderBottomWidth - look.paddingBottom + 0.5f);
            foreach (VisualElement part in new VisualElement[] { teachTitle, teachText, teachNext })
            {
                Rect bound = part == null ? default(Rect) : part.worldBound;
                if (part == null || TeachShown(part) == null)
                {
                    problems.Add((part?.name ?? "a part") + " does not show");
                }
                else if (bound.xMin < inside.xMin || bound.yMin < inside.yMin || bound.xMax > inside.xMax || bound.yMax > inside.yMax)
                {
                    problems.Add(part.name + " " + Points(bound) + " reaches past the paper's inside " + Points(inside));
                }
            }
            if (teachText != null && teachText.contentRect.width > 0f)
            {
                // The height the paragraph's text needs at its actual content width is compared
                // with the height it was given. Text that would be clipped is reported.
                float needed = teachText.MeasureTextSize(teachText.text, teachText.contentRect.width,
                    VisualElement.MeasureMode.Exactly, 0f, VisualElement.MeasureMode.Undefined).y;
                if (needed > teachText.contentRect.height + 1f)
                {
                    problems.Add(string.Format("its paragraph needs {0:0} pt and has {1:0} pt", needed, teachText.contentRect.height));
                }
            }
            foreach (var (name, bound) in ToolCardTools())
            {
                if (Overlap(paper, bound) > 0.5f)
                {
                    problems.Add("its paper " + Points(paper) + " covers " + name + " " + Points(bound));
                }
            }
            foreach (var (name, shown, why) in ToolCardGlows())
            {
                if (!shown)
                {
                    problems.Add(name + " has no glow: " + why);
                }
            }
            if (toolCardMissing.Count > 0)
            {
                problems.Add("it names a tool that does not show: " + string.Join(", ", toolCardMissing));
            }
            return problems.Count != 0 ? string.Join("; ", problems) : null;
        }

        public string ToolCardPlaceForTest()
        {
            if (!ToolCardOpen || teachCard == null)
            {
                return "no tool card";
            }
            return "paper " + Points(teachCard.worldBound) + " at " + (toolCardPlace ?? "its first place")
                   + ", tools " + string.Join(", ", ToolCardTools().Select(t => t.Item1 + " " + Points(t.Item2)))
                   + "; glows " + string.Join(", ", ToolCardGlows().Select(g => g.Item1 + " " + g.Item3));
        }

        /// <summary>
        /// Returns one entry per shown pulsing element: its name, whether its halo passes, and a
        /// description for the report. A halo passes only when it is on the control's panel, at
        /// least 0.9 showing, contains both corners of the control, and is wider than the control
        /// by more than CloseXTouchDesktop.
        /// </summary>
        private List<(string, bool, string)> ToolCardGlows()
        {
            var glows = new List<(string, bool, string)>();
            foreach (VisualElement pulse in pulsing)
            {
                VisualElement control = TeachShown(pulse);
                if (control == null)
                {
                    continue;
                }
                Rect bound = control.worldBound;
                TutorialHalo halo = TutorialHalo.Of(control, haloLayer);
                if (halo == null)
                {
                    glows.Add((TeachName(control), false, "no halo in the halo layer, control " + Points(bound)));
                    continue;
                }
                IResolvedStyle look = halo.resolvedStyle;
                Rect haloBound = halo.worldBound;
                float showing = TutorialHalo.Showing(halo, out Rect _);
                bool ok = halo.panel == control.panel && showing >= 0.9f
                          && haloBound.Contains(bound.min) && haloBound.Contains(bound.max)
                          && haloBound.width > bound.width + CloseXTouchDesktop;
                glows.Add((TeachName(control), ok, string.Format("halo {0} at {1:0.00} {2}, control {3}",
                    look.display, showing, Points(haloBound), Points(bound))));
            }
            return glows;
        }

        /// <summary>
        /// Returns named actions that each set up one tool card state, with every name prefixed
        /// "toolcard-". Each card state first closes every dialog except the teaching one, so the
        /// card opens alone. The extra Tend state selects a hex near selectCell instead.
        /// </summary>
        public List<(string, Action)> ToolCardCaptureStates(string selectCell)
        {
            return GameText.ToolCardIds
                .Select(id => ("toolcard-" + id, (Action)(() =>
                {
                    CloseDialogsUnderToolCard();
                    OpenToolCard(id);
                })))
                .Append(("toolcard-tend-hex", () => ToolCardTendHex(selectCell)))
                .ToList();
        }

        private void CloseDialogsUnderToolCard()
        {
            // The loop iterates a copy, so it does not depend on whether CloseDialog changes
            // dialogs.
            foreach (Dialog dialog in dialogs.Where(d => d != teachDialog).ToList())
            {
                CloseDialog(dialog);
            }
        }

        /// <summary>
        /// Does nothing when selectCell is null or not a known cell. Otherwise it searches the 400
        /// nearest cells for one with a Weed tend target.
        /// </summary>
        private void ToolCardTendHex(string selectCell)
        {
            SiteData site = bootstrap.Site;
            if (selectCell == null || !site.CellsByIndex.TryGetValue(selectCell, out SiteData.Cell from))
            {
                return;
            }
            // Cells are ranked by squared distance on x and z, with ties broken by ordinal index
            // so the choice repeats between runs. The square root is taken only for the log. A
            // cell at (3, 4) from the start ranks by 25 and logs 5 m.
            SiteData.Cell cell = site.cells
                .OrderBy(c => (c.x - from.x) * (c.x - from.x) + (c.z - from.z) * (c.z - from.z))
                .ThenBy(c => c.index, StringComparer.Ordinal)
                .Take(400)
                .FirstOrDefault(c => TendTargetsOf(c.index).Any(t => t.Verb == JobVerb.Weed));
            if (cell == null)
            {
                Debug.LogWarning("Tool card: no hex near " + selectCell + " has weeds to tend.");
                return;
            }
            // Replace drops any earlier selection, so only the found hex is selected.
            controller.ApplySelection(new List<string> { cell.index }, SiteController.SelectOp.Replace, true);
            Debug.Log(string.Format("Tool card: the Tend card's hex is {0}, {1:0} m from the shot's {2}.", cell.index,
                Math.Sqrt((cell.x - from.x) * (cell.x - from.x) + (cell.z - from.z) * (cell.z - from.z)), selectCell));
        }

        public string ToolGlowForTest
        {
            get { return toolGlow; }
        }

        /// <summary>
        /// The picture row starts with the "hidden" class, ignores the pointer, and has flexShrink
        /// 0 so the words around it cannot squeeze it. FillTeachShots later shows it only when it
        /// holds pictures.
        /// </summary>
        private VisualElement BuildTeachShots(VisualElement words)
        {
            VisualElement shots = Box(words, new[] { "teach-shots", "hidden" });
            shots.name = "teach-shots";
            shots.pickingMode = PickingMode.Ignore;
            IStyle style = shots.style;
            style.flexDirection = FlexDirection.Row;
            style.alignItems = Align.Center;
            style.justifyContent = Justify.Center;
            style.flexShrink = 0f;
            style.marginTop = 8f;
            style.marginBottom = 4f;
            return shots;
        }

        /// <summary>
        /// Returns picture names for a card id and device, in display order. Add-hexes on touch
        /// gets two pictures, one of them the same hexes picture desktop gets, and any unknown id
        /// gets an empty array.
        /// </summary>
        public static string[] ToolCardShots(string id, bool touch)
        {
            string device = touch ? "touch" : "desktop";
            switch (id)
            {
                case "pouch":
                    return new[] { "toolcard-pouch-" + device };
                case "chipper":
                    return new[] { "toolcard-chipper-" + device };
                case "add-hexes":
                    return touch
                        ? new[] { "toolcard-add-hexes-" + device, "toolcard-hexes-" + device }
                        : new[] { "toolcard-hexes-" + device };
                default:
                    return Array.Empty<string>();
            }
        }

        private void FillTeachShots(string id)
        {
            if (teachShots == null)
            {
                return;
            }
            teachShots.Clear();
            // Pictures are 72 pt tall on touch and 64 pt on desktop, and the arrows between them
            // are 0.6 of that height.
            float tall = touchActive ? 72f : 64f;
            string[] shots = ToolCardShots(id, touchActive);
            for (int i = 0; i < shots.Length; i++)
            {
                string path = "UI/TeachArt/" + shots[i];
                Texture2D art = Resources.Load<Texture2D>(path);
                // A missing picture is logged and skipped, and the others still show.
                if (art == null)
                {
                    Debug.LogError("Tool card: Resources/" + path + ".png is missing.");
                    continue;
                }
                // An arrow goes in only when a picture is already in the row. A missing first
                // picture therefore never leaves a leading arrow.
                if (teachShots.childCount > 0)
                {
                    teachShots.Add(new ShotArrow(tall * 0.6f));
                }
                var shot = new VisualElement { name = "teach-shot", pickingMode = PickingMode.Ignore };
                shot.AddToClassList("teach-shot");
                IStyle style = shot.style;
                style.backgroundImage = new StyleBackground(art);
                style.height = tall;
                // The width keeps the picture's aspect ratio: a 200 x 100 picture at 64 pt tall
                // becomes 128 pt wide. The Max(1, ...) keeps a zero-height texture from dividing
                // by zero.
                style.width = tall * art.width / Mathf.Max(1, art.height);
                style.flexShrink = 0f;
                style.borderTopLeftRadius = style.borderTopRightRadius =
                    style.borderBottomRightRadius = style.borderBottomLeftRadius = 6f;
                teachShots.Add(shot);
            }
            Show(teachShots, teachShots.childCount > 0);
        }

        /// <summary>
        /// Starts a pending tool glow once. toolGlowNext is cleared before the site-mode check, so
        /// a request made outside site mode is dropped, not kept for later.
        /// </summary>
        private void ToolGlowSkillsClosed()
        {
            if (toolGlowNext == null)
            {
                return;
            }
            string tool = toolGlowNext;
            toolGlowNext = null;
            if (controller == null || !SiteMode)
            {
                return;
            }
            toolGlow = tool;
            // The chipper and brush states are recorded now, so ToolGlowTargets can end the glow
            // when either one later changes.
            toolGlowChipperOn = controller.ChipperOn;
            toolGlowBrushOn = controller.BrushSelect;
            toolGlowShown.Clear();
            // The pointer-down handler is moved to the current root when the root has changed.
            // Using the trickle-down phase lets it see a press on a glowing control before that
            // control's own handlers run.
            if (toolGlowPressRoot != root && root != null)
            {
                toolGlowPressRoot?.UnregisterCallback<PointerDownEvent>(ToolGlowPressed, TrickleDown.TrickleDown);
                root.RegisterCallback<PointerDownEvent>(ToolGlowPressed, TrickleDown.TrickleDown);
                toolGlowPressRoot = root;
            }
            // On touch the chipper switch sits in the stock strip, so the strip is unfolded for it
            // to be visible. ToolGlowTargets ends the glow if the strip folds again.
            if (tool == "chipper" && touchActive && Frame5 && StockFolded)
            {
                SetStockFolded(false);
            }
            Debug.Log("Tool card: " + tool + "'s tool glows until it is pressed.");
        }

        private void EndToolGlow(string why)
        {
            if (toolGlow == null)
            {
                return;
            }
            Debug.Log("Tool card: " + toolGlow + "'s glow ends: " + why + ".");
            toolGlow = null;
            toolGlowShown.Clear();
        }

        private void ToolGlowPressed(PointerDownEvent e)
        {
            // Only a press on a currently glowing element, or on anything inside it, ends the
            // glow. A press elsewhere is ignored.
            if (toolGlow == null || !(e.target is VisualElement pressed))
            {
                return;
            }
            foreach (VisualElement shown in toolGlowShown)
            {
                if (shown == pressed || shown.Contains(pressed))
                {
                    EndToolGlow("pressed");
                    return;
                }
            }
        }

        /// <summary>
        /// Adds the element or elements that should glow for the current tool to targets, without
        /// duplicates, and records them in toolGlowShown for the press check. The glow ends instead
        /// when the player switched the chipper or brush since it began, or closed the strip the
        /// chipper sits in.
        /// </summary>
        private void ToolGlowTargets(List<VisualElement> targets)
        {
            if (toolGlow == null || controller == null)
            {
                return;
            }
            if (toolGlow == "chipper" && controller.ChipperOn != toolGlowChipperOn)
            {
                EndToolGlow("the chipper switched");
                return;
            }
            if (toolGlow == "add-hexes" && controller.BrushSelect != toolGlowBrushOn)
            {
                EndToolGlow("Add hexes switched");
                return;
            }
            if (toolGlow == "chipper" && touchActive && Frame5 && StockFolded)
            {
                EndToolGlow("the strip closed");
                return;
            }
            toolGlowShown.Clear();
            // While a dialog, page or tool card is open, nothing glows and toolGlowShown stays
            // empty. A press in that overlay therefore cannot end the glow.
            if (DialogOpen || PageOpen || ToolCardOpen)
            {
                return;
            }
            switch (toolGlow)
            {
                case "pouch":
                    if (touchActive)
                    {
                        VisualElement swap = ShownNamed("frame-pouch-swap");
                        if (swap != null)
                        {
                            toolGlowShown.Add(swap);
                        }
                    }
                    else
                    {
                        // On desktop, every shown pouch card from index 5 onward glows, and the
                        // first five never do.
                        for (int i = 5; i < pouchCards.Count; i++)
                        {
                            VisualElement card = TeachShown(pouchCards[i].Item1);
                            if (card != null)
                            {
                                toolGlowShown.Add(card);
                            }
                        }
                    }
                    break;
                case "chipper":
                {
                    VisualElement chipper = ShownNamed(touchActive ? "frame-wood-switch" : "land-chipper");
                    if (chipper != null)
                    {
                        toolGlowShown.Add(chipper);
                    }
                    break;
                }
                // On desktop the add-hexes glow adds nothing, so it lasts until the brush state
                // changes.
                case "add-hexes":
                    if (touchActive)
                    {
                        VisualElement brush = ShownNamed("frame-brush");
                        if (brush != null)
                        {
                            toolGlowShown.Add(brush);
                        }
                    }
                    break;
                case "fence-around":
                {
                    VisualElement fence = VerbTarget(Verb.Fence);
                    if (fence != null)
                    {
                        VisualElement shown = TeachShown(fence);
                        if (shown != null)
                        {
                            toolGlowShown.Add(shown);
                        }
                    }
                    break;
                }
            }
            foreach (VisualElement shown in toolGlowShown)
            {
                if (!targets.Contains(shown))
                {
                    targets.Add(shown);
                }
            }
        }

        /// <summary>
        /// Holds the credits scroll list while the desktop credits dialog is open. The dialog's
        /// OnClose sets it back to null.
        /// </summary>
        public ScrollView CreditsList { get; private set; }

        public void OpenCreditsFromOutside()
        {
            OpenCredits();
        }

        /// <summary>
        /// Touch devices get the credits as a page. Elsewhere the credits open as a dialog whose
        /// body is filled before the dialog opens.
        /// </summary>
        private void OpenCredits()
        {
            if (touchActive)
            {
                OpenCreditsPage();
                return;
            }
            VisualElement box = Box(null, new[] { "help-dialog", "glass", "credits-dialog" });
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help", OnClose = () => CreditsList = null };
            dialog.Focus = DialogHeader(box, dialog, "CREDITS", "Credits and thanks");
            ScrollView list = DialogBody(box);
            list.AddToClassList("credits-list");
            FillCredits(list);
            CreditsList = list;
            OpenDialog(dialog, Here);
        }
    }
}
