/*
 * Runs a hidden component that survives scene loads and reads free physical memory and the game's
 * footprint every two seconds. When the footprint crosses the tier's aim in either direction, the
 * near levels' budget scales to a quarter or back to full. When free memory falls below the low
 * line, idle near levels and kept cells are released, garbage is collected and the player is told,
 * at most once every five minutes. Free memory is readable only on Windows; -memoryWatchLowAt
 * fakes a low reading for testing, and that also lets the watch install on non-Windows desktops.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Vegetation;
using UnityEngine;

namespace Torlavex
{
    /// <summary>Watches how much RAM the machine has free while the game runs: trims the near levels
    /// and kept cells when it runs low, and scales the near levels' budget while the game is over
    /// its tier's aim.</summary>
    public sealed class MemoryWatch : MonoBehaviour
    {
        /// <summary>The low line never goes under this many MB.</summary>
        public const int LowFreeMB = 1024;

        /// <summary>
        /// Count of low-memory trims this run.
        /// </summary>
        public static int Trims { get; private set; }

        const float IntervalSeconds = 2;
        /// <summary>
        /// Minimum seconds between two player notices; trims themselves are not limited by it.
        /// </summary>
        const float NoticeAgainSeconds = 300;

        /// <summary>-memoryWatchLowAt: from this many seconds on, free memory reads as just under the
        /// low line, for testing; -1 when not given.</summary>
        static readonly float LowAt = float.TryParse(LaunchArguments.Value("-memoryWatchLowAt"), NumberStyles.Float, CultureInfo.InvariantCulture, out var lowAt) && lowAt >= 0 ? lowAt : -1;

        /// <summary>
        /// Real time of the next check.
        /// </summary>
        float next;
        /// <summary>
        /// Whether the last check was low; a trim fires only on the change from not low to low.
        /// </summary>
        bool low;
        /// <summary>
        /// Whether the budget is scaled down now, so the log and BudgetScale change only on a
        /// crossing.
        /// </summary>
        bool overAim;
        /// <summary>
        /// Starts 300 s in the past, so the first trim notifies the player at once.
        /// </summary>
        float noticedAt = -NoticeAgainSeconds;

        /// <summary>How many MB Windows reports free right now, and how many it has; -1 both
        /// where it is not readable (every platform but Windows), unless a low test is set.</summary>
        public static (long Free, long Total) Physical()
        {
            // Test mode: before LowAt it reports real free memory, or all of total when that is
            // unreadable. From LowAt on it reports one MB under the line, never below 0; on 16384
            // MB the line is 1310, so it reports 1309.
            if (LowAt >= 0)
            {
                var (real, reported) = WindowsPhysical();
                // Falls back to Unity's system memory figure when Windows gives none.
                long total = reported > 0 ? reported : SystemInfo.systemMemorySize;
                return (Time.realtimeSinceStartup >= LowAt ? Math.Max(0, LowLine(total) - 1) : real >= 0 ? real : total, total);
            }
            return WindowsPhysical();
        }

        static (long, long) WindowsPhysical()
        {
            // Other platforms report -1, which Low treats as never low.
            if (Application.platform != RuntimePlatform.WindowsPlayer) return (-1, -1);
            try
            {
                // The call requires length to hold the structure's size before it is made.
                var status = new MemoryStatus { length = (uint)Marshal.SizeOf<MemoryStatus>() };
                // Shifting the byte counts by 20 gives whole MB, rounded down.
                return GlobalMemoryStatusEx(ref status) ? ((long)status.availablePhysical >> 20, (long)status.totalPhysical >> 20) : (-1, -1);
            }
            catch (Exception) { return (-1, -1); }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

        /// <summary>
        /// Field order and widths mirror MEMORYSTATUSEX, and sequential layout keeps them in that
        /// order for the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MemoryStatus
        {
            public uint length, memoryLoad;
            public ulong totalPhysical, availablePhysical, totalPageFile, availablePageFile, totalVirtual, availableVirtual, availableExtendedVirtual;
        }

        /// <summary>Less than the line free. The line is -memoryWatchLowMB if given, else 8% of what
        /// the machine has, and never under <see cref="LowFreeMB"/>.</summary>
        public static bool Low(long freeMB, long totalMB) => freeMB >= 0 && freeMB < LowLine(totalMB);

        public static long LowLine(long totalMB)
        {
            static long Open(string name) { var given = LaunchArguments.Value(name); return long.TryParse(given, out var mb) && mb > 0 ? mb : -1; }
            // A positive -memoryWatchLowMB wins. Otherwise the line is 8% of total in integer MB,
            // raised to LowFreeMB: 32768 gives 2621, while 8192 gives 655 and so 1024.
            return Open("-memoryWatchLowMB") is var configured && configured > 0 ? configured : Math.Max(LowFreeMB, totalMB * 8 / 100);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Only in built players, on Windows or in a desktop low test, and not when
            // -memoryWatch is off.
            if (!Application.isPlaying || Application.isEditor) return;
            if (Application.platform != RuntimePlatform.WindowsPlayer && (LowAt < 0 || Application.isMobilePlatform)) return;
            if (LaunchArguments.Value("-memoryWatch") == "off") return;
            // Hidden and kept across scene loads, so one watch lasts the whole run.
            var host = new GameObject("Memory watch") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(host);
            host.AddComponent<MemoryWatch>();
            var (free, total) = Physical();
            Debug.Log($"Memory watch: {free} MB free of {total} MB; trims below {LowLine(total)} MB free, tier {MemoryTier.Current} aims at {MemoryTier.TargetMB} MB" +
                (LowAt >= 0 ? $"; test: low from {LowAt:0.#} s." : "."));
        }

        void Update()
        {
            // Timed on real time, so a zero time scale does not stop the checks.
            if (Time.realtimeSinceStartup < next) return;
            next = Time.realtimeSinceStartup + IntervalSeconds;
            var (free, total) = Physical();
            long footprintMB = MemoryReport.Footprint() >> 20;
            int aim = MemoryTier.TargetMB;
            bool above = aim > 0 && footprintMB > aim;
            // Acts only when the footprint crosses the aim; an aim of zero never counts as above.
            if (above != overAim)
            {
                overAim = above;
                NearLevels.BudgetScale = above ? 0.25f : 1f;
                Debug.Log($"Memory watch: the game uses {footprintMB} MB, {(above ? "above" : "back under")} the {aim} MB aim; near levels keep {(above ? "a quarter of" : "all of")} their budget.");
            }
            bool isLow = Low(free, total);
            // Trims once per dip: staying low does nothing more until free memory climbs back over
            // the line.
            if (isLow && !low) Trim(free, total, footprintMB);
            low = isLow;
        }

        /// <summary>Lets go of idle near levels and kept cells and collects; returns the bytes the near levels gave back.</summary>
        public static long Release()
        {
            // Only the near levels' bytes are measured; what forgetting cells and collecting free
            // is not in the result.
            long before = NearLevels.LoadedBytes;
            NearLevels.LetGoIdle();
            WorldCells.ForgetKept();
            GC.Collect();
            return before - NearLevels.LoadedBytes;
        }

        void Trim(long free, long total, long footprintMB)
        {
            Trims++;
            var released = Release();
            Debug.LogWarning($"Memory watch: only {free} MB of {total} MB free (the game uses {footprintMB} MB). Released near levels "
                + $"({released >> 20} MB) and kept hexes.");
            // The warning is logged on every trim, but the player hears at most once per
            // NoticeAgainSeconds.
            if (Time.realtimeSinceStartup - noticedAt < NoticeAgainSeconds) return;
            noticedAt = Time.realtimeSinceStartup;
            FindAnyObjectByType<SiteController>()?.ReportProblem($"This computer is low on memory ({free} MB free). The game released what it could. Close other apps if it slows down.");
        }
    }
}
