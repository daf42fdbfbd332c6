/*
 * Supplies the nested helper classes that the self-test uses to hold state for one scenario and to
 * answer the predicates and callbacks it polls while driving the game. The caller fills each
 * scope's public fields before polling its methods. Every predicate reads live state on each call:
 * the session's pending queue, the seed-bank JSON, world hex JSON, HUD flags and the camera. As a
 * result, repeated polling sees the latest values. Many checks also require the session's Pending
 * queue to be empty before they compare counts. The stump scope adds camera framing, screen
 * projection and per-degree clearance readings around one trunk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Live;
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
        private sealed partial class OpenGroundScope
        {
            public Torlavex.UI.Hud hud;
            public PlayerSelfTest test;
            // The open spot the moves start from, and the way the camera faces there.
            public (Vector2 at, float yaw) open;

            /// <summary>
            /// Compares the cell's x,z with open.Item1 by straight-line distance, so a cell at
            /// (10,0) against (0,0) gives 10 and returns true; a cell exactly 8 away returns false.
            /// </summary>
            internal bool FarFromOpen(SiteData.Cell c)
            {
                return Vector2.Distance(new Vector2(c.x, c.z), open.Item1) > 8f;
            }

            /// <summary>
            /// The `as` cast means an element that is not a Button reaches PressButton as null.
            /// </summary>
            internal IEnumerator PressAsButton(VisualElement e, string what)
            {
                return test.PressButton(e as Button, what);
            }

            internal bool SeedBankShown()
            {
                return hud.SeedBankShown;
            }

            internal bool SeedBankHidden()
            {
                return !hud.SeedBankShown;
            }

            /// <summary>
            /// Resets controls first, then closes dialogs and pages and blurs any focused element,
            /// so the move that follows starts from a known state. The four frames let that state
            /// show before the next step reads it.
            /// </summary>
            internal IEnumerator ResetToOpen()
            {
                yield return test.ResetControls();
                hud.CloseDialogsForTest();
                hud.ClosePagesForTest();
                hud.FocusedElement?.Blur();
                test.StandAt(open, 3f);
                yield return Frames(4);
            }
        }

        private sealed class CreatorScope
        {
            public PlayerSelfTest test;
            public Hud hud;
            public ICharacterCreator creator;

            internal bool WorldReady()
            {
                return test.bootstrap.View?.World != null;
            }

            /// <summary>
            /// Needs the creator open and more than 3 rendered frames, that is at least 4;
            /// CreatorRenderedAgain repeats the same test for a second wait.
            /// </summary>
            internal bool CreatorRendered()
            {
                return hud.CharacterCreatorOpenForTest && creator.RenderedFrames > 3;
            }

            internal bool CreatorRenderedAgain()
            {
                return hud.CharacterCreatorOpenForTest && creator.RenderedFrames > 3;
            }
        }

        private sealed class UpdateNoticeScope
        {
            public SiteController controller;
            public Hud hud;

            internal bool NothingPending()
            {
                return controller.Session.Pending.Count == 0;
            }

            internal bool UpdateNoticeShown()
            {
                return hud.UpdateNoticeVisible;
            }
        }

        /// <summary>
        /// Only LogType.Exception entries are kept, and only their message; errors, warnings and
        /// stacks are dropped. The exceptions list must be assigned before OnLog is hooked up.
        /// </summary>
        private sealed class ExceptionLog
        {
            public List<string> exceptions;

            internal void OnLog(string message, string stack, LogType type)
            {
                if (type == LogType.Exception)
                {
                    exceptions.Add(message);
                }
            }
        }

        private sealed class StartOverScope
        {
            public PlayerSelfTest test;
            public GlobeHud globe;
            public GameDirector director;
            public WorldSession session;
            public WorldSyncStore store;
            public string cell;
            public string species;
            public string cacheFile;
            public int startOversBefore;
            public StartOverResult result;

            /// <summary>
            /// Ready only once the bootstrap has stopped building and the globe has a load note.
            /// </summary>
            internal bool GlobeLoaded()
            {
                return !test.bootstrap.Building && globe.LoadNoteForTest != null;
            }

            internal bool StartOverOffered()
            {
                return director.StartOverOffered("pacific-flight");
            }

            /// <summary>
            /// Either a landing or a shown problem ends the wait, so the caller must tell which one
            /// happened.
            /// </summary>
            internal bool LandedOrProblem()
            {
                return test.Landed(director, "pacific-flight") || director.ProblemShown != null;
            }

            internal bool SessionSynced()
            {
                return session?.World != null && store != null && store.Revision.HasValue;
            }

            /// <summary>
            /// Looks up the hex for `cell` and its plants.trees array. It returns false when the
            /// hex, plants or trees are missing or trees is not an array; entries that are not
            /// objects are skipped.
            /// </summary>
            internal bool HasSpecies(JObject world)
            {
                var trees = WorldCells.Hex(world, cell)?["plants"]?["trees"] as JArray;
                return trees != null && trees.OfType<JObject>().Any(t => (string)t["species"] == species);
            }

            internal bool SessionHasSpecies()
            {
                return HasSpecies(session.World);
            }

            internal bool OnGlobe()
            {
                // On the globe means no current site (the default value), no travel and no active
                // cover.
                return director.Current == default && !director.Traveling && !director.Cover.Active;
            }

            internal bool CacheWritten()
            {
                return File.Exists(cacheFile);
            }

            /// <summary>
            /// A rise in the StartOvers counter counts as an answer before the interface reports
            /// one. Otherwise an answer with a non-default Outcome is needed.
            /// StartOverWait.Answered keeps the same rule.
            /// </summary>
            internal bool StartOverAnswered()
            {
                if (director.StartOvers > startOversBefore)
                {
                    return true;
                }
                StartOverResult answer = test.bootstrap.Interface?.StartOverAnswer;
                return answer != null && answer.Outcome != default;
            }

            /// <summary>
            /// The bootstrap session must be a different object from the captured one and carry
            /// result's Generation. `result` must therefore be set before this is polled.
            /// </summary>
            internal bool NewSessionReady()
            {
                WorldSession now = test.bootstrap.Session;
                return now != null && now.World != null && now != session && now.Generation == result.Generation;
            }
        }

        private sealed class SnapshotScope
        {
            public AuthorityClient client;

            /// <summary>
            /// The session is ensured before the snapshot is requested; neither call can be
            /// cancelled.
            /// </summary>
            internal async Task<JObject> FetchSnapshot()
            {
                await client.EnsureSessionAsync(CancellationToken.None);
                return await client.GetSnapshotAsync(CancellationToken.None);
            }
        }

        private sealed class StartOverWait
        {
            public GameDirector director;
            public int before;
            public PlayerSelfTest test;

            internal bool Answered()
            {
                if (director.StartOvers > before)
                {
                    return true;
                }
                StartOverResult answer = test.bootstrap.Interface?.StartOverAnswer;
                return answer != null && answer.Outcome != default;
            }
        }

        private sealed class ReturnScope
        {
            public JObject before;
            public bool done;
            public PlayerSelfTest test;
            public GameDirector director;
            public WorldSession session;

            internal void OnBefore(JObject reply)
            {
                before = reply;
            }

            /// <summary>
            /// Stores the flag as given, so a later call with false clears an earlier true.
            /// </summary>
            internal void OnDone(bool finished)
            {
                done = finished;
            }

            internal bool LandedOrProblem()
            {
                return test.Landed(director, "ohia-lani") || test.bootstrap.Interface?.ProblemTitle != null;
            }

            internal bool StartMapKnown()
            {
                return session != null && session.StartMapOpen.HasValue;
            }

            internal bool StartMapShown()
            {
                return test.bootstrap.Interface?.StartMapDialogForTest != null;
            }
        }

        private sealed class StatusScope
        {
            public SiteController controller;
            public string region;
            public string invasive;
            public string nonNative;
            public PlayerSelfTest test;
            public List<PlantStatusDot> dots;

            /// <summary>
            /// Prefers the first species with this status in `region` that is not ground cover. It
            /// falls back to any species with the status, including ground cover, and returns null
            /// when none has it.
            /// </summary>
            internal string SpeciesWithStatus(string status)
            {
                return controller.Catalog.Species.FirstOrDefault(s => s.Status(region) == status && !s.isGroundCover)?.id
                    ?? controller.Catalog.Species.FirstOrDefault(s => s.Status(region) == status)?.id;
            }

            internal bool NothingPending()
            {
                return controller.Session.Pending.Count == 0;
            }

            internal bool IsInvasive(PouchSlotView p)
            {
                return p.Species == invasive;
            }

            internal bool NothingPendingAgain()
            {
                return controller.Session.Pending.Count == 0;
            }

            internal bool IsNonNative(PouchSlotView p)
            {
                return p.Species == nonNative;
            }

            /// <summary>
            /// Passes only with an empty pending queue and a pouch slot holding the non-native
            /// species.
            /// </summary>
            internal bool NonNativeInPouch()
            {
                return controller.Session.Pending.Count == 0
                    && test.ViewModelNow().Pouch.Any(p => p.Species == nonNative);
            }

            /// <summary>
            /// Empty slots pass. Otherwise the dot at the same index must show the catalog status
            /// for the slot's species. A missing dot gives null, which matches only when the
            /// catalog side is also null.
            /// </summary>
            internal bool DotMatches(PouchSlotView slot, int i)
            {
                return slot.Species == null
                    || dots.ElementAtOrDefault(i)?.Status == controller.Catalog.Get(slot.Species)?.Status(region);
            }

            /// <summary>
            /// Unlike DotMatches, the catalog lookup is dereferenced directly, so a species absent
            /// from the catalog throws rather than failing the check.
            /// </summary>
            internal bool CardNamesStatus(Button card, PouchSlotView slot)
            {
                return slot.Species == null
                    || card.tooltip.Contains(PlantStatusColors.Word(controller.Catalog.Get(slot.Species).Status(region)));
            }
        }

        private sealed class StorageScope
        {
            public PlayerSelfTest test;
            public bool captures;
            public string layout;
            public SiteController controller;
            public string species;
            public PouchSlotView slot;
            public Hud hud;
            public VisualElement box;
            public int stored;
            /// <summary>
            /// Item1 of each row is the species id; the other tuple parts are not read in this
            /// class.
            /// </summary>
            public IReadOnlyList<(string, string, int, bool, bool, bool, bool)> rowsNow;
            public List<PouchSlotView> others;
            public VisualElement storage;

            internal bool NothingPending()
            {
                return controller.Session.Pending.Count == 0;
            }

            internal JObject Bank()
            {
                return controller.SeedBank;
            }

            /// <summary>
            /// Evaluates the stored amount at the controller's server time and truncates it to int.
            /// </summary>
            internal int StoredNow()
            {
                return (int)SeedBench.Stored(Bank(), species, controller.ServerNowMs);
            }

            /// <summary>
            /// Finds the pouch entry whose id equals slot.SlotId. It returns null when the bank,
            /// the pouch or the entry is missing.
            /// </summary>
            internal JObject SlotNow()
            {
                var pouch = Bank()?["pouch"] as JArray;
                return pouch?.OfType<JObject>().FirstOrDefault(s => (string)s["id"] == slot.SlotId);
            }

            internal int Dry()
            {
                return (int?)SlotNow()?["dry"] ?? 0;
            }

            /// <summary>
            /// A slot's seed count is dry plus fresh, with missing fields taken as 0; dry 12 and
            /// fresh 8 give 20, which SlotFull accepts.
            /// </summary>
            internal int Seeds()
            {
                return Dry() + ((int?)SlotNow()?["fresh"] ?? 0);
            }

            internal bool DryGone()
            {
                return NothingPending() && Dry() == 0;
            }

            internal bool SlotEmpty()
            {
                return NothingPending() && Seeds() == 0;
            }

            internal IEnumerator ActOn(VisualElement element, string what)
            {
                return test.Act(element, what, false);
            }

            internal bool SeedBankShown()
            {
                return hud.SeedBankShown;
            }

            /// <summary>
            /// With no matching row this returns the default tuple, whose Item1 is null.
            /// </summary>
            internal (string, string, int, bool, bool, bool, bool) RowNow()
            {
                return hud.SeedBankStorageForTest.FirstOrDefault(r => r.Item1 == species);
            }

            internal Button StoreButton(string what)
            {
                // Builds the name "sb-store-" + what + "-" + species inside box, so box must
                // already be set.
                return box.Q<Button>("sb-store-" + what + "-" + species);
            }

            internal bool SlotFull()
            {
                // Needs exactly 20 seeds; 21 fails as much as 19.
                return NothingPending() && Seeds() == 20;
            }

            internal bool StoredDropped()
            {
                // `stored` must hold the amount read before the action; the wait passes only on a
                // drop of exactly HudJobsStopAsksAbove.
                return NothingPending() && StoredNow() == stored - HudJobsStopAsksAbove;
            }

            internal bool SlotEmptyAgain()
            {
                // Same condition as SlotEmpty, kept as separate predicates for successive waits,
                // as is SlotEmptyAtLast.
                return NothingPending() && Seeds() == 0;
            }

            internal bool SlotFullAgain()
            {
                return NothingPending() && Seeds() == 20;
            }

            internal bool SlotEmptyAtLast()
            {
                return NothingPending() && Seeds() == 0;
            }

            internal JObject SlotById(string id)
            {
                var pouch = Bank()?["pouch"] as JArray;
                return pouch?.OfType<JObject>().FirstOrDefault(s => (string)s["id"] == id);
            }

            internal bool IsOtherSpecies(PouchSlotView p)
            {
                return p.Species != null && p.Species != species;
            }

            internal bool HasRow(PouchSlotView other)
            {
                return rowsNow.Any(r => r.Item1 == other.Species);
            }

            internal PlantStatusDot RowDot((string, string, int, bool, bool, bool, bool) row)
            {
                // Finds the element named "sb-store-" plus the row's species, then the first
                // status dot inside it; either lookup can yield null.
                return box.Q("sb-store-" + row.Item1)?.Q<PlantStatusDot>();
            }

            internal bool IsSecondOther((string, string, int, bool, bool, bool, bool) row)
            {
                // Reads others[1], so `others` must hold at least two slots.
                return row.Item1 == others[1].Species;
            }

            internal void CheckFits(string when)
            {
                // With no storage element the problem list is empty and the check passes; the
                // message quotes at most four problems.
                List<InterfaceOverflow.Problem> problems = storage != null
                    ? InterfaceOverflow.Find(storage)
                    : new List<InterfaceOverflow.Problem>();
                test.Check(problems.Count == 0, when + ": the Storage tab's text fits (" + string.Join(" | ", problems.Take(4)) + ")");
            }

            /// <summary>
            /// The overlap check always runs; a window image named
            /// "storage-&lt;layout&gt;-&lt;name&gt;" is saved only when captures is set.
            /// </summary>
            internal IEnumerator Shoot(string name)
            {
                test.SeedBankNoOverlap("Storage, " + name);
                if (captures)
                {
                    yield return test.SaveWindow("storage-" + layout + "-" + name);
                }
            }
        }

        private sealed class ConnectScope
        {
            public WorldSession session;
            public PlayerSelfTest test;

            internal bool Connected()
            {
                return session.Connected && test.bootstrap.Controller?.Session != null;
            }
        }

        private sealed class StatusLog
        {
            public List<string> statuses;

            /// <summary>
            /// Prefixes real time since startup with one decimal, giving lines like "12.3 s:
            /// message".
            /// </summary>
            internal void Add(string message)
            {
                statuses.Add(string.Format("{0:0.0} s: {1}", Time.realtimeSinceStartup, message));
            }
        }

        private sealed class FertilizeScope
        {
            public PlayerSelfTest test;
            public string id;
            public bool? accepted;
            public string reason;
            public SiteData.Cell cell;

            /// <summary>
            /// Any entry for the cell in the world JSON rules it out, even one with no plants. The
            /// cell must also be bare-plantable, have no infrastructure or canopies, and not be a
            /// post.
            /// </summary>
            internal bool IsBareAndFree(SiteData.Cell c)
            {
                return SoilValue.BarePlantable(c)
                    && c.infrastructure.Count == 0
                    && c.canopies.Count == 0
                    && !(WorldCells.Hex(test.World, c.index) is JObject)
                    && !test.bootstrap.Controller.IsPost(c.index);
            }

            /// <summary>
            /// Replies for other action ids are ignored. accepted stays null until the matching
            /// reply arrives, which is what Answered polls.
            /// </summary>
            internal void OnAnswer(JObject action, bool ok, string why)
            {
                if ((string)action["id"] == id)
                {
                    accepted = ok;
                    reason = why;
                }
            }

            internal bool Answered()
            {
                return accepted.HasValue;
            }

            internal bool Fertilized()
            {
                // Missing hex or field reads as not fertilized.
                return (bool?)WorldCells.Hex(test.World, cell.index)?["fertilized"] == true;
            }
        }

        private sealed partial class StumpScope
        {
            public PlayerSelfTest test;
            public SiteController controller;
            public Camera camera;
            public SiteCameraController cam;
            public SiteData site;
            public SiteData.Cell cell;
            /// <summary>
            /// Resident ids present before planting; NewResident skips these so it returns only a
            /// newly added plant.
            /// </summary>
            public HashSet<string> kiaweBefore;
            public string trunk;
            public StumpSeats.Seat seat;
            public float toward;
            public int cutCm;
            public WorldView view;
            public string koaId;
            public float?[] side;
            public int firstUp;
            public float?[] top;
            public float Apart;
            public int firstYaw;
            public int reachSpan;
            public int reachYaw;
            public long firstN;
            public long reachN;
            public string refused;
            public Dictionary<long, float?> foreseen;
            public List<long> rim;
            public Dictionary<long, Vector3> before;
            public Dictionary<long, Vector3> last;

            /// <summary>
            /// Waits for the pending queue to empty with a limit of 15, then four more frames.
            /// </summary>
            internal IEnumerator Settle()
            {
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 15f);
                yield return Frames(4);
            }

            internal JToken HexOf(SiteData.Cell c)
            {
                return WorldCells.Hex(controller.World, c.index);
            }

            internal JObject[] DecorOn(SiteData.Cell c)
            {
                // Returns an empty array when the hex, its decor or its items are missing.
                return (HexOf(c)?["decor"]?["items"] as JArray ?? new JArray()).OfType<JObject>().ToArray();
            }

            internal Vector2 ToScreen(Vector3 world)
            {
                // Depth is dropped, so the result does not show whether the point was behind the
                // camera.
                Vector3 point = camera.WorldToScreenPoint(world);
                return new Vector2(point.x, point.y);
            }

            /// <summary>
            /// Places the camera `back` units from the subject along yaw (radians): sin for x, cos
            /// for z. Yaw 0 with back 5 puts it at (x, z+5). Height is ground plus ClickRiseRatio.
            /// Pitch is atan2 of the height gap over back, plus 0.14; the forty frames let the
            /// camera arrive.
            /// </summary>
            internal IEnumerator FrameFrom(Vector3 subject, float back, float yaw)
            {
                (float x, float z) = SiteFrame.FromUnity(subject);
                float fromX = x + Mathf.Sin(yaw) * back;
                float fromZ = z + Mathf.Cos(yaw) * back;
                float fromY = test.bootstrap.GroundY(fromX, fromZ) + ClickRiseRatio;
                cam.Frame(SiteFrame.ToUnity(fromX, fromY, fromZ), 3f, Mathf.Atan2(fromY - subject.y, back) + 0.14f, yaw);
                yield return Frames(40);
            }

            internal SiteData.Cell CellAt(string index)
            {
                // Null when the index is not in the site.
                return site.CellsByIndex.TryGetValue(index, out SiteData.Cell found) ? found : null;
            }

            internal JObject NewResident(string species)
            {
                return SiteRules.Residents(HexOf(cell))
                    .FirstOrDefault(p => (string)p["species"] == species && !kiaweBefore.Contains((string)p["id"]));
            }

            internal List<JObject> FreeTrunks()
            {
                return FallenTrees.FreeTrunks(HexOf(cell), site.siteId, FallenTrees.RuleTime(controller.World)).ToList();
            }

            internal bool HasFreeTrunk()
            {
                return FreeTrunks().Count > 0;
            }

            internal bool SeatFound()
            {
                // Only reports whether a seat exists; the found seat is discarded, so `seat` must
                // be assigned elsewhere.
                return StumpSeats.Find(trunk, out StumpSeats.Seat _);
            }

            internal Vector2 SidePoint(float yaw, float share = 0.75f)
            {
                // Takes the point `share` of the way out along the seat side at this yaw, 0.75 by
                // default; the second output is discarded.
                seat.Side(yaw, share, out Vector3 point, out Vector3 _);
                return ToScreen(point);
            }

            internal Vector2 Toward(float turn)
            {
                // Offsets the stored `toward` yaw by `turn` before projecting.
                return SidePoint(toward + turn, 0.75f);
            }

            internal bool IsMiddleOnTrunk(JObject item)
            {
                return (string)item["stump"] == trunk && (bool?)item["middle"] == true;
            }

            internal bool NotHostedHere(JObject plant)
            {
                return (string)plant["hostTrunk"] != trunk;
            }

            internal bool OffTrunk(JObject item)
            {
                return (string)item["stump"] != trunk;
            }

            internal bool OnTrunk(JObject item)
            {
                return (string)item["stump"] == trunk;
            }

            internal JObject[] RimItems()
            {
                return DecorOn(cell)
                    .Where(Decor.OnStumpRim)
                    .Where(i => (string)i["stump"] == trunk)
                    .ToArray();
            }

            internal JObject Koaia()
            {
                // Matches the koaia whose hostTrunk or supersededTrunk is this trunk, so either
                // link counts.
                return SiteRules.Residents(HexOf(cell))
                    .FirstOrDefault(p => (string)p["species"] == "koaia"
                        && ((string)p["hostTrunk"] == trunk || (string)p["supersededTrunk"] == trunk));
            }

            internal bool KoaiaPlaced()
            {
                return Koaia() != null;
            }

            internal int Below(int rimUp)
            {
                // Depth below the cut: a rim height of 30 with cutCm 12 gives 18.
                return rimUp - cutCm;
            }

            internal int TopUp()
            {
                // Rounds seat.Height × ShotPanSpeed × 0.5 to the nearest int.
                return Mathf.RoundToInt(seat.Height * ShotPanSpeed * 0.5f);
            }

            /// <summary>
            /// Holds pose 4 for twenty frames and once more right before `read`, so the readings
            /// see that pose. It then restores the pose found at the start (0 when the plant is
            /// missing) and waits four frames.
            /// </summary>
            internal IEnumerator HoldingPose(Action read)
            {
                float from = view.PlantOf(koaId)?.CurrentPose ?? 0f;
                for (int frame = 0; frame < 20; frame++)
                {
                    view.PlantOf(koaId)?.HoldPose(4f);
                    yield return null;
                }
                view.PlantOf(koaId)?.HoldPose(4f);
                read();
                view.PlantOf(koaId)?.HoldPose(from);
                yield return Frames(4);
            }

            internal void ReadClearances()
            {
                // Both arrays have 360 entries indexed by whole-degree yaw 0 to 359, side at depth
                // Below(firstUp) and top at Below(TopUp()).
                side = Enumerable.Range(0, 360).Select(SideClearance).ToArray();
                top = Enumerable.Range(0, 360).Select(TopClearance).ToArray();
            }

            internal float? SideClearance(int yaw)
            {
                return view.Decor.StumpSpotClearanceForTest(trunk, koaId, yaw, Below(firstUp));
            }

            internal float? TopClearance(int yaw)
            {
                return view.Decor.StumpSpotClearanceForTest(trunk, koaId, yaw, Below(TopUp()));
            }

            internal bool FarFromAll(int yaw, int[] others)
            {
                // DeltaAngle wraps, so 350 and 10 are 20 apart; an empty list passes.
                return others.All(other => Mathf.Abs(Mathf.DeltaAngle(yaw, other)) >= Apart);
            }

            internal bool ReachFits(int yaw, int span)
            {
                // Besides staying Apart from firstYaw, the ExtremeNearYaw result over the side clearances
                // must be at most -0.03.
                return FarFromAll(yaw, new[] { firstYaw }) && ExtremeNearYaw(side, yaw, 1f, true, span) <= -0.03f;
            }
        }
    }
}
