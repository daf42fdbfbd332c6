/*
 * Implements the rules for decorations stored in a hex's JSON record under "decor", which holds a
 * "next" number counter and an "items" array. PlaceHex and RemoveHex each rebuild that array from
 * the items that Kept still allows. A move between or within hexes runs in a fixed order.
 * MoveTaken lifts the item and its hosted items. PredictMove folds the source hex and runs
 * placement, record-limit, pot and site refusals in turn. MoveHex then writes the item back under
 * fresh numbers. The paving and wall helpers turn stored items into geometry for clearance checks,
 * caching results per world entry or table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Play
{
    public static partial class Decor
    {
        /// <summary>
        /// Returns a new record and leaves the input untouched. Items that Kept rejects are dropped
        /// from the copy. The new item takes number seq, which defaults to 1 when the counter is
        /// missing or not an integer. The stored counter becomes seq + 1. A null state starts from
        /// an empty trees list with fertilized false.
        /// </summary>
        public static JObject PlaceHex(JObject state, JObject action, long t, int soil, string siteId, uint lives, bool dry = false)
        {
            var entry = Catalog[(string)action["item"]];
            var seq = IsInt(state?["decor"]?["next"], out var nn) ? nn : 1L;
            var kept = new JArray(Items(state).Where(item => Kept(state, item, t, siteId, lives)).Select(item => item.DeepClone()));
            // The support floor is found among the kept items before the new item joins them, so
            // an item can never count as its own support.
            kept.Add(NewItem(action, entry, seq, t, soil, FloorOfSupport(kept.OfType<JObject>(), action), dry));
            Settle(kept);
            // Every key outside "decor" is carried over by the deep clone, so only the decoration
            // record changes.
            JObject next = state == null ? new JObject { ["plants"] = new JObject { ["trees"] = new JArray() }, ["fertilized"] = false } : (JObject)state.DeepClone();
            next["decor"] = new JObject { ["next"] = seq + 1, ["items"] = kept };
            return next;
        }

        /// <summary>Builds the stored item for an action; support is the floor of the item it stands on, if any.</summary>
        private static JObject NewItem(JObject action, Entry entry, long n, long t, int soil, long? support, bool dry)
        {
            // Yaw and palette must be present as integers, because they are read with plain casts.
            // Most optional fields are written only when they differ from their default, so zero
            // offsets are left out of the record.
            var it = new JObject
            {
                ["n"] = n,
                ["item"] = entry.Id,
                ["palette"] = (long)action["palette"],
            };
            if (entry.IsPlant) it["species"] = (string)action["species"];
            if (IsInt(action["variant"], out var va) && va != 0) it["variant"] = va;

            // Tree, stump, host and ground position are exclusive and checked in that order. For
            // example, an action with both "tree" and "x" is stored on the tree, with no
            // coordinates.
            if (action["tree"] != null) it["tree"] = (string)action["tree"];
            else if (action["stump"] != null)
            {
                it["stump"] = (string)action["stump"];
                // Only a real JSON boolean true sets "middle"; a string or a number there is
                // ignored.
                if (action["middle"] is JValue jm && jm.Type == JTokenType.Boolean && (bool)action["middle"]) it["middle"] = true;
            }
            else if (action["host"] != null) { it["host"] = (long)action["host"]; it["spot"] = (long)action["spot"]; }
            else { it["x"] = (long)action["x"]; it["z"] = (long)action["z"]; }

            if (action["path"] != null) it["path"] = action["path"].DeepClone();
            // A height of 80 is treated as the default and not stored, so a stored item without
            // "heightCm" stands for 80.
            if (action["heightCm"] != null && (long)action["heightCm"] != 80L) it["heightCm"] = (long)action["heightCm"];
            it["yaw"] = (long)action["yaw"];
            if (IsInt(action["yawFine"], out var yf) && yf != 0) it["yawFine"] = yf;
            if (support.HasValue) it["floor"] = support.Value;
            if (action["on"] != null) it["on"] = (long)action["on"];
            if (action["up"] != null) it["up"] = (long)action["up"];
            if (IsInt(action["upFine"], out var uf) && uf != 0) it["upFine"] = uf;
            if (IsInt(action["spin"], out var sp) && sp != 0) it["spin"] = sp;
            if (IsInt(action["out"], out var oc) && oc != 0) it["out"] = oc;
            if (IsInt(action["lift"], out var li) && li != 0) it["lift"] = li;
            if (action["lightColors"] != null) it["lightColors"] = action["lightColors"].DeepClone();
            if (action["tilt"] != null) it["tilt"] = (long)action["tilt"];
            foreach (var key in CameraKeys)
                if (action[key] != null) it[key] = (long)action[key];

            if (entry.IsFlower || entry.IsPlant)
            {
                it["plantedAt"] = t;
                // Only ground-placed items (those with "x") that are not tree-mounted can wilt.
                // They wilt when soil is below 3 or the dry flag is set. Soil 2 with dry false
                // wilts; soil 3 with dry false does not. MoveHex passes soil 0, so every
                // ground-placed plant or flower it places is marked to wilt.
                if (!entry.OnTree && it["x"] != null && ((soil < 3) || dry))
                    it["wilts"] = true;
            }
            return it;
        }

        /// <summary>Removes item n and the items it hosts; null when the hex is left with nothing on it.</summary>
        public static JObject RemoveHex(JObject state, long n, long t, string siteId, uint lives)
        {
            // Only direct children are dropped with item n, meaning items whose "host" equals n.
            // An item hosted by one of those children survives here unless Kept rejects it.
            var kept = new JArray(Items(state).Where(item =>
                (long)item["n"] != n && (long?)item["host"] != n && Kept(state, item, t, siteId, lives))
                .Select(item => item.DeepClone()));
            Settle(kept);
            var next = (JObject)state.DeepClone();
            if (kept.Count == 0) next.Remove("decor");
            else next["decor"] = new JObject { ["next"] = state["decor"]["next"].DeepClone(), ["items"] = kept };
            return RemovableEmpty(next) ? null : next;
        }

        /// <summary>
        /// Lifts the moved item with the standing items it hosts, their plant stages and the record left behind.
        /// The first value is the refusal, if any.
        /// </summary>
        public static (string, Taken) MoveTaken(JObject state, JObject action, long t, string siteId, uint lives)
        {
            // When "fromN" is missing or not an integer, fromN stays 0 and the search only matches
            // an item numbered 0.
            IsInt(action["fromN"], out var fromN);
            var item = Items(state).FirstOrDefault(other => IsInt(other["n"], out var on) && on == fromN && !Faded(other, t, lives));
            if (item == null) return ("decor-missing", null);

            // The action must name the same item and species as the stored one. Flowers can never
            // be moved. A walled item (with "path") can only be moved as a walled item, and a
            // plain one only as plain.
            if (!SameString(item["item"], action["item"]) || EntryOf(item)?.Kind == "flower" || !SameString(item["species"], action["species"]))
                return ("decor-invalid", null);
            if ((item["path"] == null) != (action["path"] == null))
                return ("decor-invalid", null);

            var itemN = (long)item["n"];
            // Only hosted items that still stand are carried. Their list order is the record
            // order, which MoveHex reuses when it renumbers them.
            var carried = Items(state).Where(other => IsInt(other["host"], out var host) && host == itemN && Stands(state, other, t, siteId, lives)).ToList();

            // Sizes[0] is the lifted item's plant stage, and Sizes[j + 1] belongs to Carried[j].
            var sizes = new[] { item }.Concat(carried).Select(other => PlantStage(state, other, t)).ToArray();
            // Left is the source hex without the item and its children, and is null when that hex
            // would be empty.
            return (null, new Taken { Item = item, Carried = carried, Sizes = sizes, Left = RemoveHex(state, itemN, t, siteId, lives) });
        }

        /// <summary>Two possibly-absent tokens: equal when both are absent or both are the same string.</summary>
        private static bool SameString(JToken a, JToken b) => a == null ? b == null : b != null && a.Type == JTokenType.String && b.Type == JTokenType.String && string.Equals((string)a, (string)b, StringComparison.Ordinal);

        /// <summary>The record limit, then for plants whether the lifted plant fits the arriving pot.</summary>
        public static string MoveRefusal(JObject state, JObject action, Taken taken, long t, string siteId, uint lives)
        {
            // The count is taken on the folded record, so for a move within one hex the lifted
            // items are not counted twice. With a limit of 20, 18 kept items plus the item and 2
            // carried items make 21, which is refused.
            if (Items(state).Count(item => Kept(state, item, t, siteId, lives)) + 1 + taken.Carried.Count > RecordLimit) return "decor-record-full";
            var entry = Catalog[(string)action["item"]];
            if (entry.Kind != "plant") return null;
            // A host number that matches no item gives a null host, and the cap is then computed
            // as if the plant stood on its own.
            var host = IsInt(action["host"], out var hostN) ? Items(state).FirstOrDefault(other => (long?)other["n"] == hostN) : null;

            if (taken.Sizes[0] <= PlantCap(host == null ? null : EntryOf(host), entry, action["species"])) return null;
            return "decor-pot-too-small";
        }

        /// <summary>
        /// Places the moved item and restores its carried items under fresh n's, in record order, keeping plant ages
        /// where the arriving cap allows.
        /// </summary>
        public static JObject MoveHex(JObject state, JObject action, Taken taken, long t, string siteId, uint lives)
        {
            // Placement is delegated to PlaceHex, so the moved item gets the same filtering,
            // support floor and settling as a new one.
            var next = PlaceHex(state, action, t, 0, siteId, lives);
            var decor = (JObject)next["decor"];
            var items = (JArray)decor["items"];
            // PlaceHex has already advanced the counter, so the moved item's number is one below
            // it.
            var itemN = (long)decor["next"] - 1L;
            var entry = Catalog[(string)action["item"]];

            if (entry.Kind == "plant")
            {
                // The host is looked up in the new items list, so a host added or renumbered by
                // PlaceHex is the one whose cap applies.
                var host = IsInt(action["host"], out var hostN) ? items.OfType<JObject>().FirstOrDefault(other => (long?)other["n"] == hostN) : null;
                items.OfType<JObject>().First(other => (long)other["n"] == itemN)["plantedAt"] =
                    MovedPlantedAt(taken.Item, taken.Sizes[0], PlantCap(host == null ? null : EntryOf(host), entry, action["species"]), t);
            }

            var seq = (long)decor["next"];
            for (var j = 0; j < taken.Carried.Count; j++)
            {
                var oldItem = taken.Carried[j];
                var member = EntryOf(oldItem);

                // Only item, palette, spot, yaw, variant and species are copied. Every other field
                // of a carried item falls back to NewItem's defaults, and the host is rewritten to
                // the moved item's new number.
                var renamed = new JObject
                {
                    ["item"] = oldItem["item"].DeepClone(),
                    ["palette"] = oldItem["palette"].DeepClone(),
                    ["host"] = itemN,
                    ["spot"] = oldItem["spot"].DeepClone(),
                    ["yaw"] = oldItem["yaw"].DeepClone(),
                };
                if (oldItem["variant"] != null) renamed["variant"] = oldItem["variant"].DeepClone();
                if (oldItem["species"] != null) renamed["species"] = oldItem["species"].DeepClone();
                var restored = NewItem(renamed, member, seq++, t, soil: 0, support: null, dry: false);
                if (member.Kind == "plant")
                    restored["plantedAt"] = MovedPlantedAt(oldItem, taken.Sizes[j + 1], PlantCap(entry, member, oldItem["species"]), t);
                items.Add(restored);
            }
            // Settle runs once, after all carried items are added, so it sees the whole group
            // together.
            Settle(items);
            decor["next"] = seq;
            return next;
        }

        /// <summary>
        /// The plantedAt a moved plant keeps: its own (0 when absent or null) unless it has grown past its size under
        /// a larger cap, in which case it is backdated to that size.
        /// </summary>
        public static JToken MovedPlantedAt(JObject item, int size, int cap, long t)
        {
            // The original plantedAt is kept when the arriving cap is no larger than the recorded
            // size, or when the plant has not grown past it. Otherwise the age is rewound so the
            // plant stands exactly at that size. For example, with size 2, cap 4 and grown 3, the
            // result is t − StageMs.
            if (cap <= size || PlantGrown(item, t) <= size)
            {
                var at = item["plantedAt"];
                return (at == null || at.Type == JTokenType.Null) ? new JValue(0L) : at.DeepClone();
            }
            return new JValue(t - (size - 1) * StageMs);
        }

        /// <summary>
        /// Predicts a move between hexes: lifts the item, checks the arriving placement against the folded record,
        /// and writes both hexes into cells. Returns the refusal, or null when the move was applied.
        /// </summary>
        public static string PredictMove(JObject world, JObject cells, JObject action, SiteData site, SpeciesCatalog species, SiteData.Cell cell, SiteData.Cell from)
        {
            // One rule time is used for both hexes, while lives are read separately for the source
            // and destination hexes.
            var time = FallenTrees.RuleTime(world);
            var lives = Lives(world, cell.index);
            var state = cells[cell.index] as JObject;

            var (moveRefusal, move) = MoveTaken(cells[from.index] as JObject, action, time, site?.siteId, Lives(world, from.index));
            if (moveRefusal != null) return moveRefusal;

            var native = from.index == cell.index;
            JObject folded;
            if (native)
            {
                folded = move.Left;
                // A null Left means that lifting emptied the source record. Within one hex the
                // placement still needs a record, so a copy of the hex without "decor" is used
                // instead.
                if (folded == null)
                {
                    folded = (JObject)state.DeepClone();
                    folded.Remove("decor");
                }
            }
            else folded = state;

            // Paving and site checks read the source hex from this plan instead of from the world,
            // so they already see the item as lifted.
            var plan = new Dictionary<string, JObject>(StringComparer.Ordinal) { [from.index] = native ? folded : move.Left };
            // Refusals are checked in a fixed order (placement, then record and pot, then site),
            // and the first one found is returned.
            var refusal = PlaceRefusal(folded, PavedCell(world, site, cell, plan), action, time, site?.siteId, lives, site?.DecorTopsTable, site, null, species, long.MaxValue)
                ?? MoveRefusal(folded, action, move, time, site?.siteId, lives) ?? SiteRefusal(world, site, cell, action, time, plan);
            if (refusal != null) return refusal;

            var next = MoveHex(folded, action, move, time, site?.siteId, lives);
            if (Tutorial.Of(site, world)?.Holds(cell.index) == true)
            {
                // In a tutorial-held hex, HoldFrom receives the counter from before placement, so
                // the numbers it starts from are the ones this move assigned.
                next = HoldFrom(next, IsInt(folded?["decor"]?["next"], out var n) ? n : 1L);
            }
            if (!native)
            {
                // Within one hex the final write below replaces the source too, so the source is
                // only written separately when the hexes differ.
                if (move.Left == null) cells.Remove(from.index); else cells[from.index] = move.Left;
            }
            cells[cell.index] = next;
            return null;
        }

        /// <summary>A hex with no residents and none of the recorded keys left can be removed.</summary>
        public static bool RemovableEmpty(JObject state)
        {
            // A null state is never removable. Any one of the listed keys, a fertilized flag of
            // true, or any resident keeps the hex.
            return state != null && SiteRules.Residents(state).Count == 0 && (bool?)state["fertilized"] != true
                && state["wildCover"] == null && state["soilBank"] == null && state["soil"] == null && state["deadTrees"] == null
                && state["decor"] == null && state["weeded"] == null && state["mulchUntil"] == null && state["water"] == null
                && state["standsAlone"] == null && state["aloneMissFrom"] == null && state["drip"] == null && state["salt"] == null;
        }

        /// <summary>Sine of a whole-degree yaw in [0, 360), scaled by 10^8, from the first-quadrant table.</summary>
        private static long YawSine(int yaw)
        {
            // The table covers only 0 to 90 degrees, and each quadrant is mirrored or negated into
            // it. For example, 120 reads entry 60, 200 reads minus entry 20, and 300 reads minus
            // entry 60.
            if (yaw <= 90) return YawSines[yaw];
            if (yaw <= 180) return YawSines[180 - yaw];
            if (yaw <= 270) return -YawSines[yaw - 180];
            return -YawSines[360 - yaw];
        }

        /// <summary>The rotated rectangle a paved item covers, with the given half extents, as an exclusion piece.</summary>
        public static SiteData.ExclusionPiece PavedPiece(JObject item, int[] half, double offsetX, double offsetZ)
        {
            var yaw = (int)item["yaw"];
            long sine = YawSine(yaw);
            // Cosine is the sine of yaw + 90 wrapped into [0, 360). Yaw 300 reads entry 30 at 30
            // degrees.
            long cosine = YawSine((yaw + 90) % 360);
            var x = (long)item["x"];
            var z = (long)item["z"];

            // Dividing by 1e9 turns x·10^7 into x / 100. With the trig values scaled by 10^8, the
            // rotated half extents are divided by 10. So a half extent of 10 moves the corner as
            // far as an x of 100.
            double[] Corner(long u, long v) => new[]
            {
                offsetX + (x * 10000000L + u * cosine + v * sine) / 1e9,
                offsetZ + (z * 10000000L + u * sine - v * cosine) / 1e9,
            };

            return new SiteData.ExclusionPiece
            {
                points = new List<double[]> { Corner(half[0], half[1]), Corner(half[0], -half[1]), Corner(-half[0], -half[1]), Corner(-half[0], half[1]) },
                boundary = new List<bool> { true, true, true, true },
            };
        }

        /// <summary>The cell with the paved pieces of itself and its neighbors added to its exclusions.</summary>
        public static SiteData.Cell PavedCell(JToken world, SiteData site, SiteData.Cell cell, IReadOnlyDictionary<string, JObject> planned = null)
        {
            // This first pass only checks whether any paving exists, so unpaved areas return the
            // original cell without building any pieces.
            var paved = PavedItemsAt(world, cell.index, planned).Count > 0;
            if (!paved && cell.neighbors != null)
            {
                foreach (var neighbor in cell.neighbors)
                {
                    if (PavedItemsAt(world, neighbor, planned).Count > 0)
                    {
                        paved = true;
                        break;
                    }
                }
            }
            if (!paved) return cell;

            var scan = new PavedScan { world = world, planned = planned, cell = cell };
            AddPavedPieces(cell.index, cell, ref scan);
            if (cell.neighbors != null)
            {
                // Neighbors are visited in ordinal order, so the piece list and anything derived
                // from it are the same on every run.
                foreach (var neighbor in cell.neighbors.OrderBy(id => id, StringComparer.Ordinal))
                {
                    if (site.CellsByIndex.TryGetValue(neighbor, out var at))
                        AddPavedPieces(neighbor, at, ref scan);
                }
            }
            var pieces = scan.pieces;
            if (pieces == null) return cell;
            // Existing exclusions keep their place at the front of the list, and the paved pieces
            // follow them.
            if (cell.exclusions != null) pieces.InsertRange(0, cell.exclusions);
            return cell.WithExclusions(pieces);
        }

        private static IReadOnlyList<JObject> PavedItemsAt(JToken world, string id, IReadOnlyDictionary<string, JObject> planned)
        {
            // A planned hex overrides the world, so a pending move is seen before it is written.
            // World entries cache their paved items per entry object.
            if (planned != null && planned.TryGetValue(id, out var hex)) return PavedItems(hex);
            var entry = WorldCells.EntryOf(world, id);
            if (entry != null) return pavedByEntry.GetValue(entry, e => PavedItems(e.Leaf.Leaf));
            return PavedItems(WorldCells.Hex(world, id));
        }

        /// <summary>
        /// Translates every solid and cut prism's outline by (dx, dz) and keeps their height
        /// ranges. The kind is copied, and the wall is shifted through its own method.
        /// </summary>
        private static Body Shifted(Body body, long dx, long dz) => new(
            body.Solid?.Select(p => new Prism(p.Poly.Select(pt => new[] { pt[0] + dx, pt[1] + dz }).ToArray(), p.Low, p.High)).ToArray(),
            body.Kind,
            body.Cut?.Select(p => new Prism(p.Poly.Select(pt => new[] { pt[0] + dx, pt[1] + dz }).ToArray(), p.Low, p.High)).ToArray(),
            body.Wall?.Shifted(dx, dz));

        /// <summary>True when the box lies farther than margin from every shifted prism's bounding box.</summary>
        private static bool BoxBeyond(long[] box, Prism[] solid, long dx, long dz, long margin)
        {
            // The box is read as [minX, minZ, maxX, maxZ]. For a prism spanning x 0 to 100 with dx
            // 1000 and margin 50, the box is beyond it when its maxX is below 950 or its minX is
            // above 1150. An empty solid list always counts as beyond.
            return solid.All(p =>
            {
                long minX = long.MaxValue, minZ = long.MaxValue, maxX = long.MinValue, maxZ = long.MinValue;
                foreach (var pt in p.Poly)
                {
                    minX = Math.Min(minX, pt[0]);
                    minZ = Math.Min(minZ, pt[1]);
                    maxX = Math.Max(maxX, pt[0]);
                    maxZ = Math.Max(maxZ, pt[1]);
                }
                return box[2] < minX + dx - margin || maxX + dx + margin < box[0] || box[3] < minZ + dz - margin || maxZ + dz + margin < box[1];
            });
        }

        /// <summary>
        /// The hexes whose walls lie within WallNearMm of a band: the hexes the wall's samples pass through, two rings
        /// of their neighbors, then those not cleared by box alone, in ordinal order.
        /// </summary>
        private static List<string> WallNear(Dictionary<string, DecorWall.Hex> table, DecorWall.Hex own, long[][] points, long heightCm, Body band)
        {
            var found = new HashSet<string>(StringComparer.Ordinal) { own.Index };
            foreach (var beacons in DecorWall.Samples(points, heightCm))
            {
                var at = own;
                foreach (var beacon in beacons)
                {
                    // Each step starts from the hex found by the previous one, so a chain follows
                    // the wall across hexes. A chain is cut short as soon as a sample falls
                    // outside the table.
                    at = DecorWall.Holding(table, at, own.X + beacon[0], own.Z + beacon[1]);
                    if (at == null) break;
                    found.Add(at.Index);
                }
            }

            // The neighbor rings grow from a snapshot of the set, so each pass adds exactly one
            // ring and only includes hexes present in the table.
            for (var ring = 0; ring < 2; ring++)
                foreach (var index in found.ToList())
                    foreach (var neighbor in table[index].Around)
                        if (table.ContainsKey(neighbor)) found.Add(neighbor);
            return found.OrderBy(id => id, StringComparer.Ordinal).Where(index => !BoxBeyond(table[index].Box, band.Solid, own.X, own.Z, WallNearMm)).ToList();
        }

        /// <summary>The walls recorded on a hex, each with its band and the hexes near it.</summary>
        private static RecordWall[] WallsOf(Dictionary<string, DecorWall.Hex> table, string index, JToken state)
        {
            // A state that is not an object, or a hex missing from the table, has no walls.
            if (!(state is JObject) || !table.TryGetValue(index, out var own)) return Array.Empty<RecordWall>();
            var walls = new List<RecordWall>();
            foreach (var item in Items(state))
            {
                // Only ground-placed items with a valid path count as walls; hosted or
                // tree-mounted items with a path are skipped.
                if (item["path"] != null && item["x"] != null && DecorWall.ValidPathForm(item["path"]))
                {
                    var x = (long)item["x"];
                    var z = (long)item["z"];
                    var heightCm = DecorWall.Height(item);
                    var band = WallBody(x, z, item["path"], heightCm);
                    walls.Add(new RecordWall
                    {
                        Item = item,
                        Band = band,
                        Near = new HashSet<string>(WallNear(table, own, DecorWall.Points(x, z, item["path"]), heightCm, band), StringComparer.Ordinal),
                    });
                }
            }
            return walls.ToArray();
        }

        /// <summary>The wall hexes bucketed into squares wide enough to cover the widest hex's reach, cached per table.</summary>
        private static WallSquareTable WallSquares(Dictionary<string, DecorWall.Hex> table)
        {
            // The squares are built once for each table object and reused afterwards.
            return squaresByTable.GetValue(table, t =>
            {
                long widest = 0;
                foreach (var own in t.Values) widest = Math.Max(widest, Math.Max(own.Box[2] - own.Box[0], own.Box[3] - own.Box[1]));
                var reach = StageMs + 4 * widest;
                var squares = new Dictionary<(long, long), List<string>>();
                foreach (var own in t.Values)
                {
                    // FloorDiv keeps negative coordinates in the right square. With a reach of
                    // 1000, X = −1 falls in square −1 rather than square 0.
                    var key = (FloorDiv(own.X, reach), FloorDiv(own.Z, reach));
                    if (!squares.TryGetValue(key, out var list)) squares[key] = list = new();
                    list.Add(own.Index);
                }
                return new WallSquareTable { Reach = reach, Squares = squares };
            });
        }
    }
}
