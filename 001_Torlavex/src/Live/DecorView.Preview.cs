/*
 * Live edit previews for placed decorations. Each preview method looks an item up by its cell and
 * number key and changes only transient fields such as TurnYaw, UpPreview, OutPreview,
 * YawFinePreview, Tilt, LightColors and LiftCm. It then reposes the item through the path for
 * where it stands: a tree, a stump, a carrier host, or the ground with its foundation, lamps and
 * loads. EndPreview clears those fields and reposes from the record values, so each preview
 * session has to end there for the scene to match the record again. The cursor ghost and the wall
 * ghost are single shared objects, rebuilt only when their identity changes and otherwise just
 * moved and repainted. The pick methods scan every item, one by ground distance and one by
 * distance from a ray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using static Torlavex.World.SceneScan;

namespace Torlavex.Live
{
    public sealed partial class DecorView : Play.IDecorView, IBulk
    {
        // The choice menu's live preview (Play.IDecorView.PreviewYaw): the
        // item turns in place at its current lift and foundation.
        public void PreviewYaw(string cell, long n, int yaw, int? outMm = null, int? yawFine = null)
        {
            Item item;
            // An unknown key is ignored, so a preview for an item that has gone away does nothing.
            if (!items.TryGetValue(Key(cell, n), out item)) return;
            item.TurnYaw = yaw;
            // Only tree-borne items take the outward setback and fine yaw, and they are stored on
            // the item ahead of the reposition.
            if (item.Tree != null) { item.OutPreview = outMm; item.YawFinePreview = yawFine; }
            // The order of checks picks the path: tree, then stump, then carrier host. Only an
            // item in none of these falls through to the ground pose below.
            if (item.Tree != null) { PlaceOnTree(item, roots: true); return; }
            if (item.Stump != null) { PlaceOnStump(item); return; }
            if (item.Host != null) { SeatCarried(item, again: true); return; }
            BeginOldWallPreview(item);
            // The foot is converted back to site x/z so StandPose and SeatFoundation work in the
            // record's frame. The preview yaw is passed in, and item.Yaw is left untouched.
            var coord = World.SiteFrame.FromUnity(item.Foot);
            var x = coord.Item1;
            var z = coord.Item2;
            var stand = StandPose(item.Id, item.Cell, x, z, yaw,
                item.Floor, item.On, item.LiftCm);
            var position = stand.Item1;
            var rotation = stand.Item2;
            item.Root.transform.SetPositionAndRotation(position, rotation);
            // After the root moves, the dependents follow it in order: carried pieces are
            // uprighted, sway is reapplied, and the foundation is reseated, raised when the item
            // stands on a floor or a holder. Then the lamps and carried pieces move.
            UprightCarried(item);
            ApplySway(item);
            SeatFoundation(item, x, z, yaw,
                item.Floor != null || item.On != null);
            MoveLights(item);
            MoveCarried(item);
        }

        // Live lift from the stepper's slider (Play.IDecorView.PreviewLift):
        // the item and its foundation ride the delta, and a carried load
        // rides with them. Nothing is saved here.
        public void PreviewLift(string cell, long n, int cm)
        {
            Item item;
            // Lift previews apply only to a placed ground item with a foundation. Items on a floor
            // or a holder are left as they are.
            if (!items.TryGetValue(Key(cell, n), out item) || !item.Placed
                || item.Floor != null || item.On != null
                || DecorLooks.LookOf(item.Id).Foundation == null) return;
            BeginOldWallPreview(item);
            // The root moves by the difference from the current lift, not to an absolute height:
            // going from 20 cm to 35 cm moves it up 0.15 m. LiftCm must still hold the old value
            // here, because ShowLift overwrites it next.
            item.Root.transform.position += Vector3.up * ((cm - item.LiftCm) / 100f);
            ShowLift(item, cm);
            var coord = World.SiteFrame.FromUnity(item.Foot);
            // The foundation takes the preview yaw when a turn preview is active, else the record
            // yaw. It is never raised here, since floor and holder items were excluded above.
            SeatFoundation(item, coord.Item1, coord.Item2,
                item.TurnYaw ?? item.Yaw, false);
            MoveCarried(item);
            // Loads standing on this item are reseated only after it has moved.
            if (item.Holds != null) ReseatLoad(item);
        }

        // A live climb preview (Play.IDecorView.PreviewUp) for an item in a
        // tree: the new point replaces the old one. An unchanged request is
        // ignored.
        public void PreviewUp(string cell, long n, int cm, int? outMm = null,
            int? yaw = null, int? yawFine = null)
        {
            Item item;
            // Items hosted by a stump are excluded even when they also have a tree.
            if (!items.TryGetValue(Key(cell, n), out item)
                || item.Tree == null || item.HostStump != null) return;
            // UpShown, the climb on show, is compared with the request. When no yaw is passed only
            // climb and setback are compared, so a climb-only drag doesn't cancel an active turn
            // preview.
            if (item.UpShown == cm
                && item.OutPreview == outMm
                && (!yaw.HasValue
                    || item.TurnYaw == yaw && item.YawFinePreview == yawFine))
                return;
            item.UpPreview = cm;
            item.OutPreview = outMm;
            // A missing yaw leaves TurnYaw and YawFinePreview as they were instead of clearing
            // them.
            if (yaw.HasValue) { item.TurnYaw = yaw; item.YawFinePreview = yawFine; }
            // The tree placement runs on every accepted call, while the rootsDue entry below is
            // overwritten each time. Steady drag calls keep pushing the deadline 0.15 s ahead, so
            // roots appear only after the calls stop.
            PlaceOnTree(item, roots: false);
            // Roots are planted once the drag has rested.
            rootsDue[item] = Time.unscaledTime + 0.15f;
        }

        // Plants the roots of previews that have rested past their deadline,
        // at most two per frame.
        void RootsWhenRested()
        {
            // Unscaled time matches the deadlines set in PreviewUp, so slowed or paused game time
            // doesn't hold planting back.
            var now = Time.unscaledTime;
            var planted = 0;
            // A snapshot is iterated because entries are removed inside the loop.
            foreach (var due in rootsDue.ToArray())
            {
                var item = due.Key;
                if (due.Value > now) continue;
                // The post-increment lets two due items through, and the third breaks out and
                // stays queued for a later frame. Items not yet due don't count, but a due item
                // dropped by the checks below does.
                if (planted++ >= 2) break;
                // The entry is removed before the checks, so an item that fails them leaves the
                // queue and is not retried.
                rootsDue.Remove(item);
                // Only while it still stands in its tree and is the current
                // item under its key.
                if (item.Tree == null || item.HostStump != null || !item.Placed
                    || (item.UpShown ?? 1) <= 0
                    || !items.TryGetValue(item.Key, out var current)
                    || !ReferenceEquals(current, item)) continue;
                RootsOnBark(item);
            }
        }

        // The tree reads: an item standing in a tree reports its outward
        // setback, fine yaw and climb; Up is null for anything not in a tree.
        public int OutOnTree(string cell, long n)
        {
            Item item;
            // An unknown key or an item not in a tree reads as a zero setback.
            return items.TryGetValue(Key(cell, n), out item) && item.Tree != null
                ? item.Out : 0;
        }

        public int YawFineOnTree(string cell, long n)
        {
            Item item;
            return items.TryGetValue(Key(cell, n), out item) && item.Tree != null
                ? item.YawFine : 0;
        }

        public int? UpOnTree(string cell, long n)
        {
            Item item;
            if (!items.TryGetValue(Key(cell, n), out item) || item.Tree == null)
                return null;
            // A stored climb is returned as is; otherwise one is derived from the tree's extent at
            // the foot.
            var up = item.Up;
            if (up != null) return (int)up;
            // Without a treeExtent callback the extent falls back to a tuple of zeros and false,
            // and its third component is what UpOf receives.
            var extent = treeExtent?.Invoke(item.Tree, item.Canopies)
                ?? (false, default(Vector3), 0f, 0f);
            // UpOf's result is scaled by 100 and rounded to whole centimetres: 1.237 gives 124.
            return Mathf.RoundToInt(UpOf(item.Tree, item.Foot, extent.Item3, null) * 100f);
        }

        // A height nudge: the offset moves NearY by the delta and the ring
        // follows.
        static void ShowLift(Item item, int cm)
        {
            // NearY moves by the same metre delta the root moved: 20 to 35 cm adds 0.15. LiftCm is
            // written afterwards, so the delta is taken from the old lift.
            item.NearY += (cm - item.LiftCm) / 100f;
            item.LiftCm = cm;
            SeatRing(item);
        }

        // The ring sits just above the foundation, and drops to floor level
        // while the item is lowered below it.
        static void SeatRing(Item item)
        {
            // Tree items and items without a ring are left alone.
            if (item.Ring == null || item.Tree != null) return;
            // At a lift of zero or more the ring sits 0.06 m up. A lift of -25 cm puts it at 0.06
            // + 0.25 = 0.31 m above a root that has itself dropped 0.25 m, so in the world it
            // stays 0.06 m above the unlowered base.
            item.Ring.transform.localPosition = Vector3.up *
                (0.06f + Mathf.Max(0f, -item.LiftCm / 100f));
        }

        public void PreviewTilt(string cell, long n, int degrees)
        {
            Item item;
            // Only items with heads take a tilt, and an unchanged tilt is skipped.
            if (!items.TryGetValue(Key(cell, n), out item) || item.Heads.Count == 0 || item.Tilt == degrees) return;
            ShowTilt(item, degrees);
        }

        void ShowTilt(Item item, int degrees)
        {
            item.Tilt = degrees;
            // Every head gets the same absolute local rotation about its x axis, which replaces
            // any earlier tilt instead of adding to it.
            foreach (var head in item.Heads)
                head.localRotation = Quaternion.Euler(-degrees, 0f, 0f);
            MoveLights(item);
        }

        // The lamp colours being tried (or none: the record's).
        public void PreviewLightColors(string cell, long n, IReadOnlyList<int> colors)
        {
            Item item;
            // Items without light slots ignore colour previews.
            if (!items.TryGetValue(Key(cell, n), out item) || item.LightSlots.Length == 0) return;
            // A null list restores the record colours, while an empty list is stored as given.
            item.LightColors = colors ?? item.RecordLightColors;
            MoveLights(item);
        }

        // The testing set (Play.IDecorView.TestLights): an unchanged set is
        // held, so its lamps don't restart their sequences.
        public void TestLights(IReadOnlyList<(string cell, long n)> selected)
        {
            // A null selection counts as empty, and an empty selection against an empty test set
            // returns at once.
            var count = selected == null ? 0 : selected.Count;
            if (count == 0 && testedLights.Count == 0) return;
            // Equal counts plus membership of every selected key are taken as an unchanged set,
            // which returns before any lamp is touched.
            var same = count == testedLights.Count;
            for (var i = 0; same && i < count; i++)
                same = testedLights.Contains(Key(selected[i].cell, selected[i].n));
            if (same) return;
            // A changed set: the lamps leaving the test and the ones
            // joining it both count as changed.
            var before = new HashSet<string>(testedLights, StringComparer.Ordinal);
            testedLights.Clear();
            for (var i = 0; i < count; i++)
                testedLights.Add(Key(selected[i].cell, selected[i].n));
            before.SymmetricExceptWith(testedLights);
            foreach (var key in before)
                if (items.TryGetValue(key, out var item)) MoveLights(item);
        }

        // The window closed: previews are dropped and the item returns to
        // its record pose.
        public void EndPreview(string cell, long n)
        {
            Item item;
            if (!items.TryGetValue(Key(cell, n), out item)) return;
            // All preview state is cleared before the reposition, so the placement paths below
            // work from record values.
            item.MovePreview = false;
            EndOldWallPreview(item);
            // The tilt is reset only when it differs from the record and the item has heads, which
            // leaves untilted lamps untouched.
            if (item.Tilt != item.RecordTilt && item.Heads.Count > 0)
                ShowTilt(item, item.RecordTilt);
            item.TurnYaw = null;
            item.UpPreview = null;
            item.OutPreview = null;
            item.YawFinePreview = null;
            if (item.Tree != null) PlaceOnTree(item, roots: true);
            else if (item.Stump != null) PlaceOnStump(item);
            else if (item.Host != null) SeatCarried(item, again: true);
            else if (item.Placed)
            {
                // ShowLift runs first so LiftCm holds the record-derived lift that StandPose then
                // reads, and NearY is shifted back by the preview's delta.
                ShowLift(item, Play.Decor.StandingLiftCm(item.Id, item.RecordLiftCm));
                var coord = World.SiteFrame.FromUnity(item.Foot);
                var x = coord.Item1;
                var z = coord.Item2;
                var stand = StandPose(item.Id, item.Cell, x, z, item.Yaw,
                    item.Floor, item.On, item.LiftCm);
                var position = stand.Item1;
                var rotation = stand.Item2;
                item.Root.transform.SetPositionAndRotation(position, rotation);
                UprightCarried(item);
                ApplySway(item);
                SeatFoundation(item, x, z, item.Yaw,
                    item.Floor != null || item.On != null);
                MoveLights(item);
                MoveCarried(item);
                // Loads on this item are reseated after it has returned.
                if (item.Holds != null) ReseatLoad(item);
            }
            // The ring is repainted whichever path ran, including for an unplaced ground item that
            // was not reposed.
            PaintRing(item);
        }

        void InvalidatePickParts(string key)
        {
            Item item;
            // Clearing PickParts to null drops the cached value for that item; an unknown key is
            // ignored.
            if (items.TryGetValue(key, out item)) item.PickParts = null;
        }

        // Reseats the items standing on the given walls, then the loads on
        // those, one level per pass, at most SeatPerFrame passes.
        void ReseatOnWalls(IReadOnlyCollection<string> walls)
        {
            // The pending set holds the keys of holders whose loads are reseated next, starting
            // with the walls themselves.
            var pending = new HashSet<string>(walls, StringComparer.Ordinal);
            for (var done = 0; done < SeatPerFrame && pending.Count > 0; done++)
            {
                var carried = new HashSet<string>(StringComparer.Ordinal);
                foreach (var item in items.Values)
                if (item.On is long on && pending.Contains(Key(item.Cell, on)))
                {
                    SeatOnHolder(item);
                    // Only loads that are holders themselves go to the next pass. For wall W
                    // holding shelf S holding vase V, pass one seats S and pass two seats V.
                    // Stacks deeper than SeatPerFrame levels are not reached in this call.
                    if (item.Holds != null) carried.Add(item.Key);
                }
                pending = carried;
            }
        }

        // Reseats every load standing on the holder.
        void ReseatLoad(Item holder)
        {
            foreach (var other in items.Values)
            if (other.On == holder.N && other.Cell == holder.Cell) SeatOnHolder(other);
        }

        // The placement standing on the ground nearest the aim point, within
        // its reach; null aims at nothing.
        public (string, long)? ItemAt(float x, float z)
        {
            // The aim is converted at height zero, and only the x/z distance counts below.
            var aim = World.SiteFrame.ToUnity(x, 0f, z);
            Item best = null;
            var bestDist = float.MaxValue;
            foreach (var item in items.Values)
            {
                // Only free-standing items compete here: on the ground or in a tree, placed and
                // pickable.
                if (!Pickable(item.State) || !item.Placed || item.Floor != null
                    || item.On != null || item.Stump != null
                    || item.Host != null) continue;
                var foot = item.Foot;
                var dist = new Vector2(foot.x - aim.x, foot.z - aim.z).magnitude;
                // Tree items have a fixed 1 m reach, and others use the larger of SwayReach and
                // their radius. With radius 0.8, an aim 0.6 m from the foot is within reach.
                var reach = item.Tree != null ? 1f
                    : Mathf.Max(SwayReach, item.Radius);
                // Ties keep the item found first, because the distance must be strictly smaller.
                if (dist <= reach && dist < bestDist) { best = item; bestDist = dist; }
            }
            if (best == null) return null;
            return (best.Cell, best.N);
        }

        // The tree-borne placement nearest the ray's axis within the reach,
        // in front of the ray's origin.
        public (string, long)? EpiphyteUnder(Ray ray, float reach)
        {
            Item best = null;
            // Starting the best distance at reach both caps the search and means an item exactly
            // at reach never wins.
            var bestDist = reach;
            foreach (var item in items.Values)
            {
                // Stump-hosted items count as tree-borne only when their catalog entry says
                // OnTree.
                var onTree = item.Stump != null
                    && (Play.Decor.Catalog.TryGetValue(item.Id ?? "", out var e)
                        && e.OnTree);
                if (item.Tree == null && !onTree) continue;
                if (!item.Placed || !Pickable(item.State) || item.Root == null) continue;
                var to = item.Root.transform.position - ray.origin;
                // A non-positive dot product means the item is level with or behind the ray's
                // origin.
                if (Vector3.Dot(to, ray.direction) <= 0) continue;
                // The cross product's length is the perpendicular distance from the ray's line,
                // since Unity's Ray keeps a unit direction. Direction (0,0,1) and offset (0.3,0,5)
                // give 0.3.
                var dist = Vector3.Cross(ray.direction, to).magnitude;
                if (dist < bestDist) { best = item; bestDist = dist; }
            }
            if (best == null) return null;
            return (best.Cell, best.N);
        }

        // The cursor's placement ghost (Play.IDecorView): rebuilt only when
        // the id, variant or species changes, then tinted per palette (and
        // through the unlit shader while dark). ok = the placement would
        // pass; otherwise the ghost is painted red. lightTest lights the
        // ghost's lamp in its testing colours.
        public void SetGhost(string id, int palette, Vector3 position,
            Quaternion rotation, bool ok, IReadOnlyList<int> lightColors,
            bool lightTest = false, bool raised = false,
            int variant = 0, string species = null)
        {
            // Species is part of the identity: a ghost may switch models
            // without the id changing.
            if (ghost == null || ghostId != id || ghostVariant != variant
                || ghostSpecies != species)
            {
                // Every piece of the old ghost goes before the new one is built: the plant, the
                // object, its lamp, and the cached roots, model and carried references.
                ghostPlant?.Destroy();
                ghostPlant = null;
                ghostSpecies = species;
                if (ghost != null) UnityEngine.Object.Destroy(ghost);
                DropGhostLight();
                ghostId = id;
                ghostVariant = variant;
                // A value of -1 is never written by the palette test below for a non-negative
                // palette, because a valid ghost stores the palette and an invalid one stores -2 -
                // palette. This forces the first paint.
                ghostPalette = -1;
                ghostModel = null;
                ghost = new GameObject("decor ghost " + id);
                ghost.transform.SetParent(parent, false);
                ghostRoots = null;
                ghostRootsAt = null;
                ghostCarriedAt = null;
                // Looks with a mount get a roots part on the ghost material, with shadows off and
                // owned through DecorRootsOwner.
                if (DecorLooks.LookOf(id).Mount != null)
                {
                    var built = RootPart(ghost.transform, "roots",
                        new Material[] { ghostMaterial });
                    var close = built.Item1;
                    built.Item2.shadowCastingMode = ShadowCastingMode.Off;
                    ghost.AddComponent<DecorRootsOwner>().Close = close;
                    ghostRoots = close;
                }

                // A species builds a plant ghost only when the catalog marks the id as a plant.
                // Otherwise the look decides.
                if (species != null && Play.Decor.Catalog.TryGetValue(id ?? "", out var gEntry)
                    && gEntry.IsPlant)
                    ghostPlant = GhostPlant(ghost.transform, species);
                else
                {
                var look = DecorLooks.LookOf(id);
                // The model is chosen in this order: a flower version of the look's model, then
                // its decoration, then parts from its builder.
                var flower = look.Model != null
                    ? FlowerVersion(Library(), look.Model, variant, out var level) : null;
                var model = flower == null && look.Decoration != null
                    ? Decoration(look.Decoration) : null;
                if (flower != null) GhostModel(ghost.transform, flower.Value, id);
                else if (model != null)
                    GhostDecoration(ghost.transform, model.Value,
                        DecorLooks.LookOf(id));
                else
                    DecorParts.Instantiate(ghost.transform,
                        DecorParts.Build(look.Builder), ghostMaterial);
                }
                // The ring's footprint is the catalog footprint in metres with a 0.15 m floor, or
                // 0.3 m with no entry: 10 cm gives 0.15 and 40 cm gives 0.4.
                var foot = Play.Decor.Catalog.TryGetValue(id ?? "", out var entry)
                    ? Mathf.Max(0.15f, entry.FootprintCm / 100f) : 0.3f;
                DecorParts.RingOf(ghost.transform, entry, foot, ghostMaterial);
                if (DecorLooks.LookOf(id).Light != null)
                    BuildGhostLight(DecorLooks.LookOf(id));
            }
            // Pose, activation and the raised flag are applied on every call, whether or not the
            // ghost was rebuilt.
            ghost.SetActive(true);
            ghost.transform.SetPositionAndRotation(position, rotation);
            ghostPlant?.ShowPose(0f);
            ghostRaised = raised;
            if (ghostFoundation != null)
                SeatGhostFoundation(DecorLooks.LookOf(id), position, rotation, raised);
            var tint = ok ? new Color(0.45f, 1f, 0.55f, 0.55f)
                : new Color(1f, 0.3f, 0.3f, 0.55f);
            // The unlit path is taken only for a lamp look, and only while the global night value
            // is above one half.
            var dark = DecorLooks.LookOf(id).Light != null
                && Shader.GetGlobalFloat(NightId) > 0.5f;
            // The stored code keeps valid and invalid states apart: palette 2 stores 2 when valid
            // and -4 when not. Flipping ok or darkness therefore repaints even at the same
            // palette, and otherwise painting is skipped.
            if (ghostPalette != (ok ? palette : -2 - palette) || ghostDark != dark)
            {
                ghostPalette = ok ? palette : -2 - palette;
                ghostDark = dark;
                // A look with no palettes paints one grey part, and an out-of-range palette is
                // clamped into range.
                var parts = DecorLooks.LookOf(id).Palettes.Count == 0
                    ? new[] { Color.gray }
                    : DecorLooks.LookOf(id).Palettes[Mathf.Clamp(palette, 0,
                        DecorLooks.LookOf(id).Palettes.Count - 1)].Item2;
                // Inactive children are included so hidden parts are painted too.
                var rs = ghost.GetComponentsInChildren<Renderer>(true);
                for (var i = 0; i < rs.Length; i++)
                {
                var r = rs[i];
                var onFoundation = ghostFoundation != null
                    && ReferenceEquals(r.gameObject, ghostFoundation)
                    && DecorLooks.LookOf(id).FoundationPalette;
                if ((r == ghostModel || r == ghostHead || onFoundation))
                {
                    // A valid ghost in daylight shows the model's own
                    // material; otherwise the tinted ghost material.
                    var look = DecorLooks.LookOf(id);
                    // A red or dark ghost uses the ghost material. A valid daylight ghost uses the
                    // head model for the lamp head, the foundation model for a palette-painted
                    // foundation, and otherwise the decoration.
                    var model = !ok || dark ? null
                        : Decoration(r == ghostHead ? look.Light.HeadModel
                            : onFoundation ? look.Foundation : look.Decoration);
                    r.sharedMaterial = model == null ? ghostMaterial
                        : DecorationMaterial(look, model.Value, palette);
                    // Clearing the property block keeps an earlier tint from staying on the real
                    // material.
                    if (model != null)
                        r.SetPropertyBlock(null);
                    else
                        PaintGhost(r, dark ? new Color(tint.r, tint.g, tint.b, 1f)
                            : tint, dark);
                    continue;
                }
                // A renderer named "slot" plus a number takes that palette part, clamped into
                // range, mixed 30% toward the tint. With three parts, slot7 uses the last. Any
                // other name takes the plain tint.
                var slot = r.name.StartsWith("slot", StringComparison.Ordinal)
                    && int.TryParse(r.name.Substring(4), out var s) ? s : -1;
                var color = slot >= 0
                    ? Color.Lerp(parts[Mathf.Clamp(slot, 0, parts.Length - 1)],
                        tint, 0.3f)
                    : tint;
                // The alpha is always the tint's, whatever the part colour.
                color.a = tint.a;
                PaintGhost(r, color, dark);
                }
            }
            // The lamp is refreshed on every call, not only when the ghost is rebuilt.
            if (DecorLooks.LookOf(id).Light != null)
                ShowGhostLight(DecorLooks.LookOf(id), lightColors, lightTest);
        }

        // Re-lights the standing ghost with new lamp colours, keeping its
        // pose; a ghost of another id is hidden.
        public void HoldGhostLight(string id, int palette, IReadOnlyList<int> lightColors,
            bool lightTest)
        {
            // An absent or hidden ghost is left as it is.
            if (ghost == null || !ghost.activeSelf) return;
            if (ghostId != id) { HideGhost(); return; }
            // The ok flag is recovered from the stored palette code, which is non-negative only
            // when the ghost was last shown valid.
            SetGhost(id, palette, ghost.transform.position, ghost.transform.rotation,
                ghostPalette >= 0, lightColors, lightTest, ghostRaised, ghostVariant,
                ghostSpecies);
        }

        // Paints the renderer and, if the ghost shader has the lit float,
        // switches it off while unlit.
        void PaintGhost(Renderer renderer, Color color, bool unlit)
        {
            Paint(renderer, color);
            // Shaders without the lit float get only the colour.
            if (!ghostMaterial.HasFloat(GhostLitId)) return;
            renderer.GetPropertyBlock(block);
            // When lit, the material's own value is written back into the block, undoing an
            // earlier unlit switch.
            block.SetFloat(GhostLitId, unlit
                ? 0f : ghostMaterial.GetFloat(GhostLitId));
            renderer.SetPropertyBlock(block);
        }

        // The ghost's lamp - the placed item's rig, rebuilt on the ghost's
        // own transform so the cursor's pose is the lamp's.
        void BuildGhostLight(DecorLooks.Look look)
        {
            var light = look.Light;
            var head = ghost.transform;
            // Only a spot lamp with a head model gets a head, and its sources then hang from that
            // head so the tilt moves them.
            if (light.IsSpot)
            {
                var headModel = Decoration(light.HeadModel);
                if (headModel != null)
                {
                    var h = new GameObject("head");
                    h.transform.SetParent(ghost.transform, false);
                    h.transform.localPosition = light.HeadAxle;
                    h.AddComponent<MeshFilter>().sharedMesh =
                        headModel.Value.levels[Mathf.Min(1, headModel.Value.levels.Length - 1)];
                    ghostHead = h.AddComponent<MeshRenderer>();
                    ghostHead.sharedMaterial = ghostMaterial;
                    ghostHead.shadowCastingMode = ShadowCastingMode.Off;
                    // For other lamps ghostJoint stays null and the sources hang from the ghost's
                    // root.
                    ghostJoint = head = h.transform;
                }
            }
            // One glow mesh is shared by all sources and destroyed in DropGhostLight.
            ghostGlowMesh = DecorLights.ShapeMesh(look);
            foreach (var offset in light.Sources)
            {
                var g = new GameObject("glow");
                g.transform.SetParent(head, false);
                g.transform.localPosition = offset;
                g.AddComponent<MeshFilter>().sharedMesh = ghostGlowMesh;
                var r = g.AddComponent<MeshRenderer>();
                r.sharedMaterial = ghostMaterial;
                r.shadowCastingMode = ShadowCastingMode.Off;
                ghostGlows.Add(r);
            }
        }

        // One frame of the ghost's lamp: head tilt, glow colour and one
        // light per source, in the given colours or else the look's own.
        void ShowGhostLight(DecorLooks.Look look, IReadOnlyList<int> lightColors,
            bool lightTest)
        {
            var light = look.Light;
            // A null or empty list falls back to the look's own colours.
            var record = lightColors == null || lightColors.Count <= 0
                ? light.Colors : lightColors;
            if (ghostJoint != null)
                ghostJoint.localRotation = Quaternion.Euler(-light.HeadTilt, 0f, 0f);
            // LightFade yields two indices into the colour list and a blend factor. Without a
            // serverNow callback, time zero is used.
            var fade = DecorLooks.LightFade((long)(serverNow?.Invoke() ?? 0d), record.Count);
            var colors = DecorLooks.LightColors;
            // The list entries index DecorLooks.LightColors, whose second component is the colour,
            // and the blend runs from the first pick to the second.
            ghostGlowColor = Color.Lerp(colors[record[fade.Item1]].Item2,
                colors[record[fade.Item2]].Item2, fade.Item3);
            ghostGlowColor.a = 1f;
            foreach (var r in ghostGlows) Paint(r, ghostGlowColor);
            // The previous call's lights are removed and re-added on every call, so only the
            // current pose carries lights.
            RemoveGhostLights();
            // The lights set is made on first use and shared with the ghost's later calls.
            if (lights == null)
                lights = new DecorLights(serverNow);
            lights.SetHidden(hidden);
            for (var i = 0; i < light.Sources.Length; i++)
            {
                var pose = LightPose(ghost.transform, light, i, light.HeadTilt);
                var origin = pose.Item1;
                var direction = pose.Item2;
                // Each source passes a different value, the constant plus its index, with
                // wraparound allowed by unchecked.
                ghostLightSlots.Add(lights.Add(look, origin, direction,
                    record, unchecked(0x9E3779B1u + (uint)i),
                    true, lightTest));
            }
        }

        void RemoveGhostLights()
        {
            // A null lights set just leaves the slot list to be cleared.
            foreach (var slot in ghostLightSlots) lights?.Remove(slot);
            ghostLightSlots.Clear();
        }

        // The ghost goes away for good: its lamp lets go with it - the
        // slots, the glow mesh.
        void DropGhostLight()
        {
            RemoveGhostLights();
            if (ghostGlowMesh != null)
                UnityEngine.Object.Destroy(ghostGlowMesh);
            ghostGlowMesh = null;
            ghostJoint = null;
            ghostHead = null;
            ghostGlows.Clear();
        }

        // Test hooks: the lamps under test, and the ghost head's rotation
        // (null without a head) with the glow colour the ghost shows.
        public int LightsUnderTest
        {
            get { return lights == null ? 0 : lights.Testing; }
        }

        public (Quaternion? joint, Color glow) GhostLightForTest
        {
            get
            {
                return (ghostJoint != null
                    ? ghostJoint.localRotation : (Quaternion?)null,
                    ghostGlowColor);
            }
        }

        // The wall ghost (Play.IDecorView): one record per part, each under
        // its own key (WallGhostKey, then WallGhostKey + part). A replaced
        // wall is hidden while the ghost stands and restored when the
        // replacement changes.
        public void SetWallGhost(IReadOnlyList<UnityEngine.Vector2> points,
            IReadOnlyList<bool> corners, int heightCm, int palette, int part = 0,
            (string cell, long n)? replacing = null)
        {
            // No replacing target gives a null key, which also restores any wall hidden earlier.
            var replaced = replacing == null
                ? null : Key(replacing.Value.cell, replacing.Value.n);
            // PathWalls is touched only when the replaced target changes: the old wall is restored
            // first, then the new one is removed if it is a known wall.
            if (replaced != wallGhostReplaces)
            {
                RestoreReplacedWall();
                if (replaced != null && items.TryGetValue(replaced, out var old)
                    && old.Wall != null)
                {
                    PathWalls.Remove(replaced);
                    // wallGhostReplaces is set only when a wall was actually removed, so a key
                    // naming no wall leaves it null and the next call will test that key again.
                    wallGhostReplaces = replaced;
                }
            }
            if (wallGhost == null)
            {
                wallGhost = new GameObject("decor wall ghost");
                wallGhost.transform.SetParent(container, false);
            }
            wallGhost.SetActive(true);
            var record = new DecorPathWalls.Record
            {
                Key = part == 0 ? WallGhostKey : $"{WallGhostKey} {part}",
                Points = new Vector2[points.Count],
                Corners = new bool[corners.Count],
                Height = heightCm / 100f,
                Rocks = DecorPathWalls.PaletteRocks[
                    palette >= 0 && palette < DecorPathWalls.PaletteRocks.Length
                        ? palette : 0],
            };
            // Points and corners are copied in step, so corners needs at least as many entries as
            // points; any extra corners stay false.
            for (var i = 0; i < points.Count; i++)
            {
                record.Points[i] = points[i];
                record.Corners[i] = corners[i];
            }
            ghostWalls.Set(record, wallGhost.transform);
            wallGhostKeys.Add(record.Key);
        }

        public bool WallGhostDrawnForTest => ghostWalls.DrawnForTest(WallGhostKey);

        public bool PathWallDrawnForTest(string cell, long n)
        {
            return PathWalls.DrawnForTest(Key(cell, n));
        }

        // Parts from 'fromPart' on go away; from part zero the whole ghost
        // hides and a replaced wall is restored.
        public void HideWallGhost(int fromPart = 0)
        {
            // Hiding from part 2 removes parts 2 and up and keeps parts 0 and 1. The ghost object
            // stays active and a replaced wall stays hidden.
            if (fromPart > 0)
            {
                // A snapshot is taken because keys are removed while looping.
                foreach (var key in wallGhostKeys.Where(key =>
                    WallGhostPart(key) >= fromPart).ToList())
                {
                    ghostWalls.Remove(key);
                    wallGhostKeys.Remove(key);
                }
                return;
            }
            foreach (var key in wallGhostKeys) ghostWalls.Remove(key);
            wallGhostKeys.Clear();
            if (wallGhost != null) wallGhost.SetActive(false);
            RestoreReplacedWall();
        }

        static int WallGhostPart(string key)
        {
            // The bare key is part 0, and any other key is parsed after the key and one space: a
            // key ending " 3" gives 3.
            return key == WallGhostKey ? 0
                : int.Parse(key.Substring(WallGhostKey.Length + 1));
        }

        // Hands the replaced wall's stones back.
        void RestoreReplacedWall()
        {
            // A replaced wall is redrawn only if its item still exists and still has a wall.
            if (wallGhostReplaces != null
                && items.TryGetValue(wallGhostReplaces, out var old) && old.Wall != null)
                PathWalls.Set(old.Wall, old.Root.transform);
            // The replaced key is cleared in every case, so a second restore does nothing.
            wallGhostReplaces = null;
        }

        public float GroundAt(float x, float z)
        {
            // The ground height comes straight from the groundY delegate.
            return groundY(x, z);
        }
    }
}
