/*
 * Keeps frame rate steady by stepping an ordered ladder of cheaper shadow and cloud settings on
 * and off from measured GPU frame time. Each frame, Update samples GPU time into a ring, takes the
 * median over a full window, and passes it to the pure Decide rule. The rung change then happens
 * in Change only if Hidden reports travel or fast camera motion. Camera poses come from a render
 * callback into a second ring that Hidden reads. The per-device rung is saved, and the rung
 * actions share static state so they also work without a running instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torlavex.Globe;
using Torlavex.Vegetation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.World
{
    /// <summary>Moves down a fixed ladder of cheaper graphics settings while the median GPU work per frame stays above the drop threshold, and back up when there is room. The device's
    /// rung is remembered. Rung changes happen only while travel or fast camera motion hides them.</summary>
    public sealed class AutoQuality : MonoBehaviour
    {
        /// <summary>On by default. "-autoQuality off" turns it off. "-autoQuality on" forces it, ignores the saved rung and keeps running under benchmark launches.</summary>
        public static readonly bool Enabled =
            Argument("-autoQuality") != "off";

        /// <summary>
        /// True only for an explicit "on". Then Awake ignores the saved rung, Change never saves or
        /// reports, and Install runs even under benchmark launches.
        /// </summary>
        static readonly bool Forced = Argument("-autoQuality") == "on";

        /// <summary>Work above this drops a rung, in milliseconds of GPU time.</summary>
        public const float DropAboveMs = 14.0f;
        /// <summary>Work below this earns a rung back.</summary>
        public const float RaiseBelowMs = 10.5f;
        /// <summary>Divisor applied to measured GPU work before it is compared with the thresholds, from -autoQualityBudget; 1 by default.</summary>
        public static readonly float Budget =
            float.TryParse(Argument("-autoQualityBudget"), NumberStyles.Float, CultureInfo.InvariantCulture, out float gpu) && gpu > 0 ? gpu : 1f;
        /// <summary>
        /// After loading or throttling ends, measuring waits this long before any sample is taken.
        /// </summary>
        const float SettleSeconds = 5.0f;
        /// <summary>
        /// Samples needed for a normal decision: Update returns until the ring holds this many,
        /// unless the fast path applies.
        /// </summary>
        const int Window = 90;
        public const float DropEverySeconds = 2f;
        public const float RaiseEverySeconds = 5f;
        public const float RaiseAfterSeconds = 8f;
        /// <summary>How long the shadow reach takes to ease to a new rung's target.</summary>
        const float EaseSeconds = 2f;
        /// <summary>Camera turn plus travel relative to height, in degrees per second, at or above which a rung change is treated as hidden.</summary>
        public const float HiddenMotion = 15f;
        /// <summary>A step down this soon after a step up raises the floor the ladder may climb back to.</summary>
        public const float BounceSeconds = 30f;
        /// <summary>After a settle, how long a short median far over the threshold may act before the full window fills.</summary>
        const float FastSettleSeconds = 20f;
        /// <summary>
        /// Drop cooldown used while the fast path is active, so a badly overloaded start can fall
        /// several rungs within seconds.
        /// </summary>
        const float FastDropEverySeconds = 0.5f;
        /// <summary>
        /// The fast path needs a short median over 1.5 times the drop threshold. With the 14 ms
        /// threshold and a budget of 1, that is 21 ms.
        /// </summary>
        const float FastOverBudget = 1.5f;
        /// <summary>
        /// Samples the short median uses; the fast path also needs at least this many.
        /// </summary>
        const int FastWindow = 30;
        static AutoQuality instance;
        Rung[] ladder;
        int level;
        int count;
        int next;
        float lastSpan;
        bool lastBound;
        /// <summary>
        /// Lowest level the ladder may climb back to; NextFloor raises it after bounces, and
        /// StartAtLastRung resets it to 0.
        /// </summary>
        int floor;
        /// <summary>
        /// Degrees per second from the last Hidden call, combining turn and travel.
        /// </summary>
        float motion;
        int poseCount;
        int poseNext;
        GameDirector director;
        SiteBootstrap site;
        bool reportedSlow;
        /// <summary>
        /// The cloud step count in use before the first ladder change, captured once so a null
        /// request can restore it.
        /// </summary>
        static int? defaultCloudSteps;
        /// <summary>
        /// The soft shadow filter the ladder imposes, or null when no soft-shadow rung is on;
        /// SunFilter reads it.
        /// </summary>
        static SoftShadowQuality? sunFilter;
        static string Argument(string name) => LaunchArguments.Value(name);

        /// <summary>Rungs taken: 0 full quality, the ladder's length everything cheaper.</summary>
        public static int Level => instance != null ? instance.level : 0;

        /// <summary>Whether a rung change now would go unnoticed, and why.</summary>
        public static bool Unseen(out string why)
        {
            // Without a running instance nothing is reported as hidden.
            why = null;
            return instance != null && instance.Hidden(out why);
        }

        /// <summary>The ladder's rung names from full quality down, for captures that reproduce what this ended on.</summary>
        public static IReadOnlyList<string> Rungs =>
            Array.ConvertAll(instance != null ? instance.ladder : BuildLadder(), r => r.Name);

        /// <summary>
        /// Runs once after the first scene loads, so the game objects and launch arguments are
        /// available.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Skips edit mode, batch runs and the explicit "off".
            if (!Application.isPlaying || Application.isBatchMode || !Enabled) return;
            if (QualityTier.Mobile) return;
            // Benchmarks and self-tests measure fixed settings, so the ladder stays out unless
            // forced.
            if (!Forced && (Play.PlayerBenchmark.Requested || Play.Flythrough.Requested || Play.PlayerSelfTest.Requested)) return;
            // Hidden from the hierarchy and kept across scene loads so one instance measures the
            // whole session.
            GameObject holder = new GameObject("Automatic quality") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(holder);
            holder.AddComponent<AutoQuality>();
        }

        void Awake()
        {
            instance = this;
            ladder = BuildLadder();
            // A forced run or a device with no saved rung starts at the name-based guess.
            // Otherwise the saved rung wins.
            int guess = StartGuess(SystemInfo.graphicsDeviceName);
            StartAt(Forced ? guess : DevicePrefs.GetInt(PrefsKey, guess));
            Debug.Log($"Automatic quality: {SystemInfo.graphicsDeviceName}, starts at rung {level} of {ladder.Length}" +
                (level > 0 ? " (" + ladder[level - 1].Name + ")." : "."));
        }

        /// <summary>Applies a level's rungs at once, without measuring.</summary>
        void StartAt(int rungs)
        {
            // Rungs must be taken in ladder order because each rung's off action restores the
            // value set by the rung before it.
            level = Mathf.Clamp(rungs, 0, ladder.Length);
            for (int i = 0; i < level; i++) ladder[i].Apply(true);
            // The start level is applied before the first frame, so there is nothing to hide and
            // the shadow reach skips easing.
            ReachNow();
        }

        /// <summary>A play-mode test's handle: down to `rungs` from the start, with the saved rung left alone.</summary>
        public static AutoQuality StartForTests(GameObject host, int rungs)
        {
            // Unlike Awake, this never writes the saved rung, and it gives back the rungs Awake
            // took from it before applying the requested level.
            AutoQuality behaviour = host.AddComponent<AutoQuality>();
            for (int i = behaviour.level - 1; i >= 0; i--) behaviour.ladder[i].Apply(false);
            behaviour.level = 0;
            instance = behaviour;
            behaviour.ladder = BuildLadder();
            behaviour.StartAt(rungs);
            return behaviour;
        }

        public static void EndForTests()
        {
            // Clears the static state a test run leaves behind so the next test starts at full
            // quality.
            instance = null;
            sunFilter = null;
            EyeLevelShadows.DistanceScale = 1f;
        }

        /// <summary>No easing: the shadow reach jumps to its target.</summary>
        void ReachNow()
        {
            shadowScale = shadowTarget;
            EyeLevelShadows.DistanceScale = shadowScale;
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        void OnEnable() => RenderPipelineManager.beginCameraRendering += RecordPose;
        void OnDisable() => RenderPipelineManager.beginCameraRendering -= RecordPose;

        /// <summary>The main camera's pose once per rendered frame, into a ring.</summary>
        void RecordPose(ScriptableRenderContext context, Camera camera)
        {
            // The event fires for every camera that renders. The frame guard keeps one main-camera
            // sample per frame, so pose times stay distinct.
            if (camera != Camera.main || Time.frameCount == posedFrame) return;
            posedFrame = Time.frameCount;
            Transform t = camera.transform;
            posePosition[poseNext] = t.position;
            poseRotation[poseNext] = t.rotation;
            poseTime[poseNext] = Time.time;
            // Ring of 64 poses; poseNext is the slot for the next write, and poseCount stops at
            // the ring size.
            poseNext = (poseNext + 1) % Poses;
            poseCount = Mathf.Min(poseCount + 1, Poses);
        }

        /// <summary>Per device model, so another card remembers its own rung.</summary>
        static string PrefsKey => "autoQuality.level." + SystemInfo.graphicsDeviceName;

        /// <summary>Takes the last rung now and lets the frame measurements climb back.</summary>
        public static void StartAtLastRung(string why)
        {
            if (instance == null) return;
            AutoQuality aq = instance;
            // Applies every rung not yet taken, in order, so each rung's on action runs exactly
            // once.
            for (int i = aq.level; i < aq.ladder.Length; i++) aq.ladder[i].Apply(true);
            aq.level = aq.ladder.Length;
            aq.ReachNow();
            // Floor 0 and an empty sample window let the ladder climb all the way back once frames
            // measure under the raise threshold.
            aq.floor = 0;
            aq.goodSince = -1f;
            aq.count = 0;
            Debug.Log($"Automatic quality: rung {aq.level} of {aq.ladder.Length} for {why}; it steps up again when frames have room.");
        }

        /// <summary>The start rung from the device name alone, before any frame is measured: lighter Apple silicon starts further down the ladder.</summary>
        public static int StartGuess(string device)
        {
            // Names not starting with "Apple M" start at full quality. For example, "Apple M2 Pro"
            // gives 3, "Apple M3 Max" gives 1, and a plain "Apple M1" gives 5.
            if (string.IsNullOrEmpty(device) || !device.StartsWith("Apple M", StringComparison.Ordinal)) return 0;
            if (device.Contains("Ultra")) return 0;
            if (device.Contains("Max")) return 1;
            if (device.Contains("Pro")) return 3;
            return 5;
        }

        /// <summary>Applies rungs 0..level-1 for captures.</summary>
        public static void ApplyRungsForCapture(int level)
        {
            // Builds a fresh ladder, so this works with or without a running instance; the shadow
            // reach is then set directly, not eased.
            Rung[] ladder = BuildLadder();
            for (int i = 0; i < Mathf.Min(level, ladder.Length); i++)
            {
                ladder[i].Apply(true);
                Debug.Log($"Automatic quality rung {i + 1} for the capture: {ladder[i].Name}.");
            }
        }

        /// <summary>Each entry is a setting that is turned on when its rung is taken and off again when the ladder climbs back past it.</summary>
        static Rung[] BuildLadder() => new List<Rung>
        {
            new Rung("soft shadows medium", on => SoftShadows(on ? (SoftShadowQuality?)SoftShadowQuality.Medium : null)),
            new Rung("shadow reach x0.7", on => SetShadowTarget(on ? 0.7f : 1f)),
            new Rung("clouds 24 steps", on => SetCloudSteps(on ? 24 : (int?)null)),
            new Rung("soft shadows low", on => SoftShadows(on ? SoftShadowQuality.Low : SoftShadowQuality.Medium)),
            new Rung("shadow reach x0.5", on => SetShadowTarget(on ? 0.5f : 0.7f)),
            new Rung("shadow map 2048", on => Pipeline(p => p.mainLightShadowmapResolution = on ? 2048 : 4096)),
            new Rung("clouds 16 steps", on => SetCloudSteps(on ? 16 : (int?)24)),
        }.ToArray();

        /// <summary>
        /// Eases the shadow reach toward its target, then resets measuring during loading or
        /// throttling, then samples GPU time and may step one rung.
        /// </summary>
        void Update()
        {
            bool hidden = Hidden(out string why);
            // Easing runs only while hidden. At a rate of 1 per 2 seconds, going from 1 to 0.7
            // takes 0.6 s of hidden time.
            if (hidden && !Mathf.Approximately(shadowScale, shadowTarget))
            {
                shadowScale = Mathf.MoveTowards(shadowScale, shadowTarget, Time.unscaledDeltaTime / EaseSeconds);
                EyeLevelShadows.DistanceScale = shadowScale;
            }
            if (LoadingStatus.Step != null || FramePacing.Throttled)
            {
                // Samples taken during loading or throttling would skew the median. The window is
                // emptied and a new settle and fast period begin.
                count = 0;
                goodSince = -1f;
                settleUntil = Time.unscaledTime + SettleSeconds;
                fastUntil = settleUntil + FastSettleSeconds;
                return;
            }
            if (Time.unscaledTime < settleUntil) return;
            FrameTimingManager.CaptureFrameTimings();
            // Frames without a valid GPU timing are skipped and do not fill the window.
            if (FrameTimingManager.GetLatestTimings(1, timings) == 0 || timings[0].gpuFrameTime <= 0) return;
            gpu[next] = (float)timings[0].gpuFrameTime;
            intervals[next] = Time.unscaledDeltaTime * 1000f;
            // Ring write. The interval is stored beside each GPU sample so MeanInterval covers the
            // same frames.
            next = (next + 1) % Window;
            count = Mathf.Min(count + 1, Window);
            float now = Time.unscaledTime;
            // Shortly after a settle, a short median far over the threshold acts before the full window fills, and drops faster.
            bool fast = now < fastUntil && count >= FastWindow && GpuWork.Cap(Percentile(Latest(FastWindow), 0.5f), MeanInterval(FastWindow)) / Budget > DropAboveMs * FastOverBudget;
            if (count < Window && !fast) return;

            // After any rung change the count restarts at 0, so each decision uses only frames
            // measured under the current rung.
            lastSpan = Percentile(Latest(count), 0.5f);
            float span = MeanInterval(count);
            lastBound = GpuWork.Bound(lastSpan, span);
            float capped = GpuWork.Cap(lastSpan, span);
            (int step, float start) decided = Decide(capped / Budget, now, lastChange, goodSince, level, ladder.Length, raiseAfter, fast ? FastDropEverySeconds : DropEverySeconds, floor);
            int step = decided.step;
            goodSince = decided.start;
            // A decided step is dropped, not queued, while nothing hides it; the room timer from
            // Decide is still kept.
            if (step != 0 && hidden) Change(step, capped, now, why);

            // Only at the last rung with work still over the threshold does the slow timer run; 30
            // s of it logs once, and reportedSlow is never cleared here.
            if (level == ladder.Length && capped / Budget > DropAboveMs)
            {
                if (slowSince < 0f) slowSince = now;
                if (!reportedSlow && now - slowSince >= BounceSeconds)
                {
                    reportedSlow = true;
                    Debug.Log($"Automatic quality: this view runs below 60 fps at the last rung (GPU work median {capped:0.0} ms{BoundText()} for 30 s).");
                }
            }
            else
            {
                slowSince = -1f;
            }
        }

        /// <summary>Set once the last rung has stayed over the threshold long enough to be reported.</summary>
        public static bool StillSlow => instance != null && instance.reportedSlow;

        /// <summary>The step rule, pure so a play test pins every branch: past the drop threshold a rung is taken on the drop timer until the ladder runs out; between the thresholds
        /// the room timer resets; under the raise threshold the room timer runs and, once long enough and past the raise cooldown, a rung is given back down to the floor.</summary>
        public static (int step, float goodSince) Decide
        (
            float gpuMs,
            float now,
            float lastChange,
            float goodSince,
            int level,
            int rungs,
            float raiseAfter = RaiseAfterSeconds,
            float dropEvery = DropEverySeconds,
            int floor = 0
        )
        {
            // Over 14 ms, with level 2 of 7, now 10 and the last change at 7: 3 s ≥ 2 s, so the
            // step is +1 and the room timer resets.
            if (gpuMs > DropAboveMs) return (level < rungs && now - lastChange >= dropEvery ? +1 : 0, -1f);
            if (gpuMs >= RaiseBelowMs) return (0, -1f);
            // The first good sample starts the room timer. For example, from goodSince 11 at now
            // 20, 9 s ≥ 8 s, so with the last change at 5 the level drops one if it is above the
            // floor.
            if (goodSince < 0f) goodSince = now;
            return (level > floor && now - goodSince >= raiseAfter && now - lastChange >= RaiseEverySeconds ? -1 : 0, goodSince);
        }

        /// <summary>The bounce test as a rule: a step down within BounceSeconds of a step up keeps the new level as the floor.</summary>
        public static int NextFloor(int floor, int newLevel, int step, float now, float lastRaise) =>
            step > 0 && now - lastRaise < BounceSeconds ? Math.Max(floor, newLevel) : floor;

        /// <summary>Degrees per second of turn plus travel relative to the height over the ground.</summary>
        public static float MotionDegrees(float turnDegrees, float moved, float heightAboveGround, float dt) =>
            dt <= 0f ? 0f : (turnDegrees + Mathf.Rad2Deg * moved / Mathf.Max(2f, heightAboveGround)) / dt;

        /// <summary>Travel, its cover, and fast camera motion hide a rung change.</summary>
        bool Hidden(out string why)
        {
            why = null;
            if (director == null || site == null)
            {
                // While either object is missing, the scene search runs at most once per second.
                if (Time.unscaledTime - lookedUp > 1f)
                {
                    lookedUp = Time.unscaledTime;
                    director = FindFirstObjectByType<GameDirector>();
                    site = FindFirstObjectByType<SiteBootstrap>();
                }
            }
            // The turn across recent poses, up to MotionSpan back, so a rotation spread across frames adds up.
            motion = 0f;
            if (poseCount >= 2)
            {
                // Walks back from the newest pose until 0.25 s is covered or the ring runs out;
                // oldest ends on the last pose reached.
                int newest = (poseNext - 1 + Poses) % Poses;
                int oldest = newest;
                for (int i = 1; i < poseCount; i++)
                {
                    int p = (newest - i + Poses) % Poses;
                    oldest = p;
                    if (poseTime[newest] - poseTime[p] >= MotionSpan) break;
                }
                float span = poseTime[newest] - poseTime[oldest];
                // Spans under 0.1 s are too short to measure and leave motion at 0.
                if (span >= 0.1f)
                {
                    Vector3 pos = posePosition[newest];
                    (float east, float south) = SiteFrame.FromUnity(pos);
                    // Without the site, height is the raw y position.
                    float height = site != null ? pos.y - site.GroundY(east, south) : pos.y;
                    motion = MotionDegrees(Quaternion.Angle(poseRotation[oldest], poseRotation[newest]), Vector3.Distance(posePosition[oldest], pos), height, span);
                }
            }

            if (director != null && (director.Traveling || director.Cover.Active))
            {
                why = "travel";
                return true;
            }

            if (motion >= HiddenMotion)
            {
                why = $"camera motion {motion:0} deg/s";
                return true;
            }

            return false;
        }

        string BoundText() => lastBound ? $", GPU-bound (span {lastSpan:0.0} ms)" : "";

        /// <summary>Mean frame interval over the latest n samples, in milliseconds.</summary>
        float MeanInterval(int n)
        {
            n = Mathf.Clamp(n, 1, Window);
            float sum = 0f;
            // Adding 2 × Window keeps the index non-negative, because next - 1 - i is never below
            // -Window.
            for (int i = 0; i < n; i++) sum += intervals[(next - 1 - i + 2 * Window) % Window];
            return sum / n;
        }

        /// <summary>The latest n GPU samples, newest first.</summary>
        float[] Latest(int n)
        {
            n = Mathf.Clamp(n, 1, Window);
            float[] values = new float[n];
            for (int i = 0; i < n; i++) values[i] = gpu[(next - 1 - i + 2 * Window) % Window];
            return values;
        }

        void Change(int step, float median, float now, string why)
        {
            // The floor test uses the level after the step.
            floor = NextFloor(floor, level + step, step, now, lastRaise);
            // Frequent bounces back off the raise timer; a quiet minute resets it.
            if (step > 0 && now - lastRaise < BounceSeconds) raiseAfter = Mathf.Min(raiseAfter * 2f, 60f);
            else if (now - lastChange > 60f) raiseAfter = RaiseAfterSeconds;
            // Only steps back up, which are negative steps, mark the raise time the bounce test
            // compares against.
            if (step < 0) lastRaise = now;
            // A step down turns on the rung at the current level; a step up turns off the last one
            // taken.
            if (step > 0) ladder[level].Apply(true);
            else ladder[level - 1].Apply(false);
            level += step;
            lastChange = now;
            goodSince = -1f;
            count = 0;
            // The saved rung is what the next launch on this device starts from.
            if (!Forced) DevicePrefs.SetInt(PrefsKey, level);
            if (step > 0 && !Forced) RenderSizeProbe.QualitySteppedDown();
            Debug.Log($"Automatic quality: rung {level} of {ladder.Length}" +
                (step > 0 ? ", on: " + ladder[level - 1].Name : ", off: " + ladder[level].Name) +
                $" (GPU work median {median:0.0} ms{BoundText()}; hidden by {why}" +
                (floor > 0 ? $"; floor {floor}" : "") + ").");
        }

        /// <summary>Nearest-rank percentile (ceiling), not truncation.</summary>
        public static float Percentile(float[] values, float fraction)
        {
            float[] sorted = (float[])values.Clone();
            Array.Sort(sorted);
            // With 90 samples and fraction 0.5, ceil(45) - 1 = 44, the 45th smallest. The clamp
            // keeps fraction 0 at index 0 and fraction 1 at the last index.
            return sorted[Mathf.Clamp(Mathf.CeilToInt(fraction * sorted.Length) - 1, 0, sorted.Length - 1)];
        }

        /// <summary>With a running instance the shadow reach eases toward the target; otherwise it is set at once.</summary>
        static void SetShadowTarget(float scale)
        {
            // A running instance eases toward the new target in Update, and only while hidden.
            if (instance != null)
            {
                instance.shadowTarget = scale;
                return;
            }
            EyeLevelShadows.DistanceScale = scale;
        }

        /// <summary>Null restores the cloud steps that were in use before the first change.</summary>
        static void SetCloudSteps(int? steps)
        {
            // The first call records the current steps. If that is unknown, it uses the tier's
            // count, then 32.
            if (!defaultCloudSteps.HasValue)
            {
                float? current = SiteLighting.CloudStepsNow;
                defaultCloudSteps = current.HasValue ? (int)current.Value : QualityTier.CloudSteps ?? 32;
            }
            SiteLighting.SetCloudSteps(steps ?? defaultCloudSteps.Value);
        }

        /// <summary>The sun's soft shadow quality: the user's option, lowered to the ladder's filter where that is cheaper.</summary>
        public static SoftShadowQuality SunFilter(SoftShadowQuality option) =>
            sunFilter is SoftShadowQuality rung && (option == SoftShadowQuality.UsePipelineSettings || rung < option) ? rung : option;

        static void SoftShadows(SoftShadowQuality? rung)
        {
            // Stored even with no sun, so SunFilter still lowers the user's option when it is
            // later applied.
            sunFilter = rung;
            if (RenderSettings.sun != null && RenderSettings.sun.TryGetComponent(out UniversalAdditionalLightData data))
                data.softShadowQuality = SunFilter(GraphicsOptions.SoftShadows);
        }

        static void Pipeline(Action<UniversalRenderPipelineAsset> change)
        {
            // No-op when the active pipeline is not URP.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset) change(asset);
        }

        const int Poses = 64;
        const float MotionSpan = 0.25f;
        readonly float[] gpu = new float[Window];
        readonly float[] intervals = new float[Window];
        /// <summary>
        /// Far in the past, so the first drop is not held back by the cooldown.
        /// </summary>
        float lastChange = -100f;
        float goodSince = -1f;
        /// <summary>
        /// Both are measured from startup, so the first 5 s are ignored and the fast path lasts
        /// until 25 s.
        /// </summary>
        float settleUntil = SettleSeconds;
        float fastUntil = SettleSeconds + FastSettleSeconds;
        readonly Vector3[] posePosition = new Vector3[Poses];
        readonly Quaternion[] poseRotation = new Quaternion[Poses];
        readonly float[] poseTime = new float[Poses];
        int posedFrame = -1;
        float lookedUp = -100f;
        /// <summary>The shadow reach now, eased toward the target.</summary>
        float shadowScale = 1f;
        float shadowTarget = 1f;
        readonly FrameTiming[] timings = new FrameTiming[1];
        float slowSince = -1f;
        float raiseAfter = RaiseAfterSeconds;
        float lastRaise = -100f;

        /// <summary>
        /// One ladder entry: its log name, and an action called with true to take the rung or false
        /// to give it back.
        /// </summary>
        readonly struct Rung
        {
            public readonly string Name;
            public readonly Action<bool> Apply;

            public Rung(string name, Action<bool> apply)
            {
                Name = name;
                Apply = apply;
            }
        }
    }
}
