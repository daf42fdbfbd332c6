/*
 * Draws the site's ground marks as meshes laid on the terrain, each on its own MeshFilter layer
 * under one shared material. Update runs every frame and rebuilds a layer only when a key or
 * version read from the SiteController changes. The look and brightness are set first, then the
 * move focus, and then, only while the site is active, every selection, verb, job, plant, shade,
 * tutorial and seedling layer, with edge warming last. Large selections are built across several
 * frames under millisecond budgets. Ground samples for hex edges and fills are cached in
 * dictionaries that every outline and fill builder shares. Attach has to create the component,
 * because it wires the bootstrap, the controller, the material and every layer before the first
 * Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Tutorials;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Play
{
    /// <summary>
    /// Owns every mesh and material it creates. Each rebuild destroys a layer's previous mesh
    /// before assigning the new one, and OnDestroy releases what is left.
    /// </summary>
    public sealed class SelectionOverlay : MonoBehaviour
    {
        /// <summary>
        /// The across-edge coordinate written into uv0.x on the far row of a non-glowing band;
        /// glowing bands write 0.6 there instead.
        /// </summary>
        private const float OutlineWidth = 0.45f;
        private SiteBootstrap bootstrap;
        private SiteController controller;
        private Material material;
        private MeshFilter fill;
        private MeshFilter outline;
        private MeshFilter marks;
        private MeshFilter brush;

        /// <summary>
        /// The controller SelectionVersion last turned into outline and fill. Setting it to -1
        /// forces a rebuild on the next frame, as KeepLook does when the wash changes and
        /// RebuildMarksForTest does.
        /// </summary>
        private int selectionVersion = -1;
        /// <summary>
        /// One builder shared by every hex-style layer. Each user clears it, fills it and finishes
        /// it within a single call, so two builds must never interleave.
        /// </summary>
        private readonly MarkMesh markMesh = new MarkMesh();
        /// <summary>
        /// Keyed by job handle id. Each entry owns its own layer GameObject and that layer's mesh,
        /// and both are destroyed when the job drops out of the controller's handles.
        /// </summary>
        private readonly Dictionary<string, JobMarks> jobMarks = new Dictionary<string, JobMarks>();
        /// <summary>
        /// A scratch list of ids to remove, because removing from jobMarks while enumerating it
        /// would throw.
        /// </summary>
        private readonly List<string> jobMarksGone = new List<string>();
        /// <summary>
        /// Set when any job's drawn range changes or a job is removed. RefreshJobHexes clears it
        /// once it has recomputed collectHexes and deleteHexes.
        /// </summary>
        private bool jobHexesStale = true;

        /// <summary>What the jobs will do from now on: the part a completed step made good does not count.</summary>
        private readonly List<string> collectHexes = new List<string>();
        /// <summary>
        /// The same for Delete jobs. Hexes are appended item by item without a uniqueness check, so
        /// an id can appear more than once.
        /// </summary>
        private readonly List<string> deleteHexes = new List<string>();
        /// <summary>
        /// The factor last sent to the shared material by KeepDisplayBrightness. The tutorial's
        /// pulse and glow materials reuse it.
        /// </summary>
        private float displayScale = 1;

        /// <summary>
        /// The active line and wash settings. KeepLook swaps it when the screen size or the
        /// simulated layout changes, or when ForceLook is called.
        /// </summary>
        public MarkLook Look { get; private set; } = DesktopLook;
        /// <summary>
        /// Starts at -1 so the first KeepLook always applies a look. ForceLook resets the width to
        /// -1 for the same reason.
        /// </summary>
        private int lookWidth = -1, lookHeight = -1;
        private string lookProfile;
        /// <summary>
        /// When set, overrides the choice between touch and desktop looks.
        /// </summary>
        private MarkLook? forcedLook;
        /// <summary>
        /// Tuned values, read afresh each time DesktopLook is built, so edits take effect at the
        /// next KeepLook pass.
        /// </summary>
        [Tune] public static float DesktopLine = 0.85f;
        [Tune] public static float DesktopInner = 0.3f;
        [Tune] public static float DesktopHidden = 0.45f;
        [Tune] public static float DesktopLinePoints = 0f;
        [Tune] public static float DesktopWash = 0.1f;
        public static readonly MarkLook PreviousDesktopLook = new MarkLook(0.4f, 0.16f, 0.35f, 0, 0.075f);
        /// <summary>
        /// Used on phones and tablets. Its non-zero LinePoints makes _LinePixels follow the
        /// interface scale.
        /// </summary>
        public static readonly MarkLook TouchLook = new MarkLook(1.0f, 0.4f, 0.6f, 1.5f, 0.22f);

        /// <summary>When a whole site outline is too many edges for one frame, it is spooled
        /// in chunks instead. False puts every edge up at once.</summary>
        public static bool SpoolOutline = LaunchArguments.Value("-selectionOutline") != "now";
        /// <summary>
        /// Selections with at most this many edges are built into one mesh at once; larger ones are
        /// spooled. Chunk k holds edges k*512 to k*512+511, so 1300 edges become three chunks of
        /// 512, 512 and 276.
        /// </summary>
        private const int OutlineChunkEdges = 512;
        /// <summary>
        /// The time one frame may spend spooling. At least one chunk is always built per frame,
        /// even when the budget is already spent.
        /// </summary>
        private const double OutlineBudgetMs = 4.0;
        /// <summary>
        /// Extra outline layers beyond the first, created on demand. Chunk k lives at index k-1,
        /// and the layers are hidden rather than destroyed between selections.
        /// </summary>
        private readonly List<MeshFilter> outlineChunks = new List<MeshFilter>();
        /// <summary>
        /// Null when no outline is being spooled. While it is set, edge warming waits.
        /// </summary>
        private List<(Vector2 start, Vector2 end, Vector2 inside)> pendingEdges;
        private int pendingNext;

        /// <summary>
        /// Shows the hexes a shown job has already done, rebuilt whenever controller.ShownJobDone
        /// reports a new key.
        /// </summary>
        private MeshFilter shownDone;
        private string shownDoneKey;

        /// <summary>
        /// The time one frame may spend sampling fill points. The clock is consulted only every 64
        /// cells.
        /// </summary>
        private const double FillBudgetMs = 3.0;
        /// <summary>
        /// Non-null while the selection fill is still being built. Its cells are sampled across
        /// frames, and the fill mesh is made only once all of them are sampled.
        /// </summary>
        private List<SiteData.Cell> fillCells;
        private int fillNext;
        /// <summary>
        /// Ground points and normal per cell index. Every later fill of the same cell reuses them
        /// without sampling the terrain again.
        /// </summary>
        private readonly Dictionary<string, FillHex> fillPoints = new Dictionary<string, FillHex>(StringComparer.Ordinal);

        /// <summary>
        /// The hovered cell and radius the brush outline was built for. A radius of -1 guarantees
        /// the first real brush differs.
        /// </summary>
        private SiteData.Cell brushCenter;
        private int brushSize = -1;

        /// <summary>
        /// The time one frame may spend pre-sampling edges.
        /// </summary>
        private const double WarmBudgetMs = 0.5;
        /// <summary>
        /// Warming restarts at cell 0 whenever the site instance changes.
        /// </summary>
        private SiteData warmSite;
        private int warmCell;

        /// <summary>
        /// A cap on cached edges. When EdgePoints reaches it the whole cache is dropped, and
        /// WarmEdges stops 64 entries short so that warming alone never causes the drop.
        /// </summary>
        private const int MaxEdgePoints = 40000;
        /// <summary>
        /// Keyed by the ordered endpoint pair, so the same edge given with its ends swapped is a
        /// separate entry.
        /// </summary>
        private readonly Dictionary<(Vector2 a, Vector2 b), Vector3[]> edgePoints = new Dictionary<(Vector2, Vector2), Vector3[]>();

        /// <summary>
        /// Used for blocked-hex and delete-target marks and for delete job highlights.
        /// </summary>
        private static readonly Color Red = new Color32(0xFF, 0x41, 0x38, 0xFF);
        /// <summary>
        /// Used for the brush cursor and the unnamed-seed marks.
        /// </summary>
        private static readonly Color Green = new Color32(0xD7, 0xF0, 0xA5, 0xFF);
        /// <summary>
        /// The outline colour of picked wild plants.
        /// </summary>
        private static readonly Color PickedGreen = FollowOutline.Green;

        private MeshFilter seedMarks;
        /// <summary>
        /// The plan key the red marks were built for. It is null whenever no plan applies, so the
        /// marks are cleared once and then left alone.
        /// </summary>
        private string marksKey;
        /// <summary>
        /// Point bound once in Attach, so that every MarkMesh call reuses one delegate instead of
        /// allocating a new one.
        /// </summary>
        private Func<Vector2, Vector3> onGround;

        /// <summary>The plan the green seed marks were built for.</summary>
        private VerbPlan seedMarksPlan;
        /// <summary>
        /// Paired with seedMarksPlan: the marks rebuild only when the plan reference or this flag
        /// changes.
        /// </summary>
        private bool seedMarksShown;

        /// <summary>
        /// Bumped at every UpdateJobs. A job whose Seen differs from it was not among the
        /// controller's handles this frame and is removed.
        /// </summary>
        private int jobMarksStamp;

        /// <summary>The picked wild plants, outlined where they stand.</summary>
        private MeshFilter pickedWild;
        /// <summary>
        /// The key of the last plant-outline build. It is null when nothing is picked.
        /// </summary>
        private string pickedKey;
        /// <summary>
        /// The count of outlined resident plants plus hexes outlined for their picked wild plants.
        /// </summary>
        public int PlantOutlines { get; private set; }

        /// <summary>
        /// Hex ids currently drawn in red, exposed through Marked.
        /// </summary>
        private readonly List<string> marked = new List<string>();
        /// <summary>
        /// Hex ids currently drawn with green seed marks, exposed through SeedMarked.
        /// </summary>
        private readonly List<string> seedMarked = new List<string>();

        /// <summary>
        /// Tuned ring settings. Colour and opacity are applied again on every colour pass, while
        /// radius and width take effect only at the next full ring build.
        /// </summary>
        [Tune] public static Color SeedlingRingShown = new Color32(0xC4, 0xF2, 0x9E, 0xFF);
        [Tune] public static float SeedlingRingOpacity = 0.35f;
        [Tune] public static float SeedlingRingRadius = 1.20f;
        [Tune] public static float SeedlingRingWidth = 0.60f;
        /// <summary>
        /// The time a ring takes to ease from 0 to full strength, or back.
        /// </summary>
        public const float SeedlingFadeSeconds = 0.8f;
        /// <summary>
        /// Each soft ring has this many vertices per profile band. ColourSeedlingRings relies on
        /// that count to line up its colours with the mesh.
        /// </summary>
        private const int SeedlingRingSegments = 40;
        private MeshFilter seedlingRings;
        /// <summary>
        /// The next unscaled time at which young seedlings are polled. Polls are spaced 0.25 s
        /// apart.
        /// </summary>
        private float seedlingCheckAt;

        /// <summary>Who is standing in a ring now: an opacity eased toward 1 over a fade,
        /// kept until it reaches 0 and then compacted away.</summary>
        private readonly List<string> seedlingOrder = new List<string>();
        /// <summary>
        /// Parallel to seedlingOrder and seedlingStrength. All three are appended and removed
        /// together, so an index means the same ring in each list.
        /// </summary>
        private readonly List<Vector2> seedlingSpot = new List<Vector2>();
        private readonly List<float> seedlingStrength = new List<float>();
        /// <summary>
        /// Refilled by TutorialGuide.YoungSeedlings at each poll with the seedlings that should
        /// have a ring, and where.
        /// </summary>
        private readonly Dictionary<string, Vector2> seedlingYoung =
            new Dictionary<string, Vector2>(StringComparer.Ordinal);
        /// <summary>
        /// A reused buffer for the ring vertex colours, so recolouring does not allocate.
        /// </summary>
        private readonly List<Color> seedlingColors = new List<Color>();
        /// <summary>
        /// True once every ring has reached its target strength. The per-frame easing is then
        /// skipped until the next poll.
        /// </summary>
        private bool seedlingSettled = true;

        /// <summary>
        /// The duration of the camera glide, and of the dim's fade in or out, since focusAmount
        /// moves by unscaled delta over this many seconds.
        /// </summary>
        public const float FocusSeconds = 0.45f;
        /// <summary>
        /// The least pitch used while focusing. A steeper current pitch is kept.
        /// </summary>
        public const float FocusPitch = 0.85f;
        private SiteData.Cell focusCell;
        /// <summary>
        /// The camera pose to restore when the move ends. It is null when there is no pose to
        /// return to.
        /// </summary>
        private CameraView? focusBack;
        /// <summary>
        /// The pose the camera is gliding back to after a move, kept until focusAmount falls to 0.
        /// A move started during that glide reuses it as its way back.
        /// </summary>
        private CameraView? focusReturning;
        /// <summary>
        /// How far the focus has eased in, from 0 to 1. It drives the dim through a smoothstep.
        /// </summary>
        private float focusAmount;
        private Vector2 focusMiddle;
        /// <summary>
        /// The moving plant's foot in xyz and its radius in w, handed to MoveFocusDim.
        /// </summary>
        private Vector4 focusTree;
        private readonly List<Vector2> focusBoundary = new List<Vector2>();
        private readonly List<Vector3> focusPoints = new List<Vector3>();
        /// <summary>
        /// Viewport fractions the framed hex and plant must fit inside. The touch rect ends at 0.68
        /// instead of 0.88 across.
        /// </summary>
        private static readonly Rect FocusFree = Rect.MinMaxRect(0.12f, 0.3f, 0.88f, 0.86f);
        private static readonly Rect FocusFreeTouch = Rect.MinMaxRect(0.08f, 0.3f, 0.68f, 0.86f);

        /// <summary>
        /// Seconds a plant must stay under the cursor before it gets a shade pass.
        /// </summary>
        public const float ShadeHoverDwell = 0.12f;
        private string shadeHover;
        /// <summary>
        /// Advanced by ShadeView.FrameSeconds, not by Unity time, so dwell and the move-held ticks
        /// follow the shade view's own clock.
        /// </summary>
        private float shadeClock;
        private float shadeHoverSince;
        /// <summary>
        /// Hover id, selected resident, the two selection versions, the world's identity and a
        /// move-held tick. Any change to these rebuilds the shade targets.
        /// </summary>
        private (string, string, int, int, int, int) shadeState;
        private readonly List<ShadeView.Target> shadeWanted = new List<ShadeView.Target>();
        private readonly List<(string id, SiteData.Cell cell)> shadePlants = new List<(string, SiteData.Cell)>();
        /// <summary>
        /// Starts at -1 and is computed once from the site on first use.
        /// </summary>
        private float shadeHexRadius = -1;
        public IReadOnlyList<ShadeView.Target> ShadeWanted => shadeWanted;

        /// <summary>
        /// When set, replaces the computed breath, so tests get a fixed brightness and opacity.
        /// </summary>
        public static float? GuideBreathForTest;
        private MeshFilter tutorialLocked, tutorialPulse, tutorialGuideFill, tutorialGlow, tutorialRing;
        /// <summary>
        /// The comma-joined coach ring ids, or an empty string when there is none. A change
        /// rebuilds the fence ring layer.
        /// </summary>
        private string ringKey;
        /// <summary>
        /// A copy of the shared material, so the guide rings can breathe in brightness and opacity
        /// without changing any other layer.
        /// </summary>
        private Material pulseMaterial;
        /// <summary>
        /// Both start at -1, so the first frame with guide hexes always writes the pulse material.
        /// </summary>
        private float pulseScale = -1;
        private float pulseBreath = -1;
        /// <summary>
        /// Stays null when the glow shader cannot be loaded or is not supported. The glow is then
        /// never shown.
        /// </summary>
        private Material glowMaterial;
        private List<string> guideHexes = new List<string>();
        /// <summary>
        /// The step, area and guide hexes the tutorial marks were built for. A null value forces a
        /// rebuild.
        /// </summary>
        private string tutorialKey;
        /// <summary>
        /// The next unscaled time the guide hexes are requested again. Requests are spaced 0.25 s
        /// apart unless the step, area, selection or held state changes first.
        /// </summary>
        private float guideCheckAt;
        private int guideSelection = -1;
        /// <summary>
        /// True while the tutorial step is below its goal step. Only then do the rings breathe and
        /// a glow is built.
        /// </summary>
        private bool guideBreathes;
        private bool guideHeldSeen;

        /// <summary>
        /// The fill of hexes the tutorial shows as locked.
        /// </summary>
        private static readonly Color LockedTint = new Color32(0x8A, 0x86, 0x7C, 0xFF);
        /// <summary>The next step's own colour.</summary>
        public static readonly Color Guide = Directive.Color;

        /// <summary>
        /// Opacity of the guide rings at breath 0; it rises to 1 at breath 1. GuideBrightnessHigh
        /// is their brightness at breath 1, against 1 at breath 0.
        /// </summary>
        [Tune] public static float GuideOpacityLow = 0.80f;
        [Tune] public static float GuideBrightnessHigh = 1.8f;

        /// <summary>
        /// Colour of the selection outline and of its fill.
        /// </summary>
        private static Color Glow => GroundMarks.Glow;

        /// <summary>
        /// Loaded from Resources by AttachTutorial to make glowMaterial.
        /// </summary>
        public const string GlowShader = "Outline/GuideFlame";
        /// <summary>
        /// Alpha of the guide hexes' fill. It is also used as the edge width of the locked hexes.
        /// </summary>
        public const float GuideWash = 0.08f;
        public static readonly Color RingShown = Guide;

        /// <summary>The highlight's own mix — the guide colour lifted toward warm white.</summary>
        [Tune] public static Color RingShineShown = Color.Lerp(Guide, new Color32(0xFF, 0xF4, 0xB0, 0xFF), 0.75f);

        /// <summary>
        /// Fill alpha of the guide hexes when GroundMarks.PreviousColoursForTest is set.
        /// </summary>
        public const float PreviousGuideWash = 0.18f;
        /// <summary>
        /// FlameHeight and BandHeight are wall heights in world units. The two strengths are sent
        /// as _Opacity, and FlameBright is sent as _Bright and also sets the breath period in
        /// seconds.
        /// </summary>
        public const float FlameHeight = 1.5f;
        public const float BandHeight = 0.4f;
        public const float FlameStrength = 0.7f;
        public const float BandStrength = 0.45f;
        public const float FlameBright = 1.6f;
        /// <summary>Each cell's side, walked this many pieces at a time.</summary>
        private const int GlowPieces = 6;
        /// <summary>
        /// Fill and edge colour of the coach ring.
        /// </summary>
        private static readonly Color FenceRingTint = new Color32(0xF2, 0xF4, 0xFF, 0xFF);

        public IReadOnlyCollection<string> CollectHighlighted => collectHexes;
        public IReadOnlyCollection<string> DeleteHighlighted => deleteHexes;
        public IReadOnlyCollection<string> Marked => marked;
        public IReadOnlyCollection<string> SeedMarked => seedMarked;
        /// <summary>
        /// The edge count of the last selection outline, spooled or not.
        /// </summary>
        public int OutlineEdges { get; private set; }

        /// <summary>
        /// Keeps the marks at a steady screen brightness: scale is 0.34 divided by exposure, so an
        /// exposure of 0.68 gives 0.5. With no lighting, or an exposure of 1e-4 or below, it is 1.
        /// Changes under 0.1% of the current scale are skipped so the material is not written every
        /// frame.
        /// </summary>
        private void KeepDisplayBrightness()
        {
            SiteLighting lit = bootstrap != null ? bootstrap.Lighting : null;
            float scale = lit != null && lit.Exposure > 1e-4f ? 0.34f / lit.Exposure : 1;
            if (Mathf.Abs(scale - displayScale) < 1e-3f * displayScale) return;
            displayScale = scale;
            GroundMarks.SetDisplayScale(material, scale, 1f);
        }

        public float DisplayScale => displayScale;

        /// <summary>
        /// Creates the overlay under the world root. The material must exist before any Layer call,
        /// because every layer is made with it. AttachTutorial comes last because its pulse
        /// material copies the shared one.
        /// </summary>
        public static SelectionOverlay Attach(SiteBootstrap bootstrap, SiteController controller)
        {
            GameObject host = new GameObject("Selection overlay");
            SelectionOverlay overlay = host.AddComponent<SelectionOverlay>();
            host.transform.SetParent(bootstrap.WorldRoot, false);
            overlay.bootstrap = bootstrap;
            overlay.controller = controller;
            overlay.onGround = overlay.Point;
            // When GroundMarks.NewMaterial yields null, a material built from the bootstrap's
            // ghost material is used.
            overlay.material = GroundMarks.NewMaterial("Selection overlay")
                ?? GroundMarks.Fallback(bootstrap.ghostMaterial, "Selection overlay");
            GroundMarks.Scaled(overlay.material);
            overlay.fill = overlay.Layer("Selection fill");
            overlay.outline = overlay.Layer("Selection outline");
            overlay.marks = overlay.Layer("Verb red marks");
            overlay.brush = overlay.Layer("Brush cursor");
            overlay.seedMarks = overlay.Layer("Unnamed seed marks");
            overlay.pickedWild = overlay.Layer("Picked wild grass");
            overlay.shownDone = overlay.Layer("Shown job done");
            overlay.seedlingRings = overlay.Layer("Tutorial seedling rings");
            overlay.AttachTutorial();
            return overlay;
        }

        /// <summary>
        /// Outlines picked plants. Resident plants go to the world view as a list of ids and canopy
        /// ids, and hexes whose picked wild plants stand there go to the pickedWild layer. A null
        /// key, meaning nothing is picked, hands the view an empty list and hides the layer.
        /// </summary>
        private void UpdatePlantOutlines()
        {
            // The view's maps are rebuilt when the snapshot turns over, so the world's
            // instance is part of the key.
            JObject atClick = controller.World;
            // RuntimeHelpers.GetHashCode is the reference identity hash, so a new world object
            // with identical content still changes the key.
            int worldKey = atClick == null ? 0 : RuntimeHelpers.GetHashCode(atClick);
            IReadOnlyCollection<string> picks = controller.PlantSelection;
            // Combines the plant selection version, the hex selection version and the world
            // identity.
            string key = picks == null || picks.Count == 0 ? null
                : $"{controller.PlantSelectionVersion}|{controller.SelectionVersion}|{worldKey}";
            if (key == pickedKey) return;
            pickedKey = key;
            var residents = new List<(string plant, IReadOnlyList<string> canopies)>();
            var cells = new List<SiteData.Cell>();
            if (key != null)
            {
                SiteData site = bootstrap.Site;
                bool bySpecies = controller.PlantRowsAreSpecies;
                long now = WorldAnchors.StepTime(atClick);
                // A named pick names its whole hex; a species row names itself wherever it is picked.
                IEnumerable<string> targets = !bySpecies
                    ? (controller.SelectedCell != null ? new[] { controller.SelectedCell.index } : new string[0])
                    : controller.Selection;
                // Ids not in the site's cells are skipped before any world lookup.
                foreach (string hexId in targets)
                {
                    if (!site.CellsByIndex.TryGetValue(hexId, out SiteData.Cell cell)) continue;
                    JToken hex = WorldCells.Hex(atClick, hexId);
                    foreach (JObject atHex in SiteRules.Residents(hex))
                    {
                        // Species rows match on the resident's species, named picks on its id.
                        // Either way the list handed to the view holds resident ids.
                        string id = bySpecies ? (string)atHex["species"] : (string)atHex["id"];
                        if (id == null || !picks.Contains(id)) continue;
                        // Canopy ids are passed only when the resident has a canopyIds array;
                        // otherwise null.
                        residents.Add(((string)atHex["id"], atHex["canopyIds"] is JArray canopies
                            ? canopies.Select(c => (string)c).ToList() : null));
                    }
                    // A hex is outlined only when a wild plant growing there at the world's step
                    // time is among the picks. A resident match alone does not add the hex.
                    if (!GroundCoverSlots.WildPlants(cell, hex, controller.Catalog, now, "hawaii")
                        .Any(wild => picks.Contains(wild.Id)))
                        continue;
                    cells.Add(cell);
                }
            }
            (controller.View as WorldView)?.SetSelectedPlants(residents);
            // One hex can hold both a picked resident and picked wild plants, in which case it
            // counts in both terms.
            PlantOutlines = residents.Count + cells.Count;
            // Wild picks are drawn as hex fills and edges in PickedGreen, with fill alpha 0.28,
            // edge alpha 0.9 and width 0.18.
            Build(pickedWild, cells, PickedGreen, 0.28f, PickedGreen, 0.9f, 0.18f);
        }

        /// <summary>
        /// Every layer shares the overlay's material unless its renderer is given another
        /// afterwards, as the tutorial pulse and glow layers are.
        /// </summary>
        private MeshFilter Layer(string name) => GroundMarks.Layer(transform, name, material);

        /// <summary>
        /// Releases the meshes held by the named layers, the spooled chunks and the job layers,
        /// then the three materials this component created.
        /// </summary>
        private void OnDestroy()
        {
            // Hides the move dim first, so it does not outlast the overlay.
            MoveFocusDim.Hide();
            MeshFilter[] layers = { fill, outline, marks, brush, seedMarks, pickedWild, shownDone,
                tutorialLocked, tutorialPulse, tutorialGuideFill, tutorialGlow, tutorialRing, seedlingRings };
            foreach (MeshFilter layer in layers.Concat(outlineChunks))
                if (layer != null && layer.sharedMesh != null) Destroy(layer.sharedMesh);
            foreach (JobMarks job in jobMarks.Values)
                if (job.Layer != null && job.Layer.sharedMesh != null) Destroy(job.Layer.sharedMesh);
            if (material != null) Destroy(material);
            if (pulseMaterial != null) Destroy(pulseMaterial);
            if (glowMaterial != null) Destroy(glowMaterial);
        }

        /// <summary>
        /// KeepLook runs before UpdateSelection because it can reset selectionVersion.
        /// UpdateMoveFocus runs before the site-active check so the dim and camera can ease back
        /// after the site closes. WarmEdges runs last.
        /// </summary>
        private void Update()
        {
            KeepLook();
            KeepDisplayBrightness();
            UpdateMoveFocus();
            if (controller == null || !controller.SiteActive) return;
            UpdateSelection();
            UpdateMarks();
            UpdateBrush();
            UpdateJobs();
            UpdateShownJob();
            UpdatePlantOutlines();
            UpdateShadeView();
            UpdateTutorial();
            UpdateSeedlingRings();
            WarmEdges();
        }

        /// <summary>
        /// These accessors read or tweak the shared material. MarkFloat returns 0 when there is no
        /// material or no such float.
        /// </summary>
        public string MarkShader => material != null ? material.shader.name : null;
        public Mesh OutlineMesh => outline != null ? outline.sharedMesh : null;
        public float MarkFloat(string name) => material != null && material.HasFloat(name) ? material.GetFloat(name) : 0;
        public void SetMarkFloat(string name, float value) { if (material != null && material.HasFloat(name)) material.SetFloat(name, value); }

        /// <summary>Samples the edges of the site's cells ahead of time, a little per frame.</summary>
        private void WarmEdges()
        {
            // Warming is skipped on mobile, when spooling is off, and while an outline spool or a
            // fill is pending, so it never competes with them for frame time.
            SiteData site = bootstrap.Site;
            if (!SpoolOutline || QualityTier.Mobile || site?.cells == null || pendingEdges != null || fillCells != null) return;
            if (site != warmSite) { warmSite = site; warmCell = 0; }
            if (warmCell >= site.cells.Count) return;
            // Near the cache cap, warming ends for this site by jumping warmCell to the end.
            if (edgePoints.Count >= MaxEdgePoints - 64) { warmCell = site.cells.Count; return; }
            using (PerfMarkers.OutlineWarm.Auto())
            {
                System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                // The clock is checked before each cell. A frame that starts over budget warms
                // nothing, and the cell being warmed always finishes.
                while (warmCell < site.cells.Count && clock.Elapsed.TotalMilliseconds < WarmBudgetMs)
                {
                    SiteData.Cell cell = site.cells[warmCell++];
                    if (cell.boundary == null) continue;
                    HexSelection.Across(site, cell);
                    Vector2 inside = new Vector2(cell.x, cell.z);
                    for (int side = 0; side < cell.boundary.Count; side++)
                    {
                        Vector2 a = new Vector2(cell.boundary[side].x, cell.boundary[side].z);
                        // The last side wraps to the first corner, so a hex with n corners gives n
                        // edges.
                        Vector2 b = new Vector2(cell.boundary[(side + 1) % cell.boundary.Count].x, cell.boundary[(side + 1) % cell.boundary.Count].z);
                        EdgePoints(a, b, inside);
                    }
                }
            }
        }

        /// <summary>The chunk an edge falls in: the first is the outline layer itself, each
        /// later one a whole mesh of its own.</summary>
        private MeshFilter OutlineChunk(int k)
        {
            // Chunk 0 is the outline layer itself. Asking for chunk 3 creates chunk layers 1 to 3
            // if they are missing and returns outlineChunks[2].
            if (k == 0) return outline;
            while (outlineChunks.Count < k) outlineChunks.Add(Layer($"Selection outline {outlineChunks.Count + 1}"));
            return outlineChunks[k - 1];
        }

        /// <summary>Take every chunk down, when there is nothing for it to keep showing.</summary>
        private void ClearOutlineChunks()
        {
            // Destroys the chunk's mesh, detaches it and hides the chunk. The GameObject stays for
            // reuse.
            void Clear(MeshFilter layer)
            {
                if (layer.sharedMesh != null) Destroy(layer.sharedMesh);
                layer.sharedMesh = null;
                layer.gameObject.SetActive(false);
            }
            // The first chunk, the outline layer, is not cleared here; BuildOutline replaces its
            // mesh.
            foreach (MeshFilter chunk in outlineChunks) Clear(chunk);
        }

        /// <summary>Every planting and deleting job in the controller's jobs, with its marks
        /// drawn from the first item still to come.</summary>
        private void UpdateJobs()
        {
            // Draws each Plant or Delete job's hexes from its first item not yet due onward. Each
            // job's mesh is built once and then only its submesh range is moved forward.
            long now = controller.ServerNowMs;
            int seen = ++jobMarksStamp;
            foreach (JobHandle handle in controller.Jobs.Handles)
            {
                // A refused or non-planting, non-deleting job is never marked Seen, so any marks
                // it had are removed below.
                if (handle.Verb != JobVerb.Plant && handle.Verb != JobVerb.Delete) continue;
                if (handle.Refused) continue;
                if (!jobMarks.TryGetValue(handle.Id, out JobMarks job))
                {
                    jobMarks[handle.Id] = job = new JobMarks { Layer = Layer($"{handle.Verb} job highlights") };
                }
                job.Seen = seen;
                // The record is compared by reference, so a new record object rebuilds the whole
                // mesh even when its content is unchanged.
                if (job.Record != handle.Record) BuildJobMarks(job, handle);

                // FirstAfter(now) is the first item not yet due, and ItemStart turns it into an
                // index offset. With ItemStart {0, 36, 72}, 108 indices and FirstAfter 1, indices
                // 36 to 107 are drawn. When every item is past, from equals Indices and nothing is
                // drawn.
                int outlinedFrom = handle.Times.FirstAfter(now);
                int from = outlinedFrom < job.ItemStart.Length ? job.ItemStart[outlinedFrom] : job.Indices;
                // A stalled job draws nothing still to come.
                if (handle.StalledAt(now)) from = job.Indices;
                // The mesh is touched only when the start index moves.
                if (from != job.DrawnFrom)
                {
                    job.DrawnFrom = from;
                    jobHexesStale = true;
                    Mesh drawn = job.Layer.sharedMesh;
                    // The layer is hidden when nothing remains to draw, instead of setting an
                    // empty submesh.
                    job.Layer.gameObject.SetActive(drawn != null && from < job.Indices);
                    // The flags skip validation and the bounds recompute, so the bounds stay those
                    // of the full job mesh.
                    if (drawn != null && from < job.Indices)
                        drawn.SetSubMesh(0, new SubMeshDescriptor(from, job.Indices - from,
                            MeshTopology.Triangles),
                            MeshUpdateFlags.DontValidateIndices
                            | MeshUpdateFlags.DontRecalculateBounds);
                }
            }
            // Collect first, then remove, because removing inside the enumeration would throw.
            jobMarksGone.Clear();
            foreach (var (id, job) in jobMarks) if (job.Seen != seen) jobMarksGone.Add(id);
            foreach (string id in jobMarksGone)
            {
                JobMarks gone = jobMarks[id];
                if (gone.Layer.sharedMesh != null) Destroy(gone.Layer.sharedMesh);
                Destroy(gone.Layer.gameObject);
                jobMarks.Remove(id);
                jobHexesStale = true;
            }
            // Rebuilt at most once per frame, after every job's range is known.
            if (jobHexesStale) RefreshJobHexes(now);
        }

        public int ShownDoneHexes { get; private set; }

        /// <summary>The hexes the shown job has already done, tinted in its verb's colour.</summary>
        private void UpdateShownJob()
        {
            (IReadOnlyCollection<string> hexes, string key) = controller.ShownJobDone();
            // An equal key means the same hexes, so the existing mesh stands.
            if (key == shownDoneKey) return;
            shownDoneKey = key;
            // Counted even when nothing is drawn because no verb is shown.
            ShownDoneHexes = hexes.Count;
            if (shownDone.sharedMesh != null) Destroy(shownDone.sharedMesh);
            shownDone.sharedMesh = null;
            // With no hexes or no shown verb the layer keeps no mesh.
            if (hexes.Count == 0 || !(controller.ShownJobVerb is Verb verb)) return;
            // The tint is the palette colour of the verb's first job verb. The second argument
            // tells the palette whether a tutorial is running.
            Color tone = ActionPalette.Of(SiteController.JobVerbsOf(verb).FirstOrDefault(), controller.Tutorial != null);
            // A faint fill at alpha 0.16 and a stronger edge at alpha 0.35, 0.12 wide.
            Color fillTint = new Color(tone.r, tone.g, tone.b, 0.16f);
            Color edgeTint = new Color(tone.r, tone.g, tone.b, 0.35f);
            markMesh.Clear();
            foreach (string hex in hexes)
                if (bootstrap.Site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell))
                    markMesh.Hex(cell, onGround, fillTint, edgeTint, 0.12f);
            shownDone.sharedMesh = markMesh.Finish(shownDone.name);
        }

        /// <summary>One job's marks, built once and then only shortened — the index where each
        /// item's hexes start, so the draw can begin at the first item still to come.</summary>
        private void BuildJobMarks(JobMarks job, JobHandle handle)
        {
            // DrawnFrom -1 makes UpdateJobs set the submesh straight after this build, since no
            // valid start index equals -1.
            job.Record = handle.Record;
            job.DrawnFrom = -1;
            JobTimes times = handle.Times;
            bool plantJob = handle.Verb == JobVerb.Plant;
            Color fillColor = plantJob
                ? new Color(Previews.JobGreen.r, Previews.JobGreen.g, Previews.JobGreen.b, 0.22f)
                : new Color(Red.r, Red.g, Red.b, 0.30f);
            Color edgeColor = plantJob
                ? new Color(Previews.JobGreen.r, Previews.JobGreen.g, Previews.JobGreen.b, 0.95f)
                : new Color(Red.r, Red.g, Red.b, 0.9f);
            float edgeWidth = plantJob ? 0.35f : 0.3f;
            markMesh.Clear();
            // One entry per item, skipped ones included. A skipped item adds no hexes, so its
            // start equals the next item's start.
            job.ItemStart = new int[times.Count];
            for (int i = 0; i < times.Count; i++)
            {
                // The start index is recorded before the item's hexes are added.
                job.ItemStart[i] = markMesh.IndexCount;
                if (!times.Happens(i) || times.Skipped(i)) continue;
                foreach (string hex in JobSchedule.ItemHexes(handle.Record, i, controller.Site))
                    if (bootstrap.Site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell))
                        markMesh.Hex(cell, onGround, fillColor, edgeColor, edgeWidth);
            }
            // The total index count: drawing from here draws nothing.
            job.Indices = markMesh.IndexCount;
            if (job.Layer.sharedMesh != null) Destroy(job.Layer.sharedMesh);
            job.Layer.sharedMesh = markMesh.Finish(job.Layer.name);
        }

        /// <summary>The hexes the highlight covers this instant — each kind's union of the
        /// hexes its marked jobs still have to come.</summary>
        private void RefreshJobHexes(long now)
        {
            // Walks each marked job from its first item not yet due to its last happening item.
            // Items that are skipped, or that the current stall leaves unpaid, are left out. Jobs
            // without marks, refused ones included, do not count.
            jobHexesStale = false;
            collectHexes.Clear();
            deleteHexes.Clear();
            foreach (JobHandle handle in controller.Jobs.Handles)
            {
                if (!jobMarks.ContainsKey(handle.Id)) continue;
                JobTimes times = handle.Times;
                JobStall stall = handle.StallAt(now);
                for (int i = times.FirstAfter(now); i <= times.LastHappening; i++)
                {
                    if (times.Skipped(i) || stall.Unpays(i)) continue;
                    (handle.Verb == JobVerb.Plant ? collectHexes : deleteHexes)
                        .AddRange(JobSchedule.ItemHexes(handle.Record, i, controller.Site));
                }
            }
        }

        /// <summary>
        /// Works in three phases. A version change rebuilds the outline, either whole or by
        /// starting a spool, and hides the fill. Later frames spool the remaining chunks. Fill
        /// points are then sampled under budget, and the fill mesh is built only once every cell is
        /// sampled.
        /// </summary>
        private void UpdateSelection()
        {
            bool changed = controller.SelectionVersion != selectionVersion;
            if (changed)
            {
                selectionVersion = controller.SelectionVersion;
                using (PerfMarkers.SelectionMesh.Auto())
                {
                    List<string> hexes = controller.Selection.ToList();
                    List<(Vector2 start, Vector2 end, Vector2 inside)> edges = HexSelection.Outline(hexes, bootstrap.Site);
                    OutlineEdges = edges.Count;
                    ClearOutlineChunks();
                    // A selection of 400 edges is built here and now; one of 1300 edges is
                    // spooled, unless spooling is turned off.
                    if (!SpoolOutline || edges.Count <= OutlineChunkEdges)
                    {
                        pendingEdges = null;
                        BuildOutline(outline, edges, Glow, 0.95f, true);
                    }
                    else
                    {
                        pendingEdges = edges;
                        pendingNext = 0;
                        // Building an empty outline destroys the previous mesh and hides the layer
                        // until the first chunk lands in it.
                        BuildOutline(outline, new List<(Vector2, Vector2, Vector2)>(), Glow, 0.95f, true);
                    }
                    // Selected ids missing from the site's cells are dropped from the fill.
                    fillCells = new List<SiteData.Cell>(hexes.Count);
                    foreach (string hex in hexes)
                        if (bootstrap.Site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell)) fillCells.Add(cell);
                    fillNext = 0;
                    if (fill.sharedMesh != null) Destroy(fill.sharedMesh);
                    fill.sharedMesh = null;
                    // The fill stays hidden until all its cells are sampled, so a partial fill is
                    // never shown.
                    fill.gameObject.SetActive(false);
                }
            }

            // Spooling begins on the frame after the change, so that frame pays only for the
            // outline computation.
            if (pendingEdges != null && !changed)
            {
                using (PerfMarkers.SelectionMesh.Auto())
                {
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    int built = 0;
                    // built == 0 guarantees one chunk per frame, so spooling always makes
                    // progress.
                    while (pendingNext < pendingEdges.Count
                        && (built == 0 || clock.Elapsed.TotalMilliseconds < OutlineBudgetMs))
                    {
                        int n = Mathf.Min(OutlineChunkEdges, pendingEdges.Count - pendingNext);
                        List<(Vector2 start, Vector2 end, Vector2 inside)> chunk =
                            pendingEdges.GetRange(pendingNext, n);
                        // Since pendingNext advances in whole chunks, this division gives the
                        // chunk number exactly.
                        int which = pendingNext / OutlineChunkEdges;
                        BuildOutline(OutlineChunk(which), chunk, Glow, 0.95f, true);
                        pendingNext += n;
                        built++;
                    }
                    if (pendingNext >= pendingEdges.Count) pendingEdges = null;
                }
            }

            // On the change frame the fill waits if the outline is spooling. Afterwards the fill
            // and the spool advance side by side.
            if (fillCells == null || changed && pendingEdges != null) return;
            using PerfMarker.Scope timed = PerfMarkers.SelectionMesh.Auto();
            var fillClock = System.Diagnostics.Stopwatch.StartNew();
            // The clock is read only when fillNext is a multiple of 64. Cells 1 to 63 of each
            // batch run unchecked, so a frame can overshoot the budget by up to 63 cells.
            while (fillNext < fillCells.Count && (fillNext % 64 != 0 || fillClock.Elapsed.TotalMilliseconds < FillBudgetMs))
                FillPoints(fillCells[fillNext++]);
            if (fillNext < fillCells.Count) return;
            // The fill alpha comes from Look.Wash and is baked into the vertex colours, which is
            // why a wash change forces a rebuild.
            BuildFill(fill, fillCells, new Color(Glow.r, Glow.g, Glow.b, Look.Wash));
            fillCells = null;
        }

        /// <summary>A hex's polygon points and mean normal, computed once per cell.</summary>
        private FillHex FillPoints(SiteData.Cell cell)
        {
            if (fillPoints.TryGetValue(cell.index, out FillHex hit)) return hit;
            List<SiteData.Point> corners = cell.boundary;
            // Every side walked, a third of a side in each step, on an inner and an outer ring.
            int sides = corners?.Count ?? 0;
            int eachSide = sides * 3;
            Vector3[] points = new Vector3[1 + 2 * eachSide];
            Vector2 unitInside = new Vector2(cell.x, cell.z);
            points[0] = Point(unitInside);
            for (int side = 0; side < sides; side++)
            {
                Vector2 a = new Vector2(corners[side].x, corners[side].z);
                Vector2 b = new Vector2(corners[(side + 1) % sides].x, corners[(side + 1) % sides].z);
                for (int step = 0; step < 3; step++)
                {
                    Vector2 point = Vector2.Lerp(a, b, step / 3f);
                    points[1 + side * 3 + step] = Point(Vector2.Lerp(unitInside, point, 0.5f));
                    points[1 + eachSide + side * 3 + step] = Point(point);
                }
            }
            // Four outer-ring points spread round the cell feed NormalOf. With 18 ring points they
            // are offsets 0, 9, 4 and 13. Fewer than 4 ring points fall back to straight up.
            Vector3 normal = eachSide >= 4
                ? GroundMarks.NormalOf(points[1 + eachSide], points[1 + eachSide + eachSide / 2], points[1 + eachSide + eachSide / 4], points[1 + eachSide + 3 * eachSide / 4])
                : Vector3.up;
            return fillPoints[cell.index] = new FillHex(points, normal);
        }

        /// <summary>
        /// Builds the fill mesh by sizing the arrays exactly from each cell's ring count: 1 +
        /// 2*ring vertices and 9*ring indices per cell. A six-sided cell takes 37 vertices and 162
        /// indices.
        /// </summary>
        private void BuildFill(MeshFilter layer, List<SiteData.Cell> cells, Color color)
        {
            if (layer.sharedMesh != null) Destroy(layer.sharedMesh);
            layer.sharedMesh = null;
            layer.gameObject.SetActive(cells.Count > 0);
            if (cells.Count == 0) return;
            int vertexCount = 0, triangleCount = 0;
            foreach (SiteData.Cell cell in cells)
            {
                int ring = FillPoints(cell).Ring;
                vertexCount += 1 + 2 * ring;
                triangleCount += ring * 9;
            }
            Vector3[] vertices = new Vector3[vertexCount];
            Color[] colors = new Color[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uv0 = new Vector2[vertexCount];
            int[] indices = new int[triangleCount];
            // Every fill vertex gets this same uv0, and uv1 is all zeros.
            Vector2 interior = new Vector2(10f, 0f);
            int v = 0, t = 0;
            foreach (SiteData.Cell cell in cells)
            {
                FillHex hex = FillPoints(cell);
                int ring = hex.Ring;
                int start = v;
                for (int i = 0; i < hex.Points.Length; i++)
                {
                    vertices[v] = hex.Points[i];
                    colors[v] = color;
                    normals[v] = hex.Normal;
                    uv0[v] = interior;
                    v++;
                }
                int innerStart = start + 1, outerStart = start + 1 + ring;
                // Each ring step adds three triangles: one fanning from the centre to the inner
                // ring, and two joining the inner and outer rings.
                for (int i = 0; i < ring; i++)
                {
                    // The last step wraps to the ring's first point, which closes the hex.
                    int next = (i + 1) % ring;
                    indices[t++] = start;
                    indices[t++] = innerStart + next;
                    indices[t++] = innerStart + i;
                    indices[t++] = innerStart + i;
                    indices[t++] = innerStart + next;
                    indices[t++] = outerStart + i;
                    indices[t++] = outerStart + i;
                    indices[t++] = innerStart + next;
                    indices[t++] = outerStart + next;
                }
            }
            // 16-bit indices can address only 65536 vertices, so larger meshes switch to 32-bit.
            Mesh mesh = new Mesh { name = layer.name, indexFormat = vertexCount > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv0);
            mesh.SetUVs(1, new Vector2[vertexCount]);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            layer.sharedMesh = mesh;
        }

        /// <summary>
        /// Marks the pointed verb's plan in red. Select, Move and GatherTraining never get a plan.
        /// The key holds the verb, slot, selection version, blocked hexes and target count, so the
        /// plan is drawn again only when one of these changes.
        /// </summary>
        private void UpdateMarks()
        {
            Verb? verb = null; int index = -1;
            if (controller.PointedVerb.HasValue) { verb = controller.PointedVerb.Value; index = controller.PointedSlot; }
            VerbPlan intended = verb.HasValue && !(verb is Verb.Brush or Verb.Move or Verb.Follow) ? controller.PlanVerb(verb.Value, index) : null;
            string key = intended == null ? null : $"{verb}|{index}|{controller.SelectionVersion}|{string.Join(",", intended.Blocked.Keys)}|{intended.Targets.Count}";
            if (key == marksKey) return;
            marksKey = key;
            marked.Clear();
            // Delete marks its own targets in red; every other verb marks its blocked hexes
            // instead.
            if (intended != null) marked.AddRange(verb == Verb.Delete ? intended.Targets.Select(c => c.index) : intended.Blocked.Keys);
            // Every marked id must be in CellsByIndex, since the indexer is used directly here.
            Build(marks, marked.Select(id => bootstrap.Site.CellsByIndex[id]).ToList(), Red, 0.34f, Red, 0.85f, 0.3f);

            // Seed marks apply only to Plant. Every other verb passes null, which clears them.
            UpdateSeedMarks(verb == Verb.Plant ? intended : null);
        }

        /// <summary>Green marks on the hexes a planting of an unnamed seed targets.</summary>
        private void UpdateSeedMarks(VerbPlan plan)
        {
            // Shown only for a Plant plan with a species and at least one target, when
            // TutorialNames.Unnamed reports that species as unnamed.
            bool shown = plan != null && plan.Species != null && plan.Targets.Count > 0
                && TutorialNames.Unnamed(bootstrap.Site, controller.World, plan.Species);
            // The plan is compared by reference, so a newly planned VerbPlan always rebuilds the
            // marks.
            if (plan == seedMarksPlan && shown == seedMarksShown) return;
            seedMarksPlan = plan;
            seedMarksShown = shown;
            seedMarked.Clear();
            if (shown) seedMarked.AddRange(plan.Targets.Select(c => c.index));
            // Null cells hide the layer.
            Build(seedMarks, shown ? plan.Targets : null, Green, 0.3f, Green, 0.9f, 0.22f);
        }

        private void UpdateBrush()
        {
            // An active verb brush uses its own size. Otherwise the general brush size applies.
            int radius = controller.ActiveBrush.HasValue ? controller.VerbBrushSize : controller.BrushSize;
            // The cursor shows only in brush-select mode, or with an active verb brush of radius
            // above 0, and only over a hovered cell.
            SiteData.Cell center = controller.BrushSelect || (controller.ActiveBrush.HasValue && radius > 0) ? controller.HoveredCell : null;
            // Unchanged when the centre is the same and either there is none or the radius
            // matches.
            if (center == brushCenter && (center == null || radius == brushSize)) return;
            brushCenter = center;
            brushSize = radius;
            // Null cells and zero alphas hide the layer.
            if (center == null) { Build(brush, null, Green, 0, Green, 0, 0); return; }
            // Cells outside the field are dropped before the outline is traced, so the cursor hugs
            // the field's edge.
            IEnumerable<SiteData.Cell> inBrush = HexSelection.Brush(center, radius, bootstrap.Site)
                .Where(c => !bootstrap.Site.OutsideField(c));
            BuildOutline(brush, HexSelection.Outline(inBrush.Select(c => c.index).ToList(), bootstrap.Site), Green, 0.9f, true);
        }

        /// <summary>
        /// Draws each cell as a filled hex with an edge through the shared MarkMesh. The layer is
        /// hidden when there are no cells or both alphas are 0, and the old mesh is always
        /// destroyed first.
        /// </summary>
        private void Build(MeshFilter layer, IReadOnlyList<SiteData.Cell> cells, Color fillColor, float fillAlpha, Color edgeColor, float edgeAlpha, float edgeWidth)
        {
            if (layer.sharedMesh != null) Destroy(layer.sharedMesh);
            layer.sharedMesh = null;
            bool any = cells != null && cells.Count > 0 && (fillAlpha > 0 || edgeAlpha > 0);
            layer.gameObject.SetActive(any);
            if (!any) return;
            markMesh.Clear();
            Color fillTint = new Color(fillColor.r, fillColor.g, fillColor.b, fillAlpha);
            Color edgeTint = new Color(edgeColor.r, edgeColor.g, edgeColor.b, edgeAlpha);
            foreach (SiteData.Cell cell in cells) markMesh.Hex(cell, onGround, fillTint, edgeTint, edgeWidth);
            layer.sharedMesh = markMesh.Finish(layer.name);
        }

        private void BuildOutline(MeshFilter layer, List<(Vector2 start, Vector2 end, Vector2 inside)> edges, Color color, float alpha, bool glow, Color? sheen = null)
        {
            if (layer.sharedMesh != null) Destroy(layer.sharedMesh);
            layer.sharedMesh = null;
            layer.gameObject.SetActive(edges.Count > 0);
            if (edges.Count == 0) return;
            // The alpha replaces the colour's own alpha.
            layer.sharedMesh = BandMesh(layer.name, edges, new Color(color.r, color.g, color.b, alpha), glow, sheen);
        }

        /// <summary>An edge's ground samples, cached: 5 points along the edge at each of four
        /// offsets across it, and the inward direction in the last slot.</summary>
        private Vector3[] EdgePoints(Vector2 a, Vector2 b, Vector2 inside)
        {
            // Cached per ordered edge, so WarmEdges can pay for ground sampling ahead of
            // selection. Slot 20 holds the direction handed to BandMesh as uv1.
            if (edgePoints.TryGetValue((a, b), out Vector3[] hit)) return hit;
            Vector2 direction = (b - a).normalized;
            Vector2 outward = new Vector2(-direction.y, direction.x);
            // After this flip the perpendicular points toward the inside point. The 0.6 and 0.45
            // rows therefore lie inside the cell, and the 0.15 row lies just beyond the edge.
            if (Vector2.Dot(inside - (a + b) / 2, outward) < 0) outward = -outward;
            hit = new Vector3[21];
            for (int i = 0; i <= 4; i++)
            {
                Vector2 point = Vector2.Lerp(a, b, i / 4f);
                hit[i] = Point(point - outward * 0.15f);
                hit[5 + i] = Point(point);
                hit[10 + i] = Point(point + outward * 0.6f);
                hit[15 + i] = Point(point + outward * 0.45f);
            }
            Vector2 beyond = GroundMarks.InwardOf(outward);
            // The y of slot 20 is 0; only its x and z are read back.
            hit[20] = new Vector3(beyond.x, 0, beyond.y);
            // The cache is dropped whole when full, so every later edge is sampled again.
            if (edgePoints.Count >= MaxEdgePoints) edgePoints.Clear();
            return edgePoints[(a, b)] = hit;
        }

        /// <summary>
        /// Splits each edge into four quads between its five samples. A plain quad joins the edge
        /// row to the 0.45 row: 4 vertices, 6 indices. A glowing quad joins the edge row to the 0.6
        /// row and adds a skirt to the row beyond the edge: 6 vertices, 12 indices. That makes 16
        /// or 24 vertices per edge.
        /// </summary>
        private Mesh BandMesh(string name, List<(Vector2 start, Vector2 end, Vector2 inside)> edges, Color tint, bool glow, Color? sheen = null)
        {
            int pieces = glow ? GlowPieces : 4;
            int vertexCount = edges.Count * 4 * pieces;
            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uv0 = new Vector2[vertexCount];
            Vector2[] uv1 = new Vector2[vertexCount];
            Color[] colors = new Color[vertexCount];
            int[] indices = new int[edges.Count * 4 * (glow ? 12 : 6)];
            // uv0.y flags glowing bands for the shader. uv0.x runs across the band.
            float glowing = glow ? 1f : 0f;
            int v = 0, t = 0;
            foreach ((Vector2 start, Vector2 end, Vector2 inside) in edges)
            {
                Vector3[] pointsOf = EdgePoints(start, end, inside);
                // Only glowing bands carry the edge's inward direction in uv1.
                Vector2 inward = glow ? new Vector2(pointsOf[20].x, pointsOf[20].z) : Vector2.zero;
                for (int i = 0; i < 4; i++)
                {
                    int quad = v;
                    int glowPoint = glow ? 10 : 15;
                    // One normal per quad, taken from the quad's four corners.
                    Vector3 normal = GroundMarks.NormalOf(pointsOf[5 + i], pointsOf[glowPoint + i + 1], pointsOf[5 + i + 1], pointsOf[glowPoint + i]);
                    void Add(int index, float across)
                    {
                        vertices[v] = pointsOf[index];
                        normals[v] = normal;
                        uv0[v] = new Vector2(across, glowing);
                        uv1[v] = inward;
                        // Each row starts at a multiple of 5, so index % 5 is the sample's place
                        // along the edge. Place 2 takes the full sheen, and places 0 and 4 keep
                        // the plain tint.
                        int offset = index % 5;
                        // Five samples along the edge: the sheen is strongest in its middle.
                        colors[v] = sheen == null ? tint
                            : new Color(
                                Mathf.Lerp(tint.r, ((Color)sheen).r, 1f - Mathf.Abs(offset - 2) / 2f),
                                Mathf.Lerp(tint.g, ((Color)sheen).g, 1f - Mathf.Abs(offset - 2) / 2f),
                                Mathf.Lerp(tint.b, ((Color)sheen).b, 1f - Mathf.Abs(offset - 2) / 2f),
                                tint.a);
                        v++;
                    }
                    Add(5 + i, 0);
                    Add(5 + i + 1, 0);
                    Add(glowPoint + i, glow ? 0.6f : OutlineWidth);
                    Add(glowPoint + i + 1, glow ? 0.6f : OutlineWidth);
                    // Two triangles across the quad, from its edge-row pair to its far-row pair.
                    indices[t++] = quad; indices[t++] = quad + 1; indices[t++] = quad + 2;
                    indices[t++] = quad + 2; indices[t++] = quad + 1; indices[t++] = quad + 3;
                    if (glow)
                    {
                        // The skirt pair beyond the edge gets an across value of -0.15. It joins
                        // the quad's edge-row pair in two more triangles.
                        Add(i, -0.15f); Add(i + 1, -0.15f);
                        indices[t++] = quad + 4; indices[t++] = quad + 5; indices[t++] = quad;
                        indices[t++] = quad; indices[t++] = quad + 5; indices[t++] = quad + 1;
                    }
                }
            }
            Mesh mesh = new Mesh { name = name };
            mesh.indexFormat = vertexCount > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uv0);
            mesh.SetUVs(1, uv1);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Turns a site position into a Unity point at the terrain height there.
        /// </summary>
        private Vector3 Point(Vector2 p)
        {
            return SiteFrame.ToUnity(p.x, bootstrap.GroundY(p.x, p.y), p.y);
        }

        /// <summary>The desktop rendering of the selection marks, read from the tuned values.</summary>
        public static MarkLook DesktopLook => new MarkLook(
            DesktopLine, DesktopInner, DesktopHidden, DesktopLinePoints, DesktopWash);

        /// <summary>Adopt a given look, or none.</summary>
        public void ForceLook(MarkLook? look) { forcedLook = look; lookWidth = -1; KeepLook(); }

        /// <summary>
        /// Acts only when the screen size or the simulated layout profile changes. A change of wash
        /// forces the selection fill to rebuild, since the wash is baked into its vertex colours.
        /// </summary>
        private void KeepLook()
        {
            var simulated = InterfaceLayout.Simulated;
            string profile = simulated?.Name;
            if (Screen.width == lookWidth && Screen.height == lookHeight && profile == lookProfile) return;
            lookWidth = Screen.width; lookHeight = Screen.height; lookProfile = profile;
            var look = forcedLook ?? (InterfaceLayout.PhoneOrTablet ? TouchLook : DesktopLook);
            bool washChanged = look.Wash != Look.Wash;
            Look = look;
            if (washChanged) selectionVersion = -1;
            if (material == null) return;
            SetMarkFloat("_LineWeight", look.Line);
            SetMarkFloat("_Inner", look.Inner);
            SetMarkFloat("_Hidden", look.Hidden);
            // A simulated profile other than the launch one supplies its own scale; otherwise the
            // live interface scale is used.
            float scale = simulated.HasValue && simulated.Value.Name != InterfaceLayout.LaunchProfile?.Name
                ? simulated.Value.Scale : InterfaceLayout.Scale();
            // LinePoints of 0 gives a fixed 0.8. Otherwise it is multiplied by the scale, floored
            // at 1: the touch look's 1.5 at scale 2 gives 3.
            SetMarkFloat("_LinePixels", look.LinePoints > 0 ? look.LinePoints * Mathf.Max(1, scale) : 0.8f);
        }

        /// <summary>The moving plant's hex this frame, null once the move has closed.</summary>
        public SiteData.Cell MoveFocusCell => focusCell;
        /// <summary>Where the camera was before the zoom, while the move is open.</summary>
        public CameraView? MoveFocusBack => focusBack;

        /// <summary>
        /// Enters or leaves the focus when the moving cell changes. It then eases focusAmount
        /// toward 1 while a move is open, or toward 0 after, and draws the dim with a smoothstep of
        /// that amount.
        /// </summary>
        private void UpdateMoveFocus()
        {
            SiteData.Cell cell = controller != null && controller.SiteActive ? controller.MovingCell : null;
            if (cell != focusCell)
            {
                if (cell != null) EnterMoveFocus(cell);
                else LeaveMoveFocus();
                focusCell = cell;
            }
            if (focusCell == null && focusAmount <= 0)
            {
                // The camera is back at rest, so a later move is a fresh one.
                focusReturning = null;
                return;
            }
            focusAmount = Mathf.MoveTowards(focusAmount, focusCell != null ? 1f : 0f,
                Time.unscaledDeltaTime / FocusSeconds);
            // Once fully eased out the dim is hidden, and nothing else is done this frame.
            if (focusAmount <= 0) { MoveFocusDim.Hide(); return; }
            if (focusCell != null)
            {
                string id = controller.MovingPlantId;
                // The plant's extent is refreshed each frame while it can be found. Otherwise the
                // last value stays, reset to default on entry.
                if (id != null && controller.View != null
                    && controller.View.PlantExtent(id, null, out Vector3 foot, out float _, out float radius))
                    focusTree = new Vector4(foot.x, foot.y, foot.z, radius);
            }
            MoveFocusDim.Show(focusBoundary, focusMiddle, focusTree, Mathf.SmoothStep(0, 1, focusAmount));
        }

        /// <summary>
        /// Hides the dim and drops the easing to 0, so re-enabling does not show a stale dim.
        /// </summary>
        private void OnDisable()
        {
            MoveFocusDim.Hide();
            focusAmount = 0;
        }

        /// <summary>
        /// Records the hex's ground outline and centre for the dim, then glides the camera to frame
        /// the hex and the plant on it.
        /// </summary>
        private void EnterMoveFocus(SiteData.Cell cell)
        {
            focusBoundary.Clear();
            focusPoints.Clear();
            focusTree = default;
            foreach (SiteData.Point point in cell.boundary)
            {
                Vector3 world = SiteFrame.ToUnity(point, bootstrap.GroundY(point.x, point.z));
                focusBoundary.Add(new Vector2(world.x, world.z));
                focusPoints.Add(world);
            }
            Vector3 middle = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z);
            focusMiddle = new Vector2(middle.x, middle.z);
            // Without a camera controller, or with fewer than three corners, the dim still shows
            // but the camera does not move.
            if (bootstrap.CameraController == null || focusPoints.Count < 3) return;

            // The whole hex framed, and the tree on top of it.
            float width = Vector3.Distance(focusPoints[0], middle) * 2;
            string id = controller.MovingPlantId;
            float height = id != null && controller.View != null
                && controller.View.PlantExtent(id, null, out Vector3 _, out float tall, out float _)
                ? tall : 0;
            // The framed top point is capped at the hex's width: with width 4 and a plant 10 tall,
            // the point sits 4 above the middle.
            focusPoints.Add(middle + Vector3.up * Mathf.Min(height, width));
            // While the camera is still guiding back from a previous move, that move's
            // starting pose is kept as the way back.
            focusBack = focusReturning is CameraView returning && bootstrap.CameraController.Guiding
                ? returning
                : new CameraView(bootstrap.CameraController.Target,
                    bootstrap.CameraController.Distance, bootstrap.CameraController.Pitch, bootstrap.CameraController.Yaw);
            focusReturning = null;
            float pitch = Mathf.Max(bootstrap.CameraController.Pitch, FocusPitch);
            // FitView places the framed points inside the free viewport rect, which is narrower on
            // touch layouts.
            CameraView pose = bootstrap.CameraController.FitView(middle, pitch,
                bootstrap.CameraController.Yaw, focusPoints,
                controller.TouchLayout ? FocusFreeTouch : FocusFree);
            bootstrap.CameraController.GuideTo(pose.Target, pose.Distance, pitch,
                bootstrap.CameraController.Yaw, FocusSeconds);
        }

        /// <summary>
        /// Glides back to the saved pose only while the site is still active, and keeps that pose
        /// as focusReturning until the glide is done.
        /// </summary>
        private void LeaveMoveFocus()
        {
            focusReturning = null;
            if (focusBack is CameraView back && controller != null && controller.SiteActive
                && bootstrap.CameraController != null)
            {
                bootstrap.CameraController.GuideTo(back.Target, back.Distance, back.Pitch, back.Yaw, FocusSeconds);
                focusReturning = back;
            }
            focusBack = null;
        }

        /// <summary>Who has a ring now, in the order they were found.</summary>
        public IReadOnlyList<string> SeedlingRingHexes => seedlingOrder;

        /// <summary>Where a ring sits.</summary>
        public Vector2? SeedlingRingSpot(string hex)
        {
            // A linear search. The ring lists stay small.
            int at = seedlingOrder.IndexOf(hex);
            return at < 0 ? (Vector2?)null : seedlingSpot[at];
        }

        /// <summary>The current opacity of a ring's circle.</summary>
        public float SeedlingRingStrength(string hex)
        {
            int at = seedlingOrder.IndexOf(hex);
            return at < 0 ? 0 : seedlingStrength[at];
        }

        /// <summary>The seedling rings, easing in and back out — all in one mesh.</summary>
        private void UpdateSeedlingRings()
        {
            // Without a tutorial, all rings are dropped at once with no fade.
            Tutorial tutorial = controller.Tutorial;
            float now = Time.unscaledTime;
            if (tutorial == null)
            {
                if (seedlingOrder.Count == 0) return;
                seedlingOrder.Clear();
                seedlingSpot.Clear();
                seedlingStrength.Clear();
                seedlingYoung.Clear();
                seedlingSettled = true;
                BuildSeedlingRings();
                return;
            }
            if (now >= seedlingCheckAt)
            {
                // Polls a few times a second. Between polls only the easing runs.
                seedlingCheckAt = now + 0.25f;
                TutorialGuide.YoungSeedlings(tutorial, controller.World, bootstrap.Site, seedlingYoung);
                bool grew = false;
                foreach (KeyValuePair<string, Vector2> seen in seedlingYoung)
                {
                    string id = seen.Key;
                    Vector2 spot = seen.Value;
                    int at = seedlingOrder.IndexOf(id);
                    if (at < 0)
                    {
                        // A seedling coming into a ring starts from nothing and eases up.
                        seedlingOrder.Add(id);
                        seedlingSpot.Add(spot);
                        seedlingStrength.Add(0);
                        grew = true;
                    }
                    else if ((seedlingSpot[at] - spot).sqrMagnitude > 0.01f)
                    {
                        seedlingSpot[at] = spot;
                        grew = true;
                    }
                }
                if (grew) BuildSeedlingRings();
                // Every poll reopens the easing, so leavers start fading even when no ring was
                // added.
                seedlingSettled = false;
            }
            if (seedlingSettled) return;

            // At 60 frames a second, a step is 1/60 divided by 0.8, about 0.021, so a full fade
            // takes about 48 frames.
            float step = Time.unscaledDeltaTime / SeedlingFadeSeconds;
            bool moved = false, hasFaded = false, settled = true;
            for (int i = 0; i < seedlingOrder.Count; i++)
            {
                // A ring stays while its seedling does, and fades once it has gone.
                float target = seedlingYoung.ContainsKey(seedlingOrder[i]) ? 1 : 0;
                float from = seedlingStrength[i];
                float next = Mathf.MoveTowards(from, target, step);
                if (next != from) { seedlingStrength[i] = next; moved = true; }
                if (next != target) settled = false;
                else if (target == 0) hasFaded = true;
            }
            seedlingSettled = settled;
            if (hasFaded)
            {
                // Walks backwards, so RemoveAt never shifts an index still to be visited.
                for (int i = seedlingOrder.Count - 1; i >= 0; i--)
                {
                    if (seedlingStrength[i] > 0) continue;
                    // A ring whose seedling came back keeps its place even at 0 strength.
                    if (seedlingYoung.ContainsKey(seedlingOrder[i])) continue;
                    seedlingOrder.RemoveAt(i);
                    seedlingSpot.RemoveAt(i);
                    seedlingStrength.RemoveAt(i);
                }
                // Removing rings changes the vertex count, so the mesh is rebuilt, not just
                // recoloured.
                BuildSeedlingRings();
            }
            else if (moved)
            {
                // Recolouring is the whole per-frame cost: the mesh itself stands.
                ColourSeedlingRings();
            }
        }

        /// <summary>One soft ring per seedling, in one mesh, one material and draw.</summary>
        private void BuildSeedlingRings()
        {
            // Builds one soft ring per spot in one mesh and then colours it from each ring's
            // strength. With no rings the layer is hidden.
            if (seedlingRings.sharedMesh != null) Destroy(seedlingRings.sharedMesh);
            seedlingRings.sharedMesh = null;
            if (seedlingOrder.Count > 0)
            {
                markMesh.Clear();
                // The base colour here is soon replaced, since ColourSeedlingRings writes every
                // vertex colour right after.
                Color ring = GroundMarks.Shown(SeedlingRingShown);
                ring.a = SeedlingRingOpacity;
                foreach (Vector2 spot in seedlingSpot)
                    markMesh.SoftRing(spot, SeedlingRingRadius, SeedlingRingWidth, ring,
                        onGround, SeedlingRingSegments);
                seedlingRings.sharedMesh = markMesh.Finish(seedlingRings.name);
            }
            seedlingRings.gameObject.SetActive(seedlingRings.sharedMesh != null);
            ColourSeedlingRings();
        }

        /// <summary>Each ring's vertex colours, from its easing strength.</summary>
        private void ColourSeedlingRings()
        {
            // Assumes the ring mesh lays out its vertices ring by ring, then by profile band, then
            // SeedlingRingSegments vertices per band. The colours are written only when their
            // count matches the mesh's vertex count.
            Mesh mesh = seedlingRings.sharedMesh;
            if (mesh == null) return;
            seedlingColors.Clear();
            Color ring = GroundMarks.Shown(SeedlingRingShown);
            for (int i = 0; i < seedlingOrder.Count; i++)
                foreach (float role in MarkMesh.SoftRingProfile)
                {
                    // With opacity 0.35, strength 0.5 and a band role of 1, the alpha is 0.175.
                    Color seen = new Color(ring.r, ring.g, ring.b,
                        SeedlingRingOpacity * seedlingStrength[i] * role);
                    for (int k = 0; k < SeedlingRingSegments; k++) seedlingColors.Add(seen);
                }
            if (seedlingColors.Count == mesh.vertexCount) mesh.SetColors(seedlingColors);
        }

        /// <summary>
        /// Asks the vegetation's shade view for passes on the hovered, selected and picked plants
        /// while the shade view is on or a move is held. With neither, and nothing left shown, it
        /// does nothing.
        /// </summary>
        private void UpdateShadeView()
        {
            ShadeView shade = bootstrap.Vegetation?.Shade;
            bool held = ShadeView.On || controller.MoveHeld;
            if (shade == null || (!held && shade.Count == 0)) return;
            float seconds = ShadeView.FrameSeconds;
            shadeClock += seconds;
            // Only a plant that has stayed under the cursor a moment gets a shade pass.
            FocusTarget over = ShadeView.On && controller.HoverThing is FocusTarget t && t.Kind == "plant" ? t : null;
            if (over?.PlantId != shadeHover)
            {
                shadeHover = over?.PlantId;
                shadeHoverSince = shadeClock;
            }
            // The dwell is measured on shadeClock, so a new hover starts its wait from its own
            // first frame.
            FocusTarget dwelled = over != null && shadeClock - shadeHoverSince >= ShadeHoverDwell ? over : null;
            // The world's instance joins the key, not just the version.
            JObject world = controller.World;
            // Targets are wanted only while held, and only when something is hovered long enough,
            // selected or picked.
            bool want = held && (dwelled != null || controller.SelectedResidentId != null || controller.Selection.Count > 0);
            // While a move is held, the last item ticks every 0.1 s of shadeClock, which rebuilds
            // the targets ten times a second so the shade follows the move.
            var state = (dwelled?.PlantId, controller.SelectedResidentId, controller.SelectionVersion,
                controller.PlantSelectionVersion,
                want && world != null ? RuntimeHelpers.GetHashCode(world) : 0,
                want && controller.MoveHeld ? 1 + (int)(shadeClock * 10) : 0);
            if (!state.Equals(shadeState))
            {
                shadeState = state;
                if (want) BuildShadeTargets(dwelled);
                else shadeWanted.Clear();
                // Called after every state change, including when the list is emptied.
                shade.SetWanted(shadeWanted);
            }
            // Stepped on every frame that passes the early return, even when the wanted list has
            // not changed.
            shade.Step(seconds);
        }

        /// <summary>
        /// Collects the hovered plant, the selected resident and, when rows are not species, each
        /// picked plant on the selected hex. ShadeTargets.Build then fills shadeWanted from them
        /// and the selected hexes. A missing site or world empties the list.
        /// </summary>
        private void BuildShadeTargets(FocusTarget hover)
        {
            SiteData site = bootstrap.Site;
            JObject world = controller.World;
            if (site == null || world == null) { shadeWanted.Clear(); return; }
            if (shadeHexRadius < 0) shadeHexRadius = GroundBuilder.HexRadius(site);
            shadePlants.Clear();
            if (hover != null) shadePlants.Add((hover.PlantId, hover.Cell));
            SiteData.Cell selected = controller.SelectedCell;
            if (selected != null && controller.SelectedResidentId != null)
                shadePlants.Add((controller.SelectedResidentId, selected));
            if (selected != null && !controller.PlantRowsAreSpecies)
                foreach (string id in controller.PlantSelection) shadePlants.Add((id, selected));
            IWorldView view = controller.View;
            (float overX, float overZ) = SiteFrame.FromUnity(bootstrap.CameraController != null
                ? bootstrap.CameraController.Target : Vector3.zero);
            // The camera target, in site coordinates, is passed with the selected hexes to
            // ShadeTargets.Hexes.
            ShadeTargets.Build(shadeWanted, shadePlants, ShadeTargets.Hexes(controller.Selection,
                    site.CellsByIndex, new Vector2(overX, overZ)),
                cell => SiteRules.Residents(WorldCells.Hex(world, cell.index)),
                view != null ? view.PlantExtent : NotDrawn,
                bootstrap.GroundY, shadeHexRadius);
        }

        /// <summary>
        /// The extent used when there is no world view. It reports that nothing is drawn, with
        /// zeroed outputs.
        /// </summary>
        private static bool NotDrawn(string id, IReadOnlyList<string> canopyIds,
            out Vector3 foot, out float height, out float radius)
        {
            foot = default; height = radius = 0;
            return false;
        }

        /// <summary>Tests only: the guide ring's own material.</summary>
        public Material GuideRingMaterialForTest => pulseMaterial;

        /// <summary>Tests only: rebuilds the selection and tutorial marks on the next frame.</summary>
        public void RebuildMarksForTest()
        {
            // Both values force their next comparison to fail.
            selectionVersion = -1;
            tutorialKey = null;
        }
        public int TutorialRingHexes { get; private set; }
        public int TutorialLockedHexes { get; private set; }
        public int TutorialPulsingHexes { get; private set; }
        /// <summary>The guide hexes this frame.</summary>
        public IReadOnlyList<string> TutorialGuideHexes => guideHexes;
        /// <summary>
        /// Passed to controller.GuideMarks when the guide hexes are requested.
        /// </summary>
        public TutorialGuide.YardGoal? MarkedGoal { get; set; }
        /// <summary>Whether the player is holding the verb.</summary>
        public bool GuideHeld { get; set; }

        /// <summary>
        /// Creates the tutorial layers. The guide rings get their own copy of the material. When
        /// the glow shader is missing or unsupported, an error is logged and glowMaterial stays
        /// null.
        /// </summary>
        private void AttachTutorial()
        {
            // Locked hexes first, then the guide's fill on top of it, then its rings.
            tutorialLocked = Layer("Tutorial locked hexes");
            tutorialRing = Layer("Tutorial fence ring");
            tutorialGuideFill = Layer("Tutorial guide wash");
            tutorialPulse = Layer("Tutorial guide rings");
            pulseMaterial = new Material(material) { name = "Tutorial guide rings" };
            tutorialPulse.GetComponent<MeshRenderer>().sharedMaterial = pulseMaterial;
            tutorialGlow = Layer("Tutorial guide glow");
            Shader flame = Resources.Load<Shader>(GlowShader);
            if (flame == null || !flame.isSupported)
            {
                Debug.LogError($"Tutorial guide: the shader Resources/{GlowShader} is missing or not supported on this GPU, so the guide hex has no glow.");
                return;
            }
            glowMaterial = new Material(flame) { name = "Tutorial guide glow" };
            glowMaterial.SetColor("_Color", Guide);
            tutorialGlow.GetComponent<MeshRenderer>().sharedMaterial = glowMaterial;
        }

        /// <summary>
        /// Refreshes the guide hexes at most every 0.25 s, or sooner on a step, area, selection or
        /// held change. It rebuilds the coach ring and the locked, guide and glow marks only when
        /// their inputs change, then breathes the guide rings every frame.
        /// </summary>
        private void UpdateTutorial()
        {
            Tutorial tutorial = controller.Tutorial;
            // A new empty list every frame while no tutorial runs.
            if (tutorial == null) guideHexes = new List<string>();
            else if (Time.unscaledTime >= guideCheckAt || tutorialKey == null
                || guideSelection != controller.SelectionVersion || guideHeldSeen != GuideHeld
                || !tutorialKey.StartsWith($"{tutorial.Step}|{tutorial.Area}|", StringComparison.Ordinal))
            {
                guideCheckAt = Time.unscaledTime + 0.25f;
                guideSelection = controller.SelectionVersion; guideHeldSeen = GuideHeld;
                guideHexes = controller.GuideMarks(MarkedGoal, GuideHeld);
            }
            // The controller gets the current guide hexes every frame.
            controller.GuideShown = guideHexes;
            // The coach ring applies only to IsSoldera tutorials, and only while the verb is not
            // held.
            List<string> ring = tutorial != null && tutorial.IsSoldera && !GuideHeld ? controller.CoachRing : null;
            string ringNow = ring == null ? "" : string.Join(",", ring);
            if (ringNow != ringKey)
            {
                ringKey = ringNow;
                // Ids not in the site's cells are dropped.
                List<SiteData.Cell> circle = new List<SiteData.Cell>(
                    (ring ?? new List<string>()).Select(id => bootstrap.Site.CellsByIndex.TryGetValue(id, out SiteData.Cell c) ? c : null)
                    .Where(c => c != null));
                TutorialRingHexes = circle.Count;
                Build(tutorialRing, circle, FenceRingTint, 0.22f, FenceRingTint, 0.85f, 0.1f);
            }
            // The marks rebuild only when their inputs do, not on the animation's frames.
            string key = tutorial == null ? null : $"{tutorial.Step}|{tutorial.Area}|{string.Join(",", guideHexes)}";
            // The key leaves out the held state and the selection, so those change the marks only
            // by changing guideHexes.
            if (key != tutorialKey)
            {
                tutorialKey = key;
                SiteData site = bootstrap.Site;
                // The hexes that may look locked depend on the tutorial kind. LooksLocked then
                // decides each one.
                IEnumerable<string> locked = tutorial == null ? Enumerable.Empty<string>()
                    : tutorial.IsSoldera ? tutorial.Site.ring
                    : tutorial.IsOrchard ? OrchardLockedRing(tutorial, site)
                    : tutorial.Site.yard;
                List<SiteData.Cell> cells = locked.Where(id => tutorial.LooksLocked(id))
                    .Select(id => site.CellsByIndex.TryGetValue(id, out SiteData.Cell c) ? c : null).Where(c => c != null).ToList();
                TutorialLockedHexes = cells.Count;
                // A greyed fill with a faint white edge, whose width reuses GuideWash.
                Build(tutorialLocked, cells, LockedTint, 0.3f, Color.white, 0.22f, GuideWash);
                List<SiteData.Cell> guide = guideHexes.Select(id => site.CellsByIndex.TryGetValue(id, out SiteData.Cell c) ? c : null)
                        .Where(c => c != null).ToList();
                TutorialPulsingHexes = guide.Count;
                // A goal step is breathed; a terminal one is drawn steady.
                guideBreathes = tutorial != null && tutorial.Step < tutorial.GoalStep;
                if (GroundMarks.PreviousColoursForTest)
                {
                    Build(tutorialGuideFill, guide, Guide, PreviousGuideWash, Guide, 0, 0);
                    BuildOutline(tutorialPulse, GuideRings(guide), Guide, 1f, false);
                }
                else
                {
                    Color fill = GroundMarks.Shown(Guide);
                    Build(tutorialGuideFill, guide, fill, GuideWash, fill, 0, 0);
                    BuildOutline(tutorialPulse, GuideRings(guide),
                        GroundMarks.Shown(RingShown), 1f, false, GroundMarks.Shown(RingShineShown));
                }
                BuildGlow(tutorial, guide);
                // Forces the pulse material to be written below, even if the breath has not moved.
                pulseBreath = -1;
            }
            if (TutorialPulsingHexes == 0) return;
            // The glow's display scale is kept current while it is shown.
            if (glowMaterial != null && tutorialGlow.gameObject.activeSelf) glowMaterial.SetFloat("_Display", displayScale);
            // Breath follows a sine between 0 and 1 with a period of FlameBright seconds, so 1.6 s
            // for a full cycle. A steady guide stays at 1.
            float mixBreath = GuideBreathForTest
                ?? (guideBreathes
                    ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / FlameBright)
                    : 1);
            // Small breath changes are skipped unless the display scale moved.
            if (Mathf.Abs(mixBreath - pulseBreath) < 0.004f && Mathf.Approximately(pulseScale, displayScale)) return;
            pulseBreath = mixBreath; pulseScale = displayScale;
            // At breath 0.5 the brightness is 1.4 and the opacity 0.9, with the tuned defaults.
            GroundMarks.SetDisplayScale(pulseMaterial, displayScale,
                Mathf.Lerp(1f, GuideBrightnessHigh, mixBreath));
            pulseMaterial.SetFloat("_Opacity", Mathf.Lerp(GuideOpacityLow, 1f, mixBreath));
        }

        /// <summary>
        /// The flame is used only when the game is launched with this argument.
        /// </summary>
        public static bool GuideFlameOn => LaunchArguments.Has("-guideFlame");
        /// <summary>
        /// "flame", "band", or null when no glow is shown.
        /// </summary>
        public string TutorialGuideGlow { get; private set; }
        public bool GuideGlowDrawnForTest
        {
            get => tutorialGlow != null && tutorialGlow.GetComponent<MeshRenderer>().enabled;
            set { if (tutorialGlow != null) tutorialGlow.GetComponent<MeshRenderer>().enabled = value; }
        }

        /// <summary>One lit wall over the guide hexes; it breathes with them.</summary>
        private void BuildGlow(Tutorial tutorial, List<SiteData.Cell> guide)
        {
            // Replaces the glow mesh. A flame is chosen only for a single guide hex on the
            // backyard start hex, below step 6, with the launch flag set. Any other breathing
            // guide gets a band, and a steady or empty guide gets none.
            if (tutorialGlow.sharedMesh != null) Destroy(tutorialGlow.sharedMesh);
            tutorialGlow.sharedMesh = null;
            bool flame = GuideFlameOn && tutorial != null && tutorial.IsBackyard
                && tutorial.Step < 6 && guide.Count == 1 && guide[0].index == tutorial.Site.startHex;
            float height = flame ? FlameHeight : BandHeight;
            TutorialGuideGlow = glowMaterial == null || guide.Count == 0 || !guideBreathes ? null
                : flame ? "flame" : "band";
            tutorialGlow.gameObject.SetActive(TutorialGuideGlow != null);
            if (TutorialGuideGlow == null) return;
            glowMaterial.SetFloat("_Flame", flame ? 1 : 0);
            glowMaterial.SetFloat("_Opacity", flame ? FlameStrength : BandStrength);
            glowMaterial.SetFloat("_Bright", flame ? FlameBright : 1f);
            glowMaterial.SetFloat("_Display", displayScale);
            tutorialGlow.sharedMesh = GlowMesh(guide, height);
        }

        /// <summary>Lit walls along each guide hex's sides: a band, or a flame.</summary>
        private Mesh GlowMesh(List<SiteData.Cell> cells, float height)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            foreach (SiteData.Cell cell in cells)
            {
                if (cell.boundary == null || cell.boundary.Count < 3) continue;
                int sides = cell.boundary.Count;
                Vector2[] ring = new Vector2[sides + 1];
                for (int i = 0; i <= sides; i++) ring[i] = new Vector2(cell.boundary[i % sides].x, cell.boundary[i % sides].z);
                float[] travelled = new float[sides + 1];
                for (int i = 0; i < sides; i++) travelled[i + 1] = travelled[i] + Vector2.Distance(ring[i], ring[i + 1]);
                float perimeter = travelled[sides];
                // A degenerate cell with zero perimeter is skipped, avoiding a division by zero.
                if (perimeter <= 0) continue;
                int first = vertices.Count;
                for (int step = 0; step <= sides * GlowPieces; step++)
                {
                    // The final step clamps to the last side with fraction 1, which lands back on
                    // the first corner and closes the wall.
                    int side = Mathf.Min(step / GlowPieces, sides - 1);
                    float fraction = (step - side * GlowPieces) / (float)GlowPieces;
                    float along = (travelled[side] + fraction * (travelled[side + 1] - travelled[side])) / perimeter;
                    Vector3 foot = Point(Vector2.Lerp(ring[side], ring[side + 1], fraction));
                    vertices.Add(foot);
                    uvs.Add(new Vector2(along, 0f));
                    vertices.Add(foot + Vector3.up * height);
                    uvs.Add(new Vector2(along, 1f));
                    if (step == 0) continue;
                    // Each column after the first joins the previous column in two triangles.
                    int a = first + 2 * step;
                    triangles.AddRange(new[] { a - 2, a, a - 1, a - 1, a, a + 1 });
                }
            }
            Mesh mesh = new Mesh { name = "Tutorial guide glow" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>The guide's dashed inset rings.</summary>
        /// <returns>(endpoint a, endpoint b, the hex's middle)</returns>
        private static List<(Vector2 a, Vector2 b, Vector2 inside)> GuideRings(List<SiteData.Cell> cells)
        {
            // Two insets, each side cut into three dashes.
            float[] steps = { 0.88f, 0.74f };
            (float start, float end)[] segments = { (0f, 0.26f), (0.37f, 0.63f), (0.74f, 1f) };
            // Draws each side at two insets, each cut into three dashes with gaps of 0.11 of a
            // side between them. A six-sided hex gives 36 short edges.
            List<(Vector2 a, Vector2 b, Vector2 inside)> lines = new List<(Vector2, Vector2, Vector2)>();
            foreach (SiteData.Cell cell in cells)
            {
                if (cell.boundary == null) continue;
                Vector2 middle = new Vector2(cell.x, cell.z);
                int sides = cell.boundary.Count;
                foreach (float step in steps)
                for (int side = 0; side < sides; side++)
                {
                    // The corners are pulled toward the middle: 0.88 leaves them 88% of the way
                    // out.
                    Vector2 a = middle + (new Vector2(cell.boundary[side].x, cell.boundary[side].z) - middle) * step;
                    Vector2 b = middle + (new Vector2(cell.boundary[(side + 1) % sides].x, cell.boundary[(side + 1) % sides].z) - middle) * step;
                    foreach ((float start, float end) in segments)
                        lines.Add((Vector2.Lerp(a, b, start), Vector2.Lerp(a, b, end), middle));
                }
            }
            return lines;
        }

        /// <summary>The hexes bordering the orchard's area, each once.</summary>
        private static IEnumerable<string> OrchardLockedRing(Tutorial tutorial, SiteData site)
        {
            // Yields each neighbour of an area cell that lies outside the area and exists in the
            // site, once each. Without site cells or a tutorial area it yields nothing.
            if (site?.CellsByIndex == null || tutorial?.Site?.area == null) yield break;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in tutorial.Site.area)
                if (site.CellsByIndex.TryGetValue(id, out SiteData.Cell cell) && cell.neighbors != null)
                    foreach (string near in cell.neighbors)
                        if (!tutorial.Site.AreaSet.Contains(near) && site.CellsByIndex.ContainsKey(near) && seen.Add(near))
                            yield return near;
        }

        /// <summary>
        /// One job's highlight layer and the record it was built from.
        /// </summary>
        private sealed class JobMarks
        {
            public MeshFilter Layer;
            public JObject Record;
            /// <summary>
            /// The first index of each item's hexes in the job mesh, one entry per item.
            /// </summary>
            public int[] ItemStart;
            /// <summary>
            /// The job mesh's total index count.
            /// </summary>
            public int Indices;
            /// <summary>
            /// The UpdateJobs stamp of the last frame the job was present.
            /// </summary>
            public int Seen;
            /// <summary>
            /// The first index now drawn. -1 until UpdateJobs first sets it.
            /// </summary>
            public int DrawnFrom = -1;
        }

        /// <summary>
        /// A cell's cached fill points (centre, inner ring, outer ring) and its shared normal.
        /// </summary>
        private readonly struct FillHex
        {
            public readonly Vector3[] Points;
            public readonly Vector3 Normal;

            public FillHex(Vector3[] points, Vector3 normal)
            {
                Points = points;
                Normal = normal;
            }

            /// <summary>
            /// Points per ring: 37 points give 18.
            /// </summary>
            public int Ring => (Points.Length - 1) / 2;
        }

        /// <summary>One rendering of the selection marks.</summary>
        public readonly struct MarkLook
        {
            /// <summary>
            /// Line, Inner, Hidden and LinePoints become the shader floats _LineWeight, _Inner,
            /// _Hidden and _LinePixels. Wash is the selection fill's alpha.
            /// </summary>
            public readonly float Line, Inner, Hidden, LinePoints, Wash;
            public MarkLook(float line, float inner, float hidden, float linePoints, float wash)
            { Line = line; Inner = inner; Hidden = hidden; LinePoints = linePoints; Wash = wash; }
            public bool Same(MarkLook other) => Line == other.Line && Inner == other.Inner
                && Hidden == other.Hidden && LinePoints == other.LinePoints && Wash == other.Wash;
        }
    }
}
