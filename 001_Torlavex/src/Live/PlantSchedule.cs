/*
 * Paces per-frame growth updates for moving plants. Each plant collects elapsed time in Pending
 * and is advanced by the whole amount once its interval has passed; the interval depends on the
 * distance to the eye and, optionally, on the view direction. The active list, mirrored by a set,
 * is rebuilt after MarkChanged or a change in plant count, and plants passed to Wake join it on
 * the next Tick. Each Tick walks the list round-robin from a cursor; once the time budget is
 * spent, plants beyond NearMeters are deferred and the next Tick starts from the first of them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Torlavex;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
    public sealed class PlantSchedule
    {
        public const float NearMeters = 10f;
        public const float MetersPerSecondOfInterval = 400f;
        public const float MaxIntervalSeconds = 0.5f;
        public const float MobileFarSeconds = 2f;
        public const float FarMeters = 300f;
        public const float ViewMarginDegrees = 15f;

        /// <summary>
        /// An explicit on or off wins; otherwise far pacing follows the mobile quality tier.
        /// </summary>
        public static readonly bool FarEnabled =
            LaunchArguments.Value("-plantScheduleFar") switch
            {
                "on" => true, "off" => false, _ => QualityTier.Mobile
            };

        public static readonly bool Enabled = LaunchArguments.Value("-plantSchedule") != "off";
        public static readonly float BudgetMs =
            float.TryParse(LaunchArguments.Value("-plantBudgetMs"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var plantBudget) && plantBudget > 0
                ? plantBudget
                : 1f;

        readonly List<PlantVisual> active = new List<PlantVisual>();
        /// <summary>
        /// Holds the members of active plus plants queued in woken, so neither Wake nor a rebuild
        /// adds a plant twice.
        /// </summary>
        readonly HashSet<PlantVisual> activeSet = new HashSet<PlantVisual>();
        readonly List<PlantVisual> woken = new List<PlantVisual>();
        bool dirty = true;
        /// <summary>
        /// Starts at -1 so the first Tick rebuilds.
        /// </summary>
        int knownCount = -1;
        readonly HashSet<PlantVisual> keep = new HashSet<PlantVisual>();
        int cursor;
        public int Advanced { get; private set; }
        public int Deferred { get; private set; }
        public int Moving => active.Count;

        /// <summary>
        /// Created on the first Tick and reused by every rebuild's RemoveAll.
        /// </summary>
        System.Predicate<PlantVisual> notKept;

        public void MarkChanged() => dirty = true;

        /// <summary>
        /// Ignores gone or already tracked plants; clearing Pending makes the plant's interval
        /// count from the moment it wakes.
        /// </summary>
        public void Wake(PlantVisual plant)
        {
            if (plant.Gone || !activeSet.Add(plant)) return;
            plant.Pending = 0f;
            woken.Add(plant);
        }

        /// <summary>
        /// Within 10 m a plant updates every 25 ms. Beyond that the interval grows by 1 s per 400 m
        /// up to 0.5 s, so 100 m gives 0.25 s and 300 m gives 0.5 s.
        /// </summary>
        public static float IntervalSeconds(float distance) =>
            distance <= NearMeters
                ? 0.025f
                : Mathf.Clamp(distance / MetersPerSecondOfInterval, 0.025f, MaxIntervalSeconds);

        /// <summary>
        /// With far pacing on, a plant beyond NearMeters waits 2 s if it is out of view, or if it
        /// is in view but beyond FarMeters.
        /// </summary>
        public static float IntervalSeconds(float distance, bool inView, bool far) =>
            far && distance > NearMeters && (!inView || distance > FarMeters)
                ? MobileFarSeconds
                : IntervalSeconds(distance);

        /// <summary>
        /// Tests the angle without normalizing, by comparing the dot product with cosLimit times
        /// the distance. forward must be unit length, and points within 1 mm of the eye count as in
        /// view.
        /// </summary>
        public static bool InView(Vector3 eye, Vector3 forward, float cosLimit, Vector3 point)
        {
            var to = point - eye;
            float length = to.magnitude;
            return length < 0.001f || Vector3.Dot(to, forward) >= cosLimit * length;
        }

        /// <summary>Cosine of the view plus a margin wide enough to outlast a turning head.</summary>
        public static float ViewCos(Camera camera)
        {
            // Takes half the diagonal field of view and adds the margin: for a 60° vertical field
            // at 16:9, atan(tan 30° * 2.04) is about 49.7°, plus 15° gives 64.7°, with a cosine of
            // about 0.43. The 89° cap keeps the cosine positive.
            float half = Mathf.Atan(
                             Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) *
                             Mathf.Sqrt(1 + camera.aspect * camera.aspect)) * Mathf.Rad2Deg +
                         ViewMarginDegrees;
            return Mathf.Cos(Mathf.Min(89f, half) * Mathf.Deg2Rad);
        }

        /// <summary>
        /// Without a view direction, every plant counts as in view.
        /// </summary>
        public void Tick(IReadOnlyDictionary<string, PlantVisual> plants, float deltaTime, Vector3? eye)
        {
            Tick(plants, deltaTime, eye, null, 0f);
        }

        public void Tick(IReadOnlyDictionary<string, PlantVisual> plants, float deltaTime,
                         Vector3? eye, Vector3? forward, float cosLimit)
        {
            notKept ??= plant => !keep.Contains(plant);
            // These counters describe this call only and read zero while the world is paused.
            Deferred = Advanced = 0;

            if (LivingWorld.Paused) return;

            // With scheduling off, every plant ticks each frame with the raw delta and queued
            // wakes are dropped.
            if (!Enabled)
            {
                woken.Clear();
                activeSet.Clear();
                foreach (var plant in plants.Values) plant.Tick(deltaTime);
                return;
            }

            // The rebuild drops active plants that are no longer in the dictionary, then adds
            // every moving plant not yet tracked, with Pending cleared. The cursor restarts
            // because the indices have changed.
            if (dirty || knownCount != plants.Count)
            {
                keep.Clear();
                foreach (var plant in plants.Values) keep.Add(plant);
                active.RemoveAll(notKept);
                woken.Clear();
                activeSet.Clear();
                foreach (var plant in active) activeSet.Add(plant);
                foreach (var plant in plants.Values)
                {
                    if (plant.Moving && activeSet.Add(plant))
                    {
                        plant.Pending = 0f;
                        active.Add(plant);
                    }
                }

                dirty = false;
                knownCount = plants.Count;
                cursor = 0;
            }
            else if (woken.Count > 0)
            {
                foreach (var plant in woken)
                {
                    if (plants.TryGetValue(plant.Id, out var living) && ReferenceEquals(living, plant))
                        active.Add(plant);
                    else
                        activeSet.Remove(plant);
                }
                woken.Clear();
            }

            int count = active.Count;
            if (count == 0) return;

            // Limits a long frame to 50 ms of added pending time.
            float dt = Mathf.Min(deltaTime, 0.05f);
            long start = Stopwatch.GetTimestamp();
            // The budget is converted to stopwatch ticks; 1 ms at a 10 MHz frequency is 10000
            // ticks.
            long budget = (long)(BudgetMs * Stopwatch.Frequency / 1000.0);
            bool overBudget = false;
            PlantVisual resume = null;
            int removed = 0;
            if (cursor >= count) cursor = 0;

            // Round-robin from the cursor, so plants deferred in the previous Tick get the first
            // share of this Tick's budget.
            for (int step = 0; step < count; step++)
            {
                int index = (cursor + step) % count;
                var plant = active[index];
                // Nulling keeps indices stable during the loop; the list is compacted afterwards.
                if (!plant.Moving || plant.Gone)
                {
                    plant.Pending = 0f;
                    activeSet.Remove(plant);
                    active[index] = null;
                    removed++;
                    continue;
                }

                plant.Pending += dt;

                float distance = eye.HasValue ? Vector3.Distance(eye.Value, plant.Position) : 0f;
                float interval = IntervalSeconds(distance);
                // Only needed while Pending is under 2 s: no interval is longer than
                // MobileFarSeconds, so at 2 s every plant is due.
                if (FarEnabled && distance > NearMeters && plant.Pending < MobileFarSeconds)
                {
                    float span = distance;
                    bool inView = !forward.HasValue || !eye.HasValue ||
                                  InView(eye.Value, forward.Value, cosLimit, plant.Position);
                    interval = IntervalSeconds(span, inView, true);
                }
                if (plant.Pending < interval) continue;

                // Plants within NearMeters still advance when over budget. Farther ones keep their
                // Pending, and the first of them is remembered as the next starting point.
                if (overBudget && distance > NearMeters)
                {
                    resume ??= plant;
                    Deferred++;
                    continue;
                }

                // Passes the whole accumulated time in a single call.
                plant.Advance(plant.Pending);
                plant.Pending = 0f;
                Advanced++;

                // The budget is checked after advancing, so the first due plant always advances
                // and the overshoot is at most one Advance.
                if (!overBudget && Stopwatch.GetTimestamp() - start > budget)
                    overBudget = true;
            }

            if (removed > 0) active.RemoveAll(plant => plant == null);
            // Looked up after compaction, because removals shift indices; falls back to zero when
            // nothing was deferred or the plant is not found.
            cursor = resume != null ? active.IndexOf(resume) : 0;
            if (cursor < 0) cursor = 0;
        }
    }
}
