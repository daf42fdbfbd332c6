/*
 * Before the first scene loads, sets the LeafUV texture mipmap limit group's own mip limit from
 * -leafUVMipLimit or the tier default. The group stays on the global limit when neither gives a
 * value or the group does not exist.
 */
using UnityEngine;

using Torlavex;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// The mip limit of the leaf uv maps' texture mipmap limit group: -leafUVMipLimit
    /// (0 to 4), else none dropped, and on the Lite tier the global limit applies.
    /// </summary>
    public static class LeafUVDetail
    {
        public const string Group = "LeafUV";

        /// <summary>
        /// Null on the Lite tier means no override, so that tier keeps the global limit; elsewhere
        /// 0 keeps every mip.
        /// </summary>
        public static int? DefaultLimit => QualityTier.Lite ? (int?)null : 0;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Apply()
        {
            // A parsable flag wins over the tier default and is clamped, so 7 becomes 4. An absent
            // or unparsable flag falls back to DefaultLimit.
            int? limit = int.TryParse(LaunchArguments.Value("-leafUVMipLimit"), out var parsed) ? Mathf.Clamp(parsed, 0, 4) : DefaultLimit;
            if (!limit.HasValue) return;
            if (!TextureMipmapLimitGroups.HasGroup(Group))
            {
                Debug.LogWarning("Leaf uv detail: no mipmap limit group LeafUV; the leaf uv maps follow the global mip limit.");
                return;
            }
            // OverrideGlobalLimit makes limitBias the group's own limit instead of an offset added
            // to the global one.
            QualitySettings.SetTextureMipmapLimitSettings(Group, new TextureMipmapLimitSettings
            {
                limitBiasMode = TextureMipmapLimitBiasMode.OverrideGlobalLimit,
                limitBias = limit.Value,
            });
            Debug.Log($"Leaf uv detail: {Group} drops {limit} mip level(s).");
        }
    }
}
