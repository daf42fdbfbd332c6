/*
 * Turns successive world snapshots into per-pest event counts, and turns those counts into
 * message-log rows. Read compares each pest kind's counts with those from the previous call and
 * emits Meal, Trample and Break deltas. For goats, the meal delta is replaced by MatchMeals, which
 * pairs counted meals with player plants that goat walks had targeted and that have since vanished
 * or shrunk. KeepTargets records those walk targets at the end of each Read, so YourPlantsLost
 * always checks the targets taken from the previous snapshot. Report folds an event into an open
 * row per kind and event, or starts a new row, and Forget drops rows whose channel no longer
 * matches.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Net;

namespace Torlavex.Play
{
    // Pest events are read from successive world snapshots, and every message
    // goes to the debug channel.  A goat meal counts only when a player plant
    // that a goat was walking to is gone or has shrunk, and only when a
    // counted meal matches it.  The walk is never re-run here.
    public sealed class PestNews
    {
        public enum Event { Meal, Trample, Break }

        /// <summary>
        /// Unmatched plant losses and goat meals carried between reads, and how many reads each
        /// pool has waited without a new arrival of its own kind. MatchMeals empties a pool once
        /// its age passes MatchWorlds.
        /// </summary>
        int lostWaiting;
        int mealsWaiting;
        int lostAge;
        int mealsAge;

        /// <summary>
        /// A player plant that a goat was walking to, kept with the hex it was found on and its
        /// growth at that time, so a later snapshot can tell whether it was eaten or cut back.
        /// </summary>
        readonly struct Target
        {
            public readonly string Plant;
            public readonly string Hex;
            public readonly int Growth;

            public Target(string plant, string hex, int growth)
            {
                Plant = plant;
                Hex = hex;
                Growth = growth;
            }
        }

        /// <summary>
        /// The two dictionaries are swapped by KeepTargets on every read. targets is what
        /// YourPlantsLost checks. previousTargets holds the prior read's set only so that
        /// TargetsSeen counts a plant once while it stays a target.
        /// </summary>
        Dictionary<string, Target> targets = new Dictionary<string, Target>();
        Dictionary<string, Target> previousTargets = new Dictionary<string, Target>();

        /// <summary>
        /// One open row per pest kind and event, with the running count and the time the row was
        /// created. Report keeps extending it until that time is MessageSeconds old.
        /// </summary>
        readonly Dictionary<(PestKind, Event), (MessageLog.Entry entry, int count, float at)> open =
            new Dictionary<(PestKind, Event), (MessageLog.Entry, int, float)>();

        /// <summary>
        /// Diagnostic totals that only grow. MealWalks counts every living goat with a string meal
        /// on every read, so one long walk is counted again on each read.
        /// </summary>
        public int TargetsSeen { get; private set; }
        public int MealWalks { get; private set; }
        public int MealPlantsFound { get; private set; }
        public int TargetsLost { get; private set; }
        public int MealsMatched { get; private set; }

        /// <summary>
        /// Counts from the previous Read. This is null until the first call, which is why the first
        /// Read returns no events.
        /// </summary>
        Dictionary<PestKind, PestCounts> last;

        /// <summary>
        /// A loss or meal with no partner stays matchable for five quiet reads of its own kind; on
        /// the sixth quiet read it is dropped before matching.
        /// </summary>
        public const int MatchWorlds = 5;

        /// <summary>What happened in this snapshot: each kind and how many.
        /// The list is empty on the first read.  A goat meal is reported only
        /// once a lost player plant and a counted meal match.</summary>
        public List<(PestKind kind, Event what, int count)> Read(JObject world)
        {
            var events = new List<(PestKind, Event, int)>();
            var now = new Dictionary<PestKind, PestCounts>();
            // Every kind is read, even ones with no change, because the whole dictionary becomes
            // the baseline for the next call.
            foreach (var kind in PestKind.All) now[kind] = PestCounts.Read(world, kind);
            if (last != null)
            {
                foreach (var kind in PestKind.All)
                {
                    var before = last[kind];
                    var after = now[kind];
                    // A negative difference, such as counts going down between snapshots, is never
                    // reported, because only positive values pass the checks below.
                    int ate = after.Meals - before.Meals;
                    // Goats go through MatchMeals even when their delta is zero or negative, so
                    // the waiting pools still age and a loss seen now can pair with a meal counted
                    // on an earlier read.
                    if (kind == PestKind.Goats) ate = MatchMeals(ate, YourPlantsLost(world));
                    if (ate > 0) events.Add((kind, Event.Meal, ate));
                    // The pattern binds the difference and tests it against zero in one step.
                    if (after.Trampled - before.Trampled is int walked and > 0)
                        events.Add((kind, Event.Trample, walked));
                    if (after.Breaks - before.Breaks is int broken and > 0)
                        events.Add((kind, Event.Break, broken));
                }
            }
            // last is replaced first, so the next call compares against this snapshot. KeepTargets
            // must run after YourPlantsLost, because that method needs the targets recorded from
            // the previous snapshot.
            last = now;
            KeepTargets(world);
            return events;
        }

        /// <summary>Pair plant disappearances and counted meals across
        /// bounded waiting windows.  Either result may come first.</summary>
        int MatchMeals(int meals, int lost)
        {
            // Example: a read sees 1 lost plant and no meal, so lostWaiting is 1 and nothing
            // matches. Two reads later a meal of 2 arrives: mealsWaiting becomes 2, min(1, 2) = 1
            // is returned, and 1 meal is left waiting.
            if (lost > 0)
            {
                lostWaiting += lost;
                lostAge = 0;
            }
            else if (lostWaiting > 0 && ++lostAge > MatchWorlds) lostWaiting = 0;
            if (meals > 0)
            {
                mealsWaiting += meals;
                mealsAge = 0;
            }
            else if (mealsWaiting > 0 && ++mealsAge > MatchWorlds) mealsWaiting = 0;
            int matched = Math.Min(lostWaiting, mealsWaiting);
            lostWaiting -= matched;
            mealsWaiting -= matched;
            MealsMatched += matched;
            return matched;
        }

        /// <summary>
        /// Counts the previous read's targets that can no longer be found on their recorded hex, or
        /// whose growth has fallen below the recorded value. A missing growth field reads as 1, the
        /// same default KeepTargets stores.
        /// </summary>
        int YourPlantsLost(JObject world)
        {
            int lost = 0;
            var cells = WorldCells.Of(world);
            foreach (var target in targets.Values)
            {
                var plant = Find(cells?[target.Hex], target.Plant);
                // A plant still present at the same or a higher growth was not eaten.
                if (plant != null && ((int?)plant["growth"] ?? 1) >= target.Growth) continue;
                lost++;
            }
            TargetsLost += lost;
            return lost;
        }

        /// <summary>A player target must remain visible after the walk, because
        /// the recorded extension change may follow this snapshot.</summary>
        void KeepTargets(JObject world)
        {
            // Swapping instead of allocating reuses the older dictionary as the new target set
            // after clearing it, while the set just used is kept as previousTargets.
            var retired = targets;
            var previous = previousTargets;
            previousTargets = retired;
            targets = previous;
            targets.Clear();
            // Without a goats array the target set stays empty, so the next read can find no
            // losses.
            if (!(world["goats"] is JArray goats)) return;
            var cells = WorldCells.Of(world);
            foreach (var token in goats)
            {
                // Non-object entries, goats without motion, dead goats and goats whose meal is not
                // a string are all skipped.
                if (!(token is JObject goat) || !(goat["motion"] is JObject motion)) continue;
                var death = goat["deathAt"];
                if (death != null && death.Type != JTokenType.Null) continue;
                if (!(motion["meal"] is JValue meal && meal.Type == JTokenType.String)) continue;
                string plantId = (string)meal;
                MealWalks++;
                // mealHex is where the meal was recorded; the last path vertex
                // and the goat's current index are fallbacks for any importer
                // that omits the field.
                foreach (var hex in new[] { Text(motion["mealHex"]), LastHex(motion["path"]),
                                            Text(goat["currentIndex"]) })
                {
                    // The hexes are tried in order, and the first one that holds the plant ends
                    // the search, whatever the plant's origin.
                    if (hex == null) continue;
                    var plant = Find(cells?[hex], plantId);
                    if (plant == null) continue;
                    MealPlantsFound++;
                    // Only a plant whose establishment origin is exactly "player" becomes a
                    // target.
                    if ((string)plant["establishment"]?["origin"] != "player") break;
                    // When two goats walk to the same plant, the first goat's hex and growth are
                    // kept.
                    if (targets.ContainsKey(plantId)) break;
                    targets[plantId] = new Target(plantId, hex, (int?)plant["growth"] ?? 1);
                    // TargetsSeen grows only when the plant was not a target on the previous read,
                    // so a plant kept across consecutive reads is counted once.
                    if (previousTargets.ContainsKey(plantId)) break;
                    TargetsSeen++;
                    break;
                }
            }
        }

        static string LastHex(JToken path)
        {
            // Returns null for anything that is not an array, and for an empty route.
            if (!(path is JArray route) || route.Count == 0) return null;
            return Text(route[route.Count - 1]);
        }

        static string Text(JToken token)
        {
            // Only string values pass, so a numeric currentIndex gives null and that fallback is
            // skipped.
            return token is JValue value && value.Type == JTokenType.String ? (string)value : null;
        }

        static JObject Find(JToken state, string id)
        {
            // Returns the first entry whose plant object has a matching id; the plant is the
            // second item of each entry.
            foreach (var entry in SiteRules.Entries(state))
            {
                var plant = entry.Item2;
                if ((string)plant["id"] == id) return plant;
            }
            return null;
        }

        /// <summary>The message log channel a pest event belongs to: always
        /// "debug".</summary>
        public static string ChannelFor(Event what)
        {
            return "debug";
        }

        /// <summary>The row the events append to.  A row for the same kind
        /// and event, still on the same channel and younger than
        /// <see cref="MessageSeconds"/>, is updated with the summed count;
        /// otherwise a new row is added.</summary>
        public MessageLog.Entry Report(MessageLog log, PestKind kind, Event what,
            int count, float now)
        {
            // The row's time is never refreshed, so a row that keeps being extended still closes
            // MessageSeconds after its first report. For example, reports at 0, 30 and 59 seconds
            // share one row, but one at 61 seconds starts a new row.
            var key = (kind, what);
            var channel = ChannelFor(what);
            if (open.TryGetValue(key, out var seen) && seen.entry != null
                && seen.entry.channel == channel && now - seen.at < MessageSeconds)
            {
                // seen is a copy of the tuple, so the summed count has to be written back into the
                // dictionary.
                seen.count += count;
                open[key] = seen;
                log.Update(seen.entry, Message(kind, what, seen.count));
                return seen.entry;
            }
            var entry = log.Add(Message(kind, what, count), channel, null, null);
            open[key] = (entry, count, now);
            return entry;
        }

        /// <summary>Forget the open rows when their visibility changes
        /// mid-life, so a row never updates without appearing.</summary>
        public void Forget()
        {
            // The keys are copied first because removing entries while enumerating the dictionary
            // itself would throw. An entry whose row is null is removed too.
            foreach (var key in new List<(PestKind, Event)>(open.Keys))
                if (open[key].entry?.channel != "debug") open.Remove(key);
        }

        public const float MessageSeconds = 60;
        /// <summary>Counts and singular subjects never meet: "one rabbits"
        /// and "10 rabbit" are both wrong, so every pest message names its
        /// own thing in both forms.</summary>
        static string N(int count)
        {
            // Groups thousands using the SiteRules.Numbers format and shows no decimals.
            return count.ToString("N0", SiteRules.Numbers);
        }
        public static string Message(PestKind kind, Event what, int count)
        {
            // A count of exactly 1 uses "A" with kind.One. Any other count, zero included, uses
            // kind.Title with the formatted number.
            switch (what)
            {
            case Event.Meal:
                // Goat meals end with a fixed fence hint; every other kind appends its own
                // FenceNote.
                return (count == 1 ? "A " + kind.One + " ate one of your plants."
                                   : kind.Title + " ate " + N(count) + " of your plants.")
                     + (kind == PestKind.Goats ? " A closed fence can protect new growth."
                        : " " + kind.FenceNote);
            case Event.Trample:
                return count == 1 ? "A " + kind.One + " trampled a young plant."
                                  : kind.Title + " trampled " + N(count) + " young plants.";
            // Break and any other Event value fall through to the fence-rail message.
            default:
                return (count == 1 ? "A " + kind.One + " broke a fence rail."
                                   : kind.Title + " broke " + N(count) + " fence rails.")
                     + " Connect the two posts again with the “Fence” tool.";
            }
        }
    }
}
