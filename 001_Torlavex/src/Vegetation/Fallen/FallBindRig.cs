/*
 * A fall rig as the skinning binds vertices to it: each body a capsule from start to end with a
 * radius, its phase and its neighbours along the stem, and riders (bodies of other phases that
 * carry a phase's loose parts). Built in metres from a baked FallRig or made up for a test pose.
 */
using UnityEngine;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>The bodies of one tree's fall rig, in the tree's local metres.</summary>
    public sealed class FallBindRig
    {
        public readonly string species;
        public readonly int variant, stage;
        /// <summary>Per body: the capsule's ends and radius, its phase, and the previous and next
        /// body along its stem (-1 when there is none).</summary>
        public readonly Vector3[] start, end;
        public readonly float[] radius;
        public readonly ushort[] phase;
        public readonly int[] previous, next;
        /// <summary>Per rider: the phase it carries and the body that carries it.</summary>
        public readonly ushort[] riderPhase;
        public readonly int[] riderBody;

        public FallBindRig(string species, int variant, int stage, Vector3[] start, Vector3[] end, float[] radius,
            ushort[] phase, int[] previous, int[] next, ushort[] riderPhase, int[] riderBody)
        {
            this.species = species;
            this.variant = variant;
            this.stage = stage;
            this.start = start;
            this.end = end;
            this.radius = radius;
            this.phase = phase;
            this.previous = previous;
            this.next = next;
            this.riderPhase = riderPhase;
            this.riderBody = riderBody;
        }

        public int BodyCount => radius.Length;
        /// <summary>The same key as the baked rig it was built from.</summary>
        public string Key => $"{species} v{variant} s{stage}";
    }
}
