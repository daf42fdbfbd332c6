/*
 * Turns the authored camera block for one tutorial into a checked TutorialCamera and answers which
 * shot applies at a given step. Load finds the site's override file, reads it through
 * SiteOverrides and reuses an earlier result while that read returns the same object. Parse
 * validates each pose and throws InvalidDataException with the file path and JSON key on the first
 * problem. For and Own then look up poses by step. Pose.Target and Pose.FramePoints turn site
 * coordinates into scene points, using a ground-height callback supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// Where the camera frames each step of a tutorial, and where the place a
    /// step is about stands. The `why` a pose carries is the author's reason for
    /// that shot: it is read from the file, never derived.
    ///
    /// Position is the site's X/Z in meters, as for objectives and seeds; the
    /// target sits `liftMeters` above the ground at that spot.
    /// </summary>
    public sealed class TutorialCamera
    {
        /// <summary>
        /// Keyed by site id and tutorial id joined with a newline. Each entry keeps the JObject it
        /// was parsed from, so a hit can be checked against the current read. A null result is
        /// stored as well.
        /// </summary>
        private static readonly Dictionary<string, (JObject, TutorialCamera)> loaded =
            new Dictionary<string, (JObject, TutorialCamera)>(StringComparer.Ordinal);

        public sealed class Pose
        {
            /// <summary>
            /// The tutorial step id. The plantWithSeeds pose carries "yard" here instead.
            /// </summary>
            public string Step;
            public float X;
            public float Z;
            /// <summary>Meters above the ground at (x, z) that the target sits at.</summary>
            public float LiftMeters;
            /// <summary>Meters from the target to the camera.</summary>
            public float DistanceMeters;
            /// <summary>Degrees above the target's own horizontal.</summary>
            public float PitchDegrees;
            /// <summary>Degrees around the globe: 0 north, 90 east.</summary>
            public float HeadingDegrees;
            /// <summary>Corners in site meters, height in meters above the ground there.</summary>
            public Vector3[] Frame = Array.Empty<Vector3>();
            public string Why;

            /// <summary>The look's yaw: zero faces north, a quarter turn faces east.</summary>
            public float Yaw => -HeadingDegrees * Mathf.Deg2Rad;
            public float Pitch => PitchDegrees * Mathf.Deg2Rad;

            /// <summary>
            /// groundY receives (x, z) and returns the ground height there. LiftMeters is added to
            /// that height before SiteFrame.ToUnity receives x, height and z.
            /// </summary>
            public Vector3 Target(Func<float, float, float> groundY) =>
                SiteFrame.ToUnity(X, groundY(X, Z) + LiftMeters, Z);

            /// <summary>The frame's corners placed on the ground, in the order they were authored.</summary>
            public List<Vector3> FramePoints(Func<float, float, float> groundY)
            {
                var points = new List<Vector3>(Frame.Length);
                // Each corner keeps x in x, the height above ground in y and z in z, as Parse
                // stores it. The corner's height is added to the ground height at that corner's
                // own x and z.
                foreach (var c in Frame) points.Add(SiteFrame.ToUnity(c.x, groundY(c.x, c.z) + c.y, c.z));
                return points;
            }
        }

        public string TutorialId;
        /// <summary>
        /// Null when the block has no fieldGate; otherwise a non-empty string.
        /// </summary>
        public string FieldGate;
        /// <summary>
        /// Holds at most one pose per step, in the tutorial's step order, because Parse fills it by
        /// walking the steps. For depends on that order.
        /// </summary>
        public readonly List<Pose> Poses = new List<Pose>();
        /// <summary>
        /// Where the camera looks while the seeds go in. It carries no x, z or
        /// frame of its own.
        /// </summary>
        public Pose PlantWithSeeds;

        /// <summary>The pose with its aim moved to (x, z): same pull back and angle with the spot changed.</summary>
        public static Pose Over(Pose pose, float x, float z) => new Pose
        {
            Step = pose.Step, X = x, Z = z,
            LiftMeters = pose.LiftMeters, DistanceMeters = pose.DistanceMeters,
            PitchDegrees = pose.PitchDegrees, HeadingDegrees = pose.HeadingDegrees,
            Frame = pose.Frame, Why = pose.Why,
        };

        /// <summary>
        /// The pose in force while `stepId` shows: the latest pose whose
        /// step the tutorial reaches by then, so a step shows the camera the last
        /// move set.
        /// </summary>
        public Pose For(string stepId)
        {
            string[] order = Tutorial.StepsOf(TutorialId);
            // An unknown tutorial, a null step or a step not in the tutorial gives -1, and the
            // method returns null.
            int at = order == null || stepId == null ? -1 : Array.IndexOf(order, stepId);
            if (at < 0) return null;
            Pose current = null;
            // The last qualifying pose wins. With steps [a, b, c] and poses at a and c, For("b")
            // sets current to a and skips c, whose index 2 is greater than 1. It returns null when
            // no pose sits at or before the step.
            foreach (Pose pose in Poses) if (Array.IndexOf(order, pose.Step) <= at) current = pose;
            return current;
        }

        /// <summary>The pose for this step's own shot.</summary>
        public Pose Own(string stepId) => Poses.Find(p => p.Step == stepId);

        /// <summary>
        /// The tutorialCamera block for this tutorial from the site's override
        /// file, or null when the file sets none. A structurally bad entry
        /// throws. Results are cached per site and tutorial for as long as the
        /// override file reads back as the same object.
        /// </summary>
        public static TutorialCamera Load(string siteId, string tutorialId)
        {
            if (string.IsNullOrEmpty(siteId) || string.IsNullOrEmpty(tutorialId)) return null;
            string path = SiteOverrides.PathOf(siteId);
            // A missing file returns null without touching the cache.
            if (!File.Exists(path)) return null;
            JObject props = SiteOverrides.Read(path);
            string key = siteId + "\n" + tutorialId;
            // A hit requires the very same JObject instance as before. An equal but different
            // object from a later read forces a fresh parse.
            lock (loaded) if (loaded.TryGetValue(key, out var hit) && ReferenceEquals(hit.Item1, props)) return hit.Item2;
            // When tutorialCamera is absent or not an object, or this tutorial has no entry, the
            // entry is null and Parse returns null.
            TutorialCamera result = Parse((props["tutorialCamera"] as JObject)?[tutorialId], tutorialId, path);
            lock (loaded) loaded[key] = (props, result);
            return result;
        }

        public static TutorialCamera Parse(JToken entry, string tutorialId, string path)
        {
            string Where(string what) => $"{path}: tutorialCamera.{tutorialId}{what}";
            float Number(JToken value, string what)
            {
                // Only JSON integers and floats pass. Missing values, null and numeric strings
                // such as "5" throw. A double too large for float becomes infinity and then fails
                // the range checks below.
                if (!(value is JValue { Type: JTokenType.Integer or JTokenType.Float } jv)) throw new InvalidDataException(Where($".{what} needs a number."));
                return (float)(double)jv;
            }
            Pose Read(JToken token, string step, string key, bool placed)
            {
                var pose = token as JObject ?? throw new InvalidDataException(Where($".{key} must be an object."));
                // An unplaced pose must not carry its own spot. Its zero X and Z are placeholders
                // for Over to replace.
                if (!placed && (pose["x"] != null || pose["z"] != null || pose["frame"] != null))
                    throw new InvalidDataException(Where($".{key} has no x, z or frame: its target is the hex it shows."));
                var p = new Pose { Step = step };
                p.X = placed ? Number(pose["x"], $"{key}.x") : 0f;
                p.Z = placed ? Number(pose["z"], $"{key}.z") : 0f;
                // liftMeters is the only optional number and defaults to zero.
                p.LiftMeters = pose["liftMeters"] == null ? 0f : Number(pose["liftMeters"], $"{key}.liftMeters");
                p.DistanceMeters = Number(pose["distanceMeters"], $"{key}.distanceMeters");
                p.PitchDegrees = Number(pose["pitchDegrees"], $"{key}.pitchDegrees");
                p.HeadingDegrees = Number(pose["headingDegrees"], $"{key}.headingDegrees");
                // A missing, non-string, empty or whitespace-only why throws.
                p.Why = pose["why"] is JValue { Type: JTokenType.String } why && !string.IsNullOrWhiteSpace((string)why)
                    ? (string)why
                    : throw new InvalidDataException(Where($".{key}.why must say why the pose stands where it does."));
                if (pose["frame"] is { } frame)
                {
                    var corners = new List<Vector3>();
                    foreach (var token2 in frame as JArray ?? throw new InvalidDataException(Where($".{key}.frame must be a list of [x, z, height].")))
                    {
                        if (!(token2 is JArray { Count: 3 } point)) throw new InvalidDataException(Where($".{key}.frame: each point is [x, z, height]."));
                        // Authored points are [x, z, height] and are stored as Vector3(x, height,
                        // z). For example, [10, 20, 1.5] becomes (10, 1.5, 20).
                        corners.Add(new Vector3(Number(point[0], $"{key}.frame x"), Number(point[2], $"{key}.frame height"), Number(point[1], $"{key}.frame z")));
                    }
                    p.Frame = corners.ToArray();
                }
                // The ranges are written as negated conditions so that a NaN, which fails every
                // comparison, is rejected. They run after the frame is read, so frame errors are
                // reported first.
                if (!(p.DistanceMeters >= 3f && p.DistanceMeters <= 1000f))
                    throw new InvalidDataException(Where($".{key}.distanceMeters must be 3 to 1,000 m."));
                if (!(p.PitchDegrees >= 16.1f && p.PitchDegrees <= 75.6f))
                    throw new InvalidDataException(Where($".{key}.pitchDegrees must be 16.1 to 75.6 degrees (the site camera's pitch limits)."));
                if (!(p.HeadingDegrees >= 0f && p.HeadingDegrees < 360f))
                    throw new InvalidDataException(Where($".{key}.headingDegrees must be 0 to under 360 (0 north, 90 east)."));
                return p;
            }
            // An absent entry is not an error. The unknown-tutorial check below only runs when an
            // entry exists.
            if (entry == null) return null;
            if (!(entry is JObject block)) throw new InvalidDataException(Where(" must be an object."));
            string[] steps = Tutorial.StepsOf(tutorialId) ?? throw new InvalidDataException(Where(": no tutorial has this id."));
            var camera = new TutorialCamera { TutorialId = tutorialId };
            if (block["fieldGate"] is { } gate)
            {
                // A gate that is present must be a non-empty string; null or a number throws.
                camera.FieldGate = gate is JValue { Type: JTokenType.String } gv && !string.IsNullOrEmpty((string)gv)
                    ? (string)gv
                    : throw new InvalidDataException(Where(".fieldGate must be a gate's id."));
            }
            var poses = block["poses"] as JObject ?? throw new InvalidDataException(Where(" needs \"poses\", an object of poses by step id."));
            // Walking the tutorial's steps rather than the JSON keys puts Poses in step order
            // whatever order the file lists them.
            foreach (string step in steps)
            {
                if (poses[step] is JToken token) camera.Poses.Add(Read(token, step, $"poses.{step}", true));
            }
            if (block["plantWithSeeds"] is { } seeds)
            {
                camera.PlantWithSeeds = Read(seeds, "yard", "plantWithSeeds", false);
            }
            // This runs after the poses are read, so a malformed pose under a valid step is
            // reported before an unknown step key. The error lists the tutorial's valid steps.
            foreach (var extra in poses.Properties())
            {
                if (Array.IndexOf(steps, extra.Name) < 0)
                    throw new InvalidDataException(Where($".poses: {extra.Name} is not a step of {tutorialId} ({string.Join(", ", steps)})."));
            }
            return camera;
        }
    }
}
