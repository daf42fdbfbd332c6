/*
 * Runs two self-test steps as coroutines that drive the game the way a player would. The raze step
 * works in order: it clicks the next kiawe to select it and computes the wood forecast from the
 * same catalog, world and filter inputs the HUD uses. It then checks that forecast against the
 * Raze button's line, parts and tooltip, presses Raze and its confirmation button, and waits for
 * wood to rise. The pair step clicks one cell, then Shift-clicks a chosen neighbour, or on touch
 * only taps the first cell.
 */
using System.Collections;
using System.Linq;
using Newtonsoft.Json;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class WoodFenceScope
        {
            /// Razes the next kiawe the way a player does: select it, read the forecast on the
            /// Raze button, confirm, and wait for the wood to arrive.
            internal IEnumerator RazeNextKiawe()
            {
                // The post-increment uses each kiawe once: the first call takes entry 0 and leaves
                // razed at 1, which the snapshot below relies on.
                var cell = kiawe[razed++];
                // Read before any input, so the later wait and log compare against the pre-raze
                // amount.
                var before = WoodNow();
                // Clearing first means the selection checked below comes from this click alone.
                controller.Deselect();
                yield return AimAndSettle(cell, OfflineStartSeconds);
                yield return test.Single(test.ScreenOf(cell));
                yield return Frames(5);
                // A wrong selection only logs and ends this step without a failed check, so the
                // caller can move on to the next kiawe.
                if (!controller.Selection.Contains(cell.index))
                {
                    Debug.Log($"SelfTest: the click on the kiawe in {cell.index} selected {string.Join(",", controller.Selection)}; next kiawe.");
                    yield break;
                }

                var step = WorldAnchors.StepTime(test.World);
                // The forecast is built for this single cell: Removed gives what razing it would
                // take, and Gain turns that into the expected wood and text.
                var gain = RazeConfirmationView.Gain(controller.Catalog, test.World,
                    RazeConfirmationView.Removed(controller.Catalog, test.World, new[] { cell }, null, false,
                        controller.RazeFilter, step),
                    WorldAnchors.StepTime(test.World), controller.ServerNowMs, controller.Site?.siteId);
                // This may time out after 5 seconds, and the check below then reports the
                // mismatch.
                yield return WaitFor(() => EffectWords(Verb.Raze) == gain?.Text, 5f);

                // HasValue is tested first, so gain.Value is read only when a forecast exists.
                test.Check(gain.HasValue && gain.Value.WoodAdded > 0L
                        && EffectWords(Verb.Raze) == gain?.Text
                        && EffectWords(Verb.Raze).StartsWith("+")
                        && EffectWords(Verb.Raze).Contains(" wood"),
                    $"the line in Raze names the kiawe's wood (\"{EffectWords(Verb.Raze)}\", forecast \"{gain?.Text}\")");

                var parts = hud.VerbEffectPartsForTest(Verb.Raze);
                // Without a forecast, want stays null, and FirstOrDefault on empty parts also
                // gives null.
                var want = gain.HasValue ? "+" + RazeGain.Short(gain.Value.WoodAdded) + " wood" : null;
                // A null from EffectPlacementProblem is shown as "inside" in the message.
                test.Check(parts.FirstOrDefault() == want && EffectPlacementProblem(Verb.Raze) == null
                        && hud.VerbButton(Verb.Raze)?.tooltip?.Contains(Tips.RazeGives(gain?.Text)) == true,
                    $"Raze shows the wood with its icon, inside the button and clear of the gear (parts \"{string.Join(", ", parts)}\", "
                    + $"want \"{want}\" first; {EffectPlacementProblem(Verb.Raze) ?? "inside"}; "
                    + $"hover \"{hud.VerbButton(Verb.Raze)?.tooltip?.Replace("\n", " / ")}\")");
                // Only the first raze is captured.
                if (razed == 1) yield return test.Snapshot("fcost-raze-line");

                yield return PressVerb(Verb.Raze, "Raze");
                var yes = hud.InterfaceRoot.Q<UnityEngine.UIElements.Button>("raze-ok");
                // Pressing Raze must leave a pending raze and a "raze-ok" button rather than
                // acting at once.
                test.Check(controller.PendingRaze != null && yes != null,
                    $"Raze asks before it razes the kiawe in {cell.index} (asks {controller.PendingRaze != null}, Yes button {yes != null})");
                if (yes != null) yield return ClickButton(yes);

                // No check here; whether wood rose within 20 seconds only reaches the log, with
                // the problem and job record when it did not.
                yield return WaitFor(() => WoodNow() > before, 20f);
                var job = controller.Jobs.Handles.LastOrDefault(j => j.Verb == JobVerb.Raze);
                Debug.Log($"SelfTest: razed the kiawe in {cell.index}: wood {Hud.ResourceText(before)} → {Hud.ResourceText(WoodNow())}"
                    + (WoodNow() > before
                        ? "."
                        : $" (problem {controller.LastProblem ?? "none"}; last raze job {job?.Record?.ToString(Formatting.None) ?? "none"})."));
            }

            /// Selects the first cell of the pair, then adds a neighbour with Shift held; on touch
            /// the first cell is tapped instead.
            internal IEnumerator SelectPair((SiteData.Cell, SiteData.Cell) place)
            {
                controller.Deselect();
                // Touch runs wait 70 seconds instead of OfflineStartSeconds.
                yield return AimAndSettle(place.Item1, touch ? 70f : OfflineStartSeconds);
                if (touch)
                {
                    yield return TapCell(place.Item1);
                    yield break;
                }
                yield return test.Single(test.ScreenOf(place.Item1));
                yield return Frames(HudJobsStopAsksAbove);

                // Neighbours are mapped by CellById and filtered by OpenAndClickable, and the
                // highest ScreenY wins; if none qualify, the pair's second cell is used.
                var second = place.Item1.neighbors.Select(CellById).Where(OpenAndClickable).OrderByDescending(ScreenY).FirstOrDefault()
                    ?? place.Item2;
                yield return test.WithKey(Key.LeftShift, test.Single(test.ScreenOf(second)));
                yield return Frames(5);
                // The covering-interface value helps tell a click swallowed by the HUD from a
                // rejected selection.
                Debug.Log($"SelfTest: selected {string.Join(",", controller.Selection)} for {place.Item1.index} and {second.index} "
                    + $"(at {test.ScreenOf(second)}, covered {hud.InterfaceAt(test.ScreenOf(second))}); Fence is {controller.FenceVerb}.");
            }

            internal IEnumerator TapCell(SiteData.Cell cell)
            {
                // Real-time wait, so the half second holds even when time scale is changed.
                yield return new WaitForSecondsRealtime(0.5f);
                yield return test.Tap(test.NextInterfaceTouch(), test.ScreenOf(cell));
                yield return Frames(5);
            }
        }
    }
}
