/*
 * Three coroutines poll a condition through WaitFor with a timeout, then report the outcome.
 * WaitForSize only logs, while WaitQueueIdle and WaitStep always record a Check after the wait, so
 * a timeout shows up as a failed check.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.World;
using static Torlavex.UI.Hud;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        IEnumerator WaitForSize(VisualElement element, string what)
        {
            if (element == null) yield break;
            // Both sides must exceed one pixel, so an element with no laid-out size fails this
            // test.
            bool Sized() => element.resolvedStyle.width > 1f && element.resolvedStyle.height > 1f;
            // An element that already has its size returns at once without logging.
            if (Sized()) yield break;
            float sat = Time.realtimeSinceStartup;
            yield return WaitFor(Sized, 15f);
            Debug.Log($"SelfTest: {what} took its size after {Time.realtimeSinceStartup - sat:0.00} s ({(Sized() ? "sized" : "still no size")}).");
        }

        IEnumerator WaitQueueIdle(string what)
        {
            var controller = bootstrap.Controller;
            yield return WaitFor(() => !controller.Jobs.Handles.Any(handle => handle.RunningAt(controller.ServerNowMs)), 15f);
            // Lists every handle still running, so a failed check names what held the queue.
            string running = string.Join("; ", controller.Jobs.Handles
                .Where(handle => handle.RunningAt(controller.ServerNowMs))
                .Select(handle => $"{handle.Id} {handle.Verb} live {handle.Live}"));
            Check(!controller.Jobs.Handles.Any(handle => handle.RunningAt(controller.ServerNowMs)),
                $"{what}: the one-hex queue is free ({running})");
        }

        IEnumerator WaitStep(int step, string what, float seconds = 15f, bool exact = false,
            bool teach = false)
        {
            yield return WaitFor(() =>
            {
                var t = bootstrap.Controller.Tutorial;
                // With no tutorial both comparisons are false, so polling continues until the
                // timeout.
                return exact ? t?.Step == step : t?.Step >= step;
            }, seconds);
            var tutorial = bootstrap.Controller.Tutorial;
            int? at = tutorial?.Step;
            // When no step is known, the clock is asked about the requested step.
            string reached = tutorialClock?.Reached(at ?? step, tutorial != null && tutorial.Won);
            Check(exact ? at == step : at >= step, $"{what} (step {at}{reached})");
            yield return Frames(5);
            // The teaching checks use the step actually reached; otherwise the card gets three
            // seconds to close.
            yield return teach ? TeachChecks(at ?? step) : CloseTeachCard(what, 3f);
        }
    }
}
