/*
 * Cuts a trunk mesh's triangles into horizontal rows and answers surface questions from the packed
 * result. Bake slices each triangle at every row height, joins the cut segments into loops and
 * follows the stem loop upward. It then measures each row's outermost wood along 48 bearings about
 * a smoothed middle and packs those radii into bytes, while loops beside the stem become 12-sided
 * outlines in the other arrays. BakeAboutAxis instead measures every row about the local origin
 * and keeps one unbroken run of rows. The queries read only the packed fields, and Radius,
 * Clearance, Nearest and Hit answer false unless Usable holds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Vegetation
{
    // Where the trunk is, shared by everything that walks it. The mesh says where bark
    // is and this table maps it, so nothing that needs to know where the trunk is has
    // to re-find the surface from the triangles.
    [Serializable] public sealed class BarkShell
    {
        /// <summary>
        /// Usable compares version against this, so a shell stored under another value makes
        /// Radius, Clearance, Nearest and Hit answer false and FindBranch answer 0.
        /// </summary>
        public const int BakeVersion = 8;
        public int        version;
        /// <summary>
        /// Side s lies on bearing s × 2π / Sides, measured with Atan2(z, x) about the row's middle;
        /// indices are wrapped modulo Sides, so the negative bearings Atan2 gives land on the right
        /// side.
        /// </summary>
        public const int  Sides = 48;       // about 7.5 degrees each
        /// <summary>
        /// Bake spaces rows by max(MinRowStep, top / (MaxRows - 1)), so up to 1.26 m the 0.02 step
        /// sets the count and above that the 64-row cap stretches the step; at 6 m rows sit about
        /// 0.095 apart.
        /// </summary>
        public const int  MaxRows = 64;
        /// <summary>
        /// Bake stops at this height whatever the stage height; BakeAboutAxis takes its top as
        /// given and only the row cap limits it.
        /// </summary>
        public const float MaxTop = 6f;
        private const float MinRowStep = 0.02f;
        /// <summary>
        /// Fewer sides with wood than this ends the trunk in Bake and marks a row invalid in
        /// BakeAboutAxis.
        /// </summary>
        private const int   MinSidesWithWood = 6;
        /// <summary>
        /// One multiplier in two roles: times a row's Typical distance it divides trunk cuts from
        /// limb cuts, and times rowStep it is the slack allowed when the stem centre moves between
        /// rows and when an outline is matched to one in the row below.
        /// </summary>
        private const float LimbReach = 2.5f;
        /// <summary>
        /// With a foot median of 200 mm, the first row whose median falls below 50 mm, and every
        /// row above it, is left out of the trunk table.
        /// </summary>
        private const float MinShareOfFoot = 0.25f;   // of the bottom row's girth; a row thinner than that ends the trunk

        /// <summary>
        /// Per row, the smoothed trunk centre in the horizontal plane, with Vector2.y holding world
        /// z; its length is the row count every other table is checked against.
        /// </summary>
        public Vector2[] middles = Array.Empty<Vector2>();
        /// <summary>
        /// Row-major, Sides bytes per row at index row * Sides + side; 0 means no wood on that
        /// side, and any other count times radiusStep gives metres.
        /// </summary>
        public byte[]    radius  = Array.Empty<byte>();
        /// <summary>
        /// Metres between rows; row k is read at height k * rowStep, the bake having cut just 1e-4
        /// above that.
        /// </summary>
        public float     rowStep;
        /// <summary>
        /// Set from Pack's scale times 0.001, because the unpacked radii are in millimetres.
        /// </summary>
        public float     radiusStep = 0.001f;          // metres per count
        public float     trunkPerMeter;
        /// <summary>
        /// One vector per row, read by RowWindAt only when its length equals Rows.
        /// </summary>
        public Vector3[] rowWind = Array.Empty<Vector3>();
        public Vector3 logLine;
        public int logLineVersion;
        /// <summary>
        /// A point in the shell's own space, turned into world space by OwlPerch; a height of 0 or
        /// below counts as no perch.
        /// </summary>
        public Vector3 owlPerch;
        public int owlPerchVersion;
        public const int OwlPerchVersion = 1;

        /// <summary>
        /// Heights below this many metres are never reported as a fork by FindBranch.
        /// </summary>
        internal const float BranchFoot  = 0.3f;
        internal const float BranchTouch = 0.05f;  // how close to the girth an outline has to be to be on it
        /// <summary>
        /// An outline whose mean radius is at least this share of the row's median girth is too
        /// heavy to count as a branch.
        /// </summary>
        internal const float LeaderShare = 0.5f;

        /// <summary>
        /// Passes the stored perch through the caller's matrix with MultiplyPoint3x4, so only the
        /// affine part applies; perch stays default whenever it returns false.
        /// </summary>
        public bool OwlPerch(in Matrix4x4 matrix, out Vector3 perch)
        {
            perch = default;
            if (owlPerchVersion != OwlPerchVersion || owlPerch.y <= 0f) return false;
            perch = matrix.MultiplyPoint3x4(owlPerch);
            return true;
        }
        /// <summary>
        /// Below zero means not yet found; FindBranch never returns a negative value, so once it
        /// has run the result sticks for this instance and later changes to the tables are not
        /// seen.
        /// </summary>
        [NonSerialized] private float branchHeight = -1f;   // Where the tree forks, cached per shell

        // Up to OtherPerRow a row, and only close to the trunk. Bearings are local to where each
        // one centres, not to the trunk. See KeepOthers.
        public int[]     otherStart  = Array.Empty<int>();   // per trunk row, where that row's limbs start
        public Vector2[] otherMiddles = Array.Empty<Vector2>();
        /// <summary>
        /// OtherSides bytes per outline at index outline * OtherSides + side, measured about that
        /// outline's own centre and scaled by otherStep.
        /// </summary>
        public byte[]    otherRadius = Array.Empty<byte>();
        public float     otherStep   = 0.001f;

        /// <summary>
        /// Counts rows from middles, which Bake trims to the accepted rows; a null table gives 0.
        /// </summary>
        public int   Rows    => middles?.Length ?? 0;
        /// <summary>
        /// Holds only for a current-version table of at least two rows whose radius array is
        /// exactly Rows × Sides, since the interpolating reads need two rows to blend.
        /// </summary>
        public bool  Usable  => version == BakeVersion && Rows >= 2
                                                    && radius is not null && radius.Length == Rows * Sides;
        /// <summary>
        /// Height of the last row: with 64 rows at 0.05 this is 3.15 m.
        /// </summary>
        public float Top     => (Rows - 1) * rowStep;
        // Row nearest any height
        public Vector3 RowWindAt(float y)
        {
            // An absent or mismatched wind table gives no wind rather than some other row's entry.
            if (rowWind == null || rowWind.Length != Rows || Rows <= 0) return Vector3.zero;
            // Rounds to the nearest row and clamps into the table, so with rowStep 0.1 a height of
            // 0.13 reads row 1 and any height above Top reads the last row; the floor on rowStep
            // keeps a zero step from dividing by zero.
            return rowWind[Mathf.Clamp(Mathf.RoundToInt(y / Mathf.Max(0.0001f, rowStep)), 0, Rows - 1)];
        }
        private static float SideStep => 2f * Mathf.PI / Sides;

        // Where the tree puts on its second trunk: a row with a second outline touching
        // this trunk's own girth there. Nothing to fork off otherwise, so a whole tree is
        // still one trunk.
        public float BranchHeight
        {
            get { if (branchHeight < 0f) branchHeight = FindBranch(); return branchHeight; }
        }

        /// <summary>
        /// Walks rows upward from the second and returns the height of the first row holding an
        /// outline that touches the trunk from outside, is lighter than it and does not carry on
        /// from below; with none it returns Top, and 0 for an unusable table.
        /// </summary>
        private float FindBranch()
        {
            if (!Usable) return 0f;
            // The number of rows otherStart covers; with no outlines kept the array is empty, this
            // is -1 and the loop never runs.
            int other = otherStart == null ? 0 : otherStart.Length - 1;
            // Starting at 1 lets GoesOnFromBelow read row k - 1, and k < other keeps otherStart[k
            // + 1] in range.
            for (int k = 1; k < Rows && k < other; k++)
            {
                if (k * rowStep < BranchFoot) continue;       // a girth on the ground isn't a branch either
                float girth = MedianRadius(radius, k) * radiusStep;   // median over the sides with wood
                // A row whose median is 0 has no girth for an outline to touch.
                if (girth <= 0f) continue;
                for (int i = otherStart[k]; i < otherStart[k + 1]; i++)
                {
                    float r = OtherRadius(i);
                    float reach = (otherMiddles[i] - middles[k]).magnitude;
                    if (reach + r <= girth) continue;         // inside this girth
                    // With girth 0.20, an outline of radius 0.05 centred 0.27 away reaches 0.32 so
                    // is not inside, its gap 0.27 − 0.05 − 0.20 = 0.02 is within BranchTouch, and
                    // 0.05 is under half the girth, so unless it carries on from below, its row is
                    // the fork.
                    if (reach - r - girth > BranchTouch) continue;
                    if (r >= girth * LeaderShare) continue;   // as heavy as the trunk: not a branch
                    if (GoesOnFromBelow(k, otherMiddles[i], r)) continue;   // same outline seen
                                                                            // again from the row below
                    return k * rowStep;
                }
            }
            // No qualifying outline anywhere: the table is one trunk and the fork is put at its
            // top.
            return Top;
        }

        // Mean all round rather than the widest side.
        private float OtherRadius(int outline)
        {
            float sum = 0f;
            for (int s = 0; s < OtherSides; s++) sum += otherRadius[outline * OtherSides + s];
            return sum / OtherSides * otherStep;
        }

        // An outline that carries on from one in the row below, outside that row's girth and
        // close enough to it, is the same limb seen again and is not counted.
        private bool GoesOnFromBelow(int k, Vector2 middle, float r)
        {
            // Uses the lower row's own girth and middle, so only outlines outside that row's trunk
            // can count as the same limb.
            float girthBelow = MedianRadius(radius, k - 1) * radiusStep;
            for (int i = otherStart[k - 1]; i < otherStart[k]; i++)
            {
                float reach = (otherMiddles[i] - middles[k - 1]).magnitude;
                if (reach + OtherRadius(i) <= girthBelow) continue;       // inside that girth
                // Centres closer than the two radii plus 2.5 row steps count as one limb rising
                // between the rows.
                if ((otherMiddles[i] - middle).magnitude <= r + OtherRadius(i) + LimbReach * rowStep)
                    return true;
            }
            return false;
        }

        // Stage-relative heights, centres and half-widths per row up to the cap.
        public static BarkShell Bake(IReadOnlyList<Vector3> triangles, float stageHeight)
        {
            // With stageHeight 0.01 the step stays at 0.02 and floor(0.5) + 1 gives one row, which
            // cannot be interpolated, so no shell is made.
            float top    = Mathf.Min(MaxTop, stageHeight);
            float step   = Mathf.Max(MinRowStep, top / (MaxRows - 1));
            int   rows   = Mathf.Min(MaxRows, Mathf.FloorToInt(top / step) + 1);
            if (rows < 2) return null;

            // Each row's cut through the triangles
            List<(Vector2 a, Vector2 b)>[] raw = new List<(Vector2, Vector2)>[rows];
            for (int r = 0; r < rows; r++) raw[r] = new List<(Vector2, Vector2)>();
            // Reads the list three vertices at a time as a flat triangle list; one or two trailing
            // vertices are ignored.
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                Vector3 p = triangles[i], q = triangles[i + 1], t = triangles[i + 2];
                float lo = Mathf.Min(p.y, Mathf.Min(q.y, t.y)), hi = Mathf.Max(p.y, Mathf.Max(q.y, t.y));
                // Only rows between the triangle's lowest and highest vertex are tried; Cut still
                // rejects a plane that misses it.
                for (int k = Mathf.Max(0, Mathf.CeilToInt(lo / step)); k < rows && k * step <= hi; k++)
                {
                    if (Cut(p, q, t, RowHeight(k, step), out Vector2 a, out Vector2 b)) raw[k].Add((a, b));
                }
            }

            // Loops that are not the stem go to others
            var others    = new List<List<(Vector2, Vector2)>>[rows];
            for (int r = 0; r < rows; r++) others[r] = new List<List<(Vector2, Vector2)>>();
            // After this each raw row holds only its stem loop, or nothing from the row where the
            // stem was lost, and every other loop sits in others.
            FollowStem(raw, step, others);

            Vector2[] each = new Vector2[rows];
            bool[]    seen = new bool[rows];
            // seen is false for a row with no cuts or only zero-length ones, and such rows add
            // nothing to the smoothing below.
            for (int r = 0; r < rows; r++) seen[r] = Middle(raw[r], out each[r]);

            Vector2[] middles = new Vector2[rows];
            // Each middle is the plain mean of the seen rows from r − 2 to r + 2, steadying the
            // centre against one bad row; a row with none seen nearby gets (0, 0).
            for (int r = 0; r < rows; r++)
            {
                Vector2 sum = Vector2.zero; int count = 0;
                for (int o = Mathf.Max(0, r - 2); o <= Mathf.Min(rows - 1, r + 2); o++)
                    if (seen[o]) { sum += each[o]; count++; }
                middles[r] = count > 0 ? sum / count : Vector2.zero;
            }
            ushort[] angular = new ushort[rows * Sides];
            int validRows = 0;
            int footGirth = 0;        // the bottom row defines 100%
            // Rows are accepted from the bottom up and the first failure ends the trunk, so no
            // accepted row ever lies above a gap.
            for (int r = 0; r < rows; r++)
            {
                bool ok = seen[r];
                if (ok)
                {
                    // Fills this row's 48 sides of angular in millimetres and returns how many
                    // have wood.
                    int wood = Row(raw[r], middles[r], angular, r);
                    if (wood < MinSidesWithWood) ok = false;
                    else
                    {
                        int girth = MedianRadius(angular, r);
                        if (r == 0) footGirth = girth;    // the share is a share of this tree's own foot
                        else if (girth < footGirth * MinShareOfFoot) ok = false;
                    }
                }
                // If row 0 itself fails, validRows stays 0 and no shell is made.
                if (!ok) break;
                validRows = r + 1;
            }
            if (validRows < 2) return null;

            // Half-widths packed to bytes with one scale for all sides, so the widest
            // side still fits a byte.
            var (radius, radiusStep) = Pack(angular, 0, validRows);

            var shell = new BarkShell
            {
                version            = BakeVersion,
                rowStep            = step,
                middles            = middles[..validRows],
                radius             = radius,
                radiusStep         = radiusStep * 0.001f,
            };
            // raw[r] is by now the single stem loop, so this picks out the parts of it lying
            // beyond 2.5 times its Typical distance and regroups them into separate outlines.
            for (int r = 0; r < validRows; r++)
            {
                // Cuts further out than the limb reach are limbs, kept as others.
                float reach      = LimbReach * Typical(raw[r], middles[r]);
                Vector2 middle   = middles[r];
                var   limbs      = raw[r].FindAll(cut => ((cut.a + cut.b) * 0.5f - middle).magnitude > reach);
                if (limbs.Count > 0) others[r].AddRange(Loops(limbs));
            }
            // Rows above the valid ones keep their whole cut as others.
            for (int r = validRows; r < rows; r++)
                if (raw[r].Count > 0) others[r].Add(raw[r]);
            // Has to run after middles is set, because KeepOthers measures each outline's gap from
            // its row's middle.
            shell.KeepOthers(others);
            return shell;
        }

        /// <summary>
        /// Finds the largest value over the given rows and divides everything by one shared scale
        /// of at least 1, so a table no wider than 255 mm keeps one millimetre per count.
        /// </summary>
        private static (byte[], float) Pack(ushort[] radii, int from, int rows)
        {
            int widest = 0;
            for (int i = from * Sides; i < (from + rows) * Sides; i++) widest = Mathf.Max(widest, radii[i]);
            // With a widest side of 510 mm the scale is 2, so a 300 mm side is stored as 150 and
            // reads back as 150 × 0.002 = 0.3 m.
            float scale = Mathf.Max(1f, widest / 255f);
            var bytes = new byte[rows * Sides];
            for (int i = 0; i < bytes.Length; i++)
            {
                ushort r = radii[from * Sides + i];
                // Any nonzero side stays at least 1 after rounding, so thin wood is never read as
                // no wood, and empty sides keep 0.
                bytes[i] = r == 0 ? (byte)0 : (byte)Mathf.Clamp(Mathf.RoundToInt(r / scale), 1, 255);
            }
            return (bytes, scale);
        }

        // Angles about one line rather than about each cut's own middle, so what comes
        // out is a cross-section about the line the trunk turns about. Cuts further than
        // reach from the axis are dropped.
        public static BarkShell BakeAboutAxis(IReadOnlyList<Vector3> triangles, float top, float reach, float keep, out float bottom)
        {
            bottom = 0f;
            // The same row spacing as Bake, but top is not capped at MaxTop, so a tall top
            // stretches the step over 64 rows.
            float step = Mathf.Max(MinRowStep, top / (MaxRows - 1));
            int rows   = Mathf.Min(MaxRows, Mathf.FloorToInt(top / step) + 1);
            if (rows < 2) return null;

            var cuts = new List<(Vector2 a, Vector2 b)>[rows];
            for (int r = 0; r < rows; r++) cuts[r] = new List<(Vector2, Vector2)>();
            // Slices the triangles exactly as Bake does, but keeps all of a row's cuts together
            // with no stem following and no limb split.
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                Vector3 p = triangles[i], q = triangles[i + 1], t = triangles[i + 2];
                float lo = Mathf.Min(p.y, Mathf.Min(q.y, t.y)), hi = Mathf.Max(p.y, Mathf.Max(q.y, t.y));
                for (int k = Mathf.Max(0, Mathf.CeilToInt(lo / step)); k < rows && k * step <= hi; k++)
                {
                    if (Cut(p, q, t, RowHeight(k, step), out Vector2 a, out Vector2 b)) cuts[k].Add((a, b));
                }
            }

            ushort[] outer = new ushort[rows * Sides];
            bool[]   valid = new bool[rows];
            float[]  out8  = new float[Sides];
            for (int r = 0; r < rows; r++)
            {
                Array.Clear(out8, 0, Sides);
                // Bearings and radii are taken about the local origin rather than a per-row
                // middle, and cuts whose midpoints lie beyond reach from it are left out.
                Outer(cuts[r], Vector2.zero, reach, out8);
                int wood = 0;
                for (int s = 0; s < Sides; s++)
                {
                    if (out8[s] > 0f) wood++;
                    outer[r * Sides + s] = (ushort)Mathf.Clamp(Mathf.RoundToInt(out8[s] * 1000f), 0, ushort.MaxValue);
                }
                valid[r] = wood >= MinSidesWithWood;
            }

            // The run of valid rows around the height to keep.
            int at = Mathf.Clamp(Mathf.RoundToInt(keep / step), 0, rows - 1);
            // No wood at the kept height leaves no run to centre on.
            if (!valid[at]) return null;
            int from = at, to = at;
            while (from > 0       && valid[from - 1]) from--;
            while (to < rows - 1  && valid[to + 1])   to++;
            // The run stops at the first invalid row each way, so wood beyond a gap is not
            // included.
            int validRows = to - from + 1;
            if (validRows < 2) return null;
            var (radius, scale) = Pack(outer, from, validRows);
            // Row 0 of the returned shell lies at this height, so its heights are measured from
            // bottom.
            bottom = from * step;
            // Every middle is zero, so all reads centre on the local origin; no outlines are kept,
            // so otherStart stays empty and BranchHeight answers Top.
            return new BarkShell
            {
                version    = BakeVersion,
                rowStep    = step,
                middles    = new Vector2[validRows],     // sides are from the axis, not a middle
                radius     = radius,
                radiusStep = scale * 0.001f,
            };
        }

        // start[row] is where that row's limbs begin, so every row has an entry and a
        // height finds the outlines kept for its row.
        private void KeepOthers(List<List<(Vector2 a, Vector2 b)>>[] others)
        {
            // start begins at 0 and gains one entry per row, holding the running count of outlines
            // kept so far.
            var start  = new List<int>              { 0 };
            var middle = new List<Vector2>();
            var sides  = new List<float>();
            float widest = 0f;
            int lastHadLimbs = 0;       // rows past the last one with limbs are dropped
            for (int row = 0; row < others.Length; row++)
            {
                // others spans every cut row while middles ends at the last trunk row, so rows
                // above the trunk are measured from its top middle.
                Vector2 around = middles[Mathf.Min(row, Rows - 1)];
                var limbs = new List<(float reach, Vector2 middle, float[] outer)>();
                foreach (var loop in others[row])
                {
                    var (centre, perimeter) = Centre(loop);
                    // Loops under 6 cm around are dropped before any measuring.
                    if (perimeter < OtherMinPerimeter) continue;
                    var outer = new float[OtherSides];
                    Outer(loop, centre, float.PositiveInfinity, outer);
                    // Fills sides the loop's cuts never crossed, so no vertex of the outline
                    // polygon is left sitting on its centre.
                    FillGaps(outer);
                    float greatest = 0f;
                    foreach (float s in outer) greatest = Mathf.Max(greatest, s);
                    // One this far from the row's centre is the next tree's, not a limb here.
                    float reach = (centre - around).magnitude - greatest;
                    // The gap is the centre's distance from the row's middle less the outline's
                    // largest radius; a gap over 1.2 m drops it.
                    if (reach > OtherReach) continue;
                    limbs.Add((reach, centre, outer));
                }
                // The nearest first, at most OtherPerRow a row.
                limbs.Sort((x, y) => x.reach.CompareTo(y.reach));
                // Sorted by that gap, only the nearest six in a row are kept.
                for (int i = 0; i < limbs.Count && i < OtherPerRow; i++)
                {
                    middle.Add(limbs[i].middle);
                    foreach (float s in limbs[i].outer) { sides.Add(s); widest = Mathf.Max(widest, s); }
                }
                // Appended for every row, with or without outlines, so row indices and start
                // entries stay aligned.
                start.Add(middle.Count);
                if (limbs.Count > 0) lastHadLimbs = row + 1;
            }
            // With no outline kept anywhere the other arrays stay as they were, empty on a freshly
            // built shell.
            if (middle.Count == 0) return;
            // Keeps entries up to the last row with limbs, so otherStart.Length − 1 is the number
            // of rows that can hold outlines.
            otherStart   = start.GetRange(0, lastHadLimbs + 1).ToArray();
            otherMiddles = middle.ToArray();
            otherStep    = Mathf.Max(0.001f, widest / byte.MaxValue);
            otherRadius  = new byte[sides.Count];
            // Rounding up means a stored side is never shorter than measured: with otherStep
            // 0.002, 0.301 m becomes 151 counts, which is 0.302 m.
            for (int i = 0; i < otherRadius.Length; i++)
                otherRadius[i] = (byte)Mathf.Clamp(Mathf.CeilToInt(sides[i] / otherStep), 0, byte.MaxValue);
        }

        // Sides with no cut get the smaller of the nearest cut sides either way rather than
        // an average, and the real cut sides keep their own size.
        private static void FillGaps(float[] outer)
        {
            // Neighbours are read from the untouched original, so one filled side never feeds
            // another.
            var filled = (float[])outer.Clone();
            for (int side = 0; side < outer.Length; side++)
            {
                if (outer[side] > 0f) continue;
                float before = 0f, after = 0f;
                // Walks backward round the ring, wrapping, to the first cut side; a ring with no
                // cut sides leaves both at 0, so the side stays 0.
                for (int back = 1; back < outer.Length && before <= 0f; back++)
                    before = outer[(side - back + outer.Length) % outer.Length];
                for (int forward = 1; forward < outer.Length && after <= 0f; forward++)
                    after = outer[(side + forward) % outer.Length];
                // With sides 0.10, 0, 0, 0.20, both gaps become 0.10.
                filled[side] = Mathf.Min(before, after);
            }
            Array.Copy(filled, outer, outer.Length);
        }

        /// <summary>
        /// Sorts one row's nonzero sides and takes the element at count / 2, the upper middle for
        /// an even count: 1, 2, 3, 4 gives 3, and a row with no wood gives 0.
        /// </summary>
        private static int MedianRadius(byte[] radii, int row)
        {
            var valid = new List<int>(Sides);
            for (int s = 0; s < Sides; s++) if (radii[row * Sides + s] > 0) valid.Add(radii[row * Sides + s]);
            if (valid.Count == 0) return 0;
            valid.Sort();
            return valid[valid.Count / 2];
        }

        /// <summary>
        /// The same median over the unpacked millimetre radii, used while baking.
        /// </summary>
        private static int MedianRadius(ushort[] radii, int row)
        {
            var valid = new List<int>(Sides);
            for (int s = 0; s < Sides; s++) if (radii[row * Sides + s] > 0) valid.Add(radii[row * Sides + s]);
            if (valid.Count == 0) return 0;
            valid.Sort();
            return valid[valid.Count / 2];
        }

        // ---- Following the stem ------------------------------------------------------------
        // Each row keeps the longest loop whose centre is close enough to the last row's,
        // so the measurement stays inside the trunk as it turns away; the other loops go
        // to others.
        private static void FollowStem(List<(Vector2 a, Vector2 b)>[] cuts, float step, List<List<(Vector2, Vector2)>>[] others)
        {
            // Null until a row picks its loop, so row 0 takes its longest loop wherever it is.
            Vector2? wanted = null;
            float followed = 0f;                       // how far the next row's centre may stray from the last
            for (int r = 0; r < cuts.Length; r++)
            {
                float best = -1f;
                List<(Vector2, Vector2)> chosen = null;
                Vector2 chosenMiddle = Vector2.zero;
                var loops = Loops(cuts[r]);
                foreach (var loop in loops)
                {
                    var (middle, perimeter) = Centre(loop);
                    // A loop whose centre has moved further than followed from the last stem
                    // centre is not the stem.
                    if (wanted.HasValue && (middle - wanted.Value).magnitude > followed) continue;
                    // Among the near loops the longest perimeter wins, and a tie keeps the first
                    // found.
                    if (perimeter <= best) continue;
                    best = perimeter; chosen = loop; chosenMiddle = middle;
                }
                if (chosen == null)
                {
                    // Nothing near the stem's last centre: everything from here up goes to others.
                    for (int rest = r; rest < cuts.Length; rest++)
                    {
                        // Once lost the stem is never picked up again: every higher row's cuts are
                        // split into loops, handed to others and cleared, so Middle sees nothing
                        // there.
                        others[rest].AddRange(Loops(cuts[rest]));
                        cuts[rest].Clear();
                    }
                    return;
                }
                foreach (var loop in loops) if (!ReferenceEquals(loop, chosen)) others[r].Add(loop);
                cuts[r] = chosen;
                wanted = chosenMiddle;
                // perimeter / π is the diameter of a circle with that perimeter, so the next
                // centre may move one stem diameter plus 2.5 row steps: a 0.63 m loop at step 0.1
                // allows about 0.2 + 0.25 = 0.45 m.
                followed = best / Mathf.PI + LimbReach * step;
            }
        }

        /// <summary>
        /// Gives the length-weighted mean of the segment midpoints and the total length; a loop of
        /// only zero-length segments falls back to its first point.
        /// </summary>
        internal static (Vector2 centre, float perimeter) Centre(List<(Vector2 a, Vector2 b)> loop)
        {
            var sum = Vector2.zero; float total = 0f;
            foreach (var (a, b) in loop)
            {
                float length = (b - a).magnitude;
                sum += (a + b) * 0.5f * length;          // weighted by length
                total += length;
            }
            return (total > 0f ? sum / total : loop[0].Item1, total);
        }

        /// <summary>
        /// Groups segments whose ends meet into connected loops, with a union-find over a hash grid
        /// of LoopJoin-sized cells.
        /// </summary>
        internal static List<List<(Vector2 a, Vector2 b)>> Loops(List<(Vector2 a, Vector2 b)> cuts)
        {
            int[] parent = new int[cuts.Count];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            var cells = new Dictionary<(int, int), List<int>>();
            // Path halving keeps the parent chains short.
            int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            void Join(Vector2 end, int index)
            {
                // Each end is first merged with every end already filed in its own and the eight
                // neighbouring cells, so ends within 4 mm on both axes always join and some up to
                // twice that do too, and only then filed itself.
                int cx = Mathf.FloorToInt(end.x / LoopJoin), cz = Mathf.FloorToInt(end.y / LoopJoin);
                for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                    if (cells.TryGetValue((cx + x, cz + z), out var inCell))
                        foreach (int other in inCell) parent[Find(other)] = Find(index);
                if (!cells.TryGetValue((cx, cz), out var list)) cells[(cx, cz)] = list = new List<int>(2);
                list.Add(index);
            }
            for (int i = 0; i < cuts.Count; i++) { Join(cuts[i].a, i); Join(cuts[i].b, i); }
            var loops = new Dictionary<int, List<(Vector2, Vector2)>>();
            for (int i = 0; i < cuts.Count; i++)
            {
                int root = Find(i);
                if (!loops.TryGetValue(root, out var list)) loops[root] = list = new List<(Vector2, Vector2)>();
                list.Add(cuts[i]);
            }
            // Each group comes back as one list of segments; an isolated segment becomes a loop of
            // its own.
            return new List<List<(Vector2, Vector2)>>(loops.Values);
        }

        /// <summary>
        /// The 1e-4 lift keeps the plane off vertices lying exactly on a row height: with Cut's
        /// strict below test, a triangle with vertices at heights 0, 0 and 1 has no crossing at
        /// exactly 0 but a full one at 0.0001.
        /// </summary>
        internal static float RowHeight(int k, float step) => k * step + 1e-4f;
        /// <summary>
        /// Intersects one triangle with the plane at height y and gives the crossing segment's two
        /// ends as (x, z).
        /// </summary>
        internal static bool Cut(Vector3 p, Vector3 q, Vector3 r, float y, out Vector2 a, out Vector2 b)
        {
            a = b = default;
            int found = 0;
            void Edge(Vector3 from, Vector3 to, ref Vector2 first, ref Vector2 second)
            {
                // Edges with both ends on the same side of the plane are skipped, and no more than
                // two crossings are taken.
                if ((from.y < y) == (to.y < y) || found == 2) return;
                float t = (y - from.y) / (to.y - from.y);
                var hit = new Vector2(from.x + (to.x - from.x) * t, from.z + (to.z - from.z) * t);
                if (found++ == 0) first = hit; else second = hit;
            }
            Edge(p, q, ref a, ref b); Edge(q, r, ref a, ref b); Edge(r, p, ref a, ref b);
            // A triangle only touching the plane, or wholly on one side, gives no segment.
            return found == 2;
        }

        /// <summary>
        /// Finds a row's centre in two passes: a length-weighted mean of all cuts, then the same
        /// mean over only the cuts within 2.5 times the Typical distance of that first result.
        /// </summary>
        private static bool Middle(List<(Vector2 a, Vector2 b)> cuts, out Vector2 middle)
        {
            middle = default;
            // False with no cuts or only zero-length ones, which Bake reads as a row not seen.
            if (cuts.Count == 0) return false;
            Vector2 sum = Vector2.zero; float weight = 0f;
            foreach (var (a, b) in cuts)
            {
                float length = (b - a).magnitude;                   // weighted, same reason as Centre
                sum += (a + b) * 0.5f * length;
                weight += length;
            }
            if (weight <= 0f) return false;
            middle = sum / weight;
            // A side limb drags the middle sideways. Cuts further out than the limb reach
            // are left out and the middle is taken again from the rest.
            float reach = LimbReach * Typical(cuts, middle);
            sum = Vector2.zero; weight = 0f;
            foreach (var (a, b) in cuts)
            {
                Vector2 m = (a + b) * 0.5f;
                if ((m - middle).magnitude > reach) continue;
                float length = (b - a).magnitude;
                sum += m * length;
                weight += length;
            }
            // If every cut fell outside, the first-pass centre stands.
            if (weight > 0f) middle = sum / weight;
            return true;
        }

        // The distance from the middle at which half the cut length has been walked: on a
        // round trunk that is where the surface is; a limb only lifts the far tail.
        private static float Typical(List<(Vector2 a, Vector2 b)> cuts, Vector2 middle)
        {
            // A length-weighted median of cut midpoint distances from middle.
            var samples = new List<(float dist, float length)>(cuts.Count);
            float total = 0f;
            foreach (var (a, b) in cuts)
            {
                float length = (b - a).magnitude;
                samples.Add((((a + b) * 0.5f - middle).magnitude, length));
                total += length;
            }
            samples.Sort((x, y) => x.dist.CompareTo(y.dist));
            float walked = 0f;
            foreach (var (dist, length) in samples)
            {
                walked += length;
                // Cuts of lengths 1, 1 and 2 at distances 0.2, 0.3 and 0.9 total 4; the walk
                // reaches 2 at the second, giving 0.3 however far the 0.9 limb lies.
                if (walked >= total * 0.5f) return dist;
            }
            // Reached with no cuts, giving 0, or when rounding leaves the walk just short.
            return samples.Count > 0 ? samples[^1].dist : 0f;
        }

        private const float LoopJoin = 0.004f;     // cell size for joining cut ends into loops

        // Neighbouring samples further apart than this are not one surface.
        private const float CreaseMeters = 0.05f;
        /// <summary>
        /// Radius rejects four neighbouring samples that spread by more than the larger of
        /// CreaseMeters and this share of the largest one.
        /// </summary>
        private const float CreaseShare  = 0.3f;

        // How far out from a row's middle an outline may reach and still be kept, and how
        // many of those a row keeps: the nearest ones.
        private const float OtherReach  = 1.2f;
        /// <summary>
        /// Outline sides are 30 degrees apart.
        /// </summary>
        public const int    OtherSides  = 12;
        private const float OtherMinPerimeter = 0.06f;
        private const int   OtherPerRow = 6;

        // ---- Sampling --------------------------------------------------------------------

        private float Sample(int row, int side)
            => radius[row * Sides + (((side % Sides) + Sides) % Sides)] * radiusStep;

        // Bilinear between the four neighbouring samples; where any of them has no wood or
        // they disagree too much, the point is not on the trunk.
        public bool Radius(float bearing, float y, out float radius)
        {
            // radius is 0 whenever the call returns false.
            radius = 0f;
            if (!Usable) return false;
            float v = y / rowStep;
            // Heights outside 0 to Top are off the table; unlike WoodRadius nothing is clamped
            // here.
            if (v < 0f || v > Rows - 1) return false;
            // The top row is read as row Rows − 2 with vf = 1, so it still has a row above to
            // blend with.
            int   row  = Mathf.Min(Mathf.FloorToInt(v), Rows - 2);
            float vf   = v - row;
            float u    = bearing / SideStep;
            int   side = Mathf.FloorToInt(u);
            float uf   = u - side;
            // Sample wraps side and side + 1 modulo Sides, so a bearing just below 0 or past 2π
            // reads the right columns.
            float r00 = Sample(row, side), r10 = Sample(row, side + 1);
            float r01 = Sample(row + 1, side), r11 = Sample(row + 1, side + 1);

            float lo = Mathf.Min(r00, Mathf.Min(r10, Mathf.Min(r01, r11)));
            float hi = Mathf.Max(r00, Mathf.Max(r10, Mathf.Max(r01, r11)));
            // Samples 0.20, 0.21, 0.22, 0.24 spread 0.04 and pass; 0.20, 0.21, 0.22, 0.12 spread
            // 0.10, over max(0.05, 0.066), and fail, as does any empty sample.
            if (lo <= 0f || hi - lo > Mathf.Max(CreaseMeters, CreaseShare * hi))
                return false;

            radius = Mathf.Lerp(Mathf.Lerp(r00, r10, uf), Mathf.Lerp(r01, r11, uf), vf);
            return true;
        }

        // The trunk's wood at a point: 0 with nothing there.
        private float WoodRadius(float bearing, float y)
        {
            // Clamped into the table, so heights outside it read the nearest end row's wood.
            float v    = Mathf.Clamp(y / rowStep, 0f, Rows - 1);
            int   row  = Mathf.Min(Mathf.FloorToInt(v), Rows - 2);
            float vf   = v - row;
            float u    = bearing / SideStep;
            int   side = Mathf.FloorToInt(u);
            float uf   = u - side;
            float r00  = Sample(row, side),     r10 = Sample(row, side + 1);
            float r01  = Sample(row + 1, side), r11 = Sample(row + 1, side + 1);
            // Weights rather than branches: Sample answers 0 with no wood there, and those
            // samples get no weight. A point over no wood in any of the four comes out 0.
            float w00 = r00 > 0 ? (1 - uf) * (1 - vf) : 0f, w10 = r10 > 0 ? uf * (1 - vf) : 0f;
            float w01 = r01 > 0 ? (1 - uf) * vf : 0f,       w11 = r11 > 0 ? uf * vf : 0f;
            // At uf = 0.5, vf = 0 with r10 empty, only w00 = 0.5 remains and the result is r00
            // itself.
            float all = w00 + w10 + w01 + w11;
            return all > 0 ? (r00 * w00 + r10 * w10 + r01 * w01 + r11 * w11) / all : 0f;
        }

        // How far off a point is from the trunk's surface, negative where the point is past
        // it: the radial distance minus the surface distance along that bearing.
        public bool Clearance(Vector3 point, out float clearance)
        {
            clearance = 0f;
            // Points above Top get no answer; points below the ground are measured against row 0.
            if (!Usable || point.y > Top) return false;
            float y = Mathf.Max(point.y, 0f);
            // Distance and bearing are taken about the middle interpolated to this height, the
            // same centre Point builds the surface from.
            Vector2 middle = MiddleAt(y);
            float dx = point.x - middle.x, dz = point.z - middle.y;
            float bearing = Mathf.Atan2(dz, dx);
            float girth   = WoodRadius(bearing, y);
            if (girth <= 0f) return false;          // no wood along this bearing
            // A point 0.5 m out where the wood reaches 0.3 m gives 0.2; one 0.1 m out gives −0.2.
            clearance = Mathf.Sqrt(dx * dx + dz * dz) - girth;
            return true;
        }

        // How deep a point is inside the trunk or one of the limb outlines kept beside it,
        // 0 where it is inside neither.
        public float Depth(Vector3 point)
        {
            // Starts from how far the point sits inside the trunk, then raises that for any limb
            // outline of the nearest row holding the point deeper.
            float best = 0f;
            if (Clearance(point, out float into) && into < 0f) best = -into;
            // The row is rounded to the nearest one, and a row with no otherStart entry has no
            // outlines.
            int k = Mathf.RoundToInt(point.y / rowStep);
            if (k < 0 || k >= otherStart.Length - 1) return best;
            float stepSide = 2f * Mathf.PI / OtherSides;
            for (int i = otherStart[k]; i < otherStart[k + 1]; i++)
            {
                Vector2 middle = otherMiddles[i];
                float dx = point.x - middle.x, dz = point.z - middle.y;
                float b  = Mathf.Atan2(dz, dx) / stepSide;
                int   b0 = Mathf.FloorToInt(b);
                // Bearing indexes wrap into 0 to 11 so Atan2's negative angles work, and s1
                // follows s0 round the ring.
                int   s0 = ((b0 % OtherSides) + OtherSides) % OtherSides, s1 = (s0 + 1) % OtherSides;
                float r0 = otherRadius[i * OtherSides + s0];
                float r1 = otherRadius[i * OtherSides + s1];
                float t  = b - b0;
                // Where the bearing crosses the straight edge between the two sides' points,
                // rather than whichever side's radius is smaller.
                float v  = r0 * r1 * Mathf.Sin(stepSide)
                         / Mathf.Max(0.0001f, r0 * Mathf.Sin(t * stepSide) + r1 * Mathf.Sin((1f - t) * stepSide)) * otherStep
                         - Mathf.Sqrt(dx * dx + dz * dz);
                // v is the distance from the point out to the straight edge between the two sides'
                // points, which along angle θ past s0 lies r0·r1·sin(step) / (r0·sin θ +
                // r1·sin(step − θ)) away: r0 at θ = 0, r1 at θ = step. The radii are still counts,
                // hence otherStep after. Outlines that cannot beat best skip the edge search.
                if (v <= best) continue;
                // Capping by the distance to the nearest edge makes the depth near a corner the
                // shorter way out.
                v = Mathf.Min(v, EdgeDistance(i, dx, dz, stepSide));
                if (v > best) best = v;
            }
            return best;
        }

        // Distance from the point to the nearest edge of the limb's outline polygon.
        private float EdgeDistance(int i, float px, float pz, float stepSide)
        {
            // Walks the closed 12-gon whose vertices sit at side × stepSide with their packed
            // radii, and returns the shortest distance from the point, given relative to the
            // outline's centre, to any edge.
            float nearest = float.PositiveInfinity;
            float r0x = otherRadius[i * OtherSides + OtherSides - 1] * otherStep;
            // Starts from the last side at −stepSide, the same place as side 11, so the first edge
            // closes the ring.
            float x0  = Mathf.Cos(-stepSide) * r0x, z0 = Mathf.Sin(-stepSide) * r0x;
            for (int s = 0; s < OtherSides; s++)
            {
                float r1x = otherRadius[i * OtherSides + s] * otherStep;
                float x1  = Mathf.Cos(s * stepSide) * r1x, z1 = Mathf.Sin(s * stepSide) * r1x;
                float ex = x1 - x0, ez = z1 - z0;
                float len2 = ex * ex + ez * ez;
                // Projects onto the edge clamped to its ends; a degenerate edge measures to its
                // first vertex.
                float t  = len2 > 1e-10f ? Mathf.Clamp01(((px - x0) * ex + (pz - z0) * ez) / len2) : 0f;
                float dx = px - (x0 + ex * t), dz = pz - (z0 + ez * t);
                nearest = Mathf.Min(nearest, dx * dx + dz * dz);
                (x0, z0) = (x1, z1);
            }
            return Mathf.Sqrt(nearest);
        }

        /// <summary>
        /// Median radius of the nearest row in metres, the height clamped into the table.
        /// </summary>
        public float GirthAt(float y)
            => MedianRadius(radius, Mathf.Clamp(Mathf.RoundToInt(y / Mathf.Max(0.0001f, rowStep)), 0, Rows - 1)) * radiusStep;

        // The chosen centre between rows
        public Vector2 MiddleAt(float y)
        {
            // Linear between the two rows around y and clamped to the ends; row Rows − 2 with
            // fraction 1 covers the top.
            float v = Mathf.Clamp(y / rowStep, 0f, Rows - 1);
            int row  = Mathf.Min(Mathf.FloorToInt(v), Rows - 2);
            return Vector2.Lerp(middles[row], middles[row + 1], v - row);
        }

        // Where the wood is along a bearing, or false where there is none.
        public bool Point(float bearing, float y, out Vector3 point)
        {
            // Fails wherever Radius does: off the table, over an empty side or across a crease.
            point = default;
            if (!Radius(bearing, y, out float radius)) return false;
            // Directly out from the row's own middle: the surface is radial about it.
            Vector2 middle = MiddleAt(y);
            point = new Vector3(middle.x + Mathf.Cos(bearing) * radius, y,
                                middle.y + Mathf.Sin(bearing) * radius);
            return true;
        }

        // ---- Surface normals ---------------------------------------------------------------

        // The normal is taken by differencing the surface's own points, so what comes back
        // is the way the girth is actually turning at this point.
        public bool Spot(float bearing, float y, out Vector3 point, out Vector3 normal)
        {
            // Samples the surface one side step either way and one row step up and down; a
            // neighbour off the wood is replaced by the surface point itself, turning that central
            // difference into a one-sided one.
            normal = default;
            if (!Point(bearing, y, out point)) return false;
            Vector3 middle = point;
            float dSide = SideStep, dRow = rowStep;
            Vector3 ring, ringFrom, up, down;
            // The central difference where both neighbours are wood, the point itself in
            // place of a neighbour that isn't.
            ring    = Point(bearing + dSide, y, out ringFrom) ? ringFrom : middle;
            ringFrom= Point(bearing - dSide, y, out var ringBack) ? ringBack : middle;
            up      = Point(bearing, y + dRow, out var upPoint) ? upPoint : middle;
            down    = Point(bearing, y - dRow, out var downPoint) ? downPoint : middle;

            Vector3 tangentSide = ring - ringFrom;              // along the girth, around the trunk
            Vector3 tangentRow  = up - down;

            // Crossing the round and upward tangents; its sign depends on their order, so the
            // direction is checked below.
            normal = Vector3.Cross(tangentSide, tangentRow);
            Vector2 centre = MiddleAt(y);
            Vector3 out3 = new Vector3(middle.x - centre.x, 0f, middle.z - centre.y);
            // The normal always points away from the row's middle.
            if (normal.sqrMagnitude < 1e-12f) normal = out3;
            else if (Vector3.Dot(normal, out3) < 0f) normal = -normal;
            // Where both tangents vanish and the surface point sits on the middle, Vector3.right
            // is returned.
            normal = normal.sqrMagnitude > 0f ? normal.normalized : Vector3.right;
            return true;
        }

        // Moves a bearing and height onto the nearest wood, searching rows outward from the
        // point's own height, up then down, and bearings outward from its own bearing.
        public bool Nearest(ref float bearing, ref float y)
        {
            if (!Usable) return false;
            // The search starts from the clamped height, but y is written back only on success.
            float height = Mathf.Clamp(y, 0f, Top);
            for (int ring = 0; ring < Rows; ring++)
            {
                // Ring 0 tries the point's own height once; later rings try ring row steps up and
                // then down, skipping heights off the table.
                for (int dir = 1; dir >= (ring == 0 ? 1 : -1); dir -= 2)
                {
                    float v = height + dir * ring * rowStep;
                    if (v < 0f || v > Top) continue;
                    // 24 side steps is 180 degrees, so every side is reached in each direction,
                    // nearer offsets first.
                    for (int k = 0; k <= 24; k++)
                    {
                        for (int sign = 1; sign >= (k == 0 ? 1 : -1); sign -= 2)
                        {
                            float u = bearing + sign * k * SideStep;
                            // The bearing written back is the raw offset and may lie outside −π to
                            // π.
                            if (Radius(u, v, out _)) { bearing = u; y = v; return true; }
                        }
                    }
                }
            }
            return false;
        }

        // ---- The beam ----------------------------------------------------------------------

        public bool Hit(Vector3 origin, Vector3 direction, float length,
                        out float bearing, out float y)
        {
            // bearing and y come back on a miss too, holding the sample that passed nearest the
            // trunk.
            bearing = y = 0f;
            if (!Usable) return false;
            float nearest = float.PositiveInfinity;
            // Walked around where the beam passes closest to the trunk's middle rather than
            // marching down from above.
            Vector2 toMiddle = MiddleAt(Top * 0.5f);
            Vector2 along = new Vector2(direction.x, direction.z);
            // over is the beam parameter, in multiples of direction, where the beam's horizontal
            // track passes closest to the mid-height middle; a near-vertical beam uses where it
            // reaches mid-height instead.
            float over = along.sqrMagnitude > 1e-6f
                ? Vector2.Dot(toMiddle - new Vector2(origin.x, origin.z), along) / along.sqrMagnitude
                : (Top * 0.5f - origin.y) / direction.y;
            float span = 3f;                                      // walked either side of that point
            float from = Mathf.Clamp(over - span, 0f, length);
            // Walks 6 parameter units centred there, cut to the beam's start and length; with a
            // unit direction the 161 samples lie 3.75 cm apart.
            float to   = Mathf.Clamp(over + span, 0f, length);
            const int Through = 160;
            for (int i = 0; i <= Through; i++)
            {
                Vector3 at = origin + direction * Mathf.Lerp(from, to, i / (float)Through);
                // Heights are clamped into the table with any overshoot kept, so samples above or
                // below the trunk still rank for nearest but cannot hit.
                float row = Mathf.Clamp(at.y, 0f, Top);
                Vector2 middle = MiddleAt(row);
                var flat = new Vector2(at.x - middle.x, at.z - middle.y);
                float bear = Mathf.Atan2(flat.y, flat.x);
                float girth = flat.magnitude;
                float height = Mathf.Abs(at.y - row);
                float trace = girth + height;
                if (trace < nearest) { nearest = trace; bearing = bear; y = row; }
                if (height > 0f) continue;
                if (!Radius(bear, row, out float wood)) continue;
                // The first sample along the beam within the wood at its bearing is the hit, so
                // the answer lies up to one sample past the surface.
                if (girth <= wood) { bearing = bear; y = row; return true; }
            }
            return false;
        }

        /// <summary>
        /// Measures one trunk row about middle along 48 sides, leaving out cuts beyond 2.5 times
        /// the Typical distance, writes millimetres into radii and returns the number of sides with
        /// wood.
        /// </summary>
        private static int Row(List<(Vector2, Vector2)> cuts, Vector2 middle,
                               ushort[] radii, int row)
        {
            float reach  = LimbReach * Typical(cuts, middle);
            float[] out8 = new float[Sides];
            Outer(cuts, middle, reach, out8);

            int sides = 0;
            for (int side = 0; side < Sides; side++)
            {
                if (out8[side] > 0) sides++;
                radii[row * Sides + side] =
                    (ushort)Mathf.Clamp(Mathf.RoundToInt(out8[side] * 1000f),
                                         0, ushort.MaxValue);
            }
            return sides;
        }
        /// <summary>
        /// For each cut within reach of middle, finds the side bearings its arc covers and where
        /// each bearing's ray meets the cut, keeping the furthest crossing per side; outer has to
        /// start zeroed, since only larger values are written.
        /// </summary>
        private static void Outer(List<(Vector2, Vector2)> cuts, Vector2 middle,
                                   float reach, float[] outer)
        {
            int sides = outer.Length;
            float step = Mathf.PI * 2f / sides;
            foreach ((Vector2 p, Vector2 q) in cuts)
            {
                Vector2 a = p - middle, b = q - middle;
                if (((a + b) * 0.5f).magnitude > reach) continue;   // a limb far from the middle

                float from = Mathf.Atan2(a.y, a.x);
                float to   = Mathf.Atan2(b.y, b.x);
                // Each side bearing within the segment's arc meets the segment where
                // its ray crosses it; the furthest crossing per side is kept.
                float sweep = Mathf.DeltaAngle(from * Mathf.Rad2Deg, to * Mathf.Rad2Deg)
                            * Mathf.Deg2Rad;
                // Starts from whichever end comes first counterclockwise so the sweep runs
                // forward: with 48 sides, a cut from 10 to 25 degrees covers sides 2 and 3, at 15
                // and 22.5.
                float start = sweep >= 0 ? from : to;
                float len   = Mathf.Abs(sweep);
                // Side indices may fall below 0 or past the side count because Atan2 gives −π to
                // π; the small tolerances take in a side lying exactly on an end.
                for (int side = Mathf.CeilToInt(start / step - 1e-3f);
                         side * step <= start + len + 1e-3f * step; side++)
                {
                    Vector2 d = new(Mathf.Cos(side * step), Mathf.Sin(side * step));
                    Vector2 e = b - a;
                    float den = d.x * e.y - d.y * e.x;
                    if (Mathf.Abs(den) < 1e-7f) continue;
                    // t solves d·t = a + s·e through two cross products, giving the distance along
                    // the unit bearing d to the cut's line.
                    float t = (a.x * e.y - a.y * e.x) / den;
                    int i   = ((side % sides) + sides) % sides;
                    if (t > outer[i]) outer[i] = t;
                }
            }
        }
    }
}
