/*
 * Reads and edits an optional "goatTuning" record on a world's JSON. Values returns the stored
 * pair, or the defaults when there is no record. Apply checks an action, refuses one that is
 * malformed or would change nothing, and writes a record only when the result differs from the
 * defaults. When the result equals the defaults, Apply removes the record, so after Apply, Tuned
 * is true only for a non-default pair.
 */
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    /// <summary>
    /// Two knobs a steward turns to shorten time: concentrating foraging onto fewer goats
    /// (`birthMeals`) and making friendless goats go when hunger has been up for a while
    /// (`starvationSeconds`). The defaults stay the simulator's 200 and 120, so a land that
    /// never touches the knobs never stores a record.
    /// </summary>
    public static class GoatTuning
    {
        public const int DefaultBirthMeals = 200;
        public const int DefaultStarvationSeconds = 120;
        public const int MinBirthMeals = 1, MaxBirthMeals = 550;
        public const int MinStarvationSeconds = 10, MaxStarvationSeconds = 3600;

        /// <summary>The two knobs a land's stored JSON asks for, the defaults when it stores none.</summary>
        public static (int birth, int starvation) Values(JObject world)
        {
            // A null world and a world without the record both fall through to the defaults.
            var tuning = world?["goatTuning"] as JObject;
            // Apply always writes both members together, so a record it stored holds both integers
            // these casts read.
            return tuning == null
                ? (DefaultBirthMeals, DefaultStarvationSeconds)
                : ((int)tuning["birthMeals"], (int)tuning["starvationSeconds"]);
        }

        /// <summary>
        /// Whether `world` stores its own record rather than the simulator's defaults.
        /// </summary>
        public static bool Tuned(JObject world) => world?["goatTuning"] is JObject;

        // A present knob must be a whole number in its own range.
        static bool Whole(JToken token, int min, int max, out int value)
        {
            value = 0;
            // Only a JSON integer passes. A float such as 5.0 and a string such as "5" are refused
            // even when their value would be in range.
            if (token is not JValue jv || jv.Type != JTokenType.Integer) return false;
            // Reading the value as a long lets an out-of-int value such as 5000000000 fail the
            // range test instead of wrapping when narrowed.
            long n = (long)jv;
            if (n < min || n > max) return false;
            value = (int)n;
            return true;
        }

        /// <summary>
        /// Applies one goat-tuning action to `world`'s goatTuning record: set either knob,
        /// both, or reset to the defaults.
        /// Returns null on success, the refusal's name otherwise:
        /// "invalid-goat-tuning" for an action that names no member, combines a reset with
        /// a value, or names a value outside its range; "goat-tuning-unchanged" for one
        /// that asks for the values the world already has.
        /// </summary>
        public static string Apply(JObject world, JObject action)
        {
            var birthToken = action["birthMeals"];
            var starveToken = action["starvationSeconds"];
            var resetToken = action["reset"];
            int named = (birthToken == null ? 0 : 1) + (starveToken == null ? 0 : 1);

            if (resetToken != null)
            {
                // A reset must be the literal boolean true. false, "true", or a reset sent
                // together with either knob is refused.
                if (!(resetToken is JValue rv) || rv.Type != JTokenType.Boolean || !(bool)rv ||
                    named > 0) return "invalid-goat-tuning";
                // Resetting a world that already uses the defaults counts as no change.
                if (!Tuned(world)) return "goat-tuning-unchanged";
                world.Remove("goatTuning");
                return null;
            }
            if (named == 0) return "invalid-goat-tuning";

            // A knob the action does not name keeps the world's current value. For example, on an
            // untuned world, birthMeals 100 alone yields the pair (100, 120).
            var (birth, starve) = Values(world);
            int nb = birth, ns = starve;
            if (birthToken != null && !Whole(birthToken, MinBirthMeals, MaxBirthMeals, out nb))
                return "invalid-goat-tuning";
            if (starveToken != null && !Whole(starveToken, MinStarvationSeconds, MaxStarvationSeconds, out ns))
                return "invalid-goat-tuning";
            // Naming values equal to the current ones is refused, even when the action lists both
            // knobs.
            if (nb == birth && ns == starve) return "goat-tuning-unchanged";
            // Landing exactly on (200, 120) drops the record instead of storing the defaults,
            // which keeps untouched and reset lands alike.
            if (nb == DefaultBirthMeals && ns == DefaultStarvationSeconds) world.Remove("goatTuning");
            else world["goatTuning"] = new JObject { ["birthMeals"] = nb, ["starvationSeconds"] = ns };
            return null;
        }
    }
}
