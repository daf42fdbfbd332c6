/*
 * Hosts one hidden, persistent component on a Metal Mac player outside the editor and batch mode,
 * and reads cumulative counters by index: 0 buffers watched, 1 finished, 2 failed, 3 the last
 * error's code. Each Update issues the render event when one was obtained, and every two seconds
 * compares the counters with those saved at the last window to report a pass or failure to
 * DrawCheck. Summary gives totals since launch and serves as DrawCheck's detail. Count returns -1
 * when there is no instance or the call throws.
 */
using System;
using System.Text;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Play
{
    // Counts the Metal command buffers a Mac player watches and those that fail, reports the share that failed every two seconds
    // to the draw check, and adds a summary to its detail. `-metalWatch off` turns it off.
    public sealed class MetalWatch : MonoBehaviour
    {
        /// <summary>
        /// Length of each reporting window, in real seconds.
        /// </summary>
        public const float WindowSeconds = 2;
        /// <summary>
        /// A window fails when at least half its finished buffers failed: 30 of 60 fails, 29 of 60
        /// passes.
        /// </summary>
        public const float FailedShare = 0.5f;
        /// <summary>
        /// Cleared when Start fails or the component is destroyed, which makes Summary null and
        /// every Count -1.
        /// </summary>
        static MetalWatch instance;

        long windowWatched, windowFinished, windowFailed;
        bool ready;
        IntPtr renderEvent;
        long loggedFailed;
        float nextLog;

        public static long Watched => Count(0);
        public static long Failed => Count(2);

        public static string Summary
        {
            get
            {
                if (instance == null)
                {
                    return null;
                }
                long watched = Count(0);
                long failed = Count(2);
                // "N0" groups digits by the current culture.
                return failed > 0
                    ? "Metal: " + failed.ToString("N0") + " of " + watched.ToString("N0") + " command buffers failed since launch, last: "
                        + LastError() + " (code " + Count(3) + ")"
                    : "Metal: no failed command buffer of " + watched.ToString("N0");
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Runs only in a built Mac player that is not in batch mode and draws with Metal.
            if (Application.isEditor || Application.isBatchMode || Application.platform != RuntimePlatform.OSXPlayer)
            {
                return;
            }
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Metal)
            {
                return;
            }
            // Only the exact value "off" turns the watch off.
            if (LaunchArguments.Value("-metalWatch") == "off")
            {
                Debug.Log("Metal watch: off (-metalWatch off).");
                return;
            }
            // Hidden from the hierarchy and kept across scene loads, so the counters are watched
            // for the whole launch.
            var host = new GameObject("Metal watch") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(host);
            instance = host.AddComponent<MetalWatch>();
            // DrawCheck reads Summary through this delegate, so the detail shows the counters at
            // the time it is read.
            DrawCheck.Detail = () => Summary;
        }

        void Start()
        {
            // Any exception from the native calls turns the component off here rather than
            // recurring every frame.
            try
            {
                renderEvent = Event();
                ready = Ready() == 1;
                Debug.Log(ready
                    ? "Metal watch: on, a completed handler on one command buffer a frame."
                    : "Metal watch: the plugin has no Metal interface (Unity did not call UnityPluginLoad); the count stays 0.");
            }
            catch (Exception failure)
            {
                Debug.LogWarning("Metal watch: off, the animals' plugin cannot be called (" + failure.GetType().Name
                    + ": " + failure.Message + ").");
                enabled = false;
                instance = null;
            }
        }

        void Update()
        {
            // The event is sent once an Update, so at most one render-thread event a frame.
            if (renderEvent != IntPtr.Zero)
            {
                GL.IssuePluginEvent(renderEvent, 0);
            }
            float now = Time.realtimeSinceStartup;
            if (now < nextLog)
            {
                return;
            }
            // The first Update only records the baselines and schedules the first window, so
            // counts from before it do not land in the first report.
            if (nextLog == 0)
            {
                nextLog = now + WindowSeconds;
                windowWatched = Count(0);
                windowFinished = Count(1);
                windowFailed = Count(2);
                return;
            }
            nextLog = now + WindowSeconds;
            // Readiness is retried at each window's end; until it reports 1, no window is
            // reported.
            if (!ready && !(ready = Ready() == 1))
            {
                return;
            }
            long watched = Count(0), finished = Count(1), failed = Count(2);
            long newBuffers = watched - windowWatched;
            long newFinished = finished - windowFinished;
            long newFailed = failed - windowFailed;
            // The watched baseline always advances, but the finished and failed baselines advance
            // only when new buffers were watched, so a window with none carries its finished and
            // failed counts into the next.
            windowWatched = watched;
            if (newBuffers <= 0)
            {
                return;
            }
            windowFinished = finished;
            windowFailed = failed;
            // Buffers watched with none finished counts as failing; 10 failed of 40 finished
            // passes, since 10 is below 20, and reads "10 of 40 command buffers failed in 2 s (25
            // %)".
            bool reproduced = newFinished <= 0 || newFailed >= FailedShare * newFinished;
            string text = newFinished <= 0 ? "no command buffer finished in " + WindowSeconds.ToString("0") + " s"
                : newFailed.ToString("0") + " of " + newFinished.ToString("0") + " command buffers failed in "
                    + WindowSeconds.ToString("0") + " s (" + (100.0 * newFailed / newFinished).ToString("0") + " %)";
            // Logged only when something failed; every window with new buffers is still reported
            // to DrawCheck.
            if (newFailed > 0)
            {
                Debug.Log("Metal watch: " + text + "; " + Summary + ".");
            }
            // DrawCheck is given false when the window failed and true when it passed, with the
            // window's text.
            DrawCheck.Report(!reproduced, text);
            loggedFailed = failed;
        }

        void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        static long Count(int which)
        {
            if (instance == null)
            {
                return -1;
            }
            try
            {
                return TFMetal_Count(which);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        static string LastError()
        {
            // The returned length is clamped to 0..256 before decoding, so the string never reads
            // past the buffer; bytes decode as UTF-8.
            var bytes = new byte[256];
            try
            {
                int length = TFMetal_LastError(bytes, bytes.Length);
                return Encoding.UTF8.GetString(bytes, 0, Mathf.Clamp(length, 0, bytes.Length));
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        static int Ready() => 0;
        static IntPtr Event() => IntPtr.Zero;
        static long TFMetal_Count(int which) => -1;
        static int TFMetal_LastError(byte[] buffer, int size) => 0;
    }
}
