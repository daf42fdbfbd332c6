/*
 * Turns a launch option into an exposure boost, adds a component to the lighting object, and
 * brightens the view by how much sky the vegetation hides over the camera, scaled by sun height.
 * Requested picks the strength in stops. Attach adds the component only when a strength exists and
 * sets its bootstrap and stops before any Update. Update samples cover at a fixed rate, eases a
 * log-space gain toward the target, and writes it to the lighting and the static Gain. OnDestroy
 * resets Gain and Cover to their off values.
 */
using System;
using System.Globalization;
using Torlavex.CameraControl;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// Lets the camera react to what's overhead: under a closed canopy the view
    /// comes out dark and flat. How much of the sky the trees hide is asked of
    /// the vegetation around the eye, the brightness follows in stops, scaled
    /// by the sun's height, and the change is eased in over time and handed to
    /// the lighting.
    /// </summary>
    public sealed class CanopyExposure : MonoBehaviour
    {
        /// <summary>+1.5 stops under closed canopy when switched on without a value.</summary>
        public const float DefaultStops = 1.5f;
        /// <summary>Largest -sceneExposure value accepted.</summary>
        public const float MaxStops = 2f;
        /// <summary>Sky hidden at which the boost starts.</summary>
        public const float CoverStart = 0.35f;
        /// <summary>Sky hidden at which the boost is full.</summary>
        public const float CoverFull = 0.85f;
        /// <summary>Rate limit on the measurement, seconds.</summary>
        public const float Interval = 0.25f;
        /// <summary>Seconds for the exposure to settle on a new sky amount (both ways), so flying in under a tree changes the light like eyes do instead of snapping.</summary>
        public const float Adaptation = 1.2f;
        /// <summary>Jump in the measured eye position taken as a teleport: beyond this the exposure is measured and applied at once.</summary>
        private const float JumpMeters = 25f;

        /// <summary>Multiplier applied to the exposure; 1 when the feature is off.</summary>
        public static float Gain { get; private set; } = 1f;
        /// <summary>Sky fraction hidden over the camera in the current reading, 0..1; 0 when off.</summary>
        public static float Cover { get; private set; }

        /// <summary>Reads the launch argument: on (optional value in stops), off, or nothing given; logs and refuses a malformed value.</summary>
        public static float? Requested()
        {
            // A null value and "on" both give DefaultStops. Only "off" or a refused value returns
            // null.
            var value = LaunchArguments.Value("-sceneExposure");
            if (value == "off")
            {
                return null;
            }
            if (value == null || value == "on")
            {
                return DefaultStops;
            }
            // Invariant culture makes "1.5" parse the same in every locale. The range is
            // inclusive, so 2.5, -1 or NaN fall through and are logged.
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var stops) && stops >= 0 && stops <= MaxStops)
            {
                return stops;
            }
            Debug.LogError($"-sceneExposure {value}: use on, off, or a number of stops from 0 to {MaxStops}.");
            return null;
        }

        public static void Attach(SiteBootstrap bootstrap)
        {
            var requested = Requested();
            // Without a strength or lighting no component is added, so Gain stays at 1.
            if (!requested.HasValue || bootstrap.Lighting == null)
            {
                return;
            }
            var component = bootstrap.Lighting.gameObject.AddComponent<CanopyExposure>();
            component.bootstrap = bootstrap;
            component.stops = requested.Value;
            Debug.Log($"Scene-aware exposure: up to {requested.Value:0.0} stops under a closed canopy (-sceneExposure off turns it off).");
        }

        /// <summary>The boost scales with the sun instead of staying fixed: none below SunLow, full above SunHigh, eased in between.</summary>
        public static float SunFactor(float sunElevation)
        {
            // Smoothstep over 10..25 degrees. For example, 17.5 degrees gives t = 0.5 and a factor
            // of 0.5, and anything at or below 10 gives 0.
            var t = Mathf.Clamp01((sunElevation - SunLow) / (SunHigh - SunLow));
            return t * t * (3f - 2f * t);
        }
        /// <summary>Sun elevation in degrees below which there is no boost.</summary>
        public const float SunLow = 10f;
        /// <summary>Sun elevation in degrees where the boost stops being reduced.</summary>
        public const float SunHigh = 25f;

        /// <summary>The boost's shape over sky hidden: below CoverStart no boost, above CoverFull the full value in stops, eased in between.</summary>
        public static float GoalFor(float cover, float stops)
        {
            // Cover 0.6 gives t = 0.25 / 0.5 = 0.5 and a smoothstep of 0.5. With 1.5 stops that is
            // 2^0.75 ≈ 1.68. The result is a multiplier of at least 1, and it is exactly 1 when
            // stops is 0.
            var t = Mathf.Clamp01((cover - CoverStart) / (CoverFull - CoverStart));
            return Mathf.Pow(2f, stops * t * t * (3f - 2f * t));
        }

        private SiteBootstrap bootstrap;
        private float stops;
        /// <summary>
        /// logGain is the natural log of the applied multiplier. goal is the natural log of the
        /// target multiplier.
        /// </summary>
        private float logGain;
        private float goal;
        private float nextAt;
        /// <summary>
        /// The boost in stops at the last log line, so small drifts don't spam the log.
        /// </summary>
        private float loggedStops;
        /// <summary>
        /// Infinity makes the first frame count as a jump, so the first reading applies at once
        /// instead of easing up from 1.
        /// </summary>
        private Vector3 lastEye = Vector3.positiveInfinity;

        private void Update()
        {
            var controller = bootstrap != null ? bootstrap.CameraController : null;
            var lighting = bootstrap != null ? bootstrap.Lighting : null;
            if (controller == null || lighting == null || bootstrap.Vegetation == null)
            {
                return;
            }
            // A metering scene is handed over untouched.
            if (CameraLook.MetersScene)
            {
                // Only the static Gain is reset here. The lighting keeps whatever was last written
                // to it.
                Gain = 1f;
                return;
            }
            var eye = controller.transform.position;
            // A big move (a teleport) is measured and applied at once instead
            // of waiting for the next interval and easing over.
            var moved = (eye - lastEye).sqrMagnitude > JumpMeters * JumpMeters;
            lastEye = eye;

            if (moved || Time.unscaledTime >= nextAt)
            {
                nextAt = Time.unscaledTime + Interval;
                Cover = bootstrap.Vegetation.SkyCover(eye, CoverStart);
                // The sun factor shrinks the stops before the cover curve shapes them. At low sun
                // the goal is therefore ln 1 = 0.
                goal = Mathf.Log(GoalFor(Cover, stops * SunFactor(lighting.SunElevation)));
                // Dividing by ln 2 turns the natural-log goal into stops for the log line.
                var shown = goal / Mathf.Log(2f);
                // Logged when the boost moves by half a stop or more.
                if (Mathf.Abs(shown - loggedStops) >= 0.5f)
                {
                    loggedStops = shown;
                    Debug.Log(FormattableString.Invariant($"Scene-aware exposure: crowns hide {Cover:0.00} of the sky over the camera, so the view is {shown:0.0} stops brighter ({Mathf.Exp(goal):0.00} times)."));
                }
            }

            // Ease the log gain toward the goal, like eyes adapting.
            logGain = moved ? goal : Mathf.Lerp(goal, logGain, Mathf.Exp(-Time.unscaledDeltaTime / Adaptation));
            Gain = Mathf.Exp(logGain);
            lighting.ExposureGain = Gain;
        }

        private void OnDestroy()
        {
            // Put the statics back to their off values when the component goes away.
            Gain = 1f;
            Cover = 0f;
        }
    }
}
