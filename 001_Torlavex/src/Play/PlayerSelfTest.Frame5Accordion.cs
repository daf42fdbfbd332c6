/*
 * Checks at runtime that the tablet interface's frame-5 layout holds together, and reports every
 * result through Check with the measured values in its message. CheckFrame5OnScreen builds a
 * screen frame and collects every box, glass part and painted art element that sticks out of it.
 * CheckFrame5RazeLine looks at the Raze cost pill's visible parts, and CheckFrame5Bars and
 * CheckAccordion5 compare the accordion's parts with each other and with the Hex Info title. The
 * helpers SoftDrawn, Hairline5, AccordionRowStarts5 and LaidOutLeft adjust or pick the boxes and
 * widths that the checks compare.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// With no within, the frame is the root's position with the Frame5Screen size, and the
        /// glass-part and art passes run as well. With within, the frame is the root's full size,
        /// only within's subtree goes to InterfaceOverflow.OffScreen, and the art is neither
        /// measured nor logged. All problems gather in one list so the run ends in a single Check.
        /// </summary>
        void CheckFrame5OnScreen(string state, VisualElement within = null, bool artShows = false)
        {
            var iface = bootstrap.Interface;
            var ui = iface.InterfaceRoot;
            if (ui?.panel == null) return;
            var world = ui.worldBound;
            var screen = within != null
                ? world.size
                : Frame5Screen(world);
            var frame = new Rect(world.position, screen);
            // One device pixel in points plus half a point: a scaledPixelsPerPoint of 2 gives 0.5
            // + 0.5 = 1 pt. The Max keeps a zero scale from dividing by zero.
            var slack = 1f / Mathf.Max(0.01f, ui.panel.scaledPixelsPerPoint) + 0.5f;
            var problems = InterfaceOverflow.OffScreen(within ?? ui, frame, slack);

            // The lowest bottom of any shown glass part, measured from the root's top. It is only
            // logged.
            float glassLowest = 0;
            if (within == null)
                foreach (var (partName, part) in iface.Frame5ElementsForTest())
                    if (part is not null && Frame5Shows(part))
                    {
                        var box = part.worldBound;
                        glassLowest = Mathf.Max(glassLowest, box.yMax - world.y);
                        // A part that crosses any of the four edges by more than slack is reported
                        // by its name and box.
                        if (box.xMin < frame.xMin - slack || box.yMin < frame.yMin - slack ||
                            box.xMax > frame.xMax + slack || box.yMax > frame.yMax + slack)
                            problems.Add($"{partName} {box}");
                    }
            // This stays empty when within is given, so the log line then carries no art counts.
            var painting = "";
            if (within == null)
            {
                // The art check: the round paint always, and the sandstone kit's parts.
                var sandstoneParts = ui.Query<SandstonePiece>().ToList()
                    .SelectMany(piece => piece.Query<VisualElement>().ToList().Where(e => e != piece)).ToList();
                // Each MeasureArt call returns how many visible art boxes fall on the frame, and
                // adds a problem for each one that pokes out of it.
                var r31Art = MeasureArt(ui.Query<VisualElement>(null, "round-paint").ToList(),
                    _ => "round-paint");
                var sandstoneCount = MeasureArt(sandstoneParts, part =>
                    part.GetClasses().FirstOrDefault(c => c.StartsWith("sandstone-")) ?? part.GetType().Name);
                painting = $" round-paint {r31Art} sandstone {sandstoneCount}";
                // With artShows set, the measured set must not be empty, so the whole-box check
                // cannot pass by measuring nothing. Round-paint is required while the glass shows,
                // and the sandstone parts otherwise.
                if (artShows)
                {
                    if (iface.GlassShown)
                        Check(r31Art > 0, $"{state}: the whole-box check measures round-paint ({r31Art})");
                    else
                        Check(sandstoneCount > 0, $"{state}: the whole-box check measures the sandstone parts ({sandstoneCount})");
                }
                // This local function reads frame, slack and ui, and writes to problems, from the
                // method around it.
                int MeasureArt(List<VisualElement> parts, Func<VisualElement, string> artOf)
                {
                    int contained = 0;
                    foreach (var painted in parts)
                    {
                        if (!InterfaceOverflow.IsVisible(painted)) continue;
                        // The box is trimmed by SoftDrawn before ShownPart takes it. The bounding
                        // rectangle from -1e6 to 1e6 reaches far past any screen.
                        var box = InterfaceOverflow.ShownPart(painted, SoftDrawn(painted, painted.worldBound),
                            new Rect(-1e6f, -1e6f, 2e6f, 2e6f), ui);
                        // Art half a point or less in either size, or lying wholly off the frame,
                        // is neither counted nor reported.
                        if (box.width <= 0.5f || box.height <= 0.5f || !frame.Overlaps(box)) continue;
                        contained++;
                        // A box inside the frame on all four sides, within slack, counts as
                        // contained and adds no problem.
                        if (box.xMin >= frame.xMin - slack && box.yMin >= frame.yMin - slack
                            && box.xMax <= frame.xMax + slack && box.yMax <= frame.yMax + slack) continue;
                        // The owner is the nearest RoundButton's name, or else the name of the
                        // SandstonePiece's parent. When neither is found it is null and prints as
                        // blank.
                        var owner = painted.GetFirstAncestorOfType<RoundButton>()?.name
                                    ?? painted.GetFirstAncestorOfType<SandstonePiece>()?.parent?.name;
                        problems.Add($"{artOf(painted)} of {owner} {box}");
                    }
                    return contained;
                }
            }

            // Spaces in state become underscores so that each field of this line stays one
            // whitespace-separated word.
            Debug.Log($"Frame5OnScreen {state.Replace(' ', '_')} screen {screen.x:0.#} {screen.y:0.#} " +
                      $"root {world.width:0.#} {world.height:0.#} lowest {glassLowest:0.#} problems {problems.Count}{painting}");
            // The message quotes at most the first six problems.
            Check(problems.Count == 0,
                $"{state}: every box stands whole on the {screen.x:0.#}×{screen.y:0.#} screen ({problems.Count} off it" +
                (problems.Count == 0 ? "" : ": " + string.Join(" | ", problems.Take(6))) + ")");
        }

        /// <summary>
        /// Backgrounds whose texture name ends in -soft or -edge lose 0.12500006 of their width and
        /// height, half of that on each side. A 100×40 box becomes 87.5×35, moved 6.25 right and
        /// 2.5 down. Any other box, and a box with no texture, comes back unchanged.
        /// </summary>
        static Rect SoftDrawn(VisualElement part, Rect box)
        {
            var art = part.resolvedStyle.backgroundImage.texture;
            if (art is null || !art.name.EndsWith("-soft") && !art.name.EndsWith("-edge")) return box;
            var inset = box.size * 0.12500006f / 2f;
            return new Rect(box.position + inset, box.size - inset * 2f);
        }

        /// <summary>
        /// This runs one of two paths. When TouchHidden.VerbInfo is set, Raze must show while its
        /// effect line stays hidden. Otherwise the Raze pill's parts must fit inside it, stand in
        /// order, keep their text whole and sit left of Fence's line.
        /// </summary>
        void CheckFrame5RazeLine()
        {
            var iface = bootstrap.Interface;
            var pacificFlight = LaunchArguments.Value("-site") == "pacific-flight";
            if (TouchHidden.VerbInfo)
            {
                var raze = iface.InterfaceRoot.Q<RoundButton>("frame-raze");
                string hiddenBy = null;
                // The loop walks up from Raze to the first ancestor that has display None or
                // visibility Hidden. The result is used only in the message.
                for (VisualElement e = raze; e != null && hiddenBy == null; e = e.parent)
                    if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden)
                        hiddenBy = e.name + " (" + string.Join(" ", e.GetClasses()) + ")";
                var lineHidden = false;
                // lineHidden stays false when Raze is missing or hidden. In either case the check
                // fails, and the message names the cause.
                if (raze != null && Frame5Shows(raze))
                {
                    var effect = iface.VerbEffectForTest(Verb.Raze);
                    lineHidden = effect == null || !Frame5Shows(effect);
                }
                Check(lineHidden, "Raze's effect line does not show on touch, beside Raze (Raze " +
                    (raze == null ? "not found" : hiddenBy == null ? "shows" : "hidden by " + hiddenBy) + ")");
                return;
            }
            var pill = iface.VerbEffectForTest(Verb.Raze);
            // A missing pill fails only on the pacific-flight site. Elsewhere it is just logged.
            if (pill == null)
            {
                Debug.Log("Frame5RazeLine none");
                if (pacificFlight)
                    Check(false, "Raze's line shows for the selected hex on Pacific Flight");
                return;
            }
            // Only children that are displayed, hold content and have a positive width count as
            // parts, so empty slots are left out.
            var parts = pill.Children()
                .Where(p => p.resolvedStyle.display != DisplayStyle.None && p.childCount > 0 && p.worldBound.width > 0f)
                .ToList();
            if (pacificFlight)
                Check(parts.Count == 2, $"Raze's line shows wood and green waste for the selected hex on Pacific Flight ({parts.Count} parts)");
            Debug.Log($"Frame5RazeLine parts {parts.Count} words \"{iface.VerbEffectWordsForTest(Verb.Raze)}\" pill {pill.worldBound}");
            for (var i = 0; i < parts.Count; i++)
            {
                var box = parts[i].worldBound;
                // Each part must lie within the pill's horizontal span, with 0.5 pt of slack. The
                // inner loop checks every later part against this one, so the parts must run left
                // to right without overlapping.
                Check(box.xMin >= pill.worldBound.xMin - 0.5f && box.xMax <= pill.worldBound.xMax + 0.5f,
                    $"Raze's part {i + 1} stands inside its pill ({box}, {pill.worldBound})");
                for (var j = i + 1; j < parts.Count; j++)
                    Check(box.xMax <= parts[j].worldBound.xMin + 0.5f,
                        $"Raze's parts stand apart ({box}, {parts[j].worldBound})");
                var label = parts[i].Q<Label>();
                if (label != null)
                {
                    // Undefined measure modes give the text's natural single-run width. It must
                    // fit in the label's laid-out width plus 1 pt.
                    var width = label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined,
                        0f, VisualElement.MeasureMode.Undefined).x;
                    Check(width <= label.layout.width + 1f,
                        $"Raze's \"{label.text}\" has its words' width ({width:0.#} in {label.layout.width:0.#})");
                }
            }
            // Scale is checked only when some part shows.
            if (parts.Count > 0)
                Check(pill.resolvedStyle.scale.value.x > 0.99f,
                    $"Raze's amounts stand at full size ({pill.resolvedStyle.scale.value.x:0.##})");
            var fence = iface.VerbEffectForTest(Verb.Fence);
            // Fence's line, when it exists, must start no more than 0.5 pt before Raze's pill
            // ends.
            if (fence != null)
                Check(pill.worldBound.xMax <= fence.worldBound.xMin + 0.5f,
                    $"Raze's pill stands clear of Fence's line ({pill.worldBound}, {fence.worldBound})");
        }

        /// <summary>
        /// The screen check runs before the snapshot is taken, so its log and the image describe
        /// the same frame.
        /// </summary>
        IEnumerator Frame5Snapshot(string name, bool artShows = false)
        {
            CheckFrame5OnScreen(name, null, artShows);
            yield return Snapshot(name);
        }

        void CheckFrame5Bars(string state, bool missionOpen, bool hexOpen, float slack)
        {
            var iface = bootstrap.Interface;
            // The reference bar height comes from Frame5Layout.BoxLine for the tablet layout.
            // CheckAccordion5 uses the same value.
            var bar = Frame5Layout.BoxLine(InterfaceLayout.Tablet, null);
            var mission = iface.Frame5MissionBarForTest;
            var hex = iface.Frame5HexBarForTest;
            Check(mission != null && hex != null, state + ": the Mission and Hex Info bars exist");
            // Returning here keeps the checks below from reading null bars.
            if (mission == null || hex == null) return;
            Check(Mathf.Abs(mission.worldBound.height - bar) <= slack && Mathf.Abs(hex.worldBound.height - bar) <= slack,
                $"{state}: the Mission and Hex Info bars are one height, {bar} pt " +
                $"({mission.worldBound.height:0.#}, {hex.worldBound.height:0.#})");
            var missionTitle = mission.Q<Label>(null, "fr5-box-title");
            var hexTitle = hex.Q<Label>(null, "fr-info-title");
            Check(missionTitle != null && hexTitle != null
                  && Mathf.Abs(missionTitle.resolvedStyle.fontSize - hexTitle.resolvedStyle.fontSize) < 0.01f
                  && missionTitle.resolvedStyle.unityFontDefinition.Equals(hexTitle.resolvedStyle.unityFontDefinition)
                  && missionTitle.resolvedStyle.color == hexTitle.resolvedStyle.color,
                $"{state}: the two bars' titles have one face, size and colour " +
                $"({missionTitle?.resolvedStyle.fontSize}, {hexTitle?.resolvedStyle.fontSize}; " +
                $"{missionTitle?.resolvedStyle.color}, {hexTitle?.resolvedStyle.color})");
            // The gap from each bar's left edge to its title must match within 1 pt.
            Check(missionTitle != null && hexTitle != null
                  && Mathf.Abs(missionTitle.worldBound.xMin - mission.worldBound.xMin
                               - (hexTitle.worldBound.xMin - hex.worldBound.xMin)) <= 1f,
                $"{state}: the two bars' titles start one inset in " +
                $"({missionTitle?.worldBound.xMin - mission.worldBound.xMin:0.#}, {hexTitle?.worldBound.xMin - hex.worldBound.xMin:0.#} pt)");
            // Each bar's arrow must point up exactly when the caller says its section is open.
            Check(Hud.Frame5ArrowUpForTest(Hud.Frame5ArrowOfForTest(mission)) == missionOpen
                  && Hud.Frame5ArrowUpForTest(Hud.Frame5ArrowOfForTest(hex)) == hexOpen,
                $"{state}: each bar's arrow points up while its section is open " +
                $"(Mission {(missionOpen ? "open" : "closed")}, Hex Info {(hexOpen ? "open" : "closed")})");
            var deselect = iface.InterfaceRoot.Q("frame-deselect");
            Check(deselect == null || !Frame5Shows(deselect), state + ": the Hex Info bar has no × (r653)");
            // A closed Mission bar must show a real line of text, not be empty or carry only the
            // words Mission or Tutorial.
            if (!missionOpen && missionTitle != null)
                Check(missionTitle.text.Length > 0 && missionTitle.text != "Mission" && missionTitle.text != "Tutorial",
                    $"{state}: the closed Mission bar shows its one line (\"{missionTitle.text}\")");
            CheckAccordion5(state, "frame-plant-display");
        }

        /// <summary>
        /// Where no line is wanted, the width must be under 0.01. Where one is wanted, it must be
        /// from 0.5 up to max(1, 1/pixelsPerPoint) + 0.2. At 2 pixels per point the top is 1.2 pt,
        /// and at 0.5 it is 2.2 pt.
        /// </summary>
        static bool Hairline5(float width, bool line, float pixelsPerPoint)
        {
            if (!line) return width < 0.01f;
            return width >= 0.5f && width <= Mathf.Max(1f, 1f / Mathf.Max(0.01f, pixelsPerPoint)) + 0.2f;
        }

        /// <summary>
        /// The parts are taken top to bottom. The first part fixes the column and the shared glass,
        /// and every later part is compared with the one above it.
        /// </summary>
        void CheckAccordion5(string state, params string[] expected)
        {
            var iface = bootstrap.Interface;
            var parts = iface.Frame5AccordionPartsForTest;
            Check(parts.Count > 0, state + ": the accordion shows");
            if (parts.Count == 0) return;
            var names = string.Join(", ", parts.Select(p => p.name));
            foreach (var want in expected)
                Check(parts.Any(p => p.name == want), $"{state}: {want} is a part of the accordion ({names})");
            var bar = Frame5Layout.BoxLine(InterfaceLayout.Tablet, null);
            var column = parts[0].worldBound;
            var pixelsPerPoint = parts[0].panel?.scaledPixelsPerPoint ?? 1f;
            // The inset slack is never under 1 pt: at 1 pixel per point it is 1 + 0.5 = 1.5.
            var insetSlack = Mathf.Max(1f, 1f / Mathf.Max(0.01f, pixelsPerPoint) + 0.5f);
            Color? glass = null;
            // The Hex Info title sets the reference look. If it is missing, the first title found
            // below takes that role.
            var titleLook = iface.Frame5HexBarForTest?.Q<Label>(null, "fr-info-title")?.resolvedStyle;
            for (var n = 0; n < parts.Count; n++)
            {
                var part = parts[n];
                var box = part.worldBound;
                var style = part.resolvedStyle;
                var partName = part.name;
                // While a tutorial runs, the coach part skips the glass, outline and title-bar
                // checks and gets CheckCoachPaper5 instead.
                var coach = part == iface.Frame5CoachForTest && bootstrap.Controller.Tutorial is not null;
                var trackerBody = part.ClassListContains("fr5-tracker") ? iface.Frame5TrackerBodyForTest : null;
                // For the tracker, the glass is read from its bar, because the part's own
                // background is required to be clear.
                var color = trackerBody == null
                    ? style.backgroundColor
                    : part.Q(null, "fr5-box-bar")?.resolvedStyle.backgroundColor ?? style.backgroundColor;
                if (!coach)
                {
                    // The first non-coach part fixes the glass. That colour must have an alpha
                    // between 0.5 and 0.99, and its brightest channel must stay below
                    // DecorFarMostInOneBin.
                    glass ??= color;
                    var top = glass.Value;
                    Check(color == top && top.a > 0.5f && top.a < 0.99f && top.maxColorComponent < DecorFarMostInOneBin,
                        $"{state}: {partName} has the accordion's one dark glass ({color}; the top part's {top})");
                    if (trackerBody != null)
                        Check(style.backgroundColor.a < 0.01f && trackerBody.resolvedStyle.backgroundColor == top,
                            $"{state}: the Mission card's box is clear, and its body draws the same glass as its bar " +
                            $"({style.backgroundColor}, {trackerBody.resolvedStyle.backgroundColor}; tf-a0tebw)");
                }
                // Each part's top must meet the bottom of the part above within 0.5 pt.
                if (n > 0)
                    Check(Mathf.Abs(box.yMin - parts[n - 1].worldBound.yMax) <= 0.5f,
                        $"{state}: {partName} stands flush under {parts[n - 1].name}, with no gap or overlap " +
                        $"({box.yMin:0.#}, {parts[n - 1].worldBound.yMax:0.#})");
                Check(Mathf.Abs(box.xMin - column.xMin) <= 0.5f && Mathf.Abs(box.xMax - column.xMax) <= 0.5f,
                    $"{state}: {partName} spans the accordion's column " +
                    $"({box.xMin:0.#} to {box.xMax:0.#}; {column.xMin:0.#} to {column.xMax:0.#})");
                // Only the lowest part expects a rounded lower-left corner of FootstepsWalkSeconds
                // pt. Every other corner must be square.
                var corner = n == parts.Count - 1 ? FootstepsWalkSeconds : 0f;
                Check(style.borderTopLeftRadius < 0.01f && style.borderTopRightRadius < 0.01f
                      && style.borderBottomRightRadius < 0.01f && Mathf.Abs(style.borderBottomLeftRadius - corner) < 0.01f,
                    $"{state}: {partName}'s corners are square, but the panel's one free corner, rounded " +
                    $"(its lower left {corner} pt when lowest; {style.borderTopLeftRadius}, {style.borderTopRightRadius}, " +
                    $"{style.borderBottomRightRadius}, {style.borderBottomLeftRadius})");
                if (coach)
                    CheckCoachPaper5(state, part, box, insetSlack);
                else
                {
                    // The top line is required only for parts below the first, where two parts
                    // meet.
                    Check(style.borderLeftWidth < 0.01f && style.borderRightWidth < 0.01f && style.borderBottomWidth < 0.01f
                          && Hairline5(style.borderTopWidth, n > 0, pixelsPerPoint),
                        $"{state}: {partName} has no outline, and one line on top only where it meets a part above " +
                        $"(part {n + 1} of {parts.Count}; left {style.borderLeftWidth}, top {style.borderTopWidth}, " +
                        $"right {style.borderRightWidth}, bottom {style.borderBottomWidth})");
                    var titleBar = part.Q(null, "fr5-box-bar") ?? part.Q(null, "fr-info-header");
                    var title = titleBar?.Q<Label>(null, "fr5-box-title") ?? titleBar?.Q<Label>(null, "fr-info-title");
                    Check(titleBar != null && title != null, $"{state}: {partName} starts with its title bar");
                    // A part with no title bar skips its remaining checks, but the loop goes on to
                    // the next parts.
                    if (titleBar == null || title == null) continue;
                    var barBox = titleBar.worldBound;
                    // The bar must start right under the top border and be within ClickRiseRatio
                    // of the bar height.
                    Check(Mathf.Abs(barBox.yMin - box.yMin - style.borderTopWidth) <= 0.5f
                          && Mathf.Abs(barBox.height - bar) <= ClickRiseRatio,
                        $"{state}: {partName}'s bar is its top row, one bar tall " +
                        $"({barBox.yMin - box.yMin:0.#} pt down, {barBox.height:0.#} pt; a bar {bar} pt)");
                    // The tracker's bar is exempt here because it carries the glass itself.
                    if (trackerBody == null)
                        Check(titleBar.resolvedStyle.backgroundColor.a < 0.01f,
                            $"{state}: {partName}'s bar shows the part's glass, with no fill of its own ({titleBar.resolvedStyle.backgroundColor})");
                    var titleStyle = title.resolvedStyle;
                    titleLook ??= titleStyle;
                    Check(titleStyle.color == titleLook.color
                          && titleStyle.color.r > 0.95f && titleStyle.color.g > 0.95f && titleStyle.color.b > 0.95f
                          && Mathf.Abs(titleStyle.fontSize - titleLook.fontSize) < 0.01f
                          && titleStyle.unityFontDefinition.Equals(titleLook.unityFontDefinition)
                          && titleStyle.unityFontStyleAndWeight == titleLook.unityFontStyleAndWeight,
                        $"{state}: {partName}'s title is white, in Hex Info's face and size " +
                        $"({titleStyle.color}, {titleStyle.fontSize}, {titleStyle.unityFontStyleAndWeight}; " +
                        $"{titleLook.color}, {titleLook.fontSize}, {titleLook.unityFontStyleAndWeight})");
                    // A section counts as open when the part is more than 2 pt taller than its bar
                    // plus its top border. With a 44 pt bar and a 1 pt border, 47.5 pt is open and
                    // 46 pt is closed.
                    var open = box.height > barBox.height + style.borderTopWidth + 2f;
                    Check(Hairline5(titleBar.resolvedStyle.borderBottomWidth, open, pixelsPerPoint),
                        $"{state}: {partName}'s bar has a line under it only while its section is open " +
                        $"({(open ? "open" : "closed")}, {titleBar.resolvedStyle.borderBottomWidth})");
                    // The title, and each row start while the section is open, must begin 8 pt in
                    // from the part's left edge.
                    CheckAccordionInset5(state, partName, title, box, insetSlack);
                    if (open)
                        foreach (var start in AccordionRowStarts5(part))
                            CheckAccordionInset5(state, partName, start, box, insetSlack);
                }
            }
        }

        /// <summary>
        /// The coach part must carry coach-paper and be opaque, with each channel within 0.01 of
        /// CoachPaper.Paper. Its fold must start no more than 0.5 pt left of the box and no further
        /// in than 8 pt plus the slack.
        /// </summary>
        void CheckCoachPaper5(string state, VisualElement part, Rect box, float insetSlack)
        {
            var color = part.resolvedStyle.backgroundColor;
            var paper = CoachPaper.Paper;
            Check(part.ClassListContains("coach-paper") && color.a > 0.99f && Mathf.Abs(color.r - paper.r) < 0.01f
                  && Mathf.Abs(color.g - paper.g) < 0.01f && Mathf.Abs(color.b - paper.b) < 0.01f,
                $"{state}: {part.name} is Aunty's paper note, opaque cream ({color}; the paper {paper})");
            var fold = part.Q("frame-coach-fold");
            Check(fold != null && Shows5(fold) && fold.worldBound.xMin - box.xMin >= -0.5f
                  && fold.worldBound.xMin - box.xMin <= 8f + insetSlack,
                state + ": " + part.name + " shows the fold under her face at its left, within the inset (" +
                (fold != null ? $"{fold.worldBound.xMin - box.xMin:0.#} pt in" : "no fold") + ")");
            var titleBar = part.Q("frame-coach-bar");
            Check(titleBar == null || !Visible(titleBar), state + ": " + part.name + " has no title bar (r958)");
            var border = part.resolvedStyle.borderLeftWidth;
            // Row insets are measured from inside the left border, so a thick border on the paper
            // does not push the expected start.
            var inner = new Rect(box.xMin + border, box.yMin, box.width - border, box.height);
            foreach (var start in AccordionRowStarts5(part))
                CheckAccordionInset5(state, part.name, start, inner, insetSlack);
        }

        /// <summary>
        /// Rows are gathered class by class, keeping visible starts taller than 0.5 pt. Starts
        /// whose grandparent carries fr-info-columns are left out.
        /// </summary>
        IEnumerable<VisualElement> AccordionRowStarts5(VisualElement part)
        {
            foreach (var className in new[] { "fr5-tracker-title", "fr-coach-face", "goal-check", "fr-info-name" })
                foreach (var start in part.Query(null, className).ToList())
                    if (Visible(start) && start.worldBound.height > 0.5f
                        && !(start.parent?.parent?.ClassListContains("fr-info-columns") ?? false))
                        yield return start;
        }

        /// <summary>
        /// This uses the parent's world left plus the element's layout x, so any transform on the
        /// element itself does not move the measured start.
        /// </summary>
        static float LaidOutLeft(VisualElement e) =>
            e.parent == null ? e.worldBound.xMin : e.parent.worldBound.xMin + e.layout.xMin;

        void CheckAccordionInset5(string state, string part, VisualElement first, Rect box, float slack)
        {
            // When the element has no name, its first class names it in the message.
            Check(Mathf.Abs(LaidOutLeft(first) - box.xMin - 8f) <= slack,
                $"{state}: in {part}, {first.name}{(string.IsNullOrEmpty(first.name) ? first.GetClasses().FirstOrDefault() : "")} " +
                $"starts 8 pt in from the panel's left edge ({LaidOutLeft(first) - box.xMin:0.#})");
        }
    }
}
