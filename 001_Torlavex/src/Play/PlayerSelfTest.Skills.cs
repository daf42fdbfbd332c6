/*
 * Drives the skill-tree screen through a series of picks and checks what it shows, as coroutines
 * the self-test yields through. Each step selects a skill through the interface's test hooks and
 * waits a few frames so the UI Toolkit layout settles. It then reads the laid-out elements and
 * reports through Check, CheckOverflow, Debug.Log and SaveSized. One routine pins specific skills
 * at one screen size, one walks every node of the tree measuring the details box, and one probes
 * the longest skill name's tile and the tree's scroll position. The two broader routines put back
 * the skill that was selected before they ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        /// <summary>The selected skill's value rows as read on the page: "label before → after".</summary>
        private static List<string> SkillDetailRows(Hud hud) =>
            hud.SkillsPageForTest?.Query<VisualElement>(className: "tt-row").ToList()
                .Select(row => row.Q<Label>(className: "tt-row-label")?.text + " "
                    + string.Join(" → ", row.Query<Label>(className: "tt-row-number").ToList().Select(l => l.text)))
                .ToList() ?? new List<string>();

        /// <summary>
        /// Runs the base skills-page pass at this size first, then pins a chained skill, two other
        /// display kinds, a learned skill and the longest-named tile, taking an overflow check and
        /// a screenshot after each. Each row check also asserts that the earlier skills in the
        /// chain are not owned, so the expected values are tested from a state where they are not
        /// learned.
        /// </summary>
        private System.Collections.IEnumerator SkillsDetailsAtSize(string name)
        {
            yield return SkillsAtSize(name);

            var hud = bootstrap.Interface;
            // owned is read once here and reused by the checks in the loop below; the
            // learned-button check reads Owned afresh.
            var owned = hud.SkillSource.Progress.Owned;
            hud.SelectSkillForTest("seeds-pouch-size-2"); // Deep Pouches: its chain runs back to the base pouch.
            // Six frames give the selection time to rebuild and lay out the details box before its
            // rows are read.
            yield return Frames(6);
            var rows = SkillDetailRows(hud);
            Check(!owned.Contains("seeds-pouch-size-1") && rows.Contains("Seeds in each pouch 40 → 80"),
                $"Deep Pouches shows its values where the player reaches it ({name}: {string.Join(" | ", rows)})");
            CheckOverflow($"Skills page, {name}, Deep Pouches");
            SaveSized($"skills-{name}-chained");

            // Two more display kinds are pinned too: their rows show the values, not a share of the seeds collected.
            var mustShow = new[] { ("seeds-picking-1", "Fresh seeds' half-life 1 → 1.5 h", "Careful Picking"),
                                   ("seeds-picking-2", "Seeds lost in drying 5 → 3.75 %", "Expert Picking") };
            foreach (var (id, row, label) in mustShow)
            {
                hud.SelectSkillForTest(id);
                yield return Frames(6);
                rows = SkillDetailRows(hud);
                // Both conditions must hold: the named row is present, and no row starts with the
                // seeds-share wording, which is compared ordinally so culture rules cannot change
                // the match.
                Check(!owned.Contains("seeds-cool-box") && !owned.Contains("seeds-drying") && rows.Contains(row)
                      && !rows.Any(r => r.StartsWith("Seeds you collect", StringComparison.Ordinal)),
                    $"{label} shows \"{row}\" and no share of seeds ({name}: {string.Join(" | ", rows)})");
                CheckOverflow($"Skills page, {name}, {label}");
                SaveSized($"skills-{name}-{id}");
            }
            hud.SelectSkillForTest("fence-thrift-1");
            yield return Frames(6);
            var unlock = hud.SkillsPageForTest?.Q<Button>("skills-unlock");
            // A learned skill passes only when it is owned and its button exists, reads Learned,
            // is disabled on itself (enabledSelf, not inherited state) and still shows a cost of
            // 1.
            Check(hud.SkillSource.Progress.Owned.Contains("fence-thrift-1") && unlock != null && unlock.text == "Learned"
                  && !unlock.enabledSelf && UnlockCost(unlock) == "1",
                $"a learned skill's button reads \"Learned\" with its cost, inactive ({name}: {unlock?.text}, {UnlockCost(unlock)}, {unlock?.enabledSelf})");
            CheckOverflow($"Skills page, {name}, a learned skill");
            SaveSized($"skills-{name}-learned");

            hud.SelectSkillForTest("fence-sturdy-3");
            yield return Frames(6);
            var tile = hud.SkillTileForTest("fence-sturdy-3");
            Check(tile != null, $"the Pressure-Treated Wood tile exists ({name})");
            // Without the tile there is nothing to scroll to, so the remaining steps are skipped
            // after the failed check.
            if (tile == null) { yield break; }
            yield return ScrollIntoView(tile);
            CheckOverflow($"Skills page, {name}, Pressure-Treated Wood");
            SaveSized($"skills-{name}-long-name");
        }

        /// <summary>
        /// Selects every node in turn and measures the details box. scrolls says whether this size
        /// may scroll the box, which waives the no-clipping check but not the one-line names check.
        /// </summary>
        private System.Collections.IEnumerator SkillsDetailsEverySkill(string where, bool scrolls = false)
        {
            var hud = bootstrap.Interface;
            yield return Frames(6);
            var tree = hud.SkillSource.Tree;
            Check(tree != null, $"the skill tree is loaded for the details box check ({where})");
            if (tree == null) { yield break; }

            var picked = hud.SkillsSelectedForTest;
            var unclipped = new List<string>();
            var cramped = new List<string>();
            float navigOutMax = 0, navigInMax = 0, widestRow = 0, box = 0; // The words' height, the box's room, the widest row and the box's width.
            foreach (var node in tree.Nodes)
            {
                hud.SelectSkillForTest(node.Id);
                yield return Frames(4);
                var details = hud.SkillsPageForTest?.Q<ScrollView>(className: "tt-details");
                if (details == null)
                {
                    unclipped.Add($"{node.Id}: no box");
                }
                else
                {
                    var wanted = details.contentContainer.layout.height;
                    navigOutMax = Mathf.Max(navigOutMax, wanted);
                    // Unlike navigOutMax, the room is overwritten for each skill, so the log
                    // reports the last box's viewport height; box below is likewise the last
                    // row's.
                    navigInMax = details.contentViewport.layout.height;
                    var inside = details.contentViewport.worldBound;
                    var rows = details.Query(className: "tt-row").ToList();
                    // A row counts as cut when it pokes more than half a point past either edge of
                    // the viewport: for a viewport ending at y 400, a row ending at 401 gives 400
                    // - 401 = -1 and is cut.
                    var cutOff = rows.Count(row => inside.yMax - row.worldBound.yMax < -0.5f || row.worldBound.yMin - inside.yMin < -0.5f);
                    // Content may exceed the viewport by up to one point before it counts as
                    // clipped.
                    if (wanted > navigInMax + 1f || cutOff > 0)
                        unclipped.Add($"{node.Id}: {wanted:0} of {navigInMax:0} pt, {cutOff} of {rows.Count} rows cut");
                    foreach (var row in rows)
                    {
                        var name = row.Q<Label>(className: "tt-row-label");
                        if (name == null) { continue; }
                        // Measuring with undefined width and height gives the width the label's
                        // text needs on a single line, independent of the room it has.
                        var wantedText = name.MeasureTextSize(name.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
                        // Row width minus the label's room plus the text's need is the row width
                        // that would hold the name unwrapped: a 200 pt row with a 120 pt label
                        // needing 150 pt gives 230.
                        widestRow = Mathf.Max(widestRow, row.layout.width - name.contentRect.width + wantedText);
                        box = row.parent?.parent?.contentRect.width ?? 0;
                        if (wantedText > name.contentRect.width + 0.5f)
                            cramped.Add($"{node.Id}: \"{name.text}\" {wantedText:0} pt in {name.contentRect.width:0}");
                    }
                    // Screenshots of the two lumber-yield skills are taken only at sizes that must
                    // not scroll.
                    if (!scrolls && node.Id is "lumber-yield-1" or "lumber-yield-2") { SaveSized($"skills-{where}-{node.Id}"); }
                }
            }
            Debug.Log($"SelfTest: {where}: the details box's words are at most {navigOutMax:0} pt for a room of {navigInMax:0} pt; its widest row needs {widestRow:0} pt of {box:0}; the page is drawn at {hud.SkillsScaleForTest:0.###}.");
            Check(cramped.Count == 0,
                $"every effect's name stays on one line in the details box ({where}: {tree.Nodes.Count} skills, the widest row {widestRow:0} pt of {box:0}; {string.Join(", ", cramped)})");
            if (!scrolls) // Only a size built to fit claims no scrolling.
                Check(unclipped.Count == 0,
                    $"the details box shows every skill's words and rows whole, with no scrolling ({where}: {tree.Nodes.Count} skills, at most {navigOutMax:0} of {navigInMax:0} pt; {string.Join(", ", unclipped)})");
            // Puts back the pick from before the walk, if there was one, so later steps see the
            // same selection.
            if (picked != null) { hud.SelectSkillForTest(picked); }
            yield return Frames(3);
        }

        // The longest skill name: readable on its tile, shown whole, and kept in place when the tree rebuilds.
        private System.Collections.IEnumerator SkillsLongName(string where)
        {
            var hud = bootstrap.Interface;
            // The longest name among the nodes.
            var longest = hud.SkillSource?.Tree?.ById.Values.OrderByDescending(n => n.Name.Length).FirstOrDefault();
            if (longest == null) { Check(false, $"a skill to try the longest name on ({where})"); yield break; }
            var picked = hud.SkillsSelectedForTest;
            hud.SelectSkillForTest(longest.Id);
            yield return Frames(6);
            // WaitForSecondsRealtime is unaffected by Time.timeScale, so this wait also elapses
            // while the game is paused.
            yield return new WaitForSecondsRealtime(DecorFarMostInOneBin);
            var tile = hud.SkillTileForTest(longest.Id);
            var label = tile?.Q<Label>(className: "tt-name");
            Check(label != null && label.text == longest.Name,
                $"the longest name's tile is on the page ({where}: {longest.Name}, {label?.text})");
            if (label != null)
            {
                var grid = hud.SkillsPageForTest;
                // The largest font size among the other names on the page, or 0 when there are
                // none, is only logged for comparison with the longest name's size.
                var tileWanted = grid == null ? 0 : grid.Query<Label>(className: "tt-name").ToList()
                    .Where(l => l != label).Select(l => l.resolvedStyle.fontSize).DefaultIfEmpty(0).Max();
                var px = label.resolvedStyle.fontSize;
                var wantedText = label.MeasureTextSize(label.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
                var lines = NameWraps(label) ? "two lines" : "one line";
                Debug.Log($"SelfTest: {where}: \"{label.text}\" on a {tile.layout.width:0.#} pt tile is {px:0.#} px on {lines}, the other names up to {tileWanted:0.#} px ({wantedText:0.#} pt on one line, room {label.contentRect.width:0.#}).");
                // The name must pass NameFits and be drawn at 9.5 px or more.
                Check(NameFits(label) && px >= 9.5f,
                    $"the longest name fits its tile at a readable size ({where}: {label.text}, {px:0.#} px on {lines})");
                // The tile's bounds together with its shown children.
                var letters = tile.worldBound;
                // Children can extend past the tile's own rect, so the union grows to cover each
                // displayed child.
                foreach (var child in tile.Children().Where(Displayed))
                    letters = Rect.MinMaxRect(Mathf.Min(letters.xMin, child.worldBound.xMin), Mathf.Min(letters.yMin, child.worldBound.yMin),
                        Mathf.Max(letters.xMax, child.worldBound.xMax), Mathf.Max(letters.yMax, child.worldBound.yMax));
                var strip = tile.GetFirstAncestorOfType<ScrollView>();
                // With no enclosing ScrollView the viewport is a zero rect, its height is 0, and
                // the fits check below fails.
                var visible = strip?.contentViewport.worldBound ?? default;
                // Where the details box overlaps the tile's columns, the room starts below it.
                var bottomEdge = visible.yMin;
                var details = hud.SkillsPageForTest?.Q(className: "tt-info");
                if (details != null && Displayed(details) && letters.xMax > details.worldBound.xMin && letters.xMin < details.worldBound.xMax)
                    bottomEdge = Mathf.Max(bottomEdge, details.worldBound.yMax);
                var stripTall = visible.height > 0;
                // The tile must lie within the viewport horizontally and start below bottomEdge,
                // each with half a point of slack. It may end past the viewport only when the room
                // below bottomEdge is shorter than the tile and the tile starts within 10 pt of
                // that edge. For example, with bottomEdge 300 and the viewport bottom at 450, a
                // 180 pt tile passes with its top between 299.5 and 310.
                var fits = stripTall && letters.xMin >= visible.xMin - 0.5f && letters.xMax <= visible.xMax + 0.5f
                           && letters.yMin >= bottomEdge - 0.5f && (letters.yMax <= visible.yMax + 0.5f
                               || visible.yMax - bottomEdge < letters.height && letters.yMin <= bottomEdge + 10f);
                Check(fits,
                    $"the picked tile shows whole, or from its top where the room is shorter, clear of the details box ({where}: {label.text}, " +
                    $"tile and tags {letters.yMin:0}-{letters.yMax:0} x {letters.xMin:0}-{letters.xMax:0}, tree {visible.yMin:0}-{visible.yMax:0}, " +
                    $"box {details?.worldBound.yMin:0}-{details?.worldBound.yMax:0} x {details?.worldBound.xMin:0}-{details?.worldBound.xMax:0})");
                if (where == "desktop-1440x900-fence") { SaveSized($"skills-{where}-long-name"); }

                // A rebuild with the same pick must leave the tree where the player scrolled it.
                var scroller = tile.GetFirstAncestorOfType<ScrollView>();
                var range = scroller?.verticalScroller.highValue ?? 0;
                // The rebuild test runs only with at least 20 pt of scroll range, so the move
                // below is measurable.
                if (scroller != null && range >= 20)
                {
                    var before = scroller.scrollOffset;
                    // The new offset always differs by at least 20 pt: from an offset of 20 or
                    // more it goes back to the top, otherwise to the end, so 0 with a range of 120
                    // goes to 120.
                    var moved = new Vector2(before.x, before.y >= 20 ? 0 : range);
                    scroller.scrollOffset = moved;
                    yield return Frames(3);
                    hud.SelectSkillForTest(longest.Id); // The same pick again: the grid is rebuilt under the player.
                    yield return Frames(6);
                    yield return new WaitForSecondsRealtime(DecorFarMostInOneBin);
                    var after = scroller.scrollOffset;
                    // Passing means the offset after the rebuild is within 1 pt of where it was
                    // set.
                    Check(Mathf.Abs(after.y - moved.y) < 1,
                        $"a rebuild with the same pick leaves the tree where the player scrolled it ({where}: scrolled to {moved.y:0} pt, then at {after.y:0} pt; the tree scrolls {range:0} pt)");
                    // The earlier offset is put back afterwards so later steps start from the same
                    // scroll position.
                    scroller.scrollOffset = before;
                    yield return Frames(3);
                }
                else
                    Debug.Log($"SelfTest: {where}: the tree scrolls {range:0} pt, too little to try a rebuild after the player scrolled.");
            }
            // The earlier pick is restored only if it differs from the longest name, since that
            // one is already selected.
            if (picked != null && picked != longest.Id) { hud.SelectSkillForTest(picked); yield return Frames(6); }
        }
    }
}
