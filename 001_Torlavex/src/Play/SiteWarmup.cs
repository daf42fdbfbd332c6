/*
 * Compiles a planning site's shader variants before it is shown by drawing one hidden draw per
 * distinct material setup far below the camera. SceneDraws gathers the draws from scene renderers,
 * cross-fade copies and materials that only appear later. DrawHidden issues the leading
 * ForcedShare of that list, while Poses and ProbePoses give the viewpoints of the tour. NextShare,
 * NextGrowth, StopReason, ProbeFoundCold and SlowViewReason decide from frame times, elapsed
 * seconds and memory how fast that share widens and when it stops. A marker file keyed by build,
 * graphics device, driver and site lets CompiledBefore skip a pass already done, and
 * RememberCompiled records a finished one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Vegetation;
using Torlavex.Vegetation.Fallen;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Play {
public static class SiteWarmup {
    // A frame at most this much slower than the floor doubles the spread's growth.
    const float SpreadFastMs = 40f;

    // A frame more than this much slower than the floor halves it.
    const float SpreadSlowMs = 80f;
    const float FirstGrowth = 0.015625f;
    /// <summary>
    /// The floor that NextGrowth halves down to, so even a slow spread still widens by at least
    /// this share per step.
    /// </summary>
    const float LeastGrowth = 0.001953125f;

    /// <summary>
    /// After this many widening frames on a view whose floor is over SpreadSlowMs, NextShare stops
    /// stepping and takes the whole list.
    /// </summary>
    const int MostSpreadFrames = 16;

    /// <summary>
    /// Seconds after which StopReason ends a spread, whatever its memory.
    /// </summary>
    const float LimitSeconds = 45f;

    // A spread stops once the process footprint is over this share of the machine's memory
    // and has grown by the second share of it since the spread began.
    const float MemoryShare = 0.6f;
    const float MemoryGrowthShare = 0.125f;

    // A view whose frames came out this slow with nothing left to compile is reported.
    const float SlowViewMs = 250f;

    // Shader compiles counted from Unity's "Compiled" log messages.
    static int compiles;
    const float ColdProbeMs = 600f;
    const float ColdProbeTimesFloor = 5f;
    const int FramesPerPose = 4;
    const int AtlasStepsPerFrame = 16;
    const float AtlasWaitSeconds = 3f;

    const string RenderPhase = "PostLateUpdate.FinishFrameRendering";

    /// <summary>
    /// warmedSite is the site id that Done compares against, and buildKey caches BuildKey after its
    /// first read.
    /// </summary>
    static string warmedSite, buildKey;

    // The one empty block shared by the draws that have no renderer of their own.
    static MaterialPropertyBlock laterBlock;

    /// <summary>
    /// Built once by StandIn and reused; a destroyed mesh compares equal to null in Unity and is
    /// built again.
    /// </summary>
    static Mesh standIn;

    const float ProbeNearMeters = 60f;
    const float ProbeNearPitch = 0.3f;

    public static bool ForceAllDraws { get; private set; }

    public static bool ForceShadowDraws { get; private set; }

    // True while all draws are forced but their shadow draws are not.
    public static bool SkipShadowDraws {
        get { return ForceAllDraws && !ForceShadowDraws; }
    }

    // The spread's next share: widened by growth, or everything at once after
    // MostSpreadFrames frames on a view whose floor is slower than SpreadSlowMs.
    public static float NextShare(float share, float growth, int grown, float baseMs) {
        // Example: share 0.5, growth 0.125 and grown 3 give 0.625; with grown 16 and a 90 ms floor
        // the share jumps to 1. A floor still at float.MaxValue was never measured and never
        // triggers the jump.
        if (grown < MostSpreadFrames || !(baseMs > SpreadSlowMs) || baseMs == float.MaxValue) {
            return Mathf.Min(1f, share + growth);
        }
        return 1f;
    }

    // What a warm-up reveal should say about a view it finished while its frames were
    // still this slow, or null when they were fine (or nothing was measured).
    public static string SlowViewReason(float baseMs) {
        // A floor left at float.MaxValue was never measured and is not reported; 300 ms is
        // reported, while exactly 250 ms is not.
        if (!(baseMs > SlowViewMs) || baseMs == float.MaxValue) {
            return null;
        }
        return $"a view's frames took {baseMs:0} ms with nothing to compile (over {SlowViewMs:0} ms)";
    }

    // Whether a spread should stop rather than add more work: its time limit passed, or the
    // process footprint is over a share of the machine's memory and grew by another share of
    // it since the spread began. A memory input of zero stops nothing.
    public static string StopReason(
        float seconds, long startFootprint, long footprint, long machine
    ) {
        if (seconds > LimitSeconds) {
            return $"its limit of {LimitSeconds:0} s passed";
        }
        // Example: on a 16 GiB machine a 10 GiB footprint is over the 9.6 GiB share. If the spread
        // began at 7 GiB, its 3 GiB growth is over the 2 GiB share and the spread stops; if it
        // began at 9 GiB, it goes on.
        if (machine > 0 && footprint > 0 && startFootprint > 0
            && footprint > MemoryShare * machine
            && footprint - startFootprint > MemoryGrowthShare * machine) {
            // Shifting by 20 turns bytes into whole units of 2^20 bytes, rounded down.
            return $"the process footprint grew from {startFootprint >> 20} MB to " +
                $"{footprint >> 20} MB of the machine's {machine >> 20} MB";
        }
        return null;
    }

    // The spread's next step from how much slower than the floor the frame it just measured
    // was: double while it was fast, hold in between, and halve - down to LeastGrowth - when
    // it was slow.
    public static float NextGrowth(float growth, float ms, float baseMs) {
        // An unmeasured floor counts as no slowdown, so growth doubles. With growth 0.0625 and a
        // 30 ms floor, a 60 ms frame doubles it to 0.125, a 100 ms frame holds it, and a 150 ms
        // frame halves it to 0.03125.
        float slowdown = baseMs == float.MaxValue ? 0f : ms - baseMs;
        if (slowdown < SpreadFastMs) {
            return Mathf.Min(1f, growth * 2f);
        }
        return slowdown > SpreadSlowMs ? Mathf.Max(LeastGrowth, growth / 2f) : growth;
    }

    // Whether a probe met a shader cold: something compiled during it, or, when it was timed,
    // it took longer than ColdProbeMs and than ColdProbeTimesFloor times its frames at the
    // shortest frame time measured.
    public static bool ProbeFoundCold(int compiled, bool timed, float probeMs, int frames, float shortestMs) {
        // Any counted compile is enough. Otherwise, with 4 frames and a 20 ms shortest frame, the
        // probe must exceed both 600 ms and 400 ms, so 600 ms binds; with 40 ms it must exceed 800
        // ms. An untimed probe relies on the count alone.
        return compiled > 0 || (timed && probeMs > ColdProbeMs && probeMs > ColdProbeTimesFloor * frames * shortestMs);
    }

    /// <summary>
    /// Has the log callback's shape (message, stack trace, type); the ordinal prefix test ignores
    /// culture, and Interlocked makes each increment atomic.
    /// </summary>
    static void CountCompile(string message, string stack, LogType type) {
        if (message != null && message.StartsWith("Compiled ", StringComparison.Ordinal) && message.Contains("shader")) {
            Interlocked.Increment(ref compiles);
        }
    }

    // While draws are forced, marks the leading ForcedShare of the slots as used.
    public static void ForceSlots(bool[] used, int count) {
        if (!ForceAllDraws) {
            return;
        }
        // Example: 10 slots at a ForcedShare of 0.35 give ceil(3.5) = 4, so slots 0 to 3 are
        // marked. The Min keeps this within count, and used must hold at least count entries.
        int wanted = Mathf.Min(count, Mathf.CeilToInt(ForcedShare * count));
        for (int k = 0; k < wanted; k++) {
            used[k] = true;
        }
    }

    // Has Unity log each shader variant it compiles when launched with -logShaderCompiles.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void LogShaderCompiles() {
        // Running before the first scene loads means the setting is already on when that scene's
        // shaders compile.
        if (LaunchArguments.Has("-logShaderCompiles")) {
            GraphicsSettings.logWhenShaderIsCompiled = true;
        }
    }

    /// <summary>
    /// From -siteWarmup: off disables the warm-up, quick treats every site as warmed, auto consults
    /// the marker file, and any other value always runs the full tour.
    /// </summary>
    static string Mode => LaunchArguments.Value("-siteWarmup") ?? "auto";
    public static bool Enabled => Mode != "off";
    static string MarkerPath =>
        Path.Combine(DevicePrefs.AppDataFolder, "site-warmup.txt");

    // A warmed pass is remembered per build, graphics device, driver and site.
    static string Key(SiteBootstrap bootstrap) =>
        $"{BuildKey}|{SystemInfo.graphicsDeviceName}|{SystemInfo.graphicsDeviceVersion}|{bootstrap.siteId}";

    // The build's identity: its GPU fingerprint resource where it has one, otherwise the
    // build's GUID.
    static string BuildKey {
        get {
            // Computed once per run; a missing resource, or one holding only whitespace, falls
            // back to the GUID, and the gpu prefix marks which kind of key was used.
            if (buildKey == null) {
                var fingerprint = Resources.Load<TextAsset>("gpu-fingerprint");
                string text = fingerprint == null ? "" : fingerprint.text.Trim();
                buildKey = text.Length > 0 ? "gpu " + text : Application.buildGUID;
            }

            return buildKey;
        }
    }

    // Whether this site's pass was already warmed under the same key on this machine.
    // The marker file keeps the last sixty-four keys; absent or unreadable, it only means
    // the full tour runs.
    static bool CompiledBefore(string key) {
        if (Mode == "quick") {
            return true;
        }
        if (Mode != "auto") {
            return false;
        }
        try {
            // The key has to match a whole line exactly.
            return File.Exists(MarkerPath) && File.ReadAllLines(MarkerPath).Contains(key);
        } catch (Exception error) {
            Debug.LogWarning($"Site warm-up: cannot read {MarkerPath} ({error.Message}); running the full tour.");
            return false;
        }
    }

    static void RememberCompiled(string key) {
        try {
            // Reads the whole list, appends the key and writes back only the last 64, so with 70
            // keys the first 6 are dropped.
            List<string> memory = File.Exists(MarkerPath)
                ? File.ReadAllLines(MarkerPath).ToList()
                : new List<string>();
            // A key already present keeps its old place in the age order, and the file is not
            // rewritten.
            if (memory.Contains(key)) {
                return;
            }

            memory.Add(key);
            File.WriteAllLines(MarkerPath, memory.Skip(Mathf.Max(0, memory.Count - 64)));
        } catch (Exception error) {
            Debug.LogWarning($"Site warm-up: cannot write {MarkerPath} ({error.Message}).");
        }
    }

    /// <summary>
    /// A null bootstrap is never done while the warm-up is enabled.
    /// </summary>
    public static bool Done(SiteBootstrap bootstrap) =>
        !Enabled || (bootstrap != null && warmedSite == bootstrap.siteId);

    // Selects a cell for a few frames and clears the selection again.
    static IEnumerator WarmSelection(SiteBootstrap bootstrap) {
        SiteController controller = bootstrap.Controller;
        WorldCells.View cells = WorldCells.Of(bootstrap.View?.World);
        // An existing selection makes this return early, so the user's own selection is never
        // replaced and then cleared.
        if (controller == null || cells == null || controller.SelectedCell != null || controller.Selection.Count > 0) {
            yield break;
        }

        // The nearest cell holding at least two entries, else the first cell.
        SiteData.Cell cell = bootstrap.Site.cells
                .OrderBy(c => c.x * c.x + c.z * c.z)
                .FirstOrDefault(c => SiteRules.Entries(cells[c.index]).Count >= 2)
            ?? bootstrap.Site.cells.FirstOrDefault();
        // Null only when the site has no cells at all.
        if (cell == null) {
            yield break;
        }

        controller.SelectCell(cell);
        // The selection stays for three frames so that the selected state renders before it is
        // cleared; one more frame follows the clear.
        for (int frame = 0; frame < 3; frame++) {
            yield return null;
        }

        controller.ClearSelection();
        yield return null;
    }

    public static float Share { get; private set; }

    /// <summary>
    /// The box reaches 10 km each way from the camera, so it contains the camera even though
    /// DrawHidden puts the meshes themselves 100 km lower.
    /// </summary>
    public static Bounds BoundsAround(Camera camera) {
        // A 20 km box around the camera.
        return new Bounds(camera.transform.position, Vector3.one * 20000f);
    }

    // One draw for every distinct material setup the scene's mesh and skinned renderers use,
    // on the renderer's own mesh where it has that submesh and on the stand-in otherwise;
    // renderers in cross-fading LOD groups add their cross-fade copy, and the later materials
    // follow on the stand-in.
    static List<(Mesh, int, Material, Renderer)> SceneDraws() {
        var draws = new List<(Mesh, int, Material, Renderer)>();
        var setups = new HashSet<string>();
        // setups and fadingSetups hold the setup strings already drawn plainly and with a
        // cross-fade copy, and fading holds every renderer in a cross-fading LOD group.
        var fadingSetups = new HashSet<string>();
        var fading = new HashSet<Renderer>();
        using (PerfMarkers.Load("WarmupLods").Auto()) {
            foreach (LODGroup group in SceneScan.Components<LODGroup>()) {
                // Only cross-fading groups need the LOD_FADE_CROSSFADE variant.
                if (group.fadeMode != LODFadeMode.CrossFade) {
                    continue;
                }
                foreach (LOD lod in group.GetLODs()) {
                    foreach (Renderer member in lod.renderers) {
                        if (member != null) {
                            fading.Add(member);
                        }
                    }
                }
            }
        }

        // A cheap first filter on material, shadow mode and motion mode, applied before any setup
        // string is built.
        var seen = new HashSet<(int, ShadowCastingMode, MotionVectorGenerationMode)>();
        var seenFading = new HashSet<(int, ShadowCastingMode, MotionVectorGenerationMode)>();
        var materials = new List<Material>();
        foreach (Renderer renderer in SceneScan.Components<Renderer>()) {
            if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) {
                continue;
            }
            ShadowCastingMode shadows = renderer.shadowCastingMode;
            MotionVectorGenerationMode motion = renderer.motionVectorGenerationMode;
            bool fades = fading.Contains(renderer);
            Mesh mesh = null;
            bool meshFound = false;
            renderer.GetSharedMaterials(materials);
            for (int slot = 0; slot < materials.Count; slot++) {
                Material material = materials[slot];
                if (material == null) {
                    continue;
                }
                bool knownMaterial = !seen.Add((material.GetInstanceID(), shadows, motion));
                // A renderer that does not fade counts as known here, so it passes only with a new
                // material. A fading renderer also passes on the material's first fading use, even
                // after plain uses.
                bool knownFading = !fades || !seenFading.Add((material.GetInstanceID(), shadows, motion));
                if ((knownMaterial && knownFading) || material.shader == null) {
                    continue;
                }

                // The mesh is looked up at most once per renderer, and only when a material gets
                // this far.
                if (!meshFound) {
                    meshFound = true;
                    if (renderer is MeshRenderer) {
                        mesh = renderer.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
                    } else if (renderer is SkinnedMeshRenderer skinned) {
                        mesh = skinned.sharedMesh;
                    }
                }

                // The keywords are sorted, so one keyword set always gives one setup string, and
                // materials that share shader, queue, modes and keywords share a single draw.
                string keywords = string.Join(" ", material.shaderKeywords.OrderBy(k => k));
                string setup = $"{material.shader.GetInstanceID()}|{material.renderQueue}|{shadows}|{motion}|{keywords}";
                bool newSetup = setups.Add(setup);
                bool newFading = fades && fadingSetups.Add(setup);
                if (!newSetup && !newFading) {
                    continue;
                }

                bool ownMesh = mesh != null && slot < mesh.subMeshCount;
                Mesh drawn = ownMesh ? mesh : StandIn();
                int subMesh = ownMesh ? slot : 0;
                // A setup already drawn plainly but new to fading renderers adds only its
                // cross-fade copy.
                if (newSetup) {
                    draws.Add((drawn, subMesh, material, renderer));
                }
                if (newFading) {
                    Material copy = CrossFadeCopy(material);
                    if (copy != null) {
                        draws.Add((drawn, subMesh, copy, renderer));
                    }
                }
            }
        }

        // Later draws carry a null renderer, which DrawHidden treats as standalone.
        foreach (Material later in LaterMaterials()) {
            draws.Add((StandIn(), 0, later, null));
        }
        return draws;
    }

    // A hidden copy of the material with LOD_FADE_CROSSFADE on, or null when its shader has
    // no such keyword or the material already has it on; cached per material.
    static Material CrossFadeCopy(Material material) {
        // Null results are cached too, so a shader without the keyword is searched once per
        // material.
        if (crossFadeCopies.TryGetValue(material, out Material copy)) {
            return copy;
        }
        LocalKeyword crossFade = material.shader.keywordSpace.FindKeyword("LOD_FADE_CROSSFADE");
        if (crossFade.isValid && !material.IsKeywordEnabled(crossFade)) {
            copy = new Material(material) {
                name = material.name + " (cross-fade warm-up)",
                hideFlags = HideFlags.DontSave,
            };
            copy.SetKeyword(crossFade, true);
            // Listed so that DrawHidden can tell these copies apart from the scene's own
            // materials.
            crossFadeMaterials.Add(copy);
        }
        crossFadeCopies[material] = copy;
        return copy;
    }

    // Materials that only appear later in a session: the fallen parts and the ocean life.
    static IEnumerable<Material> LaterMaterials() {
        // The cached parts material is rebuilt when it was destroyed or has lost its detail
        // texture.
        if (laterMaterials.Count > 0
            && (laterMaterials[0] == null || laterMaterials[0].GetTexture("_FallenDetail") == null)) {
            laterMaterials.Clear();
        }
        if (laterMaterials.Count == 0) {
            Material fallen = Resources.Load<Material>("Fallen/FallenWood");
            if (fallen != null) {
                // A copy, so the keyword, texture and _Parts value leave the loaded FallenWood
                // material unchanged.
                var parts = new Material(fallen) { name = "Site warm-up fallen parts", enableInstancing = true };
                parts.SetTexture("_FallenDetail", FallenMaterials.Detail());
                parts.SetFloat("_Parts", 1f);
                parts.EnableKeyword("_FALLEN_PARTS");
                laterMaterials.Add(parts);
            }
        }
        // Concat is lazy: the ocean materials load and join oceanMaterials only as the result is
        // enumerated.
        return laterMaterials.Concat(OceanMaterials());
    }

    static IEnumerable<Material> OceanMaterials() {
        foreach (string path in new[] { "OceanLife/OceanLife", "OceanLife/OceanSpray" }) {
            Material material = Resources.Load<Material>(path);
            if (material != null) {
                // A set, so repeated calls add nothing twice; DrawHidden reads it to keep ocean
                // draws from casting shadows.
                oceanMaterials.Add(material);
                yield return material;
            }
        }
    }

    // A tiny triangle carrying every vertex channel, for draws without a mesh of their own.
    static Mesh StandIn() {
        if (standIn != null) {
            return standIn;
        }
        standIn = new Mesh { name = "Site warm-up stand-in" };
        // One centimetre across, with normals, tangents, colours and two UV sets filled, so
        // shaders reading those attributes get input.
        standIn.SetVertices(new[] { Vector3.zero, Vector3.right * 0.01f, Vector3.up * 0.01f });
        standIn.SetNormals(new[] { Vector3.back, Vector3.back, Vector3.back });
        standIn.SetTangents(new[] {
            new Vector4(1f, 0f, 0f, 1f), new Vector4(1f, 0f, 0f, 1f), new Vector4(1f, 0f, 0f, 1f),
        });
        standIn.SetColors(new[] { Color.white, Color.white, Color.white });
        standIn.SetUVs(0, new[] { Vector2.zero, Vector2.right, Vector2.up });
        standIn.SetUVs(1, new[] { Vector2.zero, Vector2.right, Vector2.up });
        standIn.SetTriangles(new[] { 0, 1, 2 }, 0);
        return standIn;
    }

    // Draws the leading ForcedShare of the draws far below the view, inside bounds the view
    // always sees, so their shaders compile without anything showing.
    static void DrawHidden(List<(Mesh, int, Material, Renderer)> draws, Camera view) {
        if (view == null) {
            return;
        }
        Vector3 below = view.transform.position - Vector3.up * 100000f;
        Bounds bounds = BoundsAround(view);
        // Example: 50 draws at a ForcedShare of 0.3 give the first 15 in SceneDraws order, and the
        // index test ends the loop at the list's end when the share is over 1.
        int count = Mathf.CeilToInt(ForcedShare * draws.Count);
        for (int index = 0; index < count && index < draws.Count; index++) {
            var (mesh, subMesh, material, renderer) = draws[index];
            if (material == null || mesh == null) {
                continue;
            }
            if (ForceShadowDraws && AmbientOcclusionRange.Skipping && !AmbientOcclusionRange.KeepOn
                && crossFadeMaterials.Contains(material)) {
                continue;
            }
            // The object cast finds a true null, which marks the later materials. A renderer
            // destroyed after the list was built equals null only through Unity's operator, so it
            // is skipped.
            bool standalone = (object)renderer == null;
            if (!standalone && renderer == null) {
                continue;
            }

            // Shadows stay off unless shadow draws are forced, and always off for ocean materials.
            // Forced standalone draws cast shadows, while the others follow their renderer.
            var parameters = new RenderParams(material) {
                worldBounds = bounds,
                camera = view,
                layer = standalone ? 0 : renderer.gameObject.layer,
                shadowCastingMode = !ForceShadowDraws || oceanMaterials.Contains(material)
                    ? ShadowCastingMode.Off
                    : standalone ? ShadowCastingMode.On : renderer.shadowCastingMode,
                receiveShadows = standalone || renderer.receiveShadows,
                renderingLayerMask = standalone
                    ? (uint)RenderingLayerMask.defaultRenderingLayerMask
                    : renderer.renderingLayerMask,
                matProps = standalone ? laterBlock ?? (laterBlock = new MaterialPropertyBlock()) : null,
            };
            Matrix4x4 place = Matrix4x4.Translate(below);
            // Object motion vectors get a previous matrix one metre to the side, so the draw
            // carries nonzero object motion.
            if (!standalone && renderer.motionVectorGenerationMode == MotionVectorGenerationMode.Object) {
                parameters.motionVectorMode = MotionVectorGenerationMode.Object;
                Graphics.RenderMesh(parameters, mesh, subMesh, place, Matrix4x4.Translate(below + Vector3.right));
            } else {
                Graphics.RenderMesh(parameters, mesh, subMesh, place);
            }
        }
    }

    // A pose as given, then the same target from the near probe distance when it was farther.
    public static IEnumerable<(Vector3, float, float, float)> ProbePoses(Vector3 target, float distance, float pitch, float yaw) {
        // Example: a pose at 520 m yields itself, then the same target at 60 m with pitch 0.3; a
        // pose at 60 m or less yields only itself.
        yield return (target, distance, pitch, yaw);
        if (distance > ProbeNearMeters) {
            yield return (target, ProbeNearMeters, ProbeNearPitch, yaw);
        }
    }

    // The planted point with the most planting within 30 m, sampling at most about 400
    // points each way; the origin when nothing is planted.
    static (float, float) DensestPlanting(SiteBootstrap bootstrap) {
        // Points are in site coordinates, the same frame Poses uses when it turns them back into
        // ground targets.
        List<(float, float)> points = bootstrap.View?.PlantPositions?
            .Select(p => SiteFrame.FromUnity(p))
            .ToList() ?? new List<(float, float)>();
        if (points.Count == 0) {
            return (0f, 0f);
        }
        // Example: 10 000 points give a step of 25, so 400 candidates are each compared with 400
        // samples.
        int step = Mathf.Max(1, points.Count / 400);
        (float, float) densest = points[0];
        int most = -1;
        for (int i = 0; i < points.Count; i += step) {
            var (x, z) = points[i];
            int near = 0;
            for (int j = 0; j < points.Count; j += step) {
                float dx = points[j].Item1 - x;
                float dz = points[j].Item2 - z;
                // 900 is 30 squared, so this tests 30 m without a square root, and each point
                // counts itself. The strict test below keeps the first of equally dense points.
                if (dx * dx + dz * dz < 900f) {
                    near++;
                }
            }
            if (near > most) {
                most = near;
                densest = points[i];
            }
        }
        return densest;
    }

    /// <summary>
    /// Starts at 1, so the whole draw list is drawn until it is changed.
    /// </summary>
    public static float ForcedShare { get; private set; } = 1f;

    /// <summary>
    /// Caches shared by every warm-up in the process: later materials, cross-fade copies keyed by
    /// their source, the set of those copies, and the ocean materials seen.
    /// </summary>
    static readonly List<Material> laterMaterials = new List<Material>();
    static readonly Dictionary<Material, Material> crossFadeCopies = new Dictionary<Material, Material>();
    static readonly HashSet<Material> crossFadeMaterials = new HashSet<Material>();
    static readonly HashSet<Material> oceanMaterials = new HashSet<Material>();

    /// <summary>
    /// The warm-up tour of a loaded site, once per site and session: skipped when the warm-up is
    /// off or the marker file says this pass was warmed before. Otherwise it widens the share of
    /// hidden draws frame by frame (NextShare and NextGrowth from the frame times, until the whole
    /// list or StopReason), then visits each of the tour's poses and their near probes with every
    /// draw forced, reports probes that met a shader cold and views that stayed slow, warms the
    /// selection look, remembers the pass, and puts the camera back where it was.
    /// </summary>
    public static IEnumerator Tour(SiteBootstrap bootstrap) {
        if (bootstrap == null || Done(bootstrap)) {
            yield break;
        }
        string key = Key(bootstrap);
        SiteCameraController controller = bootstrap.CameraController;
        Camera view = controller != null ? controller.GetComponent<Camera>() : null;
        if (CompiledBefore(key) || view == null) {
            warmedSite = bootstrap.siteId;
            yield break;
        }
        Vector3 target = controller.Target;
        float distance = controller.Distance, pitch = controller.Pitch, yaw = controller.Yaw;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Application.logMessageReceivedThreaded += CountCompile;
        try {
            // The spread: the share of hidden draws widens while the frames stay quick.
            List<(Mesh, int, Material, Renderer)> draws = SceneDraws();
            long machine = (long)SystemInfo.systemMemorySize << 20;
            long startFootprint = MemoryReport.Footprint();
            float share = FirstGrowth, growth = FirstGrowth, baseMs = float.MaxValue;
            int grown = 0;
            string stopped = null;
            while (true) {
                ForcedShare = Share = share;
                long frameStart = clock.ElapsedTicks;
                DrawHidden(draws, view);
                yield return null;
                float ms = (clock.ElapsedTicks - frameStart) * 1000f / System.Diagnostics.Stopwatch.Frequency;
                int compiled = Interlocked.Exchange(ref compiles, 0);
                // Only a frame that compiled nothing measures the floor.
                if (compiled == 0) {
                    baseMs = Mathf.Min(baseMs, ms);
                }
                if (share >= 1f) {
                    break;
                }
                stopped = StopReason(clock.ElapsedMilliseconds / 1000f, startFootprint, MemoryReport.Footprint(), machine);
                if (stopped != null) {
                    break;
                }
                growth = NextGrowth(growth, ms, baseMs);
                share = NextShare(share, growth, ++grown, baseMs);
            }
            if (stopped != null) {
                Debug.Log($"Site warm-up: the spread stopped at {share:P0} of {draws.Count} draws: {stopped}.");
            }
            string slow = SlowViewReason(baseMs);
            if (slow != null) {
                Debug.LogWarning($"Site warm-up: {slow}.");
            }

            // The poses, every draw forced with its shadows.
            ForceAllDraws = true;
            ForceShadowDraws = true;
            float shortestMs = float.MaxValue;
            foreach (var pose in Poses(bootstrap)) {
                foreach (var (at, away, tilt, turn) in ProbePoses(pose.Item1, pose.Item2, pose.Item3, pose.Item4)) {
                    controller.Frame(at, away, tilt, turn);
                    Interlocked.Exchange(ref compiles, 0);
                    long probeStart = clock.ElapsedTicks;
                    for (int frame = 0; frame < FramesPerPose; frame++) {
                        long frameStart = clock.ElapsedTicks;
                        yield return null;
                        shortestMs = Mathf.Min(shortestMs, (clock.ElapsedTicks - frameStart) * 1000f / System.Diagnostics.Stopwatch.Frequency);
                    }
                    float probeMs = (clock.ElapsedTicks - probeStart) * 1000f / System.Diagnostics.Stopwatch.Frequency;
                    int compiled = Interlocked.Exchange(ref compiles, 0);
                    if (ProbeFoundCold(compiled, shortestMs < float.MaxValue, probeMs, FramesPerPose, shortestMs)) {
                        Debug.Log($"Site warm-up: the view at {away:0} m found a shader cold ({compiled} compiled, {probeMs:0} ms).");
                    }
                }
            }
            ForceAllDraws = false;
            ForceShadowDraws = false;
            yield return WarmSelection(bootstrap);
            RememberCompiled(key);
            warmedSite = bootstrap.siteId;
            Debug.Log($"Site warm-up: {bootstrap.siteId} warmed in {clock.ElapsedMilliseconds / 1000f:0.0} s.");
        } finally {
            Application.logMessageReceivedThreaded -= CountCompile;
            ForceAllDraws = false;
            ForceShadowDraws = false;
            ForcedShare = 1f;
            Share = 1f;
            if (controller != null) {
                controller.Frame(target, distance, pitch, yaw);
            }
        }
    }

    // The tour's viewpoints: the spawn view, the ground just off the spawn point, the densest
    // patch of planting, and close views of that patch from two sides.
    static IEnumerable<(Vector3, float, float, float)> Poses(SiteBootstrap bootstrap) {
        // Each target lies 4 m above the ground at a site point; the tuples hold target, distance,
        // pitch and yaw, the same shape ProbePoses takes.
        Vector3 Ground(float x, float z) => SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + 4f, z);

        yield return (Ground(0f, 0f), 1080f, 0.36f, -Mathf.PI / 2f);
        yield return (Ground(-60f, 40f), 260f, 0.42f, -2.2f);
        // Evaluated lazily, only when enumeration reaches this pose.
        var (x, z) = DensestPlanting(bootstrap);
        yield return (Ground(x, z), 520f, 0.42f, -1.2f);
        foreach (float yaw in new[] { -1.2f, 1.9f }) {
            yield return (Ground(x, z), ProbeNearMeters, ProbeNearPitch, yaw);
            yield return (Ground(x, z), 18f, ProbeNearPitch, yaw);
            yield return (Ground(x, z), 3f, 0.04f, yaw);
        }
    }
}
}
