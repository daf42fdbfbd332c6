/*
 * Holds app-wide ambient sound hooks as replaceable static delegates, each a no-op or pass-through
 * until the app assigns its own.
 */
using System;

namespace Torlavex.Live
{
    /// <summary>
    /// The world's ambient soundscape: the app installs its sound model in
    /// <see cref="Current"/>, and the site calls the hooks below.
    /// </summary>
    public static class Soundscape
    {
        public static ISoundscape Current;
        /// <summary>Readies the soundscape; nothing until the app sets it.</summary>
        public static Action Prepare = () => { };
        public static Action Silence = () => { };
        /// <summary>How loud the high-country layer is at an altitude, 0..1; full by default.</summary>
        public static Func<float, float> AltitudeFade = _ => 1f;
        /// <summary>
        /// By default a clip name passes through unchanged.
        /// </summary>
        public static Func<string, string> Label = clip => clip;
    }
}
