/*
 * Holds the shared decoration rules: catalog entry shapes, a height table read from JSON, and the
 * checks that refuse or apply decor moves on a hex cell. Predict is the entry point. It reads the
 * hex's JSON node, dispatches on the action type to remove, collect, edit or place, and on success
 * writes the new hex into the cells object and changes the item stock in the world. A placement is
 * checked for a camera clash, then by PlaceRefusal, then by SiteRefusal. SiteRefusal compares the
 * new body or wall against wall bodies in nearby hexes, and planned records stand in for stored
 * ones when given. ConditionalWeakTables cache derived data per world-cell entry or hex table, so
 * each cached value lives only as long as its key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    public static partial class Decor
    {
        public sealed class Entry
        {
            public string Id, Kind, Attach;
            public int FootprintCm, Palettes;
            public int[] PaletteWeights;
            public bool Retired;
            public int[] PavedCm;
            public string Light;
            public int FootCm, SoilCm, DeepestCm, HighestCm;
            public int[] Holds, Hosts;
            public int[][] OutlineCm;
            public bool Lifts;
            public int? HeightCm, ClearCm;
            public int[][][] LegsCm;
            public Joining Connects;
            internal Prism[] Solid, CutSolid;
            internal long? Reach;
            public int BloomMonths, LifeYears, BloomSeason;
            public IReadOnlyDictionary<string, int> StageCaps;
            public int? SoilStageCap;
            /// <summary>
            /// Kind alone decides flower or plant; OnTree also needs Attach to be "tree", so a
            /// tree-attached entry of any other kind is not OnTree.
            /// </summary>
            public bool IsFlower => Kind == "flower";
            public bool IsPlant => Kind == "plant";
            public bool OnTree => Kind == "flower" && Attach == "tree";
        }
        public sealed class Joining
        {
            public string Kind;
            public int[][] OutlineCm;
            public int[][][] LegsCm;
        }

        public readonly struct Life
        {
            public readonly long WiltAt, FadeAt, GoneAt, BloomFrom, YearAt, SeasonMs;
            public Life(long wiltAt, long fadeAt, long goneAt, long bloomFrom, long yearAt, long seasonMs)
            { WiltAt = wiltAt; FadeAt = fadeAt; GoneAt = goneAt; BloomFrom = bloomFrom; YearAt = yearAt; SeasonMs = seasonMs; }
        }

        /// <summary>
        /// A polygon Poly paired with a Low..High range, all in long coordinates.
        /// </summary>
        internal readonly struct Prism
        {
            public readonly long[][] Poly;
            public readonly long Low, High;
            public Prism(long[][] poly, long low, long high) { Poly = poly; Low = low; High = high; }
        }
        internal readonly struct Body
        {
            public readonly Prism[] Solid, Cut;
            public readonly string Kind;
            public readonly DecorWall.Line Wall;
            public Body(Prism[] solid, string kind, Prism[] cut, DecorWall.Line wall = null)
            { Solid = solid; Kind = kind; Cut = cut; Wall = wall; }
        }

        // Heights of decoration tops, bucketed into square cells of TopCellCm.
        public sealed class Tops
        {
            private static readonly List<long> None = new List<long>();
            private readonly Dictionary<long, List<long>> cells = new Dictionary<long, List<long>>();

            public long HighestCm { get; private set; } = long.MinValue;
            public int CellCount => cells.Count;

            /// <summary>
            /// Offsetting by 1048576 makes any index in the open range -1048576..1048576
            /// non-negative and below 2097152, so scaling iz by 2097152 gives each (ix, iz) pair
            /// its own key. For example, ix = -1 and iz = 0 gives 1048576 * 2097152 + 1048575. Read
            /// rejects indices outside this range.
            /// </summary>
            private static long Key(long ix, long iz)
            {
                return (iz + 1048576L) * 2097152L + (ix + 1048576L);
            }
            /// <summary>
            /// C# division truncates toward zero, and this rounds toward negative infinity instead.
            /// For a = -5 and b = 2, the quotient is -2 and the remainder -1, so the result is -3.
            /// Exact or non-negative cases keep the quotient.
            /// </summary>
            private static long FloorDiv(long a, long b)
            {
                var quotient = a / b;
                return a % b == 0 || a >= 0 ? quotient : quotient - 1;
            }

            /// <summary>
            /// A null token or JSON null yields null rather than an empty table. cellCm must equal
            /// TopCellCm and runs must be an array, or a FormatException is thrown. Each run is
            /// [iz, ix, length, height] and covers length consecutive x cells in row iz.
            /// </summary>
            public static Tops Read(JToken source)
            {
                if (source == null || source.Type == JTokenType.Null) return null;
                if ((long?)source["cellCm"] != TopCellCm || !(source["runs"] is JArray runs))
                    throw new FormatException("Invalid decorTops: cellCm or runs.");
                var tops = new Tops();
                foreach (var run in runs)
                {
                    // HighestCm is raised before the run is validated. If the run then fails, the
                    // exception aborts the whole read, so no partly built table is returned.
                    if (run is JArray first && first.Count == 4 && IsInt(first[3], out var high) &&
                        high > tops.HighestCm)
                        tops.HighestCm = high;
                    // The ix bound counts the length, so the last covered cell ix + length - 1
                    // stays inside Key's range. For example, ix = 1048570 with length 6 is
                    // refused.
                    if (!(run is JArray row) || row.Count != 4 || !IsInt(row[0], out var iz) ||
                        !IsInt(row[1], out var ix) || !IsInt(row[2], out var length) ||
                        !IsInt(row[3], out var height) || length < 1 ||
                        Math.Abs(iz) >= 1048576L || Math.Abs(ix) + length >= 1048576L)
                        throw new FormatException("Invalid decorTops: a run.");
                    for (long m = 0; m < length; m++)
                    {
                        var key = Key(ix + m, iz);
                        // Runs may overlap, so a cell's list gathers one height per covering run,
                        // in run order.
                        if (!tops.cells.TryGetValue(key, out var list))
                            tops.cells[key] = list = new List<long>(1);
                        list.Add(height);
                    }
                }
                return tops;
            }

            /// <summary>
            /// Positions are floored into cells, so x = -1 falls in cell -1, not 0. A cell with no
            /// runs returns the shared empty list.
            /// </summary>
            public IReadOnlyList<long> At(long x, long z)
            {
                return cells.TryGetValue(Key(FloorDiv(x, TopCellCm), FloorDiv(z, TopCellCm)), out var list)
                    ? list
                    : None;
            }
        }

        public sealed class Taken
        {
            public JObject Item;
            public List<JObject> Carried;
            public int[] Sizes;
            public JObject Left;
        }

        private sealed class RecordWall
        {
            public JObject Item;
            public Body Band;
            public HashSet<string> Near;
        }
        private sealed class RecordWalls
        {
            public SiteData Site;
            public RecordWall[] Walls;
        }
        private sealed class WallSquareTable
        {
            public long Reach;
            public Dictionary<(long, long), List<string>> Squares;
        }

        public static readonly string[] CameraKeys = { "pitch", "fov", "hour" };
        private static readonly string[] FineKeys = { "yawFine", "upFine", "spin" };

        private static readonly ConditionalWeakTable<Net.WorldCells.Entry, object>
            camerasByEntry = new ConditionalWeakTable<Net.WorldCells.Entry, object>();
        private static readonly object NoCamera = new object();
        private static readonly object SomeCamera = new object();

        private static readonly HashSet<string> Unhealthy =
            new HashSet<string>(StringComparer.Ordinal)
            { "wilting", "fading", "gone", "fallen" };

        private static readonly Prism[] NoPrisms = new Prism[0];

        /// <summary>
        /// SownReach is initialised after SownSolid because static field initialisers run in
        /// textual order; swapping the two would pass a null array to ReachOf.
        /// </summary>
        private static readonly Prism[] SownSolid =
            new[] { new Prism(Octagon(SownCm), 0, AllHeightsCm) };
        private static readonly long SownReach = ReachOf(SownSolid);

        private static readonly long[] YawSines =
        {
            0, 174524, 348995, 523360, 697565, 871557, 1045285, 1218693, 1391731, 1564345,
            1736482, 1908090, 2079117, 2249511, 2419219, 2588190, 2756374, 2923717, 3090170, 3255682,
            3420201, 3583679, 3746066, 3907311, 4067366, 4226183, 4383711, 4539905, 4694716, 4848096,
            5000000, 5150381, 5299193, 5446390, 5591929, 5735764, 5877853, 6018150, 6156615, 6293204,
            6427876, 6560590, 6691306, 6819984, 6946584, 7071068, 7193398, 7313537, 7431448, 7547096,
            7660444, 7771460, 7880108, 7986355, 8090170, 8191520, 8290376, 8386706, 8480481, 8571673,
            8660254, 8746197, 8829476, 8910065, 8987940, 9063078, 9135455, 9205049, 9271839, 9335804,
            9396926, 9455186, 9510565, 9563048, 9612617, 9659258, 9702957, 9743701, 9781476, 9816272,
            9848078, 9876883, 9902681, 9925462, 9945219, 9961947, 9975641, 9986295, 9993908, 9998477,
            10000000
        };

        private static readonly ConditionalWeakTable<Net.WorldCells.Entry, JObject[]>
            pavedByEntry = new ConditionalWeakTable<Net.WorldCells.Entry, JObject[]>();
        private static readonly ConditionalWeakTable<Net.WorldCells.Entry, RecordWalls>
            wallsByRecord = new ConditionalWeakTable<Net.WorldCells.Entry, RecordWalls>();
        private static readonly ConditionalWeakTable<Dictionary<string, DecorWall.Hex>, WallSquareTable>
            squaresByTable = new ConditionalWeakTable<Dictionary<string, DecorWall.Hex>, WallSquareTable>();

        /// <summary>
        /// Returns a refusal code or null. Null also comes back when there is nothing to compare:
        /// no site, no x, an item on a floor or on another item, or a cell missing from the
        /// outlines.
        /// </summary>
        public static string SiteRefusal(
            JToken world, SiteData site, SiteData.Cell cell, JObject action, long t,
            IReadOnlyDictionary<string, JObject> planned = null)
        {
            if (site == null || action["x"] == null || action["floor"] != null ||
                action["on"] != null) return null;
            var hexes = DecorWall.Outlines(site);
            if (!hexes.TryGetValue(cell.index, out var own)) return null;
            if (action["path"] == null)
            {
                // Without a path, the item is a single body. Tree, stump or host attachments and
                // unknown or non-string item ids are not checked here.
                if (action["tree"] != null || action["stump"] != null || action["host"] != null ||
                    action["item"]?.Type != JTokenType.String ||
                    !Catalog.TryGetValue((string)action["item"], out var entry)) return null;
                var walls = WallsNear(world, site,
                    new[] { own.Index }, own.Index, planned);
                if (walls.Count == 0) return null;
                var body = BodyOf(entry, 0,
                    (long)action["x"], (long)action["z"], (int)(long)action["yaw"]);
                foreach (var (index, record, other) in walls)
                {
                    var hex = hexes[index];
                    // The other wall's body is moved from its hex's frame into the own hex's frame
                    // by the difference of hex centres before the overlap test.
                    if (BodiesMeet(body, Shifted(other,
                        hex.X - own.X, hex.Z - own.Z)))
                        return "decor-spot-taken";
                }
                return null;
            }

            var height = DecorWall.Height(action);
            var points = DecorWall.Points((long)action["x"], (long)action["z"], action["path"]);
            var paved = new Dictionary<string, SiteData.Cell>(StringComparer.Ordinal);
            // Each sample's points are located by walking from the hex that held the previous
            // point, so a long wall can cross hexes. The refusals are checked in order for each
            // point: outside any hex, then unplantable, then inside a paved exclusion.
            foreach (var sample in DecorWall.Samples(points, height))
            {
                var hex = own;
                foreach (var at in sample)
                {
                    var x = own.X + at[0];
                    var z = own.Z + at[1];
                    hex = DecorWall.Holding(hexes, hex, x, z);
                    if (hex == null) return "decor-outside-hex";
                    if (!hex.Cell.plantable) return "decor-not-plantable";
                    // PavedCell is computed once per hex index and reused by later points in the
                    // same hex.
                    if (!paved.TryGetValue(hex.Index, out var ground))
                        paved[hex.Index] = ground = PavedCell(world, site, hex.Cell, planned);
                    // Offsets from the hex centre are divided by 1000 before the exclusion test.
                    if (CrownSpace.InsideExclusion(ground, (x - hex.X) / 1000d, (z - hex.Z) / 1000d, false))
                        return "road";
                }
            }
            var wall = WallBody((long)action["x"], (long)action["z"], action["path"], height);
            var near = WallNear(hexes, own, points, height, wall);
            foreach (var index in near)
            {
                var hex = hexes[index];
                // A planned record for the hex replaces the stored one, so checks see moves not
                // yet written.
                JToken record = planned != null && planned.TryGetValue(index, out var plannedRecord)
                    ? plannedRecord
                    : Net.WorldCells.Hex(world, index);
                // Here the new wall is moved into the neighbour's frame, the opposite direction of
                // the shift in the single-item branch.
                if (!ReferenceEquals(hex, own) && record != null &&
                    SpotTaken(record, Shifted(wall, own.X - hex.X, own.Z - hex.Z), t, site.siteId,
                        Lives(world, index), site, null, null, null))
                    return "decor-spot-taken";
            }
            // After items in nearby hexes, the wall is tested against existing wall bodies in
            // every hex it reaches.
            foreach (var (index, record, other) in WallsNear(world, site, near, own.Index, planned))
            {
                var hex = hexes[index];
                if (BodiesMeet(wall, Shifted(other,
                    hex.X - own.X, hex.Z - own.Z)))
                    return "decor-spot-taken";
            }
            return null;
        }
        /// <summary>
        /// Returns a refusal code, or null after changing cells and, where stock changes, the
        /// world. The same rule time t and lives value feed every check and edit.
        /// </summary>
        public static string Predict(
            JObject world, JObject cells, JObject action, SiteData site,
            SpeciesCatalog species, SiteData.Cell cell, long? seeds = null)
        {
            if (cell == null) return "outside-play-area";
            if (cell.pasture != null) return "neighbor-pasture";

            // One reading of the hex the move edits.
            var node = cells[cell.index] as JObject;
            var t = FallenTrees.RuleTime(world);
            var lives = Lives(world, cell.index);
            if ((string)action["type"] == "decor.remove")
            {
                // The number must be an integer, and a matching item must exist that has not faded
                // at t.
                if (!IsInt(action["n"], out var number)) return "decor-invalid";
                if (!Items(node).Any((item) => (long)item["n"] == number && !Faded(item, t, lives)))
                    return "decor-missing";
                // Returns is computed from the old node before RemoveHex builds the replacement. A
                // null result deletes the hex entry, and each returned item adds one to stock.
                var back = Returns(node, number, t, site?.siteId, lives);
                var next = RemoveHex(node, number, t, site?.siteId, lives);
                if (next == null) cells.Remove(cell.index);
                else cells[cell.index] = next;
                foreach (var item in back) AddStock(world, item, 1);
                return null;
            }
            if ((string)action["type"] == "decor.collect")
            {
                // The soil level is passed as a function, so it is only computed if Collect asks
                // for it.
                var (failure, returned) = Collect(
                    node, cell.index, action["n"], t, () =>
                        SoilValue.Level(world, site, species, cell.index, t),
                    site?.siteId, lives);
                if (failure != null) return failure;
                var number = (long)action["n"];
                // The item id is read from the old node, since the replacement written next may no
                // longer hold that item.
                var item = (string)Items(node).First((other) =>
                    (long)other["n"] == number)["item"];
                cells[cell.index] = CollectHex(node, number, t, site?.siteId, lives);
                AddStock(world, item, returned);
                return null;
            }
            if ((string)action["type"] == "decor.edit")
            {
                var failure = EditRefusal(
                    node, PavedCell(world, site, cell, null), action, t,
                    site?.siteId, lives, site?.DecorTopsTable, site);
                if (failure != null) return failure;
                cells[cell.index] = EditHex(node, action, t, site?.siteId, lives);
                return null;
            }

            var itemId = action["item"]?.Type == JTokenType.String ? (string)action["item"] : null;
            var cameraFailure = CameraRefusal(world, itemId, t, site?.siteId);
            if (cameraFailure != null) return cameraFailure;
            // SiteRefusal runs only when PlaceRefusal returns null, and Catalog[itemId] is read
            // only after both checks pass.
            var failure1 = PlaceRefusal(node, PavedCell(world, site, cell, null), action, t,
                site?.siteId, lives, site?.DecorTopsTable, site, Stock(world, itemId), species, seeds)
                ?? SiteRefusal(world, site, cell, action, t);
            if (failure1 != null) return failure1;
            var entry = Catalog[itemId];
            // Soil is read only for free-standing flowers not on a tree. All other items use 0.
            var soil = entry.IsFlower && !entry.OnTree && action["x"] != null
                ? SoilValue.Level(world, site, species, cell.index, t)
                : 0;
            // Short-circuiting means Water.Speed is called only for a ground flower that stands on
            // the ground with soil level 3 or more. The flower is held down only if that speed is
            // exactly 0.
            var heldDown = entry.IsFlower && entry.Attach == "ground" &&
                action["x"] != null && action["floor"] == null && action["on"] == null &&
                soil >= 3 &&
                Water.Speed(world, site, species, cell, entry, (long)action["x"],
                    (long)action["z"], t, null) == 0;
            var placed = PlaceHex(node, action, t, soil, site?.siteId, lives, heldDown);
            // When the tutorial holds this cell, a new flower goes through HoldNewest before the
            // hex is stored.
            cells[cell.index] = entry.IsFlower && (Tutorial.Of(site, world)?.Holds(cell.index) ?? false)
                ? HoldNewest(placed)
                : placed;
            // Only flowers use up stock when placed.
            if (entry.IsFlower) AddStock(world, itemId, -1);
            return null;
        }

        // Whether the state's decor items include a timelapse camera.
        internal static bool HasCamera(JToken state)
        {
            return state?["decor"]?["items"] is JArray items &&
                items.Any((item) => (string)item["item"] == CameraItem);
        }

        // Whether segment m of the line points the same way as segment own.
        internal static bool SameWay(DecorWall.Line line, int m, int own)
        {
            var a = line.Points[m];
            var b = line.Points[m + 1];
            var c = line.Points[own];
            var d = line.Points[own + 1];
            // A dot product of the two segment directions, with each component divided by 10
            // first. Integer division truncates, so components under 10 count as 0. For (100, 0)
            // against (50, 50), the result is 10 * 5 + 0 * 5 = 50 > 0, so they point the same way.
            // A right angle gives 0, which counts as not the same way.
            return (b[0] - a[0]) / 10 * ((d[0] - c[0]) / 10) +
                (b[1] - a[1]) / 10 * ((d[1] - c[1]) / 10) > 0;
        }

        // Whether some piece reaches segment own through segments that are neither
        // steep against it nor turned away from it.
        internal static bool RunsStraight(DecorWall.Line line, int[] pieces, int own)
        {
            // For each piece k, every segment from min(k, own) to max(k, own) except own must
            // pass. For k = 2 and own = 5, segments 2, 3 and 4 are tested. If k equals own,
            // nothing is tested and the result is true, while an empty pieces array gives false.
            return pieces.Any((k) =>
            {
                for (var s = Math.Min(k, own); s <= Math.Max(k, own); s++)
                {
                    if (s == own) continue;
                    if (DecorWall.Steep(line, s, line, own) || !SameWay(line, s, own))
                        return false;
                }
                return true;
            });
        }

        private struct PavedScan
        {
            public JToken world;
            public IReadOnlyDictionary<string, JObject> planned;
            public List<SiteData.ExclusionPiece> pieces;
            public SiteData.Cell cell;
        }
        /// <summary>
        /// Each paved item in hex index becomes an exclusion piece, offset by the owner cell's
        /// position relative to scan.cell. The list is created on first use and stays null when no
        /// hex has paved items. Passing the struct by ref keeps that list across calls.
        /// </summary>
        private static void AddPavedPieces(string index, SiteData.Cell owner, ref PavedScan scan)
        {
            foreach (JObject item in PavedItemsAt(scan.world, index, scan.planned))
                (scan.pieces ??= new List<SiteData.ExclusionPiece>()).Add(PavedPiece(
                    item,
                    Catalog[(string)item["item"]].PavedCm,
                    owner.ExactX - scan.cell.ExactX,
                    owner.ExactZ - scan.cell.ExactZ));
        }

        // Ground-standing items of the state whose catalog entry paves the ground.
        internal static JObject[] PavedItems(JToken state)
        {
            var items = state?["decor"]?["items"] as JArray;
            if (items == null) return Array.Empty<JObject>();
            // Entries that are not objects are skipped, and a state with no items array gives an
            // empty array. An item counts only if it stands on the ground (has x, no tree, floor
            // or on) and its catalog entry has PavedCm.
            return items.OfType<JObject>().Where((item) =>
                item["x"] != null && item["tree"] == null &&
                item["floor"] == null && item["on"] == null &&
                (string)item["item"] is string id &&
                Catalog.TryGetValue(id, out var paved) && paved.PavedCm != null).ToArray();
        }
    }
}
