/*
 * Two coroutine checks run inside the self-test component. One drives the skills page through the
 * heads-up display's test hooks: it selects skills, resets and moves the scroll offset, and
 * compares the layouts of the tiles and the details box across every branch. The other waits for
 * the tutorial's empty-pouch step, finds a player plant holding seeds, clears the selection,
 * clicks that hex and runs Collect until the pouch refills. Both wait a few frames after each
 * change so layout and world state settle before they are read. Failures are reported through
 * Check and the run goes on, except where a failed precondition leaves nothing meaningful to test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.UI.TechTree;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The Efficiency branch's names and requirements, and the skills page's layout: every branch's first skill and the
        /// details box stand at one place, every tile has one size, and scrolling moves the tree but not the details box.</summary>
        private IEnumerator EfficiencyAndTopAlignment(Hud hud, LocalSkillTreeSource source)
        {
            SkillTreeDefinition tree = source.Tree;
            // Selecting the root skill puts the Efficiency branch on screen so its labels can be
            // read, and the six frames give UI Toolkit time to lay it out.
            hud.SelectSkillForTest("qol-start");
            yield return Frames(6);
            Check(SkillLabel(hud, "qol-queue-7") == "Small Team" && SkillLabel(hud, "qol-queue-19") == "Big Team",
                  "the queue steps are teams (" + SkillLabel(hud, "qol-queue-7") + ", " + SkillLabel(hud, "qol-queue-19") + ")");
            Check(SkillLabel(hud, "qol-brush-7") == "7-Hex Brush" && SkillLabel(hud, "qol-brush-19") == "19-Hex Brush",
                  "the brush steps are brushes (" + SkillLabel(hud, "qol-brush-7") + ", " + SkillLabel(hud, "qol-brush-19") + ")");
            Check(tree.Nodes.Where(IsQueueStep).All(SaysNoBrush), "no queue step says brush");
            Check(tree.ById["qol-brush-7"].Requires.Contains("qol-queue-7")
                  && tree.ById["qol-brush-19"].Requires.Contains("qol-queue-19"),
                  "each brush requires the queue that reaches it");

            hud.SelectSkillForTest("qol-brush-7");
            yield return Frames(6);
            // The null-conditional lookups turn a missing skills page into a failed check instead
            // of an exception.
            Button unlock = hud.SkillsPageForTest?.Q<Button>("skills-unlock");
            Check(unlock != null && unlock.text == "Learn Small Team first" && !unlock.enabledSelf,
                  "the 7-hex brush waits for the Small Team (" + unlock?.text + ")");

            ScrollView scroll = hud.SkillsPageForTest?.Q<ScrollView>(className: "tt-tree");
            // Each entry holds the branch name, the first tile's layout, the details box's layout,
            // the value of SkillsBusForTest, and whether the tile's parent carries the tt-canvas
            // class.
            var places = new List<(string, Rect, Rect, float, bool)>();
            var sizes = new HashSet<(float, float)>();
            foreach (SkillBranch branch in tree.Branches)
            {
                SkillNode first = SkillLayout.FirstOf(tree.InBranch(branch.Id).ToList());
                hud.SelectSkillForTest(first.Id);
                yield return Frames(6);
                // The scroll is reset after each selection so every branch is measured at the same
                // offset, and the three frames let the reset apply.
                if (scroll != null) scroll.scrollOffset = Vector2.zero;
                yield return Frames(3);
                VisualElement tile = hud.SkillTileForTest(first.Id);
                VisualElement info = hud.SkillsPageForTest?.Q("skills-info");
                // A branch with no tile or no details box is skipped, so places ends up shorter
                // than the branch count and the same-place check below fails.
                if (tile == null || info == null) continue;
                places.Add((branch.Name, tile.layout, info.layout, hud.SkillsBusForTest,
                            tile.parent != null && tile.parent.ClassListContains("tt-canvas")));
                foreach (SkillNode node in tree.InBranch(branch.Id))
                {
                    VisualElement nodeTile = hud.SkillTileForTest(node.Id);
                    if (nodeTile != null)
                        sizes.Add((Mathf.Round(nodeTile.layout.width * 10f) / 10f, Mathf.Round(nodeTile.layout.height * 10f) / 10f));
                }
            }

            Check(places.Count == tree.Branches.Count && places.All(p => SamePlace(places, p)),
                  "every branch's first skill stands at the same place (" + PlacesText(places) + ")");
            Check(places.Count > 0 && places.All(OnCanvas), "the first skill is a tile of the canvas, which scrolls");
            // pixel is one physical pixel in points, so at scaledPixelsPerPoint 2 it is 0.5. The
            // 0.01 floor keeps a zero scale from dividing by zero, and a missing panel counts as
            // 1.
            float pixel = 1f / Mathf.Max(0.01f, hud.SkillsPageForTest?.panel?.scaledPixelsPerPoint ?? 1f);
            Check(places.Count > 0 && places.All(p => CentredAtOneHeight(places, p, pixel)),
                  "the first skill is centred between the area's top and its children's line, at one height ("
                  + string.Join(", ", places.Select(CentredText)) + ")");
            Check(places.Count > 0 && places.All(p => OneDetailsBox(places, p, pixel)),
                  "the details box has one place and size on every branch ("
                  + string.Join(", ", places.Select(DetailsText)) + ")");
            Check(OneSize(sizes, hud.SkillsPageForTest),
                  "every tile on every branch has one size (" + string.Join(", ", sizes.Select(SizeText)) + ")");

            hud.SelectSkillForTest("qol-start");
            yield return Frames(6);
            // Without a scroll view the scrolling check is not run.
            if (scroll == null) yield break;
            bool enlarged = false;
            // On the desktop layout, a scroll range below SwayPopLimit makes the scale rise to 1.4
            // times its value, but never below FallFrameStepLimit, so the tree can scroll.
            // enlarged records this so the override is removed at the end.
            if (scroll.verticalScroller.highValue < SwayPopLimit
                && hud.SkillsPageForTest != null && hud.SkillsPageForTest.ClassListContains("tt-desktop"))
            {
                hud.SkillsScaleOverrideForTest = Mathf.Max(FallFrameStepLimit, hud.SkillsScaleForTest * 1.4f);
                hud.ForceRefresh();
                enlarged = true;
                yield return Frames(10);
            }
            scroll.scrollOffset = Vector2.zero;
            yield return Frames(3);
            float tileTop = hud.SkillTileForTest("qol-start")?.worldBound.yMin ?? 0f;
            float infoTop = hud.SkillsPageForTest?.Q("skills-info")?.worldBound.yMin ?? 0f;
            // The scroll moves 80, or the whole range if that is smaller, and the check then
            // requires it to reach SwayPopLimit.
            float scrolled = Mathf.Min(80f, scroll.verticalScroller.highValue);
            scroll.scrollOffset = new Vector2(0f, scrolled);
            yield return Frames(3);
            // The tile's movement is divided by SkillsScaleForTest before it is compared with the
            // offset. At scale 1.5, a scroll of 80 that moves the tile 120 gives 80 and passes.
            float skillMoved = (tileTop - (hud.SkillTileForTest("qol-start")?.worldBound.yMin ?? 0f)) / hud.SkillsScaleForTest;
            // The details box's movement is not scaled and must stay within half a unit of zero.
            float boxMoved = infoTop - (hud.SkillsPageForTest?.Q("skills-info")?.worldBound.yMin ?? 0f);
            Check(scrolled >= SwayPopLimit && Mathf.Abs(skillMoved - scrolled) <= 1f && Mathf.Abs(boxMoved) <= 0.5f,
                  string.Format("scrolling Efficiency moves its first skill with the tree and not the details box (scrolled {0:0}, the skill moved {1:0.#}, the box {2:0.#})",
                                scrolled, skillMoved, boxMoved));
            yield return SaveWindow("skills-5a-scrolled");
            // The page goes back to zero offset and, if it was enlarged, to its normal scale.
            scroll.scrollOffset = Vector2.zero;
            if (enlarged)
            {
                hud.SkillsScaleOverrideForTest = null;
                hud.ForceRefresh();
                yield return Frames(6);
            }
            yield return Frames(3);
        }

        /// <summary>Step 8: the pouch runs empty, a plant of the player's holds seeds, and Collect on it refills the pouch.</summary>
        private IEnumerator EmptyPouch()
        {
            var controller = bootstrap.Controller;
            // This waits up to 5 s. If the pouch is still not empty, the world's carried stocks
            // with their fresh and dry amounts are reported, and the step stops.
            yield return WaitFor(PouchIsEmpty, 5f);
            if (!PouchIsEmpty())
            {
                // Fresh amounts are computed at the world's step time with its half-life, both
                // read from the pouch world.
                long at = WorldAnchors.StepTime(PouchWorld());
                long halfLife = SiteRules.FreshHalfLife(PouchWorld());
                IEnumerable<string> stocks = SiteRules.CarriedStocks(PouchWorld()?["seedBank"] as JObject)
                    .Select(stock => string.Format("{0} fresh {1} dry {2}", stock["species"], SiteRules.Fresh(stock, at, halfLife), stock["dry"]));
                Check(false, "step 8: with every pouch card at 0 the world's pouch is empty (" + string.Join(", ", stocks) + ")");
                yield break;
            }
            Debug.Log(string.Format("SelfTest: step 8: the pouch ran out with {0} yard hexes to plant.", YardHexesToPlant()));
            // When no plant holds seeds yet, the guide's waiting state is checked first, then up
            // to 90 s pass while the wait time is logged.
            if (PlantWithSeeds() == null)
            {
                yield return GuideChecks("step-8-pouch-empty-wait");
                float ranOut = Time.realtimeSinceStartup;
                yield return WaitFor(PlantHoldsSeeds, 90f);
                Debug.Log(string.Format("SelfTest: step 8: a plant of the player's held seeds {0:0} s after the pouch ran out ({1}).",
                                        Time.realtimeSinceStartup - ranOut, PlantWithSeeds() ?? "none"));
            }
            // The plant is read again after the wait, so null here means the wait timed out.
            string seededHex = PlantWithSeeds();
            if (seededHex == null)
            {
                Check(false, "step 8: a plant of the player's holds seeds within 90 s of the pouch running out");
                yield break;
            }
            yield return SeedsLeadView(seededHex);
            // An open selection is closed by tapping its close control in touch play, or otherwise
            // by pressing the key cast from RibbonPerfCount, so the guide checks see nothing
            // selected.
            if (controller.Selection.Count > 0)
            {
                if (playTouch)
                    yield return TapSelectionClose();
                else
                    yield return Press((Key)RibbonPerfCount);
                yield return Frames(6);
            }
            Check(controller.Selection.Count == 0,
                  string.Format("step 8: the player clears the selection before the empty pouch's checks ({0} selected)", controller.Selection.Count));
            yield return GuideChecks("step-8-pouch-empty");
            yield return SaveTutorialWindow("tutorial-step-8-pouch-empty");
            yield return ClickHex(bootstrap.Site.CellsByIndex[seededHex], "the hex of the plant with seeds");
            yield return Frames(10);
            yield return GuideChecks("step-8-pouch-empty-selected");
            // Collect is started only once the action queue is idle.
            yield return WaitQueueIdle("step 8, before Collect (the empty pouch)");
            yield return Act(ToolButton(Verb.Collect), "Collect (the empty pouch)", false);
            // The wait for the refill can time out, and the final check reads the pouch again
            // itself, so a pouch still empty after 20 s fails there.
            yield return WaitFor(PouchRefilled, 20f);
            Check(!PouchIsEmpty(), "step 8: Collect on the plant with seeds puts seeds in the empty pouch");
        }
    
        // ---- The skills page's reads ----
        static string SkillLabel(Hud hud, string id) => hud.SkillTileForTest(id)?.Q<Label>(null, "tt-name")?.text;
        static bool IsQueueStep(SkillNode node) => node.Id.StartsWith("qol-queue-", StringComparison.Ordinal);
        static bool SaysNoBrush(SkillNode node) => !((node.Name ?? "") + " " + (node.Text ?? "")).ToLowerInvariant().Contains("brush");
        // Each place: the branch, its first tile's layout, the details box's layout, the children's line, on the canvas.
        static bool SamePlace(List<(string, Rect, Rect, float, bool)> places, (string, Rect, Rect, float, bool) p) =>
            Mathf.Abs(p.Item2.x - places[0].Item2.x) <= 0.5f && Mathf.Abs(p.Item2.y - places[0].Item2.y) <= 0.5f;
        static string PlacesText(List<(string, Rect, Rect, float, bool)> places) =>
            string.Join(", ", places.Select(p => $"{p.Item1} at {p.Item2.x:0.#}, {p.Item2.y:0.#}"));
        static bool OnCanvas((string, Rect, Rect, float, bool) p) => p.Item5;
        // Centred between the top (0) and the children's line, at the first branch's height.
        static bool CentredAtOneHeight(List<(string, Rect, Rect, float, bool)> places, (string, Rect, Rect, float, bool) p, float pixel) =>
            Mathf.Abs(p.Item2.center.y - p.Item4 / 2f) <= pixel && Mathf.Abs(p.Item2.y - places[0].Item2.y) <= pixel;
        static string CentredText((string, Rect, Rect, float, bool) p) => $"{p.Item1}: middle {p.Item2.center.y:0.#} of {p.Item4:0.#}";
        static bool OneDetailsBox(List<(string, Rect, Rect, float, bool)> places, (string, Rect, Rect, float, bool) p, float pixel) =>
            Mathf.Abs(p.Item3.x - places[0].Item3.x) <= pixel && Mathf.Abs(p.Item3.y - places[0].Item3.y) <= pixel
            && Mathf.Abs(p.Item3.width - places[0].Item3.width) <= pixel && Mathf.Abs(p.Item3.height - places[0].Item3.height) <= pixel;
        static string DetailsText((string, Rect, Rect, float, bool) p) => $"{p.Item1}: {p.Item3}";
        static string SizeText((float, float) size) => $"{size.Item1}×{size.Item2}";

        // ---- The pouch's reads (step 8) ----
        JObject PouchWorld() => bootstrap.Controller.World;
        bool PouchIsEmpty() => TutorialGuide.PouchEmpty(PouchWorld(), bootstrap.Controller.Catalog, bootstrap.Site.Region);
        bool PouchRefilled() => !PouchIsEmpty();
        int YardHexesToPlant() => TutorialGuide.CountYard(PouchWorld(), bootstrap.Site, bootstrap.Controller.Tutorial, bootstrap.Controller.Catalog).ToPlant;
        /// <summary>The hex of a plant of the player's that holds seeds, or null.</summary>
        string PlantWithSeeds() => TutorialGuide.PlayerPlantWithSeeds(PouchWorld(), bootstrap.Controller.Tutorial);
        bool PlantHoldsSeeds() => PlantWithSeeds() != null;
    }
}
