/*
 * Reads one site's props, roadside items and hedges from its document under the streaming files
 * and checks each entry's type against a fixed list. Build turns them into tiled meshes: every
 * piece lands in the 40 m tile of its position, and each tile gets a near and a far mesh under a
 * cross-fading LODGroup. Props whose model is in the model library are stood on the ground as that
 * model instead, using ModelPose. SetProject must run before LoadProps or Build for a site's
 * parked car to be swapped in. The static Gates is replaced on every Build, so leaves added by one
 * build never mix with another's. Clearings and WalkIns turn the same records into no-standing
 * polygons and walk-in floors, walls and roofs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Torlavex.World.Buildings;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.World
{
    /// <summary>
    /// The hand-placed ground props, roadside props and hedges of one site, read from the site document,
    /// and the run-time meshes they bake to.
    /// </summary>
    public static class SiteProps
    {
        /// <summary>The size of a bake tile, in metres.</summary>
        public const float TileMeters = 40f;

        /// <summary>One parked car and the state this load wants it in.</summary>
        public sealed class Parking
        {
            /// <summary>
            /// Home is the car exactly as the document places it; Away is the copy standing by the
            /// truck, which LoadProps puts in Home's place in the list.
            /// </summary>
            public SiteProp Home; public SiteProp Away;
        }

        /// <summary>The hinged gates of <see cref="SwingingGatesSite"/>, opened and closed together.</summary>
        public sealed class SwingingGates
        {
            /// <summary>
            /// Full swing in degrees at Amount 1, turned about the pivot's local up axis; Amount
            /// 0.5 gives 50 degrees.
            /// </summary>
            public const float OpenDegrees = 100f;
            /// <summary>
            /// WalkOpen is true from this amount up, so 0.5 itself already counts as open.
            /// </summary>
            public const float WalkOpenAmount = 0.5f;

            /// <summary>
            /// Each leaf's hinge transform and the sign that picks which way it turns; a sign of -1
            /// turns the leaf the other way by the same angle.
            /// </summary>
            private readonly List<(Transform Pivot, float Sign)> leaves = new List<(Transform, float)>();

            public int LeafCount => leaves.Count;
            /// <summary>
            /// Starts at 0, which matches a freshly built pivot, since Build leaves pivot rotations
            /// at zero.
            /// </summary>
            public float Amount { get; private set; }
            public bool WalkOpen => Amount >= WalkOpenAmount;
            /// <summary>
            /// Raised only when WalkOpen actually flips, with its new value, never on every change
            /// of Amount.
            /// </summary>
            public event Action<bool> WalkOpenChanged;

            /// <summary>
            /// Filled by Build, one entry for each gate leaf it creates.
            /// </summary>
            internal void Add(Transform pivot, float sign) => leaves.Add((pivot, sign));

            /// <summary>Swings every leaf to <paramref name="amount"/>, 0 (closed) to 1 (open).</summary>
            public void SetOpen(float amount)
            {
                // NaN would pass through Clamp01 and fail the equality test below, so it is
                // rejected before either runs.
                if (float.IsNaN(amount))
                    throw new ArgumentException(
                        "SiteProps.Gates.SetOpen: the amount is NaN; give 0 (closed) to 1 (open).", nameof(amount));
                amount = Mathf.Clamp01(amount);
                // An unchanged amount rotates nothing and raises nothing, so calling this every
                // frame with the same value costs little.
                if (amount == Amount) return;
                var wasWalkOpen = WalkOpen;
                Amount = amount;
                // Pivots destroyed since the build compare equal to null in Unity and are skipped.
                // The other leaves still turn.
                foreach (var (pivot, sign) in leaves)
                    if (pivot != null)
                        pivot.localRotation = Quaternion.Euler(0f, sign * OpenDegrees * amount, 0f);
                // Example: moving from 0.4 to 0.6 crosses 0.5, so handlers get true; going from
                // 0.6 back to 0.55 raises nothing.
                if (WalkOpen != wasWalkOpen) WalkOpenChanged?.Invoke(WalkOpen);
            }
        }

        /// <summary>
        /// The only types LoadRoadside accepts; any other type throws, naming the file and the prop
        /// id.
        /// </summary>
        public static readonly string[] RoadsideTypes =
            { "warning-sign", "prohibition-sign", "marker-post", "hose", "root-plate" };

        /// <summary>The active site's parking pair, or null.</summary>
        public static Parking ParkingOf(string siteId) =>
            project.Item2 != null && project.Item1 == siteId ? project.Item2 : null;
        /// <summary>
        /// Site id paired with that site's parking, or default when SetProject found none;
        /// ParkingOf matches on the id, so another site's load gets null.
        /// </summary>
        private static (string, Parking) project;

        /// <summary>The id of the tutorial's car, which <see cref="SetProject"/> parks beside the truck.</summary>
        public const string SolderaCarId = "PF-subaru";

        /// <summary>The site whose gates swing (<see cref="Gates"/>). Other sites bake
        /// no hinged gate.</summary>
        public const string SwingingGatesSite = "backyard";
        /// <summary>
        /// Build swaps in a new instance each time. A handler attached to WalkOpenChanged before a
        /// build stays on the earlier instance.
        /// </summary>
        public static SwingingGates Gates { get; private set; } = new SwingingGates();

        /// <summary>
        /// The parking is cleared first, so a site without a matching tutorial, a null site or a
        /// missing car leaves no parking from an earlier call. The tutorial must name a truck cell
        /// index found in CellsByIndex. When the cell exists but the document has no prop with the
        /// car id, an error is logged and nothing is parked. Props are read with project false so
        /// the car is looked up in its document place, not a copy already moved.
        /// </summary>
        public static void SetProject(SiteData site)
        {
            project = default;
            if (site?.tutorial is { id: "soldera", truck: { } truck } &&
                site.CellsByIndex.TryGetValue(truck, out var cell) &&
                // The props are re-read here, without the parking applied.
                LoadProps(site.siteId, project: false).Find(p => p.Id == SolderaCarId) is { } home)
                project = (site.siteId, new Parking { Away = ParkedByTheTruck(site, site.tutorial, cell, home), Home = home });
            else if (site?.tutorial is { id: "soldera", truck: { } t } && site.CellsByIndex.ContainsKey(t))
                Debug.LogError("Props: Soldera parks " + SolderaCarId + " by the truck hex, but SiteOverrides/" + site.siteId + ".json has no such prop, so no car stands there.");
        }

        /// <summary>
        /// Start-patch ids with no cell are dropped. An empty patch falls back to a fixed direction
        /// of (0, 1).
        /// </summary>
        private static SiteProp ParkedByTheTruck(SiteData site, SiteData.TutorialData board, SiteData.Cell cell, SiteProp home)
        {
            // The car stands behind the truck, on the line from the start patch's middle to the truck's cell.
            var start = board.startPatch.Select(id => site.CellsByIndex.TryGetValue(id, out var c) ? c : null)
                .Where(c => c != null).ToList();
            // along points from the truck's cell toward the middle of the start patch, so
            // subtracting it puts the car on the far side of the truck from the start. Example:
            // truck at (10, 0) and patch middle at (10, 5) give along (0, 1), so the car stands at
            // (10, -2.8).
            var along = start.Count == 0 ? new Vector2(0f, 1f)
                : new Vector2(start.Average(c => c.x) - cell.x, start.Average(c => c.z) - cell.z).normalized;
            // nose is along turned a quarter turn, so the car's heading lies across the
            // start-to-truck line rather than along it.
            var nose = new Vector2(-along.y, along.x);
            // The car's data is deep-copied, so removing its footprint and points does not touch
            // the home record. Without these keys, Clearings and PropDesigns fall back to the size
            // box at the new place instead of the old outline.
            var data = (JObject)home.Data?.DeepClone() ?? new JObject();
            data.Remove("footprint");
            data.Remove("points");
            return new SiteProp
            {
                Id = home.Id, Type = home.Type, Model = home.Model, Color = home.Color,
                Data = data,
                Position = new Vector2(cell.x, cell.z) - along * 2.8f,
                Heading = Mathf.Atan2(nose.y, nose.x),
            };
        }

        /// <summary>The site's hand-placed props, with the load's parking applied.</summary>
        public static List<SiteProp> LoadProps(string siteId) => LoadProps(siteId, project: true);

        /// <summary>
        /// A review layout named by -reviewProps is read first and added for the matching site
        /// only. Its props go in unchanged, with no parking swap, before the document's own props.
        /// That file is read on every call and is not checked for existence here.
        /// </summary>
        private static List<SiteProp> LoadProps(string siteId, bool project)
        {
            var props = new List<SiteProp>();
            // project false skips the parking swap entirely, which SetProject and Clearings rely
            // on to see the document's own positions.
            var parking = project ? ParkingOf(siteId) : null;
            // A layout handed in on the command line, for the site it names.
            if (LaunchArguments.Value("-reviewProps") is { } proposal)
            {
                var review = JObject.Parse(File.ReadAllText(proposal));
                if ((string)review["site"] == siteId)
                    foreach (var entry in review["props"] ?? new JArray())
                        props.Add(ParseProp(entry, proposal));
            }
            // With no document, only the review props, if any, come back; the document's props,
            // parking swap and neighbours' houses are all skipped.
            if (Document(siteId, out var path) is not { } document) return props;
            foreach (var entry in document["props"] ?? new JArray())
            {
                var prop = ParseProp(entry, path);
                // The swap matches by id, so every document entry sharing the home car's id is
                // replaced by the same Away object.
                props.Add(parking != null && prop.Id == parking.Home.Id ? parking.Away : prop);
            }
            // Neighbours' houses.
            foreach (var entry in document["neighborHouses"] ?? new JArray())
                props.Add(new SiteProp
                {
                    Id = (string)entry["id"], Type = "house",
                    Position = new Vector2((float)entry["x"], (float)entry["z"]),
                    Heading = ((float?)entry["headingDegrees"] ?? 0f) * Mathf.Deg2Rad,
                    Data = (JObject)entry,
                });
            // Houses skip ParseProp, so their type "house" is not checked against PropTypes. Their
            // Data is the entry token itself, and a missing x or z is not defaulted as ParseProp
            // does.
            return props;
        }

        /// <summary>Reads one prop entry.</summary>
        public static SiteProp ParseProp(JToken entry, string path)
        {
            // A missing type reads as null, which is not in PropTypes, so it throws too.
            var type = (string)entry["type"];
            if (Array.IndexOf(PropTypes, type) < 0)
                throw new InvalidDataException($"{path}: prop {entry["id"]} has type '{type}'; use one of "
                    + string.Join(", ", PropTypes) + ".");
            // Color is kept only for exactly three components, read as red, green and blue floats.
            // Any other array or value leaves Color null.
            var color = entry["color"] is JArray c && c.Count == 3
                ? new Color((float)c[0], (float)c[1], (float)c[2]) : (Color?)null;
            // Missing x, z or headingDegrees read as 0. The heading is stored in radians, and Data
            // is the entry token itself rather than a copy.
            var prop = new SiteProp
            {
                Id = (string)entry["id"], Type = type, Model = (string)entry["model"],
                Position = new Vector2((float?)entry["x"] ?? 0f, (float?)entry["z"] ?? 0f),
                Heading = ((float?)entry["headingDegrees"] ?? 0f) * Mathf.Deg2Rad,
                Color = color, Data = (JObject)entry,
            };
            // A clothesline given by its two posts stands at the middle of the span, heading along it.
            if (type == "clothesline" && entry["points"] != null)
            {
                // Example: posts at (0, 0) and (4, 2) give Position (2, 1) and Heading atan2(2,
                // 4), about 0.46 rad. Any x, z or heading in the entry is overridden.
                var ends = prop.Points("points");
                if (ends.Count != 2 || ends[0] == ends[1])
                    throw new InvalidDataException($"{path}: clothesline {prop.Id} needs \"points\": two different [x, z] pairs, its posts.");
                prop.Position = (ends[0] + ends[1]) / 2;
                prop.Heading = Mathf.Atan2(ends[1].y - ends[0].y, ends[1].x - ends[0].x);
            }
            // Model is carried through for every type; Build decides later whether the library has
            // it.
            return prop;
        }

        /// <summary>The roadside furniture of a site's document: signs, posts and the hose.</summary>
        public static List<SiteProp> LoadRoadside(string siteId)
        {
            // Roadside entries are parsed here rather than by ParseProp, so they never read a
            // model, accept only RoadsideTypes, and skip the clothesline rule.
            var props = new List<SiteProp>();
            if (Document(siteId, out var path) is not { } document) return props;
            foreach (var entry in document["roadsideProps"] ?? new JArray())
            {
                var type = (string)entry["type"];
                if (Array.IndexOf(RoadsideTypes, type) < 0)
                    throw new InvalidDataException($"{path}: roadside prop {entry["id"]} has type '{type}'; use one of " + string.Join(", ", RoadsideTypes) + ".");
                var color = entry["color"] is JArray c && c.Count == 3
                    ? new Color((float)c[0], (float)c[1], (float)c[2]) : (Color?)null;
                var prop = new SiteProp
                {
                    Id = (string)entry["id"], Type = type,
                    Position = new Vector2((float?)entry["x"] ?? 0f, (float?)entry["z"] ?? 0f),
                    Heading = ((float?)entry["headingDegrees"] ?? 0f) * Mathf.Deg2Rad,
                    Color = color, Data = (JObject)entry,
                };
                // A hose's Position becomes its first point, replacing any x and z; Build lays its
                // runs from PropDesigns.HoseRuns rather than from this position.
                if (type == "hose")
                {
                    var points = prop.Points("points");
                    if (points.Count < 2) throw new InvalidDataException(
                        $"{path}: hose {prop.Id} needs at least 2 points ([x, z] pairs).");
                    prop.Position = points[0];
                }
                props.Add(prop);
            }
            return props;
        }

        /// <summary>Where a site's hedges stand in real metres, read from the site document's optional
        /// "hedges" array; sites without one read as no hedges.</summary>
        public static List<SiteHedge> LoadHedges(string siteId)
        {
            // Sites without a document or without a hedges array give an empty list, and Build
            // then skips hedges.
            var hedges = new List<SiteHedge>();
            if (Document(siteId, out var path) is not { } document) return hedges;
            foreach (var entry in document["hedges"] ?? new JArray())
            {
                var kind = (string)entry["kind"];
                if (Array.IndexOf(HedgeKinds, kind) < 0)
                    throw new InvalidDataException($"{path}: hedge {entry["id"]} has kind '{kind}'; use one of "
                        + string.Join(", ", HedgeKinds) + ".");
                var points = new List<Vector2>();
                // Each point is read as an [x, z] pair; extra values in a pair are ignored.
                foreach (JArray p in (JArray)entry["points"])
                    points.Add(new Vector2((float)p[0], (float)p[1]));
                if (points.Count < 2) throw new InvalidDataException(
                    $"{path}: hedge {entry["id"]} needs at least 2 points.");
                // Width defaults to 1.2 m and height to 1.5 m when the entry omits them.
                hedges.Add(new SiteHedge
                {
                    Id = (string)entry["id"], Kind = kind, Points = points,
                    Width = (float?)entry["widthMeters"] ?? 1.2f,
                    Height = (float?)entry["heightMeters"] ?? 1.5f,
                });
            }
            return hedges;
        }

        /// <summary>Where standing is forbidden, as ground-plane polygons: a band along each hedge segment
        /// and each prop's footprint (or a box round it), with the second axis mirrored.</summary>
        public static List<List<Vector2>> Clearings(string siteId)
        {
            // Every output corner has its second coordinate negated, so a site point (3, 5) is
            // emitted as (3, -5).
            Vector2 Mirrored(Vector2 w) => new Vector2(w.x, -w.y);
            var clearings = new List<List<Vector2>>();
            foreach (var hedge in LoadHedges(siteId))
                for (var i = 0; i + 1 < hedge.Points.Count; i++)
                {
                    // Each consecutive pair of points makes one quadrilateral band, so a hedge of
                    // n points yields n - 1 clearings.
                    var a = hedge.Points[i]; var b = hedge.Points[i + 1];
                    var across = (b - a).normalized;
                    // Half-width is half the hedge width plus 0.3 m. The default 1.2 m hedge gives
                    // 0.9 m each side of its centre line, 1.8 m in all.
                    across = new Vector2(-across.y, across.x) * (hedge.Width / 2 + 0.3f);
                    clearings.Add(new List<Vector2> { Mirrored(a - across), Mirrored(b - across),
                        Mirrored(b + across), Mirrored(a + across) });
                }
            // Props are read without the parking swap, so a parked car's clearing stays at its
            // document place. Review props are included, but roadside props are not.
            foreach (var prop in LoadProps(siteId, project: false))
            {
                // A prop with its own footprint polygon uses it; otherwise a box round the prop's size.
                var footprint = prop.Points("footprint");
                // A footprint of fewer than three points does not make a polygon and falls through
                // to the size box.
                if (footprint.Count >= 3)
                    clearings.Add(footprint.ConvertAll(Mirrored));
                else
                {
                    var (length, width) = PropDesigns.Size(prop);
                    var forward = new Vector2(Mathf.Cos(prop.Heading), Mathf.Sin(prop.Heading));
                    var left = new Vector2(-forward.y, forward.x);
                    if (prop.Type == "clothesline")
                        // A small square under each post, so the line itself can be walked under.
                        foreach (var h in new[] { -1f, 1f })
                        {
                            // The two posts stand half the line's span either side of the prop's
                            // position along its heading. Each square is 0.5 m on a side.
                            var m = prop.Position + forward * (h * PropDesigns.ClotheslineSpan(prop) / 2);
                            clearings.Add(new List<Vector2> { Mirrored(m - forward * 0.25f - left * 0.25f),
                                Mirrored(m + forward * 0.25f - left * 0.25f),
                                Mirrored(m + forward * 0.25f + left * 0.25f),
                                Mirrored(m - forward * 0.25f + left * 0.25f) });
                        }
                    else
                    {
                        // The box adds 0.2 m of margin on every side. Example: a 4 m by 2 m prop
                        // gives half-extents of 2.2 m along and 1.2 m across.
                        var (e, w) = (forward * (length / 2 + 0.2f), left * (width / 2 + 0.2f));
                        var p = prop.Position;
                        clearings.Add(new List<Vector2> { Mirrored(p - e - w),
                            Mirrored(p + e - w),
                            Mirrored(p + e + w), Mirrored(p - e + w) });
                    }
                }
            }
            return clearings;
        }

        /// <summary>The parsed site document of one id, or null when it has none.</summary>
        private static JObject Document(string siteId, out string path)
        {
            // The path is set even when null comes back, so callers can name the file in their
            // errors.
            path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
            // A null or empty id, or a missing file, gives null, and every reader above treats
            // that as a site with nothing.
            return !string.IsNullOrEmpty(siteId) && File.Exists(path) ? SiteOverrides.Read(path) : null;
        }

        /// <summary>The hand-placed props, roadside props and hedges as run-time meshes, children of
        /// <paramref name="parent"/>, grouped by tile with a near and a far level per tile. Props whose
        /// model the library has are placed as that model instead. Returns the count of props, roadside
        /// props and hedges; 0 for a site with none.</summary>
        public static int Build(string siteId, Material material,
            Func<float, float, float> groundY, Transform parent)
        {
            // Equivalent to the overload below, with no standing surfaces collected and the face
            // count thrown away.
            return Build(siteId, material, groundY, parent, null, out _);
        }

        /// <summary>As above, also adding the standing surfaces to <paramref name="tops"/> when given.</summary>
        public static int Build(string siteId, Material material,
            Func<float, float, float> groundY, Transform parent, WalkSurfaces tops, out int topFaces)
        {
            // Gates is reset before the empty check, so even a site with nothing ends with an
            // empty Gates, LeafCount 0.
            topFaces = 0;
            Gates = new SwingingGates();
            TileMap map;
            var props = LoadProps(siteId);
            var hedges = LoadHedges(siteId);
            var roadside = LoadRoadside(siteId);
            // Nothing is created for an empty site: no Props object and no SiteTracks build.
            if (props.Count == 0 && hedges.Count == 0 && roadside.Count == 0) return 0;
            map.tiles = new Dictionary<Vector2Int,
                (BuildingMesh Near, BuildingMesh Far)>();
            var gatesInTile = new Dictionary<Vector2Int, List<(string Id, PropDesigns.GateLeaf Leaf,
                BuildingMesh Near, BuildingMesh Far)>>();
            // A missing library leaves models null, and every prop with a model then falls through
            // to its procedural box.
            var models = UnityEngine.Resources.Load<ModelLibrary>("TorlavexModelLibrary");
            var root = new GameObject("Props");
            root.transform.SetParent(parent, false);
            var imported = 0;

            foreach (var prop in props)
            {
                // A library model stands on its own with its own LODGroup and goes into no tile,
                // so it adds nothing to tops, seats or the tile meshes.
                if (prop.Model != null && models != null && models.Vehicle(prop.Model) is { } vehicle)
                {
                    AddModel(prop, vehicle, groundY, root.transform);
                    imported++;
                    continue;
                }
                // A prop that asks for a model the library lacks draws as its procedural box.
                if (prop.Model != null)
                    Debug.LogError($"Props: {prop.Id} has model '{prop.Model}', which the model library"
                        + " does not have, so it draws as a procedural " + prop.Type
                        + " box. This build skipped the vehicle setup: run unity/tools/gb.sh setup and build"
                        + " again.");
                // The tile is picked from the prop's position alone, so a long prop crossing a
                // border is baked whole into one tile.
                var (near, far) = TileFor(prop.Position, ref map);
                // The swinging-gates site's gates get one pivoted mesh per leaf (Gates).
                if (prop.Type == "wooden-gate" && siteId == SwingingGatesSite)
                {
                    // Gate leaves are kept out of the tile meshes: AddGate gets the tile meshes
                    // and one mesh per leaf, and the leaf meshes are turned into pivoted objects
                    // further down.
                    var leaves = PropDesigns.GateLeaves(prop, groundY);
                    var nearCopies = Array.ConvertAll(leaves, _ => new BuildingMesh());
                    var farCopies = Array.ConvertAll(leaves, _ => new BuildingMesh());
                    PropDesigns.AddGate(near, nearCopies, prop, groundY, true);
                    PropDesigns.AddGate(far, farCopies, prop, groundY, false);
                    // Keyed by the same tile as the near and far meshes just fetched, so the
                    // leaves find their tile's LODGroup when tiles are emitted.
                    var gateTile = TileOf(prop.Position);
                    if (!gatesInTile.TryGetValue(gateTile, out var inTile))
                        gatesInTile[gateTile] = inTile = new();
                    for (var i = 0; i < leaves.Length; i++)
                        inTile.Add(($"{prop.Id} leaf {i}", leaves[i], nearCopies[i], farCopies[i]));
                    continue;
                }
                PropDesigns.Add(near, prop, groundY, true);
                PropDesigns.Add(far, prop, groundY, false);
            }

            // Roadside props use the same tiles and the same near and far calls as hand-placed
            // props.
            foreach (var prop in roadside)
            {
                BuildingMesh near, far;
                // Hose runs go into the near mesh only, so hoses vanish once a tile switches to
                // its far level.
                if (prop.Type == "hose")
                {
                    // Each hose run goes to the tile its middle lands in.
                    foreach (var (start, end) in PropDesigns.HoseRuns(prop))
                        PropDesigns.AddHose(TileFor((start + end) / 2, ref map).Near,
                            prop, start, end, groundY);
                    continue;
                }
                (near, far) = TileFor(prop.Position, ref map);
                PropDesigns.Add(near, prop, groundY, true);
                PropDesigns.Add(far, prop, groundY, false);
            }

            foreach (var hedge in hedges)
            {
                // Each straight run of a hedge goes to the tile its middle lands in.
                foreach (var (start, end) in PropDesigns.HedgeRuns(hedge))
                {
                    // A hedge crossing tile borders is split by run, so each run may sit in a
                    // different tile.
                    var (near, far) = TileFor((start + end) / 2, ref map);
                    PropDesigns.AddHedge(near, hedge, start, end, groundY, true);
                    PropDesigns.AddHedge(far, hedge, start, end, groundY, false);
                }
            }

            var pieces = 0;
            // Tiles are emitted only here, after every prop, roadside item and hedge has added to
            // them.
            foreach (var (tile, (near, far)) in map.tiles)
            {
                // A tile whose near mesh is empty is skipped whole, including its far mesh and any
                // gate leaves filed under it.
                if (near.IsEmpty) continue;
                // Standing surfaces first, before ToMesh.
                if (tops != null) topFaces += StandTops.Add(tops, near, groundY);
                // Both skip silently when nothing is active; FixedSeats reads the near mesh only.
                DecorTopsBake.Active?.Add(near, groundY);
                FixedSeats.Add(near);
                var tileRoot = new GameObject($"Props {tile.x},{tile.y}");
                tileRoot.transform.SetParent(root.transform, false);
                // The near and far meshes of one tile share the material and hang under the same
                // tile object, so the LODGroup below can switch between them.
                var nearPieces = TerrainBuilder.MeshObject(
                    "LOD0", GpuOnly(near.ToMesh($"{siteId} props {tile} LOD0")), material, tileRoot.transform, true);
                var farPieces = TerrainBuilder.MeshObject(
                    "LOD1", GpuOnly(far.ToMesh($"{siteId} props {tile} LOD1")), material, tileRoot.transform, true);
                // Two depths: the full mesh near, the short box far.
                var nearRenderers = new List<Renderer> { nearPieces.GetComponent<Renderer>() };
                var farRenderers = new List<Renderer> { farPieces.GetComponent<Renderer>() };
                // Leaf renderers join their tile's near and far lists, so gates fade in and out
                // with the tile.
                if (gatesInTile.TryGetValue(tile, out var inTile))
                    foreach (var (id, leaf, nearLeaf, farLeaf) in inTile)
                    {
                        // Standing surfaces first, as for the tile's own meshes.
                        if (tops != null) topFaces += StandTops.Add(tops, nearLeaf, groundY);
                        DecorTopsBake.Active?.Add(nearLeaf, groundY);
                        var pivot = new GameObject($"Gate {id}").transform;
                        pivot.SetParent(tileRoot.transform, false);
                        // The pivot sits at the hinge, and the offset set on the leaf meshes
                        // further down keeps every vertex where it was baked at zero rotation.
                        // Rotating the pivot then swings the leaf about the hinge.
                        pivot.localPosition = leaf.Hinge;
                        var torso = TerrainBuilder.MeshObject("LOD0",
                            GpuOnly(nearLeaf.ToMesh($"{siteId} gate {id} LOD0")), material, pivot, true);
                        var arms = TerrainBuilder.MeshObject("LOD1",
                            GpuOnly(farLeaf.ToMesh($"{siteId} gate {id} LOD1")), material, pivot, true);
                        // Moved in within the pivot, so closing is a rotation back to zero.
                        torso.transform.localPosition = -leaf.Hinge;
                        arms.transform.localPosition = -leaf.Hinge;
                        nearRenderers.Add(torso.GetComponent<Renderer>());
                        farRenderers.Add(arms.GetComponent<Renderer>());
                        // Only here does Gates learn its leaves, so SetOpen before Build has none
                        // to turn.
                        Gates.Add(pivot, leaf.OpenSign);
                        pieces += nearLeaf.TriangleCount;
                    }
                // The near level shows down to 12% of screen height and the far level down to
                // 0.8%; below that the tile is culled.
                var tileLod = tileRoot.AddComponent<LODGroup>();
                tileLod.fadeMode = LODFadeMode.CrossFade;
                tileLod.animateCrossFading = true;
                tileLod.SetLODs(new[]
                {
                    new LOD(0.12f, nearRenderers.ToArray()),
                    new LOD(0.008f, farRenderers.ToArray()),
                });
                tileLod.RecalculateBounds();
                // Gate leaves swing past the tile's own bounds, so the group keeps a minimum size.
                tileLod.size = Mathf.Max(tileLod.size, MinimumTileLodMeters);
                // The count covers near triangles only: tile meshes here plus gate leaves added
                // above. Library models are not counted.
                pieces += near.TriangleCount;
            }

            Debug.Log($"Props: {props.Count} props ({imported} imported models), {roadside.Count} roadside props, {hedges.Count} hedges in {map.tiles.Count} tiles, {pieces} triangles near.");
            SiteTracks.Build(siteId, props, groundY, root.transform);
            // The count is of records read, not of meshes drawn; library models, gates and hoses
            // all count as one each.
            return props.Count + roadside.Count + hedges.Count;
        }

        /// <summary>
        /// Lets the compiler choose the field layout; the struct holds only the tile dictionary.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct TileMap {
            /// <summary>
            /// Maps a tile index to its near and far mesh pair. TileFor fills it lazily.
            /// </summary>
            public Dictionary<Vector2Int, (BuildingMesh Near, BuildingMesh Far)> tiles; }

        /// <summary>Outside the editor the procedural meshes are uploaded and their CPU copy released.</summary>
        private static Mesh GpuOnly(Mesh mesh)
        {
            // Once uploaded with true, the mesh data can no longer be read from script outside the
            // editor. StandTops and the other readers must run before this.
            if (!Application.isEditor) mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>The one tile a hand-placed piece lands in: a position on a border belongs to the upper
        /// (x, y) tile.</summary>
        internal static Vector2Int TileOf(Vector2 position) => new(
            Mathf.FloorToInt(position.x / TileMeters),
            Mathf.FloorToInt(position.y / TileMeters));

        /// <summary>
        /// The first piece to land in a tile creates that tile's empty near and far pair; later
        /// pieces add to the same pair.
        /// </summary>
        private static (BuildingMesh Near, BuildingMesh Far) TileFor(Vector2 p, ref TileMap map)
        {
            // Example: a piece at (85, -3) falls in tile (2, -1), because floor division sends
            // negative coordinates one tile lower.
            if (!map.tiles.TryGetValue(TileOf(p), out var tile))
                map.tiles[TileOf(p)] = tile = (new BuildingMesh(), new BuildingMesh());
            return tile;
        }

        /// <summary>Where a single prop stands in Unity: on the ground under it, tilted to the slope
        /// sampled at its footprint.</summary>
        public static (Vector3 Origin, Quaternion Rotation) ModelPose(SiteProp prop,
            Func<float, float, float> groundY)
        {
            // Sampling uses the prop's size box even for library models, so a model much longer
            // than its type's size reads slope from too small an area.
            var (length, width) = PropDesigns.Size(prop);
            // A heading of 0 points along Unity x; positive headings turn toward Unity -z,
            // matching the mirrored second axis in Clearings.
            var forward = new Vector3(Mathf.Cos(prop.Heading), 0f, -Mathf.Sin(prop.Heading));
            var left = Vector3.Cross(Vector3.up, forward);
            Vector3 Ground(float x, float z)
            {
                var point = SiteFrame.ToUnity(prop.Position.x, 0f, prop.Position.y) + forward * x + left * z;
                var (sx, sz) = SiteFrame.FromUnity(point);
                return new Vector3(point.x, groundY(sx, sz), point.z);
            }
            // The ground's lean is the cross of the front-to-back and side-to-side spans of the footprint.
            var front = (Ground(length * 0.35f, width * 0.4f) + Ground(length * 0.35f, -width * 0.4f)) / 2;
            var back = (Ground(-length * 0.35f, width * 0.4f) + Ground(-length * 0.35f, -width * 0.4f)) / 2;
            var leftSide = (Ground(length * 0.35f, width * 0.4f) + Ground(-length * 0.35f, width * 0.4f)) / 2;
            var rightSide = (Ground(length * 0.35f, -width * 0.4f) + Ground(-length * 0.35f, -width * 0.4f)) / 2;
            // On flat ground front - back points forward and leftSide - rightSide points left, and
            // their cross points up. On a slope the same cross tilts with the ground.
            var up = Vector3.Cross(front - back, leftSide - rightSide).normalized;
            // The cross can come out pointing down, depending on the samples; it is flipped so the
            // model never stands upside down.
            if (up.y < 0f) up = -up;
            var heading = Vector3.ProjectOnPlane(forward, up).normalized;
            // Example: flat ground at height 2 with floorMeters 0.5 gives an origin 2.5 m up at
            // the prop's position. The heading is projected onto the slope plane so the model's
            // nose follows the ground.
            return ((front + back) / 2 + up * prop.Get("floorMeters", 0f), Quaternion.LookRotation(heading, up));
        }

        /// <summary>
        /// The walk-in record of every walk-in prop, plus the lanais of the site's own buildings.
        /// </summary>
        public static List<PlacedWalkIn> WalkIns(SiteData site, Func<float, float, float> groundY)
        {
            // Uses LoadProps with the parking swap, so a parked car's walk-in record, if any, is
            // taken at its parked place.
            var found = WalkIns(LoadProps(site.siteId), groundY);
            // A null infrastructure list counts as no buildings; the props' records come first in
            // the result.
            foreach (var building in site.infrastructure ?? new List<SiteData.Structure>())
                found.AddRange(HouseShape.LanaiWalkIns(building, groundY));
            return found;
        }

        /// <summary>The walk-in record of the given props alone.</summary>
        public static List<PlacedWalkIn> WalkIns(IEnumerable<SiteProp> props,
            Func<float, float, float> groundY)
        {
            var placed = new List<PlacedWalkIn>();
            // A null props list gives an empty result; props without a walk-in shape are skipped.
            foreach (var prop in props ?? Array.Empty<SiteProp>())
            {
                if (PropDesigns.WalkInShape(prop) is not { } shape) continue;
                var (origin, rotation) = ModelPose(prop, groundY);
                // A shape's first coordinate runs along the prop's heading (local z) and its
                // second across it (local x); height follows the tilted up axis.
                Vector3 World(Vector2 c, float height) =>
                    origin + rotation * new Vector3(c.y, height, c.x);
                var record = new PlacedWalkIn { Id = prop.Id, Floor = new Vector3[shape.Floor.Length],
                    Material = shape.FloorMaterial };
                if (shape.Roof.Length > 0)
                {
                    // A roof carries its own eave and apex heights.
                    record.Roof = new Vector2[shape.Roof.Length];
                    for (var i = 0; i < shape.Roof.Length; i++)
                    {
                        var (x, z) = SiteFrame.FromUnity(World(shape.Roof[i], 0f));
                        record.Roof[i] = new Vector2(x, z);
                    }
                    // Eave and apex are read as world heights above the prop's origin, taking only
                    // the y of the tilted point.
                    record.RoofEave = World(Vector2.zero, shape.RoofEave).y;
                    record.RoofApex = World(Vector2.zero, shape.RoofApex).y;
                }
                for (var i = 0; i < shape.Floor.Length; i++)
                {
                    // Floor points keep the Unity height but are converted back to site x and z
                    // for the other two coordinates.
                    var point = World(shape.Floor[i], shape.FloorHeight);
                    var (x, z) = SiteFrame.FromUnity(point);
                    record.Floor[i] = new Vector3(x, point.y, z);
                }
                foreach (var polygon in shape.Walls)
                {
                    var corners = new Vector2[polygon.Length];
                    // low and high are the lowest and highest ground under the wall's corners, not
                    // the wall's own height. An empty polygon leaves them at float.MaxValue and
                    // float.MinValue.
                    var low = float.MaxValue; var high = float.MinValue;
                    for (var i = 0; i < polygon.Length; i++)
                    {
                        var (x, z) = SiteFrame.FromUnity(World(polygon[i], 0f));
                        corners[i] = new Vector2(x, z);
                        var ground = groundY(x, z);
                        low = Mathf.Min(low, ground); high = Mathf.Max(high, ground);
                    }
                    record.Walls.Add((corners, low, high));
                }
                placed.Add(record);
            }
            return placed;
        }

        /// <summary>One placed walk-in: its floor, its walls with the low and high ground each stands
        /// between, and its roof.</summary>
        public sealed class PlacedWalkIn
        {
            /// <summary>
            /// Prop id, or a building's lanai id from HouseShape.
            /// </summary>
            public string Id;
            public Vector3[] Floor;
            public WalkMaterial Material;
            /// <summary>
            /// Walls, in the order of the shape's wall polygons, as ground-plane corners in site
            /// coordinates with the ground range under them.
            /// </summary>
            public readonly List<(Vector2[] Corners, float LowGround, float HighGround)> Walls = new List<(Vector2[], float, float)>();
            /// <summary>
            /// Stays empty, and both roof heights stay 0, when the shape has no roof.
            /// </summary>
            public Vector2[] Roof = Array.Empty<Vector2>();
            public float RoofEave, RoofApex;
        }

        /// <summary>Stands one model at its prop's pose (<see cref="ModelPose"/>), one LOD level per
        /// mesh level of the model.</summary>
        private static void AddModel(SiteProp prop, ModelLibrary.VehicleModel vehicle,
            Func<float, float, float> groundY, Transform parent)
        {
            // The model object carries the whole pose; each level child sits at its origin with no
            // offset.
            var (origin, rotation) = ModelPose(prop, groundY);
            var model = new GameObject(prop.Id);
            model.transform.SetParent(parent, false);
            model.transform.SetPositionAndRotation(origin, rotation);

            // One LOD entry per mesh level, in the library's order from most to least detailed.
            var levels = new LOD[vehicle.levels.Length];
            for (var i = 0; i < vehicle.levels.Length; i++)
            {
                var level = new GameObject($"LOD{i}");
                level.transform.SetParent(model.transform, false);
                // A mesh shared by several props is uploaded only once: after the first upload it
                // is no longer readable, and later props skip the call.
                if (!Application.isEditor && vehicle.levels[i].isReadable)
                    vehicle.levels[i].UploadMeshData(true);
                level.AddComponent<MeshFilter>().sharedMesh = vehicle.levels[i];
                var renderer = level.AddComponent<MeshRenderer>();
                // Only a level with more than one submesh gets the glass material.
                renderer.sharedMaterials = vehicle.glass != null && vehicle.levels[i].subMeshCount > 1
                    ? new[] { vehicle.material, vehicle.glass } : new[] { vehicle.material };
                renderer.shadowCastingMode = ShadowCastingMode.On;
                // A model with fewer levels than ModelSwitches takes the last thresholds.
                levels[i] = new LOD(ModelSwitches[Mathf.Min(i + Mathf.Max(0, ModelSwitches.Length - vehicle.levels.Length),
                    ModelSwitches.Length - 1)], new[] { renderer });
            }
            // Runs after every level is set up, once per placed model.
            ModelLibrary.ReleaseTextureCopies(vehicle.material);
            ModelLibrary.ReleaseTextureCopies(vehicle.glass);
            var lod = model.AddComponent<LODGroup>();
            lod.fadeMode = LODFadeMode.CrossFade;
            lod.animateCrossFading = true;
            lod.SetLODs(levels);
            lod.RecalculateBounds();
        }

        /// <summary>
        /// The only types ParseProp accepts. Neighbour houses and roadside items are checked
        /// elsewhere or not at all.
        /// </summary>
        private static readonly string[] PropTypes = { "pickup", "car", "suv", "utv", "tractor", "mower", "trailer",
            "forklift", "container", "bins", "lean-to", "nursery-benches", "crosstrek", "ridgeline", "prius", "ranger-ev",
            "fusion", "charger-post", "water-tank", "ibc-tote", "equipment-skid", "sign", "portable-toilet", "clothesline",
            "potted-plant", "garden-hose", "bench", "surfboard", "rocking-chair", "wheelbarrow", "slippers", "gazebo",
            "wooden-gate" };
        /// <summary>
        /// The only kinds LoadHedges accepts; any other kind throws, naming the file and hedge id.
        /// </summary>
        private static readonly string[] HedgeKinds = { "clipped", "croton", "ti" };

        /// <summary>The least size of a tile's LODGroup, in metres, so swinging gate leaves are not
        /// culled by the tile's own bounds.</summary>
        public const float MinimumTileLodMeters = 10f;

        /// <summary>The screen-height thresholds of an imported model's detail levels.</summary>
        private static readonly float[] ModelSwitches = { 0.25f, 0.06f, 0.008f };
    }
}
