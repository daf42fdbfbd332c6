/*
 * Contract for showing one SiteShots.Shot at a time. Show takes the shot with a ground-height
 * function, as SiteShots.Pose does, and Leave lets it go.
 */
using System;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// A numbered shot, watched: which one is showing, and how to show or
    /// leave it.
    /// </summary>
    public interface IShotView
    {
        /// <summary>What is showing now, or null.</summary>
        SiteShots.Shot Current { get; }

        /// <summary>Whether the pointer should not reach the world; may be null.</summary>
        Func<bool> PointerBlocked { get; set; }

        /// <summary>
        /// Raised when the shown shot changes, so listeners can read Current again.
        /// </summary>
        event Action Changed;

        /// <summary>Show a shot, standing where it says, with the ground handed in.</summary>
        void Show(SiteShots.Shot shot, Func<float, float, float> ground);

        /// <summary>Let go of the shot.</summary>
        void Leave();
    }
}
