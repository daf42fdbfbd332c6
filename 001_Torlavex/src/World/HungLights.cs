/*
 * Collects string-light strands. AlongEave lays whole strands along one eave into a BuildingMesh,
 * and Add copies a finished mesh's strands into one shared list, which Clear empties before each
 * site build. Version rises on every change, so readers of Current can tell when the set has
 * changed.
 */
using System.Collections.Generic;
using Torlavex.World.Buildings;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>
    /// String lights hung along building eaves. Their places are recorded in the building mesh and
    /// collected here, so that they can be drawn.
    /// </summary>
    public static class HungLights
    {
        public const string Item = "string-lights";
        public const string Model = "string-lights-strand";

        /// <summary>The length of one strand along the eave.</summary>
        public const float Span = 4.4f;
        public const float HookHeight = 2.50f;

        const float HookOut = 0.11f, HookDrop = 0.155f;

        static readonly List<BuildingMesh.HungStrand> strands = new List<BuildingMesh.HungStrand>();

        public static IReadOnlyList<BuildingMesh.HungStrand> Current => strands;
        public static int Version { get; private set; }

        public static void Clear()
        {
            strands.Clear();
            Version++;
        }

        /// <summary>
        /// Takes the strands a built mesh recorded.
        /// </summary>
        public static void Add(BuildingMesh mesh)
        {
            // A mesh without strands leaves Version unchanged.
            if (mesh.HungStrands.Count == 0) { return; }
            strands.AddRange(mesh.HungStrands);
            Version++;
        }

        /// <summary>
        /// Records as many whole strands as fit between <paramref name="a"/> and <paramref name="b"/>,
        /// centred along the eave, pushed out along <paramref name="outward"/> and hung below the points.
        /// </summary>
        public static void AlongEave(BuildingMesh mesh, Vector3 a, Vector3 b, Vector3 outward)
        {
            var along = b - a;
            along.y = 0;
            var length = along.magnitude;
            // The 0.01 slack lets an eave a hair short of a whole number of spans still take them.
            // Example: a 10 m eave gives floor(10.01 / 4.4) = 2 strands.
            var count = Mathf.FloorToInt((length + 0.01f) / Span);
            if (count < 1) { return; }

            // Only the horizontal part is used, so every strand hangs from a's height even when b
            // sits higher or lower.
            var direction = along / length;
            outward.y = 0;
            // Each strand faces across the eave, at right angles to it in the horizontal plane.
            var rotation = Quaternion.LookRotation(
                Vector3.Cross(direction, Vector3.up), Vector3.up);
            // The leftover length is shared between both ends, so the strands sit centred on the eave.
            var first = a + direction * ((length - count * Span) / 2 + Span / 2)
                + outward.normalized * HookOut - Vector3.up * (HookHeight + HookDrop);
            // In the 10 m example the leftover 1.2 m leaves 0.6 m at each end, so the strand
            // centres fall 2.8 m and 7.2 m along the eave.
            for (var i = 0; i < count; i++)
            {
                mesh.AddHungStrand(first + direction * (i * Span), rotation);
            }
        }
    }
}
