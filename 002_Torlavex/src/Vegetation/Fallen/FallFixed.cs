/*
 * The fixed-point numbers the felling simulation runs on, so that a fall comes out the same on
 * every machine. F is a signed 32.32 number held in a long (raw 1 << 32 is one); products and
 * quotients go through full 128-bit intermediates and round toward negative infinity (products)
 * or toward zero (quotients), a quotient past the range saturates. FV3 is a vector of three and
 * FQ a quaternion (x, y, z vector part, w scalar). FixedMath holds the integer-only sine and
 * cosine of an angle in turns/65536 and the exact length of a raw vector.
 */
using System;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>A signed 32.32 fixed-point number.</summary>
    public readonly struct F : IEquatable<F>, IComparable<F>
    {
        /// <summary>The value times 2^32.</summary>
        public readonly long raw;

        private F(long raw) { this.raw = raw; }

        public static F FromRaw(long raw) => new F(raw);
        public static F Int(int value) => new F((long)value << 32);
        /// <summary>numerator / denominator, truncated toward zero.</summary>
        public static F Ratio(int numerator, int denominator) => Int(numerator) / denominator;

        public static readonly F Zero = new F(0);
        public static readonly F One = new F(1L << 32);
        public static readonly F Two = new F(2L << 32);
        public static readonly F Half = new F(1L << 31);
        public static readonly F MaxValue = new F(long.MaxValue);

        public static F operator +(F a, F b) => new F(a.raw + b.raw);
        public static F operator -(F a, F b) => new F(a.raw - b.raw);
        public static F operator -(F a) => new F(-a.raw);
        public static F operator *(F a, F b)
        {
            var (hi, lo) = FixedMath.Mul(a.raw, b.raw);
            return new F((hi << 32) | (long)(lo >> 32));
        }
        public static F operator *(F a, int b) => new F(a.raw * b);
        public static F operator *(int a, F b) => new F(a * b.raw);
        public static F operator /(F a, int b) => new F(a.raw / b);
        public static F operator /(F a, F b)
        {
            if (b.raw == 0) throw new DivideByZeroException("F division by zero.");
            bool negative = (a.raw < 0) != (b.raw < 0);
            ulong n = a.raw < 0 ? (ulong)-a.raw : (ulong)a.raw;
            ulong d = b.raw < 0 ? (ulong)-b.raw : (ulong)b.raw;
            ulong q;
            if ((n >> 31) == 0) q = (n << 32) / d;
            else
            {
                ulong hi = n >> 32, lo = n << 32;
                if (hi >= d) return negative ? new F(long.MinValue) : MaxValue;
                ulong r = hi;
                q = 0;
                for (int i = 63; i >= 0; i--)
                {
                    bool carry = (r >> 63) != 0;
                    r = (r << 1) | ((lo >> i) & 1UL);
                    q <<= 1;
                    if (carry || r >= d) { r -= d; q |= 1UL; }
                }
            }
            if (q > long.MaxValue) return negative ? new F(long.MinValue) : MaxValue;
            return new F(negative ? -(long)q : (long)q);
        }

        public static bool operator <(F a, F b) => a.raw < b.raw;
        public static bool operator >(F a, F b) => a.raw > b.raw;
        public static bool operator <=(F a, F b) => a.raw <= b.raw;
        public static bool operator >=(F a, F b) => a.raw >= b.raw;
        public static bool operator ==(F a, F b) => a.raw == b.raw;
        public static bool operator !=(F a, F b) => a.raw != b.raw;

        public static F Min(F a, F b) => a.raw <= b.raw ? a : b;
        public static F Max(F a, F b) => a.raw >= b.raw ? a : b;
        public static F Abs(F a) => a.raw < 0 ? new F(-a.raw) : a;
        public static F Clamp(F value, F min, F max) => value < min ? min : value > max ? max : value;
        public static F Clamp01(F value) => Clamp(value, Zero, One);
        public static F Lerp(F a, F b, F t) => a + (b - a) * t;
        /// <summary>The floor of the square root; zero for a value that is not positive.</summary>
        public static F Sqrt(F value)
        {
            if (value.raw <= 0) return Zero;
            ulong v = (ulong)value.raw;
            return new F((long)FixedMath.Sqrt128(v >> 32, v << 32));
        }

        /// <summary>The largest integer not above the value.</summary>
        public int FloorToInt() => (int)(raw >> 32);
        /// <summary>The part above the floor, in [0, 1).</summary>
        public F Frac => new F(raw & 0xFFFFFFFFL);
        public float ToFloat() => (float)(raw / 4294967296.0);
        public static F FromFloat(float value) => new F((long)Math.Round(value * 4294967296.0, MidpointRounding.AwayFromZero));

        public bool Equals(F other) => raw == other.raw;
        public override bool Equals(object obj) => obj is F other && raw == other.raw;
        public override int GetHashCode() => raw.GetHashCode();
        public int CompareTo(F other) => raw.CompareTo(other.raw);
        public override string ToString() => (raw / 4294967296.0).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A vector of three fixed-point numbers.</summary>
    public struct FV3
    {
        public F x, y, z;

        public FV3(F x, F y, F z) { this.x = x; this.y = y; this.z = z; }

        public static readonly FV3 Zero = new FV3(F.Zero, F.Zero, F.Zero);
        public static readonly FV3 Up = new FV3(F.Zero, F.One, F.Zero);

        public static FV3 FromFloats(float x, float y, float z) => new FV3(F.FromFloat(x), F.FromFloat(y), F.FromFloat(z));

        public static FV3 operator +(FV3 a, FV3 b) => new FV3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static FV3 operator -(FV3 a, FV3 b) => new FV3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static FV3 operator -(FV3 a) => new FV3(-a.x, -a.y, -a.z);
        public static FV3 operator *(FV3 a, F s) => new FV3(a.x * s, a.y * s, a.z * s);
        public static FV3 operator *(F s, FV3 a) => new FV3(a.x * s, a.y * s, a.z * s);
        public static FV3 operator *(FV3 a, int s) => new FV3(a.x * s, a.y * s, a.z * s);
        public static FV3 operator /(FV3 a, F s) => new FV3(a.x / s, a.y / s, a.z / s);
        public static FV3 operator /(FV3 a, int s) => new FV3(a.x / s, a.y / s, a.z / s);

        public static F Dot(FV3 a, FV3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static FV3 Cross(FV3 a, FV3 b)
            => new FV3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        /// <summary>The length, exact to the last raw unit (floored).</summary>
        public F Length => F.FromRaw(FixedMath.LengthRaw(x.raw, y.raw, z.raw));
        public F SqrLength => Dot(this, this);

        public FV3 Normalized() => Normalized(out _);
        /// <summary>The unit vector along this one, and its length; zero for the zero vector.</summary>
        public FV3 Normalized(out F length)
        {
            length = Length;
            return length.raw == 0 ? Zero : this / length;
        }
    }

    /// <summary>A quaternion of fixed-point numbers: x, y, z the vector part, w the scalar.</summary>
    public struct FQ
    {
        public F x, y, z, w;

        public FQ(F x, F y, F z, F w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static readonly FQ Identity = new FQ(F.Zero, F.Zero, F.Zero, F.One);

        public FV3 Vec => new FV3(x, y, z);
        public FQ Conj => new FQ(-x, -y, -z, w);
        public FQ Normalized
        {
            get
            {
                F length = F.FromRaw(FixedMath.LengthRaw(x.raw, y.raw, z.raw, w.raw));
                return length.raw == 0 ? Identity : new FQ(x / length, y / length, z / length, w / length);
            }
        }
        /// <summary>Twice the length of the vector part: 2·sin(θ/2) for a unit rotation by θ.</summary>
        public F Measure => Vec.Length * 2;

        public static FQ Neg(FQ q) => new FQ(-q.x, -q.y, -q.z, -q.w);

        public static FQ operator *(FQ a, FQ b) => new FQ(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        /// <summary>The vector turned by this (unit) rotation.</summary>
        public FV3 Rotate(FV3 v)
        {
            FV3 u = Vec;
            FV3 t = FV3.Cross(u, v) * 2;
            return v + t * w + FV3.Cross(u, t);
        }

        /// <summary>The rotation about a unit axis whose half angle has the given sine and cosine.</summary>
        public static FQ AxisSinCos(FV3 axis, F sin, F cos) => new FQ(axis.x * sin, axis.y * sin, axis.z * sin, cos);

        /// <summary>A small turn added to a rotation to first order, q + ½·(turn, 0)·q, renormalized.</summary>
        public static FQ AddRot(FQ q, FV3 turn)
        {
            FQ d = new FQ(turn.x, turn.y, turn.z, F.Zero) * q;
            return new FQ(q.x + d.x / 2, q.y + d.y / 2, q.z + d.z / 2, q.w + d.w / 2).Normalized;
        }

        /// <summary>The shortest rotation taking unit vector <paramref name="from"/> to unit vector <paramref name="to"/>.</summary>
        public static FQ FromTo(FV3 from, FV3 to)
        {
            FV3 c = FV3.Cross(from, to);
            F w = F.One + FV3.Dot(from, to);
            if (w.raw <= 0x1000)
            {
                // Opposite vectors: half a turn about any axis square to from.
                FV3 side = F.Abs(from.x) < F.Ratio(9, 10)
                    ? new FV3(F.One, F.Zero, F.Zero) : new FV3(F.Zero, F.Zero, F.One);
                FV3 axis = FV3.Cross(from, side).Normalized();
                return new FQ(axis.x, axis.y, axis.z, F.Zero);
            }
            return new FQ(c.x, c.y, c.z, w).Normalized;
        }
    }

    /// <summary>Integer-only helpers of the fixed-point types.</summary>
    public static class FixedMath
    {
        /// <summary>Sine and cosine of an angle in turns/65536 (65536 is a full turn).</summary>
        public static (F, F) SinCos(int turn16)
        {
            int a = turn16 & 0xFFFF;
            int quadrant = a >> 14, r = a & 0x3FFF;
            F s, c;
            if (r <= 0x2000) { s = SinSeries(r); c = CosSeries(r); }
            else { s = CosSeries(0x4000 - r); c = SinSeries(0x4000 - r); }
            switch (quadrant)
            {
                case 0: return (s, c);
                case 1: return (c, -s);
                case 2: return (-s, -c);
                default: return (-c, s);
            }
        }

        // 2π in raw units is 26986075409; one turn16 is that over 65536, taken exactly per angle.
        private static F Radians(int turn16) => F.FromRaw((turn16 * 26986075409L + 32768) >> 16);

        // Taylor series on [0, π/4]; the terms after x^15 are below one raw unit.
        private static F SinSeries(int turn16)
        {
            F x = Radians(turn16), x2 = x * x, term = x, sum = x;
            for (int n = 2; n <= 14; n += 2)
            {
                term = -(term * x2) / (n * (n + 1));
                sum += term;
            }
            return sum;
        }

        private static F CosSeries(int turn16)
        {
            F x = Radians(turn16), x2 = x * x, term = F.One, sum = F.One;
            for (int n = 1; n <= 13; n += 2)
            {
                term = -(term * x2) / (n * (n + 1));
                sum += term;
            }
            return sum;
        }

        /// <summary>The floored length of a vector of raw values, as a raw value, without overflow.</summary>
        public static long LengthRaw(long x, long y, long z) => LengthRaw(x, y, z, 0);

        internal static long LengthRaw(long x, long y, long z, long w)
        {
            ulong hi = 0, lo = 0;
            foreach (long v in new[] { x, y, z, w })
            {
                ulong a = v < 0 ? (ulong)-v : (ulong)v;
                var (h, l) = MulU(a, a);
                lo += l;
                hi += h + (lo < l ? 1UL : 0UL);
            }
            ulong root = Sqrt128(hi, lo);
            return root > long.MaxValue ? long.MaxValue : (long)root;
        }

        /// <summary>Full signed product of two longs: signed high word, unsigned low word.</summary>
        internal static (long hi, ulong lo) Mul(long a, long b)
        {
            var (hi, lo) = MulU((ulong)a, (ulong)b);
            if (a < 0) hi -= (ulong)b;
            if (b < 0) hi -= (ulong)a;
            return ((long)hi, lo);
        }

        private static (ulong hi, ulong lo) MulU(ulong a, ulong b)
        {
            ulong al = a & 0xFFFFFFFFUL, ah = a >> 32, bl = b & 0xFFFFFFFFUL, bh = b >> 32;
            ulong p0 = al * bl, p1 = al * bh, p2 = ah * bl, p3 = ah * bh;
            ulong mid = (p0 >> 32) + (p1 & 0xFFFFFFFFUL) + (p2 & 0xFFFFFFFFUL);
            return (p3 + (p1 >> 32) + (p2 >> 32) + (mid >> 32), (p0 & 0xFFFFFFFFUL) | (mid << 32));
        }

        /// <summary>The floored square root of the unsigned 128-bit value hi·2^64 + lo.</summary>
        internal static ulong Sqrt128(ulong hi, ulong lo)
        {
            // A floating estimate, then corrected with exact comparisons, so the result does not
            // depend on the floating point.
            double estimate = Math.Sqrt(hi * 18446744073709551616.0 + lo);
            ulong s = estimate >= 18446744073709551615.0 ? ulong.MaxValue : (ulong)estimate;
            while (s > 0 && Greater(MulU(s, s), hi, lo)) s--;
            while (s != ulong.MaxValue && !Greater(MulU(s + 1, s + 1), hi, lo)) s++;
            return s;
        }

        private static bool Greater((ulong hi, ulong lo) p, ulong hi, ulong lo)
            => p.hi > hi || (p.hi == hi && p.lo > lo);
    }
}
