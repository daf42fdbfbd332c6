/*
 * Turns one plant record into drawn copies and then eases those copies toward the record's state.
 * Apply reads a record, pushes colours, shade stress and look to every instance handle, places the
 * root on the ground or on a stump seat, lays out ground-cover copies and sets a target pose. Tick
 * and Advance then ease pose, bloom, per-copy presence and crown shyness, and every change runs
 * through SetPose. SetPose poses each copy and, when an instance renderer is in use, calls
 * UpdateInstances to add, move or release that copy's primary and secondary handles. SetDead and
 * the SetLog* calls send UpdateInstances to PlaceLog, which draws the trunk as a falling or fallen
 * log hinged on its stump cut. Queries for heights, perches, bark, ribbons and wind rebuild the
 * same matrices from copy 0's pose so they match what is drawn, and Destroy must run to release
 * the handles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.Packs;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.Vegetation.Fallen;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
    // A plant placed on the world. Without an instance renderer its copies are model
    // prefabs posed through blend shapes; with one, its baked stages are drawn as
    // instances and cross-faded between growth stages.
    public sealed class PlantVisual : IPlantVisual, CrownShyness.ITarget
    {
        /// <summary>
        /// Blend-shape names indexed by whole pose. Slot 0 is null because MorphRenderers and
        /// PoseCopy start at index 1, so pose 0 leaves every shape at weight zero. Slot 5 (Bloom)
        /// is the blooming form that PoseCopy swaps in for stage 4.
        /// </summary>
        static readonly string[] Morphs = { null, "Sapling", "YoungAdult", "Teen", "Mature", "MatureBloom" };

        /// <summary>
        /// Exponential easing rate for pose in Advance. Each step closes 1 - e^(-0.42 * elapsed) of
        /// the gap to targetPose, which is about 34% of the remaining distance per second.
        /// </summary>
        const float PoseDamping = 0.42f;   // per second
        /// <summary>
        /// Easing rate for bloom, used the same way as PoseDamping. Each second it closes about 70%
        /// of the gap, because e^-1.2 is about 0.30.
        /// </summary>
        const float BloomDamping = 1.2f;
        const int Bloom = 5;

        public const float StageFadeSeconds = 2f;
        /// <summary>
        /// StepPresence moves presence by elapsed / 1.5, so a copy fading fully in or out takes 1.5
        /// seconds.
        /// </summary>
        const float PresenceSeconds = 1.5f;
        /// <summary>
        /// Tick collects frame time and only advances once this much has built up. Easing therefore
        /// runs at most about 40 times a second however fast frames come.
        /// </summary>
        public const float UpdateSeconds = 0.025f;

        public readonly string Id;
        public readonly GameObject Root;
        readonly string speciesId;
        readonly string look;
        readonly bool staticGrowth;
        readonly bool low;
        /// <summary>
        /// Growth age per whole pose. Apply sets targetPose = GrowthAge / 65, so 130 of growth age
        /// is pose 2, and the 260 ceiling in GrowthAge is pose 4.
        /// </summary>
        const float StageSeconds = 65f;
        // A launch argument that holds ground cover at one pose.
        static readonly float? CoverPose = float.TryParse(
            LaunchArguments.Value("-coverPose"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var captured)
            ? Mathf.Clamp(captured, 0f, 4f) : null;

        /// <summary>
        /// One shared empty morph list for every instance-drawn copy after the first. Copy 0 gets
        /// its own list because SetWindModel appends wind-model renderers to copies[0].morphs, and
        /// the shared list must stay empty.
        /// </summary>
        static readonly List<(SkinnedMeshRenderer, int[], float[])> NoMorphs = new(0);
        bool selected;

        bool lookOverridden;

        const float ShyDamping = 1.5f;
        const float ShyFallSeconds = 0.6f;
        /// <summary>
        /// False until the first ShyGoal arrives. That first goal is applied at once instead of
        /// eased, and after it a dead plant stops taking new goals.
        /// </summary>
        bool shyEver;

        /// <summary>
        /// The setter pushes the flag to every live handle. Handles created later by Place pick it
        /// up there, so the flag survives handles being released and added again.
        /// </summary>
        public bool LookOverridden
        {
            get => lookOverridden;
            set
            {
                if (lookOverridden == value) return;
                lookOverridden = value;
                if (vegetation == null) return;
                foreach (var copy in copies)
                {
                    if (copy.primary >= 0) vegetation.SetLookOverride(copy.primary, value);
                    if (copy.secondary >= 0) vegetation.SetLookOverride(copy.secondary, value);
                }
            }
        }

        /// <summary>
        /// The look without the raised-foot part that UpdateFootReach adds, so callers see the
        /// growth look alone.
        /// </summary>
        public GrowthLook Look => growthLook.WithRaised(false, 0);

        /// <summary>
        /// The setter follows the same pattern as LookOverridden: live handles are updated now, and
        /// Place applies the flag to new handles.
        /// </summary>
        public bool Selected
        {
            get => selected;
            set
            {
                if (selected == value) return;
                selected = value;
                if (vegetation == null) return;
                foreach (var copy in copies)
                {
                    if (copy.primary >= 0) vegetation.SetSelected(copy.primary, value);
                    if (copy.secondary >= 0) vegetation.SetSelected(copy.secondary, value);
                }
            }
        }

        // Where the plant stands: the mean foot of its visible copies, how far up it
        // reaches, and how far it reaches across.
        public bool Extent(out Vector3 foot, out float height, out float radius)
        {
            foot = default;
            radius = height = 0f;
            if (vegetation == null) return false;
            // Height is the largest second output of CopyExtent over the visible, used copies that
            // have a handle. Foot is the plain mean of their centres.
            var sum = Vector3.zero; int found = 0;
            foreach (var copy in copies)
                if (copy.visible && copy.used && copy.primary >= 0
                    && vegetation.CopyExtent(copy.primary, out var c, out var r, out _)) { sum += c; found++; height = Mathf.Max(height, r); }
            // No drawn copy means no extent, and the outputs stay zeroed.
            if (found == 0) return false;
            foot = sum / found;
            // A second pass is needed because radius depends on the finished mean. Radius is the
            // furthest horizontal distance from the mean foot to a copy centre, plus that copy's
            // half width. For example, copies centred at x = 0 and x = 2 with half 0.5 give foot 1
            // and radius 1.5.
            foreach (var copy in copies)
                if (copy.visible && copy.used && copy.primary >= 0
                    && vegetation.CopyExtent(copy.primary, out var c, out _, out var half))
                    radius = Mathf.Max(radius, new Vector2(c.x - foot.x, c.z - foot.z).magnitude + half);
            return true;
        }

        // The baked species; null for a plant drawn from model copies.
        public VegetationSpecies BakedSpecies => species;

        /// <summary>
        /// Passed inverted as the last argument of every vegetation.Add and vegetation.Set call in
        /// Place, so it changes how newly placed or moved handles are submitted.
        /// </summary>
        public bool Seated { get; set; }

        // True when this plant can be drawn at all: a model, or baked stages (a species
        // still arriving draws through its stand-in).
        public static bool CanDraw(string speciesId, GameObject prefab, IPlantInstances instances)
            => prefab != null || (instances != null && Baked(speciesId, instances) != null);

        static VegetationSpecies Baked(string speciesId, IPlantInstances instances)
        {
            if (instances is GhostTrees) return VegetationSpecies.LoadForPreview(speciesId);
            var key = VegetationSpecies.PlantKey(speciesId);
            var baked = VegetationSpecies.Load(key);
            if (baked == null && StandIns.WillArrive(key)) baked = StandIns.PreviewOf(speciesId);
            return baked;
        }

        /// <summary>
        /// Sets how many StumpClearance steps of exposed foot to show for a raised tree or palm
        /// that is not on a nurse log. The reach eases in as the pose goes from 1.5 to 2.5, and the
        /// measure is the raise plus the slope sink at the posed height. For example, raise 0.1
        /// with no sink at pose 2.5 gives eased 1, and 0.1 / 0.02 gives 5 steps; every other case
        /// shows 0.
        /// </summary>
        void UpdateFootReach(float at)
        {
            var reach = 0;
            if (raise > 0f && nurseLog == null && species != null
                && TrunkRoots.FormOf(form) is TrunkRoots.Form.Tree or TrunkRoots.Form.Palm)
            {
                var eased = Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(FootReachFrom, FootReachTo, at));
                var measure = raise + TreeFooting.Sink(footSlope, PoseHeight(at));
                reach = Mathf.RoundToInt(eased * measure / StumpClearance);
            }
            ShowLook(growthLook.WithRaised(raise > 0f, reach));
        }

        public int DrawnFootReach => growthLook.FootReach;

        /// <summary>
        /// Stores the look and sends it to every live handle. The equality check at the top stops
        /// repeated SetPose calls from resending an unchanged look.
        /// </summary>
        void ShowLook(GrowthLook look)
        {
            if (look == growthLook) return;
            growthLook = look;
            if (vegetation == null) return;
            foreach (var copy in copies)
            {
                if (copy.primary >= 0) vegetation.SetGrowthLook(copy.primary, growthLook);
                if (copy.secondary >= 0) vegetation.SetGrowthLook(copy.secondary, growthLook);
            }
        }

        /// <summary>
        /// The stump model key. The plant key is resolved through the vegetation library, falling
        /// back to the key itself when there is no library or no match, and StumpSurfaces then maps
        /// it.
        /// </summary>
        public static string StumpKey(string speciesId)
        {
            var lib = VegetationLibrary.Load();
            return StumpSurfaces.KeyOf(lib?.Resolve(VegetationSpecies.PlantKey(speciesId)) ?? VegetationSpecies.PlantKey(speciesId));
        }

        /// <summary>
        /// Shared by all plants and by both report paths, so each missing species or stump key is
        /// logged only once while the program runs.
        /// </summary>
        static readonly HashSet<string> reportedMissing = new();

        /// <summary>
        /// Returns null when no stump model is loaded. It logs only when the key will not arrive
        /// later, has not been reported before, and is not a bare stump surface.
        /// </summary>
        public static VegetationSpecies StumpModelOf(string speciesId)
        {
            var key = StumpKey(speciesId);
            var model = VegetationSpecies.Load(key);
            if (model == null && !StandIns.WillArrive(key) && reportedMissing.Add(key)
                && !StumpSurfaces.Bare(key))
            {
                Debug.LogError($"No stump model '{key}' for species '{speciesId}', so its stump " +
                    $"does not draw. Run Torlavex ▸ Bake Stumps (Editor/Stumps/StumpBake.cs).");
            }
            return model;
        }

        /// <summary>
        /// Besides the stump model, this keeps the living tree's baked stages in stumpTree and
        /// binds the stump materials to them and to the species wood. HoldPose later asks
        /// StageGroupFetch for stumpTree's stage groups.
        /// </summary>
        VegetationSpecies StumpModel(string speciesId, IPlantInstances instances)
        {
            var model = StumpModelOf(speciesId);
            if (model == null) return null;
            stumpTree = Baked(speciesId, instances);
            StumpMaterials.Bind(model, stumpTree, FallenLogPose.Wood(speciesId, null).Item1);
            return model;
        }

        /// <summary>
        /// Filled once in the constructor with MaxCopies(look) entries and never resized.
        /// PlaceGroundCover marks the ones past the layout as unused.
        /// </summary>
        readonly List<Copy> copies = new();
        /// <summary>
        /// Zero for stumps and for plants drawn as another species. SetDead treats non-zero ranges
        /// as a crown lean that has to settle out when the tree falls.
        /// </summary>
        readonly Vector3 habitRanges;
        readonly float habitSpread;
        readonly uint habitKey;
        List<GroundCoverLayout.Copy> layout;   // The lattice the ground-cover mask implies.
        string layoutHex;                      // For which cell and position.
        Vector2 layoutPosition;
        /// <summary>
        /// The frame on which the layout was last rebuilt. UpdatePresenceTargets snaps presence on
        /// that frame instead of fading it.
        /// </summary>
        int layoutFrame = -1;
        /// <summary>
        /// The shyness shape drawn now. StepShy eases it toward shyGoal, while logs and stumps
        /// force both to None.
        /// </summary>
        CrownShyness.Shape shy = CrownShyness.Shape.None;
        CrownShyness.Shape shyGoal = CrownShyness.Shape.None;
        CrownShyness.Shape shyFrom = CrownShyness.Shape.None;   // The crown a felled tree fell out of.
        float shyFallAt = -1f;                 // When that started, for the settling.
        /// <summary>
        /// Minus one until the first Apply. Many setters skip SetPose while it is negative, because
        /// there is nothing posed yet.
        /// </summary>
        float pose = -1f;                      // The eased pose.
        /// <summary>
        /// How long a suppressed tree's shade stress takes to rise, passed to StressFor: 720000 ms
        /// is 12 minutes.
        /// </summary>
        public long ShadeLifetimeMs { get; set; } = 720000L;
        IReadOnlyList<Vector3> trunks;         // Trunks that keep ground cover copies away.
        /// <summary>
        /// Set while any copy's presence is still fading. Advance only calls StepPresence when it
        /// is true.
        /// </summary>
        bool presenceMoving;
        readonly int variant;
        readonly float seed;                   // Sway phase.
        float targetPose;
        /// <summary>
        /// Blend from stage 4 toward the bloom stage, from 0 to 1.
        /// </summary>
        float bloom;
        float targetBloom;
        readonly IPlantInstances vegetation;
        VegetationSpecies species;
        /// <summary>
        /// Holds (x, z, yaw) rather than a position. It starts as NaN so the first Apply always
        /// counts as a move, because NaN never compares equal.
        /// </summary>
        Vector3 placed = new(float.NaN, float.NaN, float.NaN);
        float sinceUpdate;
        float raise;                           // The visible collar: ground + raise.
        TrunkRoots roots;                      // Exposed wood around the foot, on the ground.
        float footSlope;                       // How steeply the ground falls away here.
        float heightFactor = 1f;

        /// <summary>
        /// Read by RootScale. When set it overrides the authored height curve, with or without a
        /// scaling rule.
        /// </summary>
        float? proportionalScale;
        string scalingRule;
        /// <summary>
        /// The only named scaling rule that RootScale understands. A null rule means a flat
        /// proportional scale.
        /// </summary>
        const string ScalingRule = "fixed-young-smoothstep-v1";
        /// <summary>
        /// Size at each whole pose for a model that has one geometry at every size. For example,
        /// pose 2 draws at 34% of full size.
        /// </summary>
        static readonly float[] StaticGrowthScales = { 0.04f, 0.14f, 0.34f, 0.65f, 1f };
        /// <summary>
        /// Measured heights per species id. An invalid result is stored as null, so the error is
        /// logged only once per species and never measured again.
        /// </summary>
        static readonly Dictionary<string, float[]> AuthoredHeightCache = new();
        float[] authoredHeights;
        bool reportedScaleError;

        GameObject windModel;
        /// <summary>
        /// How many morph entries the current wind model appended to the end of copies[0].morphs.
        /// SetWindModel removes exactly that many before adding a new model.
        /// </summary>
        int windMorphs;

        readonly bool stumpModel;

        string form;
        string nurseLog;
        const float FootReachFrom = 1.5f;      // Start of the slope measure's ease.
        const float FootReachTo = 2.5f;
        VegetationSpecies stumpTree;

        internal StumpSeats.Seat OwnSeat;

        PlantVisual.Record applied;
        bool hasApplied;

        string leafColor;
        string reproColor;
        ShadeStress stress;
        GrowthLook growthLook;
        public const double ShadeRecoveryMs = 180000d;
        public int Seen;

        DeadLook dead;
        FallenLogPose.Fall? fall;
        Func<float, float, float> ground;
        /// <summary>
        /// The stump height. When positive on a stump model, Place squashes the mesh to it; when
        /// negative, Place applies it as a cut through dead.WithCut.
        /// </summary>
        float stump;
        /// <summary>
        /// The cut height that SlopeSink passes to Stumps.Sink.
        /// </summary>
        float sinkCut;
        /// <summary>
        /// The slope sink last taken off in Place or StumpFrame. FootNow reads it for stumps
        /// because that sink depended on the stage height drawn.
        /// </summary>
        float sinkShown;
        /// <summary>
        /// The height of the break. When positive, the log hinges on a rim at this height instead
        /// of tipping from the ground.
        /// </summary>
        float broken;
        FallBindRig fallRig;
        Vector4[] fallPose;
        Vector3 fallFoot;
        float fallReach;
        bool logHidden;
        /// <summary>
        /// True while rig bodies have been sent to the primary handle. PlaceLog clears them once
        /// when the rig stops matching, and the LogFallShare, LogFootOff and LogSizeChange queries
        /// return null while it is set.
        /// </summary>
        bool logPosed;
        (float, float)? drawnSize;
        /// <summary>
        /// The exact top of the stump this raised tree stands on, once StumpSeats has it. StandOn
        /// lifts the root so the foot rests there.
        /// </summary>
        Vector3? seatHeld;
        string seatTrunk;
        /// <summary>
        /// How far the log has fallen, from 0 (standing) to 1 (laid). PlaceLog only takes the
        /// falling path below 1, or while there is a drop or the log is not fully off.
        /// </summary>
        float logShare = 1f;
        /// <summary>
        /// Share from 0 to 1 of the log coming off its hinge. LogFootOff only measures hinge drift
        /// for a broken trunk at exactly 0.
        /// </summary>
        float logOff = 1f;
        float logDrop;
        /// <summary>
        /// The cut outline in stem-local x and z. It is compared by reference, so a new array
        /// always counts as a change.
        /// </summary>
        Vector2[] logHingeRim;

        /// <summary>
        /// Height in metres of the band above the cut from which MeasureSpin takes wood points.
        /// </summary>
        const float SpinBand = 1f;
        /// <summary>
        /// Factor applied to the cut rim's reach to get how far from the cut middle wood points
        /// still count.
        /// </summary>
        const float SpinTrunkReach = 1.5f;
        /// <summary>
        /// In metres, the most any wood may sit below the hinge once laid. The same value is also
        /// the slope above which stage-drawn trees sink into the ground.
        /// </summary>
        const float SpinDrop = 0.1f;
        /// <summary>
        /// Step in degrees between the spins MeasureSpin tries.
        /// </summary>
        const float SpinStep = 10f;
        /// <summary>
        /// The fall share at which the stump spin is complete. At share 0.15 the spin gets
        /// Roll(0.5) of its full angle.
        /// </summary>
        const float SpinBy = 0.3f;
        /// <summary>
        /// A scratch list shared by all plants. MeasureSpin clears and refills it, and its Drop
        /// helper reads it straight after.
        /// </summary>
        static readonly List<Vector3> spinWood = new();
        SpinMemo spinMemo;

        /// <summary>
        /// The root stands this far (2 cm) above the ground, and it is also the size of one
        /// foot-reach step.
        /// </summary>
        internal const float StumpClearance = 0.02f;

        /// <summary>
        /// Base-cell numbers for which LatticeSum gives up.
        /// </summary>
        static readonly int[] PentagonBaseCells = { 4, 14, 24, 38, 49, 58, 63, 72, 83, 97, 107, 117 };
        /// <summary>
        /// Offsets added to i in LatticeSum for each digit from 0 to 6. Digit 7 is rejected before
        /// these are read.
        /// </summary>
        static readonly int[] DigitI = { 0, -1, 0, -1, 1, 0, 1 };
        /// <summary>
        /// Offsets added to j in LatticeSum for each digit from 0 to 6, used together with DigitI.
        /// </summary>
        static readonly int[] DigitJ = { 0, -1, 1, 0, 0, -1, 1 };

        /// <summary>
        /// A hook that gives mask slots, a slot count (negative means no mask) and a signature
        /// string. The signature is compared with coverSignature to spot a stale ground-cover
        /// layout.
        /// </summary>
        public static Func<SiteData.Cell, string, (IReadOnlyList<GroundCoverMask.Slot>, int, string)> CoverSlots;
        string coverSignature;
        /// <summary>
        /// A hook asked, before any layout exists, whether to postpone it. When it returns true
        /// every copy is marked unused until a later call lays them out.
        /// </summary>
        public static Func<string, bool> DeferCoverLayout;
        IReadOnlyList<(Vector2, Vector2)> wires;
        float wireStemShare;
        /// <summary>
        /// The height at which WireStemRadius measures the stem, divided by the current vertical
        /// scale.
        /// </summary>
        public const float WireStemTop = 0.5f;
        /// <summary>
        /// False until the first UpdatePresenceTargets call, which snaps presence so ground cover
        /// does not fade in on load.
        /// </summary>
        bool hasPresence;
        public float Pending;
        /// <summary>
        /// Called by WakeIfMoving whenever something starts easing, so the owner can resume ticking
        /// this plant. Destroy clears it.
        /// </summary>
        public Action<PlantVisual> Woken;
        /// <summary>
        /// The fixed height used for the slope sink of a raised tree that has no stump under it.
        /// </summary>
        const float TreeUnderFoot = 9f;
        /// <summary>
        /// When positive, replaces the stage height in SlopeSink. It is set through SinkAsMap.
        /// </summary>
        float sinkHeight;
        /// <summary>
        /// How far the lower stage may stretch, as a multiple of its own height, before StageBlend
        /// cross-fades to the next stage.
        /// </summary>
        public const float MaxStageStretch = 1.25f;
        /// <summary>
        /// The span of pose over which StageBlend fades one stage into the next.
        /// </summary>
        public const float StageFadePose = 0.03076923f;
        static readonly bool StumpBarkOff = LaunchArguments.Value("-stumpBark") == "off";

        /// <summary>
        /// Instance drawing is kept only when baked stages resolve: drawnAs wins, then the stump
        /// model, then Baked. Otherwise the prefab is used, and the constructor throws if there is
        /// neither. A valid variantOf is kept, and otherwise VariantFor picks the variant from the
        /// id and hex cell. Ground-cover looks get MaxCopies copies, and a tree gets the number
        /// MaxCopies gives its look.
        /// </summary>
        public PlantVisual(string id, string speciesId, GameObject prefab, ModelLibrary models, Transform parent,
            IPlantInstances vegetation = null, int? variantOf = null, bool stumpModel = false, string seedOf = null,
            VegetationSpecies drawnAs = null, string hex = null)
        {
            this.stumpModel = stumpModel;
            species = vegetation == null ? null
                : drawnAs ?? (stumpModel ? StumpModel(speciesId, vegetation) : Baked(speciesId, vegetation));
            this.vegetation = species != null ? vegetation : null;
            if (vegetation != null && species == null && !stumpModel) ReportMissing(speciesId);
            if (this.vegetation == null && prefab == null)
                throw new InvalidOperationException("Species '" + speciesId
                    + "' has neither baked stages nor a model. Run Torlavex ▸ Setup Project on the build host.");
            // The sway seed ignores a ":stump" suffix, so "a1:stump" sways with the phase of "a1",
            // the tree it came from.
            var seedId = seedOf ?? (stumpModel && id.EndsWith(":stump", StringComparison.Ordinal)
                ? id.Substring(0, id.Length - ":stump".Length) : id);
            // The phase is divided by 2π, so seed is a fraction of one turn. RootPhase turns it
            // back into radians.
            seed = (float)(PlantWindField.TreePhase(seedId) / 6.283185307179586);
            variant = species == null ? 0
                : variantOf is int chosen && chosen >= 0 && chosen < species.variants.Count ? chosen
                : VariantFor(id, hex, species.variants.Count);
            if (this.vegetation is VegetationRenderer && VegetationRenderer.IsStandIn(species))
                StandIns.Wait(VegetationSpecies.PlantKey(speciesId), Upgrade);
            Id = id;
            this.speciesId = speciesId;
            habitRanges = stumpModel || drawnAs != null ? Vector3.zero : CrownHabit.ShapeRanges(speciesId);
            habitSpread = CrownHabit.Spread(speciesId);
            habitKey = CrownHabit.Key(seed);
            look = models.Look(speciesId);
            Root = new GameObject(speciesId + " " + id);
            Root.transform.SetParent(parent, false);
            // Only a model that has no baked growth stages grows by scale. Baked growth stages
            // already differ in size.
            staticGrowth = models.IsStaticGrowthReference(speciesId) && (species is null || !species.growthStages);
            low = GroundCoverLayout.IsGroundCover(look);
            var count = GroundCoverLayout.MaxCopies(look);
            copies.Capacity = count;
            // Model copies instantiate the prefab with shadow receiving off. Instance copies carry
            // no GameObject and keep their transform in the Copy's local fields.
            for (int i = 0; i < count; i++)
            {
                GameObject model = null;
                if (this.vegetation == null)
                {
                    model = models.Instantiate(prefab, Root.transform);
                    foreach (var renderer in model.GetComponentsInChildren<Renderer>())
                        renderer.receiveShadows = false;
                }
                copies.Add(new Copy
                {
                    copy = model,
                    morphs = this.vegetation == null ? MorphRenderers(model)
                        : i == 0 ? new List<(SkinnedMeshRenderer, int[], float[])>() : NoMorphs,
                });
            }
        }

        void Upgrade(VegetationSpecies real)
        {
            if (Root == null || !VegetationRenderer.IsStandIn(species) || real == null
                || real.variants.Count != species.variants.Count || real.StageCount != species.StageCount) return;
            species = real;
            if (pose >= 0f) SetPose(pose);
            if (vegetation == null || leafColor == null && reproColor == null) return;
            foreach (var copy in copies)
            {
                Recolor(copy.primary);
                Recolor(copy.secondary);
            }

            void Recolor(int handle)
            {
                if (handle < 0) return;
                if (leafColor != null) vegetation.SetLeafColor(handle, species, leafColor);
                if (reproColor != null) vegetation.SetReproColor(handle, species, reproColor);
            }
        }

        public void UpgradeForTest(VegetationSpecies real) => Upgrade(real);

        static void ReportMissing(string speciesId)
        {
            if (reportedMissing.Add(speciesId))
                Debug.LogError("No baked vegetation for species '" + speciesId
                    + "', so it draws as model copies. Run Torlavex ▸ Bake Vegetation on build-host.example.");
        }

        /// <summary>
        /// For each skinned renderer, map[i] is the index of stage i's blend shape, or -1 when the
        /// mesh lacks it. peak[i] is the weight of that shape's last frame, which is the full-on
        /// weight PoseCopy scales by.
        /// </summary>
        static List<(SkinnedMeshRenderer, int[], float[])> MorphRenderers(GameObject model)
        {
            var list = new List<(SkinnedMeshRenderer, int[], float[])>();
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var mesh = renderer.sharedMesh;
                var map = new int[Morphs.Length];
                var peak = new float[Morphs.Length];
                for (int i = 1; i < Morphs.Length; i++)
                {
                    map[i] = mesh.GetBlendShapeIndex(Morphs[i]);
                    peak[i] = map[i] >= 0
                        ? mesh.GetBlendShapeFrameWeight(map[i], mesh.GetBlendShapeFrameCount(map[i]) - 1) : 0f;
                }
                list.Add((renderer, map, peak));
            }
            return list;
        }

        public string Species => speciesId;

        /// <summary>
        /// Clamped, so the -1 "not yet posed" value reads as 0.
        /// </summary>
        public float Pose => Mathf.Clamp(pose, 0f, 4f);

        /// <summary>
        /// Swaps the model that shows wind. It removes the previous wind model's morphs from copy
        /// 0. It then hides the old model's renderers, or makes copy 0's handles shadow-only, so
        /// the wind model is seen while the plant still casts its shadow. The new model is parented
        /// at copy 0's transform and its morphs are appended so PoseCopy poses them too. Passing
        /// null undoes all of this.
        /// </summary>
        public void SetWindModel(GameObject model)
        {
            if (ReferenceEquals(model, windModel)) return;
            var first = copies[0];
            var (old, morphs) = (first.copy, first.morphs);
            morphs.RemoveRange(morphs.Count - windMorphs, windMorphs);
            windMorphs = 0;
            windModel = model;
            if (old != null)
                foreach (var renderer in old.GetComponentsInChildren<Renderer>(true))
                    renderer.forceRenderingOff = model != null;
            if (vegetation != null)
            {
                if (first.primary >= 0) vegetation.SetShadowOnly(first.primary, model != null);
                if (first.secondary >= 0) vegetation.SetShadowOnly(first.secondary, model != null);
            }
            if (model == null) return;
            model.transform.SetParent(Root.transform, false);
            if (old != null)
            {
                model.transform.SetLocalPositionAndRotation(old.transform.localPosition, old.transform.localRotation);
                model.transform.localScale = old.transform.localScale;
            }
            else
            {
                // An instance-drawn copy has no GameObject, so the copy's stored local transform
                // is used.
                model.transform.SetLocalPositionAndRotation(first.localPosition, first.localRotation);
                model.transform.localScale = first.localScale;
            }
            model.SetActive(true);
            var added = MorphRenderers(model);
            morphs.AddRange(added);
            windMorphs = added.Count;
            if (pose >= 0f) SetPose(pose);
        }

        public Func<double> Clock { get; set; }

        /// <summary>
        /// While the tree is suppressed, stress rises from its value at the suppression time to
        /// full at since + lifetime. A curve that already ends at that time, within 1 ms, is kept
        /// so repeated applies do not restart it. For example, since 1000 and lifetime 720000 end
        /// at 721000. Once the suppression ends, a rising curve turns into a falling one from its
        /// value now over ShadeRecoveryMs, which needs a clock; NaN gives None. Falling and None
        /// curves are returned unchanged.
        /// </summary>
        public static ShadeStress StressFor(long? suppressedAt, long lifetimeMs, ShadeStress current, double nowMs)
        {
            if (suppressedAt is long since)
            {
                long end = since + lifetimeMs;
                if (current.PerMs > 0d && Math.Abs(current.ZeroAtMs + 1d / current.PerMs - end) < 1d) return current;
                return ShadeStress.Rising(since, lifetimeMs, current.At(since));
            }
            if (current.IsNone || current.PerMs < 0d) return current;
            return !double.IsNaN(nowMs)
                ? ShadeStress.Falling(nowMs, current.At(nowMs), ShadeRecoveryMs)
                : ShadeStress.None;
        }

        public void Apply(JObject plant, SiteData.Cell cell, Func<float, float, float> groundY, bool enhanced = false)
        {
            var record = Record.Read(plant, enhanced);
            Apply(in record, cell, groundY);
        }

        /// <summary>
        /// Order matters here. Colours, stress and look are pushed first, then the position and
        /// stump seat, the roots, the target pose and scaling, and the first-time pose, and SetPose
        /// runs last so it sees all of them.
        /// </summary>
        public void Apply(in Record plant, SiteData.Cell cell, Func<float, float, float> groundY)
        {
            // The ground function is stored even when the record has not changed, because log
            // placement and GroundPlane read it later.
            ground = groundY;
            // An unchanged record does nothing, so repeated applies cost no handle updates.
            if (hasApplied && applied.Same(in plant)) return;
            applied = plant;
            hasApplied = true;
            if (plant.LeafColor != leafColor)
            {
                leafColor = plant.LeafColor;
                if (vegetation != null)
                    foreach (var copy in copies)
                    {
                        if (copy.primary >= 0) vegetation.SetLeafColor(copy.primary, species, leafColor);
                        if (copy.secondary >= 0) vegetation.SetLeafColor(copy.secondary, species, leafColor);
                    }
            }
            if (plant.ReproColor != reproColor)
            {
                reproColor = plant.ReproColor;
                if (vegetation != null)
                    foreach (var copy in copies)
                    {
                        if (copy.primary >= 0) vegetation.SetReproColor(copy.primary, species, reproColor);
                        if (copy.secondary >= 0) vegetation.SetReproColor(copy.secondary, species, reproColor);
                    }
            }
            var newStress = StressFor(plant.SuppressedAt, ShadeLifetimeMs, stress, Clock?.Invoke() ?? double.NaN);
            if (newStress != stress)
            {
                stress = newStress;
                if (vegetation != null)
                    foreach (var copy in copies)
                    {
                        if (copy.primary >= 0) vegetation.SetShadeStress(copy.primary, stress);
                        if (copy.secondary >= 0) vegetation.SetShadeStress(copy.secondary, stress);
                    }
            }
            // Keeps the current foot reach, because only UpdateFootReach knows the eased value.
            ShowLook(plant.Look.WhileGrowing(plant.GrowthAge, plant.GrowthCap)
                .WithRaised(plant.Raise > 0f, growthLook.FootReach));
            float x = cell.x + plant.X, z = cell.z + plant.Z;
            // Without a stored rotation, yaw comes from the cell index hash. For example, hash %
            // 100 = 37 gives 3.7, and -3.7 for ground cover, so neighbouring kinds turn opposite
            // ways.
            float yaw = plant.Rotation ?? (low ? -1 : 1) * (int)(HashIndex(cell.index) % 100u) * 0.1f;
            // A move also counts when the raise or the nurse log changes, because either one
            // changes where the foot sits.
            var moved = placed != new Vector3(x, z, yaw) || raise != plant.Raise || nurseLog != plant.NurseLog;
            form = plant.Form;
            nurseLog = plant.NurseLog;
            if (moved)
            {
                placed = new Vector3(x, z, yaw);
                raise = plant.Raise;
                footSlope = TreeFooting.DownhillSlope(groundY, x, z);
                // The root stands StumpClearance above the ground plus the raise.
                Root.transform.position = Position = SiteFrame.ToUnity(x, groundY(x, z) + StumpClearance + raise, z);
                if (raise > 0f && plant.UnderFoot != null)
                {
                    // A known seat gives its top now. Otherwise the plant waits, and StumpSeats
                    // calls TakeSeat when the stump appears.
                    if (StumpSeats.Find(plant.UnderFoot, out var seat)) seatHeld = seat.ExactTop;
                    else StumpSeats.Wait(plant.UnderFoot, this);
                    seatTrunk = plant.UnderFoot;
                }
                if (raise > 0f && seatHeld is Vector3 top) StandOn(top);
                roots?.Moved();
                Root.transform.rotation = SiteFrame.YawToUnity(yaw);
                if (low) PlaceGroundCover(cell, new Vector2(x, z), groundY);
                if (pose >= 0f) UpdateFootReach(pose);
            }
            UpdateRoots(in plant);
            // The CoverPose launch argument pins ground cover to one pose. Otherwise pose follows
            // growth age.
            targetPose = low && CoverPose is float cover ? cover : plant.GrowthAge / StageSeconds;
            // A split species is asked for the stage group one above the target's whole stage.
            if (species is { Split: true }) StageGroupFetch.Want(species, Mathf.FloorToInt(targetPose) + 1);
            var (oldScale, oldRule, oldFactor) = (proportionalScale, scalingRule, heightFactor);
            proportionalScale = plant.ProportionalScale;
            scalingRule = plant.ScalingRule;
            heightFactor = plant.HeightFactor;
            // The authored height curve is measured only once, and only when a height factor other
            // than 1 is applied without a proportional scale.
            var measure = !proportionalScale.HasValue && !Mathf.Approximately(heightFactor, 1f) && authoredHeights == null;
            if (measure) authoredHeights = AuthoredHeights();
            // Bloom is only shown on enhanced plants that are fully grown.
            targetBloom = plant.Enhanced && targetPose >= 4f ? 1f : 0f;
            // The first apply jumps straight to the target with no grow-in, held at MaxPose while
            // stages are still loading.
            var first = pose < 0f;
            if (first)
            {
                pose = Mathf.Min(targetPose, MaxPose());
                bloom = targetBloom;
                if (pose < targetPose) NoteWait();
            }
            WakeIfMoving();
            // SetPose is skipped when nothing that affects it changed. A move needs it only for
            // instance drawing, because model copies already moved with the root transform.
            if (!first && proportionalScale == oldScale && scalingRule == oldRule && heightFactor == oldFactor
                && !measure && (!moved || vegetation == null)) return;
            SetPose(pose);
        }

        public float CurrentPose => pose;

        public int Variant => variant;

        public float StumpHeight => stump;

        /// <summary>
        /// When a log starts while the crown has shyness or a habit lean, the old shape and the
        /// time are kept so ShyNow and ShyMatrixNow can ease it out over ShyFallSeconds. Logs and
        /// stumps drop all shyness goals, and clearing a fall cancels any settle still running.
        /// Unchanged input returns early.
        /// </summary>
        public void SetDead(DeadLook look, FallenLogPose.Fall? log, float stumpHeight = 0f, float brokenAt = 0f)
        {
            if (dead.Equals(look) && Nullable.Equals(fall, log) && stump == stumpHeight && broken == brokenAt) return;
            if (log.HasValue && !fall.HasValue && (!shy.IsNone || habitRanges != Vector3.zero))
            {
                shyFrom = shy;
                shyFallAt = Time.time;
            }
            if (log.HasValue || stumpHeight > 0f) shy = shyGoal = CrownShyness.Shape.None;
            else if (fall.HasValue) shyFallAt = -1f;
            dead = look;
            fall = log;
            stump = stumpHeight;
            sinkCut = stumpHeight;
            broken = brokenAt;
            if (vegetation != null && pose >= 0f) SetPose(pose);
        }

        /// <summary>
        /// Pins pose and target together and turns bloom off, so Advance has nothing to ease. Stump
        /// models also request the living tree's stage group for the held pose.
        /// </summary>
        public void HoldPose(float value)
        {
            value = Mathf.Clamp(value, 0f, 4f);
            if (stumpModel) StageGroupFetch.Want(stumpTree, Mathf.FloorToInt(value));
            targetBloom = 0f;
            if (pose == value && targetPose == value && bloom == 0f) return;
            pose = targetPose = value;
            bloom = 0f;
            SetPose(pose);
        }

        public bool StandingLog(out int variantShown, out int stage, out float yaw, out float scale, out Vector3 foot)
            => StandingLog(out variantShown, out stage, out yaw, out scale, out foot, out _);

        /// <summary>
        /// Gives the matrix copy 0 would stand with before any fall. It fails for model copies,
        /// ground cover, an unposed or unplaced plant, and a non-uniform scale unless a drawn size
        /// was set, because DrawAsMap may scale x and y differently. Scale is the vertical column
        /// length, and foot is the translation.
        /// </summary>
        public bool StandingLog(out int variantShown, out int stage, out float yaw, out float scale, out Vector3 foot,
            out Matrix4x4 standing)
        {
            variantShown = variant;
            stage = 0;
            yaw = placed.z;
            scale = 1f;
            foot = default;
            standing = Matrix4x4.identity;
            if (vegetation == null || species == null || low || pose < 0f || copies.Count == 0
                || float.IsNaN(placed.z)) return false;
            standing = LogStanding(copies[0], Anchor(copies[0], Root.transform.localToWorldMatrix), out stage);
            float sx = ((Vector3)standing.GetColumn(0)).magnitude;
            float sy = ((Vector3)standing.GetColumn(1)).magnitude;
            float sz = ((Vector3)standing.GetColumn(2)).magnitude;
            if (!(sy > 0f) || !drawnSize.HasValue
                && (Mathf.Abs(sx - sy) > 0.0001f * sy || Mathf.Abs(sz - sy) > 0.0001f * sy)) return false;
            scale = sy;
            foot = standing.GetColumn(3);
            return true;
        }

        /// <summary>
        /// Fixes the drawn size from the matrix's column lengths, which RootScale then returns
        /// instead of any growth scale. It also flattens the footing and places the root at the
        /// matrix.
        /// </summary>
        public void DrawAsMap(in Matrix4x4 matrix)
        {
            drawnSize = (((Vector3)matrix.GetColumn(0)).magnitude, ((Vector3)matrix.GetColumn(1)).magnitude);
            footSlope = 0f;
            Position = matrix.GetColumn(3);
            Root.transform.SetPositionAndRotation(Position, matrix.rotation);
            if (pose >= 0f) SetPose(pose);
        }

        public void DrawWide(float width)
        {
            drawnSize = (width, width);
            if (pose >= 0f) SetPose(pose);
        }

        public float ModelTrunkRadius(float value)
            => species == null ? 0f
                : TrunkRadius(species.growthStages ? Mathf.Clamp(Mathf.RoundToInt(value), 0, 4) : 0);

        /// <summary>
        /// Position is set to the top first so FootNow measures the sink at the seat, and then the
        /// root is lifted by that sink. For example, with a 0.05 sink the root sits 0.05 above the
        /// top and the sunk foot lands exactly on it.
        /// </summary>
        void StandOn(Vector3 top)
        {
            Position = top;
            Root.transform.position = Position = top + Vector3.up * (Position.y - FootNow.y);
        }

        /// <summary>
        /// Called back by StumpSeats when the awaited stump appears. It is ignored once the plant
        /// is destroyed or no longer raised.
        /// </summary>
        public void TakeSeat(StumpSeats.Seat seat)
        {
            if (Root == null || raise <= 0f) return;
            seatHeld = seat.ExactTop;
            StandOn(seat.ExactTop);
            roots?.Moved();
            if (pose >= 0f) SetPose(pose);
        }

        /// <summary>
        /// The standing matrix with the slope sink taken off. It also records that sink in
        /// sinkShown for FootNow.
        /// </summary>
        public bool StumpFrame(out int variantShown, out int stage, out Matrix4x4 matrix)
        {
            if (!StandingLog(out variantShown, out stage, out _, out _, out _, out matrix)) return false;
            if (footSlope > SpinDrop && species.growthStages && !species.morphTargets)
                matrix.m13 -= sinkShown = SlopeSink(StageHeight(stage) * matrix.lossyScale.y);
            return true;
        }

        /// <summary>
        /// The share of the slope sink that stays under a rigged log. The plant is posed again only
        /// when a rig is active on a real slope.
        /// </summary>
        public void SetRigSink(float kept)
        {
            if (kept == RigSinkKept) return;
            RigSinkKept = kept;
            if (vegetation != null && pose >= 0f && fallRig != null && footSlope > SpinDrop) SetPose(pose);
        }

        public float RigSinkKept { get; private set; }

        /// <summary>
        /// A new or removed rig, a moved foot or reach, or a crown still settling needs the full
        /// SetPose path. Otherwise only the bodies on the existing primary handle are updated.
        /// </summary>
        public void SetLogPose(FallBindRig rig, Vector4[] bodies, Vector3 foot, float reach)
        {
            var rebuild = (rig == null) != (fallRig == null)
                || rig != null && (!ReferenceEquals(rig, fallRig) || foot != fallFoot || reach != fallReach)
                || shyFallAt >= 0f;
            fallRig = rig;
            fallPose = rig != null ? bodies : null;
            fallFoot = foot;
            fallReach = reach;
            if (vegetation == null || pose < 0f) return;
            if (rebuild)
            {
                SetPose(pose);
                return;
            }
            if (rig != null && copies.Count > 0 && copies[0].primary >= 0 && dead.Phase == DeadPhase.Log && !logHidden)
                vegetation.SetLogPose(copies[0].primary, rig, bodies, foot, reach);
        }

        public bool LogHidden
        {
            get => logHidden;
            set
            {
                if (logHidden == value) return;
                logHidden = value;
                if (vegetation != null && pose >= 0f) SetPose(pose);
            }
        }

        /// <summary>
        /// Share and off are clamped to 0–1 and drop to 0 or more, so callers can pass raw
        /// animation values.
        /// </summary>
        public void SetLogFall(float share, float drop, float off = 1f)
        {
            share = Mathf.Clamp01(share);
            drop = Mathf.Max(0f, drop);
            off = Mathf.Clamp01(off);
            if (share == logShare && drop == logDrop && off == logOff) return;
            logShare = share;
            logDrop = drop;
            logOff = off;
            if (vegetation != null && pose >= 0f && fall.HasValue && dead.Phase == DeadPhase.Log) SetPose(pose);
        }

        public void SetLogHinge(Vector2[] rim)
        {
            if (rim == logHingeRim) return;
            logHingeRim = rim;
            if (vegetation != null && pose >= 0f && fall.HasValue && dead.Phase == DeadPhase.Log) SetPose(pose);
        }

        /// <summary>
        /// The slope sink at the shown stage's height times the standing matrix's vertical scale.
        /// It is zero on gentle slopes, for models without growth stages, and for morph-target
        /// species.
        /// </summary>
        float LogSink(Matrix4x4 standing, VegetationSpecies.Stage shown)
            => footSlope > SpinDrop && species.growthStages && !species.morphTargets
                ? SlopeSink(shown.height * ((Vector3)standing.GetColumn(1)).magnitude) : 0f;

        /// <summary>
        /// A broken trunk drops the standing matrix by the sink, spins it on the stump and turns
        /// about the cut hinge. An unbroken one blends from standing to lying with
        /// HingeFall.Between, and its sink fades with the share: full when upright and gone when
        /// laid.
        /// </summary>
        Matrix4x4 LogFallAt(Matrix4x4 standing, VegetationSpecies.Stage shown, int stage, Matrix4x4 lying,
            float share, float off)
        {
            var sink = LogSink(standing, shown);
            var line = LogLine.Top(shown) ?? shown.crownCenter;
            if (broken > 0f)
            {
                var cut = standing;
                cut.m13 -= sink;
                var spun = SpunOnStump(cut, lying, shown, stage, share);
                return HingeFall.Turn(spun, lying, share, off, CutHinge(spun, lying, shown, stage), shown.Stem, line);
            }
            var between = HingeFall.Between(standing, lying, share, 0f, shown.Stem, line);
            between.m13 -= sink * (1f - share);
            return between;
        }

        /// <summary>
        /// The measured spin is applied through HingeFall.Roll of share / SpinBy, so it is complete
        /// by share 0.3 and the rest of the fall only tips.
        /// </summary>
        Matrix4x4 SpunOnStump(Matrix4x4 drawn, Matrix4x4 lying, VegetationSpecies.Stage shown, int stage, float share)
        {
            if (!(share > 0f)) return drawn;
            var degrees = LogSpin(drawn, lying, shown, stage);
            return degrees != 0f
                ? SpunBy(drawn, lying, shown, stage, degrees * HingeFall.Roll(Mathf.Clamp01(share / SpinBy)))
                : drawn;
        }

        /// <summary>
        /// Rotates about the cut middle, then shifts horizontally so the hinge point lands where it
        /// was before the spin. The height is left unchanged.
        /// </summary>
        Matrix4x4 SpunBy(Matrix4x4 drawn, Matrix4x4 lying, VegetationSpecies.Stage shown, int stage, float degrees)
        {
            if (degrees == 0f) return drawn;
            var middle = CutMiddle(drawn, shown);
            var spun = drawn * Matrix4x4.Translate(middle)
                * Matrix4x4.Rotate(Quaternion.AngleAxis(degrees, Vector3.up)) * Matrix4x4.Translate(-middle);
            var shift = drawn.MultiplyPoint3x4(CutHinge(drawn, lying, shown, stage))
                - spun.MultiplyPoint3x4(CutHinge(spun, lying, shown, stage));
            spun.m03 += shift.x;
            spun.m23 += shift.z;
            return spun;
        }

        /// <summary>
        /// The centre of the cut at cut height, divided by the drawn vertical scale. With a rim of
        /// at least three points it is the polygon centroid, by the shoelace formula: the square
        /// (0,0) (1,0) (1,1) (0,1) gives area sum 2 and centre (0.5, 0.5). Fewer points or a
        /// near-zero area fall back to the stem's x and z.
        /// </summary>
        Vector3 CutMiddle(Matrix4x4 drawn, VegetationSpecies.Stage shown)
        {
            var cut = broken / Mathf.Max(0.0001f, ((Vector3)drawn.GetColumn(1)).magnitude);
            var stem = new Vector3(shown.Stem.x, cut, shown.Stem.z);
            var rim = logHingeRim;
            if (rim == null || rim.Length < 3) return stem;
            float area = 0f, cx = 0f, cz = 0f;
            for (int i = 0; i < rim.Length; i++)
            {
                var a = rim[i];
                var b = rim[(i + 1) % rim.Length];
                var cross = a.x * b.y - b.x * a.y;
                area += cross;
                cx += (a.x + b.x) * cross;
                cz += (a.y + b.y) * cross;
            }
            return Mathf.Abs(area) < 1e-8f ? stem : new Vector3(cx / (3f * area), cut, cz / (3f * area));
        }

        /// <summary>
        /// MeasureSpin samples many points and tries up to 36 angles, so its result is reused while
        /// the stage, rim reference, break height and both matrices stay the same.
        /// </summary>
        float LogSpin(Matrix4x4 drawn, Matrix4x4 lying, VegetationSpecies.Stage shown, int stage)
        {
            var memo = spinMemo;
            if (memo != null && ReferenceEquals(memo.shown, shown) && memo.rim == logHingeRim
                && memo.broken == broken && memo.drawn.Equals(drawn) && memo.lying.Equals(lying)) return memo.degrees;
            var degrees = MeasureSpin(drawn, lying, shown, stage);
            spinMemo ??= new SpinMemo();
            spinMemo.shown = shown;
            spinMemo.rim = logHingeRim;
            spinMemo.broken = broken;
            spinMemo.drawn = drawn;
            spinMemo.lying = lying;
            spinMemo.degrees = degrees;
            return degrees;
        }

        /// <summary>
        /// Finds a yaw for the cut log so no trunk wood sinks below the hinge once laid. Wood
        /// points are bark samples and bark mesh points between the cut and SpinBand above it,
        /// within SpinTrunkReach times the rim's reach of the cut middle. Drop(d) is how far the
        /// lowest point sits below the hinge after a full lay at spin d. If no spin already gives
        /// 0.1 m or less, the answer is 0.
        /// </summary>
        float MeasureSpin(Matrix4x4 drawn, Matrix4x4 lying, VegetationSpecies.Stage shown, int stage)
        {
            var samples = shown.barkSamples ?? Array.Empty<Vector3>();
            var mesh = shown.barkMesh is { Usable: true } usable ? usable : null;
            if (samples.Length == 0 && mesh is null) return 0f;
            var height = Mathf.Max(0.0001f, ((Vector3)drawn.GetColumn(1)).magnitude);
            float cut = broken / height;
            float top = cut + SpinBand / height;
            var middle = new Vector3(shown.Stem.x, cut, shown.Stem.z);
            var radius = TrunkRadius(stage);
            var count = CutRimCount;
            float reach = 0f;
            for (int k = 0; k < count; k++)
            {
                var rim = CutRimPoint(k, count, middle, cut, radius);
                reach = Mathf.Max(reach, new Vector2(rim.x - middle.x, rim.z - middle.z).magnitude);
            }
            reach *= SpinTrunkReach;
            spinWood.Clear();
            foreach (var sample in samples) Take(shown.FitPosition(sample));
            if (mesh is not null)
                foreach (var point in mesh.ReadPoints()) Take(point);
            if (spinWood.Count == 0) return 0f;
            var line = LogLine.Top(shown) ?? shown.crownCenter;
            var best = Drop(0f);
            if (best <= SpinDrop) return 0f;
            float chosen = 0f, leastRoll = float.MaxValue;
            // Tries +10, -10, +20 and so on up to 180, skipping -180 because it equals 180. Among
            // spins whose drop is within SpinDrop, the one with the least roll wins. Until one
            // qualifies, the spin with the smallest drop below Drop(0) is kept.
            for (float step = SpinStep; step <= 180f; step += SpinStep)
                for (int sign = 1; sign >= -1; sign -= 2)
                {
                    var degrees = sign * step;
                    if (degrees == -180f) continue;
                    var drop = Drop(degrees);
                    if (drop <= SpinDrop)
                    {
                        var roll = Mathf.Abs(HingeFall.RollLeft(SpunBy(drawn, lying, shown, stage, degrees),
                            lying, shown.Stem, line));
                        if (roll < leastRoll)
                        {
                            leastRoll = roll;
                            chosen = degrees;
                        }
                    }
                    else if (leastRoll == float.MaxValue && drop < best)
                    {
                        best = drop;
                        chosen = degrees;
                    }
                }
            return chosen;

            void Take(Vector3 point)
            {
                if (point.y >= cut && point.y <= top
                    && new Vector2(point.x - middle.x, point.z - middle.z).magnitude <= reach)
                    spinWood.Add(point);
            }

            float Drop(float degrees)
            {
                var spun = SpunBy(drawn, lying, shown, stage, degrees);
                var hinge = CutHinge(spun, lying, shown, stage);
                var laid = HingeFall.Turn(spun, lying, 1f, 0f, hinge, shown.Stem, line);
                float lowest = float.MaxValue;
                foreach (var wood in spinWood) lowest = Mathf.Min(lowest, laid.MultiplyPoint3x4(wood).y);
                return laid.MultiplyPoint3x4(hinge).y - lowest;
            }
        }

        /// <summary>
        /// The hinge is the rim point reaching furthest, in drawn space, along the horizontal part
        /// of the lying log's up axis, which is the edge the log tips over. A log lying straight up
        /// has no direction, so the cut middle is used.
        /// </summary>
        Vector3 CutHinge(Matrix4x4 drawn, Matrix4x4 lying, VegetationSpecies.Stage shown, int stage)
        {
            var cut = broken / Mathf.Max(0.0001f, ((Vector3)drawn.GetColumn(1)).magnitude);
            var middle = new Vector3(shown.Stem.x, cut, shown.Stem.z);
            var along = (Vector3)lying.GetColumn(1);
            along.y = 0f;
            if (along.sqrMagnitude < 1e-10f) return middle;
            var radius = TrunkRadius(stage);
            var count = CutRimCount;
            var hinge = middle;
            var furthest = float.MinValue;
            for (int k = 0; k < count; k++)
            {
                var point = CutRimPoint(k, count, middle, cut, radius);
                var reach = Vector3.Dot(drawn.MultiplyVector(point - middle), along);
                if (!(reach <= furthest))
                {
                    furthest = reach;
                    hinge = point;
                }
            }
            return hinge;
        }

        /// <summary>
        /// The hinge rim's length when it has at least three points, otherwise 16 points on a
        /// circle.
        /// </summary>
        int CutRimCount => logHingeRim is { Length: >= 3 } rim ? rim.Length : 16;

        /// <summary>
        /// Uses the given rim only when the count matches its length. Otherwise it places point k
        /// on a circle of the trunk radius around the middle.
        /// </summary>
        Vector3 CutRimPoint(int k, int count, Vector3 middle, float cut, float radius)
        {
            if (count == logHingeRim?.Length) return new Vector3(logHingeRim[k].x, cut, logHingeRim[k].y);
            var angle = 2f * Mathf.PI * k / count;
            return middle + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
        }

        /// <summary>
        /// When a broken log lies over its stump, this finds how far the stump's front rim reaches
        /// along the fall and how far back the log's rim points below cut height reach. It returns
        /// the push along the log's own axis that clears the overlap plus StumpClearance. For
        /// example, a front of 0.30 against a back of 0.25 moves the log 0.07 horizontally.
        /// </summary>
        Vector3 PastStump(Matrix4x4 standing, Matrix4x4 laid, VegetationSpecies.Stage shown, int stage)
        {
            if (!(broken > 0f)) return Vector3.zero;
            var along = (Vector3)laid.GetColumn(1);
            var flat = new Vector3(along.x, 0f, along.z);
            var length = flat.magnitude;
            if (length < 1e-5f) return Vector3.zero;
            flat /= length;
            var cut = standing;
            cut.m13 -= LogSink(standing, shown);
            var level = broken / Mathf.Max(0.0001f, ((Vector3)cut.GetColumn(1)).magnitude);
            var middle = new Vector3(shown.Stem.x, level, shown.Stem.z);
            var cutY = cut.MultiplyPoint3x4(middle).y;
            var radius = TrunkRadius(stage);
            var count = CutRimCount;
            float stumpFront = float.MinValue, logBack = float.MaxValue;
            for (int k = 0; k < count; k++)
            {
                var point = CutRimPoint(k, count, middle, level, radius);
                stumpFront = Mathf.Max(stumpFront, Vector3.Dot(cut.MultiplyPoint3x4(point), flat));
                var lying = laid.MultiplyPoint3x4(point);
                if (lying.y < cutY) logBack = Mathf.Min(logBack, Vector3.Dot(lying, flat));
            }
            var overlap = stumpFront + StumpClearance - logBack;
            if (!(logBack < float.MaxValue) || !(overlap > 0f)) return Vector3.zero;
            return along * (overlap / length);
        }

        /// <summary>
        /// Samples the crown at the given fall share: 12 points around its widest ring, 12 on a
        /// ring lowered at 45 degrees, and one at the bottom. It keeps the point with the least
        /// ground clearance and is true once that clearance is at or below zero.
        /// </summary>
        public bool CrownTouches(float share, Func<float, float, float> groundAt, out Vector3 touch)
        {
            touch = default;
            if (species == null || pose < 0f || fall is not { } log || copies.Count == 0
                || variant >= species.variants.Count || ground == null) return false;
            var standing = LogStanding(copies[0], Anchor(copies[0], Root.transform.localToWorldMatrix), out var stage);
            if (stage >= species.variants[variant].stages.Count) return false;
            var shown = species.variants[variant].stages[stage];
            if (shown.crownRadius <= 0f) return false;
            var between = LogFallAt(standing, shown, stage, Laid(standing, shown, stage, log), share, 0f);
            var lowest = float.MaxValue;
            // The crown reaches as far below its centre as above it, but never below 20% of the
            // height. For example, height 10 and centre 7 give a bottom of 4.
            var bottom = Mathf.Max(0.2f * shown.height, shown.height - 2f * (shown.height - shown.crownCenter.y));
            for (int ring = 0; ring < 3; ring++)
            {
                float across = ring == 0 ? 1f : ring == 1 ? 0.7071f : 0f;
                float down = ring == 0 ? 0f : ring == 1 ? 0.7071f : 1f;
                for (int k = 0; k < (ring == 2 ? 1 : 12); k++)
                {
                    var angle = k * Mathf.PI / 6f;
                    var r = shown.crownRadius * across;
                    var point = between.MultiplyPoint3x4(new Vector3(
                        shown.crownCenter.x + r * Mathf.Cos(angle),
                        shown.crownCenter.y - (shown.crownCenter.y - bottom) * down,
                        shown.crownCenter.z + r * Mathf.Sin(angle)));
                    var (x, z) = SiteFrame.FromUnity(point);
                    var clearance = point.y - groundAt(x, z);
                    if (!(clearance >= lowest))
                    {
                        lowest = clearance;
                        touch = point;
                    }
                }
            }
            return lowest <= 0f;
        }

        /// <summary>
        /// The same log matrix PlaceLog draws at this share and off, but without the shyness matrix
        /// and the extra drop, with height set to the stage height.
        /// </summary>
        public bool LogFallMatrix(float share, float off, out Matrix4x4 between, out float height)
        {
            between = default;
            height = 0f;
            if (species == null || pose < 0f || fall is not { } log || copies.Count == 0
                || variant >= species.variants.Count || ground == null) return false;
            var standing = LogStanding(copies[0], Anchor(copies[0], Root.transform.localToWorldMatrix), out var stage);
            if (stage >= species.variants[variant].stages.Count) return false;
            var shown = species.variants[variant].stages[stage];
            height = shown.height;
            between = LogFallAt(standing, shown, stage, Laid(standing, shown, stage, log), share, off);
            return true;
        }

        /// <summary>
        /// Frame data for log decay: the down vector at the trunk radius, the log lean, the stage
        /// height, and the stem's x and z LOD fit offset when the stage was fitted.
        /// </summary>
        public bool LogDecayFrame(in Matrix4x4 log, out Vector4 down, out Vector2 lean, out float height, out Vector3 stem)
        {
            down = default;
            lean = default;
            height = 0f;
            stem = default;
            if (species == null || pose < 0f || copies.Count == 0 || variant >= species.variants.Count
                || Root == null) return false;
            LogStanding(copies[0], Anchor(copies[0], Root.transform.localToWorldMatrix), out var stage);
            if (stage >= species.variants[variant].stages.Count) return false;
            var shown = species.variants[variant].stages[stage];
            down = FallenLogPose.Down(log, TrunkRadius(stage));
            lean = LogLean(shown);
            height = shown.height;
            stem = shown.lodFitted ? new Vector3(shown.lodFitOffset.x, 0f, shown.lodFitOffset.z) : Vector3.zero;
            return true;
        }

        /// <summary>
        /// The world height of the log's foot: the standing translation less the slope sink. It is
        /// null when nothing is posed.
        /// </summary>
        public float? LogFootY
        {
            get
            {
                if (species == null || pose < 0f || copies.Count == 0 || variant >= species.variants.Count
                    || Root == null) return null;
                var standing = LogStanding(copies[0], Anchor(copies[0], Root.transform.localToWorldMatrix), out var stage);
                if (stage >= species.variants[variant].stages.Count) return null;
                return standing.m13 - LogSink(standing, species.variants[variant].stages[stage]);
            }
        }

        /// <summary>
        /// Only stump models that have a height report a top, which is the sunk foot plus the stump
        /// height.
        /// </summary>
        public float? StumpTopY
            => stumpModel && stump > 0f && species != null && pose >= 0f && Root != null
                ? FootNow.y + stump : (float?)null;

        /// <summary>
        /// Uses the rounded pose, so pose 2.6 reports stage 3. For models without growth stages it
        /// scales stage 0 by the static growth size.
        /// </summary>
        public float DrawnHeight
            => species == null || pose < 0f || Root == null ? 0f
                : StageHeight(species.growthStages ? Mathf.Clamp(Mathf.RoundToInt(pose), 0, 4) : 0)
                    * Root.transform.localScale.y
                    * (species.growthStages ? 1f : StaticGrowthScales[Mathf.Clamp(Mathf.RoundToInt(pose), 0, 4)]);

        /// <summary>
        /// Without baked stem data, the radius falls back to 3% of the stage height.
        /// </summary>
        float TrunkRadius(int stage) => TrunkRadiusOf(species, variant, stage) ?? 0.03f * StageHeight(stage);

        public bool KeepsLogSize => drawnSize.HasValue;

        /// <summary>
        /// The laid pose, pushed along its axis by PastStump so a broken log does not overlap its
        /// own stump.
        /// </summary>
        Matrix4x4 Laid(Matrix4x4 standing, VegetationSpecies.Stage shown, int stage, FallenLogPose.Fall log)
        {
            var laid = LaidOnBase(standing, shown, stage, log);
            var past = PastStump(standing, laid, shown, stage);
            laid.m03 += past.x;
            laid.m13 += past.y;
            laid.m23 += past.z;
            return laid;
        }

        Matrix4x4 LaidOnBase(Matrix4x4 standing, VegetationSpecies.Stage shown, int stage, FallenLogPose.Fall log)
            => FallenLogPose.Lay(standing, shown.height, shown.crownCenter, TrunkRadius(stage), log, ground,
                shown.Stem, KeepsLogSize, LogLine.Top(shown));

        /// <summary>
        /// Stem reach at 12% of the stage height, clamped to 0.05–1.5. For example, a 20 m stage
        /// gives 2.4, which clamps to 1.5. It returns null for a variant or stage out of range.
        /// </summary>
        public static float? TrunkRadiusOf(VegetationSpecies baked, int variant, int stage)
        {
            if (baked == null || variant < 0 || variant >= baked.variants.Count
                || stage < 0 || stage >= baked.variants[variant].stages.Count) return null;
            return baked.StemReach(variant, stage,
                Mathf.Clamp(0.12f * baked.variants[variant].stages[stage].height, 0.05f, 1.5f));
        }

        /// <summary>
        /// Like TrunkRadiusOf but at 3% of the stage height, clamped to 0.05–0.4, which is nearer
        /// the foot.
        /// </summary>
        public static float? FootRadiusOf(VegetationSpecies baked, int variant, int stage)
        {
            if (baked == null || variant < 0 || variant >= baked.variants.Count
                || stage < 0 || stage >= baked.variants[variant].stages.Count) return null;
            return baked.StemReach(variant, stage,
                Mathf.Clamp(0.03f * baked.variants[variant].stages[stage].height, 0.05f, 0.4f));
        }

        /// <summary>
        /// The fall share only for an animated fall. It is null when there is no log or when a rig
        /// or posed rig drives it.
        /// </summary>
        public float? LogFallShare => !fall.HasValue || fallRig != null || logPosed ? null : logShare;

        /// <summary>
        /// How far the log's foot has moved off its base. A broken trunk is measured only once
        /// fully on the hinge (off 0), as the drift of the hinge point between the falling and spun
        /// stump matrices. While it is part way off it returns null. An unbroken trunk is measured
        /// as the horizontal distance from the stem foot, less the stump push, to the log base.
        /// </summary>
        public float? LogFootOff()
        {
            if (fall is not { } log || fallRig != null || logPosed
                || !LogFallMatrix(logShare, logOff, out var between, out _)) return null;
            var standing = LogStanding(copies[0], Anchor(copies[0], Root.transform.localToWorldMatrix), out var stage);
            var shown = species.variants[variant].stages[stage];
            if (broken > 0f && logOff < 1f)
            {
                if (logOff > 0f) return null;
                var cut = standing;
                cut.m13 -= LogSink(standing, shown);
                var laid = Laid(standing, shown, stage, log);
                var spun = SpunOnStump(cut, laid, shown, stage, logShare);
                var hinge = CutHinge(spun, laid, shown, stage);
                return Vector3.Distance(between.MultiplyPoint3x4(hinge), spun.MultiplyPoint3x4(hinge));
            }
            var foot = between.MultiplyPoint3x4(shown.Stem)
                - PastStump(standing, LaidOnBase(standing, shown, stage, log), shown, stage);
            return new Vector2(foot.x - log.Base.x, foot.z + log.Base.y).magnitude;
        }

        /// <summary>
        /// The largest relative change in axis length between standing and falling. For example, a
        /// column growing from 1.0 to 1.2 gives 0.2.
        /// </summary>
        public float? LogSizeChange()
        {
            if (!fall.HasValue || fallRig != null || logPosed
                || !LogFallMatrix(logShare, logOff, out var between, out _)) return null;
            var standing = LogStanding(copies[0], Anchor(copies[0], Root.transform.localToWorldMatrix), out _);
            float change = 0f;
            for (int i = 0; i < 3; i++)
            {
                var was = ((Vector3)standing.GetColumn(i)).magnitude;
                if (was > 1e-6f)
                    change = Mathf.Max(change, Mathf.Abs(((Vector3)between.GetColumn(i)).magnitude / was - 1f));
            }
            return change;
        }

        /// <summary>
        /// Prefers growthAge. Otherwise it uses the whole growth stage number: growth 3 gives 130,
        /// and a missing value counts as growth 1, which gives 0. The result is clamped to 0–260.
        /// </summary>
        static float GrowthAge(JObject plant)
            => Mathf.Clamp((float?)plant["growthAge"] ?? (((int?)plant["growth"] ?? 1) - 1) * StageSeconds, 0f, 260f);

        /// <summary>
        /// Uses the lattice sum when there are at least three variants and the hex cell parses.
        /// Otherwise it uses the id hash mod count.
        /// </summary>
        public static int VariantFor(string id, string hex, int count)
        {
            if (count >= 3 && LatticeSum(hex, count) is int sum) return sum;
            return (int)(HashIndex(id) % (uint)count);
        }

        /// <summary>
        /// Works on the 64-bit hex cell. It requires a mode field (bits 59–62) of 1 and a base cell
        /// (bits 45–51) not in PentagonBaseCells. For each resolution level (bits 52–55), it
        /// transforms (i, j) by alternating linear maps and adds the offsets for that level's 3-bit
        /// digit. It returns null for digit 7.
        /// </summary>
        static int? LatticeSum(string hex, int count)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length > 16
                || !ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var cell)) return null;
            if (((cell >> 59) & 15ul) != 1ul || Array.IndexOf(PentagonBaseCells, (int)((cell >> 45) & 127ul)) >= 0)
                return null;
            int resolution = (int)((cell >> 52) & 15ul);
            long i = 0L, j = 0L;
            for (int r = 1; r <= resolution; r++)
            {
                if (r % 2 == 1) (i, j) = (2L * i + j, 3L * j - i);
                else (i, j) = (3L * i - j, i + 2L * j);
                int digit = (int)((cell >> ((15 - r) * 3)) & 7ul);
                if (digit == 7) return null;
                // Reducing mod count every level keeps i and j small, so the products never
                // overflow, though they may go negative.
                i = (i + DigitI[digit]) % count;
                j = (j + DigitJ[digit]) % count;
            }
            // The double mod maps a negative sum into 0 to count - 1. For example, -2 mod 3 gives
            // -2, then (-2 + 3) % 3 gives 1.
            return (int)(((i + j) % count + count) % count);
        }

        /// <summary>
        /// FNV-1a over the string's UTF-16 chars with wrapping uint arithmetic, so the result
        /// depends only on the characters.
        /// </summary>
        static uint HashIndex(string index)
        {
            uint hash = 2166136261u;
            foreach (var ch in index) hash = (hash ^ ch) * 16777619u;
            return hash;
        }

        /// <summary>
        /// Lays the cover out again only when its mask signature changed, then poses it so the new
        /// positions show.
        /// </summary>
        public void RefreshCover(SiteData.Cell cell, Func<float, float, float> groundY)
        {
            if (!low || !hasApplied || cell == null || CoverSlots == null) return;
            if (CoverSlots(cell, Id).Item3 == coverSignature) return;
            PlaceGroundCover(cell, new Vector2(placed.x, placed.y), groundY);
            SetPose(pose);
        }

        public bool CoverStale(SiteData.Cell cell)
            => low && hasApplied && cell != null && CoverSlots != null && CoverSlots(cell, Id).Item3 != coverSignature;

        /// <summary>
        /// Deferral only applies before the first layout and when the cover is not kept. Then every
        /// copy is hidden until a later call. The layout is rebuilt when the cell, position or mask
        /// signature changes. Each used copy takes its position and turn from a precomputed
        /// placement or from PlaceCopy, with a scale from the layout's scale, across, height and
        /// along.
        /// </summary>
        void PlaceGroundCover(SiteData.Cell cell, Vector2 position, Func<float, float, float> groundY)
        {
            using (PerfMarkers.CoverPlace.Auto())
            {
                var slots = CoverSlots?.Invoke(cell, Id);
                if (layout == null && DeferCoverLayout != null && slots is { } pending && pending.Item2 >= 0
                    && !GroundCoverLayout.IsKept(look, cell, position, RockField.Active, RockField.SiteSeed,
                        pending.Item1, pending.Item2)
                    && DeferCoverLayout(Id))
                {
                    foreach (var copy in copies) copy.used = false;
                    UpdatePresenceTargets();
                    return;
                }
                var signature = slots?.Item3;
                if (layout == null || layoutHex != cell.index || layoutPosition != position || signature != coverSignature)
                {
                    layout = slots is { Item2: >= 0 } mask
                        ? GroundCoverLayout.Layout(look, cell, position, RockField.Active, RockField.SiteSeed,
                            mask.Item1, mask.Item2)
                        : GroundCoverLayout.Layout(look, cell, position, RockField.Active, RockField.SiteSeed);
                    coverSignature = signature;
                    layoutHex = cell.index;
                    layoutPosition = position;
                    layoutFrame = Time.frameCount;
                }
                var creeper = GroundCoverMask.IsCreeper(look);
                GroundCoverLayout.TryPlaced(layout, out var placement);
                for (int i = 0; i < copies.Count; i++)
                {
                    var copy = copies[i];
                    copy.used = i < layout.Count;
                    if (!copy.used) continue;
                    var lay = layout[i];
                    Vector3 at;
                    Quaternion turn;
                    if (placement == null) (at, turn) = GroundCoverLayout.PlaceCopy(in lay, position, creeper, groundY);
                    else
                    {
                        at = placement.At[i];
                        turn = placement.Turn[i];
                    }
                    var scale = new Vector3(lay.Scale * lay.Across, lay.Scale * lay.Height, lay.Scale * lay.Along);
                    // Model copies take world transforms directly. Instance copies store them
                    // relative to the root, because Anchor multiplies by the root matrix later.
                    if (copy.copy != null)
                    {
                        var transform = copy.copy.transform;
                        transform.position = at;
                        transform.rotation = turn;
                        transform.localScale = scale;
                    }
                    else
                    {
                        copy.localPosition = Root.transform.InverseTransformPoint(at);
                        copy.localRotation = Quaternion.Inverse(Root.transform.rotation) * turn;
                        copy.localScale = scale;
                    }
                }
                UpdatePresenceTargets();
            }
        }

        /// <summary>
        /// Wires are kept only with at least one line and a positive stem share. Trees just store
        /// the lists, while ground cover recomputes which copies stay present.
        /// </summary>
        public void SetTrunks(IReadOnlyList<Vector3> list, IReadOnlyList<(Vector2, Vector2)> wireLines = null,
            float stemShare = 0f)
        {
            trunks = list;
            wires = wireLines != null && wireLines.Count > 0 && stemShare > 0f ? wireLines : null;
            wireStemShare = stemShare;
            if (!low) return;
            UpdatePresenceTargets();
        }

        /// <summary>
        /// The stem radius at WireStemTop, scaled by the horizontal growth scale. Without baked
        /// reach it falls back to the species flare times (pose + 1) / 5. For example, pose 4 gives
        /// the full flare and pose 0 gives 20% of it.
        /// </summary>
        public float WireStemRadius()
        {
            if (low) return 0f;
            var (horizontal, vertical) = RootScale(Mathf.Clamp(targetPose, 0f, 4f));
            if (species != null && species.StageCount > 0)
            {
                int stage = Mathf.Clamp(Mathf.FloorToInt(targetPose), 0, species.StageCount - 1);
                if (species.StemReach(variant, stage, WireStemTop / Mathf.Max(0.05f, vertical)) is float reach)
                    return reach * horizontal;
            }
            return GroundKeepOuts.Flare(speciesId) * Mathf.Clamp01((targetPose + 1f) / 5f) * horizontal;
        }

        /// <summary>
        /// A copy's target is 0 when a trunk keeps it away or it lies on a wire, and 1 otherwise.
        /// On the first call, and on the frame the layout was rebuilt, presence snaps to the
        /// target. Otherwise it fades through StepPresence, and WakeIfMoving resumes ticking.
        /// </summary>
        void UpdatePresenceTargets()
        {
            if (layout == null) return;
            var at = new Vector2(placed.x, placed.y);
            var snap = !hasPresence || Time.frameCount == layoutFrame;
            for (int i = 0; i < copies.Count && i < layout.Count; i++)
            {
                var lay = layout[i];
                float target = GroundCoverLayout.Suppressed(in lay, at, trunks)
                    || GroundCoverLayout.OnWire(in lay, at, wires, wireStemShare) ? 0f : 1f;
                var copy = copies[i];
                if (copy.presenceTarget == target) continue;
                copy.presenceTarget = target;
                if (snap) copy.presence = target;
                else presenceMoving = true;
            }
            WakeIfMoving();
            hasPresence = true;
            if (snap && pose >= 0f) SetPose(pose);
        }

        /// <summary>
        /// Moves each copy's presence toward its target and sets presenceMoving again only if some
        /// copy still has not arrived.
        /// </summary>
        bool StepPresence(float elapsed)
        {
            var stepped = false;
            presenceMoving = false;
            foreach (var copy in copies)
            {
                if (copy.presence == copy.presenceTarget) continue;
                copy.presence = Mathf.MoveTowards(copy.presence, copy.presenceTarget, elapsed / PresenceSeconds);
                stepped = true;
                if (copy.presence != copy.presenceTarget) presenceMoving = true;
            }
            return stepped;
        }

        public IReadOnlyList<GroundCoverLayout.Copy> GroundCover => layout;

        /// <summary>
        /// Does nothing while the world is paused. Each frame counts at most 0.05 s, so a long
        /// stall cannot make pose jump, and Advance runs once 0.025 s has built up.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (LivingWorld.Paused) return;
            sinceUpdate += Mathf.Min(deltaTime, 0.05f);
            if (sinceUpdate < UpdateSeconds) return;
            var elapsed = sinceUpdate;
            sinceUpdate = 0f;
            Advance(elapsed);
        }

        public bool Moving
            => presenceMoving || !Mathf.Approximately(pose, targetPose)
                || !Mathf.Approximately(bloom, targetBloom) || !shy.Equals(shyGoal);

        /// How far the plant's first copy has faded in, 0 to 1.
        public float Alpha => copies.Count > 0 ? copies[0].presence : 0f;

        public Vector3 Position { get; private set; }

        public bool Gone { get; private set; }

        void WakeIfMoving()
        {
            if (Woken != null && Moving) Woken(this);
        }

        /// <summary>
        /// Presence and shyness step first. When pose and bloom have already settled, the plant is
        /// posed again only if one of those two moved.
        /// </summary>
        public void Advance(float elapsed)
        {
            var stepped = presenceMoving && StepPresence(elapsed);
            var shied = StepShy(elapsed);
            if (Mathf.Approximately(pose, targetPose) && Mathf.Approximately(bloom, targetBloom))
            {
                if (stepped | shied) SetPose(pose);
                return;
            }
            // For example, pose 1 with target 3 and 1 s elapsed gives 1 + 2 * 0.343, about 1.69.
            // Within 0.001 of the target it snaps there.
            var next = Mathf.Lerp(pose, targetPose, 1f - Mathf.Exp(-PoseDamping * elapsed));
            if (Mathf.Abs(next - targetPose) < 0.001f) next = targetPose;
            var max = MaxPose();
            // Beyond what can be drawn, pose holds at the cap, never going back below the current
            // pose, and records that it is waiting for stages.
            if (next > max)
            {
                next = Mathf.Max(pose, max);
                NoteWait();
            }
            var nextBloom = Mathf.Lerp(bloom, targetBloom, 1f - Mathf.Exp(-BloomDamping * elapsed));
            if (Mathf.Abs(nextBloom - targetBloom) < 0.001f) nextBloom = targetBloom;
            if (next == pose && nextBloom == bloom)
            {
                if (stepped | shied) SetPose(pose);
                return;
            }
            pose = next;
            bloom = nextBloom;
            SetPose(pose);
        }

        float MaxPose()
        {
            if (species == null || !species.Split || species.morphTargets) return 4f;
            var drawable = species.DrawableStage;
            if (drawable >= 4) return 4f;
            if (vegetation is VegetationRenderer && VegetationRenderer.StandInOf(species) != null)
            {
                if (Mathf.FloorToInt(targetPose) > drawable)
                    StageGroupFetch.Waiting(species, Mathf.Min(4, Mathf.FloorToInt(targetPose)), drawable);
                return 4f;
            }
            if (drawable < 0) return 0f;
            return drawable + CrossFadeStart(StageHeight(drawable), StageHeight(drawable + 1)) - 0.001f;
        }

        void NoteWait() => StageGroupFetch.Waiting(species, species.DrawableStage + 1, species.DrawableStage);

        /// <summary>
        /// Copy 0 has no delay. Other copies follow the layout's delay, cap and grow, or are
        /// staggered from 0.65 to 2.4; with five copies, copy 1 starts at 0.65 and copy 4 at 2.4. A
        /// copy's pose is clamp01((p - delay) / (grow, or 4 - delay)) * cap. For example, delay 1
        /// at p 2.5 gives 0.5 * 4 = 2. Root scale follows, then the instances.
        /// </summary>
        void SetPose(float value)
        {
            var p = Mathf.Clamp(value, 0f, 4f);
            if (raise > 0f) UpdateFootReach(p);
            for (int i = 0; i < copies.Count; i++)
            {
                float delay, cap = 4f, grow = 0f;
                if (layout != null && i < layout.Count)
                {
                    delay = layout[i].Delay;
                    cap = layout[i].PoseCap;
                    grow = layout[i].Grow;
                }
                else delay = i == 0 ? 0f : 0.65f + (i - 1) / Mathf.Max(1f, copies.Count - 2) * 1.75f;
                var copy = copies[i];
                // A copy is drawn only if used, past its delay (copy 0 always is) and not fully
                // faded out.
                var visible = copy.used && (i == 0 || p > delay) && copy.presence > 0.001f;
                copy.visible = visible;
                if (vegetation == null && copy.copy.activeSelf != visible) copy.copy.SetActive(visible);
                if (visible) PoseCopy(i, Mathf.Clamp01((p - delay) / (grow > 0f ? grow : 4f - delay)) * cap);
            }
            var (horizontal, vertical) = RootScale(p);
            Root.transform.localScale = new Vector3(horizontal, vertical, horizontal);
            if (vegetation != null) UpdateInstances();
        }

        /// <summary>
        /// The stage height blended linearly to the fractional pose and scaled by the vertical root
        /// scale. Models without growth stages use the static growth size at the rounded pose.
        /// </summary>
        float PoseHeight(float value)
        {
            var p = Mathf.Clamp(value, 0f, 4f);
            var vertical = RootScale(p).vertical;
            if (!species.growthStages)
                return StageHeight(0) * vertical * StaticGrowthScales[Mathf.Clamp(Mathf.RoundToInt(p), 0, 4)];
            int stage = Mathf.FloorToInt(p);
            return Mathf.Lerp(StageHeight(stage), StageHeight(Mathf.Min(stage + 1, 4)), p - stage) * vertical;
        }

        /// <summary>
        /// A raised tree without a stump sinks as if it were TreeUnderFoot tall, with at most 0.7
        /// of raise as the cut. Everything else uses the given height, or the SinkAsMap override,
        /// and the stored cut height.
        /// </summary>
        float SlopeSink(float height)
        {
            if (raise > 0f && stump <= 0f)
                return Stumps.Sink(TreeFooting.Sink(footSlope, TreeUnderFoot), Mathf.Min(raise, 0.7f));
            return Stumps.Sink(TreeFooting.Sink(footSlope, sinkHeight > 0f ? sinkHeight : height), sinkCut);
        }

        public void SinkAsMap(float height) => sinkHeight = height;

        public void TakeLevelOf(int handle)
        {
            if (vegetation != null && copies.Count > 0) vegetation.TakeLevel(copies[0].primary, handle);
        }

        public int PrimaryCopy => copies.Count > 0 ? copies[0].primary : -1;

        /// <summary>
        /// Roots are attached once a raised, instance-drawn tree exists and destroyed when the
        /// raise goes to zero. They are then told the current stump and nurse log.
        /// </summary>
        void UpdateRoots(in Record plant)
        {
            if (raise > 0f && roots == null && vegetation != null && species != null)
                roots = TrunkRoots.Attach(this, plant.Form, plant.UnderFoot);
            else if (raise <= 0f && roots != null)
            {
                UnityEngine.Object.Destroy(roots.gameObject);
                roots = null;
            }
            roots?.SetStump(plant.UnderFoot);
            roots?.SetLog(plant.NurseLog);
        }

        public bool StandsUp
            => !fall.HasValue && dead.Phase != DeadPhase.Log && dead.Phase != DeadPhase.Razed;

        public float FootRaise => raise;

        /// <summary>
        /// The foot after the slope sink. Stumps use the sink actually taken off, because it
        /// depended on the stage height drawn.
        /// </summary>
        public Vector3 FootNow
            => footSlope > SpinDrop && species.growthStages && !species.morphTargets
                ? Position + Vector3.down * (stump > 0f ? sinkShown : SlopeSink(0f))
                : Position;

        public float PoseNow => Mathf.Max(pose, 0f);

        /// <summary>
        /// Converts the seed fraction back to radians.
        /// </summary>
        public float RootPhase => seed * 6.2832f;

        public float StemAtStage(int stage) => TrunkRadius(stage);

        public float FootStemAtStage(int stage) => FootRadiusOf(species, variant, stage) ?? TrunkRadius(stage);

        public float WidthAt(float value) => RootScale(value).horizontal;

        /// <summary>
        /// The URP _BaseColor of the first material of the stage at the rounded pose, or white when
        /// there is none.
        /// </summary>
        public Color BarkColor
        {
            get
            {
                var stages = species?.variants[variant].stages;
                var materials = stages != null && stages.Count > 0
                    ? stages[species.growthStages ? Mathf.Clamp(Mathf.RoundToInt(pose), 0, stages.Count - 1) : 0].materials
                    : null;
                return materials != null && materials.Length > 0 && materials[0] != null
                    && materials[0].HasProperty("_BaseColor")
                    ? materials[0].GetColor("_BaseColor") : Color.white;
            }
        }

        /// <summary>
        /// The URP _BaseMap texture of the same material BarkColor reads, or null.
        /// </summary>
        public Texture BarkTexture
        {
            get
            {
                var stages = species?.variants[variant].stages;
                var materials = stages != null && stages.Count > 0
                    ? stages[species.growthStages ? Mathf.Clamp(Mathf.RoundToInt(pose), 0, stages.Count - 1) : 0].materials
                    : null;
                return materials != null && materials.Length > 0 && materials[0] != null
                    && materials[0].HasProperty("_BaseMap")
                    ? materials[0].GetTexture("_BaseMap") : null;
            }
        }

        /// <summary>
        /// The ground height at the plant and central-difference slopes over 2 m. For example,
        /// ground 10.2 at x + 1 and 9.8 at x - 1 gives an x slope of 0.2. The z slope is negated.
        /// With no ground function it returns the root height less the raise, with flat slopes.
        /// </summary>
        public (float, float, float) GroundPlane()
        {
            if (ground == null) return (Position.y - raise, 0f, 0f);
            float x = placed.x, z = placed.y;
            return (ground(x, z),
                0.5f * (ground(x + 1f, z) - ground(x - 1f, z)),
                -0.5f * (ground(x, z + 1f) - ground(x, z - 1f)));
        }

        public float EasedHeight => species == null || pose < 0f ? 0f : PoseHeight(pose);

        float StageHeight(int stage)
        {
            var stages = species.variants[variant].stages;
            return stages[Mathf.Clamp(stage, 0, stages.Count - 1)].height;
        }

        /// <summary>
        /// For each copy, a hidden copy releases both handles, and a fading copy is scaled by
        /// smoothstep of its presence. Logs go to PlaceLog. Standing copies get the shyness and
        /// habit matrix first. Without growth stages one stage-0 handle is drawn. Morph targets
        /// draw one handle whose morph is the bloom at stage 4 and the eased fraction below it.
        /// Otherwise StageBlend splits the copy into an incoming upper stage and an outgoing lower
        /// one.
        /// </summary>
        void UpdateInstances()
        {
            var root = Root.transform.localToWorldMatrix;
            for (int i = 0; i < copies.Count; i++)
            {
                var copy = copies[i];
                if (!copy.visible)
                {
                    Release(ref copy.primary);
                    Release(ref copy.secondary);
                    continue;
                }
                var anchor = Anchor(copy, in root);
                if (copy.presence < 1f) anchor *= Matrix4x4.Scale(Vector3.one * Mathf.SmoothStep(0f, 1f, copy.presence));
                if (fall is { } log && dead.Phase == DeadPhase.Log && ground != null)
                {
                    PlaceLog(copy, i, anchor, log);
                    continue;
                }
                anchor = ShyMatrixNow() * anchor;
                if (!species.growthStages)
                {
                    Place(ref copy.primary, 0, anchor, 1f, false, i);
                    Release(ref copy.secondary);
                    continue;
                }
                var p = Mathf.Clamp(copy.pose, 0f, 4f);
                // Capped at 3, so pose 4 reads as stage 3 with fraction 1 and the blend ends on
                // stage 4.
                int stage = Mathf.Min(3, Mathf.FloorToInt(p));
                float f = p - stage, s = f * f * (3f - 2f * f);
                if (species.morphTargets)
                {
                    stage = Mathf.FloorToInt(p);
                    Place(ref copy.primary, stage, anchor, 1f, false, i, stage == 4 ? bloom : s);
                    Release(ref copy.secondary);
                    continue;
                }
                var (lower, upper, fade, lowerScale, upperScale) =
                    StageBlend(StageHeight(stage), StageHeight(stage + 1), stage, f);
                // Once stage 4 is fully in and bloom has started, primary keeps stage 4 and
                // secondary draws the bloom stage as outgoing, both at fade 1 - bloom.
                if (stage == 3 && fade >= 1f && species.bloomStage >= 0 && bloom > 0.001f)
                {
                    Place(ref copy.primary, 4, anchor, 1f - bloom, false, i);
                    Place(ref copy.secondary, species.bloomStage, anchor, 1f - bloom, true, i);
                }
                else
                {
                    Place(ref copy.primary, upper, anchor * Matrix4x4.Scale(Vector3.one * upperScale), fade, false, i);
                    if (fade < 1f)
                        Place(ref copy.secondary, lower, anchor * Matrix4x4.Scale(Vector3.one * lowerScale), fade, true, i);
                    else Release(ref copy.secondary);
                }
            }
        }

        /// <summary>
        /// Only copy 0 becomes the log, and the others are released. A rig that matches the drawn
        /// stage and variant draws the rig bodies, keeping RigSinkKept of the slope sink. Otherwise
        /// any earlier rig pose is cleared once. A fall in progress blends the level scale from 1
        /// to 1/stretch with the share, and a finished fall draws the laid matrix.
        /// </summary>
        void PlaceLog(Copy copy, int index, Matrix4x4 anchor, FallenLogPose.Fall log)
        {
            Release(ref copy.secondary);
            if (index > 0 || logHidden)
            {
                Release(ref copy.primary);
                return;
            }
            var standing = LogStanding(copy, anchor, out var stage);
            if (fallRig != null && fallRig.stage == stage && fallRig.variant == variant)
            {
                var rigged = standing;
                if (footSlope > SpinDrop && species.growthStages && !species.morphTargets)
                    rigged.m13 -= SlopeSink(StageHeight(stage) * ((Vector3)standing.GetColumn(1)).magnitude) * RigSinkKept;
                Place(ref copy.primary, stage, ShyMatrixNow() * rigged, 1f, false, index, 0f, true);
                if (copy.primary >= 0) vegetation.SetLogPose(copy.primary, fallRig, fallPose, fallFoot, fallReach);
                logPosed = copy.primary >= 0;
                return;
            }
            if (logPosed && copy.primary >= 0) vegetation.SetLogPose(copy.primary, null, null, default(Vector3), 0f);
            logPosed = false;
            var shown = species.variants[variant].stages[stage];
            var laid = Laid(standing, shown, stage, log);
            var stretch = FallenLogPose.Stretch(standing, shown.height, log, KeepsLogSize);
            if (logShare < 1f || logDrop > 0f || logOff < 1f)
            {
                var falling = ShyMatrixNow() * LogFallAt(standing, shown, stage, laid, logShare, logOff);
                falling.m13 -= logDrop;
                Place(ref copy.primary, stage, falling, 1f, false, index, 0f, true,
                    1f / Mathf.Lerp(1f, stretch, logShare), LogLean(shown));
                return;
            }
            Place(ref copy.primary, stage, laid, 1f, false, index, 0f, true, 1f / stretch, LogLean(shown));
        }

        /// <summary>
        /// Picks the stage the standing tree draws, which is the upper stage of the blend. It
        /// scales the anchor by that stage's scale and clamps the stage to the variant's stage
        /// count.
        /// </summary>
        Matrix4x4 LogStanding(Copy copy, Matrix4x4 anchor, out int stage)
        {
            var p = Mathf.Clamp(copy.pose, 0f, 4f);
            float scale = 1f;
            if (!species.growthStages) stage = 0;
            else if (species.morphTargets) stage = Mathf.FloorToInt(p);
            else
            {
                int lower = Mathf.Min(3, Mathf.FloorToInt(p));
                var blend = StageBlend(StageHeight(lower), StageHeight(lower + 1), lower, p - lower);
                stage = blend.Item2;
                scale = blend.Item5;
            }
            stage = Mathf.Clamp(stage, 0, species.variants[variant].stages.Count - 1);
            return anchor * Matrix4x4.Scale(Vector3.one * scale);
        }

        /// <summary>
        /// Returns (lower, upper, fade, lowerScale, upperScale). For low 4 and high 8, reach is
        /// min(5, 5.66) = 5. The lower stage stretches toward 5 (scale 1.25) until t is about 0.33.
        /// It then fades into the upper stage, drawn at target / 8 but at least 0.8 of it. Before
        /// the start both stages are the lower one with fade 1, and a zero height skips blending.
        /// </summary>
        public static (int, int, float, float, float) StageBlend(float low, float high, int stage, float t)
        {
            if (low <= 0f || high <= 0f) return (stage, stage, 1f, 1f, 1f);
            var reach = Mathf.Min(MaxStageStretch * low, Mathf.Sqrt(low * high));
            var start = CrossFadeStart(low, high);
            var target = Target(t);
            var lowerScale = Mathf.Min(target, reach) / low;
            var upperScale = Mathf.Clamp(target / high, 0.8f, 1f);
            if (t < start) return (stage, stage, 1f, lowerScale, lowerScale);
            var f = Mathf.Clamp01((t - start) / StageFadePose);
            return (stage, stage + 1, f * f * (3f - 2f * f), lowerScale, upperScale);

            float Target(float u)
            {
                u = Mathf.Clamp01(u);
                return Mathf.Lerp(low, high, u * u * (3f - 2f * u));
            }
        }

        /// <summary>
        /// Bisects 20 times for the t at which the eased height reaches the stretch limit. For low
        /// 4 and high 8 that is about 0.33. A zero height gives 1, meaning no fade, and the result
        /// is capped at a fixed upper bound.
        /// </summary>
        public static float CrossFadeStart(float low, float high)
        {
            if (low <= 0f || high <= 0f) return 1f;
            var reach = Mathf.Min(MaxStageStretch * low, Mathf.Sqrt(low * high));
            float below = 0f, above = 1f;
            for (int i = 0; i < 20; i++)
            {
                var mid = (below + above) / 2f;
                if (Target(mid) < reach) below = mid;
                else above = mid;
            }
            return Mathf.Min(above, 0.9692308f);

            float Target(float u)
            {
                u = Mathf.Clamp01(u);
                return Mathf.Lerp(low, high, u * u * (3f - 2f * u));
            }
        }

        /// <summary>
        /// The horizontal offset of the log line's top from the stem, per unit of height. For
        /// example, a top at (0.5, 10, 0) over a stem at the origin gives (0.05, 0).
        /// </summary>
        static Vector2 LogLean(VegetationSpecies.Stage shown)
            => LogLine.Top(shown) is { } top && top.y > 0.001f
                ? new Vector2((top.x - shown.Stem.x) / top.y, (top.z - shown.Stem.z) / top.y)
                : default;

        /// <summary>
        /// Standing copies sink on slopes. A stump model is squashed vertically so the baked cut
        /// lands at the stump height: a 1.2 m cut at scale 1 with a 0.6 m stump gives a squash of
        /// 0.5. A new handle is added and then given all per-handle state again (shadow-only wind
        /// copy, selection, colours, stress, look, override), because the renderer keeps that state
        /// per handle. An existing handle is only moved.
        /// </summary>
        void Place(ref int handle, int stage, Matrix4x4 matrix, float fade, bool outgoing, int copy,
            float morph = 0f, bool lying = false, float levelScale = 1f, Vector2 lean = default)
        {
            if (!lying && footSlope > SpinDrop && species.growthStages && !species.morphTargets)
                matrix.m13 -= sinkShown = SlopeSink(StageHeight(stage) * matrix.lossyScale.y);
            if (stumpModel && stump > 0f)
            {
                var surface = StumpSurfaces.Get(species.key, variant, stage);
                if (surface != null && surface.cut > 0f)
                {
                    var squash = stump / (surface.cut * matrix.lossyScale.y);
                    matrix.m01 *= squash;
                    matrix.m11 *= squash;
                    matrix.m21 *= squash;
                }
            }
            if (handle < 0)
            {
                handle = vegetation.Add(species, variant, stage, matrix, seed, fade, outgoing, morph, !Seated);
                if (handle >= 0 && copy == 0 && windModel != null) vegetation.SetShadowOnly(handle, true);
                if (handle >= 0 && selected) vegetation.SetSelected(handle, true);
                if (handle >= 0 && leafColor != null) vegetation.SetLeafColor(handle, species, leafColor);
                if (handle >= 0 && reproColor != null) vegetation.SetReproColor(handle, species, reproColor);
                if (handle >= 0 && !stress.IsNone) vegetation.SetShadeStress(handle, stress);
                if (handle >= 0 && !growthLook.IsNone) vegetation.SetGrowthLook(handle, growthLook);
                if (handle >= 0 && lookOverridden) vegetation.SetLookOverride(handle, true);
            }
            else vegetation.Set(handle, species, variant, stage, matrix, fade, outgoing, morph, !Seated);
            // Dead looks vary by shape. Lying logs get their down frame, level scale and lean, and
            // a cut when broken. Standing trees with a negative stump get a cut, and palms with
            // fronds get their trunk radius and lean.
            if (handle >= 0 && !dead.IsNone)
                vegetation.SetDeadLook(handle, lying
                    ? broken > 0f
                        ? dead.WithLog(FallenLogPose.Down(matrix, TrunkRadius(stage)), levelScale, lean)
                            .WithCut(-broken / Mathf.Max(0.001f, matrix.lossyScale.y * levelScale))
                        : dead.WithLog(FallenLogPose.Down(matrix, TrunkRadius(stage)), levelScale, lean)
                    : stump < 0f ? dead.WithCut(stump / Mathf.Max(0.001f, matrix.lossyScale.y))
                    : dead.Fronds ? StandingPalm(dead, stage) : dead);
        }

        DeadLook StandingPalm(DeadLook dead, int stage)
        {
            if (variant < 0 || variant >= species.variants.Count
                || stage < 0 || stage >= species.variants[variant].stages.Count) return dead;
            return dead.WithTrunk(TrunkRadius(stage), LogLean(species.variants[variant].stages[stage]));
        }

        /// <summary>
        /// Whether copy 0 is drawn and anchored, its pose, and the placed (x, z, yaw).
        /// </summary>
        public (bool, float, Vector3) PerchState
            => copies.Count != 0
                ? (copies[0].visible && Anchored(copies[0]), copies[0].pose, placed)
                : (false, 0f, placed);

        bool Anchored(Copy copy) => copy.copy != null || vegetation != null && Root != null;

        /// <summary>
        /// A model copy's world matrix, or the root matrix times the copy's stored local transform.
        /// </summary>
        static Matrix4x4 Anchor(Copy copy, in Matrix4x4 root)
            => copy.copy != null
                ? copy.copy.transform.localToWorldMatrix
                : root * Matrix4x4.TRS(copy.localPosition, copy.localRotation, copy.localScale);

        /// <summary>
        /// Writes at most as many perches and blooms as the caller's arrays hold, in world space
        /// for the stage copy 0 draws, and returns how many were written.
        /// </summary>
        public (int, int) WorldPerches(Vector3[] perches, Vector3[] blooms)
        {
            if (vegetation == null || copies.Count == 0 || !copies[0].visible || !Anchored(copies[0])) return (0, 0);
            var stages = species.variants[variant].stages;
            if (stages.Count == 0) return (0, 0);
            var matrix = ShyMatrixNow() * Anchor(copies[0], Root.transform.localToWorldMatrix);
            int stage = 0;
            if (species.growthStages)
            {
                var p = Mathf.Clamp(copies[0].pose, 0f, 4f);
                if (species.morphTargets) stage = Mathf.FloorToInt(p);
                else
                {
                    int lower = Mathf.Min(3, Mathf.FloorToInt(p));
                    var (_, upper, _, _, scale) = StageBlend(StageHeight(lower), StageHeight(lower + 1), lower, p - lower);
                    stage = upper;
                    matrix *= Matrix4x4.Scale(Vector3.one * scale);
                }
            }
            var shown = stages[Mathf.Clamp(stage, 0, stages.Count - 1)];
            int perchCount = Mathf.Min(perches.Length, shown.perches?.Length ?? 0);
            for (int i = 0; i < perchCount; i++) perches[i] = matrix.MultiplyPoint3x4(shown.perches[i]);
            int bloomCount = Mathf.Min(blooms.Length, shown.blooms?.Length ?? 0);
            for (int i = 0; i < bloomCount; i++) blooms[i] = matrix.MultiplyPoint3x4(shown.blooms[i]);
            return (perchCount, bloomCount);
        }

        public bool ShyCrown(out CrownShyness.Crown crown, out float middle)
        {
            crown = default;
            middle = 0f;
            return dead.IsNone && StandingCrown(out crown, out middle);
        }

        /// <summary>
        /// Uses targetPose rather than the current pose, so neighbours react to where growth is
        /// heading. Radius and middle share are blended between the two stages around it. Stumps,
        /// logs, ground cover, model copies and wind-model plants have no crown.
        /// </summary>
        public bool StandingCrown(out CrownShyness.Crown crown, out float middle)
        {
            crown = default;
            middle = 0f;
            if (vegetation == null || species == null || low || !hasApplied || windModel != null || fall.HasValue
                || stump != 0f || copies.Count == 0 || copies[0].copy != null) return false;
            var stages = species.variants[variant].stages;
            if (stages.Count == 0) return false;
            var p = Mathf.Clamp(targetPose, 0f, 4f);
            var width = RootScale(p).horizontal;
            float radius, share;
            if (!species.growthStages)
            {
                radius = VegetationRenderer.CanopyCrownRadius(stages[0])
                    * StaticGrowthScales[Mathf.Clamp(Mathf.RoundToInt(p), 0, 4)];
                share = MiddleShare(stages[0]);
            }
            else
            {
                int lower = Mathf.Min(3, Mathf.FloorToInt(p));
                float t = p - lower;
                var lowerStage = stages[Mathf.Clamp(lower, 0, stages.Count - 1)];
                var upperStage = stages[Mathf.Clamp(lower + 1, 0, stages.Count - 1)];
                radius = Mathf.Lerp(VegetationRenderer.CanopyCrownRadius(lowerStage),
                    VegetationRenderer.CanopyCrownRadius(upperStage), t);
                share = Mathf.Lerp(MiddleShare(lowerStage), MiddleShare(upperStage), t);
            }
            var height = PoseHeight(p);
            var at = Root.transform.position;
            crown = new CrownShyness.Crown(at.x, at.z, radius * width, height);
            middle = Mathf.Max(0.1f, height * share);
            return crown.Radius > 0f && crown.Height > 0f;
        }

        /// <summary>
        /// The crown centre's share of the stage height, clamped to 0.2–0.9. It is 0.6 when either
        /// value is missing.
        /// </summary>
        static float MiddleShare(VegetationSpecies.Stage stage)
        {
            if (!(stage.height > 0.01f) || !(stage.crownCenter.y > 0f)) return 0.6f;
            return Mathf.Clamp(stage.crownCenter.y / stage.height, 0.2f, 0.9f);
        }

        /// <summary>
        /// Ignored once destroyed or fallen, and for a dead plant after its first goal. The first
        /// goal and any snap apply at once, and later goals are eased by StepShy.
        /// </summary>
        public void ShyGoal(in CrownShyness.Shape goal, bool snap)
        {
            if (Gone || fall.HasValue || !dead.IsNone && shyEver) return;
            shyGoal = goal;
            if (snap || !shyEver)
            {
                shyEver = true;
                if (shy.Equals(goal)) return;
                shy = goal;
                if (vegetation != null && pose >= 0f) SetPose(pose);
                return;
            }
            WakeIfMoving();
        }

        bool StepShy(float elapsed)
        {
            if (shy.Equals(shyGoal)) return false;
            // Eases at ShyDamping per second and snaps to the goal once Near reports it close.
            var next = CrownShyness.Shape.Lerp(in shy, in shyGoal, 1f - Mathf.Exp(-ShyDamping * elapsed));
            shy = next.Near(in shyGoal) ? shyGoal : next;
            return true;
        }

        // What each one fires with and how it eases: a felled crown settles out of its
        // shyness over ShyFallSeconds.
        CrownShyness.Shape ShyNow()
        {
            if (shyFallAt < 0f) return shy;
            // For example, 0.3 s into a 0.6 s settle gives t = 0.5. At t = 1 the settle ends and
            // shyFallAt resets.
            float t = Mathf.SmoothStep(0f, 1f, (Time.time - shyFallAt) / ShyFallSeconds);
            if (t >= 1f) { shyFallAt = -1f; return CrownShyness.Shape.None; }
            return CrownShyness.Shape.Lerp(in shyFrom, in CrownShyness.Shape.None, t);
        }

        /// <summary>
        /// The habit lean applies fully to a standing tree and not at all to fallen logs or stumps.
        /// During a settle it fades from 1 to 0 over ShyFallSeconds, and the shyness matrix is
        /// applied after the habit matrix.
        /// </summary>
        Matrix4x4 ShyMatrixNow()
        {
            if (Root == null) return Matrix4x4.identity;
            var ease = fall.HasValue || stump > 0f ? 0f : 1f;
            if (shyFallAt >= 0f)
                ease = 1f - Mathf.SmoothStep(0f, 1f, (Time.time - shyFallAt) / ShyFallSeconds);
            var now = ShyNow();
            var root = Root.transform.position;
            var brake = now.IsNone ? Matrix4x4.identity : CrownShyness.Matrix(in now, root);
            if (!(ease > 0f)) return brake;
            return brake * CrownHabit.Matrix(habitKey, habitRanges, root, ease, habitSpread);
        }

        public string RibbonTieKind { get; private set; }
        public Vector3 RibbonOutward { get; private set; }

        /// <summary>
        /// Asks the species for the mount on the stage copy 0 draws. It clears RibbonTieKind first,
        /// so a failed call leaves no stale kind.
        /// </summary>
        public bool RibbonMount(out Vector3 centre, out Vector3 up,
            out float radius, out float height)
        {
            RibbonTieKind = null;
            if (!DrawnStage(out var m, out var stage))
            {
                centre = up = default; radius = height = 0f;
                return false;
            }
            species.RibbonMount(m, variant, stage, out centre, out up, out radius, out height,
                out var kind, out var outward);
            RibbonTieKind = kind;
            RibbonOutward = outward;
            return true;
        }

        public bool WorldOwlPerch(out Vector3 perch)
        {
            perch = default;
            if (DrawnStage(out var matrix, out var stage)
                && species.variants[variant].stages[stage].barkShell is { } shell)
                return shell.OwlPerch(in matrix, out perch);
            return false;
        }

        /// <summary>
        /// The matrix copy 0 is drawn with: the same stage choice as UpdateInstances, the slope
        /// sink, then DrawnGround.Seat. Ground cover, model copies and hidden copies give false.
        /// </summary>
        bool DrawnStage(out Matrix4x4 matrix, out int stageIndex)
        {
            matrix = default; stageIndex = 0;
            if (low || vegetation == null || species == null
                || copies.Count == 0 || !copies[0].visible || !Anchored(copies[0])) return false;
            var stages = species.variants[variant].stages;
            if (stages.Count == 0) return false;
            var copy = copies[0];
            matrix = ShyMatrixNow() * Anchor(copy, Root.transform.localToWorldMatrix);
            if (species.growthStages)
            {
                var pose = Mathf.Clamp(copies[0].pose, 0f, 4f);
                if (species.morphTargets)
                    stageIndex = Mathf.FloorToInt(pose);
                else
                {
                    int low = Mathf.Min(3, Mathf.FloorToInt(pose));
                    var (_, upper, _, _, scale) = StageBlend(StageHeight(low), StageHeight(low + 1),
                        low, pose - low);
                    stageIndex = upper;
                    matrix *= Matrix4x4.Scale(Vector3.one * scale);
                }
            }
            stageIndex = Mathf.Clamp(stageIndex, 0, stages.Count - 1);
            if (footSlope > SpinDrop && species.growthStages && !species.morphTargets)
                matrix.m13 -= SlopeSink(StageHeight(stageIndex) * matrix.lossyScale.y);
            matrix = DrawnGround.Seat(matrix, out _);
            return true;
        }

        /// <summary>
        /// When a foot reach is shown, the bark surface starts above the stump. The reach in metres
        /// is steps * 0.02, so 5 steps give 0.1 m, divided by the surface's PerMeter.
        /// </summary>
        public bool BarkSurfaceNow(out BarkSurface surface)
        {
            surface = default;
            if (!DrawnStage(out var matrix, out var stage)) return false;
            var drawn = species.variants[variant].stages[stage];
            surface = new BarkSurface(drawn.barkShell, drawn.barkMesh, matrix);
            if (raise > 0f && DrawnFootReach > 0 && !StumpBarkOff)
                surface = BarkSurface.OnStump(drawn.barkShell, drawn.barkMesh, matrix,
                    DrawnFootReach * StumpClearance / surface.PerMeter, Mathf.Max(drawn.height, 0.01f));
            return surface.Ok;
        }

        public bool BarkFootNow(out BarkSurface surface, out float reach, out float stageHeight)
        {
            reach = stageHeight = 0f;
            if (!BarkSurfaceNow(out surface)) return false;
            DrawnStage(out _, out var stage);
            stageHeight = Mathf.Max(species.variants[variant].stages[stage].height, 0.01f);
            reach = DrawnFootReach * StumpClearance / surface.PerMeter;
            return true;
        }

        public bool WindNow(out CopyWindData wind)
        {
            wind = default;
            return DrawnStage(out _, out _) && vegetation.CopyWind(copies[0].primary, out wind);
        }

        /// <summary>
        /// Always leaves the handle at -1, so releasing twice does nothing.
        /// </summary>
        void Release(ref int handle)
        {
            if (handle >= 0) vegetation.Remove(handle);
            handle = -1;
        }

        /// <summary>
        /// Clears every stage shape, then sets the lower stage to (1 - s) * peak and adds s * peak
        /// to the upper one. For example, p 2.5 gives s 0.5, so YoungAdult and Teen are each at
        /// half peak. Near pose 4, Mature and MatureBloom share weight by bloom.
        /// </summary>
        void PoseCopy(int index, float value)
        {
            var (model, morphs) = (copies[index].copy, copies[index].morphs);
            copies[index].pose = value;
            var p = Mathf.Clamp(value, 0f, 4f);
            int low = Mathf.FloorToInt(p), high = Mathf.Min(4, low + 1);
            float f = p - low, s = f * f * (3f - 2f * f);
            foreach (var (renderer, map, peak) in morphs)
            {
                for (int i = 1; i < map.Length; i++)
                    if (map[i] >= 0) renderer.SetBlendShapeWeight(map[i], 0f);
                if (low > 0 && map[low] >= 0) renderer.SetBlendShapeWeight(map[low], (1f - s) * peak[low]);
                if (high > 0 && high != low && map[high] >= 0)
                    renderer.SetBlendShapeWeight(map[high], renderer.GetBlendShapeWeight(map[high]) + s * peak[high]);
                if (p >= 3.999f && map[Bloom] >= 0 && map[4] >= 0)
                {
                    renderer.SetBlendShapeWeight(map[4], (1f - bloom) * peak[4]);
                    renderer.SetBlendShapeWeight(map[Bloom], bloom * peak[Bloom]);
                }
            }
            // A static-growth model: the SAME geometry at every size, so grow it
            // with a scale instead.
            if (staticGrowth)
            {
                var scale = Vector3.one * Mathf.Lerp(StaticGrowthScales[low], StaticGrowthScales[high], s);
                if (model != null) model.transform.localScale = scale;
                else copies[index].localScale = scale;
            }
        }

        // A drawn size wins over the saved proportional scale, which wins over the
        // authored height curve. An unsupported scaling rule is reported instead of
        // silently becoming 1.0.
        (float horizontal, float vertical) RootScale(float stage)
        {
            if (drawnSize is { } size) return size;
            if (proportionalScale is float proportion)
            {
                if (scalingRule is null) return (proportion, proportion);
                if (scalingRule == ScalingRule)
                {
                    // Nothing changes up to stage 1, and the full proportion is reached by stage 2
                    // with smoothstep easing. For example, proportion 1.2 at stage 1.5 gives 1.1.
                    float t = Mathf.Clamp01(stage - 1f), eased = t * t * (3f - 2f * t);
                    float scale = 1f + (proportion - 1f) * eased;
                    return (scale, scale);
                }
                ReportScaleError("Unsupported plant scaling rule '" + scalingRule
                    + "'. Use a compatible saved plant record.");
                return (1f, 1f);
            }
            return (1f, authoredHeights is null ? 1f : HeightScale(authoredHeights, stage, heightFactor));
        }

        /// <summary>
        /// A factor outside 0.5–1.8 is reported and ignored. Stages 0 and 1 are never scaled, and
        /// stage 2 is kept at least 5% taller than stage 1. For heights [1, 2, 4, 8, 12] with
        /// factor 0.5, the targets are [1, 2, 2.1, 4, 6], so stage 2 scales by 2.1 / 4 = 0.525.
        /// </summary>
        float HeightScale(float[] heights, float stage, float factor)
        {
            if (factor < 0.5f || factor > 1.8f)
            {
                ReportScaleError($"Tree height factor {factor} must be between 0.5 and 1.8.");
                return 1f;
            }
            if (Mathf.Approximately(factor, 1f) || stage <= 1f) return 1f;

            float[] target = new float[5];
            for (int i = 0; i < 5; i++)
                target[i] = i < 2 ? heights[i] : heights[i] * factor;
            target[2] = Mathf.Max(target[2], heights[1] * 1.05f);

            int low = Mathf.Min(4, Mathf.FloorToInt(stage));
            int high = Mathf.Min(4, low + 1);
            float f = Mathf.Min(1f, stage - low);
            float eased = f * f * (3f - 2f * f);
            return Mathf.Lerp(target[low], target[high], eased)
                / Mathf.Lerp(heights[low], heights[high], eased);
        }

        /// <summary>
        /// Logs at most once per plant, because RootScale runs on every pose.
        /// </summary>
        void ReportScaleError(string message)
        {
            if (reportedScaleError) return;
            reportedScaleError = true;
            Debug.LogError("Plant " + Id + ": " + message);
        }

        // The baked stage heights, averaged over the species' forms; with a plant id,
        // over the one form that id is drawn as.
        public static float[] BakedHeights(string speciesId, string plantId = null)
        {
            var species = VegetationSpecies.Load(VegetationSpecies.PlantKey(speciesId));
            if (species == null || species.variants.Count == 0) return null;
            // With a plant id, the variant comes from the id hash alone and not from the lattice
            // sum VariantFor may use.
            var variants = plantId == null ? species.variants
                : new List<VegetationSpecies.Variant>
                {
                    species.variants[(int)(HashIndex(plantId) % (uint)species.variants.Count)],
                };
            var h = new float[5];
            for (int stage = 0; stage < 5; stage++)
            {
                float top = 0f;
                foreach (var variant in variants)
                {
                    var stages = variant.stages;
                    top += species.growthStages ? StageTop(stages[Mathf.Clamp(stage, 0, stages.Count - 1)])
                        : StageTop(stages[0]) * StaticGrowthScales[stage];
                }
                h[stage] = top / variants.Count;
            }
            // Null if any stage has no height, so callers never divide by zero.
            return Array.TrueForAll(h, t => t > 0f) ? h : null;
        }

        /// <summary>
        /// Averages the canopy crown radius per whole pose over every variant that has stages. It
        /// is null when there are none or when any radius is zero.
        /// </summary>
        public static float[] BakedCrownRadii(string speciesId)
        {
            var species = VegetationSpecies.Load(VegetationSpecies.PlantKey(speciesId));
            if (species == null) return null;
            var radii = new float[5];
            int counted = 0;
            foreach (var variant in species.variants)
            {
                var stages = variant.stages;
                if (stages == null || stages.Count == 0) continue;
                counted++;
                for (int i = 0; i < 5; i++)
                    radii[i] += species.growthStages
                        ? VegetationRenderer.CanopyCrownRadius(stages[Mathf.Min(i, stages.Count - 1)])
                        // Static growth scales the whole stand, so the reach does too.
                        : VegetationRenderer.CanopyCrownRadius(stages[0]) * StaticGrowthScales[i];
            }
            if (counted == 0) return null;
            for (int i = 0; i < 5; i++) radii[i] /= counted;
            return Array.TrueForAll(radii, r => r > 0f) ? radii : null;
        }

        /// <summary>
        /// Prefers the bounds top and falls back to the stored stage height when the bounds are
        /// empty.
        /// </summary>
        static float StageTop(VegetationSpecies.Stage stage)
            => stage.bounds.max.y > 0f ? stage.bounds.max.y : stage.height;

        // The top this plant draws at each whole pose, over all of its used copies.
        public float[] StageHeights()
        {
            if (vegetation == null || copies.Count == 0) return null;
            var stages = species.variants[variant].stages;
            float Top(int stage) => StageTop(stages[Mathf.Clamp(stage, 0, stages.Count - 1)]);
            float CopyTop(float copyPose)
            {
                copyPose = Mathf.Clamp(copyPose, 0f, 4f);
                if (!species.growthStages)
                {
                    if (!staticGrowth) return Top(0);
                    int low4 = Mathf.FloorToInt(copyPose);
                    float s4 = copyPose - low4;
                    return Top(0) * Mathf.Lerp(StaticGrowthScales[low4],
                        StaticGrowthScales[Mathf.Min(4, low4 + 1)], s4 * s4 * (3f - 2f * s4));
                }
                if (species.morphTargets) return Top(Mathf.FloorToInt(copyPose));
                // Over the cross-fade two drawn sizes coexist; the taller one
                // paints the top.
                int low = Mathf.Min(3, Mathf.FloorToInt(copyPose));
                var (l, u, fade, lowerScale, upperScale) = StageBlend(StageHeight(low),
                    StageHeight(low + 1), low, copyPose - low);
                float tall = Top(u) * upperScale;
                return fade < 1f ? Mathf.Max(tall, Top(l) * lowerScale) : tall;
            }
            var result = new float[5];
            for (int stage = 0; stage < 5; stage++)
            {
                float top = 0f;
                for (int i = 0; i < copies.Count; i++)
                {
                    if (!copies[i].used) continue;
                    float delay, cap = 4f, grow = 0f, across = 1f;
                    if (layout != null && i < layout.Count)
                    {
                        var lay = layout[i];
                        delay = lay.Delay; cap = lay.PoseCap; grow = lay.Grow;
                        across = lay.Scale * lay.Height;
                    }
                    else delay = i == 0 ? 0f
                        : 0.65f + (i - 1) / Mathf.Max(1f, copies.Count - 2) * 1.75f;
                    // The same delay, cap and grow rule as SetPose, but ignoring presence and
                    // multiplied by the layout's scale times height.
                    if (i <= 0 || stage > delay)
                        top = Mathf.Max(top, CopyTop(Mathf.Clamp01((stage - delay)
                            / (grow > 0 ? grow : 4f - delay)) * cap) * across);
                }
                result[stage] = top;
            }
            return Array.TrueForAll(result, t => t > 0f) ? result : null;
        }

        /// <summary>
        /// Cached per species id. Measuring a model copy through MeasureHeight resets the root
        /// scale and poses copy 0, so the next SetPose has to follow it.
        /// </summary>
        float[] AuthoredHeights()
        {
            if (AuthoredHeightCache.TryGetValue(speciesId, out float[] cached)) return cached;
            float[] heights = new float[5];
            for (int i = 0; i < 5; i++)
            {
                heights[i] = species == null ? MeasureHeight(i)
                    : species.growthStages ? StageHeight(i)
                    : StageHeight(0) * StaticGrowthScales[i];
            }
            bool valid = Array.TrueForAll(heights, h => h > 0f);
            if (!valid) Debug.LogError("Plant model '" + speciesId
                + "' needs positive measured heights at all five growth sizes.");
            return AuthoredHeightCache[speciesId] = valid ? heights : null;
        }

        public void ShowPose(float value)
        {
            pose = targetPose = value;
            SetPose(value);
        }

        /// <summary>
        /// Resets the root scale to 1 and poses copy 0 as side effects that it does not undo.
        /// Instance drawing reads the baked heights. Model copies bake skinned meshes so morph
        /// weights count, and take the world vertical extent.
        /// </summary>
        public float MeasureHeight(int pose)
        {
            Root.transform.localScale = Vector3.one;
            PoseCopy(0, pose);
            float low = float.MaxValue, high = float.MinValue;
            if (vegetation != null)
                return species.growthStages ? StageHeight(pose)
                    : StageHeight(0) * StaticGrowthScales[Mathf.Clamp(pose, 0, 4)];
            foreach (var renderer in copies[0].copy.GetComponentsInChildren<Renderer>())
            {
                Mesh baked;
                Matrix4x4 local;
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    baked = new Mesh();
                    skinned.BakeMesh(baked);
                    local = skinned.transform.localToWorldMatrix;
                }
                else if (renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh)
                {
                    baked = filter.sharedMesh;
                    local = renderer.transform.localToWorldMatrix;
                }
                else continue;
                foreach (var vertex in baked.vertices)
                {
                    float y = local.MultiplyPoint3x4(vertex).y;
                    if (y < low) low = y;
                    if (y > high) high = y;
                }
                if (renderer is SkinnedMeshRenderer) UnityEngine.Object.Destroy(baked);
            }
            return high > low ? high - low : 0f;
        }

        /// <summary>
        /// Applies the growth scale for the current pose times the factor, never below 0.001 so the
        /// matrix stays invertible.
        /// </summary>
        public void Shrink(float factor)
        {
            var (horizontal, vertical) = RootScale(Mathf.Clamp(pose, 0f, 4f));
            Root.transform.localScale = new Vector3(horizontal, vertical, horizontal)
                * Mathf.Max(0.001f, factor);
            if (vegetation != null) UpdateInstances();
        }

        /// <summary>
        /// True for poses from 1.9 up to but not including 3.1.
        /// </summary>
        public bool ShowsStageThree => pose >= 1.9f && pose < 3.1f;

        // direction is in map metres. bend: 0 upright - 1 lying on the ground.
        public void Trample(Quaternion upright, Vector2 direction, float bend, float factor)
        {
            var (horizontal, vertical) = RootScale(Mathf.Clamp(pose, 0f, 4f));
            Vector3 fall = SiteFrame.ToUnity(direction.x, 0f, direction.y);
            Vector3 axis = Vector3.Cross(Vector3.up, fall.sqrMagnitude > 1e-6f ? fall.normalized : Vector3.forward);
            // Bend 1 tips the plant 82 degrees about the horizontal axis square to the direction
            // and squashes its height to 55%.
            Root.transform.rotation = Quaternion.AngleAxis(82f * bend, axis) * upright;
            Root.transform.localScale = new Vector3(horizontal,
                vertical * Mathf.Lerp(1f, 0.55f, bend), horizontal) * Mathf.Max(0.001f, factor);
            if (vegetation != null) UpdateInstances();
        }

        /// <summary>
        /// Marks the plant gone and drops Woken first so nothing wakes it. It leaves the stump seat
        /// lists and releases every handle, then destroys the root immediately outside play mode.
        /// </summary>
        public void Destroy()
        {
            Gone = true;
            Woken = null;
            if (stumpModel) StumpSeats.Forget(this);
            StumpSeats.Unwait(seatTrunk, this);
            if (vegetation != null)
                foreach (var copy in copies) { Release(ref copy.primary); Release(ref copy.secondary); }
            if (Application.isPlaying) UnityEngine.Object.Destroy(Root);
            else UnityEngine.Object.DestroyImmediate(Root);
        }

        void CrownShyness.ITarget.ShyGoal(in CrownShyness.Shape goal, bool snap) => ShyGoal(in goal, snap);

        /// <summary>
        /// Per-copy state. primary and secondary are renderer handles, or -1 when none, and are
        /// owned by this plant. secondary only holds an outgoing stage while one is being
        /// cross-faded.
        /// </summary>
        sealed class Copy
        {
            public GameObject copy;
            public Vector3 localPosition;
            public List<(SkinnedMeshRenderer, int[], float[])> morphs;
            public float pose;
            public Quaternion localRotation = Quaternion.identity;
            public Vector3 localScale = Vector3.one;
            public bool visible = true;
            public int primary = -1;
            public int secondary = -1;
            public bool used = true;
            public float presence = 1f;
            public float presenceTarget = 1f;
        }

        public struct Record
        {
            public string Id, Species, ScalingRule, LeafColor, ReproColor;
            public long? SuppressedAt;
            public GrowthLook Look;
            public float X, Z;
            public float? Rotation;
            public float? ProportionalScale;
            public float GrowthAge, HeightFactor;
            public int GrowthCap;
            public float Raise;
            public string UnderFoot, Form, NurseLog;
            public bool Tree, Enhanced;

            /// <summary>
            /// A plant under groundCover or groundCovers is not a tree and skips the tree-only
            /// fields. Raise is stored in centimetres and converted to metres.
            /// </summary>
            public static Record Read(JObject plant, bool enhanced)
            {
                var position = plant["position"] as JObject;
                var tree = !((plant.Parent as JProperty)?.Name == "groundCover"
                    || (plant.Parent?.Parent as JProperty)?.Name == "groundCovers");
                return new Record
                {
                    Id = (string)plant["id"], Species = (string)plant["species"],
                    X = (float?)position?["x"] ?? 0, Z = (float?)position?["z"] ?? 0,
                    Rotation = (float?)plant["rotation"], LeafColor = (string)plant["leafColor"],
                    ReproColor = (string)plant["reproColor"],
                    SuppressedAt = tree ? (long?)plant["suppressedAt"] : null,
                    GrowthAge = PlantVisual.GrowthAge(plant), GrowthCap = PlantIndex.GrowthCapOf(plant),
                    Tree = tree, ProportionalScale = tree ? (float?)plant["proportionalScale"] : null,
                    ScalingRule = (string)plant["crownEnvelope"]?["scalingRule"]
                        ?? (string)plant["proportionalScaleRule"],
                    HeightFactor = tree ? (float?)plant["heightFactor"] ?? 1f : 1f,
                    Enhanced = enhanced,
                    Raise = tree ? FallenTrees.FootCm(plant) / 100f : 0f,
                    UnderFoot = tree ? Stumps.UnderFoot(plant) : null,
                    NurseLog = tree ? FallenTrees.NurseLogOf(plant) : null,
                };
            }

            /// <summary>
            /// Builds the same record from an index entry. Enhanced also needs an id.
            /// </summary>
            public static Record From(PlantIndex.Plant plant, float growthAge) => new()
            {
                Id = plant.Id, Species = plant.Species, X = plant.X, Z = plant.Z,
                Rotation = plant.Rotation, LeafColor = plant.LeafColor,
                ReproColor = plant.ReproColor, GrowthAge = growthAge,
                GrowthCap = plant.GrowthCap,
                SuppressedAt = plant.Tree ? plant.SuppressedAt : null, Look = plant.Look,
                Raise = plant.Foot, UnderFoot = plant.UnderFoot, Form = plant.Form,
                NurseLog = plant.Tree ? plant.NurseLog : null,
                Tree = plant.Tree, ProportionalScale = plant.Tree ? plant.ProportionalScale : null,
                ScalingRule = plant.ScalingRule,
                HeightFactor = plant.Tree ? plant.HeightFactor ?? 1f : 1f,
                Enhanced = plant.Id != null && plant.Enhanced,
            };

            /// <summary>
            /// Compares every field, so any change to the record makes Apply run in full.
            /// </summary>
            public bool Same(in Record other)
                => X == other.X && Z == other.Z
                && Rotation == other.Rotation && GrowthAge == other.GrowthAge
                && GrowthCap == other.GrowthCap
                && Tree == other.Tree && ProportionalScale == other.ProportionalScale
                && HeightFactor == other.HeightFactor && Enhanced == other.Enhanced
                && ScalingRule == other.ScalingRule && Species == other.Species
                && Id == other.Id && LeafColor == other.LeafColor
                && ReproColor == other.ReproColor && SuppressedAt == other.SuppressedAt
                && Look == other.Look && Raise == other.Raise
                && UnderFoot == other.UnderFoot && Form == other.Form
                && NurseLog == other.NurseLog;
        }

        /// <summary>
        /// The inputs of the last MeasureSpin call and its result. The rim is compared by
        /// reference.
        /// </summary>
        sealed class SpinMemo
        {
            public VegetationSpecies.Stage shown;
            public Vector2[] rim;
            public Matrix4x4 drawn, lying;
            public float broken, degrees;
        }
    }
}
