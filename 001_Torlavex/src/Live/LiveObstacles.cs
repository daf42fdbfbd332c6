/*
 * Collects obstacle capsules through a Builder, rounds them to millimetres, sorts them and drops
 * duplicates, then builds a fixed grid of 1 m cells over them. The grid is kept in compressed
 * form: start holds each cell's offset into items, and items holds shape indices. At, Along and
 * HeightAlong each find a cell, read its slice start[c]..start[c+1] and test only those shapes. An
 * instance is not changed after construction. Empty has no cells, so every query on it finds
 * nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    public sealed class LiveObstacles
    {
        /// <summary>
        /// A capsule: every point closer than radius to the segment from a to b. When a equals b it
        /// is a disc.
        /// </summary>
        public readonly struct Shape : IEquatable<Shape>
        {
            public readonly Vector2 a;
            public readonly Vector2 b;
            public readonly float radius;
            public readonly float height;
            public readonly Kind kind;
            public Shape(Vector2 a, Vector2 b, float radius, float height, Kind kind)
            { this.a = a; this.b = b; this.radius = radius; this.height = height; this.kind = kind; }
            public bool Contains(Vector2 p)
            {
                Vector2 axis = b - this.a;
                // t is where p projects onto the axis, clamped to 0..1 so the nearest point stays
                // on the segment; a zero-length axis uses a. Example: a=(0,0), b=(2,0), p=(3,1)
                // gives t=6/4, clamped to 1, nearest point (2,0), squared distance 2.
                float t = axis.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector2.Dot(p - this.a, axis) / axis.sqrMagnitude) : 0f;
                // The comparison is strict, so a point exactly on the rim is outside.
                return (this.a + axis * t - p).sqrMagnitude < this.radius * this.radius;
            }
            public bool Equals(Shape other)
                => this.a == other.a && b == other.b && radius.Equals(other.radius)
                   && height.Equals(other.height) && kind == other.kind;
            public override bool Equals(object obj) => obj is Shape s && this.Equals(s);
            public override int GetHashCode() => HashCode.Combine(this.a, b, radius, height, kind);
        }

        public enum Kind : byte { None, Fence, Solid }

        /// Collects from millimetre positions. Sorting makes the grid deterministic
        /// rather than only order-independent-in-practice.
        public sealed class Builder
        {
            private readonly List<Shape> shapes = new List<Shape>();
            /// <summary>
            /// Rounds to 0.001, so 1.23456 becomes 1.235. Values that differ only by float noise
            /// then compare equal, and the duplicate pass in Build removes them.
            /// </summary>
            private static float Mm(float v) => Mathf.Round(v * 1000f) / 1000f;
            private static Vector2 Mm(Vector2 p) => new Vector2(Mm(p.x), Mm(p.y));
            private void Add(Vector2 a, Vector2 b, float radius, float height, Kind kind)
                => shapes.Add(new Shape(Mm(a), Mm(b), Mm(radius), Mathf.Round(height * 100f) / 100f, kind));
            public void Stem(float x, float z, float stemRadius)
                => Add(new Vector2(x, z), new Vector2(x, z), Mathf.Max(0.02f, stemRadius) + ChickenClearance, 1f, Kind.Solid);
            public void Trunk(float x, float z, float crownRadius)
                => Add(new Vector2(x, z), new Vector2(x, z), LiveObstacles.TrunkRadius(crownRadius) + ChickenClearance, 2f, Kind.Solid);
            public void Decor(Vector2 a, Vector2 b, float radius, float height)
                => Add(a, b, radius + ChickenClearance + 0.03f, height, Kind.Solid);
            public void Post(float x, float z)
                => Add(new Vector2(x, z), new Vector2(x, z), LiveObstacles.FenceReach, 1.7f, Kind.Solid);
            /// <summary>
            /// Adds a Fence rail along a-b plus two Solid posts of radius 0.5 at the thirds. For
            /// a=(0,0) and b=(3,0) the posts sit at (1,0) and (2,0).
            /// </summary>
            public void Fence(Vector2 a, Vector2 b)
            {
                Add(a, b, LiveObstacles.FenceReach, 1.42f, Kind.Fence);
                for (int j = 1; j <= 2; j++)
                {
                    Vector2 post = Vector2.Lerp(a, b, j / 3f);
                    Add(post, post, LinePostReach, 1.7f, Kind.Solid);
                }
            }
            public LiveObstacles Build(int version)
            {
                // Orders shapes by every field, so shapes that are equal end up adjacent and the
                // final order does not depend on insertion order.
                shapes.Sort((s, t) =>
                {
                    int c = s.a.x.CompareTo(t.a.x);
                    if (c != 0) return c;
                    c = s.a.y.CompareTo(t.a.y);
                    if (c != 0) return c;
                    c = s.b.x.CompareTo(t.b.x);
                    if (c != 0) return c;
                    c = s.b.y.CompareTo(t.b.y);
                    if (c != 0) return c;
                    c = s.radius.CompareTo(t.radius);
                    if (c != 0) return c;
                    c = s.height.CompareTo(t.height);
                    return c != 0 ? c : ((int)s.kind).CompareTo((int)t.kind);
                });
                var ordered = new List<Shape>(shapes.Count);
                // Drops a shape that equals the one just kept, which removes all duplicates after
                // the sort.
                foreach (var s in shapes)
                    if (ordered.Count == 0 || !ordered[ordered.Count - 1].Equals(s)) ordered.Add(s);
                return new LiveObstacles(ordered.ToArray(), version);
            }
        }

        public const float ChickenClearance = 0.12f;
        public const float FenceReach = 0.3f;
        public const float LinePostReach = 0.5f;
        public static float TrunkRadius(float crownRadius)
            => Mathf.Clamp(0.08f * crownRadius, 0.08f, 0.4f);
        private const float CellMeters = 1f;

        public static readonly LiveObstacles Empty = new LiveObstacles(Array.Empty<Shape>(), 0);
        private readonly Shape[] shapes;
        public int Version { get; }
        public int Count => shapes.Length;
        public IReadOnlyList<Shape> Shapes => shapes;

        private readonly int x0, z0, columns, rows;
        private readonly int[] start = Array.Empty<int>();
        private readonly int[] items = Array.Empty<int>();

        private LiveObstacles(Shape[] shapes, int version)
        {
            this.shapes = shapes;
            Version = version;
            if (shapes.Length == 0) return;
            // Finds the range of cells touched by each capsule's bounding box, widened by its
            // radius, so the grid covers every shape.
            int x0 = int.MaxValue, z0 = int.MaxValue, x1 = int.MinValue, z1 = int.MinValue;
            foreach (var s in shapes)
            {
                x0 = Math.Min(x0, Cell(Mathf.Min(s.a.x, s.b.x) - s.radius));
                x1 = Math.Max(x1, Cell(Mathf.Max(s.a.x, s.b.x) + s.radius));
                z0 = Math.Min(z0, Cell(Mathf.Min(s.a.y, s.b.y) - s.radius));
                z1 = Math.Max(z1, Cell(Mathf.Max(s.a.y, s.b.y) + s.radius));
            }
            this.x0 = x0; this.z0 = z0;
            columns = x1 - x0 + 1;
            rows = z1 - z0 + 1;
            var buckets = new List<int>[columns * rows];
            for (int i = 0; i < shapes.Length; i++)
            {
                var s = shapes[i];
                for (int z = Cell(Mathf.Min(s.a.y, s.b.y) - s.radius); z <= Cell(Mathf.Max(s.a.y, s.b.y) + s.radius); z++)
                for (int x = Cell(Mathf.Min(s.a.x, s.b.x) - s.radius); x <= Cell(Mathf.Max(s.a.x, s.b.x) + s.radius); x++)
                {
                    var c = new Vector2((x + 0.5f) * CellMeters, (z + 0.5f) * CellMeters);
                    // Every point of a 1 m cell is within about 0.7071 of its centre. A capsule
                    // that reaches any part of the cell therefore contains the centre once its
                    // radius is grown by 0.7072. Some cells may be listed for a shape that only
                    // comes near them.
                    if (!new Shape(s.a, s.b, s.radius + 0.7072f, 0f, s.kind).Contains(c)) continue;
                    (buckets[(z - z0) * columns + (x - this.x0)] ??= new List<int>()).Add(i);
                }
            }
            // Prefix sums over bucket sizes. Counts [2,0,1] give start [0,2,2,3], and the extra
            // last entry lets every cell read start[c+1].
            start = new int[columns * rows + 1];
            int total = 0;
            for (int i = 0; i < buckets.Length; i++)
            { start[i] = total; total += buckets[i]?.Count ?? 0; }
            start[buckets.Length] = total;
            items = new int[total];
            for (int i = 0; i < buckets.Length; i++) buckets[i]?.CopyTo(items, start[i]);
        }

        private static int Cell(float v) => Mathf.FloorToInt(v / CellMeters);

        public Kind At(Vector2 p)
        {
            if (shapes.Length == 0) return Kind.None;
            // A point outside the grid is outside every shape.
            int x = Cell(p.x) - x0, z = Cell(p.y) - z0;
            if (x < 0 || z < 0 || x >= columns || z >= rows) return Kind.None;
            int c = z * columns + x;
            Kind found = Kind.None;
            for (int k = start[c]; k < start[c + 1]; k++)
            {
                var s = shapes[items[k]];
                // Relies on the enum order None < Fence < Solid. Shapes that cannot raise the
                // result are skipped, and the scan stops at Solid because nothing outranks it.
                if (s.kind <= found || !s.Contains(p)) continue;
                found = s.kind;
                if (found == Kind.Solid) break;
            }
            return found;
        }

        public bool Blocked(Vector2 p) => At(p) != Kind.None;

        public const int FenceBit = 1, SolidBit = 2;
        /// <summary>
        /// Returns FenceBit, SolidBit or both for shapes closer to the path a-b than their radius
        /// plus halfWidth. A shape listed in several cells may be tested more than once. It is
        /// skipped once its kind's bit is already set.
        /// </summary>
        public int Along(Vector2 a, Vector2 b, float halfWidth)
        {
            if (shapes.Length == 0) return 0;
            int minX = Cell(Mathf.Min(a.x, b.x) - halfWidth), minZ = Cell(Mathf.Min(a.y, b.y) - halfWidth);
            int maxX = Cell(Mathf.Max(a.x, b.x) + halfWidth), maxZ = Cell(Mathf.Max(a.y, b.y) + halfWidth);
            // The cell range is clamped to the grid. A path entirely outside it leaves x0 > x1 or
            // z0 > z1, so no cell is scanned and the result is 0.
            int x0 = Math.Max(0, minX - this.x0), x1 = Math.Min(columns - 1, maxX - this.x0);
            int z0 = Math.Max(0, minZ - this.z0), z1 = Math.Min(rows - 1, maxZ - this.z0);
            int found = 0;
            for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                int c = z * columns + x;
                for (int k = start[c]; k < start[c + 1]; k++)
                {
                    var s = shapes[items[k]];
                    int bit = s.kind == Kind.Solid ? SolidBit : FenceBit;
                    if ((found & bit) != 0) continue;
                    float r = s.radius + halfWidth;
                    if (SegmentDistanceSquared(a, b, s.a, s.b) >= r * r) continue;
                    if ((found |= bit) == (FenceBit | SolidBit)) return found;
                }
            }
            return found;
        }

        /// Squared distance between two segments.
        public static float SegmentDistanceSquared(Vector2 p1, Vector2 q1, Vector2 p2, Vector2 q2)
        {
            const float epsilon = 1e-10f;
            Vector2 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector2.Dot(d2, r);
            float s, t;
            // Both segments are points, so the result is the squared distance between them.
            if (a <= epsilon && e <= epsilon) return r.sqrMagnitude;
            if (a <= epsilon) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector2.Dot(d1, r);
                if (e <= epsilon) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector2.Dot(d1, d2), denom = a * e - b * b;
                    // For parallel segments denom is near zero, and s = 0 is used; t is then
                    // clamped below.
                    s = denom > epsilon ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    // When t leaves 0..1 it is pinned to the nearer end, and s is recomputed as
                    // the closest point on the first segment to that end.
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).sqrMagnitude;
        }

        /// Height across a segment: the tallest thing under it.
        public float HeightAlong(Vector2 a, Vector2 b) => HeightAlong(a, b, out _, out _);
        public float HeightAlong(Vector2 a, Vector2 b, out float first, out float last)
        {
            float highest = 0f;
            const float step = 0.1f;
            // Samples at most 0.1 m apart; a segment 0.25 long gives n=3. Because n is at least 1,
            // a zero-length segment is sampled twice at the same point.
            int n = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / step));
            int first_i = -1, last_i = -1;
            for (int i = 0; i <= n; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / (float)n);
                int x = Cell(p.x) - x0, z = Cell(p.y) - z0;
                if (x < 0 || z < 0 || x >= columns || z >= rows) continue;
                int c = z * columns + x;
                for (int k = start[c]; k < start[c + 1]; k++)
                {
                    // Tests every shape in the sample's cell, so the highest covering height wins
                    // regardless of kind.
                    if (!shapes[items[k]].Contains(p)) continue;
                    highest = Mathf.Max(highest, shapes[items[k]].height);
                    if (first_i < 0) first_i = i;
                    last_i = i;
                }
            }
            // Widens the hit range by one sample on each side and returns it as fractions of the
            // segment. With n=10 and hits at samples 3 to 5, first is 0.2 and last is 0.6. With no
            // hit, first is 0 and last is 1.
            first = first_i < 0 ? 0f : Mathf.Max(0, first_i - 1) / (float)n;
            last = first_i < 0 ? 1f : Mathf.Min(n, last_i + 1) / (float)n;
            return highest;
        }

        public bool SameShapes(LiveObstacles other)
        {
            // Compares index by index, which depends on the sorted order from Build. Version is
            // not compared.
            if (object.ReferenceEquals(other, null) || other.shapes.Length != shapes.Length) return false;
            for (int i = 0; i < shapes.Length; i++)
                if (!shapes[i].Equals(other.shapes[i])) return false;
            return true;
        }
    }
}
