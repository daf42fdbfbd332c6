/*
 * A copy's shade stress as a line over the wall clock: zero at ZeroAtMs, changing by PerMs per
 * millisecond, held between 0 and 1. A rising line reaches full stress when a suppressed tree's
 * lifetime runs out; a falling one (PerMs negative) recovers to zero. PerMs zero is no stress.
 * The renderer hands the line to the shader as a start and a rate, so it moves on the GPU.
 */
using System;

namespace Torlavex.Vegetation
{
    public readonly struct ShadeStress : IEquatable<ShadeStress>
    {
        /// <summary>When the line crosses zero, in wall-clock milliseconds.</summary>
        public readonly double ZeroAtMs;
        /// <summary>Stress per millisecond: positive rising, negative falling, zero none.</summary>
        public readonly double PerMs;

        public ShadeStress(double zeroAtMs, double perMs) { ZeroAtMs = zeroAtMs; PerMs = perMs; }

        public static readonly ShadeStress None = default;

        public bool IsNone => PerMs == 0d;

        /// <summary>The stress at a time, from 0 to 1.</summary>
        public float At(double ms)
        {
            if (IsNone) return 0f;
            double value = (ms - ZeroAtMs) * PerMs;
            return (float)(value < 0d ? 0d : value > 1d ? 1d : value);
        }

        /// <summary>Rising from <paramref name="from"/> at <paramref name="sinceMs"/> to full at
        /// sinceMs + lifetimeMs.</summary>
        public static ShadeStress Rising(double sinceMs, double lifetimeMs, float from)
        {
            double start = Math.Max(0d, Math.Min(1d, from));
            double span = Math.Max(1d, lifetimeMs);
            // Already full: a line that reaches one at sinceMs.
            if (start >= 1d) return new ShadeStress(sinceMs - span, 1d / span);
            double perMs = (1d - start) / span;
            return new ShadeStress(sinceMs - start / perMs, perMs);
        }

        /// <summary>Falling from <paramref name="from"/> at <paramref name="nowMs"/> to zero at
        /// nowMs + recoveryMs; no stress to shed is None.</summary>
        public static ShadeStress Falling(double nowMs, float from, double recoveryMs)
        {
            double start = Math.Max(0d, Math.Min(1d, from));
            if (start <= 0d) return None;
            double span = Math.Max(1d, recoveryMs);
            return new ShadeStress(nowMs + span, -start / span);
        }

        public bool Equals(ShadeStress other) => ZeroAtMs.Equals(other.ZeroAtMs) && PerMs.Equals(other.PerMs);
        public override bool Equals(object obj) => obj is ShadeStress other && Equals(other);
        public override int GetHashCode() => ZeroAtMs.GetHashCode() * 31 + PerMs.GetHashCode();
        public static bool operator ==(ShadeStress a, ShadeStress b) => a.Equals(b);
        public static bool operator !=(ShadeStress a, ShadeStress b) => !a.Equals(b);
    }
}
