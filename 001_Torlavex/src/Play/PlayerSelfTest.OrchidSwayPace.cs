/*
 * Two coroutines of the self-test run, each driving the live site through `bootstrap` and
 * recording results with `Check`. `OrchidSwayTest` waits for the site to load, freezes animals and
 * hides the interface. It mounts each requested orchid on a bark tree, then films one more on the
 * tallest tree at two wind settings before removing it and restoring the scene. `PaceTest` starts
 * a raze job and a collect job, then clicks the action-speed switch on and off. After each click
 * it compares the client's pace records with the authority's and counts the items done in fixed
 * windows; it also reads the compost speed.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        System.Collections.Generic.List<string> razeHexes;
        UnityEngine.UIElements.Toggle speedSwitch;
        ProgressLoop loop;
        long beforeOff;

        Torlavex.Live.WorldView swayView;
        string[] swayViews;
        float swaySeconds;
        Torlavex.Play.JobHandle raze;
        long onAt;
        float gap;
        long paceAt;

        /// <summary>
        /// Runs only when the launch names a capture directory, and produces work only when the
        /// launch asks for clips or pops.
        /// </summary>
        private IEnumerator OrchidSwayTest()
        {
            // Polls once per frame until the view's world, the interface and the controller all
            // exist, or until `OfflineStartSeconds` of real time pass.
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null
                    || bootstrap.Controller == null) && Time.realtimeSinceStartup < deadline)
                yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                  "the site and its interface loaded");
            if (bootstrap.Interface == null || bootstrap.View?.World == null)
                yield break;
            // A failed `Check` only records the failure, so this guard and the one above must stop
            // the coroutine themselves.
            Check(CaptureDirectory != null, "the run names -selfTestCaptures");
            if (CaptureDirectory == null)
                yield break;

            Hud openInterface = bootstrap.Interface;
            var controller = bootstrap.Controller;
            SiteData site = bootstrap.Site;
            swayView = bootstrap.View;
            yield return SetAnimalsFrozen(true, "orchid sway");
            // The dialog is not what the card is about, and a dark panel over the world is the first
            // thing a check of it sees; the teardown puts it back.
            openInterface.SetInterfaceHiddenForTest(true);
            // Waits `SwayMaskLayer` frames before anything is placed or read.
            yield return Frames(SwayMaskLayer);

            // A comma list picks the species, so `-orchidSpecies a,b` yields two ids; without the
            // argument the `OrchidIds` set is used.
            string[] ids = LaunchArguments.Value("-orchidSpecies")?.Split(',') ?? OrchidIds;
            // Stays null when the argument is absent, which later counts as asking for every clip
            // including "high".
            swayViews = LaunchArguments.Value("-orchidSwayViews")?.Split(',');
            // Parsed with the invariant culture, so "2.5" means 2.5 seconds on any locale;
            // anything unparsable falls back to 5 seconds.
            swaySeconds = float.TryParse(LaunchArguments.Value("-orchidSwaySeconds"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) ? seconds : 5f;
            bool cardClip = LaunchArguments.Has("-orchidSwayClip");
            bool cardPop = LaunchArguments.Has("-orchidSwayPop");
            // Only records a failure; the run continues even when neither flag is given.
            Check(cardClip || cardPop, "the run names -orchidSwayClip or -orchidSwayPop, so it has"
                + " work to do");
            // Each named view must be "high" or the name of an entry in `SwayClips`.
            Check(swayViews == null || swayViews.All(name => name == "high"
                || SwayClips.Any(clip => clip.name == name)),
                "-orchidSwayViews names only known clips: "
                    + string.Join(", ", SwayClips.Select(clip => clip.name)) + ", high");
            // The host tree kind defaults to "kiawe".
            string wood = LaunchArguments.Value("-orchidSwayHost") ?? "kiawe";
            (Cell, string)? mapTree = MapTreeFor(wood, controller, site, swayView);
            Check(mapTree.HasValue, $"the map holds a {wood} with bark at the test spots");
            if (!mapTree.HasValue)
            {
                // Animals are unfrozen before leaving, because nothing later on this path would do
                // it.
                openInterface.SetInterfaceHiddenForTest(false);
                yield return SetAnimalsFrozen(false, "orchid sway");
                yield break;
            }
            (Cell cell, string tree) = mapTree.Value;
            // Every species goes onto the same cell and tree, on the side of the first entry in
            // `OrchidSpots`, one after another.
            foreach (string id in ids)
                yield return SwayOrchid(id, id, cell, tree, OrchidSpots[0].d, cardClip, cardPop);

            // The high seat is filmed only for clip runs whose view list is absent or includes
            // "high".
            if (cardClip && (swayViews == null || swayViews.Contains("high")))
            {
                (Cell cell, string tree, float height)? tallest = TallestMapTree(controller, site, swayView);
                Check(tallest.HasValue, "the map has a tall tree with bark");
                if (tallest.HasValue && swayView.BarkSurfaceOf(tallest.Value.tree, out BarkSurface bark)
                    && bark.Shell != null)
                {
                    var (highCell, highTree, height) = tallest.Value;
                    // Seats the orchid 0.2 m under the bark's top, capped at 5 m: a top of 3.1 m
                    // gives 2.9 m, and a top of 12 m gives 5 m.
                    float top = Mathf.Min(bark.TopMeters - 0.2f, 5f);
                    Debug.Log($"SelfTest: orchid sway high seat on {highTree}, {height:0.0} m tall,"
                              + $" at {top:0.0} m");
                    // The "up" field is the seat height multiplied by `ShotPanSpeed` and rounded
                    // to an integer. The yaw of 35 matches the angle later passed to `bark.Spot`.
                    var place = new JObject
                    {
                        ["type"] = "decor.place", ["cell"] = highCell.index, ["item"] = ids[0],
                        ["palette"] = 0, ["tree"] = highTree, ["yaw"] = 35,
                        ["up"] = Mathf.RoundToInt(top * ShotPanSpeed),
                    };
                    bool placed = controller.Submit(place).sent;
                    Check(placed, $"{ids[0]} goes on {highTree} at {top:0.0} m ({controller.LastProblem})");
                    if (placed)
                    {
                        yield return RoundTrip();
                        // Takes the last entry in the cell's decor items, so it relies on the
                        // newly placed orchid being appended at the end.
                        JObject item = (WorldCells.Hex(controller.World, highCell.index)?["decor"]?["items"]
                                            as JArray)?.OfType<JObject>().LastOrDefault();
                        if (item == null)
                        {
                            Check(false, $"{ids[0]} is in the world on {highTree}");
                            openInterface.SetInterfaceHiddenForTest(false);
                            yield return SetAnimalsFrozen(false, "orchid sway");
                            yield break;
                        }
                        // The "n" number identifies the orchid for the mount lookup and for the
                        // removal below.
                        long itemId = (long)item["n"];
                        yield return Frames(SwayMaskLayer);
                        // Uses the centre of the mount's bounds when the decor layer reports one,
                        // otherwise the bark matrix's translation column.
                        Vector3 middle = swayView.Decor.MountForTest(highCell.index, itemId)
                                             ?.Item4.center ?? bark.Matrix.GetColumn(3);
                        Vector3 spot = default, normal = default;
                        if (!bark.Spot(35f, top, out spot, out normal))
                        {
                            Check(false, $"the bark answers at {top} m on {highTree}");
                            controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = highCell.index,
                                                              ["n"] = itemId });
                            yield return RoundTrip();
                            openInterface.SetInterfaceHiddenForTest(false);
                            yield return SetAnimalsFrozen(false, "orchid sway");
                            yield break;
                        }
                        // Drops the vertical part of the bark normal so the wind direction lies
                        // flat along the ground.
                        Vector3 level = new Vector3(normal.x, 0f, normal.z).normalized;
                        // Two runs, labelled "a" and "b", each pin the wind along that flat normal
                        // with a different second argument.
                        var strengths = new[] { ("a", OfflineStartSeconds), ("b", -60f) };
                        for (int i = 0; i < strengths.Length; i++)
                        {
                            var (label, side) = strengths[i];
                            // Clip names follow "high-<species>-strong-a"; each clip lasts twice
                            // `swaySeconds`, so 10 s with the default.
                            yield return SwayClip($"high-{ids[0]}-strong-{label}", SwayStrongLevel,
                                                  swaySeconds * 2f, highCell.index,
                                                  itemId, () => SwayFrame(middle, level, 3f, side), middle);
                        }
                        controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = highCell.index,
                                                          ["n"] = itemId });
                        yield return RoundTrip();
                    }
                }
            }
            // Clears the pinned site wind before the interface and animals are restored.
            SiteWind.Pinned = null;
            openInterface.SetInterfaceHiddenForTest(false);
            yield return SetAnimalsFrozen(false, "orchid sway");
        }

        /// <summary>
        /// Saves the player's speed preference and forces it off so both jobs start at normal pace.
        /// The preference is written back at the end.
        /// </summary>
        private IEnumerator PaceTest()
        {
            var controller = bootstrap.Controller;
            SiteData site = bootstrap.Site;
            Hud hud = bootstrap.Interface;
            yield return Frames(5);

            // Adds an Input System mouse or keyboard only while the field is empty, so a repeated
            // run reuses the same devices.
            if (mouse == null)
                mouse = InputSystem.AddDevice<Mouse>();
            if (keyboard == null)
                keyboard = InputSystem.AddDevice<Keyboard>();
            bool preference = ActionSpeed.Preference;
            ActionSpeed.Preference = false;
            Check(controller.DeveloperToolsEnabled, "the authority allows developer actions (the switch shows)");

            // Cleared so that the switch must be found again on this run.
            speedSwitch = null;
            // Takes the 150 raze targets nearest the origin by squared distance: cell (3,4) scores
            // 25 and comes before (0,6), which scores 36.
            razeHexes = site.ProjectCells.Where(IsRazeTarget)
                .OrderBy(c => c.x * c.x + c.z * c.z)
                .Take(150).Select(c => c.index).ToList();
            raze = controller.StartJob(JobVerb.Raze, razeHexes,
                                       new JobOptions { RazeFilter = "all", Clear = true }, false);
            // At normal pace one item takes 1000 ms, and at least 100 hexes are needed for the job
            // to outlast the test.
            Check(raze != null && raze.Total >= 100 && raze.Times.ItemMs == 1000,
                  $"a raze of {raze?.Total} hexes starts at one item each second");
            if (raze == null)
            {
                ActionSpeed.Preference = preference;
                yield break;
            }
            yield return RoundTrip();
            yield return WaitFor(SpeedSwitchShown, 5f);

            Cell first = site.CellsByIndex[razeHexes[0]];
            // Frames the first raze hex from 4 m above the ground there.
            bootstrap.CameraController.Frame(
                SiteFrame.ToUnity(first.x, bootstrap.GroundY(first.x, first.z) + 4f, first.z),
                WatchSeconds, 0.95f, -1.2f);
            yield return ClickSpeedSwitch();
            Check(speedSwitch != null && ActionSpeed.Preference, "a click on Action speed ×10 turns it on");
            long on = NowMs();
            // Ten times faster means 1000 / 10 = 100 ms per item from `RoomyQueue` ms after the
            // click, with exactly one pace entry on the client record.
            Check(raze.Times.ItemMsAt(on + RoomyQueue) == 100
                  && raze.Record["paces"] is JArray onPaces && onPaces.Count == 1,
                  "in the same frame the raze takes 100 ms per item from the next tick (pace "
                  + raze.Record["paces"]?.ToString(Formatting.None) + ")");
            // Closes the developer panel before the snapshot.
            hud.DevPanelOpen = false;
            hud.ForceRefresh();
            yield return Snapshot("pace-01-on");

            yield return WaitFor(AuthorityPacedOn, 8f);
            JArray authority = AuthorityPaces(raze);
            Check(authority != null && authority.Count == 1 && JToken.DeepEquals(authority, raze.Record["paces"]),
                  "the authority's record holds the pace, and the client's equals it ("
                  + authority?.ToString(Formatting.None) + ")");
            // Measures later windows from the authority's first pace time; it falls back to the
            // click time when the authority has none.
            onAt = authority != null && authority.Count > 0 ? (long)authority[0]["at"] : on;
            Debug.Log($"SelfTest: the switch went on at {on}; the authority paced from {onAt}"
                      + $" ({onAt - on} ms later).");
            yield return WaitFor(SecondAfterPaceOn, 6f);
            // At 100 ms per item, the second after `onAt` must hold exactly 10 finished items.
            int done = raze.DoneAt(onAt + 1000) - raze.DoneAt(onAt);
            Check(done == 10, $"in the second after the authority's pace the raze did {done} items (ten each second)");

            loop = null;
            // NaN makes `gap < 5f` false, so the check fails unless `RazeLoopFollows` sets a real
            // gap.
            gap = float.NaN;
            int firstFrame = Time.frameCount;
            // Waits for the loop, with `ClickRiseRatio` as the timeout.
            yield return WaitFor(RazeLoopFollows, ClickRiseRatio);
            Check(loop != null && loop.Busy && gap < 5f,
                  $"the Raze loop follows the faster items ({loop?.Done}/{loop?.Total}, gap {gap:0.0} items,"
                  + $" {Time.frameCount - firstFrame} frames after the first read)");

            // Collect targets are the first 150 matches in project order, unsorted.
            List<string> collectHexes = site.ProjectCells.Where(IsCollectTarget)
                .Take(150).Select(c => c.index).ToList();
            JobHandle collect = controller.StartJob(JobVerb.Collect, collectHexes,
                                                    new JobOptions { CollectFilter = "all" }, false);
            // The switch is already on, so the new job should start at 100 ms per item.
            Check(collect != null && collect.Total >= 100 && collect.Times.ItemMs == 100,
                  $"a collect of {collect?.Total} starts at ×10, beside the raze");
            yield return RoundTrip();
            yield return new WaitForSecondsRealtime(0.6f);
            // When the world has no materials entry, compost is turned off and on again, with a
            // round trip after each call.
            if (World?["materials"] == null)
            {
                controller.SetCompost(false);
                yield return RoundTrip();
                controller.SetCompost(true);
                yield return RoundTrip();
            }
            yield return WaitFor(CompostSpedUp, 8f);
            Check(Materials.CompostSpeed(controller.Session.World) == 10,
                  "with the switch on, the authority's compost bin runs ten times as fast ("
                  + controller.Session.World?["materials"]?.ToString(Formatting.None) + ")");

            beforeOff = NowMs();
            // Each job needs at least 30 items left, so the off click lands while both are still
            // running.
            Check(ItemsLeft(raze) >= 30 && !(ItemsLeft(collect) < 30),
                  $"both jobs still run before the off click ({beforeOff - on} ms after on; items left:"
                  + $" raze {ItemsLeft(raze)}, collect {ItemsLeft(collect)}; 30 each needed)");
            yield return ClickSpeedSwitch();
            Check(!ActionSpeed.Preference, "a second click turns it off");
            long off = NowMs();
            // A missing collect job is treated as passing this part.
            Check(raze.Times.ItemMsAt(off + RoomyQueue) == 1000
                  && (collect == null || collect.Times.ItemMsAt(off + RoomyQueue) == 1000),
                  $"in the same frame both take one second per item from the next tick (off {off - on} ms after on;"
                  + " items left: "
                  + $"raze {raze.Total - raze.DoneAt(off)} of {raze.Total},"
                  + $" collect {(collect != null ? collect.Total - collect.DoneAt(off) : 0)} of {collect?.Total})");
            hud.DevPanelOpen = false;
            hud.ForceRefresh();
            yield return Snapshot("pace-02-off");

            yield return WaitFor(AuthorityPacedOff, 8f);
            JArray offPaces = AuthorityRazePaces();
            // The authority's last pace must be back at 1000 ms, and its whole pace list must
            // equal the client's.
            Check(offPaces != null && offPaces.Count > 0
                  && (long)offPaces[offPaces.Count - 1]["itemMs"] == 1000
                  && JToken.DeepEquals(offPaces, raze.Record["paces"]),
                  "the authority's record holds the pace off, and the client's equals it ("
                  + offPaces?.ToString(Formatting.None) + ")");
            paceAt = offPaces != null && offPaces.Count > 0 ? (long)offPaces[offPaces.Count - 1]["at"] : off;
            Debug.Log($"SelfTest: the switch went off at {off}; the authority paced from {paceAt}"
                      + $" ({paceAt - off} ms later).");
            yield return WaitFor(SecondsAfterPaceOff, 6f);
            // At 1000 ms per item, a 2.2 s window holds two finished items; 2.2 s gives some
            // margin past the 2 s boundary. A missing collect counts as 2 so that it passes.
            int razed = raze.DoneAt(paceAt + 2200) - raze.DoneAt(paceAt);
            int collected = collect != null ? collect.DoneAt(paceAt + 2200) - collect.DoneAt(paceAt) : 2;
            Check(razed == 2 && collected == 2,
                  $"in the 2.2 s after the authority's pace the raze did {razed} and the collect {collected}"
                  + " items (one each second)");
            yield return RoundTrip();

            // Both jobs are cancelled before compost is read, so the bin is checked with no job
            // running.
            controller.CancelJobs(JobVerb.Raze);
            controller.CancelJobs(JobVerb.Collect);
            yield return RoundTrip();
            Check(Materials.CompostSpeed(controller.Session.World) == 1,
                  "with the switch off, the compost bin runs at the config's rate again ("
                  + controller.Session.World?["materials"]?.ToString(Formatting.None) + ")");
            // Restores the saved preference.
            ActionSpeed.Preference = preference;
        }
    
        /// <summary>
        /// An orchid put on the tree's bark at yaw 35 and the height, found again by its number,
        /// filmed in the sway clips and popped as the run asks, then removed.
        /// </summary>
        IEnumerator SwayOrchid(string orchidId, string label, Cell cell, string treeId, float up, bool clips, bool pop)
        {
            var controller = bootstrap.Controller;
            Vector3 spot, facing;
            if (!swayView.BarkSurfaceOf(treeId, out BarkSurface bark) || !bark.Spot(35f, up, out spot, out facing))
            {
                Check(false, $"the bark answers at {up} m on {treeId}");
                yield break;
            }
            var place = new JObject
            {
                ["type"] = "decor.place", ["cell"] = cell.index, ["item"] = orchidId, ["palette"] = 0,
                ["tree"] = treeId, ["yaw"] = 35, ["up"] = Mathf.RoundToInt(up * ShotPanSpeed)
            };
            bool placed = controller.Submit(place, null, true).sent;
            Check(placed, $"{orchidId} goes on {treeId} at {up} m ({controller.LastProblem})");
            if (!placed)
                yield break;
            yield return RoundTrip();
            JObject item = (WorldCells.Hex(controller.World, cell.index)?["decor"]?["items"] as JArray)?.OfType<JObject>().LastOrDefault();
            if (item == null)
            {
                Check(false, orchidId + " is in the world");
                yield break;
            }
            long n = (long)item["n"];
            yield return Frames(SwayMaskLayer);
            Vector3 middle = swayView.Decor.MountForTest(cell.index, n)?.Item4.center ?? (Vector3)bark.Matrix.GetColumn(3);
            Vector3 level = new Vector3(facing.x, 0f, facing.z).normalized;
            if (clips)
                foreach (var (name, hold, distance, side) in SwayClips)
                {
                    // Without -orchidSwayViews every clip is recorded.
                    if (swayViews != null && !swayViews.Contains(name))
                        continue;
                    yield return SwayClip(label + "-" + name, hold, swaySeconds, cell.index, n,
                        () => SwayFrame(middle, level, distance, side), middle);
                }
            if (pop)
                yield return SwayPop(orchidId, cell.index, n, middle, level);
            controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = cell.index, ["n"] = n }, null, true);
            yield return RoundTrip();
        }

        /// <summary>Up to 10 s for the session's pending requests to come back.</summary>
        IEnumerator RoundTrip() => WaitFor(() => bootstrap.Controller.Session.Pending.Count == 0, 10f);

        long NowMs() => bootstrap.Controller.ServerNowMs;

        /// <summary>A hex of the field: inside the bounds, not excluded, no pasture or infrastructure.</summary>
        static bool IsFieldCell(Cell c) => c.boundary != null && !c.excluded && c.pasture == null && c.infrastructure.Count == 0;

        int CollectableSeeds(Cell c) => SiteRules.CollectByFilter(World, c, "all", bootstrap.Controller.Catalog).Seeds;

        /// <summary>A field hex with residents or wild cover to raze.</summary>
        bool IsRazeTarget(Cell c) => IsFieldCell(c)
            && SiteRules.Residents(WorldCells.Hex(World, c.index)).Count + GroundCoverSlots.WildCover(c, WorldCells.Hex(World, c.index)).Count > 0;

        /// <summary>A field hex outside the raze with a seed to collect.</summary>
        bool IsCollectTarget(Cell c) => IsFieldCell(c) && !razeHexes.Contains(c.index) && CollectableSeeds(c) >= 1;

        bool SpeedSwitchShown() => bootstrap.Controller.DeveloperToolsEnabled;

        /// <summary>Opens the Dev panel's Gameplay pull-out and clicks Action speed ×10.</summary>
        IEnumerator ClickSpeedSwitch()
        {
            var hud = bootstrap.Interface;
            hud.DevPanelOpen = true;
            hud.ForceRefresh();
            yield return Frames(5);
            if (!hud.GameplayPanelOpen)
            {
                yield return ClickInterface(InterfaceElement(e => e is UnityEngine.UIElements.Button && e.ClassListContains("gameplay-toggle")));
                yield return Frames(5);
            }
            speedSwitch = hud.PullOutForTest("gameplay").Item1?.Q<UnityEngine.UIElements.Toggle>("action-speed-x10");
            if (speedSwitch == null)
                yield break;
            yield return ScrollIntoView(speedSwitch);
            yield return ClickInterface(speedSwitch);
        }

        /// <summary>The paces of a job's row in the world, or null.</summary>
        JArray AuthorityPaces(JobHandle job) =>
            (bootstrap.Controller.World?["jobs"] as JArray)?.OfType<JObject>().FirstOrDefault(r => (string)r["id"] == job.Id)?["paces"] as JArray;

        JArray AuthorityRazePaces() => AuthorityPaces(raze);

        bool AuthorityPacedOn() => AuthorityPaces(raze) is { Count: > 0 };

        /// <summary>The last pace back at one item a second.</summary>
        bool AuthorityPacedOff() => AuthorityRazePaces() is { Count: > 0 } paces && (long)paces[paces.Count - 1]["itemMs"] == 1000L;

        bool SecondAfterPaceOn() => NowMs() >= onAt + 1000L;

        bool SecondsAfterPaceOff() => NowMs() >= paceAt + 2200L;

        /// <summary>
        /// The HUD's Raze loop busy and within 5 items of the job; loop and gap are kept for the
        /// report.
        /// </summary>
        bool RazeLoopFollows() => (loop = bootstrap.Interface.LoopOf(Verb.Raze)) != null && loop.Busy
            && (gap = Mathf.Abs(loop.Target * raze.Total - raze.DoneAt(NowMs()))) < 5f;

        bool CompostSpedUp() => Materials.CompostSpeed(bootstrap.Controller.Session.World) == 10L;

        /// <summary>The job's items still left at the time before the off click.</summary>
        int ItemsLeft(JobHandle job) => job != null ? job.Total - job.DoneAt(beforeOff) : 0;
    }
}
