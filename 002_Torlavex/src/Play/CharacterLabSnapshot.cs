/*
 * Holds the character lab's current character, camera, motion and environment settings and turns
 * them into two outputs: a JSON object for automation through ToMetadata and a one-line readable
 * summary through SummaryLine. The metadata carries only the ids for lighting, weather, wind and
 * ground, while the summary prints the separate label fields, and nothing here keeps an id and its
 * label in step.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>Runtime settings for the character/animation lab.</summary>
    public sealed class CharacterLabSnapshot
    {
        public string CharacterId = "";
        public int CharacterNumber;
        public string CharacterName = "";
        public string PackLine = "";
        public string Sex = "";
        public string HeadSource = "";
        public string BodySource = "";
        public bool UsesDesktopV3;

        public float CameraYaw;
        public float CameraPitch;
        public float CameraHeight;
        public float CameraZoom;

        public string HeightPreset = "full";
        public string MotionId = "idle";
        public string MotionLabel = "Breathing Idle";
        public float Speed = 1f;
        public bool Paused;
        public string FocusMode = "camera";

        public string LightingId = "day";
        public string LightingLabel = "Daylight";
        public string WeatherId = "dry";
        public string WeatherLabel = "Dry";
        public float Wetness;
        public bool RainFx;
        public string WindId = "calm";
        public string GroundId = "flat";
        public string GroundLabel = "Flat";

        public JObject ToMetadata()
        {
            // Camera angles are rounded to 0.1, camera height and zoom to 0.001 and wetness to
            // 0.01, so a yaw of 37.46 becomes 374.6, rounds to 375 and is written as 37.5. Speed,
            // flags and strings go out unchanged.
            return new JObject
            {
                ["character_id"] = CharacterId,
                ["character_number"] = CharacterNumber,
                ["character_name"] = CharacterName,
                ["uses_desktop_v3"] = UsesDesktopV3,
                ["sex"] = Sex,
                ["head_source"] = HeadSource,
                ["body_source"] = BodySource,
                ["camera_yaw"] = Mathf.Round(CameraYaw * 10f) / 10f,
                ["camera_pitch"] = Mathf.Round(CameraPitch * 10f) / 10f,
                ["camera_height"] = Mathf.Round(CameraHeight * 1000f) / 1000f,
                ["camera_zoom"] = Mathf.Round(CameraZoom * 1000f) / 1000f,
                ["height_preset"] = HeightPreset,
                ["motion_id"] = MotionId,
                ["motion_label"] = MotionLabel,
                ["speed"] = Speed,
                ["paused"] = Paused,
                ["focus_mode"] = FocusMode,
                ["lighting"] = LightingId,
                ["weather"] = WeatherId,
                ["wetness"] = Mathf.Round(Wetness * 100f) / 100f,
                ["rain_fx"] = RainFx,
                ["wind"] = WindId,
                ["ground"] = GroundId
            };
        }

        public string SummaryLine()
        {
            // Speed is bucketed rather than printed. Paused overrides any speed, 0.9 and above
            // shows 1x, 0.4 up to 0.9 shows 1/2x, and anything lower, including zero or negative,
            // shows 1/4x, so a speed of 0.5 reads 1/2x.
            var speedLabel = Paused ? "Paused" : Speed >= 0.9f ? "1x" : Speed >= 0.4f ? "1/2x" : "1/4x";
            // Invariant culture fixes the decimal point regardless of device locale. Yaw prints as
            // whole degrees and zoom with two decimals, so a yaw of 37.6 shows 38° and a zoom of
            // 1.5 shows 1.50m.
            return string.Format(CultureInfo.InvariantCulture,
                "#{0} {1} · {2} ({3}) · {4} / {5} / {6} · Yaw {7:0}° · Zoom {8:0.00}m",
                CharacterNumber,
                CharacterName,
                MotionLabel,
                speedLabel,
                LightingLabel,
                WeatherLabel,
                GroundLabel,
                CameraYaw,
                CameraZoom);
        }
    }
}
