/*
 * Plays the scene through simulated touches. The two gesture coroutines send a pair of finger
 * positions to TwoFingerGesture in the Began, Moved and Ended phases, with frame waits between
 * them. TwoPlantingsFromOneSlot taps hex A, a pouch slot, hex B and the slot again, then polls the
 * controller's jobs and the world's cell values until both plantings appear or the waits time out.
 * Every result goes through Check with a message that reports the observed state, and the scenario
 * ends early with yield break when a precondition fails.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
using Debug = UnityEngine.Debug;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Both fingers of a two-finger gesture at once, touch ids 1 and 2, in one phase.</summary>
        void TwoFingerGesture(Vector2 first, Vector2 second, TouchPhase phase)
        {
            var pressure = phase == TouchPhase.Ended ? 0f : 1f;
            QueueTouch(new UnityEngine.InputSystem.LowLevel.TouchState { touchId = 1, phase = phase, position = first, pressure = pressure });
            QueueTouch(new UnityEngine.InputSystem.LowLevel.TouchState { touchId = 2, phase = phase, position = second, pressure = pressure });
        }

        /// <summary>A two finger pan: both fingers go down either side of center, move together by move
        /// over the given steps, and lift.</summary>
        IEnumerator TwoFingerPan(Vector2 center, Vector2 halfSpread, Vector2 move, int steps)
        {
            TwoFingerGesture(center - halfSpread, center + halfSpread, TouchPhase.Began);
            // The two Frames after Began let the touch register before any movement arrives.
            yield return Frames(2);
            for (var i = 1; i <= steps; i++)
            {
                // Step i places the pair at center + move * i / steps, so the last step lands
                // exactly on center + move, the same point used for Ended. For example, move (100,
                // 0) with 4 steps gives offsets of 25, 50, 75 and 100.
                TwoFingerGesture(center + move * i / steps - halfSpread, center + move * i / steps + halfSpread, TouchPhase.Moved);
                yield return null;
            }

            TwoFingerGesture(center + move - halfSpread, center + move + halfSpread, TouchPhase.Ended);
            // The three frames after the lift let the end of the gesture settle before the caller
            // sends anything else.
            yield return Frames(3);
        }

        /// <summary>A two finger turn: the fingers sit opposite each other around center, their offset
        /// slides from startOffset to endOffset while it turns by turn over the given steps, and they lift.</summary>
        IEnumerator TwoFingers(Vector2 center, Vector2 startOffset, Vector2 endOffset, float turn, int steps)
        {
            TwoFingerGesture(center + startOffset, center - startOffset, TouchPhase.Began);
            yield return Frames(2);
            for (var i = 1; i <= steps; i++)
            {
                // The offset length is interpolated and the angle grows linearly. With turn = π/2
                // and 2 steps, step 1 rotates the half-way offset by π/4.
                var offset = Vector2.Lerp(startOffset, endOffset, (float)i / steps);
                var finger = turn * i / steps;
                // This is the standard 2D rotation by finger radians, as Mathf.Cos and Mathf.Sin
                // expect. Placing the fingers at center ± turned keeps them opposite each other.
                var turned = new Vector2(offset.x * Mathf.Cos(finger) - offset.y * Mathf.Sin(finger),
                    offset.x * Mathf.Sin(finger) + offset.y * Mathf.Cos(finger));
                TwoFingerGesture(center + turned, center - turned, TouchPhase.Moved);
                yield return null;
            }

            // The end offset rotated by the full turn equals the last loop step, so Ended repeats
            // the final Moved position.
            var end = new Vector2(endOffset.x * Mathf.Cos(turn) - endOffset.y * Mathf.Sin(turn),
                endOffset.x * Mathf.Sin(turn) + endOffset.y * Mathf.Cos(turn));
            TwoFingerGesture(center + end, center - end, TouchPhase.Ended);
            yield return Frames(3);
        }

        /// <summary>Two free hexes two hexes apart and one pouch slot with two seeds: the slot starts a
        /// planting on hex A, then after a tap on hex B the slot is tapped again, and both hexes must get
        /// the species with neither planting stopped.</summary>
        IEnumerator TwoPlantingsFromOneSlot(IReadOnlyCollection<Cell> used)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var camera = bootstrap.CameraController;
            // FirstOrDefault yields null when no slot has a species and at least two seeds, and
            // that case is handled just below.
            var slot = ViewModelNow().Pouch.FirstOrDefault(p => p.Species != null && p.Seeds >= 2);
            Check(slot != null, "a pouch slot with two seeds for two plantings");
            if (slot == null)
            {
                yield break;
            }

            var species = slot.Species;
            var slotText = $"Pouch {slot.Index + 1}";
            var ambient = AmbientAnimalSpots();
            // clear is the hex radius plus ClickRiseRatio and is passed to CanReach for each hex B
            // candidate.
            var clear = GroundBuilder.HexRadius(bootstrap.Site) + ClickRiseRatio;

            // Hex A and hex B, both free, two hexes apart.
            var eligible = EmptyPlantableCells(int.MaxValue, 0f).Where(c => !used.Contains(c) && ambient.All(s =>
                Vector2.Distance(new Vector2(c.x, c.z), s.Position) > AmbientAnimalClear)
                    && c.plantable).ToList();
            // -touchPairFirst: that hex is tried first as hex A.
            var first = LaunchArguments.Value("-touchPairFirst");
            if (first != null)
            {
                Debug.Log($"SelfTest: -touchPairFirst {first}: "
                    + (eligible.Any(c => c.index == first) ? "an eligible hex A, tried first"
                        : "not an eligible hex A, so not tried") + ".");
                // OrderBy is stable, so only the matching hex moves to the front. If no eligible
                // hex matches, the order stays unchanged.
                eligible = eligible.OrderBy(c => c.index == first ? 0 : 1).ToList();
            }
            // FirstWithGroup receives, for each candidate A, the other empty plantable cells that
            // are not in used and that CanReach allows. It returns the chosen A, its group and the
            // candidates that had no group.
            var (hexA, groupA, missingA) = FirstWithGroup(eligible, c => EmptyPlantableCells(int.MaxValue, 0f)
                .Where(o => o != c && !used.Contains(o) && CanReach(c, o, clear)).ToList(), 1);
            // At most eight hex indices with no partner are listed, followed by an ellipsis when
            // more exist.
            Debug.Log($"SelfTest: two plantings: hex A {hexA?.index ?? "none"} with {groupA.Count} free "
                + $"hex(es) two hexes away, after {missingA.Count} of {eligible.Count} eligible hex(es) A"
                + " with none" + (missingA.Count > 0
                    ? $": {string.Join(", ", missingA.Take(8))}" + (missingA.Count > 8 ? ", ..." : "") : "") + ".");
            Check(hexA != null, hexA != null ? $"found a free hex A and a free hex two hexes from it ({hexA.index}, {groupA.Count} choices)"
                : $"found a free hex A and a free hex two hexes from it (none of the map's {eligible.Count} eligible hexes A has a free hex two hexes away)");
            if (hexA is null)
            {
                yield break;
            }

            // Clearing the selection first lets the check below demand that the selection contains
            // exactly hex A.
            controller.Deselect();
            // The camera frames a point 4 units above the ground at hex A.
            camera.Frame(SiteFrame.ToUnity(hexA.x, bootstrap.GroundY(hexA.x, hexA.z) + 4f, hexA.z), WatchSeconds, 0.9f, 0f);
            yield return Frames(10);
            yield return new WaitForSecondsRealtime(0.5f);

            // Hex B is the group member closest to hex A in the x–z plane.
            var hexB = groupA.OrderBy(c => Vector2.Distance(new Vector2(c.x, c.z), new Vector2(hexA.x, hexA.z))).First();
            // This snapshot means only a handle created after this point can count as hex A's job.
            var before = new HashSet<JobHandle>(controller.Jobs.Handles);
            yield return QuickTap(ScreenOf(hexA));
            yield return Frames(5);
            Check(controller.Selection.Count == 1 && controller.Selection.Contains(hexA.index),
                $"a tap selects hex A ({hexA.index}; {string.Join(",", controller.Selection)})");

            yield return TapInterface(FrameCell($"frame-slot-{slot.Index}"), slotText);
            JobHandle? jobA = null;

            // The lambda assigns jobA while polling, so the handle that ends the wait stays
            // available afterwards.
            yield return WaitFor(() => (jobA = controller.Jobs.Handles
                .FirstOrDefault(h => !before.Contains(h) && h.Plants(species) && h.Items.Contains(hexA.index))) != null, 3f);
            Check(jobA != null, $"the pouch slot starts a planting on hex A ({slotText})");
            // Forcing a refresh makes the band and Stop checks read current interface state.
            hud.ForceRefresh();
            yield return Frames(3);
            // This check passes when no Stop button is shown and either the band is present or A's
            // job is missing or no longer running at server time.
            Check(FrameCell($"frame-slot-{slot.Index}-stop") == null && (BandOf($"frame-slot-{slot.Index}") != null
                || jobA is null || !jobA.RunningAt(controller.ServerNowMs)),
                $"while A's planting runs, the pouch slot shows its Cancel band and no Stop × ({slotText}; running {jobA?.RunningAt(controller.ServerNowMs)})");

            // Hex B is not tapped until the world reports a plantedCount above zero on hex A.
            yield return WaitFor(() => { var cell = Torlavex.Net.WorldCells.Hex(controller.World, hexA.index); return cell != null && cell.Value<int>("plantedCount") > 0; }, 3f);

            yield return new WaitForSecondsRealtime(0.5f);
            var tapB = ScreenOf(hexB);
            yield return QuickTap(tapB);
            yield return Frames(5);
            Check(controller.Selection.Contains(hexB.index), $"a tap on hex B selects it ({hexB.index}; {string.Join(",", controller.Selection)}; {WorldTapDiagnostics(tapB)})");

            // When a band covers the slot, the tap lands above the band instead of on the slot.
            if (BandOf($"frame-slot-{slot.Index}") != null)
            {
                yield return TapAboveBand($"frame-slot-{slot.Index}", $"{slotText} again, above its band");
            }
            else
            {
                yield return TapInterface(FrameCell($"frame-slot-{slot.Index}"), $"{slotText} again");
            }

            JobHandle? jobB = null;
            // This lookup has no snapshot filter, so any handle for hex B with the species counts.
            yield return WaitFor(() => (jobB = controller.Jobs.Handles
                .FirstOrDefault(h => h.Plants(species) && h.Items.Contains(hexB.index))) != null, 3f);

            // The message reports whether B's handle is missing, the same object as A's, or a
            // separate job.
            Check(jobA != null && !jobA.CancelledAtMs.HasValue && jobB != null && !jobB.CancelledAtMs.HasValue,
                $"hex A, the slot, hex B, the slot: both plantings run, and the second tap on the slot stops neither "
                + $"({slotText}; A stopped {jobA?.CancelledAtMs.HasValue ?? false}; "
                + $"B {(jobB is null ? "not started" : jobB == jobA ? "joined A's walk" : "started")}, stopped {jobB?.CancelledAtMs.HasValue ?? false})");

            // Both hexes get up to 20 seconds to show the species before the final check.
            yield return WaitFor(() => Planted(hexA, species) && Planted(hexB, species), 20f);
            Check(Planted(hexA, species) && Planted(hexB, species) && jobA?.CancelledAtMs is null && jobB?.CancelledAtMs is null,
                $"both hexes get the species, and neither planting stopped ({species}; A planted {Planted(hexA, species)}, B planted {Planted(hexB, species)})");
            // The scenario ends with nothing selected.
            controller.Deselect();

            // Hex B lies two hexes from hex A, clear of the ambient animals by the clearance.
            bool CanReach(Cell a, Cell b, float clearance) =>
                HexSelection.Brush(a, 2, bootstrap.Site).Contains(b) && !HexSelection.Brush(a, 1, bootstrap.Site).Contains(b)
                && ambient.All(s => Vector2.Distance(new Vector2(b.x, b.z), s.Position) > clearance);
        }
    }
}
