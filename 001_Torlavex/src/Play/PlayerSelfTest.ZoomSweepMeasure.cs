/*
 * Measures marked ground patches in the frames of a zoom sweep and judges how their colour behaves
 * across views. ZoomSweepMeasure averages the linearised colour of the pixels inside a screen
 * polygon, in up to four renders: the full stack, without haze, without grass, and the ground
 * alone. ZoomSweepKindProfile buckets such measures by distance for each kind into JSON records.
 * ZoomSweepVerdicts compares samples across views and reads those records, sending each finding
 * through ZoomSweepFault, which checks the known-findings table. The shared zoomSweepLuma buffer
 * and the known tallies are fields, so ZoomSweepFault must run before the closing summary reads
 * the tallies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Averages the linear colour of every pixel whose centre lies inside polygon, separately
        /// for each render. A null render array leaves its average at zero. The arrays are read
        /// row-major at y * zoomSweepWidth + x, so each must cover zoomSweepWidth × zoomSweepHeight
        /// pixels.
        /// </summary>
        private ZoomMeasure ZoomSweepMeasure(Vector2[] polygon, float[] linear, Color32[] full, Color32[] noHaze, Color32[] noGrass, Color32[] ground, bool outliers = false)
        {
            // Relative spread of luma, computed from running sums as standard deviation over mean.
            // E[x²] − mean² is clamped at zero against rounding, and the mean is floored at 1e-4.
            // For lumas 0.2 and 0.4: mean 0.3, 0.1 − 0.09 = 0.01, deviation 0.1, spread 0.333.
            float Spread(double sum, double squares, int count)
            {
                var mean = sum / count;
                return (float)(Math.Sqrt(Math.Max(0, squares / count - mean * mean)) / Math.Max(mean, 1e-4));
            }

            // Bounding box of the polygon, later clamped to the image so that only candidate
            // pixels are tested.
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;
            foreach (var point in polygon)
            {
                minX = Mathf.Min(minX, point.x);
                minY = Mathf.Min(minY, point.y);
                maxX = Mathf.Max(maxX, point.x);
                maxY = Mathf.Max(maxY, point.y);
            }

            var result = new ZoomMeasure();
            var fullSum = Vector3.zero;
            var noHazeSum = Vector3.zero;
            var noGrassSum = Vector3.zero;
            var groundSum = Vector3.zero;
            // zoomSweepLuma is a shared buffer; clearing it here keeps an earlier patch's lumas
            // out of this outlier count.
            zoomSweepLuma.Clear();
            double noHazeLuma = 0, noHazeLumaSquare = 0, noGrassLuma = 0, noGrassLumaSquare = 0;
            // Floor and ceiling widen the box to whole pixels, and the clamps keep indices inside
            // the image even when the polygon runs off screen.
            for (var y = Mathf.Max(0, Mathf.FloorToInt(minY)); y <= Mathf.Min(zoomSweepHeight - 1, Mathf.CeilToInt(maxY)); y++)
            for (var x = Mathf.Max(0, Mathf.FloorToInt(minX)); x <= Mathf.Min(zoomSweepWidth - 1, Mathf.CeilToInt(maxX)); x++)
            {
                // Each pixel is tested at its centre, so it counts once, and only when its middle
                // falls inside the polygon.
                if (!ZoomSweepInside(polygon, x + 0.5f, y + 0.5f)) continue;
                var index = y * zoomSweepWidth + x;
                result.pixels++;
                // Each 8-bit channel is looked up in linear, so the averages are taken on linear
                // values rather than on the stored bytes.
                fullSum += new Vector3(linear[full[index].r], linear[full[index].g], linear[full[index].b]);
                if (noHaze != null)
                {
                    var color = new Vector3(linear[noHaze[index].r], linear[noHaze[index].g], linear[noHaze[index].b]);
                    noHazeSum += color;
                    // Rec. 709 luma weights; the luma and its square feed Spread for detailNoHaze.
                    double luma = 0.2126f * color.x + 0.7152f * color.y + 0.0722f * color.z;
                    noHazeLuma += luma;
                    noHazeLumaSquare += luma * luma;
                }

                if (noGrass != null)
                {
                    var color = new Vector3(linear[noGrass[index].r], linear[noGrass[index].g], linear[noGrass[index].b]);
                    noGrassSum += color;
                    double luma = 0.2126f * color.x + 0.7152f * color.y + 0.0722f * color.z;
                    noGrassLuma += luma;
                    noGrassLumaSquare += luma * luma;
                }

                if (ground != null)
                {
                    groundSum += new Vector3(linear[ground[index].r], linear[ground[index].g], linear[ground[index].b]);
                    // Ground lumas are collected only when outliers is requested, so only those
                    // calls sort and count below.
                    if (outliers) zoomSweepLuma.Add(0.2126f * linear[ground[index].r] + 0.7152f * linear[ground[index].g] + 0.0722f * linear[ground[index].b]);
                }
            }

            if (zoomSweepLuma.Count > 0)
            {
                // After sorting, index Count / 2 is the middle value, or the upper of the two
                // middles for an even count (four values give index 2).
                zoomSweepLuma.Sort();
                var median = zoomSweepLuma[zoomSweepLuma.Count / 2];
                // Share of ground pixels under 0.6 times the median or over FallFrameStepLimit
                // times it.
                result.outliers = (float)zoomSweepLuma.Count(value => value < 0.6f * median || value > FallFrameStepLimit * median) / zoomSweepLuma.Count;
            }

            // With no covered pixel every average stays zero and Spread is never called, so
            // nothing divides by zero.
            if (result.pixels > 0)
            {
                result.full = fullSum / result.pixels;
                result.noHaze = noHazeSum / result.pixels;
                result.noGrass = noGrassSum / result.pixels;
                result.ground = groundSum / result.pixels;
                result.detailNoHaze = Spread(noHazeLuma, noHazeLumaSquare, result.pixels);
                result.detailNoGrass = Spread(noGrassLuma, noGrassLumaSquare, result.pixels);
            }

            return result;
        }

        /// <summary>
        /// Even-odd crossing test: a ray from the point toward +x flips inside once for each edge
        /// it crosses. j starts at the last vertex so the closing edge is included. An edge with
        /// both ends on the same side of y, horizontal edges included, is skipped before its
        /// division.
        /// </summary>
        private static bool ZoomSweepInside(Vector2[] polygon, float x, float y)
        {
            var inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
                if ((polygon[i].y > y) != (polygon[j].y > y)
                    && x < (polygon[j].x - polygon[i].x) * (y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x)
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// Builds one JSON record for a view: each kind's visible cells, sorted by distance from
        /// the camera and averaged in four bands. noGrass is passed as null, so only full, noHaze
        /// and ground are reported.
        /// </summary>
        private JObject ZoomSweepKindProfile(int view, float distance, Camera camera, List<(string kind, Vector3 point, Vector3[] corners)> kinds,
            float[] linear, Color32[] full, Color32[] noHaze, Color32[] ground)
        {
            var eye = camera.transform.position;
            var record = new JObject { ["view"] = view, ["distance"] = distance };
            foreach (var group in kinds.GroupBy(k => k.kind))
            {
                var rows = new List<(float distance, ZoomMeasure measure)>();
                foreach (var item in group)
                {
                    // Cells that ZoomSweepScreen cannot place on screen are dropped, as are those
                    // covering fewer than four pixels.
                    if (!ZoomSweepScreen(camera, item.corners, out var polygon)) continue;
                    var measure = ZoomSweepMeasure(polygon, linear, full, noHaze, null, ground);
                    if (measure.pixels >= 4) rows.Add((Vector3.Distance(eye, item.point), measure));
                }

                // A kind with fewer than eight usable cells is left out of the record, and the
                // later kind checks then skip it.
                if (rows.Count < 8) continue;
                rows.Sort((a, b) => a.distance.CompareTo(b.distance));
                var averages = new JArray();
                for (var band = 0; band < 4; band++)
                {
                    // Integer band limits split the sorted rows into quartiles. Ten rows give
                    // limits 0, 2, 5, 7, 10 and bands of 2, 3, 2 and 3 rows.
                    var part = rows.Skip(rows.Count * band / 4).Take(rows.Count * (band + 1) / 4 - rows.Count * band / 4).ToList();
                    // Mean is invoked only after the empty-band check below, so it never divides
                    // by zero.
                    Vector3 Mean(Func<ZoomMeasure, Vector3> pick) => part.Aggregate(Vector3.zero, (sum, p) => sum + pick(p.measure)) / part.Count;
                    if (part.Count == 0) continue; // a view can yield an empty band
                    averages.Add(new JObject
                    {
                        ["n"] = part.Count, ["near"] = part[0].distance, ["far"] = part[part.Count - 1].distance,
                        ["distance"] = part.Average(p => p.distance),
                        ["full"] = ZoomSweepColour(Mean(m => m.full)), ["noHaze"] = ZoomSweepColour(Mean(m => m.noHaze)), ["ground"] = ZoomSweepColour(Mean(m => m.ground)),
                    });
                }

                // The kind name becomes the record key, and ZoomSweepVerdicts reads bands 0 and 3
                // under it.
                record[group.Key] = averages;
            }

            return record;
        }

        /// <summary>
        /// Rounds each channel to five decimals to keep the JSON short.
        /// </summary>
        private static JArray ZoomSweepColour(Vector3 c) => new JArray(Mathf.Round(c.x * 1e5f) / 1e5f, Mathf.Round(c.y * 1e5f) / 1e5f, Mathf.Round(c.z * 1e5f) / 1e5f);

        /// <summary>
        /// Largest relative change of any channel from a to b, with a's channels floored at 1e-4.
        /// For a = (0.2, 0.3, 0.1) and b = (0.22, 0.3, 0.08) the channels give 0.1, 0 and 0.2, so
        /// the result is 0.2.
        /// </summary>
        private static float ZoomSweepChange(Vector3 a, Vector3 b) => Mathf.Max(Mathf.Abs(b.x / Mathf.Max(a.x, 1e-4f) - 1), Mathf.Abs(b.y / Mathf.Max(a.y, 1e-4f) - 1), Mathf.Abs(b.z / Mathf.Max(a.z, 1e-4f) - 1));

        private static float ZoomSweepLuma(Vector3 c) => 0.2126f * c.x + 0.7152f * c.y + 0.0722f * c.z;

        // Which layer of the stack a change in one patch comes from, reading deepest first: the ground, the plants over it,
        // then the grass, then the haze. The four parts sum to the change of the full stack, so a step names its cause.
        private static string ZoomSweepLayersOf(ZoomMeasure a, ZoomMeasure b, float scaleA, float scaleB)
        {
            // Every part is divided by the first view's exposure-scaled no-haze luma, so all four
            // shares are fractions of one common value. Callers pass the reciprocal exposures as
            // scales.
            var baseline = Mathf.Max(ZoomSweepLuma(a.noHaze) * scaleA, 1e-4f);
            float Part(Func<ZoomMeasure, Vector3> layer) => (ZoomSweepLuma(layer(b)) * scaleB - ZoomSweepLuma(layer(a)) * scaleA) / baseline;
            var ground = Part(m => m.ground);
            var plants = Part(m => m.noGrass - m.ground);
            var grass = Part(m => m.noHaze - m.noGrass);
            var haze = Part(m => m.full - m.noHaze);
            return $"ground {ShotPanSpeed * ground:+0.0;-0.0} %, plants {ShotPanSpeed * plants:+0.0;-0.0} %, grass {ShotPanSpeed * grass:+0.0;-0.0} %, haze {ShotPanSpeed * haze:+0.0;-0.0} %";
        }

        // One judgement of a finding: a known row's finding is logged while it stays inside the row's bound and fails once it grew past it;
        // any other finding passes or fails on its own verdict.
        private void ZoomSweepFault(string key, float change, string step)
        {
            // Only a finding with a known row is tallied. The seen keys and the per-verdict counts
            // feed the summary at the end of ZoomSweepVerdicts.
            var verdict = ZoomSweepJudge(key, change, zoomSweepConfiguration, out var known, out var limit);
            if (known != null)
            {
                zoomSweepKnownSeen.Add(key);
                zoomSweepKnownCounts[verdict] = zoomSweepKnownCounts.GetValueOrDefault(verdict) + 1;
            }

            // An infinite limit marks a configuration with no recorded bound.
            var bound = float.IsPositiveInfinity(limit) ? "no bound: this configuration was not measured" : $"known up to {ShotPanSpeed * limit:0.0} % in {zoomSweepConfiguration}";
            if (verdict == ZoomSweepOutcome.Known) Debug.Log($"SelfTest KNOWN: {step} ({known}, {bound})");
            else if (verdict == ZoomSweepOutcome.Grew) Check(false, $"{step} ({known} grew: {bound})");
            else Check(verdict == ZoomSweepOutcome.Pass, step);
        }

        private void ZoomSweepVerdicts(List<ZoomPatch> patches, List<ZoomSample> samples, JArray kindRows)
        {
            // Largest change any view of the sweep shows when a layer is hidden, measured from the
            // off level to the on level. With no matching sample it is 0, which fails the check
            // below.
            float ForHidden(string sweep, string patch, Func<ZoomMeasure, (Vector3 onLevel, Vector3 offLevel)> stage)
            {
                return samples.Where(s => s.sweep == sweep && s.patch == patch)
                    .Select(s => stage(s.measure))
                    .Select(levels => ZoomSweepChange(levels.offLevel, levels.onLevel))
                    .DefaultIfEmpty(0f)
                    .Max();
            }

            // Every measured patch holds one surface: few of its ground pixels lie far from their median.
            foreach (var patch in patches.Where(p => p.name != "road" && p.kind != "far"))
            {
                // Road and far patches are skipped. Each sample contributes its share of ground
                // pixels far from the median; a patch that was never measured fails once and is
                // then skipped.
                var outliers = samples.Where(s => s.patch == patch.name).Select(s => s.measure.outliers).ToList();
                Check(outliers.Count > 0, $"zoom sweep: the {patch.name} patch was measured in some view");
                if (outliers.Count == 0) continue;
                var average = outliers.Average();
                Debug.Log($"SelfTest: zoom sweep patch {patch.name}: {average:P1} of its pixels on average, {outliers.Max():P1} at most, lie under 0.6 or over 1.6 times its median in the ground alone.");
                Check(average <= 0.1f, $"zoom sweep: the {patch.name} patch holds one surface ({average:P1} of its pixels on average lie under 0.6 or over 1.6 times its median in the ground alone; at most {0.1f:P0})");
            }

            // Hiding each layer must change the patch that shows it, or the layer never answered.
            foreach (var stage in new[]
            {
                ("the haze", "report", "hillside", ForHidden("report", "hillside", m => (m.full, m.noHaze))),
                ("the grass", "target", "target", ForHidden("target", "target", m => (m.noHaze, m.noGrass))),
                ("the plants", "kiawe", "kiawe", ForHidden("kiawe", "kiawe", m => (m.noGrass, m.ground))),
            }) Check(stage.Item4 >= 0.01f, $"zoom sweep: hiding {stage.Item1} changes the {stage.Item3} patch in some view of the {stage.Item2} sweep (at most {ShotPanSpeed * stage.Item4:0.0} %, at least 1 %)");

            // Each sweep and patch pair is judged on its own views, ordered by view index. Fewer
            // than three views give too little to compare.
            foreach (var pair in samples.GroupBy(s => (s.sweep, s.patch)))
            {
                var all = pair.OrderBy(s => s.view).ToList();
                if (all.Count < 3) continue;

                (float change, int at) leap = (0f, 0);
                for (var i = 1; i < all.Count; i++) if (all[i].view == all[i - 1].view + 1) // only neighbouring views
                {
                    // Views with a gap in their indices are never compared. leap.at stays 0 when
                    // no step exceeds zero, which skips the step finding.
                    var c = ZoomSweepChange(all[i - 1].measure.noHaze, all[i].measure.noHaze);
                    if (c > leap.change) leap = (c, i);
                }

                // The last three views in view order are averaged into the reference colour that
                // each earlier view is measured against. With exactly three views nothing is
                // compared, and drift stays 0 at view 0.
                var far = all.Skip(all.Count - 3).ToList();
                var haze = far.Aggregate(Vector3.zero, (s, x) => s + x.measure.noHaze) / far.Count;
                (float change, int at) drift = (0f, 0);
                for (var i = 0; i < all.Count - 3; i++)
                {
                    var c = ZoomSweepChange(haze, all[i].measure.noHaze);
                    if (c > drift.change) drift = (c, i);
                }

                var (sweep, patch) = pair.Key;
                Debug.Log($"SelfTest: zoom sweep {sweep}/{patch}: {all.Count} views, {all[0].patchDistance:0} to {all[all.Count - 1].patchDistance:0} m from the camera; "
                    + $"largest step {ShotPanSpeed * leap.change:0.0} %, largest drift {ShotPanSpeed * drift.change:0.0} %.");
                // The two neighbours of the largest step go to ZoomSweepLayersOf with their
                // exposures divided out, so the message splits the step among the layers.
                if (leap.at > 0)
                {
                    var before = all[leap.at - 1];
                    var after = all[leap.at];
                    ZoomSweepFault($"step {sweep}/{patch}", leap.change,
                        $"zoom sweep {sweep}: {patch} keeps its colour between neighbouring views (largest step {ShotPanSpeed * leap.change:0.0} %, limit 10 %, "
                        + $"from {before.patchDistance:0} to {after.patchDistance:0} m; {ZoomSweepLayersOf(before.measure, after.measure, 1f / before.exposure, 1f / after.exposure)})");
                }

                var drifted = all[drift.at];
                var last = all[all.Count - 1];
                // Drift is always judged, even at zero. The layer split runs from the far
                // reference view to the drifted one.
                ZoomSweepFault($"drift {sweep}/{patch}", drift.change,
                    $"zoom sweep {sweep}: {patch} keeps its near colour at every distance (largest drift {ShotPanSpeed * drift.change:0.0} % at {drifted.patchDistance:0} m against {last.patchDistance:0} m, limit 10 %; "
                    + ZoomSweepLayersOf(last.measure, drifted.measure, 1f / last.exposure, 1f / drifted.exposure) + ")");
            }

            // Each kind's nearest and farthest band must keep the same colour without the haze.
            static Vector3 Of(JToken c) => new((float)c[0], (float)c[1], (float)c[2]);
            // For each kind, keeps the view whose near and far bands differ most without haze.
            // floor records that view's ground-only change for contrast.
            foreach (var name in new[] { "grass", "kiawe", "road", "lawn", "outside" })
            {
                (float change, int at, float near, float far, float floor) worst = (0f, -1, 0f, 0f, 0f);
                foreach (var record in kindRows.OfType<JObject>())
                {
                    if (record[name] is not JArray grid || grid.Count < 4) continue;
                    var near = (JObject)grid[0];
                    var far = (JObject)grid[3];
                    // Views whose far band is not at least ClickRiseRatio times the near band's
                    // distance are skipped, so only views with enough spread in distance compete.
                    if ((float)far["distance"] < ClickRiseRatio * (float)near["distance"]) continue;
                    var change = ZoomSweepChange(Of(near["noHaze"]), Of(far["noHaze"]));
                    if (change > worst.change) worst = (change, (int)record["view"], (float)near["distance"], (float)far["distance"], ZoomSweepChange(Of(near["ground"]), Of(far["ground"])));
                }

                // worst.at stays -1 when no view qualified, so the kind is logged rather than
                // judged.
                if (worst.at < 0) { Debug.Log($"SelfTest: zoom sweep: no view held enough {name} cells near and far to compare."); continue; }
                ZoomSweepFault($"kind {name}", worst.change,
                    $"zoom sweep report: far {name} draws as near {name} in one view, without the haze (largest difference {ShotPanSpeed * worst.change:0.0} % in view {worst.at}, at {worst.far:0} m against {worst.near:0} m, limit 10 %; the ground alone {ShotPanSpeed * worst.floor:0.0} %)");
            }

            // Rows not reached in this run are those in ZoomSweepKnown whose Check key was never
            // added to zoomSweepKnownSeen.
            Debug.Log($"SelfTest: zoom sweep known rows in {zoomSweepConfiguration}: {zoomSweepKnownCounts.GetValueOrDefault(ZoomSweepOutcome.Known)} over the limit within their bounds, "
                + $"{zoomSweepKnownCounts.GetValueOrDefault(ZoomSweepOutcome.Grew)} grew past them, "
                + $"{zoomSweepKnownCounts.GetValueOrDefault(ZoomSweepOutcome.Pass)} at or under the limit (lower or remove such a row when its item is fixed), "
                + $"{ZoomSweepKnown.Count(row => !zoomSweepKnownSeen.Contains(row.key))} not checked in this run, of {ZoomSweepKnown.Length}.");
        }
    }
}
