using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using Torlavex.Vegetation;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Torlavex.World
{
    /// <summary>
    /// Mapped trees from the site data, one per canopy. A canopy whose species has a baked body becomes an
    /// instance in the shared vegetation renderer, or a stand-in until that body arrives. Without one, the
    /// mapped near and far models are instantiated as the fallback. Kiawe canopies pick one of the library's
    /// close versions by hash.
    /// </summary>
    public sealed class MappedCanopies
    {
        /// <summary>
        /// The shared renderer. When it is null, EstimatedInstance, StandIn and the Kiawe path all
        /// refuse to instance, so every canopy falls back to a prefab model.
        /// </summary>
        IPlantInstances vegetation;
        /// <summary>
        /// Screen-relative height at which EstimatedTree's LOD group switches: above it the near
        /// model draws, and below it, down to 0.0001, the far model draws.
        /// </summary>
        const float NearDetailScreenHeight = 0.08f;

        /// <summary>
        /// Model-fallback trees keyed by canopy id. ApplyRemoved hides and shows these with
        /// SetActive, and Shown reads their activeSelf.
        /// </summary>
        private readonly Dictionary<string, GameObject> byId = new Dictionary<string, GameObject>();
        /// <summary>
        /// Trees in the shared vegetation renderer, keyed like <see cref="byId"/>.
        /// </summary>
        readonly Dictionary<string, int> instances = new Dictionary<string, int>();
        /// <summary>
        /// The removed set as of the last ApplyRemoved. It is swapped with next on each publish
        /// rather than copied, so neither field can be readonly.
        /// </summary>
        HashSet<string> removed = new HashSet<string>();
        /// <summary>
        /// Scratch set that ApplyRemoved fills with the incoming ids before comparing them with
        /// removed.
        /// </summary>
        HashSet<string> next = new HashSet<string>();
        /// <summary>
        /// Refilled on every publish that gets past the early return, and read by consumers through
        /// LastChanged until the next one.
        /// </summary>
        readonly HashSet<string> changed = new HashSet<string>();
        /// <summary>
        /// Tree count (byId plus instances) at the last publish. Starting at -1 forces the first
        /// ApplyRemoved to publish every tree.
        /// </summary>
        int appliedTrees = -1;
        readonly Dictionary<string, Footprint> footprints = new Dictionary<string, Footprint>();
        /// <summary>
        /// Each instanced tree's drawn height.
        /// </summary>
        readonly Dictionary<string, float> bakedHeights = new Dictionary<string, float>();
        /// <summary>
        /// Each estimated copy's species, variant, stage and matrix, keyed by canopy id.
        /// </summary>
        readonly Dictionary<string, DrawnCopy> drawnCopies = new Dictionary<string, DrawnCopy>();
        /// <summary>
        /// The LOD-fitted draw scale of each fitted Kiawe copy, keyed by canopy id.
        /// </summary>
        readonly Dictionary<string, float> meshScales = new Dictionary<string, float>();
        /// <summary>
        /// Kiawe matrices for the <c>-fallShiftTest</c> capture (kept only when that argument is given).
        /// </summary>
        readonly Dictionary<string, Matrix4x4> kiaweMatrices = new Dictionary<string, Matrix4x4>();
        /// <summary>
        /// The Kiawe species drawn under each matrix in <see cref="kiaweMatrices"/>, keyed by canopy id.
        /// </summary>
        readonly Dictionary<string, VegetationSpecies> kiaweModels = new Dictionary<string, VegetationSpecies>();
        /// <summary>
        /// Each Kiawe copy's draw slot, keyed by canopy id.
        /// </summary>
        readonly Dictionary<string, DrawnCopy> kiaweCopies = new Dictionary<string, DrawnCopy>();
        /// <summary>
        /// Which of the close Kiawe versions each canopy picked.
        /// </summary>
        readonly Dictionary<string, int> kiaweVariants = new Dictionary<string, int>();
        /// <summary>
        /// Read once when the type loads, so the argument only counts if it is present at launch.
        /// </summary>
        static readonly bool KeepsKiaweMatrices = LaunchArguments.Has("-fallShiftTest");

        /// <summary>
        /// Static, so each missing species key is logged at most once per process, across all Build
        /// calls.
        /// </summary>
        static readonly HashSet<string> reportedMissing = new HashSet<string>();
        /// <summary>
        /// Keyed by prefab object and never evicted, so each prefab's renderers are walked once.
        /// </summary>
        static readonly Dictionary<GameObject, Bounds> boundsCache = new Dictionary<GameObject, Bounds>();

        /// <summary>
        /// A placed canopy's position, crown radius, height and yaw.
        /// </summary>
        public readonly struct Footprint
        {
            /// <param name="species">The canopy's species id.</param>
            public Footprint(string id, string species, float x, float z, float radius, float height, float yaw)
            {
                Id = id;
                Species = species;
                X = x;
                Z = z;
                Radius = radius;
                Height = height;
                Yaw = yaw;
            }

            public readonly string Id;
            public readonly string Species;
            public readonly float X;
            public readonly float Z;
            /// <summary>
            /// Half the crown diameter. For Kiawe it is half the fitted prefab's larger horizontal
            /// extent, which the fit makes equal to half the crown diameter.
            /// </summary>
            public readonly float Radius;
            public readonly float Height;
            /// <summary>
            /// For Kiawe, the hash-derived yaw in [0, 2π). For other canopies, the recorded yaw,
            /// even when an edge variant is drawn turned toward the open side.
            /// </summary>
            public readonly float Yaw;
        }

        /// <summary>
        /// One drawn copy, as the tools see it.
        /// </summary>
        public readonly struct DrawnCopy
        {
            /// <summary>
            /// The copy's exact draw slot: species, variant, stage and matrix.
            /// </summary>
            public DrawnCopy(VegetationSpecies species, int variant, int stage, in Matrix4x4 matrix)
            {
                Species = species;
                Variant = variant;
                Stage = stage;
                Matrix = matrix;
            }

            public readonly VegetationSpecies Species;
            /// <summary>
            /// For estimated copies, edge variants are numbered after the normal ones. Kiawe copies
            /// always use 0.
            /// </summary>
            public readonly int Variant;
            /// <summary>
            /// Every copy placed in this class uses stage 0.
            /// </summary>
            public readonly int Stage;
            public readonly Matrix4x4 Matrix;
        }

        /// <summary>
        /// Incremented by ApplyRemoved only when at least one id changed, so a consumer can skip
        /// work while this matches its cached value.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>
        /// Ids whose render state the last <see cref="ApplyRemoved"/> publish changed.
        /// </summary>
        public IReadOnlyCollection<string> LastChanged => changed;

        readonly HashSet<string> arrivedIds = new HashSet<string>();

        /// <summary>
        /// Drains the ids whose stand-in was just replaced by its baked species.
        /// </summary>
        public void TakeArrived(List<string> into)
        {
            // The early return leaves the caller's list untouched when nothing has arrived.
            if (arrivedIds.Count == 0) { return; }
            into.AddRange(arrivedIds);
            arrivedIds.Clear();
        }

        /// <summary>
        /// The current height of a mapped canopy: its drawn height when instanced, else its footprint height;
        /// null for anything else.
        /// </summary>
        public float? Height(string canopyId) =>
            canopyId != null && bakedHeights.TryGetValue(canopyId, out float height) ? height :
            canopyId != null && footprints.TryGetValue(canopyId, out Footprint f) ? f.Height :
            (float?)null;

        /// <summary>
        /// A mapped canopy's instance index in the shared renderer, or null for a model tree.
        /// </summary>
        public int? Instance(string canopyId) =>
            canopyId != null && instances.TryGetValue(canopyId, out int i) ? i : (int?)null;

        /// <summary>
        /// Every placed canopy that is not removed, for the minimap.
        /// </summary>
        public IEnumerable<Footprint> VisibleFootprints() => footprints.Values.Where(f => Shown(f.Id));

        /// <summary>
        /// byId is checked first: a model tree follows its GameObject's activeSelf, and an
        /// instanced tree is shown unless the last publish removed it. An id in neither collection
        /// counts as not shown.
        /// </summary>
        bool Shown(string id) => byId.TryGetValue(id, out GameObject go)
            ? go.activeSelf
            : instances.ContainsKey(id) && !removed.Contains(id);

        /// <summary>
        /// A canopy's footprint while it is shown (not overlay-removed).
        /// </summary>
        public Footprint? ShownFootprint(string canopyId) =>
            canopyId != null && footprints.TryGetValue(canopyId, out Footprint f) && Shown(canopyId) ? f : null;

        /// <summary>
        /// Whether a canopy is overlay-removed.
        /// </summary>
        public bool IsRemoved(string canopyId) => canopyId != null && removed.Contains(canopyId);

        /// <summary>
        /// A canopy's footprint regardless of overlay-removal.
        /// </summary>
        public Footprint? FootprintOf(string canopyId) =>
            canopyId != null && footprints.TryGetValue(canopyId, out Footprint f) ? f : null;

        /// <summary>
        /// The LOD-fitted draw scale of a Kiawe copy; null for anything else.
        /// </summary>
        public float? MeshScale(string canopyId) =>
            canopyId != null && meshScales.TryGetValue(canopyId, out float scale) ? scale : (float?)null;

        /// <summary>
        /// The draw slot kept for a Kiawe canopy when its matrices are kept; null otherwise.
        /// </summary>
        public DrawnCopy? KiaweDrawn(string canopyId)
        {
            // kiaweMatrices and kiaweModels are only filled together, and only when
            // KeepsKiaweMatrices is set. Without the launch argument this always returns null, and
            // with it the kiaweModels lookup below finds its entry.
            if (canopyId == null || !kiaweMatrices.TryGetValue(canopyId, out Matrix4x4 matrix)) { return null; }
            return new DrawnCopy(kiaweModels[canopyId], 0, 0, matrix);
        }

        /// <summary>
        /// A mapped canopy's drawn copy slot (its matrix and baked variant index), or null for anything else.
        /// </summary>
        public DrawnCopy? Drawn(string canopyId) =>
            canopyId != null && drawnCopies.TryGetValue(canopyId, out DrawnCopy drawn) ? drawn : (DrawnCopy?)null;

        /// <summary>
        /// The drawn trunk radius of a canopy's estimated or Kiawe copy, for fence clearance.
        /// </summary>
        public float? WireTrunkRadius(string canopyId)
        {
            DrawnCopy drawn;
            // Estimated copies are looked up before Kiawe copies, and either one feeds the same
            // trunk-radius call.
            return canopyId != null && (drawnCopies.TryGetValue(canopyId, out drawn) || kiaweCopies.TryGetValue(canopyId, out drawn))
                ? FenceClearance.DrawnTrunkRadius(drawn.Species, drawn.Variant, drawn.Stage, in drawn.Matrix)
                : (float?)null;
        }

        /// <summary>
        /// The close Kiawe version a canopy picked (its hash picks, <see cref="ModelLibrary.kiaweClose"/>).
        /// </summary>
        public int? KiaweVariant(string canopyId) =>
            canopyId != null && kiaweVariants.TryGetValue(canopyId, out int variant) ? variant : (int?)null;

        /// <summary>
        /// Context canopies are placed before mapped ones. groundY returns the terrain height at a
        /// site x,z, and a canopy id placed twice overwrites the earlier entries in the
        /// dictionaries.
        /// </summary>
        public static MappedCanopies Build(SiteData site, ModelLibrary models,
            Func<float, float, float> groundY, Transform parent, IPlantInstances vegetation = null)
        {
            MappedCanopies result = new MappedCanopies { vegetation = vegetation };
            // Model-fallback trees are parented under this root, which keeps its local pose under
            // parent because worldPositionStays is false.
            Transform root = new GameObject("Mapped canopies").transform;
            root.SetParent(parent, false);

            void Place(SiteData.MappedCanopy canopy)
            {
                if (result.EstimatedInstance(site, canopy, models, groundY))
                {
                    result.footprints[canopy.id] = new Footprint(canopy.id, canopy.speciesId, canopy.x, canopy.z,
                        canopy.crownDiameterMeters / 2f, canopy.heightMeters, canopy.yaw);
                    return;
                }
                GameObject tree = EstimatedTree(site, canopy, models, groundY, root);
                if (tree == null) { return; }
                result.byId[canopy.id] = tree;
                result.footprints[canopy.id] = new Footprint(canopy.id, canopy.speciesId, canopy.x, canopy.z,
                    canopy.crownDiameterMeters / 2f, canopy.heightMeters, canopy.yaw);
            }

            // Context canopies are placed like the mapped ones.
            foreach (SiteData.MappedCanopy canopy in site.contextCanopies ?? new List<SiteData.MappedCanopy>())
            {
                // Context canopies without a species id are skipped entirely.
                if (canopy.speciesId != null) { Place(canopy); }
            }

            foreach (SiteData.MappedCanopy canopy in site.mappedCanopies)
            {
                // Kiawe canopies are handled inline and never reach Place.
                if (ModelLibrary.IsMappedKiawe(canopy))
                {
                    // One of the library's close Kiawe versions, picked by hash.
                    int variant = (int)(Math.Abs((long)canopy.hash) % models.kiaweClose.Length);
                    // The pick is stored before the prefab check, so KiaweVariant answers even
                    // when that prefab is missing. For example, a hash of -7.9 with three close
                    // versions truncates to -7, takes 7, and picks 7 % 3 = 1.
                    result.kiaweVariants[canopy.id] = variant;
                    GameObject prefab = models.kiaweClose[variant];
                    if (prefab == null)
                    {
                        // Logged once under the single key "kiawe". The canopy then gets no tree
                        // and no footprint.
                        if (reportedMissing.Add("kiawe")) { Debug.LogError("No model for mapped species 'kiawe' (kiawe-close). Re-run the exporter and Torlavex ▸ Setup Project."); }
                        continue;
                    }
                    Vector3 bounds = PrefabSize(prefab);
                    // One uniform scale fits the prefab's larger horizontal extent to the crown
                    // diameter. For example, an 8 m crown over a prefab 4 m by 3.2 m across gives
                    // a scale of 2, and the tree's height follows from that scale rather than from
                    // heightMeters.
                    float scale = canopy.crownDiameterMeters / Mathf.Max(bounds.x, bounds.z);
                    Vector3 position = SiteFrame.ToUnity(canopy.x, groundY(canopy.x, canopy.z) + 0.02f, canopy.z);
                    // C# % keeps the dividend's sign, so a negative hash gives a negative
                    // remainder, and adding 2π moves it into [0, 2π). A hash of 1000 gives 1.7
                    // rad.
                    float rawYaw = (float)(canopy.hash * 0.0017 % (Math.PI * 2.0)); if (rawYaw < 0f) { rawYaw += Mathf.PI * 2f; }
                    Quaternion yaw = SiteFrame.YawToUnity(rawYaw);
                    // The height is the prefab's bounds height, or 6 when the bounds are flat,
                    // times the scale. With flat bounds and a scale of 2, the footprint records
                    // 12.
                    Footprint footprint = new Footprint(canopy.id, "kiawe", canopy.x, canopy.z,
                        Mathf.Max(bounds.x, bounds.z) * scale / 2f, (bounds.y > 0f ? bounds.y : 6f) * scale, rawYaw);
                    // The baked species of whichever Kiawe version the hash picked.
                    string versionKey = VegetationSpecies.ModelKey(prefab.name);
                    // Without a renderer nothing is loaded, so version stays null and the code
                    // below ends at the prefab.
                    VegetationSpecies version = result.vegetation == null
                        ? null : VegetationSpecies.Load(versionKey);
                    void Arrive(VegetationSpecies baked, int handle)
                    {
                        // The copy sinks by its footing depth on the local slope.
                        Vector3 raw = (position + Vector3.down * TreeFooting.Sink(
                            TreeFooting.DownhillSlope(groundY, canopy.x, canopy.z), baked.variants[0].stages[0].height * scale));
                        // Kiawe copies only ever use variant 0, stage 0 of the baked species.
                        VegetationSpecies.Stage stage = baked.variants[0].stages[0];
                        // A LOD-fitted stage shifts by its fit offset.
                        if (stage.lodFitted)
                        {
                            // Unlike PlaceEstimated, the whole fit offset is applied here,
                            // vertical part included, scaled uniformly and turned by the yaw.
                            raw -= yaw * (stage.lodFitOffset * scale);
                        }
                        // Once translation is set, the copy uses the same yaw and uniform scale as
                        // the prefab fallback would.
                        Matrix4x4 matrix = Matrix4x4.TRS(raw, yaw, Vector3.one * scale);
                        if (KeepsKiaweMatrices)
                        {
                            result.kiaweMatrices[canopy.id] = matrix;
                            result.kiaweModels[canopy.id] = baked;
                        }
                        result.kiaweCopies[canopy.id] = new DrawnCopy(baked, 0, 0, matrix);
                        // For example, a scale of 2 and a fitted y scale of 0.9 record 1.8. Copies
                        // that are not fitted get no entry, so MeshScale returns null for them.
                        if (stage.lodFitted) { result.meshScales[canopy.id] = scale * stage.lodFitScale.y; }
                        if (handle < 0)
                        {
                            // The returned index is recorded so that ApplyRemoved and Instance can
                            // address this copy later.
                            result.instances[canopy.id] = result.vegetation.Add(baked, 0, 0, matrix,
                                Seed(canopy.id), 1f, false, 0f, true);
                        }
                        else
                        {
                            result.vegetation.Set(handle, baked, 0, 0, matrix, 1f, false, 0f, true);
                        }
                        result.bakedHeights[canopy.id] = baked.variants[0].stages[0].height * scale;
                    }
                    if (version != null)
                    {
                        Arrive(version, -1);
                        result.footprints[canopy.id] = footprint;
                        continue;
                    }
                    if (result.vegetation != null && StandIns.WillArrive(versionKey))
                    {
                        if (result.StandIn(canopy.id, "kiawe", position, yaw, null, canopy.crownDiameterMeters, versionKey, Arrive))
                        {
                            result.footprints[canopy.id] = footprint;
                            continue;
                        }
                    }
                    // No baked version yet: the model prefab stands instead.
                    if (result.vegetation != null)
                    {
                        // Reported only when a renderer exists; without one, no baked body was
                        // ever looked up.
                        VegetationSpecies.ReportMissing(versionKey);
                    }
                    GameObject kiawe = models.Instantiate(prefab, root);
                    kiawe.name = canopy.id;
                    kiawe.transform.localScale = Vector3.one * scale;
                    // Shadow receiving is turned off, as in EstimatedTree's Detail.
                    foreach (Renderer r in kiawe.GetComponentsInChildren<Renderer>()) { r.receiveShadows = false; }
                    kiawe.transform.SetPositionAndRotation(position, yaw);
                    // Stored in byId rather than instances, so ApplyRemoved toggles this tree with
                    // SetActive.
                    result.byId[canopy.id] = kiawe;
                    result.footprints[canopy.id] = footprint;
                    continue;
                }
                // Mapped canopies that are not Kiawe take the same path as context canopies.
                Place(canopy);
            }
            return result;
        }

        /// <summary>
        /// A variant index from the canopy id's FNV-1a hash, for canopies that carry no mapper hash.
        /// </summary>
        public static int Variant(string id, int count)
        {
            // With zero or one choice, or no id, the result is always 0, which also keeps the
            // modulo away from zero.
            if (count <= 1 || id == null) { return 0; }
            uint hash = 2166136261u;
            // FNV-1a over the id's UTF-16 chars; the multiply relies on uint wrap-around.
            foreach (char c in id) { hash = (hash ^ c) * 16777619u; }
            return (int)(hash % count);
        }

        /// <summary>
        /// Rounds each coordinate to centimetres, so for example x 12.347 feeds 1235. Each value is
        /// hashed as four bytes, lowest first, x before z.
        /// </summary>
        public static int Variant(float x, float z, int count)
        {
            if (count <= 1) { return 0; }
            uint hash = 2166136261u;
            foreach (int q in new[] { Mathf.RoundToInt(x * 100f), Mathf.RoundToInt(z * 100f) })
                for (int shift = 0; shift < 32; shift += 8) { hash = (hash ^ (uint)((q >> shift) & 0xff)) * 16777619u; }
            return (int)(hash % count);
        }

        static float Seed(string id) => (float)(PlantWindField.TreePhase(id) / (Mathf.PI * 2.0));

        bool EstimatedInstance(SiteData site, SiteData.MappedCanopy canopy, ModelLibrary models, Func<float, float, float> groundY)
        {
            if (vegetation == null) { return false; }
            SiteData.ModelPair pair = site.mappedCanopyModels != null
                && site.mappedCanopyModels.TryGetValue(canopy.ModelsKey, out SiteData.ModelPair entry) ? entry : null;
            GameObject prefab = pair == null ? null : models.Model(pair.near);
            if (prefab == null) { return false; }
            // Uses the pair key when a far model exists and the near-only key otherwise. Load
            // falls back to the near-only key either way.
            string key = pair.far != null ? VegetationSpecies.PairKey(pair.near, pair.far) : VegetationSpecies.ModelKey(pair.near);
            VegetationSpecies baked = VegetationSpecies.Load(key) ?? VegetationSpecies.Load(VegetationSpecies.ModelKey(pair.near));
            Vector3 size = PrefabSize(prefab);
            if (baked == null)
            {
                // Until the pair is baked, the same species' measured final stage stands in.
                if (StandIns.WillArrive(key))
                {
                    string id = canopy.id, speciesId = canopy.speciesId;
                    Vector3 position = SiteFrame.ToUnity(canopy.x, groundY(canopy.x, canopy.z) + 0.11f, canopy.z);
                    Quaternion yaw = SiteFrame.YawToUnity(canopy.yaw);
                    if (StandIn(id, speciesId, position, yaw, canopy.heightMeters,
                        canopy.CrownFromDiameter ? canopy.crownDiameterMeters : (float?)null, key, (real, handle) =>
                            PlaceEstimated(site, canopy, real, size, groundY, handle)))
                    {
                        return true;
                    }
                }
                VegetationSpecies.ReportMissing(VegetationSpecies.ModelKey(pair.near));
                return false;
            }
            // A handle of -1 makes PlaceEstimated add a new instance.
            PlaceEstimated(site, canopy, baked, size, groundY, -1);
            return instances.ContainsKey(canopy.id);
        }

        void PlaceEstimated(SiteData site, SiteData.MappedCanopy canopy, VegetationSpecies baked, Vector3 size,
            Func<float, float, float> groundY, int handle)
        {
            // Uses the mapper's hash when it is nonzero, and otherwise falls back to the id hash.
            // For example, a hash of 0 with 4 variants becomes Variant(canopy.id, 4).
            int Pick(int count) =>
                canopy.hash == 0.0 ? Variant(canopy.id, count) : (int)(Math.Abs((long)canopy.hash) % count);
            // The recorded height sets the vertical scale.
            float scale = canopy.heightMeters / Mathf.Max(0.01f, size.y);
            // A crown measured by its diameter takes its horizontal scale from it instead.
            float crown = canopy.CrownFromDiameter
                ? canopy.crownDiameterMeters / Mathf.Max(0.01f, Mathf.Max(size.x, size.z)) : scale;
            // On an open windbreak edge, a species with edge variants draws one of them, facing the open side.
            float twinYaw = 0f;
            // TryOpenYaw is consulted only for species with edge variants, and twinYaw is used
            // only when it succeeds.
            bool twin = baked.edgeVariants > 0
                && WindbreakEdges.TryOpenYaw(site, canopy.x, canopy.z, out twinYaw);
            // Edge variants follow the normal ones. With 4 normal and 2 edge variants, an edge
            // Pick of 1 gives index 5, while a normal pick stays within 0 to 3.
            int edge = twin ? baked.NormalVariants + Pick(baked.edgeVariants) : Pick(baked.NormalVariants);
            Quaternion yaw = SiteFrame.YawToUnity(twin ? twinYaw : canopy.yaw);
            // The scale is not uniform: crown scale on x and z, height scale on y.
            Vector3 scales = new Vector3(crown, scale, crown);
            // A LOD-fitted stage shifts horizontally by its scaled fit offset.
            VegetationSpecies.Stage fitted = baked.variants[edge].stages[0];
            Vector3 position = SiteFrame.ToUnity(canopy.x, groundY(canopy.x, canopy.z) + 0.11f, canopy.z);
            // Only the horizontal part of the fit offset is used, scaled per axis before it is
            // turned by the yaw.
            if (fitted.lodFitted) { position -= yaw * Vector3.Scale(new Vector3(fitted.lodFitOffset.x, 0f, fitted.lodFitOffset.z), scales); }
            Matrix4x4 matrix = Matrix4x4.TRS(position, yaw, scales);
            if (handle < 0)
            {
                int added = vegetation.Add(baked, edge, 0, matrix, Seed(canopy.id), 1f, false, 0f, true);
                // A negative index means Add failed; nothing is recorded and the caller falls back.
                if (added < 0) { instances.Remove(canopy.id); return; }
                instances[canopy.id] = added;
            }
            else { vegetation.Set(handle, baked, edge, 0, matrix, 1f, false, 0f, true); }
            // For example, a 5 m stage with a vertical scale of 1.6 records 8 m. This can differ
            // from the footprint's heightMeters if the stage height differs from the prefab's
            // bounds.
            bakedHeights[canopy.id] = baked.variants[edge].stages[0].height * scale;
            // Only estimated copies go here; Kiawe copies go into kiaweCopies, and Drawn only
            // reads this map.
            drawnCopies[canopy.id] = new DrawnCopy(baked, edge, 0, matrix);
        }

        /// <summary>
        /// Draws a tree out of a species with no baked body yet, at its preview's final stage until the bake lands.
        /// </summary>
        /// <returns>Whether a stand-in stands.</returns>
        bool StandIn(string id, string speciesId, Vector3 position, Quaternion yaw,
            float? height, float? crownDiameter, string key, Action<VegetationSpecies, int> arrived)
        {
            VegetationSpecies preview = StandIns.PreviewOf(speciesId);
            if (preview == null || vegetation == null) { return false; }
            int stage = preview.StageCount - 1;
            // The variant comes from the id hash, so the same id always picks the same preview
            // variant.
            int variant = Variant(id, preview.variants.Count);
            VegetationSpecies.Stage measured = preview.variants[variant].stages[stage];
            float span = Mathf.Max(measured.bounds.size.x, measured.bounds.size.z);
            // A recorded height sets the scale; without one the crown diameter does, else 1.
            float? diameter = crownDiameter is float d && span > 0.01f ? d / span : null;
            float spanHeight = measured.bounds.size.y > 0.01f ? measured.bounds.size.y : measured.height;
            // For example, a 9 m height over a 3 m bounds height gives a scale of 3, and a 6 m
            // crown over a 2 m span also sets x and z to 3. With no height, the diameter scale
            // applies to all three axes, and with neither, the scale is 1.
            float scale = height is float h ? h / Mathf.Max(0.01f, spanHeight) : diameter ?? 1f;
            int handle = vegetation.Add(preview, variant, stage,
                Matrix4x4.TRS(position, yaw, new Vector3(diameter ?? scale, scale, diameter ?? scale)),
                Seed(id), 1f, false, 0f, true);
            // A negative handle means Add failed. Nothing is recorded, and the caller falls back.
            if (handle < 0) { return false; }
            instances[id] = handle;
            bakedHeights[id] = spanHeight * scale;
            IPlantInstances renderer = vegetation;
            StandIns.Wait(key, real =>
            {
                // A session that replaced its renderer must not draw into the dead one.
                if (renderer is Object owner && owner == null) { return; }
                // Anything that displaced the stand-in owns this id now.
                if (!instances.TryGetValue(id, out int current) || current != handle) { return; }
                arrived(real, handle);
                arrivedIds.Add(id);
            });
            return true;
        }

        /// <summary>
        /// Instantiates a canopy's near model (and far model, as a LOD, when it has one), scaled to the recorded
        /// height, and to the crown diameter horizontally when the crown is measured by it.
        /// </summary>
        static GameObject EstimatedTree(SiteData site, SiteData.MappedCanopy canopy,
            ModelLibrary models, Func<float, float, float> groundY, Transform root)
        {
            // This is the same model-pair lookup as in EstimatedInstance.
            SiteData.ModelPair pair = site.mappedCanopyModels != null
                && site.mappedCanopyModels.TryGetValue(canopy.ModelsKey, out SiteData.ModelPair entry) ? entry : null;
            GameObject prefab = pair == null ? null : models.Model(pair.near);
            GameObject distant = pair == null ? null : models.Model(pair.far);
            if (prefab == null)
            {
                // Logged once per species id, naming the near model id or noting that site.json
                // has none.
                if (reportedMissing.Add(canopy.speciesId)) { Debug.LogError($"No model for mapped species '{canopy.speciesId}' ({pair?.near ?? "no id in site.json"}). Re-run the exporter and Torlavex ▸ Setup Project."); }
                return null;
            }
            Vector3 size = PrefabSize(prefab);

            // For example, a 12 m canopy over a prefab 4 m tall gives a scale of 3. The 0.01 floor
            // keeps a flat prefab from dividing by zero.
            float scale = canopy.heightMeters / Mathf.Max(0.01f, size.y);

            // A crown measured by its diameter takes its xz scale from it; the height still lands.
            float crown = canopy.CrownFromDiameter ? canopy.crownDiameterMeters / Mathf.Max(0.01f, Mathf.Max(size.x, size.z)) : scale;

            // Scale and pose live on this holder, named after the canopy id, so both model
            // children inherit them.
            GameObject holder = new GameObject(canopy.id);

            // Canopy renderers do not receive shadows.
            Renderer[] Detail(GameObject prefab)
            {
                // Instantiated under the holder, so each model takes the holder's pose and scale.
                Renderer[] renderers = models.Instantiate(prefab, holder.transform).GetComponentsInChildren<Renderer>();
                foreach (Renderer r in renderers) { r.receiveShadows = false; }
                return renderers;
            }

            holder.transform.SetParent(root, false);
            // SetPositionAndRotation works in world space, so the pose holds whatever transform
            // root has.
            holder.transform.SetPositionAndRotation(
                SiteFrame.ToUnity(canopy.x, groundY(canopy.x, canopy.z) + 0.11f, canopy.z),
                SiteFrame.YawToUnity(canopy.yaw));
            holder.transform.localScale = new Vector3(crown, scale, crown);
            Renderer[] nearRenderers = Detail(prefab);
            // Close range shows the near model, everything smaller on screen the far model.
            if (distant != null)
            {
                // The LOD group is added only when a far model exists; otherwise the near model
                // always draws.
                LODGroup group = holder.AddComponent<LODGroup>();
                // LOD thresholds must descend, so the near entry comes first.
                group.SetLODs(new LOD[] { new LOD(NearDetailScreenHeight, nearRenderers), new LOD(0.0001f, Detail(distant)) });
                group.RecalculateBounds();
            }

            return holder;
        }

        /// <summary>
        /// Reports the renderers' visibility against the overlay's removed set, publishing only the difference.
        /// </summary>
        public void ApplyRemoved(IEnumerable<string> removedIds)
        {
            // The perf marker closes when the method returns, including on the early return.
            using var marker = PerfMarkers.MappedRemoved.Auto();
            next.Clear();
            // Duplicate ids in the input collapse into one.
            next.UnionWith(removedIds);
            // Any change in this count between calls forces a full publish below.
            int trees = byId.Count + instances.Count;

            // Bail when nothing moved since the last publish, and full-publish when the trees themselves did.
            if (trees == appliedTrees && next.SetEquals(removed)) { return; }
            bool fresh = trees != appliedTrees;
            appliedTrees = trees;

            // The ids whose state changes this publish.
            changed.Clear();
            if (fresh)
            {
                // A full publish lists every tree, whether it is a model or an instance.
                changed.UnionWith(byId.Keys);
                changed.UnionWith(instances.Keys);
            }
            else
            {
                // The symmetric difference leaves ids newly hidden or newly shown. For example,
                // removed {a, b} and next {b, c} give {a, c}.
                changed.UnionWith(removed);
                changed.SymmetricExceptWith(next);
            }

            // Swap rather than copy: the old set is cleared and refilled next call anyway.
            (removed, next) = (next, removed);
            // After the swap, removed holds this call's set and next holds the old one.
            if (changed.Count > 0) { Version++; }
            foreach (string id in changed)
            {
                // An id in changed that matches no tree fails both lookups below but is still
                // passed on to the fences.
                bool hide = removed.Contains(id);
                if (byId.TryGetValue(id, out GameObject go)) { go.SetActive(!hide); }
                if (instances.TryGetValue(id, out int index)) { vegetation.SetRemoved(index, hide); }
            }
            // The fences receive the same changed set and the new removed set.
            SiteFences.ApplyRemoved(changed, removed);
        }

        /// <summary>
        /// The size is measured in the prefab root's local space.
        /// </summary>
        public static Vector3 PrefabSize(GameObject prefab) => PrefabBounds(prefab).size;

        public static Bounds PrefabBounds(GameObject prefab)
        {
            // Cached per prefab; a prefab with no renderer caches an empty bounds.
            if (boundsCache.TryGetValue(prefab, out Bounds cached)) { return cached; }
            // The default bounds stand only if the prefab has no renderer.
            Bounds bounds = default;
            bool any = false;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>())
            {
                // A skinned mesh renderer reports its local bounds; other renderers their mesh's bounds.
                Bounds local = r is SkinnedMeshRenderer
                    ? r.localBounds
                    : r.GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
                // Expresses each renderer's bounds in the prefab root's local space.
                Bounds mesh = TransformBounds(r.transform, prefab.transform, local);
                // The first renderer seeds the bounds, so the default zero box at the origin is
                // never encapsulated.
                if (!any) { bounds = mesh; any = true; }
                else { bounds.Encapsulate(mesh); }
            }
            // The assignment's value is returned, so even an empty result is cached.
            return boundsCache[prefab] = bounds;
        }

        /// <summary>
        /// The eight corners, which bound enough for sizing tree crowns even under rotation.
        /// </summary>
        static Bounds TransformBounds(Transform child, Transform root, Bounds local)
        {
            // Maps points from the child's local space into the root's local space.
            Matrix4x4 m = root.worldToLocalMatrix * child.localToWorldMatrix;
            Vector3 c = local.center, e = local.extents;
            // Starts as a zero-size box at the mapped centre, which the eight mapped corners then
            // grow.
            Bounds result = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                // The bits of i choose the sign on each axis. For example, i = 5 gives (+, -, +).
                result.Encapsulate(m.MultiplyPoint3x4(c + Vector3.Scale(
                    e, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            }
            return result;
        }
    }

    /// <summary>
    /// Sway data for one arm of a flowering tree's renderer.
    /// </summary>
    [Serializable]
    public struct FlowerSwayArm
    {
        public string renderer;
        public Vector3 chord;
        public float length;
        public float start;
        public float span;

        public float dot;
        /// <summary>
        /// FlipWords packs this count into two 24-bit words, which floats hold exactly. Bits above
        /// 48 are dropped, and for example 16777217 gives 1 and 1.
        /// </summary>
        public long flips;

        /// <summary>
        /// A flip count split into two 24-bit words.
        /// </summary>
        public static Vector4 FlipWords(long flips) =>
            new Vector4(flips & 0xFFFFFF, (flips >> 24) & 0xFFFFFF, 0f, 0f);

        /// <summary>
        /// Zero when the reach is not positive; otherwise the inverse matrix's image of the origin and the
        /// scale-to-reach ratio.
        /// </summary>
        public static Vector4 Pad(Matrix4x4 rendererToModel, float reach)
        {
            // A reach of zero or less yields the zero vector, so the division below never sees it.
            if (reach <= 0f) { return Vector4.zero; }
            Vector3 centre = rendererToModel.inverse.MultiplyPoint3x4(Vector3.zero);
            // The fourth component is the x lossy scale over the reach; for example, 2 over 4
            // gives 0.5.
            return new Vector4(centre.x, centre.y, centre.z,
                rendererToModel.lossyScale.x / reach);
        }
    }
}
