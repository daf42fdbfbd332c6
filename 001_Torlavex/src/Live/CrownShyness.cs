/*
 * Pushes crowns apart where they crowd each other and turns the result into a shear for drawing.
 * Solve sums, for one crown, a push away from each overlapping neighbour, weighted by their
 * relative heights, and clips the total to a lean limit. Matrix turns the resulting Shape into a
 * shear anchored at the foot. Field keeps every crown in a grid of square cells and records each
 * registration, move or removal as a circle of change. On Flush it solves only the crowns with
 * targets inside those circles, sorted by id and spread over several calls when a time budget runs
 * out. Results reach callers only through ITarget.ShyGoal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// Crown shyness: each crown is pushed away from overlapping neighbours, the push
    /// depending on the relative heights of the pair.
    /// </summary>
    public static class CrownShyness
    {
        /// <summary>The <c>-crownShy off</c> launch switch.</summary>
        public static readonly bool Off = LaunchArguments.Value("-crownShy") == "off";

        /// <summary>
        /// X and Z place the centre on the ground plane; Solve returns None for a crown whose
        /// Radius or Height is at most 0.05.
        /// </summary>
        public readonly struct Crown
        {
            public readonly float X;
            public readonly float Z;
            public readonly float Radius;
            public readonly float Height;

            public Crown(float x, float z, float radius, float height)
            {
                X = x;
                Z = z;
                Radius = radius;
                Height = height;
            }
        }

        /// <summary>
        /// Caps a solved shift at 0.36 × the middle height, so the slope's length never exceeds
        /// 0.36 while middle is at least 0.1.
        /// </summary>
        public const float MaxLean = 0.36f;

        /// <summary>
        /// Clearance beyond touching is the larger of 0.15 and 4% of the smaller radius. For
        /// example, radii 2 and 5 get 0.15, while two radii of 10 get 0.4.
        /// </summary>
        public const float GapShare = 0.04f;
        public const float MinGap = 0.15f;

        /// <summary>
        /// The two height ratios of Push: no push up to UnderBelow, a full push from BesideFrom.
        /// </summary>
        public const float UnderBelow = 0.5f;
        public const float BesideFrom = 0.8f;

        /// <summary>
        /// How strongly a crown of height <paramref name="other"/> pushes one of height
        /// <paramref name="self"/>: 0 up to half its height, rising to 1 at 0.8 of it.
        /// </summary>
        public static float Push(float self, float other)
        {
            // Example: self 10 and other 6 give (0.6 - 0.5) / 0.3 ≈ 0.33; other 4 gives 0, and
            // other 9 gives 1 after clamping. A self height of zero or less is never pushed.
            return self <= 0f ? 0f : Mathf.Clamp01((other / self - UnderBelow) / (BesideFrom - UnderBelow));
        }

        /// <summary>
        /// Sums the pushes of all overlapping neighbours and clips the result to
        /// <see cref="MaxLean"/> times <paramref name="middle"/>. None when no neighbour pushes.
        /// </summary>
        public static Shape Solve(
            in Crown self,
            float middle,
            IReadOnlyList<Crown> others
        )
        {
            if (
                self.Radius <= 0.05f
                || self.Height <= 0.05f
                || others == null
            )
            {
                return Shape.None;
            }
            Vector2 shift = Vector2.zero;
            for (int q = 0; q < others.Count; q++)
            {
                Crown other = others[q];
                float dx = self.X - other.X;
                float dz = self.Z - other.Z;
                float centre = Mathf.Sqrt(dx * dx + dz * dz);
                // Centres closer than 0.01 give no usable direction, so that neighbour is ignored.
                if (centre < 0.01f || other.Radius <= 0f)
                {
                    continue;
                }
                // margin is the centre distance at which the pair stop interacting; gap is how far
                // inside it they are.
                float margin =
                    self.Radius + other.Radius + Mathf.Max(MinGap,
                        GapShare * Mathf.Min(self.Radius, other.Radius));
                float gap = margin - centre;
                if (gap <= 0f)
                {
                    continue;
                }
                // Only neighbours of more than half this crown's height push it.
                float push = Push(self.Height, other.Height);
                if (push <= 0f)
                {
                    continue;
                }
                // The gap is shared by the two push strengths. Equal heights give each crown half,
                // and a neighbour more than twice as tall has counter 0, so this crown takes the
                // whole gap. One neighbour never moves it by more than its own radius. Example:
                // radii 2 and 3, centres 4.15 apart, equal heights: margin 5.15, gap 1, alpha 0.5.
                float counter = Push(other.Height, self.Height);
                float alpha = Mathf.Min(self.Radius, gap * push / (push + counter));
                // The unit vector points from the neighbour to this crown, so each push moves away
                // from it.
                shift += alpha * new Vector2(dx / centre, dz / centre);
            }

            float magnitude = shift.magnitude;
            // Pushes from opposite sides that cancel also end as None.
            if (magnitude <= 1e-4f)
            {
                return Shape.None;
            }
            // middle is floored at 0.1 to keep the division bounded. Example: middle 5 caps the
            // shift at 1.8, so a summed shift of length 3 becomes 1.8, with a slope of length
            // 0.36.
            float eta = Mathf.Max(middle, 0.1f);
            Vector2 clipped =
                (shift / magnitude) * Mathf.Min(magnitude, MaxLean * eta);
            return new Shape(clipped, clipped / eta);
        }

        /// <summary>
        /// A shear by the shape's slope that leaves points at the foot's height in place.
        /// Identity for an empty shape.
        /// </summary>
        public static Matrix4x4 Matrix(in Shape shape, Vector3 foot)
        {
            if (shape.IsNone)
            {
                return Matrix4x4.identity;
            }
            // Each point moves by slope × (y - foot.y) in x and z. Points at foot height stay put,
            // and at middle height above the foot the offset equals the solved Shift.
            Vector2 slope = shape.Slope;
            Matrix4x4 matrix = Matrix4x4.identity;
            matrix.m01 = slope.x;
            matrix.m21 = slope.y;
            matrix.m03 = -slope.x * foot.y;
            matrix.m23 = -slope.y * foot.y;
            return matrix;
        }

        /// <summary>
        /// Shift is the clipped displacement from Solve; Slope is that displacement per unit of
        /// height above the foot, which Matrix applies.
        /// </summary>
        public readonly struct Shape : IEquatable<Shape>
        {
            /// <summary>The solve's displacement (dx, dz).</summary>
            public readonly Vector2 Shift;

            /// <summary>The displacement divided by the middle height.</summary>
            public readonly Vector2 Slope;

            public Shape(Vector2 shift, Vector2 slope)
            {
                Shift = shift;
                Slope = slope;
            }

            public bool IsNone => Shift == Vector2.zero && Slope == Vector2.zero;

            /// <summary>Linear blend of two shapes.</summary>
            public static Shape Lerp(in Shape a, in Shape b, float t) =>
                new Shape(Vector2.Lerp(a.Shift, b.Shift, t), Vector2.Lerp(a.Slope, b.Slope, t));

            /// <summary>Shifts within 1e-3 and slopes within 1e-4 count as the same.</summary>
            public bool Near(in Shape other) =>
                (Shift - other.Shift).sqrMagnitude < 1e-6f
                && (Slope - other.Slope).sqrMagnitude < 1e-8f;

            public bool Equals(Shape other) => Shift == other.Shift && Slope == other.Slope;

            public override bool Equals(object obj) => obj is Shape && Equals((Shape)obj);

            public override int GetHashCode() => HashCode.Combine(Shift, Slope);

            public static readonly Shape None = new Shape(Vector2.zero, Vector2.zero);
        }

        /// <summary>
        /// Receives a crown's solved shape. <paramref name="snap"/> is for a teleport or a load.
        /// </summary>
        public interface ITarget
        {
            /// <summary>
            /// snap arrives unchanged from the Flush call that produced the goal.
            /// </summary>
            void ShyGoal(in Shape goal, bool snap);
        }

        /// <summary>
        /// Crowns on a grid of square cells. Changes are collected, and a flush solves only the
        /// targets within reach of a change, in id order, within a time budget.
        /// </summary>
        public sealed class Field
        {
            /// <summary>
            /// Side of a grid cell in world units; SquareOf and Near must use the same size for
            /// their keys to agree.
            /// </summary>
            private const float Cell = 8f;
            /// <summary>
            /// Thresholds for Changed: a move of 0.02 on either axis, or a radius or height change
            /// of at least the larger of 0.05 and 2% of the stored value. MoveStep is also added to
            /// Reach to cover drift below that threshold.
            /// </summary>
            private const float MoveStep = 0.02f;
            private const float SizeShare = 0.02f;
            private const float SizeStep = 0.05f;

            /// <summary>
            /// Square holds the cell key the entry was placed under, so Unplace finds the right
            /// bucket even after Crown has changed.
            /// </summary>
            private sealed class Entry
            {
                public string Id;
                public Crown Crown;
                public float Middle;
                public ITarget Target;
                public long Square;
            }

            /// <summary>
            /// Ordinal keys, matching the ordinal id sort used for the solve order.
            /// </summary>
            private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
            /// <summary>
            /// Maps a cell key to the entries whose centres lie in that cell; empty buckets are
            /// removed.
            /// </summary>
            private readonly Dictionary<long, List<Entry>> squares = new Dictionary<long, List<Entry>>();
            /// <summary>
            /// Each change is a circle whose surroundings must be re-solved; radius 0 marks a
            /// target change at an unchanged crown.
            /// </summary>
            private readonly List<(float X, float Z, float Radius)> changes = new List<(float, float, float)>();
            private readonly HashSet<Entry> affected = new HashSet<Entry>();
            /// <summary>
            /// Scratch lists that every query refills; near is overwritten by each Near call.
            /// </summary>
            private readonly List<Entry> near = new List<Entry>();
            private readonly List<Crown> neighbours = new List<Crown>();

            public int Count => entries.Count;
            /// <summary>
            /// True while changes wait or a budgeted order is unfinished; calling Flush until this
            /// turns false completes all pending work.
            /// </summary>
            public bool Dirty => changes.Count > 0 || orderNext < order.Count;

            private static long SquareOf(float x, float z)
            {
                // floor(x / 8) fills the high 32 bits, and floor(z / 8) the low 32; the cast to
                // uint keeps a negative z from sign-extending into the x half. Example: x = -1, z
                // = 17 give cells -1 and 2. Near rebuilds keys with the same formula.
                return ((long)Mathf.FloorToInt(x / Cell) << 32) ^ (uint)Mathf.FloorToInt(z / Cell);
            }

            /// <summary>
            /// Entries still to solve, sorted by id; orderNext indexes the next one and carries
            /// over between flushes when the budget runs out.
            /// </summary>
            private readonly List<Entry> order = new List<Entry>();
            private int orderNext;

            /// <summary>How many goals the most recent <see cref="Flush"/> computed.</summary>
            public int LastSolved { get; private set; }

            /// <summary>
            /// Registers or updates a crown. A <c>null</c> <paramref name="target"/> keeps the
            /// crown as a neighbour without solving it.
            /// </summary>
            public void Set(
                string id,
                in Crown crown,
                float middle,
                ITarget target = null
            )
            {
                Entry entry;
                if (entries.TryGetValue(id, out entry))
                {
                    Crown old = entry.Crown;
                    // Target and middle always take the latest values, even when the crown counts
                    // as unchanged.
                    bool retarget = entry.Target != target;
                    entry.Target = target;
                    entry.Middle = middle;
                    // Compared with the stored crown, which is replaced only on a real change, so
                    // slow drift adds up. Two moves of 0.01 leave the second 0.02 from the stored
                    // position, which counts.
                    if (!Changed(in old, in crown))
                    {
                        if (retarget && target != null)
                        {
                            // A radius-0 change at the crown makes the next flush solve it and the
                            // crowns within reach, so a newly attached target gets a goal.
                            changes.Add((crown.X, crown.Z, 0f));
                        }
                        return;
                    }
                    // The change reaches every cow the old crown reached as well as the new one.
                    changes.Add((old.X, old.Z, old.Radius));
                    // Unplace has to run before Crown is replaced, while Square still names the
                    // old cell.
                    Unplace(entry);
                }
                else
                {
                    entries[id] = entry = new Entry
                    {
                        Id = id,
                        Middle = middle,
                        Target = target,
                    };
                }
                entry.Crown = crown;
                // largest only grows, so Reach stays wide enough for every crown ever registered,
                // removed ones included.
                largest = Mathf.Max(largest, crown.Radius);
                Place(entry);
                changes.Add((crown.X, crown.Z, crown.Radius));
            }

            /// <summary>Unregisters a crown and records its last place as a change.</summary>
            public void Remove(string id)
            {
                Entry entry;
                if (!entries.TryGetValue(id, out entry))
                {
                    return;
                }
                entries.Remove(id);
                Unplace(entry);
                // Crowns the removed one was pushing get re-solved on the next flush.
                changes.Add((entry.Crown.X, entry.Crown.Z, entry.Crown.Radius));
            }
            private float largest;

            private static bool Changed(in Crown a, in Crown b)
            {
                return Mathf.Abs(a.X - b.X) >= MoveStep
                    || Mathf.Abs(a.Z - b.Z) >= MoveStep
                    || Mathf.Abs(a.Radius - b.Radius)
                        >= Mathf.Max(SizeStep, SizeShare * a.Radius)
                    || Mathf.Abs(a.Height - b.Height)
                        >= Mathf.Max(SizeStep, SizeShare * a.Height);
            }

            private void Place(Entry entry)
            {
                entry.Square = SquareOf(entry.Crown.X, entry.Crown.Z);
                List<Entry> bucket;
                if (!squares.TryGetValue(entry.Square, out bucket))
                {
                    squares[entry.Square] = bucket = new List<Entry>();
                }
                bucket.Add(entry);
            }

            private void Unplace(Entry entry)
            {
                List<Entry> bucket;
                if (!squares.TryGetValue(entry.Square, out bucket))
                {
                    return;
                }
                // Dropping empty buckets keeps squares from holding cells that all crowns have
                // left.
                bucket.Remove(entry);
                if (bucket.Count == 0)
                {
                    squares.Remove(entry.Square);
                }
            }

            private void Near(float x, float z, float reach)
            {
                near.Clear();
                // Scans every cell touched by the square of side 2 × reach around the point, then
                // keeps only entries whose centre lies within reach.
                int minX = Mathf.FloorToInt((x - reach) / Cell);
                int maxX = Mathf.FloorToInt((x + reach) / Cell);
                int minZ = Mathf.FloorToInt((z - reach) / Cell);
                int maxZ = Mathf.FloorToInt((z + reach) / Cell);
                for (int sx = minX; sx <= maxX; sx++)
                {
                    for (int sz = minZ; sz <= maxZ; sz++)
                    {
                        List<Entry> bucket;
                        if (!squares.TryGetValue(((long)sx << 32) ^ (uint)sz, out bucket))
                        {
                            continue;
                        }
                        foreach (Entry entry in bucket)
                        {
                            float dx = entry.Crown.X - x;
                            float dz = entry.Crown.Z - z;
                            if (dx * dx + dz * dz <= reach * reach)
                            {
                                near.Add(entry);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// The widest distance at which a crown of <paramref name="radius"/> and any
            /// registered crown can push each other.
            /// </summary>
            private float Reach(float radius)
            {
                // Solve's margin uses the smaller radius in its GapShare term, so using largest
                // here can only widen the reach; MoveStep covers neighbours that drifted less than
                // the change threshold. Example: radius 2 with largest 6 gives 2 + 6 + 0.24 + 0.02
                // = 8.26.
                return radius + largest + Mathf.Max(MinGap, GapShare * largest) + MoveStep;
            }

            /// <summary>
            /// Solves the targets affected by pending changes. Work left when the budget runs
            /// out stays pending and the next flush continues it.
            /// </summary>
            public void Flush(bool snap, double budgetMs = double.PositiveInfinity)
            {
                LastSolved = 0;
                // An unfinished order is resumed before new changes are read; changes made in the
                // meantime wait until a flush after it completes.
                if (orderNext < order.Count)
                {
                    SolveOrder(snap, budgetMs);
                    return;
                }
                if (changes.Count == 0)
                {
                    return;
                }
                // affected is a set, so a crown reached by several changes is solved only once.
                affected.Clear();
                foreach ((float x, float z, float radius) in changes)
                {
                    Near(x, z, Reach(radius));
                    foreach (Entry entry in near)
                    {
                        // Crowns without a target serve only as neighbours and are never queued.
                        if (entry.Target != null)
                        {
                            affected.Add(entry);
                        }
                    }
                }
                changes.Clear();
                order.Clear();
                order.AddRange(affected);
                // Ordinal id order makes the solve order independent of dictionary and grid
                // iteration.
                order.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
                orderNext = 0;
                SolveOrder(snap, budgetMs);
            }

            private void SolveOrder(bool snap, double budgetMs)
            {
                Stopwatch clock = Stopwatch.StartNew();
                while (orderNext < order.Count)
                {
                    // The budget is checked only after one solve, so each call makes progress even
                    // with a zero budget.
                    if (LastSolved > 0 && clock.Elapsed.TotalMilliseconds >= budgetMs)
                    {
                        break;
                    }
                    Entry entry = order[orderNext++];
                    // Entries removed or replaced since the order was built, or without a
                    // target, are skipped.
                    if (
                        !entries.TryGetValue(entry.Id, out Entry current)
                        || current != entry
                        || entry.Target == null
                    )
                    {
                        continue;
                    }
                    // Neighbours are gathered from the crowns registered now, not from when the
                    // order was built.
                    Near(entry.Crown.X, entry.Crown.Z, Reach(entry.Crown.Radius));
                    neighbours.Clear();
                    foreach (Entry other in near)
                    {
                        // The entry always lies within its own reach, so it is excluded here.
                        if (other != entry)
                        {
                            neighbours.Add(other.Crown);
                        }
                    }
                    Shape field = CrownShyness.Solve(
                        in entry.Crown,
                        entry.Middle,
                        neighbours
                    );
                    entry.Target.ShyGoal(in field, snap);
                    LastSolved++;
                }
            }
        }
    }
}
