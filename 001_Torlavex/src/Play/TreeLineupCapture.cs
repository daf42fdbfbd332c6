/*
 * Places tree instances into the vegetation renderer around a chosen site point, renders the
 * caller's camera for a run of frames, then reads the target render texture back into PNG files.
 * Run works through each species in three groups: a row of growth stages, a stand of grown forms
 * and a seven-tree grove. Each group's instances are removed before the next group is added. Looks
 * renders named shots taken from a launch string instead. Both coroutines share the camera, render
 * texture and readback texture, read the first width×height pixels and restore the field of view
 * when they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Play
{
    /// <summary>The trees for judging by eye: each species' growth stages in a row at several distances, its grown forms in a stand (optionally painted in every reproductive color form), and a small grove seen from inside, under a crown, at the bark, at the bases and from above.</summary>
    public static class TreeLineupCapture
    {
        /// <summary>
        /// Number of trees in the stand; variants and colour forms are handed out by index modulo
        /// their count, so a species with fewer forms repeats them.
        /// </summary>
        private const int StandCount = 8;
        /// <summary>
        /// The least eye distance for each row shot; the row-fitting step at the distance loop can
        /// push the eye farther back.
        /// </summary>
        private static readonly float[] RowDistances = { 12f, 35f, 80f, 160f };
        /// <summary>
        /// Used only when -captureTreesStandAt is absent, each with a level eye.
        /// </summary>
        private static readonly float[] StandDistances = { 12f, 25f, 35f };

        /// <summary>The flower index count of a stage's first LOD, or 0 when it has none.</summary>
        internal static long FlowerIndices(VegetationSpecies.Stage stage)
        {
            // Index 2 of the first LOD's index counts is read as the flower count; a stage with no
            // LODs or fewer than three counts gives 0.
            var lod = stage.lods.Count > 0 ? stage.lods[0] : null;
            return lod?.indexCount != null && lod.indexCount.Length > 2 ? lod.indexCount[2] : 0;
        }

        private static string Argument(string name) => LaunchArguments.Value(name);

        /// <summary>The stand distances: "-captureTreesStandAt D,D@PITCH,..." in meters and radians, else the level defaults.</summary>
        private static IEnumerable<(float meters, float? pitch)> StandFrames()
        {
            var spec = Argument("-captureTreesStandAt");
            // A null pitch means a level eye 1.7 m above the ground.
            if (string.IsNullOrEmpty(spec)) return StandDistances.Select(d => (d, (float?)null));
            var frames = new List<(float meters, float? pitch)>();
            var culture = CultureInfo.InvariantCulture;
            foreach (var item in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var halves = item.Split('@');
                // Rejects more than one '@', an unparsable or non-positive distance and an
                // unparsable pitch; any parsable pitch is accepted, negative included.
                if (halves.Length > 2 || !float.TryParse(halves[0], NumberStyles.Float, culture, out var meters) || meters <= 0f
                    || halves.Length == 2 && !float.TryParse(halves[1], NumberStyles.Float, culture, out _))
                    throw new ArgumentException("-captureTreesStandAt: '" + item + "' is not D or D@PITCH (meters, radians), for example 8,26@0.28.");
                // The pitch text was already checked, so Parse cannot fail here.
                frames.Add((meters, halves.Length == 2 ? float.Parse(halves[1], culture) : (float?)null));
            }
            return frames;
        }

        /// <summary>The crown radius the stand is laid out by: "-captureTreesCrown" when positive, else the species' own.</summary>
        private static float LayoutCrown(float own) =>
            float.TryParse(Argument("-captureTreesCrown"), NumberStyles.Float, CultureInfo.InvariantCulture, out var crown) && crown > 0f ? crown : own;

        /// <summary>Named shots separated by ';' or '/', each "name:E,N,H,E,N,H,FOV": the eye, then the point looked at, in site meters east and north with the height above the ground there, and the vertical field of view in degrees.</summary>
        public static IEnumerator Looks(SiteBootstrap bootstrap, string spec, Camera camera, RenderTexture target, Texture2D readback, int width, int height, string output)
        {
            var folder = Path.Combine(output, "looks");
            Directory.CreateDirectory(folder);
            // Field of view and near plane are restored after the last shot.
            var fov = camera.fieldOfView;
            var near = camera.nearClipPlane;
            // ';' and '/' both separate shots. For "gate:0,0,1.7,10,0,1.5,40" the eye is 1.7 m
            // above the ground at (0,0), looking at a point 1.5 m above the ground at (10,0) with
            // a 40° field.
            foreach (var shot in spec.Split(';', '/'))
            {
                if (string.IsNullOrWhiteSpace(shot)) continue;
                var parts = shot.Split(':');
                // Text after a second ':' is ignored; a shot with no ':' or fewer than seven
                // numbers throws and ends the coroutine.
                var f = parts[1].Split(',').Select(t => float.Parse(t, CultureInfo.InvariantCulture)).ToArray();
                // Each height is added to the ground height under its own east/north point, so eye
                // and target follow the terrain separately.
                Vector3 eye = SiteFrame.ToUnity(f[0], bootstrap.GroundY(f[0], f[1]) + f[2], f[1]), look = SiteFrame.ToUnity(f[3], bootstrap.GroundY(f[3], f[4]) + f[5], f[4]);
                camera.fieldOfView = f[6];
                camera.nearClipPlane = 0.3f;
                camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(look - eye, Vector3.up));
                // Forty frames are queued, rendered and yielded before the frame that is read.
                for (var settle = 0; settle < 40; settle++)
                {
                    Surroundings.QueueAll(); VegetationRenderer.QueueAll(camera); camera.Render(); yield return null;
                }
                // One more render right before the read, so the pixels come from this camera pose.
                Surroundings.QueueAll(); VegetationRenderer.QueueAll(camera); camera.Render();
                // ReadPixels copies from RenderTexture.active, so the target is made active first;
                // it is left active afterwards.
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0); readback.Apply();
                // The file is named after the shot, so a repeated name overwrites the earlier
                // image.
                File.WriteAllBytes(Path.Combine(folder, parts[0] + ".png"), readback.EncodeToPNG());
                Debug.Log("Captured looks/" + parts[0]);
            }
            camera.fieldOfView = fov;
            camera.nearClipPlane = near;
        }

        public static IEnumerator Run(SiteBootstrap bootstrap, string filter, Camera camera, RenderTexture target, Texture2D readback, int width, int height, string output)
        {
            var vegetation = bootstrap.Vegetation;
            if (vegetation == null) { Debug.LogError("Tree capture: no vegetation renderer."); yield break; }
            var folder = Path.Combine(output, "trees");
            Directory.CreateDirectory(folder);
            // An empty filter, "all" or a value beginning with '-' selects the built-in list;
            // anything else is taken as comma-separated plant ids.
            var plants = string.IsNullOrEmpty(filter) || filter == "all" || filter.StartsWith("-")
                ? new[] { "metrosideros-polymorpha", "acacia-koa", "wiliwili", "kiawe", "eucalyptus-deglupta", "koaia", "aalii", "ilima", "pao" }
                : filter.Split(',');
            // Center of the capture, in site meters east and north.
            var c = (Argument("-captureTreesAt") ?? "150,-150").Split(',');
            // Without -captureTreesAt the center is 150 m east, -150 m north.
            var centerE = float.Parse(c[0], CultureInfo.InvariantCulture);
            var centerN = float.Parse(c[1], CultureInfo.InvariantCulture);
            // Capture puts this field of view back after every shot.
            var fov = camera.fieldOfView;
            // A scale post beside each base shot, when asked for.
            var posts = ScalePost.Wanted ? ScalePost.Create(null) : null;
            // A post at the foot of each tree in the row, when asked for.
            List<ScalePost> rowPosts = LaunchArguments.Has("-captureTreesRowPosts") ? new() : null;
            var forms = LaunchArguments.Has("-captureTreesForms");

            // Keeps x and z and sets y to the terrain height at that site point.
            Vector3 Ground(Vector3 unity)
            {
                var (east, north) = SiteFrame.FromUnity(unity);
                unity.y = bootstrap.GroundY(east, north);
                return unity;
            }

            float GroundAt(Vector3 q) => Ground(q).y;

            // Renders 30 settling frames and one final frame, then writes trees/<name>.png; only
            // the field of view is reset, not the pose.
            IEnumerator Capture(string name, Vector3 eye, Vector3 look, float fieldOfView)
            {
                camera.fieldOfView = fieldOfView;
                camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(look - eye, Vector3.up));
                for (var settle = 0; settle < 30; settle++) { Surroundings.QueueAll(); VegetationRenderer.QueueAll(camera); camera.Render(); yield return null; }
                Surroundings.QueueAll(); VegetationRenderer.QueueAll(camera); camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0); readback.Apply();
                File.WriteAllBytes(Path.Combine(folder, name + ".png"), readback.EncodeToPNG());
                Debug.Log("Captured trees/" + name);
                camera.fieldOfView = fov;
            }

            foreach (var id in plants)
            {
                var plant = id;
                var species = VegetationSpecies.Load(VegetationSpecies.PlantKey(plant));
                // A missing species is logged and skipped, and the remaining species are still
                // captured.
                if (species == null || species.variants.Count == 0) { Debug.LogError("Tree capture: no baked species plant-" + plant + "."); continue; }
                var instances = new List<int>();
                var center = Ground(SiteFrame.ToUnity(centerE, 0f, centerN));

                // The shot axis: from the site origin out through the center, and across it.
                var look = center - SiteFrame.ToUnity(0f, 0f, 0f);
                look.y = 0;
                // A center within 1 m of the site origin has no usable direction, so the axis
                // falls back to Vector3.back; lateral is the horizontal perpendicular.
                look = look.sqrMagnitude > 1f ? look.normalized : Vector3.back;
                var lateral = Vector3.Cross(Vector3.up, look).normalized;

                // The form whose last stage has the most flowers carries the row.
                var variant = Enumerable.Range(0, species.variants.Count)
                    .OrderByDescending(v => { var last = species.variants[v].stages; return FlowerIndices(last[last.Count - 1]); })
                    .First();
                // OrderByDescending is stable, so on equal flower counts the lowest variant index
                // wins.
                var stages = species.variants[variant].stages;
                // Each stage gets a slot 2.3 times its crown radius wide, at least 1.2 m: a crown
                // of 0.2 gives 1.2 m, a crown of 2 gives 4.6 m.
                var radii = stages.Select(s => Mathf.Max(1.2f, 2.3f * s.crownRadius)).ToList();
                var row = radii.Sum();
                var bark = stages.Max(s => s.height);
                // rootZ moves half a slot before and half after each tree, centering each tree in
                // its slot and the row on the center. With slots 1.2 and 4.6, row is 5.8 and the
                // trees stand at -2.3 and 0.6.
                var rootZ = -row / 2f;
                for (var i = 0; i < stages.Count; i++)
                {
                    rootZ += radii[i] / 2;
                    var spot = Ground(center + lateral * rootZ);
                    // Each stage is turned 25° more than the one before; the returned id is kept
                    // for removal after the row shots.
                    instances.Add(vegetation.Add(species, variant, i, Matrix4x4.TRS(spot, Quaternion.Euler(0, 25 * i, 0), Vector3.one), 0.31f + 0.13f * i, 1f, false, 0f, true));
                    if (rowPosts != null)
                    {
                        var post = ScalePost.Create(null);
                        // The post stands 0.25 m inside the slot's near edge along the lateral
                        // axis.
                        post.At(Ground(center + lateral * (rootZ - radii[i] * 0.5f + 0.25f)), look);
                        rowPosts.Add(post);
                    }
                    rootZ += radii[i] / 2;
                }

                // The row at each distance, pulled back until it fits the frame.
                foreach (var distance in RowDistances)
                {
                    // The tangent of the half vertical angle times the aspect gives the tangent of
                    // the half horizontal angle. With fov 60 and aspect 16/9 that is about 1.03, so
                    // a 20 m row needs about 10.7 m and the 12 m distance stands.
                    var wanted = Mathf.Max(distance, row * 0.55f / (Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * camera.aspect));
                    // Aim at 40% of the tallest stage's height, capped at 8 m.
                    var at = center + Vector3.up * Mathf.Min(bark * 0.4f, 8f);
                    // The row's foot, 0.5 m above the ground at the center.
                    var last = center + Vector3.up * 0.5f;
                    var eye = Ground(center + look * wanted) + Vector3.up * 1.7f;
                    // The eye rises until the line toward the row's foot clears the ground in between by 2.8 m, leaving out the first 6 m and the last 12 m.
                    for (var f = 1; f < 32; f++)
                    {
                        // The samples run from about 0.03 to 0.92 of the way; those within 6 m of
                        // the eye or 12 m of the row are skipped.
                        var along = f / 32f * 0.95f;
                        if (along * wanted < 6f || (1f - along) * wanted < 12f) continue;
                        var a = Ground(Vector3.Lerp(eye, last, along)).y + 2.8f;
                        // The sight line passes at eye.y·(1−along) + last.y·along, so this is the
                        // least eye height clearing a. At along 0.5, a = 5 and last.y = 0.5 it
                        // gives 9.5 m; the eye is only ever raised.
                        eye.y = Mathf.Max(eye.y, (a - last.y * along) / (1f - along));
                    }
                    // The file name carries the listed distance even when the fitted distance is
                    // larger.
                    yield return Capture($"{plant}-row-{distance:F0}m", eye, at, fov);
                }
                if (rowPosts != null) { foreach (var p in rowPosts) p.Destroy(); rowPosts.Clear(); }
                foreach (var instance in instances) vegetation.Remove(instance);
                instances.Clear();

                // The grown forms in a stand across the axis.
                var own = species.variants.Select(v => v.stages[v.stages.Count - 1]).ToList();
                var crown = LayoutCrown(own.Max(m => m.crownRadius));
                // Slots are 2.1 crowns wide, at least 2 m, and the stand is centered. Crown 3
                // gives 6.3 m slots and a 50.4 m stand, with trees from -22.05 m to 22.05 m along
                // lateral.
                var wide = Mathf.Max(2f, 2.1f * crown);
                var standWidth = wide * StandCount;
                var standTrees = new List<(Vector3 root, float meters, string form)>();
                for (var i = 0; i < StandCount; i++)
                {
                    var spot = Ground(center + lateral * (wide * (i + 0.5f) - standWidth / 2f));
                    var tree = i % species.variants.Count;
                    instances.Add(vegetation.Add(species, tree, species.variants[tree].stages.Count - 1, Matrix4x4.TRS(spot, Quaternion.Euler(0, 47 * i, 0), Vector3.one), 0.17f * i + 0.05f, 1f, false, 0f, true));
                    if (forms && species.colorForms is { Length: > 0 } flowers) vegetation.SetReproColor(instances[instances.Count - 1], species, flowers[i % flowers.Length].id);
                    standTrees.Add((spot, own[tree].height, forms && species.colorForms is { Length: > 0 } ? species.colorForms[i % species.colorForms.Length].id : "own"));
                }

                // Logs each stand tree's foot and top in viewport terms: x and y are fractions of
                // the frame and z is the depth in meters. Capture then renders from the same pose.
                void Shot(string shot, Vector3 eye, Vector3 gaze)
                {
                    camera.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(gaze - eye, Vector3.up));
                    camera.fieldOfView = fov; // a look swing left it narrower
                    for (var a = 0; a < standTrees.Count; a++)
                    {
                        var (root, meters, form) = standTrees[a];
                        var foot = camera.WorldToViewportPoint(root);
                        var top = camera.WorldToViewportPoint(root + Vector3.up * meters);
                        Debug.Log(FormattableString.Invariant($"Stand tree {shot} {a} form {form}: foot {foot.x:0.000},{foot.y:0.000}, top {top.x:0.000},{top.y:0.000}, {foot.z:0.0} m"));
                    }
                }

                var tallest = own.Max(m => m.height);
                var standEye = center + Vector3.up * Mathf.Min(tallest * 0.4f, 8f);
                // A stand at each distance, each tree's foot and top logged in viewport terms.
                foreach (var (meters, pitch) in StandFrames()) // pitch null: a level eye 1.7 m above the ground, else on the slant at that pitch, looking at the center
                {
                    // A pitched frame gets a label such as "{plant}-stand-26m-p0.28".
                    var label = pitch is null ? $"{plant}-stand-{meters:F0}m" : FormattableString.Invariant($"{plant}-stand-{meters:F0}m-p{pitch.Value:0.00}");
                    var eye = pitch is null
                        ? Ground(center + look * meters) + Vector3.up * 1.7f
                        : center + look * (meters * Mathf.Cos(pitch.Value)) + Vector3.up * (meters * Mathf.Sin(pitch.Value));
                    var at = pitch is null ? standEye : center;
                    if (pitch is not null) eye.y = Mathf.Max(eye.y, Ground(eye).y + 1.5f); // a pitch that sinks under the ground gets snapped up rather than rendered from inside
                    Shot(label, eye, at);
                    yield return Capture(label, eye, at, fov);
                }
                // The whole stand, from as far off as it takes to fit the frame.
                var run = standWidth * 0.55f / (Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * camera.aspect);
                yield return Capture(plant + "-stand-all", Ground(center + look * run) + Vector3.up * 1.7f, standEye, fov);
                foreach (var instance in instances) vegetation.Remove(instance);
                instances.Clear();

                // A grove of seven: one at the center, six around it.
                var spacing = Mathf.Max(3f, 1.7f * crown);
                var stands = new List<Vector3>();
                for (var i = 0; i < 7; i++)
                {
                    // Ring trees are 60° apart, offset 0.3 rad; stands[1] and stands[4] lie on
                    // opposite sides of the center.
                    var angle = i * Mathf.PI / 3f + 0.3f;
                    var radius = i == 0 ? 0f : spacing;
                    var spot = Ground(center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
                    stands.Add(spot);
                    var tree = i % species.variants.Count;
                    instances.Add(vegetation.Add(species, tree, species.variants[tree].stages.Count - 1, Matrix4x4.TRS(spot, Quaternion.Euler(0, 47 * i, 0), Vector3.one), 0.17f * i + 0.05f, 1f, false, 0f, true));
                }
                // The center tree is variant 0, so its grown form sets the under-crown offset.
                var first = own[0];
                // Stands 55% of the way from the center toward ring tree 4 and looks level toward
                // the side of ring tree 1.
                var inside = Ground(Vector3.Lerp(stands[0], stands[4], 0.55f)) + Vector3.up * 1.5f;
                var toward = stands[1] - stands[4];
                toward.y = 0f;
                yield return Capture(plant + "-eye", inside, inside + toward.normalized * 10f, 60f);
                var under = Ground(stands[0] + new Vector3(first.crownRadius * 0.4f, 0f, -first.crownRadius * 0.2f)) + Vector3.up * 1.5f;
                // From just off the center trunk, the view looks steeply up into the crown.
                yield return Capture(plant + "-up", under, under + new Vector3(-0.4f, 1.4f, 0.6f), 70f);
                var trunk = stands[0] + Vector3.up * 1.2f;
                // The eye is 2.5 m along world −z from the center trunk, 1.5 m above the ground,
                // aimed 1.2 m up the trunk.
                yield return Capture(plant + "-bark", Ground(trunk + new Vector3(0f, 0f, -2.5f)) + Vector3.up * 1.5f, trunk, 50f);

                // The base of up to four forms, each seen from outside the grove.
                var basesShown = new HashSet<int>();
                // Walks ring trees 1 to 6 until min(4, variant count) distinct variants have been
                // shown. With 2 variants, ring tree 1 shows variant 1 and ring tree 2 shows
                // variant 0.
                for (var i = 1; i < stands.Count && basesShown.Count < Mathf.Min(4, species.variants.Count); i++)
                {
                    var baseVariant = i % species.variants.Count;
                    if (!basesShown.Add(baseVariant)) continue;
                    var top = species.variants[baseVariant].stages.Count - 1;
                    // Without a stem reach, 0.3 m is assumed.
                    var reach = species.StemReach(baseVariant, top, 1f) ?? 0.3f;
                    var face = stands[i] - stands[0]; face.y = 0;
                    face = face.sqrMagnitude > 1e-6f ? face.normalized : Vector3.back;
                    // The eye looks inward from 1.8 m beyond the stem reach outside the ring tree,
                    // 1.1 m above the ground.
                    var eye = Ground(stands[i] + face * (reach + 1.8f)) + Vector3.up * 1.1f;
                    var lookAt = stands[i] + Vector3.up * 0.4f;
                    // The post appears only when ScalePost.Wanted holds, and it is hidden again
                    // after each base shot.
                    posts?.Beside(new Bounds(stands[i] + Vector3.up * 0.5f, new Vector3(2 * reach, 1f, 2 * reach)), eye - stands[i], GroundAt);
                    yield return Capture($"{plant}-base-{baseVariant}", eye, lookAt, 50f);
                    posts?.Hide();
                }

                // The grove from above, looking down at 25 degrees.
                {
                    var above = spacing + 1.2f * crown;
                    // The height adds to the tallest tree the rise at which a point 'above' meters
                    // out is seen 25° down. Crown 3 gives spacing 5.1, above 8.7 and about 18.7 m
                    // of rise.
                    var rise = tallest + above / Mathf.Tan(25f * Mathf.Deg2Rad);
                    // The tiny −z offset keeps the view direction off vertical, where LookRotation
                    // with an up vector of Vector3.up has no defined rotation.
                    yield return Capture(plant + "-above", stands[0] + new Vector3(0, rise, -0.01f * rise), stands[0], 50f);
                }

                // The grove is cleared before the next species is placed at the same center.
                foreach (var instance in instances) vegetation.Remove(instance);
            }
            posts?.Destroy();
        }
    }
}
