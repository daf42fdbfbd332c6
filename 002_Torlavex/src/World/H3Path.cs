/*
 * Turns H3 indexes into IJK coordinates relative to their base cell. Each resolution digit scales
 * the coordinates down, alternating between class III and class II steps, and then adds that
 * digit's unit vector. Distance is the largest component of the normalized difference. A path
 * interpolates in cube coordinates, rounds each step and rebuilds each index by walking the digits
 * back up. Any failure to parse, to match, or to find a digit vector gives null or -1.
 */
using System.Collections.Generic;

namespace Torlavex.World
{
    // Hex-grid line drawing and measuring on H3 cell indexes, in IJK coordinates local to the base
    // cell. Cells of different resolutions or base cells, or on a pentagon base cell, have no path.
    public static class H3Path
    {
        const int MaxResolution = 15;

        static readonly int[][] UnitVectors =
        {
            new[] { 0, 0, 0 },
            new[] { 0, 0, 1 },
            new[] { 0, 1, 0 },
            new[] { 0, 1, 1 },
            new[] { 1, 0, 0 },
            new[] { 1, 0, 1 },
            new[] { 1, 1, 0 },
        };
        static readonly HashSet<int> PentagonBaseCells = new HashSet<int> { 4, 14, 24, 38, 49, 58, 63, 72, 83, 97, 107, 117 };

        // The cells on the line between two cells, both included, or null where no path joins them.
        public static List<string> GridPathCells(string start, string end)
        {
            // The end index is parsed but is only ever turned into target coordinates. Every
            // returned cell is rebuilt from the start index's base cell and resolution.
            if (!TryParse(start, out var s) || !TryParse(end, out var e)
                || !TryLocalIjk(s, e, out var target))
                return null;

            var origin = LocalIjk(s);
            var count = Distance(origin, target);
            var a = ToCube(origin);
            var b = ToCube(target);
            // Each step moves by one count-th of the cube difference. With count 0 the only cell
            // returned is the start, rebuilt from its coordinates.
            double di = count == 0 ? 0 : (b[0] - a[0]) / (double)count;
            double dj = count == 0 ? 0 : (b[1] - a[1]) / (double)count;
            double dk = count == 0 ? 0 : (b[2] - a[2]) / (double)count;
            var cells = new List<string>(count + 1);
            for (var n = 0; n <= count; n++)
            {
                // For example, the point (0.4, 0.4, -0.8) rounds to (0, 1, -1).
                var cube = CubeRound(a[0] + di * n, a[1] + dj * n, a[2] + dk * n);
                // Back from cube to IJK coordinates.
                var cell = ToCell(s, Normalize(new[] { -cube[0], cube[1], 0 }));
                // If any rounded point cannot be written back as digits, the whole path is dropped
                // rather than returned with a gap.
                if (cell == null) return null;
                cells.Add(cell);
            }
            return cells;
        }

        // Steps between two cells, or -1 where no path joins them: a different base cell, a different
        // resolution, or a pentagon base cell.
        public static int GridDistance(string start, string end)
        {
            if (!TryParse(start, out var s) || !TryParse(end, out var e)
                || !TryLocalIjk(s, e, out var target))
                return -1;
            return Distance(LocalIjk(s), target);
        }

        // A cell index: at most sixteen hexadecimal digits, mode one.
        static bool TryParse(string index, out ulong value)
        {
            value = 0;
            // Sixteen hex digits fill 64 bits, so the parse cannot overflow. Characters that are
            // not hex digits throw FormatException, which is caught here.
            if (string.IsNullOrEmpty(index) || index.Length > 16) return false;
            try { value = System.Convert.ToUInt64(index, 16); }
            catch (System.FormatException) { return false; }
            // Bits 59 to 62 must hold 1. Every other mode is rejected.
            return ((value >> 59) & 15) == 1;
        }

        static int Resolution(ulong h) => (int)((h >> 52) & 15);
        static int BaseCell(ulong h) => (int)((h >> 45) & 127);
        /// <summary>
        /// Digit r takes three bits. Resolution 15 is the lowest triple, and each coarser
        /// resolution sits three bits higher.
        /// </summary>
        static int Digit(ulong h, int r) => (int)((h >> ((MaxResolution - r) * 3)) & 7);

        // A pair has a path only at the same resolution on the same base cell, and not a pentagon.
        static bool TryLocalIjk(ulong origin, ulong h, out int[] ijk)
        {
            ijk = null;
            if (Resolution(origin) != Resolution(h) || BaseCell(origin) != BaseCell(h))
                return false;
            if (PentagonBaseCells.Contains(BaseCell(h)))
                return false;
            ijk = LocalIjk(h);
            return true;
        }

        static int[] LocalIjk(ulong h)
        {
            var c = new[] { 0, 0, 0 };
            var r = Resolution(h);
            for (var i = 1; i <= r; i++)
            {
                // Scaling happens before the digit's vector is added. Odd resolutions use the
                // class III matrix and even ones the class II matrix, and ToCell undoes them in
                // the same pairing.
                c = Down(c, i % 2 == 1);
                var d = Digit(h, i);
                // Digit 0 adds the zero vector, and 7 is skipped, so both leave the coordinates
                // unchanged.
                if (d > 0 && d < 7) c = Normalize(Add(c, UnitVectors[d]));
            }
            return c;
        }

        static string ToCell(ulong origin, int[] ijk)
        {
            var r = Resolution(origin);
            // Keeps the bits from 45 up, which hold the mode, resolution and base cell. The loop
            // below then fills every digit finer than r with 7.
            ulong h = (origin >> 45) << 45;
            for (var i = r + 1; i <= MaxResolution; i++) h |= (ulong)7 << ((MaxResolution - i) * 3);

            var child = ijk;
            for (var res = r - 1; res >= 0; res--)
            {
                var current = child;
                var classIII = (res + 1) % 2 == 1;
                child = Up(child, classIII);
                var diff = Normalize(new[]
                {
                    current[0] - Down(child, classIII)[0],
                    current[1] - Down(child, classIII)[1],
                    current[2] - Down(child, classIII)[2],
                });
                // The digit is the index of the unit vector equal to the remainder. A remainder
                // that matches no entry cannot be written, so the cell is rejected.
                var found = System.Array.FindIndex(UnitVectors, u => u[0] == diff[0] && u[1] == diff[1] && u[2] == diff[2]);
                if (found < 0) return null;

                var shift = (MaxResolution - (res + 1)) * 3;
                h = (h & ~((ulong)7 << shift)) | ((ulong)found << shift);
            }
            // After all digits are peeled off, the coordinates must be back at the base cell's
            // origin. Anything left over means the point lies outside the base cell.
            if (child[0] != 0 || child[1] != 0 || child[2] != 0) return null;

            // Written as lowercase hex without leading zeros, whatever case the input used.
            return h.ToString("x");
        }

        static int[] Down(int[] c, bool classIII)
        {
            var m = classIII
                ? new[] { new[] { 3, 1, 0 }, new[] { 0, 3, 1 }, new[] { 1, 0, 3 } }
                : new[] { new[] { 3, 0, 1 }, new[] { 1, 3, 0 }, new[] { 0, 1, 3 } };
            return Normalize(new[]
            {
                m[0][0] * c[0] + m[0][1] * c[1] + m[0][2] * c[2],
                m[1][0] * c[0] + m[1][1] * c[1] + m[1][2] * c[2],
                m[2][0] * c[0] + m[2][1] * c[1] + m[2][2] * c[2],
            });
        }

        // Division by seven lands in the middle of a cube face, so the quotient takes the library's
        // rounding or two cells at a face come out transposed.
        static int[] Up(int[] c, bool classIII)
        {
            var c0 = c[0] - c[2];
            var c1 = c[1] - c[2];
            return classIII
                ? Normalize(new[] { Round((3 * c0 - c1) / 7.0), Round((c0 + 2 * c1) / 7.0), 0 })
                : Normalize(new[] { Round((2 * c0 + c1) / 7.0), Round((3 * c1 - c0) / 7.0), 0 });
        }

        static int Round(double value) => (int)System.Math.Round(value, System.MidpointRounding.AwayFromZero);

        static int[] Add(int[] a, int[] b) =>
            new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };

        // The library's rule: no component negative, and the smallest taken off the others, so at
        // least one component is zero.
        static int[] Normalize(int[] c)
        {
            var (i, j, k) = (c[0], c[1], c[2]);
            // For example, (-1, 2, 0) becomes (0, 3, 1). The minimum is 0, so nothing more is
            // taken off.
            if (i < 0) { j -= i; k -= i; i = 0; }
            if (j < 0) { i -= j; k -= j; j = 0; }
            if (k < 0) { i -= k; j -= k; k = 0; }
            var min = System.Math.Min(i, System.Math.Min(j, k));
            if (min > 0) { i -= min; j -= min; k -= min; }
            return new[] { i, j, k };
        }

        static int Distance(int[] a, int[] b)
        {
            var v = Normalize(new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] });
            // For example, a = (2, 0, 0) and b = (0, 1, 0) differ by (2, -1, 0), which normalizes
            // to (3, 0, 1), giving a distance of 3.
            return System.Math.Max(System.Math.Abs(v[0]), System.Math.Max(System.Math.Abs(v[1]), System.Math.Abs(v[2])));
        }

        static int[] ToCube(int[] c) => new[] { -c[0] + c[2], c[1] - c[2], -(-c[0] + c[2]) - (c[1] - c[2]) };

        // The cube grid's own rounding: the component furthest off its rounded value is recomputed
        // from the other two, so the three still sum to zero.
        static int[] CubeRound(double i, double j, double k)
        {
            var ri = Round(i); var rj = Round(j); var rk = Round(k);
            var di = System.Math.Abs(ri - i); var dj = System.Math.Abs(rj - j); var dk = System.Math.Abs(rk - k);
            // A tie never picks i. For (0.4, 0.4, -0.8), the offsets are 0.4, 0.4 and 0.2, so j is
            // recomputed as 0 - (-1) = 1.
            if (di > dj && di > dk) ri = -rj - rk;
            else if (dj > dk) rj = -ri - rk;
            else rk = -ri - rj;
            return new[] { ri, rj, rk };
        }
    }
}
