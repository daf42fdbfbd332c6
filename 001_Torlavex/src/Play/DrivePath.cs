/*
 * Replays a recorded camera path and waits for a capture's exposure to settle. Parse turns the
 * text rows into time keys and an optional rise. Prepare frames the site and records the pose
 * where the rise ends, so it must run before Place samples the rise. Place interpolates the keys
 * at a time, turns them into a camera pose and a ground look point, and after the last row blends
 * them toward that end pose. ExposureSettle renders frame by frame until the lighting's exposure
 * holds still for two frames in a row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Torlavex.CameraControl;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Play
{
    /// <summary>
    /// A camera path read from rows of "t,x,z,height above ground,heading,pitch,horizontal field of
    /// view" and replayed by time.
    ///
    /// An optional row "rise,<seconds>,<factor>" adds a rise after the last row. The rise goes to the
    /// site camera's own framing, with its opening distance times the factor.
    /// </summary>
    public sealed class DrivePath
    {
        /// <summary>
        /// At scans the keys in file order, so rows are expected in rising time.
        /// </summary>
        private readonly List<Key> keys = new List<Key>();
        /// <summary>
        /// A riseSeconds of 0 means no rise, and a riseFactor of 1 leaves the opening distance
        /// unchanged when no rise row is given.
        /// </summary>
        private float riseSeconds, riseFactor = 1f;
        private Vector3 endPosition;
        private Quaternion endRotation;
        private float endFov;
        private Vector3 endTarget;

        /// <summary>The recorded time in seconds, rise included.</summary>
        public float Seconds => (keys.Count == 0 ? 0f : keys[keys.Count - 1].t) + riseSeconds;

        public static DrivePath Load(string file) => Parse(File.ReadAllLines(file), file);

        public static DrivePath Parse(IEnumerable<string> lines, string name)
        {
            DrivePath path = new DrivePath();
            foreach (string line in lines)
            {
                string text = line.Trim();
                // Blank lines, "#" comments and a header starting "t," are skipped.
                if (text.Length == 0 || text.StartsWith("#") || text.StartsWith("t,"))
                {
                    continue;
                }
                string[] parts = text.Split(',');
                // Invariant culture makes '.' the decimal point on every locale; a row with too
                // few fields or a bad number throws here.
                float F(int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
                // A later rise row overwrites an earlier one.
                if (parts[0] == "rise")
                {
                    path.riseSeconds = F(1);
                    path.riseFactor = F(2);
                }
                else
                {
                    path.keys.Add(new Key { t = F(0), x = F(1), z = F(2), h = F(3), heading = F(4), pitch = F(5), hfov = F(6) });
                }
            }
            // At interpolates between pairs of keys, so there must be at least two rows.
            if (path.keys.Count < 2)
            {
                throw new InvalidDataException($"Drive path {name}: needs at least two rows.");
            }
            return path;
        }

        /// <summary>Frames the site with the site camera at its opening distance times the rise factor.
        /// The resulting pose is kept as the place where the rise ends.</summary>
        public void Prepare(SiteBootstrap bootstrap)
        {
            SiteCameraController controller = bootstrap.CameraController;
            Camera camera = controller.GetComponent<Camera>();
            // When the camera's aspect is not positive, 16:9 is used instead.
            SiteCameraFraming.Framing framing = SiteCameraFraming.Compute(
                bootstrap.Site,
                (x, z) => bootstrap.GroundY(x, z),
                camera.aspect > 0f ? camera.aspect : 16f / 9f,
                camera.fieldOfView);
            controller.enabled = true;
            // For example, an opening distance of 400 m with a factor of 1.5 frames from 600 m.
            controller.Frame(framing.Target, framing.Distance * this.riseFactor, framing.Pitch, framing.Yaw);
            // The rise ends at the site camera's own framing.
            endPosition = camera.transform.position;
            endRotation = camera.transform.rotation;
            endFov = camera.fieldOfView;
            endTarget = framing.Target;
            Debug.Log($"Drive path: {keys.Count} rows, {Seconds:0.0} s; the rise ends at {endPosition} (opening distance {framing.Distance:0} m x {riseFactor}).");
        }

        private Key At(float t)
        {
            // Times before the first key clamp to the first key, and times after the last key
            // clamp to the last one.
            if (t <= keys[0].t)
            {
                return keys[0];
            }
            for (int i = 1; i < keys.Count; i++)
            {
                if (t <= keys[i].t)
                {
                    Key a = keys[i - 1], b = keys[i];
                    // With keys at 2 s and 4 s, t = 3 gives f = 0.5; the Max keeps two keys with
                    // the same time from dividing by zero.
                    float f = (t - a.t) / Mathf.Max(1e-5f, b.t - a.t);
                    return new Key
                    {
                        t = t,
                        x = Mathf.Lerp(a.x, b.x, f),
                        z = Mathf.Lerp(a.z, b.z, f),
                        h = Mathf.Lerp(a.h, b.h, f),
                        heading = a.heading + Mathf.DeltaAngle(a.heading, b.heading) * f,
                        pitch = Mathf.Lerp(a.pitch, b.pitch, f),
                        hfov = Mathf.Lerp(a.hfov, b.hfov, f)
                    };
                }
            }
            return keys[keys.Count - 1];
        }

        /// <summary>Switches off manual control and sets the camera to where the recording is at t
        /// seconds. Returns the camera's position.</summary>
        public Vector3 Place(SiteBootstrap bootstrap, float t)
        {
            SiteCameraController controller = bootstrap.CameraController;
            Camera camera = controller.GetComponent<Camera>();
            // The controller is switched off so manual input does not move the camera away from
            // the replayed pose.
            controller.enabled = false;
            Key k = At(t);
            SiteShots.Shot shot = new SiteShots.Shot
            {
                x = k.x, z = k.z, heightAboveGroundMeters = k.h,
                headingDegrees = k.heading, pitchDegrees = k.pitch, horizontalFovDegrees = k.hfov
            };
            (Vector3 position, Quaternion rotation) = SiteShots.Pose(shot, (x, z) => bootstrap.GroundY(x, z));
            float vFov = SiteShots.VerticalFov(k.hfov, camera.aspect > 0f ? camera.aspect : 16f / 9f);
            // Pitch is negative when looking down; the depression is at least 3 degrees. At h =
            // 100 and pitch -45, reach is 100 m; at pitch -1, 3 degrees is used, giving about 1908
            // m, which is clamped to 600.
            float depression = Mathf.Max(3f, -k.pitch) * Mathf.Deg2Rad;
            float reach = Mathf.Clamp(k.h / Mathf.Tan(depression), 0f, 600f);
            float heading = k.heading * Mathf.Deg2Rad;
            // Heading 0 looks toward -z and heading 90 toward +x.
            float lookX = k.x + Mathf.Sin(heading) * reach;
            float lookZ = k.z - Mathf.Cos(heading) * reach;
            Vector3 look = SiteFrame.ToUnity(lookX, bootstrap.GroundY(lookX, lookZ), lookZ);

            float end = keys[keys.Count - 1].t;
            // The rise only applies after the last row, and only when a rise was given.
            if (riseSeconds > 0f && t > end)
            {
                float u = Mathf.Clamp01((t - end) / riseSeconds);
                // Smootherstep: s is 0 at u = 0, 1 at u = 1 and 0.5 at u = 0.5, with zero slope at
                // both ends, so the rise starts and stops gently.
                float s = u * u * u * (u * (u * 6f - 15f) + 10f);
                Key at = At(end);
                SiteShots.Shot final = new SiteShots.Shot
                {
                    x = at.x, z = at.z, heightAboveGroundMeters = at.h,
                    headingDegrees = at.heading, pitchDegrees = at.pitch, horizontalFovDegrees = at.hfov
                };
                (Vector3 onCurve, Quaternion curveRotation) = SiteShots.Pose(final, (x, z) => bootstrap.GroundY(x, z));
                // This is the pose height minus the recorded height above ground, the base that
                // the eased height is added back onto.
                float antenna = onCurve.y - at.h;
                Vector3 base_ = Vector3.Lerp(onCurve, endPosition, s);
                // The height above ground eases logarithmically from the recording's last height to the framing's.
                float above = Mathf.Exp(Mathf.Lerp(
                    Mathf.Log(at.h), Mathf.Log(Mathf.Max(at.h, endPosition.y - antenna)), s));
                // With a last height of 50 m and a framing height of 800 m, s = 0.5 gives sqrt(50
                // × 800) = 200 m; the Max keeps the end height from dropping below the last
                // recorded height.
                position = new Vector3(base_.x, antenna + above, base_.z);
                // Rotation, vertical field of view and look point all blend with the same s, so
                // they reach the framing pose together at the end of the rise.
                rotation = Quaternion.Slerp(curveRotation, endRotation, s);
                vFov = Mathf.Lerp(vFov, endFov, s);
                look = Vector3.Lerp(look, endTarget, s);
            }

            camera.transform.SetPositionAndRotation(position, rotation);
            camera.fieldOfView = vFov;
            camera.nearClipPlane = 0.3f;
            // The controller's target follows the look point: the ground point ahead, or the
            // framing target by the end of the rise.
            controller.Target = look;
            return position;
        }

        /// <summary>
        /// h is the height above ground in meters; heading, pitch and hfov are in degrees.
        /// </summary>
        private struct Key { public float t, x, z, h, heading, pitch, hfov; }
    }

    /// <summary>
    /// Renders the camera until its exposure has stopped moving between frames, so a shot is not taken
    /// while the exposure is still changing. The wait ends after two steady frames in a row, or after
    /// MaxFrames at most.
    /// </summary>
    public static class ExposureSettle
    {
        public const int MaxFrames = 60;
        public const float Tolerance = 0.005f;

        /// <summary>Frames the last wait ran before the exposure rested.</summary>
        public static int LastFrames { get; private set; }

        /// <summary>
        /// Steady means a change within 0.5% of the previous value: from 2.0, a reading of 2.008 is
        /// steady and 2.02 is not. The 1e-4 floor keeps an exposure near zero from needing an exact
        /// match.
        /// </summary>
        public static bool Steady(float before, float now) =>
            Mathf.Abs(now - before) <= Tolerance * Mathf.Max(Mathf.Abs(before), 1e-4f);

        public static IEnumerator Until(Camera camera, SiteLighting lighting = null)
        {
            // The count is reset on every call, so it stays 0 when the wait stops below for a
            // missing camera or lighting.
            LastFrames = 0;
            if (lighting == null)
            {
                lighting = UnityEngine.Object.FindAnyObjectByType<SiteLighting>();
            }
            if (camera == null || lighting == null)
            {
                yield break;
            }
            float last = lighting.Exposure;
            int steady = 0;
            CameraLook.Snap();
            while (steady < 2 && LastFrames < MaxFrames)
            {
                camera.Render();
                if (CameraLook.MetersScene)
                {
                    // In this case the loop blocks until every pending GPU readback request has
                    // finished before it yields the frame.
                    AsyncGPUReadback.WaitAllRequests();
                }
                yield return null;
                LastFrames++;
                float now = lighting.Exposure;
                // Any frame that is not steady, or where CameraLook is not settled, resets the
                // count. For example, steady, moving, steady, steady ends after four frames.
                steady = Steady(last, now) && CameraLook.Settled ? steady + 1 : 0;
                last = now;
            }
            // Fewer than two steady frames here means the loop stopped at MaxFrames.
            if (steady < 2)
            {
                Debug.LogWarning($"Capture: the exposure did not settle in {MaxFrames} frames (now {last:0.000}).");
            }
            else
            {
                Debug.Log($"Capture: the exposure settled after {LastFrames} more frame(s) at {last:0.000}.");
            }
        }
    }
}
