/*
 * Phases of resting at a seat as fixed integers, with Idle as 0 and so the default.
 */
namespace Torlavex.CameraControl
{
    public enum RestPhase
    {
        Idle = 0,
        Settling = 1,
        Seated = 2,
        Rising = 3,
    }
}
