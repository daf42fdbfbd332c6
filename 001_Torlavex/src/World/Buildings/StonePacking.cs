/*
 * Fills one wall course with stone outlines that do not overlap. Pack samples the band's lower and
 * upper limits for each column and builds a room field: each cell's distance to the band, to the
 * course ends and, later, to placed stones. It caches each 8 by 8 block's roomiest cell. Each pass
 * picks a roomy cell and grows a lobed outline round it by marching rays until they come within a
 * joint of used room, then smooths the radii. It then keeps the stone and carves its outline out
 * of the field, or, if the stone is too small, closes the room round it. The loop ends when no
 * block has room for the smallest stone plus a joint, or after 60000 passes; Outline gives the
 * interpolated radius used for carving.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World.Buildings
{
    // Packs irregular stones into one course of a wall. A room field holds,
    // for each cell, the distance to the band's edges, to the course's ends
    // and to the stones already placed. Each stone is grown lobe by lobe
    // until it comes within a joint of used room, then carved out of the field.
    public static class StonePacking
    {
        // Grid step of the room field.
        public const float Cell = 0.02f;
        // Stone radii and the longest lobe, as fractions of the rock size.
        public const float LargestRadius = 0.34f;
        /// <summary>
        /// With rockSize 0.5 m the largest radius is 0.17 m and the smallest 0.05 m.
        /// </summary>
        public const float SmallestRadius = 0.1f;
        /// <summary>
        /// The ellipse's long semi-axis can reach 2 times lean times Rcap, so this cap, not the
        /// ellipse, can be what limits the long lobes.
        /// </summary>
        public const float LongestRay = 0.52f;
        public const float Spread = 2f;
        // Side of a block of cells whose best room is cached, so the loop
        // need not scan the whole field for each stone.
        private const int Block = 8;

        /// <summary>
        /// Center is in course coordinates: x runs along the course from its start and y is in the
        /// same units as low and high. Radii[j] is the outline's reach at Angles[j], and the angles
        /// increase with j.
        /// </summary>
        public sealed class Stone
        {
            public Vector2 Center;
            public float[] Angles;
            public float[] Radii;
        }

        // Packs one course of the given length. low and high give the band
        // the stones may fill at a distance along it. rockSize and joint are
        // metres; random supplies every pick.
        public static List<Stone> Pack(float length,
            Func<float, float> low, Func<float, float> high,
            float rockSize, float joint, System.Random random)
        {
            var stones = new List<Stone>();
            // A course shorter than two cells yields no stones.
            if (length < 0.04f) return stones;

            // Columns are sampled at cell centres; min and max become the lowest ground and the
            // highest top over all columns, which fixes the field's vertical extent.
            int cells = Mathf.CeilToInt(length / Cell);
            var ground = new float[cells];
            var top = new float[cells];
            float min = float.MaxValue, max = float.MinValue;
            for (int i = 0; i < cells; i++)
            {
                float s = (i + 0.5f) * Cell;
                ground[i] = low(s);
                top[i] = high(s);
                min = Mathf.Min(min, ground[i]);
                max = Mathf.Max(max, top[i]);
            }
            // A band less than two cells tall over the whole course yields no stones.
            if (max - min < 0.04f) return stones;

            // Room starts at the distance to the nearer end of the course
            // and the nearer side of its band; minus one marks cells outside
            // the band.
            int rowsX = Mathf.CeilToInt((max - min) / Cell) + 1;
            // Cells are stored column by column: cell (i, k) is room[i * rowsX + k], and RoomAt,
            // RefreshBlock and the carving loops all index it this way. The extra row keeps the
            // top of the band inside the field.
            var room = new float[cells * rowsX];
            for (int i = 0; i < cells; i++)
            {
                float s = (i + 0.5f) * Cell;
                float end = Mathf.Min(s, length - s);
                for (int k = 0; k < rowsX; k++)
                {
                    float y = min + (k + 0.5f) * Cell;
                    // Example: on a 2 m course, a cell 0.3 m from the start, 0.1 m above ground
                    // and 0.4 m below the top gets room 0.1. A cell below ground or above the top
                    // gives a negative value and becomes -1.
                    float r = Mathf.Min(end, Mathf.Min(y - ground[i], top[i] - y));
                    room[i * rowsX + k] = r < 0 ? -1 : r;
                }
            }

            // Blocks group the cells 8 by 8, rounded up so the partial blocks at the far end and
            // at the top still count; blockBest and blockCell are indexed gx * blocksY + gy.
            int blocksX = (cells + Block - 1) / Block;
            int blocksY = (rowsX + Block - 1) / Block;
            var blockBest = new float[blocksX * blocksY];
            var blockCell = new int[blocksX * blocksY];

            // Rescans one block and stores its largest room and that cell's index. It starts at -1
            // and needs a strictly larger value, so a block with only -1 cells keeps best -1 and
            // cell -1. Every block touched must be refreshed whenever room changes, or the picker
            // reads stale maxima.
            void RefreshBlock(int gx, int gy)
            {
                float best = -1f;
                int cell = -1;
                for (int ix = gx * Block;
                     ix < Mathf.Min(cells, (gx + 1) * Block); ix++)
                    for (int iy = gy * Block;
                        iy < Mathf.Min(rowsX, (gy + 1) * Block); iy++)
                        if (room[ix * rowsX + iy] > best)
                        {
                            best = room[ix * rowsX + iy];
                            cell = ix * rowsX + iy;
                        }
                blockBest[gx * blocksY + gy] = best;
                blockCell[gx * blocksY + gy] = cell;
            }

            // Uniform float between a and b from the shared random, so the same seed and call
            // order reproduce the same course.
            float R(float a, float b) => a + (float)random.NextDouble() * (b - a);

            // Room at a point of the course; -1 outside the field.
            float RoomAt(float x, float y)
            {
                // Floors rather than rounds, so any point inside a cell reads that cell. Points
                // before the start, below min or past the field return -1, the same as cells
                // outside the band.
                int ix = Mathf.FloorToInt(x / Cell), iy = Mathf.FloorToInt((y - min) / Cell);
                return ix >= 0 && ix < cells && iy >= 0 && iy < rowsX ? room[ix * rowsX + iy] : -1f;
            }

            // Seeds every block's cache before the first pick.
            for (int gx = 0; gx < blocksX; gx++)
                for (int gy = 0; gy < blocksY; gy++) RefreshBlock(gx, gy);

            // R0 caps every stone's radius; rMin is the smallest radius the loop still tries to
            // fit.
            float R0 = rockSize * LargestRadius;
            float rMin = rockSize * SmallestRadius;

            // Reused list of the block indices that pass the threshold, cleared on each pass.
            var ties = new List<int>();
            // Each pass either adds a stone or zeroes the room round its centre, so room in the
            // field only ever shrinks.
            for (int guard = 0; guard < 60000; guard++)
            {
                float best = -1f;
                foreach (float best2 in blockBest) best = Mathf.Max(best, best2);
                // Cells set to 0 or -1 never reach this level, so used and outside cells cannot
                // stop the loop from ending.
                if (best < rMin + joint) break;

                // Pick a few blocks at random among those with enough room
                // and at least 55% of the best, and take the roomiest of them.
                float threshold = Mathf.Max(rMin + joint, best * 0.55f);
                // Example: with rMin 0.05, joint 0.01 and best 0.2, the threshold is max(0.06,
                // 0.11) = 0.11, so any block whose best room is at least 0.11 can be drawn.
                ties.Clear();
                for (int b = 0; b < blockBest.Length; b++)
                    if (blockBest[b] >= threshold) ties.Add(b);
                int bestCell = -1;
                best = -1f;
                // Eight draws with replacement keep the choice random but lean towards roomier
                // blocks. With positive sizes the block that holds best passes its own threshold,
                // so ties is never empty and bestCell is always set.
                for (int pick = 0; pick < Block && ties.Count > 0; pick++)
                {
                    int block = ties[random.Next(ties.Count)];
                    if (blockBest[block] > best)
                    {
                        best = blockBest[block];
                        bestCell = blockCell[block];
                    }
                }
                // Splits the flat index back into column and row; the centre is that cell's
                // midpoint in course coordinates.
                int ix = bestCell / rowsX, iy = bestCell % rowsX;
                var center = new Vector2(
                    (ix + 0.5f) * Cell, min + (iy + 0.5f) * Cell);

                // Radius: a joint inside the room, and a random fraction of
                // the largest stone.
                float Rcap = Mathf.Min(best - joint, R0 * R(0.55f, 1f));
                // Fewer lobes on smaller stones.
                int count = Rcap >= 0.085f ? 10 : Rcap >= 0.045f ? 8 : 6;
                // With rockSize 0.5, R0 is 0.17, so Rcap falls between about 0.094 and 0.17 unless
                // the room less a joint is smaller; an Rcap of 0.06 gets 8 lobes. lean stretches
                // one axis by lean and shrinks the other by lean to the power 0.3.
                float lean = R(1f, 1.6f);
                float rotate = R(-0.45f, 0.45f);
                // rotate turns the stretched axis by up to about 26 degrees either way; kx and ky
                // are random phases for the wobble.
                float kx = R(0, 6.3f), ky = R(0, 6.3f);
                // Up to two planes that flatten the stone.
                int modules = random.Next(0, 3);
                // Plane k lies at distance sMod[k] from the centre, facing direction aMod[k]; that
                // distance scales with Rcap and the square root of lean.
                var aMod = new float[modules];
                var sMod = new float[modules];
                for (int k = 0; k < modules; k++)
                {
                    aMod[k] = R(0, 6.3f);
                    sMod[k] = R(0.75f, 0.95f) * Rcap * Mathf.Sqrt(lean) * 2f;
                }

                // Each lobe is bounded by a stretched, rotated ellipse with
                // some wobble, cut by the planes, then grown until it comes
                // within a joint of used room.
                float x = Rcap * lean * 2f;
                // x and y are the ellipse's semi-axes in metres: with Rcap 0.1 and lean 1.6, x is
                // 0.32 and y about 0.17.
                float y = Rcap / Mathf.Pow(lean, 0.3f) * 2f;
                var angles = new float[count];
                var radii = new float[count];
                for (int j = 0; j < count; j++)
                {
                    // Even angles with some jitter.
                    float a = 2 * Mathf.PI * j / count + R(-0.12f, 0.12f);
                    // Direction measured in the rotated axes; the ellipse radius in that direction
                    // is 1 / sqrt(nx² / x² + ny² / y²).
                    float nx = Mathf.Cos(a - rotate), ny = Mathf.Sin(a - rotate);
                    float bound = 1 / Mathf.Sqrt(nx * nx / (x * x) + ny * ny / (y * y));
                    // The wobble scales the radius by up to 17% either way: SmallestRadius serves
                    // as the second-harmonic amplitude and 0.07 as the third.
                    bound *= 1 + SmallestRadius * Mathf.Sin(2 * a + kx) +
                        0.07f * Mathf.Sin(3 * a + ky);
                    for (int k = 0; k < modules; k++)
                    {
                        float crest = Mathf.Cos(a - aMod[k]);
                        // Only rays within about 87 degrees of a plane's normal meet it; for
                        // those, the distance to the plane along the ray is sMod / cos. Skipping
                        // near-parallel rays avoids huge bounds.
                        if (crest > 0.05f)
                            bound = Mathf.Min(bound, sMod[k] / crest);
                    }
                    var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    float r = 0;
                    // No lobe may extend past LongestRay times the rock size.
                    bound = Mathf.Min(bound, LongestRay * rockSize);
                    // Marches out in 1 cm steps, half a cell, testing the point one step ahead. It
                    // stops at the bound or where room falls to a joint or less, so each lobe ends
                    // about a joint short of the band edge or a placed stone. A lobe whose first
                    // step already fails gets radius 0.
                    while (r < bound && RoomAt(center.x + d.x * (r + 0.01f), center.y + d.y * (r + 0.01f)) > joint)
                        r += 0.01f;
                    // Angles keep their jitter of at most 0.12 rad, which is less than half the
                    // smallest lobe spacing, so they still increase with j as Outline needs.
                    angles[j] = a;
                    radii[j] = r;
                }

                // Each radius is capped by 1.3 times the smaller of its two
                // neighbours.
                var smooth = new float[count];
                // Compares against the raw neighbours, not the smoothed ones: radii 0.1, 0.2, 0.1
                // give the middle lobe min(0.2, 0.13) = 0.13. Indices wrap, so the first and last
                // lobes are neighbours.
                for (int j = 0; j < count; j++)
                    smooth[j] = Mathf.Min(radii[j], 1.3f * Mathf.Min(radii[(j - 1 + count) % count], radii[(j + 1) % count]));

                float mean = 0;
                foreach (float s in smooth) mean += s;
                mean /= count;
                // Drops stones whose mean smoothed radius is below 80% of rMin, e.g. below 0.04 m
                // when rMin is 0.05 m.
                if (mean < rMin * 0.8f)
                {
                    // Too small a stone is dropped, and the room round it is
                    // closed so the loop moves on.
                    float reach = rMin * 1.2f;
                    // The window is clamped to the field. The centre cell lies inside reach and
                    // had positive room, so it becomes 0 and cannot be picked again.
                    int i0 = Mathf.Max(0, Mathf.FloorToInt((center.x - reach) / Cell));
                    int i1 = Mathf.Min(cells - 1, Mathf.CeilToInt((center.x + reach) / Cell));
                    int j0 = Mathf.Max(0, Mathf.FloorToInt((center.y - reach - min) / Cell));
                    int j1 = Mathf.Min(rowsX - 1, Mathf.CeilToInt((center.y + reach - min) / Cell));
                    for (int ix2 = i0; ix2 <= i1; ix2++)
                        for (int iy2 = j0; iy2 <= j1; iy2++)
                        {
                            var p = new Vector2((ix2 + 0.5f) * Cell, min + (iy2 + 0.5f) * Cell);
                            if ((p - center).sqrMagnitude < reach * reach && room[ix2 * rowsX + iy2] > 0)
                                room[ix2 * rowsX + iy2] = 0;
                        }
                    // Dividing the window's cell bounds by 8 gives every block the window touched.
                    for (int i = i0 / Block; i <= i1 / Block; i++)
                        for (int k = j0 / Block; k <= j1 / Block; k++)
                            RefreshBlock(i, k);
                    continue;
                }
                // The stored stone keeps the smoothed radii, and the carving below uses the same
                // radii, so the field matches the stored outline.
                stones.Add(new Stone { Center = center, Angles = angles, Radii = smooth });

                // Carve the stone out of the room field: room at each nearby
                // cell becomes at most its distance outside the outline.
                var cutter = float.MinValue;
                foreach (float r in smooth) cutter = Mathf.Max(cutter, r);
                // Only cells within the largest radius plus R0 plus a joint of the centre are
                // examined; cells farther out keep their room.
                var clean = cutter + R0 + joint;
                int cX0 = Mathf.Max(0, Mathf.FloorToInt((center.x - clean) / Cell));
                int cX1 = Mathf.Min(cells - 1, Mathf.CeilToInt((center.x + clean) / Cell));
                int cY0 = Mathf.Max(0, Mathf.FloorToInt((center.y - clean - min) / Cell));
                int cY1 = Mathf.Min(rowsX - 1, Mathf.CeilToInt((center.y + clean - min) / Cell));
                for (int i = cX0; i <= cX1; i++)
                    for (int k = cY0; k <= cY1; k++)
                    {
                        int cell = i * rowsX + k;
                        // Used cells and cells outside the band (0 or -1) are skipped, so carving
                        // never raises them.
                        if (room[cell] <= 0) continue;
                        var p = new Vector2((i + 0.5f) * Cell, min + (k + 0.5f) * Cell);
                        var off = p - center;
                        // through is the distance from the outline to the cell along the ray from
                        // the centre, and is negative inside. For example, a cell 0.15 m from the
                        // centre where the outline reaches 0.12 m gets 0.03. Room only falls to
                        // that value and never below 0.
                        var through = off.magnitude - Outline(angles, smooth, Mathf.Atan2(off.y, off.x));
                        if (through < room[cell])
                            room[cell] = Mathf.Max(0f, through);
                    }

                // Refresh the blocks that changed.
                for (int i = cX0 / Block; i <= cX1 / Block; i++)
                    for (int k = cY0 / Block; k <= cY1 / Block; k++)
                        RefreshBlock(i, k);
            }
            return stones;
        }

        // Radius of the outline at an angle, interpolated between the lobes;
        // the last lobe wraps past 2π.
        private static float Outline(float[] angles, float[] radii, float angle)
        {
            // Expects the angles to increase and to span one turn, as Pack builds them. For each
            // lobe it moves the query angle into [lo, lo + 2π) and checks whether it falls before
            // the next lobe. The last lobe's upper angle is raised by 2π, so the span back to the
            // first lobe is covered.
            int lobes = angles.Length;
            for (int idx = 0; idx < lobes; idx++)
            {
                float lo = angles[idx];
                float hi = angles[(idx + 1) % lobes];
                if (idx + 1 == lobes) hi += 2 * Mathf.PI;
                float a = angle;
                while (a < lo) a += 2 * Mathf.PI;
                while (a >= lo + 2 * Mathf.PI) a -= 2 * Mathf.PI;
                if (a <= hi)
                    return Mathf.Lerp(radii[idx], radii[(idx + 1) % lobes], (a - lo) / Mathf.Max(1e-5f, hi - lo));
            }
            // Reached only if no span holds the angle.
            return radii[0];
        }
    }
}
