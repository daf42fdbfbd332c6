/*
 * The photographic look a run asks for with -cameraLook key=value,...: focus (metres, 0 for none),
 * aperture (f-number), motionblur (0-1) and meter (1: the capture meters the scene itself). It is
 * read once. While it is Active, SiteLighting drops bloom and vignette and sets depth of field and
 * motion blur from Current. Snap restarts the look; it is Settled once a frame has rendered since.
 */
using System.Globalization;
using UnityEngine;

namespace Torlavex.CameraControl
{
    public static class CameraLook
    {
        public struct Settings
        {
            public float Focus, Aperture, MotionBlur;
        }

        public static readonly Settings Current = Launch(out active, out metersScene);
        static readonly bool active, metersScene;
        static int snapFrame = -1;

        /// <summary>Whether a look was asked for at launch.</summary>
        public static bool Active => active;
        /// <summary>Whether the scene is metered by the capture rather than by the game's own exposure.</summary>
        public static bool MetersScene => metersScene;
        /// <summary>True once a frame has rendered since the last <see cref="Snap"/>.</summary>
        public static bool Settled => Time.frameCount > snapFrame + 1;

        public static void Snap() => snapFrame = Time.frameCount;

        static Settings Launch(out bool asked, out bool meters)
        {
            var settings = new Settings { Aperture = 5.6f };
            meters = false;
            string look = LaunchArguments.Value("-cameraLook");
            asked = !string.IsNullOrEmpty(look);
            if (!asked) return settings;
            foreach (string pair in look.Split(','))
            {
                string[] kv = pair.Split('=');
                if (kv.Length != 2 || !float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                {
                    Debug.LogError("-cameraLook " + pair + ": use key=value with a key of focus, aperture, motionblur, meter.");
                    continue;
                }
                switch (kv[0].Trim().ToLowerInvariant())
                {
                    case "focus": settings.Focus = value; break;
                    case "aperture": settings.Aperture = value; break;
                    case "motionblur": settings.MotionBlur = Mathf.Clamp01(value); break;
                    case "meter": meters = value > 0f; break;
                    default: Debug.LogError("-cameraLook " + pair + ": unknown key."); break;
                }
            }
            return settings;
        }
    }
}
