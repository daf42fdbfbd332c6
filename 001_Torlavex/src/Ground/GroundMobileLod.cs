/*
 * Decides whether the lighter ground-detail mode is on and what detail reach applies, caching both
 * on first read, then writes them to global shader vectors. Changing On re-applies the shader
 * values and invalidates the ground clipmap.
 */
using System.Globalization;
using UnityEngine;
using Torlavex;

namespace Torlavex.Ground
{
    public static class GroundMobileLod
    {
        public static readonly Vector2 DesktopDetailReach = new Vector2(70f, 260f);
        public static readonly Vector2 MobileDetailReach = new Vector2(60f, 180f);

        static bool?    on;
        static Vector2? reach;

        public static bool On
        {
            get
            {
                // Any value other than on or off, or no argument at all, falls back to
                // QualityTier.Mobile; the result is cached, so the argument is read only once.
                on = on ?? (LaunchArguments.Value("-groundMobileLod")?.ToLowerInvariant() switch
                {
                    "on"  => true,
                    "off" => false,
                    _     => QualityTier.Mobile,
                });
                return on.Value;
            }
            set
            {
                // Assigning the current value returns early, with no shader update or clipmap
                // invalidation.
                if (On == value) return;
                on = value;
                Apply();
                GroundClipmap.Invalidate();
            }
        }

        public static Vector2 Reach
        {
            get
            {
                // Invalid text makes ParseReach return null, so the mobile default is used, e.g.
                // "200,50" fails FAR above NEAR.
                reach = reach ?? ParseReach(LaunchArguments.Value("-groundDetailReach")) ?? MobileDetailReach;
                return reach.Value;
            }
        }

        public static Vector2? ParseReach(string text)
        {
            var words = text?.Split(',');
            // Null text or a count other than two, such as "60,180,5", returns null without
            // logging.
            if (words == null || words.Length != 2) return null;
            if (float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var near)
             && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var far)
             && near >= 0f && far > near)
                return new Vector2(near, far);
            Debug.LogError($"-groundDetailReach {text}: give NEAR,FAR in metres, FAR above NEAR. "
                         + $"The ground takes {MobileDetailReach.x:0},{MobileDetailReach.y:0}.");
            return null;
        }

        public static void Apply()
        {
            var on = On;
            // When the mode is off, the desktop reach is used and any reach argument is ignored.
            var r  = on ? Reach : DesktopDetailReach;
            Shader.SetGlobalVector(ReachId, new Vector4(r.x, r.y, 0f, 0f));
            Shader.SetGlobalVector(LodId, new Vector4(on ? 1f : 0f, 0f, 0f, 0f));
        }

        static readonly int ReachId = Shader.PropertyToID("_GroundDetailReach");
        static readonly int LodId   = Shader.PropertyToID("_GroundMobileLod");
    }
}
