/*
 * Holds the live view's state and answers questions about single plants, trees and animals. Plant
 * queries try the plant's drawn visual first. A dead tree's standing visual is the next choice.
 * For a pre-existing map tree, the last choice is its tallest drawn vegetation copy, found through
 * the applied digest's plant index and the world's per-hex tree list. Fallen-tree records are
 * built from a plant's last record and current pose, either on demand when its hex is razed or in
 * bulk ahead of a raze. A tree's crash is passed as a startle to every goat collection and to the
 * dogs, with one shared time and seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Live
{
    public sealed partial class WorldView : MonoBehaviour, IAnimalObstacleSource, IAnimalCoverSource, Torlavex.Play.IWorldView
    {
        /// <summary>
        /// The boards attached by KeepTimberEffects, kept so the next call can tell whether they
        /// still belong to the current dead-tree view.
        /// </summary>
        private TimberEffects timber;

        /// <summary>
        /// Keeps the timber boards under the given parent, attaching them
        /// once the view has dead trees.  Idempotent — nothing changes while
        /// the attached boards already show the current dead trees.
        /// </summary>
        public void KeepTimberEffects(UnityEngine.Transform parent, Torlavex.Play.SiteController controller)
        {
            // Reference comparison: the boards are rebuilt only when the DeadTreeView instance
            // itself has changed. A call before any dead-tree view exists does nothing.
            if (DeadTrees == null || (timber != null && timber.Trees == DeadTrees)) return;
            // The boards built for a previous dead-tree view are destroyed rather than left beside
            // the new ones.
            if (timber != null) Destroy(timber.gameObject);
            timber = TimberEffects.Attach(parent, controller, DeadTrees);
        }
        /// <summary>The goat-sized scale.</summary>
        private const float GoatScale = 0.9f;

        /// <summary>
        /// Species ids already reported as undrawable: one warning per
        /// species, not one every attach or model swap.
        /// </summary>
        public static readonly HashSet<string> UndrawableSpecies = new();

        /// <summary>
        /// Raised with a species id on the one report per species.
        /// </summary>
        public static event Action<string> SpeciesUndrawable;

        /// <summary>
        /// Reports a species with no model at most once. Later calls for the same id, and calls
        /// with a null id, return without logging or raising the event.
        /// </summary>
        public static void NoModel(string species)
        {
            // HashSet.Add both tests and records the id. A repeat returns false here, so the
            // once-only rule lasts as long as the static set keeps the id.
            if (species == null || !UndrawableSpecies.Add(species)) return;
            // The renderer's reason is added to the warning in parentheses only when it is not
            // null.
            string why = VegetationRenderer.Unavailable;
            Debug.LogWarning($"No model for species '{species}'"
                + (why != null ? $" ({why})" : "") + ": its plants are not drawn.");
            // Raised after the warning. With no subscribers the null-conditional call does
            // nothing.
            SpeciesUndrawable?.Invoke(species);
        }

        private SiteData site;
        private ModelLibrary models;
        private MappedCanopies canopies;
        private Func<float, float, float> groundY;
        private Func<float, float, float> standY;
        /// <summary>
        /// Read once per tree crash, so every animal startled by one fall gets the same time.
        /// </summary>
        private Func<double> serverNow;
        private Material fenceWood;
        private Material fenceWire;
        private DeadTreeView deadTrees;
        private GuardModels guards;
        private DecorView decor;
        private PlantWindPool wind;
        private PastureGoats pasture;
        private bool pastureLoaded;
        private Herd herd;
        private MeshFilter fencePosts;
        private MeshFilter fenceWires;
        private Material highlightTemplate;
        private VegetationRenderer vegetation;
        public Func<JObject, Action> Hold;
        private JObject showHeld;
        private Action showRelease;
        public (double, float)? ReviewGoatTime;

        /// <summary>
        /// How many plants are shown now.
        /// </summary>
        public int PlantCount => plants.Count;
        /// <summary>Plants the cap is keeping off the screen right now.</summary>
        public int PlantsLeftOut => leftOut.Count;

        /// <summary>
        /// Whether a plant is past the screen-space limit and so not
        /// placed this rebuild.
        /// </summary>
        private bool LeftOut(string id)
        {
            int limit = PlantCap.Limit;
            // A limit of zero or less turns the cap off. While fewer plants are drawn than the
            // limit, the id is dropped from the left-out set and the plant is placed. Example:
            // with a limit of 1000, a plant checked while 999 are drawn is placed; one checked
            // while 1000 are drawn is left out.
            if (limit <= 0 || plants.Count < limit) { leftOut.Remove(id); return false; }
            // Recorded so PlantsLeftOut counts it until a later check finds room and removes it.
            leftOut.Add(id);
            return true;
        }

        /// <summary>
        /// The drawn plant with this id, or null when there is none.
        /// </summary>
        public PlantVisual PlantOf(string id)
            => id != null && plants.TryGetValue(id, out PlantVisual v) ? v : null;
        public event Action<string, PlantVisual, PlantIndex.Plant> PlantCreated;

        /// <summary>
        /// Null until the dead-tree view is set. The timber, fall and crash paths all test for
        /// that.
        /// </summary>
        public DeadTreeView DeadTrees => deadTrees;
        public DecorView Decor => decor;

        /// <summary>Whether a hex is being razed now; a razed hex fells its trees.</summary>
        public Func<string, bool> Razed { get; set; }

        /// <summary>
        /// False when the hex is null or no Razed callback has been given.
        /// </summary>
        private bool RazedNow(string hex) => hex != null && Razed != null && Razed(hex);

        /// <summary>
        /// The record of a tree that falls as its hex is razed, or null when
        /// the plant does not fall or the hex is not razed.
        /// </summary>
        private JObject FellRecord(string id, string hex, PlantVisual visual)
        {
            // Every piece must be present, including a last record for the id. Any missing piece
            // gives null, and the Razed callback is never asked.
            if (deadTrees == null || hex == null || visual == null || Razed == null
                || !lastRecords.TryGetValue(id, out var last)) return null;
            JObject fell = FellCandidate(id, last.Item1, visual);
            // The candidate is built before Razed is called, so the callback is consulted only for
            // a plant that would actually fall.
            return fell != null && Razed(hex) ? fell : null;
        }

        /// <summary>
        /// The dead-tree record a standing tree would leave at its current
        /// growth, or null for a plant that does not fall.
        /// </summary>
        private JObject FellCandidate(string id, PlantVisual.Record record, PlantVisual visual)
        {
            // Only trees fall, and only when their current pose is zero or more.
            if (!record.Tree || visual.CurrentPose < 0f) return null;
            // Growth is one-based, and poses just under a whole number round up. Pose 1.96 gives
            // floor(2.01) + 1 = 3. Pose 1.9 gives floor(1.95) + 1 = 2.
            int growth = Mathf.FloorToInt(visual.CurrentPose + 0.05f) + 1;
            // Whether a species falls at that growth is decided by DeadTreeView.Fells, before any
            // record is built.
            if (!DeadTreeView.Fells(record.Species, growth)) return null;
            // Species the dead-tree view calls soft never leave a fallen record. The null test
            // lets the method run without a dead-tree view.
            if (deadTrees != null && deadTrees.Soft(record.Species)) return null;
            var fell = new JObject
            {
                ["id"] = id,
                ["species"] = record.Species,
                ["growth"] = growth,
                ["position"] = new JObject { ["x"] = record.X, ["z"] = record.Z },
            };
            // Rotation and proportional scale are written only when the record has them. The
            // height factor is written only when it differs from exactly 1.
            if (record.Rotation is float rotation) fell["rotation"] = rotation;
            if (record.ProportionalScale is float scale) fell["proportionalScale"] = scale;
            if (record.HeightFactor != 1f) fell["heightFactor"] = record.HeightFactor;
            return fell;
        }

        /// <summary>Prepares the falls of every tree on a hex about to be razed.</summary>
        public void PrefetchFalls(string hex)
        {
            // The perf marker's scope also covers the early returns below.
            using (PerfMarkers.RazePrefetch.Auto())
            {
                // With no dead-tree view, no hex, or no plant ids indexed under the hex, there is
                // nothing to prefetch.
                if (deadTrees == null || hex == null
                    || !hexPlants.TryGetValue(hex, out SortedSet<string> ids)) return;
                foreach (string id in ids)
                {
                    // Needs both a drawn visual and a last record, as FellRecord does. Razed is
                    // not asked, because the caller names a hex that is about to be razed.
                    if (plants.TryGetValue(id, out PlantVisual visual)
                        && lastRecords.TryGetValue(id, out var last))
                    {
                        JObject fell = FellCandidate(id, last.Item1, visual);
                        // Only trees whose candidate record exists are handed to the dead-tree
                        // view, along with their hex and visual.
                        if (fell != null) deadTrees.Prefetch(id, hex, visual, fell);
                    }
                }
            }
        }

        /// <summary>
        /// The IWorldView members here simply forward to the public members of the same meaning.
        /// </summary>
        ICellMarks IWorldView.Cells => Cells;

        IPlantVisual IWorldView.PlantOf(string id) => PlantOf(id);

        /// <summary>The id of the first goat whose body is active in the scene.</summary>
        public string ShownGoatId()
            => Goats.FirstOrDefault(g => g.Root != null && g.Root.activeInHierarchy).Id;

        IDecorView IWorldView.Decor => Decor;

        /// <summary>
        /// The crash point is flattened to 2D as (x, -z) before it is passed to the goats and dogs.
        /// </summary>
        private void OnTreeCrashed(string id, Vector3 strike, Vector3 middle, float height)
        {
            // The using declaration keeps the perf marker open until the method returns, early
            // returns included.
            using var m = PerfMarkers.AnimalStartle.Auto();
            // A dead copy (a shrub cut to a stump): no fall, no scare.
            if (deadTrees == null || deadTrees.ShrubFall(id) || !AnimalStartle.On) return;
            Vector2 p = new(strike.x, -strike.z);
            // One seed, taken from the shown world, is shared by every animal this fall startles.
            uint seed = AnimalStartle.SeedOf(World);
            double now = serverNow();
            int scared = 0;
            // The main, review and pasture goat collections are asked in turn. Each Startle
            // reports whether that goat reacted, and the fence index goes along with it.
            foreach (GoatVisual g in goats.Values)
                if (g.Startle(now, p, strike, id, seed, site, fenceMovement)) scared++;
            foreach (GoatVisual g in reviewGoats)
                if (g.Startle(now, p, strike, id, seed, site, fenceMovement)) scared++;
            foreach (GoatVisual g in pastureGoats)
                if (g.Startle(now, p, strike, id, seed, site, fenceMovement)) scared++;
            // Logged only when at least one goat reacted, so falls that scare nothing stay quiet.
            if (scared > 0)
                Debug.Log($"Animals: {scared} goats startled by the fall of {id}.");
            // The dogs react to the same fall.
            int scaredDogs = dogs?.Startle(now, p, id, seed) ?? 0;
            // With no adopted dogs the count is 0 and nothing is logged.
            if (scaredDogs > 0)
                Debug.Log($"Animals: {scaredDogs} dogs startled by the fall of {id}.");
        }
        /// <summary>How many selected plants are drawn, and how many canopies
        /// are selected.</summary>
        public (int plants, int canopies) SelectedShown =>
            (selectedPlants.Count(id => plants.ContainsKey(id)), selectedCanopies.Count);
        public int PickedVersion { get; private set; }
        /// <summary>
        /// A null id is answered false without touching the set.
        /// </summary>
        public bool PlantPicked(string id) => id != null && selectedPlants.Contains(id);
        public bool CanopySelected(int handle) => selectedCanopies.Contains(handle);

        /// <summary>Outlines the picked residents: each plant by id, and the mapped canopies it stands for.</summary>
        public void SetSelectedPlants(IEnumerable<(string plant, IReadOnlyList<string> canopies)> picked)
        {
            var ids = new HashSet<string>(picked.Select(p => p.plant).Where(id => id != null));
            var handles = new HashSet<int>(picked.SelectMany(p => p.canopies ?? Array.Empty<string>())
                .Select(id => canopies?.Instance(id)).Where(h => h.HasValue).Select(h => h.Value));
            if (ids.SetEquals(selectedPlants) && handles.SetEquals(selectedCanopies)) return;
            foreach (var id in selectedPlants)
                if (!ids.Contains(id) && plants.TryGetValue(id, out var visual)) visual.Selected = false;
            foreach (var id in ids)
                if (plants.TryGetValue(id, out var visual)) visual.Selected = true;
            foreach (var handle in selectedCanopies)
                if (!handles.Contains(handle)) vegetation?.SetSelected(handle, false);
            foreach (var handle in handles) vegetation?.SetSelected(handle, true);
            selectedPlants.Clear(); selectedPlants.UnionWith(ids);
            selectedCanopies.Clear(); selectedCanopies.UnionWith(handles);
            PickedVersion++;
        }

        /// <summary>
        /// The plant's drawn visual, else the standing visual a dead tree
        /// still keeps for it.
        /// </summary>
        private PlantVisual HostVisual(string id)
            => plants.TryGetValue(id, out PlantVisual v) && v != null ? v : deadTrees?.StandingVisual(id);

        /// <summary>
        /// Ground reference for the plant id: its visual while it has one,
        /// else the tallest of its drawn canopies.
        /// </summary>
        public bool PlantExtent(string id, IReadOnlyList<string> canopyIds,
            out Vector3 foot, out float height, out float radius)
        {
            // The outputs are zeroed first, so a false result always leaves a default foot and
            // zero height and radius.
            foot = default; height = radius = 0f;
            if (id != null) {
                // HostVisual also returns a dead tree's standing visual, so a felled tree is still
                // measured from that visual.
                PlantVisual v = HostVisual(id);
                if (v != null && v.Extent(out foot, out height, out radius)) return true;
            }
            // Without a list of canopy ids, a pre-existing tree's own tallest drawn copy (as BarkSurfaceOf).
            if (canopyIds == null && TallestCanopyOf(id, out int tallest)) return vegetation.CopyExtent(tallest, out foot, out height, out radius);
            // The canopy fallback needs both the renderer and a list of canopy ids.
            if (vegetation == null || canopyIds == null) return false;
            foreach (string cid in canopyIds) {
                // A canopy with no mapped copy, or no canopy map at all, gives a null handle and
                // is skipped.
                int? h = canopies?.Instance(cid);
                // Strict greater-than: among canopies of heights 3, 5 and 5, the first 5 wins.
                // Because height starts at 0, a zero-height copy never counts.
                if (h is { } handle
                    && vegetation.CopyExtent(handle, out Vector3 f, out float ph, out float r)
                    && ph > height) { foot = f; height = ph; radius = r; }
            }
            // True only when some canopy reported a positive height.
            return height > 0f;
        }

        /// <summary>
        /// The host's grid cell a plant id lives in, from the applied
        /// digest's own plant index.
        /// </summary>
        public string PlantCell(string id)
        {
            // Only the applied digest's index is consulted, so a plant not in that digest has no
            // cell.
            PersistentMap<string, PlantIndex.Plant> byId = id != null ? appliedDigest?.Index?.ById : null;
            return byId != null && byId.TryGetValue(id, out PlantIndex.Plant q) ? q.Hex : null;
        }

        /// <summary>
        /// Which ribbon fitting a tree hosts — known on the plant's visual,
        /// or, for a map plant, from its measured copy; null for an id the
        /// view does not know.
        /// </summary>
        public string RibbonTieKind(string id)
        {
            if (id == null) return null;
            // Only drawn plants are checked here, not a dead tree's standing visual. For a map
            // tree, the answer is the kind cached by a successful RibbonMount, and null before
            // that.
            if (plants.TryGetValue(id, out PlantVisual v) && v != null) return v.RibbonTieKind;
            return mapRibbonTies.TryGetValue(id, out var t) ? t.Item1 : null;
        }

        /// <summary>
        /// The unit outward from the trunk for a ribbon fitting, or zero if
        /// there is none to report.
        /// </summary>
        public Vector3 RibbonOutward(string id)
        {
            if (id == null) return Vector3.zero;
            // Same lookup order as RibbonTieKind. Zero also comes back for a map tree whose mount
            // has not been resolved yet.
            if (plants.TryGetValue(id, out PlantVisual v) && v != null) return v.RibbonOutward;
            return mapRibbonTies.TryGetValue(id, out var t) ? t.Item2 : Vector3.zero;
        }

        /// <summary>
        /// Where a ribbon mounts on a plant: its visual's own mount, else,
        /// for a pre-existing map tree, its tallest drawn canopy's, cached
        /// against the id.
        /// </summary>
        public bool RibbonMount(string id, out Vector3 centre, out Vector3 up,
            out float radius, out float height)
        {
            // The outputs are cleared so every false return leaves them zero.
            centre = up = default;
            radius = height = 0f;
            if (id == null) return false;
            // The drawn visual, or a dead tree's standing visual, answers on its own. The map-tree
            // path below is not tried when the visual's mount fails.
            PlantVisual v = HostVisual(id);
            if (v != null)
                return v.RibbonMount(out centre, out up, out radius, out height);
            // The fallback applies only to pre-existing plants in the applied digest that have a
            // hex.
            PersistentMap<string, PlantIndex.Plant> byId = appliedDigest?.Index?.ById;
            if (byId == null || !byId.TryGetValue(id, out PlantIndex.Plant p)
                || !p.PreExisting || p.Hex == null) return false;
            // Reads the hex's plants.trees array from the shown world. A missing hex or a
            // non-array value means no mount.
            if (Torlavex.Net.WorldCells.Hex(World, p.Hex)?["plants"]?["trees"] is not JArray arr) return false;
            // The first tree entry with a matching id is used.
            JObject plant = arr.OfType<JObject>().FirstOrDefault(t => (string)t["id"] == id);
            if ((plant?["canopyIds"] is not JArray ids)) return false;
            List<string> cids = ids.Select(t => (string)t).ToList();
            if (cids == null || vegetation == null) return false;
            // The value -1 marks "no copy found". A real handle can be 0.
            int tallest = -1; float tallestH = 0f;
            foreach (string cid in cids) {
                int? h = canopies?.Instance(cid);
                // Strict greater-than keeps the first of several equally tall copies, and skips
                // copies of zero height.
                if (h is { } handle
                    && vegetation.CopyExtent(handle, out _, out float ph, out _) && ph > tallestH)
                { tallest = handle; tallestH = ph; }
            }
            // Fails when no copy had a positive height or the renderer gives no mount for the
            // tallest one.
            if (tallest < 0
                || !vegetation.CopyRibbonMount(tallest, out centre, out up, out radius, out height,
                    out string kind, out Vector3 outward)) return false;
            // Caches the fitting kind and its outward direction, so RibbonTieKind and
            // RibbonOutward can answer for this map tree later. Each successful call overwrites
            // the entry.
            mapRibbonTies[id] = (kind, outward);
            return true;
        }

        /// <summary>
        /// The bark column's surface data for a plant id: the plant's own
        /// visual, else — for a pre-existing tree — its tallest drawn copy.
        /// </summary>
        public bool BarkSurfaceOf(string id, out BarkSurface surface)
        {
            surface = default;
            if (id == null) return false;
            PlantVisual v = HostVisual(id);
            // A visual always answers alone, even when its bark surface is unavailable.
            if (v != null)
                return v.BarkSurfaceNow(out surface);
            // TallestCanopyOf returns true only when the renderer exists, so vegetation is
            // non-null on this call.
            if (TallestCanopyOf(id, out int tallest))
                return vegetation.CopyBarkSurface(tallest, out surface);
            return false;
        }

        /// <summary>
        /// The tallest drawn canopy of a pre-existing tree in the applied
        /// digest. False when the id is not a pre-existing tree or none of
        /// its canopies mapped a copy.
        /// </summary>
        private bool TallestCanopyOf(string id, out int tallest)
        {
            // Stays at -1 on every false return. A handle of 0 counts as found.
            tallest = -1;
            PersistentMap<string, PlantIndex.Plant> byId = appliedDigest?.Index?.ById;
            // Same filters as RibbonMount's fallback: only pre-existing plants in the applied
            // digest, with a hex.
            if (byId == null || !byId.TryGetValue(id, out PlantIndex.Plant p) || !p.PreExisting
                || p.Hex == null) return false;
            if (Torlavex.Net.WorldCells.Hex(World, p.Hex)?["plants"]?["trees"] is not JArray arr) return false;
            JObject plant = arr.OfType<JObject>().FirstOrDefault(t => (string)t["id"] == id);
            if ((plant?["canopyIds"] is not JArray ids)) return false;
            List<string> cids = ids.Select(t => (string)t).ToList();
            if (cids == null || vegetation == null) return false;
            float tallestH = 0f;
            // The tallest copy wins. Copies of equal height keep the earlier one, and zero-height
            // copies never count.
            foreach (string cid in cids) {
                int? h = canopies?.Instance(cid);
                if (h is { } handle
                    && vegetation.CopyExtent(handle, out _, out float ph, out _) && ph > tallestH)
                { tallest = handle; tallestH = ph; }
            }
            return tallest >= 0;
        }

        /// <summary>
        /// The wind data for a plant id: the plant's own visual, else — for
        /// a pre-existing tree — its tallest drawn copy.
        /// </summary>
        public bool HostWindOf(string id, out Torlavex.Vegetation.CopyWindData wind)
        {
            wind = default;
            if (id == null) return false;
            PlantVisual v = HostVisual(id);
            // A host visual decides alone, as in BarkSurfaceOf.
            if (v != null) return v.WindNow(out wind);
            // Short-circuit evaluation means CopyWind is only called with a handle TallestCanopyOf
            // found, and with the renderer present.
            return TallestCanopyOf(id, out int tallest) && vegetation.CopyWind(tallest, out wind);
        }

        /// <summary>
        /// The drawn matrix of a vegetation copy; false when the copy has
        /// none.
        /// </summary>
        public bool DrawnCopyMatrix(int handle, out Matrix4x4 matrix)
        {
            matrix = default;
            // Negative handles, such as the -1 used for "none", are rejected before the renderer
            // is asked.
            if (vegetation == null || handle < 0) return false;
            vegetation.CopyBarkSurface(handle, out BarkSurface surface);
            matrix = surface.Matrix;
            // A transform matrix from position, rotation and scale has m33 equal to 1. A zero
            // matrix, such as the default, has m33 equal to 0 and fails, so the test is the
            // success flag.
            return matrix.m33 == 1f;
        }

        public Func<JObject, bool> SubmitGoatReport { get; set; }

        private bool holdWorldsForTest = false;
        /// <summary>
        /// The play view's night factor in [0,1].
        /// </summary>
        public Func<float> Night { get; set; }

        /// <summary>The diagnostic's lookup: one snapshot per goat, by id.</summary>
        public IEnumerable<(string id, double yardSeq,
            double t, float heading, float speed, bool destination, bool returning,
            double kindAt)> GoatTrace
        {
            get {
                // Only the main goats are traced, not review or pasture goats. The property is
                // lazy, so the snapshots are taken as the caller enumerates.
                foreach (GoatVisual g in goats.Values)
                    yield return (g.Id, g.Trace.id, g.Trace.t, g.Trace.heading, g.Trace.speed,
                        g.Trace.destination, g.Trace.returning, g.Trace.kindAt);
            }
        }

        /// <summary>The vanishing goats' presentation.</summary>
        public IEnumerable<(string id, GameObject root, float opacity, float seconds)>
            VanishingGoats {
            // Evaluated lazily as well, reading each vanishing goat's opacity and seconds at the
            // moment of enumeration.
            get { foreach (GoatVisual g in vanishing)
                yield return (g.Id, g.Root, g.VanishOpacity, g.VanishSeconds); }
        }

        /// <summary>The adopted dogs.</summary>
        public AdoptedDogs AdoptedDogs => dogs;
        private AdoptedDogs dogs;

        public PlanFlagsView PlanFlags => planFlags;
        private PlanFlagsView planFlags;

        /// <summary>
        /// The fence geometry index over the current layout.
        /// </summary>
        public FenceMovementIndex Fences => fenceMovement;
        /// <summary>
        /// Handed to every goat's Startle when a tree crashes.
        /// </summary>
        private FenceMovementIndex fenceMovement;

        /// <summary>
        /// The world being shown now.
        /// </summary>
        public JObject World { get; private set; }

        public CellAppearance Cells { get; private set; }

        /// <summary>Swap in a new cell appearance for a new ground profile,
        /// keeping the marks each cell showed, and re-read the cells of the
        /// world in hand.</summary>
        public void ReplaceCells(Torlavex.World.GroundBuilder ground,
            RestorationField restoration, RestorationField forestFloor)
        {
            // The old appearance's marks are captured before it is disposed. With no old
            // appearance the marks start at their default.
            CellAppearance old = Cells;
            var keep = old?.Marks ?? default;
            old?.Dispose();
            // The perf marker scope covers only the construction.
            using (PerfMarkers.Load("ViewCells").Auto())
                Cells = new CellAppearance(site, ground, restoration,
                    GroundHealth.For(site, GroundProfile.Current), forestFloor);
            Cells.Marks = keep;       // keep what each cell was looking like
            // The new cells are filled from the shown world right away, and only when a world is
            // shown.
            if (World != null) Cells.ApplyCells(WorldCells.Of(World), null);
        }

        /// <summary>Adds every species a standing plant is drawn with to
        /// the set.</summary>
        public void AddSpeciesInUse(ISet<VegetationSpecies> into)
        {
            // Null visuals and visuals with no baked species are skipped. The target set takes
            // care of species already present.
            foreach (PlantVisual v in plants.Values)
                if (v?.BakedSpecies != null) into.Add(v.BakedSpecies);
        }

        /// <summary>
        /// The plants' ecology state.
        /// </summary>
        public PlantEcology Ecology => ecology;
        private PlantEcology ecology;

        /// <summary>The ids of the plants drawn now.</summary>
        public ICollection<string> VisiblePlantIds => plants.Keys;

        /// <summary>How many plants are still retiring.</summary>
        public int RetiringPlants => retiring.Count;

        /// <summary>The transform of the drawn plant with this id, or null.</summary>
        public UnityEngine.Transform PlantTransform(string id)
            => id != null && plants.TryGetValue(id, out PlantVisual v) ? v.Root.transform : null;

        private const float EaseSeconds = 0.3f;

        private (string type, SiteData.Cell hex, Vector2 world)? moveDraft = null;
        private Predicate<string> urgentHex;

        private const float StageSeconds = 65f;
        /// <summary>
        /// Both counters come from the plant schedule and are read together.
        /// </summary>
        public (int advanced, int deferred) PlantUpdates => (plantSchedule.Advanced, plantSchedule.Deferred);

        /// <summary>The diagnostic's poke: voice a caller into a goat's song.</summary>
        public void SpeakForReview(string id, float seconds)
        {
            // Only goats in the main map can be voiced. An unknown id, or a review or pasture
            // goat, is ignored.
            if (goats.TryGetValue(id, out GoatVisual g)) ((IGoatCaller)g).Speak(new[] { 0f, seconds }, 1f);
        }
        /// <summary>Where the goat's ear is now, for the diagnostic to walk to it.</summary>
        public Vector3? HeadForReview(string id)
            => goats.TryGetValue(id, out GoatVisual g) ? ((IGoatCaller)g).Head : null;
        /// <summary>The callers within the radius of the ear.</summary>
        public void GoatCallers(Vector3 ear, float radius, double nowMs, List<GoatCaller> into)
        {
            // The squared radius is computed once and passed to every goat.
            float r2 = radius * radius;
            // All three goat collections append to the same list. The list is not cleared here, so
            // the caller starts it empty.
            foreach (GoatVisual g in goats.Values) g.AddCaller(ear, r2, nowMs, into);
            foreach (GoatVisual g in reviewGoats) g.AddCaller(ear, r2, nowMs, into);
            foreach (GoatVisual g in pastureGoats) g.AddCaller(ear, r2, nowMs, into);
        }

        /// <summary>The pasture herd's bodies.</summary>
        public IEnumerable<GameObject> PastureGoatRoots
            => pastureGoats.Select(goat => goat.Root);

        private Dictionary<string, float> matureSpread;
        private Dictionary<string, float> matureHeight;
        private SpeciesCatalog shadeCatalog;
        public static bool SpoolCovers;

        private const double CoverBudgetMs = 0.75;
        /// <summary>
        /// Read once at type initialisation. Only the exact value "1" turns the checks on.
        /// </summary>
        private static readonly bool CheckCovers =
            System.Environment.GetEnvironmentVariable("TORLAVEX_CHECK_COVERS") == "1";
        public static int CoverChecks;
        public static int CoverMisses;
        public static long AreaApplies;
        public static long FullApplies;
        public static long RouteChecks;
        public static long RouteMismatches;
        private int coverNext;
        private int coverPrepared;
        private Task coverPrepare;
        private const double CrownFlushBudgetMs = 8;

        private const float RetireSeconds = 0.2f;   // the shrink-away duration

        /// <summary>Turning to face the new heading before moving off.</summary>
        private const float BendSeconds = 0.5f;
        private const float LieSeconds = 2f;
        private const float GoneSeconds = 2.6f;
        private const float WaitSeconds = 5f;
        private const float ReachMeters = 1.3f;

        private Action<JObject> prepareStep;
        private static long fullDigests;
        private int applyStamp;
        private Digest appliedDigest;
        public const int SpreadMinPlants = 1000;
        private Digest showing;
        private bool spreadFirstWorld;
        private int showNext;
        private double showWorkMs;
        private double showLongestMs;
        private int showFrames;
        private float showStarted;
        private JObject newerWhileShowing;
        private HashSet<string> heldChanges;
        private JObject heldFrom;
        private JObject heldLast;
        private bool firstShare;
        private List<string> coverRefresh;
        private int coverRefreshNext;
        private int showCovers;
        private int coverFrame;
        private Task coverLayouts;
        private Digest coverDigest;
        private int slowPlantLogs;
        private JObject coverSlotsWorld;

        /// <summary>
        /// Captured once when the type initialises: a tick count 3000 ms past that moment.
        /// </summary>
        static readonly int TestSlowGroundMs =
            Environment.TickCount + 3000;

        const float FenceReach = 6.0f;
        const float CoverStemShare = 0.90f;

        Dictionary<string, bool> woodyCovers;
        private int animalObstacles;
        private int animalCover;
        private const float DefaultPlantedCoverRadius = 0.5f;
        /// <summary>
        /// The fence's post ids in walk order and per-segment wire keys,
        /// kept for the panel's per-post / per-wire pick.
        /// </summary>
        private List<string> fencePostIds;
        private List<string> fenceSegmentKeys;

        /// <summary>
        /// The sum of two budgets, fixed once when the type initialises.
        /// </summary>
        public static readonly float ShowBudgetMs =
            PerfBudget.CubicleFrame + Versions.SnapshotDrain;
        public static readonly float LaterBudgetMs = 4f;
        private JObject laterHeld;
        private Action laterRelease;
        JObject restOfWorld;
        private bool? orchardGoatsHomeSeen;
        const double SlowApplyMs = 150;
    }
}
