/*
 * Where MotionFocusSpec points a character's head and eyes; MotionFocusSpec.ParseMode reads it
 * from a motion's focus name, and anything unknown looks at the camera.
 */
namespace Torlavex.Character
{
    /// <summary>
    /// The focus a motion's gaze is aimed at.
    /// </summary>
    public enum FocusMode
    {
        Camera,
        Forward,
        Hands,
        GroundAhead,
        WorldOffset,
    }
}
