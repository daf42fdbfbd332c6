/*
 * Describes the scenes of a graphics test map and turns them into camera and readout values.
 * GraphicsTest is the shape each test file's JSON is deserialized into, and Parse keeps only the
 * files that have an id, title and camera. Pose, Point and Post convert server-frame metres
 * through SiteFrame.ToUnity, using a ground-height function the caller passes in, called with
 * server-frame x and z. Clock and Conditions build the caption, and the namespace helpers append
 * the map id to a world root. The refusal texts turn a failed map request or refused plant
 * placements into messages.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// One scene of the graphics test map, as a test file lists it: a camera pose and its
    /// subjects, both in server-frame metres. Every field but the id, the title and the
    /// camera is optional.
    /// </summary>
    public sealed class GraphicsTest
    {
        public sealed class CameraPose
        {
            /// <summary>
            /// The spot the camera centres on, in server-frame metres. Pose converts the angles
            /// below from degrees to radians.
            /// </summary>
            public float x, z;
            public float distance, pitchDegrees, yawDegrees;
            public float? metres, height;
            /// <summary>
            /// Read by FieldOfView. A value outside 2–60 is ignored rather than clamped.
            /// </summary>
            public float? fovDegrees;
        }
        public sealed class PostPlace { public float x, z; }
        public sealed class SubjectPlace { public float x, z; }
        public sealed class AnimalPlace
        {
            public float x, z;
            public int? yaw;
            /// <summary>The horizontal aim this place faces: its named degrees, or — when the
            /// place names none — a fixed spiral by its index.</summary>
            public Vector2 Facing(int n)
            {
                // With no yaw named, each index turns 137.5° further, so index 2 faces 275°, which
                // spreads neighbouring animals around the circle.
                float degrees = yaw ?? n * 137.5f;
                // Yaw 0 gives (0, -1) and yaw 90 gives (1, 0).
                return new Vector2(Mathf.Sin(degrees * Mathf.Deg2Rad), -Mathf.Cos(degrees * Mathf.Deg2Rad));
            }
        }
        public sealed class AnimalPlaces
        {
            /// <summary>
            /// Either list may be null, since the animals are optional in a test file.
            /// </summary>
            public List<AnimalPlace> goats, chickens;
        }

        public string id, title, look;
        public CameraPose camera;
        /// <summary>
        /// Hours as a float. Clock turns 21.75 into "21:45".
        /// </summary>
        public float hour;
        public string weather;
        /// <summary>
        /// Conditions names a month only when the value is 1–12.
        /// </summary>
        public int? month;
        public PostPlace post;
        public string photo;
        public AnimalPlaces animals;
        public List<SubjectPlace> subjects;
        public string subjectHidden;
    }

    /// <summary>
    /// The graphics test map's client half: the world id it lives under, what may ride in
    /// a test file, how a test places the camera, and what a refusal says.
    /// </summary>
    public static class GraphicsTests
    {
        /// <summary>The map's own id.</summary>
        public const string MapWorld = "graphics-tests";

        /// <summary>
        /// Where the instrument lands when a run starts with no map recorded.
        /// </summary>
        public const string StartMapId = "graphics-tests";

        /// <summary>Real seconds the camera spends travelling between test spots.</summary>
        public const float MoveSeconds = 2.2f;

        /// <summary>The game's own horizontal field of view, in degrees.</summary>
        public const float GameFieldOfView = 42f;

        /// <summary>The narrowest field of view a test may name, in degrees.</summary>
        public const float LeastFieldOfView = 2f;

        /// <summary>The widest field of view a test may name, in degrees.</summary>
        public const float MostFieldOfView = 60f;

        /// <summary>The horizontal view a `test` wears: its own `fovDegrees` when that lies
        /// between LeastFieldOfView and MostFieldOfView, both ends inclusive; otherwise the
        /// game's own.</summary>
        public static float FieldOfView(GraphicsTest test)
        {
            // A null test or camera leaves named null, so the game's 42° applies.
            float? named = test?.camera?.fovDegrees;
            // Both ends inclusive — 2 and 60 are legal authored values.
            return named is float f && f >= LeastFieldOfView && f <= MostFieldOfView ? f : GameFieldOfView;
        }

        /// <summary>Whether a /state namespace is a map's own camera world — this map's root,
        /// or any namespace ending in it.</summary>
        public static bool IsMapNamespace(string worldNamespace) =>
            worldNamespace == MapWorld || worldNamespace?.EndsWith("/" + MapWorld, System.StringComparison.Ordinal) == true;

        /// <summary>
        /// The camera world a map's own place file is read under, given this device's own
        /// root: the root joined to the map (`{world}/graphics-tests`). Idempotent: a root
        /// that already is a map's own namespace is its own.
        /// </summary>
        public static string MapNamespaceFor(string own) =>
            IsMapNamespace(own) ? own : own + "/" + MapWorld;

        /// <summary>
        /// A map's test files, whatever of them is well-formed, in the server's list order.
        /// A file that lacks an id, wears a malformed one, has no title, or carries no
        /// camera is passed over.
        /// </summary>
        public static List<GraphicsTest> Parse(JToken tests)
        {
            var result = new List<GraphicsTest>();
            // Anything other than a JSON array, including null, yields an empty list.
            if (!(tests is JArray all)) return result;
            foreach (var item in all)
            {
                if (!(item is JObject file)) continue;
                // Members map onto the public fields by name, so a test file's keys must match the
                // field names.
                GraphicsTest test;
                try { test = file.ToObject<GraphicsTest>(); }
                catch (Newtonsoft.Json.JsonException) { continue; }
                // The id must also match IdForm. A file that fails any test is skipped silently,
                // and its neighbours are still kept.
                if (test?.id == null || !IdForm.IsMatch(test.id) || string.IsNullOrEmpty(test.title) ||
                    test.camera == null) continue;
                result.Add(test);
            }
            return result;
        }

        /// <summary>
        /// A test's weather word as the sky's own choice ("clear", "sunny", "cloudy",
        /// "rain"); anything else, or none, reads the world as it already is.
        /// </summary>
        public static SiteSeasons.SkyChoice Sky(string weather) => weather switch
        {
            "clear" => SiteSeasons.SkyChoice.Clear,
            "sunny" => SiteSeasons.SkyChoice.Sunny,
            "cloudy" => SiteSeasons.SkyChoice.Cloudy,
            "rain" => SiteSeasons.SkyChoice.Rain,
            _ => SiteSeasons.SkyChoice.World,
        };

        // The camera's height above the ground when a test names none, so its eye never
        // sits inside the terrain.
        const float GroundClearance = 4f;
        /// <summary>
        /// π/180, converting the test's degrees to the radians Pose and Post return.
        /// </summary>
        const float Deg2Rad = 0.017453292f;

        /// <summary>
        /// The camera's pose in the game's frame: the server's metres converted, the centre
        /// lifted GroundClearance above the ground at its place.
        /// Returns (center, distance, pitch, yaw), the angles in radians.
        /// </summary>
        public static (Vector3 center, float distance, float pitch, float yaw) Pose(GraphicsTest test, System.Func<float, float, float> groundY)
        {
            var c = test.camera;
            // The ground height is sampled under the centre's own x, z. Distance passes through
            // unchanged, while pitch and yaw are converted to radians.
            return (SiteFrame.ToUnity(c.x, groundY(c.x, c.z) + GroundClearance, c.z),
                c.distance, c.pitchDegrees * Deg2Rad, c.yawDegrees * Deg2Rad);
        }

        /// <summary>The camera's point: x, z in server-frame metres under the game's own frame
        /// conversion, y the ground under the point plus the height a test in metres names, or
        /// GroundClearance, as Pose frames it.</summary>
        public static Vector3 Point(GraphicsTest test, System.Func<float, float, float> groundY)
        {
            var c = test.camera;
            return SiteFrame.ToUnity(c.x, groundY(c.x, c.z) + (c.metres is float ? c.height ?? GroundClearance : GroundClearance), c.z);
        }

        /// <summary>
        /// The test's post pose — the point on the ground, and the direction toward a point
        /// `reach` ahead of the camera along its yaw. Null when the test names no post, or
        /// no camera to aim from.
        /// </summary>
        public static (Vector3 at, Vector3 facing)? Post(GraphicsTest test, System.Func<float, float, float> groundY, float reach)
        {
            var p = test?.post;
            if (p == null || test.camera == null) return null;
            // The post stands directly on the ground, with no clearance added.
            Vector3 at = SiteFrame.ToUnity(p.x, groundY(p.x, p.z), p.z);
            float yaw = test.camera.yawDegrees * Deg2Rad;
            // The aim point lies `reach` metres from the camera's centre along its yaw (sine on x,
            // cosine on z) and at the post's own height, so the facing stays horizontal. For yaw 0
            // and reach 10, it is (camera.x, camera.z + 10).
            var toward = SiteFrame.ToUnity(
                test.camera.x + Mathf.Sin(yaw) * reach, at.y,
                test.camera.z + Mathf.Cos(yaw) * reach);
            // The facing is left unnormalised, so its length varies with how far the post stands
            // from the aim point.
            return (at, toward - at);
        }

        /// <summary>
        /// Formats an hour as "HH:MM" within a single day.
        /// </summary>
        public static string Clock(float hour)
        {
            // Whole minutes of the hour wrapped into one day.
            int minutes = Mathf.RoundToInt(Mathf.Repeat(hour, 24f) * 60f) % 1440;
            // For example, -1 wraps to 23 and reads "23:00", and 23.999 rounds to 1440 minutes,
            // which the modulo turns into "00:00".
            return $"{minutes / 60:00}:{minutes % 60:00}";
        }

        /// <summary>The conditions readout a run says: "21:45 · rain · October", the named
        /// weather word when a test named one; a test without a month, or with none in
        /// 1–12, shows none.</summary>
        public static string Conditions(GraphicsTest test)
        {
            var words = new List<string> { Clock(test.hour) };
            // The weather word is shown exactly as written, even a word Sky does not recognise.
            if (!string.IsNullOrEmpty(test.weather)) words.Add(test.weather);
            int? month = test.month;
            // The month is 1-based, so October's 10 reads MonthWords[9].
            if (month is int m && m >= 1 && m <= 12) words.Add(Calendar.MonthWords[test.month.Value - 1]);
            return string.Join(" · ", words);
        }

        /// <summary>What the client shows when the map's request fails: a message for a
        /// refusal (403), for an unreachable server (0) and for a server without the map
        /// (404); everything else names the status the server said.</summary>
        public static string RefusalText(int status, JObject reply, string message)
        {
            // The server's own "error" text is preferred, and the caller's message is used only
            // when the reply carries none.
            var error = (string)reply?["error"] ?? message;
            return status switch
            {
                403 => "This server refuses the graphics test map: " + error,
                0 => "The graphics test map could not reach the server: " + error,
                404 => "This server is older than the graphics test map: it has no /debug/graphics-map. Update the server, or use a local dev server.",
                _ => $"The server could not build the graphics test map ({status}): {error}",
            };
        }

        /// <summary>What one visit's refused placements say: how many were refused and the
        /// distinct tests they belong to. Null when nothing was refused.</summary>
        public static string RefusedText(JToken refused)
        {
            if (!(refused is JArray a) || a.Count == 0) return null;
            // Entries without a "test" are left out of the id list. The count below still includes
            // them.
            var ids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(a, item => (string)item["test"]), id => id != null)));
            return $"{a.Count} of the map's plants could not be placed (tests {string.Join(", ", ids)}): "
                + "their hexes refused them. Move them in prototype/src/dev/graphics-tests.d/ID.json; the server log names each place.";
        }

        /// <summary>
        /// One lowercase letter or digit, then up to 63 lowercase letters, digits or hyphens, so
        /// 1–64 characters in all. "Tree-1" is refused for its capital letter.
        /// </summary>
        static readonly Regex IdForm = new Regex("^[a-z0-9][a-z0-9-]{0,63}$");
    }
}
