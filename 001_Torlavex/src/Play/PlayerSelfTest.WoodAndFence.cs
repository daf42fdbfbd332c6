/*
 * Helpers inside the self-test's nested class WoodFenceScope pick cells where clearing wild trees yields
 * wood, or where a plot can be planted. They also read the verb buttons' progress counters and
 * effect chips, and measure each chip piece against its button's bounds. Other members frame the
 * camera on a cell, poll a condition each frame until a deadline, and compare job shortage endings
 * and resource texts with expected values. Almost every reader branches on touch: it uses frame
 * cells when touch is set and HUD buttons otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class WoodFenceScope
        {
            public bool windowed;

            public System.Collections.Generic.HashSet<string> standingBefore;

            public PlayerSelfTest test;
            public SiteController controller;
            public Torlavex.UI.Hud hud;
            public bool touch;
            public int razed;
            // Values the wood and fence test shares with these helpers.
            public List<SiteData.Cell> kiawe;
            public HashSet<string> animals;
            public ICollection<string> removed;
            public (SiteData.Cell, SiteData.Cell) first;
            public string want;
            public long dose;
            public int fertilizable;
            public long cap;
            public int paid;
            public string fenceSummary;
            public List<JobHandle> beforeFertilize, before4, before6, jobs6;
            public JobHandle fertilizeJob, job;
            public Previews previews;
            public HashSet<string> ghostOverStanding = new HashSet<string>();
            public Func<JobHandle, bool> cachedJobSettled;

            // Whether the world is in god mode, as the authority keeps it.
            internal bool WorldGod() => GameplayConfig.God(controller.World);
            // Wood on hand at the current server time, or 0 when the world has no config values.
            internal long WoodNow() => GameplayConfig.WorldValues(test.World) is { } values ? Materials.WoodNow(test.World, controller.ServerNowMs, values) : 0;

            /// <summary>
            /// Returns no cells when the world has no config values. Otherwise it takes every
            /// project cell passing IsWildTreeCell and sorts by squared planar distance from the
            /// from cell. It prices each cell as a single-cell removal through RazeWood and drops
            /// cells worth no wood. For example, with from at (0,0), a cell at (3,4) sorts by 25, ahead of one
            /// at (6,0) at 36.
            /// </summary>
            internal List<(SiteData.Cell at, long wood)> WoodCellsNear(SiteData.Cell from, string filter) { var values = GameplayConfig.WorldValues(test.World)
            ; var now = WorldAnchors.StepTime(test.World); return values is null ? new List<(SiteData.Cell, long wood)>() : test.bootstrap.Site.ProjectCells.Where(c => IsWildTreeCell(c)).OrderBy(c => (c.x - from.x) * (c.x - from.x) + (c.z - from.z) * (c.z - from.z))
.Select(c => (c, Materials.RazeWood(RazeConfirmationView.Removed(controller.Catalog, test.World, new[] { c }, null, false, filter, now), controller.Catalog, values, now, controller.Site?.siteId)))
.Where(t => t.Item2 > 0)
.ToList();
            }
            /// <summary>
            /// A cell qualifies only if it is not a post and its hex holds a tree entry whose wild
            /// flag is true; a missing flag compares as not true, so that tree is skipped.
            /// </summary>
            internal bool IsWildTreeCell(SiteData.Cell c) => controller.IsPost(c.index) is false
            && SiteRules.Entries(WorldCells.Hex(test.World, c.index)).Any(e => e.Item1 == "tree" && (bool?)((JObject)e.Item2)["wild"] == true);
            /// <summary>
            /// Reads the world's fenceSegments array as strings; a null world or a missing or
            /// non-array field gives an empty set.
            /// </summary>
            internal HashSet<string> FenceSegments() => new HashSet<string>((test.World?["fenceSegments"] as JArray)?.Select(s => (string)s) ?? Enumerable.Empty<string>());
            /// <summary>
            /// On touch, the frame's word label counts as progress only when it differs from the
            /// plain verb name. On desktop, the progress-count label must be displayed and
            /// non-empty. Null means no progress is shown, and any verb other than Fence reads the
            /// fertilize frame.
            /// </summary>
            internal string ProgressText(Verb verb = Verb.Fence) => touch
            ? (((test.FrameCell(verb == Verb.Fence ? "frame-fence" : "frame-fertilize")?.Q<Label>(null, PlayerSelfTest.VerbWordClass))?.text) is { } home && home != (verb == Verb.Fence ? "Fence" : "Fertilize") ? home : null)
                : hud.VerbButton(verb)?.Q<Label>("verb-progress-count") is { } counter && counter.resolvedStyle.display != DisplayStyle.None && !string.IsNullOrEmpty(counter.text) ? counter.text : null;
            internal string EffectWords(Verb verb = Verb.Fence) => hud.VerbEffectWordsForTest(verb);
            internal bool EffectIsShort(Verb verb = Verb.Fence) => hud.VerbEffectForTest(verb) is { } effect && effect.ClassListContains("verb-effect-short");
            /// <summary>
            /// While a counter shows, the effect words must be gone and the counter must contain a
            /// slash; with no counter, the words must equal want and the chip must carry the short
            /// class.
            /// </summary>
            internal bool EffectOrCounterRight(Verb verb, string want) => ProgressText(verb) is { } counter ? EffectWords(verb) is null && counter.Contains("/") : EffectWords(verb) == want && EffectIsShort(verb);
            // The chip writes over the verb name, so it may not cover the name
            // (swaying grass worth "1 hexes" reads over "Hexpand"), sit under
            // the filter gear, or spill past its button: it is click-through,
            // so any of that is words in the wrong place the reader trusts.
            internal string EffectPlacementProblem(Verb verb)
            {
                var effect = hud.VerbEffectForTest(verb);
                if (effect is null) return "none";
                var button = touch ? test.FrameCell("frame-" + verb.ToString().ToLowerInvariant()) : hud.VerbButton(verb);
                if (button is null) return "no button";
                var safe = button.worldBound;
                // Under Hud.Frame5 the allowed area becomes a strip 28 layout units tall beneath
                // the button, 2 units wider on each side, scaled by world width over layout width.
                // For example, a button laid out 100 wide but drawn 200 wide gives scale 2, so the
                // strip is 56 tall and 8 wider than the button.
                if (Hud.Frame5)
                {
                    var scale = safe.width / button.layout.width;
                    safe = new Rect(safe.xMin - 2 * scale, safe.yMax, safe.width + 4 * scale, 28 * scale);
                    if (verb == Verb.Raze)
                    {
                        // Raze's strip also reaches left by one layout pitch, scaled the same way.
                        float pitch = (InterfaceLayout.Tablet ? Frame5Layout.Tablet : Frame5Layout.Phone).Pitch * scale;
                        safe = new Rect(safe.xMin - pitch, safe.y, safe.width + pitch, safe.height);
                    }
                }
                Rect? label = button.Q<Label>(null, touch ? PlayerSelfTest.VerbWordClass : "verb-label")?.worldBound;
                Rect? gear = button.Q(null, "verb-gear") is { } g && g.resolvedStyle.display != DisplayStyle.None ? g.worldBound : (Rect?)null;
                // Only displayed leaf elements with width are measured, so containers and
                // collapsed parts never fail the check.
                var pieces = effect.Query<VisualElement>().Where(e => e.childCount == 0 && e.resolvedStyle.display != DisplayStyle.None && e.worldBound.width > 0).ToList();
                if (pieces.Count == 0) return "nothing drawn";
                foreach (var piece in pieces)
                {
                    var r = piece.worldBound;
                    // Half a unit of slack absorbs rounding; the first failing piece returns its
                    // message, and null means every piece passed.
                    if (r.xMin < safe.xMin - 0.5f || r.xMax > safe.xMax + 0.5f || r.yMin < safe.yMin - 0.5f || r.yMax > safe.yMax + 0.5f)
                        return $"{r} outside {safe}";
                    // Any piece whose top lies above the name's bottom edge counts as covering the
                    // name.
                    if (label is { } n && r.yMin < n.yMax - 0.5f) return $"{r} over the name {n}";
                    // The gear counts only when the overlap exceeds half a unit on both axes, so
                    // touching edges pass.
                    if (gear is { } g2 && Mathf.Min(r.xMax, g2.xMax) - Mathf.Max(r.xMin, g2.xMin) > 0.5f
                        && Mathf.Min(r.yMax, g2.yMax) - Mathf.Max(r.yMin, g2.yMin) > 0.5f) return $"{r} under the filter gear {g2}";
                }
                return null;
            }
            /// <summary>
            /// Picks from the select-then-act model the first entry for this verb with a negative
            /// slot; null when no such model or entry exists.
            /// </summary>
            internal VerbView SelectThenActVerb(Verb verb) => SiteViewModel.Build(controller).SelectThenAct is { } sel
            ? sel.Verbs.FirstOrDefault(v => v.Verb == verb && v.Slot < 0)
            : null;
            internal VerbView FenceVerbView() => SelectThenActVerb(Verb.Fence);
            /// <summary>
            /// Compost on hand at the current server time, or 0 when the world has no config
            /// values.
            /// </summary>
            internal long CompostNow() => GameplayConfig.WorldValues(test.World) is { } values
            ? Materials.CompostNow(test.World, controller.ServerNowMs, values).Item2
            : 0;
            internal bool GodEverywhere() => ProgressionState.Current.God && WorldGod();
            internal SiteData.Cell CellById(string id) => id is not null && test.bootstrap.Site.CellsByIndex.TryGetValue(id, out var n) ? n : null;
            /// <summary>
            /// Every condition must hold, ending with the post placement rules checked against the
            /// removed set.
            /// </summary>
            internal bool OpenForPlanting(SiteData.Cell c) => SoilValue.BarePlantable(c) && c.pasture is null && c.infrastructure.Count == 0 && c.canopies.Count == 0 && test.Empty(c)
            && !controller.IsPost(c.index) && !animals.Contains(c.index) && SiteRules.PostPlacementProblem(c, WorldCells.Hex(test.World, c.index), removed) is null;
            // The patch a whole brush stamps, and whether it fits.
            internal bool BrushFits(SiteData.Cell c) => HexSelection.Brush(c, 2, test.bootstrap.Site) is { Count: 19 } p && p.All(OpenForPlanting);
            /// <summary>
            /// Pairs the cell with its lowest-index neighbour by ordinal order among those that
            /// resolve; First throws when none resolves.
            /// </summary>
            internal (SiteData.Cell, SiteData.Cell) PairWithNeighbour(SiteData.Cell c) => (c, c.neighbors.Select(CellById).Where(n => n is not null).OrderBy(n => n.index, StringComparer.Ordinal).First());
            internal bool FarFromFirst((SiteData.Cell, SiteData.Cell) p) => HexSelection.Brush(first.Item1, 4, test.bootstrap.Site).Contains(p.Item1) is false;
            /// <summary>
            /// Aims 4 units above the ground at the cell; the third argument is 0.9 on touch and
            /// HighlightPeriod otherwise.
            /// </summary>
            internal void FrameCameraOn(SiteData.Cell cell, float distance) => test.bootstrap.CameraController.Frame(
                SiteFrame.ToUnity(cell.x, test.bootstrap.GroundY(cell.x, cell.z) + 4f, cell.z),
                distance, touch ? 0.9f : HighlightPeriod, 0);
            /// <summary>
            /// After framing, waits SwayMaskLayer frames and then one real-time second so the view
            /// can settle.
            /// </summary>
            internal IEnumerator AimAndSettle(SiteData.Cell cell, float distance) { FrameCameraOn(cell, distance); yield return Frames(SwayMaskLayer); yield return new WaitForSecondsRealtime(1); }
            /// <summary>
            /// The cell must be plantable and its screen point must not fall on interface.
            /// </summary>
            internal bool OpenAndClickable(SiteData.Cell n) => n is not null && OpenForPlanting(n) && hud.InterfaceAt(test.ScreenOf(n)) is false;
            internal float ScreenY(SiteData.Cell n) => test.ScreenOf(n).y;
            internal bool GodNowhere() => !ProgressionState.Current.God && !WorldGod();
            internal bool FenceEffectShort() => FenceVerbView()?.EffectShort is true;
            internal bool FenceWordsShown() => EffectWords(Verb.Fence) == want;
            /// <summary>
            /// Caps the dosable count at fertilizable. For example, 250 compost at dose 100 gives 2
            /// by integer division, so with 5 fertilizable it passes 2 and 5 to CountText.
            /// </summary>
            internal string FertilizeCountText() => CountText((int)Math.Min(fertilizable, CompostNow() / dose), fertilizable, "hex", "hexes");
            internal bool PlantEffectShort() => SelectThenActVerb(Verb.Plant)?.EffectShort is true;
            internal bool PlantWordsShowCount() => EffectWords(Verb.Plant) == FertilizeCountText();
            internal (Verb, string) VerbWithPlacementProblem(Verb v) => (v, EffectPlacementProblem(v));
            internal string FirstResourceText() => touch
            ? (hud.TouchResourceTexts is { } t ? t.FirstOrDefault() : null)
            : hud.LandResourceTexts.FirstOrDefault();
            /// <summary>
            /// The touch card counts as hidden when it is absent, invisible, not displayed, or
            /// carries the hidden class.
            /// </summary>
            internal bool TouchResourcesHidden() => hud.TouchResourcesForTest is not { } card || card.resolvedStyle.visibility == Visibility.Hidden || card.resolvedStyle.display == DisplayStyle.None || card.ClassListContains("hidden");
            internal bool WoodTextShown() => FirstResourceText() == "Wood " + Hud.ResourceText(WoodNow());
            internal bool NewFertilizeJob(JobHandle j) => !beforeFertilize.Contains(j) && j.Verb == JobVerb.Fertilize;
            internal bool IsFertilizeJobBar((string, int, float, Vector2) b) => b.Item1 == fertilizeJob.Id;
            /// <summary>
            /// The fertilize job must end for shortage after 0 doses, with its cancel time equal to
            /// the completion time for 0.
            /// </summary>
            internal bool FertilizeEndedShort() => fertilizeJob?.Record is { } r && JobSchedule.ShortageEnd(r) is (0, "not-enough-fertilizer") && fertilizeJob.Times.CancelledAt == fertilizeJob.Times.CompletesAt(0);
            internal bool FertilizeJobDone() => fertilizeJob is { Confirmed: true } && fertilizeJob.RunningAt(controller.ServerNowMs) is false && FertilizeEndedShort();
            internal bool FenceWordsShownAgain() => EffectWords(Verb.Fence) == want;
            internal bool NewPlantJobAfter4(JobHandle j) => !before4.Contains(j) && j.Verb == JobVerb.Plant;
            internal bool IsPlantJobBar((string, int, float, Vector2) b) => b.Item1 == job.Id;
            /// <summary>
            /// The plant job must end for lack of wood after exactly paid units, cancelling when
            /// that many would complete.
            /// </summary>
            internal bool PlantEndedForWood() => job?.Record is { } r && JobSchedule.ShortageEnd(r) is { } e && e.Item1 == paid && e.Item2 == "not-enough-wood" && job.Times.CancelledAt == job.Times.CompletesAt(paid);
            internal bool FenceSummaryShown() => controller.LastJobSummary == fenceSummary;
            internal bool FenceWordsStillShown() => EffectWords(Verb.Fence) == want;
            /// <summary>
            /// Polls done once per frame until it holds or the seconds of real time run out. Each
            /// frame, any ghost segment that stood on the previous frame is added once to
            /// ghostOverStanding before the standing set is refreshed. The first frame only seeds
            /// standingBefore, since nothing is compared while it is null.
            /// </summary>
            internal IEnumerator WaitWatchingGhosts(Func<bool> done, float seconds) {
                var end = Time.realtimeSinceStartup + seconds;
                while (!done() && Time.realtimeSinceStartup < end)
                {
                    if (standingBefore is not null && previews != null)
                        foreach (var g in previews.JobGhostSegments)
                            if (standingBefore.Contains(g) && ghostOverStanding.Contains(g) is false) ghostOverStanding.Add(g);
                    standingBefore = FenceSegments();
                    yield return null;
                }
            }
            internal bool PairUnfenced((string, string) l) => FenceSegments().Contains(SiteRules.SegmentKey(l.Item1, l.Item2)) is false;
            internal bool LineUnfenced(string line) => FenceSegments().Contains(line) is false;
            internal bool NewPlantJobAfter6(JobHandle j) => !before6.Contains(j) && j.Verb == JobVerb.Plant;
            internal bool LineUnfencedAgain(string line) => FenceSegments().Contains(line) is false;
            internal bool Jobs6Settled()
            {
                // Stores JobSettled in cachedJobSettled on first use so later calls reuse one
                // delegate; every job in jobs6 must be confirmed and no longer running.
                return jobs6.All(cachedJobSettled ?? (cachedJobSettled = JobSettled));
            }
            internal bool JobSettled(JobHandle j) => j.Confirmed && j.RunningAt(controller.ServerNowMs) is false;
            /// <summary>
            /// Expects the desktop wood text to show the cap followed by full.
            /// </summary>
            internal bool WoodFullShown() => hud.LandResourceTexts.FirstOrDefault() == "Wood " + Hud.ResourceText(cap) + " full";
            /// <summary>
            /// Windowed runs click the button's panel centre, others use an interface click; both
            /// then wait 5 frames.
            /// </summary>
            internal IEnumerator ClickButton(VisualElement button) { if (windowed) yield return test.Click(test.PanelCenter(button));
            else yield return test.ClickInterface(button);
            yield return Frames(5); }
            /// <summary>
            /// On touch it taps the fence frame for Fence and the raze frame for any other verb.
            /// </summary>
            internal IEnumerator PressVerb(Verb verb, string what) { if (touch) yield return test.TapInterface(test.FrameCell(verb == Verb.Fence ? "frame-fence" : "frame-raze"), what); else yield return ClickButton(hud.VerbButton(verb)); }
        }
    }
}
