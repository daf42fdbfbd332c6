/*
 * Chooses the delivery profile name from the device class and memory tier, loads the resolved
 * profile, and answers numeric lookups from it. Name feeds BaseFor and OverrideFor through Choose,
 * passing a check that the override's resource exists; Current resolves that name through
 * DeliveryProfiles. Both results are cached in static fields on first use, so later changes in
 * screen size or tier do not change the profile.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex
{
    /// <summary>The delivery profile that governs this run, chosen once: a base for the device
    /// class plus a memory-tier override when a file for that override exists.</summary>
    public static class DeliveryProfile
    {
        static string name;
        /// <summary>
        /// Number, Int and SwitchScales all read Current, so whichever of them runs first loads and
        /// resolves the profile.
        /// </summary>
        static JObject current;

        /// <summary>The profile in use, chosen from the quality tier, the form factor and the
        /// memory tier; an override is used only when its resource exists.</summary>
        public static string Name => name ??= Choose(QualityTier.Mobile, Tablet(), MemoryTier.Current,
            n => DeliveryProfiles.ReadResource(n) != null);

        /// <summary>The resolved profile, loaded once from the named resource.</summary>
        public static JObject Current => current ??= DeliveryProfiles.Resolve(Name, DeliveryProfiles.ReadResource);

        public static double Number(string path) => DeliveryProfiles.Number(Current, path);
        public static int Int(string path) => DeliveryProfiles.Int(Current, path);

        /// <summary>The profile's per-species distance scales, or null when it declares none.</summary>
        public static float[] SwitchScales(string species) => DeliveryProfiles.SwitchScales(Current, species);

        /// <summary>The base profile for this device class: "desktop", "ipad" or "phone-3d".
        /// Pure, so the selection rule can be tested without a device.</summary>
        public static string BaseFor(bool mobile, bool tablet) =>
            mobile ? (tablet ? "ipad" : "phone-3d") : "desktop";

        /// <summary>Maps a memory tier onto its override class: Lite→4gb, Phone6GB→6gb,
        /// Desktop16GB→16gb. Unknown→null: the device keeps its base profile.</summary>
        public static string OverrideFor(MemoryTier.Tier tier)
        {
            switch (tier)
            {
                case MemoryTier.Tier.Lite: return "4gb";
                case MemoryTier.Tier.Phone6GB: return "6gb";
                case MemoryTier.Tier.Desktop16GB: return "16gb";
                default: return null;
            }
        }

        /// <summary>The profile rule, pure: base for the device class, override from the memory
        /// tier, used only when its file exists - so no memory tier can ever name a missing file.</summary>
        public static string Choose(bool mobile, bool tablet, MemoryTier.Tier memory, Func<string, bool> exists)
        {
            var baseName = BaseFor(mobile, tablet);
            var over = OverrideFor(memory);
            // Example: a phone with Phone6GB tries phone-3d.6gb; if exists returns false for it,
            // phone-3d is returned. An Unknown tier never calls exists.
            return over != null && exists(baseName + "." + over) ? baseName + "." + over : baseName;
        }

        /// <summary>Whether this is a tablet. An explicit -formFactor phone|tablet wins; on iOS
        /// the hardware model decides (iPad vs iPhone); elsewhere a device whose shorter screen
        /// edge is at least 600 density-independent pixels is a tablet.</summary>
        public static bool Tablet()
        {
            // Any other value, or none, falls through to the platform checks.
            switch (LaunchArguments.Value("-formFactor"))
            {
                case "phone": return false;
                case "tablet": return true;
            }
            if (Application.platform == RuntimePlatform.IPhonePlayer)
                return SystemInfo.deviceModel.StartsWith("iPad", StringComparison.Ordinal);
            // Pixels per density-independent pixel, taking 160 dpi as one; an unknown dpi of 0
            // treats pixels as dp.
            var dpr = Screen.dpi > 0 ? Screen.dpi / 160f : 1f;
            // Example: 1600 by 2560 at 320 dpi gives 1600 / 2 = 800 dp, a tablet; 1080 by 2340 at
            // 480 dpi gives 360 dp, a phone.
            return Mathf.Min(Screen.width, Screen.height) / dpr >= 600f;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Announce()
        {
            // Reading Name and Current here fixes the profile for the process before the first
            // scene loads.
            if (!Application.isPlaying) return;
            // The fallback note appears only when the tier has an override but the chosen name
            // lacks its suffix, that is, its resource was not found.
            var over = OverrideFor(MemoryTier.Current);
            // Called out once, not silently: a missing tier file means the base applies.
            var falling = over != null && !Name.EndsWith("." + over, StringComparison.Ordinal)
                ? $" The memory tier {MemoryTier.Current} has no override {BaseFor(QualityTier.Mobile, Tablet())}.{over}, so the base applies."
                : "";
            Debug.Log($"Delivery profile: {Name} (quality tier {QualityTier.Current}, "
                + $"memory tier {MemoryTier.Current}, "
                + (QualityTier.Mobile ? (Tablet() ? "tablet" : "phone") : "desktop")
                + $").{falling} {DeliveryProfiles.Summary(Current)}.");
        }
    }
}
