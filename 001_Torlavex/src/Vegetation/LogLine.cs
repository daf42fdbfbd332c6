/*
 * Finds a trunk axis for a tree stage from its bark mesh and bakes it onto the bark shell.
 * TrunkPoints samples bark vertices relative to the stem. Measure scores a direction by how many
 * of the Parts bands along the trunk's middle hold a point near the line, and Search sweeps
 * directions within a lean limit to maximise that score. Bake keeps the searched direction only
 * when it beats the stem rule, and Top then uses it whenever the shell carries the current
 * Version.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// The straight line through a trunk: the direction from the stem, within a lean limit,
    /// whose band along the trunk's middle covers the most of the trunk's parts.
    /// </summary>
    public static class LogLine
    {
        /// <summary>
        /// Stored with each baked line, and Top ignores lines of any other version. Changing the
        /// search therefore means changing this number.
        /// </summary>
        public const int Version = 4;
        public const float From = 0.115384616f;
        public const float To = 0.88461536f;
        /// <summary>
        /// Measure tracks parts as bits of an int, so this must stay below 32.
        /// </summary>
        public const int Parts = 10;
        public const float Beside = 0.023076924f;
        public const float MostLean = 40f;
        public const float LowForkMostLean = 15f;
        public const float ClumpMostLean = 5f;
        public const float Cell = 0.33333334f;
        const float CoarseLean = 2f;
        const float CoarseRound = 4f;
        const float Fine = 2f;
        const float FineStep = 0.5f;

        /// <summary>The top of the baked log line where there is one, else the stage's stem top.</summary>
        public static Vector3? Top(VegetationSpecies.Stage stage)
        {
            if (stage == null) return null;
            var shell = stage.barkShell;
            // A baked line is a unit direction that is scaled by height from the stem. A zero or
            // downward line counts as none.
            if (shell != null && shell.logLineVersion == Version && shell.logLine.y > 0.001f)
                return stage.Stem + shell.logLine * stage.height;
            return stage.StemTop;
        }

        /// <summary>From the stem to the stem top, or to the crown centre where there is none.</summary>
        public static Vector3 StemRule(VegetationSpecies.Stage stage)
            => (stage.StemTop ?? stage.crownCenter) - stage.Stem;

        /// <summary>Stores the searched direction on the bark shell where it covers more parts than the stem rule.</summary>
        public static void Bake(VegetationSpecies.Stage stage, Mesh near, VegetationSpecies.Lod lod)
        {
            var shell = stage.barkShell;
            if (shell == null) return;
            shell.logLineVersion = Version;
            // Zeroed before searching. A stage whose search does not beat the stem rule is left
            // with no line, and Top falls back to the stem top.
            shell.logLine = Vector3.zero;
            var trunk = TrunkPoints(near, lod, stage);
            var rule = StemRule(stage);
            int ruleParts = Measure(trunk, rule.normalized, stage.height).Item1;
            float mostLean = MostLeanFor(stage);
            var found = Search(trunk, stage.height, rule, out int parts, mostLean);
            // Strictly more parts are needed; a tie keeps the stem rule.
            if (parts > ruleParts) shell.logLine = found;
        }

        static float MostLeanFor(VegetationSpecies.Stage stage)
        {
            // A stage with a stem top gets the full lean. Without one, a usable shell with Top of
            // at least 1 whose middle leans no more than MostLean from base to top gets
            // LowForkMostLean; for example, 1 across over a Top of 2 is about 27 degrees. Anything
            // else gets ClumpMostLean.
            if (stage.StemTop.HasValue) return MostLean;
            var shell = stage.barkShell;
            if (shell != null && shell.Usable && shell.Top >= 1f
                && Mathf.Atan2((shell.MiddleAt(shell.Top) - shell.MiddleAt(0f)).magnitude, shell.Top) * Mathf.Rad2Deg <= MostLean)
                return LowForkMostLean;
            return ClumpMostLean;
        }

        /// <summary>The share of the trunk's parts the line along a direction covers.</summary>
        public static float Cover(IReadOnlyList<Vector3> trunk, Vector3 direction, float height)
        {
            // The negated test also returns 0 for a NaN length.
            if (!(direction.sqrMagnitude > 1e-12f)) return 0f;
            // For example, 7 of 10 parts covered gives 0.7.
            return Measure(trunk, direction.normalized, height).Item1 / (float)Parts;
        }

        /// <summary>
        /// A coarse sweep of leans and headings up to mostLean, then a fine one around the
        /// best, ranked by parts covered and then by points.
        /// </summary>
        public static Vector3 Search(IReadOnlyList<Vector3> trunk, float height, Vector3 rule, out int parts, float mostLean = MostLean)
        {
            // A zero rule starts the search at straight up. This starting direction is scored even
            // if it leans past mostLean.
            var best = rule.sqrMagnitude > 1e-12f ? rule.normalized : Vector3.up;
            var (bestParts, bestPoints) = Measure(trunk, best, height);

            void Try(Vector3 direction)
            {
                if (Vector3.Angle(direction, Vector3.up) > mostLean + 0.001f) return;
                var (tryParts, tryPoints) = Measure(trunk, direction, height);
                // A direction replaces the best only with more parts, or with equal parts and
                // strictly more points, so earlier directions win ties.
                if (tryParts < bestParts || tryParts == bestParts && tryPoints <= bestPoints) return;
                best = direction;
                bestParts = tryParts;
                bestPoints = tryPoints;
            }

            // Leans step by 2 degrees and headings by 4, with a single heading at zero lean. Up to
            // 40 degrees that is 1 + 20 × 90 = 1801 tries.
            for (float lean = 0f; lean <= mostLean + 0.001f; lean += CoarseLean)
                for (float round = 0f; round < 360f; round += lean == 0f ? 360f : CoarseRound)
                    Try(Quaternion.AngleAxis(round, Vector3.up) * Quaternion.AngleAxis(lean, Vector3.right) * Vector3.up);

            var axis = best;
            // Two axes at right angles to the best direction. When that direction lies close to x,
            // it is crossed with forward instead of right, so the cross product does not vanish.
            var side = Vector3.Cross(axis, Mathf.Abs(axis.x) < 0.9f ? Vector3.right : Vector3.forward).normalized;
            var other = Vector3.Cross(axis, side);
            // A 9 by 9 grid of offsets up to 2 degrees each way in 0.5 degree steps, minus the
            // centre: 80 tries, still held to the lean limit. The axis stays fixed while best
            // moves.
            for (float a = -Fine; a <= Fine + 0.001f; a += FineStep)
                for (float b = -Fine; b <= Fine + 0.001f; b += FineStep)
                    if (a != 0f || b != 0f)
                        Try((Quaternion.AngleAxis(a, side) * Quaternion.AngleAxis(b, other) * axis).normalized);

            parts = bestParts;
            return best;
        }

        /// <summary>The parts of the band from From to To along d that hold a point beside the line, and how many points do.</summary>
        static (int parts, int points) Measure(IReadOnlyList<Vector3> trunk, Vector3 d, float height)
        {
            // A negative, zero or NaN height scores nothing.
            if (!(height > 0f)) return (0, 0);
            float from = From * height;
            float to = To * height;
            float step = (to - from) / Parts;
            // A squared radius, compared against the squared distance so no square root is needed.
            float beside = Beside * height * Beside * height;
            int covered = 0;
            int points = 0;
            for (int i = 0; i < trunk.Count; i++)
            {
                var p = trunk[i];
                // Distance along the line. This assumes d is unit length, which both callers
                // ensure by normalising.
                float along = p.x * d.x + p.y * d.y + p.z * d.z;
                if (along < from || along >= to) continue;
                // Subtracting the along-line part leaves the point's perpendicular offset from the
                // line.
                float x = p.x - d.x * along;
                float y = p.y - d.y * along;
                float z = p.z - d.z * along;
                if (x * x + y * y + z * z >= beside) continue;
                points++;
                // For example, at height 10 the band runs from about 1.154 to 8.846 in steps of
                // about 0.769. A point 3 along lands in part 2, since (3 - 1.154) / 0.769 = 2.4.
                // Min guards against rounding at the top end.
                covered |= 1 << Mathf.Min(Parts - 1, (int)((along - from) / step));
            }
            int parts = 0;
            // Counts set bits by clearing the lowest one on each pass.
            for (; covered != 0; covered &= covered - 1) parts++;
            return (parts, points);
        }

        /// <summary>
        /// The near mesh's first submesh's bark vertices (those with no uv2), relative to the
        /// stem, one per grid cell.
        /// </summary>
        public static List<Vector3> TrunkPoints(Mesh mesh, VegetationSpecies.Lod lod, VegetationSpecies.Stage stage)
        {
            var points = new List<Vector3>();
            // No mesh, or no index ranges in the lod, gives an empty list.
            if (mesh == null || lod?.indexCount == null || lod.indexCount.Length == 0) return points;

            var vertices = mesh.vertices;
            var uv2 = new List<Vector4>();
            // Reads UV channel 2. Vertices with a non-zero xyz there are treated as non-bark and
            // skipped, while vertices past the list's end are kept.
            mesh.GetUVs(2, uv2);
            var seen = new HashSet<int>();
            var cells = new HashSet<Vector3Int>();
            // The grid cell size scales with height, with a floor that keeps the division finite.
            float cell = Mathf.Max(0.0001f, 0.007692308f * stage.height);
            var stem = stage.Stem;
            using (var meshData = Mesh.AcquireReadOnlyMeshData(mesh))
            {
                var data = meshData[0];
                // Reads whichever index width the mesh uses; only that one NativeArray is fetched.
                bool wide = data.indexFormat == IndexFormat.UInt32;
                var shorts = wide ? default : data.GetIndexData<ushort>();
                var ints = wide ? data.GetIndexData<int>() : default;
                // Only the lod's first submesh range is read, offset by its base vertex.
                int start = lod.indexStart[0];
                int end = start + lod.indexCount[0];
                int baseVertex = lod.baseVertex[0];
                for (int i = start; i < end; i++)
                {
                    int v = (wide ? ints[i] : shorts[i]) + baseVertex;
                    // Indices repeat across triangles, so each vertex is visited once;
                    // out-of-range indices are skipped.
                    if (!seen.Add(v) || v >= vertices.Length) continue;
                    if (v < uv2.Count && ((Vector3)uv2[v]).sqrMagnitude > 1e-8f) continue;
                    var p = stage.FitPosition(vertices[v]) - stem;
                    // Only the first point in each grid cell is kept, so dense areas of the mesh
                    // add no more points than sparse ones.
                    if (cells.Add(Vector3Int.FloorToInt(p / cell))) points.Add(p);
                }
            }
            return points;
        }
    }
}
