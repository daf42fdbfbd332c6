/*
 * Lays out square rings of terrain around the centre of an even-sized regional grid, each ring
 * twice as coarse as the one inside it, and turns them into meshes. The constructor fixes the
 * levels once. Build then samples heights through the caller's callback, memoising each grid point
 * per level, and emits one piece for each level and 45-degree sector. Outer-edge points that the
 * next coarser ring does not share are averaged from their neighbours, so adjacent rings meet
 * without cracks. Ring coordinates are cell offsets from Center, and X and Z turn them into world
 * positions.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace Torlavex.World
{
    public sealed class FarLandRings
    {
        /// <summary>
        /// Step is a level's sample spacing in cells. Inner and Outer are the half-widths, counted
        /// in cells from Center, of the ring's square hole and of its outer edge.
        /// </summary>
        public readonly struct Level
        {
            public readonly int Step;
            public readonly int Inner;
            public readonly int Outer;
            public Level(int step, int inner, int outer) { Step = step; Inner = inner; Outer = outer; }
        }

        public readonly int Center;
        public readonly double OriginX, OriginZ, CellX, CellZ;
        public readonly List<Level> Levels = new List<Level>();
        public const int Sectors = 8;

        public FarLandRings(int cells, double originX, double originZ, double cellX, double cellZ,
            int firstWidth, int width, double reach)
        {
            if (cells <= 0 || cells % 2 != 0) throw new ArgumentException($"The regional grid needs an even number of cells, not {cells}.");
            if (firstWidth < 1 || width < 2) throw new ArgumentException("Ring widths must be at least 1 and 2 cells.");
            Center = cells / 2;
            OriginX = originX; OriginZ = originZ; CellX = cellX; CellZ = cellZ;
            int inner = Center;
            for (int s = 0; s < 16; s++)
            {
                int step = 1 << s;
                // Rounding Outer up to a multiple of twice the step lets the next level's doubled
                // step land on whole samples. For example, cells 64, firstWidth 4 and width 8 give
                // Center 32, then levels (1, 32, 36), (2, 36, 52) and (4, 52, 84).
                int outer = RoundUp(inner + (s == 0 ? firstWidth : width) * step, 2 * step);
                Levels.Add(new Level(step, inner, outer));
                inner = outer;
                // Stops once the edge, measured with the smaller cell size, reaches reach, or
                // after sixteen levels.
                if (Math.Min(Math.Abs(cellX), Math.Abs(cellZ)) * outer >= reach) break;
            }
        }

        static int RoundUp(int value, int multiple) => (value + multiple - 1) / multiple * multiple;
        public double X(int column) => OriginX + (Center + column) * CellX;
        public double Z(int row) => OriginZ + (Center + row) * CellZ;

        public Vector2 Middle => new Vector2((float)X(0), (float)Z(0));

        public sealed class Piece
        {
            public int Level;
            public int Sector;
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<int> Triangles = new List<int>();
        }

        public List<Piece> Build(Func<double, double, bool, float> height, Func<float, bool> underwater)
        {
            List<Piece> result = new List<Piece>();
            foreach (Level level in Levels)
            {
                int step = level.Step;
                // Samples span -Outer..Outer inclusive at this level's step. Index expects u and v
                // to be multiples of step.
                int count = 2 * level.Outer / step + 1;
                float[] heights = new float[count * count];
                int Index(int u, int v) => (v + level.Outer) / step * count + (u + level.Outer) / step;

                float HeightAt(int u, int v)
                {
                    int i = Index(u, v);
                    if (!float.IsNaN(heights[i])) return heights[i];
                    bool outerLine = Math.Abs(u) == level.Outer || Math.Abs(v) == level.Outer;
                    float value;
                    // An outer-edge point at an odd multiple of step has no partner in the next
                    // level. It takes the mean of its two neighbours, which sit on even multiples
                    // and are sampled directly, so it lies on the coarser ring's straight edge.
                    if (outerLine && Math.Abs(u) == level.Outer && Math.Abs(v) % (2 * step) != 0)
                        value = 0.5f * (HeightAt(u, v - step) + HeightAt(u, v + step));
                    else if (outerLine && Math.Abs(v) == level.Outer && Math.Abs(u) % (2 * step) != 0)
                        value = 0.5f * (HeightAt(u - step, v) + HeightAt(u + step, v));
                    else
                        value = height(X(u), Z(v),
                            level.Inner == Center && step == 1 && Math.Max(Math.Abs(u), Math.Abs(v)) == Center);
                    return heights[i] = value;
                }

                // NaN marks a height not yet taken.
                for (int i = 0; i < heights.Length; i++) heights[i] = float.NaN;
                Piece[] pieces = new Piece[Sectors];
                int[][] local = new int[Sectors][];
                // Each quad goes to the 45-degree sector of its centre, so every piece has one step.
                for (int v = -level.Outer; v < level.Outer; v += step)
                for (int u = -level.Outer; u < level.Outer; u += step)
                {
                    // Quads wholly inside the hole are skipped.
                    if (u >= -level.Inner && u + step <= level.Inner && v >= -level.Inner && v + step <= level.Inner) continue;
                    float a = HeightAt(u, v), b = HeightAt(u + step, v), c = HeightAt(u, v + step), d = HeightAt(u + step, v + step);
                    if (underwater(a) && underwater(b) && underwater(c) && underwater(d)) continue;
                    double angle = Math.Atan2(v + 0.5 * step, u + 0.5 * step);
                    // atan2 gives -π..π, which maps to 0..8. The Min keeps an angle of exactly π
                    // in sector 7. For example, a centre at (10.5, 0.5) falls in sector 4 and one
                    // at (-10.5, -0.5) in sector 0.
                    int sector = Math.Min(Sectors - 1, (int)((angle + Math.PI) / (2 * Math.PI) * Sectors));
                    Piece piece = pieces[sector] = pieces[sector] ?? new Piece { Level = Levels.IndexOf(level), Sector = sector };
                    int[] localIndex = local[sector];
                    // Maps each grid sample to its vertex index in this sector's piece, -1 until
                    // used. Quads in one piece share corners, while each piece keeps its own
                    // copies.
                    if (localIndex == null) { localIndex = local[sector] = new int[count * count]; Array.Fill(localIndex, -1); }
                    int Vertex(int U, int V, float h)
                    {
                        int i = Index(U, V);
                        if (localIndex[i] < 0) { localIndex[i] = piece.Vertices.Count; piece.Vertices.Add(new Vector3((float)X(U), h, (float)Z(V))); }
                        return localIndex[i];
                    }
                    int A = Vertex(u, v, a), B = Vertex(u + step, v, b), C = Vertex(u, v + step, c), D = Vertex(u + step, v + step, d);
                    // Winding A, C, B then B, C, D is clockwise seen from above when CellX and
                    // CellZ are positive, which Unity draws as front faces.
                    piece.Triangles.Add(A); piece.Triangles.Add(C); piece.Triangles.Add(B);
                    piece.Triangles.Add(B); piece.Triangles.Add(C); piece.Triangles.Add(D);
                }
                // Sectors with no kept quads give no piece.
                foreach (Piece piece in pieces) if (piece != null) result.Add(piece);
            }
            return result;
        }
    }
}
