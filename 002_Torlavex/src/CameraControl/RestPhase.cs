/*
 * Phases of resting at a seat as fixed integers, with Idle as 0 and so the default. RestSit names
 * the same phases Away (walking about), Arriving, Seated and Standing.
 */
namespace Torlavex.CameraControl
{
    public enum RestPhase
    {
        Idle = 0,
        Settling = 1,
        Seated = 2,
        Rising = 3,
        Away = Idle,
        Walking = Idle,
        Arriving = Settling,
        Standing = Rising,
        StandingUp = Rising,
    }
}
