/*
 * Turns the plant wind sample at the origin into shader globals once per frame through Tick: a
 * normalized direction, a strength, a gust offset accumulated from both, and far wave and ripple
 * weights. Hold and Release wrap a pausable clock: while held, Tick keeps the direction and
 * strength that Current read back, stops the gust drift and writes a growing negative time shift.
 * If something else changes the gust global, Tick stops writing those globals for good and only
 * keeps the time shift and step updated. Launch options set the far layers and strength when the
 * class is first used.
 */
using System;
using System.Globalization;
using Torlavex.Ground;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Grass
{
    /// <summary>
    /// The shared wind field, driven once per frame from the plant wind
    /// field's sample at the origin: the direction, strength, drifting gust
    /// offset and far-wind layers are written as shader globals. Hold stops
    /// the wind clock, Release drives it again.
    /// </summary>
    public static class WindField
    {
        public const float DefaultFarWave = 2f;
        public const float DefaultFarRipple = 1f;
        public const float TemporalFarRipple = 0.6f;

        static readonly int DirectionId = Shader.PropertyToID("_WindDirection");
        static readonly int StrengthId = Shader.PropertyToID("_WindStrength");
        static readonly int GustId = Shader.PropertyToID("_WindGustOffset");
        static readonly int TimeShiftId = Shader.PropertyToID("_WindTimeShift");
        static readonly int FarWaveId = Shader.PropertyToID("_GrassFarWave");
        static readonly int FarRippleId = Shader.PropertyToID("_GrassFarRipple");
        static readonly int StepId = Shader.PropertyToID("_WindStep");

        // -grassFarWave: the geometric wave far out; -grassFarRipple: the far
        // ripple above it. They default to 2 and 1; 0 removes that layer.
        public static float FarWave = Amount("-grassFarWave", WindField.DefaultFarWave);
        public static float FarRipple = Amount("-grassFarRipple", WindField.DefaultFarRipple);

        // -wind sets the strength, e.g. -wind 0.85.
        public static float Strength = ParseStrength();

        // The gust offset advances at GustSpeed x Strength metres per second.
        public const float GustSpeed = 6f;
        static Vector2 gustOffset;
        static Vector4 written;
        static bool hasWritten, yielded;
        /// <summary>
        /// The held state keeps the clock time plus the direction and strength read back at Hold,
        /// which Tick writes instead of fresh samples.
        /// </summary>
        static bool held; static float heldAt, heldStrength; static Vector2 heldDirection;

        /// <summary>
        /// Caps the per-frame _WindStep in seconds, so a hitch or a clock jump after Release counts
        /// as at most 0.1.
        /// </summary>
        const float MaxStep = 0.1f;
        /// <summary>
        /// lastFrame guards the full Tick once per frame, stepFrame guards the step write alone,
        /// and a lastClock of -1 marks that no step has been taken yet.
        /// </summary>
        static int lastFrame = -1, stepFrame = -1;
        static float lastClock = -1;

        /// <summary>A non-negative launch amount, or the fallback when it is
        /// absent or unreadable.</summary>
        static float Amount(string name, float fallback)
        {
            // An absent option fails to parse and yields the fallback; -grassFarWave -3 gives 0,
            // which removes that layer.
            var value = LaunchArguments.Value(name);
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? Mathf.Max(0, parsed) : fallback;
        }

        /// <summary>The strength the plants respond to: Strength after the
        /// site's wind multiplier.</summary>
        public static float Effective => Strength * SiteWind.Sway;

        /// <summary>
        /// What -wind sets, clamped to 0..1; 1 when it is absent or unreadable.
        /// </summary>
        static float ParseStrength()
        {
            // The value is the argument right after -wind; -wind 1.5 gives 1, and -wind as the
            // last argument gives 1.
            var arguments = LaunchArguments.All;
            var index = Array.IndexOf(arguments, "-wind");
            return index >= 0 && index + 1 < arguments.Length
                && float.TryParse(arguments[index + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? Mathf.Clamp01(value) : 1;
        }

        /// <summary>
        /// Freezes the field at this clock. Driving it again needs an explicit
        /// Release.
        /// </summary>
        public static void Hold()
        {
            if (held) return;
            held = true;
            heldAt = Time.timeSinceLevelLoad;
            // The strength travels with the clock so the held field repeats.
            (heldDirection, heldStrength, _) = Current();
            // The shift starts at 0, and Tick then writes heldAt minus the current clock, so the
            // clock plus the shift stays at heldAt.
            Shader.SetGlobalFloat(TimeShiftId, 0);
            if (yielded)
                Debug.LogWarning("WindField: another component drives the wind globals; Hold stops only the wind clock.");
        }

        public static void Release()
        {
            held = false;
            // The next step jumps from heldAt to the live clock and is clamped to MaxStep: held at
            // 10 s and released at 25 s gives 0.1.
            Shader.SetGlobalFloat(TimeShiftId, 0);
        }

        public static bool Held => held;

        public static bool ExternallyDriven => yielded;

        public static void Tick()
        {
            // lastFrame is set only when a call goes on to write the globals, so after yielding,
            // repeated calls in one frame rewrite the time shift while stepFrame still limits the
            // step to once per frame.
            if (Time.frameCount == lastFrame) return;
            if (held) Shader.SetGlobalFloat(TimeShiftId, heldAt - Time.timeSinceLevelLoad);
            if (stepFrame != Time.frameCount)
            {
                stepFrame = Time.frameCount;
                var clock = held ? heldAt : Time.timeSinceLevelLoad;
                // The first step is 0; later ones clamp to 0..MaxStep.
                Shader.SetGlobalFloat(StepId, lastClock < 0
                    ? 0 : Mathf.Clamp(clock - lastClock, 0, MaxStep));
                lastClock = clock;
            }
            if (yielded) return;
            lastFrame = Time.frameCount;
            GrassGustLattice.Bind();
            // A later write means another component drives the shared global; stop
            // writing for it and freeze at what was ours.
            if (hasWritten && Shader.GetGlobalVector(GustId) != written)
            {
                yielded = true;
                return;
            }
            var sample = PlantWindField.Sample(0, 0, Time.timeSinceLevelLoad, 1);
            // The sample's X and negated Z become the 2D direction; a near-zero sample falls back
            // to Vector2.right so normalizing never divides by zero.
            var direction = new Vector2((float)sample.X, -(float)sample.Z);
            direction = direction.sqrMagnitude > 1e-8f ? direction.normalized : Vector2.right;
            var strength = Effective;
            if (held)
                (direction, strength) = (heldDirection, heldStrength);
            // With strength 0.5 and a frame delta of 0.02 the offset moves 6 x 0.5 x 0.02 = 0.06
            // along the direction; while held it stays put.
            if (!held) gustOffset += direction * (GustSpeed * strength * Torlavex.Live.LivingWorld.FrameDelta);
            Shader.SetGlobalVector(DirectionId, (Vector4)direction);
            Shader.SetGlobalFloat(StrengthId, strength);
            var profile = GroundProfile.Current;
            var far = profile.EffectiveFarWind(GrassRenderer.MeadowActive);
            // Under TAA the far ripple drops to TemporalFarRipple.
            var temporal = TemporalAntialiasing.Current == TemporalAntialiasing.Mode.Off ? 1f : TemporalFarRipple;
            // Both layers scale with the profile's far wind.
            Shader.SetGlobalFloat(FarWaveId, FarWave * far);
            Shader.SetGlobalFloat(FarRippleId, FarRipple * far * temporal);
            // Recorded before the write, with zero z and w, so next frame's comparison matches
            // exactly when nothing else has written.
            written = gustOffset;
            Shader.SetGlobalVector(GustId, written);
            hasWritten = true;
        }

        /// <summary>
        /// What the field currently drives, read back out: the shared
        /// direction, the strength that rides with it, and the drifting gust
        /// offset.
        /// </summary>
        public static (Vector2 direction, float strength, Vector2 gust) Current()
        {
            var direction = (Vector2)Shader.GetGlobalVector(DirectionId);
            // An unset or zero direction global reads as Vector2.right, matching the fallback in
            // Tick.
            if (direction.sqrMagnitude < 1e-8f) direction = Vector2.right;
            return (direction, Shader.GetGlobalFloat(StrengthId), (Vector2)Shader.GetGlobalVector(GustId));
        }
    }
}
