/*
 * Gives a surface to place pieces on from a rock field's own rocks. Near gathers the shown rocks
 * around a point together with their placement matrices, and At answers each height query by
 * mapping the point into every rock's frame and reading that shape's height grid. The grids are
 * built once per shape from a generated mesh and kept in static arrays, and one shared scratch
 * list receives each neighbour lookup, so these methods are not for concurrent use. Stamp hashes
 * the same rocks' state, so callers can tell when Near's answer may have changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Torlavex.Ground;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>
    /// What a rock field stands a piece on: the tops of the field's own rocks
    /// near a point, at the heights and tilts they are placed at.
    ///
    /// Each rock shape is rasterised to a height grid once, which is read in
    /// the rock's own frame.
    /// </summary>
    public sealed class RockTops
    {
        /// <summary>
        /// Each shape's grid is 256 by 256 cells spread over the x–z bounds of its mesh, so larger
        /// shapes get coarser cells.
        /// </summary>
        private const int Size = 256;

        // Extra reach added when looking up the rocks near a point.
        private const float MovedAside = 0.8f;

        /// <summary>
        /// These are indexed by shape, so shape numbers must be below 9; each grid and its span are
        /// filled together on first use.
        /// </summary>
        private static readonly float[][] grids = new float[9][];
        private static readonly Rect[] spans = new Rect[9];
        /// <summary>
        /// RocksNear fills this scratch list, and each call from Near or Stamp overwrites it.
        /// </summary>
        private static readonly List<int> near = new List<int>();
        /// <summary>
        /// Each entry holds the placement matrix, its inverse, the shape and the world height of
        /// the rock frame's point (0, 1, 0), which is At's first guess.
        /// </summary>
        private readonly List<(Matrix4x4 up, Matrix4x4 down, int shape, float resting)> rocks = new List<(Matrix4x4 up, Matrix4x4 down, int shape, float resting)>();

        /// <summary>The rocks within reach, or nothing where there are none near.</summary>
        public static RockTops Near(RockField field, float x, float z, float reach, bool far)
        {
            if (field == null) return null;

            // The lookup is widened by MovedAside, and the distance test below then trims the
            // result by each rock's own size.
            field.RocksNear(x, z, reach + MovedAside, near);

            RockTops tops = null;
            foreach (int index in near)
            {
                if (!field.Shown(index)) continue;

                Rock rock = field.Rock(index);
                Vector2 position = field.Position(index);

                // A rock's footprint fits its larger reach; one that stands
                // apart from the piece has nothing to say to it.
                float extent = Mathf.Max(rock.Radius, rock.HalfWidth, rock.HalfDepth) * 1.5f;
                // Worked: a rock of radius 0.4 gets an extent of 0.6, so with reach 1 it counts
                // when its centre is within 1.6.
                if ((position - new Vector2(x, z)).magnitude > reach + extent) continue;

                Matrix4x4 up = RockLayout.Placement(in rock, position,
                    far ? field.FarGroundY(index) : field.GroundY(index));

                // The result is created only when a rock qualifies, so callers get null rather
                // than an empty set.
                tops = tops ?? new RockTops();
                tops.rocks.Add((up, up.inverse, rock.Shape, up.MultiplyPoint3x4(Vector3.up).y));
            }
            return tops;
        }

        /// <summary>A value that changes with every rock a rock field's own geometry is read from.</summary>
        public static int Stamp(RockField field, float x, float z, float reach)
        {
            if (field == null) return 0;

            field.RocksNear(x, z, reach + MovedAside, near);
            // Both ground heights are hashed, so the stamp covers Near whichever value of far it
            // is given.
            int stamp = 17;
            foreach (int index in near)
                stamp = HashCode.Combine(stamp, index, field.Shown(index), field.Position(index),
                    field.GroundY(index), field.FarGroundY(index));
            return stamp;
        }

        /// <summary>The field's height at this point, or negative infinity where none of its rocks stand.</summary>
        public float At(float x, float z)
        {
            float best = float.NegativeInfinity;

            foreach (var rock in rocks)
            {
                float resting = rock.resting;
                bool held = false;
                // On a tilted rock, where a vertical line through (x, z) meets the grid depends on
                // the height it is taken at. The top is therefore re-read up to three times, each
                // time from the last top found.
                for (int step = 0; step < 3; step++)
                {
                    Vector3 point = rock.down.MultiplyPoint3x4(SiteFrame.ToUnity(x, resting, z));
                    float up = Height(rock.shape, point.x, point.z);
                    held = !float.IsNegativeInfinity(up);
                    // A read that falls off the grid, even on a later step, drops this rock
                    // entirely.
                    if (!held) break;
                    resting = rock.up.MultiplyPoint3x4(new Vector3(point.x, up, point.z)).y;
                }

                // The highest rock top wins, and negative infinity is left where no rock holds the
                // point.
                if (held && resting > best) best = resting;
            }
            return best;
        }

        /// <summary>The rock shape's top at this point of its own frame, or negative infinity off its grid.</summary>
        public static float Height(int shape, float u, float v)
        {
            float[] grid = Grid(shape);
            Rect span = spans[shape];

            // Coordinates are shifted half a cell so that whole numbers land on cell centres.
            // Worked: on a span 2 wide starting at 0, u = 1 gives 127.5, so cells 127 and 128 are
            // read.
            float fu = (u - span.xMin) / span.width * Size - 0.5f;
            float fv = (v - span.yMin) / span.height * Size - 0.5f;
            int cu = Mathf.FloorToInt(fu);
            int cv = Mathf.FloorToInt(fv);
            // Points up to one cell past the grid still read its edge cells; anything farther out
            // counts as off the rock.
            if (cu < -1 || cv < -1 || cu >= Size || cv >= Size) return float.NegativeInfinity;

            float best = float.NegativeInfinity;
            // The four cells around the point are combined by their maximum, not blended, so an
            // empty neighbouring cell never pulls the top down.
            for (int i = 0; i < 4; i++)
            {
                int bu = cu + (i & 1), bv = cv + (i >> 1);
                if (bu < 0 || bv < 0 || bu >= Size || bv >= Size) continue;
                best = Mathf.Max(best, grid[bv * Size + bu]);
            }
            return best;
        }

        /// <summary>The rock shape's top surface, rasterised straight down onto a height grid.</summary>
        private static float[] Grid(int shape)
        {
            if (grids[shape] != null) return grids[shape];

            Mesh mesh = RockMeshes.Build(shape, 0, true);
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            // Only the vertex and triangle arrays are kept. Unity does not allow Destroy outside
            // play mode, so DestroyImmediate is used there.
            if (Application.isPlaying) UnityEngine.Object.Destroy(mesh);
            else UnityEngine.Object.DestroyImmediate(mesh);

            float bu0 = float.PositiveInfinity, bu1 = float.NegativeInfinity;
            float bv0 = float.PositiveInfinity, bv1 = float.NegativeInfinity;
            foreach (Vector3 vertex in vertices)
            {
                bu0 = Mathf.Min(bu0, vertex.x); bu1 = Mathf.Max(bu1, vertex.x);
                bv0 = Mathf.Min(bv0, vertex.z); bv1 = Mathf.Max(bv1, vertex.z);
            }
            var span = spans[shape] = Rect.MinMaxRect(bu0, bv0, bu1, bv1);

            float[] grid = new float[Size * Size];
            Array.Fill(grid, float.NegativeInfinity);
            float cellU = span.width / Size, cellV = span.height / Size;

            // Each triangle is sampled about twice per cell along its longest
            // edge, keeping the highest point that lands in each cell.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]];
                Vector3 b = vertices[triangles[i + 1]];
                Vector3 c = vertices[triangles[i + 2]];
                float pixels = Mathf.Max(Cells(a, b, cellU, cellV), Cells(b, c, cellU, cellV), Cells(c, a, cellU, cellV));
                // Worked: an edge spanning 10 cells gives 21 steps and 253 barycentric samples
                // over the triangle; the steps are capped at 512 for very large triangles.
                int steps = Mathf.Min(512, Mathf.CeilToInt(pixels * 2) + 1);
                for (int u = 0; u <= steps; u++)
                    for (int v = 0; v + u <= steps; v++)
                    {
                        Vector3 point = a + (b - a) * (u / (float)steps) + (c - a) * (v / (float)steps);
                        int du = Mathf.Clamp(Mathf.FloorToInt((point.x - bu0) / cellU), 0, Size - 1);
                        int dv = Mathf.Clamp(Mathf.FloorToInt((point.z - bv0) / cellV), 0, Size - 1);
                        // Keeping the highest sample means lower faces never overwrite an upper
                        // one, so the grid holds the shape's top as seen from above.
                        if (point.y > grid[dv * Size + du]) grid[dv * Size + du] = point.y;
                    }
            }
            return grids[shape] = grid;
        }

        /// <summary>
        /// Gives the number of cells an edge spans along whichever grid direction it covers more
        /// of.
        /// </summary>
        private static float Cells(Vector3 a, Vector3 b, float cellU, float cellV) =>
            Mathf.Max(Mathf.Abs(a.x - b.x) / cellU, Mathf.Abs(a.z - b.z) / cellV);
    }
}
