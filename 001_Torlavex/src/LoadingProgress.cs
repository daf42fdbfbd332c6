/*
 * Turns loading stage names and optional download and stage-share figures into a bar from 0 to 1.
 * Each Tick clamps the frame time and finds the stage by name through IndexOf. When a stage ends,
 * its real and planned time go into the pace; the tick then updates the measured download rate and
 * estimates the seconds left from the Steps table. The target is elapsed time over elapsed plus
 * remaining time, rebased so it never falls, and Shown eases toward it. Complete lets the bar
 * finish quickly, and Advances and SinceProgress expose progress for stall detection.
 */
using System;

namespace Torlavex
{
    /// <summary>
    /// The progress of going from the globe to an island, built on measured
    /// history.
    ///
    /// The named stages are how the loader announces itself; each has an
    /// expected time in seconds. The bar asks how far through the expected trip
    /// we are, sped up or down by how this device is getting on, and then
    /// refuses to promise what it cannot keep:
    ///
    ///   - The target may not move backwards, and may not take back ground it
    ///     has conceded.
    ///   - Every frame the shown value closes a fraction of the gap to the
    ///     target, at no more than <see cref="OverrunShare"/> per second until
    ///     loading is complete.
    /// </summary>
    public sealed class LoadingProgress
    {
        /// <summary>
        /// Which journey the bar describes. They share no stage times, so one
        /// schedule cannot speak for the other.
        /// </summary>
        public enum Plan
        {
            /// <summary>Showing the globe - the application launched with nothing
            /// to travel to.</summary>
            Startup,

            /// <summary>Starting an island the player asked for.</summary>
            Travel,
        }

        /// <summary>The download stage's name.</summary>
        public const string TreesAndPlants = "Downloading the trees and plants";

        /// <summary>The download rate assumed until one has been measured,
        /// 2.5 MB/s.</summary>
        public const double AssumedBytesPerSecond = 2.5 * 1024 * 1024;

        /// <summary>The most the bar may move per second before loading is
        /// complete, and the share of a stage's overrun still counted as
        /// remaining.</summary>
        public const float OverrunShare = 0.4f;

        /// <summary>Seconds added to both sides of the pace, so the first stages
        /// cannot swing it wildly.</summary>
        const float PacePrior = 3f;

        readonly Plan plan;
        /// <summary>
        /// Index of the first stage counted as compute rather than download: Shaping the ground (4)
        /// for Startup, Preparing the graphics (20) for Travel. Stages before it may overlap with
        /// the byte-based download time.
        /// </summary>
        readonly int join;

        float elapsed;
        /// <summary>
        /// -1 before any stage. It only increases, so a stage name seen again later is treated as
        /// the current stage.
        /// </summary>
        int index = -1;
        float stepStarted;
        /// <summary>
        /// spent and expectedSpent add up the real and planned seconds of completed stages that
        /// have a nonzero plan, and feed Pace.
        /// </summary>
        float spent;
        float expectedSpent;
        /// <summary>
        /// Bytes per second. It starts at the assumed rate, and MeasureRate treats that exact value
        /// as meaning nothing has been measured yet.
        /// </summary>
        double rate = AssumedBytesPerSecond;
        /// <summary>
        /// One measuring window, of about a second, of clock time and new bytes.
        /// </summary>
        float rateClock;
        long rateBytes;
        /// <summary>
        /// Downloaded count on the previous frame, -1 when no download was asked for, so the first
        /// frame of a download adds no bytes.
        /// </summary>
        long lastDone = -1;
        /// <summary>
        /// Where the target stood when the share last fell, and the share at that moment; lastShare
        /// is -1 until the first Tick.
        /// </summary>
        float baseShown;
        float baseShare;
        float lastShare = -1;
        bool complete;
        float progressAt;
        /// <summary>
        /// Best share reported within the current stage; a share only counts as an advance when it
        /// beats this.
        /// </summary>
        float bestStepShare;
        /// <summary>
        /// Highest downloaded count seen so far.
        /// </summary>
        long mostDownloaded;

        public LoadingProgress(Plan plan)
        {
            this.plan = plan;
            join = IndexOf(plan == Plan.Startup ? "Shaping the ground" : "Preparing the graphics");
        }

        /// <summary>What the bar is showing, 0 to 1.</summary>
        public float Shown { get; private set; }

        /// <summary>What it is working towards.</summary>
        public float Target { get; private set; }

        /// <summary>The estimate it is working from, in seconds.</summary>
        public float Remaining { get; private set; }

        /// <summary>How long ago anything measurable last changed - a stage
        /// edge, a better stage share, or more bytes.</summary>
        public float SinceProgress => elapsed - progressAt;

        /// <summary>The current stage's name; null before the first.</summary>
        public string Stage => index < 0 ? null : Steps[index].Name;

        /// <summary>How many measurable changes have been seen, whether or not
        /// they moved the bar: stage edges, improved stage shares, and new
        /// downloaded bytes.</summary>
        public int Advances { get; private set; }

        /// <summary>
        /// Any measurable change resets the clock behind SinceProgress and bumps Advances, which
        /// LoadWait compares between frames.
        /// </summary>
        void Advanced()
        {
            progressAt = elapsed;
            Advances++;
        }

        /// <summary>How slow this device is being, against the plan: above 1 means
        /// it is behind, below 1 that it is ahead. Read off the stages already
        /// COMPLETED.</summary>
        public float Pace => (spent + PacePrior) / (expectedSpent + PacePrior);

        /// <summary>
        /// One frame of waiting.
        ///
        /// A later stage ends the one before it, whose real cost is then added
        /// to what has been spent. The target is how far the elapsed time is
        /// through the elapsed and remaining time together, and the shown value
        /// chases it.
        /// </summary>
        /// <param name="downloaded">Compressed bytes received so far</param>
        /// <param name="download">Compressed bytes to receive</param>
        /// <param name="stepShare">0..1 progress of the current step, when known</param>
        public void Tick(float delta, string step, float? stepShare = null, long downloaded = 0, long download = 0)
        {
            // The frame time is clamped to 0 to 0.25 s, so a hitch of several seconds counts as a
            // quarter second at most.
            delta = Math.Max(0f, Math.Min(delta, 0.25f));
            elapsed += delta;

            if (!complete)
            {
                // A null step names no stage and can never move the index.
                int detected = step == null ? -1 : IndexOf(step);
                if (detected > index)
                {
                    // Stages planned at zero seconds, such as downloads and network waits, are
                    // left out of the pace, so their time never enters it.
                    if (index >= 0 && Expected(index) > 0)
                    {
                        spent += elapsed - stepStarted;
                        expectedSpent += Expected(index);
                    }
                    index = detected;
                    stepStarted = elapsed;
                    // A new stage starts from the share it reports, or from zero.
                    bestStepShare = stepShare ?? 0f;
                    Advanced();
                }
                else if (stepShare is float latest && latest > bestStepShare)
                {
                    // A better share within the same stage is progress too.
                    // Repeated equal samples remain ignored: a stalled download
                    // still cannot move the bar.
                    bestStepShare = latest;
                    Advanced();
                }
                // More bytes count as progress even when the stage and share are unchanged.
                if (downloaded > mostDownloaded)
                {
                    mostDownloaded = downloaded;
                    Advanced();
                }
                MeasureRate(delta, downloaded, download);

                Remaining = RemainingSeconds(stepShare, downloaded, download);
                // For example, 6 s elapsed with 4 s remaining gives a share of 0.6.
                float share = elapsed / (elapsed + Remaining);
                // The bar may not move backwards, and may not take back what it
                // has conceded: when the share falls, what is already shown
                // becomes the new base, and the rest of the way is measured
                // from there.
                if (share < lastShare || lastShare < 0)
                {
                    // On the first Tick this bases the target at 0 rather than letting it jump to
                    // the first share.
                    baseShown = Target;
                    baseShare = share;
                }
                lastShare = share;
                // Example: the target is 0.5 when the share falls to 0.4; when the share later
                // climbs to 0.7, the target becomes 0.5 + 0.5 × 0.3 / 0.6 = 0.75.
                Target = Math.Max(Target, baseShare >= 1f ? 1f
                    : baseShown + (1f - baseShown) * (share - baseShare) / (1f - baseShare));
            }

            // It then steps its way there. Every frame it closes a fraction of
            // the remaining gap that depends on the frame's length, not the
            // frame rate, and never faster than the speed cap.
            float gap = Target - Shown;
            // Shown never moves backwards.
            if (gap <= 0) return;

            // Before completion the bar moves at most 0.4 per second with 0.25 s easing; after
            // Complete it can move 4 per second with 0.08 s easing.
            float rate = complete ? 4f : OverrunShare;
            float seconds = complete ? 0.08f : 0.25f;
            // Example: a 0.1 s frame with a gap of 0.5 would close 0.5 × (1 − e^−0.4) ≈ 0.165, but
            // the cap of 0.4 × 0.1 = 0.04 wins.
            Shown = Math.Min(1f, Shown + Math.Min(gap * (1f - (float)Math.Exp(-delta / seconds)), rate * delta));
        }

        /// <summary>Everything done. The bar may close what remains of the gap.</summary>
        public void Complete()
        {
            // From now on Tick skips all estimation and only eases Shown toward 1.
            complete = true;
            Advanced();
            Target = 1f;
            Remaining = 0f;
        }

        void MeasureRate(float delta, long downloaded, long download)
        {
            // Only while something is asked to download. Between measurements the
            // last value is kept, not zero.
            if (download <= 0)
            {
                // Forgetting the last count means bytes that arrived between downloads are not
                // counted as new.
                lastDone = -1;
                return;
            }
            if (lastDone >= 0 && downloaded > lastDone)
                rateBytes += downloaded - lastDone;
            lastDone = downloaded;
            rateClock += delta;
            // The first window with bytes replaces the assumed rate outright; later ones blend 60%
            // old with 40% new, so 2 MB/s and a 4 MB/s window give 2.8 MB/s.
            if (rateClock < 1f) return;

            // An idle sample (zero new bytes) is not a verdict that the download
            // is slow, and must not be averaged in as a zero: an idle window keeps
            // the last good rate.
            if (rateBytes > 0)
                rate = rate == AssumedBytesPerSecond ? rateBytes / rateClock : 0.6 * rate + 0.4 * rateBytes / rateClock;
            // The window restarts whether or not any bytes arrived.
            rateClock = 0;
            rateBytes = 0;
        }

        float RemainingSeconds(float? stepShare, long downloaded, long download)
        {
            // Example: stages planned at 1 s in all took 4 s, giving a pace of (4 + 3) / (1 + 3) =
            // 1.75, so each remaining estimate is stretched by 75%. With nothing completed the
            // pace is exactly 1.
            float pace = Pace;

            // The pace is applied to each stage's estimate; the bytes still to
            // download are timed by the measured rate instead.
            float downloadWork = 0;
            float computeWork = 0;
            // Starts at the current stage, or at the first when none has begun.
            for (int i = Math.Max(0, index); i < Steps.Length; i++)
            {
                float expected = Expected(i) * pace;
                // A stage with no planned time for this plan adds nothing, even when it is the
                // current one.
                if (expected <= 0) continue;

                if (i == index)
                {
                    float taken = elapsed - stepStarted;
                    // Without a share, for example planned 1 s with 4 s taken, the remainder is
                    // max(−3, 0.4 × √4) = 0.8 s, so it never reaches zero.
                    if (stepShare is float share)
                    {
                        float clamped = Math.Max(0f, Math.Min(1f, share));
                        // The larger of the planned remainder and what the speed so far implies,
                        // with the share floored at 0.05 for the division. Example: planned 2 s, 3
                        // s taken, share 0.5 gives max(1, 3) = 3 s.
                        expected = Math.Max(expected * (1f - clamped),
                            taken * (1f - clamped) / Math.Max(clamped, 0.05f));
                    }
                    else
                    {
                        // A stage that has run past its estimate still has some
                        // time left, growing with how long it has taken.
                        expected = Math.Max(expected - taken, OverrunShare * (float)Math.Sqrt(taken * expected));
                    }
                }

                // The download-side stages and the byte-based time overlap, so only the larger of
                // the two counts; the compute stages are then added to it.
                if (i < join) downloadWork += expected;
                else computeWork += expected;
            }

            // For example, 10 MB left at 2.5 MB/s is 4 s.
            float dl = downloaded < download ? (float)((download - downloaded) / rate) : 0f;
            // Never below 0.05 s, so the share elapsed / (elapsed + remaining) stays below 1 while
            // loading goes on.
            return Math.Max(0.05f, Math.Max(downloadWork, dl) + computeWork);
        }

        /// <summary>
        /// Index -1 has no planned time.
        /// </summary>
        float Expected(int i) => i < 0 ? 0f : plan == Plan.Startup ? Steps[i].StartupSeconds : Steps[i].TravelSeconds;

        /// <summary>The stage a loading line describes, or -1 when it names none.</summary>
        public static int IndexOf(string line)
        {
            // Matching is ordinal and case-sensitive. "Downloading the trees and plants (3 of 10)"
            // starts with both "Downloading" and the download stage's name; the longer name wins,
            // giving 19 rather than 2.
            int best = -1;
            // A line is often "<name> (n of 10)" for a stage that reports
            // progress, so the NAME is what is matched, and the longest name
            // wins.
            for (int i = 0; i < Steps.Length; i++)
                if (line.StartsWith(Steps[i].Name, StringComparison.Ordinal)
                    && (best < 0 || Steps[i].Name.Length > Steps[best].Name.Length))
                    best = i;
            return best;
        }

        /// <summary>
        /// The loading stages and their expected cost in seconds, for the
        /// startup plan and for the travel plan. Names are matched by prefix,
        /// because some are the state's name followed by how far it has got.
        /// </summary>
        public static readonly (string Name, float StartupSeconds, float TravelSeconds)[] Steps =
        {
            ("Reading the map", 1.3f, 0.25f),
            ("Checking what", 0.6f, 0.30f),
            ("Downloading", 0f, 0f),
            ("Waiting for the network", 0f, 0f),
            ("Shaping the ground", 1.75f, 0.50f),
            ("Loading the island and the sea", 0.45f, 0.20f),
            ("Building houses and roads", 3.4f, 2.00f),
            ("Loading tree models", 0.80f, 0.20f),
            ("Planting the trees", 0.15f, 0.80f),
            ("Preparing the world", 0.65f, 0.45f),
            ("Loading the interface", 1.35f, 0.65f),
            ("Bringing in the wildlife", 1.50f, 0.35f),
            ("Growing the grass", 0.35f, 0.20f),
            ("Placing rocks", 0.70f, 0.25f),
            ("Opening the planetary view", 0.25f, 0f),

            // What comes after getting there, paid on every arrival.
            ("Waiting for the world", 0f, 0.5f),
            ("Receiving the world", 0f, 0.5f),
            ("Showing the world", 0f, 0.5f),
            ("Making room for the plants", 0f, 0.3f),
            (TreesAndPlants, 0f, 0f),
            ("Preparing the graphics", 0f, 4.5f),
        };
    }
}
