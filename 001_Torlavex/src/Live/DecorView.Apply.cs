/*
 * Draws one object per decoration record of a world and keeps those objects in step with it,
 * either in one pass (Apply) or spread over frames (BeginApply, then ContinueApply each frame
 * until it returns true). Every pass takes a fresh stamp; each record ApplyHex or ContinueApply
 * walks goes through ApplyItem, Decide and Install, which makes, remakes or restyles its item and
 * marks it with that stamp. Items left unmarked are dropped when the pass ends. Prepare can decide
 * plain flower hexes on worker threads first, and ReadyOf hands those reads back only while rule
 * time and Catalog still match. The remaining public members are read-only or test-only probes of
 * what was drawn.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Live
{
    /// Decorations drawn one per record, so that each wears its own signature.
    public sealed partial class DecorView : Play.IDecorView, SceneScan.IBulk
    {
        // A world being applied over several frames. Null when none is; a whole Apply never
        // leaves one behind
        public bool Applying => spread != null;
        /// <summary>
        /// Counts the records walked by the spread apply under way; BeginApply resets it, and
        /// ContinueApply compares against it to make sure each call makes progress.
        /// </summary>
        public int RecordsWalked { get; private set; }
        /// <summary>
        /// Starts a spread apply and does no drawing itself. When the world has no cell view it
        /// returns with no spread, so ContinueApply reports done at once and nothing is dropped.
        /// </summary>
        public void BeginApply(JObject world)
        {
            // Any unfinished spread apply is abandoned here, before the world is even checked.
            spread = null;
            ClearLater();
            var view = WorldCells.Of(world);
            if (view == null)
            {
                return;
            }
            // The rule time is taken once so every frame of this world decides at the same time,
            // and the fresh stamp is what items must carry to survive the closing sweep.
            spread = new Spread { World = world, T = Play.FallenTrees.RuleTime(world), Stamp = ++stamp };
            RecordsWalked = 0;
            // Only those that may hold any decorations
            foreach (var id in view.Ids)
            {
                var listed = WorldCells.EntryOf(world, id);
                // Only a hex whose entry and leaf both exist and say no decor is skipped; a
                // missing entry or leaf keeps the hex in the list.
                if (listed is { Leaf: { MayHaveDecor: false } })
                {
                    continue;
                }
                spread.Hexes.Add(id);
            }
        }
        /// True when the world is done. Works up to <paramref name="budgetMs"/> and comes
        /// back later for the rest.
        public bool ContinueApply(System.Diagnostics.Stopwatch watch, double budgetMs)
        {
            // The local copy outlives the field being cleared at the end, so the closing log can
            // still read its totals.
            var spread = this.spread;
            if (spread == null)
            {
                return true;
            }
            // The budget is checked only once this call has walked a record, so every call
            // advances by at least one. With budgetMs 0, each call walks exactly one record and
            // returns false.
            var before = RecordsWalked;
            var began = System.Diagnostics.Stopwatch.GetTimestamp();
            spread.Frames++;
            while (spread.Hex < spread.Hexes.Count)
            {
                var hex = spread.Hexes[spread.Hex];
                // A hex read on a worker: its records are already read and decided
                if (ReadyOf(spread.World, hex, spread.T) is { } prepared)
                {
                    NoteEntry(spread.World, hex);
                    // ready may come back null; ApplyReady takes it by ref so it can hold the
                    // hex's table once one is made.
                    hexItems.TryGetValue(hex, out var ready);
                    // spread.Item survives across calls, so a hex cut off by the budget resumes at
                    // the record it stopped on.
                    while (spread.Item < prepared.Records.Length)
                    {
                        if (RecordsWalked > before && watch.Elapsed.TotalMilliseconds >= budgetMs)
                        {
                            // Only this call's main-thread time is added, from began to the moment
                            // it yields.
                            spread.Ticks += System.Diagnostics.Stopwatch.GetTimestamp() - began;
                            return false;
                        }
                        RecordsWalked++;
                        spread.Ready++;
                        ApplyReady(spread.World, hex, ref ready, prepared, spread.Item, spread.T, spread.Stamp);
                        spread.Item++;
                    }
                }
                else
                {
                    // The marker is disposed by hand rather than with using, so it times only the
                    // reading of the hex and not the records after it.
                    PerfMarker.Scope hop;

                    // A hex read on the main thread now
                    hop = HexMarker.Auto();
                    NoteEntry(spread.World, hex);
                    var state = WorldCells.Hex(spread.World, hex);
                    hop.Dispose();
                    // A hex with no items array is passed over with its cursors reset, and it is
                    // not seated.
                    if (state?["decor"]?["items"] is not JArray records)
                    {
                        spread.Hex++;
                        spread.Item = 0;
                        // -1 marks the soil level as not yet computed for the next hex; ApplyItem
                        // fills it lazily at the first flower.
                        spread.Soil = -1;
                        continue;
                    }
                    hexItems.TryGetValue(hex, out var byNumber);
                    while (spread.Item < records.Count)
                    {
                        if (RecordsWalked > before && watch.Elapsed.TotalMilliseconds >= budgetMs)
                        {
                            spread.Ticks += System.Diagnostics.Stopwatch.GetTimestamp() - began;
                            return false;
                        }
                        RecordsWalked++;
                        // A record that is not an object still counts as walked but draws nothing.
                        if (records[spread.Item] is JObject record)
                        {
                            // Soil is kept in the spread, so a hex resumed in a later frame does
                            // not compute it again.
                            ApplyItem(spread.World, hex, ref byNumber, record, state, spread.T, ref spread.Soil, spread.Stamp);
                        }
                        spread.Item++;
                    }
                    // Seating runs once per main-thread hex, after all its records; hexes taken
                    // from worker reads are not seated here.
                    using (SeatMarker.Auto())
                    {
                        SeatHex(hex, state);
                    }
                }
                spread.Hex++;
                spread.Item = 0;
                spread.Soil = -1;
            }
            // Done: the same closing as the table applied whole
            this.spread = null;
            ForgetReady(spread.World);
            // Keys are gathered into the reused list first, so dropping does not change items
            // while it is being enumerated.
            dropped.Clear();
            foreach (var (key, item) in items)
            {
                // Less-than rather than not-equal keeps items marked by an Apply that ran between
                // frames: with Stamp 7, an item stamped 8 by such an Apply is kept.
                if (item.Seen < spread.Stamp)
                {
                    dropped.Add(key);
                }
            }
            using (DropMarker.Auto())
            {
                foreach (var key in dropped)
                {
                    Drop(key);
                }
            }
            spread.Ticks += System.Diagnostics.Stopwatch.GetTimestamp() - began;
            // The summary is logged only for large worlds of 10000 records or more.
            if (RecordsWalked >= 10000)
            {
                Debug.Log(
                    $"Decorations made over frames: {RecordsWalked} records ({spread.Ready} read on a worker) in {spread.Frames} frames, " +
                    $"{spread.Ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0} ms of main-thread work{(PrepareOn ? "" : " (-decorPrepare off)")}.");
            }
            if (Copies != null)
            {
                Debug.Log($"FlowerCopies after a world made over frames: {Copies.Spent}.");
            }
            return true;
        }

        /// <summary>
        /// Null unless the record has an item that is placed and whose root is active in the
        /// hierarchy; the foot is the root's world position.
        /// </summary>
        public (Vector3 foot, int yaw)? DrawnAt(string cell, long n)
        {
            if (!items.TryGetValue(Key(cell, n), out var item) || !item.Placed || !item.Root.activeInHierarchy)
            {
                return null;
            }
            return (item.Root.transform.position, item.Yaw);
        }

        // The heading a model was drawn facing
        public float? DrawnHeading(string cell, long n)
            => items.TryGetValue(Key(cell, n), out var item) && item.Root != null
                ? item.Root.transform.eulerAngles.y
                : (float?)null;

        /// <summary>
        /// False when no models are set, the id has no decoration, or its material lacks a _BaseMap
        /// texture.
        /// </summary>
        public bool HasBaseMap(string id)
            => models?.Decoration(id) is { material: { } material }
                && material.GetTexture("_BaseMap") != null;

        // A test-only face over _NightLight
        public void SetNightLightForTest(string id, float share)
        {
            // Does nothing when the id has no decoration or it has no material.
            if (models?.Decoration(id) is { material: { } material })
            {
                material.SetFloat("_NightLight", share);
            }
        }
        // A test-only face over _Smoothness
        public void SetSmoothnessForTest(string id, float scale)
        {
            if (models?.Decoration(id) is { material: { } material })
            {
                material.SetFloat("_Smoothness", scale);
            }
        }
        // A test-only face that takes _BaseMap away
        public void DropBaseMapForTest(string id)
        {
            if (models?.Decoration(id) is { material: { } material })
            {
                material.SetTexture("_BaseMap", null);
            }
        }

        // The size of a usable stand-in for a model: half its box at this scale on the side
        // it is largest on, and never less than 0.04
        public static float DotSize(Bounds bounds, Vector3 lossyScale)
        {
            // The box is scaled per axis before taking the largest side, with Abs so a mirrored
            // scale still counts. Size (0.2, 1, 0.4) at scale 2 gives (0.4, 2, 0.8), largest 2, so
            // 1; a side of 0.02 gives 0.01, raised to 0.04.
            var size = Vector3.Scale(bounds.size, lossyScale);
            return Mathf.Max(0.04f, 0.5f * Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)));
        }

        // A record's item; a flower's model is kept from here on, and one parked or without
        // its model is unparked
        bool ModelItem(string cell, long n, out Item item)
        {
            // False when no item is drawn for the record.
            if (!items.TryGetValue(Key(cell, n), out item))
            {
                return false;
            }
            // This runs only the first time a flower item is looked at. Because the probes below
            // call it, merely querying an item can unpark it.
            if (item.FlowerModel != null && !item.KeepsModel)
            {
                item.KeepsModel = true;
                if (item.Parked || item.Model == null)
                {
                    Unpark(item);
                }
            }
            return true;
        }
        /// <summary>
        /// An empty array when the record has no item.
        /// </summary>
        public Renderer[] DotsOf(string cell, long n)
            => ModelItem(cell, n, out var item) ? item.Dots : System.Array.Empty<Renderer>();

        // Whether a record draws as a model: its root holds a LODGroup with levels
        public bool DrawsModel(string cell, long n)
            => ModelItem(cell, n, out var item) && item.Root != null
               && item.Root.GetComponentInChildren<LODGroup>(true) is { } group
               && group.lodCount > 0;

        // The LODGroup over a record's model, if it draws one
        public LODGroup LodGroupForTest(string cell, long n)
            => ModelItem(cell, n, out var item) && item.Root != null
                ? item.Root.GetComponentInChildren<LODGroup>(true)
                : null;

        // The version a record was last drawn at; -1 when there is no such record
        public int DrawnVersionOf(string cell, long n)
            => items.TryGetValue(Key(cell, n), out var item) ? item.Version : -1;

        // Which tier of the LODGroup a record's model is showing now, by which renderers are
        // enabled and visible; -1 when none is
        public int DrawnTierOf(string cell, long n)
        {
            // This does not go through ModelItem, so it never unparks a model and only reports the
            // state as it stands.
            if (!items.TryGetValue(Key(cell, n), out var item) || item.Root == null
                || item.Root.GetComponentInChildren<LODGroup>(true) is not { } group)
            {
                return -1;
            }
            var lods = group.GetLODs();
            for (var tier = 0; tier < lods.Length; tier++)
            {
                // The nearest tier with any live renderer wins; isVisible depends on a camera
                // having rendered it, so an unseen model reports -1.
                if (lods[tier].renderers.Any(renderer => renderer != null && renderer.enabled && renderer.isVisible))
                {
                    return tier;
                }
            }
            return -1;
        }

        // The size of a record's LODGroup at the scale it stands at
        public float DrawnTierSize(string cell, long n)
            => ModelItem(cell, n, out var item) && item.Root != null
               && item.Root.GetComponentInChildren<LODGroup>(true) is { } group
                ? group.size * Mathf.Max(Mathf.Abs(group.transform.lossyScale.x),
                    Mathf.Max(Mathf.Abs(group.transform.lossyScale.y), Mathf.Abs(group.transform.lossyScale.z)))
                : 1f;

        // The near tier's geometry of a record's model, folded into one box, and expressed
        // within the given frame when there is one
        public Bounds? DrawnBounds(string cell, long n, Transform frame = null)
        {
            // Null when there is no item, no root, or no LODGroup with at least one level.
            if (!ModelItem(cell, n, out var item) || item.Root == null
                || item.Root.GetComponentInChildren<LODGroup>(true) is not { lodCount: > 0 } group)
            {
                return null;
            }
            // Each mesh is carried through its renderer's pose, then into the frame
            var toFrame = frame == null ? Matrix4x4.identity : Matrix4x4.TRS(frame.position, frame.rotation, Vector3.one).inverse;
            Bounds? bounds = null;
            foreach (var renderer in group.GetLODs()[0].renderers)
            {
                if (renderer == null)
                {
                    continue;
                }
                // A mesh's own bounds are in local space and go through the renderer's pose.
                // Without a mesh, renderer.bounds is already in world space and only needs the
                // frame.
                var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                (Bounds box, Matrix4x4 pose) = mesh != null
                    ? (mesh.bounds, toFrame * renderer.transform.localToWorldMatrix)
                    : (renderer.bounds, toFrame);
                // The box starts as a point at the transformed centre and grows around all eight
                // transformed corners, so a rotated box still ends up inside it.
                var folded = new Bounds(pose.MultiplyPoint3x4(box.center), Vector3.zero);
                for (var corner = 0; corner < 8; corner++)
                {
                    // Each bit of the corner picks -1 or +1 on one axis; corner 5, with bits 1 and
                    // 4 set, gives (+1, -1, +1).
                    folded.Encapsulate(pose.MultiplyPoint3x4(box.center
                        + Vector3.Scale(box.extents, new Vector3((corner & 1) * 2 - 1, (corner & 2) - 1, (corner & 4) / 2 - 1))));
                }
                // Each renderer's box is merged with those before it; when every renderer is null,
                // null is returned.
                if (bounds is { } have)
                {
                    folded.Encapsulate(have);
                }
                bounds = folded;
            }
            return bounds;
        }

        // The blooms a flower model last drew; -1 when there is no such record
        public int BloomsOf(string cell, long n)
            => items.TryGetValue(Key(cell, n), out var item) ? item.Blooms : -1;


        /// <summary>
        /// Counts sprays that have at least one enabled renderer named with the spray-close-
        /// prefix; -1 when there is no item, no model or no spray list. Asking can unpark the
        /// model.
        /// </summary>
        public int SpraysDrawnOf(string cell, long n)
            => ModelItem(cell, n, out var item) && item.Model != null && item.Sprays != null
                ? item.Sprays.Count(spray =>
                    spray.Any(renderer => renderer != null && renderer.enabled && renderer.name.StartsWith("spray-close-", System.StringComparison.Ordinal)))
                : -1;

        /// <summary>
        /// Null when no item is drawn for the record.
        /// </summary>
        public System.Nullable<Vector3> FootOf(string cell, long n)
            => items.TryGetValue(Key(cell, n), out var item) ? item.Foot : null;

        /// <summary>
        /// Items are keyed by cell and record number, so cell "a" with n 3 gives "a/3".
        /// </summary>
        static string Key(string cell, long n) => cell + "/" + n;

        /// Without hexes, a full pass: reconciles with the world's decoration, creating what is
        /// missing and dropping what is no longer there. With hexes, only those are applied.
        /// Counters are left about the last one done.
        public void Apply(JObject world, IEnumerable<string> hexes)
        {
            // A world with no cell view is left untouched: no stamp, no counters, no drops.
            var view = WorldCells.Of(world);
            if (view == null) return;

            // A full pass abandons any spread apply and any hexes still pending later.
            if (hexes == null)
            {
                // Everything is to be looked at again
                spread = null;
                ClearLater();
            }
            // Every call takes a new stamp, partial ones too, so a full pass sees exactly what it
            // walks itself.
            stamp++;
            var t = Play.FallenTrees.RuleTime(world);
            RegrowPlants(t);
            // The counters describe this call only.
            LastApply = default;

            if (hexes == null)
            {
                foreach (var id in view.Ids)
                {
                    ApplyHex(world, id, t);
                }

                // Anything still unseen is gone. Snapshotted before dropping
                ForgetReady(world);
                dropped.Clear();
                foreach (var (key, item) in items)
                {
                    // In a full pass, any item this call did not mark, including one whose hex or
                    // record was skipped, is dropped.
                    if (item.Seen != stamp)
                    {
                        dropped.Add(key);
                    }
                }
                using (DropMarker.Auto())
                {
                    foreach (var key in dropped)
                    {
                        Drop(key);
                    }
                }
                return;
            }

            // The hexes are copied once, and the scope set applies a hex listed twice only once.
            applying.Clear();
            applying.AddRange(hexes);
            scope.Clear();
            foreach (var hex in applying)
            {
                if (scope.Add(hex))
                {
                    // A hex applied now no longer waits in later.
                    later.Remove(hex);
                    ApplyHex(world, hex, t);
                }
            }
            // Once nothing waits, the later state is cleared; otherwise this world is remembered
            // for the rest.
            if (later.Count == 0)
            {
                ClearLater();
            }
            else
            {
                LaterWorld = world;
            }
            DropUnseen();
        }

        /// <summary>
        /// Every hex asked for counts in LastApply.Hexes, including one skipped for having no
        /// decor.
        /// </summary>
        void ApplyHex(JObject world, string hex, long t)
        {
            LastApply.Hexes++;
            if (WorldCells.EntryOf(world, hex) is { Leaf: { MayHaveDecor: false } })
            {
                return;
            }
            // A worker-read hex is counted neither as read nor seated; only its decided records
            // are installed.
            if (ReadyOf(world, hex, t) is { } prepared)
            {
                NoteEntry(world, hex);
                hexItems.TryGetValue(hex, out var readyItems);
                for (var index = 0; index < prepared.Records.Length; index++)
                {
                    ApplyReady(world, hex, ref readyItems, prepared, index, t, stamp);
                }
                return;
            }
            var hop = HexMarker.Auto();
            LastApply.Read++;
            NoteEntry(world, hex);
            var state = WorldCells.Hex(world, hex);
            hop.Dispose();
            // A hex without decor installs nothing, so its earlier items keep an old stamp and a
            // full pass drops them.
            if (state?["decor"] == null)
            {
                return;
            }
            // The soil is computed at most once per hex, on its first flower.
            var soil = -1;
            hexItems.TryGetValue(hex, out var byNumber);
            foreach (var record in Play.Decor.Items(state))
            {
                ApplyItem(world, hex, ref byNumber, record, state, t, ref soil, stamp);
            }
            using (SeatMarker.Auto())
            {
                SeatHex(hex, state);
            }
        }

        void ApplyItem(JObject world, string hex, ref Dictionary<long, Item> byNumber, JObject record, JToken state, long t, ref int soil, long seen)
        {
            // A record without an integer n is skipped, so its item is not marked this pass.
            if (!Play.Decor.IsInt(record["n"], out var n))
            {
                return;
            }
            var read = new RecordRead { N = n, Signature = Signature(record), Fields = Fields.Of(record) };
            // When the catalog does not know the id, a record counts as a flower if it has
            // plantedAt.
            var known = Play.Decor.Catalog.TryGetValue(read.Fields.Id ?? "", out var entry);
            read.Flower = known ? entry.IsFlower : record["plantedAt"] != null;
            if (read.Flower && soil < 0)
            {
                using (SoilMarker.Auto())
                {
                    // With no Catalog, every flower sees a fixed soil level of 3.
                    soil = Catalog == null ? 3 : Play.SoilValue.Level(world, site, Catalog, hex, t);
                }
            }
            Decide(ref read, record, state, t, soil, read.Flower ? Play.Decor.Lives(world, hex) : 0u, site?.siteId, known ? entry : null);
            Install(hex, ref byNumber, in read, record, state, t, seen);
        }

        /// <summary>
        /// Fills in what a record should look like at time t; it reads only the record, the hex
        /// state (which is null on worker threads) and the given values, so it is static and can
        /// run off the main thread.
        /// </summary>
        static void Decide(ref RecordRead read, JObject record, JToken state, long t, int soil, uint lives, string siteId, Play.Decor.Entry entry)
        {
            var flower = read.Flower;
            read.Next = flower
                ? Play.Decor.FlowerState(state, record, t, Math.Max(0, soil), siteId, lives) ?? "bloom"
                : "decoration";
            read.Life = flower ? Play.Decor.FlowerTimes(record, entry, lives) : null;
            // Browsed flowers regrow until 120000 after browsedAt, so browsedAt 5000 gives 125000;
            // long.MinValue means no regrowth window.
            read.RegrowUntil = flower && Play.Decor.IsInt(record["browsedAt"], out var browsedAt) ? browsedAt + 120000L : long.MinValue;
            // Only flowers not already fallen get a host fall time; the rest get long.MaxValue, so
            // they never fall by it.
            read.HostFallAt = flower && read.Next != "fallen" ? HostFallAt(state, (string)record["tree"], t, siteId) : long.MaxValue;
            read.Bloom = read.Life.HasValue ? Play.Decor.BloomLook(record, Math.Max(0, soil)) : null;
            // && binds before ||, so this runs for a growing flower, or for any sown flower while
            // held ages are set; Grown is the state it will reach at GrownAt.
            if (read.Next == "growing" || heldAges != null && flower && read.Fields.Sown)
            {
                read.GrownAt = Play.Decor.GrownAt(record, entry);
                read.Grown = Play.Decor.FlowerState(state, record, read.GrownAt, Math.Max(0, soil), siteId, lives) ?? "bloom";
            }
        }

        /// <summary>
        /// Install works from the decided read and the item already drawn for the record.
        /// </summary>
        void Install(string hex, ref Dictionary<long, Item> byNumber, in RecordRead read, JObject record, JToken state, long t, long seen)
        {
            var n = read.N;
            Item item = null;
            // A record whose signature changed is made again
            if (byNumber != null && byNumber.TryGetValue(n, out item) && item.Signature != read.Signature)
            {
                using (DropMarker.Auto())
                {
                    Drop(item.Key);
                }
                item = null;
            }
            var made = item == null;
            LastApply.Items++;
            if (made)
            {
                LastApply.Made++;
                using (MakeMarker.Auto())
                {
                    item = Make(hex, n, in read.Fields, record, state, t);
                    items[item.Key] = item;
                    item.Signature = read.Signature;
                    // byNumber is passed by ref so later records of the same hex find the table
                    // this item was added to.
                    byNumber = AddToHex(item);
                }
            }
            // Marking the item is what keeps it out of the end-of-pass drop.
            item.Seen = seen;
            var next = read.Next;
            item.Life = read.Life;
            item.RegrowUntil = read.RegrowUntil;
            item.HostFallAt = read.HostFallAt;
            // A non-flower item keeps whatever bloom look it already had.
            if (item.Life.HasValue)
            {
                item.BloomLook = read.Bloom;
            }
            // An item whose clock runs ahead of t is restyled by its own clock for clock-driven
            // states. With ClockAt 9000, t 5000 and next bloom, ByClock(item, 9000) decides.
            if (item.Life.HasValue && item.ClockAt > t
                && next is "bloom" or "superBloom" or "green" or "regrowing" or "wilting" or "fading" or "gone")
            {
                next = ByClock(item, item.ClockAt);
            }
            // This reads as FelledUp, or else a host tree that is listed dead and leaves its
            // trunk.
            var trunkLeft = item.FelledUp.HasValue
                || item.Tree != null && state != null
                && Play.FallenTrees.DeadTrees(state).Any(dead => (string)dead["id"] == item.Tree && Play.FallenTrees.LeavesTrunk(dead));
            // Once the host has fallen by the item's clock, the flower is shown fallen unless it
            // is growing or a trunk remains.
            if (item.HostFallAt <= item.ClockAt && next != "growing" && !trunkLeft)
            {
                next = "fallen";
            }
            // An existing item already past growing is not sent back to growing.
            if (next == "growing" && !made && item.InGrowth && item.State != "growing")
            {
                next = item.State;
            }
            // Held ages force sown flowers to grow and pick an age by record number: with 4 ages,
            // n 10 takes index 2.
            if (heldAges != null && read.Flower && read.Fields.Sown)
            {
                next = "growing";
                item.HeldAge = heldAges[(int)(n % heldAges.Length)];
            }
            if (next == "growing")
            {
                item.Grown = read.Grown;
                item.GrownAt = read.GrownAt;
            }
            // Placement on a tree or stump is redone on every install, except while the item is
            // being previewed for a move.
            if (item.Tree != null && !item.MovePreview)
            {
                PlaceOnTree(item, state, t);
            }
            if (item.Stump != null && !item.MovePreview)
            {
                PlaceOnStump(item);
            }
            // Show runs only for a new item or a changed state; Retime runs every time.
            if (made || next != item.State)
            {
                using (ShowMarker.Auto())
                {
                    Show(item, next, t);
                }
            }
            Retime(item, t);
        }

        /// Reads the plain flower records of a world on worker threads, so that the main
        /// thread only has to make what they decided.
        public void Prepare(JObject world)
        {
            // Nothing is prepared while disabled, while held ages are set, or for a world without
            // a cell view.
            if (!PrepareOn || heldAges != null || world == null || WorldCells.Of(world) is not { } view)
            {
                return;
            }
            var catalog = Catalog;
            // A world already read against the same Catalog is not read again.
            if (ready.TryGetValue(world, out var done) && ReferenceEquals(done.Catalog, catalog))
            {
                return;
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var t = Play.FallenTrees.RuleTime(world);
            var siteId = site?.siteId;
            // Soil and lives are worked out here on the calling thread; only the per-record
            // deciding goes to the workers.
            var hexes = new List<(string id, JArray records, int soil, uint lives)>();
            foreach (var id in view.Ids)
            {
                if (WorldCells.EntryOf(world, id) is { Leaf: { MayHaveDecor: false } })
                {
                    continue;
                }
                // Only non-empty hexes whose records are all plain are handed to workers; the rest
                // stay for the main thread.
                if (WorldCells.Hex(world, id)?["decor"]?["items"] is JArray records && records.Count != 0 && Plain(records))
                {
                    var soil = catalog == null ? 3 : Play.SoilValue.Level(world, site, catalog, id, t);
                    hexes.Add((id, records, soil, Play.Decor.Lives(world, id)));
                }
            }
            var read = new ReadyHex[hexes.Count];
            // Each worker writes only its own slot of read, so they share no written state.
            Workers.For(0, hexes.Count, i =>
            {
                var (_, records, soil, lives) = hexes[i];
                var reads = new RecordRead[records.Count];
                for (var index = 0; index < records.Count; index++)
                {
                    var record = (JObject)records[index];
                    // The result is not checked because Plain already required an integer n.
                    Play.Decor.IsInt(record["n"], out var n);
                    var one = new RecordRead { N = n, Signature = Signature(record), Fields = Fields.Of(record), Index = index };
                    var known = Play.Decor.Catalog.TryGetValue(one.Fields.Id ?? "", out var entry);
                    one.Flower = known ? entry.IsFlower : record["plantedAt"] != null;
                    // The hex state is passed as null, so nothing decided here reads it.
                    Decide(ref one, record, null, t, one.Flower ? soil : -1, one.Flower ? lives : 0u, siteId, known ? entry : null);
                    reads[index] = one;
                }
                read[i] = new ReadyHex { Records = reads };
            }, -1);
            // Hexes are looked up by exact id.
            var prepared = new ReadyWorld { T = t, Catalog = catalog, Hexes = new Dictionary<string, ReadyHex>(StringComparer.Ordinal) };
            for (var i = 0; i < hexes.Count; i++)
            {
                prepared.Hexes[hexes[i].id] = read[i];
                prepared.Records += read[i].Records.Length;
            }
            // The reads are stored per world object and replace any earlier ones.
            ready.AddOrUpdate(world, prepared);
            if (prepared.Records >= 10000)
            {
                Debug.Log($"Decorations read on workers: {prepared.Records} records of {prepared.Hexes.Count} hexes in {watch.Elapsed.TotalMilliseconds:0} ms, for the main thread to make.");
            }
        }

        // Whether every record is a numbered flower of the catalog with no keys but the plain ones
        static bool Plain(JArray records)
        {
            // One record that fails any test sends the whole hex to the main thread.
            foreach (var token in records)
            {
                if (token is not JObject record || !Play.Decor.IsInt(record["n"], out _))
                {
                    return false;
                }
                if (record["item"] is not { Type: JTokenType.String }
                    || !Play.Decor.Catalog.TryGetValue((string)record["item"], out var entry) || !entry.IsFlower)
                {
                    return false;
                }
                // Extra keys with null or undefined values are allowed; any other key must be in
                // PlainKeys.
                for (var child = record.First; child != null; child = child.Next)
                {
                    if (child is JProperty property)
                    {
                        var type = property.Value.Type;
                        if (type != JTokenType.Null && type != JTokenType.Undefined && !PlainKeys.Contains(property.Name))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Null when the world was not prepared, its rule time or Catalog has changed since, or the
        /// hex was not among those read.
        /// </summary>
        ReadyHex ReadyOf(JObject world, string hex, long t)
            => world != null && ready.TryGetValue(world, out var prepared) && prepared.T == t
               && ReferenceEquals(prepared.Catalog, Catalog) && prepared.Hexes.TryGetValue(hex, out var found)
                ? found
                : null;

        static bool NeedsRecord(in Fields f)
        {
            // True for a record with a host, a stump, a light in its look, or a catalog entry with
            // a paved size.
            if (f.Host.HasValue || f.Stump != null || DecorLooks.LookOf(f.Id).Light is not null)
            {
                return true;
            }
            return Play.Decor.Catalog.TryGetValue(f.Id ?? "", out var entry) && entry.PavedCm != null;
        }
    }
}
