/*
 * Samples the height of the ground as drawn, where a near surface and a far surface blend by
 * distance from a near-ground circle that the renderer publishes as a shader global. Height joins
 * NearAndFar, a main-thread memo over the surface's near and far samples, with NearShare's
 * smoothstep weight. Standing, StandingNearAndFar and OnWalkSurfaces then raise a height onto the
 * Walk surfaces. TopAt reads a separate Tops set, and Seat moves a matrix onto the near surface.
 * Surface, Walk and Tops are static slots callers fill; while Surface is null, heights come back
 * null or matrices unchanged.
 */
using System;
using System.Threading;
using Torlavex.Ground;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>
    /// The ground's height where the renderer is drawing it, blended between the near and
    /// far surfaces by the near-ground circle, and the walk surfaces standing on it.
    /// </summary>
    public static class DrawnGround
    {
        static readonly int NearGroundId = Shader.PropertyToID("_NearGround");
        /// <summary>
        /// Frame the cached circle was read on; -1 forces a read on first use.
        /// </summary>
        static int circleFrame = -1;
        static Vector4 circle;

        /// <summary>
        /// Slot count, a power of two so that a slot can be picked by masking.
        /// </summary>
        const int MemoSize = 8192;
        static TriangleSurface memoSurface;
        static GroundRelief memoRelief;

        public static TriangleSurface Surface { get; set; }
        /// <summary>
        /// Toll mode: the near field and the models' owner-side height move together, so models
        /// seated on the ground need no settle correction.
        /// </summary>
        public static bool Tolling { get; set; }

        /// <summary>The near-ground circle, read from the shader globals once per frame.</summary>
        public static Vector4 Circle
        {
            get
            {
                if (circleFrame != Time.frameCount)
                {
                    circle = Shader.GetGlobalVector(NearGroundId);
                    circleFrame = Time.frameCount;
                }
                return circle;
            }
        }

        /// <summary>
        /// circle holds the centre in (x, y), the outer radius in z and the inner radius in w; the
        /// near weight is 1 within w and eases by smoothstep to 0 at z - 5 and beyond, so w = 10
        /// and z = 45 fade from 10 to 40, and a point 25 away gets 0.5; z of zero or less turns the
        /// near surface off.
        /// </summary>
        public static float NearShare(Vector4 circle, float x, float z)
        {
            if (circle.z <= 0f)
            {
                return 0f;
            }
            float a = Mathf.Clamp01((Vector2.Distance(new(x, z), new(circle.x, circle.y)) - circle.w)
                                    / Mathf.Max(circle.z - 5f - circle.w, 1e-4f));
            return 1f - a * a * (3f - 2f * a);
        }

        public static float? Height(float x, float z, Vector4 circle)
        {
            TriangleSurface surface = Surface;
            if (surface == null || !NearAndFar(surface, x, z, out float near, out float far))
            {
                return null;
            }
            // Null when there is no surface or either sample misses.
            return Mathf.Lerp(far, near, NearShare(circle, x, z));
        }

        /// <summary>
        /// The memo below is used on the main thread only; other threads sample directly.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void RememberMainThread()
        {
            // Until this runs, mainThread is -1, so every call skips the memo.
            mainThread = Thread.CurrentThread.ManagedThreadId;
        }

        // Near and far reads, memoised per surface and relief. CheckMemo compares every
        // hit with the direct read it skips.
        static bool NearAndFar(TriangleSurface surface, float x, float z,
                               out float near, out float far)
        {
            near = far = 0f;
            if (Thread.CurrentThread.ManagedThreadId != mainThread)
            {
                return Sample(surface, x, z, out near, out far);
            }
            // The memo is wiped whenever the surface or GroundRelief.Current is a different
            // object, so entries never outlive the surface and relief they were read from.
            GroundRelief frame = GroundRelief.Current;
            if (!ReferenceEquals(surface, memoSurface) || !ReferenceEquals(frame, memoRelief))
            {
                Array.Clear(memoState, 0, MemoSize);
                memoSurface = surface;
                memoRelief = frame;
            }
            // The key is the exact bit pattern of x and z, so only bit-identical coordinates hit,
            // and 0 and -0 are different keys.
            ulong key = (ulong)(uint)BitConverter.SingleToInt32Bits(x) << 32
                      | (uint)BitConverter.SingleToInt32Bits(z);
            // Multiplying by a fixed odd constant and keeping the top 13 bits spreads keys over
            // the 8192 slots; a colliding key just replaces the slot's entry.
            int slot = (int)(key * 0x9E3779B97F4A7C15ul >> 51) & (MemoSize - 1);
            // memoState 0 means empty, 1 a stored hit and 2 a stored miss, so failed samples are
            // memoised too.
            if (memoState[slot] != 0 && memoKey[slot] == key)
            {
                MemoHits++;
                near = memoNear[slot];
                far = memoFar[slot];
                // With -perfCacheCheck every hit is sampled again and compared bit for bit, found
                // flag included.
                if (CheckMemo && (Sample(surface, x, z, out float vn, out float vf) != (memoState[slot] == 1)
                                  || !vn.Equals(near) || !vf.Equals(far)))
                {
                    MemoMismatches++;
                }
                return memoState[slot] == 1;
            }
            MemoMisses++;
            bool found = Sample(surface, x, z, out near, out far);
            memoKey[slot] = key;
            memoNear[slot] = near;
            memoFar[slot] = far;
            memoState[slot] = found ? (byte)1 : (byte)2;
            return found;
        }

        static readonly ulong[] memoKey = new ulong[MemoSize];
        static readonly float[] memoNear = new float[MemoSize];
        static readonly float[] memoFar = new float[MemoSize];
        static readonly byte[] memoState = new byte[MemoSize];
        static int mainThread = -1;

        static bool Sample(TriangleSurface surface, float x, float z, out float near, out float far)
        {
            near = far = 0f;
            // Both samples must succeed; if either is null, the outs stay 0 and the result is
            // false.
            if (surface.SampleNear(x, z) is not float n || surface.SampleFar(x, z) is not float f)
            {
                return false;
            }
            near = n;
            far = f;
            return true;
        }

        static readonly bool CheckMemo = LaunchArguments.Has("-perfCacheCheck");

        /// <summary>Hits that disagreed with a direct read: must read 0 always.</summary>
        public static long MemoMismatches;
        /// <summary>
        /// Only the main thread advances these, since other threads never reach the memo.
        /// </summary>
        public static long MemoHits, MemoMisses;

        /// <summary>Null where no surface is drawn.</summary>
        public static float? Height(float x, float z) => Height(x, z, Circle);

        public static WalkSurfaces Walk { get; set; }

        /// <summary>
        /// The drawn ground (or `fallback` where there is none), raised onto the walk surfaces.
        /// </summary>
        public static Func<float, float, float> Standing(Func<float, float, float> fallback)
        {
            // Walk is read on each call, not captured, so replacing it later changes functions
            // already handed out.
            return (x, z) =>
            {
                float ground = Height(x, z) ?? fallback(x, z);
                WalkSurfaces walk = Walk;
                if (walk == null)
                {
                    return ground;
                }
                return walk.Stand(x, z, ground);
            };
        }

        public static bool StandingNearAndFar(float x, float z, out float near, out float far)
        {
            near = far = 0f;
            TriangleSurface surface = Surface;
            if (surface == null || !NearAndFar(surface, x, z, out near, out far))
            {
                return false;
            }
            WalkSurfaces walk = Walk;
            if (walk != null)
            {
                // Near and far are raised independently, so both may land on the same walk
                // surface.
                near = walk.Stand(x, z, near);
                far = walk.Stand(x, z, far);
            }
            return true;
        }

        public static Func<float, float, float> OnWalkSurfaces(Func<float, float, float> ground)
        {
            return (x, z) =>
            {
                float height = ground(x, z);
                WalkSurfaces walk = Walk;
                if (walk == null)
                {
                    return height;
                }
                return walk.Stand(x, z, height);
            };
        }

        /// <summary>
        /// Kept apart from Walk: TopAt reads Tops, while the standing functions read Walk.
        /// </summary>
        public static WalkSurfaces Tops { get; set; }

        /// <summary>The highest top at a point, or negative infinity where there is none.</summary>
        public static float TopAt(Vector2 p)
        {
            WalkSurfaces tops = Tops;
            if (tops == null)
            {
                return float.NegativeInfinity;
            }
            float top = tops.Highest(p.x, p.y);
            // A NaN from Highest means no top at the point.
            if (!float.IsNaN(top))
            {
                return top;
            }
            return float.NegativeInfinity;
        }

        /// <summary>
        /// Moves a matrix that sits within 3 m of the drawn ground onto the near surface,
        /// and reports the far surface's offset from it in centimetres.
        /// </summary>
        public static Matrix4x4 Seat(Matrix4x4 matrix, out int farShift)
        {
            farShift = 0;
            TriangleSurface surface = Surface;
            if (surface == null)
            {
                return matrix;
            }
            float x = matrix.m03;
            // The surface's z is the negated z of the matrix translation, and the height is m13.
            float z = -matrix.m23;
            // A matrix more than 3 above or below the drawn height, or where nothing is drawn, is
            // returned as it is.
            if (surface.Sample(x, z) is not float drawn || Mathf.Abs(matrix.m13 - drawn) > 3f)
            {
                return matrix;
            }
            if (surface.SampleNear(x, z) is not float near || surface.SampleFar(x, z) is not float far)
            {
                return matrix;
            }
            // Shifting by near - drawn keeps the matrix's own offset from the ground: with drawn
            // 2.0 and near 2.3, a y of 2.1 becomes 2.4.
            matrix.m13 += near - drawn;
            farShift = ShiftCentimeters(near, far);
            return matrix;
        }

        public static int ShiftCentimeters(float near, float far)
        {
            // Floors the difference in centimetres and clamps it to -2048..2047: near 1.0 with far
            // 1.237 gives 23, and with far 0.995 gives -1.
            return Mathf.Clamp(Mathf.FloorToInt((far - near) * 100f), -2048, 2047);
        }
    }
}
