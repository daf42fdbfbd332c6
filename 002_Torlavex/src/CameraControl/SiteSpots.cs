/*
 * Reads, checks and holds the named spots for one site, each a photo or rest stance with a place,
 * heading, pitch, angle and eye height. Load finds the file and reports every problem through
 * Debug.LogError. Parse works on the text: it throws only for a wrong format or a newer version,
 * and passes each per-spot problem to the report callback before dropping that spot. ReadSpot
 * checks that the required fields exist before deserializing, then hands the spot to Problem for
 * range checks; callers can also run Problem on spots built in code. AsShot and Pose reuse
 * SiteShots to place the camera.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// Named stances on a site map. A spot is a place the watcher can go
    /// to: sit down (rest), or stand and look at something from there
    /// (photo).
    ///
    /// The file is JSON and every value is checked here: a spot that is
    /// written wrongly is reported and left out, and it does not take the
    /// other spots with it.
    /// </summary>
    public sealed class SiteSpots
    {
        /// <summary>
        /// Must appear in the file's format field; any other value, a missing one included, makes
        /// Parse throw.
        /// </summary>
        public const string FormatName = "torlavex-site-spots";
        /// <summary>
        /// Files of this version or lower are read; a higher one makes Parse throw.
        /// </summary>
        public const int FormatVersion = 1;
        /// <summary>
        /// The two allowed kind values. The match is exact, so "Photo" is rejected.
        /// </summary>
        public const string Photo = "photo";
        public const string Rest = "rest";

        /// <summary>
        /// Starting values for a spot made in code. A file must state fov and eyeHeight itself, so
        /// these never fill in for a missing field.
        /// </summary>
        public const float DefaultFov = 42f;
        public const float DefaultEyeHeight = 1.5f;
        /// <summary>
        /// Inclusive bounds used by Problem: pitch -80 to 80, fov 15 to 100, eye height 0.3 to 60,
        /// lookYaw and lookPitch 0 to 90, and reach up to 20.
        /// </summary>
        public const float MinPitch = -80f;
        public const float MaxPitch = 80f;
        public const float MinFov = 15f;
        public const float MaxFov = 100f;
        public const float MinEyeHeight = 0.3f;
        public const float MaxEyeHeight = 60f;
        public const float MaxLook = 90f;
        public const float MaxReach = 20f;

        public string format = FormatName;
        public int version = FormatVersion;
        public string siteId;
        /// <summary>
        /// Only spots that passed every check, in file order; after Parse their ids are unique.
        /// </summary>
        public List<Spot> spots = new List<Spot>();

        public sealed class Position
        {
            public float x;
            public float z;
        }

        public sealed class Spot
        {
            public string id;
            public string name;
            public float yaw;
            public float pitch;
            /// <summary>
            /// These optional values stay null when the file leaves them out, and null ones are
            /// omitted when written, so an absent value stays distinct from zero.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public float? lookYaw;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public float? lookPitch;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public float? reach;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public float? chairYaw;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string note;
            /// <summary>
            /// Starts as photo, but Parse requires kind in the file, so this only applies to spots
            /// made in code.
            /// </summary>
            public string kind = Photo;
            public Position position = new Position();
            public float fov = DefaultFov;
            public float eyeHeight = DefaultEyeHeight;
        }

        /// <summary>The first spot of a kind, in file order; null when there is none.</summary>
        public Spot First(string kind)
        {
            // Uses exact string equality, so a kind written in other case finds nothing.
            return spots.Find(spot => spot.kind == kind);
        }

        public Spot Find(string id)
        {
            // Returns the first match. After Parse ids are unique, so it is also the only match.
            return spots.Find(spot => spot.id == id);
        }

        // ---- reading -----------------------------------------------------

        /// <summary>The app's own copy of a site's spots.</summary>
        public static string PathOf(string siteId)
        {
            // The site id becomes the file name unchanged; Load guards against an empty one.
            return Path.Combine(StreamingFiles.Root, "Torlavex", "Spots", siteId + ".json");
        }

        public static SiteSpots Load(string siteId)
        {
            if (string.IsNullOrEmpty(siteId)) return null;
            string path = PathOf(siteId);
            if (!File.Exists(path)) return null;
            try
            {
                // Per-spot problems are logged with the path but do not stop the load.
                return Parse(File.ReadAllText(path), siteId, problem =>
                    Debug.LogError("Site spots: " + path + ": " + problem));
            }
            catch (Exception e)
            {
                // A file that cannot be read is reported rather than allowed
                // to take the rest of the app with it.
                Debug.LogError("Site spots: " + path + " could not be read: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Read the text, check it, and keep the spots that are sound; a
        /// spot that is broken is reported and left out.
        /// Throws when the whole file is of a format or version this copy
        /// does not read.
        /// </summary>
        public static SiteSpots Parse(string json, string siteId, Action<string> report)
        {
            // Text that is not a JSON object throws here and reaches the caller.
            var root = JObject.Parse(json);

            // The format and its version are checked before anything else.
            string format = (string)root["format"];
            // A missing format reads as null and fails this test too, giving a message with empty
            // quotes.
            if (format != FormatName)
                throw new FormatException("format is \"" + format + "\", not \"" + FormatName + "\"");
            JToken version = root["version"];
            // The version must be a JSON integer, so 1.0 or "1" counts as no version.
            if (version == null || version.Type != JTokenType.Integer)
                throw new FormatException("no version");
            int n = (int)version;
            // Only newer versions are refused; 0 or a negative number passes.
            if (n > FormatVersion)
                throw new FormatException("version " + n + " is newer than this app reads (" + FormatVersion + ")");

            // The version kept is the one the file states, not FormatVersion.
            var file = new SiteSpots { version = n, siteId = (string)root["siteId"] };
            // A mismatched siteId is reported, not refused, and the file keeps the id it states.
            // An empty expected id skips this test.
            if (!string.IsNullOrEmpty(siteId) && file.siteId != siteId)
                report?.Invoke("siteId is \"" + file.siteId + "\", expected \"" + siteId + "\"");
            // Missing spots, or spots that are not an array, give a file with an empty list.
            if (!(root["spots"] is JArray array)) return file;

            var ids = new HashSet<string>();
            foreach (JToken item in array)
            {
                string problem = ReadSpot(item, out Spot spot);
                // The duplicate test runs only on sound spots, so a broken spot does not claim its
                // id. When two sound spots share the id bench, the first is kept and the second is
                // reported.
                if (problem == null && !ids.Add(spot.id))
                    problem = "spot \"" + spot.id + "\": the id is used twice";
                if (problem != null)
                {
                    report?.Invoke(problem);
                    continue;
                }
                file.spots.Add(spot);
            }
            return file;
        }

        /// <summary>
        /// One spot, checked in full: Newtonsoft would read a missing number
        /// as 0, so the required fields are checked before reading.
        /// </summary>
        static string ReadSpot(JToken item, out Spot spot)
        {
            spot = null;
            // Whenever a problem string is returned, Parse drops the spot, whatever the out value
            // holds.
            if (!(item is JObject o)) return "a spot is not an object";
            // The id is read raw, before it is checked, only for messages; a missing id shows as
            // empty quotes.
            string named = "spot \"" + (string)(o["id"] as JValue) + "\"";
            foreach (string field in RequiredFields)
            {
                // A field set to JSON null counts as missing, the same as an absent one.
                if (o[field] == null || o[field].Type == JTokenType.Null)
                    return named + ": no " + field;
            }
            // position must be present above, and its x and z must also be present, since a
            // missing one would read as 0.
            if (!(o["position"] is JObject position) || position["x"] == null || position["z"] == null)
                return named + ": the position needs x and z";
            try
            {
                // Wrong value types, such as text where a number belongs, throw here and become
                // the spot's problem message.
                spot = o.ToObject<Spot>();
            }
            catch (Exception e)
            {
                return named + ": " + e.Message;
            }
            // Every required field is now present; Problem checks their values and ranges.
            return Problem(spot);
        }

        /// <summary>Why the spot cannot be used, or null when it can.</summary>
        public static string Problem(Spot spot)
        {
            // Checks run in order and only the first failure is reported. A spot with both a bad
            // id and a bad yaw reports the id.
            if (spot == null) return "a spot is null";
            string named = "spot \"" + spot.id + "\"";
            if (!ValidId(spot.id)) return named + ": the id must be lower case letters, digits and dashes";
            if (Array.IndexOf(Kinds, spot.kind) < 0)
                return named + ": kind \"" + spot.kind + "\" is not photo or rest";
            if (string.IsNullOrWhiteSpace(spot.name)) return named + ": no name";
            // Finite rejects NaN and infinities.
            if (spot.position == null || !Finite(spot.position.x) || !Finite(spot.position.z))
                return named + ": no position";
            // Yaw includes 0 and excludes 360, so 359.9 passes and 360 fails; there is no
            // wrapping.
            if (!Finite(spot.yaw) || spot.yaw < 0f || spot.yaw >= 360f)
                return named + ": yaw " + spot.yaw + " is not 0 to 360";
            if (!Within(spot.pitch, MinPitch, MaxPitch))
                return named + ": pitch " + spot.pitch + " is not " + MinPitch + " to " + MaxPitch;
            if (!Within(spot.fov, MinFov, MaxFov))
                return named + ": fov " + spot.fov + " is not " + MinFov + " to " + MaxFov;
            if (!Within(spot.eyeHeight, MinEyeHeight, MaxEyeHeight))
                return named + ": eyeHeight " + spot.eyeHeight + " is not " + MinEyeHeight + " to " + MaxEyeHeight;
            // Optional values are checked only when present.
            if (spot.lookYaw is float lookYaw && !Within(lookYaw, 0f, MaxLook))
                return named + ": lookYaw " + lookYaw + " is not 0 to " + MaxLook;
            if (spot.lookPitch is float lookPitch && !Within(lookPitch, 0f, MaxLook))
                return named + ": lookPitch " + lookPitch + " is not 0 to " + MaxLook;
            if (spot.reach is float reach && !Within(reach, 0.5f, MaxReach))
                return named + ": reach " + reach + " is not 0.5 to " + MaxReach;
            // Same half-open 0 to 360 rule as yaw.
            if (spot.chairYaw is float chairYaw && (!Finite(chairYaw) || chairYaw < 0f || chairYaw >= 360f))
                return named + ": chairYaw " + chairYaw + " is not 0 to 360";
            return null;
        }

        /// <summary>
        /// Searched with Array.IndexOf, which matches case-sensitively; a null kind is never found.
        /// </summary>
        public static readonly string[] Kinds = { Photo, Rest };

        /// <summary>
        /// Checked for presence before deserializing; the optional look, reach, chair and note
        /// values are not listed.
        /// </summary>
        static readonly string[] RequiredFields =
            { "id", "kind", "name", "position", "yaw", "pitch", "fov", "eyeHeight" };

        public static bool ValidId(string id)
        {
            // An id has 1 to 48 characters of a-z, 0-9 and dashes, and does not start or end with
            // a dash. "north-bench" and "a--b" pass; "-bench", "Bench" and "bench_2" fail.
            if (string.IsNullOrEmpty(id) || id.Length > 48) return false;
            if (id[0] == '-' || id[id.Length - 1] == '-') return false;
            foreach (char c in id)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-';
                if (!ok) return false;
            }
            return true;
        }

        // ---- what the spot means as a shot --------------------------------

        /// <summary>
        /// The spot in the form a site shot is drawn with; the identifier
        /// becomes the shot's.
        /// </summary>
        public static SiteShots.Shot AsShot(Spot spot)
        {
            // Only place, heading, pitch and eye height are carried over. The shot keeps its
            // 76-degree horizontal angle, roll 0 and zero video seconds, and the spot's fov, look,
            // reach and chair values are not used. position must not be null.
            return new SiteShots.Shot
            {
                id = spot.id,
                label = spot.name,
                x = spot.position.x,
                z = spot.position.z,
                heightAboveGroundMeters = spot.eyeHeight,
                headingDegrees = spot.yaw,
                pitchDegrees = spot.pitch
            };
        }

        /// <summary>
        /// Where the camera is placed and the way it looks for this spot;
        /// the ground is handed in the same way it is for a shot.
        /// </summary>
        public static (Vector3 position, Quaternion rotation) Pose(Spot spot, Func<float, float, float> groundY)
        {
            // eyeHeight becomes the height above ground and yaw the heading, so spot yaw follows
            // the shot rule: 0 looks along -z and 90 along +x.
            return SiteShots.Pose(AsShot(spot), groundY);
        }

        // ---- the values' bounds --------------------------------------------

        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// Both ends are inclusive, and NaN or an infinity always fails.
        /// </summary>
        static bool Within(float v, float low, float high) => Finite(v) && v >= low && v <= high;
    }
}
