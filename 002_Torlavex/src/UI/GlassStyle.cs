/*
 * Holds the values that the glass buttons share: two on/off preferences with their root class
 * names, the dark side-line colour, White for the glyph level, and a picture brightener. Each
 * preference is resolved once on first read and cached; setting one overwrites the cache and then
 * tries to store the value. Lifted copies a sprite's or texture's pixels through a temporary
 * render texture, runs Lift over them, and caches the result by instance ID, so each source is
 * processed once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // Everything the glass buttons agree on which the stylesheet can not say, in one place rather than in every page that
    // has a glass button on it.
    //
    // Each preference arrives through three doors, in this order:
    //   the launch flag (-clearButtons, -seeThroughMenus), on unless it says off
    //   the setting's own value, kept in the device store so that a switch inside the app survives leaving it
    //   the default: clear buttons off, see-through menus on
    public static class GlassStyle
    {
        public const string RootClass = "clear-buttons";
        public const string PreferenceKey = "Torlavex.Dev.clearButtonsOptIn";
        /// <summary>
        /// Null until first read or set, so the flag and store are looked at only once per run.
        /// </summary>
        static bool? preference;
        public const string MenusRootClass = "see-through-menus";
        public const string MenusPreferenceKey = "Torlavex.Dev.seeThroughMenusOn";
        static bool? menus;
        public const string LiftedSuffix = "-lifted";
        public const float LiftGamma = 0.75f;
        public const float LiftSaturation = 1.15f;
        static byte[] liftCurve;
        public static readonly Color SideLine = new Color(0, 0, 0, 0.5f);//The dark line under every glyph.
        /// <summary>
        /// Keyed by the sprite's instance ID when there is one, otherwise by the texture's.
        /// </summary>
        static readonly Dictionary<int, Texture2D> lifted = new Dictionary<int, Texture2D>();

        public static bool Preference
        {
            get
            {
                if (preference.HasValue) return preference.Value;
                string flag = LaunchArguments.Value("-clearButtons");
                if (flag != null)
                {
                    // Any flag value other than "off" turns it on; the value is cached, so a later
                    // set still overrides it for the run.
                    preference = flag != "off";
                    return preference.Value;
                }
                // A store that throws on read falls back to the default, off, and that default is
                // cached too.
                try { preference = DevicePrefs.GetInt(PreferenceKey, 0) != 0; }
                catch (Exception) { preference = false; }
                return preference.Value;
            }
            set
            {
                preference = value;
                //A device store that cannot be written keeps the choice for this run only.
                try
                {
                    DevicePrefs.SetInt(PreferenceKey, value ? 1 : 0);
                    DevicePrefs.Save();
                }
                catch (Exception) { }
            }
        }

        public static bool Menus
        {
            get
            {
                if (menus.HasValue) return menus.Value;
                string flag = LaunchArguments.Value("-seeThroughMenus");
                if (flag != null)
                {
                    menus = flag != "off";
                    return menus.Value;
                }
                // The stored default is 1, so see-through menus are on unless a 0 was saved.
                try { menus = DevicePrefs.GetInt(MenusPreferenceKey, 1) != 0; }
                catch (Exception) { menus = true; }
                return menus.Value;
            }
            set
            {
                // As with Preference, the cache is written first, so a store that fails still
                // keeps the choice for this run.
                menus = value;
                try
                {
                    DevicePrefs.SetInt(MenusPreferenceKey, value ? 1 : 0);
                    DevicePrefs.Save();
                }
                catch (Exception) { }
            }
        }

        public static Color White(float level)
        {
            // A grey at the given level with full alpha; a Target of 0.81 gives (0.81, 0.81, 0.81,
            // 1).
            return new Color(level, level, level, 1);
        }

        //A readable copy of a background picture, brightened by Lift, made once per sprite or texture and kept.
        public static Texture2D Lifted(StyleBackground picture)
        {
            Background background = picture.value;
            Sprite sprite = background.sprite;
            Texture2D source = sprite != null ? sprite.texture : background.texture;
            if (source == null) return null;
            int key = sprite != null ? sprite.GetInstanceID() : source.GetInstanceID();
            // Unity's null test is false for a destroyed texture, so a cached copy that was
            // destroyed is rebuilt instead of returned.
            if (lifted.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            // A sprite on an atlas gives only its own rectangle; a plain texture gives the whole
            // image.
            Rect rect = sprite != null ? sprite.textureRect : new Rect(0, 0, source.width, source.height);
            // A sprite rectangle that rounds to zero still yields a 1 by 1 texture.
            int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            // The copy has the full source size so that the sprite rectangle's coordinates still
            // point at the same pixels.
            RenderTexture copy = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture active = RenderTexture.active;
            Texture2D result;
            try
            {
                // Copying on the GPU into a render texture lets ReadPixels fetch pixels from the
                // active render texture even when the source itself cannot be read on the CPU.
                Graphics.Blit(source, copy);
                RenderTexture.active = copy;
                result = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = source.name + LiftedSuffix, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                result.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0, false);
                Color32[] pixels = result.GetPixels32();
                Lift(pixels);
                result.SetPixels32(pixels);
                result.Apply(false, true);
            }
            finally
            {
                // The caller's active render texture is put back and the temporary released, even
                // if reading throws.
                RenderTexture.active = active;
                RenderTexture.ReleaseTemporary(copy);
            }
            lifted[key] = result;
            return result;
        }

        //Brightens every pixel that is not clear through a gamma curve, then pushes its colour away from its luma.
        public static void Lift(Color32[] pixels)
        {
            if (liftCurve == null)
            {
                // The 256-entry curve is built on first use; 0 and 255 stay put, 64 becomes 90 and
                // 128 becomes 152.
                liftCurve = new byte[256];
                for (int i = 0; i < 256; i++) liftCurve[i] = (byte)Mathf.RoundToInt(255 * Mathf.Pow(i / 255f, LiftGamma));
            }
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                // Fully clear pixels keep their colour; alpha is never changed.
                if (c.a == 0) continue;
                float r = liftCurve[c.r];
                float g = liftCurve[c.g];
                float b = liftCurve[c.b];
                // Luma is taken from the brightened values with Rec. 709 weights, and each channel
                // is then pushed 15 percent further from it.
                float luma = 0.2126f * r + 0.7152f * g + 0.0722f * b;
                // For example, curved values (200, 100, 100) give a luma of about 121.3, so red
                // becomes 211 and green and blue 96, since the byte cast drops the fraction.
                c.r = (byte)Mathf.Clamp(luma + (r - luma) * LiftSaturation, 0, 255);
                c.g = (byte)Mathf.Clamp(luma + (g - luma) * LiftSaturation, 0, 255);
                c.b = (byte)Mathf.Clamp(luma + (b - luma) * LiftSaturation, 0, 255);
                pixels[i] = c;
            }
        }
    }
}
