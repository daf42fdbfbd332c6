/*
 * A goat as the voices see it: where its head is, whether it is gone, and how to move its mouth.
 */
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>A goat that can be heard.</summary>
    public interface IGoatCaller
    {
        /// <summary>Where the goat's head is, for placing its voice.</summary>
        Vector3 Head { get; }
        /// <summary>True once the goat's visual is destroyed.</summary>
        bool Gone { get; }
        /// <summary>Plays a mouth timeline (open, close pairs in seconds) at the pitch.</summary>
        void Speak(float[] mouth, float pitch);
    }
}
