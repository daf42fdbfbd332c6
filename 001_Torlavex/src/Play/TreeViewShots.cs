/*
 * Renders one vegetation copy to PNG files from one of three camera sets and writes a views.json
 * beside them. Shoot places eye-height cameras at fixed horizontal distances along a direction.
 * ShootHunt first measures the trunk from bark points (Trunk, Band) and then circles it from four
 * sides. ShootCameras takes eyes and targets from a file and can repeat each shot at several wind
 * times. All three build their JSON on Header and render through Take or TakeWindTimes, which
 * move, settle and render the one shared camera into the shared target and readback textures, so
 * only one coroutine may run at a time. Pixel positions are read from the camera right after each
 * yield return of Take, while its transform is still the one used for that shot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Torlavex.Grass;
using Torlavex.Vegetation;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// Camera positions and renders for the tree view shots: the walk views at fixed distances,
    /// the hunt round the trunk, and the cameras set read from a file.
    /// </summary>
    public static class TreeViewShots
    {
        /// <summary>
        /// Added to the ground height under each computed eye; file-supplied eyes in ShootCameras
        /// and ShootHunt never get it.
        /// </summary>
        public const float EyeHeight = 1.6f;
        /// <summary>
        /// Degrees about the vertical, applied by CopyMatrix.
        /// </summary>
        public const float Turn = 30f;
        public const float Seed = 0.37f;
        /// <summary>
        /// Set on the camera by Take and TakeWindTimes, used for the box size in Shoot, and written
        /// into every views.json.
        /// </summary>
        public const float FieldOfView = 42f;
        /// <summary>
        /// Height above the foot of the hunt's trunk-base target, and the crown base that Trunk
        /// returns when the first band above the base band already stops the scan.
        /// </summary>
        public const float HuntBaseHeight = 0.6f;

        /// <summary>
        /// True when -treeViewSet is hunt: the trunk-aimed cameras (four sides, five views a side)
        /// in place of the walk views.
        /// </summary>
        public static bool HuntSet
        {
            // string.Equals returns false when the argument is absent, so the walk views are the
            // default.
            get { return string.Equals(LaunchArguments.Value("-treeViewSet"), "hunt", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// True when -treeViewSet is cameras: the cameras are taken from a file (-treeViewCameras).
        /// Schema: {"views":[{"name":"d02-s9","eye":[-8,1.6,-25],"target":[0,4,0]}, ...]}, eye and
        /// target offsets from the copy's foot.
        /// </summary>
        public static bool CamerasSet
        {
            get { return string.Equals(LaunchArguments.Value("-treeViewSet"), "cameras", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Parses a -treeViewCameras file into view name -> (eye offset, target offset). Throws
        /// ArgumentException when there are no views or a view is missing its name, eye or target.
        /// </summary>
        public static Dictionary<string, (Vector3 eye, Vector3 target)> FixedCameras(string json, string source)
        {
            // A null json is passed as an empty string; a file with no views array, or an empty
            // one, ends in the exception below.
            CameraFile file = JsonUtility.FromJson<CameraFile>(json ?? "");
            if (file == null || file.views == null || file.views.Length == 0)
            {
                throw new ArgumentException("-treeViewCameras " + source + ": no views in it.");
            }

            var cameras = new Dictionary<string, (Vector3, Vector3)>();
            foreach (CameraRecord view in file.views)
            {
                // Every view must carry exactly three numbers for eye and target; one bad view
                // rejects the whole file.
                if (string.IsNullOrEmpty(view.name) || view.eye == null || view.eye.Length != 3
                    || view.target == null || view.target.Length != 3)
                {
                    throw new ArgumentException("-treeViewCameras " + source + ": view '" + view.name
                        + "' needs a name, an eye [x,y,z] and a target [x,y,z].");
                }
                // Indexer assignment, so a repeated name keeps the last view with that name.
                cameras[view.name] = (new Vector3(view.eye[0], view.eye[1], view.eye[2]),
                    new Vector3(view.target[0], view.target[1], view.target[2]));
            }
            return cameras;
        }

        /// <summary>
        /// Serializable with public fields so JsonUtility can fill them by their exact field names.
        /// </summary>
        [Serializable] private class CameraFile { public CameraRecord[] views; }
        [Serializable] private class CameraRecord
        {
            public string name;
            public float[] eye;
            public float[] target;
        }

        /// <summary>
        /// The capture's variant for a species.
        /// </summary>
        public static int Variant(VegetationSpecies species)
        {
            return LodCheckCapture.Variant(species);
        }

        /// Horizontal distance from the foot for the default eye view.
        public static float EyeDistance(float radius)
        {
            // Example: radius 10 gives 7 m, radius 2 gives 1.4, which is raised to the 3 m floor.
            return Mathf.Max(3f, radius * 0.7f);
        }

        /// The copy's placement: at the foot, turned by Turn about the vertical.
        public static Matrix4x4 CopyMatrix(Vector3 foot)
        {
            // Unit scale; ShootHunt uses it to carry trunk measurements from the copy's local
            // frame into world space.
            return Matrix4x4.TRS(foot, Quaternion.Euler(0f, Turn, 0f), Vector3.one);
        }

        /// The camera for one distance, looking at the center.
        public static (Vector3 eye, Quaternion rotation) Camera(Vector3 foot, Vector3 center, float radius, Vector3 away, float distance, Func<Vector3, float> groundAt)
        {
            // Only the horizontal direction counts; a near-zero direction falls back to
            // Vector3.back. Example: away (0,5,3) becomes (0,0,1).
            away.y = 0f;
            away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.back;
            // A distance of 0 selects the radius-based eye distance; otherwise the distance is
            // horizontal from the foot, not from the center.
            float lateral = distance > 0f ? distance : EyeDistance(radius);
            Vector3 eye = foot + away * lateral;
            // The eye follows the ground under it, so on a slope its height differs from the
            // foot's.
            eye.y = groundAt(eye) + EyeHeight;
            return (eye, Quaternion.LookRotation(center - eye, Vector3.up));
        }

        /// <summary>
        /// The distance 0 of "eye" is the marker that Camera replaces with EyeDistance(radius).
        /// </summary>
        public static readonly (string name, float distance)[] Views = new[]
        {
            ("eye", 0f),
            ("10m", 10f),
            ("40m", 40f),
            ("120m", 120f),
        };

        /// <summary>
        /// Renders each walk view and records, per view, the eye offset from the foot, the straight
        /// distance to the center, and a square pixel box expected to hold a sphere of the given
        /// radius round the center.
        /// </summary>
        public static IEnumerator Shoot(Camera camera, string id, int variant, int stage, Vector3 foot,
            Vector3 center, float radius, Vector3 away, Func<Vector3, float> groundAt,
            RenderTexture target, Texture2D readback, string folder)
        {
            Directory.CreateDirectory(folder);
            StringBuilder json = Header(id, variant, stage, radius, away, target, "");
            bool first = true;
            foreach ((string name, float distance) in Views)
            {
                (Vector3 eye, _) = Camera(foot, center, radius, away, distance, groundAt);
                yield return Take(camera, eye, center, target, readback, Path.Combine(folder, name + ".png"));
                // where the center ended up in the image, straight from the camera transform
                Vector3 box = camera.WorldToViewportPoint(center);
                // Projected half-size in pixels: radius over the half-height of the view at that
                // distance, times half the image height. Example: radius 2, distance 40, height
                // 1080: 2 / (tan 21° × 40 ≈ 15.4) ≈ 0.13, times 540 ≈ 70 px.
                float half = (radius / (Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad) * Vector3.Distance(eye, center)))
                    * target.height * 0.5f;
                json.Append(first ? "" : ","); first = false;
                json.Append(FormattableString.Invariant($"{{\"name\":\"{name}\",\"eye\":[{eye.x - foot.x:0.###},{eye.y - foot.y:0.###},{eye.z - foot.z:0.###}],\"distance\":{Vector3.Distance(eye, center):0.##},"));
                // Viewport y counts from the bottom, so it is flipped to a top-left origin before
                // half is subtracted to get the box corner.
                json.Append(FormattableString.Invariant($"\"box\":[{box.x * target.width - half:0.#},{(1f - box.y) * target.height - half:0.#},{2f * half:0.#},{2f * half:0.#}]}}"));
                Debug.Log($"Tree views: {id} {name} from {Vector3.Distance(eye, center):0.0} m.");
            }
            // Closes the views array and the root object that Header left open.
            json.Append("]}");
            File.WriteAllText(Path.Combine(folder, "views.json"), json.ToString());
        }

        /// <summary>
        /// The cameras set (-treeViewSet cameras): camera positions and look-at targets from a
        /// -treeViewCameras file, as offsets from the copy's foot. Renders one PNG per view (or one
        /// per wind time with -treeViewWindTimes) plus a views.json with the wind.
        /// </summary>
        public static IEnumerator ShootCameras(Camera camera, string id, int variant, int stage, Vector3 foot, float radius,
            Vector3 away, RenderTexture target, Texture2D readback, string folder)
        {
            // This throw, like the ones below, happens on the first MoveNext of the coroutine, not
            // at the call.
            string path = LaunchArguments.Value("-treeViewCameras");
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("-treeViewSet cameras requires -treeViewCameras FILE.");
            }
            // File.ReadAllText throws for a missing file before anything is rendered.
            CameraFile file = JsonUtility.FromJson<CameraFile>(File.ReadAllText(path) ?? "");
            if (file == null || file.views == null || file.views.Length == 0)
            {
                throw new ArgumentException("-treeViewCameras " + path + ": no views in it.");
            }
            Directory.CreateDirectory(folder);
            WindField.Tick();

            // -treeViewWindTimes "0,20,40,60": one shot per sim time, sorted, negatives taken as 0.
            float[] windTimes = null;
            string windLaunch = LaunchArguments.Value("-treeViewWindTimes");
            if (!string.IsNullOrEmpty(windLaunch))
            {
                // Example: "40,-5,x,20" keeps 40, 0 and 20 and sorts them to [0,20,40]; parts that
                // fail to parse are dropped without notice.
                string[] parts = windLaunch.Split(',');
                var times = new List<float>(parts.Length);
                foreach (string part in parts)
                {
                    float parsed;
                    if (float.TryParse(part.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                    {
                        times.Add(Mathf.Max(0f, parsed));
                    }
                }
                // Sorted because TakeWindTimes waits forward from one start time; an earlier time
                // after a later one would fire at once.
                times.Sort();
                // When no part parses, windTimes stays null and each view gets a single shot.
                if (times.Count > 0)
                {
                    windTimes = times.ToArray();
                }
            }

            StringBuilder json = Header(id, variant, stage, radius, away, target, "\"set\":\"cameras\",");
            bool first = true;
            foreach (CameraRecord view in file.views)
            {
                // The file is parsed here directly rather than through FixedCameras, so views are
                // checked one at a time; a bad view throws after the earlier ones have rendered,
                // and views.json is then never written.
                if (string.IsNullOrEmpty(view.name) || view.eye == null || view.eye.Length != 3
                    || view.target == null || view.target.Length != 3)
                {
                    throw new ArgumentException("-treeViewCameras " + path + ": view '" + view.name
                        + "' needs name, eye and target.");
                }
                // Offsets are added in world axes, without CopyMatrix's turn, and the eye is not
                // moved to the ground.
                Vector3 eye = foot + new Vector3(view.eye[0], view.eye[1], view.eye[2]);
                Vector3 look = foot + new Vector3(view.target[0], view.target[1], view.target[2]);
                // close-up views may clip nearer than the rest
                float nearClip = MaxNearClipForView(view.name);
                if (windTimes != null)
                {
                    // One record per view is written below, whatever the number of wind times;
                    // repeated times share a file name and overwrite it.
                    yield return TakeWindTimes(camera, eye, look, target, readback, folder, view.name, windTimes, nearClip);
                }
                else
                {
                    yield return Take(camera, eye, look, target, readback, Path.Combine(folder, view.name + ".png"), nearClip);
                }
                json.Append(first ? "" : ","); first = false;
                json.Append(FormattableString.Invariant($"{{\"name\":\"{view.name}\",\"eye\":[{eye.x - foot.x:0.###},{eye.y - foot.y:0.###},{eye.z - foot.z:0.###}],"));
                json.Append(FormattableString.Invariant($"\"target\":[{look.x - foot.x:0.###},{look.y - foot.y:0.###},{look.z - foot.z:0.###}],\"fov\":{FieldOfView}}}"));
                Debug.Log($"Tree views: {id} {view.name} from {Vector3.Distance(eye, look):0.0} m.");
            }
            json.Append("]}");
            File.WriteAllText(Path.Combine(folder, "views.json"), json.ToString());
        }

        /// <summary>
        /// Carries the camera and its target together so ToPixel can project and scale in one call.
        /// </summary>
        private struct ViewCamera
        {
            public Camera camera;
            public RenderTexture target;
        }
        /// <summary>
        /// Holds the copy-local bark points that Band scans for every height band.
        /// </summary>
        private struct TrunkPoints
        {
            public List<Vector3> points;
        }

        /// <summary>
        /// Stage 1 of the hunt: the trunk's axis, its spread and the crown base, measured from the
        /// bark points. null with no bark at the base to measure.
        /// </summary>
        public static (Vector3 center, float radius, Vector3 crownBase)? Trunk(VegetationSpecies.Stage data)
        {
            var trunk = new TrunkPoints { points = new List<Vector3>() };
            // Samples come from the first LOD's mesh only when it is readable and has more than
            // one index count; otherwise the stage's stored barkSamples are used.
            VegetationSpecies.Lod lod0 = data.lods.Count > 0 ? data.lods[0] : null;
            Vector3[] source = lod0 != null && lod0.mesh != null && lod0.mesh.isReadable && lod0.indexCount != null && lod0.indexCount.Length > 1
                ? VegetationSpecies.ReadBarkSamples(lod0)
                : data.barkSamples;
            foreach (Vector3 local in source)
            {
                // FitPosition places each sample in the frame that ShootHunt then carries into
                // world space with CopyMatrix.
                trunk.points.Add(data.FitPosition(local));
            }
            // the highest bark point bounds the band scan
            float top = float.MinValue;
            foreach (Vector3 point in trunk.points)
            {
                top = Mathf.Max(top, point.y);
            }
            (Vector2 axis, float reach, int around) = Band(0.475f, ref trunk);
            if (around == 0)
            {
                return null;
            }
            Vector3 crownBase = new Vector3(axis.x, HuntBaseHeight, axis.y);
            // Steps up in 0.25 bands to the highest bark point; with no points, top stays at
            // float.MinValue and Band has already returned no count.
            for (float low = 0.725f; low < top; low += 0.25f)
            {
                (Vector2 next, float spread, int count) = Band(low, ref trunk);
                // an empty band is a gap in the trunk, and a band spread much wider than the
                // base band's is a branch: the crown base is the last band below either
                if (count == 0 || spread > Mathf.Max(2f * reach, reach + 0.3f))
                {
                    break;
                }
                // The crown base is the top of the last accepted band. Example: bands from 0.725
                // to 1.475 accepted and the 1.725 band rejected give a height of 1.725.
                crownBase = new Vector3(next.x, low + 0.25f, next.y);
            }
            // The axis is returned at height 0, and the radius is the base band's spread, not any
            // higher band's.
            return (new Vector3(axis.x, 0f, axis.y), reach, crownBase);
        }

        /// <summary>
        /// The hunt's views: name, horizontal distance from the trunk axis, and what they look at
        /// (0 the trunk base, 1 the crown base, 2 the center).
        /// </summary>
        public static readonly (string name, float distance, int side)[] HuntViews = new[]
        {
            ("d02-base", 2f, 0),
            ("d02-joint", 2f, 1),
            ("d05", 5f, 1),
            ("d10", 10f, 2),
            ("d40", 40f, 2),
        };

        /// <summary>
        /// The sides the hunt's views are taken from, in degrees round the trunk.
        /// </summary>
        public static readonly int[] HuntSides = new[] { 0, 90, 180, 270 };

        /// <summary>
        /// Stage 2 of the hunt: every hunt view from every side round the measured trunk, each
        /// rendered to a PNG and recorded in views.json with its eye, target and the pixels of
        /// the trunk axis and the target.
        /// </summary>
        public static IEnumerator ShootHunt(Camera camera, string id, int variant, int stage, VegetationSpecies.Stage data,
            Vector3 foot, Vector3 center, float radius, Vector3 away, Func<Vector3, float> groundAt,
            RenderTexture target, Texture2D readback, string folder)
        {
            // Wrapped so ToPixel can take the camera and target by reference.
            var projection = new ViewCamera { camera = camera, target = target };
            Directory.CreateDirectory(folder);
            Matrix4x4 matrix = CopyMatrix(foot);
            (Vector3 axis, float reach, Vector3 crownBase)? found = Trunk(data);
            if (found == null)
            {
                Debug.LogWarning("Tree views: " + id + " has no bark to measure; the hunt aims at the copy's foot.");
            }
            (Vector3 axis, float reach, Vector3 crownBase) = found ?? (Vector3.zero, 0.3f,
                new Vector3(0f, center.y - foot.y - radius * 0.5f, 0f));
            // Trunk returns the axis at height 0, so this is the world point on the axis at the
            // foot's height.
            Vector3 worldAxis = matrix.MultiplyPoint3x4(axis);
            // Indexed by the third field of HuntViews: 0 trunk base, 1 crown base, 2 center, which
            // is already in world space.
            Vector3[] targets = new[]
            {
                matrix.MultiplyPoint3x4(new Vector3(axis.x, HuntBaseHeight, axis.z)),
                matrix.MultiplyPoint3x4(crownBase),
                center,
            };

            // The trunk axis is written as x and z offsets from the foot, and the crown base as
            // its local height.
            StringBuilder json = Header(id, variant, stage, radius, away, target,
                FormattableString.Invariant($"\"set\":\"hunt\",\"trunk\":{{\"radius\":{reach:0.###},\"axis\":[{worldAxis.x - foot.x:0.###},{worldAxis.z - foot.z:0.###}],\"crownBase\":{crownBase.y:0.###}}},"));
            away.y = 0f;
            away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.back;
            // -treeViewCameras FILE replaces each view's eye and target with the file's (offsets
            // from the foot), taken as they are: the eye is not put back on the ground.
            string fixedPath = LaunchArguments.Value("-treeViewCameras");
            // FixedCameras throws on a malformed file; when a file is given, every hunt view name
            // must be in it.
            Dictionary<string, (Vector3, Vector3)> fixedCameras = string.IsNullOrEmpty(fixedPath) ? null : FixedCameras(File.ReadAllText(fixedPath), fixedPath);
            if (fixedCameras != null)
            {
                Debug.Log($"Tree views: {id} hunt cameras from {fixedPath} ({fixedCameras.Count} views).");
            }
            bool first = true;
            foreach (int side in HuntSides)
            {
                foreach ((string name, float distance, int targetIndex) in HuntViews)
                {
                    // Example: d05 from side 90 is named "d05-s90", the key looked up in the
                    // camera file.
                    string view = string.Format("{0}-s{1}", name, side);
                    // The away direction is turned by the side angle about the vertical, and the
                    // eye is kept at least half a metre outside the trunk radius. Example: reach 2
                    // puts both d02 views at 2.5.
                    Vector3 eye = worldAxis + Quaternion.Euler(0f, side, 0f) * away
                        * Mathf.Max(distance, reach + 0.5f);
                    eye.y = groundAt(eye) + EyeHeight;
                    Vector3 look = targets[targetIndex];
                    if (fixedCameras != null)
                    {
                        if (!fixedCameras.TryGetValue(view, out var fixedView))
                        {
                            throw new ArgumentException("-treeViewCameras " + fixedPath + ": no view '" + view + "'.");
                        }
                        Vector3 fixedEye = foot + fixedView.Item1;
                        Vector3 fixedLook = foot + fixedView.Item2;
                        eye = fixedEye;
                        look = fixedLook;
                    }
                    yield return Take(camera, eye, look, target, readback, Path.Combine(folder, view + ".png"));
                    // The axis foot and the target are projected with the transform Take left, so
                    // both pixels belong to this shot.
                    Vector2 footPixel = ToPixel(worldAxis, ref projection);
                    Vector2 targetPixel = ToPixel(look, ref projection);
                    json.Append(first ? "" : ","); first = false;
                    json.Append(FormattableString.Invariant($"{{\"name\":\"{view}\",\"side\":{side},\"eye\":[{eye.x - foot.x:0.###},{eye.y - foot.y:0.###},{eye.z - foot.z:0.###}],"));
                    json.Append(FormattableString.Invariant($"\"target\":[{look.x - foot.x:0.###},{look.y - foot.y:0.###},{look.z - foot.z:0.###}],\"fov\":{FieldOfView},"));
                    json.Append(FormattableString.Invariant($"\"footPixel\":[{footPixel.x:0.#},{footPixel.y:0.#}],\"targetPixel\":[{targetPixel.x:0.#},{targetPixel.y:0.#}]}}"));
                    Debug.Log($"Tree views: {id} {view} from {Vector3.Distance(eye, look):0.0} m.");
                }
            }
            json.Append("]}");
            File.WriteAllText(Path.Combine(folder, "views.json"), json.ToString());
        }

        /// <summary>
        /// A world point's pixel in the target, from the camera's current transform, with the
        /// origin at the top left.
        /// </summary>
        private static Vector2 ToPixel(Vector3 world, ref ViewCamera a)
        {
            Vector3 view = a.camera.WorldToViewportPoint(world);
            // Viewport y counts from the bottom, hence the flip. Example: viewport (0.5, 0.25) on
            // 1920×1080 gives (960, 810).
            return new Vector2(view.x * a.target.width, (1f - view.y) * a.target.height);
        }

        /// the mean (x, z) of the points at one height and the greatest distance from that mean
        /// to any point at the same height; count is how many points were at that height.
        private static (Vector2 axis, float spread, int count) Band(float low, ref TrunkPoints a)
        {
            var sum = Vector2.zero;
            int count = 0;
            foreach (Vector3 point in a.points)
            {
                // Bands are half-open, [low, low + 0.25), so a point on a boundary falls in the
                // upper band only.
                if (point.y >= low && point.y < low + 0.25f)
                {
                    sum += new Vector2(point.x, point.z);
                    count++;
                }
            }
            if (count == 0)
            {
                // With no points, the zero sum is returned as the axis and a count of 0, which
                // Trunk reads as no band.
                return (sum, 0f, 0);
            }
            Vector2 axis = sum / count;
            float spread = 0f;
            // A second pass, because the spread is measured from the mean, which needs the first
            // pass.
            foreach (Vector3 point in a.points)
            {
                if (point.y >= low && point.y < low + 0.25f)
                {
                    spread = Mathf.Max(spread, Vector2.Distance(axis, new Vector2(point.x, point.z)));
                }
            }
            return (axis, spread, count);
        }

        /// <summary>
        /// Horizontal vector from a launch value "x,z". null when it is not one.
        /// </summary>
        public static Vector3? Direction(string text)
        {
            // Example: "3,4" gives (3,0,4); "3", "1,2,3" or null give null. The result is not
            // normalized.
            string[] parts = (text ?? "").Split(',');
            if (parts.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                        return default(Vector3?);
            }
            return new Vector3(x, 0f, z);
        }

        private static StringBuilder Header(string id, int variant, int stage, float radius, Vector3 away,
            RenderTexture target, string extra)
        {
            // the wind at the time of the set, recorded with it
            WindField.Tick();
            (Vector2 windDirection, float strength, Vector2 gust) = WindField.Current();
            var json = new StringBuilder();
            // Opens the root object and leaves the views array open; callers append
            // comma-separated view objects and close with "]}".
            json.Append(FormattableString.Invariant($"{{\"species\":\"{id}\",\"variant\":{variant},\"stage\":{stage},\"radius\":{radius:0.###},\"fieldOfView\":{FieldOfView},"));
            json.Append(FormattableString.Invariant($"\"width\":{target.width},\"height\":{target.height},\"away\":[{away.x:0.####},{away.z:0.####}],\"tier\":\"{QualityTier.Current}\","));
            // extra goes just before the wind entry, so it must be empty or end in a comma.
            json.Append(extra);
            json.Append(FormattableString.Invariant($"\"wind\":{{\"strength\":{strength:0.###},\"direction\":[{windDirection.x:0.###},{windDirection.y:0.###}]}},\"views\":["));
            return json;
        }

        /// <summary>
        /// The near-clip cap for a view: 0.02 for views named 10cm (but not walk7cm), so close-ups
        /// are not clipped away, and 0.3 for all others.
        /// </summary>
        public static float MaxNearClipForView(string viewName)
        {
            // Case-insensitive. Example: "trunk-10cm" gets 0.02; "walk7cm-10cm" and a null name
            // get 0.3.
            if (string.IsNullOrEmpty(viewName)
                || viewName.IndexOf("10cm", StringComparison.OrdinalIgnoreCase) < 0
                || viewName.IndexOf("walk7cm", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 0.3f;
            }
            return 0.02f;
        }

        private static IEnumerator Take(Camera camera, Vector3 eye, Vector3 look, RenderTexture target,
            Texture2D readback, string path, float maxNearClip = 0.3f)
        {
            camera.fieldOfView = FieldOfView;
            // Near clip is 5% of the eye-to-target distance, between 0.02 and the cap. Example: 2
            // m gives 0.1; 40 m gives 2, capped at 0.3; 0.2 m gives 0.02.
            camera.nearClipPlane = Mathf.Clamp(Vector3.Distance(eye, look) * 0.05f, 0.02f, maxNearClip);
            camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(look - eye, Vector3.up));
            // let the wind and the renderers settle over sixty frames before the shot
            for (int settle = 0; settle < 60; settle++)
            {
                WindField.Tick();
                VegetationRenderer.QueueAll(camera);
                camera.Render();
                yield return null;
            }
            // One last tick, queue and render, so the pixels read back come from this frame.
            WindField.Tick();
            VegetationRenderer.QueueAll(camera);
            camera.Render();
            // ReadPixels reads from the active render texture, and readback must be at least the
            // target's size.
            RenderTexture.active = target;
            readback.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0);
            readback.Apply();
            // An existing file at the path is overwritten.
            File.WriteAllBytes(path, readback.EncodeToPNG());
        }

        private static IEnumerator TakeWindTimes(Camera camera, Vector3 eye, Vector3 look, RenderTexture target,
            Texture2D readback, string folder, string viewName, float[] windTimes, float maxNearClip = 0.3f)
        {
            camera.fieldOfView = FieldOfView;
            camera.nearClipPlane = Mathf.Clamp(Vector3.Distance(eye, look) * 0.05f, 0.02f, maxNearClip);
            camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(look - eye, Vector3.up));
            // settle twelve frames so the queue/render loops are warm before the time-keyed captures.
            for (int settle = 0; settle < 12; settle++)
            {
                WindField.Tick();
                VegetationRenderer.QueueAll(camera);
                camera.Render();
                yield return null;
            }
            // Wind times count in scaled seconds from the end of settling, not from the start of
            // the set.
            float t0 = Time.timeSinceLevelLoad;
            foreach (float windTime in windTimes)
            {
                // Frames in the wait queue the vegetation but do not render; each capture lands on
                // the first frame at or after its time.
                while (Time.timeSinceLevelLoad - t0 < windTime)
                {
                    WindField.Tick();
                    VegetationRenderer.QueueAll(camera);
                    yield return null;
                }
                WindField.Tick();
                VegetationRenderer.QueueAll(camera);
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0);
                readback.Apply();
                // Example: time 2.5 writes "VIEW-t2.5.png", time 0 writes "VIEW-t0.png", where
                // VIEW is the view name.
                string tag = windTime.ToString("0.##", CultureInfo.InvariantCulture);
                File.WriteAllBytes(Path.Combine(folder, viewName + "-t" + tag + ".png"), readback.EncodeToPNG());
            }
        }
    }
}
