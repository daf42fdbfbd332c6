/*
 * Runs in-game checks on the Skills page and on character behaviour, and reports each result
 * through Check, Inconclusive or Debug.Log. CheckSkillsFit and CheckSkillsLines read layout and
 * colour state through the interface's test hooks, so they should run only after layout has
 * settled. SkillsRoomFit waits for that, calls CheckSkillsFit, then selects every skill in turn
 * and restores the earlier selection. SkillsTouchHold drives the learn button with a short tap and
 * then a long hold. SpaceJumpTest may force a touch layout and sets the shared spaceTouch field,
 * which PressButton and NeutralButton read to pick touch or mouse behaviour. SpringChainsPerfTest
 * times the spring chains in the Character Lab, then resets the chains' disabled flag and the
 * character's yaw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Character;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.UI;
using Torlavex.UI.TechTree;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// A page's tree may widen or narrow the tiles the row shows, but never the two widths at once; and
        /// every tile's text must have room for its three lines (or on a phone two), measured to the point,
        /// before the interface may say a run is fit.
        /// </summary>
        private void CheckSkillsFit(string where)
        {
            var hud = bootstrap.Interface;
            var page = hud.SkillsPageForTest;
            // A missing page is recorded as one failure, and none of the later checks run.
            if (page == null) { Check(false, $"the Skills page is open ({where})"); return; }
            var tiles = page.Query(null, "tt-tile").ToList();
            var lines = hud.SkillsTextLinesForTest;
            bool desktop = page.ClassListContains("tt-desktop");
            // Desktop allows three to five text lines per tile, while touch layouts require
            // exactly three.
            Check(desktop ? lines >= 3 && lines <= 5 : lines == 3,
                  $"each tile has room for its lines of text ({where}: {lines} lines)");
            // Builds a probe of `lines` rows of "Ag", for example "Ag\nAg\nAg" for three lines;
            // its measured height is the height those lines need.
            string textSample = string.Join("\n", Enumerable.Repeat("Ag", lines));
            // Sizes are rounded to 0.1 pt before Distinct, so tiny layout differences don't count
            // as separate sizes: 120.04 and 119.96 both become 120.0.
            var sizes = tiles.Select(t => (Mathf.Round(t.layout.width * 10f) / 10f,
                                           Mathf.Round(t.layout.height * 10f) / 10f)).Distinct().ToList();
            // An empty tile list fails this check; whether the distinct sizes count as one size is
            // decided by OneSize, which also receives the page.
            Check(tiles.Count > 0 && OneSize(sizes, page),
                  $"every tile has one size ({where}: {string.Join(", ", sizes.Select(s => $"{s.Item1} x {s.Item2}"))})");
            // The page counts as widened when it contains any tt-card element.
            bool widened = page.Q(null, "tt-card") != null;
            int overflow = 0;
            int nameCut = 0;
            int twoLines = 0;
            float worstOverhang = 0f;
            string worst = "";
            foreach (var t in tiles)
            {
                var text = t.Q<Label>(null, "tt-text");
                var name = t.Q<Label>(null, "tt-name");
                if (text == null || name == null) continue;
                // A name that wraps is counted in twoLines and checked only with NameFits, and its
                // text is not measured, so it never adds to worstOverhang or overflow.
                if (NameWraps(name)) { twoLines += 1; if (!NameFits(name)) nameCut += 1; }
                else
                {
                    // Measures the probe with no width limit, which gives the natural height of
                    // exactly `lines` lines.
                    float needed = text.MeasureTextSize(textSample, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).y;
                    var box = text.contentRect;
                    // Keeps the tile whose text box differs most from the needed height, whether
                    // taller or shorter. Because the test is >=, a later tie replaces an earlier
                    // one, and that tile's description feeds the failure message.
                    if (Mathf.Abs(box.height - needed) >= worstOverhang)
                    {
                        worstOverhang = Mathf.Abs(box.height - needed);
                        float oneLine = text.MeasureTextSize("Ag", 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).y;
                        float nameOneLine = name.MeasureTextSize("Ag", 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).y;
                        worst = $"text box {box.height:0.##} pt, {lines} lines {needed:0.##}, one {oneLine:0.##} at {text.resolvedStyle.fontSize:0.#} px; " +
                                $"name box {name.layout.height:0.##}, one line {nameOneLine:0.##} at {name.resolvedStyle.fontSize:0.#} px";
                    }
                    // Measures the tile's real text wrapped to the box width. More than 1 pt
                    // taller than the probe means it needs more lines than the box allows.
                    if (text.MeasureTextSize(text.text, box.width, VisualElement.MeasureMode.Exactly, 0, VisualElement.MeasureMode.Undefined).y > needed + 1f) overflow += 1;
                    if (!NameFits(name)) nameCut += 1;
                }
            }
            // The box must match the needed height within 3 pt either way: if 54 pt is needed, a
            // 56.5 pt box passes and a 58 pt box fails.
            Check(worstOverhang <= 3f, $"each tile's text has room for its lines and no more ({where}: {lines} lines, off by up to {worstOverhang:0.#} pt; {worst})");
            Check(nameCut == 0, $"every skill's name fits its tile, on one line or a long one on two on touch ({where}: {nameCut} do not, {twoLines} on two lines)");
            Check(!desktop || twoLines == 0, $"no desktop card's name takes two lines ({where}: {twoLines})");
            // Overflow counts as a failure only where full text is expected: on desktop, or on
            // touch when cards exist and the narrowest tile is wider than SkillsTileLeastForTest
            // plus 0.5 pt. Otherwise the count is only logged.
            bool youCanSee = desktop || (widened && !(sizes.Count > 0 && sizes.Min(s => s.Item1) <= hud.SkillsTileLeastForTest + 0.5f));
            if (youCanSee)
                Check(overflow == 0, $"no card's text needs more than its lines ({where}: {overflow} need more than {lines})");
            else
                Debug.Log($"SelfTest: {where}: {overflow} of {tiles.Count} tile texts need more than three lines and end in an ellipsis.");

            // Every effect is a row: its name on the left, its numbers at the right, on one line with a
            // little room between them.
            foreach (var row in page.Query(null, "tt-row").ToList())
            {
                var rowLabel = row.Q<Label>(null, "tt-row-label");
                var rowValue = row.Q(null, "tt-row-value");
                if (rowLabel == null || rowValue == null) continue;
                // The gap runs from the label's right edge to the value's left edge in world
                // coordinates. "One line" means their top edges differ by less than 2 pt.
                float gap = rowValue.worldBound.xMin - rowLabel.worldBound.xMax;
                Check(Mathf.Abs(rowLabel.worldBound.yMin - rowValue.worldBound.yMin) < 2f && gap >= 8f && gap <= 160f,
                      $"an effect's name and numbers stand on one line, comfortably apart ({where}: {gap:0} pt, \"{rowLabel.text}\" \"{RowText(rowValue)}\")");
            }

            // A skill's details box shows its picture at a set size; a phone's shows none.
            var art = page.Q(null, "tt-detail-art");
            // The expected picture size is 64 pt on desktop and 72 pt otherwise; a page with the
            // phone class expects no picture at all.
            float wanted = page.ClassListContains("tt-desktop") ? 64f : 72f;

            // The phone class is tested first, so a phone never reaches the size check.
            if (page.ClassListContains("tt-phone"))
                Check(art == null, $"a phone's details box has no picture ({where})");
            else
                Check(art != null && Displayed(art) && Mathf.Abs(art.layout.width - wanted) <= 0.5f && Mathf.Abs(art.layout.height - wanted) <= 0.5f,
                      $"the details box shows the skill's picture at its size ({where}: {wanted:0} pt wanted, {art?.layout.width:0.#} x {art?.layout.height:0.#} pt)");

            // Each branch's row shows the picture of its first skill, from the icon set in use.
            var tree = hud.SkillSource.Tree;
            // Without a tree, the per-branch picture checks are skipped and nothing fails.
            if (tree != null)
            {
                foreach (var branch in tree.Branches)
                {
                    // Each branch's section is looked up by the element name "skills-branch-" plus
                    // the branch id.
                    var section = page.Q($"skills-branch-{branch.Id}");
                    var badge = section?.Q(null, "tt-icon-slot")?.Q(null, "tt-art");
                    // The branch's first skill is whichever one SkillLayout.FirstOf picks from
                    // that branch's nodes.
                    var first = SkillLayout.FirstOf(tree.InBranch(branch.Id).ToList());
                    // IconSet.Painted chooses the resource folder. The badge must show the exact
                    // texture loaded from that folder under the first skill's id, and a picture
                    // from the other set fails.
                    string chosenSet = IconSet.Painted ? "UI/SkillArt/Cozy/" : "UI/SkillArt/Cartoon/";
                    var chosen = Resources.Load<Texture2D>(chosenSet + first.Id);
                    Check(badge != null && chosen != null && badge.resolvedStyle.backgroundImage.texture == chosen,
                          $"{branch.Name}'s row shows its first skill's picture, {first.Id} ({where})");
                }
            }

            // The left column's room on touch layouts: about 184 pt on an iPhone XS, and at least 200 pt on
            // a phone or 260 pt on a tablet elsewhere.
            var side = page.Q("skills-side")?.resolvedStyle.paddingLeft ?? 0f;
            // The column's room is its layout width minus its left padding; if skills-side is
            // missing, both are 0 and the column is 0.
            float column = (page.Q("skills-side")?.layout.width ?? 0f) - side;
            // The bounds below apply only to touch pages; desktop runs reach just the log line.
            if (page.ClassListContains("tt-touch"))
            {
                bool phone = page.ClassListContains("tt-phone");
                // Which bound applies depends on a device tag in where: one tag gets an upper
                // bound of 190.5 pt, two others get a lower bound of 200 pt on a phone or 260 pt
                // on a tablet, and any other touch run is only logged.
                if (where.Contains("iphone-xs")) Check(column <= 190.5f, $"the iPhone XS's left column keeps about 184 pt ({column:0})");
                else if (where.Contains("iphone17") || where.Contains("ipad")) Check(column >= (phone ? 200f : 260f), $"the left column is wider than before ({where}: {column:0} pt)");
            }

            // With no tiles, FirstOrDefault gives (0, 0), so the log shows a 0 x 0 tile.
            Debug.Log($"SelfTest: {where}: left column {column:0} pt, tile {sizes.FirstOrDefault().Item1} x {sizes.FirstOrDefault().Item2} pt, details box {page.Q("skills-info")?.layout.width:0} x {page.Q("skills-info")?.layout.height:0} pt.");
        }

        /// <summary>
        /// A learned line is drawn gold, or on the paper in the list's green; no line on the paper is gold.
        /// </summary>
        private void CheckSkillsLines(string where)
        {
            var hud = bootstrap.Interface;
            var page = hud.SkillsPageForTest;
            var tree = hud.SkillSource.Tree;
            // Unlike CheckSkillsFit, a missing page or tree returns without recording a failure.
            if (page == null || tree == null) { return; }
            // On the paper a learned line takes the palette's selection green; elsewhere its gold accent.
            bool paper = page.ClassListContains("tt-touch") && Hud.Frame5;
            var learned = UiPalette.Color(paper ? "selection" : "accent");
            // Both branches compare against the same colour chosen above; only the message wording
            // differs.
            if (paper) Check(hud.SkillsLearnedLineForTest == learned, $"a learned line on the paper is the branch list's green trim ({where}: {hud.SkillsLearnedLineForTest})");
            else Check(hud.SkillsLearnedLineForTest == learned, $"a learned line is gold ({where}: {hud.SkillsLearnedLineForTest})");
            var progress = hud.SkillSource.Progress;
            // True when the selected branch has an owned skill that requires another owned skill
            // of the same branch, so at least one learned line inside the branch should be drawn.
            // A requirement from another branch doesn't count.
            bool fullBranch = tree.InBranch(hud.SkillsBranchForTest).ToList().Any(n => progress.Owned.Contains(n.Id) &&
                n.Requires.Any(r => progress.Owned.Contains(r) && tree.ById.TryGetValue(r, out var rr) && rr.Branch == n.Branch));
            var colours = hud.SkillsLineColorsForTest.ToList();
            // The learned colour is only required among the drawn line colours when such a line
            // exists.
            if (fullBranch) Check(colours.Contains(learned), $"the branch's learned line is drawn in that colour ({where})");
            // On the paper, the accent colour must not appear among any drawn line colours.
            if (paper) Check(!colours.Contains(UiPalette.Color("accent")), $"no line is gold on the paper ({where})");
        }

        /// <summary>
        /// Checks the Skills page's fit, then selects every skill in turn: each effect row must stand on one
        /// line, and the skills whose details box scrolls are reported. The selection is put back afterwards.
        /// </summary>
        private IEnumerator SkillsRoomFit(string where)
        {
            var hud = bootstrap.Interface;
            // Four frames let the page lay out before anything is measured.
            yield return Frames(4);
            CheckSkillsFit(where);
            var tree = hud.SkillSource.Tree;
            if (tree == null) yield break;
            // The current selection is restored at the end; if it was null, nothing is reselected.
            string keepSelection = hud.SkillsSelectedForTest;
            var notFit = new List<string>();
            var badRows = new List<string>();
            float least = float.MaxValue, most = 0f;
            foreach (var node in tree.Nodes)
            {
                hud.SelectSkillForTest(node.Id);
                // Three frames per skill let the details box rebuild for the new selection.
                yield return Frames(3);
                var info = hud.SkillsPageForTest?.Q<ScrollView>(null, "tt-details");
                // The box scrolls when its content is more than 1 pt taller than its viewport.
                // This is reported in the log and never fails.
                if (info != null && info.contentContainer.layout.height > info.contentViewport.layout.height + 1f) notFit.Add(node.Id);
                // The page is queried again on every skill, and a null page yields an empty row
                // list.
                foreach (var row in hud.SkillsPageForTest?.Query(null, "tt-row").ToList() ?? new List<VisualElement>())
                {
                    var label = row.Q<Label>(null, "tt-row-label");
                    var value = row.Q(null, "tt-row-value");
                    if (label == null || value == null) continue;
                    float gap = value.worldBound.xMin - label.worldBound.xMax;
                    // least and most record the range of gaps across all skills for the message;
                    // if no row is found, least stays at float.MaxValue.
                    least = Mathf.Min(least, gap);
                    most = Mathf.Max(most, gap);
                    if (Mathf.Abs(label.worldBound.yMin - value.worldBound.yMin) >= 2f || gap < 8f || gap > 160f)
                        badRows.Add($"{node.Id}: \"{label.text}\" {gap:0} pt");
                }
            }
            // One combined check covers every skill, and its message lists each offending row by
            // skill id.
            Check(badRows.Count == 0, $"every skill's effects stand on one line each, 8 to 160 pt apart ({where}: {least:0} to {most:0} pt; {string.Join(", ", badRows)})");
            Debug.Log($"SelfTest: {where}: the details box scrolls for {notFit.Count} of {tree.Nodes.Count} skills ({string.Join(", ", notFit)}).");
            if (keepSelection != null) hud.SelectSkillForTest(keepSelection);
            yield return Frames(3);
        }

        /// <summary>
        /// The details box's learn button held on a touch layout: a tap spends nothing, and a hold held
        /// through buys the skill.
        /// </summary>
        private IEnumerator SkillsTouchHold(string name)
        {
            var hud = bootstrap.Interface;
            var source = (LocalSkillTreeSource)hud.SkillSource;
            // Sets the experience before the skill is selected, so the details box shows the
            // button's state for that amount.
            source.SetXp(1900);
            hud.SelectSkillForTest("fence-sturdy-1");
            yield return Frames(8);
            var button = hud.SkillsPageForTest?.Q<Button>("skills-unlock");
            // Passes only if the button is enabled, reads "Hold to learn" and shows a cost of "1"
            // through UnlockCost.
            Check(button != null && button.enabledSelf && button.text == "Hold to learn" && UnlockCost(button) == "1",
                  $"{name}: the box offers \"Hold to learn\" for 1 point ({button?.text})");
            // With no usable button, the tap and hold steps are skipped and only the failed check
            // above remains.
            if (button == null || !button.enabledSelf) yield break;
            // A tap is not the gesture: released sooner, nothing is bought, and the hold ends.
            yield return HoldSkillUnlock(button, 0.1f);
            Check(!source.Progress.Owned.Contains("fence-sturdy-1") && !hud.SkillsHoldingForTest, $"{name}: a tap spends nothing, and the hold ends");
            // The button is fetched again because the page may have replaced it after the tap.
            button = hud.SkillsPageForTest?.Q<Button>("skills-unlock");
            bool saved = false;
            // The callback runs while the hold is in progress. It saves one screenshot the first
            // time the fill passes 30% of the button's width; the width > 0 test avoids dividing
            // by zero, and saved stops repeats.
            yield return HoldSkillUnlock(button, 1.2f, () =>
            {
                var fill = hud.SkillsHoldFillForTest;
                if (!saved && fill != null && button.resolvedStyle.width > 0f && fill.resolvedStyle.width / button.resolvedStyle.width > 0.3f)
                {
                    saved = true;
                    SaveSized($"skills-{name}-holding");
                }
            });
            // Four frames give the purchase time to reach Progress before ownership is checked.
            yield return Frames(4);
            Check(source.Progress.Owned.Contains("fence-sturdy-1"), $"{name}: holding the learn button buys Sturdy Rails");
        }

        /// <summary>
        /// Sets up a touch layout when one is asked for at launch, waits for the world, finds a place with
        /// room to walk and runs the Space jump there, logging which buttons sit under a pointer.
        /// </summary>
        private IEnumerator SpaceJumpTest()
        {
            var hud = bootstrap.Interface;
            // The -touchLayout argument picks the layout: "tablet" forces a tablet, any other
            // value a phone, and no argument keeps desktop.
            string layout = LaunchArguments.Value("-touchLayout");
            if (layout != null)
            {
                spaceTouch = true;
                // A virtual touchscreen is added and made current so input goes through touch.
                touchscreen = InputSystem.AddDevice<Touchscreen>();
                touchscreen.MakeCurrent();
                InterfaceLayout.Force(layout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
                // The scale maps the screen's pixel width onto TouchPoints' width, and every
                // overlay panel gets the same scale so all panels line up.
                hud.Panel.scale = Screen.width / TouchPoints(layout == "tablet");
                if (bootstrap.Director is GameDirector director)
                    foreach (var overlay in director.Interface.OverlayPanels.Append(director.Interface.Panel)) overlay.scale = hud.Panel.scale;
            }

            // Waits until both a world snapshot and a connected session exist; the second argument
            // goes to WaitFor as given.
            yield return WaitFor(() => bootstrap.View?.World != null && (bootstrap.Controller.Session?.Connected ?? false), LevelColourPlantElevation);
            Check(bootstrap.View?.World != null, "world snapshot received");
            if (bootstrap.View?.World == null) { spaceTouch = false; yield break; }
            yield return Frames(SwayMaskLayer);
            var free = WalkSpot(9f);
            // The jump needs 9 m of free walk ahead; without such a spot the test stops after this
            // check.
            Check(free.HasValue, "found a place with 9 m of free walk ahead");
            if (!free.HasValue) { spaceTouch = false; yield break; }
            var overTest = free.GetValueOrDefault();
            // Collects the buttons on a panel that InterfaceClick.PointOn finds under a pointer,
            // naming each by its element name or else by its non-"unity-" classes.
            var under = hud.InterfaceRoot.Query<Button>().ToList()
                .Where(b => b.panel != null && InterfaceClick.PointOn(b) != null)
                .Select(b => string.IsNullOrEmpty(b.name) ? string.Join(".", b.GetClasses().Where(c => !c.StartsWith("unity-"))) : b.name);
            Debug.Log($"SelfTest: space jump test, {(spaceTouch ? LaunchArguments.Value("-touchLayout") : "desktop")} layout, buttons under a pointer: {string.Join(", ", under.Distinct())}.");
            yield return SpaceJumpInPlay(overTest);
            // Clearing spaceTouch sends later PressButton and NeutralButton calls back to mouse
            // behaviour.
            spaceTouch = false;
        }

        /// <summary>
        /// Builds one line describing camera walking, selection size, focus and key routing, which
        /// CheckSpaceJumped appends to its message.
        /// </summary>
        private string SpaceState()
        {
            var cam = bootstrap.CameraController;
            var controller = bootstrap.Controller;
            var focused = bootstrap.Interface.FocusedElement;
            string focus = focused == null ? "nothing" : $"{focused.GetType().Name} [{string.Join(" ", (focused as VisualElement)?.GetClasses() ?? Enumerable.Empty<string>())}]";
            return $"eye walks {cam.Walking}, selected hexes {controller.Selection.Count}, focus on {focus}, Space allowed {cam.SpaceAllowed()}, " +
                   $"keys go to {controller.ShortcutContextNow}, interface blocks keys {controller.InterfaceBlocksKeys()}";
        }

        /// <summary>
        /// Checks that Space lifted the feet by the expected height, reporting the state the interface was
        /// in; a run too slow to judge is reported as inconclusive, with its reason.
        /// </summary>
        private void CheckSpaceJumped(string step)
        {
            // The feet must rise 1.35 m ± 0.15, so any rise from 1.2 to 1.5 m passes.
            float expected = 1.35f;
            var line = $"{step}: Space jumps (the feet rise {Num(spaceRise, "0.00")} m, the eye {Num(spaceEyeRise, "0.00")} m, expected {Num(expected, "0.00")} ± 0.15; {SpaceState()})";
            // When spaceSlow is set, the result is recorded as inconclusive with spaceWhy instead
            // of pass or fail.
            if (spaceSlow) { Inconclusive(line, spaceWhy); return; }
            Check(Mathf.Abs(spaceRise - expected) <= 0.15f, line);
        }

        /// <summary>
        /// Taps when spaceTouch is set and clicks otherwise, then waits three frames before
        /// returning.
        /// </summary>
        private IEnumerator PressButton(Button button, string what)
        {
            if (spaceTouch) yield return TapInterface(button, what);
            else yield return ClickInterface(button);
            yield return Frames(3);
        }

        /// <summary>
        /// A button that leaves the world alone: the frame brush button on a touch layout, the deselect
        /// button otherwise; null when it is not under a pointer.
        /// </summary>
        private Button NeutralButton()
        {
            var hud = bootstrap.Interface;
            // On touch this looks up the "frame-brush" button by name; otherwise it uses the
            // deselect button. Either is returned only when it is on a panel and under a pointer.
            var deselect = spaceTouch ? hud.InterfaceRoot.Q<Button>("frame-brush") : hud.DeselectButton;
            return deselect != null && deselect.panel != null && InterfaceClick.PointOn(deselect) != null ? deselect : null;
        }

        /// <summary>
        /// Measures the hair and hem spring chains in the Character Lab for two cast members: the frame time
        /// with the chains off and on while the character turns, and the cost of one step of the chains.
        /// </summary>
        private IEnumerator SpringChainsPerfTest()
        {
            // bootstrap is used through its ICharacterLab interface to open the stage and show
            // cast members.
            ICharacterLab lab = bootstrap;
            lab.OpenLabStage();
            yield return Frames(HudJobsStopAsksAbove);
            var stage = bootstrap.CharacterLabStageForTest;
            Check(stage != null, "the Character Lab opens");
            if (stage == null) yield break;
            // Cast members 7 and 12 are measured in turn, each the same way.
            foreach (int number in new[] { 7, 12 })
            {
                lab.ShowCastMember(number);
                yield return Frames(SwayMaskLayer);
                var rig = stage.ActiveRig;
                // Joint counts from both chains are added, and a missing rig or chain counts as
                // zero.
                var joints = (rig?.HairSprings?.JointCount ?? 0) + (rig?.HemSprings?.JointCount ?? 0);
                Check(joints > 0, $"#{number} has late-motion chains ({joints} joints)");
                // A member with no joints is reported as a failure and skipped, not measured.
                if (joints == 0) continue;
                // Two runs of the same turning: first with the chains off, then with them on.
                var frameMs = new float[2];
                for (int pass = 0; pass < 2; pass++)
                {
                    // Pass 0 runs with the chains disabled and pass 1 with them enabled.
                    CharacterSpringChains.DisabledForTest = (pass == 0);
                    float sum = 0f;
                    for (int f = 0; f < 240; f++)
                    {
                        // The yaw swings as a sine scaled by SwayPopLimit; at 0.08 rad per frame,
                        // 240 frames cover 19.2 rad, about three full swings.
                        stage.SetLabCharacterYawForTest(SwayPopLimit * Mathf.Sin(f * 0.08f));
                        yield return null;
                        // Unscaled delta time keeps the measurement independent of the game's time
                        // scale.
                        sum += Time.unscaledDeltaTime;
                    }
                    // Mean frame time in milliseconds: for example, 4 s summed over 240 frames
                    // gives 16.67 ms.
                    frameMs[pass] = sum / 240 * 1000f;
                }
                // The chains are re-enabled before the direct timing loop, so ApplySpringChains
                // does real work.
                CharacterSpringChains.DisabledForTest = false;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Steps the chains directly with a fixed 1/60 s step, PileTraceLines times,
                // without waiting for frames.
                for (int f = 0; f < PileTraceLines; f++) rig.ApplySpringChains(1f / 60f);
                sw.Stop();
                // Converts the total elapsed milliseconds into microseconds per step.
                double stepUs = sw.Elapsed.TotalMilliseconds * 1000 / PileTraceLines;
                Debug.Log($"SPRING_CHAINS_PERF member={number} joints={joints} stepUs={stepUs:F1} frameMsOff={frameMs[0]:F2} frameMsOn={frameMs[1]:F2} platform={Application.platform} cpu={SystemInfo.processorType}");
                // Each member's step must cost under 500 microseconds.
                Check(stepUs < 500.0, $"#{number}'s chains cost {stepUs:F1} us a step (under 500)");
            }
            // Resets the yaw before closing the lab so the stage isn't left turned.
            stage.SetLabCharacterYawForTest(0f);
            lab.CloseLabStage();
        }
    }
}
