/*
 * Launch arguments and device tier decide whether the probe runs at all; when it runs, it adds a
 * hidden object that persists across scene loads. Its Update samples GPU frame times into a
 * 90-frame window, takes the median, and asks Next for a size index. A change is only queued in
 * pending and applied on a later frame through Use, which also discards the frames that follow.
 * Finish records the outcome in DevicePrefs and destroys the object, while the static settledAbove
 * lets QualitySteppedDown lower the saved index afterwards.
 */
using System;
using Torlavex.Play;
using Torlavex.UI;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>
    /// Measures which world render size the GPU sustains on a fixed-size canvas and settles there.
    ///
    /// Each size is timed over a window of frames by its median GPU frame time. The size climbs while
    /// that median stays well below the limit, steps down when it goes over, and stops where it holds.
    /// The result is remembered for this build, graphics device and canvas width, and the next start
    /// begins there. When automatic quality later has to turn a setting down, the next start uses one
    /// size smaller.
    /// </summary>
    public sealed class RenderSizeProbe : MonoBehaviour
    {
        /// <summary>
        /// With the 10.5 ms limit, climbing needs a median of at most 7.875 ms, and once the climb
        /// is over a size is given up only above 12.075 ms.
        /// </summary>
        public const float LimitMs = 10.5f;
        public const float ClimbBelow = 0.75f;
        public const float VerifySlack = 1.15f;
        /// <summary>
        /// After sorting, the median is the element at index 45 of the 90 samples.
        /// </summary>
        const int Window = 90;
        const int SkipAfterChange = 20;
        /// <summary>
        /// settleUntil begins at 5 s of unscaled time, so no frame is measured during the first
        /// seconds of play.
        /// </summary>
        const float SettleSeconds = 5f;
        const string PrefsKey = "renderSize.probe";

        /// <summary>
        /// Sizes run from smallest to largest, and index, top and the saved value are all positions
        /// in this array.
        /// </summary>
        public static readonly Vector2Int[] Sizes =
        {
            new Vector2Int(2560, 1440),
            new Vector2Int(3072, 1728),
            new Vector2Int(3840, 2160),
        };

        readonly float[] gpu = new float[Window];
        readonly FrameTiming[] timings = new FrameTiming[1];
        float intervalSum;
        /// <summary>
        /// index is the size currently applied, starting at the smallest.
        /// </summary>
        int index;
        /// <summary>
        /// top is the largest index whose width fits the canvas.
        /// </summary>
        int top;
        int count;
        int skip;
        /// <summary>
        /// -1 means no size change is waiting to be applied.
        /// </summary>
        int pending = -1;
        bool climbing = true;
        float settleUntil = SettleSeconds;
        string tried = "";
        /// <summary>
        /// Being static, this outlives the destroyed probe so QualitySteppedDown can use it later;
        /// 0 means there is nothing to step down from.
        /// </summary>
        static int settledAbove;

        public static string Mode => LaunchArguments.Value("-nativeCanvas");

        static bool Forced => Mode == "probe";

        /// <summary>
        /// The key ends with '|', so the saved index is parsed from the text that follows it.
        /// </summary>
        static string SavedFor => string.Format("{0}|{1}|{2}|", Application.buildGUID, SystemInfo.graphicsDeviceName, FixedCanvas.Width);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            if (!Application.isPlaying || QualityTier.Mobile || QualityTier.IntegratedDesktop) return;
            if (Mode == "on")
            {
                Vector2Int[] sizes = Sizes;
                // "on" uses the largest size, 3840×2160, without measuring anything.
                FixedCanvas.DefaultRenderSize = sizes[sizes.Length - 1];
                FixedCanvas.RenderChoice = "-nativeCanvas on";
                Debug.Log("Render size: the canvas's own pixels (-nativeCanvas on).");
                return;
            }
            if (Mode == "off")
            {
                FixedCanvas.RenderChoice = "-nativeCanvas off";
                return;
            }
            if (LaunchArguments.Value("-renderSize") != null)
            {
                FixedCanvas.RenderChoice = "-renderSize";
                return;
            }
            // Unless -nativeCanvas probe forces it, no probe runs in batch mode, when automatic
            // quality is off, or during benchmark, flythrough, self-test or screenshot runs.
            if (!Forced && (Application.isBatchMode || !AutoQuality.Enabled || PlayerBenchmark.Requested
                || Flythrough.Requested || PlayerSelfTest.Requested || WindowScreenshot.Requested)) return;
            GameObject host = new GameObject("Render size probe") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(host);
            host.AddComponent<RenderSizeProbe>();
        }

        /// <summary>The size to try next: one down when the GPU time is over the limit (with some slack
        /// once the climb is over), one up while climbing well below it, otherwise the same.</summary>
        public static int Next(int index, int top, float gpuMs, bool climbing, float limitMs)
        {
            // Worked example with limit 10.5, index 1 and top 2: climbing at 7.0 ms gives 2, at
            // 9.0 ms gives 1, and at 11.0 ms gives 0. After the climb, 11.0 ms keeps 1 and 12.5 ms
            // gives 0. At index 0, Max keeps the result at 0.
            if (gpuMs > limitMs * (climbing ? 1f : VerifySlack)) return Mathf.Max(index - 1, 0);
            if (climbing && index < top && gpuMs <= limitMs * ClimbBelow) return index + 1;
            return index;
        }

        void Update()
        {
            // Finish(null) ends the probe without saving anything when the canvas is inactive or
            // not wider than the smallest size.
            if (!FixedCanvas.Active || FixedCanvas.Width <= Sizes[0].x) { Finish(null); return; }
            // For a canvas 3200 wide, 2560 and 3072 fit and 3840 does not, so top becomes 1.
            if (top == 0)
            {
                // The largest size that FITS the canvas, not the number of sizes.
                for (int i = 0; i < Sizes.Length; i++)
                {
                    if (Sizes[i].x > FixedCanvas.Width) break;
                    top = i;
                }
                // A forced probe ignores the saved note and always measures from the smallest
                // size.
                string note = Forced ? "" : DevicePrefs.GetString(PrefsKey, "");
                if (note.StartsWith(SavedFor, StringComparison.Ordinal)
                    && int.TryParse(note.Substring(SavedFor.Length), out int remembered))
                {
                    // A size remembered for this build, device and width goes straight to where it
                    // stood, without climbing again.
                    climbing = false;
                    // A saved 0 leaves index at 0 without calling Use, and a larger saved value is
                    // clamped to top.
                    if (remembered > 0) Use(Mathf.Min(remembered, top), "saved choice");
                }
                FixedCanvas.RenderChoice = "probe: measuring";
            }
            // Going through Finish with a reason still saves any sizes measured so far.
            if (RenderSizeSetting.Fraction < 0.999f) { Finish("Settings › Render size is below 100 %"); return; }
            // Work that is not this world has to be gone before anything here is measured: the loading
            // screen, and a frame rate cap.
            if (LoadingStatus.Step != null || FramePacing.Throttled) { count = 0; settleUntil = Time.unscaledTime + SettleSeconds; return; }
            if (Time.unscaledTime < settleUntil) return;
            if (pending >= 0)
            {
                // The new size is applied outside the timed frames, once automatic quality allows it.
                string instead = "-nativeCanvas probe";
                // Until AutoQuality.Unseen returns true, the change stays pending and is retried
                // on the next frame; a forced probe applies it at once.
                if (!Forced && !AutoQuality.Unseen(out instead)) return;
                Use(pending, instead);
                pending = -1;
                return;
            }
            if (skip > 0) { skip--; return; }
            FrameTimingManager.CaptureFrameTimings();
            // Frames with no timing or no GPU time are not counted toward the window.
            if (FrameTimingManager.GetLatestTimings(1, timings) == 0) return;
            if (timings[0].gpuFrameTime <= 0) return;
            if (count == 0) intervalSum = 0f;
            gpu[count++] = (float)timings[0].gpuFrameTime;           // milliseconds
            // Wall-clock frame intervals are summed in milliseconds so that their mean can be
            // passed to GpuWork.Cap.
            intervalSum += Time.unscaledDeltaTime * 1000f;
            if (count < Window) return;

            float[] sorted = (float[])gpu.Clone();
            Array.Sort(sorted);
            float ms = GpuWork.Cap(sorted[Window / 2], intervalSum / Window);
            count = 0;
            // A lowered quality level holding at the smallest size stays there.
            if (AutoQuality.Level > 0 && index == 0) return;

            // The fixed limit, scaled by automatic quality's budget; at a lowered level the reading
            // counts as at least twice the limit.
            float limit = LimitMs * AutoQuality.Budget;
            // At a lowered level, a 6 ms median with a 10.5 ms limit counts as 21 ms, which
            // exceeds even the 12.075 ms slack, so the probe always steps down.
            float fastest = AutoQuality.Level > 0 ? Mathf.Max(ms, limit * 2f) : ms;
            // Each entry reads like "3072×1728 8.2 ms" and goes into RenderChoice and the log.
            tried += (tried.Length > 0 ? ", " : "") + string.Format("{0}×{1} {2:0.0} ms", Sizes[index].x, Sizes[index].y, ms);
            int next = Next(index, top, fastest, climbing, limit);
            // An unchanged index means this size holds, and Finish saves it.
            if (next == index)
            {
                Finish(string.Format("GPU work median {0:0.0} ms, limit {1:0.0} ms", ms, limit));
                return;
            }
            // Once a size had to be given up, the climb is over.
            if (next < index) climbing = false;
            // The step is applied by Use on a later frame, after the settle and automatic-quality
            // checks.
            pending = next;
        }

        void Use(int size, string why)
        {
            index = size;
            FixedCanvas.DefaultRenderSize = Sizes[index];
            // Apply rescales the canvas from the new default size by the effective fraction.
            RenderSizeSetting.Apply();
            count = 0;
            // Resetting count and skipping 20 frames keeps frames rendered around the size change
            // out of the next window.
            skip = SkipAfterChange;
            Debug.Log($"Render size probe: world at {Sizes[index].x}×{Sizes[index].y} ({why}).");
        }

        /// <summary>Automatic quality turned a settings step DOWN: the next start uses one size smaller
        /// than the one this probe settled on.</summary>
        public static void QualitySteppedDown()
        {
            // Nothing is saved when the probe settled at the smallest size or has not settled
            // during this run.
            if (settledAbove <= 0) return;
            // The lowered index is stored under the same build, device and width key, so the next
            // start begins there without climbing.
            DevicePrefs.SetString(PrefsKey, SavedFor + (settledAbove - 1));
            DevicePrefs.Save();
            Debug.Log($"Render size probe: automatic quality turned a setting down at {Sizes[settledAbove].x}×{Sizes[settledAbove].y}; the next start uses {Sizes[settledAbove - 1].x}×{Sizes[settledAbove - 1].y}.");
            // Clearing it means a second step-down in the same run does not lower the saved size
            // again.
            settledAbove = 0;
        }

        void Finish(string reason)
        {
            if (reason != null)
            {
                Vector2Int final = FixedCanvas.UsualRenderSize;
                FixedCanvas.RenderChoice = tried.Length > 0 ? $"probe: {final.x} × {final.y} ({tried})" : "probe did not run (" + reason + ")";
                Debug.Log($"Render size probe: chose {final.x}×{final.y}: {reason}. Measured: {(tried.Length > 0 ? tried : "nothing")}.");
                // A forced probe, or one that measured nothing, leaves the saved note untouched.
                if (!Forced && tried.Length > 0)
                {
                    DevicePrefs.SetString(PrefsKey, SavedFor + index);
                    DevicePrefs.Save();
                    settledAbove = index;
                }
            }
            // Destroying the host ends the per-frame Update for good.
            Destroy(gameObject);
        }
    }
}
