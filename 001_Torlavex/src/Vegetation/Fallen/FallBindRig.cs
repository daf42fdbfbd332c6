/*
 * The capsules a fallen copy's vertices are bound to, in the copy's own space: per body its axis
 * from start to end, its radius, the growth phase it carries, and its neighbours along the stem
 * (-1 at an end); riders (phases with no body of their own) ride the body listed for them.
 * FallSkinning binds vertices against it and packs it for the GPU, once per Key.
 */
using UnityEngine;

namespace Torlavex.Vegetation.Fallen
{
    public sealed class FallBindRig
    {
        public readonly string species;
        public readonly int variant, stage;
        public readonly Vector3[] start, end;
        public readonly float[] radius;
        public readonly ushort[] phase;
        public readonly int[] previous, next;
        public readonly ushort[] riderPhase;
        public readonly int[] riderBody;

        public FallBindRig(string species, int variant, int stage, Vector3[] start, Vector3[] end,
            float[] radius, ushort[] phase, int[] previous, int[] next, ushort[] riderPhase, int[] riderBody)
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

        public int BodyCount => start.Length;

        /// <summary>The rig's identity, in the form FallRig uses.</summary>
        public string Key => $"{species} v{variant} s{stage}";
    }
}
