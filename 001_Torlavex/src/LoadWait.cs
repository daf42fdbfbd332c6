/*
 * Each Tick adds the frame to both total and quiet time and resets quiet time on any sign of
 * progress. It sets Failure once quiet time reaches the stall limit or total time reaches the
 * overall limit. Once Failure is set, by Tick or GiveUp, it stays, and every later Tick returns
 * true at once.
 */
using System;
using System.Collections.Generic;

using UnityEngine.UIElements;

namespace Torlavex
{
    /// <summary>
    /// The deadline for an indeterminate wait, judged by quiet time rather than
    /// by total time.
    ///
    /// Progress is a change of the wait's own state, a loading line not seen
    /// before, an advance of the progress bar, or more work done. Called once a
    /// frame, from the waits' shared polling cadence.
    /// </summary>
    public sealed class LoadWait
    {
        /// <summary>No progress of any kind for this long ends the wait.</summary>
        public const float StallSeconds = 60f;

        /// <summary>And never more than this in all, so repeated progress cannot
        /// keep a genuinely stuck wait alive forever.</summary>
        public const float LimitSeconds = 300f;

        readonly float stallSeconds;
        readonly float limitSeconds;

        public LoadWait(float stallSeconds = StallSeconds, float limitSeconds = LimitSeconds)
        {
            this.stallSeconds = stallSeconds;
            this.limitSeconds = limitSeconds;
        }

        string state;
        LoadingProgress lastBar;
        int lastAdvances;
        long? lastWork;
        readonly HashSet<string> lines = new HashSet<string>();

        public float Elapsed { get; private set; }
        public float Quiet { get; private set; }

        /// <summary>Why the wait is over, null while it may carry on. What a caller
        /// reports and then aborts with - it does not pretend to have finished.</summary>
        public string Failure { get; private set; }

        /// <summary>
        /// One frame of waiting.
        ///
        /// <paramref name="state"/> is the wait's own named state, and changing
        /// it is progress. <paramref name="line"/> is the line the loader is
        /// currently showing; a line not seen before is progress too.
        /// </summary>
        public bool Tick(float frameSeconds, string state, string line, LoadingProgress bar, long work = 0L)
        {
            if (Failure != null) return true;
            // Negative frames count as zero. Quiet time gains at most 0.25 s per frame, so one
            // long hitch cannot stall the wait, while Elapsed takes the full frame.
            frameSeconds = Math.Max(0f, frameSeconds);
            Elapsed += frameSeconds;
            Quiet += Math.Min(frameSeconds, 0.25f);

            if (state != this.state) { this.state = state; Quiet = 0f; }
            // A line resets quiet time only the first time it is seen; a loader returning to an
            // old line does not.
            if (line != null && lines.Add(line)) Quiet = 0f;
            // A different bar object, or a change in its Advances count, counts as progress.
            if (bar != null && (!ReferenceEquals(bar, lastBar) || bar.Advances != lastAdvances))
                Quiet = 0f;
            lastBar = bar;
            lastAdvances = bar?.Advances ?? 0;

            // Work counts only when it rises above the highest value seen; the first value sets
            // the baseline.
            if (lastWork != null && work > lastWork) Quiet = 0f;
            if (lastWork == null || work > lastWork) lastWork = work;

            // Names the loading line, or failing that the bar's stage, along with the wait's
            // state.
            string where = "\"" + (line ?? bar?.Stage ?? "no loading line") + "\" (" + state + ")";
            // The stall is checked first, so when both limits are reached on the same frame the
            // message names the stall.
            if (Quiet >= stallSeconds)
                Failure = string.Format("no progress for {0:0} s at {1}", Quiet, where);
            else if (Elapsed >= limitSeconds)
                Failure = string.Format("still loading after {0:0} s, at {1}", Elapsed, where);
            return Failure != null;
        }

        /// <summary>Ends a wait for a reason that has nothing to do with the time
        /// it has taken.</summary>
        public void GiveUp(string why) { if (Failure == null) Failure = why; }
    }
}
