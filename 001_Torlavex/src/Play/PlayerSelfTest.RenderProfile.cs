/*
 * Measures rendering cost as a coroutine: it waits out warm-up frames, then opens two render
 * profiler recorders and samples every frame for twenty real-time seconds before logging averages.
 * Timing averages count only frames that reported timing data, while draw and triangle averages
 * count every sampled frame.
 */
using System.Collections;
using Unity.Profiling;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // Waits out the warm-up frames, then samples 20 s of frame
        // timings, draw calls and triangles and logs their averages.
        internal static IEnumerator Profile(string label)
        {
            yield return Frames(RibbonPerfCount);
            // Recorders start only after the warm-up, so those frames never enter the sums; both
            // are disposed once the log line is written.
            using (var draws = ProfilerRecorder.StartNew(
                ProfilerCategory.Render, "Draw Calls Count", 1,
                ProfilerRecorderOptions.WrapAroundWhenCapacityReached |
                ProfilerRecorderOptions.SumAllSamplesInFrame))
            using (var tris = ProfilerRecorder.StartNew(
                ProfilerCategory.Render, "Triangles Count", 1,
                ProfilerRecorderOptions.WrapAroundWhenCapacityReached |
                ProfilerRecorderOptions.SumAllSamplesInFrame))
            {
                var timings = new FrameTiming[1];
                var frames = 0;
                var timed = 0;
                var main = 0d;
                var gpu = 0d;
                long drawSum = 0, triSum = 0;
                // Real time is used, so the window stays twenty seconds whatever Time.timeScale
                // is.
                var end = Time.realtimeSinceStartup + 20f;
                while (Time.realtimeSinceStartup < end)
                {
                    yield return null;
                    frames++;
                    drawSum += draws.LastValue;
                    triSum += tris.LastValue;
                    // cpuMainThreadFrameTime > 0 is the "frame timing
                    // available" signal (Unity's contract for this API).
                    if (FrameTimingManager.GetLatestTimings(1, timings) > 0 &&
                        timings[0].cpuMainThreadFrameTime > 0)
                    {
                        timed++;
                        main += timings[0].cpuMainThreadFrameTime;
                        gpu += timings[0].gpuFrameTime;
                    }
                }
                // Max(1, ...) keeps a zero count from dividing by zero; draw and triangle averages
                // use integer division, so 1005 draws over 10 frames logs 100.
                UnityEngine.Debug.Log($"SelfTest: orchid cost {label}: {frames} frames, " +
                    $"main thread {main / Mathf.Max(1, timed):0.00} ms, " +
                    $"GPU {gpu / Mathf.Max(1, timed):0.00} ms, " +
                    $"{drawSum / Mathf.Max(1, frames)} draw calls, " +
                    $"{triSum / Mathf.Max(1, frames)} triangles");
            }
        }
    }
}
