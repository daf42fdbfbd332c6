/*
 * Works out where a decor kind would land under a cursor ray, shows it as a ghost, and says why a
 * placement or edit would be refused. DecorFormUnder first tries a spot under a tree for flowers
 * and plants, then falls back to the nearest stump the ray strikes. There it either offers the
 * stump's middle or spaces the item's yaw away from its neighbours through DecorTreeYawAt.
 * AimDecorForm turns a form into an action, judges it with DecorRefusal and poses the ghost
 * through FormPose. StumpUnder depends on TreeUnder filling treeUnderHexes, and DecorRefusal
 * records the first kind short of stock in decorPlanShortOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using Torlavex.Presentation;
using Torlavex.Vegetation;
using Torlavex.World;
using Torlavex.Net;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        /// <summary>The form a decor kind takes under a cursor ray: placed under or on a tree, or on the stump the ray strikes.</summary>
        private DecorForm? DecorFormUnder(string id, Ray ray, (string tree, long n)? moving, int yaw, int turn)
        {
            // Every surface search is gated here first, and a null result means no form lies under
            // the ray.
            if (DecorSurfacesOff) return null;
            var decorView = View?.Decor;
            if (decorView == null) return null;
            // A null id is looked up as the empty string rather than failing, and an unknown kind
            // yields no form.
            if (!Decor.Catalog.TryGetValue(id ?? "", out var entry)) return null;
            // The search reaches 0.15 m past where the ray meets the ground, so a spot standing
            // right at the ground hit still counts. With ground at 12 m the end is 12.15 m; with
            // no ground hit the fixed DecorRayMeters reach is used.
            var end = (GroundHit(ray)?.dist ?? DecorRayMeters) + 0.15f;
            if (entry.IsFlower || entry.IsPlant)
            {
                // Plants always pass true as the third argument, and so do flowers not borne on a
                // tree; the carried item and the spot step ride along.
                var hit = decorView.PlaceUnder(ray, end, entry.IsPlant || !entry.OnTree, moving, decorSpotStep);
                // A hit whose tree index is not a known site cell falls through, so a flower can
                // still try the stump search below.
                if (hit != null && Site.CellsByIndex.TryGetValue(hit.Value.cell, out var cell))
                    return new DecorForm(cell, null, hit.Value.n, hit.Value.spot, yaw, null, false);
            }
            if (entry.IsPlant) return null;                                // plants go under a tree or in open ground only
            // Flowers that found no spot, and every kind that is neither flower nor plant, try the
            // nearest stump within the same reach.
            var s = StumpUnder(ray, end);
            if (s == null) return null;
            var (cell3, trunk, cutYaw, heart, middle) = s.Value;
            // Kinds not borne on a tree sit on the stump at the asked yaw, with no heartwood
            // height.
            if (!entry.OnTree) return new DecorForm(cell3, trunk, null, null, yaw, null, false);
            // Only a carried item from this same cell is excluded from the neighbours; an item
            // from another cell leaves this null.
            var itself = moving is (var mt, var mn) && mt == cell3.index ? (long?)mn : null;          // the carried item's own root is no neighbour in its placement
            if (middle && StumpMiddleOffered(cell3, trunk, itself)) return new DecorForm(cell3, trunk, null, null, yaw, null, true);  // the middle is open on the stump
            // The start bearing is the yaw cut under the ray plus the turn, normalised by Degrees.
            // Because a bearing is given, the camera and the default foot are never consulted, and
            // spacing is judged at the heartwood height among items on this trunk.
            var stumpYaw = DecorTreeYawAt(cell3, null, default, itself, heart, Degrees(cutYaw + turn), trunk);
            return new DecorForm(cell3, trunk, null, null, stumpYaw, heart, false);
        }

        /// <summary>Whether the middle of the stump under the cursor is offered: no kind hosted on the stump and every item on it standing on its rim, or three or more on the rim.</summary>
        private bool StumpMiddleOffered(SiteData.Cell cell, string trunk, long? itself)
        {
            var hex = WorldCells.Hex(World, cell.index);
            // Items count when this trunk is their stump or their tree, and the carried item is
            // left out so it cannot block its own move.
            var items = Decor.StandingItems(hex, FallenTrees.RuleTime(World), Site?.siteId, Decor.Lives(World, cell.index)).Where(item => ((string)item["stump"] == trunk || (string)item["tree"] == trunk)
                && (!itself.HasValue || (long?)item["n"] != itself.Value)).ToList();
            // && binds tighter than ||, so this reads (no hosted kind and every item on the rim)
            // or (three or more on the rim). An empty list with no host gives true, since All
            // holds on nothing. With a host and three rim items the middle is still offered.
            return FallenTrees.HostedBy(hex, trunk) == null &&                                  // the middle isn't claimed by a kind rooted on the stump
                items.All(item => Decor.OnRimOf(item, trunk)) || items.Count(item => Decor.OnRimOf(item, trunk)) >= 3;
        }

        /// <summary>The nearest stump a cursor ray strikes before <paramref name="end"/> among the hexes the ray crosses: its cell, its trunk's id, the yaw and heartwood depth read under the ray, and whether the middle rode the ray.</summary>
        private (SiteData.Cell cell, string trunk, int yaw, int heartCm, bool middle)? StumpUnder(Ray ray, float end)
        {
            var decorView = View?.Decor;
            if (decorView == null) return null;
            // TreeUnder is called for its side effect of filling treeUnderHexes, which the loop
            // below reads, so it must run first.
            TreeUnder(ray);                                                // re-find the hexes the ray crosses
            var world = World;
            var rule = FallenTrees.RuleTime(world);
            (SiteData.Cell cell, string trunk, int yaw, int heartCm, bool middle)? found = null;
            // Hexes that are not site cells, or that have no world hex, are skipped.
            foreach (var hx in treeUnderHexes)
            {
                if (!Site.CellsByIndex.TryGetValue(hx, out var c)) continue;
                var hex = WorldCells.Hex(world, hx);
                if (hex == null) continue;
                foreach (var stump in FallenTrees.StumpsOf(hex, Site?.siteId, rule))
                {
                    // end shrinks to each closer hit, so a later stump only wins when it is nearer
                    // than the best so far, and a tie keeps the first found.
                    if (decorView.StumpHit((string)stump["id"], ray) is (var distance, var ry, var heartCm, var middle) && distance < end)
                    {
                        end = distance;
                        found = (c, (string)stump["id"], ry, heartCm, middle);
                    }
                }
            }
            return found;
        }

        /// <summary>The wall spot under a cursor ray: the cell, the spot's along, across and within, and the wall's normal — or null off every wall.</summary>
        private (SiteData.Cell cell, long along, long across, long within, int normal)? WallSpotUnder(Ray ray)
        {
            if (DecorSurfacesOff) return null;
            var decorView = View?.Decor; if (decorView == null) return null;
            var tops = Site?.DecorTopsTable; if (tops == null) return null;
            // The top probe is limited to where the ray meets the ground, or to DecorRayMeters
            // without a ground hit.
            var probe = TopUnder(tops, ray, GroundHit(ray)?.dist ?? DecorRayMeters);
            if (probe == null) return null;
            var normal = decorView.RockWallAt(probe.Value.point.x, probe.Value.point.y);
            // A negative normal means no rock wall stands at the probed point.
            if (normal < 0) return null;
            // The spot is taken at the turn step. A null spot, or one with no within value, gives
            // null, and the spot's fifth element is discarded.
            return DecorSpotOf(new DecorSurface(probe.Value.point, probe.Value.bossCm, null), DecorTurnStep) is (var cell, var along, var across, { } within, _) ? (cell, along, across, within, normal) : null;
        }

        /// <summary>Aims the ghost at a decor form: resets the aim steps, reads the form's refusal and shows the ghost with its carried roots.</summary>
        private void AimDecorForm(DecorForm form, JObject world, long t)
        {
            (decorAimUp, decorAimOut, decorAimYawFine, decorAimMiddle) = (form.Up, 0, 0, form.Middle);
            // The action carries zero offsets plus the form's yaw, stump, host and spot, so the
            // refusal judges exactly the pose the ghost shows.
            var action = DecorAction(form.Cell, 0, 0, null, form.Yaw, null, null, form.Stump, form.Host, form.Spot);
            var reason = DecorRefusal(form.Cell, action, world, t, Torlavex.Net.WorldCells.Hex(world, form.Cell.index) as JObject);
            DecorGhost = (form.Cell, 0, 0, null, form.Yaw, reason, null, null, form.Stump, form.Host, form.Spot);  // cyan when it would do, red when not
            var decorView = View?.Decor;
            if (decorView == null) return;
            // With no pose the ghost is hidden and the method returns before touching the carried
            // roots.
            if (FormPose(DecorItem, form, DecorVariant) is (var aimPos, var aimRot)) decorView.SetGhost(DecorItem, DecorPalette, aimPos, aimRot, reason == null, DecorGhostLightColors(), DecorLightTesting, true, DecorVariant, DecorSpecies);
            else { decorView.HideGhost(); return; }
            // Only a form with a host shows carried roots, and a missing spot is sent as 0.
            if (form.Host is long aimTn) decorView.SetGhostRootsCarried(DecorItem, form.Cell.index, aimTn, (int)(form.Spot ?? 0), form.Yaw);   // the roots ride along before the move
            else decorView.ClearGhostRoots();
        }

        /// <summary>The pose a decor form shows in: carried on its host, else on its stump.</summary>
        private (Vector3 position, Quaternion rotation)? FormPose(string id, DecorForm form, int variant)
        {
            // A form with no stump is posed as carried, with host 0 when there is none; both
            // branches give null when the view or its decor is missing.
            if (form.Stump == null)
                return View?.Decor?.CarriedPose(id, form.Cell.index, form.Host ?? 0, (int)(form.Spot ?? 0), form.Yaw, variant);
            return View?.Decor?.StumpPose(id, form.Stump, form.Yaw, form.Up, form.Middle, variant);
        }

        /// <summary>The yaw for a form on a tree or stump: the given bearing or the camera-facing one, turned to the first side that keeps its distance from every item already on the same host at about the same height.</summary>
        private int DecorTreeYawAt(SiteData.Cell cell, string tree, Vector3 foot, long? moving = null, int? upCm = null, int? from = null, string stump = null)
        {
            int yaw;
            // A given bearing is used as is. Otherwise the camera-facing bearing is used, and with
            // no camera the bare turn step returns unspaced and unnormalised.
            if (from != null) yaw = from.Value;
            else { if (viewCamera == null) return decorTreeTurn; yaw = DecorTreeFacing(foot); }
            var hex = WorldCells.Hex(World, cell.index);
            // The stump's dead-tree record is looked up only when a stump is given and a site
            // exists.
            var stumpDead = stump == null || Site == null ? null : FallenTrees.DeadTrees(hex).FirstOrDefault(p => (string)p["id"] == stump);
            // Without a matching dead tree the cut defaults to 70.
            var stumpCut = stumpDead == null ? 70 : FallenTrees.StumpCutOf(stumpDead, Site);     // a hosted item's height is measured above the stump's cut
            // On a stump, items hosted on it as their tree always count, and items standing on it
            // count only when their kind is tree-borne. Off a stump, items on the same tree count.
            // With a height given, only items within 60 cm of it count, measured above the cut for
            // stump-hosted items, and items with no height always count.
            var others = Decor.StandingItems(hex, FallenTrees.RuleTime(World), Site?.siteId, Decor.Lives(World, cell.index)).Where(item => (long?)item["n"] != moving
                && (stump != null && (string)item["tree"] == stump ? true
                  : stump != null ? (string)item["stump"] == stump && Decor.Catalog.TryGetValue((string)item["item"] ?? "", out var flat) && flat.OnTree   // only the stump's tree-borne kinds keep their distance
                  : (string)item["tree"] == tree)
                && (upCm == null || (stump != null && (string)item["tree"] == stump ? Mathf.Abs((int)Decor.FelledHostUp(item, stumpCut) - upCm.Value) < EpiphyteApartCm : item["up"] == null || Mathf.Abs((int)item["up"] - upCm.Value) < EpiphyteApartCm))).Select(item => (int)item["yaw"]).ToList();
            // The order of EpiphyteSides sets the preference; if no side keeps apart, the yaw is
            // left unchanged.
            foreach (var side in EpiphyteSides)                            // the first side that keeps apart from every other wins
                if (others.All(other => Mathf.Abs(Mathf.DeltaAngle(other, yaw + side)) >= EpiphyteApartDegrees)) { yaw += side; break; }
            // Wraps into 0 to 359 even for negatives: -30 gives ((-30 % 360) + 360) % 360 = 330,
            // and 400 gives 40.
            return ((yaw % 360) + 360) % 360;
        }

        /// <summary>Settles an orchid's height on its band and reports whether its free place moved off the asked one.</summary>
        private (int up, bool moved) OrchidSettle(SiteData.Cell cell, string tree, Vector3 foot, long? moving, int yaw, int chosenUp, OrchidBand band, int outMm = 0, int yawFine = 0)
        {
            // When the band gives back the asked height, nothing moved and no free place is
            // searched.
            var up = band.Take(chosenUp).Item1;
            if (up == chosenUp) return (up, false);
            // Only an item pushed out from the bark, with a known bark surface, has its yaw, fine
            // yaw and depth re-derived along the bark for the new height.
            if (outMm > 0 && View != null && View.BarkSurfaceOf(tree, out BarkSurface bark))
                (yaw, yawFine, outMm) = OrchidAlong(bark, yaw, yawFine, chosenUp, outMm, up);
            var placed = OrchidPlaceFree(cell, tree, foot, moving, up, yaw, yawFine, outMm);
            // The comparison is against the values after that bark adjustment, so moved reports
            // only a shift made by OrchidPlaceFree.
            return (up, placed.Item1 != Degrees(yaw) || placed.Item2 != yawFine || placed.Item3 != outMm);
        }

        /// <summary>The yaw that faces a tree foot towards the camera, plus the turn step.</summary>
        private int DecorTreeFacing(Vector3 foot)
        {
            if (viewCamera == null) return decorTreeTurn;
            var toCamera = viewCamera.Position - foot;
            // Atan2(x, z) gives a bearing from +z towards +x, so a camera due +x of the foot gives
            // 90 plus the turn step; the result is not wrapped here.
            return Mathf.RoundToInt(Mathf.Atan2(toCamera.x, toCamera.z) * Mathf.Rad2Deg) + decorTreeTurn;
        }

        /// <summary>An epiphyte's height in cm on the band; an unmet aim below the band's low sits at the aimless height.</summary>
        private static int EpiphyteUpCm(bool met, float up, OrchidBand band)
        {
            // Metres become whole centimetres, so 1.234 gives 123.
            var cm = Mathf.RoundToInt(up * 100);
            // Only an unmet aim below the band's low is replaced by the aimless height; any other
            // aim goes to the band as it is.
            return band.Take(!met && cm < band.Low ? EpiphyteAimlessCm : cm).Item1;
        }

        /// <summary>Why a decor placement would be refused, or null when it would do.</summary>
        private string DecorRefusal(SiteData.Cell cell, JObject action, JObject world, long t, JObject state, IReadOnlyDictionary<string, JObject> planned = null, bool move = false, bool timelapseGhost = false)
        {
            // Checks run in a fixed order (pasture, tutorial lock, camera, then the general
            // rules), and the first reason found is returned.
            if (cell.pasture != null) return "neighbor-pasture";
            var tutorial = Tutorial.Of(Site, world);
            if (tutorial != null && tutorial.Locked(cell.index, "decor.place")) return "area-locked";
            // A missing or non-string item or species is read as null.
            var item = action["item"]?.Type == JTokenType.String ? (string)action["item"] : null;
            var species = action["species"]?.Type == JTokenType.String ? (string)action["species"] : null;
            // Camera limits are checked only for new placements, not for moves.
            if (!move)
            {
                var camera = timelapseGhost && item == "timelapse-camera" ? TimelapseCameraRefusal(world, t) : Decor.CameraRefusal(world, item, t, Site?.siteId);
                if (camera != null) return camera;
            }
            // With no species, no seed count is passed.
            var refusal = Decor.PlaceRefusal(state, Decor.PavedCell(world, Site, cell, planned), action, t, Site?.siteId, Decor.Lives(world, cell.index), Site?.DecorTopsTable, Site,
                PlanStock(world, item), Catalog, species == null ? (long?)null : PlanSeeds(world, species));
            // Only the first kind found short during a plan pass is kept, and later shortfalls do
            // not overwrite it until decorPlanShortOf is reset to null.
            if (refusal == "decor-no-stock" && decorPlanStock != null && decorPlanShortOf == null) decorPlanShortOf = item;   // the kind a pretend pass stood empty of
            return refusal;
        }

        /// <summary>Why an edit of a placed decor item would be refused, or null when it would do.</summary>
        private string DecorEditCheck(SiteData.Cell cell, JObject action, JObject world, long t, JObject state, IReadOnlyDictionary<string, JObject> planned = null)
        {
            // Edits use the same pasture and lock checks, but under the decor.edit lock and with
            // no camera or stock checks.
            if (cell.pasture != null) return "neighbor-pasture";
            var tutorial = Tutorial.Of(Site, world);
            if (tutorial != null && tutorial.Locked(cell.index, "decor.edit")) return "area-locked";
            return Decor.EditRefusal(state, Decor.PavedCell(world, Site, cell, planned), action, t, Site?.siteId, Decor.Lives(world, cell.index), Site?.DecorTopsTable, Site);
        }

        /// <summary>The tree nearest a ground point within 3 m, in its cell or a neighbour: its cell, id, centre and radius.</summary>
        private (SiteData.Cell cell, string tree, Vector3 centre, float radius)? NearestTree(SiteData.Cell under, Vector2 point)
        {
            if (View == null) return null;
            // The ground point's x and y become Unity x and z at height 0, and distances below
            // compare only x and z.
            var spot = SiteFrame.ToUnity(point.x, 0f, point.y);
            (SiteData.Cell cell, string tree, Vector3 centre, float radius)? nearest = null;
            // Only trees strictly nearer than 3 m qualify, and each closer one lowers the bar; the
            // under cell is scanned first, so it wins ties.
            var best = EpiphyteReachMeters;
            // A cell with no neighbour list is searched alone.
            foreach (var index in new[] { under.index }.Concat(under.neighbors ?? new List<string>()))
            {
                if (!Site.CellsByIndex.TryGetValue(index, out var cell)) continue;
                var trees = (WorldCells.Hex(World, index)?["plants"]?["trees"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
                foreach (var tree in trees)
                {
                    var id = (string)tree["id"];
                    var canopy = (tree["canopyIds"] as JArray)?.Select(v => (string)v).ToList();
                    // Trees whose extent cannot be measured are skipped, and the radius is
                    // returned but plays no part in the choice.
                    if (!View.PlantExtent(id, canopy, out var centre, out var radius, out _)) continue;
                    var distance = new Vector2(centre.x - spot.x, centre.z - spot.z).magnitude;
                    if (distance < best)
                    {
                        best = distance;
                        nearest = (cell, id, centre, radius);
                    }
                }
            }
            return nearest;
        }
    }
}
