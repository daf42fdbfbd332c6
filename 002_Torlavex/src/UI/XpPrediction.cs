/*
 * Keeps a short queue of locally earned XP amounts, each with the clock time it was added. Predict
 * appends entries, and Pending adds up those no older than Seconds. ShownValues passes the
 * record's XP plus Pending through Progression.ValuesOf. Expire drops stale entries from the
 * front, and Confirm takes a server-confirmed gain off the oldest entries first. Changed is raised
 * by Predict and by Expire when it removes something.
 */
using System;
using System.Collections.Generic;
using Torlavex.Play;

namespace Torlavex.UI
{
    /// XP the player just earned, shown in the bar before the server confirms it.
    /// An estimate, never persisted: the next snapshot is truth, and a confirmed share
    /// is subtracted rather than requeued.
    public static partial class XpPrediction
    {
        /// How long an unconfirmed estimate counts.
        public const float Seconds = 8f;
        /// <summary>
        /// When the queue holds this many entries, the oldest is dropped before a new one is added.
        /// </summary>
        private const int Max = 32;

        /// <summary>
        /// Replaceable time source; every age check in this class reads it.
        /// </summary>
        internal static Func<float> Clock = () => UnityEngine.Time.unscaledTime;

        private static readonly List<(long Xp, float Time)> items = new List<(long Xp, float Time)>();
        private static bool bound;

        /// Raised when the estimate changes.
        public static event Action Changed;

        /// Unconfirmed XP still inside the window.
        public static long Pending
        {
            get
            {
                // With no record the estimate counts as zero, even if entries remain.
                if (ProgressionState.Current == null)
                {
                    return 0;
                }
                float now = Clock();
                long total = 0;
                foreach ((long xp, float time) in items)
                {
                    // The check is inclusive, so an entry exactly Seconds old still counts.
                    if (now - time <= Seconds)
                    {
                        total += xp;
                    }
                }
                return total;
            }
        }

        /// The bar's numbers including the estimate: tuned config when present,
        /// else the shipped DefaultConfig.
        public static Progression.Values ShownValues
        {
            get
            {
                long pending = Pending;
                ProgressionRecord record = ProgressionState.Current;
                if (pending <= 0 || record == null)
                {
                    return ProgressionState.Values;
                }
                // The shown XP is capped at 10^12.
                long shown = Math.Min(record.Xp + pending, 1000000000000L);
                return Progression.ValuesOf(record.WithXp(shown), ProgressionState.Config ?? GameplayConfig.DefaultConfig);
            }
        }

        public static void Predict(long xp)
        {
            // Bind runs before the guard, so it is reached even when xp is rejected.
            Bind();
            if (xp <= 0 || ProgressionState.Current == null)
            {
                return;
            }
            if (items.Count == Max)
            {
                items.RemoveAt(0);
            }
            items.Add((xp, Clock()));
            Changed?.Invoke();
        }

        /// <summary>Hooks the confirmed gains once, so each takes its share off the estimate.</summary>
        private static void Bind()
        {
            if (bound) return;
            bound = true;
            ProgressionState.XpGained += Confirm;
        }

        /// Drain-timer hook: lets expired items leave the number.
        public static void Expire()
        {
            if (items.Count == 0)
            {
                return;
            }
            float now = Clock();
            // Entries are appended in clock order, so a fresh head means none are stale; in that
            // case Changed is not raised.
            if (now - items[0].Time <= Seconds)
            {
                return;
            }
            while (items.Count > 0 && now - items[0].Time > Seconds)
            {
                items.RemoveAt(0);
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Uses gained on the oldest entries: with entries 30 and 50 and gained 40, the 30 is
        /// removed and the 50 becomes 40. Any gain beyond the queue's total is dropped, and Changed
        /// is not raised.
        /// </summary>
        private static void Confirm(long gained)
        {
            float now = Clock();
            // Expired entries go first, so a confirmation is not spent on XP that no longer shows.
            items.RemoveAll(p => now - p.Time > Seconds);
            while (gained > 0 && items.Count > 0)
            {
                (long xp, float time) = items[0];
                if (xp <= gained)
                {
                    gained -= xp;
                    items.RemoveAt(0);
                }
                else
                {
                    items[0] = (xp - gained, time);
                    gained = 0;
                }
            }
        }
    }
}
