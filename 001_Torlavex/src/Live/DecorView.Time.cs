/*
 * Drives the time-based life of placed decor items and keeps their placement consistent. Records
 * reach the view either from cached fields or re-read from the world, and are turned into scene
 * objects with a pose, collision body, seats and ring. Items with a future deadline sit in the
 * timed set; a scan gathers those whose deadline has passed into a due list, which is drained a
 * little per call, re-deciding each item's band and re-arming its next deadline. Stacked and
 * carried items are re-seated on their holders. Records are hashed structurally so changed ones
 * can be told apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// The time-driven side of the decor view: which band an item's clock shows, when it next
    /// changes, re-seating items that stand on or are carried by others, building a placed item,
    /// its collision body and ring, and the structural record hash.
    /// </summary>
    public sealed partial class DecorView
    {
        /// Applies one record from the ready-hex index: installs it straight from its cached fields,
        /// or re-reads the record from the world when the fields alone are not enough.
        private void ApplyReady(JObject world, string hex, ref Dictionary<long, Item> byNumber,
            ReadyHex readyHex, int k, long t, long seen)
        {
            // A ref into the index's record array, so the entry's fields are read in place rather
            // than copied.
            ref var hit = ref readyHex.Records[k];
            LastApply.Ready++;
            // When the cached fields suffice, the install gets neither record nor hex state; only
            // the other path reads the world.
            if (!NeedsRecord(in hit.Fields)) { Install(hex, ref byNumber, in hit, null, null, t, seen); return; }
            var record = Net.WorldCells.Hex(world, hex);
            var slot = -1;
            // If the hex is gone, the cached index points past the items array, or the entry is
            // not an object, the record is skipped without any change to the view.
            if (record?["decor"]?["items"] is JArray items && hit.Index < items.Count
                && items[hit.Index] is JObject rec)
                ApplyItem(world, hex, ref byNumber, rec, record, t, ref slot, seen);
        }

        /// Drops the ready-hex index kept for a world.
        private void ForgetReady(JObject world)
        {
            // A null world is ignored rather than passed to the dictionary.
            if (world != null) ready.Remove(world);
        }

        /// The `(hexes, records)` the ready-hex index has cached for a world, or `(0, 0)` for a
        /// world it has not seen.
        public (int Hexes, int Records) ReadyForTest(JObject world)
            => world != null && ready.TryGetValue(world, out var r) ? (r.Hexes.Count, r.Records) : (0, 0);

        /// The band an item's life shows at `at`: its life-end word if it has one, else in season
        /// "regrowing" until the regrow ends and its bloom look after, else "green".
        private static string ByClock(Item item, long at)
        {
            // A life-end word wins over everything else; the season check is only reached when it
            // returns null.
            var band = Play.Decor.LifeEnd(item.Life.Value, at);
            if (band != null) return band;
            // Inside the season, "regrowing" lasts while `at` is before RegrowUntil, then the
            // item's bloom look takes over.
            if (Play.Decor.InSeason(item.Life.Value, at)) return at < item.RegrowUntil ? "regrowing" : item.BloomLook;
            return "green";
        }

        /// Arms the item's next deadline — its next life edge, the end of a regrow, or its host
        /// tree's fall — counted from the later of `t` and the item's own clock. `long.MaxValue`
        /// takes the item off the timed set.
        private void Retime(Item item, long t)
        {
            // Counting from the later time keeps a deadline from being armed before a clock that
            // has already moved ahead of `t`.
            var from = Math.Max(t, item.ClockAt);
            long at;
            switch (item.State)
            {
                // These states follow the life clock (a wilting one to its fade, a fading one to
                // gone); any other state gets no life edge, and an item without Life gets none either.
                case "growing": case "bloom": case "superBloom": case "green": case "regrowing": case "wilting": case "fading":
                    at = item.Life is { } life ? Play.Decor.NextLifeEdge(life, from) : long.MaxValue; break;
                default: at = long.MaxValue; break;
            }
            // Example: from=1500, next life edge 5000, RegrowUntil 3000 and HostFallAt 2000 give
            // at=2000, the earliest of the three.
            if (item.State == "regrowing" && item.RegrowUntil > from)
                at = Math.Min(at, item.RegrowUntil);
            // A fallen or still-growing item ignores its host's fall, so the fall never re-arms
            // it.
            if (item.State is not ("fallen" or "growing") && item.HostFallAt != long.MaxValue)
                at = Math.Min(at, item.HostFallAt);
            item.NextAt = at;
            // Items with no deadline leave the timed set, so Relive never scans them.
            if (at == long.MaxValue) { timed.Remove(item); return; }
            timed.Add(item);
            // timedNext only moves earlier here; Relive recomputes it from scratch on each scan.
            if (at < timedNext) timedNext = at;
        }

        /// When the named dead tree falls, if it is still upright or growing at `t` and its fall
        /// lies ahead within the safe-integer range; `long.MaxValue` otherwise.
        public static long HostFallAt(JToken state, string tree, long t, string siteId)
        {
            if (state == null || tree == null) return long.MaxValue;
            // Only the first dead tree with a matching id is considered; the loop returns on it
            // either way.
            foreach (var dead in Play.FallenTrees.DeadTrees(state))
            {
                if ((string)dead["id"] != tree) continue;
                var times = Play.FallenTrees.TimesOf(dead, siteId);
                var phase = Play.FallenTrees.PhaseAt(times, t);
                // A fall at or before `t`, or one in any other phase, gives no deadline, so a host
                // that has already fallen is never timed again.
                return (phase == Play.FallenTrees.Phase.Snag || phase == Play.FallenTrees.Phase.Dying)
                    && times.FallAt > t && times.FallAt < 9007199254740991L ? times.FallAt : long.MaxValue;
            }
            return long.MaxValue;
        }

        /// Collects every timed item whose deadline has passed, recomputes the earliest pending
        /// deadline, and starts working through the due list.
        private void Relive(double serverMs)
        {
            // timedNext is reset and rebuilt from the items that are not yet due; due items add
            // their new deadlines back through Retime as they are processed.
            var ms = (long)serverMs; timedScan = serverMs; timedNext = long.MaxValue;
            foreach (var item in timed)
                if (item.NextAt <= ms) timedDue.Add(item); else if (item.NextAt < timedNext) timedNext = item.NextAt;
            // Rewinding the cursor restarts the due list from its head, so items left over from an
            // earlier scan are seen again and skipped if no longer due.
            timedDueNext = 0; ReliveDue(serverMs);
        }

        /// Works through the due list for about two milliseconds per call: each still-due item gets
        /// its clock moved to now, its host fall applied, its band re-decided and its deadline re-armed.
        private void ReliveDue(double serverMs)
        {
            var ms = (long)serverMs;
            // The stopwatch bounds the work per call; whatever is left waits for the next call.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (timedDueNext < timedDue.Count)
            {
                var item = timedDue[timedDueNext++];
                // Entries can be stale: the item may have left the timed set or been re-armed to a
                // later time since it was listed.
                if (!timed.Contains(item) || item.NextAt > ms) continue;
                item.ClockAt = ms;
                // A host fall for an item with FelledUp moves it onto its host's stump; clearing
                // HostFallAt first means the fallen check below and Retime no longer see that
                // fall.
                if (item.HostFallAt <= ms && item.FelledUp.HasValue)
                {
                    item.HostFallAt = long.MaxValue;
                    ToHostStump(item);
                }
                if (item.State != "growing")
                {
                    // Without FelledUp, a passed host fall forces "fallen"; otherwise items with
                    // Life follow the clock, and items without keep their current state.
                    var state = item.HostFallAt <= ms && !item.FelledUp.HasValue ? "fallen"
                        : item.Life.HasValue ? ByClock(item, ms) : item.State;
                    // Show runs only when the band really changes, so an item that is due but
                    // unchanged costs just a Retime.
                    if (state != item.State)
                        using (ShowMarker.Auto()) Show(item, state, ms);
                }
                Retime(item, ms);
                // The check comes after each item, so at least one item is always processed per
                // call.
                if (watch.Elapsed.TotalMilliseconds >= 2d) break;
            }
            // If the budget ran out, the list and cursor stay as they are and the next call
            // resumes from the cursor.
            if (timedDueNext < timedDue.Count) return;
            timedDue.Clear();
            timedDueNext = 0;
        }

        /// Re-seats the hex's items that stand on another item or are carried by one.
        private void SeatHex(string hex, JToken state)
        {
            if (!hexItems.TryGetValue(hex, out var byNumber)) return;
            foreach (var it in Play.Decor.Items(state))
            {
                // Both lookups use the record's own `n`, so the item seated is the one the record
                // describes.
                if (it["on"] != null && Play.Decor.IsInt(it["n"], out var who)
                    && byNumber.TryGetValue(who, out var host)) SeatOnHolder(host, 0);
                if (it["host"] != null && Play.Decor.IsInt(it["n"], out var given)
                    && byNumber.TryGetValue(given, out var carried)) SeatCarried(carried, false);
            }
        }

        /// Sets an item on top of the item it stands on, seating the holder first (up to
        /// `SeatPerFrame` deep), and refreshes its lights, carried items, seats and space body
        /// when it moved.
        private void SeatOnHolder(Item item, int depth = 0)
        {
            // Items in a move preview, unplaced items, items standing on nothing, and holders that
            // are missing, unplaced, in a preview or hold nothing are all left alone.
            if (item.MovePreview || !item.Placed || item.On is not long under
                || !items.TryGetValue(Key(item.Cell, under), out var holder)
                || holder.Holds == null || !holder.Placed || holder.MovePreview) return;
            // The holder is seated first so its top is current; the depth counter stops the chain
            // after SeatPerFrame levels.
            if (depth < SeatPerFrame) SeatOnHolder(holder, depth + 1);
            var near = TopOrGround(item.Id, item.SiteX, item.SiteZ, item.TurnYaw ?? item.Yaw,
                TopOf(holder, item.SiteX, item.SiteZ));
            var was = item.Root.transform.position;
            // The item keeps the holder's offset between its root and its near height. Example:
            // holder root at 5.3 with NearY 5.0 and a top at 5.8 gives y = 5.8 + 5.3 - 5.0 = 6.1.
            var y = near + holder.Root.transform.position.y - holder.NearY;
            // The standing shift and fade position are copied from the holder, so a stacked item
            // shifts with what it stands on.
            item.NearY = near; item.FarShift = holder.FarShift;
            item.FadeX = holder.FadeX; item.FadeZ = holder.FadeZ;
            // StandingAt below zero means "not in the standing list", so an item is added at most
            // once.
            if (Mathf.Abs(item.FarShift) >= 0.01f)
            { if (item.StandingAt < 0) { item.StandingAt = standing.Count; standing.Add(item); } }
            else StopStanding(item);
            item.Foot = Torlavex.World.SiteFrame.ToUnity(item.SiteX, near, item.SiteZ);
            var rotation = Quaternion.Euler(0f, item.TurnYaw ?? item.Yaw, 0f);
            // Below a millimetre of height and a hundredth of a degree of turn, nothing is
            // refreshed, so re-seating an unmoved stack does no further work.
            if (Mathf.Abs(was.y - y) < 0.001f && Quaternion.Angle(item.Root.transform.rotation, rotation) < 0.01f) return;
            was.y = y; item.Root.transform.SetPositionAndRotation(was, rotation);
            MoveLights(item); MoveCarried(item);
            // Seats are rebuilt only for items that already have an entry; items without seats get
            // none here.
            if (seats.ContainsKey(item.Key)) seats[item.Key] = SeatsOf(item, DecorLooks.LookOf(item.Id));
            AddToSpace(item, DecorLooks.LookOf(item.Id), item.SiteX, item.SiteZ);
        }

        /// An order-independent hash of a record's indexed properties that are not null or
        /// undefined: each one is mixed with its index and the properties' hashes are summed.
        public static ulong Signature(JObject record)
        {
            ulong mix = 0;
            // Summing the per-property hashes makes the result independent of property order;
            // properties whose names are not in SignatureIndex are ignored.
            foreach (var child in record.Children())
                if (child is JProperty p
                    && p.Value.Type is not (JTokenType.Null or JTokenType.Undefined)
                    && SignatureIndex.TryGetValue(p.Name, out var i))
                    mix += Mix64(((ulong)i + 1) * 0x9E3779B97F4A7C15UL ^ ValueHash(p.Value));
            return mix;
        }

        /// A structural hash of one JSON value. Whole doubles hash like the equal integer; arrays
        /// and objects start from different seeds and fold their children in order.
        private static ulong ValueHash(JToken value)
        {
            switch (value)
            {
                // Each kind of value starts from its own tag (1 integers, 2 other doubles, 3
                // strings, 4 and 5 booleans), so equal bits of different kinds hash apart.
                case JValue jv:
                    switch (jv.Value)
                    {
                        case long l: return Mix64(1UL ^ (ulong)l * 0xBF58476D1CE4E5B9UL);
                        case int l32: return Mix64(1UL ^ (ulong)l32 * 0xBF58476D1CE4E5B9UL);
                        case double d:
                            // Example: 2.0 hashes exactly like the integer 2, while 2.5 hashes its
                            // raw bits; the magnitude bound keeps the cast to long in range.
                            return d == Math.Floor(d) && Math.Abs(d) < 9.2e18
                                ? Mix64(1UL ^ (ulong)(long)d * 0xBF58476D1CE4E5B9UL)
                                : Mix64(2UL ^ (ulong)BitConverter.DoubleToInt64Bits(d));
                        case bool b: return Mix64(b ? 4UL : 5UL);
                        case string s: return Mix64(3UL ^ TextHash(s));
                    }
                    // Values of any other kind, including a JValue holding null, fall through to
                    // the text hash at the end.
                    break;
                case JContainer c:
                    {
                        // Arrays and objects start from different seeds, so an empty array and an
                        // empty object differ.
                        ulong h = c.Type == JTokenType.Array ? 6UL : 7UL;
                        foreach (var el in c.Children())
                        {
                            var prev = h;
                            // Each step mixes the running hash with the next child, so child order
                            // matters inside a container; object properties combine the name hash
                            // times 31 with the value hash.
                            h = Mix64(prev ^ (el is JProperty p ? TextHash(p.Name) * 31 + ValueHash(p.Value) : ValueHash(el)));
                        }
                        return h;
                    }
            }
            // Tag 8 marks tokens hashed by their compact JSON text.
            return Mix64(8UL ^ TextHash(value.ToString(Formatting.None)));
        }

        /// 64-bit FNV-1a over the string's UTF-16 code units.
        private static ulong TextHash(string text)
        {
            ulong h = 0xCBF29CE484222325;
            // Each UTF-16 code unit is folded in whole, so a surrogate pair counts as two steps.
            foreach (var ch in text) h = (h ^ ch) * 0x100000001B3UL;
            return h;
        }

        /// splitmix64's finalizer.
        private static ulong Mix64(ulong x)
        {
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            return x ^ (x >> 31);
        }

        /// The spot on its host that a carried record names, if that spot takes soil; null when the
        /// record has no host, the host is not among the items, or the spot is out of range or not soil.
        private static DecorLooks.SpotPlace? SoilPlaceOf(JToken state, JObject record)
        {
            // A record with no integer host gives null at once; a missing spot counts as spot 0.
            if (!Play.Decor.IsInt(record["host"], out var host)) return null;
            var spot = Play.Decor.IsInt(record["spot"], out var s) ? (int)s : 0;
            // Only the first item whose `n` matches the host is checked; a negative or too-large
            // spot, or one that takes no soil, gives null.
            foreach (var it in Play.Decor.Items(state))
                if (Play.Decor.IsInt(it["n"], out var n) && n == host)
                {
                    var spots = DecorLooks.LookOf((string)it["item"]).Spots;
                    return spot >= 0 && spot < spots.Count && spots[spot].Soil ? spots[spot] : default(DecorLooks.SpotPlace?);
                }
            return null;
        }

        /// The ring radius in metres: 0.1 for a sown item, the catalog footprint (at least 0.15)
        /// for a known one, 0.3 otherwise.
        public static float RingRadius(JToken record)
        {
            // A sown record gets the small ring whatever its catalog entry says.
            if (Torlavex.Play.Decor.Sown(record))
                return 0.1f;
            // Example: a footprint of 40 cm gives 0.4 m, while 10 cm is raised to 0.15 m.
            return Torlavex.Play.Decor.Catalog.TryGetValue((string)record?["item"] ?? "", out var entry)
                ? UnityEngine.Mathf.Max(0.15f, entry.FootprintCm / 100f)
                : 0.3f;
        }

        /// Builds a placed item from its fields and record: its body (model, path wall, old wall
        /// piece, decoration, plant or built parts), its pose on the ground, a floor or another item,
        /// its paved outline, lights, standing shift, rest and cleared footprint, space body, seats
        /// and ring.
        private Item Make(string hex, long n, in Fields f, JObject record, JToken state, long t)
        {
            var item = new Item
            {
                Key = Key(hex, n), Cell = hex, N = n, Id = f.Id, Palette = f.Palette, Yaw = f.Yaw, Up = f.Up,
                Out = f.Out, YawFine = f.YawFine, Tree = f.Tree, PlantedAt = f.PlantedAt, Stump = f.Stump,
                Middle = f.Middle, Host = f.Host, Spot = f.Spot, Wilts = f.Wilts, Variant = f.Variant,
            };
            // Only carried items look up a soil spot; a stump's middle also counts as soil.
            item.SoilPlace = item.Host.HasValue ? SoilPlaceOf(state, record) : null;
            item.OnSoil = item.SoilPlace.HasValue || item.Stump != null && item.Middle;
            var look = DecorLooks.LookOf(item.Id);
            var light = look.Light;
            if (light != null && light.IsSpot)
                item.Tilt = item.RecordTilt = Play.Decor.IsInt(record["tilt"], out var tilt) ? (int)tilt : light.HeadTilt;
            item.Root = new GameObject("decor " + item.Key + " " + item.Id);
            var bucket = Bucket();
            item.Root.transform.SetParent(bucket, false);
            // Items made under a bucket that is currently asleep are recorded with that bucket.
            if (asleepItems.TryGetValue(bucket.gameObject, out var asleep)) asleep.Add(item);

            using (ModelMarker.Auto())
            {
                // Body kinds are tried in a fixed order: flower model, path wall, old wall piece,
                // decoration, plant, then the generic builder; the first that applies wins.
                if (look.Model != null && FlowerVersion(Library(), look.Model, item.Variant, out item.Version) is { } model)
                {
                    item.FlowerModel = model;
                    item.ModelPrefab = model.prefab.GetInstanceID();
                    // A grounded model gets empty part and renderer arrays instead of a built
                    // model.
                    if (Grounded(item)) { item.Parts = Array.Empty<DecorParts.Part>(); item.Renderers = Array.Empty<Renderer>(); }
                    else BuildModel(item, model);
                }
                else if (record != null && site.CellsByIndex.TryGetValue(hex, out var wallCell)
                    && DecorPathWalls.Of(item.Key, record, wallCell.x, wallCell.z) is { } wall)
                {
                    item.Parts = Array.Empty<DecorParts.Part>(); item.Renderers = Array.Empty<Renderer>();
                    item.Wall = wall;
                    PathWalls.Set(wall, item.Root.transform);
                }
                else if (DecorPathWalls.JoinOldWalls && record != null && site.CellsByIndex.TryGetValue(hex, out var pieceCell)
                    && DecorPathWalls.OldPieceOf(item.Key, record, pieceCell.x, pieceCell.z) is { } piece)
                {
                    item.Parts = Array.Empty<DecorParts.Part>(); item.Renderers = Array.Empty<Renderer>();
                    item.OldWall = piece;
                    PathWalls.SetOldPiece(piece, oldWallChains);
                }
                else if (look.Decoration != null) BuildDecoration(item, look);
                else if (Play.Decor.Catalog.TryGetValue(item.Id ?? "", out var plant) && plant.IsPlant && f.Species != null)
                {
                    item.Parts = Array.Empty<DecorParts.Part>(); item.Renderers = Array.Empty<Renderer>();
                    item.Species = f.Species;
                    if (record != null)
                    {
                        var stateObject = state as JObject;
                        item.PlantStage = Play.Decor.PlantStage(stateObject, record, t);
                        item.PlantCap = Play.Decor.PlantStage(stateObject, record, item.PlantedAt + 325000L);
                        // Plant stage and cap are read only when there is a record; without one,
                        // the plant keeps no stage.
                        TimePlant(item);
                    }
                }
                else
                {
                    item.Parts = DecorParts.Build(look.Builder);
                    item.Renderers = DecorParts.Instantiate(item.Root.transform, item.Parts, lit);
                }
            }

            Play.Decor.Catalog.TryGetValue(item.Id ?? "", out var entry);
            item.Radius = f.Radius;
            // Tree items and items without a cell or an integer x and z are never placed here, so
            // they keep Placed false and get no pose, space body or seats.
            if (item.Tree == null && site.CellsByIndex.TryGetValue(hex, out var cell) && f.X is long x && f.Z is long z)
            {
                // Record positions are in centimetres from the cell's origin. Example: x=250 puts
                // the item 2.5 m from cell.x.
                var sx = cell.x + x / 100f;
                var sz = cell.z + z / 100f;
                item.Floor = f.Floor;
                item.On = f.On;
                item.Holds = item.Wall != null
                    ? Play.DecorWall.Holds((long)Mathf.Round(item.Wall.Height * 100f))
                    : entry != null ? entry.Holds : null;
                var raised = item.Floor.HasValue || item.On.HasValue;
                // A record lift applies only to ground items with a foundation; raised items
                // always start at 0.
                item.RecordLiftCm = !raised && look.Foundation != null ? f.Lift : 0;
                item.LiftCm = Play.Decor.StandingLiftCm(item.Id, item.RecordLiftCm);
                var (pos, rot) = StandPose(item.Id, hex, sx, sz, item.Yaw, item.Floor, item.On, item.LiftCm);
                // Ground items keep their foot on the terrain even when their pose is lifted;
                // raised items use the posed position.
                item.Foot = raised ? pos : Torlavex.World.SiteFrame.ToUnity(sx, groundY(sx, sz), sz);
                item.Root.transform.SetPositionAndRotation(pos, rot);
                ApplySway(item);
                item.Placed = true;
                if (entry?.PavedCm != null && !raised)
                {
                    item.Outline = Play.Decor.PavedPiece(record, entry.PavedCm, cell.ExactX, cell.ExactZ).points
                        .Select(p => new Vector2((float)p[0], (float)p[1])).ToList();
                    paved.Add(item);
                    PavedChanged(item);
                }
                if (look.Light != null) AddLights(item, look, record);
                item.NearY = pos.y;
                var rests = !raised && look.Rest != null && DecorRest.On;
                // The far shift is zero for raised items, walls and old wall pieces, or when there
                // is no far terrain; otherwise it comes from the rest, from the decoration's pose,
                // or from the difference between far and near ground height.
                item.FarShift = raised || FarGroundY == null || item.Wall != null || item.OldWall != null ? 0f
                    : rests ? FarRest(look, pos, rot, sx, sz) + item.LiftCm / 100f
                    : Foundations && look.Decoration != null
                        ? DecorationPose(look, sx, sz, item.Yaw, FarGroundY).Item1.y + item.LiftCm / 100f - pos.y
                    : FarGroundY(sx, sz) - groundY(sx, sz);
                SeatFoundation(item, sx, sz, item.Yaw, raised);
                item.SiteX = item.FadeX = sx;
                item.SiteZ = item.FadeZ = sz;
                AddToSpace(item, look, sx, sz);
                // Shifts under a centimetre are treated as none, matching the test in
                // SeatOnHolder.
                if (Mathf.Abs(item.FarShift) >= 0.01f) { item.StandingAt = standing.Count; standing.Add(item); }
                var clears = !raised && look.ClearFoot && DecorRest.On;
                // When the footprint is also cleared, the rest circle is skipped and the cleared
                // foot below marks the paved layer instead, so PavedChanged runs once for the
                // item.
                if (rests)
                {
                    if (!clears) item.Cleared = RestCircle(look, sx, sz, rot);
                    item.RockStamp = RockTops.Stamp(Torlavex.Ground.RockField.Active, sx, sz, DecorRest.Reach(look));
                    resting.Add(item);
                    if (!clears) PavedChanged(item);
                }
                if (clears)
                {
                    (item.ClearedFoot, item.ClearedCircles) = ClearedFootOf(look, sx, sz, item.Yaw);
                    footed.Add(item);
                    PavedChanged(item);
                }
            }
            // Seats need the final pose, so they are built only after placement.
            if (item.Placed && look.Seats.Count > 0) seats[item.Key] = SeatsOf(item, look);
            using (RingMarker.Auto())
            {
                // The ring is built after the pose so that SeatRing can fit it to the placed item.
                item.Ring = DecorParts.RingOf(item.Root.transform, entry, item.Radius, ghostMaterial);
                SeatRing(item);
                item.Ring.SetActive(mode);
                PaintRing(item);
            }
            if (item.Tree != null && item.Placed) RingOnTrunk(item);
            if (item.Stump != null)
            {
                // The light record is a deep copy, so later changes to the source record do not
                // reach it.
                if (look.Light != null) item.LightRecord = (JObject)record.DeepClone();
                PlaceOnStump(item);
            }
            return item;
        }

        /// Whether an item sits flat enough to be walked over: not lifted, not on a floor, and
        /// either on the ground or on an unlifted item that can itself be walked over.
        private bool SteppedOver(Item item)
        {
            // Any record lift or floor rules out walking over.
            if (item.RecordLiftCm > 0 || item.Floor.HasValue) return false;
            if (item.On is not long under) return true;
            // Only the item directly below is checked; a missing holder counts as not walkable.
            return items.TryGetValue(Key(item.Cell, under), out var below) && below.RecordLiftCm <= 0
                && DecorLooks.LookOf(below.Id).WalkOver;
        }

        /// Publishes the item's stand pose and its collision body — a capsule along the longer
        /// side of its footprint, with the perches no soil-planted guest already occupies.
        private void AddToSpace(Item item, DecorLooks.Look look, float sx, float sz)
        {
            // Walls get their own body and no stand pose.
            if (item.Wall != null) { AddWallToSpace(item); return; }
            PutStand(item, look, sx, sz);
            // Items without a decoration, and walkable items that are stepped over, have any old
            // body removed instead of getting a new one.
            if (look.Decoration == null || look.WalkOver && SteppedOver(item)) { Space.Remove(item.Key); return; }
            var root = item.Root.transform;
            // Height of the root above its near height, taken off each perch so perch tops match
            // the ground-level pose.
            var lift = root.position.y - item.NearY;
            var axis = look.Size.y >= look.Size.x ? root.forward : root.right;
            // The capsule runs along the longer side. Example: Size x=0.4, y=1.0 gives a forward
            // axis, half length 0.3 and radius 0.2, for a total length of 1.0 m; site z is Unity's
            // negated z, hence -axis.z.
            var half = new Vector2(axis.x, -axis.z).normalized * (Mathf.Abs(look.Size.y - look.Size.x) * 0.5f);
            var at = new Vector2(sx, sz);
            var body = new DecorSpace.Body
            {
                Key = item.Key, Cell = item.Cell, A = at - half, B = at + half,
                Radius = Mathf.Min(look.Size.x, look.Size.y) * 0.5f,
                Height = item.NearY - groundY(sx, sz) + look.Size.z,
            };
            if (item.OldWall == null)
            {
                // Soil spots of this item that are already used by guests in the same cell.
                var taken = look.Spots.Count == 0 ? null : items.Values
                    .Where(other => other.Cell == item.Cell && other.Host == item.N
                        && other.Spot < look.Spots.Count && look.Spots[other.Spot].Soil)
                    .Select(other => look.Spots[other.Spot].At).ToList();
                // A perch within 0.2 m of a used soil spot is dropped; with no spots, every perch
                // stays.
                var free = look.Perches.Where(place => taken == null
                    || !taken.Any(p => new Vector2(p.x - place.X, p.z - place.Z).magnitude < 0.2f)).ToList();
                body.Perches = new DecorSpace.Perch[free.Count];
                for (var i = 0; i < body.Perches.Length; i++)
                {
                    var perch = free[i];
                    var top = root.TransformPoint(new Vector3(perch.X, perch.Height, perch.Z)) - Vector3.up * lift;
                    // Ground height is read at the perch's site position, with z negated back from
                    // Unity space.
                    body.Perches[i] = new DecorSpace.Perch { Top = top, Ground = groundY(top.x, -top.z), Width = perch.Width, Owner = body };
                }
                // Shared tops are set across the whole perch array only after every perch is
                // filled in.
                DecorSpace.ShareTops(body.Perches);
            }
            else body.Perches = Array.Empty<DecorSpace.Perch>();
            // Old wall pieces still get a body, only without perches.
            Space.Add(body);
        }

        /// A path wall's collision body: its polyline with its half width, and every hex its
        /// centre line and both edges cross, sampled every half metre.
        private void AddWallToSpace(Item item)
        {
            var wall = item.Wall;
            // Wall width comes in centimetres, so dividing by 200 gives half the width in metres.
            // Example: 40 cm gives 0.2.
            var half = Play.DecorWall.Width(Mathf.RoundToInt(wall.Height * 100f)) / 200f;
            // The ordinal sorted set keeps each hex once and gives a stable order; the item's own
            // cell is always included.
            var hexes = new SortedSet<string>(StringComparer.Ordinal) { item.Cell };
            for (var i = 0; i < wall.Points.Length; i++)
            {
                // For the first point `from` is the point itself, so it is sampled with no side
                // offset.
                var from = wall.Points[Mathf.Max(0, i - 1)];
                // Example: a 1.2 m segment gives ceil(2.4) = 3 steps, so 4 samples along it.
                var steps = Mathf.Max(1, Mathf.CeilToInt((wall.Points[i] - from).magnitude / 0.5f));
                for (var s = 0; s <= steps; s++)
                {
                    var at = Vector2.Lerp(from, wall.Points[i], (float)s / steps);
                    var along = wall.Points[i] - from;
                    // Near-zero segments get no side vector, so only the centre line is sampled
                    // there.
                    var side = along.sqrMagnitude > 1e-8f ? new Vector2(-along.y, along.x).normalized * half : Vector2.zero;
                    foreach (var p in new[] { at, at + side, at - side })
                        if (Play.FallenTrees.HexAt(site, p.x, p.y) is string hex) hexes.Add(hex);
                }
            }
            Space.Add(new DecorSpace.Body
            {
                Key = item.Key, Cell = item.Cell, A = wall.Points[0], B = wall.Points[1],
                Line = wall.Points, Hexes = hexes.ToArray(), Radius = half, Height = wall.Height,
            });
        }

        /// Colours the item's ring for selected, hovered or plain.
        private void PaintRing(Item item)
            => Paint(item.Ring.GetComponent<Renderer>(),
                selected.Contains(item.Key) ? new Color(1f, 0.97f, FreeRootHz, 1f)
                : item.Key == hovered ? new Color(1f, 0.85f, SwayReach, 0.9f)
                : new Color(StumpOrchidNoUp, 0.75f, 0.2f, FreeRootHz));

        /// Ground height of the far terrain at a site position, or null when there is none.
        public Func<float, float, float> FarGroundY { get; set; }
    }
}
