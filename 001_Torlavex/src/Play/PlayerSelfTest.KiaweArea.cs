/*
 * Sets up the player self-test on a live site through nested helpers that share the site
 * controller, the world view and the test area. A typical step submits or triggers an action,
 * waits for the world to settle through Settle or WaitFor, then reads the live world back to confirm
 * what happened. Area holds queries that read back residents, free trunks and cells, plus camera
 * shots, pointer hovering and checks that an action is refused. The small wait classes each carry
 * the values their predicate reads, so a predicate can be handed to a waiter as a method. Looks
 * places a host decoration and its orchids, then grows and fells a stump, with each stage
 * depending on the one before it. Studio waits for pending session work to finish and frames the
 * camera on the ground.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class Area
        {
            public PlayerSelfTest test;
            public SiteController controller;
            public Torlavex.World.SiteData site;
            public Torlavex.UI.Hud hud;
            public Torlavex.Live.WorldView view;
            // The area's hex and the hexes round it.
            public SiteData.Cell cell;
            public List<SiteData.Cell> neighbors;

            JToken AreaHex() => WorldCells.Hex(controller.World, cell.index);
            // The decorations recorded in a hex, in stored order.
            JObject[] DecorIn(SiteData.Cell at) => Torlavex.Play.Decor.Items(WorldCells.Hex(controller.World, at.index)).ToArray();
            // The last decoration recorded in a hex.
            internal JObject LastDecor(SiteData.Cell at) => DecorIn(at).LastOrDefault();
            Vector2 ScreenPoint(Vector3 world) => test.bootstrap.CameraController.GetComponent<Camera>().WorldToScreenPoint(world);
            void LookAt(Vector3 subject, float back, float yaw) => test.AimAt(subject, back, CloseLookDown, yaw);
            // Waits until what was sent is answered.
            internal IEnumerator Settle() => test.Settle(15f);

            /// <summary>
            /// Returns the first resident of AreaHex() whose species is kiawe, or null when none
            /// matches. KiaweGone and KiaweGrowthWait rely on that null.
            /// </summary>
            internal JObject Kiawe()
                => SiteRules.Residents(AreaHex()).FirstOrDefault(p => (string)p["species"] == "kiawe");

            internal bool Empty() => !SiteRules.Residents(AreaHex()).Any();

            internal bool KiaweGone() => Kiawe() == null;

            /// <summary>
            /// Takes the first free trunk that FallenTrees reports for AreaHex() on this site at the
            /// rule time read from the world, or null when there is none.
            /// </summary>
            internal JObject FreeTrunk()
                => FallenTrees.FreeTrunks(AreaHex(), site.siteId, FallenTrees.RuleTime(controller.World)).FirstOrDefault();

            internal bool HasFreeTrunk() => FreeTrunk() != null;

            /// <summary>
            /// Two photographs of every orchid on a cell, one facing it from
            /// the middle and one from the side.
            /// </summary>
            internal IEnumerator OrchidShots(string name, SiteData.Cell at, Vector3 middle, IEnumerable<long> orchids)
            {
                // The middle point is converted to site coordinates once, so every heading is
                // measured in the same frame as each orchid's foot.
                var (middleX, middleZ) = SiteFrame.FromUnity(middle);
                foreach (long n in orchids)
                {
                    Vector3? found = view.Decor.FootOf(at.index, n);
                    // An orchid with no foot in the view is skipped without a photograph.
                    if (!found.HasValue) continue;
                    Vector3 foot = found.Value;
                    var (x, z) = SiteFrame.FromUnity(foot);
                    // Atan2 of the x offset over the z offset gives the yaw from the middle toward
                    // the orchid; an orchid 1 unit along x and 1 along z from the middle gives
                    // about 0.785 radians.
                    float heading = Mathf.Atan2(x - middleX, z - middleZ);
                    // If no entry on the cell has a matching n, item is null and the file name
                    // gets an empty segment, as in "name--front".
                    string item = (string)DecorIn(at).FirstOrDefault(i => (long?)i["n"] == n)?["item"];
                    yield return Shot(name + "-" + item + "-front", foot, ClickRiseRatio, heading);
                    // The second shot keeps the same subject and distance but turns the yaw by
                    // BoulderNear.
                    yield return Shot(name + "-" + item + "-beside", foot, ClickRiseRatio, heading + BoulderNear);
                }
            }

            internal SiteData.Cell CellAt(string index)
                => site.CellsByIndex.TryGetValue(index, out var found) ? found : null;

            /// <summary>
            /// A null infrastructure list passes, because a null count compared with zero is false.
            /// </summary>
            internal bool Clearable(SiteData.Cell c)
                => c != null && !ReferenceEquals(c, cell) && !neighbors.Contains(c) && SoilValue.BarePlantable(c) &&
                   !c.excluded && c.pasture == null && !(c.infrastructure?.Count > 0);

            /// <summary>
            /// Reads the live world hex rather than the site data, so cells planted or razed during
            /// the test are seen as they are now.
            /// </summary>
            internal bool Unoccupied(SiteData.Cell c)
                => !SiteRules.Residents(WorldCells.Hex(controller.World, c.index)).Any();

            internal bool Occupied(SiteData.Cell c) => !Unoccupied(c);

            internal IEnumerator Hover(Vector3 world)
            {
                Vector2 p = ScreenPoint(world);
                // Screen y grows upward, so requiring y above half the height keeps the point in
                // the upper half of the window.
                test.Check(p.x > 0f && p.x < Screen.width && p.y > Screen.height * 0.5f && p.y < Screen.height,
                    $"the spot is in the window, above the catalogue ({world} at {p})");
                yield return test.MoveMouse(p);
                // Six frames pass so the game can react to the new pointer position before the
                // caller goes on.
                yield return Frames(6);
            }

            /// <summary>
            /// A photograph of the subject from the given distance and yaw,
            /// taken only when captures are asked for and there is a window.
            /// </summary>
            internal IEnumerator Shot(string name, Vector3 subject, float back, float yaw = 0.4f)
            {
                // Nothing is shot unless captures were asked for on the command line and the run
                // is not in batch mode.
                if (!LaunchArguments.Has("-selfTestCaptures") || Application.isBatchMode)
                    yield break;
                // When decor mode is on, O is pressed before the shot and again after it, so the
                // mode is restored if each press toggles it.
                bool decor = controller.DecorMode;
                if (decor)
                    yield return test.Press(Key.O);
                // The six-second wait is in real time, so it is not affected by the game's time
                // scale.
                yield return new WaitForSecondsRealtime(6f);
                if (LaunchArguments.Has("-decorPhoneMaps"))
                    test.DecorPhoneMaps();
                LookAt(subject, back, yaw);
                // The pointer is parked 20 pixels in from the top-right corner, away from the
                // framed subject.
                yield return test.MoveMouse(new Vector2(Screen.width - 20f, Screen.height - 20f));
                // SwayMaskLayer is used here as a frame count.
                yield return Frames(SwayMaskLayer);
                yield return Capture(name);
                if (decor)
                    yield return test.Press(Key.O);
                yield return Frames(4);
            }

            internal IEnumerator Decor(bool on)
            {
                // Tab is pressed only when the editing state differs from the one wanted, so
                // repeated calls with the same value press it at most once.
                if (controller.DecorEditing == on)
                    yield break;
                yield return test.Press(Key.Tab);
                yield return Frames(4);
            }

            /// <summary>
            /// Submits an action that must be refused because the trunk
            /// already holds an item, and checks the refusal is worded.
            /// </summary>
            internal IEnumerator Refused(JObject action, string what)
            {
                // The sequence is sampled before submitting, so the wait ends on a new problem and
                // not on one already recorded.
                int before = controller.ProblemSequence;
                controller.Submit(action, null, false);
                yield return WaitFor(() => controller.ProblemSequence != before, 15f);
                // A null LastProblem counts as not refused, through the coalescing false.
                test.Check(controller.LastProblem?.Contains(GameText.Problem("trunk-holds-item")) ?? false,
                    what + " is refused in words (“" + controller.LastProblem + "”)");
                yield return Settle();
            }

            internal IEnumerator Capture(string name)
            {
                if (!LaunchArguments.Has("-selfTestCaptures") || Application.isBatchMode)
                    yield break;
                // The HUD is refreshed and three frames pass before saving, so the saved window
                // shows the current state.
                hud.ForceRefresh();
                yield return Frames(3);
                yield return test.SaveWindow(name);
            }
        }

        private sealed class KiawePotWait
        {
            public string kiaweId;
            public Looks looks;

            internal bool Posed()
                => looks.area.view.Decor.StumpPose("terracotta-pot", kiaweId, 0, null, false, 0).HasValue;
        }

        private sealed class GapTrunkWait
        {
            public string gapTrunk;
            public Area area;

            /// <summary>
            /// A null trunk id never counts as seated.
            /// </summary>
            internal bool Seated()
                => gapTrunk != null && StumpSeats.Find(gapTrunk, out StumpSeats.Seat seat);
        }

        private sealed class KiaweGrowthWait
        {
            public int next;
            public GapTrunkWait trunk;

            internal bool Reached() => (int?)trunk.area.Kiawe()?["growth"] >= next;
        }

        /// <summary>
        /// Decorations placed for a look: a host item, orchids on it, and a
        /// stump grown and felled for them to sit on.
        /// </summary>
        private sealed class Looks
        {
            public long? placed;
            public string[] lookOrchids;
            public SiteData.Cell stumpHex;
            public string stumpSpecies;
            public List<SiteData.Cell> cleared;
            public Area area;

            internal IEnumerator Place(SiteData.Cell at, string item, JObject fields)
            {
                // placed is reset first, so a refusal or a failed landing leaves it null, and
                // HostLook stops on that.
                placed = null;
                var action = new JObject
                {
                    ["type"] = "decor.place", ["cell"] = at.index, ["item"] = item, ["palette"] = 0, ["yaw"] = 0,
                };
                // The caller's fields are merged over the defaults, so offsets or a host and spot
                // can be added, and palette or yaw can be replaced.
                action.Merge(fields);
                var result = area.controller.Submit(action, null, true);
                if (!result.Item1)
                {
                    Debug.Log("SelfTest: look: " + item + " refused, " + result.Item3 + ": " + action.ToString(Formatting.None));
                    yield break;
                }
                yield return area.Settle();
                JObject landed = area.LastDecor(at);
                // An accepted submit is not enough: the item read back from LastDecor(at) must match,
                // otherwise placed stays null.
                if ((string)landed?["item"] != item)
                {
                    Debug.Log("SelfTest: look: " + item + " did not land on hex " + at.index + ": " + action.ToString(Formatting.None));
                    yield break;
                }
                placed = (long?)landed["n"];
            }

            internal IEnumerator PlaceOrchids(SiteData.Cell at, long host, int count)
            {
                // Orchid names come from lookOrchids in spot order, so count must not exceed its
                // length.
                for (int spot = 0; spot < count; spot++)
                    yield return Place(at, lookOrchids[spot], new JObject { ["host"] = host, ["spot"] = spot });
            }

            internal JObject FreeTrunk()
            {
                // With no stump cell there is no trunk, so HasFreeTrunk is false.
                if (stumpHex == null)
                    return null;
                return FallenTrees.FreeTrunks(WorldCells.Hex(area.controller.World, stumpHex.index),
                    area.site.siteId, FallenTrees.RuleTime(area.controller.World)).FirstOrDefault();
            }

            internal bool HasFreeTrunk() => FreeTrunk() != null;

            internal IEnumerator HostLook(SiteData.Cell bed, string hostItem, int x, int z, int count, float lookYaw, bool near)
            {
                yield return Place(bed, hostItem, new JObject { ["x"] = x, ["z"] = z });
                if (!placed.HasValue)
                    yield break;
                long hostN = placed.Value;
                yield return PlaceOrchids(bed, hostN, count);
                // If the view has no foot for the host, a point is built from the bed position
                // plus the offsets scaled by 0.01 at ground height; an x of 50 moves it 0.5 along
                // x.
                Vector3 foot = area.view.Decor.FootOf(bed.index, hostN)
                    ?? SiteFrame.ToUnity(bed.x + x * 0.01f, area.test.bootstrap.GroundY(bed.x, bed.z), bed.z + z * 0.01f);
                yield return area.Shot("decor-hosts-look-2-orchids-on-" + hostItem, foot + Vector3.up * CloseLookDown, 3f, lookYaw);
                if (near)
                    yield return area.Shot("decor-hosts-look-2b-orchids-on-" + hostItem + "-near", foot + Vector3.up * SwayCalmLevel, ClickRiseRatio, lookYaw);
            }

            /// <summary>
            /// True when every cleared cell has no residents; an empty list also gives true.
            /// </summary>
            internal bool AllCleared() => cleared.All(area.Unoccupied);

            /// <summary>
            /// Clears the cell, plants the first species it takes, grows it
            /// to its last stage and fells it, waiting for the free trunk.
            /// </summary>
            internal IEnumerator GrowStump(SiteData.Cell at, string[] speciesList)
            {
                // Looks the tree up again on each call, so it sees current growth, and it returns
                // null while stumpSpecies is unset.
                JObject planted() => SiteRules.Residents(WorldCells.Hex(area.controller.World, at.index))
                    .FirstOrDefault(p => (string)p["species"] == stumpSpecies);

                stumpHex = at;
                stumpSpecies = null;
                // Everything on the cell is razed first, leaving room for the planting.
                area.controller.Submit(new JObject { ["type"] = "raze", ["cell"] = at.index, ["target"] = "all" }, null, true);
                yield return area.Settle();
                // Species are tried in order, each after seeding four of it, and the first
                // accepted planting wins; if none is accepted, stumpSpecies stays null and growing
                // and felling are skipped.
                foreach (string species in speciesList)
                {
                    area.controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 4 });
                    yield return area.Settle();
                    var result = area.controller.Submit(new JObject
                    {
                        ["type"] = "plant", ["cell"] = at.index, ["species"] = species, ["placement"] = "centered",
                    }, null, true);
                    Debug.Log($"SelfTest: look: planting {species}: {result.Item1} {result.Item3}");
                    if (result.Item1)
                    {
                        stumpSpecies = species;
                        break;
                    }
                }
                yield return area.Settle();
                // Three grow steps take the tree through stages 2, 3 and 4, waiting up to ten
                // seconds for each stage before the next step.
                for (int stage = 2; stumpSpecies != null && stage <= 4; stage++)
                {
                    area.controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = at.index });
                    yield return area.Settle();
                    // stage is copied because the loop variable is shared, so each lambda keeps
                    // the stage of its own pass.
                    int next = stage;
                    yield return WaitFor(() => (int?)planted()?["growth"] >= next, 10f);
                }
                JObject tree = planted();
                // With no tree, nothing is felled and no trunk is waited for.
                if (tree == null)
                    yield break;
                // Razing by plantId fells only this tree; the wait then polls HasFreeTrunk for up
                // to 15 seconds.
                area.controller.Submit(new JObject { ["type"] = "raze", ["cell"] = at.index, ["plantId"] = (string)tree["id"] }, null, true);
                yield return WaitFor(HasFreeTrunk, 15f);
            }
        }

        private sealed class BigPotWait
        {
            public string bigId;
            public Looks looks;

            internal bool Posed()
                => looks.area.view.Decor.StumpPose("terracotta-pot", bigId, 0, null, false, 0).HasValue;
        }

        private sealed partial class Studio
        {
            public SiteController controller;
            public PlayerSelfTest owner;
            public SiteLighting lighting;
            public SiteData.Cell area;
            public List<(string, string, long)> galleryItems;
            public WorldView view;
            public DecorLights lights;
            public (Vector3, Vector3) restBeam;
            public bool touch;
            public Texture2D first;
            public Texture2D again;
            public Texture2D second;
            public Vector3 standing;

            /// <summary>
            /// Waits until the session has nothing pending, or the time runs out.
            /// </summary>
            internal IEnumerator WaitIdle(float seconds = 15f)
            {
                // The deadline uses real time, so a slowed or paused game does not stretch it.
                float until = Time.realtimeSinceStartup + seconds;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                    yield return null;
                // Two frames pass even when nothing was pending, so the caller always resumes on a
                // later frame.
                yield return Frames(2);
            }

            internal void FrameGround(float x, float z, float distance, float pitch, float yaw = 0.4f)
            {
                // The focus point sits half a unit above the ground height at x, z, converted to
                // Unity coordinates.
                owner.bootstrap.CameraController.Frame(
                    SiteFrame.ToUnity(x, owner.bootstrap.GroundY(x, z) + 0.5f, z), distance, pitch, yaw);
            }
        }
    }
}
