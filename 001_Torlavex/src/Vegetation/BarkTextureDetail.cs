/*
 * Once before the first scene loads, sets the bias of the two bark mipmap limit groups in the
 * quality settings, so bark textures assigned to those groups load with fewer top mips. The levels
 * come from the delivery profile unless -barkMipLimit gives an integer, which moves both groups
 * together and keeps the profile's offset between them. Report later counts the bark textures
 * actually loaded and the current texture memory.
 */
using Torlavex.Play;
using UnityEngine;
using System;

namespace Torlavex.Vegetation
{
    // Bark texture detail: caps the bark textures' mip level through their mipmap limit groups, by the
    // delivery profile's mip drops or the -barkMipLimit launch argument.
    public static class BarkTextureDetail
    {
        public const string Group = "TreeBark";
        public const string Group4k = "TreeBark4k";
        // Textures up to 2048 px belong to the TreeBark group, larger ones to TreeBark4k.
        public static string GroupFor(int size) => size <= 2048 ? Group : Group4k;
        /// <summary>
        /// Both defaults are read from the delivery profile each time they are used.
        /// </summary>
        public static int DefaultLimit4k => DeliveryProfile.Int("textures.bark4kMipDrop");
        // Drawn size of a bark texture after its group's mip drop.
        public static int DrawnSize(int size, int drop, int drop4k) => Math.Max(1,
            size >> (size > 2048 ? drop4k : drop));
        public static int DefaultLimit => DeliveryProfile.Int("textures.barkMipDrop");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Apply()
        {
            // TryParse fails on a missing or non-integer argument, which keeps both profile levels
            // as they are.
            bool parsed = int.TryParse(LaunchArguments.Value("-barkMipLimit"), out int limit);
            int level = parsed ? Mathf.Clamp(limit, 0, 4) : DefaultLimit;
            // For example, profile drops of 1 and 2 with -barkMipLimit 3 give 3 and 3 + 2 - 1 = 4,
            // while -barkMipLimit 9 clamps to 4 and 5.
            int level4k = parsed ? Mathf.Clamp(level + DefaultLimit4k - DefaultLimit, 0, 5) : DefaultLimit4k;
            foreach (var (group, value) in new[] { (Group, level), (Group4k, level4k) })
            {
                // A missing group is skipped with a warning, and the other group is still set.
                if (!TextureMipmapLimitGroups.HasGroup(group))
                {
                    Debug.LogWarning($"Bark texture detail: no mipmap limit group {group}; its bark keeps full size.");
                    continue;
                }
                // OverrideGlobalLimit makes this bias replace the quality level's global texture
                // limit for the group instead of adding to it.
                QualitySettings.SetTextureMipmapLimitSettings(group,
                    new TextureMipmapLimitSettings { limitBiasMode = TextureMipmapLimitBiasMode.OverrideGlobalLimit, limitBias = value });
            }
            Debug.Log($"Bark texture detail: {SystemInfo.deviceModel}, {Group} drops {level} mip level(s), {Group4k} {level4k}.");
        }

        public static void Report()
        {
            int loaded = 0, limited = 0;
            // FindObjectsOfTypeAll returns every loaded Texture2D, including ones not used in a
            // scene, and bark textures are picked out by group name.
            foreach (var texture in Resources.FindObjectsOfTypeAll<Texture2D>())
            {
                if (texture.mipmapLimitGroup != Group && texture.mipmapLimitGroup != Group4k) continue;
                loaded++;
                if (texture.activeMipmapLimit > 0) limited++;
            }
            // The memory figures are divided by 1048576 to give mebibytes.
            Debug.Log($"Bark texture detail: {loaded} bark textures loaded, {limited} with a mip limit; " +
                      $"texture memory {Texture.currentTextureMemory / 1048576f:F0} MB (desired {Texture.desiredTextureMemory / 1048576f:F0} MB, total {Texture.totalTextureMemory / 1048576f:F0} MB).");
        }
    }
}
