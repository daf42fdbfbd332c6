/*
 * Picks a memory tier once per run. The -memoryTier argument decides it when it names a tier;
 * otherwise the choice rests on whether the platform is mobile, how much system memory it reports,
 * and whether its GPU shares that memory. Choose and the GPU tests are pure, so they can be tried
 * with any figures, while Current feeds Choose the live device values and caches the answer.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Torlavex
{
    /// <summary>Which machine class this run is dressed for. The tier is fixed by the command line (-memoryTier
    /// lite, 4gb, 6gb, phone, 16gb or full) or by the system memory and GPU the device reports.</summary>
    public static class MemoryTier
    {
        public enum Tier
        {
            Lite = 0,
            Phone6GB = 1,
            Phone = 2,
            Desktop16GB = 3,
            Full = 4,
        }
        /// <summary>
        /// Null until Current is first read; after that Choose is never called again, so an unknown
        /// argument is logged only once.
        /// </summary>
        static Tier? current;
        public static Tier Current => current ?? (current = Choose(
            LaunchArguments.Value("-memoryTier"), Application.isMobilePlatform, SystemInfo.systemMemorySize,
            SystemInfo.graphicsMemorySize, SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsDeviceName)).Value;

        /// <summary>The tier, as a pure function of the launch argument and the device's figures.</summary>
        public static Tier Choose(string argument, bool mobilePlatform, int systemMemoryMB,
            int graphicsMemoryMB = 0, string gpuVendor = null, string gpuName = null)
        {
            // Matching ignores case, so LITE works. A missing argument is null and falls through
            // to the device figures; an unknown one is logged and also falls through.
            switch (argument?.ToLowerInvariant())
            {
                case "lite": case "4gb": return Tier.Lite;
                case "6gb": return Tier.Phone6GB;
                case "phone": return Tier.Phone;
                case "16gb": return Tier.Desktop16GB;
                case "full": return Tier.Full;
                case null: break;
                default: Debug.LogError($"Memory tier: unknown -memoryTier {argument}. Use lite (or 4gb), 6gb, phone, 16gb or full. Using the device's tier."); break;
            }
            // Mobile: zero or negative memory, or more than 6656 MB, gives Phone; more than 4608
            // up to 6656 gives Phone6GB; 4608 or less gives Lite. So 4096 gives Lite, 6144 gives
            // Phone6GB and 8192 gives Phone.
            if (mobilePlatform) return systemMemoryMB <= 0 || systemMemoryMB > 4608 ? (systemMemoryMB <= 0 || systemMemoryMB > 6656 ? Tier.Phone : Tier.Phone6GB) : Tier.Lite;
            // Any desktop reporting 1 to 16896 MB is Desktop16GB whatever its GPU, for example
            // 16384.
            if (systemMemoryMB > 0 && systemMemoryMB <= 16896) return Tier.Desktop16GB;
            // Larger or unknown memory: an integrated GPU still gives Desktop16GB, else Full.
            // 32768 MB with 8192 MB of GPU memory and an RTX name gives Full.
            return IntegratedGpu(graphicsMemoryMB, gpuVendor, gpuName) ? Tier.Desktop16GB : Tier.Full;
        }

        /// <summary>Whether the GPU shares the system's memory: never for an Apple vendor, always for a
        /// known unified-memory device name, else when it reports at most 2048 MB of its own.</summary>
        public static bool IntegratedGpu(int graphicsMemoryMB, string vendor, string name = null)
        {
            if (vendor != null && vendor.ToLowerInvariant().Contains("apple")) return false;
            if (name != null && UnifiedMemoryName(name)) return true;
            // Zero or negative GPU memory is an unknown figure and does not count as integrated.
            return graphicsMemoryMB > 0 && graphicsMemoryMB <= 2048;
        }

        static readonly Regex Unified = new(
            @"radeon\(tm\) graphics|radeon graphics|radeon\s+\d{3}m\b|radeon.*vega|vega\s*\d+\s*graphics"
            + @"|uhd graphics|iris|intel\(r\) hd graphics|\bhd graphics \d|arc\(tm\) graphics$|adreno",
            RegexOptions.IgnoreCase);

        /// <summary>The same judgement from the device's name alone: discrete lines (RX, RTX, GTX, Quadro,
        /// Arc A and B cards) are excluded, integrated Radeon, Vega, Intel UHD, Iris, HD and Arc graphics and
        /// Adreno are unified.</summary>
        public static bool UnifiedMemoryName(string name)
        {
            // Trimmed so that the $ anchor after arc(tm) graphics also matches names with trailing
            // spaces.
            var device = name.Trim();
            // Discrete names are ruled out first, so a Radeon RX card fails here even though
            // radeon patterns would match below.
            if (Regex.IsMatch(device, @"\b(rx|rtx|gtx|quadro)\b|\barc\(tm\) [ab]\d", RegexOptions.IgnoreCase)) return false;
            return Unified.IsMatch(device);
        }

        /// <summary>Whether this is one of the lite or phone tiers.</summary>
        public static bool Phone => Current is Tier.Lite or Tier.Phone6GB or Tier.Phone;

        /// <summary>The memory footprint (MB) this tier aims at, from the delivery profile.</summary>
        public static int TargetMB => DeliveryProfile.Int("memory.aimMiB");

        /// <summary>
        /// Runs before the first scene loads, fixing the tier early and logging it with the device
        /// figures.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Announce()
        {
            if (!Application.isPlaying) return;
            Debug.Log($"Memory tier: {Current} ({SystemInfo.systemMemorySize} MB memory, {SystemInfo.graphicsMemorySize} MB GPU memory, {SystemInfo.graphicsDeviceVendor}" +
                (TargetMB > 0 ? $"; aims at a {TargetMB} MB footprint" : "") + ").");
            MemoryReport.LogCeiling("at start");
        }
    }
}
