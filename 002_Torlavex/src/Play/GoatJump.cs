/*
 * Decides, for each goat and day, whether that goat jumps, and whether the fences refuse a hop on
 * a route. Day turns server time into a day number and that day's start, using the world's
 * calendar when it has one and counting fixed activity periods otherwise. IsJumpDay feeds the goat
 * id and the day number into Draws under this stream, so the same seed, goat and day always give
 * the same answer. HopBlocked reads cell ids from the route's path and asks the fence index about
 * them.
 */
using Newtonsoft.Json.Linq;
using System.Globalization;
using Torlavex.Live;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>
    /// A goat's jump: the daily roll that decides whether a goat jumps, the day that
    /// roll belongs to, and whether a jumping route's hop is refused by the fences.
    /// </summary>
    public static class GoatJump
    {
        /// <summary>
        /// Draws.At's stream for the jump roll.
        /// </summary>
        public const string Stream = "goat-jump";

        /// <summary>
        /// The key a route carries when it is a jump.
        /// </summary>
        public const string Reason = "jump";

        /// <summary>
        /// The name the jump chance travels under, in basis points.
        /// </summary>
        public const string Constant = "goats.jumpChanceBp";

        const double BasisPoints = 10000d;
        /// <summary>
        /// 1,200,000 ms is twenty minutes, so a world with no calendar counts a new day every
        /// twenty minutes of server time.
        /// </summary>
        const long ActivityPeriodMs = 1200000L;

        /// <summary>Floor division — .NET's `/` truncates, which differs below zero.</summary>
        static long FloorDiv(long a, long b)
        {
            long q = a / b;
            // Steps the truncated quotient down only when the division leaves a remainder and the
            // signs differ. For example, a = -1 and b = 1,200,000 give q = 0, so the result is -1.
            return a % b != 0 && (a < 0) != (b < 0) ? q - 1 : q;
        }

        /// <summary>
        /// The world's day containing server time `now`, and the time that day begins.
        /// A world without a calendar counts whole activity periods since the epoch.
        /// </summary>
        public static (long day, long dayMs) Day(JToken world, long now)
        {
            if (Calendar.Of(world) is Calendar.Field field)
            {
                long day = Calendar.At(field, now).Day;
                return (day, Calendar.DayStartMs(field, day));
            }
            // For example, now = 2,500,000 gives day 2, starting at 2,400,000. Times before the
            // epoch fall into negative days instead of being folded into day 0.
            long plain = FloorDiv(now, ActivityPeriodMs);
            return (plain, plain * ActivityPeriodMs);
        }

        /// <summary>
        /// Whether this goat jumps on this day, the roll through Draws — id@day against
        /// the stream seed, compared with `chanceBp`.
        /// </summary>
        public static bool IsJumpDay(uint seed, string goatId, long day, double chanceBp) =>
            chanceBp > 0 && System.Math.Floor(Draws.At(seed, Stream, goatId + "@" + day.ToString(CultureInfo.InvariantCulture), 0) * BasisPoints) < chanceBp;

        /// <summary>
        /// Whether `route`'s step `hop` is refused by `fences`; an off-path index reads as
        /// no cell. `hop` 0 on a jump's own route checks the posts at BOTH ends.
        /// </summary>
        public static bool HopBlocked(JObject route, int hop, FenceMovementIndex fences)
        {
            var path = route["path"] as JArray;
            string from = At(path, hop), to = At(path, hop + 1);
            // Only the first hop of a route carrying the jump key skips Blocked and refuses just
            // when a post stands at either end, so a jump can cross a fence line but not land on
            // or leave a post. Every other hop, and every hop of a route without the key, goes
            // through Blocked.
            return route[Reason] != null && hop == 0
                ? fences.IsPost(from) || fences.IsPost(to)
                : fences.Blocked(from, to);
        }

        /// <summary>
        /// A missing path, a negative index or an index past the end all read as null. On the last
        /// hop, therefore, `to` is always null.
        /// </summary>
        static string At(JArray path, int i) => path == null || i < 0 || i >= path.Count ? null : (string)path[i];
    }
}
