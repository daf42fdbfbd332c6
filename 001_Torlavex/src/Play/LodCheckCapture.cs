/*
 * Places one baked copy of a species at a site point and photographs it from distances chosen so
 * its projected size lands just either side of each level-of-detail switch. Each capture writes
 * PNG or JPG frames and a hand-built JSON or CSV record of distances, screen boxes and wind. Add
 * builds the Placed record that Eye, Box and DistanceFor read, and every runner (Run, Clips,
 * TierShots, Walk, Stand, TreeViews) follows the same path: add the copy, call Isolate, pose the
 * camera, render settling frames through the Surroundings and VegetationRenderer queues, read the
 * target back, then remove the copy and call Isolate with false. The forced level, SkipMainDraws,
 * HiddenSpecies, the wind hold and Time.captureDeltaTime are static settings that are set and
 * reset around each capture, so two captures running at once would disturb each other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Torlavex.Grass;
using Torlavex.Live;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// Photographs a species around the level-of-detail switches it ships with: for each switch, an eye whose projected size
    /// is just over it and one just under it, at eye level and from 15, 30 and 60 degrees up, in the field of view the camera
    /// has. <c>-lodCheckContext</c> leaves every other plant at the site standing.
    /// </summary>
    public static class LodCheckCapture
    {
        /// <summary>How far either side of a switch the shots go, as a factor on its projected size.</summary>
        public const float Margin = 1.35f;

        /// <summary>The eye's height over the ground at eye level, in metres.</summary>
        public const float EyeHeight = 1.6f;
        /// <summary>How far, in metres, an eye-level shot may stand from the plant.</summary>
        public const float EyeReach = 60f;
        /// <summary>The frame rate clips are rendered at.</summary>
        public const int ClipRate = 30;
        /// <summary>The widest field of view a close clip is opened to, to frame the whole plant.</summary>
        public const float CloseFieldOfView = 60f;
        /// <summary>The factor a clip's size sweeps by either side of a switch, and the finest stand level's margin over the
        /// first switch.</summary>
        public const float SwitchSweep = 1.3f;

        /// <summary>Angles set from horizontal. NaN is eye level.</summary>
        public static readonly (string name, float degrees)[] Angles =
        {
            ("eye", float.NaN),
            ("15",  15),
            ("30",  30),
            ("60",  60),
        };

        /// <summary>The clips filmed with <c>-lodCheckClips</c>: a name, the wind level pinned, and whether the eye stands
        /// close to the plant (otherwise it sweeps across the last switch).</summary>
        public static readonly (string name, float windLevel, bool close)[] ClipSet =
        {
            ("light-3m", 1f, true),
            ("strong-3m", 1.7f, true),
            ("light-switch", 1f, false),
            ("strong-switch", 1.7f, false),
        };

        /// <summary>
        /// Inverts the projected-size relation that Box applies forwards: a size is the bounding
        /// sphere's radius over the distance times the tangent of half the vertical field of view,
        /// so size 1 fills the screen height and 0.5 fills half of it.
        /// </summary>
        public static float DistanceFor(float radius, float size, float fieldOfView)
        {
            // Example: radius 2 m, field of view 60 (tan 30° ≈ 0.577), size 0.5 gives 2 / (0.577 ×
            // 0.5) ≈ 6.93 m. The size is floored at 1e-4, so a zero or negative size gives a very
            // large distance instead of dividing by zero.
            return radius / (Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * Mathf.Max(size, 1e-4f));
        }

        /// <summary>Each baked switch's near (just inside, drawn) and far (just outside, not) shot, at every angle.</summary>
        public static List<(string angle, float degrees, int level, bool near, float size)> Shots(float[] switches)
        {
            var shots = new List<(string, float, int, bool, float)>();
            foreach (var (angle, degrees) in Angles)
            {
                // Angles form the outer loop and switches the inner one, with the near shot before
                // the far one. Example: switch 0.2 gives a near size of 0.27 and a far size of
                // about 0.148, and three switches give 4 × 3 × 2 = 24 shots. An empty switch array
                // gives an empty list.
                for (int level = 0; level < switches.Length; level++)
                {
                    shots.Add((angle, degrees, level, true, switches[level] * Margin));
                    shots.Add((angle, degrees, level, false, switches[level] / Margin));
                }
            }
            return shots;
        }

        /// <summary>The projected sizes a walk runs between: from the last switch's size over the eye's height up to a little
        /// past the first switch (at most 1.2), or 0.05 to 1 when the species has no switches.</summary>
        public static (float from, float to) WalkSizes(float[] switches)
        {
            // The first switch is treated as the largest size and the last as the smallest.
            // Example: switches [0.5, 0.2, 0.05] give a walk from 0.05 / 1.6 = 0.03125 up to
            // min(1.2, 0.7) = 0.7.
            return switches.Length == 0
                ? (0.05f, 1f)
                : (switches[switches.Length - 1] / EyeHeight, Mathf.Min(1.2f, switches[0] * 1.4f));
        }

        /// <summary>Hides every drawn species group but <paramref name="keep"/>, and all grass, when <paramref name="hide"/>;
        /// shows them all again otherwise. Returns the groups set aside.</summary>
        private static List<string> Isolate(string keep, bool hide)
        {
            // Each call replaces the whole hidden set instead of adding to it, so the set from the
            // latest call is the one that holds. When hide is false the list is empty, so clearing
            // HiddenSpecies shows every group again.
            var setAside = hide ? VegetationRenderer.DrawnSpeciesGroups().Where(g => g != keep).ToList() : new List<string>();
            VegetationRenderer.HiddenSpecies.Clear();
            foreach (var group in setAside)
            {
                VegetationRenderer.HiddenSpecies.Add(group);
            }
            // Only grass renderers that exist at this moment are flagged. One created later keeps
            // its own Hidden value.
            foreach (var grass in UnityEngine.Object.FindObjectsByType<GrassRenderer>(FindObjectsSortMode.None))
            {
                grass.Hidden = hide;
            }
            return setAside;
        }

        /// <summary>
        /// Returns whatever LaunchArguments.Value gives; every caller treats null as an absent
        /// argument.
        /// </summary>
        private static string Argument(string name) { return LaunchArguments.Value(name); }

        /// <summary>
        /// A flag counts only when it matches a whole launch argument exactly, with the same case.
        /// </summary>
        private static bool Flag(string name) { return Array.IndexOf(LaunchArguments.All, name) >= 0; }

        /// <summary>
        /// Falls back from the named argument to -captureTreesAt, and then to the fixed site point.
        /// The value must be two numbers separated by a comma, written with a dot decimal, since
        /// both are parsed with the invariant culture.
        /// </summary>
        private static Vector2 Place(string argument)
        {
            string[] pair = (Argument(argument) ?? Argument("-captureTreesAt") ?? "150,-150").Split(',');
            return new Vector2(float.Parse(pair[0], CultureInfo.InvariantCulture), float.Parse(pair[1], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The record of one placed copy that every capture path shares. Positions and corners are
        /// in world space, and handle is what the renderer's Remove and colour setters take.
        /// </summary>
        internal sealed class Placed
        {
            /// <summary>
            /// The renderer handle returned by VegetationRenderer.Add; each runner passes it to
            /// Remove once it is done.
            /// </summary>
            public int handle;
            public Vector3 foot;
            /// <summary>
            /// The bounding sphere's centre from LevelSizes, carried through the copy's matrix;
            /// every eye is aimed at this point.
            /// </summary>
            public Vector3 center;
            /// <summary>The horizontal unit direction the eye stands in from the plant: toward the site's centre, or back when
            /// the plant stands there.</summary>
            public Vector3 away;
            /// <summary>The impostor's centre when it has one, else the bounds' centre, in world space.</summary>
            public Vector3 impostorCenter;
            /// <summary>
            /// The sphere's w taken as it is, with no scaling by the matrix; DistanceFor and Box
            /// both size the plant by it.
            /// </summary>
            public float radius;
            /// <summary>The eight corners of the stage's bounds widened by its wind allowance, in world space.</summary>
            public Vector3[] corners;
            /// <summary>
            /// The projected sizes at which the baked levels switch, as LevelSizes returns them;
            /// level n is drawn above switch n and level n+1 below it.
            /// </summary>
            public float[] switches;
            public string group;
            public int variant;
            public int stage;
            /// <summary>
            /// The variant's stage count, which is one more than the largest index stage can take.
            /// </summary>
            public int stages;
        }

        /// <summary>The eight corners of a stage's bounds, widened sideways by its wind allowance (or 4% of its height when
        /// none is baked), in world space.</summary>
        private static Vector3[] Corners(Matrix4x4 matrix, VegetationSpecies.Stage data)
        {
            // Example: with no baked allowance and a height of 5 m, the bounds widen by 0.2 m on
            // each side in x and z. The height floor of 0.01 keeps the allowance at 0.0004 m or
            // more. The vertical extent is never widened.
            float allowance = data.windAllowance > 0f ? data.windAllowance : 0.04f * Mathf.Max(data.height, 0.01f);
            Vector3 low = data.bounds.min - new Vector3(allowance, 0f, allowance);
            Vector3 high = data.bounds.max + new Vector3(allowance, 0f, allowance);
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z, so all eight low/high
                // combinations come out once; for example i = 5 (binary 101) gives high x, low y
                // and high z. The matrix then moves each corner into world space.
                corners[i] = matrix.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? low.x : high.x, (i & 2) == 0 ? low.y : high.y, (i & 4) == 0 ? low.z : high.z));
            }
            return corners;
        }

        /// <summary>The variant a level check plays: <c>-lodCheckVariant</c> names it by index or, with <c>flowering</c>, picks
        /// the one whose final stage is the most in bloom.</summary>
        internal static int Variant(VegetationSpecies species)
        {
            string asked = Argument("-lodCheckVariant");
            if (asked == "flowering")
            {
                // Variants are ranked by the key FlowerIndices gives for each variant's final
                // stage, highest first. LINQ ordering is stable, so a tie goes to the lowest
                // variant index.
                return Enumerable.Range(0, species.variants.Count)
                    .OrderByDescending(n => { var stages = species.variants[n].stages; return TreeLineupCapture.FlowerIndices(stages[stages.Count - 1]); })
                    .First();
            }
            // Any integer is clamped into the variant range, so "7" with three variants gives 2
            // and "-1" gives 0. An absent or non-numeric value gives variant 0.
            return int.TryParse(asked, out int index) ? Mathf.Clamp(index, 0, species.variants.Count - 1) : 0;
        }

        /// <summary>
        /// Puts one copy of the species on the ground at a site point and gathers everything later
        /// poses need. The stage comes from growthStage first, then -lodCheckStage, then the final
        /// stage, and is always clamped into range: with 4 stages, a request for 9 gives stage 3.
        /// </summary>
        internal static Placed Add(SiteBootstrap bootstrap, VegetationSpecies species, Vector2 at, int? growthStage = null)
        {
            int variant = Variant(species);
            int finalStage = species.variants[variant].stages.Count;
            // The stage both the checks and the clips run: the final one by default, or -lodCheckStage by its index.
            int stage = Mathf.Clamp(growthStage ?? (int.TryParse(Argument("-lodCheckStage"), out int requested) ? requested : finalStage - 1), 0, finalStage - 1);
            // Site x and z become Unity coordinates, with the height taken from the terrain at
            // that site point, so the copy stands on the ground.
            Vector3 foot = SiteFrame.ToUnity(at.x, bootstrap.GroundY(at.x, at.y), at.y);
            (Vector4 sphere, float[] switches) = VegetationRenderer.LevelSizes(species, variant, stage);
            VegetationSpecies.Stage data = species.variants[variant].stages[stage];
            Matrix4x4 matrix = TreeViewShots.CopyMatrix(foot);
            int handle = bootstrap.Vegetation.Add(species, variant, stage, matrix, 0.37f, 1f);
            // An optional flower colour applied to this copy alone, right after it is added.
            string colour = Argument("-benchmarkReproColor");
            if (!string.IsNullOrEmpty(colour))
            {
                bootstrap.Vegetation.SetReproColor(handle, species, colour);
            }
            // Points from the foot toward the site's origin at the foot's height, flattened.
            // Within 1 m of the origin (squared length 1 or less) the bearing falls back to
            // Vector3.back, so away is always a unit vector.
            Vector3 centre = SiteFrame.ToUnity(0f, foot.y, 0f) - foot;
            centre.y = 0f;
            Vector3 away = centre.sqrMagnitude > 1f ? centre.normalized : Vector3.back;
            return new Placed
            {
                handle = handle,
                foot = foot,
                center = matrix.MultiplyPoint3x4((Vector3)sphere),
                away = away,
                radius = sphere.w,
                corners = Corners(matrix, data),
                impostorCenter = matrix.MultiplyPoint3x4(data.impostor?.material != null ? data.impostor.center : data.bounds.center),
                switches = switches,
                group = VegetationRenderer.SpeciesGroup(species),
                variant = variant,
                stage = stage,
                stages = finalStage,
            };
        }

        /// <summary>Where the eye stands at a distance from the plant's centre along its bearing: NaN keeps it at eye height
        /// over the ground, any other elevation, in degrees, lifts it that far, at least a metre over the ground.</summary>
        private static Vector3 Eye(SiteBootstrap bootstrap, Placed copy, float distance, float elevation)
        {
            float GroundAt(Vector3 p)
            {
                (float x, float z) = SiteFrame.FromUnity(p);
                return bootstrap.GroundY(x, z);
            }
            // At eye level the eye is solved iteratively. Each pass sets the height offset so the
            // eye stands EyeHeight over the ground below its current spot, then shortens the
            // horizontal reach so the distance to the centre stays the same. Three passes follow
            // the ground as it changes under the moving eye. The clamp keeps the offset between
            // −0.9 and 0.97 of the distance, so the horizontal reach never reaches zero.
            if (float.IsNaN(elevation))
            {
                Vector3 eye = copy.center + copy.away * distance;
                for (int pass = 0; pass < 3; pass++)
                {
                    float dropped = Mathf.Clamp(GroundAt(eye) + EyeHeight - copy.center.y, -0.9f * distance, 0.97f * distance);
                    // Example: centre 3 m up on flat ground at 0, distance 10: dropped = 1.6 − 3 =
                    // −1.4 and pulled = √(100 − 1.96) ≈ 9.90, so the eye sits 1.6 m high and 10 m
                    // from the centre.
                    float pulled = Mathf.Sqrt(Mathf.Max(distance * distance - dropped * dropped, 1e-4f));
                    eye = copy.center + copy.away * pulled + Vector3.up * dropped;
                }
                return eye;
            }
            else
            {
            // Above eye level the eye sits on the circle between the bearing and straight up.
            // Lifting it to a metre over the ground can change its distance, so callers measure
            // the distance again afterwards.
            elevation *= Mathf.Deg2Rad;
            Vector3 eye = copy.center + (copy.away * Mathf.Cos(elevation) + Vector3.up * Mathf.Sin(elevation)) * distance;
            eye.y = Mathf.Max(eye.y, GroundAt(eye) + 1f);
                return eye;
            }
        }

        /// <summary>The plant's bounding square in screen pixels: centred on its projected centre, sized by its radius at the
        /// camera's distance.</summary>
        private static Rect Box(Camera camera, Placed copy, int width, int height)
        {
            // The size is taken from the camera's real distance, not the one asked for. The box's
            // half side is that size times half the screen height, and the box stays square for
            // any aspect ratio.
            float distance = Vector3.Distance(camera.transform.position, copy.center);
            // Example: radius 2, field of view 60, distance 6.93 m and a height of 1080 give 0.5 ×
            // 540 = 270, so the box is a 540-pixel square.
            float half = copy.radius / (Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * distance) * height * 0.5f;
            Vector3 center = camera.WorldToViewportPoint(copy.center);
            // Viewport y runs from the bottom, so it is flipped to give a box measured from the
            // top-left corner.
            return new Rect(center.x * width - half, (1f - center.y) * height - half, 2f * half, 2f * half);
        }

        /// <summary>
        /// Runs the level check for each species id in the comma list filter, writing folder
        /// output/lodcheck/&lt;id&gt;. The clip mode, the per-switch shots or the tier ladder, and
        /// then the optional close-ups are chosen by launch flags, and shots.json holds the record
        /// of each still.
        /// </summary>
        public static System.Collections.IEnumerator Run(SiteBootstrap bootstrap, string filter, Camera camera, RenderTexture target, Texture2D readback, int width, int height, string output)
        {
            VegetationRenderer vegetation = bootstrap.Vegetation;
            if (vegetation == null)
            {
                Debug.LogError("Level check: no vegetation renderer.");
                yield break;
            }
            // The camera's starting field of view and near clip are kept so every pose can use
            // them and the end of the run can restore them.
            float fov = camera.fieldOfView;
            float nearClip = camera.nearClipPlane;
            bool context = Flag("-lodCheckContext");

            Vector2 at = Place("-captureTreesAt");
            // Which switches' shots to take, as their switch numbers: the near and far shots of the ones named, leaving the
            // other switches' shots out, and the outputs keep their names.
            HashSet<int> onlySwitches = null;
            // Switch numbers match each shot's level index. A number past the last switch just
            // matches nothing, while a negative or non-integer token stops the whole run before
            // anything is placed.
            string switches = Argument("-lodCheckSwitches");
            if (switches != null)
            {
                onlySwitches = new HashSet<int>();
                foreach (string token in switches.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) || number < 0)
                    {
                        Debug.LogError($"Level check: -lodCheckSwitches takes switch numbers like 2 or 1,2 (0 = the first switch), not '{switches}'.");
                        yield break;
                    }
                    onlySwitches.Add(number);
                }
            }
            // The ladder as the quality tier draws it: a projected size per shot and, optionally, the baked levels forced at
            // each. Without a ladder every level is shot at its own switch's two margins, with no tier in the dump.
            if (!TierList("-lodCheckSizes", s => s > 0 && s <= 4, out float[] tierSizes)) { yield break; }
            // Levels must be whole numbers from 0 to 99, and sizes must be above 0 and at most 4;
            // one bad token in either list stops the run.
            if (!TierList("-lodCheckLevels", l => l >= 0 && l <= 99 && l == Mathf.Floor(l), out float[] tierLevels)) { yield break; }
            if (tierLevels != null && tierSizes == null)
            {
                Debug.LogError("Level check: -lodCheckLevels needs -lodCheckSizes.");
                yield break;
            }
            if (tierSizes != null)
            {
                // Sorted largest first, so index z0 in the file names is always the nearest view,
                // whatever order the argument listed.
                Array.Sort(tierSizes, (a, b) => b.CompareTo(a));
            }
            // With the hold, the wind is frozen for the whole run and released after the last
            // species. The wind is read once below, so every species' record shows the same
            // values.
            bool hold = Flag("-lodCheckWindHold");
            if (hold)
            {
                WindField.Hold();
            }
            var (windDirection, windStrength, _) = WindField.Current();

            // An empty or null filter places nothing, and the run only restores the camera. An
            // unknown id or one with no variants is logged and skipped.
            foreach (string id in (filter ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                VegetationSpecies species = VegetationSpecies.Load(VegetationSpecies.PlantKey(id));
                if (species == null || species.variants.Count == 0)
                {
                    Debug.LogError($"Level check: no baked species plant-{id}.");
                    continue;
                }
                string folder = Path.Combine(output, "lodcheck", id);
                Directory.CreateDirectory(folder);

                Placed copy = Add(bootstrap, species, at);
                Isolate(copy.group, !context);

                // Clip mode replaces the stills for this species. The copy is removed and the
                // others shown again here, because the continue skips the cleanup at the end of
                // the loop.
                if (Flag("-lodCheckClips"))
                {
                    yield return Clips(bootstrap, copy, id, camera, target, readback, width, height, folder, fov);
                    vegetation.Remove(copy.handle);
                    Isolate(copy.group, false);
                    continue;
                }

                var json = new StringBuilder();
                {
                    // The record is written by hand with invariant formatting, so numbers keep a
                    // dot decimal in any locale.
                    json.Append(FormattableString.Invariant($"{{\"species\":\"{id}\",\"variant\":{copy.variant},\"stage\":{copy.stage},\"stages\":{copy.stages},"));
                    json.Append(FormattableString.Invariant($"\"radius\":{copy.radius:0.###},\"fieldOfView\":{fov:0.##},\"width\":{width},\"height\":{height},"));
                    json.Append("\"switches\":[" + string.Join(",", copy.switches.Select(s => s.ToString("0.###", CultureInfo.InvariantCulture))) + "],");
                    json.Append(FormattableString.Invariant($"\"wind\":{{\"strength\":{windStrength:0.###},\"held\":{(hold ? "true" : "false")},\"direction\":[{windDirection.x:0.###},{windDirection.y:0.###}]}},"));
                    if (tierSizes != null)
                    {
                        (float[] switches, int levels)? drawn = vegetation.DrawnSwitches(species, copy.variant, copy.stage);
                        json.Append(FormattableString.Invariant($"\"tier\":\"{QualityTier.Current}\",\"profile\":\"{DeliveryProfile.Name}\",\"switchScale\":{QualityTier.DetailSwitchScale:0.###},"));
                        json.Append((drawn.HasValue ? $"\"drawn\":{{\"switches\":[" + string.Join(",", drawn.Value.switches.Select(s => s.ToString("0.####", CultureInfo.InvariantCulture))) + $"],\"levels\":{drawn.Value.levels}}}," : "\"drawn\":null,"));
                    }

                    (string angle, float degrees, int level, bool near, float size)[] shotList = tierSizes != null ? Array.Empty<(string, float, int, bool, float)>() : Shots(copy.switches).ToArray();
                    json.Append("\"shots\":[");
                    bool first = true;
                    foreach ((string angle, float degrees, int level, bool near, float size) in shotList)
                    {
                        if (onlySwitches != null && !onlySwitches.Contains(level))
                        {
                            continue;
                        }
                        float distance = DistanceFor(copy.radius, size, fov);
                        // An eye-level shot farther than EyeReach is dropped altogether, so it has
                        // no image and no entry. Shots from above are always taken.
                        if (float.IsNaN(degrees) && distance > EyeReach)
                        {
                            continue;
                        }
                        Vector3 eye = Eye(bootstrap, copy, distance, degrees);
                        // Eye may have moved the eye, so the distance written to the record is the
                        // one measured again from the real position.
                        distance = Vector3.Distance(eye, copy.center);

                        camera.fieldOfView = fov;
                        // The near clip is 5% of the distance, kept between 0.02 and the camera's
                        // starting value. For example, if the camera started at 0.3, a 2 m shot
                        // gets 0.1.
                        camera.nearClipPlane = Mathf.Clamp(distance * 0.05f, 0.02f, nearClip);
                        camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(copy.center - eye, Vector3.up));

                        // Sixty frames are rendered, each followed by a yield, with the final pose
                        // held. The render after the loop comes just before the readback, with no
                        // yield between them.
                        for (int settle = 0; settle < 60; settle++)
                        {
                            Surroundings.QueueAll();
                            VegetationRenderer.QueueAll(camera);
                            camera.Render();
                            yield return null;
                        }
                        Surroundings.QueueAll();
                        VegetationRenderer.QueueAll(camera);
                        camera.Render();

                        // ReadPixels copies the active render texture into readback, and Apply
                        // uploads it before encoding. The name is built like "15-s1-far".
                        RenderTexture.active = target;
                        readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                        readback.Apply();
                        string name = $"{angle}-s{level}-{(near ? "near" : "far")}";
                        File.WriteAllBytes(Path.Combine(folder, name + ".png"), readback.EncodeToPNG());
                        // The background pass gets four frames with the main draws skipped, and
                        // SkipMainDraws is cleared right after the save, so later shots draw
                        // normally.
                        if (!Flag("-lodCheckNoBackground"))
                        {
                            // The same view with the main vegetation draws skipped.
                            VegetationRenderer.SkipMainDraws = true;
                            for (int settle = 0; settle < 4; settle++)
                            {
                                Surroundings.QueueAll();
                                VegetationRenderer.QueueAll(camera);
                                camera.Render();
                                yield return null;
                            }
                            RenderTexture.active = target;
                            readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                            readback.Apply();
                            File.WriteAllBytes(Path.Combine(folder, name + "-bg.png"), readback.EncodeToPNG());
                            VegetationRenderer.SkipMainDraws = false;
                        }
                        // Only far shots get this pass. A far shot normally draws level+1, and
                        // forcing the level to the switch index shows the finer level from the
                        // same spot. Afterwards the force is cleared and eight frames are
                        // rendered, so the next pose starts from the renderer's own level choice.
                        if (!near)
                        {
                            // Forced one level finer: the level drawn on the near side of this switch, seen from here.
                            VegetationRenderer.SetForcedLevel(level);
                            for (int settle = 0; settle < 8; settle++)
                            {
                                Surroundings.QueueAll();
                                VegetationRenderer.QueueAll(camera);
                                camera.Render();
                                yield return null;
                            }
                            RenderTexture.active = target;
                            readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                            readback.Apply();
                            File.WriteAllBytes(Path.Combine(folder, name + "-finer.png"), readback.EncodeToPNG());
                            VegetationRenderer.SetForcedLevel(null);
                            for (int settle = 0; settle < 8; settle++)
                            {
                                Surroundings.QueueAll();
                                VegetationRenderer.QueueAll(camera);
                                camera.Render();
                                yield return null;
                            }
                        }

                        // Both the box and the up value come from the current pose, after all the
                        // passes for this shot.
                        Rect box = Box(camera, copy, width, height);
                        Vector3 offset = eye - copy.impostorCenter;
                        // The vertical part of the unit vector from the impostor centre to the
                        // eye, clamped to 0–1: 0 at or below the centre, 0.5 at 30 degrees up, and
                        // 1 straight above.
                        float up = Mathf.Clamp01(offset.normalized.y);
                        json.Append(first ? "" : ",");
                        first = false;
                        // The level field is the switch index for a near shot and one past it for
                        // a far shot, so switch 1's near shot expects level 1 and its far shot
                        // level 2.
                        json.Append(FormattableString.Invariant($"{{\"name\":\"{name}\",\"angle\":\"{angle}\",\"switch\":{level},\"level\":{(near ? level : level + 1)},\"size\":{size:0.####},\"distance\":{distance:0.###},\"up\":{up:0.####},\"box\":[{box.x:0.#},{box.y:0.#},{box.width:0.#},{box.height:0.#}]}}"));
                        Debug.Log($"Captured lodcheck/{id}/{name} ({distance:F2} m, size {size:F3})");
                    }

                    if (tierSizes != null)
                    {
                        yield return TierShots(bootstrap, copy, id, tierSizes, tierLevels, json, camera, target, readback, width, height, folder, fov, nearClip);
                    }

                    // Close-ups at the finest level from 20 degrees up: the crown at the camera's field of view, and a look a
                    // third as wide aimed above the centre.
                    if (Flag("-lodCheckClose"))
                    {
                        // The finest level is forced for both close-ups. The finally block
                        // restores the field of view, the near clip and the forced level when the
                        // loop ends, and also if the iterator is disposed early.
                        VegetationRenderer.SetForcedLevel(0);
                        try
                        {
                            (string name, float fieldOfViewScale, float lookHeight)[] closeShots =
                            {
                                ("close-crown", 1, 0f),
                                ("close-bloom", 0.33f, 0.3f),
                            };
                            foreach ((string name, float fieldOfViewScale, float lookHeight) in closeShots)
                            {
                                // Both close-ups use the distance at which the plant fills 0.9 of
                                // the screen height, from 20 degrees up.
                                Vector3 eye = Eye(bootstrap, copy, DistanceFor(copy.radius, 0.9f, fov), 20f);
                                Vector3 subject = copy.center;
                                Vector3 toVector = eye - copy.center;
                                // Adding the up vector to the unit direction toward the eye and
                                // normalising again gives a direction halfway between that and
                                // straight up. The crown shot (height 0) looks at the centre; the
                                // bloom shot looks 0.3 radii along that direction.
                                toVector = toVector.normalized + Vector3.up;
                                Vector3 look = subject + toVector.normalized * copy.radius * lookHeight;
                                camera.fieldOfView = fov * fieldOfViewScale;
                                camera.nearClipPlane = Mathf.Clamp(Vector3.Distance(eye, look) * 0.05f, 0.02f, nearClip);
                                camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(look - eye, Vector3.up));
                                for (int settle = 0; settle < 60; settle++)
                                {
                                    Surroundings.QueueAll();
                                    VegetationRenderer.QueueAll(camera);
                                    camera.Render();
                                    yield return null;
                                }
                                RenderTexture.active = target;
                                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                                readback.Apply();
                                File.WriteAllBytes(Path.Combine(folder, name + ".png"), readback.EncodeToPNG());
                                Debug.Log($"Captured lodcheck/{id}/{name} ({Vector3.Distance(eye, look):F2} m, field of view {camera.fieldOfView:F1})");
                            }
                        }
                        finally
                        {
                            camera.fieldOfView = fov;
                            camera.nearClipPlane = nearClip;
                            VegetationRenderer.SetForcedLevel(null);
                        }
                    }

                    // Closes the shots array and the species object. The file is written only once
                    // every still has been taken.
                    json.Append("]}\n");
                    File.WriteAllText(Path.Combine(folder, "shots.json"), json.ToString());
                }

                // The copy is removed and every group shown again before the next species is
                // placed.
                vegetation.Remove(copy.handle);
                Isolate(copy.group, false);
            }

            // The hold is released and the camera restored only once every species is done.
            if (hold)
            {
                WindField.Release();
            }
            camera.fieldOfView = fov;
            camera.nearClipPlane = nearClip;
        }

        /// <summary>A comma list of floats checked by <paramref name="valid"/>, e.g. <c>0.6,0.3,0.1</c> or <c>0,1,2</c>: false
        /// (logging why) when a token is not one; true with null values when the argument is absent or empty.</summary>
        private static bool TierList(string name, Func<float, bool> valid, out float[] values)
        {
            // An absent argument gives true with null. A value made only of commas also gives
            // null, since no tokens remain. One bad token rejects the whole list.
            values = null;
            string argument = Argument(name);
            if (argument == null)
            {
                return true;
            }
            var parsed = new List<float>();
            foreach (string token in argument.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || !valid(value))
                {
                    // The example shown in the error message depends on which argument failed.
                    Debug.LogError($"Level check: {name} takes a comma list like {(name == "-lodCheckSizes" ? "0.6,0.3,0.1 (projected sizes, 0 to 4)" : "0,1,2 (levels, 0 the finest)")}, not '{argument}'.");
                    return false;
                }
                parsed.Add(value);
            }
            values = parsed.Count > 0 ? parsed.ToArray() : null;
            return true;
        }

        /// <summary>The clips of <see cref="ClipSet"/>, each under its own pinned wind level at <see cref="ClipRate"/>: close
        /// ones from beside the plant across the wind, opened up to frame the whole crown, switch ones from 15 degrees up,
        /// sweeping the last switch's size from <see cref="SwitchSweep"/> over to under it. Frames go to
        /// <c>clips/&lt;name&gt;/</c> and a summary to <c>clips.json</c>.</summary>
        private static IEnumerator Clips(SiteBootstrap bootstrap, Placed copy, string id, Camera camera, RenderTexture target, Texture2D readback, int width, int height, string folder, float fov)
        {
            // Ground height under a Unity position, used to keep the eye off the terrain.
            float GroundAt(Vector3 p)
            {
                (float x, float z) = SiteFrame.FromUnity(p);
                return bootstrap.GroundY(x, z);
            }
            // The clip length defaults to 5 seconds unless a positive number is given. At 30
            // frames per second that makes 150 frames, and there are never fewer than 2, so the
            // divisor frames − 1 below is never zero.
            float seconds = float.TryParse(Argument("-lodCheckClipSeconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out float asked) && asked > 0f ? asked : 5f;
            int frames = Mathf.Max(2, Mathf.RoundToInt(seconds * ClipRate));
            // The pinned wind and the capture time step are saved here and put back once every
            // clip has been filmed.
            float? pinned = SiteWind.Pinned;
            float captureDeltaTime = Time.captureDeltaTime;
            var json = new StringBuilder(FormattableString.Invariant($"{{\"species\":\"{id}\",\"rate\":{ClipRate},\"frames\":{frames},\"radius\":{copy.radius:0.###},\"clips\":["));
            bool first = true;
            // A fixed capture time step moves game time on by exactly 1/30 s per rendered frame,
            // however long each render takes, so frame numbers map to time evenly.
            Time.captureDeltaTime = 1f / ClipRate;
            Vector2 wind = WindField.Current().Item1;
            // The wind direction (x, y) turned a quarter turn in the horizontal plane to (−y, 0,
            // x). The eye stands on this side of the plant, so the wind blows across the view.
            Vector3 across = new Vector3(-wind.y, 0f, wind.x);

            foreach ((string name, float windLevel, bool close) in ClipSet)
            {
                // Switch clips need a last switch, so a species with none gets only the close
                // clips.
                if (!close && copy.switches.Length == 0)
                {
                    continue;
                }
                SiteWind.PinNow(windLevel);
                string clipFolder = Path.Combine(folder, "clips", name);
                Directory.CreateDirectory(clipFolder);
                int last = copy.switches.Length - 1;
                camera.fieldOfView = fov;
                float distance = 0f;
                // Frames −30 to −1 are rendered but not saved, giving one second of game time
                // under the new pinned wind before frame-0000 is written.
                for (int frame = -30; frame < frames; frame++)
                {
                    // During the warm-up t stays at 0; it then runs from 0 to 1 over the saved
                    // frames.
                    float t = Mathf.Clamp01((float)frame / (frames - 1));
                    // The distance is worked out again every frame, so widening in the close
                    // branch never carries over to the next frame. A switch clip sweeps the size
                    // from last×0.9×1.3 down to last×0.9/1.3; for example, a last switch of 0.05
                    // goes from 0.0585 to about 0.0346.
                    distance = close ? copy.radius + 3f : DistanceFor(copy.radius, copy.switches[last] * 0.9f * Mathf.Pow(SwitchSweep, 1f - 2f * t), fov);
                    float pitch = close ? 0f : 15f * Mathf.Deg2Rad;
                    Vector3 eye = copy.center + (across * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch)) * distance;
                    Quaternion rotation;
                    if (close)
                    {
                        float low = 0f;
                        float high = 0f;
                        for (int widen = 0; ; widen++)
                        {
                            eye = copy.center + across * distance;
                            // The eye sits no higher than EyeHeight over the ground (and no higher
                            // than the centre's level), and never lower than 1 m over the ground.
                            eye.y = Mathf.Max(Mathf.Min(eye.y, GroundAt(eye) + EyeHeight), GroundAt(eye) + 1f);
                            low = float.MaxValue;
                            high = float.MinValue;
                            foreach (Vector3 corner in copy.corners)
                            {
                                // The vertical angle of each widened corner as seen from the eye.
                                // The depth along the view direction is floored at 0.5 m, and
                                // corner heights at the foot, so corners behind the eye or below
                                // the ground cannot make the angle span huge.
                                float angle = Mathf.Atan2(Mathf.Max(corner.y, copy.foot.y) - eye.y, Mathf.Max(Vector3.Dot(corner - eye, -across), 0.5f));
                                low = Mathf.Min(low, angle);
                                high = Mathf.Max(high, angle);
                            }
                            // The span plus an 8% margin must fit within 60 degrees. If it does
                            // not, the eye backs off by 1.15 per try, for at most 12 tries, which
                            // is about 4.65 times the starting distance.
                            if ((high - low) * Mathf.Rad2Deg * 1.08f <= CloseFieldOfView || widen == 11)
                            {
                                break;
                            }
                            distance *= 1.15f;
                        }
                        // The field of view is never narrower than the camera's own and never
                        // wider than 60. Aiming at the middle angle centres the plant's vertical
                        // extent in the frame.
                        camera.fieldOfView = Mathf.Clamp((high - low) * Mathf.Rad2Deg * 1.08f, fov, CloseFieldOfView);
                        float middle = (low + high) / 2f;
                        rotation = Quaternion.LookRotation(-across * Mathf.Cos(middle) + Vector3.up * Mathf.Sin(middle), Vector3.up);
                    }
                    else
                    {
                        eye.y = Mathf.Max(eye.y, GroundAt(eye) + 1f);
                        rotation = Quaternion.LookRotation(copy.center - eye, Vector3.up);
                    }
                    // The near clip is 5% of the distance, capped at 0.3 here, not at the camera's
                    // starting value.
                    camera.nearClipPlane = Mathf.Clamp(distance * 0.05f, 0.02f, 0.3f);
                    camera.transform.SetPositionAndRotation(eye, rotation);
                    Surroundings.QueueAll();
                    VegetationRenderer.QueueAll(camera);
                    camera.Render();
                    if (frame >= 0)
                    {
                        RenderTexture.active = target;
                        readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                        readback.Apply();
                        // Saved frames are JPGs at quality 90 with four-digit numbers, so they
                        // sort in order.
                        File.WriteAllBytes(Path.Combine(clipFolder, FormattableString.Invariant($"frame-{frame:0000}.jpg")), readback.EncodeToJPG(90));
                    }
                    yield return null;
                }

                // The strength is read after the clip. The distance and field of view written come
                // from the clip's last frame.
                float strength = WindField.Current().Item2;
                json.Append(first ? "" : ",");
                first = false;
                json.Append(FormattableString.Invariant($"{{\"name\":\"{name}\",\"level\":{windLevel:0.##},\"strength\":{strength:0.###},\"close\":{(close ? "true" : "false")},\"distance\":{distance:0.###}"));
                json.Append(FormattableString.Invariant($",\"fieldOfView\":{camera.fieldOfView:0.#}"));
                if (!close)
                {
                    json.Append(FormattableString.Invariant($",\"switchSize\":{copy.switches[last]:0.####},\"sweep\":{SwitchSweep:0.##}"));
                }
                json.Append('}');
                Debug.Log(FormattableString.Invariant($"Captured lodcheck/{id}/clips/{name} ({frames} frames, wind level {windLevel}, strength {strength:F2})"));
            }

            // Restores the time step, clears the pin that PinNow set, then puts back the pinned
            // value saved at the start.
            Time.captureDeltaTime = captureDeltaTime;
            SiteWind.PinNow(null);
            SiteWind.Pinned = pinned;
            json.Append("]}\n");
            File.WriteAllText(Path.Combine(folder, "clips.json"), json.ToString());
        }

        /// <summary>The tier ladder's shots: at every angle and each projected size (largest first), the drawn view, each
        /// forced level in turn, and the view with the main draws skipped, each entry added to <paramref name="json"/>.</summary>
        private static System.Collections.IEnumerator TierShots(SiteBootstrap bootstrap, Placed copy, string species, float[] sizes, float[] levels, StringBuilder json, Camera camera, RenderTexture target, Texture2D readback, int width, int height, string folder, float fov, float nearClip)
        {
            // Reads the render target into readback and writes it as a PNG under the species
            // folder.
            void Save(string file)
            {
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                File.WriteAllBytes(Path.Combine(folder, file), readback.EncodeToPNG());
            }
            // Renders the given number of frames, each followed by a yield, then renders once more
            // with no yield, so the save that follows reads that last render.
            System.Collections.IEnumerator Settle(int frames)
            {
                for (int settle = 0; settle < frames; settle++)
                {
                    Surroundings.QueueAll();
                    VegetationRenderer.QueueAll(camera);
                    camera.Render();
                    yield return null;
                }
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(camera);
                camera.Render();
            }
            bool first = true;
            foreach ((string angle, float degrees) in Angles)
            {
                // Sizes are already sorted largest first, so z0 in a name is the nearest view at
                // each angle.
                for (int sizeIndex = 0; sizeIndex < sizes.Length; sizeIndex++)
                {
                    float size = sizes[sizeIndex];
                    float distance = DistanceFor(copy.radius, size, fov);
                    // As in the per-switch shots, an eye-level pose beyond EyeReach is skipped;
                    // its index is left out of the names.
                    if (float.IsNaN(degrees) && distance > EyeReach)
                    {
                        continue;
                    }
                    Vector3 eye = Eye(bootstrap, copy, distance, degrees);
                    distance = Vector3.Distance(eye, copy.center);
                    camera.fieldOfView = fov;
                    camera.nearClipPlane = Mathf.Clamp(distance * 0.05f, 0.02f, nearClip);
                    camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(copy.center - eye, Vector3.up));

                    string name = FormattableString.Invariant($"{angle}-z{sizeIndex}");
                    yield return Settle(60);
                    Save(name + ".png");
                    // Each forced level gets 40 settling frames and its own "-l<n>" image; the
                    // force is cleared only when a level list was given.
                    float[] forced = levels ?? Array.Empty<float>();
                    foreach (float level in forced)
                    {
                        VegetationRenderer.SetForcedLevel((int)level);
                        yield return Settle(40);
                        Save(FormattableString.Invariant($"{name}-l{(int)level}.png"));
                    }
                    if (levels != null)
                    {
                        VegetationRenderer.SetForcedLevel(null);
                    }
                    // The same view with the main vegetation draws skipped.
                    VegetationRenderer.SkipMainDraws = true;
                    yield return Settle(60);
                    Save(name + "-bg.png");
                    VegetationRenderer.SkipMainDraws = false;
                    Rect box = Box(camera, copy, width, height);
                    float up = Mathf.Clamp01((eye - copy.impostorCenter).normalized.y);
                    // Lists the forced levels as integers; it is written as an empty array when no
                    // level list was given.
                    string forcedJson = string.Join(",", (levels ?? Array.Empty<float>()).Select(l => ((int)l).ToString(CultureInfo.InvariantCulture)));
                    json.Append(first ? "" : ",");
                    first = false;
                    json.Append(FormattableString.Invariant($"{{\"name\":\"{name}\",\"angle\":\"{angle}\",\"sizeIndex\":{sizeIndex},\"size\":{size:0.####},\"distance\":{distance:0.###},\"up\":{up:0.####},\"box\":[{box.x:0.#},{box.y:0.#},{box.width:0.#},{box.height:0.#}],\"forced\":[{forcedJson}]}}"));
                    Debug.Log($"Captured lodcheck/{species}/{name} ({distance:F2} m, size {size:F3}, forced levels [{forcedJson}])");
                }
            }
            // Puts back the field of view and near clip that Run started with, since every pose
            // above changed them.
            camera.fieldOfView = fov;
            camera.nearClipPlane = nearClip;
        }

        /// <summary>A window capture's walk toward one species (<c>-windowLodCheck</c>): frame by frame the eye moves in from
        /// the size past the plant's last switch to just past its first, and each pose's distance, size and screen box is
        /// traced to <c>lodwalk.csv</c>. With <c>-windowLodTilt</c> the size is held at that value and the elevation sweeps
        /// from 2 to 75 degrees instead.</summary>
        public sealed class Walk
        {
            /// <summary>
            /// The walked copy, set up by Add; Handle, Center and Radius pass its values on.
            /// </summary>
            private readonly Placed copy;
            private readonly SiteBootstrap bootstrap;
            /// <summary>
            /// NaN keeps the walk at eye level; any other value is the elevation in degrees from
            /// Start.
            /// </summary>
            private readonly float elevation;
            /// <summary>
            /// One CSV row per posed frame, kept in memory until Save writes it.
            /// </summary>
            private readonly StringBuilder trace;

            public int Handle
            {
                get { return copy.handle; }
            }

            public Vector3 Center
            {
                get { return copy.center; }
            }

            public float Radius
            {
                get { return copy.radius; }
            }

            private readonly float fromSize;
            private readonly float toSize;
            private readonly Camera camera;
            /// <summary>
            /// The projected size held fixed during a tilt sweep; zero means the walk moves in by
            /// size instead.
            /// </summary>
            private readonly float tiltSize;

            private Walk(SiteBootstrap bootstrap, Placed copy, float elevation, Camera camera)
            {
                trace = new StringBuilder("frame,distance,size,left,top,right,bottom,elevation\n");
                // -windowLodTilt is read as a projected size: a positive value fixes the size and
                // makes Pose sweep the elevation, and an absent or non-positive value keeps the
                // size walk.
                tiltSize = float.TryParse(Argument("-windowLodTilt"), NumberStyles.Float, CultureInfo.InvariantCulture, out float degrees) ? degrees : 0f;
                this.bootstrap = bootstrap;
                this.copy = copy;
                this.elevation = elevation;
                this.camera = camera;
                (fromSize, toSize) = WalkSizes(copy.switches);
                if (float.IsNaN(elevation))
                {
                    // At eye level the walk starts no farther than EyeReach metres from the plant.
                    fromSize = Mathf.Max(fromSize, Mathf.Min(toSize, copy.radius / (Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * EyeReach)));
                }
            }

            /// <summary>
            /// Places the species named by -windowLodCheck at -captureFocus (or the fallbacks in
            /// Place) and returns null after logging when it can't be loaded, so callers must check
            /// the result.
            /// </summary>
            public static Walk Start(SiteBootstrap bootstrap, Camera camera)
            {
                string asked = Argument("-windowLodCheck");
                VegetationSpecies species = asked != null ? VegetationSpecies.Load(VegetationSpecies.PlantKey(asked)) : null;
                if (species == null || species.variants.Count == 0 || bootstrap.Vegetation == null)
                {
                    Debug.LogError($"Window capture: lod-walk needs -windowLodCheck SPECIES with a baked species (got '{asked}').");
                    return null;
                }
                Placed copy = Add(bootstrap, species, Place("-captureFocus"));
                Isolate(copy.group, !Flag("-lodCheckContext"));
                // -windowMotionPitch, in radians: 0 or less keeps the eye at eye level, anything above walks at that elevation.
                float pitch = float.TryParse(Argument("-windowMotionPitch"), NumberStyles.Float, CultureInfo.InvariantCulture, out float degrees) ? degrees : 0f;
                // The site's own camera controller would undo every pose the walk sets, so it is switched off.
                var control = camera.GetComponent<CameraControl.SiteCameraController>();
                if (control != null)
                {
                    control.enabled = false;
                }
                Debug.Log(FormattableString.Invariant($"Window capture: lod-walk on {asked} (radius {copy.radius:F2} m, switches {string.Join(", ", copy.switches.Select(s => s.ToString("0.###", CultureInfo.InvariantCulture)))}), elevation {pitch:F2} rad."));
                // A positive pitch in radians becomes the walk's elevation in degrees, and zero or
                // less becomes NaN for eye level.
                return new Walk(bootstrap, copy, pitch <= 0f ? float.NaN : pitch * Mathf.Rad2Deg, camera);
            }

            /// <summary>Poses the eye for a frame with no render, at the walk's size for the frame.</summary>
            public void Pose(int frame, int frames)
            {
                // A single-frame walk stays at t = 0, so it never divides by zero.
                float t = frames > 1 ? (float)frame / (frames - 1) : 0f;
                // Interpolating in log space changes the size by the same ratio each frame.
                // Example: from 0.05 to 0.8 over five frames gives 0.05, 0.1, 0.2, 0.4, 0.8.
                float size = tiltSize > 0f ? tiltSize : Mathf.Exp(Mathf.Lerp(Mathf.Log(fromSize), Mathf.Log(toSize), t));
                float distance = DistanceFor(copy.radius, size, camera.fieldOfView);
                // The tilt sweep runs the elevation from 2 to 75 degrees over the walk at the held
                // size.
                float elevation = tiltSize > 0f ? Mathf.Lerp(2f, 75f, t) : this.elevation;
                Vector3 eye = LodCheckCapture.Eye(bootstrap, copy, distance, elevation);
                distance = Vector3.Distance(eye, copy.center);
                camera.nearClipPlane = Mathf.Clamp(distance * 0.05f, 0.02f, 0.3f);
                camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(copy.center - eye, Vector3.up));
                // The box is divided by the pixel size, so the trace holds screen fractions, which
                // go outside 0–1 when the box leaves the screen; eye level is written as an
                // elevation of 0.
                int width = Mathf.Max(1, camera.pixelWidth);
                int height = Mathf.Max(1, camera.pixelHeight);
                Rect box = Box(camera, copy, width, height);
                trace.Append(FormattableString.Invariant($"{frame},{distance:0.###},{size:0.####},{box.xMin / width:0.#####},{box.yMin / height:0.#####},{box.xMax / width:0.#####},{box.yMax / height:0.#####},{(float.IsNaN(elevation) ? 0f : elevation):0.##}\n"));
            }

            public void Save(string folder)
            {
                // Writes every row traced so far; calling it again later overwrites the file with
                // the longer trace.
                File.WriteAllText(Path.Combine(folder, "lodwalk.csv"), trace.ToString());
            }
        }

        /// <summary>A baked species as a square stand around a centre plant (<c>-benchmarkStand</c>),
        /// <c>-benchmarkStandSide</c> plants a side (5 by default), with window views that put the eye at each level's size
        /// from the centre.</summary>
        public sealed class Stand
        {
            private readonly Placed centre;
            private readonly SiteBootstrap bootstrap;
            /// <summary>
            /// Parsed once, when the stand is created, with the invariant culture. An absent or
            /// empty argument gives an empty array, so sizes then come from the switches.
            /// </summary>
            private readonly float[] sizes = (Argument("-benchmarkStandSizes") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Where(t => float.TryParse(t, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _)).Select(t => float.Parse(t, CultureInfo.InvariantCulture)).ToArray();

            public int Levels
            {
                get
                {
                    // One view per given size, or one per baked level (the number of switches plus
                    // one) when no sizes are given.
                    return sizes.Length > 0 ? sizes.Length : centre.switches.Length + 1;
                }
            }

            private Stand(SiteBootstrap bootstrap, Placed centre)
            {
                this.bootstrap = bootstrap;
                this.centre = centre;
            }

            public static Stand Start(SiteBootstrap bootstrap, string id)
            {
                VegetationSpecies species = VegetationSpecies.Load(VegetationSpecies.PlantKey(id));
                if (species == null || species.variants.Count == 0 || bootstrap.Vegetation == null)
                {
                    Debug.LogError($"Benchmark: -benchmarkStand needs a baked species, not '{id}'.");
                    return null;
                }
                Vector2 at = Place("-captureTreesAt");
                // The side is clamped to 1–15, and a missing or non-numeric value gives 5, so 25
                // plants.
                int side = int.TryParse(Argument("-benchmarkStandSide"), out int requestedSide) ? Mathf.Clamp(requestedSide, 1, 15) : 5;
                Placed centre = Add(bootstrap, species, at);
                VegetationRenderer renderer = bootstrap.Vegetation;
                // When asked for, leaf palettes are handed out in order, and the centre plant
                // takes the first one.
                LeafPalette[] leafColors = Flag("-benchmarkStandLeafColors") ? species.leafPalettes : null;
                if (leafColors != null && leafColors.Length > 0)
                {
                    renderer.SetLeafColor(centre.handle, species, leafColors[0].id);
                }
                ColorForm[] forms = Flag("-benchmarkStandReproColors") ? species.colorForms : null;
                string oneForm = Argument("-benchmarkReproColor");
                // A single -benchmarkReproColor applies to every plant. Otherwise, with the flag,
                // colour forms cycle by cell index, and with neither no colour is set. Example:
                // side 5 and 3 forms give cell (1, 2) index 7, which is form 1.
                string FormAt(int i) => string.IsNullOrEmpty(oneForm) ? (forms != null && forms.Length > 0 ? forms[i % forms.Length].id : null) : oneForm;
                string centreForm = FormAt(0);
                if (centreForm != null)
                {
                    renderer.SetReproColor(centre.handle, species, centreForm);
                }

                // Neighbours stand EyeHeight radii apart.
                float spacing = EyeHeight * centre.radius;
                for (int column = 0; column < side; column++)
                {
                    for (int row = 0; row < side; row++)
                    {
                        // The middle cell already holds the centre copy. With an even side the
                        // grid runs from −side/2 to side/2 − 1 cells, one more on the negative
                        // side.
                        if (column == side / 2 && row == side / 2)
                        {
                            continue;
                        }
                        float x = at.x + (column - side / 2) * spacing;
                        float y = at.y + (row - side / 2) * spacing;
                        // Variants cycle by cell index, and each plant's stage is capped at the
                        // last stage its own variant has.
                        int variant = (column * side + row) % species.variants.Count;
                        int stage = Mathf.Min(centre.stage, species.variants[variant].stages.Count - 1);
                        Vector3 foot = SiteFrame.ToUnity(x, bootstrap.GroundY(x, y), y);
                        // Each plant turns 47 degrees more than the one before, and the value
                        // passed after the matrix steps by 0.07 per plant, wrapped into 0–1.
                        Matrix4x4 matrix = Matrix4x4.TRS(foot, Quaternion.Euler(0f, 47f * (column * side + row), 0f), Vector3.one);
                        int handle = renderer.Add(species, variant, stage, matrix, Mathf.Repeat(0.11f + 0.07f * (column * side + row), 1f), 1f);
                        if (leafColors != null && leafColors.Length > 0)
                        {
                            renderer.SetLeafColor(handle, species, leafColors[(column * side + row) % leafColors.Length].id);
                        }
                        string form = FormAt(column * side + row);
                        if (form != null)
                        {
                            renderer.SetReproColor(handle, species, form);
                        }
                    }
                }
                // Isolating after planting hides every other species group and all grass. The
                // stand shares the centre's group, so every stand plant stays drawn.
                Isolate(centre.group, true);
                Debug.Log(FormattableString.Invariant($"Benchmark: stand of {side * side} {id} (radius {centre.radius:F2} m, spacing {spacing:F1} m), levels {centre.switches.Length + 1}."));
                return new Stand(bootstrap, centre);
            }

            /// <summary>The projected size a level is viewed at: from <c>-benchmarkStandSizes</c> when given; otherwise the
            /// finest level just inside the first switch, the coarsest past the last at eye height, and any other at the
            /// geometric middle of the two switches around it.</summary>
            public float Size(int level)
            {
                if (sizes.Length != 0)
                {
                    // An index outside the given list takes the nearest end, so level 9 with three
                    // sizes uses the last one.
                    return sizes[Mathf.Clamp(level, 0, sizes.Length - 1)];
                }
                float[] switches = centre.switches;
                // Example: switches [0.5, 0.2, 0.05] give 0.65 for level 0, √(0.5×0.2) ≈ 0.316 for
                // level 1, √(0.2×0.05) = 0.1 for level 2 and 0.05/1.6 ≈ 0.031 for level 3. With no
                // switches the size is 0.3.
                return switches.Length == 0 ? 0.3f : level <= 0 ? Mathf.Min(1f, switches[0] * SwitchSweep) : level >= switches.Length ? switches[switches.Length - 1] / EyeHeight : Mathf.Sqrt(switches[level - 1] * switches[level]);
            }

            /// <summary>Places the eye for a <c>stand-l&lt;n&gt;</c> window view at 30 degrees up, at level n's own viewing
            /// distance from the centre; returns false for any other view.</summary>
            public bool Pose(string view, Camera camera)
            {
                // "stand-l" is seven characters long, so "stand-l2" gives level 2; any view name
                // that doesn't fit this pattern leaves the camera alone.
                if (!view.StartsWith("stand-l", StringComparison.Ordinal) || !int.TryParse(view.Substring(7), out int level))
                {
                    return false;
                }
                // The site's camera controller is switched off before posing, as in the walk, and
                // is never switched back on here.
                var control = camera.GetComponent<CameraControl.SiteCameraController>();
                if (control != null)
                {
                    control.enabled = false;
                }
                float distance = DistanceFor(centre.radius, Size(level), camera.fieldOfView);
                Vector3 eye = LodCheckCapture.Eye(bootstrap, centre, distance, 30f);
                camera.nearClipPlane = Mathf.Clamp(distance * 0.05f, 0.02f, 0.3f);
                camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(centre.center - eye, Vector3.up));
                return true;
            }

            /// <summary>The window capturer's views: one per level, named stand-l&lt;n&gt;.</summary>
            public IEnumerable<(string, float, float, float, float, float)> Views()
            {
                // Yields one entry per level in Levels; the five numbers after each name are
                // always zero.
                for (int level = 0; level < Levels; level++)
                {
                    yield return ($"stand-l{level}", 0f, 0f, 0f, 0f, 0f);
                }
            }
        }

        /// <summary>Places a species at <c>-captureTreesAt</c> (<c>-captureTrees SPECIES</c>) and runs the tree-view shots on
        /// it into <c>treeviews/&lt;id&gt;</c>: the set camera poses when any are set, the band hunt when asked for, the
        /// ordinary views otherwise. <c>-viewerAway</c> overrides the direction the eye stands in.</summary>
        public static IEnumerator TreeViews(SiteBootstrap bootstrap, string id, Camera camera, RenderTexture target, Texture2D readback, string output)
        {
            // Ground height under a Unity position, handed to the tree-view shots so they can
            // place the eye.
            float measured(Vector3 point)
            {
                (float x, float z) = SiteFrame.FromUnity(point);
                return bootstrap.GroundY(x, z);
            }
            VegetationSpecies species = VegetationSpecies.Load(VegetationSpecies.PlantKey(id));
            if (bootstrap.Vegetation == null || species == null || species.variants.Count == 0)
            {
                Debug.LogError($"Tree views: no vegetation renderer or no baked species plant-{id}.");
                yield break;
            }
            Placed copy = Add(bootstrap, species, Place("-captureTreesAt"));
            Isolate(copy.group, !Flag("-lodCheckContext"));
            // A direction from -viewerAway replaces the copy's own bearing; otherwise the eye
            // stands toward the site's centre as Add decided.
            Vector3 away = TreeViewShots.Direction(Argument("-viewerAway")) ?? copy.away;
            string folder = Path.Combine(output, "treeviews", id);
            // Set camera poses come first, then the band hunt, then the ordinary views; only one
            // of the three runs.
            if (TreeViewShots.CamerasSet)
            {
                yield return TreeViewShots.ShootCameras(camera, id, copy.variant, copy.stage, copy.foot, copy.radius, away, target, readback, folder);
            }
            else if (TreeViewShots.HuntSet)
            {
                yield return TreeViewShots.ShootHunt(camera, id, copy.variant, copy.stage, species.variants[copy.variant].stages[copy.stage],
                    copy.foot, copy.center, copy.radius, away, measured, target, readback, folder);
            }
            else
            {
                yield return TreeViewShots.Shoot(camera, id, copy.variant, copy.stage, copy.foot, copy.center, copy.radius, away, measured,
                    target, readback, folder);
            }

            // Removes the copy and shows every species and all grass again, whichever shot set
            // ran.
            bootstrap.Vegetation.Remove(copy.handle);
            Isolate(copy.group, false);
        }
    }
}
