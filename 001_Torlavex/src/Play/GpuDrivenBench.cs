using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Grass;
using Torlavex.Vegetation;
using Torlavex.World;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using static Torlavex.Vegetation.VegetationSpecies;

namespace Torlavex.Play
{
    // The plants-as-geometry experiment as a player bench: the plant drawn as a grid of N
    // copies by the real Gaia renderer, and the same grid as GPU-driven tree meshes through
    // the URP GPU Resident Drawer. It drives its own geometry and camera, so it owns
    // the scene from the moment it attaches until it quits.
    //     GpuDrivenBench -batchmode -nographics -gpuDrivenBench ours|grd
    //         [-gpuDrivenCopies 1000,4000,10000] [-gpuDrivenSpecies kiawe]
    //         [-gpuDrivenAt x,z] [-gpuDrivenSpacing 1.2] [-gpuDrivenFrames 120]
    public sealed class GpuDrivenBench : MonoBehaviour
    {
        public const string ResourceFolder = "GpuDrivenBench";

        SiteBootstrap bootstrap;

        public static bool Requested => LaunchArguments.Value("-gpuDrivenBench") != null;

        public static void Attach(SiteBootstrap bootstrap) => bootstrap.gameObject.AddComponent<GpuDrivenBench>().bootstrap = bootstrap;

        static string Argument(string name) => LaunchArguments.Value(name);

        IEnumerator Start()
        {
            // ours: the plant drawn as a grid of N copies by the real Gaia renderer, at the
            // terrain's own height under each copy.
            string path = Argument("-gpuDrivenBench") ?? "ours";
            string measureTo = Argument("-benchmark") ?? Path.Combine(Application.persistentDataPath, "gpu-driven");
            Directory.CreateDirectory(measureTo);
            if (path != "ours" && path != "grd") { Fail(measureTo, $"-gpuDrivenBench takes ours or grd, not '{path}'"); yield break; }

            int[] copies = (Argument("-gpuDrivenCopies") ?? "1000,4000,10000")
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(t => int.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            string speciesKey = Argument("-gpuDrivenSpecies") ?? "kiawe";
            // The offset between copies, as a multiple of each variant's size along its own
            // trunk.
            float spacing = float.TryParse(
                Argument("-gpuDrivenSpacing"), NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : 1.2f;
            // Frames behind each GPU-time number: enough to take the median out of the
            // presentation jitter of a timing query that waits on the GPU at the start of a frame.
            int frames = int.TryParse(Argument("-gpuDrivenFrames"), out int n) ? n : 120;
            // The grid's centre, in site metres: pass a clearing to put the plants where a
            // careful planting put them, instead of wherever the terrain measures best.
            string[] at = (Argument("-gpuDrivenAt") ?? "0,0").Split(',');
            if (at.Length != 2 || !float.TryParse(at[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float ax)
                || !float.TryParse(at[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float az)) { Fail(measureTo, $"-gpuDrivenAt takes x,z in site metres, not '{Argument("-gpuDrivenAt")}'"); yield break; }
            Vector2 origin = new Vector2(ax, az);

            // Same clock policy as the measured entry point: nothing caps the frame rate.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;

            // Wait up to 60 s for the world to load.
            float deadline = Time.realtimeSinceStartup + 60f;
            while (bootstrap.View?.World == null && Time.realtimeSinceStartup < deadline) yield return null;
            if (bootstrap.View?.World == null) { Fail(measureTo, "the world did not load within 60 s"); yield break; }
            yield return new WaitForSecondsRealtime(3f);

            VegetationSpecies species = VegetationSpecies.Load(PlantKey(speciesKey));
            if (species == null || bootstrap.Vegetation == null) { Fail(measureTo, $"no baked species '{speciesKey}'"); yield break; }
            // The heaviest variant by base triangles, unless one is asked for: the question is
            // whether one draw per level holds up under the heaviest scene this site can make.
            int variant = int.TryParse(Argument("-gpuDrivenVariant"), out int v)
                ? Mathf.Clamp(v, 0, species.variants.Count - 1)
                : Enumerable.Range(0, species.variants.Count)
                    .OrderByDescending(i => { var stages = species.variants[i].stages; return stages[stages.Count - 1].lods[0].triangles; })
                    .First();
            int stageIndex = species.variants[variant].stages.Count - 1;
            // One plant's size along its own trunk, and the offset between copies.
            (Vector4 size, _) = VegetationRenderer.LevelSizes(species, variant, stageIndex);
            float plantHeight = size.w;
            float pitch = spacing * plantHeight;
            Lod maturebase = species.variants[variant].stages[stageIndex].lods[0];
            int trianglesPerCopy = maturebase.triangles;

            // Which level-of-detail chain the plants draw: the generator's own levels or the
            // derived ones.
            string chain = Argument("-gpuDrivenChain") ?? "generator";
            if (chain != "generator" && chain != "derived") { Fail(measureTo, $"-gpuDrivenChain takes generator or derived, not '{chain}'"); yield break; }
            // The derived chain replaces the generator's levels with those of a derived mesh,
            // drawn by the same renderer. The assets travel as Resources of this player, so the
            // bench is measured out of this very build.
            if (chain == "derived" && path == "ours")
            {
                Mesh asset = Resources.Load<Mesh>($"{ResourceFolder}/derived-v{variant}");
                TextAsset metrics = Resources.Load<TextAsset>($"{ResourceFolder}/derived-v{variant}");
                if (asset == null || metrics == null) { Fail(measureTo, $"-gpuDrivenChain derived needs the bench assets of variant {variant}: build the player with gb.sh build-bench -gpuDrivenBenchAssets"); yield break; }
                species = UnityEngine.Object.Instantiate(species);
                species.variants[variant].stages[stageIndex].lods = DerivedLevels(asset, metrics.text);
                Debug.Log($"GpuDrivenBench: derived chain of variant {variant}: " +
                    string.Join(", ", species.variants[variant].stages[stageIndex].lods
                        .Select(l => $"{l.triangles} triangles, error {l.error:0.0000} m")));
            }
            int[] levelTriangles = species.variants[variant].stages[stageIndex].lods.Select(l => l.triangles).ToArray();
            double[] levelErrors = species.variants[variant].stages[stageIndex].lods.Select(l => Math.Round(l.error, 5)).ToArray();

            // Only the measured species stays drawn on our path, none on the tree path, and no grass.
            string group = VegetationRenderer.SpeciesGroup(species);
            VegetationRenderer.HiddenSpecies.Clear();
            foreach (string g in VegetationRenderer.DrawnSpeciesGroups()) if (g != group || path == "grd") VegetationRenderer.HiddenSpecies.Add(g);
            GrassRenderer[] grasses = FindObjectsByType<GrassRenderer>(FindObjectsSortMode.None);
            for (int i = 0; i < grasses.Length; i++) grasses[i].Hidden = true;
            SiteCameraController camera = Camera.main.GetComponent<SiteCameraController>();
            if (camera is not null) camera.enabled = false;

            // The tree path: the same copies as GPU-driven meshes, through the GPU Resident Drawer.
            Mesh tree = null;
            Material[] material = null;
            List<int> treeTriangles = new List<int>();
            if (path == "grd")
            {
                tree = Resources.Load<Mesh>($"{ResourceFolder}/tree-v{variant}");
                material = new[] { Resources.Load<Material>($"{ResourceFolder}/bark"), Resources.Load<Material>($"{ResourceFolder}/leaves"), Resources.Load<Material>($"{ResourceFolder}/flowers") };
                var grdAsset = Resources.Load<UniversalRenderPipelineAsset>($"{ResourceFolder}/URP-GpuDriven");
                if (tree == null || material.Any(m => m == null) || grdAsset == null)
                    { Fail(measureTo, $"the grd path needs the bench assets of variant {variant}: build the player with gb.sh build-bench -gpuDrivenBenchAssets (it makes the heaviest variant and variant 0)"); yield break; }
                for (int l = 0; l < tree.lodCount; l++)
                {
                    int triangles = 0;
                    for (int sub = 0; sub < tree.subMeshCount; sub++) triangles += (int)tree.GetLod(sub, l).indexCount / 3;
                    treeTriangles.Add(triangles);
                }
                QualitySettings.renderPipeline = grdAsset;
                yield return null;
                // The pipeline switches on the next frame's constants: only the frames drawn
                // after it belong in a measurement.
                yield return null;
                Debug.Log($"GpuDrivenBench: pipeline {grdAsset.name}, GPU Resident Drawer {grdAsset.gpuResidentDrawerMode}, occlusion culling {grdAsset.gpuResidentDrawerEnableOcclusionCullingInCameras}," +
                    $" mesh LODs {tree.lodCount} ({string.Join("/", treeTriangles)} triangles), mesh LOD threshold {QualitySettings.meshLodThreshold} px.");
            }
            using var drawCalls = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default);
            using var treeTriangleRecord = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.Default);
            FrameTiming[] timings = new FrameTiming[1];

            List<int> handles = new List<int>();
            List<GameObject> trees = new List<GameObject>();
            JArray rows = new JArray();
            foreach (int copyCount in copies)
            {
                int filled = Mathf.CeilToInt(Mathf.Sqrt(copyCount));
                // The copies of a smaller count move onto this count's grid; the rest are added.
                for (int i = 0; i < copyCount; i++)
                {
                    int cx = i % filled, cz = i / filled;
                    float x = origin.x + (cx - (filled - 1) * 0.5f) * pitch;
                    float z = origin.y + (cz - (filled - 1) * 0.5f) * pitch;
                    Vector3 position = SiteFrame.ToUnity(x, bootstrap.GroundY(x, z), z);
                    Quaternion turn = Quaternion.Euler(0, 47f * i, 0);
                    if (path == "grd" && i < trees.Count) trees[i].transform.SetPositionAndRotation(position, turn);
                    else if (path == "grd")
                    {
                        var copy = new GameObject($"tree-{i}");
                        copy.transform.SetPositionAndRotation(position, turn);
                        copy.AddComponent<MeshFilter>().sharedMesh = tree;
                        var renderer = copy.AddComponent<MeshRenderer>(); renderer.sharedMaterials = material;
                        renderer.shadowCastingMode = ShadowCastingMode.On;
                        trees.Add(copy);
                    }
                    else if (i < handles.Count) bootstrap.Vegetation.Set(handles[i], species, variant, stageIndex, Matrix4x4.TRS(position, turn, Vector3.one));
                    else handles.Add(bootstrap.Vegetation.Add(species, variant, stageIndex, Matrix4x4.TRS(position, turn, Vector3.one),
                        Mathf.Repeat(0.11f + 0.07f * i, 1f), 1f, false, 0f, true));
                }
                // Half the grid's side, from its centre to its edge.
                float span = (filled - 1) * 0.5f * pitch;
                // At the terrain's height under the grid's centre, the height a plant in a clearing sits at.
                Vector3 look = SiteFrame.ToUnity(origin.x, bootstrap.GroundY(origin.x, origin.y), origin.y);
                yield return new WaitForSecondsRealtime(2f);
                // Two views: standing eye level just outside the grid's near edge, and from
                // above at 30 degrees.
                foreach (string view in new[] { "eye", "above" })
                {
                    Camera main = Camera.main;
                    Vector3 eye, aim;
                    if (view == "eye")
                    {
                        float toward = Mathf.Min(span, 15.5f * pitch);
                        float sideways = origin.x, north = origin.y - toward - 1.5f * pitch;
                        eye = SiteFrame.ToUnity(sideways, bootstrap.GroundY(sideways, north) + 1.6f, north);
                        aim = look + Vector3.up * (plantHeight * 0.6f);
                    }
                    else
                    {
                        float dropped = Mathf.Max(60f, span * 2.2f);
                        float sideways = origin.x, north = origin.y - span - dropped * Mathf.Cos(Mathf.Deg2Rad * 30f);
                        eye = SiteFrame.ToUnity(sideways, bootstrap.GroundY(origin.x, origin.y) + dropped * Mathf.Sin(Mathf.Deg2Rad * 30f), north);
                        aim = look;
                    }
                    main.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye, Vector3.up));
                    yield return new WaitForSecondsRealtime(1.5f);
                    var wall = new List<double>();
                    var gpu = new List<double>();
                    var cpu = new List<double>();
                    long shots = 0, drawn = 0;
                    int shotting = 0;
                    for (int f = 0; f < frames; f++)
                    {
                        double start = Time.realtimeSinceStartupAsDouble;
                        yield return null;
                        wall.Add((Time.realtimeSinceStartupAsDouble - start) * 1000.0);
                        // Frame timings from the driver, and the profiler's counts after the first frames.
                        FrameTimingManager.CaptureFrameTimings();
                        if (FrameTimingManager.GetLatestTimings(1, timings) > 0)
                        {
                            cpu.Add(timings[0].cpuFrameTime);
                            if (timings[0].gpuFrameTime > 0) gpu.Add(timings[0].gpuFrameTime);
                        }
                        if (drawCalls.Valid && treeTriangleRecord.Valid && f >= 5) { shots += drawCalls.LastValue; drawn += treeTriangleRecord.LastValue; shotting++; }
                    }

                    // The same scene rendered repeatedly into a texture this player owns, with
                    // a pixel read back after each frame and the call timed in between: the time
                    // the CPU spends inside the render call is the submission cost.
                    var synced = new List<double>();
                    const int returned = 25;
                    int measured = Time.frameCount;
                    var into = RenderTexture.GetTemporary(1920, 1080, 24, RenderTextureFormat.ARGB32);
                    var probe = new Texture2D(1, 1, TextureFormat.RGBA32, mipChain: false);
                    main.targetTexture = HdrCapture.For(into);
                    for (int f = 0; f < returned; f++)
                    {
                        double start = Time.realtimeSinceStartupAsDouble;
                        Surroundings.QueueAll();
                        VegetationRenderer.QueueAll(main);
                        main.Render();
                        RenderTexture.active = into;
                        probe.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
                        probe.Apply();
                        if (f >= 5) synced.Add((Time.realtimeSinceStartupAsDouble - start) * 1000.0);
                        yield return null;
                    }
                    // The same frame saved for both paths at the same camera and size: the data
                    // gets graded from the image rather than trusted to say the same thing.
                    var saved = new Texture2D(into.width, into.height, TextureFormat.RGBA32, mipChain: false);
                    RenderTexture.active = into;
                    saved.ReadPixels(new Rect(0, 0, into.width, into.height), 0, 0);
                    saved.Apply();
                    RenderTexture.active = null;
                    main.targetTexture = null;
                    File.WriteAllBytes(Path.Combine(measureTo, $"{path}-{copyCount}-{view}.png"), saved.EncodeToPNG());
                    UnityEngine.Object.Destroy(saved);
                    UnityEngine.Object.Destroy(probe);
                    RenderTexture.ReleaseTemporary(into);

                    (long shotsOurs, long shadowOurs, int draws) = path == "ours" ? VegetationRenderer.LastTriangles() : (0L, 0L, 0);
                    var row = new JObject
                    {
                        ["path"] = path,
                        ["copies"] = copyCount,
                        ["view"] = view,
                        ["species"] = speciesKey,
                        ["sourceTriangles"] = trianglesPerCopy,
                        ["sceneTriangles"] = (long)trianglesPerCopy * copyCount,
                        ["spacingM"] = Math.Round(pitch, 2),
                        ["gridM"] = Math.Round(2f * span, 1),
                        ["frames"] = frames,
                        ["wallMs"] = Summary(wall),
                        ["gpuMs"] = Summary(gpu),
                        ["cpuMs"] = Summary(cpu),
                        ["syncedMs"] = Summary(synced),
                        ["profilerTriangles"] = shotting > 0 ? drawn / shotting : 0,
                        ["profilerDrawCalls"] = shotting > 0 ? shots / shotting : 0,
                        ["oursTrianglesMain"] = shotsOurs,
                        ["oursTrianglesShadow"] = shadowOurs,
                        ["oursDraws"] = draws,
                        ["grdLodTriangles"] = new JArray(treeTriangles),
                        ["chain"] = path == "ours" ? chain : "-",
                        ["plantLevels"] = path == "ours" ? PlantLevels.Current.ToString().ToLowerInvariant() : "-",
                        ["levelPixels"] = PlantLevels.ErrorPixels,
                        ["levelTriangles"] = new JArray(levelTriangles),
                        ["levelErrors"] = new JArray(levelErrors),
                        ["screen"] = $"{Screen.width}x{Screen.height}",
                        ["batch"] = Application.isBatchMode,
                        ["development"] = Debug.isDebugBuild,
                        ["device"] = SystemInfo.graphicsDeviceName,
                        ["api"] = SystemInfo.graphicsDeviceType.ToString(),
                    };
                    if (path == "ours" && PlantClusters.Counting)
                    {
                        // Which level draws which plants at this copy count and view, read from a
                        // frame of the synced renders.
                        JObject clusters = PlayerBenchmark.ClusterJson(VegetationRenderer.ClusterTotals(measured + 6, out int reads));
                        row["plantClusters"] = clusters;
                        row["timedWithCount"] = true;
                        Debug.Log($"GpuDrivenBench: clusters {copyCount} {view}: {PlayerBenchmark.ClusterLine(clusters)}.");
                    }
                    rows.Add(row);
                    File.AppendAllText(Path.Combine(measureTo, "gpu-driven.jsonl"), row.ToString(Formatting.None) + "\n");
                    Debug.Log($"GpuDrivenBench: {path} {copyCount} {view}: wall {Median(wall):F2} ms, gpu {Median(gpu):F2} ms," +
                        $" synced {Median(synced):F2} ms, triangles {(path == "ours" ? shotsOurs : drawn / Math.Max(1, shotting))}, draws {(path == "ours" ? draws : shots / Math.Max(1, shotting))}.");
                }
            }

            File.WriteAllText(Path.Combine(measureTo, $"gpu-driven-{path}.md"), Table(rows));
            Debug.Log($"GpuDrivenBench: done, {rows.Count} rows in {measureTo}.");
            Application.Quit();
            yield break;
        }

        // The derived chain's levels, read from the metrics that travel with its mesh.
        static List<Lod> DerivedLevels(Mesh mesh, string metricsJson)
        {
            List<Lod> levels = new List<Lod>();
            foreach (JToken entry in (JObject.Parse(metricsJson)["levels"]))
                levels.Add(new Lod
                {
                    mesh = mesh,
                    indexStart = entry["indexStart"].ToObject<int[]>(),
                    indexCount = entry["indexCount"].ToObject<int[]>(),
                    baseVertex = entry["baseVertex"].ToObject<int[]>(),
                    triangles = entry.Value<int>("triangles"),
                    error = entry.Value<float>("error"),
                });
            return levels;
        }

        static void Fail(string output, string why)
        {
            Debug.LogError($"GpuDrivenBench: {why}.");
            File.WriteAllText(Path.Combine(output, "gpu-driven-failed.txt"), why + "\n");
            Application.Quit(2);
        }

        // The median of a list.
        static double Median(List<double> values)
        {
            if (values.Count == 0) return 0;
            var sorted = values.OrderBy(v => v).ToList();
            return sorted[sorted.Count / 2];
        }

        static JObject Summary(List<double> values)
        {
            if (values.Count == 0) return new JObject { ["n"] = 0 };
            var sorted = values.OrderBy(v => v).ToList();
            return new JObject
            {
                ["n"] = sorted.Count, ["median"] = Math.Round(sorted[sorted.Count / 2], 3),
                ["p95"] = Math.Round(sorted[Mathf.Min(sorted.Count - 1, (int)(sorted.Count * 0.95))], 3),
                ["mean"] = Math.Round(sorted.Average(), 3),
            };
        }

        // A markdown table of the rows: on the tree path the counts come from the profiler.
        public static string Table(JArray rows)
        {
            var t = new StringBuilder();
            t.AppendLine("| Path | Copies | View | Triangles in the scene | Triangles drawn (colour) | Draws | Wall ms (median) | GPU ms (median) | Synced render ms (median) |");
            t.AppendLine("|---|---|---|---|---|---|---|---|---|");
            foreach (JObject r in rows.OfType<JObject>())
            {
                bool ours = r.Value<string>("path") == "ours";
                long triangles = ours ? r.Value<long>("oursTrianglesMain") : r.Value<long>("profilerTriangles");
                long draws = ours ? r.Value<long>("oursDraws") : r.Value<long>("profilerDrawCalls");
                t.AppendLine(FormattableString.Invariant($"| {r["path"]} | {r["copies"]} | {r["view"]} | {r.Value<long>("sceneTriangles"):N0} | {triangles:N0} | {draws} | {r["wallMs"]?["median"] ?? "-"} | {r["gpuMs"]?["median"] ?? "-"} | {r["syncedMs"]?["median"] ?? "-"} |"));
            }
            return t.ToString();
        }
    }
}
