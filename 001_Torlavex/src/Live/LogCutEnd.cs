/*
 * Builds the flat disc that caps a fallen log's cut end, poses it on the log and bends it with the
 * log's decay. Rim computes the ring of points from an optional radius table, and the constructor
 * fans a mesh from their mean point out to that ring and keeps a copy of the built vertices. Place
 * or PlaceAt then sets the object's pose. Decay recomputes every vertex from that copy whenever
 * the decay input changes, and Destroy frees both the object and the mesh.
 */
using System;
using Torlavex.Vegetation.Fallen;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>The cut face at a log's end: a flat disc fanned from the middle of its rim, built in the log's own flat frame (x across, z along) and posed on the log.</summary>
    public sealed class LogCutEnd
    {
        /// <summary>A ring of 24 sides.</summary>
        public const int Sides = 24;

        /// <summary>How far the rim sits beyond the radii it is built from.</summary>
        public const float Margin = 1.04f;

        /// <summary>The farthest rim point's distance from <see cref="Middle"/>.</summary>
        public float Reach { get; }

        /// <summary>
        /// The pose of the face's own object, which is parented to the log.
        /// </summary>
        public Transform Transform => go.transform;

        /// <summary>The rim's mean point in the log's flat frame.</summary>
        public Vector2 Middle { get; }

        /// <summary>The rim in the log's flat frame: the table's centre scaled by <paramref name="fit"/> plus <paramref name="stem"/>, and around it each side's radius, interpolated from the table's eight radii (or <paramref name="radius"/> when the table is missing or a radius is not above zero), widened by <paramref name="margin"/>.</summary>
        public static Vector2[] Rim(float[] table, float radius, float fit, Vector2 stem = default, float margin = Margin)
        {
            var r = new Vector2[Sides];
            // The table counts as usable only with ten or more entries: two for the centre and
            // eight radii; anything shorter falls back to a plain circle of the given radius
            // around the stem.
            var calibrated = table != null && table.Length >= 10;
            var centre = (calibrated ? new Vector2(table[0], table[1]) * fit : Vector2.zero) + stem;
            for (var s = 0; s < Sides; s++)
            {
                var angle = 2f * Mathf.PI * s / Sides;
                var o = radius;
                if (calibrated)
                {
                    // With 24 sides, t = s/3, so each of the eight radii spans three sides; for
                    // example s = 4 gives t = 1.333, which blends table[3] and table[4] at a
                    // weight of 0.333, and side 23 blends table[9] back into table[2].
                    var t = s * 8f / Sides;
                    var i = Mathf.FloorToInt(t) % 8;
                    o = Mathf.Lerp(table[2 + i], table[2 + (i + 1) % 8], t - Mathf.Floor(t)) * fit;
                    // The negated test also catches NaN as well as zero or negative entries.
                    if (!(o > 0)) o = radius;
                }
                r[s] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * o * margin;
            }
            return r;
        }

        readonly GameObject go;
        readonly Mesh mesh;
        readonly MeshRenderer renderer;
        readonly Vector3[] rest;
        Vector3[] moved;
        float movedX = -1f;

        /// <param name="parent">The log's transform - the end's frame is the log's.</param>
        /// <param name="id">Names the object and seeds the mesh.</param>
        /// <param name="rim">The rim points in the log's flat frame.</param>
        /// <param name="material">The material the face is drawn with.</param>
        public LogCutEnd(Transform parent, string id, Material material, Vector2[] rim)
        {
            var part = new FallenMesh();
            // The value is derived from the id, so ends with the same id are built with the same
            // value.
            var open = FallenMesh.Rand(FallenMesh.Seed(id), 79);
            var stem = Vector2.zero;
            // The mean of the rim points becomes the fan's hub, so the hub follows a rim that is
            // offset or uneven.
            foreach (var p in rim) stem += p / rim.Length;
            var reach = 0f;
            foreach (var p in rim) reach = Mathf.Max(reach, (p - stem).magnitude);
            Reach = reach;
            Middle = stem;
            // The hub passes 0 where the rim vertices pass 1 in the same argument slot.
            var centre = part.Vertex(new Vector3(stem.x, 0f, stem.y), Vector3.down, Vector3.right, new Vector3(stem.x, 0f, stem.y), Vector3.up, 8f, FallenMesh.Part.Wood, 0f, open, 1f);
            var i = new int[rim.Length];
            for (var s = 0; s < rim.Length; s++)
            {
                var under = new Vector3(rim[s].x, 0f, rim[s].y);
                i[s] = part.Vertex(under, Vector3.down, Vector3.right, under, Vector3.up, 8f, FallenMesh.Part.Wood, 1f, open, 1f);
            }
            for (var s = 0; s < rim.Length; s++)
            {
                // The modulo closes the fan: with 24 sides, the last triangle joins rim 23 back to
                // rim 0.
                part.Tri(centre, i[s], i[(s + 1) % rim.Length]);
            }
            mesh = part.ToMesh("cut end " + id, null);
            // Unity's vertices getter returns a copy, so rest stays the undecayed shape that every
            // Decay call starts from, and decay never builds up across calls.
            rest = mesh.vertices;
            go = new GameObject("cut end " + id);
            // Passing false keeps the local pose, so the end starts in the log's own frame.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
        }

        /// <summary>Whether the face is drawn.</summary>
        public bool Visible { get => renderer.enabled; set => renderer.enabled = value; }

        /// <summary>Pose the end from the log's matrix: at its origin lifted along its up column by <paramref name="height"/>, turned to its columns and scaled by their lengths.</summary>
        public void Place(in Matrix4x4 log, float height)
        {
            Vector3 x = log.GetColumn(0), y = log.GetColumn(1), z = log.GetColumn(2), origin = log.GetColumn(3);
            // The length of the up column is clamped so that a collapsed matrix cannot divide by
            // zero.
            var a = Mathf.Max(1e-4f, y.magnitude);
            // Local z follows the log's z column and local y follows its up column, and the face
            // is lifted along the unit up direction by height.
            go.transform.SetPositionAndRotation(origin + y / a * height, Quaternion.LookRotation(z, y));
            go.transform.localScale = new Vector3(x.magnitude, a, z.magnitude);
        }

        /// <summary>Move every vertex by the log's decay at <paramref name="x"/>; does nothing while <paramref name="x"/> has not changed.</summary>
        public void Decay(float x, float cutY, Vector3 stem, Vector4 down, Vector2 lean, float height)
        {
            // movedX starts at -1, so the first call runs unless x is within 1e-5 of -1.
            if (Mathf.Abs(x - movedX) < 1e-5f) return;
            movedX = x;
            if (moved == null) moved = new Vector3[rest.Length];
            for (var i = 0; i < rest.Length; i++)
            {
                // Each vertex is shifted by cutY and made relative to stem before it is passed to
                // FallenLogPose.Decayed, then the stem is added back and cutY removed, so the
                // result is again in the face's local frame.
                var p = FallenLogPose.Decayed(rest[i] + new Vector3(0, cutY, 0) - stem, x, down, lean, height) + stem;
                moved[i] = new Vector3(p.x, p.y - cutY, p.z);
            }
            mesh.vertices = moved;
            // The bounds must be refreshed so that culling follows the moved vertices.
            mesh.RecalculateBounds();
        }

        /// <summary>Pose the end at a world point with its face turned to <paramref name="outward"/>; a zero direction leaves it as it is.</summary>
        public void PlaceAt(Vector3 centre, Vector3 outward)
        {
            if (outward.sqrMagnitude < 1e-8f) return;
            // The rotation turns local down onto the outward direction, and the scale is reset
            // because this pose is in world terms, not the log's.
            go.transform.SetPositionAndRotation(centre, Quaternion.FromToRotation(Vector3.down, outward.normalized));
            go.transform.localScale = Vector3.one;
        }

        /// <summary>Remove the object and its mesh.</summary>
        public void Destroy()
        {
            UnityEngine.Object.Destroy(go);
            // A mesh created in code is not destroyed with its GameObject, so it is released
            // separately.
            UnityEngine.Object.Destroy(mesh);
        }
    }
}
