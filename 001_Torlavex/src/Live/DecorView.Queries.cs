/*
 * Keeps every placed decoration and plant of a site in one table keyed from cell and number, and
 * answers per-item questions (state, plant stage and species, size, drawn extent, seats, ground
 * height) by rebuilding that key. New item roots go into buckets of a fixed size; buckets made
 * while the container is inactive are kept inactive and woken later by WakeShare under a
 * millisecond budget, which can stop partway through a bucket and resume there on the next call.
 * SettleResting moves one resting item per call, and only when the rock stamp under its reach has
 * changed. After such a move it refreshes the item's carried items, space entry, seats and cleared
 * circle. Those cleared circles and footprint outlines then feed RestingNear and GrassKeepOuts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.CameraControl;
using Torlavex.Ground;
using Torlavex.Play;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Live
{
    public sealed partial class DecorView : IDecorView, SceneScan.IBulk
    {
        // Every decoration, keyed like changes.
        readonly Dictionary<string, Item> items = new Dictionary<string, Item>(StringComparer.Ordinal);
        readonly Dictionary<string, DecorWalk.Parts> bodies = new Dictionary<string, DecorWalk.Parts>();
        // What the items in one place must step around.
        readonly Dictionary<string, EyeLevel.Obstacle> stands = new Dictionary<string, EyeLevel.Obstacle>();
        // Where each item on this site has a seat.
        readonly Dictionary<string, Seat[]> seats = new Dictionary<string, Seat[]>(StringComparer.Ordinal);
        // Which cells Apply has carried since the last Keep, by cell.
        readonly HashSet<string> scope = new HashSet<string>(StringComparer.Ordinal);
        readonly List<string> dropped = new List<string>();
        // Which hex each item stands on, and the hexes that changed under it since the last walk.
        readonly Dictionary<string, Dictionary<long, Item>> hexItems = new Dictionary<string, Dictionary<long, Item>>(StringComparer.Ordinal);
        readonly HashSet<Item> paved = new HashSet<Item>();
        readonly HashSet<string> later = new HashSet<string>(StringComparer.Ordinal);
        readonly List<string> laterOrder = new List<string>();
        readonly List<string> changes = new List<string>();
        readonly Dictionary<string, WorldCells.Entry> appliedEntries = new Dictionary<string, WorldCells.Entry>(StringComparer.Ordinal);
        readonly HashSet<Item> wilting = new HashSet<Item>();
        readonly List<Item> wiltRound = new List<Item>();
        readonly HashSet<Item> timed = new HashSet<Item>();
        readonly List<Item> timedDue = new List<Item>();
        long timedNext = long.MaxValue;
        double timedScan = double.MinValue;
        readonly List<Item> growing = new List<Item>();
        readonly List<Item> opening = new List<Item>();
        readonly HashSet<Item> unplaced = new HashSet<Item>();
        readonly Dictionary<Item, float> rootsDue = new Dictionary<Item, float>();
        /// <summary>
        /// Each plant in the middle of a root cut pairs with a task and an action to run.
        /// </summary>
        readonly Dictionary<Item, (Task, Action)> rootsCutting = new Dictionary<Item, (Task, Action)>();
        /// <summary>
        /// Starts as an already completed task, so the first thing chained onto it has nothing to
        /// wait for.
        /// </summary>
        Task cutsChain = Task.CompletedTask;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        readonly HashSet<string> selected = new HashSet<string>(StringComparer.Ordinal);
        int ghostPalette = -1;
        // The parts of the ghost that might hold light, and the slots on each that this change knows about:
        // looks that have been read, and none too. `_EMISSION` must not stay on to switch off a slot that a
        // later-read look holds.
        readonly List<Renderer> ghostGlows = new List<Renderer>();
        readonly List<int> ghostLightSlots = new List<int>();
        // Each fitting's lamp modes, tested once: the test turns the fitting off and back on, and the player
        // must not see either.
        readonly HashSet<string> testedLights = new HashSet<string>(StringComparer.Ordinal);
        // Plants that are still waiting on something: from the model's step, from a wait, or from the model not
        // loaded yet. They are not a scan: the few that hold visible frames wait in the next clock's queue at
        // their own tick, and the rest wait on what they are waiting on.
        readonly HashSet<Item> growingPlants = new HashSet<Item>();
        readonly List<Item> plantsDue = new List<Item>();
        long plantsNext = long.MaxValue;
        // A resting set the settlement walks: pending clearings are made in a round, and the rest are resettled
        // round by round as the ground goes by.
        readonly List<Item> resting = new List<Item>();
        /// <summary>
        /// Items that keep a footprint outline and circles instead of a single cleared circle;
        /// GrassKeepOuts reads ClearedFoot on every entry without a null test, so an item must have
        /// its outline before it is added here.
        /// </summary>
        readonly List<Item> footed = new List<Item>();
        // Things outside the scene: an animated item lifted off its bucket, and the bucket while ascending.
        readonly List<GameObject> asleep = new List<GameObject>();
        // The items each of those buckets holds: sleeping them walks the queues for the same set
        // again, and naps repeat, so the walk is made once, at the item's own hand.
        readonly Dictionary<GameObject, List<Item>> asleepItems = new Dictionary<GameObject, List<Item>>();
        // Which things Apply put back through the scene this turn.
        readonly List<string> applying = new List<string>();
        // Which worlds are settled already, as a flag on the parsed root itself: the entry swaps in a primed
        // world, but the sync sends the cell its own serialization rather than the one it applied, and the flag
        // is what keeps that from re-walking a settled world on arrival.
        readonly ConditionalWeakTable<JObject, ReadyWorld> ready = new ConditionalWeakTable<JObject, ReadyWorld>();
        // Resting items whose hex a stone stands raised on, so the stair under them is kept up; resettled
        // round by round as the ground goes by, with the tops themselves coming from the stones' colliders.
        readonly List<Item> standing = new List<Item>();
        // The world's nature corners, held (empty) while needles are about, for the needles to lay their lights over.
        readonly List<GameObject> hungRoots = new List<GameObject>();
        readonly List<int> hungSlots = new List<int>();
        int hungVersion = -1;
        // The hexes that paving changed in the current pass, so the decoration nests that stand on them can follow.
        readonly HashSet<string> pavedHexes = new HashSet<string>();
        // The items a move on this pass is taking: carried through the scene and re-saved. Built once per
        // changed raised hex, from this cell's own hexes, so a scan does not decide what a guest rotates.
        readonly List<Item> following = new List<Item>();
        // The pick's own: where the ghost seats are, kept across frames while nothing moves, whether the ghost is
        // seated, and the parts the move once had, so a move that came and went restores them without a scan.
        int ghostSeatState = 2;
        // The stands and neighbours before the snapping marks were swapped in, for handing back when one ends.
        readonly HashSet<string> wallGhostKeys = new HashSet<string>();

        public DecorSpace Space { get; } = new DecorSpace();

        /// <summary>
        /// The ground, far-ground and library functions go into two separate wall sets, one for
        /// placed items and one for the ghost; only the first reports top and drawn changes back to
        /// this view.
        /// </summary>
        public DecorView(Transform parent, SiteData site, Func<float, float, float> groundY, Func<double> serverNow, Material lit, Material ghost,
            Func<string, IReadOnlyList<string>, (bool, Vector3, float, float)> treeExtent,
            Func<string, (bool, Vector3, Vector3, float)> treeBark = null)
        {
            // A static slot, so constructing a view makes its space the active one in place of any
            // earlier view's.
            DecorSpace.Active = Space;
            this.parent = parent;
            this.site = site;
            this.groundY = groundY;
            this.serverNow = serverNow;
            this.lit = lit;
            // A null ghost material falls back to the lit one, so ghost parts always get some
            // material.
            ghostMaterial = ghost ?? lit;
            this.treeExtent = treeExtent;
            this.treeBark = treeBark;
            PathWalls = new DecorPathWalls(groundY, () => FarGroundY, Library);
            PathWalls.TopChanged += ReseatOnWalls;
            PathWalls.DrawnChanged += InvalidatePickParts;
            ghostWalls = new DecorPathWalls(groundY, () => FarGroundY, Library);
            // Every bucket and the old wall chains hang under this container, so its active state
            // decides whether Bucket puts new buckets to sleep.
            container = new GameObject("decorations").transform;
            container.SetParent(parent, false);
            oldWallChains = new GameObject("old wall chains").transform;
            oldWallChains.SetParent(container, false);
            // Registered as a bulk source with the scene scan from the moment the view exists.
            SceneScan.Register(this);
        }

        public Transform Root => container;

        // A sample is a build that renders: an item whose model is loaded, two animators searching their childs
        // at once, and a shadow refreshed twice. What renders is in kind: which model, and whether it holds a
        // plant, a plot's frames or an animal's clip, and an item bare of the model is a build per item. The
        // loaded ones go first, so a pass that fits none still measures.
        public void AddSamples(List<GameObject> into)
        {
            // An item that has a flower model value but no model loaded yet.
            System.Func<Item, bool> Modelless = i => i.FlowerModel.HasValue && i.Model == null;
            // A kind is the model id, prefab, palette, pot set, whether it has a tree or host,
            // whether it has a host, and whether its soil drapes; each kind is sampled once.
            var kinds = new HashSet<(string, int, int, bool, bool, bool, bool)>();
            void Sample(Item item)
            {
                // Items with prefab 0 skip the kind check and are always added; for the others, a
                // kind already in the set stops the add.
                if (item.ModelPrefab != 0
                    && !kinds.Add((item.Id, item.ModelPrefab, item.Palette, item.PotSet, item.Tree != null || item.Host.HasValue, item.Host.HasValue,
                        item.SoilPlace?.Drapes == true)))
                    return;
                into.Add(item.Root);
            }
            // Loaded items pass first and claim their kinds, so in the second pass a modelless
            // item of a kind already sampled is skipped, and only modelless items of new kinds are
            // added.
            foreach (var item in items.Values)
                if (item.Root != null && !Modelless(item)) Sample(item);
            foreach (var item in items.Values)
                if (item.Root != null && Modelless(item)) Sample(item);
            // The old wall chains go in as one sample, and only when the node holds at least one
            // chain.
            if (oldWallChains != null && oldWallChains.childCount > 0) into.Add(oldWallChains.gameObject);
        }

        /// <summary>
        /// Hands out the current bucket and counts the item against it; when there is no bucket yet
        /// or it already holds BucketItems, a new one named with a running number takes its place.
        /// </summary>
        Transform Bucket()
        {
            if (bucket == null || bucketItems >= BucketItems)
            {
                bucket = new GameObject($"items {buckets++}");
                bucket.transform.SetParent(container, false);
                bucketItems = 0;
                // Whatever lands while the scene ascends waits out of the loop and joins when the site holds.
                if (!container.gameObject.activeInHierarchy)
                {
                    // The bucket is registered with an empty item list, so WakeShare finds an
                    // entry for it even when no item is ever added.
                    bucket.SetActive(false);
                    asleep.Add(bucket);
                    asleepItems[bucket] = new List<Item>();
                }
            }
            bucketItems++;
            return bucket.transform;
        }

        /// <summary>
        /// True while buckets still wait to be woken, and also while a woken bucket's items are
        /// part way through their walk.
        /// </summary>
        public bool Asleep => asleep.Count > 0 || wakeItems != null;

        /// <summary>
        /// Returns how many steps it took: one per bucket turned on, one per item synced, and one
        /// per bucket finished. Does nothing while the container is off, so waking only happens
        /// once the scene is active.
        /// </summary>
        public int WakeShare(double budgetMs)
        {
            if (!Asleep || container == null || !container.gameObject.activeInHierarchy) return 0;
            var watch = Stopwatch.StartNew();
            int lifted = 0;
            bool any = false;
            // An open bucket keeps the loop going past the budget, so it can reach the break
            // below; a new bucket opens only inside the budget, but the first step of each call is
            // always taken, so every call makes progress even with a budget of zero.
            while (wakeItems != null || asleep.Count > 0 && (!any || watch.Elapsed.TotalMilliseconds < budgetMs))
            {
                if (wakeItems == null)
                {
                    // Buckets are woken from the end of the list, so the most recently slept
                    // bucket comes up first.
                    wakeBucket = asleep[asleep.Count - 1];
                    asleep.RemoveAt(asleep.Count - 1);
                    asleepItems.Remove(wakeBucket, out var sleepers);
                    wakeItems = sleepers ?? new List<Item>();
                    wakeNext = 0;
                    // A bucket that has since been destroyed has its list emptied, so the pass
                    // below syncs nothing and simply closes it.
                    if (wakeBucket != null)
                    {
                        wakeBucket.SetActive(true);
                        any = true;
                        lifted++;
                    }
                    else wakeItems.Clear();
                    continue;
                }
                // With a budget of zero, one call turns on the bucket and the next call syncs one
                // item, so each call still advances.
                while (wakeNext < wakeItems.Count && (!any || watch.Elapsed.TotalMilliseconds < budgetMs))
                {
                    var item = wakeItems[wakeNext++];
                    // Only items still parented to this bucket are synced; an item moved elsewhere
                    // or whose root is gone is passed over, and it does not count toward the
                    // result.
                    if (wakeBucket != null && item.Root != null && item.Root.transform.parent == wakeBucket.transform)
                    {
                        SyncCopies(item);
                        any = true;
                        lifted++;
                    }
                }
                // Out of time mid-bucket: wakeBucket, wakeItems and wakeNext stay set, so the next
                // call picks up at the same item.
                if (wakeNext < wakeItems.Count) break;
                wakeBucket = null;
                wakeItems = null;
                lifted++;
            }
            // Logged on the call that finishes the last sleeping bucket, because a call that
            // starts with nothing asleep returns early.
            if (!Asleep && Copies != null) UnityEngine.Debug.Log("FlowerCopies after the site's sleeping items woke: " + Copies.Spent + ".");
            return lifted;
        }

        public int Count => items.Count;

        // Which pixels are on a copy, for one species' models: the ceiling in play and last measured, and how
        // many items, renderers and slots stand in source vase form because a copy wouldn't take them.
        public JObject FlowerReport()
        {
            // The items field counts items flagged as copies; the other counts read zero when
            // there is no copy store.
            int claimed = items.Values.Count(i => i.FlowerCopy);
            var (across, copies, kinds) = Copies?.Counts ?? (0, 0, 0);
            return new JObject { ["items"] = claimed, ["asCopies"] = across, ["copies"] = copies, ["kinds"] = kinds,
                ["pastCeiling"] = Copies?.PastCeiling ?? 0 };
        }

        public Dictionary<string, Seat[]>.ValueCollection Seats => seats.Values;
        /// <summary>
        /// The foot runs along whichever of forward and right matches the larger of Size.y and
        /// Size.x, flattened to the ground. For a look of 0.6 by 1.8 it runs along forward, from
        /// 0.6 behind the position to 0.6 in front, with a foot radius of 0.3.
        /// </summary>
        static Seat[] SeatsOf(Item item, DecorLooks.Look look)
        {
            var turn = item.Root.transform;
            var along = look.Size.y >= look.Size.x ? turn.forward : turn.right;
            along.y = 0;
            // In the world's frame, so a seat crosses edges with the rest of it.
            var half = along.sqrMagnitude <= 1e-8f ? Vector3.zero : along.normalized * (Mathf.Abs(look.Size.y - look.Size.x) / 2f);
            var at = turn.position;
            var seats = new Seat[look.Seats.Count];
            for (int p = 0; p < seats.Length; p++)
            {
                var seat = look.Seats[p];
                // Seat ids are the item key, a dash and the seat index. A seat has a yaw only when
                // it carries a turn, and the yaw is the item's own yaw plus that turn, wrapped
                // into 0 to 360.
                seats[p] = new Seat
                {
                    Id = $"{item.Key}-{p}",
                    Eye = turn.TransformPoint(new Vector3(seat.X, seat.Height, seat.Z)) + Vector3.up * FreeRootHz,
                    Yaw = seat.Turn is float away ? Mathf.Repeat(item.Yaw + away, 360f) : null,
                    FootFrom = at - half, FootTo = at + half, FootRadius = Mathf.Min(look.Size.x, look.Size.y) / 2f,
                };
            }
            return seats;
        }

        // An item's standing, for the world's meta line and the server's log: idle, wilting, or a bud.
        public string StateOf(string cell, long n) => items.TryGetValue(Key(cell, n), out var item) ? item.State : null;
        public string HostStumpOf(string cell, long n) => items.TryGetValue(Key(cell, n), out var item) ? item.HostStump : null;

        // A plant's indoor look: the stage its pot carries and its species, for the meta line.
        public int? PlantSizeOf(string cell, long n) =>
            (items.TryGetValue(Key(cell, n), out var item) && item.Species != null) ? item.PlantStage : null;
        public string PlantSpeciesOf(string cell, long n) => items.TryGetValue(Key(cell, n), out var item) ? item.Species : null;

        // Foot and crown, apart from the model: a plant hides it below the eye, so nothing of yours watches
        // it disappear. A false return keeps the caller on the model's own bounds, where the draw is whole.
        public bool DrawsPlant(string cell, long n) =>
            items.TryGetValue(Key(cell, n), out var item) && item.Potted != null;
        /// <summary>
        /// The potted plant's own extent is tried first; failing that, the drawn bounds are used,
        /// with the foot at the root position and the height running up to the top of those bounds.
        /// </summary>
        public bool PlantExtentOf(string cell, long n, out Vector3 foot, out float height)
        {
            foot = default;
            height = 0f;
            if (!items.TryGetValue(Key(cell, n), out var item) || item.Potted == null || item.Root == null)
                return false;
            if (item.Potted.Extent(out foot, out height, out _)) return true;
            // A plant still drawing its plot: the ellipse takes the ground from its lowest corner to its crown.
            if (DrawnBounds(cell, n, null) is not Bounds b) return false;
            foot = item.Root.transform.position;
            height = b.max.y - foot.y;
            return true;
        }

        public bool PlacedShown(string cell, long n) =>
            items.TryGetValue(Key(cell, n), out var item) && item.Placed && item.Root != null && item.Root.activeInHierarchy;

        /// <summary>
        /// Null for an unknown key, which is different from an item whose size is zero.
        /// </summary>
        public float? SizeOf(string cell, long n) => items.TryGetValue(Key(cell, n), out var item) ? item.Size : (float?) null;

        // How high an upright look would stand over the ground at a site point, resting on what lies there.
        public float? OverUpright(string id, float x, float z)
        {
            var look = DecorLooks.LookOf(id);
            if (look == null || look.Rest == null) return null;
            float y = GroundUnder(look, x, z, Quaternion.identity, groundY).Item1 - 0.01f;
            return DecorRest.Over(look, SiteFrame.ToUnity(x, y, z), Quaternion.identity, x, z, RestSurface(look, x, z, false));
        }

        public Transform GhostForTest => ghost != null && ghost.activeSelf ? ghost.transform : null;

        /// <summary>
        /// Measured from the item's near rest height, not its drawn height, because the drawn
        /// position also carries part of the far shift.
        /// </summary>
        public float? GroundOver(string cell, long n)
        {
            if (!items.TryGetValue(Key(cell, n), out var item) || !item.Placed) return null;
            var look = DecorLooks.LookOf(item.Id);
            if (look == null || look.Rest == null) return null;
            var turn = item.Root.transform;
            var at = turn.position;
            at.y = item.NearY;
            return DecorRest.Over(look, at, turn.rotation, item.SiteX, item.SiteZ, RestSurface(look, item.SiteX, item.SiteZ, false));
        }

        /// <summary>
        /// Without resting switched on, or for a look that does not rest, the given top comes back
        /// unchanged; otherwise the settled height is used, but never lower than the top.
        /// </summary>
        float TopOrGround(string id, float x, float z, int yaw, float top)
        {
            if (!DecorRest.On) return top;
            var look = DecorLooks.LookOf(id);
            if (look == null || look.Rest == null) return top;
            return Mathf.Max(top, DecorRest.Settle(look, SiteFrame.ToUnity(x, top, z), Quaternion.Euler(0f, yaw, 0f), x, z,
                RestSurface(look, x, z, false)));
        }

        // One resting item a call: it moves only when the rocks under its reach have changed.
        void SettleResting()
        {
            if (resting.Count == 0) return;
            // The cursor wraps back to the start once it runs past the end, which also covers a
            // list that has shrunk since the last call.
            if (restCursor >= resting.Count) restCursor = 0;
            var item = resting[restCursor++];
            // Skipped items still use up the cursor step, so one call never moves more than one
            // item.
            if (item.MovePreview || !item.Placed || item.Root == null) return;
            var look = DecorLooks.LookOf(item.Id);
            int stamp = RockTops.Stamp(RockField.Active, item.SiteX, item.SiteZ, DecorRest.Reach(look));
            if (stamp == item.RockStamp) return;
            item.RockStamp = stamp;
            var (at, turn) = RestPose(look, item.SiteX, item.SiteZ, item.Yaw);
            item.NearY = at.y + item.LiftCm / 100f;
            item.FarShift = FarRest(look, at, turn, item.SiteX, item.SiteZ);
            // A far shift of a centimetre or more puts the item on the standing list, and
            // StandingAt records where; a negative StandingAt means it is not listed, so it is
            // never added twice.
            if (Mathf.Abs(item.FarShift) >= 0.01f)
            {
                if (item.StandingAt < 0)
                {
                    item.StandingAt = standing.Count;
                    standing.Add(item);
                }
            }
            else StopStanding(item);
            // The drawn height blends near and far: with a near share of 0.25 and a far shift of
            // 0.4, the item stands at NearY plus 0.3, and a share of 1 leaves it at NearY.
            at.y = item.NearY + item.FarShift * (1f - DrawnGround.NearShare(DrawnGround.Circle, item.FadeX, item.FadeZ));
            item.Root.transform.SetPositionAndRotation(at, turn);
            UprightCarried(item);
            MoveCarried(item);
            AddToSpace(item, look, item.SiteX, item.SiteZ);
            // Seats are rebuilt only for items that already have an entry, so settling never gives
            // seats to an item that had none.
            if (seats.ContainsKey(item.Key)) seats[item.Key] = SeatsOf(item, look);
            if (item.Holds != null) ReseatLoad(item);
            // A footed item keeps its footprint and never gets a cleared circle from this step.
            if (item.ClearedFoot != null) return;
            var circle = RestCircle(look, item.SiteX, item.SiteZ, turn);
            // A circle whose centre and radius together moved no more than HolderEdgeMeters is
            // left alone, which avoids repaving for every tiny settle.
            if (item.Cleared is Vector3 was && (circle - was).magnitude <= HolderEdgeMeters) return;
            item.Cleared = circle;
            PavedChanged(item);
        }

        // The cleared circle under a resting item, in site coordinates: x, z and the radius.
        static Vector3 RestCircle(DecorLooks.Look look, float x, float z, Quaternion rotation)
        {
            var (dx, dz) = SiteFrame.FromUnity(rotation * Vector3.up * look.Size.z);
            return new Vector3(x + dx / 2f, z + dz / 2f, DecorRest.Reach(look) + Mathf.Sqrt(dx * dx + dz * dz) / 2f + 0.05f);
        }

        /// <summary>
        /// Zero when there is no far ground; otherwise, how far the far surface would move the item
        /// from the given height.
        /// </summary>
        float FarRest(DecorLooks.Look look, Vector3 at, Quaternion turn, float x, float z) =>
            FarGroundY != null ? DecorRest.Settle(look, at, turn, x, z, RestSurface(look, x, z, true)) - at.y : 0f;

        /// <summary>
        /// Scans every item, and re-turns only those hosted by this item in the same cell, parented
        /// straight to its root, and sitting on a soil spot that is in range; each one gets its
        /// soil turn from TurnYaw when set, else its yaw, and then its sway.
        /// </summary>
        void UprightCarried(Item host)
        {
            var look = DecorLooks.LookOf(host.Id);
            if (look.Rest == null || look.Spots.Count == 0) return;
            foreach (var item in items.Values)
            {
                if (item.Host == host.N && item.Cell == host.Cell && item.Placed && item.Root != null
                    && item.Root.transform.parent == host.Root.transform && item.Spot < look.Spots.Count && look.Spots[item.Spot].Soil)
                {
                    item.Root.transform.rotation = SoilTurn(host.Root.transform, look.Spots[item.Spot], item.Id, item.TurnYaw ?? item.Yaw);
                    ApplySway(item);
                }
            }
        }

        // The ground an item keeps clear, in site coordinates: an outline of twelve corners around its foot, and
        // the circles along its length that cover the same ground.
        public static (List<Vector2>, List<Vector3>) ClearedFootOf(DecorLooks.Look look, float x, float z, int yaw)
        {
            // The catalog's larger footprint figure, in centimetres, sets the reach; an id missing
            // from the catalog falls back to half the look's smaller side. Both cases add five
            // centimetres.
            int footCm = Decor.Catalog.TryGetValue(look.Id ?? "", out var entry) ? Mathf.Max(entry.FootCm, entry.FootprintCm) : 0;
            float reach = (footCm > 0 ? footCm / 100f : Mathf.Min(look.Size.x, look.Size.y) / 2f) + 0.05f;
            float halfX = Mathf.Min(reach, look.Size.x / 2f + 0.05f);
            float halfZ = Mathf.Min(reach, look.Size.y / 2f + 0.05f);
            var turn = Quaternion.Euler(0f, yaw, 0f);
            // Side runs along the item's local x and ahead along its local z, after the yaw turn,
            // given back in site coordinates.
            Vector2 Site(float side, float ahead)
            {
                var (dx, dz) = SiteFrame.FromUnity(turn * new Vector3(side, 0f, ahead));
                return new Vector2(x + dx, z + dz);
            }
            var outline = new List<Vector2>(12);
            for (int k = 0; k < 12; k++)
            {
                // Points on a circle of the reach, clamped into the half-box, so a long item gets
                // a rounded rectangle; a point within a millimetre of the previous one is dropped,
                // but the last point is never checked against the first.
                var corner = Site(Mathf.Clamp(reach * Mathf.Cos(k * Mathf.PI / 6f), -halfX, halfX),
                    Mathf.Clamp(reach * Mathf.Sin(k * Mathf.PI / 6f), -halfZ, halfZ));
                if (outline.Count == 0 || (outline[outline.Count - 1] - corner).sqrMagnitude > 1e-6f) outline.Add(corner);
            }
            float length = Mathf.Max(halfX, halfZ) * 2f;
            float width = Mathf.Min(halfX, halfZ) * 2f;
            // The length is cut into about square pieces: with half sizes of 0.3 and 0.9 there are
            // 3 circles, centred at -0.6, 0 and 0.6 along local z, each with a radius of about
            // 0.42, which covers a 0.6 by 0.6 piece corner to corner.
            int count = Mathf.Max(1, Mathf.RoundToInt(length / width));
            // The radius is half a piece's diagonal, but never more than the reach.
            float radius = Mathf.Min(reach, 0.5f * Mathf.Sqrt(width * width + length * length / (count * count)));
            var circles = new List<Vector3>(count);
            for (int k = 0; k < count; k++)
            {
                float along = ((k + 0.5f) / count - 0.5f) * length;
                var centre = halfX >= halfZ ? Site(along, 0f) : Site(0f, along);
                circles.Add(new Vector3(centre.x, centre.y, radius));
            }
            return (outline, circles);
        }

        public (IReadOnlyList<Vector2>, IReadOnlyList<Vector3>)? ClearedFootForTest(string cell, long n)
        {
            if (!items.TryGetValue(Key(cell, n), out var item) || item.ClearedFoot == null) return null;
            return (item.ClearedFoot, item.ClearedCircles);
        }

        // The cleared circles of the items on a cell and its neighbours.
        public void RestingNear(SiteData.Cell cell, List<Vector3> into)
        {
            // A null neighbour list limits the match to the item's own cell; resting items add
            // their circle only once they have one.
            foreach (var item in resting)
                if (item.Cleared is Vector3 circle && (item.Cell == cell.index || (cell.neighbors?.Contains(item.Cell) ?? false)))
                    into.Add(circle);
            foreach (var item in footed)
                if (item.Cell == cell.index || (cell.neighbors?.Contains(item.Cell) ?? false))
                    into.AddRange(item.ClearedCircles);
        }

        // Where grass must not grow: the paving, every resting item's cleared circle and every footed item's
        // outline, with the site's z turned over.
        public List<List<Vector2>> GrassKeepOuts()
        {
            // Starts from the paving outlines and appends to that same list.
            var keepOuts = PavedOutlines();
            foreach (var item in resting)
            {
                if (!(item.Cleared is Vector3 circle)) continue;
                var ring = new List<Vector2>(12);
                // A cleared circle keeps x, z and the radius in its x, y and z fields, so the ring
                // is twelve points at 30-degree steps around it.
                for (int k = 0; k < 12; k++)
                    ring.Add(new Vector2(circle.x + circle.z * Mathf.Cos(k * Mathf.PI / 6f),
                        -(circle.y + circle.z * Mathf.Sin(k * Mathf.PI / 6f))));
                keepOuts.Add(ring);
            }
            foreach (var item in footed)
                keepOuts.Add(item.ClearedFoot.ConvertAll(p => new Vector2(p.x, -p.y)));
            return keepOuts;
        }
    }
}
