/*
 * Once per frame, Step drains the Mac plugin in batches of 256, sums pinch and rotation, and feeds
 * each event, plus mouse middle-button and Windows wheel signals, to the ControlsDetector, keeping
 * the newest device it reports. Step does nothing until Begin has run. Begin replaces the detector
 * every time but starts the native watchers and subscribes to quitting only once; End undoes that.
 * Results stay in the static properties until the next Step.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// The reading of the pointing devices between the game's input and the play it drives. On the
    /// Mac, pinch and rotation come from the native plugin (MacTrackpad.cs); every event is also
    /// fed to a detector that decides which pointing device the player is using.
    ///
    /// Step is called once per frame and takes every event that arrived since the previous frame
    /// into a pinch and a twist, so a burst of events in a single frame still reads in full.
    /// </summary>
    public static class PointingWatch
    {
        public static bool Begun { get; private set; }
        /// <summary>The summed magnification since the previous Step (0 when there was no pinch or no plugin).</summary>
        public static float Pinch { get; private set; }
        /// <summary>The rotation since the previous Step (0 when there was no rotation or no plugin).</summary>
        public static float Twist { get; private set; }
        /// <summary>The device the player switched to since the previous Step, when there was one.</summary>
        public static PointingDevice Switched { get; private set; }
        /// <summary>
        /// A default detector exists before Begin, so Stop and Detector never meet a null.
        /// </summary>
        public static ControlsDetector Detector { get; private set; } = new ControlsDetector(PointingDevice.None);

        public static void Begin(PointingDevice current, bool chosenByHand = false)
        {
            // Each Begin discards the previous detector. A device chosen by hand stops detection
            // straight away.
            Detector = new ControlsDetector(current);
            if (chosenByHand) Detector.Stop();
            // The guard keeps a repeat Begin from starting the watchers twice or adding a second
            // quitting handler.
            if (!Begun)
            {
                if (Application.platform == RuntimePlatform.OSXPlayer) MacTrackpad.Start();
                else if (Application.platform == RuntimePlatform.WindowsPlayer) WindowsTouchpad.Start();
                Application.quitting += End;
            }
            Begun = true;
        }
        /// <summary>Stops the device detection.</summary>
        public static void Stop() => Detector.Stop();

        /// <summary>
        /// Stops both platforms' watchers whatever the platform and unsubscribes, so a later Begin
        /// starts them again. The detector is kept.
        /// </summary>
        public static void End()
        {
            MacTrackpad.Stop();
            WindowsTouchpad.Stop();
            Application.quitting -= End;
            Begun = false;
        }

        /// <summary>
        /// Reused across calls. A read that fills all 256 slots means more may be waiting.
        /// </summary>
        private static readonly MacTrackpad.Event[] Buffer = new MacTrackpad.Event[256];
        /// <summary>
        /// Starts at −1, so the first Step counts as skipped unless it runs on frame 0.
        /// </summary>
        private static int steppedFrame = -1;

        /// <summary>
        /// True when a frame was skipped between this step and the previous one; the gestures
        /// read in that step are then stale and are dropped.
        /// </summary>
        public static bool SkippedFrames(int lastStepped, int frame) => frame != lastStepped + 1;

        /// <summary>
        /// Reads one frame's events: pinch and twist, and the device the newest event that named
        /// one came from (None when there was none).
        /// </summary>
        public static void Step()
        {
            // A second call in the same frame returns early and keeps that frame's results.
            if (!Begun || steppedFrame == Time.frameCount) return;
            // Checked before steppedFrame is updated, since it compares against the previous
            // step's frame.
            bool skipped = SkippedFrames(steppedFrame, Time.frameCount);
            steppedFrame = Time.frameCount;
            float pinch = 0f, twist = 0f;
            PointingDevice found = PointingDevice.None;
            int count;
            // Reads again whenever a batch came back full, so a burst larger than the buffer is
            // still drained this frame.
            do
            {
                count = MacTrackpad.Read(Buffer);
                PointingDevice last = Take(Buffer, count, Detector, ref pinch, ref twist);
                if (last != PointingDevice.None) found = last;
            } while (count == Buffer.Length);
            // Mouse signals are fed after the plugin events, so a device they name takes
            // precedence in found.
            var mouse = Mouse.current;
            if (mouse != null)
            {
                double seconds = Time.realtimeSinceStartupAsDouble;
                if (mouse.middleButton.wasPressedThisFrame)
                    Note(Detector.Feed(PointerSignal.MiddleButton(seconds)), ref found);
                // The wheel is checked only on the Windows player, and only when the scroll is
                // non-zero.
                if (Application.platform == RuntimePlatform.WindowsPlayer
                    && mouse.scroll.ReadValue() != Vector2.zero)
                    Note(Detector.Feed(PointerSignal.WindowsWheel(WindowsTouchpad.PadAge, seconds)), ref found);
            }
            // After skipped frames only the gestures are dropped. The events were still read and
            // fed to the detector, so a device switch is still reported.
            Pinch = skipped ? 0f : pinch;
            Twist = skipped ? 0f : twist;
            // Set to None on any Step with no switch, so it holds a value for one frame only.
            Switched = found;
            if (found != PointingDevice.None)
                Debug.Log($"Controls detection: {found} ({Detector.LastReason}).");
        }

        /// <summary>
        /// Keeps the latest device that is not None, so a later event that names none does not
        /// erase an earlier find.
        /// </summary>
        private static void Note(PointingDevice found, ref PointingDevice switched)
        {
            if (found != PointingDevice.None) switched = found;
        }

        /// <summary>
        /// Lays one batch of events out on a detector: pinches and twists are added in, and each
        /// event that makes a signal is fed to the detector. Returns the newest device it named.
        /// </summary>
        public static PointingDevice Take(MacTrackpad.Event[] events, int count,
            ControlsDetector detector, ref float pinch, ref float twist)
        {
            // Events that PointerSignal.FromMac rejects are skipped entirely, including their
            // pinch or rotation amounts. count must not exceed the array's length.
            var switched = PointingDevice.None;
            for (int i = 0; i < count; i++)
            {
                if (!PointerSignal.FromMac(in events[i], out PointerSignal signal)) continue;
                if (events[i].Kind == MacTrackpad.KindMagnify) pinch += events[i].Amount;
                else if (events[i].Kind == MacTrackpad.KindRotate) twist += events[i].Amount;
                Note(detector.Feed(in signal), ref switched);
            }
            return switched;
        }
    }
}
