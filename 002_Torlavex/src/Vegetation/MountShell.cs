/*
 * Bakes a small BarkShell around a point on arbitrary triangle geometry so things can be placed on
 * it as if on a trunk. Bake builds a frame whose axis lies behind the point, opposite the outward
 * direction. It estimates depth by casting a ray through the triangles and keeps triangles near
 * the point in that frame. It then asks BarkShell to fit a shell about a vertical axis. On
 * composes the stored frame with a host matrix into a BarkSurface, and Fits tells whether a stored
 * bake matches a requested point and direction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Vegetation
{
    [Serializable]
    public sealed class MountShell
    {
        public const int BakeVersion = 1;
        public const float Along = 0.45f;
        public const float Beyond = 0.45f;
        private const float MinDepth = 0.02f;
        private const float MaxDepth = 1f;

        public Vector3 at;
        public Vector3 way;
        public Vector3 origin;
        public Quaternion turn = Quaternion.identity;
        public float bearing;
        public float y;
        public BarkShell shell;
        public int version;

        /// <summary>
        /// Bakes stamped with any other version number count as unusable.
        /// </summary>
        public bool Usable => version == BakeVersion && shell != null && shell.Usable;

        public Matrix4x4 Frame => Matrix4x4.TRS(origin, turn, Vector3.one);

        /// <summary>
        /// Both tests compare squared lengths against 1e-6, a tolerance of 0.001 units. Outward is
        /// normalised because way is stored normalised.
        /// </summary>
        public bool Fits(Vector3 place, Vector3 outward)
        {
            if ((at - place).sqrMagnitude < 1e-06f)
                return (way - outward.normalized).sqrMagnitude < 1e-06f;
            return false;
        }

        public BarkSurface On(Matrix4x4 host)
        {
            return new BarkSurface(shell, host * Frame);
        }

        public static MountShell Bake(IReadOnlyList<Vector3> triangles, Vector3 at, Vector3 way)
        {
            Vector3 outward = way.normalized;
            // World up with its outward component removed. When outward is nearly vertical, a
            // fallback perpendicular is built from world right.
            Vector3 up = Vector3.up - Vector3.Dot(Vector3.up, outward) * outward;
            if (up.sqrMagnitude < 0.01f) up = Vector3.Cross(outward, Vector3.right);
            up.Normalize();
            // Half the thickness behind the point, found by a ray starting 0.002 inside so it does
            // not hit the surface itself, then clamped to 0.02..1. A thickness of 0.3 gives 0.15;
            // no hit gives infinity, clamped to 1.
            float depth = Mathf.Clamp(0.5f * Through(triangles, at - outward * 0.002f, -outward), MinDepth, MaxDepth);
            Quaternion facing = Quaternion.LookRotation(Vector3.Cross(outward, up), up);
            Vector3 centre = at - outward * depth;
            float reach = depth + 0.45f;
            Quaternion back = Quaternion.Inverse(facing);
            var kept = new List<Vector3>();
            for (int t = 0; t + 2 < triangles.Count; t += 3)
            {
                Vector3 p0 = back * (triangles[t] - centre);
                Vector3 p1 = back * (triangles[t + 1] - centre);
                Vector3 p2 = back * (triangles[t + 2] - centre);
                // Kept triangles must reach into the slab 0.45 above and below the centre, and
                // have a corner within reach of the axis. They are lifted by 0.45 so their heights
                // run from 0 to 0.9.
                if (Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y)) < -0.45f || Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y)) > 0.45f) continue;
                if (Level(p0) > reach && Level(p1) > reach && Level(p2) > reach) continue;
                kept.Add(p0 + Vector3.up * 0.45f);
                kept.Add(p1 + Vector3.up * 0.45f);
                kept.Add(p2 + Vector3.up * 0.45f);
            }
            BarkShell baked = BarkShell.BakeAboutAxis(kept, 0.9f, reach, 0.45f, out float axisOffset);
            // Fails when the shell cannot be baked or when the mounting height lies above the
            // shell's top.
            if (baked == null || 0.45f - axisOffset > baked.Top) return null;
            return new MountShell
            {
                version = BakeVersion,
                at = at,
                way = outward,
                origin = centre + up * (axisOffset - 0.45f),
                turn = facing,
                bearing = 0f,
                y = 0.45f - axisOffset,
                shell = baked,
            };
        }

        private static float Level(Vector3 p)
        {
            return Mathf.Sqrt(p.x * p.x + p.z * p.z);
        }

        /// <summary>
        /// Standard ray–triangle intersection accepting both faces. It returns the nearest hit
        /// beyond 0.0001, or infinity when nothing is hit.
        /// </summary>
        private static float Through(IReadOnlyList<Vector3> triangles, Vector3 origin, Vector3 direction)
        {
            float nearest = float.PositiveInfinity;
            for (int t = 0; t + 2 < triangles.Count; t += 3)
            {
                Vector3 corner = triangles[t];
                Vector3 edge1 = triangles[t + 1] - corner;
                Vector3 edge2 = triangles[t + 2] - corner;
                Vector3 p = Vector3.Cross(direction, edge2);
                float det = Vector3.Dot(edge1, p);
                if (Mathf.Abs(det) < 1e-09f) continue;
                Vector3 s = origin - corner;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, edge1);
                float v = Vector3.Dot(direction, q) / det;
                if (v < 0f || u + v > 1f) continue;
                float distance = Vector3.Dot(edge2, q) / det;
                if (distance > 0.0001f && distance < nearest) nearest = distance;
            }
            return nearest;
        }
    }
}
