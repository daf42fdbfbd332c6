/*
 * How a dead plant's copy is drawn: its phase, a decay line over the wall clock (zero at ZeroAtMs,
 * PerMs per millisecond), the shade stress it died with, and the values the dead-copy shader reads
 * from the renderer's dead records: the down frame (or the snag marks), the weathered and rotten
 * wood colours, the level scale, leaves, the cut, the dust line, the slump, the wind start, the
 * hold and lean, and whether fronds show. The With methods return a copy with one part changed.
 * default is None: a standing copy.
 */
using System;
using UnityEngine;

namespace Torlavex.Vegetation
{
    /// <summary>The stages of a dead plant; None is a living one.</summary>
    public enum DeadPhase { None, Dying, Snag, Log, Razed }

    public struct DeadLook : IEquatable<DeadLook>
    {
        public DeadPhase Phase { get; private set; }
        public double ZeroAtMs { get; private set; }
        public double PerMs { get; private set; }
        public float StressAtDeath { get; private set; }
        /// <summary>A log's down direction (xyz) and trunk radius (w); a snag's marks.</summary>
        public Vector4 Down { get; private set; }
        public Color Weathered { get; private set; }
        public Color Rotten { get; private set; }
        public float LevelScale { get; private set; }
        public bool Leaves { get; private set; }
        public float Cut { get; private set; }
        public double DustAtMs { get; private set; }
        public double DustPerMs { get; private set; }
        public float SlumpMs { get; private set; }
        public double WindAtMs { get; private set; }
        public float Hold { get; private set; }
        public Vector2 Lean { get; private set; }
        public bool Fronds { get; private set; }

        public DeadLook(DeadPhase phase, double zeroAtMs, double perMs, float stressAtDeath, Vector4 down,
            Color weathered, Color rotten, float levelScale, bool leaves, float cut,
            double dustAtMs = 0d, double dustPerMs = 0d, float slumpMs = 0f, double windAtMs = 0d,
            float hold = 0f, Vector2 lean = default, bool fronds = false)
        {
            Phase = phase;
            ZeroAtMs = zeroAtMs;
            PerMs = perMs;
            StressAtDeath = stressAtDeath;
            Down = down;
            Weathered = weathered;
            Rotten = rotten;
            LevelScale = levelScale;
            Leaves = leaves;
            Cut = cut;
            DustAtMs = dustAtMs;
            DustPerMs = dustPerMs;
            SlumpMs = slumpMs;
            WindAtMs = windAtMs;
            Hold = hold;
            Lean = lean;
            Fronds = fronds;
        }

        public static readonly DeadLook None = default;

        public bool IsNone => Phase == DeadPhase.None;
        /// <summary>Whether the look carries a dust line.</summary>
        public bool Dusts => DustPerMs > 0d;

        /// <summary>Dust rising from <paramref name="atMs"/> and settling over <paramref name="ms"/>.</summary>
        public DeadLook WithDust(double atMs, double ms)
        {
            var copy = this;
            copy.DustAtMs = atMs;
            copy.DustPerMs = 1d / Math.Max(1d, ms);
            return copy;
        }

        /// <summary>A log's wind starting at <paramref name="atMs"/>.</summary>
        public DeadLook WithWind(double atMs)
        {
            var copy = this;
            copy.WindAtMs = atMs;
            return copy;
        }

        /// <summary>A lying log: its down frame, the level scale it draws at and its lean.</summary>
        public DeadLook WithLog(Vector4 down, float levelScale, Vector2 lean)
        {
            var copy = this;
            copy.Down = down;
            copy.LevelScale = levelScale;
            copy.Lean = lean;
            return copy;
        }

        /// <summary>A cut through the copy, in its own units of height.</summary>
        public DeadLook WithCut(float cut)
        {
            var copy = this;
            copy.Cut = cut;
            return copy;
        }

        /// <summary>A standing trunk's radius (in the down frame's w) and lean.</summary>
        public DeadLook WithTrunk(float radius, Vector2 lean)
        {
            var copy = this;
            var down = Down;
            down.w = radius;
            copy.Down = down;
            copy.Lean = lean;
            return copy;
        }

        /// <summary>The same look with its clock held back by <paramref name="ms"/>: the decay
        /// line, the dust and the wind start all move later by that much.</summary>
        public DeadLook Shifted(double ms)
        {
            var copy = this;
            copy.ZeroAtMs += ms;
            if (Dusts) copy.DustAtMs += ms;
            if (WindAtMs > 0d) copy.WindAtMs += ms;
            return copy;
        }

        public bool Equals(DeadLook other) =>
            Phase == other.Phase && ZeroAtMs.Equals(other.ZeroAtMs) && PerMs.Equals(other.PerMs)
            && StressAtDeath.Equals(other.StressAtDeath) && Down.Equals(other.Down)
            && Weathered.Equals(other.Weathered) && Rotten.Equals(other.Rotten)
            && LevelScale.Equals(other.LevelScale) && Leaves == other.Leaves && Cut.Equals(other.Cut)
            && DustAtMs.Equals(other.DustAtMs) && DustPerMs.Equals(other.DustPerMs)
            && SlumpMs.Equals(other.SlumpMs) && WindAtMs.Equals(other.WindAtMs)
            && Hold.Equals(other.Hold) && Lean.Equals(other.Lean) && Fronds == other.Fronds;

        public override bool Equals(object obj) => obj is DeadLook other && Equals(other);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(Phase); hash.Add(ZeroAtMs); hash.Add(PerMs); hash.Add(StressAtDeath); hash.Add(Down);
            hash.Add(Weathered); hash.Add(Rotten); hash.Add(LevelScale); hash.Add(Leaves); hash.Add(Cut);
            hash.Add(DustAtMs); hash.Add(DustPerMs); hash.Add(SlumpMs); hash.Add(WindAtMs);
            hash.Add(Hold); hash.Add(Lean); hash.Add(Fronds);
            return hash.ToHashCode();
        }
    }
}
