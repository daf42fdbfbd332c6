/*
 * Turns a job's start record into a timeline. Indexes advance one item at a time, and each item
 * covers a group of indexes. Entries in the optional "paces" array start new stretches that
 * replace the base rate and group size from a given index and moment onward. Skip ranges reduce
 * what counts as done. A cancel time cuts the job off at the last index it had reached. Because
 * every query is worked out from these fixed fields, any moment can be asked about in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    /// <summary>
    /// Reads a start record's times: the index of the last item under way at a moment
    /// of local time, when an index finishes, and whether the person stopped it.
    /// </summary>
    public sealed class JobTimes
    {
        public readonly long StartedAt;
        public readonly int Count;
        public readonly long? CancelledAt;
        /// <summary>
        /// Holds skip ranges exactly one index wide. Wider ranges go to skipRuns as half-open
        /// [From, To) pairs.
        /// </summary>
        private readonly HashSet<int> skipped;
        private readonly (int, int)[] skipRuns;
        /// <summary>
        /// Holds the skip ranges whose reason is a shortage. A range can also appear in skipped or
        /// skipRuns.
        /// </summary>
        private readonly (int, int)[] shortageRuns;
        /// <summary>
        /// Set to -1 when Count is 0, or when the cancel came before the first item finished.
        /// </summary>
        public readonly int LastHappening;
        /// <summary>The rate the job began at; the paces carry what came after.</summary>
        public readonly long ItemMs;
        public readonly long P;
        /// <summary>
        /// These four arrays are parallel, with one entry per pace stretch, and all of them are
        /// null when the record has no paces. The lookups stop at the first stretch that starts
        /// later, so they assume the stretches are in ascending order.
        /// </summary>
        private readonly long[] paceAt;
        private readonly long[] paceMs;
        private readonly long[] paceP;
        private readonly int[] paceFrom;

        /// <summary>The per-item time in force at a moment.</summary>
        public long ItemMsAt(long time)
        {
            // Before the first stretch begins, or when there are no paces, the base rate applies.
            int k = PieceAtTime(time);
            return k >= 0 ? paceMs[k] : ItemMs;
        }

        /// <summary>How many indexes one item carries in force at a moment.</summary>
        public long GroupAt(long time)
        {
            int k = PieceAtTime(time);
            return k >= 0 ? paceP[k] : P;
        }

        private JobTimes(JObject record)
        {
            // A missing record or missing field starts the timeline at 0.
            StartedAt = (long?)record?["startedAt"] ?? 0L;
            ItemMs = JobSchedule.ItemMsOf(record);
            P = JobSchedule.ParallelOf(record);
            Count = JobSchedule.Count(record);
            if (record?["paces"] is JArray paces && paces.Count > 0)
            {
                paceAt = paces.Select(p => (long)p["at"]).ToArray();
                paceFrom = paces.Select(p => (int)p["from"]).ToArray();
                paceMs = paces.Select(p => (long)p["itemMs"]).ToArray();
                // A missing or non-integer "p" falls back to 1 index per item.
                paceP = paces.Select(p => p["p"] is JValue v && v.Type == JTokenType.Integer ? (long)v : 1L).ToArray();
            }
            // Only an integer "cancelledAt" counts as a cancel. Any other token leaves the job
            // uncancelled.
            long? cancel = record?["cancelledAt"] is JValue cancelValue && cancelValue.Type == JTokenType.Integer ? (long)cancelValue : (long?)null;
            CancelledAt = cancel;
            JArray skippedList = record?["skipped"] as JArray;
            if (skippedList != null && skippedList.Count > 0)
            {
                skipped = new HashSet<int>();
                List<(int, int)> runs = null;
                List<(int, int)> shorts = null;
                foreach ((int from, int to, string reason) in JobSchedule.SkipRanges(record))
                {
                    // A one-index range goes into the hash set and a wider one into the run list.
                    // A shortage range is recorded in shortageRuns as well.
                    if (to == from + 1) skipped.Add(from);
                    else (runs ?? (runs = new List<(int, int)>())).Add((from, to));
                    if (reason != null && JobSchedule.ShortageReasons.Contains(reason))
                        (shorts ?? (shorts = new List<(int, int)>())).Add((from, to));
                }
                skipRuns = runs?.ToArray();
                shortageRuns = shorts?.ToArray();
            }
            // A cancelled job ends with the last index reached before the cancel.
            LastHappening = CancelledAt is long cut ? Math.Min(Count - 1, FirstAfter(cut) - 1) : Count - 1;
        }

        public static JobTimes Of(JObject record) => new(record);

        /// <summary>When the index completes, at the pace in force for it.</summary>
        public long CompletesAt(int index)
        {
            int k = -1;
            if (paceFrom != null)
                for (int i = 0; i < paceFrom.Length && paceFrom[i] <= index; i++) k = i;
            // The completion time is the stretch's start plus the index's group number plus one,
            // multiplied by that stretch's item time.
            return k >= 0
                ? paceAt[k] + ((JobSchedule.FloorDiv(index - paceFrom[k], paceP[k]) + 1) * paceMs[k])
                : StartedAt + ((JobSchedule.FloorDiv(index, P) + 1) * ItemMs);
        }

        /// <summary>The index of the pace stretch under way at <paramref name="time"/>, –1 before the first.</summary>
        private int PieceAtTime(long time)
        {
            int k = -1;
            if (paceAt != null)
                for (int i = 0; i < paceAt.Length && paceAt[i] <= time; i++) k = i;
            return k;
        }

        /// <summary>The item under way at a moment and when it began.</summary>
        public (long Item, long ItemStarted, long Step) ItemAt(long time)
        {
            int k = PieceAtTime(time);
            long itemStarted, step, first, p;
            if (k >= 0) { itemStarted = paceAt[k]; first = paceFrom[k]; step = paceMs[k]; p = paceP[k]; }
            else { itemStarted = StartedAt; step = ItemMs; first = 0; p = P; }
            // Example with StartedAt 1000, ItemMs 200, P 2 and time 1450. The division gives item
            // 2, so the method returns index 4, which began at 1400, with a step of 200. For times
            // before the start the division truncates toward zero, so callers check the start time
            // first.
            long item = (time - itemStarted) / step;
            return (first + (p * item), itemStarted + (item * step), step);
        }

        public int LastStartedBy(long time)
        {
            if (time < StartedAt || LastHappening < 0) return -1;
            // Continuing that example, index 4 plus a group of 2, minus 1, gives 5, capped at
            // LastHappening.
            return (int)Math.Min(ItemAt(time).Item + GroupAt(time) - 1, LastHappening);
        }

        public bool Happens(int index) => index <= LastHappening;

        public bool Skipped(int index)
        {
            // Both skipped and skipRuns are only set when the record has skips, so a null here
            // means there are none of either kind.
            if (skipped == null) return false;
            if (skipped.Contains(index)) return true;
            if (skipRuns != null)
                foreach ((int From, int To) in skipRuns)
                    if (index >= From && index < To) return true;
            return false;
        }

        public bool InOpenRun(int index)
        {
            (int From, int To)[] r = skipRuns;
            // An open run is the last run when it ends at int.MaxValue. This check relies on that
            // run being listed last.
            return r != null && r.Length > 0 && r[^1].To == int.MaxValue && index >= r[^1].From;
        }

        /// <summary>
        /// What a limit with nothing to give settled by a moment: settle times live
        /// per-index in the record so a person who reshaped the job cannot move them.
        /// </summary>
        public int ShortageSettled(long time)
        {
            if (shortageRuns == null) return 0;
            // Only indexes that have been reached and that still happen count toward the shortage
            // total.
            long reached = Math.Min(FirstAfter(time), (long)LastHappening + 1);
            int n = 0;
            foreach ((int From, int To) in shortageRuns)
                n += (int)Math.Max(0, Math.Min(To, reached) - From);
            return n;
        }

        public int SkippedCount
        {
            get
            {
                if (skipped == null) return 0;
                int n = 0;
                // Each happening index is tested one by one, so the cost grows with Count.
                for (int i = 0; i <= LastHappening; i++) if (Skipped(i)) n++;
                return n;
            }
        }
        public int FirstAfter(long time)
        {
            if (time < StartedAt) return 0;
            int k = PieceAtTime(time);
            // Counts the indexes in items that have fully finished. With StartedAt 0, ItemMs 100,
            // P 2 and time 250, it gives 2 × 2 = 4, meaning indexes 0 to 3. The result is capped
            // at Count.
            long reached = k < 0 ? P * ((time - StartedAt) / ItemMs) : paceFrom[k] + (paceP[k] * ((time - paceAt[k]) / paceMs[k]));
            return reached >= Count ? Count : (int)reached;
        }

        /// <summary>When the next index completes at or after a moment; never for a cancelled job past its end.</summary>
        public long NextCompletionAfter(long time)
        {
            int first = FirstAfter(time);
            // long.MaxValue stands for no further completion.
            return first > LastHappening ? long.MaxValue : CompletesAt(first);
        }

        /// <summary>How many handoffs were done once a moment has passed.</summary>
        public int DoneCount(long time)
        {
            // Cancelled indexes are left out, then every single skip and every part of a run that
            // lies below the reached count is subtracted.
            int reached = (int)Math.Min(FirstAfter(time), (long)LastHappening + 1);
            if (reached <= 0) return 0;
            int done = reached;
            if (skipped != null)
                foreach (int d in skipped)
                    if (d < reached) done--;
            if (skipRuns != null)
                foreach ((int From, int To) in skipRuns)
                    done -= Math.Max(0, Math.Min(To, reached) - From);
            return done;
        }

        /// <summary>There is still handing off to do; a job that cannot begin counts.</summary>
        public bool Running(long time) => CancelledAt is null && Count > 0 && time < CompletesAt(Count - 1);

        /// <summary>When the job stops holding slots: its last completion, or the tick after a cancel, never before it began.</summary>
        public long QueueEnd()
        {
            // A job with no items ends when it starts.
            long naturalEnd = Count > 0 ? CompletesAt(Count - 1) : StartedAt;
            // A cancel ends the job at the cancel time rounded up by CeilTick. That time is never
            // before StartedAt and never after the natural end.
            return CancelledAt is long cut ? Math.Min(naturalEnd, Math.Max(StartedAt, JobSchedule.CeilTick(cut))) : naturalEnd;
        }

        /// <summary>Running, but not yet at its own begin time.</summary>
        public bool Waiting(long time) => Running(time) && time < StartedAt;

        /// <summary>How many items still hold a slot once a moment has passed.</summary>
        public int Reserved(long time) => Math.Max(0, LastHappening - FirstAfter(time) + 1);
    }
}
