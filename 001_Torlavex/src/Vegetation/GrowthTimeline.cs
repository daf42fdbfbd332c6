/*
 * Plain data for a growth timeline: an immutable branch segment row with bit flags, a texture tile
 * for sprays, and a mutable per-step snapshot whose counters are formatted into one HUD line.
 */
using UnityEngine;

namespace Torlavex.Vegetation
{
    /// <summary>Immutable timeline segment row.</summary>
    public readonly struct GrowthTimelineSegment
    {
        /// <summary>
        /// Separate bits combined in Flags, each tested by one property below, so a segment carries
        /// any mix, e.g. 5 is leafy with a tip bud.
        /// </summary>
        public const byte FlagLeafy = 1 << 0;
        public const byte FlagNewFlush = 1 << 1;
        public const byte FlagHasTipBud = 1 << 2;

        public readonly int Index;
        public readonly int ParentIndex;
        public readonly int Axis;
        /// <summary>
        /// Bytes, so Order and BornYear hold 0 to 255.
        /// </summary>
        public readonly byte Order;
        public readonly byte BornYear;
        public readonly byte Flags;
        public readonly Vector3 Start, End;
        public readonly float Radius;

        public GrowthTimelineSegment(int index, int parentIndex, int axis, byte order, byte bornYear, byte flags, Vector3 start, Vector3 end, float radius)
        {
            Index = index;
            ParentIndex = parentIndex;
            Axis = axis;
            Order = order;
            BornYear = bornYear;
            Flags = flags;
            Start = start;
            End = end;
            Radius = radius;
        }

        public bool IsLeafy => (Flags & FlagLeafy) != 0;
        public bool IsNewFlush => (Flags & FlagNewFlush) != 0;
        public bool HasTipBud => (Flags & FlagHasTipBud) != 0;
    }

    public readonly struct GrowthTimelineSprayTile
    {
        public readonly Rect Uv;
        public readonly float Size;
        public readonly Vector2 Anchor;
        public GrowthTimelineSprayTile(Rect uv, float size, Vector2 anchor) { Uv = uv; Size = size; Anchor = anchor; }
    }

    public sealed class GrowthTimelineSnapshot
    {
        public int Year;
        public GrowthTimelineSubStep SubStep;
        public int ShootsFlushed;
        public int LimbsPruned;
        public float HeightMeters;
        public float CrownWidthMeters;
        public Vector3 CrownCenter;
        public Bounds Bounds;
        /// <summary>
        /// Starts as the shared empty array, so reading it without an assignment never yields null.
        /// </summary>
        public GrowthTimelineSegment[] Segments = System.Array.Empty<GrowthTimelineSegment>();

        /// <summary>
        /// E.g. year 3, 12 shoots, 2 limbs and 1.26 m read "Year 3 — +12 shoots flushed, -2 shaded
        /// limbs pruned, 1.3 m tall"; the height keeps one decimal.
        /// </summary>
        public string HudCounterLine =>
            $"Year {Year} — +{ShootsFlushed} shoots flushed, -{LimbsPruned} shaded limbs pruned, {HeightMeters:0.0} m tall";
    }
}
