/*
 * Reads fixed camera shots for one site from JSON and turns each into a camera pose. Load
 * deserializes the whole file in one call and returns null for an empty site id, a missing file,
 * an unreadable one, or one without shots, so callers only need to test for null. Axes builds the
 * look directions in the site frame. Pose and GroundHit both start from Axes and take the ground
 * height as a function of x and z, so terrain is never read here. VerticalFov pairs a shot's
 * horizontal angle with the window's aspect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// Fixed camera stances on a site map: a place and a look, read from a
    /// JSON file per site.
    ///
    /// The file is JSON:
    ///
    ///     {
    ///       "title": "Shots",
    ///       "shots": [
    ///         { "id": "behind-you", "label": "Behind you", "videoSeconds": 12,
    ///           "x": 8, "z": 18, "heightAboveGroundMeters": 3,
    ///           "headingDegrees": 360, "pitchDegrees": -12, "rollDegrees": 0,
    ///           "horizontalFovDegrees": 76 }
    ///       ]
    ///     }
    ///
    /// headingDegrees 0 looks along -z, 90 along +x; a pitch of 0 looks at
    /// the horizon, a negative pitch looks down. The vertical angle is
    /// worked out from the horizontal one against a 16:9 video.
    ///
    /// A missing file is not an error; a broken one is reported and no
    /// shots are returned.
    /// </summary>
    public sealed class SiteShots
    {
        /// <summary>
        /// 16:9 as a ratio, about 1.778. VerticalFov treats any window at least this wide as
        /// showing the video's full frame.
        /// </summary>
        public const float VideoAspect = 16f / 9f;

        public string title = "Shots";
        /// <summary>
        /// When the JSON lists no shots this stays empty, and Load then returns null. An explicit
        /// null also makes Load return null.
        /// </summary>
        public List<Shot> shots = new List<Shot>();

        public static SiteShots Load(string siteId)
        {
            if (string.IsNullOrEmpty(siteId)) return null;

            // The site id is joined into the path unchanged, one file per site.
            string path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteShots", siteId + ".json");
            if (!File.Exists(path)) return null;

            try
            {
                SiteShots file = JsonConvert.DeserializeObject<SiteShots>(File.ReadAllText(path));
                // A file that parses but lists no shots counts the same as no file.
                return file != null && file.shots != null && file.shots.Count > 0 ? file : null;
            }
            catch (Exception e)
            {
                Debug.LogError("Site shots: " + path + " could not be read: " + e.Message);
                return null;
            }
        }

        public sealed class Shot
        {
            public string id;
            public string label;
            public float videoSeconds;
            public float x, z;
            public float heightAboveGroundMeters;
            public float headingDegrees;
            public float pitchDegrees;
            public float rollDegrees;
            /// <summary>
            /// Stays at 76 when a shot leaves the field out, because the deserializer only sets
            /// fields present in the JSON.
            /// </summary>
            public float horizontalFovDegrees = 76f;
        }

        /// <summary>
        /// The look as the directions it points along, in the site frame:
        /// forward and up. Roll turns the up direction about the line of
        /// sight.
        /// </summary>
        public static (Vector3 forward, Vector3 up) Axes(Shot shot)
        {
            // Heading is measured from -z toward +x, so heading 0 gives forward (0,0,-1) and
            // heading 90 gives (1,0,0). cos(pitch) shortens the level part as the look tilts, and
            // sin(pitch) is the height part.
            float heading = shot.headingDegrees * Mathf.Deg2Rad;
            float pitch = shot.pitchDegrees * Mathf.Deg2Rad;
            float roll = shot.rollDegrees * Mathf.Deg2Rad;
            Vector3 forward = new Vector3(
                Mathf.Sin(heading) * Mathf.Cos(pitch),
                Mathf.Sin(pitch),
                -Mathf.Cos(heading) * Mathf.Cos(pitch));
            // The sideways direction, at right angles to the heading on level ground; for heading
            // 0 it is (1,0,0).
            Vector3 flat = new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading));
            // Crossing sideways with forward gives the look's own up; for heading 0 and pitch 0
            // that is (0,1,0).
            Vector3 level = Vector3.Cross(flat, forward);
            // Roll turns the sideways direction toward that up. Despite its name this vector is
            // still sideways, and with roll 0 it equals flat.
            Vector3 up = flat * Mathf.Cos(roll) + level * Mathf.Sin(roll);
            // Crossing the sideways vector with forward gives the returned up, e.g.
            // (1,0,0)×(0,0,-1) = (0,1,0) at heading 0 with no roll.
            return (forward, Vector3.Cross(up, forward));
        }

        /// <summary>
        /// Where the camera stands and the way it looks, in Unity, with the
        /// ground height handed in.
        /// </summary>
        public static (Vector3 position, Quaternion rotation) Pose(Shot shot, Func<float, float, float> groundY)
        {
            var axes = Axes(shot);
            // The height is the ground at the shot's x and z plus its height above ground. The
            // directions go through the same site-to-Unity conversion as the position, so they
            // stay consistent with it.
            Vector3 position = Torlavex.World.SiteFrame.ToUnity(shot.x, groundY(shot.x, shot.z) + shot.heightAboveGroundMeters, shot.z);
            Quaternion rotation = Quaternion.LookRotation(
                Torlavex.World.SiteFrame.ToUnity(axes.forward.x, axes.forward.y, axes.forward.z),
                Torlavex.World.SiteFrame.ToUnity(axes.up.x, axes.up.y, axes.up.z));
            return (position, rotation);
        }

        /// <summary>
        /// The vertical angle that goes with a horizontal angle on a 16:9
        /// video. A 16:9 window or a wider one uses the video's own frame;
        /// anything narrower uses its own aspect.
        /// </summary>
        public static float VerticalFov(float horizontalFovDegrees, float aspect)
        {
            // Half the horizontal angle as a tangent: for 76 degrees, tan 38° ≈ 0.781.
            float half = Mathf.Tan((horizontalFovDegrees * 0.5f) * Mathf.Deg2Rad);
            // Dividing by the aspect gives the vertical half-tangent. At 16:9 or wider,
            // 0.781/1.778 ≈ 0.440, about 47.5 degrees in all; a 4:3 window gives 0.586, about 60.8
            // degrees. Aspects under 0.1, zero included, are treated as 0.1.
            float adjusted = aspect >= VideoAspect ? half / VideoAspect : half / Mathf.Max(0.1f, aspect);
            return 2f * Mathf.Atan(adjusted) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Where a look from the shot meets the ground, in the site frame,
        /// or null when nothing is met within 6000 meters.
        /// </summary>
        public static Vector3? GroundHit(Shot shot, Func<float, float, float> groundY)
        {
            Vector3 direction = Axes(shot).forward;
            Vector3 from = new Vector3(shot.x, groundY(shot.x, shot.z) + shot.heightAboveGroundMeters, shot.z);
            // The height of a point over the ground beneath it; zero or less means the ray has
            // reached or passed the surface.
            Func<Vector3, float> above = p => p.y - groundY(p.x, p.z);

            float previous = 0f;
            float step = 2f;
            // Steps are 2 meters until the distance reaches 200, then 8 meters, which gives about
            // 825 samples before 6000 meters.
            for (float distance = step; distance < 6000f; distance += step)
            {
                Vector3 point = from + direction * distance;
                if (above(point) <= 0f)
                {
                    // The surface lies between the last sample above ground and the first that is
                    // not. Twenty halvings narrow an 8 meter gap to under a hundredth of a
                    // millimetre.
                    float low = previous, high = distance;
                    for (int i = 0; i < 20; i++)
                    {
                        float mid = (low + high) * 0.5f;
                        Vector3 p = from + direction * mid;
                        if (above(p) <= 0f) high = mid; else low = mid;
                    }
                    // high only ever holds a point at or below the ground, so the result never
                    // floats above it.
                    return from + direction * high;
                }
                previous = distance;
                // coarser far out
                step = distance < 200f ? 2f : 8f;
            }
            // A look that meets no ground within 6000 meters, such as one pointing upward over
            // flat land, gives null.
            return null;
        }
    }
}
