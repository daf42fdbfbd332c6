/*
 * The per-frame part of DecorView and the pieces the other parts lean on: Tick runs the frame's
 * slices (seating, settling, following, growing, wilting, the timed clock, roots), Drop takes one
 * unit out of every list it joined and frees its objects, Clear drops them all. A flower's model is
 * kept in step with the flower copies (SyncCopies), parked as a copy of its kind with no model of
 * its own where it may be, or rebuilt. Foundations reach down to the ground under a decoration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Torlavex.World;
using Object = UnityEngine.Object;

namespace Torlavex.Live
{
    public sealed partial class DecorView
    {
        /// <summary>One frame's work: each slice keeps to its own budget or count.</summary>
        public void Tick()
        {
            using (TickSeatMarker.Auto())
            {
                SeatStanding();
                SettleResting();
            }
            using (TickPlaceMarker.Auto())
            {
                // Unplaced units are tried again every RootsRestSeconds, in case their host has
                // since been placed.
                if (unplaced.Count > 0 && (unplacedWait -= Time.unscaledDeltaTime) <= 0f)
                {
                    unplacedWait = RootsRestSeconds;
                    foreach (var item in unplaced.ToList())
                        if (item.Root != null && items.ContainsKey(item.Key) && !item.MovePreview) PlaceAgain(item);
                }
                RootsWhenRested();
                RootsWhenCut();
                SyncHungLights();
                PathWalls.Tick();
                ghostWalls.Tick();
            }
            using (TickFollowMarker.Auto()) FollowTrees();
            var now = serverNow?.Invoke() ?? 0d;
            using (TickGrowMarker.Auto())
            {
                TickGrowing(now);
                RegrowPlants((long)now);
                // The timed clock is scanned every TimedEveryMs; between scans the due list left
                // over is worked through.
                if (now - timedScan >= TimedEveryMs) Relive(now);
                else if (timedDue.Count > 0) ReliveDue(now);
            }
            using (TickWiltMarker.Auto()) TickWilting((long)now);
        }

        /// <summary>Grows and opens a slice of the growing and opening flowers, from GrowPerFrame
        /// of them a frame and within ReliveBudgetMs.</summary>
        private void TickGrowing(double now)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            for (int n = 0; n < GrowPerFrame && growing.Count > 0 && watch.Elapsed.TotalMilliseconds < ReliveBudgetMs; n++)
            {
                // Grow can take the item out of the list, so the cursor is checked every turn.
                if (growCursor >= growing.Count) growCursor = 0;
                Grow(growing[growCursor++], now);
            }
            watch.Restart();
            for (int n = 0; n < GrowPerFrame && opening.Count > 0 && watch.Elapsed.TotalMilliseconds < OpenBudgetMs; n++)
            {
                if (openCursor >= opening.Count) openCursor = 0;
                Grow(opening[openCursor++], now);
            }
        }

        /// <summary>Wilts the wilting units a round at a time, within WiltBudgetMs a frame.</summary>
        private void TickWilting(long t)
        {
            if (wilting.Count == 0) { wiltRound.Clear(); wiltNext = 0; return; }
            if (wiltNext >= wiltRound.Count)
            {
                wiltRound.Clear();
                wiltRound.AddRange(wilting);
                wiltNext = 0;
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (wiltNext < wiltRound.Count && watch.Elapsed.TotalMilliseconds < WiltBudgetMs)
            {
                var item = wiltRound[wiltNext++];
                if (wilting.Contains(item) && item.Root != null) Wilt(item, t);
            }
        }

        /// <summary>How far a wilting unit has wilted at <paramref name="t"/>: 0 at its wilt time,
        /// 1 once it fades; fully wilted when it keeps no life.</summary>
        private void Wilt(Item item, long t)
        {
            var share = item.State == "fading" || item.Life is not { } life || life.FadeAt <= life.WiltAt ? 1f
                : Mathf.Clamp01((float)(t - life.WiltAt) / (life.FadeAt - life.WiltAt));
            var look = DecorLooks.LookOf(item.Id);
            var colors = look.Palettes.Count == 0 ? new[] { Color.gray }
                : look.Palettes[Mathf.Clamp(item.Palette, 0, look.Palettes.Count - 1)].Colors;
            WiltTo(item, look, colors, share);
        }

        /// <summary>Paints a unit's parts and model toward the wilt colour by the share.</summary>
        private void WiltTo(Item item, DecorLooks.Look look, Color[] colors, float share)
        {
            for (int p = 0; p < item.Parts.Length; p++)
            {
                var part = item.Parts[p];
                if (!item.Renderers[p].enabled || part.Bloom == 0 && part.Fixed != null) continue;
                Paint(item.Renderers[p], WiltColor(part.Fixed ?? colors[Mathf.Clamp(part.Slot, 0, colors.Length - 1)], share));
            }
            if (item.Model != null) WiltModel(item, look, colors, share);
        }

        /// <summary>A renderer's colour, drawn paler where it is one of the roots on a face.</summary>
        private Color Pale(Item item, Renderer renderer, Color color) =>
            Array.IndexOf(item.FaceRoots, renderer) >= 0 ? new Color(color.r * FaceRootsPale, color.g * FaceRootsPale, color.b * FaceRootsPale, color.a) : color;

        /// <summary>A unit's sway phase in radians, fixed by its key, so neighbours do not move in step.</summary>
        private static float PlantPhase(Item item)
        {
            uint hash = 2166136261;
            foreach (var ch in item.Key) hash = (hash ^ ch) * 16777619;
            return hash / (float)uint.MaxValue * 2f * Mathf.PI;
        }

        /// <summary>The kind a flower is copied as: its model, palette, youth and shown blooms.</summary>
        private static FlowerCopies.KindKey KindOf(Item item) =>
            new FlowerCopies.KindKey(item.FlowerModel is { } model ? model.prefab.GetInstanceID() : item.ModelPrefab,
                item.Palette, item.Size < 1f || item.State == "growing", item.Blooms);

        /// <summary>Whether a flower in this state may stand as a copy of its kind with no model of
        /// its own: shown, not growing or wilting, not held, dragged, mounted or asked for by a probe.</summary>
        private bool CanPark(Item item, string state) =>
            Copies != null && !item.KeepsModel && !item.MovePreview && item.Tree == null && !item.Host.HasValue
            && item.Stump == null && float.IsNaN(item.HeldAge) && item.SpraySize == null
            && Visible(state) && state is not ("growing" or "wilting" or "fading");

        /// <summary>A flower whose model is not built when it is made: it will stand as a copy of a
        /// kind already learned.</summary>
        private bool Grounded(Item item) => CanPark(item, item.State ?? "bloom") && Copies.Knows(KindOf(item));

        /// <summary>Takes a parked flower's copies away; it is no longer parked.</summary>
        private void Unparked(Item item)
        {
            if (!item.Parked) return;
            item.Parked = false;
            item.FlowerCopy = false;
            if (item.Root != null) Copies?.HideKind(item.Root.GetInstanceID());
        }

        /// <summary>Frees a flower's own model and everything read from it.</summary>
        private void DropModel(Item item)
        {
            if (item.Model == null) return;
            Copies?.Forget(item.Model.GetInstanceID());
            item.Model.transform.SetParent(null, false);
            Object.Destroy(item.Model);
            item.Model = null;
            item.FlowerCopy = false;
            item.Plant = Array.Empty<Renderer>();
            item.Dots = Array.Empty<Renderer>();
            item.FaceRoots = Array.Empty<Renderer>();
            item.Sprays = Array.Empty<Renderer[]>();
            item.SprayRest.Clear();
            item.SpraySize = null;
            item.SwayParts = null;
            item.SwaySet = null;
            item.Growth = null;
            item.RootsClose = item.RootsPlay = null;
            item.PickParts = null;
        }

        /// <summary>Brings the flower copies in line with a unit: a parked flower is drawn as its
        /// kind where the unit shows and hidden where it does not; a flower with a model is drawn
        /// as copies while it shows, and teaches its kind to the copies when it may park.</summary>
        private void SyncCopies(Item item)
        {
            if (Copies == null || item.Root == null) return;
            var shows = item.Placed && Visible(item.State) && !hidden && Copies.ShowsInSite(item.Root);
            if (item.Parked)
            {
                var id = item.Root.GetInstanceID();
                if (shows)
                    item.FlowerCopy = Copies.ShowKind(id, KindOf(item), item.Root.transform.localToWorldMatrix, PlantPhase(item), GrowthOf(item));
                else
                {
                    Copies.HideKind(id);
                    item.FlowerCopy = false;
                }
                return;
            }
            if (item.Model == null) { item.FlowerCopy = false; return; }
            if (!shows)
            {
                Copies.Hide(item.Model);
                item.FlowerCopy = false;
                return;
            }
            item.FlowerCopy = Copies.Show(item.Model);
            if (item.FlowerCopy && CanPark(item, item.State) && !Copies.Knows(KindOf(item)))
                Copies.Learn(KindOf(item), item.Model, PlantPhase(item));
        }

        /// <summary>Takes a unit out of the view: out of every list it joined, its lights, walls,
        /// plant, copies and objects freed, and what stood on it let go.</summary>
        private void Drop(string key)
        {
            if (!items.TryGetValue(key, out var item)) return;
            LetGoOfCarried(item);
            items.Remove(key);
            RemoveFromHex(item);
            DropStand(key);
            seats.Remove(key);
            Space.Remove(key);
            selected.Remove(key);
            if (hovered == key) hovered = null;
            wilting.Remove(item);
            timed.Remove(item);
            growing.Remove(item);
            opening.Remove(item);
            unplaced.Remove(item);
            rootsDue.Remove(item);
            rootsCutting.Remove(item);
            growingPlants.Remove(item);
            resting.Remove(item);
            footed.Remove(item);
            following.Remove(item);
            if (paved.Remove(item)) PavedChanged(item);
            if (item.StandingAt >= 0) { standing.Remove(item); item.StandingAt = -1; }
            foreach (var slot in item.LightSlots) lights?.Remove(slot);
            item.LightSlots = Array.Empty<int>();
            if (item.Wall != null) PathWalls.Remove(key);
            if (item.OldWall != null) PathWalls.RemoveOldPiece(key);
            // A unit carried by another leaves its host's list.
            if (item.Host is { } hostN && items.TryGetValue(Key(item.Cell, hostN), out var host)) host.Carried?.Remove(item);
            FreePlant(item);
            Unparked(item);
            if (item.Model != null) Copies?.Forget(item.Model.GetInstanceID());
            if (item.SoilDisc != null) { Object.Destroy(item.SoilDisc); item.SoilDisc = null; }
            if (item.Root != null)
            {
                // Taken out of its parent first, so a bucket counting its children does not see it.
                item.Root.transform.SetParent(null, false);
                Object.Destroy(item.Root);
                item.Root = null;
            }
            item.Placed = false;
        }

        /// <summary>Puts the whole view down: every unit dropped, the ghosts, lights, copies and
        /// walls freed, and the view no longer scanned.</summary>
        public void Clear()
        {
            clearing = true;
            foreach (var key in items.Keys.ToList()) Drop(key);
            clearing = false;
            HideGhost();
            HideWallGhost();
            DropHungLights();
            PathWalls.Clear();
            ghostWalls.Clear();
            Copies?.Clear();
            lights?.Dispose();
            lights = null;
            if (ghostPlants != null) Object.Destroy(ghostPlants.gameObject);
            ghostPlants = null;
            if (ghost != null) Object.Destroy(ghost);
            ghost = null;
            if (wallGhost != null) Object.Destroy(wallGhost);
            wallGhost = null;
            ClearLater();
            spread = null;
            hexItems.Clear();
            appliedEntries.Clear();
            asleep.Clear();
            asleepItems.Clear();
            wakeItems = null;
            timedDue.Clear();
            plantsDue.Clear();
            Space.Clear();
            SceneScan.Unregister(this);
            if (container != null) Object.Destroy(container.gameObject);
        }

        /// <summary>An old wall piece being moved leaves the joined chains while its preview lasts.</summary>
        private void BeginOldWallPreview(Item item)
        {
            if (item.OldWall == null || item.OldWallPreview) return;
            item.OldWallPreview = true;
            PathWalls.RemoveOldPiece(item.Key);
        }

        /// <summary>The preview is over: the piece joins the chains again as its record has it.</summary>
        private void EndOldWallPreview(Item item)
        {
            if (!item.OldWallPreview) return;
            item.OldWallPreview = false;
            if (item.OldWall != null) PathWalls.SetOldPiece(item.OldWall, oldWallChains);
        }

        /// <summary>Stretches a decoration's foundation down from the decoration's foot to the
        /// lowest ground under its outline; hidden where the decoration stands raised.</summary>
        private void SeatFoundation(Item item, float x, float z, int yaw, bool raised)
        {
            if (item.Foundation == null) return;
            item.Foundation.gameObject.SetActive(Foundations && !raised);
            if (!Foundations || raised || item.Root == null) return;
            var look = DecorLooks.LookOf(item.Id);
            var (low, _) = GroundUnder(look, x, z, Quaternion.Euler(0f, yaw, 0f), groundY);
            Reach(item.Foundation, item.Root.transform.position.y - low);
        }

        /// <summary>The ghost's foundation, seated as a placed decoration's is.</summary>
        private void SeatGhostFoundation(DecorLooks.Look look, Vector3 position, Quaternion rotation, bool raised)
        {
            if (ghostFoundation == null) return;
            ghostFoundation.SetActive(Foundations && !raised);
            if (!Foundations || raised) return;
            var (x, z) = SiteFrame.FromUnity(position);
            var (low, _) = GroundUnder(look, x, z, Quaternion.Euler(0f, rotation.eulerAngles.y, 0f), groundY);
            Reach(ghostFoundation.transform, position.y - low);
        }

        /// <summary>A foundation's depth is its vertical scale, never less than LeastSink.</summary>
        private static void Reach(Transform foundation, float depth)
        {
            var scale = foundation.localScale;
            scale.y = Mathf.Max(LeastSink, depth);
            foundation.localScale = scale;
        }

        /// <summary>A level decoration set into a slope: it leans toward the plane of its inset
        /// corners by at most its Lean, and rests at its LevelHeight but never more than its Rise
        /// above the lowest ground under it.</summary>
        private static (Vector3, Quaternion) SetIn(DecorLooks.Look look, float x, float z, Quaternion turn, Func<float, float, float> groundY)
        {
            Vector3 forward = turn * Vector3.forward, side = turn * Vector3.right;
            Vector3 centre = SiteFrame.ToUnity(x, 0f, z);
            Vector3 Ground(float along, float across)
            {
                Vector3 point = centre + forward * along + side * across;
                (float px, float pz) = SiteFrame.FromUnity(point);
                return new Vector3(point.x, groundY(px, pz), point.z);
            }
            float halfLength = look.Size.y * 0.5f, halfWidth = look.Size.x * 0.5f;
            Vector3 ahead = (Ground(halfLength, halfWidth) + Ground(halfLength, -halfWidth)) / 2f;
            Vector3 behind = (Ground(-halfLength, halfWidth) + Ground(-halfLength, -halfWidth)) / 2f;
            Vector3 left = (Ground(halfLength, -halfWidth) + Ground(-halfLength, -halfWidth)) / 2f;
            Vector3 right = (Ground(halfLength, halfWidth) + Ground(-halfLength, halfWidth)) / 2f;
            Vector3 normal = Vector3.Cross(ahead - behind, right - left).normalized;
            if (normal.y < 0f) normal = -normal;
            if (normal.sqrMagnitude < 0.5f) normal = Vector3.up;
            // The lean is limited to the look's Lean in degrees.
            float angle = Vector3.Angle(Vector3.up, normal);
            if (angle > look.Lean) normal = Vector3.Slerp(Vector3.up, normal, angle <= 0f ? 0f : look.Lean / angle);
            (float low, float high) = GroundUnder(look, x, z, turn, groundY);
            float level = Mathf.Min(Mathf.Max(low, high - look.Bury), low + look.Rise);
            Vector3 heading = Vector3.ProjectOnPlane(forward, normal).normalized;
            return (new Vector3(centre.x, level, centre.z), Quaternion.LookRotation(heading, normal));
        }

        /// <summary>How far a tilted decoration resting on <paramref name="normal"/>'s plane through
        /// <paramref name="resting"/> must rise for its foundation to clear the ground under its
        /// outline, less its bury; never negative.</summary>
        private static float ClearOfPlane(DecorLooks.Look look, float x, float z, Quaternion turn, Vector3 resting, Vector3 normal, Func<float, float, float> groundY)
        {
            Vector3 forward = turn * Vector3.forward, side = turn * Vector3.right;
            Vector3 centre = SiteFrame.ToUnity(x, 0f, z);
            int alongs = Mathf.Min(4, Mathf.CeilToInt(look.Outline.x / StandStep));
            int acrosses = Mathf.Min(4, Mathf.CeilToInt(look.Outline.y / StandStep));
            float most = 0f;
            for (int along = -acrosses; along <= acrosses; along++)
                for (int across = -alongs; across <= alongs; across++)
                {
                    Vector3 point = centre + forward * (acrosses == 0 ? 0f : look.Outline.y * along / acrosses) + side * (alongs == 0 ? 0f : look.Outline.x * across / alongs);
                    (float px, float pz) = SiteFrame.FromUnity(point);
                    // The plane's height over this point: n·(p - r) = 0 solved for y.
                    float plane = Mathf.Abs(normal.y) < 1e-4f ? resting.y
                        : resting.y - (normal.x * (point.x - resting.x) + normal.z * (point.z - resting.z)) / normal.y;
                    most = Mathf.Max(most, groundY(px, pz) - plane);
                }
            return Mathf.Max(0f, most - look.Bury);
        }

        /// <summary>Where an epiphyte stands with no bark shape to seat on: above its tree's foot
        /// as high as UpOf rides it, turned by its yaw.</summary>
        private (Vector3, Quaternion) PoseOnTree(string tree, Vector3 foot, float height, int yaw) =>
            (foot + Vector3.up * UpOf(tree, foot, height, null), Quaternion.Euler(0f, yaw, 0f));
    }
}
