/*
 * Draws each placed decor item on the site and keeps it posed, shown and aged from server state.
 * PlaceUnder and RockWallAt answer placement questions under the pointer. PlaceOnTree reads the
 * host tree, or its stump once felled, from the state JSON and then poses the item on that
 * geometry. Show turns a state string into visibility, colors, model and the wilting or growing
 * sets, and Grow, Resize and OpenSprays animate from the server clock. Paving changes bump two
 * counters and gather touched hexes for the grass renderer, which takes them through
 * TakePavedHexes and reads geometry through the Paved methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Torlavex.Grass;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using Object = UnityEngine.Object;

namespace Torlavex.Live
{
    /// The placed decor, drawn: a colored arrangement on its cell's ground, aged by the
    /// server's clock. Owned by the same bulk scanner that owns the edits.
    public sealed partial class DecorView : IDecorView, SceneScan.IBulk
    {
        /// <summary>
        /// Incremented on every paving change by PavedChanged, so a reader can compare it with a
        /// stored value to notice change; PavedNear returns nothing while it is zero.
        /// </summary>
        public int PavedVersion { get; private set; }
        /// <summary>
        /// Counts only changes to items that carry an outline.
        /// </summary>
        public int PavedPiecesVersion { get; private set; }

        /// <summary>
        /// Returns the host cell, its number and a spot index, or null when the ray meets no host
        /// with spots. Repeated calls with a growing step walk the free spots nearest first, and
        /// moving keeps the dragged item from blocking its own spot.
        /// </summary>
        public (string cell, long n, int spot)? PlaceUnder(
            Ray ray, float before, bool soilOnly, (string cell, long n)? moving, int step)
        {
            float distance = before;
            // Only hosts with at least one spot count, and with soilOnly only those whose first
            // spot is soil; the hit point is then taken at the distance FirstModel leaves in
            // distance.
            var host = FirstModel(ray, ref distance, item => {
                var spots = DecorLooks.LookOf(item.Id).Spots;
                return spots is { Count: > 0 } && (!soilOnly || spots[0].Soil);
            });
            if (host == null) return null;

            var look = DecorLooks.LookOf(host.Id);
            var hit = ray.GetPoint(distance);
            var root = host.Root.transform;
            // Spot indices are sorted by the world-space distance from each spot, placed through
            // the host root, to the hit point.
            var spotNumbers = Enumerable.Range(0, look.Spots.Count)
                .Where(i => !soilOnly || look.Spots[i].Soil)
                .OrderBy(i => (root.TransformPoint(look.Spots[i].At) - hit).sqrMagnitude)
                .ToList();
            // A spot is taken when another item shares this cell, host number and spot index,
            // unless that item is the one being moved.
            var free = spotNumbers.Where(i => !items.Values.Any(
                    other => other.Cell == host.Cell && other.Host == host.N
                        && other.Spot == i && (moving == null
                            || other.Cell != moving.Value.cell || other.N != moving.Value.n)))
                .ToList();
            // With every spot taken the nearest one is still returned.
            if (free.Count == 0)
                return (host.Cell, host.N, spotNumbers[0]);
            // The double modulo keeps negative steps in range: with 3 free spots, step -1 gives
            // (-1 + 3) % 3 = 2, the farthest free spot, and step 4 gives 1.
            var next = free[((step % free.Count) + free.Count) % free.Count];
            return (host.Cell, host.N, next);
        }

        /// Is this exact point on a rock wall?
        public bool OnRockWall(float x, float z) => RockWallAt(x, z) >= 0;

        /// Which rock wall this point is on, or -1.
        public int RockWallAt(float x, float z)
        {
            // Walls are cached per site id and loaded again only when the site changes.
            if (rockWallsOf != site.siteId)
            {
                rockWalls = SiteGardenFeatures.LoadRockWalls(site.siteId);
                rockWallsOf = site.siteId;
            }
            var point = new Vector2(x, z);
            for (int k = 0; k < rockWalls.Count; k++)
            {
                var wall = rockWalls[k];
                var pts = wall.MiddleLine();
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var seg = pts[i + 1] - pts[i];
                    // Projects the point onto the segment; t is clamped to the segment ends, and
                    // the 1e-6 floor avoids dividing by zero on a zero-length segment.
                    float t = Mathf.Clamp01(Vector2.Dot(point - pts[i], seg) / Mathf.Max(seg.sqrMagnitude, 1e-6f));
                    // A point counts when it lies within half the wall thickness plus a 0.1
                    // margin; the first matching wall wins, so overlapping walls report the lower
                    // index.
                    if ((pts[i] + seg * t - point).magnitude <= wall.Thickness / 2 + 0.1f)
                        return k;
                }
            }
            return -1;
        }

        /// <summary>
        /// Poses an existing item for a drag preview and does nothing for an unknown key.
        /// MovePreview makes FollowTrees skip the item, so it is not snapped back to its host while
        /// dragged; the ring is painted by ok.
        /// </summary>
        public void PreviewPose(string cell, long n, Vector3 position, Quaternion rotation, bool ok)
        {
            if (!items.TryGetValue(Key(cell, n), out var item)) return;
            item.Root.transform.SetPositionAndRotation(position, rotation);
            item.MovePreview = true;
            SyncCopies(item);
            ClearRoots(item);
            MoveLights(item);
            MoveCarried(item);
            Paint(item.Ring.GetComponent<Renderer>(), PreviewRing(ok));
        }

        public void ClearGhostRoots()
        {
            ghostRoots?.Clear();
            ghostRootsAt = null;
            ghostCarriedAt = null;
        }

        /// <summary>
        /// Looks up the host in state.plants.trees by id, recording its canopy ids, whether it was
        /// seen, and the trunkBelow id only when that is a string.
        /// </summary>
        private void PlaceOnTree(DecorView.Item item, JToken state, long t)
        {
            var trees = state?["plants"]?["trees"] as JArray;
            var plant = trees?.OfType<JObject>()
                .FirstOrDefault(p => (string)p["id"] == item.Tree);
            item.Canopies = (plant?["canopyIds"] as JArray)
                ?.Select(v => (string)v).ToList();
            item.HostSeen = plant != null;
            item.Below = plant?["trunkBelow"] is JObject below && below["id"]?.Type == JTokenType.String
                ? (string)below["id"]
                : null;

            // Dead trees are searched only when the host is missing from the living ones; FelledUp
            // gets a value only when the felled tree leaves a trunk and a site is set.
            var felled = plant == null && state != null
                ? FallenTrees.DeadTrees(state).FirstOrDefault(p => (string)p["id"] == item.Tree)
                : null;
            item.FelledUp = felled != null && FallenTrees.LeavesTrunk(felled) && site != null
                ? (int?)(int)Decor.FelledHostUp(item.Up, FallenTrees.StumpCutOf(felled, site))
                : null;
            // Uses the later of t and the server clock, so an older t cannot hold the item on a
            // standing tree that is already a stump.
            var at = serverNow != null ? Math.Max(t, (long)serverNow()) : t;
            if (felled != null && item.FelledUp.HasValue
                && FallenTrees.IsStump(felled, site.siteId, at))
                ToHostStump(item);
            else
            {
                item.HostStump = null;
                PlaceOnTree(item);
            }
        }

        /// <summary>
        /// Clears any pending fall. An item already on this stump is only placed again; otherwise
        /// it is hidden and marked unplaced before standing on the stump.
        /// </summary>
        private void ToHostStump(DecorView.Item item)
        {
            item.HostFallAt = long.MaxValue;
            if (item.HostStump == item.Tree) { PlaceOnStump(item); return; }
            item.HostStump = item.Tree;
            item.Placed = false;
            item.Root.SetActive(false);
            PlaceOnStump(item);
        }

        /// Stands an item on its host tree's current geometry, or on the host's stump once
        /// that has fallen.
        private void PlaceOnTree(DecorView.Item item, bool roots = true)
        {
            // A stump host takes precedence over tree geometry.
            if (item.HostStump != null) { PlaceOnStump(item); return; }
            // Without a treeExtent callback, or when it returns null, the host counts as not
            // standing.
            var ex = treeExtent?.Invoke(item.Tree, item.Canopies)
                ?? (false, Vector3.zero, 0f, 0f);
            // An item never placed whose host was seen waits in unplaced; any other item leaves
            // that set.
            if (!ex.standing)
            {
                // Not gone forever: the host's plant still stands and its bake is one fetch
                // away. Remembered, so its arrival can ask.
                if (!item.Placed && item.HostSeen) unplaced.Add(item);
                else unplaced.Remove(item);
                return;
            }

            var attach = ex.attachAt;
            var (hx, hz) = SiteFrame.FromUnity(attach);
            // The attach point is raised to the ground height, so the foot never sits below the
            // terrain.
            attach.y = Mathf.Max(attach.y, groundY(hx, hz));
            (Vector3 at, Quaternion rotation, BarkSurface? face, DecorSeat seat)? low =
                item.UpShown is > 0 or null
                    ? null
                    : LowPose(item, item.TurnYaw ?? item.Yaw, item.UpShown.Value);
            // The low pose is used only when UpShown has a value of zero or less; null or positive
            // UpShown uses the epiphyte pose.
            var (at, rotation) = low is { } l
                ? (l.at, l.rotation)
                : EpiphytePose(item.Id, item.Tree, attach, ex.radius,
                    item.TurnYaw ?? item.Yaw, item.UpShown, item.Variant,
                    false, item.OutShown, item.YawFineShown);
            // The holder ring radius grows with trunk radius but stays between 0.2 and 0.5 meters.
            float ring = Mathf.Clamp(StumpLeastReach + ex.radius * HolderEdgeMeters, 0.2f, 0.5f);
            // When already placed within 1 cm (1e-4 squared), under one degree of turn and with
            // the ring within 1 cm, only sway is reapplied, skipping the roots and ring rebuild.
            if (item.Placed && (at - item.Root.transform.position).sqrMagnitude < 1e-4f
                && Quaternion.Angle(rotation, item.Root.transform.rotation) < 1f
                && Mathf.Abs(ring - item.TrunkRing) < 0.01f)
            { ApplySway(item); return; }

            item.Foot = attach;
            item.Root.transform.SetPositionAndRotation(at, rotation);
            // A low pose with a bark face gets roots on that face, a low pose without one clears
            // them, and any other pose runs roots along the bark.
            if (roots)
            {
                if (low is { } p)
                {
                    if (p.face is { } face) RootsOn(item, face, p.seat);
                    else ClearRoots(item);
                }
                else RootsOnBark(item);
            }
            ApplySway(item);

            // The rim holder is redrawn at the trunk's current width.
            item.TrunkRing = ring;
            if (item.Ring != null) RingOnTrunk(item);

            // On first placement the item leaves unplaced and is activated only when its state is
            // visible and the view is not hidden.
            if (!item.Placed)
            {
                item.Placed = true;
                unplaced.Remove(item);
                item.Root.SetActive(Visible(item.State) && !hidden);
                SyncCopies(item);   // the copies waited on the drawn geometry
            }
        }

        /// <summary>
        /// Records the item's cell and, when the site knows it, all its neighbors, so grass at the
        /// edges of the paving is redone too.
        /// </summary>
        private void PavedChanged(DecorView.Item item)
        {
            PavedVersion++;
            if (item.Outline != null) PavedPiecesVersion++;
            pavedHexes.Add(item.Cell);
            if (site.CellsByIndex.TryGetValue(item.Cell, out var cell) && cell.neighbors != null)
                pavedHexes.UnionWith(cell.neighbors);
        }

        /// Hands over the hexes paving has touched since the last take, and forgets them.
        public void TakePavedHexes(ISet<string> into)
        {
            if (pavedHexes.Count == 0) return;
            into.UnionWith(pavedHexes);
            pavedHexes.Clear();
        }

        /// <summary>
        /// Outlines are returned with their second coordinate negated.
        /// </summary>
        public List<List<Vector2>> PavedOutlines()
        {
            var go = new List<List<Vector2>>();
            foreach (var item in items.Values)
                if (item.Outline != null)
                    go.Add(item.Outline.ConvertAll(p => new Vector2(p.x, -p.y)));
            return go;
        }

        /// <summary>
        /// Each outline corner is lifted to the top of what the item holds when it holds something
        /// and has a root, otherwise to NearY plus 0.05.
        /// </summary>
        public List<GrassHardSurfaces.Piece> PavedPieces()
        {
            var go = new List<GrassHardSurfaces.Piece>();
            foreach (var item in items.Values)
                if (item.Outline != null)
                    go.Add(new GrassHardSurfaces.Piece(item.Outline.ConvertAll(p =>
                        SiteFrame.ToUnity(p.x, item.Holds != null && item.Root != null
                            ? TopOf(item, p.x, p.y) : item.NearY + 0.05f, p.y))));
            return go;
        }

        /// Only the pieces near this hex, into a caller's buffer.
        public void PavedNear(SiteData.Cell cell, List<Vector3> into)
        {
            // A zero version means no paving has changed yet, so nothing is added.
            if (PavedVersion == 0) return;
            foreach (var item in paved)
                if (item.Outline != null
                    && (item.Cell == cell.index
                        || cell.neighbors?.Contains(item.Cell) == true))
                {
                    // Needs at least three outline points and treats them as a rectangle's
                    // corners: the longer edge is the depth, the other the thickness.
                    var out0 = item.Outline[0];
                    var out1 = item.Outline[1];
                    var out2 = item.Outline[2];
                    var longer = Vector2.SqrMagnitude(out1 - out0) >= Vector2.SqrMagnitude(out2 - out1)
                        ? (out1 - out0, out2 - out1) : (out2 - out1, out1 - out0);
                    float depth = longer.Item1.magnitude, thick = longer.Item2.magnitude;
                    // Splits the depth into slices near the thickness, at least two. Depth 3 and
                    // thickness 1 give n = 3 and half = 0.5 × √(1 + 9/9) ≈ 0.71, a radius reaching
                    // each 1 × 1 slice's corners.
                    int n = Mathf.Max(2, Mathf.CeilToInt(depth / Mathf.Max(0.01f, thick)));
                    float half = 0.5f * Mathf.Sqrt(thick * thick + depth * depth / (n * n));
                    // The midpoint of the out0 to out2 diagonal is the rectangle's center, and the
                    // discs are spaced evenly along the depth around it.
                    var core = (out0 + out2) * 0.5f;
                    for (int k = 0; k < n; k++)
                    {
                        var p = core + longer.Item1 * ((k + 0.5f) / n - 0.5f);
                        // The third component carries the disc radius, not a height.
                        into.Add(new Vector3(p.x, p.y, half));
                    }
                }
        }

        /// <summary>
        /// With an empty queue it refills at most once per unscaled second with placed, visible
        /// items on trees or stumps; otherwise it re-places up to 8 items from the end within about
        /// 2 ms.
        /// </summary>
        private void FollowTrees()
        {
            if (following.Count == 0)
            {
                if ((followWait -= Time.unscaledDeltaTime) > 0) return;
                followWait = FollowSeconds;
                foreach (var item in items.Values)
                    if (item.Placed && Visible(item.State)
                        && (item.Tree != null || item.Stump != null)) following.Add(item);
                return;
            }
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int n = 0; n < FollowPerFrame && following.Count > 0
                    && clock.Elapsed.TotalMilliseconds < FollowMilliseconds; n++)
            {
                var item = following[following.Count - 1];
                following.RemoveAt(following.Count - 1);
                // Skips items that have left the table, have lost their root or are under a move
                // preview.
                if (item.Root != null && items.ContainsKey(item.Key) && !item.MovePreview)
                    PlaceAgain(item);
            }
        }

        /// <summary>
        /// The ring is destroyed and rebuilt at the new radius, keeping its active state, and set
        /// at the foot with no rotation.
        /// </summary>
        private void RingOnTrunk(DecorView.Item item)
        {
            bool showing = item.Ring.activeSelf;
            Object.Destroy(item.Ring);
            item.Ring = DecorParts.Ring(item.Root.transform, item.TrunkRing, ghostMaterial);
            item.Ring.transform.SetPositionAndRotation(item.Foot, Quaternion.identity);
            item.Ring.SetActive(showing);
            PaintRing(item);
        }

        private static bool Visible(string state) => state != "fallen" && state != "gone";

        /// <summary>
        /// Fading items still show but cannot be picked.
        /// </summary>
        private static bool Pickable(string state) => Visible(state) && state != "fading";

        private void Show(DecorView.Item item, string state, long t)
        {
            item.State = state;
            var look = DecorLooks.LookOf(item.Id);
            // An empty palette list falls back to gray, and the palette index is clamped into
            // range.
            var colors = look.Palettes.Count == 0 ? new[] { Color.gray }
                : look.Palettes[Mathf.Clamp(item.Palette, 0, look.Palettes.Count - 1)].Colors;
            // A part with Bloom 0 always shows while visible; a part with Bloom k shows once
            // Blooms reaches k, so superBloom can reveal more parts than bloom.
            item.Blooms = state switch { "bloom" => 1, "superBloom" => Decor.BloomCount(item.Cell, item.N), "wilting" or "fading" => 1, _ => 0 };
            bool visible = Visible(state);
            item.Root.SetActive(visible && item.Placed && !hidden);
            for (int p = 0; p < item.Parts.Length; p++)
            {
                var part = item.Parts[p];
                bool shown = visible && (part.Bloom == 0 || part.Bloom <= item.Blooms);
                item.Renderers[p].enabled = shown;
                // A part's fixed color overrides its palette slot, and the slot is clamped to the
                // palette's length.
                if (shown) Paint(item.Renderers[p], part.Fixed ?? colors[Mathf.Clamp(part.Slot, 0, colors.Length - 1)]);
            }

            item.ModelHeld = false;
            bool architected = false;
            // A parkable item whose kind Copies knows drops its own model; otherwise a model is
            // built only when none exists and the state is visible, and sway is applied only after
            // such a fresh build.
            if (item.FlowerModel is { } model)
            {
                if (CanPark(item, state) && Copies.Knows(DecorView.KindOf(item)))
                {
                    if (item.Model != null) DropModel(item);
                    item.Parked = true;
                }
                else if (item.Model == null)
                {
                    Unparked(item);
                    if (visible)
                    {
                        BuildModel(item, model);
                        architected = true;
                    }
                }
            }
            if (item.Model != null) ShowModel(item, look, colors, visible);
            if (architected)
                ApplySway(item);

            // Both states join the wilting set; fading jumps straight to the full wilt before Wilt
            // runs.
            if (state is "wilting" or "fading")
            {
                wilting.Add(item);
                if (state == "fading") WiltTo(item, look, colors, 1f);
                Wilt(item, t);
            }
            else wilting.Remove(item);

            // An item joins growing once; leaving growing for a state other than its Grown target
            // ends growth early.
            if (state == "growing")
            {
                if (!item.InGrowth) { item.InGrowth = true; growing.Add(item); }
                Grow(item, serverNow?.Invoke() ?? t);
            }
            else if (item.InGrowth && state != item.Grown)
                EndGrowth(item);
            SyncCopies(item);
        }

        /// <summary>
        /// Age is measured from GrownAt, so it is negative while still growing; a held item has a
        /// HeldAge that is not NaN and freezes at that age.
        /// </summary>
        private void Grow(DecorView.Item item, double now)
        {
            var age = now - item.GrownAt;
            if (age < 0 || !float.IsNaN(item.HeldAge))
            {
                // An item with a GPU growth pass is set there instead of being resized.
                if (item.Growth != null) { SetGrowth(item); return; }
                Resize(item, float.IsNaN(item.HeldAge)
                    ? GrowthSize(now - item.PlantedAt, item.GrownAt - item.PlantedAt)
                    : GrowthSize(item.HeldAge, 1));
                return;
            }
            // At the first call past GrownAt the item reaches full size, moves from growing to
            // opening and is shown in its Grown state, after which its sprays open until
            // BloomOpenMs.
            if (item.State == "growing")
            {
                Resize(item, 1f);
                growing.Remove(item);
                opening.Add(item);
                Show(item, item.Grown, (long)now);
            }
            OpenSprays(item, BloomOpen(age));
            if (age >= BloomOpenMs) EndGrowth(item);
        }

        private void EndGrowth(DecorView.Item item)
        {
            item.InGrowth = false;
            item.Grown = null;
            growing.Remove(item);
            opening.Remove(item);
            Resize(item, 1f);
            OpenSprays(item, 1f);
            SyncCopies(item);
        }

        /// Writes an item's clock into its GPU growth pass, once per item per GrownAt.
        private void SetGrowth(DecorView.Item item)
        {
            // Keyed on GrownAt, so the property block is written again only when that time
            // changes.
            if (item.GrowthSet == item.GrownAt) return;
            item.GrowthSet = item.GrownAt;
            item.Growth.GetPropertyBlock(block);
            block.SetVector(PlantGrowthId, GrowthOf(item));
            item.Growth.SetPropertyBlock(block);
            if (serverNow != null) SetGrowthClock(serverNow());
        }

        /// <summary>
        /// The first call fixes the shared epoch at that plantedAt. Times are in milliseconds:
        /// planted 5000 ms after the epoch with a 20000 ms growing time gives (5, 0.05); the floor
        /// of 1 avoids dividing by zero.
        /// </summary>
        public static Vector4 GrowthData(double plantedAt, double grownAt)
        {
            if (double.IsNaN(growthEpoch)) growthEpoch = plantedAt;
            return new Vector4(
                (float)((plantedAt - growthEpoch) / 1000),
                (float)(1000 / Math.Max(1, grownAt - plantedAt)),
                0, 0);
        }

        /// x: the seconds since the growth epoch when it was planted, y: the reciprocal of
        /// its growing time in seconds. A held item carries its held age instead.
        private Vector4 GrowthOf(DecorView.Item item)
        {
            // A held item passes its negated held age with a rate of 1.
            if (!float.IsNaN(item.HeldAge)) return new Vector4(-item.HeldAge, 1, 0, 0);
            return GrowthData(item.PlantedAt, item.GrownAt);
        }

        private static void SetGrowthClock(double now)
        {
            // While heldAges is set the global clock is pinned at zero; before any epoch exists
            // nothing is written.
            if (heldAges != null) { Shader.SetGlobalFloat(PlantGrowthNowId, 0); return; }
            if (!double.IsNaN(growthEpoch))
                Shader.SetGlobalFloat(PlantGrowthNowId, (float)((now - growthEpoch) / 1000));
        }

        /// Stands the model up at its share of grown-up.
        private void Resize(DecorView.Item item, float share)
        {
            // An unchanged share does nothing.
            if (item.Model == null || item.Size == share) return;
            item.Size = share;
            item.Model.transform.localScale = item.ModelScale * share;
            Copies?.Move(item.Model);
            // Partial shares within 0.03 of the last sway size skip the sway rebuild, so sway is
            // redone at most about every 3% of growth; full size always rebuilds it.
            if (share < 1 && Mathf.Abs(share - item.SwaySize) < 0.03f) return;
            item.SwaySize = share;
            item.SwaySet = null;
            ApplySway(item);
        }

        /// Shortens a flower's sprays to what the clock says is open of them; at one, their
        /// natural scales are restored and forgotten.
        private void OpenSprays(DecorView.Item item, float share)
        {
            // Natural scales are recorded on first touch; the 0.02 floor keeps sprays from scaling
            // to zero.
            if (item.Model == null || (item.SpraySize == null && share >= 1f)) return;
            item.SpraySize ??= new Dictionary<Transform, Vector3>();
            foreach (var group in item.Sprays)
                foreach (var r in group)
                    if (r != null)
                    {
                        var t = r.transform;
                        if (!item.SpraySize.TryGetValue(t, out var natural)) item.SpraySize[t] = natural = t.localScale;
                        t.localScale = natural * Mathf.Max(0.02f, share);
                    }
            if (share >= 1) item.SpraySize = null;
            SyncCopies(item);
        }

        private static ModelLibrary Library()
        {
            // Loading is tried once; after a failure modelsMissing stops retries and null is
            // returned from then on.
            if (models == null && !modelsMissing)
            {
                try { models = ModelLibrary.Load(); }
                catch (Exception e) { modelsMissing = true;
                    Debug.LogWarning("Decor: no model library; flowers draw as their placeholder parts (" + e.Message + ")."); }
            }
            return models;
        }

        /// <summary>
        /// Variant 7 over 3 versions gives 1; a variant of zero or less, or one version or fewer,
        /// gives 0.
        /// </summary>
        public static int VersionOf(int variant, int count) =>
            count > 1 && variant > 0 ? variant % count : 0;

        public static ModelLibrary.FlowerModel? FlowerVersion(
            ModelLibrary library, string model, int variant, out int version)
        {
            var count = library != null ? library.FlowerVersions(model) : 0;
            version = VersionOf(variant, count);
            // With no library or no versions, version is 0 and the result is null.
            return count == 0 ? null : library.Flower(ModelLibrary.FlowerVersionId(model, version));
        }

        public MountCard MountOf(string id, int variant) => MountFor(id, variant);
        /// <summary>
        /// Reports at least one version, even without a model or library.
        /// </summary>
        public int FlowerVersions(string id)
        {
            var model = DecorLooks.LookOf(id).Model;
            return model != null && Library() is { } library
                ? Mathf.Max(1, library.FlowerVersions(model)) : 1;
        }

        private static MountCard MountFor(string id, int variant)
        {
            var look = DecorLooks.LookOf(id);
            // Uses the base mount for variants of zero or less, looks without a model or looks
            // without mount versions; without a library the version count is 0, giving version 0.
            return variant <= 0 || look.Model == null
                || look.MountVersions.Count == 0 ? look.Mount
                : look.MountOf(VersionOf(variant,
                    Library()?.FlowerVersions(look.Model) ?? 0));
        }
    }
}
