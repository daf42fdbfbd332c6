/*
 * Runs in-game measurements chosen by launch arguments and turns their counts into JSON objects
 * and log lines. The two sweep coroutines set static occlusion and detail-level overrides, render
 * the camera by hand each frame, and read back one pixel so each frame's work finishes before the
 * next. Afterwards they read the renderer's per-frame counters and restore the overrides they
 * changed. The soak part builds one memory row per call from renderer, decor and apply counters,
 * and writes a full object census whenever a requested snapshot time has passed. Small static
 * helpers parse launch arguments and reduce sample lists to medians or percentiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.Live;
using Torlavex.Vegetation;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>
    /// A repeatable measurement of the running game, started only with -benchmark and
    /// documented in docs/PERFORMANCE.md. The verbs -benchmarkJob, -benchmarkSoak and
    /// -benchmarkTimelapse pick what is measured; the results go to JSON files and the
    /// player's log.
    /// </summary>
    public sealed partial class PlayerBenchmark : MonoBehaviour
    {
        /// <summary>
        /// Set once by Attach; every instance method reads the site, world view and renderers
        /// through it, so the component only works when added through Attach.
        /// </summary>
        SiteBootstrap bootstrap;

        /// <summary>Straight into the running bootstrap, whichever verb is asked for;
        /// <see cref="SiteBootstrap"/> checks <see cref="Requested"/> to say so.</summary>
        public static void Attach(SiteBootstrap bootstrap) =>
            bootstrap.gameObject.AddComponent<PlayerBenchmark>().bootstrap = bootstrap;

        /// <summary>
        /// Argument returns the word after the flag, so "-benchmark" counts as requested only when
        /// another argument follows it.
        /// </summary>
        public static bool Requested => Argument("-benchmark") != null;

        /// <summary>The eye for -benchmarkCreatures: 3 metres above the ground, out on the
        /// normal of the fence segment nearest the plot's middle and a step back along it,
        /// looking toward a point a few metres ahead of the segment's midpoint. Null where
        /// the public document shows no fence.</summary>
        ((string name, float x, float z, float elevation, float pitch, float yaw) view,
            List<string> siteCells)? CreatureView()
        {
            // Without a world view, or without a "fenceSegments" array in it, there is no eye and
            // the method returns null.
            var segments = bootstrap.View.World?["fenceSegments"] as JArray;
            if (segments == null) return null;
            SiteData site = bootstrap.Site;
            (Vector2 a, Vector2 b)? nearest = null;
            float nearestDistance = float.MaxValue;
            // Each segment is a string of two cell indices joined by '|'; entries that do not
            // split into exactly two known cells are skipped.
            foreach (string segment in segments)
            {
                string[] ends = segment.Split('|');
                if (ends.Length != 2 || !site.CellsByIndex.TryGetValue(ends[0], out SiteData.Cell first) ||
                    !site.CellsByIndex.TryGetValue(ends[1], out SiteData.Cell second)) continue;
                // Squared distance of the segment's midpoint from the point x = -34, z = 0;
                // squaring keeps the ordering and avoids a square root.
                float distance = new Vector2((first.x + second.x) / 2f + 34f,
                    (first.z + second.z) / 2f).sqrMagnitude;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = (new Vector2(first.x, first.z), new Vector2(second.x, second.z));
                }
            }
            // Null here means no segment named two known cells.
            if (nearest == null) return null;
            (Vector2 a, Vector2 b) = nearest.Value;
            Vector2 along = (b - a).normalized;
            Vector2 middle = (a + b) / 2f;
            Vector2 normal = new Vector2(-along.y, along.x);
            // The flip is judged against the world origin, not against the point used to pick the
            // segment.
            if (Vector2.Dot(normal, middle) < 0f) normal = -normal;   // outward
            // Example: ends (0,10) and (4,10) give along (1,0), middle (2,10) and normal (0,1), so
            // the eye is (-0.5,13.2) and look points from there toward (5,10), roughly
            // (0.86,-0.50).
            Vector2 eye = middle + normal * 3.2f - along * 2.5f;
            Vector2 look = (middle + along * 3f - eye).normalized;
            // Fence post cells are left out of the candidates; a missing "fencePosts" array means
            // nothing is excluded.
            HashSet<string> posts = new HashSet<string>((bootstrap.View.World?["fencePosts"] as JArray ?? new JArray())
                .Select(p => (string)p));
            // Keeps cells 4 to 26 metres from the eye whose direction lies within about 41 degrees
            // of look (cosine above 0.75), then takes the Stride (10) nearest.
            var candidates = site.cells
                .Where(c => !posts.Contains(c.index))
                .Select(c => (index: c.index, at: new Vector2(c.x, c.z) - eye))
                .Where(c => c.at.magnitude > 4f && c.at.magnitude < 26f &&
                    Vector2.Dot(c.at.normalized, look) > 0.75f)
                .OrderBy(c => c.at.magnitude)
                .Take(Stride)
                .Select(c => c.index)
                .ToList();
            // Yaw comes from Atan2 of the negated look components, in radians; elevation and pitch
            // are fixed.
            return ((name: "eye-fence", x: eye.x, z: eye.y, elevation: 3f, pitch: 0.05f,
                yaw: Mathf.Atan2(-look.x, -look.y)), candidates);
        }

        /// <summary>
        /// Upper median of each list: sorted, then the element at Count / 2, or 0 for an empty
        /// list. For example [5,1,3,2] sorts to [1,2,3,5] and gives 3. Each list is sorted and
        /// cleared in place, so the caller's lists come back empty and ready for the next round.
        /// </summary>
        static long[] Middle(List<long>[] lists)
        {
            long[] values = new long[lists.Length];
            for (int i = 0; i < lists.Length; i++)
            {
                lists[i].Sort();
                values[i] = lists[i].Count > 0 ? lists[i][lists[i].Count / 2] : 0;
                lists[i].Clear();
            }
            return values;
        }

        /// <summary>
        /// Nearest-rank percentiles taken at floor(q × (n − 1)) of the sorted values, rounded to
        /// two places. With 20 samples p50 is index 9 and p95 is index 18. The caller's list is
        /// sorted in place.
        /// </summary>
        static JObject Summary(List<double> values)
        {
            if (values.Count == 0) return new JObject { ["samples"] = 0 };
            values.Sort();
            double At(double q) => values[Math.Min(values.Count - 1, (int)Math.Floor(q * (values.Count - 1)))];
            return new JObject
            {
                ["samples"] = values.Count,
                ["p50"] = Math.Round(At(0.5), 2),
                ["p95"] = Math.Round(At(0.95), 2),
                ["max"] = Math.Round(values[values.Count - 1], 2)
            };
        }

        /// <summary>
        /// Returns the argument after the first occurrence of name, or null when the flag is absent
        /// or is the last argument.
        /// </summary>
        static string Argument(string name)
        {
            string[] arguments = LaunchArguments.All;
            int at = Array.IndexOf(arguments, name);
            return at >= 0 && at + 1 < arguments.Length ? arguments[at + 1] : null;
        }

        /// <summary>
        /// Counters per occlusion bin and per cluster class group, and also the number of site
        /// cells CreatureView returns.
        /// </summary>
        const int Stride = 10;

        /// <summary>-benchmarkCeilings: what the two occlusion ceilings - a nearer near limit
        /// and the exact depth test - do to one settled view. The counts are the occlusion
        /// frame's own, which the compute bin stamped on the draws, read back a frame or two
        /// late. Per bin: copies, triangles, how many the cull hid, and what an exact and a
        /// finer depth test would hide on top of that.</summary>
        IEnumerator CeilingSweep(string viewName, Camera camera, RenderTexture target, Texture2D pixel, JObject into)
        {
            // The three settings overwrite these statics, so the starting values are kept to be
            // restored once all three have run.
            float? savedNear = VegetationOcclusion.NearLimitOverride;
            bool savedExact = VegetationOcclusion.Exact;
            // "today" keeps whatever near-limit override was in force and turns off the exact
            // test; the other two each change one setting.
            foreach ((string name, float? near, bool exact) in new[]
                { ("today", savedNear, false), ("near 0.5", 0.5f, false), ("exact", savedNear, true) })
            {
                VegetationOcclusion.NearLimitOverride = near;
                VegetationOcclusion.Exact = exact;
                // Start frame of this setting; the counts are later asked for from six frames past
                // it, so frames drawn under the previous setting are not read.
                int since = Time.frameCount;
                List<double> synced = new List<double>();
                /* Twenty-four frames, the first eight not timed. */
                for (int i = 0; i < 24; i++)
                {
                    double started = Time.realtimeSinceStartupAsDouble;
                    Surroundings.QueueAll();
                    VegetationRenderer.QueueAll(camera);
                    camera.Render();
                    // Reading a pixel back forces the GPU to finish this frame's work, so the time
                    // measured covers the GPU frame and not only the CPU submit.
                    RenderTexture.active = target;
                    pixel.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
                    pixel.Apply();
                    // Only frames 8 to 23 are timed, which gives 16 samples in milliseconds.
                    if (i >= 8) synced.Add((Time.realtimeSinceStartupAsDouble - started) * 1000d);
                    yield return null;
                }
                // Taken after the last frame, so it describes that frame's draws.
                var drawn = VegetationRenderer.LastTriangles();
                uint[] totals = VegetationRenderer.CeilingTotals(since + 6, out int frame);
                JObject entry = new JObject
                {
                    ["nearLimit"] = VegetationOcclusion.BuildNearLimit,
                    ["depth"] = $"{VegetationOcclusion.DepthSize.x}x{VegetationOcclusion.DepthSize.y}",
                    ["vegetationTriangles"] = drawn.main,
                    ["syncedMs"] = CeilingMedian(synced)
                };
                // Without counts the entry keeps its timing and triangle count and adds an error,
                // and the sweep moves on to the next setting.
                if (totals == null)
                {
                    entry["error"] = "no ceiling counts: the occlusion pyramid was not built or not read back " +
                        "(see the player log)";
                    Debug.Log($"Occlusion ceiling: {viewName} {name}: no counts " +
                        $"(pyramid frame {VegetationOcclusion.BuiltFrame}, depth {entry["depth"]}).");
                    into[name] = entry;
                    continue;
                }
                entry["frame"] = frame;
                long[] sum = new long[Stride];
                // The sum takes in every bin's counters before the zero-copy check, so "all" also
                // holds bins that are left out of the entry.
                for (int bin = 0; bin < CeilingBins.Length; bin++)
                {
                    JObject counts = new JObject();
                    // Bin b's ten counters sit at b × Stride to b × Stride + 9, in the order Fill
                    // names them.
                    for (int i = 0; i < Stride; i++) sum[i] += totals[bin * Stride + i];
                    if (totals[bin * Stride] == 0) continue;
                    Fill(counts, totals, bin * Stride);
                    entry[CeilingBins[bin]] = counts;
                }
                JObject all = new JObject();
                uint[] everything = new uint[Stride];
                // Sums are kept as long so many bins cannot overflow, then clamped to uint for
                // Fill.
                for (int i = 0; i < Stride; i++) everything[i] = (uint)Math.Min(sum[i], uint.MaxValue);
                Fill(all, everything, 0);
                entry["all"] = all;
                // Indices 50 and 51 are read directly, outside the bin loop.
                entry["unknownCopies"] = totals[50];
                entry["offScreenCopies"] = totals[51];
                into[name] = entry;
                Debug.Log($"Occlusion ceiling: {viewName} {name} (near limit {VegetationOcclusion.BuildNearLimit:0.##} m, " +
                    $"depth {entry["depth"]}): " +
                    $"{sum[0]} copies, {sum[1]} triangles in the view; the cull hid {Hidden(sum[3], sum[1])} of the triangles, " +
                    $"an exact test would hide {Hidden(sum[5], sum[1])}, " +
                    $"{sum[7]} more triangles ({Hidden(sum[7], sum[1])}, {sum[6]} copies), " +
                    $"a finer one {Hidden(sum[9], sum[1])}; " +
                    $"{drawn.main} vegetation triangles drawn.");
            }
            // Restored only after all three settings have run.
            VegetationOcclusion.NearLimitOverride = savedNear;
            VegetationOcclusion.Exact = savedExact;
        }

        /// <summary>One bin's ten totals, starting at <paramref name="at"/>, under their
        /// names.</summary>
        static void Fill(JObject into, uint[] totals, int at)
        {
            // Index order of one bin: copies and triangles in the view, then pairs of copies and
            // triangles hidden by the cull, by an exact test, gained by the exact test, and by a
            // finer test.
            into["copies"] = totals[at];
            into["triangles"] = totals[at + 1];
            into["cullHiddenCopies"] = totals[at + 2];
            into["cullHiddenTriangles"] = totals[at + 3];
            into["exactHiddenCopies"] = totals[at + 4];
            into["exactHiddenTriangles"] = totals[at + 5];
            into["gainCopies"] = totals[at + 6];
            into["gainTriangles"] = totals[at + 7];
            into["fineHiddenCopies"] = totals[at + 8];
            into["fineHiddenTriangles"] = totals[at + 9];
        }

        /// <summary>Part of whole as a percentage, for the ceiling log line.</summary>
        static string Hidden(long part, long whole) => whole > 0 ? $"{100.0 * part / whole:0.#}%" : "0%";

        /// <summary>
        /// Upper median of a copy, so the caller's order is kept; NaN for no samples. With 16
        /// samples it is the ninth smallest, rounded to three places.
        /// </summary>
        static double CeilingMedian(List<double> values)
        {
            if (values.Count == 0) return double.NaN;
            List<double> sorted = new List<double>(values);
            sorted.Sort();
            return Math.Round(sorted[sorted.Count / 2], 3);
        }

        /// <summary>-benchmarkClusters: the warm-and-still case per rule, on what is built.
        /// A round closes when the near levels' loads have been unchanged eight frames
        /// running after the first sixteen, or after 240 frames: only then does a count
        /// describe the rule's own choice, for what is mounted, not what is still loading.
        /// The frames it took and whether that settled or ran out are reported, and the
        /// player's log carries the same counts.</summary>
        IEnumerator ClusterSweep(string viewName, Camera camera, JObject into)
        {
            // The forced rule, the camera's target and the render texture are restored in the
            // finally block, after both rules or on an exception.
            Torlavex.Vegetation.PlantLevels.Mode? saved = Torlavex.Vegetation.PlantLevels.Forced;
            RenderTexture savedTarget = camera.targetTexture;
            // The camera draws into a temporary full-HD target while sweeping; the 1×1 texture
            // exists only to read one pixel back.
            RenderTexture target = RenderTexture.GetTemporary(1920, 1080, 24);
            Texture2D pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            camera.targetTexture = target;
            try
            {
                foreach (Torlavex.Vegetation.PlantLevels.Mode rule in
                    new[] { Torlavex.Vegetation.PlantLevels.Mode.Distance, Torlavex.Vegetation.PlantLevels.Mode.Error })
                {
                    Torlavex.Vegetation.PlantLevels.Forced = rule;
                    // -1 can never equal a real load count, so the first frame never counts as
                    // still.
                    long loads = -1;
                    int still = 0, frames = 0;
                    int since = Time.frameCount;
                    // Ends at 240 frames, or once at least 16 frames have run and 8 in a row were
                    // still. Example: loads last change on frame 9, frames 10 to 17 are still, and
                    // the round ends after 18 frames.
                    while (frames < 240 && (frames < 16 || still < 8))
                    {
                        Surroundings.QueueAll();
                        VegetationRenderer.QueueAll(camera);
                        camera.Render();
                        RenderTexture.active = target;
                        pixel.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
                        pixel.Apply();
                        if (Torlavex.Vegetation.NearLevels.Loading == 0 && Torlavex.Vegetation.NearLevels.Loads == loads)
                            still++;
                        else
                        {
                            // Any load or change restarts the run of still frames and moves the
                            // counting frame forward.
                            still = 0;
                            since = Time.frameCount;
                        }
                        loads = Torlavex.Vegetation.NearLevels.Loads;
                        frames++;
                        yield return null;
                    }
                    string name = rule.ToString().ToLowerInvariant();
                    var drawn = VegetationRenderer.LastTriangles();
                    // Counts are taken from two frames after the last change, so they describe the
                    // settled loads.
                    JObject entry = ClusterJson(VegetationRenderer.ClusterTotals(since + 2, out int frame));
                    entry["vegetationTriangles"] = drawn.main;
                    entry["frame"] = frame;
                    entry["sweepFrames"] = frames;
                    // False means the round ended at 240 frames with near levels still changing.
                    entry["nearLevelsSettled"] = still >= 8;
                    into[name] = entry;
                    Debug.Log($"Plant clusters: {viewName} {name}: {ClusterLine(entry)}; " +
                        $"{drawn.main} vegetation triangles drawn; {frames} frames, near levels " +
                        (still >= 8 ? "settled" : "still loading") + ".");
                }
            }
            finally
            {
                Torlavex.Vegetation.PlantLevels.Forced = saved;
                camera.targetTexture = savedTarget;
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(target);
                Destroy(pixel);
            }
        }

        /// <summary>The cluster counts as JSON: the LOD0 copies and, per class (single- and
        /// two-sided), what is in the view, facing and kept, with the uncut bin added to the
        /// LOD0 and kept triangles and the kept share of the LOD0 triangles.</summary>
        internal static JObject ClusterJson(uint[] totals)
        {
            // Layout per class: triangles, in view, facing, kept, kept clusters. Single-sided
            // starts at 0, two-sided at 5; indices 10 to 13 hold LOD0 copies, LOD0 clusters, uncut
            // copies and uncut triangles.
            JObject Class(int at) => new JObject
            {
                ["triangles"] = totals[at],
                ["inView"] = totals[at + 1],
                ["facing"] = totals[at + 2],
                ["kept"] = totals[at + 3],
                ["keptClusters"] = totals[at + 4]
            };
            // A local function is only defined above, so the null check still comes before any
            // index is read.
            if (totals == null)
                return new JObject
                {
                    ["error"] = "no cluster counts: none were read back (see the player log's PlantClusters lines)"
                };
            // Example: 600 single-sided, 300 two-sided and 100 uncut triangles give 1000 LOD0
            // triangles; kept 200 and 150 plus the 100 uncut give 450, a keptShare of 0.45.
            long lod0Triangles = (long)totals[0] + totals[5] + totals[13];
            long keptTriangles = (long)totals[3] + totals[8] + totals[13];
            return new JObject
            {
                ["lod0Copies"] = totals[Stride],
                ["lod0Clusters"] = totals[11],
                ["uncutCopies"] = totals[12],
                ["uncutTriangles"] = totals[13],
                ["singleSided"] = Class(0),
                ["twoSided"] = Class(5),
                ["lod0Triangles"] = lod0Triangles,
                ["keptTriangles"] = keptTriangles,
                ["keptShare"] = lod0Triangles > 0 ? Math.Round((double)keptTriangles / lod0Triangles, 4) : (double?)null
            };
        }

        /// <summary>The percentages -benchmarkClusters prints, from a ClusterJson entry.</summary>
        internal static string ClusterLine(JObject entry)
        {
            // Percent to one decimal, for example 450 of 1000 gives "45.0 %"; a dash where the
            // whole is zero.
            string Share(long part, long whole) => whole > 0 ? $"{(100.0 * part / whole):0.0} %" : "-";
            // Error entries from ClusterJson are passed through as the line.
            if (entry["error"] != null) return (string)entry["error"];
            long lod0 = (long)entry["lod0Triangles"], kept = (long)entry["keptTriangles"];
            long uncut = (long)entry["uncutTriangles"];
            // Uncut triangles count as both in view and facing, matching how ClusterJson adds them
            // to the kept total.
            long inView = (long)entry["singleSided"]["inView"] + (long)entry["twoSided"]["inView"] + uncut;
            long facing = (long)entry["singleSided"]["facing"] + (long)entry["twoSided"]["facing"] + uncut;
            return
                $"{entry["lod0Copies"]} LOD0 copies ({entry["uncutCopies"]} uncut, {entry["uncutTriangles"]} triangles), {lod0} LOD0 triangles; in the view {Share(inView, lod0)}, " +
                $"facing {Share(facing, lod0)}, not occluded {Share(kept, lod0)} (bark {entry["singleSided"]["kept"]} of {entry["singleSided"]["triangles"]}, " +
                $"cards {entry["twoSided"]["kept"]} of {entry["twoSided"]["triangles"]})";
        }

        /// <summary>
        /// Value following -benchmarkJob, or null.
        /// </summary>
        public static string JobVerbArgument => Argument("-benchmarkJob");

        /// <summary>
        /// Total plant entries over every world cell; 0 when the world has no cells.
        /// </summary>
        static int PlantCount(JObject world)
        {
            int n = 0;
            Net.WorldCells.View cells = Net.WorldCells.Of(world);
            if (cells != null)
                foreach ((string _, JToken conditions) in cells)
                    n += SiteRules.Entries(conditions).Count;
            return n;
        }

        /// <summary>The site cell with the most plants within 40 metres of it, among the
        /// cells that hold any; the origin where none do.</summary>
        static Vector2 DensestPoint(JObject world, SiteData site)
        {
            // Plant count per world cell; cells missing here count as holding none.
            Dictionary<string, int> counts = new Dictionary<string, int>();
            Net.WorldCells.View cells = Net.WorldCells.Of(world);
            if (cells != null)
                foreach ((string plot, JToken conditions) in cells)
                    counts[plot] = SiteRules.Entries(conditions).Count;
            Vector2 best = Vector2.zero;
            int bestCount = -1;
            // Every cell is compared with every other, so the cost grows with the square of the
            // cell count.
            foreach (SiteData.Cell cell in site.cells)
            {
                if (!counts.TryGetValue(cell.index, out int here) || here == 0) continue;
                int total = 0;
                foreach (SiteData.Cell other in site.cells)
                {
                    // Strictly inside 40 metres, compared on squared distances; the cell itself is
                    // included at distance zero.
                    if ((other.x - cell.x) * (other.x - cell.x) + (other.z - cell.z) * (other.z - cell.z) >= 40f * 40f)
                        continue;
                    if (counts.TryGetValue(other.index, out int there)) total += there;
                }
                // Strict comparison keeps the first cell reached on a tie.
                if (total > bestCount) { bestCount = total; best = new Vector2(cell.x, cell.z); }
            }
            return best;
        }

        #region -benchmarkSoak: the long-run measurement of leaks and thrash (PERFORMANCE.md)

        /// <summary>
        /// Value following -benchmarkSoak, or null.
        /// </summary>
        public static string SoakArgument => Argument("-benchmarkSoak");

        /// <summary>Seconds since launch for -benchmarkSoakSnapshots, a comma list, e.g. 900,1800,3600.</summary>
        static List<float> SoakSnapshotTimes()
        {
            // No flag gives an empty list and no snapshots.
            List<float> times = new List<float>();
            foreach (string item in (Argument("-benchmarkSoakSnapshots") ?? "").Split(',',
                StringSplitOptions.RemoveEmptyEntries))
            {
                // Parsed with the invariant culture so "900.5" reads the same in every locale; bad
                // items are logged and skipped.
                if (float.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out float t))
                    times.Add(t);
                else Debug.LogError($"-benchmarkSoakSnapshots: \"{item}\" is not a number of seconds.");
            }
            // Ascending order lets SoakMemory take due times from the front.
            times.Sort();
            return times;
        }

        /// <summary>The flower copies' counts -benchmarkSoak reports next to footprint and
        /// objects: flowers, copies, kinds and how far past the ceiling. Null before the
        /// decor has materialised.</summary>
        JObject FlowerCopyCounts()
        {
            // Either the view or its decor may be absent early on, and both cases give null.
            FlowerCopies copies = bootstrap.View?.Decor?.Copies;
            if (copies == null) return null;
            (int flowers, int total, int kinds) = copies.Counts;
            return new JObject
            {
                ["flowers"] = flowers,
                ["copies"] = total,
                ["kinds"] = kinds,
                ["pastCeiling"] = copies.PastCeiling
            };
        }

        /// <summary>
        /// Fills one soak row and writes every snapshot now due. The row must already hold "t", its
        /// seconds since launch. snapshotsDue is consumed, so each time is written once.
        /// </summary>
        void SoakMemory(JObject row, string output, List<float> snapshotsDue)
        {
            long footprint = MemoryReport.Footprint();
            // Bytes shifted right by 20 give whole MiB, for example 3,221,225,472 bytes gives
            // 3072; a negative footprint is stored as -1.
            row["footprintMB"] = footprint >= 0 ? footprint >> 20 : -1L;
            DecorView decor = bootstrap.View?.Decor;
            // -1 marks that no decor existed yet.
            row["decorItems"] = decor?.Count ?? -1;
            JObject copies = FlowerCopyCounts();
            if (copies != null) row["flowerCopies"] = copies;
            VegetationRenderer plants = bootstrap.Vegetation;
            if (plants != null)
            {
                row["vegetationCopies"] = plants.InstanceCount;
                row["vegetationPrototypes"] = plants.PrototypeCount;
            }
            /* Every apply is counted as a full or an area one: a long climb of full applies
               is the remesh shape the area applies exist to avoid. */
            row["areaApplies"] = WorldView.AreaApplies;
            row["fullApplies"] = WorldView.FullApplies;
            if (LaunchArguments.Has("-benchmarkSoakObjects"))
            {
                // Top counts by type: where memory is spent, named.
                JObject objects = new JObject();
                foreach (var entry in ObjectsByType().Take(16)) objects[entry.type] = entry.count;
                row["objects"] = objects;
            }
            /* Snapshots at the declared seconds since launch: a full census - every loaded
               object's exact type, count and bytes - for a memory profiler's diff, with the
               managed heap in use alongside; the file says whether it came from a
               development build. */
            double t = (double)row["t"];
            // A loop rather than a single check, so one late row writes every snapshot it has
            // passed.
            while (snapshotsDue.Count > 0 && t >= snapshotsDue[0])
            {
                // Label from the due time with no decimals, for example "soak-900s"; Substring(5)
                // drops "soak-" to name the file soak-objects-900s.json.
                string label = $"soak-{snapshotsDue[0]:0}s";
                snapshotsDue.RemoveAt(0);
                MemoryReport.Log(label, output);
                JArray census = new JArray();
                foreach ((string type, int count, long bytes) entry in ObjectsByType())
                    census.Add(new JObject { ["type"] = entry.type, ["count"] = entry.count, ["bytes"] = entry.bytes });
                JObject snapshot = new JObject
                {
                    ["label"] = label, ["t"] = t, ["footprintMB"] = row["footprintMB"],
                    ["managedUsedMB"] = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() >> 20,
                    ["development"] = Debug.isDebugBuild, ["types"] = census
                };
                File.WriteAllText(Path.Combine(output, "soak-objects-" + label.Substring(5) + ".json"),
                    snapshot.ToString());
                Debug.Log($"Soak benchmark: snapshot {label}: {census.Count} object types, footprint {row["footprintMB"]} MB.");
            }
        }

        /// <summary>Loaded unity objects by their exact type: count and known runtime bytes,
        /// largest replication of one thing first - the thrash's identity, not its volume.</summary>
        static List<(string type, int count, long bytes)> ObjectsByType()
        {
            // FindObjectsOfTypeAll also returns assets and hidden objects, not only those in the
            // scene.
            Dictionary<System.Type, (int count, long bytes)> counted = new Dictionary<System.Type, (int, long)>();
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>())
            {
                System.Type type = o.GetType();
                // A type not seen yet leaves so_far at its default, a count and size of zero.
                counted.TryGetValue(type, out var so_far);
                /* Per-object sizes only on a development build; the census file flags
                   which it is. */
                counted[type] = (so_far.count + 1,
                    so_far.bytes + (Debug.isDebugBuild ? UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(o) : 0));
            }
            // Keyed by the short type name and sorted by count, largest first.
            return counted.Select(pair => (type: pair.Key.Name, count: pair.Value.count,
                    bytes: pair.Value.bytes)).OrderByDescending(entry => entry.count).ToList();
        }

        #endregion

        #region -benchmarkTimelapse

        /// <summary>
        /// Value following -benchmarkTimelapse, or null.
        /// </summary>
        public static string TimelapseArgument => Argument("-benchmarkTimelapse");
        #endregion
    }
}
