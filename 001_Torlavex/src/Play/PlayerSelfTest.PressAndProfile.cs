/*
 * Drives the simulation through queued Input System keyboard states and UI Toolkit elements, then
 * reads back camera heights and frame timings into fields and the log. Every step is a coroutine
 * that yields Frames or During windows, so input has frames to take effect before the next step
 * reads results. The held modifier, the keyboard device and the film request are shared state that
 * the methods read, and PressSpaceAndRead clears the film request after using it. Profiling turns
 * on marker timing and installs a phase timer, then restores and uninstalls them before logging.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using static Torlavex.World.SiteData;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        bool dialogSkipped;
        string spaceFilm;
        float spaceEyeRise;
        bool spaceSlow;
        string spaceWhy;

        // Waits for a selection, closes it, and waits for the queue to settle before the Plant tool test on a cell.
        private IEnumerator PreparePlantToolQueue(Cell cell)
        {
            SiteController controller = bootstrap.Controller;
            // A selection still empty after the wait skips the close, but the queue-idle wait
            // below still runs.
            yield return WaitFor(() => controller.Selection.Count > 0, 10f);
            if (controller.Selection.Count > 0)
            {
                if (playTouch)
                {
                    yield return TapSelectionClose();
                }
                else
                {
                    // Without touch, closing is a key press of RibbonPerfCount cast to Key.
                    yield return Press((Key)RibbonPerfCount);
                }
                yield return Frames(6);
            }
            yield return WaitQueueIdle("step 8, before the Plant tool on yard hex " + cell.index);
        }

        // A key, with the held modifier if there is one, pressed for two frames and then released, leaving the modifier held.
        private IEnumerator Press(Key key)
        {
            Keyboard keyboard = this.keyboard;
            // With LeftShift held, pressing A queues the state {A, LeftShift} and then
            // {LeftShift}, so the modifier never drops between presses.
            KeyboardState pressed = (!heldModifier.HasValue)
                ? new KeyboardState(key)
                : new KeyboardState(key, heldModifier.GetValueOrDefault());
            InputSystem.QueueStateEvent(keyboard, pressed);
            yield return Frames(2);
            KeyboardState released = heldModifier.HasValue
                ? new KeyboardState(heldModifier.GetValueOrDefault())
                : default(KeyboardState);
            InputSystem.QueueStateEvent(keyboard, released);
            yield return Frames(2);
        }

        // Presses the named row of the page; a row the page does not show just says so.
        private IEnumerator PressRow(string row, string what)
        {
            VisualElement t = InterfaceElementAny((VisualElement e) => e.name == row && SurfaceShown(e));
            if (t == null)
            {
                Debug.Log("SelfTest: surfaces: the page has no " + what + " row here; its dialog is not checked.");
                // The caller can read this flag to tell a skipped dialog from a checked one.
                dialogSkipped = true;
                yield break;
            }
            ScrollView scroll = t.GetFirstAncestorOfType<ScrollView>();
            if (scroll != null)
            {
                // Scrolling the nearest ScrollView first, with three frames for layout, gives
                // ScrollIntoView a settled position to work from.
                scroll.ScrollTo(t);
                yield return Frames(3);
            }
            yield return ScrollIntoView(t);
            // A null point means no on-screen point was found on the row even after both scrolls.
            Vector2? point = InterfaceClick.PointOn(t);
            if (!point.HasValue)
            {
                ScrollView scrollAgain = t.GetFirstAncestorOfType<ScrollView>();
                Rect bound = t.worldBound;
                string opening = string.Format("SelfTest: surfaces: {0} is not reachable after the scroll: its box {1}, the list's view ", what, bound);
                object[] details = new object[3];
                details[0] = scrollAgain?.contentViewport.worldBound;
                Vector2? offset;
                if (scrollAgain == null)
                {
                    offset = null;
                }
                else
                {
                    offset = scrollAgain.scrollOffset;
                }
                details[1] = offset;
                Rect window = bootstrap.Interface.InterfaceRoot.worldBound;
                details[2] = window;
                string message = opening + string.Format("{0}, offset {1}, window {2}.", details);
                // This is only a log: the press below is still attempted on the same element.
                Debug.Log(message);
            }
            yield return SurfacePress(t, what);
        }

        // Presses space, with the held keys, and reads how high the camera and its eye rose.
        private IEnumerator PressSpaceAndRead(params Key[] held)
        {
            CameraControl.SiteCameraController cam = bootstrap.CameraController;
            float start = cam.transform.position.y;
            float feetStart = float.NaN;
            float feetPeak = 0f;
            float eyePeak = 0f;
            CameraWindow window = new CameraWindow(0.5f);
            // Filming needs both a pending request and a capture directory, and the request is
            // cleared either way so it serves one jump only.
            FilmFrames frames = (spaceFilm != null && CaptureDirectory != null) ? new FilmFrames(this, CaptureDirectory, spaceFilm) : null;
            spaceFilm = null;
            frames?.Begin();
            // Space is added to the held keys so the jump starts with the modifiers already down.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(held.Append(Key.Space).ToArray()));
            bool released = false;
            yield return During(window, delegate
            {
                float y = cam.transform.position.y;
                if (float.IsNaN(feetStart))
                {
                    // Feet height is measured from the first sampled frame, while the eye rise is
                    // measured from the position before the key was queued.
                    feetStart = y;
                }
                if (y - feetStart > feetPeak)
                {
                    feetPeak = y - feetStart;
                }
                float num = cam.GetComponent<Camera>().transform.position.y - start;
                if (num > eyePeak)
                {
                    eyePeak = num;
                }
                // Space is let go as soon as any rise is seen, keeping the other held keys down,
                // so the jump reacts to a short tap rather than a long hold.
                if (!released && feetPeak > 0f)
                {
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(held));
                    released = true;
                }
            });
            // Every key is released once the window ends, whether or not a rise was seen.
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            spaceRise = feetPeak;
            spaceEyeRise = eyePeak;
            spaceSlow = window.TooSlow;
            spaceWhy = window.Why;
            // A second window with no per-frame check runs before filming stops.
            yield return During(new CameraWindow(0.9f), null);
            frames?.End();
        }

        /// ProfilePower's sums: each phase's and marker's ms over the frames counted.
        private sealed class PowerTotals
        {
            internal double[] phases, markerMs;
            internal int frames;
            internal (string name, double ms) PhaseRow(string name, int i) => (name, phases[i] / frames);
            internal (string name, double ms) MarkerRow(PerfMarker marker, int i) => (marker.Name, markerMs[i] / frames);
            // The rows of 0.05 ms a frame or more, slowest first, as "name 1.23".
            internal string Summary(IEnumerable<(string name, double ms)> rows) =>
                string.Join(", ", rows.Where(r => r.ms >= 0.05).OrderByDescending(r => r.ms).Select(r => System.FormattableString.Invariant($"{r.name} {r.ms:0.00}")));
        }

        // Times the frames for the given seconds and logs the ms a frame by subsystem and by marker.
        private IEnumerator ProfilePower(string state, float seconds)
        {
            PowerTotals acc = new PowerTotals();
            PhaseTimer phases = PhaseTimer.Install(true, null);
            // The previous timing switch is saved so it can be restored after the run.
            bool timing = PerfMarker.Timing;
            PerfMarker.Timing = true;
            IReadOnlyList<PerfMarker> markers = PerfMarker.All;
            acc.phases = new double[phases.Names.Count];
            acc.markerMs = new double[markers.Count];
            double[] frame = new double[phases.Names.Count];
            acc.frames = 0;
            yield return Frames(2);
            double stop = Time.realtimeSinceStartupAsDouble;
            // The start time is taken after two warm-up frames, so those frames are not counted.
            while (Time.realtimeSinceStartupAsDouble - stop < seconds)
            {
                // Yielding first means each pass reads the frame that has just finished.
                yield return null;
                // Per-phase times and marker times are summed across frames, and the frame count
                // goes with them into Summary.
                phases.TakeLastFrame(frame, 0);
                for (int j = 0; j < frame.Length; j++)
                {
                    acc.phases[j] += frame[j];
                }
                for (int i = 0; i < markers.Count; i++)
                {
                    acc.markerMs[i] += markers[i].LastFrameMs;
                }
                acc.frames++;
            }
            phases.Uninstall();
            PerfMarker.Timing = timing;
            // A zero or negative duration never enters the loop, so nothing is logged.
            if (acc.frames == 0)
            {
                yield break;
            }
            Debug.Log("Power test: " + state + ": ms a frame by subsystem: " + acc.Summary(phases.Names.Select(acc.PhaseRow)) + ".");
            Debug.Log("Power test: " + state + ": ms a frame by marker: " + acc.Summary(markers.Select(acc.MarkerRow)) + ".");
        }
    }
}
