/*
 * Holds the small state objects that the playthrough's wait conditions and coroutines capture.
 * Each one bundles the HUD, controller, cells or pouch views that a check needs, and exposes bool
 * checks that are polled until they hold, or coroutines that act on the game. World checks read
 * hex state through WorldCells.Hex, SiteRules and GroundCoverSlots. Reachability checks project
 * cells to screen pixels and reject points that sit under the HUD. YardScope holds the shared
 * planting state (the chosen card, the next card and whether the pouch has run out), which
 * PickCard and EnsureCardSeeds read and update in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.UI.TechTree;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class BloomTimingScope
        {
            public SiteController controller;
            public Torlavex.UI.Hud hud;

            public float bloomTo;
            public PlayerSelfTest test;
            // Whether the frames are still counted, and the first frames of step 4 and of the bloom.
            public bool counting;
            public float? step4At, bloomFrom;

            /// <summary>
            /// Runs once per frame while counting is set. From tutorial step 4 on, it stamps
            /// step4At with the first such frame, and on frames where Pulsing returns true for the
            /// bloom tool button it stamps bloomFrom once and moves bloomTo forward.
            /// </summary>
            internal IEnumerator StampBloomFrames()
            {
                while (counting)
                {
                    // With no tutorial the null-conditional gives a null step, the comparison is
                    // false, and nothing is recorded.
                    if (controller.Tutorial?.Step >= 4)
                    {
                        var now = Time.unscaledTime;
                        // ??= keeps only the first stamp, so later frames never move the start
                        // time.
                        step4At ??= now;
                        if (Pulsing(test.ToolButton(Verb.Plant)))
                        {
                            bloomFrom ??= now;
                            bloomTo = now;
                        }
                    }
                    // Yields a single frame; unscaled time keeps the stamps independent of
                    // Time.timeScale.
                    yield return null;
                }
            }
        }

        private sealed class FrameSlotScope
        {
            public int shown;

            /// <summary>
            /// With shown 3 this matches "frame-slot-2"; with shown 0 the Math.Max clamp matches
            /// "frame-slot-0" instead of "frame-slot--1".
            /// </summary>
            internal bool IsLastFrameSlot(VisualElement e)
            {
                return e.name == $"frame-slot-{Math.Max(0, shown - 1)}";
            }
        }

        private sealed class RowPictureScope
        {
            public List<string> rowPictures;

            /// <summary>
            /// True only for names under the seeds portrait folder that are also listed in
            /// rowPictures; a null name yields false through the == true comparison.
            /// </summary>
            internal bool IsRowPicture(string name)
            {
                return name?.StartsWith("portraits/seeds/") == true && rowPictures.Contains(name);
            }
        }

        private sealed class WeedyScope
        {
            public SiteData.Cell weedy;
            public BloomTimingScope scope;

            /// <summary>
            /// Holds only after the player has a plant in the weedy hex and the coach line is
            /// exactly the raze hint text.
            /// </summary>
            internal bool CoachedToRaze()
            {
                return scope.test.PlayerPlantsIn(weedy.index) > 0 && scope.hud.CoachLine == "Weeds slow plants down. Raze them first.";
            }

            /// <summary>
            /// Reads wild cover from the current world hex, so it turns true once the cover list
            /// for the weedy cell is empty.
            /// </summary>
            internal bool WeedyCleared()
            {
                return GroundCoverSlots.WildCover(weedy, WorldCells.Hex(scope.controller.World, weedy.index)).Count == 0;
            }
        }

        private sealed class SkillBadgeScope
        {
            public Hud hud;
            public SkillProgress progress;
            public int least;

            internal bool BadgeShownWithXp()
            {
                // !(Xp < least) is the same as Xp >= least, so the badge must be visible and the
                // XP threshold met.
                return hud.SkillsBadgeNow.Shown && !(progress.Xp < least);
            }

            internal bool SkillsOpen()
            {
                return hud.SkillsOpen;
            }

            /// <summary>
            /// A tile the HUD cannot find counts as not dark.
            /// </summary>
            internal bool IsDarkTile(string id)
            {
                var tile = hud.SkillTileForTest(id);
                return tile != null && tile.ClassListContains("tt-dark");
            }

            /// <summary>
            /// Requires the tile to exist, so a missing tile is neither lit nor dark.
            /// </summary>
            internal bool IsLitTile(SkillNode n)
            {
                return hud.SkillTileForTest(n.Id) != null && !IsDarkTile(n.Id);
            }
        }

        private sealed class BranchBandScope
        {
            public VisualElement page;

            /// <summary>
            /// Looks the band up by "skills-branch-" plus the branch id; a missing band counts as
            /// not dark.
            /// </summary>
            internal bool IsDarkBranch(SkillBranch b)
            {
                var band = page.Q("skills-branch-" + b.Id);
                return band != null && band.ClassListContains("tt-branch-dark");
            }
        }

        private sealed class GiftScope
        {
            public PlayerSelfTest test;
            public int gift;

            internal bool GiftsReached()
            {
                // A null tutorial makes the comparison false, so the wait keeps going until the
                // tutorial exists and has counted enough gifts.
                return test.bootstrap.Controller.Tutorial?.Gifts >= gift;
            }
        }

        private sealed class YardScope
        {
            public PlayerSelfTest test;
            public Hud hud;
            public List<SiteData.Cell> yard;
            public HashSet<string> stepHexes;
            public SiteController controller;
            public SiteData.Cell weedy;
            public List<PouchSlotView> pouch;
            /// <summary>
            /// Index into pouch of the card chosen for planting; NextStockedCard sets it to -1 when
            /// no slot has seeds.
            /// </summary>
            public int card;
            /// <summary>
            /// Set the first time the pouch is found empty, so EmptyPouch runs at most once per
            /// scope.
            /// </summary>
            public bool pouchRanOut;
            /// <summary>
            /// Card to try after the one EnsureCardSeeds last settled on.
            /// </summary>
            public int next;

            internal SiteData.Cell CellOf(string id)
            {
                return test.bootstrap.Site.CellsByIndex[id];
            }

            internal bool Clear(Vector2 p)
            {
                // A screen point is clear when InCameraPixels accepts it with a 24-pixel argument
                // and no HUD element lies under it.
                return test.InCameraPixels(p, 24f) && !hud.InterfaceAt(p);
            }

            /// <summary>
            /// The cell's screen point and four probes offset by FootstepsWalkSeconds along +x, -x,
            /// +y and -y must all be clear, so a cell whose centre is clear still fails near an
            /// edge or a panel.
            /// </summary>
            internal bool Reachable(SiteData.Cell c)
            {
                var s = test.ScreenOf(c);
                return Clear(s) && Clear(s + new Vector2(FootstepsWalkSeconds, 0f)) && Clear(s - new Vector2(FootstepsWalkSeconds, 0f)) && Clear(s + new Vector2(0f, FootstepsWalkSeconds)) && Clear(s - new Vector2(0f, FootstepsWalkSeconds));
            }

            /// <summary>
            /// Returns the yard's screen bounding box grown by 16 pixels: a has the left x and
            /// highest y, b the right x and lowest y. For points (100,200) and (300,50), a is
            /// (84,216) and b is (316,34). An empty yard makes Min throw.
            /// </summary>
            internal (Vector2 a, Vector2 b) YardBox()
            {
                var points = yard.Select(test.ScreenOf).ToList();
                return (new Vector2(points.Min(p => p.x) - 16f, points.Max(p => p.y) + 16f), new Vector2(points.Max(p => p.x) + 16f, points.Min(p => p.y) - 16f));
            }

            internal int UnreachableCount()
            {
                // Counts unreachable cells, then, unless playing by touch, adds one for each box
                // corner that is not clear. Two unreachable cells plus one blocked corner give 3.
                return yard.Count(Unreachable) + (test.playTouch ? 0 : (Clear(YardBox().a) ? 0 : 1) + (Clear(YardBox().b) ? 0 : 1));
            }

            internal bool Unreachable(SiteData.Cell c)
            {
                return !Reachable(c);
            }

            internal string Describe(SiteData.Cell c)
            {
                // Builds a log line with the cell's screen point and the pick chain under it, for
                // reporting why a cell was judged unreachable.
                return $"{c.index} at {test.ScreenOf(c)} under {PickChain(FingerTarget(test.ScreenOf(c)))}";
            }

            internal bool WeedyUnplanted(SiteData.Cell c)
            {
                // Picks a hex outside the tutorial step hexes that the player has not planted and
                // that still carries wild cover.
                return !stepHexes.Contains(c.index) && test.PlayerPlantsIn(c.index) == 0 && GroundCoverSlots.WildCover(c, WorldCells.Hex(controller.World, c.index)).Count > 0;
            }

            internal bool OtherWeedy(SiteData.Cell c)
            {
                return c != weedy && GroundCoverSlots.WildCover(c, WorldCells.Hex(controller.World, c.index)).Count > 0;
            }

            internal bool NotWeedy(SiteData.Cell c)
            {
                return c != weedy;
            }

            internal bool Bare(SiteData.Cell c)
            {
                return GroundCoverSlots.WildCover(c, WorldCells.Hex(controller.World, c.index)).Count == 0;
            }

            /// <summary>
            /// A resident counts when it is not pre-existing and its species is "native" for the
            /// site region. A missing preExisting flag counts as planted, because null != true.
            /// </summary>
            internal bool HasPlantedNative(string hex)
            {
                return SiteRules.Residents(WorldCells.Hex(controller.World, hex)).Any(plant => (bool?)plant["preExisting"] != true && SoilValue.StatusOf(controller.Catalog, (string)plant["species"], test.bootstrap.Site.Region) == "native");
            }

            /// <summary>
            /// Scans every slot once, cyclically from start. With 4 slots and start 6 it checks 2,
            /// 3, 0, 1 and returns the first stocked one, or -1 if none (also for an empty pouch).
            /// </summary>
            internal int NextStockedCard(int start)
            {
                for (var i = 0; i < pouch.Count; i++)
                {
                    if (test.SeedsOn((start + i) % pouch.Count) > 0)
                    {
                        return (start + i) % pouch.Count;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Adds seeds to every slot through dev actions with each slot's own id and species,
            /// then waits ClickRiseRatio seconds in real time before the caller reads stock again.
            /// </summary>
            internal IEnumerator RefillPouch()
            {
                foreach (var slot in pouch)
                {
                    controller.DevAction(new JObject
                    {
                        ["type"] = "debug.seeds.add",
                        ["slotId"] = slot.SlotId,
                        ["species"] = slot.Species,
                    });
                }
                yield return new WaitForSecondsRealtime(ClickRiseRatio);
            }

            /// <summary>
            /// Tries a stocked card first. On the first shortage it runs the game's EmptyPouch flow
            /// and retries, and if still nothing is stocked it refills through dev actions.
            /// </summary>
            internal IEnumerator PickCard(int start)
            {
                card = NextStockedCard(start);
                if (card < 0 && !pouchRanOut)
                {
                    pouchRanOut = true;
                    yield return test.EmptyPouch();
                    card = NextStockedCard(start);
                }
                if (card >= 0)
                {
                    yield break;
                }
                yield return RefillPouch();
                // After a refill the card is start wrapped to the pouch size, so start 5 with 4
                // slots gives card 1.
                card = start % pouch.Count;
            }

            /// <summary>
            /// Does nothing while the chosen card still has seeds. Otherwise it logs the slot's
            /// stock, picks from the following card and records next.
            /// </summary>
            internal IEnumerator EnsureCardSeeds(SiteData.Cell cell, string when)
            {
                if (test.SeedsOn(card) > 0)
                {
                    yield break;
                }
                Debug.Log($"SelfTest: pouch card {card + 1} showed seeds when the playthrough picked it for yard hex {cell.index}, and none {when}; {test.SlotStock(card)}.");
                // Captured before PickCard so the check below can tell whether this call was the
                // one that triggered EmptyPouch.
                var ranOut = pouchRanOut;
                yield return PickCard(card + 1);
                next = card + 1;
                // Only after this call ran EmptyPouch is the hex clicked again and the queue
                // waited on before planting resumes.
                if (pouchRanOut && !ranOut)
                {
                    yield return test.ClickHex(cell, "yard hex " + cell.index);
                    yield return test.WaitQueueIdle("step 8, after EmptyPouch and before planting yard hex " + cell.index);
                }
            }

            internal bool LacksNative(SiteData.Cell c)
            {
                return !HasPlantedNative(c.index);
            }

            internal bool PlantingPending()
            {
                // Counts both a plant action still pending in the session and a plant job still
                // running, anywhere on the site.
                return controller.Session.Pending.Any(a => (string)a["type"] == "plant") || controller.Jobs.RunningCount(JobVerb.Plant) > 0;
            }

            internal bool HasNative(SiteData.Cell c)
            {
                return HasPlantedNative(c.index);
            }

            internal bool ShowsNative(SiteData.Cell c)
            {
                return HasPlantedNative(c.index);
            }

            internal bool StillLacksNative(SiteData.Cell c)
            {
                return !HasPlantedNative(c.index);
            }

            internal bool HasGrownNative(SiteData.Cell c)
            {
                return SiteRules.Residents(WorldCells.Hex(controller.World, c.index)).Any(IsGrownNative);
            }

            internal bool IsGrownNative(JObject plant)
            {
                // Needs growth of at least 3. A missing growth value makes the comparison false,
                // so such plants never count as grown.
                return (double?)plant["growth"] >= 3 && (bool?)plant["preExisting"] != true && SoilValue.StatusOf(controller.Catalog, (string)plant["species"], test.bootstrap.Site.Region) == "native";
            }

            internal bool WeedyBare()
            {
                return GroundCoverSlots.WildCover(weedy, WorldCells.Hex(controller.World, weedy.index)).Count == 0;
            }
        }

        private sealed class RazeScope
        {
            public SiteData.Cell cell;
            public YardScope scope;

            internal bool Razed()
            {
                // Also requires that no raze job is running anywhere, not just on this cell.
                return GroundCoverSlots.WildCover(cell, WorldCells.Hex(scope.controller.World, cell.index)).Count == 0 && scope.controller.Jobs.RunningCount(JobVerb.Raze) == 0;
            }
        }

        private sealed partial class PlantScope
        {
            public SiteData.Cell cell;
            public YardScope scope;

            internal bool NativeTook()
            {
                return scope.HasPlantedNative(cell.index);
            }

            internal bool Settled()
            {
                // Also turns true when no planting is pending at all, so a plant request that ends
                // without a plant still settles the wait.
                return scope.test.PlayerPlantsIn(cell.index) > 0 || !scope.PlantingPending();
            }

            internal bool NativeShows()
            {
                return scope.HasPlantedNative(cell.index);
            }
        }

        private sealed class JobsScope
        {
            public SiteController controller;

            /// <summary>
            /// Idle only when no job is running and no handle is live.
            /// </summary>
            internal bool AllIdle()
            {
                if (controller.Jobs.Running.Count == 0)
                {
                    return !controller.Jobs.Handles.Any(handle => handle.Live);
                }
                return false;
            }

            internal bool IsActive(JobHandle handle)
            {
                // A handle counts as active while live or while it runs at the controller's
                // current server time.
                return handle.Live || handle.RunningAt(controller.ServerNowMs);
            }
        }

        private sealed class PouchGuideScope
        {
            public SiteController controller;
            public PlayerSelfTest test;

            internal JObject GuideWorld()
            {
                // Prefers the confirmed world whenever it is non-null, so guide checks read
                // confirmed state rather than the latest local world.
                return controller.ConfirmedWorld ?? controller.World;
            }

            internal string EmptyPouchSeeds()
            {
                return TutorialGuide.EmptyPouchSeeds(controller.Tutorial, GuideWorld(), test.bootstrap.Site, controller.Catalog);
            }

            internal bool PouchEmpty()
            {
                return TutorialGuide.PouchEmpty(GuideWorld(), controller.Catalog, test.bootstrap.Site.Region);
            }

            internal int ToPlant()
            {
                return TutorialGuide.CountYard(GuideWorld(), test.bootstrap.Site, controller.Tutorial, controller.Catalog).ToPlant;
            }

            internal bool HasEmptyPouchSeeds()
            {
                // Any non-null string, even an empty one, counts as having empty-pouch seeds.
                return EmptyPouchSeeds() != null;
            }

            internal bool PouchNotEmpty()
            {
                return !PouchEmpty();
            }
        }

        private sealed class PlantJobScope
        {
            public SiteController controller;

            internal bool PlantRunning()
            {
                // Checks handles that run at server time, not Jobs.RunningCount as other scopes
                // do.
                return controller.Jobs.Handles.Any(h => h.Verb == JobVerb.Plant && h.RunningAt(controller.ServerNowMs));
            }

            internal bool NoPlantRunning()
            {
                return !PlantRunning();
            }
        }

        private sealed class SeedsLeadScope
        {
            public Hud hud;
            public string seeds;
            public SiteCameraController camera;
            public PlayerSelfTest test;
            public Rect free;

            internal bool LeadMoved()
            {
                // Either the HUD reports that the seeds lead moved for exactly these seeds, or the
                // camera is already guiding.
                return hud.SeedsLeadMovedForTest == seeds || camera.Guiding;
            }

            internal Vector3 OnGround(SiteData.Point c)
            {
                return SiteFrame.ToUnity(c.x, test.bootstrap.GroundY(c.x, c.z), c.z);
            }

            internal bool InFree(Vector3 v)
            {
                // A viewport point must lie in front of the camera (z > 0) and inside the free
                // rect.
                return v.z > 0f && free.Contains(new Vector2(v.x, v.y));
            }
        }

        private sealed partial class ClipScope
        {
            public Hud hud;

            internal bool ClipIdle()
            {
                // Idle only when no report grab, recording or finishing is in progress.
                return !hud.ReportGrabbing && !ClipRecorder.Recording && !ClipRecorder.Finishing;
            }

            internal bool NoFinishedClip()
            {
                return !hud.HasFinishedClipForTest;
            }
        }

        private sealed class UnlockScope
        {
            public PlayerSelfTest test;
            public Tutorial tutorial;
            public SiteData.Cell from;

            internal bool OnScreen(SiteData.Cell c)
            {
                var s = test.ScreenOf(c);
                // Keeps the point inside margins: OfflineStartSeconds from the left, 220 from the
                // bottom, RibbonPerfCount from the right and 160 from the top.
                return s.x > OfflineStartSeconds && s.y > 220f && s.x < Screen.width - RibbonPerfCount && s.y < Screen.height - 160;
            }

            internal bool LockedOutside(string id)
            {
                // Selects cells that are locked yet lie outside area2 and are not the start hex.
                return tutorial.Locked(id, null) && !tutorial.Site.area2.Contains(id) && id != tutorial.Site.startHex;
            }

            internal SiteData.Cell CellOf(string id)
            {
                return test.bootstrap.Site.CellsByIndex[id];
            }

            internal int OffScreenRank(SiteData.Cell c)
            {
                // Sort key that puts on-screen cells first (0) and off-screen cells after (1).
                return OnScreen(c) ? 0 : 1;
            }

            internal float DistanceSq(SiteData.Cell c)
            {
                // Squared distance on the ground plane (x, z) from the from cell; it orders cells
                // the same as the real distance without a square root.
                return (new Vector2(c.x, c.z) - new Vector2(from.x, from.z)).sqrMagnitude;
            }
        }

        private sealed class SessionScope
        {
            public bool ran;
            public PlayerSelfTest test;

            internal void MarkRan()
            {
                ran = true;
            }

            internal bool NothingPending()
            {
                // A missing controller or session counts as having nothing pending.
                return test.bootstrap.Controller?.Session == null || test.bootstrap.Controller.Session.Pending.Count == 0;
            }

            internal bool UntunedAndIdle()
            {
                return !GoatTuning.Tuned(test.bootstrap.Controller.World) && test.bootstrap.Controller.Session.Pending.Count == 0;
            }
        }

        private sealed partial class BloomViewScope
        {
            public Hud hud;
            public string area;
            public IReadOnlyList<string> hexes;
            public PlayerSelfTest test;
            public SiteCameraController camera;

            internal bool WidenedOrInView()
            {
                // && binds tighter than ||, so this holds when the HUD reports the bloom widened
                // for this area, or when all hexes fit the bloom-free viewport and no bloom is
                // pending.
                return hud.BloomWidenedForTest == area || AllInBloomFree(hexes) && !hud.BloomPendingForTest;
            }

            internal bool AllInBloomFree(IReadOnlyList<string> ids)
            {
                // Each id must exist in the site, lie in front of the camera, and project its
                // ground centre inside Hud.BloomFree. An unknown id fails, while an empty list
                // passes because All holds on no items.
                return ids.All(id =>
                {
                    if (test.bootstrap.Site.CellsByIndex.TryGetValue(id, out var cell))
                    {
                        var v = camera.GetComponent<Camera>().WorldToViewportPoint(SiteFrame.ToUnity(cell.x, test.bootstrap.GroundY(cell.x, cell.z), cell.z));
                        if (v.z > 0f)
                        {
                            return Hud.BloomFree.Contains(new Vector2(v.x, v.y));
                        }
                    }
                    return false;
                });
            }

            /// <summary>
            /// Collects, for each known id, the ground centre raised by ClickRiseRatio plus every
            /// boundary point at ground height; unknown ids are skipped.
            /// </summary>
            internal List<Vector3> OutlinePoints(IReadOnlyList<string> ids)
            {
                var points = new List<Vector3>();
                foreach (var id in ids)
                {
                    if (test.bootstrap.Site.CellsByIndex.TryGetValue(id, out var cell))
                    {
                        points.Add(SiteFrame.ToUnity(cell.x, test.bootstrap.GroundY(cell.x, cell.z) + ClickRiseRatio, cell.z));
                        if (cell.boundary != null)
                        {
                            points.AddRange(cell.boundary.Select(GroundPoint));
                        }
                    }
                }
                return points;
            }

            internal Vector3 GroundPoint(SiteData.Point c)
            {
                return SiteFrame.ToUnity(c.x, test.bootstrap.GroundY(c.x, c.z), c.z);
            }
        }
    }
}
