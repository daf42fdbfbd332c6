/*
 * Paces a mobile player's frame rate and steps its look down under heat or slow frames, all from
 * one hidden component driven by LateUpdate. Each frame it reads camera motion, input, focus, open
 * pages and loading, and picks a Reason. It reads the thermal state every ReadSeconds and a ring
 * of active frame and GPU times, and turns both into a look step and a grass step. A step rises at
 * once but falls only after CoolSeconds of lower readings. Static helpers hold the pure rules so
 * they can be called without an instance, and the Take methods hand out time spent per rate and
 * then clear their own tallies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Torlavex.Grass;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex
{
    /// Paces a mobile player's frame rate by what the camera is doing and eases the look down
    /// in steps as the phone reports a hotter thermal state or active frames miss their budget.
    [DefaultExecutionOrder(10000)]
    public sealed class PowerBudget : MonoBehaviour
    {
        /// <summary>
        /// Ordered by what Decide checks first, except Unfocused, which it checks before all
        /// others; FrameRate maps each to a cap.
        /// </summary>
        public enum Reason { Moving, Animating, Still, Covered, Unfocused }

        /// Frame rates: 30 while something moves across a still view, the still rate, 10 under an
        /// open page, 5 without focus.
        public const int AnimatingFps = 30;
        public const int DefaultStillFps = 20, WarmStillFps = 15, CoveredFps = 10, UnfocusedFps = 5;
        /// <summary>
        /// Set once in the static constructor; a value outside MinStillFps..30 or not a number
        /// falls back to DefaultStillFps.
        /// </summary>
        public static readonly int StillFps;   // -stillFps
        public const int DefaultMovingFps = 30, SmoothMovingFps = 60;
        /// <summary>
        /// Only the exact value 60 is taken; anything else gives DefaultMovingFps.
        /// </summary>
        public static readonly int MovingFps;   // -movingFps 60
        /// <summary>
        /// True only when the launch argument chose 60, and then only step 0 moves at 60 (see
        /// FrameRate).
        /// </summary>
        public static bool SmoothMoves => MovingFps == 60;
        /// Seconds after the last movement or screen motion before the view counts as still.
        public const double HoldSeconds = 1d;
        /// <summary>
        /// Keeps Reason.Animating for this long after the last crossing, so a thing that pauses
        /// briefly doesn't drop the rate.
        /// </summary>
        public const double AnimatingHoldSeconds = 1d;
        /// Screen-relative speed and size a moving thing needs before it lifts a still view to 30 fps.
        public const float AnimatingScreenRate = 0.04f;
        public const float AnimatingScreenSize = 0.01f;
        /// How often the thermal state is read, and how long it must stay lower before the step drops.
        public const double ReadSeconds = 2d, CoolSeconds = 30d;
        /// Render size at steps 2 and 3.
        public const float SeriousRenderScale = 0.8f;
        public const float CriticalRenderScale = 0.7f;
        /// Eye-level shadow distance at steps 2 and 3.
        public const float SeriousShadowReach = 0.7f;
        public const float CriticalShadowReach = 0.5f;
        /// Cloud march steps from step 2 up.
        public const int HotCloudSteps = 8;
        /// From this step the main light's shadow map is halved.
        public const int HalfShadowMapStep = 3;
        /// <summary>
        /// Shadow reach moves at 1/EaseSeconds of full scale per second, so easing from 1 to 0.7
        /// takes 0.6 s.
        /// </summary>
        const float EaseSeconds = 2f;
        /// Share of the GPU's second a warm still view may spend: half at step 1 and 2, a third at 3.
        public const double WarmGpuShare = 0.5, HotGpuShare = 0.33;
        /// <summary>
        /// Floor of the warm still rate and the lowest -stillFps accepted.
        /// </summary>
        public const int MinStillFps = 10;
        /// <summary>
        /// Tolerance that lets the current still rate stay when it costs up to 10 % more than the
        /// budget, so the rate doesn't flip on small changes.
        /// </summary>
        public const double GpuShareBand = 0.1;
        /// How often the GPU median re-picks the warm still rate, and the samples behind it.
        public const double RateSeconds = 5d;
        public const int GpuWindow = 60;
        /// <summary>
        /// Below this many samples NextStillRate keeps the current rate and reports no GPU time.
        /// </summary>
        public const int MinGpuSamples = 20;
        /// A GPU frame time above this, or not above 0, is no frame.
        public const double MaxGpuFrameMs = 1000d;
        /// <summary>
        /// Ignored GPU times are logged at most once per this many seconds, with a running count.
        /// </summary>
        public const double BadGpuLogSeconds = 60d;
        /// Scales measured GPU times, for testing the hot path (-gpuTimeScale).
        public static readonly double GpuTimeScale;
        /// <summary>
        /// Any value other than "off", including none, leaves Lite steps wanted.
        /// </summary>
        static readonly bool LiteStepsWanted;   // -liteSteps off
        /// Active-frame budgets for the mobile grass step.
        public const double MovingFrameBudgetMs = 1000d / 30d;
        /// <summary>
        /// Added to the frame budget before a frame counts as missed: at a 30 fps cap a frame
        /// misses above 33.3 + 3.5 = 36.8 ms.
        /// </summary>
        public const double FrameMissMarginMs = 3.5;
        public const double SevereFrameBudgetMs = 45d;
        /// <summary>
        /// A grass step above 0 only drops when the median active GPU time is at or under this (or
        /// unmeasured).
        /// </summary>
        public const double ClearGpuBudgetMs = 28d;
        public const int GrassFrameWindow = 60;
        public const int MinGrassFrameSamples = 30;
        /// <summary>
        /// When set, CurrentGrassStep returns it and ignores heat and slow frames.
        /// </summary>
        public static readonly int? ForcedGrassStep;   // -grassStep
        /// <summary>
        /// A GPU time above this marks a frame severe and a median above it lifts the slow-frame
        /// step from 2 to 3.
        /// </summary>
        const double SevereGpuTimeMs = 45d;

        /// <summary>
        /// The single live component; every static reader falls back to a default while it is null.
        /// </summary>
        static PowerBudget instance;
        /// <summary>
        /// Look step 0..3 now applied, from LookStep of thermalStep; it drives render size,
        /// shadows, clouds and the still rate.
        /// </summary>
        int step;
        /// <summary>
        /// Thermal step after NextStep's hold-down; it follows reported upwards at once.
        /// </summary>
        int thermalStep;
        /// <summary>
        /// Last raw thermal state read, refreshed every ReadSeconds.
        /// </summary>
        int reported;
        /// <summary>
        /// Mobile grass step: the larger of the thermal and slow-frame wishes, lowered only after
        /// CoolSeconds.
        /// </summary>
        int grassStep;
        /// <summary>
        /// Step asked for by slow active frames, re-evaluated on each thermal read.
        /// </summary>
        int slowFrameStep;
        /// <summary>
        /// Count and write index of the miss/severe rings; both rings share activeNext, and all
        /// four are zeroed when the grass step changes.
        /// </summary>
        int activeCount;
        int activeNext;
        /// <summary>
        /// Count and write index of the active GPU ring; it only takes plausible times, so it can
        /// hold fewer entries than the miss rings.
        /// </summary>
        int activeGpuCount;
        int activeGpuNext;
        /// <summary>
        /// Next time the warm still rate is re-picked from the GPU median.
        /// </summary>
        double nextRate;
        /// <summary>
        /// Running count of implausible GPU times, only for the log line.
        /// </summary>
        long badGpu;
        double nextRead;
        /// <summary>
        /// Camera pose and view cone cached by WatchedMoved each frame, read by NoteMotion from
        /// other code.
        /// </summary>
        Vector3 eye;
        Vector3 forward;
        float viewCos;
        float twoTanHalfFov;
        /// <summary>
        /// False while there is no active main camera; NoteMotion then ignores all motion.
        /// </summary>
        bool viewKnown;
        /// <summary>
        /// Camera pose of the previous frame, compared by Moved.
        /// </summary>
        Vector3 lastPosition;
        float lastFov;
        /// <summary>
        /// Static so the first captured values survive the instance and are restored when the step
        /// falls back.
        /// </summary>
        static int? baseShadowMap;
        static int? baseCloudSteps;

        /// <summary>
        /// Cap chosen this frame, starting at 30 before the first LateUpdate.
        /// </summary>
        int fps = 30;
        /// <summary>
        /// Cap that was in force while this frame's time elapsed; the miss checks compare against
        /// it.
        /// </summary>
        int lastPacedFps = 30;
        /// <summary>
        /// Warm still rate picked from GPU time; starts at WarmStillFps until measured.
        /// </summary>
        int warmStill = 15;
        /// <summary>
        /// Time the grass wish first fell below grassStep, or -1 while it hasn't.
        /// </summary>
        double grassLowerSince = -1d;
        /// <summary>
        /// Ring of recent active-frame GPU times, and a scratch copy sorted for p50 and p95 without
        /// disturbing ring order.
        /// </summary>
        readonly double[] activeGpuTimes = new double[GrassFrameWindow];
        readonly double[] activeGpuSorted = new double[GrassFrameWindow];
        /// <summary>
        /// 1 for each active frame that missed, or severely missed, its budget.
        /// </summary>
        readonly byte[] activeMissed = new byte[GrassFrameWindow];
        readonly byte[] activeSevere = new byte[GrassFrameWindow];
        /// <summary>
        /// GPU times from still and animated frames only, for picking the warm still rate.
        /// </summary>
        readonly GpuSamples gpuSamples = new GpuSamples();
        /// <summary>
        /// Median GPU time behind the current warm still rate; NaN until enough samples, and reset
        /// on each look change.
        /// </summary>
        double gpuMs = double.NaN;
        double nextBadGpuLog = double.NegativeInfinity;
        /// <summary>
        /// One-slot buffer reused for FrameTimingManager, so no allocation each frame.
        /// </summary>
        readonly FrameTiming[] timings = new FrameTiming[1];
        Reason reason = Reason.Still;
        /// <summary>
        /// Time the thermal state first read lower than thermalStep, or -1 while it hasn't.
        /// </summary>
        double lowerSince = -1d;
        double lastActive = double.NegativeInfinity;
        double lastAnimated = double.NegativeInfinity;
        /// <summary>
        /// Kind of the last thing that crossed the view; keys the animated-seconds tallies.
        /// </summary>
        string animatedBy = "";
        /// <summary>
        /// Seconds held at AnimatingFps per kind: one tally for TakeSummary, one for
        /// TakeReportAnimated, each cleared only by its own reader.
        /// </summary>
        readonly Dictionary<string, double> animatedSeconds = new Dictionary<string, double>();
        readonly Dictionary<string, double> reportAnimatedSeconds = new Dictionary<string, double>();
        Quaternion lastRotation = Quaternion.identity;
        /// <summary>
        /// Shadow reach the eye-level shadows ease towards; set by ApplyStep.
        /// </summary>
        float shadowTarget = 1f;
        /// <summary>
        /// Seconds spent at each cap, kept twice so TakeSummary and TakeReportSeconds clear
        /// independently.
        /// </summary>
        readonly Dictionary<int, double> secondsAt = new Dictionary<int, double>();
        readonly Dictionary<int, double> reportSecondsAt = new Dictionary<int, double>();

        /// <summary>
        /// Reads the launch arguments once; each bad or missing value falls back to its default.
        /// </summary>
        static PowerBudget()
        {
            StillFps = int.TryParse(LaunchArguments.Value("-stillFps"), out int still) && still >= MinStillFps && still <= 30
                ? still : DefaultStillFps;
            MovingFps = int.TryParse(LaunchArguments.Value("-movingFps"), out int moving) && moving == SmoothMovingFps
                ? SmoothMovingFps : DefaultMovingFps;
            // Parsed with the invariant culture so "1.5" reads the same on any locale; 0 or less
            // falls back to 1.
            GpuTimeScale = double.TryParse(LaunchArguments.Value("-gpuTimeScale"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double scale) && scale > 0d ? scale : 1d;
            LiteStepsWanted = LaunchArguments.Value("-liteSteps") != "off";
            ForcedGrassStep = ParseGrassStep(LaunchArguments.Value("-grassStep"));
        }

        public static bool LiteSteps => QualityTier.Lite && LiteStepsWanted;

        /// The look's step for a thermal step: Lite starts at 2 and reaches 3 at serious.
        public static int LookStep(int thermalStep, bool liteSteps)
        {
            if (!liteSteps)
                return thermalStep;
            // Lite clamps thermal+1 to 2..3: states 0 and 1 give 2, states 2 and 3 give 3.
            return Mathf.Clamp(thermalStep + 1, 2, 3);
        }

        /// <summary>
        /// Maps a name or digit to a grass step, case- and space-insensitive; unknown or blank text
        /// gives null, so nothing is forced. "1" and "fair" give 0.
        /// </summary>
        public static int? ParseGrassStep(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            switch (value.Trim().ToLowerInvariant())
            {
                case "0":
                case "normal":
                    return 0;
                case "1":
                case "fair":
                    return 0;
                case "2":
                case "serious":
                case "slow":
                    return 2;
                case "3":
                case "critical":
                case "lite":
                    return 3;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Lite always asks for 3; otherwise serious asks for 2 and critical for 3, and anything
        /// lower for 0.
        /// </summary>
        public static int ThermalGrassStep(int thermalReported, bool liteSteps)
        {
            if (liteSteps)
                return 3;
            if (thermalReported >= 3)
                return 3;
            return thermalReported >= 2 ? 2 : 0;
        }

        /// <summary>
        /// Non-mobile tiers never step the grass.
        /// </summary>
        public static int InitialGrassStep(QualityTier.Tier tier, bool liteSteps, int thermalReported = 0)
        {
            if (tier != QualityTier.Tier.Mobile)
                return 0;
            return ThermalGrassStep(thermalReported, liteSteps);
        }

        /// <summary>
        /// Only frames of a focused, uncovered, loaded view count towards the slow-frame window,
        /// whether moving, animated or still.
        /// </summary>
        public static bool IsActiveFieldFrame(Reason reason, bool focused, bool covered, bool loading) =>
            focused && !covered && !loading
            && (reason == Reason.Moving || reason == Reason.Animating || reason == Reason.Still);

        /// <summary>
        /// A frame misses when its GPU time alone exceeds the 30 fps budget, or its wall time
        /// exceeds the larger of that budget and the cap's period by FrameMissMarginMs. At a 20 fps
        /// cap the budget is 50 ms, so the miss line is 53.5 ms; a 60 fps cap still uses 33.3 ms. A
        /// NaN or non-positive GPU time skips the GPU test.
        /// </summary>
        public static bool MissedActiveFrameBudget(double frameMs, double gpuMs, int targetCapFps)
        {
            if (!double.IsNaN(gpuMs) && gpuMs > 0d && gpuMs > MovingFrameBudgetMs)
                return true;
            double budget = targetCapFps > 0 ? Math.Max(MovingFrameBudgetMs, 1000d / targetCapFps) : MovingFrameBudgetMs;
            return frameMs > budget + FrameMissMarginMs;
        }

        /// <summary>
        /// Severe means GPU over SevereGpuTimeMs or wall time over the larger of
        /// SevereFrameBudgetMs and budget+12: 45.3 ms at a 30 fps cap, 62 ms at 20 fps.
        /// </summary>
        public static bool SeverelyMissedActiveFrame(double frameMs, double gpuMs, int targetCapFps)
        {
            if (!double.IsNaN(gpuMs) && gpuMs > 0d && gpuMs > SevereGpuTimeMs)
                return true;
            double budget = targetCapFps > 0 ? Math.Max(MovingFrameBudgetMs, 1000d / targetCapFps) : MovingFrameBudgetMs;
            return frameMs > Math.Max(SevereFrameBudgetMs, budget + 12d);
        }

        /// <summary>
        /// Needs MinGrassFrameSamples frames, else the step stays. Step 3 is reachable only from 2,
        /// so a jump from 0 takes two reads. With 60 frames, 15 misses (a quarter) asks for at
        /// least 2; once raised, it holds until the median GPU time is clear and fewer than 6 (a
        /// tenth) missed, then returns to 0 directly.
        /// </summary>
        public static int EvaluateSlowFrameStep(int currentSlowStep, int sampleCount, int missedCount, int severeCount,
            double p50GpuMs, double p95GpuMs)
        {
            if (sampleCount < MinGrassFrameSamples)
                return currentSlowStep;
            bool severeGpu = !double.IsNaN(p50GpuMs) && p50GpuMs > SevereGpuTimeMs;
            // Half the window severe, or a severe median GPU time, escalates 2 to 3.
            if (currentSlowStep >= 2 && (severeGpu || severeCount * 2 >= sampleCount))
                return 3;
            if ((!double.IsNaN(p95GpuMs) && p95GpuMs > MovingFrameBudgetMs) || missedCount * 4 >= sampleCount)
                return Mathf.Max(currentSlowStep, 2);
            if (currentSlowStep > 0)
            {
                bool gpuClear = double.IsNaN(p50GpuMs) || p50GpuMs <= ClearGpuBudgetMs;
                if (!gpuClear || missedCount * 10 >= sampleCount)
                    return currentSlowStep;
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// The harsher of the heat and slow-frame wishes goes through the same up-now,
        /// down-after-CoolSeconds rule as the thermal step.
        /// </summary>
        public static (int, double) NextCombinedGrassStep(int grassStep, int thermalStepWanted, int slowFrameStepWanted,
            double now, double lowerSince) =>
            NextStep(grassStep, Mathf.Max(thermalStepWanted, slowFrameStepWanted), now, lowerSince);

        /// <summary>
        /// Fixed triples per grass step: non-mobile all 1, step 0 one set, steps 1 and 2 share the
        /// next, 3 and above the last.
        /// </summary>
        public static (float, float, float) GrassStepScales(QualityTier.Tier tier, int grassStep)
        {
            if (tier != QualityTier.Tier.Mobile)
                return (1f, 1f, 1f);
            if (grassStep <= 0)
                return (0.84f, 1f, 0.38f);
            if (grassStep <= 2)
                return (0.76f, 0.58f, 0.19f);
            return (0f, 0.45f, 0f);
        }

        /// <summary>
        /// Zero, negative, NaN or over a second all fail, since every comparison with NaN is false.
        /// </summary>
        public static bool PlausibleGpuMs(double ms) => ms > 0d && ms <= MaxGpuFrameMs;

        /// <summary>
        /// Returns the new still rate and the median behind it; with too few samples the rate stays
        /// and the median is NaN.
        /// </summary>
        public static (int, double) NextStillRate(int step, int stillFps, GpuSamples samples, int current)
        {
            if (samples.Count < MinGpuSamples)
                return (current, double.NaN);
            double median = samples.Median();
            return (WarmStillRate(step, stillFps, median, current), median);
        }

        /// Warm still rate: the largest step whose frames cost at most the step's share of the GPU's
        /// second; not measured yet, 15.
        public static int WarmStillRate(int step, int stillFps, double gpuMs, int current = 0)
        {
            if (step <= 0)
                return stillFps;
            // At step 3 the ceiling is the lower of the still rate and 15; below that it is the
            // still rate.
            int ceiling = step >= 3 ? Mathf.Min(stillFps, WarmStillFps) : stillFps;
            if (double.IsNaN(gpuMs) || gpuMs <= 0d)
                return Mathf.Min(ceiling, WarmStillFps);
            // Budget in ms per second: 500 at steps 1 and 2, 330 at step 3.
            double budget = (step >= 3 ? HotGpuShare : WarmGpuShare) * MaxGpuFrameMs;
            int rate = MinStillFps;
            // Tries from the highest rate down and takes the first whose frames fit the budget; if
            // none fit, 10 stays. Step 1, still 20, GPU 30 ms: 20 costs 600 > 500, 15 costs 450,
            // so 15.
            foreach (int candidate in new[] { ceiling, DefaultStillFps, WarmStillFps, MinStillFps })
            {
                if (candidate <= ceiling && !(candidate * gpuMs > budget))
                {
                    rate = candidate;
                    break;
                }
            }
            // Keeps a higher current rate inside the band: GPU 26 ms picks 15 (20 costs 520), but
            // a current 20 stays since 520 ≤ 550.
            if (current > rate && current <= ceiling && current * gpuMs <= budget * (1d + GpuShareBand))
                return current;
            return rate;
        }

        /// <summary>
        /// Order sets priority: no focus wins, then loading or input within HoldSeconds (even under
        /// a page), then a page, then recent motion on screen, else still.
        /// </summary>
        public static Reason Decide(bool focused, bool covered, bool loading, double secondsSinceActive,
            double secondsSinceAnimated = double.PositiveInfinity)
        {
            if (!focused)
                return Reason.Unfocused;
            if (loading || secondsSinceActive < HoldSeconds)
                return Reason.Moving;
            if (covered)
                return Reason.Covered;
            if (secondsSinceAnimated < AnimatingHoldSeconds)
                return Reason.Animating;
            return Reason.Still;
        }

        public static int FrameRate(Reason reason, int step, int movingFps, int stillFps = DefaultStillFps,
            int warmStillFps = WarmStillFps)
        {
            switch (reason)
            {
                case Reason.Unfocused: return UnfocusedFps;
                case Reason.Covered: return CoveredFps;
                // Above step 0 moving is capped at 30 even with -movingFps 60.
                case Reason.Moving: return step == 0 ? movingFps : DefaultMovingFps;
                case Reason.Animating: return AnimatingFps;
                // Still: warm steps take the lower of the still and warm rates.
                default: return step >= 1 ? Mathf.Min(stillFps, warmStillFps) : stillFps;
            }
        }

        /// Whether a thing moving at this speed and of this size crosses the view fast and large enough.
        public static bool CrossesView(Vector3 eye, Vector3 forward, float viewCos, float twoTanHalfFov,
            Vector3 position, float metersPerSecond, float sizeMeters)
        {
            if (metersPerSecond <= 0f || sizeMeters <= 0f)
                return false;
            // Span of the view at the thing's distance, with distance floored at 0.5 m. At 60°
            // field of view and 10 m it is 10 × 1.155 = 11.55 m, so the thing needs at least 0.12
            // m and 0.46 m/s.
            float viewWidth = Mathf.Max(Vector3.Distance(eye, position), 0.5f) * twoTanHalfFov;
            if (sizeMeters < AnimatingScreenSize * viewWidth || metersPerSecond < AnimatingScreenRate * viewWidth)
                return false;
            return PlantSchedule.InView(eye, forward, viewCos, position);
        }

        /// <summary>
        /// Called by moving things; a qualifying crossing marks the view animated now under the
        /// given kind. It uses the camera pose cached in the last LateUpdate.
        /// </summary>
        public static void NoteMotion(Vector3 position, float metersPerSecond, float sizeMeters, string kind)
        {
            var budget = instance;
            if (budget == null || !budget.viewKnown)
                return;
            if (!CrossesView(budget.eye, budget.forward, budget.viewCos, budget.twoTanHalfFov, position,
                    metersPerSecond, sizeMeters))
                return;
            budget.lastAnimated = Time.realtimeSinceStartupAsDouble;
            budget.animatedBy = kind;
        }

        /// <summary>
        /// Lets other code count as user activity, holding the moving rate for HoldSeconds.
        /// </summary>
        public static void NoteActivity()
        {
            if (instance != null)
                instance.lastActive = Time.realtimeSinceStartupAsDouble;
        }

        /// Up at once; down only after the reported state has stayed lower for CoolSeconds.
        public static (int, double) NextStep(int step, int reported, double now, double lowerSince)
        {
            if (reported >= step)
                return (reported, -1d);
            if (lowerSince < 0d)
                return (step, now);
            if (now - lowerSince >= CoolSeconds)
                return (reported, -1d);
            return (step, lowerSince);
        }

        /// <summary>
        /// Text for status and logs; the percentages repeat the render-size and shadow-reach
        /// constants of steps 2 and 3.
        /// </summary>
        public static string Describe(int step, int stillRate)
        {
            switch (step)
            {
                case 0:
                    return SmoothMoves ? "full mobile quality, 60 fps while moving" : "full mobile quality";
                case 1:
                    return string.Format("30 fps at most, {0} fps on a still view", stillRate);
                case 2:
                    return string.Format(
                        "30 fps at most, {0} fps on a still view, world {1:0} % size, shadows {2:0} % reach, clouds {3} steps, no shadow history",
                        stillRate, 80f, 70f, HotCloudSteps);
                default:
                    return string.Format(
                        "30 fps at most, {0} fps on a still view, world {1:0} % size, half shadow map, shadows {2:0} % reach, clouds {3} steps, no shadow history",
                        stillRate, 70f, 50f, HotCloudSteps);
            }
        }

        /// <summary>
        /// Share of a second is rate × ms / 1000 as a percent: 15 fps at 26 ms is 39 %, against a
        /// 50 % budget.
        /// </summary>
        public static string StillRateWhy(int step, int stillRate, double gpuMs)
        {
            if (step <= 0)
                return "cool";
            if (double.IsNaN(gpuMs) || gpuMs <= 0d)
                return "GPU time not measured yet";
            return string.Format("GPU {0:0.0} ms a frame: {1:0} % of a second at {2} fps, budget {3:0} %",
                gpuMs, stillRate * gpuMs / 10d, stillRate, (step >= 3 ? HotGpuShare : WarmGpuShare) * 100d);
        }

        public static bool Active => instance != null;
        public static int Step => instance != null ? instance.step : 0;

        /// <summary>
        /// Order of precedence: desktop tiers 0, then a forced step, then a fresh estimate before
        /// the component exists, then the live step.
        /// </summary>
        public static int CurrentGrassStep
        {
            get
            {
                if (!QualityTier.Mobile)
                    return 0;
                int? forced = ForcedGrassStep;
                if (forced.HasValue)
                    return forced.Value;
                if (instance == null)
                    return InitialGrassStep(QualityTier.Current, LiteSteps, ThermalState.Read());
                return instance.grassStep;
            }
        }

        public static int ReportedThermal => instance != null ? instance.reported : ThermalState.Read();
        public static int Fps => instance != null ? instance.fps : 0;
        public static Reason Why => instance != null ? instance.reason : Reason.Still;

        /// <summary>
        /// " (Lite)" shows when the applied step differs from the thermal step.
        /// </summary>
        public static string Status
        {
            get
            {
                if (instance == null)
                    return "Power budget off";
                return string.Format("Power: {0} fps ({1}) · thermal {2}, step {3}", instance.fps,
                           ReasonText(instance.reason), ThermalState.Names[instance.reported], instance.step)
                       + (instance.step != instance.thermalStep ? " (Lite)" : "")
                       + ": " + Describe(instance.step, instance.StillRate)
                       + (instance.step >= 1
                           ? " (" + StillRateWhy(instance.step, instance.StillRate, instance.gpuMs) + ")"
                           : "");
            }
        }

        /// <summary>
        /// Empty while cool; otherwise names the thermal step for a field label.
        /// </summary>
        public static string FieldNote =>
            instance != null && instance.thermalStep != 0
                ? " · hot (" + ThermalState.Names[instance.thermalStep] + ")"
                : "";

        static string ReasonText(Reason reason)
        {
            switch (reason)
            {
                case Reason.Moving: return "moving";
                case Reason.Animating: return "something moves";
                case Reason.Covered: return "page open";
                case Reason.Unfocused: return "no focus";
                default: return "still";
            }
        }

        /// <summary>
        /// Stays off for desktop, editor-not-playing, batch runs, an explicit off, any fixed-rate
        /// launch argument, or any benchmark.
        /// </summary>
        static bool Wanted()
        {
            if (!QualityTier.Mobile || !Application.isPlaying || Application.isBatchMode)
                return false;
            if (LaunchArguments.Value("-powerBudget") == "off")
                return false;
            if (LaunchArguments.Value("-targetFps") != null || LaunchArguments.Value("-flythroughFps") != null
                || LaunchArguments.Value("-flythroughVsync") != null)
                return false;
            return !PlayerBenchmark.Requested && !LoadBenchmark.Requested && !GrassBenchmark.Requested
                   && !GpuDrivenBench.Requested;
        }

        /// <summary>
        /// Runs once after the first scene loads and creates the component, which then lives across
        /// scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (!QualityTier.Mobile || !Application.isPlaying)
                return;
            if (!Wanted())
            {
                int? forced = ThermalState.Forced;
                // Only a player benchmark with a forced thermal state gets that step's look,
                // without the frame pacing.
                int look = forced.HasValue && PlayerBenchmark.Requested ? LookStep(forced.Value, LiteSteps) : 0;
                if (look > 0)
                    EyeLevelShadows.DistanceScale = ApplyLook(look);
                Debug.Log("Power budget: off (-powerBudget off, a fixed frame rate, or a benchmark)."
                          + (look > 0
                              ? string.Format(" -thermalState gives the benchmark the look of step {0}, not its frame rates.", look)
                              : ""));
                return;
            }
            // Hidden from the hierarchy and kept across loads so pacing never stops.
            var go = new GameObject("Power budget") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            go.AddComponent<PowerBudget>();
        }

        /// <summary>
        /// The rate a still view would run at for the current step.
        /// </summary>
        int StillRate => step < 1 ? StillFps : Mathf.Min(StillFps, warmStill);

        /// <summary>
        /// Turns vSync off so targetFrameRate takes effect, hooks input, and applies the startup
        /// look; step 0 needs nothing applied.
        /// </summary>
        void Awake()
        {
            instance = this;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = fps;
            InputSystem.onEvent += OnInput;
            reported = ThermalState.Read();
            thermalStep = reported;
            step = LookStep(thermalStep, LiteSteps);
            grassStep = InitialGrassStep(QualityTier.Current, LiteSteps, reported);
            warmStill = WarmStillRate(step, StillFps, double.NaN);
            Debug.Log(string.Format(
                          "Power budget: on. {0} fps while moving, {1} while something moves across a still view, {2} still, {3} under a page, {4} without focus; ",
                          MovingFps, AnimatingFps, StillFps, CoveredFps, UnfocusedFps)
                      + string.Format("when warm, still views within {0:0} % of the GPU's second. Thermal state from {1}: {2}.",
                          WarmGpuShare * 100d, ThermalState.Source, ThermalState.Names[reported])
                      + (LiteSteps ? " Lite: the steps start at 2 and reach 3 at serious (-liteSteps off: the thermal step)." : "")
                      + (GpuTimeScale != 1d
                          ? string.Format(" Test: GPU times count {0:0.##} times (-gpuTimeScale).", GpuTimeScale)
                          : ""));
            if (step > 0)
                ApplyStep(0);
        }

        void OnDestroy()
        {
            InputSystem.onEvent -= OnInput;
            if (instance == this)
                instance = null;
        }

        /// <summary>
        /// Any event from a pointer, keyboard or gamepad counts as activity, including pointer
        /// movement.
        /// </summary>
        void OnInput(InputEventPtr input, InputDevice device)
        {
            if (device is Pointer || device is Keyboard || device is Gamepad)
                lastActive = Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>
        /// A held touch or mouse button keeps the moving rate even when the camera doesn't move.
        /// </summary>
        static bool Held()
        {
            var touch = Touchscreen.current;
            if (touch != null && touch.press.isPressed)
                return true;
            var mouse = Mouse.current;
            return mouse != null
                   && (mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed);
        }

        /// <summary>
        /// Runs late in the frame, after other scripts' LateUpdate, so camera moves this frame are
        /// seen. Order matters: activity and motion before Decide, frame notes before the thermal
        /// read, steps before the still rate, and the cap last.
        /// </summary>
        void LateUpdate()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            bool focused = !Application.isMobilePlatform || Application.isFocused;
            bool covered = Hud.WorldCovered;
            bool loading = LoadingStatus.Step != null;
            if (Moved() || Held())
                lastActive = now;
            if (WatchedMoved())
                lastAnimated = now;
            reason = Decide(focused, covered, loading, now - lastActive, now - lastAnimated);

            // Read once and shared by the grass window and the still-rate samples; each filters it
            // for plausibility.
            double gpuRaw = ReadGpuMs(now);
            NoteActiveGrassFrame(focused, covered, loading, gpuRaw);

            if (now >= nextRead)
            {
                nextRead = now + ReadSeconds;
                reported = ThermalState.Read();
                UpdateSlowFrameStep();
            }

            (thermalStep, lowerSince) = NextStep(thermalStep, reported, now, lowerSince);

            int fromGrass = grassStep;
            (grassStep, grassLowerSince) = NextCombinedGrassStep(grassStep, ThermalGrassStep(reported, LiteSteps),
                slowFrameStep, now, grassLowerSince);
            if (grassStep != fromGrass)
            {
                // A new grass step costs differently, so the old frame window is dropped.
                activeCount = activeNext = activeGpuCount = activeGpuNext = 0;
                Debug.Log(string.Format("Power budget: mobile grass step {0} to {1} (thermal {2}, slow-frame step {3}).",
                    fromGrass, grassStep, ThermalState.Names[reported], slowFrameStep));
            }

            int look = LookStep(thermalStep, LiteSteps);
            if (look != step)
            {
                int from = step;
                step = look;
                // GPU times from the old look don't apply to the new one, so samples are cleared
                // and the still rate goes back to its unmeasured value.
                gpuSamples.Clear();
                gpuMs = double.NaN;
                warmStill = WarmStillRate(step, StillFps, gpuMs);
                ApplyStep(from);
            }

            // Added after any reset, so this frame's time counts towards the new step.
            NoteGpuTime(gpuRaw);
            if (now >= nextRate)
            {
                nextRate = now + RateSeconds;
                int rate;
                (rate, gpuMs) = NextStillRate(step, StillFps, gpuSamples, warmStill);
                if (rate != warmStill && step >= 1)
                    Debug.Log(string.Format("Power budget: still views at {0} fps instead of {1} ({2}).",
                        rate, warmStill, StillRateWhy(step, rate, gpuMs)));
                warmStill = rate;
            }

            // Eases shadow reach over time rather than jumping; unscaled time keeps easing during
            // a paused game.
            if (!Mathf.Approximately(EyeLevelShadows.DistanceScale, shadowTarget))
                EyeLevelShadows.DistanceScale = Mathf.MoveTowards(EyeLevelShadows.DistanceScale, shadowTarget,
                    Time.unscaledDeltaTime / EaseSeconds);

            fps = FrameRate(reason, step, MovingFps, StillFps, warmStill);
            // Kept for the next frame's miss check, since that frame elapses under this cap.
            lastPacedFps = fps;
            // Writes only on change or if something else turned vSync back on.
            if (Application.targetFrameRate != fps || QualitySettings.vSyncCount != 0)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = fps;
            }

            secondsAt.TryGetValue(fps, out double seconds);
            secondsAt[fps] = seconds + Time.unscaledDeltaTime;
            reportSecondsAt.TryGetValue(fps, out seconds);
            reportSecondsAt[fps] = seconds + Time.unscaledDeltaTime;
            if (reason == Reason.Animating)
            {
                animatedSeconds.TryGetValue(animatedBy, out seconds);
                animatedSeconds[animatedBy] = seconds + Time.unscaledDeltaTime;
                reportAnimatedSeconds.TryGetValue(animatedBy, out seconds);
                reportAnimatedSeconds[animatedBy] = seconds + Time.unscaledDeltaTime;
            }
        }

        /// <summary>
        /// Refreshes the cached view for NoteMotion, then returns true on the first watch crossing
        /// the view and records its kind.
        /// </summary>
        bool WatchedMoved()
        {
            var cam = Camera.main;
            viewKnown = cam != null && cam.isActiveAndEnabled;
            if (!viewKnown)
                return false;
            var t = cam.transform;
            eye = t.position;
            forward = t.forward;
            viewCos = PlantSchedule.ViewCos(cam);
            twoTanHalfFov = 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            MotionWatch.Read(cam);
            IReadOnlyList<MotionWatch> watches = MotionWatch.All;
            for (int i = 0; i < watches.Count; i++)
            {
                if (watches[i].Crossing)
                {
                    animatedBy = watches[i].Kind;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts motion above 1 mm of travel, 0.01° of turn, or any field-of-view change, and
        /// stores the pose for next frame.
        /// </summary>
        bool Moved()
        {
            var cam = Camera.main;
            if (cam == null)
                return false;
            var t = cam.transform;
            bool moved = (t.position - lastPosition).sqrMagnitude > 1e-6f
                         || Quaternion.Angle(t.rotation, lastRotation) > 0.01f
                         || !Mathf.Approximately(cam.fieldOfView, lastFov);
            lastPosition = t.position;
            lastRotation = t.rotation;
            lastFov = cam.fieldOfView;
            return moved;
        }

        /// <summary>
        /// Only still and animated frames sample, since those are the views whose rate the GPU
        /// median sets.
        /// </summary>
        void NoteGpuTime(double gpuRaw)
        {
            if (reason != Reason.Still && reason != Reason.Animating)
                return;
            gpuSamples.Add(gpuRaw, GpuTimeScale);
        }

        /// <summary>
        /// Returns 0 with no timing available and passes 0 through; implausible times are counted
        /// and logged but returned as read.
        /// </summary>
        double ReadGpuMs(double now)
        {
            if (FrameTimingManager.GetLatestTimings(1, timings) < 1)
                return 0d;
            double ms = timings[0].gpuFrameTime;
            if (ms == 0d || PlausibleGpuMs(ms))
                return ms;
            badGpu++;
            if (now >= nextBadGpuLog)
            {
                nextBadGpuLog = now + BadGpuLogSeconds;
                Debug.Log(string.Format(
                    "Power budget: ignored a GPU frame time of {0:G4} ms, no frame (over {1:0} ms or not over 0); {2} ignored so far.",
                    ms, MaxGpuFrameMs, badGpu));
            }
            return ms;
        }

        /// <summary>
        /// Records one frame into the miss and severe rings; frame times of 0 or over 2 s are
        /// skipped. An implausible GPU time becomes NaN, so only wall time decides the miss.
        /// </summary>
        void NoteActiveGrassFrame(bool focused, bool covered, bool loading, double gpuRaw)
        {
            if (!IsActiveFieldFrame(reason, focused, covered, loading))
                return;
            double frameMs = Time.unscaledDeltaTime * 1000d;
            if (frameMs <= 0d || frameMs > 2000d)
                return;
            double gpu = PlausibleGpuMs(gpuRaw) ? gpuRaw * GpuTimeScale : double.NaN;
            activeMissed[activeNext] = MissedActiveFrameBudget(frameMs, gpu, lastPacedFps) ? (byte)1 : (byte)0;
            activeSevere[activeNext] = SeverelyMissedActiveFrame(frameMs, gpu, lastPacedFps) ? (byte)1 : (byte)0;
            activeNext = (activeNext + 1) % GrassFrameWindow;
            if (activeCount < GrassFrameWindow)
                activeCount++;
            if (!double.IsNaN(gpu))
            {
                activeGpuTimes[activeGpuNext] = gpu;
                activeGpuNext = (activeGpuNext + 1) % GrassFrameWindow;
                if (activeGpuCount < GrassFrameWindow)
                    activeGpuCount++;
            }
        }

        /// <summary>
        /// Sums the rings and, with enough GPU samples, takes p50 and p95 from a sorted copy; the
        /// rings fill from index 0, so the first count entries are the valid ones.
        /// </summary>
        void UpdateSlowFrameStep()
        {
            int missed = 0;
            int severe = 0;
            for (int i = 0; i < activeCount; i++)
            {
                missed += activeMissed[i];
                severe += activeSevere[i];
            }
            double p50 = double.NaN;
            double p95 = double.NaN;
            if (activeGpuCount >= MinGpuSamples)
            {
                Array.Copy(activeGpuTimes, activeGpuSorted, activeGpuCount);
                Array.Sort(activeGpuSorted, 0, activeGpuCount);
                p50 = activeGpuCount % 2 == 1
                    ? activeGpuSorted[activeGpuCount / 2]
                    : (activeGpuSorted[activeGpuCount / 2 - 1] + activeGpuSorted[activeGpuCount / 2]) * 0.5;
                // 60 samples give index 56, 20 give 18.
                int index = Mathf.Clamp(Mathf.CeilToInt(activeGpuCount * 0.95f) - 1, 0, activeGpuCount - 1);
                p95 = activeGpuSorted[index];
            }
            slowFrameStep = EvaluateSlowFrameStep(slowFrameStep, activeCount, missed, severe, p50, p95);
        }

        /// <summary>
        /// Applies the look for the current step and logs the change; the still rate shown is the
        /// unmeasured one until GPU time comes in.
        /// </summary>
        void ApplyStep(int from)
        {
            shadowTarget = ApplyLook(step);
            Debug.Log(string.Format("Power budget: thermal state {0}; step {1} to {2} of 3{3}: {4}",
                          ThermalState.Names[reported], from, step, step != thermalStep ? " (Lite)" : "",
                          Describe(step, StillRate))
                      + (step >= 1 ? " until the GPU time is measured" : "") + ".");
        }

        /// Sets render size, shadow map, cloud steps and shadow history for a step; returns the
        /// eye-level shadow reach to ease towards.
        static float ApplyLook(int step)
        {
            // Step 3 renders at 70 %, step 2 at 80 %, lower steps at full size.
            RenderSizeSetting.SetThermalScale(step >= 3 ? CriticalRenderScale : step >= 2 ? SeriousRenderScale : 1f);
            if (!Application.isEditor)
            {
                var urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                if (urp != null)
                {
                    // The base is captured once, so repeated steps never halve an already halved
                    // map: 2048 gives 1024, and 512 stays 512.
                    if (!baseShadowMap.HasValue)
                        baseShadowMap = urp.mainLightShadowmapResolution;
                    urp.mainLightShadowmapResolution = step >= HalfShadowMapStep
                        ? Mathf.Max(512, baseShadowMap.Value / 2)
                        : baseShadowMap.Value;
                }
            }
            if (step >= 2)
            {
                // Captures the cloud steps in use the first time a hot step applies: the live
                // value, else the tier's, else 32.
                if (!baseCloudSteps.HasValue)
                {
                    float? now = SiteLighting.CloudStepsNow;
                    int? current = now.HasValue ? (int)now.Value : (int?)null;
                    baseCloudSteps = current ?? QualityTier.CloudSteps ?? 32;
                }
                SiteLighting.SetCloudSteps(HotCloudSteps);
            }
            else if (baseCloudSteps.HasValue)
            {
                SiteLighting.SetCloudSteps(baseCloudSteps.Value);
            }
            // Shadow history stays on only below step 2 and only if the launch enabled it.
            ShadowHistory.Enabled = step < 2 && ShadowHistory.LaunchEnabled;
            if (step >= 3)
                return CriticalShadowReach;
            return step >= 2 ? SeriousShadowReach : 1f;
        }

        /// Seconds at each frame rate since the last call, highest rate first.
        public static List<(int, double)> TakeReportSeconds()
        {
            // Zero entries are dropped and the tally clears, so each call covers the time since
            // the last.
            var list = new List<(int, double)>();
            if (instance == null)
                return list;
            foreach (var pair in instance.reportSecondsAt)
            {
                if (pair.Value > 0d)
                    list.Add((pair.Key, pair.Value));
            }
            list.Sort((a, b) => b.Item1.CompareTo(a.Item1));
            instance.reportSecondsAt.Clear();
            return list;
        }

        /// Seconds each kind of motion held the frame rate up since the last call, longest first.
        public static List<(string, double)> TakeReportAnimated()
        {
            var list = new List<(string, double)>();
            if (instance == null)
                return list;
            foreach (var pair in instance.reportAnimatedSeconds)
            {
                if (pair.Value > 0d)
                    list.Add((pair.Key, pair.Value));
            }
            // Sorted by seconds, longest first.
            list.Sort((a, b) => b.Item2.CompareTo(a.Item2));
            instance.reportAnimatedSeconds.Clear();
            return list;
        }

        /// <summary>
        /// One line of seconds per rate, highest first, then per-kind animated time in name order
        /// and the current thermal and still state. It clears only its own tallies, leaving the
        /// report ones for the Take methods.
        /// </summary>
        public static string TakeSummary()
        {
            if (instance == null)
                return "";
            var sb = new StringBuilder(" Power budget: ");
            var rates = new List<int>(instance.secondsAt.Keys);
            rates.Sort((a, b) => b.CompareTo(a));
            bool none = true;
            foreach (int rate in rates)
            {
                double seconds = instance.secondsAt[rate];
                if (seconds <= 0d)
                    continue;
                sb.Append(none ? "" : ", ").Append(string.Format("{0} fps {1:0.0} s", rate, seconds));
                none = false;
            }
            if (none)
                sb.Append("no frames");
            if (instance.animatedSeconds.Count > 0)
            {
                sb.Append(string.Format(" ({0} fps for: ", AnimatingFps));
                var kinds = new List<string>(instance.animatedSeconds.Keys);
                kinds.Sort(string.CompareOrdinal);
                for (int i = 0; i < kinds.Count; i++)
                    sb.Append(i > 0 ? ", " : "")
                        .Append(string.Format("{0} {1:0.0} s", kinds[i], instance.animatedSeconds[kinds[i]]));
                sb.Append(')');
            }
            sb.Append(string.Format("; thermal {0}, step {1}", ThermalState.Names[instance.reported], instance.step));
            if (instance.step >= 1)
                sb.Append(string.Format(", still {0} fps ({1})", instance.StillRate,
                    StillRateWhy(instance.step, instance.StillRate, instance.gpuMs)));
            sb.Append('.');
            instance.secondsAt.Clear();
            instance.animatedSeconds.Clear();
            return sb.ToString();
        }

        /// A ring of the last GpuWindow plausible GPU frame times.
        public sealed class GpuSamples
        {
            readonly double[] times = new double[GpuWindow];
            readonly double[] sorted = new double[GpuWindow];
            int next;

            public int Count { get; private set; }

            /// <summary>
            /// Checks the raw time, then stores it scaled; an implausible time is dropped and
            /// returns false.
            /// </summary>
            public bool Add(double rawMs, double scale = 1d)
            {
                if (!PlausibleGpuMs(rawMs))
                    return false;
                times[next] = rawMs * scale;
                next = (next + 1) % GpuWindow;
                if (Count < GpuWindow)
                    Count++;
                return true;
            }

            /// <summary>
            /// Only the counters reset; old values are overwritten before Median can read them.
            /// </summary>
            public void Clear()
            {
                Count = next = 0;
            }

            /// <summary>
            /// Median of the first Count entries, valid because the ring fills from 0; 4 samples
            /// 10, 12, 14, 30 give (12 + 14) / 2 = 13.
            /// </summary>
            public double Median()
            {
                if (Count == 0)
                    return double.NaN;
                Array.Copy(times, sorted, Count);
                Array.Sort(sorted, 0, Count);
                if (Count % 2 == 1)
                    return sorted[Count / 2];
                return (sorted[Count / 2 - 1] + sorted[Count / 2]) / 2d;
            }
        }
    }
}
