/*
 * Decides which pointing device the user is scrolling with from a stream of PointerSignal records.
 * Decide maps one signal to a device, or to None when the signal proves nothing. Feed keeps the
 * current answer in Device and reports a device only when a decisive signal differs from it. Stop
 * freezes the answer for good, since nothing clears Stopped.
 */
namespace Torlavex.CameraControl
{
    /// <summary>Which physical device the current scroll came from.</summary>
    public enum PointingDevice
    {
        /// No device decided; the bindings the scene started from stand.
        None,
        /// A precision pointing surface.
        Trackpad,
        /// A mouse wheel.
        Mouse,
        /// The Mac middle-button drag.
        MacMiddleDrag
    }

    /// <summary>The per-platform pointer-device signals, decoded.</summary>
    public enum SignalKind { MacScroll, Magnify, Rotate, WindowsWheel, MiddleButton }

    /// <summary>Identify the pointer device from the signals a platform can
    /// observe, and say when the answer changed.
    /// </summary>
    public sealed class ControlsDetector
    {
        /// A Windows wheel notch this soon after the pad last saw a finger
        /// is on the pad.
        public const double PadTouchingSeconds = 0.25;
        /// Past this age a Windows wheel notch belongs to the mouse.
        public const double PadQuietSeconds = 2.0;

        /// Seeded with the device the scene currently runs in; None defers to
        /// the first signal.
        public ControlsDetector(PointingDevice current = PointingDevice.None)
        {
            // Seeding with the device the scene already uses means a matching signal is not
            // reported as a change.
            Device = current;
        }

        /// The device the last decisive signal indicated.
        public PointingDevice Device { get; private set; }
        /// The signal that indicated it; empty until the first change.
        public string LastReason { get; private set; } = "";
        /// Whether detection has been stopped.
        public bool Stopped { get; private set; }

        /// The user picked a device: detection stops and never changes the
        /// answer again.
        public void Stop()
        {
            Stopped = true;
        }

        /// Read one signal, and name the new device when it differs from the
        /// last one; None when nothing changed or detection is stopped.
        public PointingDevice Feed(in PointerSignal signal)
        {
            // Checked before deciding, so after Stop no signal changes Device or LastReason.
            if (Stopped)
                return PointingDevice.None;
            var decided = Decide(in signal);
            // A None from Decide and a repeat of the current device both leave Device as it was.
            // The same device arriving twice in a row is therefore reported only once.
            if (decided == PointingDevice.None || decided == Device)
                return PointingDevice.None;
            Device = decided;
            LastReason = signal.ToString();
            return decided;
        }

        /// The device a single signal indicates; None when the signal is not
        /// decisive.
        public static PointingDevice Decide(in PointerSignal signal)
        {
            switch (signal.Kind)
            {
                case SignalKind.Magnify:
                case SignalKind.Rotate:
                    // Only the trackpad produces a native magnify or rotate
                    // event.
                    return PointingDevice.Trackpad;

                case SignalKind.MacScroll:
                    // MayBegin on a scroll counts as a trackpad straight away. Any other precise
                    // or phased scroll falls through to None and leaves the answer unchanged.
                    if (signal.Phase == ScrollPhase.MayBegin)
                        return PointingDevice.Trackpad;
                    // A phase-free, momentum-free, notched scroll is a wheel.
                    if (!signal.Precise && signal.Phase == ScrollPhase.None &&
                        signal.Momentum == ScrollPhase.None)
                        return PointingDevice.Mouse;
                    return PointingDevice.None;

                case SignalKind.WindowsWheel:
                    // A NaN age, which 'off' parses to, decides nothing. Otherwise an age of 0.1
                    // gives Trackpad, 1.0 gives None, and 3.0 or infinity gives Mouse. The
                    // boundary values 0.25 and 2.0 themselves are decisive.
                    if (double.IsNaN(signal.PadAge))
                        return PointingDevice.None;
                    if (signal.PadAge <= PadTouchingSeconds)
                        return PointingDevice.Trackpad;
                    if (signal.PadAge >= PadQuietSeconds)
                        return PointingDevice.Mouse;
                    // Inside the band the age decides nothing; defer.
                    return PointingDevice.None;

                // A middle-button press always reads as Mouse.
                case SignalKind.MiddleButton:
                    return PointingDevice.Mouse;

                default:
                    return PointingDevice.None;
            }
        }
    }
}
