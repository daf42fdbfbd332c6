/*
 * Decides from a goat's state and flags whether it may lie down, and gives per-goat timing from
 * its id hash.
 */
using Newtonsoft.Json.Linq;

namespace Torlavex.Live
{
    // Whether a goat may lie down: not while moving or blocked, not before its route departs,
    // and not after stopping for a meal unless it is on pasture.
    public static class GoatRest
    {
        public const float LieSeconds = 1.6f, RiseSeconds = .8f, RiseMovingSeconds = .3f;
        /// <summary>
        /// A route with no departedAt compares as false, so it does not prevent resting.
        /// </summary>
        public static bool Rests(JObject state, double now, bool moving, bool blocked, bool pasture)
            => !moving && !blocked && state != null
                && !(state["motion"] is JObject p && (double?)p["departedAt"] > now)
                && (pasture || (string)state["motionStopReason"] != "meal");
        // Per-goat choices derived from its id hash.
        public static bool LiesAtNight(uint hash) => hash % 10 < 7;
        /// <summary>
        /// Gives a delay from 4.00 to 12.99 seconds.
        /// </summary>
        public static float LieAfterSeconds(uint hash) => 4 + (hash / 7 % 900) / 100f;
    }
}
