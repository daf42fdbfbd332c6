/*
 * Keeps the drawn farm in step with the world each frame and answers queries about its animals.
 * Tick, run from Update, works in a fixed order: plant easing, crown tracking and flushing,
 * retiring plants, the ground-cover queue, trampling and the per-plant schedule always run. Then,
 * unless the world is paused, it runs wind, every kind of animal on the server clock, and finally
 * the cell flush. Ground covers are refreshed from coverQueue, either by a worker batch that lays
 * out a run of hexes or on the main thread under a small time budget, with coversDue telling which
 * queued ids still need it. The public properties and pick methods read the goat roster and the
 * herd, and answer empty or null when either is absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
    public sealed partial class WorldView : MonoBehaviour, IAnimalObstacleSource, IAnimalCoverSource, Torlavex.Play.IWorldView
    {
        private sealed partial class Digest
        {
            public PlantIndex Index;
            public long Time;
            /// <summary>
            /// Earlier digest that the change lists are relative to; when it is null, GuardHexes
            /// ignores RemovedPlants.
            /// </summary>
            public Digest Base;
            /// <summary>
            /// Plant ids changed or removed against Base; each list may be null, which GuardHexes
            /// treats as nothing changed.
            /// </summary>
            public List<string> ChangedPlants;
            public List<string> RemovedPlants;
            /// <summary>
            /// Hex indexes whose looks changed; GuardHexes takes them into its result as they are.
            /// </summary>
            public List<string> ChangedLooks;
            public List<PlantIndex.Plant> RemovedMapped;
            /// <summary>How many village items this world holds, so the next sync can say when they changed.</summary>
            public int DecorItems;
            public bool Full;
            /// <summary>This world's cover slots by hex.</summary>
            public Dictionary<string, (IReadOnlyList<GroundCoverMask.Slot> Slots, int Version)> CoverSlots;
        }
        // Memoized per world by identity.
        private readonly ConditionalWeakTable<JObject, Lazy<Digest>> digests =
            new ConditionalWeakTable<JObject, Lazy<Digest>>();
        private readonly object digestGate = new object();
        private readonly List<WeakReference<JObject>> recentDigestWorlds = new List<WeakReference<JObject>>();
        private readonly Dictionary<string, PlantVisual> plants = new Dictionary<string, PlantVisual>();
        private readonly CrownShyness.Field crowns = new CrownShyness.Field();
        private int mappedCrownsVersion = -1;
        // Arrivals the plant limit has left unshown, by index, for when there is room again.
        private readonly HashSet<string> leftOut = new HashSet<string>();
        private readonly PlantSchedule plantSchedule = new PlantSchedule();
        private readonly Dictionary<string, GoatVisual> goats = new Dictionary<string, GoatVisual>();
        // A review's animals move on the review's clock but wear the body of the animal they stand in for, so
        // they are kept apart from the headline roster.
        private readonly List<GoatVisual> reviewGoats = new List<GoatVisual>();
        // The village's goats, whose state the pasture sets each tick.
        private readonly List<GoatVisual> pastureGoats = new List<GoatVisual>();
        /// <summary>Animals that arrived in a teleport and vanish on arrival instead of walking.</summary>
        private readonly List<GoatVisual> vanishing = new List<GoatVisual>();
        private readonly HashSet<string> selectedPlants = new HashSet<string>();
        private readonly HashSet<int> selectedCanopies = new HashSet<int>();
        private readonly Dictionary<string, (string, Vector3)> mapRibbonTies =
            new Dictionary<string, (string, Vector3)>(StringComparer.Ordinal);
        private readonly HashSet<string> coversDeferred = new HashSet<string>();
        /// <summary>
        /// Together with drawnPredicted and answeredNow, these ids make a hex Urgent; when all
        /// three sets are empty, Urgent answers false without looking at any hex.
        /// </summary>
        private readonly HashSet<string> provisional = new HashSet<string>();
        private readonly HashSet<string> drawnPredicted = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> answeredNow = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The record and cell each plant was last drawn from; cover refresh reads both, so a plant
        /// with no entry here gets no cover refresh.
        /// </summary>
        private readonly Dictionary<string, (PlantVisual.Record record, SiteData.Cell cell)> lastRecords =
            new Dictionary<string, (PlantVisual.Record record, SiteData.Cell cell)>();
        private readonly Dictionary<string, (float, float, float)> easing = new Dictionary<string, (float, float, float)>();
        private readonly List<string> arrivedCrowns = new List<string>();
        private readonly List<string> eased = new List<string>();
        private readonly List<(PlantVisual, float)> retiring = new List<(PlantVisual, float)>();
        private readonly Dictionary<string, string> trampledCells = new Dictionary<string, string>();
        private readonly List<Trampled> trampling = new List<Trampled>();
        private readonly List<string> removed = new List<string>();
        private readonly Dictionary<string, PlantIndex.Plant> growing = new Dictionary<string, PlantIndex.Plant>();
        private readonly List<string> grown = new List<string>();
        private readonly List<string> showOrder = new List<string>();
        private int groundTotal = -1;
        private readonly List<string> areaDrawn = new List<string>();
        private readonly HashSet<string> areaFresh = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Plant ids per hex, kept in sorted order so that walking a hex always visits them in the
        /// same sequence.
        /// </summary>
        private readonly Dictionary<string, SortedSet<string>> hexPlants = new Dictionary<string, SortedSet<string>>();
        private readonly HashSet<string> groundDirty = new HashSet<string>();
        private readonly List<RockField.KeepOut> keepOuts = new List<RockField.KeepOut>();
        private readonly List<Vector3> hexTrunks = new List<Vector3>();
        private readonly List<Vector4> flares = new List<Vector4>();
        private readonly List<TrunkGrid.Litter> flareLitter = new List<TrunkGrid.Litter>();
        /// <summary>
        /// Cover slots worked out for a world-cells entry, filled by the cover worker and reused by
        /// later batches for the same entry; the table holds its keys weakly, so the slots go when
        /// the entry is collected. Workers lock the table itself while reading and filling it.
        /// </summary>
        private readonly ConditionalWeakTable<Net.WorldCells.Entry, List<GroundCoverMask.Slot>> coverSlotsByEntry =
            new ConditionalWeakTable<Net.WorldCells.Entry, List<GroundCoverMask.Slot>>();
        private int coverSlotsFrame = -1;
        private readonly Dictionary<string, (List<GroundCoverMask.Slot> slots, string signature)> coverSlotsByHex =
            new Dictionary<string, (List<GroundCoverMask.Slot> slots, string signature)>();
        private readonly List<string> groundDone = new List<string>();
        private readonly List<Vector3> pavedCircles = new List<Vector3>();
        private readonly HashSet<string> fenceDirty = new HashSet<string>();
        private readonly HashSet<string> fencePostSet = new HashSet<string>();
        private readonly List<(Vector2, Vector2)> wireLines = new List<(Vector2, Vector2)>();
        private readonly List<FenceClearance.Trunk> fenceTrunks = new List<FenceClearance.Trunk>();
        private readonly HashSet<string> seenGoats = new HashSet<string>();
        private readonly List<string> goneGoats = new List<string>();
        private readonly Dictionary<string, float> shooed = new Dictionary<string, float>();
        private readonly Dictionary<string, float[]> authoredHeights = new Dictionary<string, float[]>();
        /// <summary>
        /// Volatile, so a reader on another thread sees the latest dictionary reference.
        /// </summary>
        private volatile Dictionary<string, float[]> knownCrowns = new Dictionary<string, float[]>();
        private volatile Dictionary<string, float[]> knownHeights = new Dictionary<string, float[]>();
        /// <summary>
        /// Ids whose cover still needs a refresh; coverQueue may hold ids already removed from
        /// here, and those are skipped when reached.
        /// </summary>
        private readonly HashSet<string> coversDue = new HashSet<string>();
        /// <summary>
        /// Ids in refresh order, read from index coverNext onward; the list is cleared and both
        /// cursors reset once coverNext reaches its end.
        /// </summary>
        private readonly List<string> coverQueue = new List<string>();

        /// <summary>How many plant models may be drawn at once; 0 means no limit.</summary>
        public static class PlantCap
        {
            /// <summary>
            /// Limit used when no usable -plantCap argument is given and the graphics device name
            /// equals SimulatorGpu.
            /// </summary>
            public const int SimulatorDefault = 300;
            public const string SimulatorGpu = "Apple iOS simulator GPU";
            /// <summary>
            /// Null until Limit is first read; after that the value is cached, so Read runs only
            /// once.
            /// </summary>
            private static int? limit;

            /// <summary>
            /// Returns the cached value if there is one; otherwise it reads, stores and returns it.
            /// </summary>
            public static int Limit
            {
                get
                {
                    int value = limit.GetValueOrDefault();
                    if (!limit.HasValue)
                    {
                        value = Read();
                        limit = value;
                        return value;
                    }
                    return value;
                }
            }

            /// <summary>
            /// Returns the text explaining the built-in limit when no -plantCap argument is
            /// present, and the flag name itself when the limit came from the command line.
            /// </summary>
            public static string Why
            {
                get
                {
                    if (Argument("-plantCap") == null)
                    {
                        return "its Metal driver ends at about 490 plant models, and each plant is its own model there (no indirect draws)";
                    }
                    return "-plantCap";
                }
            }

            /// <summary>
            /// A non-negative integer after -plantCap wins, so "-plantCap 150" gives 150 and
            /// "-plantCap 0" lifts the limit. A negative or non-numeric value falls through: any
            /// other device gets 0 (no limit), and the device named SimulatorGpu gets 300.
            /// </summary>
            private static int Read()
            {
                string text = Argument("-plantCap");
                int value;
                if (text != null && int.TryParse(text, out value) && value >= 0)
                {
                    return value;
                }
                if (SystemInfo.graphicsDeviceName != SimulatorGpu)
                {
                    return 0;
                }
                return SimulatorDefault;
            }

            /// <summary>
            /// Returns the argument that follows the first exact match of name; the loop stops one
            /// short of the end, so a flag given last with no value yields null.
            /// </summary>
            private static string Argument(string name)
            {
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (args[i] == name)
                    {
                        return args[i + 1];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// A plant a cow is pushing over: the cow's transform, the push direction and the plant's
        /// starting rotation, taken when the entry is made.
        /// </summary>
        private sealed class Trampled
        {
            public readonly PlantVisual Visual;
            public readonly Transform Cow;
            public readonly Vector2 Direction;
            public readonly Quaternion Upright;
            public float? Bent;
            /// <summary>
            /// Real time at construction, unaffected by time scale or pauses.
            /// </summary>
            public readonly float Removed = Time.realtimeSinceStartup;
            /// <summary>
            /// Starts at the largest float, so the first distance measured is always smaller than
            /// it.
            /// </summary>
            public float Nearest = float.MaxValue;

            public Trampled(PlantVisual visual, Transform cow, Vector2 direction)
            {
                Visual = visual;
                Cow = cow;
                Direction = direction;
                Upright = visual.Root.transform.rotation;
            }
        }

        /// <summary>Goats currently in the site, for the play session's marker overlay and the goats panel.</summary>
        public IEnumerable<(string Id, GameObject Root, JObject State)> Goats
        {
            get
            {
                // Evaluated lazily on each enumeration, so it reflects the roster at that moment;
                // a goat's State may be null.
                return goats.Select(pair => (pair.Key, pair.Value.Root, pair.Value.State));
            }
        }

        public IEnumerable<GameObject> ReviewGoats
        {
            get { return reviewGoats.Select(goat => goat.Root); }
        }

        /// <summary>Where every plant being drawn now stands.</summary>
        public IEnumerable<Vector3> PlantPositions
        {
            // Skips plants whose root object is null or already destroyed.
            get { return plants.Values.Where(plant => plant.Root != null).Select(plant => plant.Root.transform.position); }
        }

        /// <summary>The cows of the herd, for the UI markers and the panel.</summary>
        public IEnumerable<(string Id, GameObject Root, JObject State)> Cows
        {
            // With no herd, this is an empty sequence rather than null; PickCow and CowHooves
            // answer null in that case.
            get { return herd?.Cows ?? Enumerable.Empty<(string, GameObject, JObject)>(); }
        }

        /// <summary>Rails a cow went through, keyed by segment id, and when (local clock).</summary>
        public IEnumerable<(string Id, float Since)> BrokenRails
        {
            get { return herd?.BrokenRails ?? Enumerable.Empty<(string, float)>(); }
        }

        /// <summary>The cow under the pointer now, if any.</summary>
        public string PickCow(Ray ray, float maxDistance)
        {
            return herd?.Pick(ray, maxDistance);
        }

        /// <summary>Where a cow's hooves are, and how firm the ground is there.</summary>
        public (Vector3 Position, float Firmness)[] CowHooves(string id)
        {
            // Null when there is no herd.
            return herd?.Hooves(id);
        }

        /// <summary>Where a goat's soles are, and whether each stands firm.</summary>
        public (Vector3 Position, bool Firm)[] GoatSoles(string id)
        {
            GoatVisual goat;
            // Null when no goat has this id.
            return goats.TryGetValue(id, out goat) ? goat.Soles() : null;
        }

        /// <summary>The root object of the goat or cow with this id, if any.</summary>
        public GameObject PestRoot(string id)
        {
            // A null key would make the dictionary lookup throw, so it is answered here.
            if (id == null)
            {
                return null;
            }
            GoatVisual goat;
            if (goats.TryGetValue(id, out goat))
            {
                return goat.Root;
            }
            // Goats are checked first; cows are found by a linear scan of the herd's roster, so a
            // goat and a cow sharing an id resolve to the goat.
            foreach (var cow in Cows)
            {
                string cowId = cow.Item1;
                GameObject root = cow.Item2;
                if (cowId == id)
                {
                    return root;
                }
            }
            return null;
        }

        /// <summary>The cows in a hex at the given time.</summary>
        public List<string> CowsInCell(string index, double now)
        {
            return herd?.InCell(index, now) ?? new List<string>();
        }

        /// <summary>How many goats and cows stand in these hexes at the given time.</summary>
        public (int Goats, int Cows) AnimalsIn(HashSet<string> hexes, double now)
        {
            // Only the headline roster is counted: review and pasture goats are left out, and so
            // are goats whose State is still null.
            int goatCount = 0;
            foreach (var pair in goats)
            {
                string id = pair.Key;
                GoatVisual goat = pair.Value;
                if (goat.State != null)
                {
                    string hex = GoatMotion.CurrentHex(goat.State, now);
                    if (hex != null && hexes.Contains(hex))
                    {
                        goatCount++;
                    }
                }
            }
            // The cow count is 0 when there is no herd.
            return (goatCount, herd?.CountIn(hexes, now) ?? 0);
        }

        private void Update()
        {
            // Guards are drawn after Tick, so they show this frame's state.
            Tick(Time.deltaTime);
            guards?.Draw();
        }

        /// <summary>Hexes whose looks or plants this digest changes.</summary>
        private static HashSet<string> GuardHexes(Digest digest)
        {
            // Ordinal comparison, so hex indexes match only when they are exactly equal. For
            // example, ChangedLooks ["a"], a changed plant in hex "b" and a removed plant that
            // stood in "a" give the set {"a", "b"}.
            HashSet<string> hexes = digest.ChangedLooks != null
                ? new HashSet<string>(digest.ChangedLooks, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            if (digest.ChangedPlants != null)
            {
                foreach (string id in digest.ChangedPlants)
                {
                    (PlantVisual.Record Record, SiteData.Cell Cell, PlantIndex.Plant) entry;
                    // Changed plants are looked up in this digest; ids it lacks, or whose cell has
                    // no index, add nothing.
                    if (digest.Plants.TryGetValue(id, out entry) && entry.Cell?.index != null)
                    {
                        hexes.Add(entry.Cell.index);
                    }
                }
            }
            if (digest.RemovedPlants != null && digest.Base != null)
            {
                foreach (string id in digest.RemovedPlants)
                {
                    // The gone plant is gone from the digest, so it is looked up where it was.
                    (PlantVisual.Record Record, SiteData.Cell Cell, PlantIndex.Plant) entry;
                    if (digest.Base.Plants.TryGetValue(id, out entry) && entry.Cell?.index != null)
                    {
                        hexes.Add(entry.Cell.index);
                    }
                }
            }
            return hexes;
        }

        public int GuardCount { get { return guards?.Count ?? 0; } }

        /// <summary>Plants whose ground cover still waits to be refreshed.</summary>
        public int CoversDue { get { return coversDue.Count; } }

        /// <summary>
        /// Refreshes only when the plant is both drawn and recorded; in every case the id leaves
        /// coversDeferred.
        /// </summary>
        private void RefreshCoverNow(string id)
        {
            PlantVisual plant;
            (PlantVisual.Record Record, SiteData.Cell Cell) info;
            if (plants.TryGetValue(id, out plant) && lastRecords.TryGetValue(id, out info))
            {
                plant.RefreshCover(info.Cell, groundY);
            }
            coversDeferred.Remove(id);
        }

        private void TickCovers()
        {
            // Works in three modes: while a worker batch runs, it waits and does nothing else this
            // frame. When no batch is pending and workers are free, it may start one and return.
            // Otherwise it refreshes queued covers on the main thread until the time budget runs
            // out.
            using (PerfMarkers.CoverRefresh.Auto())
            {
                if (coverPrepare != null)
                {
                    if (!coverPrepare.IsCompleted)
                    {
                        return;
                    }
                    // A failed batch is logged and replaced by a completed task, so the covers it
                    // held are refreshed by the main-thread loop below.
                    if (coverPrepare.Exception != null)
                    {
                        UnityEngine.Debug.LogWarning("Ground covers: laying out the queued covers on a worker failed ("
                                         + coverPrepare.Exception.GetBaseException().Message
                                         + "); they are laid out here.");
                        coverPrepare = Task.CompletedTask;
                    }
                }
                else if (coverNext >= coverPrepared && Workers.Available)
                {
                    // The batch starts at coverNext and takes only ids still due that have a
                    // stored cell and a cover species; if none qualify, no batch starts and the
                    // main-thread loop handles the queue.
                    var shownCells = Net.WorldCells.Of(World);
                    if (shownCells != null)
                    {
                        var batch = new List<GroundCoverLayout.Cover>();
                        var hexes = new List<(SiteData.Cell, string, string, Vector2)>();
                        for (int slot = coverNext; slot < coverQueue.Count; slot++)
                        {
                            string id = coverQueue[slot];
                            (PlantVisual.Record Record, SiteData.Cell Cell) stored;
                            if (coversDue.Contains(id) && lastRecords.TryGetValue(id, out stored)
                                && stored.Cell != null && IsCover(stored.Record.Species))
                            {
                                hexes.Add((stored.Cell, id, models.Look(stored.Record.Species),
                                           new Vector2(stored.Cell.x + stored.Record.X, stored.Cell.z + stored.Record.Z)));
                            }
                        }
                        if (hexes.Count > 0)
                        {
                            // Marks the whole current queue as handed out, so no second batch
                            // starts until coverNext has passed it.
                            coverPrepared = coverQueue.Count;
                            // World, server time, rock field, seed and ground lookup are read
                            // here, on the main thread, and handed to the worker as locals.
                            JObject world = World;
                            long time = (long)serverNow();
                            RockField rockField = RockField.Active;
                            uint siteSeed = RockField.SiteSeed;
                            Func<float, float, float> groundAt = groundY;
                            coverPrepare = Workers.Run(() =>
                            {
                                var ordered = new Dictionary<string, List<GroundCoverMask.Slot>>();
                                foreach (var (cell, id, look, byteLatlng) in hexes)
                                {
                                    // Slots are worked out once per hex within the batch, even
                                    // when several plants share that hex.
                                    if (!ordered.TryGetValue(cell.index, out var slots))
                                    {
                                        var entry = Net.WorldCells.EntryOf(world, cell.index);
                                        if (entry != null)
                                        {
                                            // The lock covers both the lookup and the insert, so
                                            // two workers cannot each compute and store slots for
                                            // the same entry.
                                            lock (coverSlotsByEntry)
                                            {
                                                if (!coverSlotsByEntry.TryGetValue(entry, out slots))
                                                {
                                                    slots = GroundCoverMask.SlotsFor(site, cell, shownCells[cell.index], time);
                                                    coverSlotsByEntry.AddOrUpdate(entry, slots);
                                                }
                                            }
                                        }
                                        // A hex with no world-cells entry still gets slots, but
                                        // they are not cached.
                                        if (slots == null)
                                        {
                                            slots = GroundCoverMask.SlotsFor(site, cell, shownCells[cell.index], time);
                                        }
                                        ordered[cell.index] = slots;
                                    }
                                    // A plant with no slot of its own in its hex is left out of
                                    // the batch.
                                    int pos = slots.FindIndex(it => it.Id == id);
                                    if (pos >= 0)
                                    {
                                        batch.Add(new GroundCoverLayout.Cover(look, cell, byteLatlng, slots, pos));
                                    }
                                }
                                // Lays out the batch in one call, in the order the hexes were
                                // gathered.
                                GroundCoverLayout.PrepareInOrder(batch, rockField, siteSeed, groundAt);
                            });
                            // Nothing is refreshed on the main thread in the frame a batch starts.
                            return;
                        }
                    }
                }
                // Budget of 0.75 ms in Stopwatch ticks; with a frequency of 10,000,000, that is
                // 7,500 ticks.
                long deadline = Stopwatch.GetTimestamp() + (long)(0.00075 * Stopwatch.Frequency);
                while (coverNext < coverQueue.Count)
                {
                    string id = coverQueue[coverNext++];
                    // Ids no longer due are skipped without counting against the budget.
                    if (!coversDue.Remove(id))
                    {
                        continue;
                    }
                    RefreshCoverNow(id);
                    // The check comes after the refresh, so each frame refreshes at least one due
                    // cover before it can stop.
                    if (Stopwatch.GetTimestamp() > deadline)
                    {
                        break;
                    }
                }
                // Once drained, the queue and both cursors return to zero, ready for the next
                // round.
                if (coverNext >= coverQueue.Count)
                {
                    coverQueue.Clear();
                    coverNext = 0;
                    coverPrepared = 0;
                }
                // Clearing the task once the main loop has passed everything the batch covered
                // lets the next batch start.
                if (coverNext >= coverPrepared)
                {
                    coverPrepare = null;
                }
            }
        }

        // Whether a hex holds plants that are provisional, predicted or just answered.
        private bool Urgent(string hex)
        {
            // Quick exit: with all three sets empty, no hex can be urgent.
            if (provisional.Count == 0 && drawnPredicted.Count == 0 && answeredNow.Count == 0)
            {
                return false;
            }
            SortedSet<string> here;
            if (!hexPlants.TryGetValue(hex, out here))
            {
                return false;
            }
            foreach (string id in here)
            {
                if (provisional.Contains(id) || drawnPredicted.Contains(id) || answeredNow.Contains(id))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Plant visuals are advanced before the pause check, so they keep updating while the world
        /// is paused; animals and wind do not.
        /// </summary>
        public void Tick(float deltaTime)
        {
            using (PerfMarkers.WorldTick.Auto())
            {
                if (easing.Count > 0)
                {
                    using (PerfMarkers.Load("Easing").Auto())
                    {
                        TickEasing();
                    }
                }
                using (PerfMarkers.Load("MappedCrowns").Auto())
                {
                    TrackMappedCrowns();
                }
                if (crowns.Dirty)
                {
                    using (PerfMarkers.Load("CrownFlush").Auto())
                    {
                        // Flushes crowns for the shown world with a budget of 8 while playing and
                        // no bound outside play mode.
                        crowns.Flush(ShowingWorld, Application.isPlaying ? CrownFlushBudgetMs : double.PositiveInfinity);
                    }
                }
                if (retiring.Count > 0)
                {
                    using (PerfMarkers.Load("Retiring").Auto())
                    {
                        TickRetiring();
                    }
                }
                if (coverQueue.Count > 0)
                {
                    TickCovers();
                }
                if (trampling.Count > 0)
                {
                    using (PerfMarkers.Load("Trampling").Auto())
                    {
                        TickTrampling();
                    }
                }
                using (PerfMarkers.PlantTicks.Auto())
                {
                // Without a main camera, the schedule gets no viewer position or direction and a
                // view cosine of 0; the direction is also withheld when PlantSchedule.FarEnabled
                // is off.
                var view = Camera.main;
                using (PerfMarkers.Load("PlantSchedule").Auto())
                {
                    plantSchedule.Tick(plants, deltaTime,
                                       view != null ? view.transform.position : default(Vector3?),
                                       PlantSchedule.FarEnabled && view != null ? view.transform.forward : default(Vector3?),
                                       view != null ? PlantSchedule.ViewCos(view) : 0f);
                }
                using (PerfMarkers.Load("DeadTreesTick").Auto())
                {
                    deadTrees?.Tick(deltaTime);
                }
                using (PerfMarkers.Load("DecorTick").Auto())
                {
                    decor?.Tick();
                }
                }
                // While paused, the cells are still flushed so pending cell work is not left
                // behind, but nothing below this point runs.
                if (LivingWorld.Paused)
                {
                    Cells.Flush();
                    return;
                }
                if (wind != null)
                {
                    var wk = Camera.main;
                    if (wk != null)
                    {
                        using (PerfMarkers.PlantWind.Auto())
                        {
                            // Delta time is capped at 0.05 here, so a long frame hitch cannot
                            // swing the plants by a large step.
                            wind.Update(plants, wk.transform.position, Mathf.Min(deltaTime, 0.05f));
                        }
                    }
                }
                // Every animal below moves on the server clock, not on local frame time.
                double now = serverNow();
                long stepTimer = Stopwatch.GetTimestamp();
                var nightLook = Camera.main;
                Vector3? viewer = nightLook != null ? (Vector3?)nightLook.transform.position : null;
                float night = Night?.Invoke() ?? 0f;
                using (PerfMarkers.Goats.Auto())
                {
                using (PerfMarkers.Load("GoatUpdates").Auto())
                {
                foreach (var goat in goats.Values)
                {
                    // Headline goats can be highlighted and send reports through SubmitGoatReport.
                    goat.Update(now, deltaTime, site, standY, fenceMovement, AnimalHighlight.Shown, SubmitGoatReport, viewer, night);
                }
                // Review goats use ReviewGoatTime when it is set, and otherwise fall back to the
                // live server time and frame delta.
                var replayTime = ReviewGoatTime ?? (now, deltaTime);
                foreach (var goat in reviewGoats)
                {
                    goat.Update(replayTime.Item1, replayTime.Item2, site, standY, fenceMovement, AnimalHighlight.Shown, null, viewer, night);
                }
                // The pasture goats are loaded on the first unpaused tick that finds them missing.
                if (!pastureLoaded)
                {
                    LoadPastureGoats();
                }
                for (int g = 0; g < pastureGoats.Count; g++)
                {
                    // The pasture writes each goat's state for this moment into its State before
                    // the goat is updated from it; these goats are never highlighted and send no
                    // report.
                    pasture.StateAt(g, now, pastureGoats[g].State);
                    pastureGoats[g].Update(now, deltaTime, site, standY, fenceMovement, false, null, viewer, night);
                }
                }
                using (PerfMarkers.Load("HerdUpdate").Auto())
                {
                herd?.Update(now, deltaTime, viewer);
                }
                using (PerfMarkers.Load("DogsUpdate").Auto())
                {
                // Dogs get 1 - night, so a night value of 0.25 hands them 0.75.
                dogs?.Update(now, deltaTime, viewer, 1f - night);
                }
                planFlags?.Follow(viewer);
                using (PerfMarkers.Load("AnimalsVanish").Auto())
                {
                // Teleported animals have no walk to run: each shrinks in place, mid-air if that is where it landed,
                // and is destroyed once it is gone.
                for (int idx = vanishing.Count - 1; idx >= 0; idx--)
                {
                    // Vanish returns false once the animal has shrunk away; walking the list from
                    // the end lets RemoveAt drop it without skipping the next one.
                    if (!vanishing[idx].Vanish(deltaTime, standY, viewer))
                    {
                        vanishing[idx].Destroy();
                        vanishing.RemoveAt(idx);
                    }
                }
                }
                }
                // Measures in milliseconds everything from the goat loop to the vanishing animals,
                // including the herd, the dogs and the plan flags.
                GoatUpdateMs = (Stopwatch.GetTimestamp() - stepTimer) * 1000.0 / Stopwatch.Frequency;
                using (PerfMarkers.Load("CellsFlush").Auto())
                {
                // Flushes the cells last, after every animal has moved this tick.
                Cells.Flush();
                }
            }
        }
    }
}
