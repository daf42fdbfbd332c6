/*
 * Reads numbered flags out of a JSON world record, finds free numbers and the flag standing on a
 * hex, builds place and remove move objects, and applies such a move by rewriting the record's
 * flags array. Of is the only reader. NextFree, On and Apply all work on the sorted list it
 * returns, and Apply always re-reads through Of before changing anything. Place and Remove write
 * the same "type", "n" and "cell" keys that Apply and NumberOf read back, so a move built here can
 * be passed straight to Apply.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play {

    /// Where a plan's flags live in the world: the "flags" array on the world
    /// record.
    ///
    /// Each flag stands on one hex, named by its cell, and carries a number of
    /// 1 to 10 that sets its place in the flags list. A hex holds at most one
    /// flag, and a number is held by at most one flag.
    ///
    /// Only the place and remove moves are predicted; any other move type is
    /// reported as not predicted.
    public static class PlanFlags {

        /// The highest number a flag can carry.
        public const int Max = 10;

        /// The world field the flags are read from and written to.
        public const string Field = "flags";

        /// The move types the plan writes.
        public const string PlaceType = "flag.place";

        public const string RemoveType = "flag.remove";

        /// One flag: a number from 1 to 10 on a hex cell.
        public readonly struct Flag : IEquatable<Flag> {
            public readonly int n;
            /// The cell's name.
            public readonly string cell;

            public Flag(int n, string cell) {
                this.n = n;
                this.cell = cell;
            }

            /// <summary>
            /// Two flags are equal only when both number and cell match, so the same number on
            /// another hex is a different flag.
            /// </summary>
            public bool Equals(Flag other) => n == other.n && cell == other.cell;
            public override bool Equals(object obj) => obj is Flag flag && Equals(flag);
            public override int GetHashCode() => n * 397 ^ (cell != null ? cell.GetHashCode() : 0);
            public override string ToString() => n + "@" + cell;
        }

        /// The flags a world record holds, sorted by number. A world without
        /// the field, or whose field is not an array, has none. An entry
        /// without a valid number or a string cell, or repeating a flag
        /// number, is skipped.
        public static List<Flag> Of(JObject world) {
            var flags = new List<Flag>();
            if (!(world?[Field] is JArray items))
                return flags;
            // Bit n of this mask records that number n has already been read. Numbers are 1..10
            // here, so bits 1 to 10 of an int are enough. The first entry with a given number wins
            // and later repeats are dropped: [3@a, 3@b] yields only 3@a.
            int taken = 0;
            foreach (JToken token in items) {
                if (!(token is JObject item))
                    continue;
                int? n = NumberOf(item["n"]);
                if (n == null)
                    continue;
                if (!(item["cell"] is JToken cellToken && cellToken.Type == JTokenType.String))
                    continue;
                if ((taken & (1 << n.Value)) != 0)
                    continue;
                taken |= 1 << n.Value;
                flags.Add(new Flag(n.Value, (string)item["cell"]));
            }
            // The list is sorted after filtering, so the result is in number order whatever order
            // the array held.
            flags.Sort((a, b) => a.n.CompareTo(b.n));
            return flags;
        }

        /// The lowest flag number no flag in the list holds, or 0 when all ten
        /// are taken.
        public static int NextFree(IReadOnlyList<Flag> flags) {
            // Numbers are scanned upward and the first one with no holder is returned: flags 1, 2
            // and 4 give 3, and an empty list gives 1.
            for (int n = 1; n <= Max; n++) {
                bool taken = false;
                foreach (Flag flag in flags)
                    if (flag.n == n) {
                        taken = true;
                        break;
                    }
                if (!taken)
                    return n;
            }
            return 0;
        }

        /// The flag standing on a hex, when there is one.
        public static Flag? On(IReadOnlyList<Flag> flags, string cell) {
            foreach (Flag flag in flags)
                if (flag.cell == cell)
                    return flag;
            return null;
        }

        /// A place move: flag `n` raised on `cell`.
        public static JObject Place(int n, string cell) => new JObject {
            ["type"] = PlaceType, ["n"] = n, ["cell"] = cell,
        };

        /// A remove move: flag `n` lifted out of the list.
        public static JObject Remove(int n) => new JObject {
            ["type"] = RemoveType, ["n"] = n,
        };

        /// Applies a plan move to the world's flags when it is one the planner
        /// predicts. A remove lifts the flag with the move's number out; a
        /// place puts the flag with the move's number on the move's cell,
        /// replacing where that number stood before. Returning a reason string
        /// rather than throwing lets the caller treat a bad predicted move as
        /// a plan that no longer matches the world, not a crash; null means
        /// the move was applied.
        ///
        /// A place on a cell that is not a hex, or on a hex another flag
        /// holds, is rejected. `isHex` answers whether a cell is a hex.
        public static string Apply(JObject world, JObject action, Func<string, bool> isHex) {
            // The move is applied to a freshly read list, so entries that Of skips are also
            // missing from the array written back at the end.
            var flags = Of(world);
            string type = (string)action["type"];
            int? n = NumberOf(action["n"]);
            if (type == RemoveType) {
                // No number, or a number no flag holds, has no flag to lift out.
                int gone = n ?? 0;
                if (flags.RemoveAll(flag => flag.n == gone) == 0)
                    return "no-flag";
            } else if (type == PlaceType) {
                if (n == null)
                    return "flag-number";
                // Only a JSON string counts as a cell, matching how Of reads cells. A number or a
                // missing cell reads as null and is rejected as no-hex before isHex is asked.
                string cell = action["cell"] is JToken cellToken && cellToken.Type == JTokenType.String ? (string)action["cell"] : null;
                if (cell == null || !isHex(cell))
                    return "no-hex";
                Flag? on = On(flags, cell);
                // A hex that already holds this same number is allowed, so placing flag 2 on the
                // hex it stands on rewrites the list unchanged. A different number on that hex is
                // refused.
                if (on is Flag there && there.n != n.Value)
                    return "hex-flagged";
                // Removing the old entry for n first moves the flag instead of duplicating it:
                // placing 3 on c when 3 stood on a leaves only 3@c.
                flags.RemoveAll(flag => flag.n == n.Value);
                flags.Add(new Flag(n.Value, cell));
                // Re-sorting keeps the written array in number order, because Add appended the
                // flag at the end.
                flags.Sort((a, b) => a.n.CompareTo(b.n));
            } else {
                return "not-predicted";
            }
            // This point is reached only after a move succeeded. Every rejection returned earlier
            // and left the world record untouched.
            var written = new JArray();
            foreach (Flag flag in flags)
                written.Add(new JObject { ["n"] = flag.n, ["cell"] = flag.cell });
            world[Field] = written;
            return null;
        }

        /// A flag number as the world file writes it: an integer in 1..10, or a
        /// float that is a whole number in that range. Null for anything else,
        /// so 2.5 or 10.5 reads as no number.
        private static int? NumberOf(JToken token) {
            if (token == null)
                return null;
            if (token.Type == JTokenType.Integer) {
                // The value is read as a long and range-checked before narrowing, so an integer
                // too large for int is rejected instead of wrapping into 1..10.
                long value = (long)token;
                return value < 1 || value > Max ? (int?)null : (int)value;
            }
            if (token.Type == JTokenType.Float) {
                double value = (double)token;
                // 3.0 becomes 3. The Floor comparison rejects any fractional part before the range
                // test.
                return value != Math.Floor(value) || value < 1 || value > Max ? (int?)null : (int)value;
            }
            return null;
        }
    }
}
