/*
 * The phase of a native Mac scroll, magnify or rotate event, with the values of the macOS event
 * phase the plugin passes through as an int. Windows scrolls carry None.
 */
namespace Torlavex.CameraControl
{
    /// <summary>
    /// A gesture's phase; None for an event without one (a wheel notch).
    /// </summary>
    public enum ScrollPhase
    {
        None = 0,
        Began = 1 << 0,
        Stationary = 1 << 1,
        Changed = 1 << 2,
        Ended = 1 << 3,
        Cancelled = 1 << 4,
        MayBegin = 1 << 5,
    }
}
