/*
 * Keeps a rolling minute of per-second frame counts and longest frames: Tick is fed once per
 * frame, and Summary reads the kept seconds into a small JSON object for a feedback package. All
 * state is static and shared by every caller, and Reset clears it. Summary returns null until the
 * first full second has been recorded.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.UI
{
    /// <summary>
    /// Records how fast the game has been drawing, so a feedback package can answer the first
    /// question support asks: "what frame rate was it getting?"
    ///
    /// Every frame is counted into a bucket for the second it fell in; a minute of buckets is what
    /// is kept, which is about a kilobyte however long the player has been playing.
    /// </summary>
    public static class FrameStats
    {
        private const int Seconds = 60;

        /// <summary>
        /// Completed seconds, oldest first, never more than Seconds entries.
        /// </summary>
        private static readonly Queue<Bucket> buckets = new Queue<Bucket>();
        private static Bucket current;
        /// <summary>
        /// Time accumulated into current; the fraction of a second left over when a bucket closes
        /// carries into the next one.
        /// </summary>
        private static float bucketTime;

        /// <summary>Count one frame that took <paramref name="deltaSeconds"/> to draw.</summary>
        public static void Tick(float deltaSeconds)
        {
            // The frame is counted before the boundary check, so the frame that crosses into a new
            // second belongs to the earlier bucket.
            current.Frames++;
            if (deltaSeconds > current.Longest)
            {
                current.Longest = deltaSeconds;
            }

            bucketTime += deltaSeconds;
            if (bucketTime < 1)
            {
                return;
            }

            // Only one bucket closes per call, however large the delta: with 0.3 s pending, a 2.5
            // s frame closes a single bucket and leaves 0.8 s, so the skipped seconds get no
            // buckets.
            buckets.Enqueue(current);
            while (buckets.Count > Seconds)
            {
                buckets.Dequeue();
            }

            current = new Bucket();
            bucketTime -= Mathf.Floor(bucketTime);
        }

        /// <summary>
        /// A few numbers telling frame rate from a stall: the mean over the kept minute, the lowest
        /// and highest frame rate seen in any one second, and the longest single frame.
        /// </summary>
        public static JObject Summary()
        {
            if (buckets.Count == 0)
            {
                return null;
            }

            int frames = 0;
            int lowest = int.MaxValue, highest = 0;
            float worst = 0;
            var per_second = new JArray();
            foreach (Bucket bucket in buckets)
            {
                frames += bucket.Frames;
                lowest = Mathf.Min(lowest, bucket.Frames);
                highest = Mathf.Max(highest, bucket.Frames);
                worst = Mathf.Max(worst, bucket.Longest);
                per_second.Add(bucket.Frames);
            }

            // The mean is rounded to one decimal, so 3541 frames over 60 buckets gives 59.0;
            // worstFrameMs turns seconds into milliseconds with one decimal, so 0.04567 s becomes
            // 45.7.
            return new JObject
            {
                ["seconds"] = buckets.Count,
                ["mean"] = Mathf.Round((float)frames * 10 / buckets.Count) / 10,
                ["lowest"] = lowest,
                ["highest"] = highest,
                ["worstFrameMs"] = Mathf.Round(worst * 10000) / 10,
                ["perSecond"] = per_second,
            };
        }

        /// <summary>Forget everything counted so far.</summary>
        public static void Reset()
        {
            buckets.Clear();
            current = new Bucket();
            bucketTime = 0;
        }

        /// <summary>
        /// One second's frame count and its longest frame in seconds; the default value is an empty
        /// second.
        /// </summary>
        private struct Bucket
        {
            public int Frames;
            public float Longest;
        }
    }
}
