/*
 * Keeps, for every rock of a layout, a current position, two ground heights and a shown flag, and
 * recomputes them when the keep-out capsules registered by owners change. Rocks and keep-outs are
 * both indexed in square buckets of Bucket metres. SetKeepOuts swaps an owner's capsules in those
 * buckets and marks the rocks within reach as dirty, queuing them in fresh. Resolve or
 * ResolveParallel then merge fresh into the ascending pending list and drain it from cursor within
 * a time budget, evaluating each rock against its nearby keep-outs. Commit stores the answer,
 * reseats moved or unsupported rocks and reports them in changed, and when a rock's visibility
 * flips it re-queues the rocks stacked on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Ground
{
    /// <summary>
    /// The rocks that were buried in the ground when each site's surface was
    /// raised, and the answer to where each one sits now that what lies over it
    /// or near it has changed.
    /// </summary>
    public sealed class RockField
    {
        /// <summary>Game-wide spatial bucket for the rock circles (m).</summary>
        private const float Bucket = 4f;

        /// <summary>
        /// The furthest any rock is allowed to move, per kind (m), and therefore
        /// how far away a change can reach - the evaluation is a pure function of
        /// the current keep-outs and the undisturbed rocks, so a rock needs
        /// revisiting exactly when a keep-out changes within its kind's reach plus
        /// its own radius.
        /// </summary>
        private static float MaxShift(RockKind kind) =>
            kind switch
            {
                RockKind.Cobble => NestleReach, RockKind.Boulder => LargestShift,
                RockKind.Slab => 0.50f, _ => 0f
            };

        /// <summary>How far a boulder may move - the largest move of any kind.</summary>
        private const float LargestShift = 0.70f;
        /// <summary>
        /// The layout given to the constructor; its Rocks list is indexed by the same integers as
        /// every per-rock array in this class.
        /// </summary>
        public readonly RockLayout Layout;

        /// <summary>The most clearance a circular keep-out asks of a rock that sits in a pile.</summary>
        public const float PileTrunkClearance = 0.30f;

        /// <summary>Whether each rock sits in a pile - which is what PileTrunkClearance is read against.</summary>
        private readonly bool[] inPile;

        /// <summary>How far a cobble may move, and how far the cobble nest reaches for a keep-out.</summary>
        public const float NestleReach = 0.6f;

        // The answer the level is measured against. The evaluation is a pure
        // function of the rock, its undisturbed position and the keep-outs, so
        // an unchanged keep-out can only ever reproduce what these say - and an
        // owner's previous list comparing equal to the new one can return before
        // anything is marked.
        private readonly float[] groundY; //: the drop each was built to
        /// <summary>
        /// Counts up for every registration, so an owner that replaces its list gets a new id and
        /// its old bucket entries can be removed by the old id alone.
        /// </summary>
        private int nextOwner;
        /// <summary>
        /// Height sampler handed to RockLayout.Seat whenever a rock has moved or lost its support;
        /// a null result there falls back to the rock's built GroundY.
        /// </summary>
        private readonly Func<float, float, float?> ground;
        private readonly bool[] shown; //: whether it shows this frame
        private int cursor; //: the next undrained entry in pending, moved as they are placed
        private readonly float[] farGroundY; //: where a stone somewhat off it stands
        private readonly Func<float, float, float?> farGround; //: the correction near the structures, falling back to ground where there are none

        /// <summary>The keep-outs currently collected near a rock, per thread.</summary>
        [ThreadStatic] private static List<(int Owner, KeepOut Keep)> nearbyOfThread;

        /// <summary>The keep-outs already seen in the current nearby collection, per thread.</summary>
        [ThreadStatic] private static HashSet<(int Owner, KeepOut Keep)> nearbySeenOfThread;

        // The positions each took.
        private readonly Vector2[] position;
        /// <summary>
        /// Rocks marked while markUrgent was set; a budgeted Resolve places them before its drain,
        /// and both resolves clear the set on every call.
        /// </summary>
        private readonly HashSet<int> urgent = new();
        private readonly HashSet<int> dirty = new(); //: the rocks whose answers are stale
        private List<int> pending = new(); //: the rocks awaiting an answer, ascending, drained from cursor
        private List<int> merged = new(); //: the merge's output, swapped with pending so the merge reuses both

        /// <summary>Set if this batch's changes should happen now, however far over budget it goes - a tool started holding.</summary>
        private bool markUrgent;
        public int Count => position.Length;
        public Rock Rock(int index) => Layout.Rocks[index];

        /// <summary>Where it stands now.</summary>
        public Vector2 Position(int index) => position[index];
        public float GroundY(int index) => groundY[index];

        /// <summary>The ground height under the stone's outer footing.</summary>
        public float FarGroundY(int index) => farGroundY[index];

        /// <summary>Whether it shows this frame.</summary>
        public bool Shown(int index) => shown[index];

        /// <summary>
        /// The field of the site now being looked at - the visible rocks and
        /// the keep-outs settled around them.
        /// </summary>
        public static RockField Active { get; set; }
        /// <summary>
        /// Copies each rock's undisturbed state, flags pile membership, records which rocks rest on
        /// which, and buckets every rock circle; all rocks start shown and none is dirty until
        /// SetKeepOuts marks them.
        /// </summary>
        public RockField(RockLayout layout, Func<float, float, float?> ground,
            Func<float, float, float?> farGround = null)
        {
            Layout = layout;
            this.ground = ground;
            // Without a separate sampler, the outer footing is measured on the same ground as the
            // seat.
            this.farGround = farGround ?? ground;
            int n = layout.Rocks.Count;
            position = new Vector2[n];
            groundY = new float[n];
            farGroundY = new float[n];
            shown = new bool[n];
            inPile = new bool[n];

            for (int i = 0; i < n; i++)
            {
                Rock s = layout.Rocks[i];
                foreach (SiteGardenFeatures.RockPile p in layout.Piles)
                {
                    // A rock counts as in a pile when its centre lies within the pile radius plus
                    // 0.4 m, e.g. a pile of radius 2 at the origin takes a rock at (2.3, 0), since
                    // 2.3 <= 2.4.
                    if ((new Vector2(s.X, s.Z) - p.Center).magnitude <= p.Radius + 0.4f)
                    {
                        inPile[i] = true;
                    }
                }

                position[i] = new Vector2(s.X, s.Z);
                groundY[i] = s.GroundY;
                farGroundY[i] = s.FarGroundY;
                shown[i] = true;
                // A Support of -1, which a default Rock reads as, or any out-of-range index leaves
                // the rock without an entry in stacked.
                if (s.Support >= 0 && s.Support < n)
                {
                    if (!stacked.TryGetValue(s.Support, out List<int> list))
                    {
                        stacked[s.Support] = list = new List<int>();
                    }

                    list.Add(i);
                }
                // A rock goes into every bucket its circle's bounding square touches, so any query
                // square overlapping that circle finds it.
                foreach ((int cx, int cz) key in Keys(s.X, s.Z, s.X, s.Z, s.Radius))
                {
                    Get(rockBuckets, key).Add(i);
                }
            }
        }

        /// <summary>
        /// Returns the bucket's list, creating and storing an empty one on first use so callers can
        /// add to it directly.
        /// </summary>
        private static List<T> Get<T>(Dictionary<(int cx, int cz), List<T>> buckets, (int cx, int cz) key)
        {
            if (!buckets.TryGetValue(key, out List<T> list))
            {
                buckets[key] = list = new List<T>();
            }

            return list;
        }

        /// <summary>The buckets a capsule from a to b of the given radius touches.</summary>
        private static IEnumerable<(int cx, int cz)> Keys(float ax, float az, float bx, float bz, float radius)
        {
            // Covers the bounding box of the capsule grown by the radius, e.g. from (1,1) to (5,1)
            // with radius 0.5: x from floor(0.5/4)=0 to floor(5.5/4)=1 and z from 0 to
            // floor(1.5/4)=0, giving (0,0) and (1,0); FloorToInt makes -0.5 fall in bucket -1.
            int x0 = Mathf.FloorToInt((Mathf.Min(ax, bx) - radius) / Bucket);
            int x1 = Mathf.FloorToInt((Mathf.Max(ax, bx) + radius) / Bucket);
            int z0 = Mathf.FloorToInt((Mathf.Min(az, bz) - radius) / Bucket);
            int z1 = Mathf.FloorToInt((Mathf.Max(az, bz) + radius) / Bucket);
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    yield return (x, z);
                }
            }
        }

        /// <summary>The rocks whose circles overlap the given circle, by their undisturbed positions.</summary>
        public void RocksNear(float x, float z, float radius, List<int> result)
        {
            // The caller's list is reused; it is cleared here and filled with indices in bucket
            // order, not sorted.
            result.Clear();
            foreach ((int cx, int cz) key in Keys(x, z, x, z, radius))
            {
                if (!rockBuckets.TryGetValue(key, out List<int> bucket))
                {
                    continue;
                }

                foreach (int index in bucket)
                {
                    Rock r = Layout.Rocks[index];
                    // A rock whose circle spans several buckets appears in each of them, so it is
                    // skipped once it is already in the result.
                    if (result.Contains(index))
                    {
                        continue;
                    }

                    float dx = r.X - x;
                    float dz = r.Z - z;
                    float reach = radius + r.Radius;
                    // Strict comparison: circles that only touch are not counted.
                    if (dx * dx + dz * dz < reach * reach)
                    {
                        result.Add(index);
                    }
                }
            }
        }

        /// <summary>Whether any rock comes within the clearance of a point.</summary>
        public bool Near(float x, float z, float clearance)
        {
            // Returns at the first hit, so a rock repeated across buckets costs nothing more; like
            // RocksNear it tests the undisturbed layout positions.
            foreach ((int cx, int cz) key in Keys(x, z, x, z, clearance))
            {
                if (!rockBuckets.TryGetValue(key, out List<int> bucket))
                {
                    continue;
                }

                foreach (int index in bucket)
                {
                    Rock r = Layout.Rocks[index];
                    float dx = r.X - x;
                    float dz = r.Z - z;
                    float reach = clearance + r.Radius;
                    if (dx * dx + dz * dz < reach * reach)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>The tops of the shown boulders and outcrops wide enough to stand on.</summary>
        public List<Vector3> PerchTops()
        {
            var tops = new List<Vector3>();
            for (int i = 0; i < Count; i++)
            {
                Rock r = Layout.Rocks[i];
                // Hidden rocks and kinds other than boulders and outcrops never offer a perch.
                if (!shown[i] || r.Kind is not (RockKind.Boulder or RockKind.Outcrop))
                {
                    continue;
                }

                // A full width under 0.5 m, i.e. HalfWidth below 0.25, is too narrow to stand on.
                if (r.HalfWidth * 2f < 0.5f)
                {
                    continue;
                }

                // Uses the current position and seat, so a moved rock reports its top where it now
                // stands; Top is the rock height less its sunk part.
                tops.Add(SiteFrame.ToUnity(position[i].x, groundY[i] + r.Top, position[i].y));
            }

            return tops;
        }

        /// <summary>
        /// Replaces the keep-outs an owner holds, marking every rock they could
        /// reach for a new answer. An empty or null list removes the owner.
        /// </summary>
        public void SetKeepOuts(string owner, IReadOnlyList<KeepOut> list, bool now = false)
        {
            // The urgency applies to every mark this call makes, both around the removed capsules
            // and around the new ones, and stays set until the next call.
            markUrgent = now;
            Received = true;
            if (owners.TryGetValue(owner, out (int Id, KeepOut[] Keep) previous))
            {
                // An identical list, compared in order, would only reproduce the current answers,
                // so nothing is removed or marked.
                if (Same(previous.Keep, list))
                {
                    return;
                }

                int oldId = previous.Id;
                foreach (KeepOut k in previous.Keep)
                {
                    foreach ((int cx, int cz) key in Keys(k.A.x, k.A.y, k.B.x, k.B.y, k.Radius))
                    {
                        if (keepBuckets.TryGetValue(key, out List<(int Owner, KeepOut Keep)> bucket))
                        {
                            // Removes every entry carrying the old id from each bucket, so later
                            // capsules of the same owner find their buckets already emptied.
                            bucket.RemoveAll(entry => entry.Owner == oldId);
                        }
                    }

                    // Rocks the old capsule pushed or hid must be revisited so they can return
                    // once it is gone.
                    MarkNear(k);
                }

                owners.Remove(owner);
            }

            // The old registration is already gone at this point, so a null or empty list simply
            // leaves the owner unregistered.
            if (list == null || list.Count == 0)
            {
                return;
            }

            int id = nextOwner++;
            // The capsules are copied into an array of their own, so later changes to the caller's
            // list do not alter what is stored or compared.
            var keep = new KeepOut[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                KeepOut k = keep[i] = list[i];
                foreach ((int cx, int cz) key in Keys(k.A.x, k.A.y, k.B.x, k.B.y, k.Radius))
                {
                    Get(keepBuckets, key).Add((id, k));
                }

                MarkNear(k);
            }

            owners[owner] = (id, keep);
        }

        /// <summary>
        /// Ordered, element-wise comparison: the same capsules in a different order count as a
        /// change and trigger a full re-mark.
        /// </summary>
        private static bool Same(KeepOut[] a, IReadOnlyList<KeepOut> b)
        {
            if (b == null)
            {
                return a.Length == 0;
            }

            if (a.Length != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i++)
            {
                if (!a[i].Equals(b[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Marks every rock a keep-out could reach as stale.</summary>
        private void MarkNear(KeepOut k)
        {
            // Widens the capsule by the largest move any rock may make, 0.7 m, and marks every
            // rock in the touched buckets, so some marked rocks simply recompute an unchanged
            // answer.
            foreach ((int cx, int cz) key in Keys(k.A.x, k.A.y, k.B.x, k.B.y, k.Radius + Mathf.Max(LargestShift, NestleReach)))
            {
                if (!rockBuckets.TryGetValue(key, out List<int> bucket))
                {
                    continue;
                }

                foreach (int index in bucket)
                {
                    // dirty keeps a rock from entering fresh twice before it is committed.
                    if (dirty.Add(index))
                    {
                        fresh.Add(index);
                    }

                    // Urgency is recorded even for a rock that was already dirty from a non-urgent
                    // change.
                    if (markUrgent)
                    {
                        urgent.Add(index);
                    }
                }
            }
        }

        /// <summary>Whether this field has been given any keep-outs yet.</summary>
        public bool Received { get; private set; }

        /// <summary>Whether any rock is still waiting for its answer.</summary>
        public bool Pending => dirty.Count > 0;

        /// <summary>How many rocks are still waiting (for diagnostics).</summary>
        public int PendingCount => dirty.Count;

        /// <summary>
        /// Rocks evaluated per parallel batch at most: small enough that the
        /// next wall-clock check lands quickly, big enough that the worker
        /// hand-off is amortised.
        /// </summary>
        private const int ParallelBatch = 2048;

        /// <summary>The smallest sub-batch worth handing to the workers on its own.</summary>
        private const int MinParallelBatch = 64;

        /// <summary>
        /// Per-rock evaluation cost estimate (ms), a moving average over the
        /// parallel batches. Seeded near a typical affected rock so the first
        /// pass neither starts tiny nor overruns; long-lived across calls on
        /// purpose - the rate is a machine property, not a per-drain one.
        /// </summary>
        private double msPerRock = 0.05;

        /// <summary>The rocks the next sub-batch has been taken as.</summary>
        private readonly List<int> batch = new();

        /// <summary>Which rocks have been taken into this batch.</summary>
        private readonly HashSet<int> inBatch = new();

        /// <summary>The batch's evaluations, slot by slot, grown rather than reallocated as the estimate settles.</summary>
        private (Vector2 Point, bool Free)[] evaluated = Array.Empty<(Vector2, bool)>();

        /// <summary>
        /// Caps the overrun log in Resolve at ten messages over the field's lifetime.
        /// </summary>
        private int overrunLogs;
        private readonly List<int> changed = new(); //: the answers that changed, handed back for the host to act on
        private readonly List<int> fresh = new(); //: marked since the last pass, merged into pending before the next
        /// <summary>
        /// Scratch list for sorting the urgent rocks into index order.
        /// </summary>
        private readonly List<int> urgentOrder = new();
        private readonly Dictionary<int, List<int>> stacked = new(); //: of each rock, the ones resting on it

        /// <summary>
        /// The rocks by the buckets their undisturbed circles touch; filled once in the constructor
        /// and never changed.
        /// </summary>
        private readonly Dictionary<(int cx, int cz), List<int>> rockBuckets = new();
        private readonly Dictionary<(int cx, int cz), List<(int Owner, KeepOut Keep)>> keepBuckets = new(); //: the keep-outs by rock-circle bucket
        private readonly Dictionary<string, (int Id, KeepOut[] Keep)> owners = new(); //: by owner - owners come and go across a session, and a rock must only find the ones alive
        /// <summary>
        /// The seat computed for each batch slot alongside its evaluation,
        /// filled only by the parallel pass - null where the rock keeps its own.
        /// </summary>
        private (float At, float Far)?[] seats = Array.Empty<(float, float)?>();

        /// <summary>
        /// The same drain, the evaluations spread across the workers, results
        /// written into their batch slots and committed on the calling thread
        /// afterwards - the read side is frozen during the batch and the writes
        /// are disjoint, so no rock's answer can differ from the serial run's.
        /// </summary>
        public List<int> ResolveParallel(double budgetMs)
        {
            // The returned list is the shared changed field, overwritten by the next resolve, so
            // the caller must read it before calling again.
            changed.Clear();
            // With nothing stale, any leftover queue entries refer to already committed rocks and
            // are dropped.
            if (dirty.Count == 0)
            {
                pending.Clear();
                cursor = 0;
                fresh.Clear();
                urgent.Clear();
                return changed;
            }

            // The deadline is kept in Stopwatch ticks, e.g. a 2 ms budget at 10,000,000 ticks per
            // second ends 20,000 ticks from now.
            long deadline = Stopwatch.GetTimestamp() + (long)(budgetMs / 1000d * Stopwatch.Frequency);
            if (fresh.Count > 0)
            {
                Merge();
            }

            // This pass gives urgent rocks no precedence; they are drained in index order with the
            // rest.
            urgent.Clear();
            while (cursor < pending.Count && Stopwatch.GetTimestamp() < deadline)
            {
                batch.Clear();
                inBatch.Clear();
                long start = Stopwatch.GetTimestamp();
                double leftMs = (deadline - start) * 1000d / Stopwatch.Frequency;
                // Sizes the batch to what the remaining time allows at the current rate, e.g. 3 ms
                // left at 0.05 ms per rock gives 60, raised to the 64 floor, while 0.001 ms per
                // rock gives 3000, cut to 2048.
                int size = (int)Math.Clamp(leftMs / Math.Max(1e-5, msPerRock), MinParallelBatch, ParallelBatch);
                while (cursor < pending.Count && batch.Count < size)
                {
                    int index = pending[cursor++];
                    // Skips queue entries already committed and any index queued twice, which
                    // inBatch catches within one batch.
                    if (dirty.Contains(index) && inBatch.Add(index))
                    {
                        batch.Add(index);
                    }
                }

                if (batch.Count == 0)
                {
                    break;
                }

                // Grows to twice the needed size, so a rising estimate does not reallocate on
                // every batch.
                if (evaluated.Length < batch.Count)
                {
                    evaluated = new (Vector2, bool)[batch.Count * 2];
                    seats = new (float, float)?[batch.Count * 2];
                }

                (Vector2 Point, bool Free)[] results = evaluated;
                (float At, float Far)?[] seated = seats;
                // Locals pin the arrays and list the worker lambda reads, so it never goes through
                // the fields.
                List<int> list = batch;
                // Each call handles one slot and writes only results[k] and seated[k]; Evaluate
                // reads the keep-out buckets and the layout, and nothing writes them until the
                // commits below.
                Workers.For(0, list.Count, k =>
                {
                    int index = list[k];
                    (Vector2 Point, bool Free) answer = Evaluate(index);
                    results[k] = answer;
                    Rock r = Layout.Rocks[index];
                    // A seat is computed for a moved rock and for any rock resting on another,
                    // because whether its support is shown is decided only at commit time.
                    if (answer.Point != new Vector2(r.X, r.Z) || r.Support >= 0)
                    {
                        // A failed seat falls back to the built height, and a failed outer footing
                        // falls back to the seat.
                        float at = RockLayout.Seat(ground, in r, answer.Point) ?? r.GroundY;
                        seated[k] = (at, RockLayout.FarFooting(farGround, in r, answer.Point, at) ?? at);
                    }
                    else
                    {
                        seated[k] = null;
                    }
                }, -1);

                // Commits run serially in batch order; a commit that flips a support can mark
                // rocks above it, and the dirty check skips slots an earlier commit has already
                // settled.
                for (int k = 0; k < batch.Count; k++)
                {
                    if (dirty.Contains(batch[k]))
                    {
                        Commit(batch[k], results[k], seated[k]);
                    }
                }

                double tookMs = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
                // Halves toward the latest rate, which includes the commits, e.g. an estimate of
                // 0.05 and 64 rocks taking 1.6 ms (0.025 each) gives 0.0375.
                msPerRock = 0.5 * msPerRock + 0.5 * tookMs / batch.Count;
            }

            // Only a fully drained queue is dropped; otherwise cursor keeps its place for the next
            // call.
            if (cursor >= pending.Count)
            {
                pending.Clear();
                cursor = 0;
            }

            return changed;
        }

        /// <summary>
        /// Gives the stale rocks their answers, in index order, until the budget
        /// runs out - urgent rocks first and regardless of it. Returns the rocks
        /// whose answers changed.
        /// </summary>
        public List<int> Resolve(double budgetMs = double.PositiveInfinity)
        {
            changed.Clear();
            if (dirty.Count == 0)
            {
                pending.Clear();
                cursor = 0;
                fresh.Clear();
                urgent.Clear();
                return changed;
            }

            // An infinite budget drains everything, so the separate urgent pass is skipped.
            bool unbounded = double.IsPositiveInfinity(budgetMs);
            long deadline = unbounded
                ? long.MaxValue
                : Stopwatch.GetTimestamp() + (long)(budgetMs / 1000d * Stopwatch.Frequency);
            long start = Stopwatch.GetTimestamp();
            // Counts taken before Merge and the urgent pass clear them, for the overrun log.
            int freshCount = fresh.Count;
            int urgentCount = urgent.Count;
            if (fresh.Count > 0)
            {
                Merge();
            }

            long mergeTicks = Stopwatch.GetTimestamp() - start;
            // Urgent rocks are placed in ascending order regardless of the deadline; their pending
            // entries are later skipped because they are no longer dirty.
            if (!unbounded && urgent.Count > 0)
            {
                urgentOrder.Clear();
                urgentOrder.AddRange(urgent);
                urgentOrder.Sort();
                foreach (int index in urgentOrder)
                {
                    if (dirty.Contains(index))
                    {
                        Place(index);
                    }
                }
            }

            urgent.Clear();
            int done = 0;
            long slowest = 0L, slowestEvaluate = 0L;
            int slowestNearby = 0, slowestRock = -1;
            while (cursor < pending.Count)
            {
                int index = pending[cursor];
                if (!dirty.Contains(index))
                {
                    cursor++;
                    continue;
                }

                // done > 0 guarantees at least one rock per call, so even a zero budget makes
                // progress.
                if (!unbounded && done > 0 && Stopwatch.GetTimestamp() > deadline)
                {
                    break;
                }

                done++;
                cursor++;
                long t0 = Stopwatch.GetTimestamp();
                (Vector2 Point, bool Free) answer = Evaluate(index);
                long evaluateTicks = Stopwatch.GetTimestamp() - t0;
                Commit(index, answer, null);
                long took = Stopwatch.GetTimestamp() - t0;
                if (took > slowest)
                {
                    slowest = took;
                    slowestEvaluate = evaluateTicks;
                    // The calling thread's nearby list still holds what Evaluate collected for
                    // this rock, so its count is the keep-outs it was tested against.
                    slowestNearby = nearbyOfThread?.Count ?? 0;
                    slowestRock = index;
                }
            }

            if (cursor >= pending.Count)
            {
                pending.Clear();
                cursor = 0;
            }

            double totalMs = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
            // Logs only overruns of more than 20 ms past the budget, and only the first ten times
            // (overrunLogs counts 0 to 9).
            if (!unbounded && totalMs > budgetMs + 20d && overrunLogs++ < 10)
            {
                double toMs = 1000d / Stopwatch.Frequency;
                string worst = slowestRock >= 0
                    ? $"{Layout.Rocks[slowestRock].Kind} of radius {Layout.Rocks[slowestRock].Radius:0.0} m at {Layout.Rocks[slowestRock].X:0}, {Layout.Rocks[slowestRock].Z:0}"
                    : "none";
                UnityEngine.Debug.Log(
                    $"Rock keep-outs: {totalMs:0} ms for a {budgetMs:0.#} ms budget: merged {freshCount} marked rocks in " +
                    $"{mergeTicks * toMs:0} ms, {urgentCount} urgent, {done} evaluated (slowest {slowest * toMs:0.0} ms, " +
                    $"{slowestEvaluate * toMs:0.0} ms of it to evaluate, {slowestNearby} keep-outs near it, " +
                    worst + "), " +
                    $"{changed.Count} changed, {dirty.Count} still waiting.");
            }

            return changed;
        }

        /// <summary>Merges the freshly marked rocks into the undrained rest of pending, keeping it ascending.</summary>
        private void Merge()
        {
            using (PerfMarkers.Load("RockMerge").Auto())
            {
                // A two-pointer merge of the sorted fresh list with pending from cursor, taking
                // pending first on ties, e.g. pending [3,7,9] with cursor 1 and fresh [8,2] gives
                // [2,7,8,9]; entries before cursor are dropped.
                fresh.Sort();
                merged.Clear();
                int a = cursor;
                int b = 0;
                while (a < pending.Count || b < fresh.Count)
                {
                    if (b < fresh.Count && (a >= pending.Count || pending[a] > fresh[b]))
                    {
                        merged.Add(fresh[b++]);
                    }
                    else
                    {
                        merged.Add(pending[a++]);
                    }
                }

                (pending, merged) = (merged, pending);
                // The merged list holds only undrained entries, so draining restarts at its head.
                cursor = 0;
                fresh.Clear();
            }
        }

        /// <summary>
        /// Serial placement: the seat is computed inside Commit rather than passed in.
        /// </summary>
        private void Place(int i) => Commit(i, Evaluate(i), null);

        private void Commit(int i, (Vector2 Point, bool Free) answer, (float At, float Far)? seat)
        {
            // Removed first, so the rock counts as answered even when nothing about it changes.
            dirty.Remove(i);
            (Vector2 p, bool free) = answer;
            Rock r = Layout.Rocks[i];
            // A rock with no support, or whose support is currently shown, counts as supported.
            bool supported = r.Support < 0 || shown[r.Support];
            float at = r.GroundY;
            float far = r.FarGroundY;
            // Only a moved or unsupported rock is reseated; one back at its undisturbed spot with
            // its support shown returns to the built heights.
            if (p != new Vector2(r.X, r.Z) || !supported)
            {
                if (seat is { } s)
                {
                    at = s.At;
                    far = s.Far;
                }
                else
                {
                    at = RockLayout.Seat(ground, in r, p) ?? r.GroundY;
                    far = RockLayout.FarFooting(farGround, in r, p, at) ?? at;
                }
            }

            // An identical answer is not reported in changed.
            if (p == position[i] && free == shown[i] && at == groundY[i] && far == farGroundY[i])
            {
                return;
            }

            // Read before shown is overwritten, since only a visibility flip affects the rocks
            // stacked on this one.
            bool flipped = free != shown[i];
            position[i] = p;
            groundY[i] = at;
            farGroundY[i] = far;
            shown[i] = free;
            changed.Add(i);
            // The rocks resting on this one are re-marked and appended to the end of pending, so
            // this drain or a later one revisits them.
            if (flipped && stacked.TryGetValue(i, out List<int> resting))
            {
                foreach (int above in resting)
                {
                    if (dirty.Add(above))
                    {
                        pending.Add(above);
                    }
                }
            }
        }

        /// <summary>The answer to where this rock sits now.</summary>
        public (Vector2 Point, bool Free) Evaluate(int i)
        {
            // All measurements start from the undisturbed layout position, never the current one,
            // so the answer does not depend on earlier answers.
            Rock r = Layout.Rocks[i];
            Vector2 p0 = new(r.X, r.Z);

            float max = MaxShift(r.Kind);
            List<(int Owner, KeepOut Keep)> nearby = nearbyOfThread ??= new List<(int, KeepOut)>();
            HashSet<(int Owner, KeepOut Keep)> seen = nearbySeenOfThread ??= new HashSet<(int, KeepOut)>();
            nearby.Clear();
            seen.Clear();
            // Keep-outs are bucketed with their own radius, so searching the rock circle grown by
            // the larger of its shift and the nest reach catches every capsule that could matter.
            foreach ((int cx, int cz) in Keys(r.X, r.Z, r.X, r.Z, r.Radius + Mathf.Max(max, NestleReach)))
            {
                if (!keepBuckets.TryGetValue((cx, cz), out List<(int, KeepOut)> bucket))
                {
                    continue;
                }

                foreach ((int, KeepOut) keep in bucket)
                {
                    // A capsule spanning several buckets is collected once; seen is reused per
                    // thread so parallel evaluations do not share it.
                    if (seen.Add(keep)) nearby.Add(keep);
                }
            }

            // With no keep-out near, the rock stays at its undisturbed position and shows.
            if (nearby.Count == 0)
            {
                return (p0, true);
            }

            // Collection order is bucket-dependent and set by the call history;
            // the surface the engine reacts to is not.
            nearby.Sort(static (a, b) => a.Owner == b.Owner
                ? a.Keep.A.x.CompareTo(b.Keep.A.x) : a.Owner.CompareTo(b.Owner));

            Vector2 p = p0;
            // Feeds the trunk-clearance cap, e.g. a pile rock near a circle of radius 1.0 keeps
            // only 0.3 m from its centre.
            bool pileRock = inPile[i];

            // A rock in a pile keeps no more than the trunk clearance from a circle.
            float up(KeepOut k) =>
                pileRock && k.A == k.B ? Mathf.Min(k.Radius, PileTrunkClearance) : k.Radius;

            // A nest: where more than one options a cobble's centre, the one
            // that draws it least off where it was.
            if (r.Kind is RockKind.Cobble or RockKind.Boulder)
            {
                // Starts at the nest reach, so only nestling keep-outs whose surface lies within
                // 0.6 m of the rock edge can pull it.
                float nest = NestleReach;
                for (int k = 0; k < nearby.Count; k++)
                {
                    KeepOut kk = nearby[k].Keep;
                    if (!kk.Nestle)
                    {
                        continue;
                    }

                    Vector2 n = kk.Nearest(p0);
                    // The gap between the rock edge and the keep-out surface, e.g. a circle of
                    // radius 1 at the origin and a cobble of radius 0.2 at (1.5, 0) gives 1.5 - 1
                    // - 0.2 = 0.3.
                    float out_ = (p0 - n).magnitude - up(kk) - r.Radius;
                    // A rock already touching or overlapping (gap at most 0.01) is not pulled; the
                    // smallest gap wins, so the rock moves the least.
                    if (out_ > 0.01f && out_ < nest)
                    {
                        nest = out_;
                        Vector2 away = (p0 - n).magnitude > 1e-4f ? (p0 - n).normalized : Direction(r.Tint);
                        // Places the rock just 0.005 m off the surface along the same line, e.g.
                        // the cobble above moves to (1.205, 0).
                        p = n + away * (up(kk) + r.Radius + 0.005f);
                    }
                }
            }

            // Up to four passes, each pushing the rock out of the single deepest overlap at its
            // current point; one still overlapping after the last pass is hidden.
            for (int pass = 0; pass < 4; pass++)
            {
                int worst = -1;
                // Overlaps of 0.002 m or less are tolerated.
                float need = 0.002f;
                Vector2 nearest = default;
                for (int k = 0; k < nearby.Count; k++)
                {
                    KeepOut kk = nearby[k].Keep;
                    Vector2 n = kk.Nearest(p);
                    float gap = up(kk) + r.Radius - (p - n).magnitude;
                    if (gap > need)
                    {
                        need = gap;
                        worst = k;
                        nearest = n;
                    }
                }

                if (worst < 0)
                {
                    // The move is accepted within the larger of the kind's shift and 0.61 m, e.g.
                    // a slab (0.5) may move up to 0.61 m and a boulder 0.7 m; beyond that the rock
                    // hides at its undisturbed spot.
                    return (p - p0).magnitude <= Mathf.Max(max, 0.61f) ? (p, true) : (p0, false);
                }

                // A kind with no shift allowance, such as an outcrop, hides as soon as anything
                // overlaps it.
                if (max <= 0f)
                {
                    return (p0, false);
                }

                Vector2 away = p - nearest;
                float len = away.magnitude;
                away = len > 1e-4f ? away / len : Direction(r.Tint);
                // Pushes to 0.010 m beyond the surface; if this lands the rock in another capsule,
                // the next pass pushes it out of that one.
                p = nearest + away * (up(nearby[worst].Keep) + r.Radius + 0.010f);
            }

            return (p0, false);
        }

        /// <summary>
        /// Maps a value to the unit vector at angle value times 2π, e.g. 0.25 points along +y; it
        /// gives a rock whose centre sits exactly on a keep-out a fixed, per-rock push direction.
        /// </summary>
        private static Vector2 Direction(float value)
        {
            float a = value * Mathf.PI * 2f;
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }

        /// <summary>A capsule from A to B (a circle where they meet) that rocks keep out of.</summary>
        public readonly struct KeepOut : System.IEquatable<KeepOut>
        {
            /// <summary>
            /// A and B are ground-plane points (x, z); Radius is the clearance around the segment
            /// between them.
            /// </summary>
            public readonly Vector2 A, B;
            public readonly float Radius;
            public readonly bool Nestle;

            public KeepOut(Vector2 a, Vector2 b, float radius, bool nestle = false)
            {
                A = a;
                B = b;
                Radius = radius;
                Nestle = nestle;
            }

            /// <summary>
            /// A circle is a capsule whose two ends coincide, which is also what the pile
            /// trunk-clearance cap tests for.
            /// </summary>
            public static KeepOut Circle(float x, float z, float radius, bool nestle = false) =>
                new(new Vector2(x, z), new Vector2(x, z), radius, nestle);

            /// <summary>
            /// Exact float comparison of all four fields, used by Same to detect an unchanged list.
            /// </summary>
            public bool Equals(KeepOut other) =>
                A == other.A && B == other.B && Radius == other.Radius && Nestle == other.Nestle;

            public override bool Equals(object obj) => obj is KeepOut other && Equals(other);

            /// <summary>
            /// Projects p onto the segment and clamps to its ends, e.g. A (0,0), B (4,0): p (1,3)
            /// gives u = 0.25 and (1,0), p (6,1) clamps to (4,0); a segment shorter than 1e-4 is
            /// treated as the point A.
            /// </summary>
            public Vector2 Nearest(Vector2 p)
            {
                Vector2 d = B - A;
                float l2 = d.sqrMagnitude;
                if (l2 < 1e-8f)
                {
                    return A;
                }

                float u = Mathf.Clamp01(Vector2.Dot(p - A, d) / l2);
                return A + d * u;
            }
        }

        /// <summary>The site this game is on.</summary>
        public static uint SiteSeed { get; set; } = GroundRandom.SiteSeed("pacific-flight");
    }

    /// <summary>One rock of the scatter, as drawn live on a site.</summary>
    public struct Rock
    {
        /// <summary>
        /// The undisturbed centre on the ground plane, which buckets, keep-out searches and
        /// displacement limits are all measured from.
        /// </summary>
        public float X, Z;
        public float GroundY; //: the drop that was here when the rock was put
        public float FarGroundY;
        public float Yaw, TiltX, TiltZ; //: radians
        public float HalfWidth;
        public float Height, HalfDepth, Sink;
        public float Radius;
        public byte Shape;
        public RockKind Kind;
        public int Hex;
        public float Tint;
        /// <summary>
        /// Stored offset by one so a default Rock reads Support as -1, meaning it rests on no other
        /// rock.
        /// </summary>
        int supportPlusOne;
        public int Support { get => supportPlusOne - 1; set => supportPlusOne = value + 1; }
        /// <summary>
        /// The exposed height above the seat, e.g. Height 1.2 with Sink 0.25 gives 0.9.
        /// </summary>
        public float Top => Height * (1f - Sink);
    }
}
