/*
 * Holds the helper types that the window test hooks use to stage scenes and record what they show.
 * Selectors supplies small delegates for LINQ queries and CSV rows. ActionBoxCapture, CelScene and
 * CowPoseScene each carry one capture run's scene objects, output folder and log: they place the
 * camera, wait for frames to render, then write an image and a log line. WindowClick films the
 * screen at a fixed rate while pressing interface elements. CowPoseScene and GoatTrails turn
 * per-frame hoof positions into slip figures, and DogWalk and LongWalk describe or pick walking
 * animals. None of these types assigns its own public fields, so the caller must fill them before
 * calling any method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        private sealed partial class Selectors
        {
            /// <summary>
            /// Builds one CSV row per sound event, numbered from 1, so k = 0 gives row 1. The
            /// invariant formatter keeps a dot as the decimal mark under any culture, so 1.5
            /// seconds prints as 1.500. The non-nullable double casts expect sentAt, soundAt,
            /// endAt, volume and distance to hold numbers.
            /// </summary>
            internal string SoundRow(JObject it, int k) =>
                FormattableString.Invariant(
                    $"{k + 1},{it["hex"]},{(double)it["sentAt"]:0.000},{(double)it["soundAt"]:0.000},{(double)it["endAt"]:0.000},{it["verb"]},{it["clip"]},{(double)it["volume"]:0.000},{(double)it["distance"]:0.0},{it["xpShown"]},{it["xpText"]}");

            /// <summary>
            /// Sort or selection key for a (time, event) pair: the time it was heard.
            /// </summary>
            internal float HeardAt((float, JObject) heard) => heard.Item1;

            /// <summary>
            /// Prints the current tally for the key in Item1 with thousands grouping, followed by
            /// the label in Item2; with no current ProgressionState the count falls back to 0. For
            /// example, 12345 with the label "trees" gives "12,345 trees" under an English culture,
            /// since this format uses the current culture.
            /// </summary>
            internal string TallyText((string, string) k) =>
                string.Format("{0:#,##0} {1}", ProgressionState.Current?.Tally(k.Item1) ?? 0L, k.Item2);

            /// <summary>
            /// Ordering key: ground cover maps to 0 and everything else to 1, so an ascending sort
            /// lists ground cover first.
            /// </summary>
            internal int CoverFirst(SpeciesCatalog.Entry e) => e.isGroundCover ? 0 : 1;

            internal string EntryId(SpeciesCatalog.Entry e) => e.id;

            internal bool NotGrowth(string n) => n != "growth";

            internal string CellIndex(SiteData.Cell c) => c.index;

            internal string TestId(GraphicsTest t) => t.id;

            /// <summary>
            /// Keeps tree entries whose growth is 4 or more; an entry with no growth value counts
            /// as 1 and is left out.
            /// </summary>
            internal bool GrownTree((string, JObject) e) =>
                e.Item1 == "tree" && ((int?)e.Item2["growth"] ?? 1) >= 4;

            internal JObject Entry((string, JObject) e) => e.Item2;

            internal string DogId((string, GameObject, DogState) d) => d.Item1;

            /// <summary>
            /// Reads the second comma-separated field, so a line with no comma throws
            /// IndexOutOfRangeException.
            /// </summary>
            internal bool IsSquawk(string line) => line.Split(',')[1] == "chicken-squawk";

            internal string Trimmed(string s) => s.Trim();

            internal bool NotEmpty(string s) => s.Length > 0;

            internal bool NotNull(string id) => id != null;

            internal float CellX(SiteData.Cell c) => c.x;

            internal float CellZ(SiteData.Cell c) => c.z;

            /// <summary>
            /// Writes the key, touch time, touch frame, crash time and crash frame, then the gap in
            /// milliseconds, the gap in frames, and the rise. A negative time or frame means that
            /// end was not seen, so each gap column stays empty unless both ends are non-negative.
            /// For example, touchAt 1.20 and crashAt 1.45 give 250 ms, and touchFrame 30 with
            /// crashFrame 45 gives 15.
            /// </summary>
            internal string FallRow(KeyValuePair<string, FallReading> e) =>
                string.Format("{0},{1},{2},{3},{4},", e.Key, OrBlank(e.Value.touchAt), e.Value.touchFrame,
                    OrBlank(e.Value.crashAt), e.Value.crashFrame) +
                (e.Value.touchAt >= 0f && e.Value.crashAt >= 0f
                    ? ((e.Value.crashAt - e.Value.touchAt) * 1000f).ToString("0", CultureInfo.InvariantCulture)
                    : "") + "," +
                (e.Value.touchFrame >= 0 && e.Value.crashFrame >= 0
                    ? (e.Value.crashFrame - e.Value.touchFrame).ToString(CultureInfo.InvariantCulture)
                    : "") + "," + OrBlank(e.Value.rise);

            /// <summary>
            /// For example, ("drop", 2.5f) becomes "drop,2.500".
            /// </summary>
            internal string TimingRow((string, float) e) =>
                e.Item1 + "," + e.Item2.ToString("0.000", CultureInfo.InvariantCulture);

            /// <summary>
            /// Matches the thud-heard rows of a sound log by a fixed substring.
            /// </summary>
            internal bool IsHeardThud(string line) => line.Contains(",thud,heard,");

            internal bool IsTreeHeard(string line) => line.EndsWith(",she hears a tree hit the ground");
        }

        /// <summary>
        /// Stages a painted figure and a fixed camera. Look sets eye and look, Place moves the
        /// figure each frame, and Aim points the main camera.
        /// </summary>
        private sealed class CelScene
        {
            public SiteBootstrap bootstrap;
            public Vector2 at;
            public Vector2 celAt;
            public bool walking;
            public float walkStart;
            public Vector2 celWalkFrom;
            public Vector2 facing;
            public CelPuppet cel;
            public Vector3 eye;
            public Vector3 look;
            public string output;

            /// <summary>
            /// Lifts a map point onto the ground and converts it to Unity space.
            /// </summary>
            internal Vector3 W(Vector2 p) => SiteFrame.ToUnity(p.x, bootstrap.GroundY(p.x, p.y), p.y);

            /// <summary>
            /// Turns a map direction into a flat Unity unit vector by subtracting two ground
            /// points, then zeroing the height. Without that step a slope would tilt the figure's
            /// facing.
            /// </summary>
            internal Vector3 Out(Vector2 d)
            {
                var flat = W(at + d) - W(at);
                flat.y = 0f;
                return flat.normalized;
            }

            /// <summary>
            /// Where the sun stands at the given hour, as a map direction.
            /// </summary>
            internal Vector2 MapSun(float hour)
            {
                // Drops the sun's height, then converts two Unity points back to the map and takes
                // their difference. This keeps the result in the same frame as facing and at.
                var sun = SiteLighting.SunDirection(hour);
                var here = W(at);
                var (ex, ez) = SiteFrame.FromUnity(here);
                var (sx, sz) = SiteFrame.FromUnity(here + new Vector3(sun.x, 0f, sun.z));
                return new Vector2(sx - ex, sz - ez).normalized;
            }

            /// <summary>
            /// While walking, the figure moves 0.6 map units per second from celWalkFrom along
            /// facing, and the walk phase advances by WalkLength per second. For example, 2 s after
            /// walkStart it stands at celWalkFrom + facing × 1.2 with movement 2 × WalkLength.
            /// Max(0, …) keeps it at the start if walkStart lies ahead of Time.time.
            /// </summary>
            internal void Place()
            {
                var camera = Camera.main;
                var position = celAt;
                var movement = Time.time;
                if (walking)
                {
                    var f = Mathf.Max(0f, Time.time - walkStart) * CelWalkSpeed;
                    position = celWalkFrom + facing * f;
                    movement = f / CelWalkSpeed * cel.WalkLength;
                }
                // This local hides the field at, but Out(facing) below still measures from the
                // field.
                var at = W(position);
                // The scale boost depends on the camera's distance to the figure and its height
                // above the ground below it. Without a main camera the scale stays 1.
                float boost = camera != null
                    ? GoatDisplay.DistanceBoost(Vector3.Distance(camera.transform.position, at),
                        camera.transform.position.y - bootstrap.GroundY(
                            SiteFrame.FromUnity(camera.transform.position).Item1,
                            SiteFrame.FromUnity(camera.transform.position).Item2))
                    : 1f;
                cel.Root.transform.SetPositionAndRotation(at,
                    Quaternion.LookRotation(Out(facing), Vector3.up));
                cel.Root.transform.localScale = Vector3.one * boost;
                cel.Pose(walking, movement);
            }

            internal void Aim()
            {
                var camera = Camera.main;
                if (camera != null) camera.transform.SetPositionAndRotation(eye,
                    Quaternion.LookRotation(look - eye, Vector3.up));
            }

            /// <summary>
            /// Places the figure and aims the camera again every frame for the given real-time
            /// span, so a walking figure keeps moving and stays in view.
            /// </summary>
            internal IEnumerator HoldFor(float seconds)
            {
                var end = Time.realtimeSinceStartup + seconds;
                while (Time.realtimeSinceStartup < end)
                {
                    Place();
                    Aim();
                    yield return null;
                }
            }

            /// <summary>
            /// One frame after placing plus the end-of-frame wait ensures the saved image shows the
            /// new pose.
            /// </summary>
            internal IEnumerator Shot(string name)
            {
                Place();
                Aim();
                yield return null;
                yield return new WaitForEndOfFrame();
                var picture = CanvasShot();
                File.WriteAllBytes(Path.Combine(output, name + ".jpg"), picture.EncodeToJPG(92));
                UnityEngine.Object.Destroy(picture);
                Debug.Log("Cel figure capture: " + name);
            }

            /// <summary>
            /// The eye sits distance units from middle along outward, height units above the ground
            /// at that spot. The target is lookHeight units above the ground at middle.
            /// </summary>
            internal void Look(Vector2 middle, Vector2 outward, float distance,
                float height, float lookHeight)
            {
                var eyePoint = middle + outward.normalized * distance;
                eye = SiteFrame.ToUnity(eyePoint.x, bootstrap.GroundY(eyePoint.x, eyePoint.y) + height,
                    eyePoint.y);
                look = W(middle) + Vector3.up * lookHeight;
            }
        }

        /// <summary>
        /// Films the screen while pressing interface elements. Film and Press run side by side and
        /// share start, so frame and press times line up.
        /// </summary>
        private sealed class WindowClick
        {
            public float start;
            public string dir;
            public List<string> frames;
            public bool filming;
            public int failed;
            public List<string> presses;
            public GlobeHud globe;

            internal float Elapsed() => Time.realtimeSinceStartup - start;

            /// <summary>
            /// Schedules frames 1/15 s apart and keeps running until filming is cleared. The next
            /// time moves forward by a fixed step rather than from the current time, so after a
            /// slow frame it catches up by shooting on consecutive frames. For example, frames fall
            /// near 0, 0.067 and 0.133 s. Each frame is logged as "index,seconds".
            /// </summary>
            internal IEnumerator Film()
            {
                var shot = 0;
                var next = 0f;
                while (filming)
                {
                    if (Elapsed() < next)
                    {
                        yield return null;
                        continue;
                    }
                    next += 1f / 15f;
                    yield return new WaitForEndOfFrame();
                    var picture = CanvasShot();
                    File.WriteAllBytes(Path.Combine(dir, $"{shot:0000}.jpg"), picture.EncodeToJPG(90));
                    frames.Add(FormattableString.Invariant($"{shot},{Elapsed():0.000}"));
                    UnityEngine.Object.Destroy(picture);
                    shot++;
                }
            }

            /// <summary>
            /// Waits at least 0.6 s, then up to 5 s in total, for the element to exist and have an
            /// on-screen point. After a timeout it looks the element up once more and tries to
            /// click anyway. A missing element or a null result from Click counts as a failure and
            /// adds no press entry.
            /// </summary>
            internal IEnumerator Press(Func<VisualElement> find, string what)
            {
                var earliest = Time.realtimeSinceStartup + 0.6f;
                var latest = Time.realtimeSinceStartup + 5f;
                VisualElement element = null;
                while (Time.realtimeSinceStartup < latest)
                {
                    if (Time.realtimeSinceStartup >= earliest && (element = find()) != null &&
                        InterfaceClick.PointOn(element).HasValue)
                        break;
                    yield return null;
                }
                if (element == null) element = find();
                if (element == null || InterfaceClick.Click(element, EventModifiers.None, 1) == null)
                {
                    failed++;
                    Debug.LogError("Window clicks: FAIL " + what + ": missing or not on the screen");
                    yield break;
                }
                presses.Add(FormattableString.Invariant($"{Elapsed():0.000},{what}"));
                Debug.Log($"Window clicks: pressed {what} at {Elapsed():0.00} s");
            }

            internal VisualElement Explore() => globe.ExploreButton;

            internal VisualElement RowMore() => globe.RowMoreForTest("ohia-lani");

            internal VisualElement PickerIntro() => globe.PickerIntro("ohia-lani");

            /// <summary>
            /// Gives null when no list card is open, which Press records as a failed press.
            /// </summary>
            internal VisualElement ListBack() =>
                globe.ListCardForTest?.Q<Button>("planet-card-back");
        }

        /// <summary>
        /// Frames one cow, captures stills and sequences, and collects per-frame hoof positions in
        /// samples for Report.
        /// </summary>
        private sealed class CowPoseScene
        {
            public SiteBootstrap bootstrap;
            public GameObject root;
            public Vector3 lookOutward;
            public float lookDistance;
            public float lookHeight;
            public Hud hud;
            public string output;
            public List<string> log;
            public CowReviewPose script;
            public WorldView view;
            public string id;
            public List<(float, (Vector3, float)[])> samples;

            internal double Now() => bootstrap.ServerNow;

            /// <summary>
            /// Converts the root's Unity forward into a normalised map direction.
            /// </summary>
            internal Vector2 Heading()
            {
                var (x, z) = SiteFrame.FromUnity(root.transform.forward);
                return new Vector2(x, z).normalized;
            }

            internal Vector3 Right() => root.transform.right;

            internal float Ground(Vector3 at)
            {
                var (x, z) = SiteFrame.FromUnity(at);
                return bootstrap.GroundY(x, z);
            }

            /// <summary>
            /// For a side view, the side vector flips when the ground is lower on the negative
            /// side, so the eye always goes to the flank with lower ground. Any unknown kind falls
            /// back to a side view. The outward vector is flattened before Place uses it.
            /// </summary>
            internal void Aim(string kind, float distance, float height)
            {
                var forward = root.transform.forward;
                var side = Right();
                if (kind == "side" && Ground(root.transform.position - side * distance) <
                    Ground(root.transform.position + side * distance))
                    side = -side;
                Vector3 outward;
                switch (kind)
                {
                    case "front":
                        outward = forward;
                        break;
                    case "quarter":
                        outward = (forward + side).normalized;
                        break;
                    case "back":
                        outward = -forward;
                        break;
                    default:
                        outward = side;
                        break;
                }
                lookOutward = outward;
                lookOutward.y = 0f;
                lookOutward.Normalize();
                lookDistance = distance;
                lookHeight = height;
                Place();
            }

            /// <summary>
            /// Targets 0.7 units above the root. The eye sits lookHeight above whichever is higher,
            /// the root or the ground under the eye.
            /// </summary>
            internal void Place()
            {
                var camera = Camera.main;
                if (camera == null) return;
                var target = root.transform.position + Vector3.up * 0.7f;
                var eye = root.transform.position + lookOutward * lookDistance;
                eye.y = Mathf.Max(root.transform.position.y, Ground(eye)) + lookHeight;
                camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(target - eye, Vector3.up));
            }

            internal IEnumerator Hold(float seconds)
            {
                var end = Time.realtimeSinceStartup + seconds;
                while (Time.realtimeSinceStartup < end)
                {
                    Place();
                    yield return null;
                }
            }

            /// <summary>
            /// The file name is used as given, with its extension. The log line is a JSON-like
            /// object; the doubled braces print literal braces.
            /// </summary>
            internal IEnumerator Shot(string file)
            {
                hud.ForceRefresh();
                Place();
                yield return null;
                yield return new WaitForEndOfFrame();
                var picture = CanvasShot();
                File.WriteAllBytes(Path.Combine(output, file), picture.EncodeToJPG(90));
                UnityEngine.Object.Destroy(picture);
                var distance = Camera.main != null
                    ? Vector3.Distance(Camera.main.transform.position, root.transform.position)
                    : 0f;
                log.Add(string.Format(CultureInfo.InvariantCulture,
                    "  {{\"file\": \"{0}\", \"activity\": \"{1}\", \"portrait\": {2}, \"subject\": \"{3}\", \"cameraM\": {4:0.0}}}",
                    file, script.activity, hud.FollowPortraitShown ? "true" : "false", FollowPortrait.SubjectId, distance));
            }

            /// <summary>
            /// Runs on game time, unlike Hold, which uses real time. Hooves are sampled after the
            /// yield, so each sample matches a rendered frame. With a sequence, a numbered shot is
            /// taken every "every" seconds; if every is 0, a shot is taken on every pass. Frames
            /// spent inside Shot are not sampled.
            /// </summary>
            internal IEnumerator Record(float seconds, string sequence = null, float every = 0f)
            {
                var end = Time.time + seconds;
                var next = Time.time;
                var frame = 0;
                while (Time.time < end)
                {
                    Place();
                    yield return null;
                    var hooves = view.CowHooves(id);
                    if (hooves != null) samples.Add((Time.time, hooves));
                    if (sequence != null && Time.time >= next)
                    {
                        next += every;
                        yield return Shot(string.Format("{0}-{1:00}.jpg", sequence, frame++));
                    }
                }
            }

            /// <summary>
            /// A hoof counts as grounded when its height minus its paired value is under 0.02. Runs
            /// of at least 3 grounded samples form a spell, and a spell's slide is the largest
            /// horizontal distance from its first position. The loop runs one step past the end so
            /// a spell that lasts to the final sample is still closed. For example, grounded
            /// samples 4–8 form one spell, while a 2-sample run is ignored but still counts toward
            /// onGround. Each sample must hold at least four hooves.
            /// </summary>
            internal void Report(string name, float speed)
            {
                var legs = new List<string>();
                var all = new List<float>();
                for (var leg = 0; leg < 4; leg++)
                {
                    var spells = new List<float>();
                    var grounded = 0;
                    var from = -1;
                    for (var i = 0; i <= samples.Count; i++)
                    {
                        if (i < samples.Count && samples[i].Item2[leg].Item1.y - samples[i].Item2[leg].Item2 < 0.02f)
                        {
                            grounded++;
                            if (from < 0) from = i;
                        }
                        else
                        {
                            if (from >= 0 && i - from >= 3)
                            {
                                var first = samples[from].Item2[leg].Item1;
                                var slide = 0f;
                                for (var k = from; k < i; k++)
                                {
                                    var d = samples[k].Item2[leg].Item1 - first;
                                    slide = Mathf.Max(slide, new Vector2(d.x, d.z).magnitude);
                                }
                                spells.Add(slide);
                            }
                            from = -1;
                        }
                    }
                    all.AddRange(spells);
                    legs.Add(string.Format(CultureInfo.InvariantCulture,
                        "{{\"leg\": {0}, \"spells\": {1}, \"meanCm\": {2:0.0}, \"maxCm\": {3:0.0}, \"onGround\": {4:0.00}}}",
                        leg, spells.Count,
                        spells.Count > 0 ? spells.Average() * SearchRadius : 0f,
                        spells.Count > 0 ? spells.Max() * SearchRadius : 0f,
                        samples.Count > 0 ? (float)grounded / samples.Count : 0f));
                }
                var line = string.Format(CultureInfo.InvariantCulture,
                    "  {{\"slip\": \"{0}\", \"speed\": {1:0.00}, \"frames\": {2}, \"meanCm\": {3:0.0}, \"maxCm\": {4:0.0}, \"legs\": [{5}]}}",
                    name, speed, samples.Count,
                    all.Count > 0 ? all.Average() * SearchRadius : 0f,
                    all.Count > 0 ? all.Max() * SearchRadius : 0f,
                    string.Join(", ", legs));
                log.Add(line);
                Debug.Log("Cow pose capture: " + line.Trim());
                // Clearing the samples lets the next Record start a fresh measurement.
                samples.Clear();
            }
        }

        /// <summary>
        /// Uses the same spell rule as the cow report, but the grounded flag comes with each trail
        /// point, and the leg count comes from the first frame. This report has no onGround
        /// fraction.
        /// </summary>
        private sealed class GoatTrails
        {
            public List<(Vector3, bool)[]> trails;
            public List<string> log;
            public GameObject goat;

            internal void Report(string name)
            {
                var legs = new List<string>();
                var all = new List<float>();
                var count = trails.Count > 0 ? trails[0].Length : 0;
                for (var leg = 0; leg < count; leg++)
                {
                    var spells = new List<float>();
                    var from = -1;
                    for (var i = 0; i <= trails.Count; i++)
                    {
                        if (i < trails.Count && trails[i][leg].Item2)
                        {
                            if (from < 0) from = i;
                        }
                        else
                        {
                            if (from >= 0 && i - from >= 3)
                            {
                                var first = trails[from][leg].Item1;
                                var slide = 0f;
                                for (var k = from; k < i; k++)
                                {
                                    var d = trails[k][leg].Item1 - first;
                                    slide = Mathf.Max(slide, new Vector2(d.x, d.z).magnitude);
                                }
                                spells.Add(slide);
                            }
                            from = -1;
                        }
                    }
                    all.AddRange(spells);
                    legs.Add(string.Format(CultureInfo.InvariantCulture,
                        "{{\"leg\": {0}, \"spells\": {1}, \"meanCm\": {2:0.0}, \"maxCm\": {3:0.0}}}",
                        leg, spells.Count,
                        spells.Count > 0 ? spells.Average() * SearchRadius : 0f,
                        spells.Count > 0 ? spells.Max() * SearchRadius : 0f));
                }
                var line = string.Format(CultureInfo.InvariantCulture,
                    "  {{\"slip\": \"{0}\", \"frames\": {1}, \"meanCm\": {2:0.0}, \"maxCm\": {3:0.0}, \"legs\": [{4}]}}",
                    name, trails.Count,
                    all.Count > 0 ? all.Average() * SearchRadius : 0f,
                    all.Count > 0 ? all.Max() * SearchRadius : 0f,
                    string.Join(", ", legs));
                log.Add(line);
                Debug.Log("Cow pose capture: " + line.Trim());
                trails.Clear();
            }

            /// <summary>
            /// Matches by object reference to the tracked goat.
            /// </summary>
            internal bool IsGoat((string, GameObject, JObject) g) => g.Item2 == goat;
        }

        /// <summary>
        /// Describes a straight walk: the position moves by east for each unit of t after t0, so
        /// the speed is east's length.
        /// </summary>
        private sealed class DogWalk
        {
            public Vector2 from;
            public Vector2 east;
            public double t0;

            /// <summary>
            /// The time difference is taken in double before the cast to float, which keeps
            /// precision when t and t0 are large.
            /// </summary>
            internal DogState At(double t) => new DogState
            {
                position = from + east * (float)(t - t0),
                forward = east,
                velocity = east,
                activity = "review"
            };
        }

        private sealed class LongWalk
        {
            public SiteBootstrap bootstrap;

            /// <summary>
            /// Accepts only an active, living animal with motion whose last arrival time is more
            /// than 6000 past ServerNow. A missing or empty arrivalTimes reads as 0.
            /// </summary>
            internal bool Walking((string, GameObject, JObject) g)
            {
                if (g.Item2 == null || !g.Item2.activeInHierarchy) return false;
                if (g.Item3?["deathAt"] != null) return false;
                if (!(g.Item3?["motion"] is JObject motion)) return false;
                var last = (motion["arrivalTimes"] as JArray)?.Last;
                return ((double?)last).GetValueOrDefault() - bootstrap.ServerNow > 6000d;
            }
        }

        private sealed partial class CreatureScene
        {
            public SiteBootstrap bootstrap;
            public string output;
            public string hourName;
            public Camera camera;
            public List<CreatureShot> shots;
            public Wildlife wildlife;
            public float focusX;
            public float focusZ;
            public float gameFov;

            /// <summary>
            /// Lifts a map point height units above the ground and converts it to Unity space.
            /// </summary>
            internal Vector3 At(float x, float z, float height) =>
                SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + height, z);
        }
    }
}
