/*
 * Static helpers and nested types that support a scripted capture pass. The argument parsers,
 * ground lookups and viewpoint builders turn run settings into camera and creature placements.
 * Pixel differences, frame-time statistics and perch reports become JSON entries. MixRecorder
 * copies the audio mix off the audio thread into a buffer the main thread reads back. Segment
 * gathers one row per picture and renders text and JSON summaries. NeneGround, CelPuppet and
 * CreatureShot hold ground samplers, a posed model and shot settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        /// <summary>
        /// Only species, unit scale and full fade are set; position, yaw and the other fields keep
        /// their defaults.
        /// </summary>
        private static Wildlife.NearCreature StillCreature(float species)
        {
            return new Wildlife.NearCreature { species = species, scale = 1f, fade = 1f };
        }

        /// <summary>
        /// Step function of elapsed seconds: t=12 gives 8, t=16 gives 20. These are the same three
        /// distances Segment.Json counts through PantedAt.
        /// </summary>
        private static float MetersAt(float t)
        {
            if (t < 10f) return 3f;
            if (t < 16f) return 8f;
            return 20f;
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same on any locale; a missing or unparsable
        /// argument returns fallback.
        /// </summary>
        private static float ArgumentFloat(string name, float fallback)
        {
            float value;
            if (!float.TryParse(Argument(name), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return fallback;
            return value;
        }

        /// <summary>
        /// Sorts the caller's list in place. For an even count it takes the upper middle, so
        /// [1,2,3,4] gives 3. An empty list gives 0.
        /// </summary>
        private static double Median(List<double> values)
        {
            values.Sort();
            return values.Count == 0 ? 0d : values[values.Count / 2];
        }

        /// <summary>
        /// Converts the Unity position to site coordinates and prefers the drawn ground height,
        /// falling back to the supplied function when that is null.
        /// </summary>
        private static float GroundUnder(Vector3 at, Func<float, float, float> fallbackGround)
        {
            (float x, float z) = SiteFrame.FromUnity(at);
            return DrawnGround.Height(x, z) ?? fallbackGround(x, z);
        }

        private static bool IsFlockSpecies(uint species)
        {
            return species == 6u || species == 7u || species == 8u;
        }

        /// <summary>
        /// Scans every Transform, inactive ones included. It keeps those named "Goat highlight"
        /// whose parent is active in the hierarchy and returns the parent positions.
        /// </summary>
        private static List<Vector3> GoatHighlights()
        {
            return UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(t => t.name == "Goat highlight" && t.parent != null && t.parent.gameObject.activeInHierarchy)
                .Select(t => t.parent.position)
                .ToList();
        }

        private static Vector3 Centroid(IReadOnlyCollection<Vector3> points)
        {
            // Max(1, count) makes an empty collection give the zero vector instead of dividing by
            // zero.
            return points.Aggregate(Vector3.zero, (a, b) => a + b) / Mathf.Max(1, points.Count);
        }

        private static void AddAverage(JObject entry, string key, double value)
        {
            // Each call adds a 1/240 share, starting from 0 when the key is absent, so 240 calls
            // of 12 leave 12, their mean.
            entry[key] = (double)(entry[key] ?? 0d) + value / 240d;
        }

        private static Vector3 Pitched(Vector3 heading, float pitch)
        {
            Vector3 flat = new Vector3(heading.x, 0f, heading.z);
            // A heading with no horizontal part falls back to world forward.
            flat = flat.sqrMagnitude > 1e-06f ? flat.normalized : Vector3.forward;
            // Rotating by -pitch about up × flat, the horizontal right axis, tilts the unit result
            // upward for positive pitch in degrees.
            return Quaternion.AngleAxis(-pitch, Vector3.Cross(Vector3.up, flat)) * flat;
        }

        private static void ClearOceanOverrides()
        {
            OceanLife.ForcedEvents = null;
            OceanLife.ForcedTracks = null;
            OceanLife.Clock = null;
            OceanLife.LogShips = false;
        }

        /// <summary>
        /// Takes the shape of a per-camera render callback and ignores both arguments, zeroing the
        /// global wind strength each time it runs.
        /// </summary>
        private static void CalmWind(ScriptableRenderContext context, Camera view)
        {
            Shader.SetGlobalFloat(WindStrengthId, 0f);
        }

        /// <summary>
        /// Sums absolute RGB differences over a square of side 2*half+1 centred on at. With half=2
        /// that is 25 pixels. Per-pixel totals of 0.03 or less add nothing, while a pixel differing
        /// by 0.5 adds 0.5. GetPixel needs textures readable on the CPU.
        /// </summary>
        private static float Difference(Texture2D shown, Texture2D hidden, Vector2 at, int half)
        {
            float total = 0f;
            for (int y = (int)at.y - half; y <= (int)at.y + half; y++)
            {
                for (int x = (int)at.x - half; x <= (int)at.x + half; x++)
                {
                    if (x < 0 || y < 0 || x >= shown.width || y >= shown.height) continue;
                    Color a = shown.GetPixel(x, y);
                    Color b = hidden.GetPixel(x, y);
                    float d = Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b);
                    if (d > 0.03f) total += d;
                }
            }
            return total;
        }

        private static JObject FrameStats(List<float> ms)
        {
            // An empty list yields only a frame count of zero.
            if (ms.Count == 0) return new JObject { ["frames"] = 0 };
            return new JObject
            {
                ["frames"] = ms.Count,
                ["meanMs"] = Math.Round(ms.Average(), 2),
                ["p99Ms"] = Math.Round(ms.OrderBy(m => m).ElementAt(Math.Min(ms.Count - 1, (int)(ms.Count * 0.99))), 2),
                ["maxMs"] = Math.Round(ms.Max(), 2),
            };
        }

        private static int SeatedPueo(LivingWorld world)
        {
            // Counts pueo trees whose plant reports seated.
            return world.PueoTrees.Count(t => world.PueoSeated(t.Item1));
        }

        private static Vector3 TreePosition((PlantIndex.Plant, float) tree)
        {
            // Uses site height zero, so the point is not on the ground.
            return SiteFrame.ToUnity(tree.Item1.WorldX, 0f, tree.Item1.WorldZ);
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>
        /// Like GroundUnder but takes site coordinates directly.
        /// </summary>
        private static float StandingGround(float x, float z, Func<float, float, float> fallbackGround)
        {
            return DrawnGround.Height(x, z) ?? fallbackGround(x, z);
        }

        private static JObject PerchReport(Vector2 position, Func<float, float, float> fallbackGround, (float, float, float, float)? footGaps, IEnumerable<(string, double)> perchProbe)
        {
            JObject report = new JObject { ["ground"] = StandingGround(position.x, position.y, fallbackGround) };
            if (footGaps.HasValue)
            {
                (float, float, float, float) gaps = footGaps.Value;
                // Gaps are metres shown as centimetres with one decimal, so 0.0123 becomes "1.2
                // cm".
                report["toeGaps"] = string.Format("{0:0.0} cm, {1:0.0} cm", gaps.Item1 * 100f, gaps.Item2 * 100f);
                report["heelGaps"] = string.Format("{0:0.0} cm, {1:0.0} cm", gaps.Item3 * 100f, gaps.Item4 * 100f);
            }
            if (perchProbe != null)
            {
                // Finite probe values are rounded to four places. NaN or infinity becomes JSON
                // null, since standard JSON has no such numbers. A repeated name overwrites the
                // earlier entry.
                foreach ((string name, double value) in perchProbe)
                    report[name] = double.IsFinite(value) ? new JValue(Math.Round(value, 4)) : JValue.CreateNull();
            }
            return report;
        }

        private static Vector3 AboveCell(Vector2 position, float height, Func<float, float, float> fallbackGround)
        {
            // position.y is the site z coordinate; the point sits height plus 0.2 above the
            // standing ground.
            return SiteFrame.ToUnity(position.x, StandingGround(position.x, position.y, fallbackGround) + height + 0.2f, position.y);
        }

        private static Vector3 ViewFrom(Vector3 target, float yaw, Func<float, float, float> fallbackGround)
        {
            // Eye is 3 units out along yaw and 0.6 up (0.2 × 3).
            Vector3 eye = target + new Vector3(Mathf.Sin(yaw), 0.2f, Mathf.Cos(yaw)) * 3f;
            TriangleSurface surface = DrawnGround.Surface;
            float ground = fallbackGround(eye.x, -eye.z);
            // Without a surface, both samples are MinValue, so only the fallback ground counts.
            float near = surface?.SampleNear(eye.x, -eye.z) ?? float.MinValue;
            float far = surface?.SampleFar(eye.x, -eye.z) ?? float.MinValue;
            float highest = Mathf.Max(ground, Mathf.Max(near, far));
            // The eye is only ever raised, to 0.3 above the highest sample. Target y 10 puts the
            // eye at 10.6; a highest sample of 11 lifts it to 11.3.
            eye.y = Mathf.Max(eye.y, highest + 0.3f);
            return eye;
        }

        private static float ArgumentFloat(string name, int index, float fallback)
        {
            // A missing argument becomes one empty part, which fails to parse and returns
            // fallback. "2,5.5" with index 1 gives 5.5, and index 2 gives fallback.
            string[] parts = (Argument(name) ?? "").Split(',');
            float value;
            if (parts.Length <= index || !float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return fallback;
            return value;
        }

        private static Wildlife.NearCreature CrossingCreature(Camera eye, uint species, float atFrame, float distance, float width, float framesPerCrossing)
        {
            // Frames are counted at 60 per second, matching the 1/60 exposure below.
            float seconds = atFrame / 60f;
            // across repeats 0..1 every framesPerCrossing frames. The creature sweeps from
            // -width/2 to +width/2 along the camera's right at distance ahead, then jumps back.
            // With 120 frames per crossing, frame 180 is centred.
            float across = atFrame / framesPerCrossing % 1f;
            // species indexes BeatHz directly, so it must lie within that array.
            float beat = WildlifeFlight.BeatHz[(int)species];
            Transform view = eye.transform;
            // Adds a 0.15 vertical bob at 3 radians per second.
            Vector3 position = view.position + view.forward * distance + view.right * ((across - 0.5f) * width) + Vector3.up * (0.15f * Mathf.Sin(seconds * 3f));
            return new Wildlife.NearCreature
            {
                species = species,
                position = position,
                yaw = 1.5707964f,
                scale = 1f,
                flap = 1f,
                wing = species == 9u ? 0.5f : 0f,
                phase = seconds * beat,
                rate = beat,
                exposure = WildlifeFlight.Exposure(beat, 0.016666668f),
                fade = 1f,
            };
        }

        private static string GoatState(IReadOnlyDictionary<string, JObject> goatStates, string id, string name)
        {
            JObject state;
            // An unknown id, missing field or null value all give an empty string.
            if (!goatStates.TryGetValue(id, out state)) return "";
            return (string)state?[name] ?? "";
        }

        private static string GoatLookLeft(IReadOnlyDictionary<string, JObject> goatStates, string id, double serverNow)
        {
            JObject state;
            if (!goatStates.TryGetValue(id, out state)) return "";
            double? lookUntil = (double?)state?["lookUntil"];
            if (!lookUntil.HasValue) return "";
            // Whole seconds remaining, so lookUntil 105.6 at serverNow 100 gives "6". It turns
            // negative once the time has passed.
            return FormattableString.Invariant($"{lookUntil.Value - serverNow:0}");
        }

        private static float ParseFloat(string text, float fallback)
        {
            float value;
            // Null or malformed text returns fallback.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return fallback;
            return value;
        }

        private static float CellDistance(SiteData.Cell a, SiteData.Cell b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        private static JObject Caption(IReadOnlyList<string> list)
        {
            if (list == null) return null;
            // A null list gives null, and an empty list gives an empty text.
            return new JObject { ["text"] = string.Join(" · ", list) };
        }

        private static int Growth(JObject plant)
        {
            // A missing plant or growth field counts as 0.
            return (int?)plant?["growth"] ?? 0;
        }

        private static void Fail(string why)
        {
            Debug.LogError("Timber animals capture: FAIL: " + why);
            // Application.Quit is ignored in the editor, so execution continues and callers should
            // stop their own work after calling this.
            Application.Quit(1);
        }

        private static string Format(float v, string format = "0.000")
        {
            // Invariant culture always writes a dot, so 1.23456 gives "1.235" by default.
            return v.ToString(format, CultureInfo.InvariantCulture);
        }

        /// A negative reading was never seen and stays blank.
        private static string OrBlank(float v) => v >= 0f ? Format(v) : "";

        private static JObject FrameTimes(List<float> ms)
        {
            if (ms.Count == 0) return new JObject();
            List<float> sorted = ms.OrderBy(v => v).ToList();
            // Nearest rank on the sorted copy. With 21 frames, p50 is index 10 and p95 is index
            // 19. Unlike FrameStats, this rounds the rank rather than flooring it.
            float At(float q) => sorted[Mathf.Clamp(Mathf.RoundToInt(q * (sorted.Count - 1)), 0, sorted.Count - 1)];
            JObject times = new JObject
            {
                ["frames"] = ms.Count,
                ["mean"] = Math.Round(ms.Average(), 2),
                ["p50"] = Math.Round(At(0.5f), 2),
                ["p95"] = Math.Round(At(0.95f), 2),
                ["p99"] = Math.Round(At(0.99f), 2),
            };
            times["max"] = Math.Round(sorted[sorted.Count - 1], 2);
            // Counts frames slower than 50 ms.
            times["over50ms"] = ms.Count(v => v > 50f);
            return times;
        }

    /// <summary>
    /// OnAudioFilterRead runs on the audio thread while Begin, End, Full and Written run on the
    /// main thread. The shared counters are therefore volatile. Every callback zeroes the output,
    /// recording or not, so the filtered audio is silenced.
    /// </summary>
    internal sealed class MixRecorder : MonoBehaviour
    {
        float[] buffer;
        volatile int written;
        volatile bool recording;

        void OnEnable() => HostAudio.RecorderStarted();
        void OnDisable() => HostAudio.RecorderStopped();

        /// <summary>
        /// samples counts floats of the interleaved stream, so each stereo sample frame takes two.
        /// </summary>
        public void Begin(int samples)
        {
            this.buffer = new float[samples];
            this.written = 0;
            this.recording = true;
        }

        public float[] End()
        {
            // Clearing the flag first stops further copies before the snapshot is taken.
            this.recording = false;
            int count = this.written;
            float[] copy = new float[count];
            Array.Copy(this.buffer, copy, count);
            return copy;
        }

        /// <summary>
        /// With no buffer the recorder reports full, since 0 &gt;= 0.
        /// </summary>
        public bool Full { get { return this.written >= (this.buffer == null ? 0 : this.buffer.Length); } }
        public int Written { get { return this.written; } }

        void OnAudioFilterRead(float[] data, int channels)
        {
            // Keeps the latest callback's channel count; it stays 2 until the first callback.
            this.Channels = channels;
            if (this.recording && this.buffer != null)
            {
                // room clamps the copy to the remaining space; samples beyond a full buffer are
                // dropped.
                int room = Math.Min(data.Length, this.buffer.Length - this.written);
                if (room > 0) { Array.Copy(data, 0, this.buffer, this.written, room); this.written += room; }
            }
            Array.Clear(data, 0, data.Length);
        }

        public int Channels { get; private set; } = 2;
    }

    /// <summary>
    /// Collects one row per picture through Add, while callers append matching CSV text and set the
    /// two RMS fields.
    /// </summary>
    private sealed class Segment
    {
        public readonly string Label;
        public readonly float Seconds;
        public readonly StringBuilder Csv = new StringBuilder("frame,seconds,meters,panting,pantVolume,pantClipVolume,pantClips,bedVolume,otherCallsPlaying\n");
        readonly List<(float t, float meters, float pant, float clip)> rows = new List<(float, float, float, float)>();
        public double PantRms;
        public double QuietRms;
        public Segment(string label, float seconds) { this.Label = label; this.Seconds = seconds; }
        public void Add(float t, float meters, float pantVolume, float clip) { this.rows.Add((t, meters, pantVolume, clip)); }
        /// <summary>
        /// Counts rows within 1 m of the given distance whose clip volume exceeds 0.001.
        /// </summary>
        public int PantedAt(float meters) { int n = 0; foreach (var r in this.rows) if (Mathf.Abs(r.meters - meters) < 1f && r.clip > 0.001f) n++; return n; }
        /// <summary>
        /// Counts rows with clip still above 0.001 after panting has been zero for more than 0.45
        /// s. If pant stops at t=2.0, a row at 2.5 counts and one at 2.3 does not. Any positive
        /// pant restarts the run.
        /// </summary>
        public int SilentWhileShut
        {
            get
            {
                int n = 0;
                float closedSince = float.NaN;
                foreach (var r in this.rows)
                {
                    if (r.pant > 0) { closedSince = float.NaN; continue; }
                    if (float.IsNaN(closedSince)) closedSince = r.t;
                    if (r.t - closedSince > 0.45f && r.clip > 0.001f) n++;
                }
                return n;
            }
        }
        public string Summary() => FormattableString.Invariant($"{this.Label}: {this.rows.Count} pictures, panting aloud in {this.rows.FindAll(r => r.clip > 0.001f).Count}, RMS {this.PantRms:0.00000} panting aloud, {this.QuietRms:0.00000} not");
        /// <summary>
        /// Builds one hand-formatted JSON object line indented two spaces, with no trailing comma,
        /// for the caller to join.
        /// </summary>
        public string Json() => FormattableString.Invariant($"  {{\"segment\": \"{this.Label}\", \"seconds\": {this.Seconds:0.0}, \"pictures\": {this.rows.Count}, \"pantingAloud\": {this.rows.FindAll(r => r.clip > 0.001f).Count}, \"pantedAt3m\": {this.PantedAt(3f)}, \"pantedAt8m\": {this.PantedAt(8f)}, \"pantedAt20m\": {this.PantedAt(20f)}, \"aloudWhileShut\": {this.SilentWhileShut}, \"rmsPanting\": {this.PantRms:0.000000}, \"rmsNotPanting\": {this.QuietRms:0.000000}}}");
    }

    private sealed partial class NeneGround
    {
        readonly Func<float, float, float> exact;
        readonly Func<float, float, float> drawn;
        int samples;
        double sumGap;
        double sumExact;
        /// <summary>
        /// Minimum and maximum trackers start at opposite infinities so the first sample replaces
        /// them.
        /// </summary>
        float worstSink = float.PositiveInfinity, worstFloat = float.NegativeInfinity;
        float worstExactSink = float.PositiveInfinity, worstExactFloat = float.NegativeInfinity;
        float worstToe = float.NegativeInfinity;
        float worstToeSlope;
        float steepest;
        int sloped;
        float worstToeSloped = float.NegativeInfinity;
        float worstLevel = float.NegativeInfinity;
        float worstGap = float.NegativeInfinity;
        public NeneGround(Func<float, float, float> exact)
        {
            this.exact = exact;
            // drawn is derived from exact through DrawnGround.Standing, so both read the same
            // terrain source.
            this.drawn = DrawnGround.Standing(exact);
        }
    }

    /// <summary>
    /// Builds a model under a fresh root, swaps its materials, and samples idle or walk clips
    /// directly onto it.
    /// </summary>
    private sealed class CelPuppet
    {
        public readonly GameObject Root;
        readonly GameObject clipRoot;
        readonly AnimationClip idle;
        readonly AnimationClip walk;
        /// <summary>
        /// Without a walk clip the length is 1.
        /// </summary>
        public float WalkLength { get { return this.walk != null ? this.walk.length : 1f; } }

        public CelPuppet(ModelLibrary library)
        {
            this.Root = new GameObject("cel-goat");
            GameObject model = UnityEngine.Object.Instantiate(library.celGoat, this.Root.transform);
            model.transform.localRotation = Quaternion.Euler(0, CelGoatModelYaw, 0);
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
                renderer.sharedMaterials = library.celGoatMaterials;
            foreach (Animator animator in model.GetComponentsInChildren<Animator>(true))
                animator.enabled = false;
            CelModel(model);
            new ChannelUniform(CelGoatEyeUniform, new Vector3(0, CelMiddleLift, 0), DrawnGround.Surface).Attach(model);
            // The named child is used when given and found; otherwise clips sample onto the model
            // itself.
            this.clipRoot = (string.IsNullOrEmpty(library.celGoatClipRoot) ? null : model.transform.Find(library.celGoatClipRoot))?.gameObject ?? model;
            // Picks the first clip whose name ends in "Idle", or null, in which case Pose does
            // nothing.
            this.idle = library.celGoatClips.FirstOrDefault(c => c.name.EndsWith("Idle"));
            this.walk = library.celGoatClips.FirstOrDefault(c => c.name.EndsWith("Walk"));
        }

        public void Pose(bool walking, float time)
        {
            AnimationClip clip = walking ? this.walk : this.idle;
            // time wraps by clip length, so poses loop.
            if (clip != null) clip.SampleAnimation(this.clipRoot, time % clip.length);
        }
    }

    // The cel figure's own instance name, so it is told apart from the realistic goats'.
    static void CelModel(GameObject model) => model.name = "cel-goat-model";

    // The cel shader's eye point uniform and how far above the figure's feet its middle sits.
    const string CelGoatEyeUniform = "_CelEye";
    const float CelMiddleLift = 0.45f;

    /// <summary>
    /// Feeds one vector uniform of every renderer under a model each frame: the model's position
    /// lifted by lift, with w the ground surface's height below it (the point's own without one).
    /// </summary>
    private sealed class ChannelUniform
    {
        readonly string uniform;
        readonly Vector3 lift;
        readonly TriangleSurface ground;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public ChannelUniform(string uniform, Vector3 lift, TriangleSurface ground)
        {
            this.uniform = uniform; this.lift = lift; this.ground = ground;
        }
        public void Attach(GameObject model) => model.AddComponent<ChannelFeed>().channel = this;
        internal void Feed(GameObject model)
        {
            Vector3 point = model.transform.position + this.lift;
            var (x, z) = SiteFrame.FromUnity(point);
            float below = this.ground?.SampleNear(x, z) ?? point.y;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
            {
                renderer.GetPropertyBlock(this.block);
                this.block.SetVector(this.uniform, new Vector4(point.x, point.y, point.z, below));
                renderer.SetPropertyBlock(this.block);
            }
        }
    }

    private sealed class ChannelFeed : MonoBehaviour
    {
        public ChannelUniform channel;
        void LateUpdate() => this.channel?.Feed(this.gameObject);
    }

    sealed class CreatureShot
    {
        /// <summary>
        /// Plain settings for one creature shot, filled in by callers.
        /// </summary>
        public string name, hour;
        public uint species;
        public float distance, fov, x, y;
    }
    }
    }
