/*
 * Samples the sky every frame and logs any change a player would see as a jump. Once the scene's
 * lighting and seasons are live, LateUpdate builds a Sample from the lighting, the seasons and the
 * sun light and compares it with the previous kept sample. Each measure that moves more than its
 * allowed step is recorded in Steps and logged with both frames. Pause, Resume and the first
 * second after going live clear the kept sample, so a gap is never measured as one step. Attach
 * must run first, because every method returns quietly until the component has its bootstrap.
 */
using System.Collections.Generic;
using System.Globalization;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// The sky and the sun, sampled every frame, so a trace shows the exact moment the light slips.
    /// </summary>
    public sealed class SkyTrace : MonoBehaviour
    {
        public const float LightFloor = 0.05f;
        private const float ArrivalSeconds = 1f;

        public readonly struct Sample
        {
            /// <summary>
            /// The *01 fields are read straight from the seasons and are compared as plain
            /// differences; air, sun and exposure are compared as shares of their earlier value.
            /// </summary>
            public readonly float time, hour, calendarHour, cover01, shower01, wet01, rainbow01, keep01, air, cover, sun, exposure, elevation;
            public readonly long calendarDay, skyDay;
            public readonly double calendarSeconds;
            public readonly string today;

            public Sample(Torlavex.World.SiteLighting lighting, Torlavex.Live.SiteSeasons seasons)
            {
                time = Time.realtimeSinceStartup;
                hour = lighting.hour;
                // When the seasons are not live, the calendar fields hold 0, "-" or NaN, and the
                // weather fractions fall back to 0 (keep01 to 1).
                bool known = seasons != null && seasons.Live;
                calendarDay = known ? seasons.Moment.Day : 0;
                calendarHour = known ? seasons.Hour : 0;
                // Joins the day and the milliseconds into one running count in seconds, so two
                // samples can be subtracted across a day boundary.
                calendarSeconds = known ? (seasons.Moment.Day * 1200000L + seasons.Moment.Ms) / 1000d : double.NaN;
                skyDay = known ? seasons.SkyDay : 0;
                today = !known ? "-" : seasons.Today.Rain ? $"rain@{seasons.Today.Start}"
                    : seasons.Today.Cloudy ? "cloudy" : "sunny";
                cover01 = seasons?.Cover01 ?? 0;
                shower01 = seasons?.Shower01 ?? 0;
                wet01 = seasons?.Wet01 ?? 0;
                rainbow01 = seasons?.Rainbow01 ?? 0;
                keep01 = seasons?.CloudKeep01 ?? 1;
                air = lighting.AirDepth;
                cover = lighting.WeatherCover;
                // A missing or disabled sun counts as zero intensity, so switching it off shows as
                // a full drop in sun and lit.
                sun = RenderSettings.sun != null && RenderSettings.sun.enabled ? RenderSettings.sun.intensity
                    : 0;
                exposure = lighting.Exposure;
                elevation = lighting.SunElevation;
            }

            public float Lit => sun * exposure;
            public string Line() => string.Format(CultureInfo.InvariantCulture,
                "hour {0:0.000} calendar {1} {2:0.000} skyDay {3} today {4} cover01 {5:0.000} shower01 {6:0.000} wet01 {7:0.000} rainbow01 {8:0.000} keep01 {9:0.00} air {10:0.0000} cover {11:0.000} sun {12:0.0000} exposure {13:0.0000} lit {14:0.0000} elevation {15:0.00}",
                hour, Torlavex.Live.SiteSeasons.DateText(calendarDay), calendarHour, Torlavex.Live.SiteSeasons.DateText(skyDay), today, cover01, shower01, wet01, rainbow01, keep01, air, cover, sun, exposure, Lit, elevation);
        }

        public List<string> Steps { get; } = new List<string>();

        /// <summary>The differences a player can see: the pieces of the sky as a time, a weather, a shelter, a low sun and a night.</summary>
        public static class Limits
        {
            /// <summary>
            /// Each pair is a least step for one frame and a most-per-second speed, combined by Of.
            /// </summary>
            public const float Hour = 0.05f;
            public const float HourRate = 0.1f;
            public const float Blend = 0.03f;
            public const float BlendRate = 0.9f;
            public const float BlendMost = 0.6f;
            public const float Share = 0.04f;
            public const float ShareRate = 0.15f;

            /// <summary>Whichever is larger, the step given to the engine and the biggest step its speed runs to in that time.</summary>
            public static float Of(float frame, float rate, float seconds) => Mathf.Max(frame, rate * seconds);
        }

        /// <summary>
        /// Reuses a SkyTrace already on the bootstrap, so calling it again never stacks two traces.
        /// </summary>
        public static SkyTrace Attach(SiteBootstrap bootstrap)
        {
            SkyTrace trace = bootstrap.GetComponent<SkyTrace>();
            if (trace == null) trace = bootstrap.gameObject.AddComponent<SkyTrace>();
            trace.bootstrap = bootstrap;
            return trace;
        }

        private SiteBootstrap bootstrap;
        /// <summary>
        /// The sample compared against; null means the next frame starts fresh.
        /// </summary>
        private Sample? last;
        /// <summary>
        /// The sample from the frame before, kept even while last is cleared, so elapsed time is
        /// always measured.
        /// </summary>
        private Sample? previous;
        private float previousSeconds;
        /// <summary>
        /// The real time the seasons first went live; cleared whenever they stop being live.
        /// </summary>
        private float? liveAt;
        private bool paused;
        private float nextSecond;
        private string lastMarks;

        /// <summary>
        /// Stop recording: a menu action is not a sky step, and a pause is not a sixty step jump.
        /// </summary>
        public void Pause(string why)
        {
            paused = true;
            Mark("paused (" + why + ")");
        }

        /// <summary>Record from the next frame, compared with nothing that came before.</summary>
        public void Resume(string why)
        {
            paused = false;
            last = null;
            Mark("resumed (" + why + ")");
        }
        private int frames;
        private float maxHour, maxBlend, maxCover, maxSun, maxLit, maxAir, maxExposure;

        /// <summary>
        /// Logs nothing when there is no bootstrap or lighting yet.
        /// </summary>
        public void Mark(string what)
        {
            SiteLighting lighting = bootstrap?.Lighting;
            if (lighting == null) return;
            Debug.Log("SkyTrace: mark " + what + ": " + new Sample(lighting, lighting.Seasons).Line());
        }

        /// <summary>
        /// The largest values count only compared frames and are only ever raised, never reset.
        /// </summary>
        public string Summary() => string.Format(CultureInfo.InvariantCulture,
            "{0} frames, {1} steps; largest in one frame: hour {2:0.0000} h, blend {3:0.0000}, cover {4:0.0000}, sun {5:0.0%}, lit {6:0.0%}, air {7:0.0%}, exposure {8:0.0%}",
            frames, Steps.Count, maxHour, maxBlend, maxCover, maxSun, maxLit, maxAir, maxExposure);

        private string Marks()
        {
            Tutorial tutorial = bootstrap.Controller?.Tutorial;
            string card = bootstrap.Interface?.CoachLine;
            // Cuts the coach line to 40 characters, so the line changes only when its start
            // changes.
            if (card != null && card.Length > 40) card = card.Substring(0, 40);
            return string.Format("tutorial {0} step {1} won {2} started {3} paused {4} card \"{5}\"",
                tutorial?.Id ?? "none", tutorial?.Step, tutorial?.Won, tutorial?.StartedAt,
                Live.LivingWorld.Paused, card);
        }

        /// <summary>
        /// Returns the change as a fraction of the earlier value; the floor keeps tiny values from
        /// blowing up. From 0.5 to 0.6 with a floor of 0.05 gives 0.1 / 0.5 = 0.2; when both values
        /// sit below the floor the change counts as 0.
        /// </summary>
        private static float Share(float from, float to, float floor)
        {
            if (Mathf.Max(Mathf.Abs(from), Mathf.Abs(to)) < floor) return 0f;
            return Mathf.Abs(to - from) / Mathf.Max(Mathf.Abs(from), floor);
        }

        private void LateUpdate()
        {
            SiteLighting lighting = bootstrap?.Lighting;
            if (lighting == null) return;
            Live.SiteSeasons seasons = lighting.Seasons;
            if (seasons == null || !seasons.Live) { previous = last = null; liveAt = null; return; }
            Sample now = new Sample(lighting, seasons);
            // The elapsed time is the larger of the real gap and the calendar gap, so a calendar
            // that runs ahead is given its own time.
            float seconds = previous is Sample p ? Mathf.Max(now.time - p.time, (float)(now.calendarSeconds - p.calendarSeconds)) : 0f;
            // The light limit uses the longer of this frame's gap and the one before it.
            float reach = Mathf.Max(seconds, previousSeconds);
            previous = now; previousSeconds = seconds;
            liveAt ??= now.time;
            // For the first second after the scene is live, and while paused, nothing is compared.
            if (now.time - liveAt.Value < ArrivalSeconds || paused) last = null;
            frames++;
            string marks = Marks();
            // Logs the tutorial state only when it changes, not every frame.
            if (marks != lastMarks) { Debug.Log("SkyTrace: " + marks + ": " + now.Line()); lastMarks = marks; }

            if (last is Sample before)
            {
                // Compares hours as angles of 15 degrees per hour so midnight wraps: 23.9 to 0.1
                // is 358.5 to 1.5 degrees, a 3 degree step, which is 0.2 h rather than 23.8 h.
                float hourStep = Mathf.Abs(Mathf.DeltaAngle(before.hour * 15f, now.hour * 15f)) / 15f;
                float blend = Mathf.Max(
                    Mathf.Max(Mathf.Abs(now.cover01 - before.cover01), Mathf.Abs(now.shower01 - before.shower01)),
                    Mathf.Max(Mathf.Max(Mathf.Abs(now.wet01 - before.wet01), Mathf.Abs(now.rainbow01 - before.rainbow01)), Mathf.Abs(now.keep01 - before.keep01)));
                float cover = Mathf.Abs(now.cover - before.cover);
                float sun = Share(before.sun, now.sun, LightFloor);
                // The floor scales with exposure, so lit is measured against the light actually
                // reaching the screen.
                float lit = Share(before.Lit, now.Lit, LightFloor * Mathf.Max(now.exposure, before.exposure));
                float air = Share(before.air, now.air, 0.0001f);
                float exposure = Share(before.exposure, now.exposure, 0.000001f);
                maxHour = Mathf.Max(maxHour, hourStep);
                maxBlend = Mathf.Max(maxBlend, blend);
                maxCover = Mathf.Max(maxCover, cover);
                maxSun = Mathf.Max(maxSun, sun);
                maxLit = Mathf.Max(maxLit, lit);
                maxAir = Mathf.Max(maxAir, air);
                maxExposure = Mathf.Max(maxExposure, exposure);
                List<string> jump = new List<string>();
                // Hour allows max(0.05, 0.1 × seconds); the blend limit is capped at 0.6 however
                // long the frame took; sun and air share one atmosphere limit.
                float hourLimit = SkyTrace.Limits.Of(LightFloor, Limits.HourRate, seconds), blendLimit = Mathf.Min(Limits.BlendMost, Limits.Of(Limits.Blend, Limits.BlendRate, seconds)), atmosphereLimit = Limits.Of(Limits.Share, Limits.ShareRate, seconds);
                float lightLimit = Limits.Of(Limits.Share, Limits.ShareRate, reach);
                if (hourStep > hourLimit) jump.Add($"hour {before.hour:0.000} to {now.hour:0.000}");
                if (blend > blendLimit) jump.Add($"blend by {blend:0.000}");
                // Cover is held to the blend limit, not the atmosphere limit.
                if (cover > blendLimit) jump.Add($"cover {before.cover:0.000} to {now.cover:0.000}");
                if (sun > atmosphereLimit) jump.Add($"sun {before.sun:0.0000} to {now.sun:0.0000}");
                if (lit > lightLimit) jump.Add($"lit {before.Lit:0.0000} to {now.Lit:0.0000}");
                if (air > atmosphereLimit) jump.Add($"air {before.air:0.0000} to {now.air:0.0000}");
                if (jump.Count > 0)
                {
                    string step = string.Format(CultureInfo.InvariantCulture,
                        "frame {0} at {1:0.00} s, {2:0.000} s after the frame before ({3}): {4}; {5}",
                        Time.frameCount, now.time, seconds, string.Join(", ", jump), now.Line(), marks);
                    Steps.Add(step);
                    Debug.Log("SkyTrace: step " + step + "; the frame before: " + before.Line());
                }
            }
            // Set even on paused or arriving frames, but those frames cleared last before this
            // point, so the next frame still compares against this sample.
            last = now;

            if (now.time >= nextSecond)
            {
                // nextSecond starts at 0, so the first live frame is logged, then about once per
                // second.
                nextSecond = now.time + 1f;
                Debug.Log(string.Format("SkyTrace: {0:0.0} s {1}", now.time, now.Line()));
            }
        }
    }
}
