/*
 * The small set of motion kinds CharacterTransitionCurve.ClassifyMotion sorts motion ids into.
 * Idle is the default, so a fade that has not started yet reads as coming from standing still.
 */
namespace Torlavex.Character
{
    /// <summary>
    /// What kind of motion a clip is: standing, sitting, walking, running, jumping, or any other
    /// held work pose.
    /// </summary>
    public enum CharacterMotionKind
    {
        Idle,
        Sit,
        Walk,
        Run,
        Jump,
        Work,
    }
}
