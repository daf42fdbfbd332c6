/*
 * Coroutine checks that drive the running game through the shared bootstrap object, record each
 * result with Check and wait a few frames after each change so the UI has been laid out before it
 * is read. The graph check walks two tabs, checking overflow and saving a sized capture for each.
 * The Escape check swaps every shortcut's action for a recorder, presses Escape while a probe
 * opens or closes a dialog, and then puts the original actions back. The hour-control opener fills
 * the hourSlider and hourFreeze fields for a later test. The queue opener extends the Dev tree and
 * waits for the queue limit to rise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        VisualElement hourFreeze;

        /// <summary>
        /// Checks the graph card in a narrow window. The card must take its narrow
        /// layout, and every tab must fit, also with the card scrolled to the node controls.
        /// </summary>
        IEnumerator NarrowGraphs(Hud hud)
        {
            // in a narrow window the card takes its narrow layout
            yield return Frames(8);
            // The width in the message is formatted from a nullable float, so a missing card
            // prints an empty width instead of throwing.
            Check(hud.GraphCardForTest != null && hud.GraphCardForTest.ClassListContains("gr-narrow"),
                string.Format("a narrow window gives the narrow graph card ({0:0} points wide)",
                    hud.GraphCardForTest?.layout.width));
            foreach (var type in new[] { "overview", "grasses" })
            {
                yield return ChooseType(hud, type);
                // The layout height is NaN until the card's first layout pass, so this waits up to
                // 15 seconds for a real height before measuring overflow.
                yield return WaitFor(() => hud.GraphCardForTest != null && !float.IsNaN(hud.GraphCardForTest.layout.height)
                    && hud.GraphCardForTest.layout.height > 1f, 15f);
                yield return CheckGraphOverflow("narrow, tab " + type);
                // and with the axis scrolled under the per-node controls, where the overlap is
                hud.SeedBankScroll?.ScrollTo(hud.GraphControlForTest("graph-type"));
                yield return Frames(6);
                SaveSized("graphs-narrow-" + type);
            }
        }

        /// <summary>
        /// One Escape press runs exactly one shortcut, also when that shortcut opens
        /// or closes a dialog in the frame of the press.
        /// </summary>
        IEnumerator OnePressOneRun(SiteData.Cell hex)
        {
            Hud hud = bootstrap.Interface;
            var c = bootstrap.Controller;
            var runs = new List<string>();
            // Each binding is paired with its original action so that the actions can be restored
            // at the end; bindings without an action are left alone.
            var bindings = c.Shortcuts.Bindings.Where(b => b.Run != null).Select(b => (b, run: b.Run)).ToList();
            foreach (var (b, _) in bindings)
            {
                var binding = b;
                // Each recorder adds its binding's label to runs, so the count of runs is the
                // number of shortcuts one press fired.
                Action<bool> run = _ => runs.Add(binding.Label);
                binding.Run = run;
            }
            var probe = bootstrap.gameObject.AddComponent<KeyContextProbe>();
            probe.Key = Key.Escape;

            hud.CloseDialogsForTest();
            // One hex is selected before the presses, and the selection is cleared at the end.
            c.ApplySelection(new[] { hex.index }, SiteController.SelectOp.Replace);
            yield return Frames(3);

            // a dialog opens in the frame of the press
            runs.Clear();
            // The check passes only if the probe reports that it switched and exactly one label
            // was recorded.
            probe.Switch = () => hud.OpenSettingsForTest();
            yield return Press(Key.Escape);
            Check(probe.Switched && runs.Count == 1,
                string.Format("one Esc runs one shortcut when a dialog opens in its frame ({0}: {1})",
                    probe.Switched, string.Join(", ", runs)));
            yield return Frames(3);
            Check(hud.DialogOpen, "the dialog that opened in the Esc frame stays open");
            // If the dialog did not stay open, it is reopened so the closing case still has a
            // dialog to close.
            if (!hud.DialogOpen) { hud.OpenSettingsForTest(); yield return Frames(3); }

            // closes
            runs.Clear(); probe.Switched = false;
            probe.Switch = () => hud.CloseDialogsForTest();
            yield return Press(Key.Escape);
            Check(probe.Switched && runs.Count == 1,
                string.Format("one Esc runs one shortcut when the dialog closes in its frame ({0}: {1})",
                    probe.Switched, string.Join(", ", runs)));

            // Restores the original actions saved in bindings and removes the probe, so later
            // tests see the real shortcuts.
            foreach (var (b, run) in bindings) b.Run = run;
            Destroy(probe);
            hud.CloseDialogsForTest();
            c.ClearSelection();
            yield return Frames(3);
        }

        /// <summary>
        /// Opens the time-of-day and weather controls — on a phone through Dev › Graphics,
        /// otherwise through the Graphics pull-out of the Dev panel — and keeps the hour
        /// slider and the freeze toggle for the descent test.
        /// </summary>
        IEnumerator OpenHourControls()
        {
            var hud = bootstrap.Interface;
            if (playTouch)
            {
                hud.PhoneCaptureReset();
                hud.ForceRefresh();
                yield return Frames(3);
                yield return OpenGraphicsPanelFromDev();
                Check(hud.GraphicsPanelShown, "Dev › Graphics › Time of day and weather opens the panel");
                hourSlider = hud.TimeOfDaySlider;
                hourFreeze = FrameCell("frame-freeze-cycle");
                // The phone path ends here and never reaches the Dev panel path below.
                yield break;
            }

            hud.DevPanelOpen = true;
            hud.ForceRefresh();
            yield return Frames(3);
            yield return HourClick(Find(e => e is Button && e.ClassListContains("graphics-toggle")),
                "▶ Graphics");
            hud.ForceRefresh();
            // A realtime wait ignores Time.timeScale, so it still elapses if game time is scaled
            // or paused.
            yield return new WaitForSecondsRealtime(CloseLookDown);
            Check(hud.GraphicsPanelOpen, "Dev › Graphics opens the pull-out");
            // take the pair from the pull-out itself
            hourSlider = hud.GraphicsPanelElement?.Q(className: "graphics-time")?.Q<Slider>(className: "dev-slider");
            // The freeze toggle is found as the Toggle beside the label whose text starts with the
            // freeze caption.
            hourFreeze = hud.GraphicsPanelElement
                ?.Query<Label>().Where(l => l.text.StartsWith("Freeze day/night cycle")).First()
                ?.parent?.Q<Toggle>();
        }

        /// <summary>
        /// Makes the queue roomy: puts the queue skills into the Dev tree, remembering
        /// the tree as it was the first time, and waits until the queue limit goes
        /// above the roomy size.
        /// </summary>
        IEnumerator OpenRoomyQueue()
        {
            // When the queue is already roomy, nothing changes and no earlier tree is recorded.
            if (QueueRoomy()) yield break;
            var before = ProgressionState.Current;
            // ??= keeps only the first recorded tree and enforce flag, so a repeated call never
            // overwrites the original state.
            machineGatesBefore ??= (before?.DevNodes, before?.DevEnforce == true);
            // The request is the currently active nodes plus the queue nodes, with duplicates
            // removed by ordinal comparison.
            var nodes = Progression.ActiveNodes(before, ProgressionState.Config,
                    before?.On ?? false, null)
                .Concat(RoomyQueueNodes).Distinct(StringComparer.Ordinal).ToList();
            var (ok, _, error) = ProgressionState.SetDev(nodes, false);
            Check(ok, "the Dev tree takes the queue skills, Small Team to Work Plan (" + (error ?? "sent") + ")");
            // The limit must rise strictly above RoomyQueue within 10 seconds; equal to RoomyQueue
            // is not enough.
            yield return WaitFor(() => bootstrap.Controller.QueueLimit > RoomyQueue, 10f);
            Check(bootstrap.Controller.QueueLimit > RoomyQueue,
                string.Format("with the queue skills in the Dev tree, the queue holds {0} hexes (limit {1})",
                    RoomyQueue, World == null ? (long?)null : bootstrap.Controller.QueueLimit));
            yield return Frames(HudJobsStopAsksAbove);
        }
    }
}
