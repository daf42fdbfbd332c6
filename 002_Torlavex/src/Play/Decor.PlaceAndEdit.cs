/*
 * Decides whether a decoration may be placed or re-aimed in a site, and writes accepted edits back
 * into the saved JSON state. PlaceRefusal and EditRefusal first check the action's own form in a
 * fixed order, and only then look at live items. The first rule that fails returns its short code;
 * null means the action may go ahead. Checks that depend on the anchor go to StumpRefusal,
 * HostRefusal or SpotRefusal, and the limit of three riders applies on both trees and stump rims.
 * MoveStumpOrchids rewrites rim riders when a stump regrows. EditHex builds a new state from an
 * edit and casts its fields without checking, so it expects an edit that EditRefusal accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    public static partial class Decor
    {
        /// <summary>The refusal (or null, when it may) for a new item on one stump.</summary>
        private static string StumpRefusal(JToken state, string id, Entry entry, List<JObject> standing, long t,
            string siteId, SiteData site, bool middle)
        {
            // Only stumps that StumpsOf reports for this site at time t are candidates, and the
            // first one whose id matches is used.
            JObject stump = FallenTrees.StumpsOf(state, siteId, t).FirstOrDefault(plant => (string)plant["id"] == id);
            if (stump == null)
                return "decor-stump-missing";
            // The stump's neighbours, each carrier and each rider.
            List<JObject> near = standing.Where(item => (string)item["stump"] == id || (string)item["tree"] == id).ToList();

            // A rim holds three riders; anything else on the stump occupies it alone.
            if (entry.Attach == "tree" && !middle)
                return near.Count(item => OnRimOf(item, id)) >= 3 ? "decor-tree-full" : null;
            // This is reached for middle placements and for items that do not attach to trees. A
            // stump that hosts anything is refused, and so is one with any neighbour that OnRimOf
            // does not count as a rim rider; rim riders themselves never block the middle.
            if (FallenTrees.HostedBy(state, id) != null || near.Any(item => !OnRimOf(item, id)))
                return "decor-stump-taken";
            // Only the decoration kind is measured here. A foot of 30 cm on a stump whose top
            // radius is 25 cm is refused, while other kinds skip this width check.
            if (entry.Kind == "decoration" && entry.FootCm > FallenTrees.StumpTopRadiusCm(stump, site))
                return "decor-no-room";
            return null;
        }

        /// <summary>Whether an item rides a stump's rim rather than standing in its middle.</summary>
        public static bool OnStumpRim(JObject item)
        {
            // A null item, or one with no stump field, is never a rim rider.
            if (item?["stump"] == null)
                return false;
            // A middle flag of true puts the item in the centre; a middle field of any other value
            // or type is ignored here.
            if (item["middle"] is { Type: JTokenType.Boolean } && (bool)item["middle"])
                return false;
            // The ?? gives the lookup a non-null key when the item field is missing, and an item
            // not in the catalog is not a rider.
            return Catalog.TryGetValue((string)item["item"] ?? "", out Entry entry) && entry.Attach == "tree";
        }

        /// <summary>Whether a live item other than a rim rider stands on the stump.</summary>
        public static bool StumpMiddleTaken(JToken state, string trunkId, long t, uint lives) =>
            Items(state).Any(item => (string)item["stump"] == trunkId && !OnStumpRim(item) && !Faded(item, t, lives));

        /// <summary>
        /// Moves the rim riders of a stump onto the tree grown from it, keeping their height above the cut;
        /// returns how many were moved.
        /// </summary>
        public static int MoveStumpOrchids(JObject state, JObject trunk, string plantId, SiteData site)
        {
            string id = (string)trunk["id"];
            JArray items = state?["decor"]?["items"] as JArray;
            // Returns 0 before computing the cut when there is no list or nothing rides this
            // stump's rim, and the state is left untouched.
            if (items == null || !items.OfType<JObject>().Any(item => OnRimOf(item, id)))
                return 0;
            // Heights are rebased against this cut so that each rider keeps its height above it:
            // the new up is the old height minus the cut.
            long cut = FallenTrees.StumpCutOf(trunk, site);
            int count = 0;
            // An indexed loop is used because stump riders are replaced in place by new objects,
            // while the number of entries stays the same.
            for (int i = 0; i < items.Count; i++)
            {
                if (!(items[i] is JObject item) || !OnRimOf(item, id))
                    continue;
                // A rider already recorded with the stump id as its tree keeps its object. It is
                // rebased through FelledHostUp, which also supplies a height when up is missing.
                if ((string)item["tree"] == id)
                {
                    bool hadUp = IsInt(item["up"], out long up);
                    long felled = FelledHostUp(hadUp ? up : (long?)null, cut);
                    item["tree"] = plantId;
                    item["up"] = felled - cut;
                    item.Remove("out");
                    // upFine survives only when up existed and FelledHostUp left it unchanged;
                    // otherwise it would refine a height other than the one it was set against.
                    if (!hadUp || felled != up)
                        item.Remove("upFine");
                }
                else
                {
                    // A stump rider without its own up gets StumpOrchidHighestPercent of the cut
                    // as its height. With an own up of 150 and a cut of 120, the new up is 30.
                    long height = IsInt(item["up"], out long own) ? own : cut * StumpOrchidHighestPercent / 100;
                    // The rider is rebuilt with its core fields first and without the stump link,
                    // so it now hangs only from the new tree.
                    JObject rider = new JObject
                    {
                        ["n"] = item["n"],
                        ["item"] = item["item"],
                        ["palette"] = item["palette"],
                        ["tree"] = plantId,
                        ["yaw"] = item["yaw"],
                        ["up"] = height - cut,
                    };
                    foreach (JProperty property in item.Properties())
                    {
                        string name = property.Name;
                        // Every remaining field is deep-cloned, so the new rider shares no tokens
                        // with the object it replaces.
                        if (name != "n" && name != "item" && name != "palette" && name != "stump" && name != "yaw" && name != "up")
                            rider[name] = property.Value.DeepClone();
                    }
                    items[i] = rider;
                }
                // Both branches count, so the result is the number of rim riders found.
                count++;
            }
            return count;
        }

        /// <summary>The refusal (or null) for a new item on one spot of a hosting item.</summary>
        /// <param name="moving">An item already standing on the host while it is re-seated; its own spot never refuses it.</param>
        private static string HostRefusal(JToken state, long n, long spot, Entry entry, List<JObject> items,
            long t, string siteId, uint lives, SiteData site, long? moving = null)
        {
            // A host that HostItem does not find at time t for these lives is refused before its
            // row is looked up.
            if (HostItem(state, n, t, siteId, lives) == null)
                return "decor-no-host";
            // The row comes from the items list passed in, which both callers fill with standing
            // items.
            JObject hostRow = items.First(item => (long)item["n"] == n);
            // An item with an authored path cannot carry anything.
            if (hostRow["path"] != null)
                return "decor-no-host";
            Entry carrier = Catalog[(string)hostRow["item"]];
            int[] hosts = carrier.Hosts;
            // Spots are numbered with soil first. With Hosts {2, 3}, spots 0 and 1 are soil, spots
            // 2 to 4 are other spots, and spot 5 or higher is refused.
            if (spot >= hosts[0] + hosts[1])
                return "decor-no-host";

            // Grounded items and plants need a soil spot, and a soil spot must be wide enough.
            if ((entry.Attach == "ground" || entry.IsPlant) && spot >= hosts[0])
                return "decor-needs-soil";
            // A soil width of zero turns this width check off. With SoilCm 10, an item whose
            // footprint is 12 is refused.
            if (spot < hosts[0] && carrier.SoilCm > 0 && (entry.IsPlant || entry.FootprintCm > carrier.SoilCm))
                return "decor-no-room";
            // The moving item's own record is skipped, so re-seating an item onto its current spot
            // is not refused because of itself.
            if (items.Any(item => (long?)item["host"] == n && (long?)item["spot"] == spot && (long)item["n"] != moving))
                return "decor-spot-taken";

            // A grounded item may raise its carrier; the taller carrier must not reach into a body it clears now.
            if (moving != null || entry.Attach != "ground" || entry.OutlineCm == null || carrier.OutlineCm == null
                || hostRow["x"] == null)
                return null;
            // over is the height the host already carries. grown uses the new item's height only
            // when that is larger: with over 20 and a height of 35, now is built at 20 and grown
            // at 35.
            long over = OverOf(CarriedOver(state), n);
            Body now = ItemBody(hostRow, over), grown = ItemBody(hostRow, Math.Max(over, entry.HeightCm.Value));
            // Only obstacles that the grown body meets and the current body does not meet cause a
            // refusal, so an overlap that already exists never blocks the placement.
            return Obstacles(state, t, siteId, lives, site, n, (long?)hostRow["floor"], (long?)hostRow["on"], grown)
                .Any(other => BodiesMeet(grown, other) && !BodiesMeet(now, other))
                ? "decor-spot-taken" : null;
        }

        /// <summary>
        /// Whether the action names at most one anchor, each of the right form, and the offset it takes when
        /// it stands free.
        /// </summary>
        private static bool ValidPlace(JObject action, Entry entry, out long x, out long z)
        {
            // A missing key and an Undefined token both count as not named.
            JToken Named(string key) =>
                action[key] == null || action[key].Type == JTokenType.Undefined ? null : action[key];

            // The offsets start at zero because out parameters must be set before the early
            // returns, and anchored items keep these zeros.
            x = z = 0;
            JToken tree = Named("tree");
            JToken stump = Named("stump");
            JToken host = Named("host");
            JToken floor = Named("floor");
            JToken on = Named("on");
            JToken middle = Named("middle");
            // Either coordinate alone counts as a position anchor; whether both are well formed is
            // checked further down.
            bool placed = Named("x") != null || Named("z") != null;
            if (Named("spot") != null && host == null)
                return false;
            if (entry.IsPlant && host == null)
                return false;
            // middle is accepted only as true, only together with a stump, and only for items that
            // attach to trees.
            if (middle != null && (middle.Type != JTokenType.Boolean || !(bool)middle || stump == null || entry.Attach != "tree"))
                return false;
            // For example, naming both tree and x makes two anchors, and the action is refused.
            int anchors = (tree != null ? 1 : 0) + (stump != null ? 1 : 0) + (host != null ? 1 : 0) + (placed ? 1 : 0);
            if (anchors > 1)
                return false;
            if ((tree != null || stump != null || host != null) && (floor != null || on != null))
                return false;
            if (tree != null && (entry.Attach != "tree" || tree.Type != JTokenType.String || string.IsNullOrEmpty((string)tree)))
                return false;
            if (stump != null && (stump.Type != JTokenType.String || string.IsNullOrEmpty((string)stump)))
                return false;
            // Only flowers and plants go on a host, and host numbers start at 1.
            if (host != null && (!entry.IsFlower && !entry.IsPlant || !IsInt(host, out long hostN) || hostN < 1
                || !ValidSpot(action["spot"])))
                return false;
            // Anchored actions end here; they are judged against their anchor later.
            if (tree != null || stump != null || host != null)
                return true;
            // A free item needs both x and z as integers within MaxOffsetCm in either direction.
            // An action with no anchor and no coordinates is also refused here.
            if (!IsInt(action["x"], out x) || !IsInt(action["z"], out z) || Math.Abs(x) > MaxOffsetCm || Math.Abs(z) > MaxOffsetCm)
                return false;
            // A tree-attaching item that stands free must name a floor and must not stand on
            // another item.
            return entry.Attach != "tree" || floor != null && on == null;
        }

        /// <summary>The floor an action stands on: its own, or that of the item it stands on.</summary>
        private static long? FloorOfSupport(IEnumerable<JObject> items, JObject action) =>
            action["on"] == null ? (long?)action["floor"] : (long?)Numbered(items, (long)action["on"])?["floor"];

        /// <summary>
        /// Checks run from the action's own form to the live state, and the state is read only
        /// after every form check has passed.
        /// </summary>
        public static string PlaceRefusal(JToken state, SiteData.Cell cell, JObject action, long t, string siteId,
            uint lives, Tops tops = null, SiteData site = null, long? stock = null, SpeciesCatalog species = null,
            long? seeds = null)
        {
            // A non-string item field is treated as an unknown item rather than cast.
            string id = action["item"] is JToken identifier && identifier.Type == JTokenType.String ? (string)action["item"] : null;
            if (id == null || !Catalog.TryGetValue(id, out Entry entry))
                return "decor-unknown-item";
            if (entry.Retired)
                return "decor-retired-item";
            string treeId = action["tree"] is JToken treeToken && treeToken.Type == JTokenType.String ? (string)action["tree"] : null;
            long palette, yaw;
            // Palette must index the entry's palettes and yaw must be whole degrees from 0 to 359.
            // Both are required on placement.
            bool shapeOk = IsInt(action["palette"], out palette) && palette >= 0 && palette < entry.Palettes
                && IsInt(action["yaw"], out yaw) && yaw >= 0 && yaw <= 359;
            long x, z;
            if (!shapeOk || !ValidPlace(action, entry, out x, out z))
                return "decor-invalid";
            if (action["lightColors"] != null && (entry.Light == null || !ValidLightColors(action["lightColors"])))
                return "decor-invalid";
            // Tilt is allowed only on spot lights.
            if (action["tilt"] != null && (entry.Light != "spot" || !ValidTilt(action["tilt"])))
                return "decor-invalid";
            if (!ValidCameraFields(action, id, true))
                return "decor-invalid";
            if (!ValidSupport(action))
                return "decor-invalid";

            // Fine adjustments belong only to a rider on a tree or on a stump's rim.
            bool tree = entry.OnTree && (action["tree"] != null || action["stump"] != null) && action["middle"] == null;
            // up, yawFine and spin need a rider on a tree or on a stump's rim; an item in a
            // stump's middle is not a rider.
            if (action["up"] != null && (!tree || !ValidUp(action["up"])))
                return "decor-invalid";
            if (action["yawFine"] != null && (!tree || !ValidYawFine(action["yawFine"])))
                return "decor-invalid";
            // upFine is only accepted together with up.
            if (action["upFine"] != null && (action["up"] == null || !ValidUpFine(action["upFine"])))
                return "decor-invalid";
            if (action["spin"] != null && (!tree || !ValidSpin(action["spin"])))
                return "decor-invalid";
            // out needs the tree anchor itself, so a rider on a stump's rim may not set it.
            if (action["out"] != null && (!entry.OnTree || action["tree"] == null || !ValidOut(action["out"])))
                return "decor-invalid";
            // Lift must lie between the entry's deepest and highest values, and it cannot be
            // combined with a floor, an on or a stump.
            if (action["lift"] != null && (!entry.Lifts || !ValidLift(action["lift"], entry.DeepestCm, entry.HighestCm)
                || action["floor"] != null || action["on"] != null || action["stump"] != null))
                return "decor-invalid";

            // Kind laws: a variant picks one named flower; a wall's height is positive and remembered
            // only for an authored path; a plant names a known species.
            if (action["variant"] != null && (!entry.IsFlower || !ValidVariant(action["variant"])))
                return "decor-invalid";
            // heightCm is kept only together with a path.
            if (action["heightCm"] != null && (action["path"] == null || !DecorWall.ValidHeight(action["heightCm"])))
                return "decor-invalid";
            if (action["path"] != null)
            {
                // Only the low stone wall takes a path. It must have yaw 0 and a starting x, and
                // no other support; its points start at x and z.
                if (entry.Id != "low-stone-wall" || !DecorWall.ValidPathForm(action["path"]) || (long)action["yaw"] != 0
                    || action["x"] == null || action["floor"] != null || action["on"] != null || action["lift"] != null)
                    return "decor-invalid";
                // A shape fault returns DecorWall's own code rather than decor-invalid.
                string shape = DecorWall.ShapeRefusal(DecorWall.Points((long)action["x"], (long)action["z"], action["path"]), DecorWall.Height(action));
                if (shape != null)
                    return shape;
            }
            if (entry.IsPlant || action["species"] != null)
            {
                // A species is both required for plants and limited to them, and it must be known
                // to the supplied catalog; when no catalog is given, the species is refused.
                if (!entry.IsPlant || !(action["species"] is { Type: JTokenType.String }) || species?.Get((string)action["species"]) == null)
                    return "decor-invalid";
            }
            // A flower needs one in stock; a plant needs a seed.
            if (stock is long owned && entry.IsFlower && owned < 1)
                return "decor-no-stock";
            // A missing stock count skips the stock check, but a missing seed count refuses a
            // plant, because null does not match >= 1.
            if (entry.IsPlant && seeds is not ( >= 1))
                return "no-seeds";
            // The items that still stand are gathered once and shared by the tree, stump and host
            // checks below.
            List<JObject> standing = Items(state).Where(item => Stands(state, item, t, siteId, lives)).ToList();
            // The record limit counts kept items, which is a different test from standing.
            if (Items(state).Count(item => Kept(state, item, t, siteId, lives)) >= RecordLimit)
                return "decor-record-full";
            if (action["tree"] != null)
            {
                // treeId is the non-empty string that ValidPlace has already checked.
                if (LivingTree(state, treeId) == null)
                    return "decor-tree-missing";
                // For example, two items on the tree allow a third, and three items refuse a
                // fourth.
                if (standing.Count(item => (string)item["tree"] == treeId) >= TreeLimit)
                    return "decor-tree-full";
                return null;
            }
            if (action["stump"] != null)
                return StumpRefusal(state, (string)action["stump"], entry, standing, t, siteId, site,
                    action["middle"] is { Type: JTokenType.Boolean } && (bool)action["middle"]);
            if (action["host"] != null)
                return HostRefusal(state, (long)action["host"], (long)action["spot"], entry, standing,
                    t, siteId, lives, site);
            // Free items go to SpotRefusal with no item to exclude; yaw has already passed the 0
            // to 359 check.
            return SpotRefusal(state, cell, action, entry, x, z, t, null, tops, siteId, lives, site, (int)(long)action["yaw"], false);
        }

        /// <summary>The refusal a held item's re-aim may not meet (null, when it may be saved).</summary>
        public static string EditRefusal(JToken state, SiteData.Cell cell, JObject action, long t, string siteId,
            uint lives, Tops tops = null, SiteData site = null)
        {
            // n names the standing item to re-aim; a faded or missing item gives decor-missing.
            if (!IsInt(action["n"], out long n))
                return "decor-invalid";
            JObject target = Items(state).FirstOrDefault(item => (long?)item["n"] == n);
            if (target == null || !Stands(state, target, t, siteId, lives))
                return "decor-missing";
            string carried = (string)target["item"];
            if (carried == null || !Catalog.TryGetValue(carried, out Entry entry))
                return "decor-unknown-item";
            // The from flags describe where the item stands now, and the action flags describe
            // what the edit asks to change.
            bool fromTree = target["tree"] != null, fromHost = target["host"] != null, fromStump = target["stump"] != null;
            bool moved = action["x"] != null || action["z"] != null, leavingTree = action["tree"] != null;
            bool reseated = action["spot"] != null;
            // Path and height are never edited.
            if (action["path"] != null || action["heightCm"] != null)
                return "decor-invalid";
            // A wall's path is fixed once built.
            if (target["path"] != null && (moved || action["yaw"] != null || action["lift"] != null))
                return "decor-invalid";
            // Anchors other than tree, along with variant and species, are fixed once the item is
            // placed.
            if (action["stump"] != null || action["host"] != null || action["middle"] != null
                || action["variant"] != null || action["species"] != null)
                return "decor-invalid";
            // An edit that changes nothing is refused.
            if (action["palette"] == null && action["yaw"] == null && action["lightColors"] == null
                && action["tilt"] == null && CameraKeys.All(key => action[key] == null) && action["up"] == null
                && action["spin"] == null && action["lift"] == null && !moved && !leavingTree && !reseated)
                return "decor-invalid";
            // This reads as fromTree, or as a stump item that attaches to trees and has no middle
            // flag.
            bool rider = fromTree || fromStump && entry.Attach == "tree" && target["middle"] == null;
            if (action["up"] != null && (!rider || !ValidUp(action["up"])))
                return "decor-invalid";
            // A fine yaw must come with a coarse yaw in the same edit.
            if (action["yawFine"] != null && (!rider || action["yaw"] == null || !ValidYawFine(action["yawFine"])))
                return "decor-invalid";
            if (action["upFine"] != null && (action["up"] == null || !ValidUpFine(action["upFine"])))
                return "decor-invalid";
            if (action["spin"] != null && (!rider || !ValidSpin(action["spin"])))
                return "decor-invalid";
            // out applies only to an item already on a tree and must come with a yaw.
            if (action["out"] != null && (!fromTree || action["yaw"] == null || !ValidOut(action["out"])))
                return "decor-invalid";
            // Only an item on a host can change its spot.
            if (reseated && (!fromHost || !ValidSpot(action["spot"])))
                return "decor-invalid";
            // An item on a stump or a host is never moved off it.
            if ((fromStump || fromHost) && (moved || leavingTree))
                return "decor-invalid";
            if (action["lightColors"] != null && (entry.Light == null || !ValidLightColors(action["lightColors"])))
                return "decor-invalid";
            if (action["tilt"] != null && (entry.Light != "spot" || !ValidTilt(action["tilt"])))
                return "decor-invalid";
            if (!ValidCameraFields(action, carried, false))
                return "decor-invalid";
            if (action["palette"] != null && (!IsInt(action["palette"], out long palette) || palette < 0 || palette >= entry.Palettes))
                return "decor-invalid";
            if (action["yaw"] != null && (!IsInt(action["yaw"], out long yaw) || yaw < 0 || yaw > 359))
                return "decor-invalid";

            string treeId = action["tree"] is { Type: JTokenType.String } ? (string)action["tree"] : null;
            long notionalX = 0, notionalZ = 0;
            // A tree item may not be moved by position, and a new tree it names must be a
            // non-empty string. Any other item may not be sent onto a tree. Its move needs integer
            // x and z within MaxOffsetCm, and a tree-attaching item must also name a floor and no
            // on. IsInt fills notionalX and notionalZ for SpotRefusal.
            if (fromTree ? moved || leavingTree && string.IsNullOrEmpty(treeId)
                    : leavingTree || moved && (!IsInt(action["x"], out notionalX)
                    || !IsInt(action["z"], out notionalZ) || Math.Abs(notionalX) > MaxOffsetCm || Math.Abs(notionalZ) > MaxOffsetCm
                    || (entry.Attach == "tree" && (action["floor"] == null || action["on"] != null))))
                return "decor-invalid";
            // floor and on are accepted only together with a move.
            if (!ValidSupport(action) || !moved && (action["floor"] != null || action["on"] != null))
            {
                return "decor-invalid";
            }
            // Support fields are judged at the new position when moving, and otherwise where the
            // item stands now.
            JToken lifted = moved ? action : target;
            if (action["lift"] != null && (!entry.Lifts || !ValidLift(action["lift"], entry.DeepestCm, entry.HighestCm) || fromStump
                || lifted["floor"] != null || lifted["on"] != null))
                return "decor-invalid";
            // leavingTree is also true when the item names the tree it already rides.
            if (leavingTree)
            {
                // The count that follows leaves out the item itself. Naming its own tree with two
                // others on it passes, because 2 is below 3.
                if (LivingTree(state, treeId) == null)
                    return "decor-tree-missing";
                // The item's own record leaves the count it has been a member of.
                if (Items(state).Count(item => Stands(state, item, t, siteId, lives) && (long?)item["n"] != n
                        && (string)item["tree"] == treeId) >= TreeLimit)
                    return "decor-tree-full";
            }
            // Passing moving: n lets the item ignore its own spot, and it skips the carrier body
            // check in HostRefusal.
            if (reseated && HostRefusal(state, (long)target["host"], (long)action["spot"], entry,
                    Items(state).Where(item => Stands(state, item, t, siteId, lives)).ToList(), t, siteId, lives, site, moving: n) is { } refused)
                return refused;
            // A move goes to SpotRefusal with this item excluded, the new yaw or else the stored
            // one, and the Sown flag of the target.
            if (moved)
                return SpotRefusal(state, cell, action, entry, notionalX, notionalZ, t, n, tops, siteId, lives, site,
                    (int)(long)(action["yaw"] ?? target["yaw"]), Sown(target));
            // A turn in place is checked only for an item that has its own x.
            if (action["yaw"] != null && target["x"] != null && TurnMeets(state, target, entry, (int)(long)action["yaw"], t, siteId, lives, site))
                return "decor-spot-taken";
            return null;
        }

        /// <summary>The state after an edit: the item's changed fields replace its own, and zero fine values drop.</summary>
        public static JObject EditHex(JObject state, JObject action, long t, string siteId, uint lives)
        {
            // n is cast without checking, so the edit must already have passed EditRefusal.
            long n = (long)action["n"];
            JArray items = new JArray();
            // Every kept item is copied into the new list; the standing ones also serve as supports.
            List<JObject> carriers = Items(state).Where(item => Stands(state, item, t, siteId, lives)).OfType<JObject>().ToList();
            foreach (JObject item in Items(state).Where(kept => Kept(state, kept, t, siteId, lives)))
            {
                // Each item is deep-cloned, so the input state is never changed.
                JObject copy = (JObject)item.DeepClone();
                if ((long)copy["n"] == n)
                {
                    // Only these keys are taken from the action, and fields that the action leaves
                    // out keep their stored values.
                    foreach (string key in new[] { "palette", "x", "z", "tree", "spot", "yaw", "up", "lightColors", "tilt" }
                        .Concat(CameraKeys).Concat(new[] { "lift" }).Concat(FineKeys).Concat(new[] { "out" }))
                    {
                        if (action[key] is JToken hexValue)
                            copy[key] = hexValue.DeepClone();
                    }
                    // A lift of zero is stored as no lift.
                    if (IsInt(copy["lift"], out long hexLift) && hexLift == 0)
                        copy.Remove("lift");
                    // A new coarse yaw without a fine yaw clears the old fine yaw; up and upFine
                    // are handled the same way.
                    if (action["yaw"] != null && action["yawFine"] == null)
                        copy.Remove("yawFine");
                    if (action["up"] != null && action["upFine"] == null)
                        copy.Remove("upFine");
                    // Any fine value of zero is dropped, whether it was copied from the action or
                    // kept from the item.
                    foreach (string fineKey in FineKeys)
                        if (IsInt(copy[fineKey], out long fineValue) && fineValue == 0)
                            copy.Remove(fineKey);
                    // A yaw change clears out unless the edit gives a new one.
                    if (action["yaw"] != null && action["out"] == null)
                        copy.Remove("out");
                    if (IsInt(copy["out"], out long outValue) && outValue == 0)
                        copy.Remove("out");
                    // A move resets the support: the floor comes from the action or from the item it stands on.
                    if (action["x"] != null)
                    {
                        // This is read before the old floor and on are removed. With on 7 the
                        // floor is taken from item 7, and it is null when Numbered finds no such
                        // item.
                        long? floor = FloorOfSupport(carriers, action);
                        copy.Remove("floor");
                        copy.Remove("on");
                        if (floor != null)
                            copy["floor"] = floor.Value;
                        // The item it stands on is kept beside the floor.
                        if (action["on"] != null)
                            copy["on"] = (long)action["on"];
                        // A supported item keeps no lift.
                        if (floor != null || action["on"] != null)
                            copy.Remove("lift");
                    }
                }
                // Every kept item is added, edited or not, in its original order.
                items.Add(copy);
            }
            // Settle runs once over the whole new list after the edit is in place.
            Settle(items);
            JObject next = (JObject)state.DeepClone();
            // decor is rebuilt from only its next value and the new items.
            next["decor"] = new JObject { ["next"] = state["decor"]["next"].DeepClone(), ["items"] = items };
            return next;
        }
    }
}
