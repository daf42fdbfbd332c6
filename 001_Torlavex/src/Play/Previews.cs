/*
 * Keeps a set of translucent previews in step with the site controller every frame: hover and
 * pending plant ghosts, ghosts on a pointed Summon's targets, a fence outline with a rim that
 * holds its on-screen width, ghost legs for fence jobs still under way, and hex markers for a
 * path's start and end. Attach builds every layer once, and Update then drives them in a fixed
 * order. Each step reads controller state and turns what it would draw into a string key. It
 * rebuilds meshes or plant visuals only when that key changes. Each filter owns its mesh and
 * destroys it on replacement, and ghost and flat materials are cached and reused.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Tutorials;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Play {
  // Draws what a click would do, before the click.
  public sealed class Previews : MonoBehaviour {
    static readonly Color PreviewTint = new Color32(0xC9, 0xF3, 0xC3, 0xFF);
    static readonly Color RefusedTint = new Color32(0xFA, 0x65, 0x5B, 0xFF);
    static readonly Color PendingColor = new Color32(0x9A, 0xCD, 0xE6, 0xFF);
    static readonly Color FailedColor = new Color32(0xD4, 0xBB, 0x82, 0xFF);
    /// <summary>
    /// The hover ghost holds full growth for MatureSeconds, then steps through poses 0 to 4, one
    /// every StageSeconds; the easing rate is PoseDamping times StageSpeed, 7.56 per second.
    /// </summary>
    const float MatureSeconds = 1.8f, StageSeconds = 0.6f, StageSpeed = 18f, PoseDamping = 0.42f;

    SiteBootstrap bootstrap;
    SiteController controller;
    ModelLibrary models;
    Material ghostTemplate;
    // When set, the hover ghost holds this pose instead of cycling.
    public static float? CapturePose;
    /// <summary>
    /// Three ghost styles: plain hover, hover where the controller reports a block, and pending
    /// plantings.
    /// </summary>
    GhostTrees hoverGhosts, refusedGhosts, pendingGhosts;
    PlantVisual hover;
    /// <summary>
    /// Cell, species, plant id and refusal of the current hover ghost; a null key means no ghost is
    /// shown.
    /// </summary>
    string hoverKey;
    /// <summary>
    /// Seconds since the hover ghost appeared (frozen while the world is paused), and the eased
    /// pose shown.
    /// </summary>
    float hoverSeconds, hoverPose;
    /// <summary>
    /// The last whole stage, used to spot the wrap from 4 back to 0.
    /// </summary>
    int hoverStage;

    // Fence preview: a fill and a rim layer each for lines and posts, drawn
    // at LegScale.
    MeshFilter fenceLines, fencePosts, fenceLinesRim, fencePostsRim;
    [Tune] static Color LegGreen = new Color32(60, 200, 60, 255);
    [Tune] static float LegScale = 1.8f;
    [Tune] static float LegOpacity = 0.9f;
    // The rim is authored in screen pixels: its world width is those pixels
    // times the distance-proportional factor, so it keeps its thickness on
    // screen at every zoom. Its floor keeps a genuine border rather than
    // collapsing onto the fill.
    [Tune] static float LegRimPixels = 2.5f;
    [Tune] static float LegRimMetres = 0.03f;
    [Tune] static Color LegRim = new Color(0.04f, 0.12f, 0.05f, 1f);
    [Tune] static float LegRimOpacity = 0.85f;
    /// <summary>
    /// Key of the fence preview last built, with the rim factor appended, so an unchanged frame
    /// costs nothing.
    /// </summary>
    string fenceKey;

    // Accepted fence jobs whose legs are still under way: ghost legs in
    // JobGreen until the snapshot holds the real fence.
    MeshFilter jobLines, jobPosts;
    string jobKey;
    /// <summary>
    /// Refilled on every UpdateFenceJobs call, so it only ever holds the current frame's job ghost
    /// segments.
    /// </summary>
    readonly List<string> jobSegments = new List<string>();

    public static readonly Color JobGreen = new Color32(0x9C, 0xF2, 0x6E, 0xFF);
    FenceAnchorHighlight anchorHighlight;
    MeshFilter lineStart, lineEnd;
    readonly MarkMesh lineMarkMesh = new MarkMesh();
    Material lineStartMaterial;
    string lineStartKey, lineEndKey;

    /// <summary>
    /// Ghost materials keyed by source material and mode; only the first Ghost call for a pair sets
    /// its colour, opacity and tint.
    /// </summary>
    readonly Dictionary<(Material, string), Material> ghostMaterials = new Dictionary<(Material, string), Material>();
    /// <summary>
    /// Pending ghosts keyed by the plan's own id, not its plant id, which may still be null.
    /// </summary>
    readonly Dictionary<string, PlantVisual> pending = new Dictionary<string, PlantVisual>();
    /// <summary>
    /// Flat materials keyed by name; each FlatMaterial call rewrites the properties of the shared
    /// material.
    /// </summary>
    readonly Dictionary<string, Material> flat = new Dictionary<string, Material>();
    // The species whose visuals were last requested, so the hover ghost can
    // be drawn from them.
    string requestedSpecies;

    /// <summary>
    /// With a region-wide Summon target list, 40 is the most ghost plants built.
    /// </summary>
    const int MaxVerbGhosts = 40;
    string verbGhostKey;
    readonly List<PlantVisual> verbGhosts = new List<PlantVisual>();

    /// <summary>
    /// Builds the previews object under the world root. It makes the three ghost styles and the six
    /// fence mesh children, the anchor highlight and the two path markers. The markers share one
    /// material, and the ghost template's fallback is used when GroundMarks gives no material. It
    /// attaches the other mark components beside them. Returns the instance with its controller
    /// set, so Update can run from the next frame.
    /// </summary>
    public static Previews Attach(SiteBootstrap bootstrap, SiteController controller) {
      var preview = new GameObject("Previews").AddComponent<Previews>();
      preview.transform.SetParent(bootstrap.WorldRoot, worldPositionStays: false);
      preview.bootstrap = bootstrap;
      preview.controller = controller;
      preview.models = ModelLibrary.Load();
      preview.ghostTemplate = bootstrap.ghostMaterial;
      preview.hoverGhosts = GhostTrees.Create(preview.transform, "Hover preview trees",
        new GhostTrees.Style { TintColor = PreviewTint, Tint = 0.28f, Opacity = 0.48f, Glow = true });
      preview.refusedGhosts = GhostTrees.Create(preview.transform, "Refused hover preview trees",
        new GhostTrees.Style { TintColor = RefusedTint, Tint = StageSeconds, Opacity = 0.48f, Glow = true });
      preview.pendingGhosts = GhostTrees.Create(preview.transform, "Pending planting trees",
        new GhostTrees.Style { TintColor = PreviewTint, Tint = 0.0f, Opacity = 0.4f, Color = PendingColor });
      preview.fenceLines = preview.MeshChild("Fence preview lines");
      preview.fencePosts = preview.MeshChild("Fence preview posts");
      preview.fenceLinesRim = preview.MeshChild("Fence preview lines rim");
      preview.fencePostsRim = preview.MeshChild("Fence preview posts rim");
      preview.jobLines = preview.MeshChild("Fence job ghost lines");
      preview.jobPosts = preview.MeshChild("Fence job ghost posts");
      preview.anchorHighlight = FenceAnchorHighlight.Attach(preview.transform, bootstrap.Site, bootstrap.GroundY);
      preview.lineStartMaterial = GroundMarks.NewMaterial("Fence line start") ?? GroundMarks.Fallback(bootstrap.ghostMaterial, "Fence line start");
      preview.lineStart = GroundMarks.Layer(preview.transform, "Fence line start", preview.lineStartMaterial);
      preview.lineEnd = GroundMarks.Layer(preview.transform, "Fence line end", preview.lineStartMaterial);
      OrchidPlaceMarks.Attach(preview.transform, controller);
      DecorJoinMarks.Attach(preview.transform, controller);
      DecorWallMarks.Attach(preview.transform, controller);
      return preview;
    }

    /// <summary>
    /// Fence children never cast shadows; the returned filter starts empty until a mesh is set.
    /// </summary>
    MeshFilter MeshChild(string name) {
      var c = new GameObject(name);
      c.transform.SetParent(transform, worldPositionStays: false);
      c.AddComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
      return c.AddComponent<MeshFilter>();
    }

    void Update() {
      using var _ = PerfMarkers.Previews.Auto();
      // Without a controller or ghost template nothing can be drawn, so the whole frame is
      // skipped.
      if (controller == null || ghostTemplate == null) { return; }
      using (PerfMarkers.Load("PreviewHover").Auto()) UpdateHover();
      using (PerfMarkers.Load("PreviewPending").Auto()) UpdatePending();
      using (PerfMarkers.Load("PreviewVerbGhosts").Auto()) UpdateVerbGhosts();
      using (PerfMarkers.Load("PreviewFence").Auto()) UpdateFence();
      using (PerfMarkers.Load("PreviewFenceJobs").Auto()) UpdateFenceJobs();
      UpdateLineStart();
      // The highlight only shows when the fence anchor is already a post; any other anchor clears
      // it.
      var anchor = controller.FenceAnchor;
      anchorHighlight.SetAnchor(anchor != null && controller.IsPost(anchor.index) ? anchor.index : null);
    }

    /// <summary>
    /// Rebuilds the hover ghost when its key changes, then animates its pose. It starts fully grown
    /// (pose 4), and after 1.8 s cycles through stages 0 to 4, easing towards each. At 60 fps one
    /// frame moves the pose about 12% of the way (1 − e^(−7.56/60) ≈ 0.118). It snaps once within
    /// 0.001, and it jumps straight from 4 to 0 instead of sweeping back.
    /// </summary>
    void UpdateHover() {
      // Keep the picked species' visuals requested, ready for the ghost.
      if (controller.Species != requestedSpecies) PlantSpeciesDemand.Request(requestedSpecies = controller.Species);
      var cell = controller.HoveredCell;
      var species = controller.Catalog.Get(controller.Species);
      var terrain = cell == null ? null : WorldCells.Hex(controller.World, cell.index);
      // A ghost shows only with the dig tool, a hovered cell and a known, named species, while
      // move is not held, and where SiteRules finds no planting blocker.
      var shown = controller.Tool == Tool.Plant && cell != null && species != null && !controller.MoveHeld
        && SiteRules.PlantingBlocker(cell, terrain, controller.IsPost(cell.index), species) == null && !Unnamed(species.id);
      var nextId = (long?)controller.World?["nextPlantId"];
      // Without a nextPlantId the id is "preview" and the record carries no predicted rotation,
      // because known is false.
      var plantId = nextId is { } next ? $"plant-{next}" : "preview";
      var refused = shown && controller.HoverBlock != null;
      var key = shown ? $"{cell.index}|{species.id}|{plantId}|{refused}" : null;
      if (key != hoverKey) {
        hover?.Destroy();
        hover = null;
        hoverKey = key;
        var prefab = shown ? models.SpeciesPrefab(species.id) : null;
        var visuals = refused ? refusedGhosts : hoverGhosts;
        if (shown && PlantVisual.CanDraw(species.id, prefab, visuals)) {
          hover = new PlantVisual(
            plantId,
            species.id,
            prefab,
            models,
            transform,
            visuals);
          // Refused ghosts use the "refused" material mode, so they get RefusedTint in place of
          // PreviewTint.
          Ghost(hover.Root, refused ? "refused" : "preview", Color.white, .48f, refused ? StageSeconds : .28f);
          hover.Apply(
            PreviewRecord(species, plantId, 5, nextId.HasValue),
            cell,
            bootstrap.GroundY, false);
          hoverSeconds = 0;
          hoverPose = 4;
          hoverStage = 4;
          hover.ShowPose(4);
        }
      }
      // A captured pose wins over animation and also applies while the world is paused.
      if (hover != null && CapturePose is { } poseOverride) {
        hover.ShowPose(poseOverride);
        return;
      }
      if (hover == null || LivingWorld.Paused) { return; }
      hoverSeconds += LivingWorld.FrameDelta;
      if (hoverSeconds <= MatureSeconds) { return; }
      // The small epsilon keeps an exact stage boundary, such as 2.4 s giving (2.4 − 1.8) / 0.6 =
      // 1, from flooring to 0 through float error.
      var stage = Mathf.FloorToInt((hoverSeconds - MatureSeconds) / StageSeconds + 1e-6f) % 5;
      if (hoverStage == 4 && stage == 0) { hoverPose = 0; } else {
        hoverPose = Mathf.Lerp(hoverPose, stage, 1 - Mathf.Exp(-PoseDamping * StageSpeed * LivingWorld.FrameDelta));
        if (Mathf.Abs(hoverPose - stage) < .001f) { hoverPose = stage; }
      }
      hoverStage = stage;
      hover.ShowPose(hoverPose);
    }

    // Pending plantings as pale-blue ghosts until their plant shows in the
    // world view.
    void UpdatePending() {
      // Ids seen this frame; any pending ghost whose id is missing is destroyed at the end.
      var live = new HashSet<string>();
      var visible = (controller.View as WorldView)?.VisiblePlantIds;
      foreach (var plan in controller.PendingPlants()) {
        var id = (string)plan["id"];
        // A plan whose cell is not on the site is left out of live, so an existing ghost for it
        // goes away.
        if (!bootstrap.Site.CellsByIndex.TryGetValue((string)plan["cell"], out var cell)) { continue; }
        var committed = (string)plan["plantId"];
        // Once the committed plant shows in the world view the ghost is no longer needed.
        if (committed != null && visible != null && visible.Contains(committed)) { continue; }
        var speciesId = (string)plan["species"];
        if (Unnamed(speciesId)) { continue; }
        // The plan is marked live before the checks below, so a plan that cannot be drawn yet is
        // tried again on the next frame.
        live.Add(id);
        if (pending.ContainsKey(id)) { continue; }
        var prefab = models.SpeciesPrefab(speciesId);
        if (!PlantVisual.CanDraw(speciesId, prefab, pendingGhosts)) { continue; }
        var species = controller.Catalog.Get(speciesId);
        if (species == null) { continue; }
        var visual = new PlantVisual((string)plan["plantId"] ?? $"pending {id}", speciesId, prefab,
          models, transform, pendingGhosts);
        Ghost(visual.Root, "pending", PendingColor, .4f);
        // growth 3 with ShowPose(2): pending ghosts show a fixed pose, and the predicted rotation
        // is used only once a plant id is committed.
        visual.Apply(PreviewRecord(species, (string)plan["plantId"], 3, committed != null), cell, bootstrap.GroundY, false);
        visual.ShowPose(2f);
        pending[id] = visual;
      }
      // ToList copies the keys first, because the dictionary cannot change while it is being
      // enumerated.
      foreach (var gone in pending.Keys.Where(id => !live.Contains(id)).ToList()) {
        pending[gone].Destroy();
        pending.Remove(gone);
      }
    }

    // A ghost on a picked trunk stands on that stump's top rather than on
    // the ground.
    JObject OnPickedTrunk(JObject plant, SpeciesCatalog.Entry species, SiteData.Cell cell) {
      // Ground cover, or a cell without a trunk pick, keeps the plant on the ground, and the
      // record comes back unchanged.
      string picked;
      if (species == null || species.isGroundCover || (picked = controller.TrunkPick(cell)) == null) return plant;
      var stump = FallenTrees.StumpsOf(WorldCells.Hex(controller.World, cell.index), controller.Site?.siteId,
        FallenTrees.RuleTime(controller.World)).FirstOrDefault(other => (string)other["id"] == picked);
      if (stump == null) return plant;
      // Mutates and returns the same record: its position becomes a copy of the stump's, footCm
      // the stump's top height, and hostTrunk the picked id.
      plant["position"] = stump["position"]?.DeepClone();
      plant["footCm"] = FallenTrees.StumpTopCm(stump, controller.Site);
      plant["hostTrunk"] = picked;
      return plant;
    }

    // The record a hover/pending ghost is drawn from: a known plant id adds
    // its predicted rotation and, for trees, its height factor.
    static JObject PreviewRecord(SpeciesCatalog.Entry species, string plantId, int growth, bool known) {
      // The predicted rotation and height factor come from the plant id and species, so the ghost
      // matches the plant that id will become.
      var plant = new JObject { ["growth"] = growth };
      if (known && plantId != null) {
        plant["rotation"] = Prediction.Rotation(plantId, species.id);
        if (!species.isGroundCover) {
          plant["proportionalScale"] = CrownSpace.TreeHeightFactor(plantId, species.id);
          plant["crownEnvelope"] = new JObject { ["scalingRule"] = "fixed-young-smoothstep-v1" };
        }
      }
      // Ground cover records are handed back as the groundCover entry of an enclosing object, not
      // as a standalone object.
      return species.isGroundCover ? (JObject)new JObject { ["groundCover"] = plant }["groundCover"] : plant;
    }

    /// <summary>
    /// Species the tutorial does not yet name are never previewed.
    /// </summary>
    bool Unnamed(string species) => TutorialNames.Unnamed(controller.Site, controller.World, species);

    /// <summary>
    /// Swaps every material under root for a ghost copy of the template. Each copy keeps the
    /// source's base map and cutoff, taking 0.01 when the source does not alpha-test. Pending mode
    /// takes the given colour in place of the source base colour. Refused mode takes RefusedTint,
    /// and every other mode PreviewTint. Copies are cached per source material and mode, so many
    /// ghosts of one species share materials.
    /// </summary>
    void Ghost(GameObject root, string mode, Color color, float opacity, float tint = 0) {
      foreach (var renderer in root.GetComponentsInChildren<Renderer>()) {
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        var materials = renderer.sharedMaterials;
        for (var i = 0; i < materials.Length; i++) {
          var source = materials[i];
          if (source == null) { continue; }
          if (!ghostMaterials.TryGetValue((source, mode), out var replacement)) {
            replacement = new Material(ghostTemplate) { name = $"{source.name} ({mode})" };
            if (source.HasProperty("_BaseMap") && source.GetTexture("_BaseMap") is { } texture) {
              replacement.SetTexture("_BaseMap", texture);
            }
            var baseColor = source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : Color.white;
            replacement.SetColor("_BaseColor", mode == "pending" ? color : baseColor);
            replacement.SetColor("_TintColor", mode == "refused" ? RefusedTint : PreviewTint);
            replacement.SetFloat("_Tint", tint);
            replacement.SetFloat("_Opacity", opacity);
            replacement.SetFloat("_Lit", 1f);
            replacement.SetFloat("_Cutoff", source.IsKeywordEnabled("_ALPHATEST_ON") && source.HasProperty("_Cutoff")
              ? source.GetFloat("_Cutoff") : .01f);
            ghostMaterials[(source, mode)] = replacement;
          }
          materials[i] = replacement;
        }
        // sharedMaterials hands back an array; writing it back is what applies the swaps.
        renderer.sharedMaterials = materials;
      }
    }

    /// <summary>
    /// Picks the fence lines, posts and colour to outline, builds a key from them, then rebuilds
    /// the fill and rim meshes only when the key changes. The key includes a zoom factor, so
    /// stepping the camera in or out rebuilds at the new rim width.
    /// </summary>
    void UpdateFence() {
      var anchor = controller.FenceAnchor;
      var hovered = controller.HoveredCell;
      string key = null;
      List<string> lines = null, posts = null;
      Color color = default;
      bool refused = false;
      // A pointed verb's preview outranks the fence tool's own outline.
      var selectPreview = SelectFencePreview();
      // Select previews mark posts as lit, and they replace the anchor that the rim distance is
      // measured from.
      if (selectPreview is { } sel) {
        (lines, posts, color) = sel;
        refused = true;
        // Segment keys are split on '|', and the part before the first bar names the cell; with no
        // post and no line the lookup uses an empty string and the anchor stays null.
        anchor = bootstrap.Site.CellsByIndex.TryGetValue(sel.posts.FirstOrDefault() ?? sel.lines.FirstOrDefault()?.Split('|')[0] ?? "", out var sp)
          ? sp : null; // the first post (or line end) stands in for the anchor
        if (anchor != null && lines.Count + posts.Count > 0)
          key = $"select#{string.Join(",", lines)}#{string.Join(",", posts)}#{ColorUtility.ToHtmlStringRGB(color)}";
      } else if (controller.Tool == Tool.Fence && anchor != null && hovered != null && hovered != anchor) {
        // Shift held: the chain between the anchor and the aimed post, red
        // when it stalls.
        if (controller.ShiftHeld && controller.FenceMode == FenceMode.Connect && controller.FencePreview() is { } chain) {
          var (chainCells, stalled) = chain;
          // Posts are only the chain cells that are not already posts, so existing posts are not
          // drawn over.
          color = stalled != null ? RefusedTint : LegGreen;
          lines = new List<string>();
          for (var i = 1; i < chainCells.Count; i++) lines.Add(SiteRules.SegmentKey(chainCells[i - 1], chainCells[i]));
          posts = chainCells.Where(id => !controller.IsPost(id)).ToList();
          refused = true;
        } else if (anchor.neighbors != null && anchor.neighbors.Contains(hovered.index)) {
          var segment = SiteRules.SegmentKey(anchor.index, hovered.index);
          bool drawn = ((controller.World?["fenceSegments"] as JArray)?.Any(s => (string)s == segment)) == true;
          // Build previews only a segment not yet drawn, and Remove only one that is; any other
          // case leaves lines null and draws nothing.
          if (controller.FenceMode == FenceMode.Connect && !drawn || controller.FenceMode == FenceMode.RemoveLine && drawn) {
            color = controller.FenceMode == FenceMode.RemoveLine ? new Color32(0xF0, 0x85, 0x6C, 0xFF) : LegGreen;
            lines = new List<string> { segment };
            posts = new List<string>();
          }
        }
        if (lines != null) key = $"{string.Join(",", lines)}#{string.Join(",", posts)}#{ColorUtility.ToHtmlStringRGB(color)}";
      }
      // The rim keeps a steady on-screen width: its pixel count is scaled by
      // the world size of a pixel at the anchor's distance.
      var tint = 0f;
      var rimExtra = 0f;
      if (key != null && Camera.main != null && bootstrap.Site.CellsByIndex.TryGetValue(anchor.index, out var anchorCell)) {
        var anchorPos = SiteFrame.ToUnity(anchorCell.x,
          bootstrap.GroundY(anchorCell.x, anchorCell.z), anchorCell.z);
        var anchorDistance = Vector3.Distance(Camera.main.transform.position, anchorPos);
        // The factor is only worth recomputing when it crosses a 20% step;
        // everything inside a step draws under one cached mesh key.
        var metres = anchorDistance * 2f * Mathf.Tan(Camera.main.fieldOfView * .5f * Mathf.Deg2Rad) / 1080f;
        // The factor is rounded to a power of 1.2. For 0.0321, log base 1.2 is about −18.9, which
        // rounds to −19, so the factor is 1.2^−19 ≈ 0.0313. Closer than 0.02 m per pixel it is 0,
        // and the rim takes its 0.03 m floor.
        tint = metres < .02f ? 0f : Mathf.Pow(1.2f, Mathf.Round(Mathf.Log(metres, 1.2f)));
        // With the numbers above, rimExtra = 30 × 0.0313 / 0.0321 ≈ 29.3, and the rim width
        // becomes max(0.03, 0.0313 × 2.5) ≈ 0.078 m.
        rimExtra = tint <= 0f ? 0f : anchorDistance * tint / metres;
        // Invariant culture keeps the decimal point the same on every locale, so equal factors
        // always give equal keys.
        key += "#" + tint.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
      }
      if (key == fenceKey) { return; }
      fenceKey = key;
      foreach (var layer in new[] { fenceLines, fencePosts, fenceLinesRim, fencePostsRim })
        layer.gameObject.SetActive(key != null);
      if (key == null) { return; }
      // The builder returns posts first and lines second; the second call adds the rim width as
      // its last argument.
      var (posts_, lines_) = FenceBuilder.Build(bootstrap.Site, posts, lines,
        bootstrap.GroundY, true, tint, rimExtra, LegScale);
      var (rimPosts, rimLines) = FenceBuilder.Build(bootstrap.Site, posts, lines,
        bootstrap.GroundY, true, tint, rimExtra,
        LegScale, Mathf.Max(LegRimMetres, tint * LegRimPixels));
      SetMesh(fenceLines, lines_);
      SetMesh(fencePosts, posts_);
      SetMesh(fenceLinesRim, rimLines);
      SetMesh(fencePostsRim, rimPosts);
      fenceLines.GetComponent<MeshRenderer>().sharedMaterial =
        FlatMaterial("fence line", color, LegOpacity, lit: false);
      fencePosts.GetComponent<MeshRenderer>().sharedMaterial =
        FlatMaterial("fence post", color, LegOpacity, lit: refused);
      var rimMaterial = FlatMaterial("fence rim", LegRim, LegRimOpacity, lit: false);
      // 2999 puts the rim just ahead of Unity's transparent queue at 3000.
      rimMaterial.renderQueue = 2999;
      fenceLinesRim.GetComponent<MeshRenderer>().sharedMaterial = rimMaterial;
      fencePostsRim.GetComponent<MeshRenderer>().sharedMaterial = rimMaterial;
    }

    /// <summary>
    /// The filter owns its mesh: the previous one is destroyed before being replaced, so rebuilds
    /// do not pile up meshes.
    /// </summary>
    static void SetMesh(MeshFilter filter, Mesh mesh) {
      if (filter.sharedMesh != null) { Object.Destroy(filter.sharedMesh); }
      filter.sharedMesh = mesh;
    }

    void OnDestroy() {
      if (lineStart != null && lineStart.sharedMesh != null) { Object.Destroy(lineStart.sharedMesh); }
      if (lineEnd != null && lineEnd.sharedMesh != null) { Object.Destroy(lineEnd.sharedMesh); }
      if (lineStartMaterial != null) { Object.Destroy(lineStartMaterial); }
    }

    // The start of a path: its last drawn corner while a path is active. The
    // end cell follows the pointer.
    public SiteData.Cell LineStartShown { get; private set; }
    public SiteData.Cell LineEndShown { get; private set; }
    /// <summary>
    /// The start is the last corner of an active path. The end is the pending pick on touch layouts
    /// and the hovered cell otherwise, and it is dropped when it equals the start. Both marker
    /// meshes are rebuilt only when their cell changes.
    /// </summary>
    void UpdateLineStart() {
      // On touch the pick lands under the finger, so both markers mark what a press will choose.
      var start = controller.PathActive && controller.PathCorners is { Count: > 0 } corners ? corners[corners.Count - 1] : null;
      var end = start == null ? null : (controller.TouchLayout ? controller.PathPending : controller.HoveredCell);
      if (end == start) { end = null; }
      LineStartShown = start;
      LineEndShown = end;
      // The start gets a JobGreen hex at 35% alpha with a JobGreen edge; the end has a clear fill
      // and only a white edge.
      LineMark(lineStart, ref lineStartKey, start, new Color(JobGreen.r, JobGreen.g, JobGreen.b, .35f), JobGreen);
      LineMark(lineEnd, ref lineEndKey, end, Color.clear, Color.white);
    }

    // Cached per cell, rebuilt only on change.
    void LineMark(MeshFilter layer, ref string key, SiteData.Cell cell, Color fill, Color edge) {
      // Both sides compare as null when there is no cell, so a marker already hidden is not
      // touched again.
      if (cell?.index == key) { return; }
      key = cell?.index;
      if (layer.sharedMesh != null) { Object.Destroy(layer.sharedMesh); }
      layer.sharedMesh = null;
      layer.gameObject.SetActive(cell != null);
      if (cell == null) { return; }
      lineMarkMesh.Clear();
      // Cell points map x to x and y to Unity z, and the height comes from the ground at that
      // point.
      lineMarkMesh.Hex(cell, p => SiteFrame.ToUnity(p.x, bootstrap.GroundY(p.x, p.y), p.y), fill, edge, .3f);
      layer.sharedMesh = lineMarkMesh.Finish(layer.name);
    }

    // The fence legs that accepted unfence jobs have still to take down.
    public List<string> UnfenceGhost() {
      // Collects the legs that accepted, unrefused unfence jobs will still remove. It skips items
      // already due, not happening or skipped, and items that do not span exactly two hexes. It
      // keeps only segments still present among the built fence lines.
      var legs = new List<string>();
      var fences = SiteRules.FenceLines(controller.World);
      var now = controller.ServerNowMs;
      foreach (var handle in controller.Jobs.Handles) {
        if (handle.Verb != JobVerb.Unfence || handle.Refused) continue;
        var job = handle.Record;
        var count = JobSchedule.Count(job);
        for (var i = 0; i < count; i++) {
          // A leg already done, not happening or skipped no longer shows.
          if (JobSchedule.ItemCompletesAt(job, i) <= now || !JobSchedule.ItemHappens(job, i) || JobSchedule.ItemSkipped(job, i)) continue;
          var hexes = JobSchedule.ItemHexes(job, i, controller.Site).ToList();
          if (hexes.Count != 2) continue;
          if (fences.Contains(SiteRules.SegmentKey(hexes[0], hexes[1])))
            legs.Add(SiteRules.SegmentKey(hexes[0], hexes[1]));
        }
      }
      return legs;
    }

    // The segments drawn as job ghosts this frame.
    public IReadOnlyCollection<string> JobGhostSegments => jobSegments;

    void UpdateFenceJobs() {
      // Rebuilds the list of legs that accepted fence jobs have still to build. When the segments
      // or posts change it rebuilds the job meshes, and every frame it pulses their opacity.
      jobSegments.Clear();
      // Posts are sorted ordinally, so the key does not change with job order or with the order
      // items are met.
      var posts = new SortedSet<string>(System.StringComparer.Ordinal);
      var now = controller.ServerNowMs;
      HashSet<string> fences = null;
      foreach (var handle in controller.Jobs.Handles) {
        if (handle.Verb != JobVerb.Fence || handle.Refused) continue;
        var job = handle.Record;
        // The stall is worked out once per job for this moment and asked about each item below.
        var stall = handle.StallAt(now);
        for (var i = 0; i < JobSchedule.Count(job); i++) {
          if (JobSchedule.ItemCompletesAt(job, i) <= now || !JobSchedule.ItemHappens(job, i)) continue;
          // A skipped leg shows only while it lies in an open run.
          if (handle.Times.Skipped(i) && !handle.Times.InOpenRun(i)) continue;
          // Not drawn once the stall no longer pays for it.
          if (stall.Unpays(i)) continue;
          var hexes = JobSchedule.ItemHexes(job, i, controller.Site).ToList();
          if (hexes.Count != 2) continue;
          // Fence lines are read from the world only once a candidate leg turns up, and at most
          // once per frame.
          fences ??= SiteRules.FenceLines(controller.World);
          if (fences.Contains(SiteRules.SegmentKey(hexes[0], hexes[1]))) continue; // already built
          jobSegments.Add(SiteRules.SegmentKey(hexes[0], hexes[1]));
          foreach (var cell in hexes) { if (!controller.IsPost(cell)) posts.Add(cell); }
        }
      }
      var key = jobSegments.Count == 0 ? null : $"{string.Join(",", jobSegments)}#{string.Join(",", posts)}";
      if (key != jobKey) {
        jobKey = key;
        jobLines.gameObject.SetActive(key != null);
        jobPosts.gameObject.SetActive(key != null);
        if (jobLines.sharedMesh != null) { Object.Destroy(jobLines.sharedMesh); }
        if (jobPosts.sharedMesh != null) { Object.Destroy(jobPosts.sharedMesh); }
        jobLines.sharedMesh = null;
        jobPosts.sharedMesh = null;
        if (key != null) {
          var (posts_, lines_) = FenceBuilder.Build(bootstrap.Site, posts.ToList(), jobSegments,
            bootstrap.GroundY, true, 0, 0, 1f);
          jobLines.sharedMesh = lines_;
          jobPosts.sharedMesh = posts_;
        }
      }
      if (key == null) { return; } // nothing in the frame, nothing drawn
      // Opacity swings between 0.35 and 0.75 about every 1.6 s; unscaled time keeps it pulsing
      // while the time scale is zero.
      var pulse = 0.55f + 0.2f * Mathf.Sin(Time.unscaledTime * 4f);
      jobLines.GetComponent<MeshRenderer>().sharedMaterial =
        FlatMaterial("job fence line", JobGreen, pulse, false);
      jobPosts.GetComponent<MeshRenderer>().sharedMaterial =
        FlatMaterial("job fence post", JobGreen, pulse, false);
    }

    // The fence lines and posts the pointed verb would act on, with their
    // colour; null when there are none.
    (List<string> lines, List<string> posts, Color color)? SelectFencePreview() {
      // The mend pick previews the legs it would close.
      if (controller.PointedVerb == Verb.Fence && controller.FenceMendCount > 0 && controller.FenceMendTargets() is { } mend)
        return (Enumerable.Range(0, mend.Count / 2).Select(i => SiteRules.SegmentKey(mend[2 * i], mend[2 * i + 1])).ToList(), new List<string>(), LegGreen);
      // Draw, or Mend while the fence verb is Draw. It returns null only when the plan has no
      // fence lines at all; otherwise it outlines just the new lines and posts.
      if (controller.PointedVerb == Verb.FenceAround || controller.PointedVerb == Verb.Fence && controller.FenceVerb == Verb.FenceAround) {
        var plan = controller.PlanVerb(Verb.FenceAround, -1);
        if (plan.FenceLines.Count == 0) return null;
        return (plan.FenceNewLines.Select(l => SiteRules.SegmentKey(l.Item1, l.Item2)).ToList(), plan.NewPosts, LegGreen);
      }
      // Fence-lines submode: the marked set is the next target.
      if (controller.FenceLinesMode && controller.MarkedFenceLines.Count > 0)
        return (controller.MarkedFenceLines.ToList(), new List<string>(), LegGreen);
      // Without an active path, the legs being taken down show instead.
      if (!controller.PathActive) {
        var removing = UnfenceGhost();
        if (removing == null || removing.Count <= 0) return null;
        return (removing, new List<string>(), RefusedTint);
      }
      // With a path active, the path preview turns red when it reports a stall.
      var (cells, segments, stalled) = controller.PathPreview();
      if (cells.Count == 0) return null;
      return (segments, cells.Where(id => !controller.IsPost(id)).ToList(),
        stalled != null ? RefusedTint : LegGreen);
    }

    // Ghost plants on the cells a pointed Summon would plant.
    void UpdateVerbGhosts() {
      // Builds a ghost on each of the first 40 targets of a pointed Summon. The key holds the
      // species and each target's cell and trunk pick, so a changed pick rebuilds the ghosts onto
      // the new stump. A key set while the species is unknown or cannot be drawn leaves no ghosts
      // until the key changes.
      VerbPlan plan = null;
      if (controller.PointedVerb == Verb.Plant) plan = controller.PlanVerb(Verb.Plant, controller.PointedSlot);
      // Cap the ghost so a region-spanning Summon cannot spawn hundreds of visuals.
      var ghostCells = plan == null || plan.Species == null || Unnamed(plan.Species)
        ? new List<SiteData.Cell>() : plan.Targets.Take(MaxVerbGhosts).ToList();
      var key = ghostCells.Count == 0 ? null
        : plan.Species + "|" + string.Join(",", ghostCells.Select(c => c.index + "/" + controller.TrunkPick(c)));
      if (key == verbGhostKey) { return; }
      verbGhostKey = key;
      foreach (var ghost in verbGhosts) { ghost.Destroy(); }
      verbGhosts.Clear();
      if (key == null) { return; }
      var species = controller.Catalog.Get(plan.Species);
      if (species == null) { return; }
      var prefab = models.SpeciesPrefab(species.id);
      if (!PlantVisual.CanDraw(species.id, prefab, hoverGhosts)) { return; }
      foreach (var target in ghostCells) {
        var visual = new PlantVisual("verb preview " + target.index, species.id, prefab,
          models, transform, hoverGhosts);
        Ghost(visual.Root, "preview", Color.white, .48f, .28f);
        // A null plant id gives no predicted rotation, and OnPickedTrunk lifts the ghost onto a
        // picked stump's top.
        visual.Apply(OnPickedTrunk(PreviewRecord(species, null, 3, false), species, target), target, bootstrap.GroundY, false);
        visual.ShowPose(2f);
        verbGhosts.Add(visual);
      }
    }
    public int VerbGhostCount => verbGhosts.Count;
    /// <summary>
    /// Position of the first Summon ghost's root, or null when there are none.
    /// </summary>
    public Vector3? VerbGhostFootForTest => verbGhosts.Count > 0 ? verbGhosts[0].Root.transform.position : (Vector3?)null;

    /// <summary>
    /// Returns the material cached under name, creating it from the ghost template on first use. It
    /// then resets colour, opacity, lighting and a zero tint and cutoff on every call, so the last
    /// caller's values are the ones drawn.
    /// </summary>
    Material FlatMaterial(string name, Color color, float opacity, bool lit) {
      if (!flat.TryGetValue(name, out var material)) { flat[name] = material = new Material(ghostTemplate) { name = $"Preview {name}" }; }
      material.SetColor("_BaseColor", color);
      material.SetFloat("_Tint", 0f);
      material.SetFloat("_Opacity", opacity);
      material.SetFloat("_Lit", lit ? 1 : 0);
      material.SetFloat("_Cutoff", 0);
      return material;
    }
  }
}
