/*
 * Reads the revision and next ecology time from a world object, putting -1 in place of either one
 * that is absent.
 */
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// <summary>
    /// A world's state as two numbers: its revision and when its next ecology
    /// step is due. A missing number is absent, never zero, and reads as -1.
    /// </summary>
    public static class WorldStamp
    {
        /// <summary>The stamp of a world that carries neither number.</summary>
        public static readonly (long revision, long nextEcologyAt) None = (-1, -1);

        /// <summary>
        /// The stamp a wire world object carries. Missing fields are fine, a
        /// garbled number is not: <c>(long?)</c> throws on a non-numeric value.
        /// </summary>
        public static (long revision, long nextEcologyAt) Of(JObject world)
        {
            // A null world, a missing field or a JSON null all fall back to -1, so a world with
            // neither field compares equal to None.
            var revision = (long?)world?["revision"] ?? -1;
            return (revision, (long?)world?["nextEcologyAt"] ?? -1);
        }
    }
}
