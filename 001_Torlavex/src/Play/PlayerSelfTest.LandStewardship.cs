/*
 * Runs a coroutine self-test of the Land Stewardship panel on the live interface, taking it
 * through a fixed sequence of states: start, two XP grants with level-ups, the Skills page, More
 * stats with trend rows, a soil graph, no progression and a landscape phone shape. Each step
 * changes the HUD or the skill source, waits a few frames so layout and animation catch up, then
 * checks and saves a screenshot. The steps share one local skill source, and the later XP grants
 * depend on the earlier ones. The HUD is left without a skill source at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.UI.TechTree;

namespace Torlavex.Play;

/// <summary>Land Stewardship's parts in play: the player's progression sits
/// across the panel's top with the level ring around their form (a portrait
/// placeholder at first); gaining XP moves the ring, and at a level-up the ring
/// glows once and settles on the new level; the Skills badge in the dock follows
/// the level and the free points, the More stats section carries the new soil
/// lines and their graphs, and without progression the title comes back.</summary>
public sealed partial class PlayerSelfTest : MonoBehaviour
{
    /// <summary>
    /// Steps must run in this order: XP only rises from one grant to the next, and the glow checks
    /// rely on the level reached just before. Most waits are Frames or WaitFor with a timeout; a
    /// timeout is not an error, and the check after it reports the failure.
    /// </summary>
    private IEnumerator LandTest()
    {
        var hud = bootstrap.Interface;
        // Starting with dialogs closed and More stats folded gives every run the same starting
        // layout.
        hud.CloseDialogsForTest();
        hud.SetMoreStatsForTest(false);
        var source = Hud.LocalSkillSource();
        hud.SkillSource = source;
        // The local source needs frames to load its tree; its Error goes into the message when
        // loading fails.
        yield return Frames(4);
        Check(source.Tree != null, $"the local skill tree loads ({source.Error})");
        // Everything below indexes tree.LevelXp, so the test stops here rather than throwing.
        if (source.Tree == null) yield break;

        var panel = InterfaceElement(e => e.name == "land-stewardship");
        Check(panel != null, "the Land Stewardship panel shows on the desktop");
        // Later steps query inside the panel, so a missing panel ends the test.
        if (panel == null) yield break;
        var player = hud.LandPlayerForTest;
        var ring = hud.LandRingForTest;
        Check(player != null && Displayed(player), "the player shows across the panel's top");
        Check(!panel.Query<Label>().ToList().Any(l => l.text == "Land Stewardship" && Displayed(l)),
            "the title gives way to the player");
        Check(ring != null && Displayed(ring.Q("player-portrait")),
            "a portrait placeholder sits in the level ring");
        // Rect.zero stands in when the ring or placeholder is missing, so the width > 0 test fails
        // instead of throwing.
        var placeholder = ring?.Q("player-portrait")?.worldBound ?? Rect.zero;
        // The face element fills the portrait placeholder.
        var face = ring?.Q("player-face")?.worldBound ?? Rect.zero;
        // The face is compared only when no picture is shown; each edge and size must match within
        // half a point.
        if (ring != null && !ring.PictureShown)
            Check(placeholder.width > 0f
                && Mathf.Abs(face.xMin - placeholder.xMin) < 0.5f
                && Mathf.Abs(face.yMin - placeholder.yMin) < 0.5f
                && Mathf.Abs(face.width - placeholder.width) < 0.5f
                && Mathf.Abs(face.height - placeholder.height) < 0.5f,
                $"the game's face fills the portrait ({face.width:0.#} x {face.height:0.#} pt in {placeholder.width:0.#} x {placeholder.height:0.#})");

        var level = source.Progress.Level;
        // The pattern passes when the badge label is absent, or present but hidden.
        Check(ring != null && (ring.Q<Label>("player-level-badge") is not { } badge || !Displayed(badge)),
            "the ring shows no level badge beside the words that say it");
        Check(hud.LandLevelText == $"Level {level}" && hud.LandXpText?.EndsWith(" XP") == true,
            $"the level and XP read \"{hud.LandLevelText}\", \"{hud.LandXpText}\"");
        // The expected badge is shown, carries the level, and is flagged only when at least one
        // point is free.
        Check(hud.SkillsBadgeNow.Equals(new Hud.SkillsBadge(true, level, source.Progress.PointsFree > 0)),
            $"the Skills badge follows the level and the points ({hud.SkillsBadgeNow})");
        var skills = hud.LandSkillsForTest;
        Check(skills != null && Displayed(skills), "Skills sits beside the level");
        Check(InterfaceElement(e => e.name == "dock-skills") == null,
            "the dock has no second Skills entry");

        // Hexes and plants read on one line.
        var totals = panel.Q("land-totals")?.Children().Where(Displayed).ToList()
                     ?? new List<VisualElement>();
        // Spread is the gap between the highest and lowest part centres; for example centres at
        // 200.0 and 201.5 give 1.5 pt, which passes. An empty row gives -1 so the check fails.
        var spread = totals.Count > 0
            ? totals.Max(e => e.worldBound.center.y) - totals.Min(e => e.worldBound.center.y) : -1f;
        Check(totals.Count == 7 && spread >= 0f && spread < 2f,
            $"hexes and plants read on one line ({hud.LandTotalsText}; "
            + $"{totals.Count} parts, centres within {spread:0.0} pt)");
        // Without a controller siteShot stays null and the totals check fails.
        var siteShot = bootstrap.Controller != null
            ? SiteViewModel.Build(bootstrap.Controller) : null;
        Check(siteShot != null && hud.LandTotalsText ==
              $"{SiteRules.Count(siteShot.Stewardship.Hexes)} hexes · "
              + $"{SiteRules.Count(siteShot.Stewardship.Plants)} plants",
            $"the line counts the project's hexes and plants ({hud.LandTotalsText})");
        bool economy = siteShot != null && siteShot.Stewardship.Materials.Economy;
        string[] names = { "Wood", "Green waste", "Fertilizer" };
        // Count == 3 is tested first, so names[i] never runs past the array. Texts are matched to
        // names by position, so their order matters too.
        Check(hud.LandResourceTexts.Count == 3 && hud.LandResourceTexts.Select(
                (text, i) => economy ? SingleValueShown(text, names[i])
                    : text == $"{names[i]} –").All(ok => ok),
            "the resource row shows wood, green waste and fertilizer, "
            + $"{(economy ? "with their amounts" : "with dashes in God Mode")} "
            + $"({string.Join(", ", hud.LandResourceTexts)})");
        CheckInside(panel, "at the start");
        yield return SaveWindow("land-0-panel");

        // The level switches.
        yield return LandSwitches(hud, panel, economy);

        // The progression gives the ring: below the next level it rests on its
        // tint, and a grant fills it once, toward the total it now counts
        // (kept well below a level-up, which leaves the glow to its own test).
        var tree = source.Tree!;
        // A point midway between the first two thresholds: with thresholds 0 and 100 it would be
        // 50, below any level-up.
        long mid = (tree.LevelXp[0] + tree.LevelXp[1]) / 2;
        float t0 = Time.unscaledTime;
        source.SetXp(mid);
        yield return Frames(1);
        var expected = SkillRules.LevelFraction(tree, source.Progress);
        // The not-yet-filled check runs only if that frame took under 0.2 s, since a slow frame
        // could let the animation finish.
        if (Time.unscaledTime - t0 < 0.2f)
            Check(ring!.Shown < expected,
                $"XP moves the ring, not at once ({ring.Shown:0.00} of {expected:0.00} after one frame)");
        // Waits for the ring to start moving, then expects it to land within 0.01 of the level
        // fraction.
        yield return WaitFor(() => ring!.Shown > 0f, 2f);
        Check(Mathf.Abs(ring.Shown - expected) < 0.01f,
            $"the ring shows the level's XP ({ring.Shown:0.00} of {expected:0.00})");

        // A level-up: one bell, the toast, and the ring runs around once and keeps
        // the new level while it glows. The toast keeps each of its words whole.
        int dings = Tones.Dings;
        // LevelXp[2] is the total that reads as level 3 and LevelXp[3] as level 4; keep is held
        // back for the grant during the glow.
        long keep = tree.LevelXp[3], gain = tree.LevelXp[2];
        source.SetXp(gain);
        yield return WaitFor(() => source.Progress.Level == 3 && ring.LevelingUp, 2f);
        Check(source.Progress.Level == 3 && ring.LevelingUp,
            $"{gain} XP is level 3, and the ring fills (level {source.Progress.Level})");
        Check(hud.Toast.Text == SkillRules.LevelUpToast(3, source.Progress.PointsFree),
            $"the level-up toast ({hud.Toast.Text})");
        // The toast is measured once the glow is on, while it is still showing.
        yield return WaitFor(() => ring.Glowing, 2f);
        {
            var toastWords = hud.Toast.Element.Q<Label>();
            // Each space-separated word's preferred width is measured; an empty text yields 0, and
            // the check then passes.
            float longestWord = toastWords.text.Split(' ')
                .Where(w => w.Length > 0)
                .Select(w => toastWords.MeasureTextSize(w, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x)
                .DefaultIfEmpty(0f).Max();
            // Half a point of slack allows for rounding between layout and measured text widths.
            Check(toastWords.layout.width + 0.5f >= longestWord,
                $"the level-up toast keeps its words whole (label {toastWords.layout.width:0.#} pt, "
                + $"widest word {longestWord:0.#} pt)");
        }
        Check(ring.Glowing && ring.Level == 3,
            $"the full ring glows with the new level (glowing {ring.Glowing}, badge {ring.Level})");
        // Exactly one new bell: a second ring for the same level-up fails.
        Check(Tones.Dings == dings + 1, $"the bell rings once ({Tones.Dings - dings})");
        Check(hud.LandLevelText == "Level 3", $"the level reads Level 3 as the glow begins ({hud.LandLevelText})");
        // The Skills label carries the free skill points beside a green leaf.
        var dot = skills!.Q(null, "land-skills-points");
        var count = dot?.Q<Label>(null, "land-skills-count");
        var leaf = dot?.Q(null, "tt-leaf");
        Check(dot != null && Displayed(dot) && count != null
              && count.text == $"{source.Progress.PointsFree}"
              && leaf != null && leaf.resolvedStyle.backgroundImage.texture != null
              && leaf.layout.width >= 10f && leaf.layout.height >= 10f,
            $"Skills shows the free skill points with the green leaf " +
            $"({((TextElement)count)?.text ?? "missing"}, leaf {leaf?.layout.width:0.0} × {leaf?.layout.height:0.0} pt)");
        // A second leaf sits directly in the Skills row and must stay at least 14 pt on each side.
        var leafInRow = skills.Children().FirstOrDefault(c => c.ClassListContains("tt-leaf"));
        Check(leafInRow != null && leafInRow.resolvedStyle.backgroundImage.texture != null
              && leafInRow.layout.width >= 14f && leafInRow.layout.height >= 14f,
              $"the Skills green leaf keeps its size above the label ({leafInRow?.layout.width:0.0} × {leafInRow?.layout.height:0.0} pt)");
        // A few frames let the glow show before the screenshot.
        yield return Frames(10);
        yield return SaveWindow("land-1-level-up-glow");

        // A second grant mid-glow: a fresh run, and it settles on the new level
        // the same way.
        source.SetXp(keep);
        // This grant lands while the level-3 glow runs; the wait is longer because the ring fills
        // again before it glows.
        yield return WaitFor(() => source.Progress.Level == 4 && ring.Glowing, 5f);
        Check(source.Progress.Level == 4 && ring.Glowing && ring.Level == 4
              && Tones.Dings == dings + 2,
            $"a level-up during the glow fills the ring again and glows with level 4 "
            + $"(badge {ring.Level}, glowing {ring.Glowing}, bells {Tones.Dings - dings})");
        Check(hud.LandLevelText == "Level 4", $"the level reads Level 4 ({hud.LandLevelText})");
        yield return WaitFor(() => !ring.Glowing, 4f);
        // Expected is recomputed because the level and its XP range changed since the first grant.
        expected = SkillRules.LevelFraction(tree, source.Progress);
        Check(!ring.Glowing && Mathf.Abs(ring.Shown - expected) < 0.01f && ring.Level == source.Progress.Level,
            $"after the glow the ring settles on the level's XP ({ring.Shown:0.00} of {expected:0.00}, badge {ring.Level})");

        // A click on Skills opens the skill tree, and K closes it.
        yield return ClickInterface(skills);
        yield return Frames(8);
        Check(hud.SkillsOpen && !hud.SkillsDevMode, "a click on Skills opens the Skills page");
        yield return Press(Key.K);
        yield return Frames(8);
        Check(!hud.SkillsOpen, "K closes it");

        // More stats folds the graph and trend rows in — and what is trended: the
        // living trees, the hexes that hold one, the soil campaign, and no fences.
        yield return ClickInterface(hud.MoreStatsForTest);
        yield return Frames(6);
        Check(hud.MoreStatsOpen, "a click on More stats folds it open");
        var labels = hud.LandStatLabels ?? new List<string>();
        Check(!labels.Any(l => l.Contains("FENCE")), $"no fence posts or fence lines ({string.Join(", ", labels)})");
        // The six trend rows may take a long time to arrive, hence the 75 s wait; TrendFailures
        // below records any request that failed.
        yield return WaitFor(() => hud.TrendRowsForTest.Count == 6, 75f);
        var rows = hud.TrendRowsForTest;
        var ids = rows.Select(r => r.id).ToList();
        // Only the first four ids have a fixed order; the rest are only checked for the absence of
        // fences.
        Check(ids.Take(4).SequenceEqual(new[] { "trees", "treeCoveragePercent", "soilQuality", "weedPressure" })
              && !ids.Contains("fences"),
            $"the trends: living trees, hexes with trees, soil quality, weed pressure, no fences ({string.Join(", ", ids)})");
        foreach (var id in new[] { "soilQuality", "weedPressure" })
        {
            var r = rows.FirstOrDefault(row => row.id == id);
            Check(r.hasData && r.value != "–", $"the {id} trend has a line and a value ({r.value})");
        }
        // Weed pressure reads as a number of seeds.
        var weedText = rows.FirstOrDefault(r => r.id == "weedPressure").value;
        // Parsing with en-US rules reads the value the same way whatever the device culture is;
        // NumberStyles.Number allows group separators.
        bool weedParsed = double.TryParse(weedText, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.GetCultureInfo("en-US"), out var seedsPerCell);
        // A positive value is required only on the "pacific-flight" site; elsewhere zero is
        // accepted.
        Check(bootstrap.Controller != null && weedParsed && seedsPerCell >= 0
              && (bootstrap.Controller.Site.siteId != "pacific-flight" || seedsPerCell > 0),
            $"the weed pressure is a number, above 0 on Pacific Flight "
            + $"({weedText} on {bootstrap.Controller?.Site.siteId})");
        // The soil rows colour on a scale from orange-red (0) to green (1).
        int cellCount = bootstrap.Controller?.Site.ProjectCellCount ?? 0;
        // SoilGrade takes the project total and the cell count; the message divides by Math.Max(1,
        // cellCount) so a project with no cells does not divide by zero.
        var weedGrade = Hud.SoilGrade("weedPressure", seedsPerCell, cellCount);
        Check(weedGrade.HasValue,
            $"weed pressure has a colour grade ({weedGrade:0.00} at {seedsPerCell / Math.Max(1, cellCount):0.000} seeds a hex)");
        // Endpoints are per hex: soil quality 0 grades 0 and 4 grades 1; weed pressure 0.6 seeds a
        // hex grades 0 and 0.1 grades 1.
        Check(Hud.SoilGrade("soilQuality", 0, cellCount) == 0f
              && Hud.SoilGrade("soilQuality", 4.0 * cellCount, cellCount) == 1f
              && Hud.SoilGrade("weedPressure", 0.6 * cellCount, cellCount) == 0f
              && Hud.SoilGrade("weedPressure", 0.1 * cellCount, cellCount) == 1f,
            "bare soil and high weed pressure are orange-red (0), restored soil and low weed pressure green (1)");
        // The middle of each scale is amber: soil quality averaging 2 of 4, and
        // 0.325 weed seeds a hex.
        Check(Mathf.Abs(Hud.SoilGrade("soilQuality", 2.0 * cellCount, cellCount).Value - 0.5f) < 0.003f
              && Mathf.Abs(Hud.SoilGrade("weedPressure", 0.325 * cellCount, cellCount).Value - 0.5f) < 0.003f,
            "soil quality 2 of 4 everywhere and 0.325 weed seeds a hex are the middle of the scale (amber)");
        // The first list holds the ids the HUD asks for, the second the ids the history lists.
        // Before, soil is absent and fences must drop out; after, soilQuality, soilHexes and
        // weedPressure join, while "soil" and the unlisted "cows" must not.
        var before = Hud.TrendIdsFor(new[] { "goats" },
            new[] { "trees", "treeCoveragePercent", "goats", "fences" });
        var after = Hud.TrendIdsFor(new[] { "goats" },
            new[] { "trees", "treeCoveragePercent", "goats", "soilQuality", "soil", "soilHexes", "weedPressure" });
        Check(before.SequenceEqual(new[] { "trees", "treeCoveragePercent", "goats" })
              && after.Contains("soilQuality") && after.Contains("soilHexes") && !after.Contains("soil")
              && after.Contains("weedPressure") && !after.Contains("cows"),
            $"the trends ask for the soil stocks only once the history lists them "
            + $"({string.Join(", ", before)}; then {string.Join(", ", after)})");
        Check(hud.TrendFailures == 0, $"no trend request failed ({hud.TrendFailures})");
        CheckInside(panel, "with More stats open");
        yield return Frames(4);
        yield return SaveWindow("land-2-more-stats");

        // A soil row hands off to the Seed Bank: its graph opens, of that statistic.
        yield return ClickInterface(InterfaceElement(e => e.name == "trend-soilQuality"));
        yield return WaitFor(() => hud.GraphViewForTest != null, 15f);
        yield return Frames(6);
        Check(hud.GraphViewForTest?.Series.Any(s => s.Id == "soilQuality") == true,
            "the soil quality row opens its graph in the Seed Bank");
        yield return SaveWindow("land-3-soil-graph");
        // Closing the graph and folding More stats returns the panel to its plain state before the
        // next check.
        hud.CloseDialogsForTest();
        hud.SetMoreStatsForTest(false);
        yield return Frames(6);

        // Without progression the frame is unchanged: no player, the title back.
        hud.SkillSource = new OffSkillSource(source);
        yield return Frames(4);
        Check(Displayed(hud.LandPlayerForTest) is false
              && panel.Query<Label>().ToList().Any(l => l.text == "Land Stewardship" && Displayed(l)),
            "without progression the panel shows its title instead of the player");
        yield return SaveWindow("land-4-no-progression");

        // On a landscape handheld shape the level still joins the player.
        hud.SkillSource = source;
        yield return Frames(4);
        // A missing shape name makes .Value throw and stops the test.
        var shape = InterfaceLayout.Find("iphone15-landscape")!.Value;
        InterfaceLayout.Simulate(shape);
        yield return Frames(4);
        // The callback must return an enumerator; if the player is absent it returns one frame and
        // skips the check.
        yield return AtSize(Mathf.RoundToInt(shape.Width), Mathf.RoundToInt(shape.Height), shape.Scale, () =>
        {
            if (hud.LandPlayerForTest == null) return Frames(1);
            var window = hud.InterfaceRoot!.Q(null, "ut-window");
            // A width-to-height ratio of at least 1.2 confirms the window really is landscape.
            Check(window != null && window.layout.width / window.layout.height >= 1.2f
                  && skills != null && Displayed(skills),
                $"on a tablet shape the level still joins the player ({window?.layout})");
            return SaveWindow("land-5-tablet");
        });
        // Passing null ends the simulated shape, returning to the real window.
        InterfaceLayout.Simulate(null);
        yield return Frames(6);

        // Wound down: no skill source.
        hud.SkillSource = null;
        yield return Frames(4);
    }

    /// <summary>A resource line that names the resource and shows one value for it.</summary>
    static bool SingleValueShown(string text, string name) =>
        text != null && text.StartsWith(name + " ") && text != name + " –" && !text.Substring(name.Length + 1).Contains(' ');
}
