/*
 * Reads one site's JSON settings file and turns its rockPiles, footbridges and rockWalls arrays
 * into typed lists, rejecting bad entries with an InvalidDataException that names the file. Every
 * loader goes through Document, so a missing file or empty site id yields empty lists instead of
 * an error. Build then loads walls and bridges again and adds them to the given BuildingMesh,
 * sampling heights through the caller's groundY function in site x/z coordinates. Build resets the
 * mesh's pattern settings first and changes its seed per wall, per bridge and per deck board, so
 * the mesh's state is shared across all pieces.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Torlavex.World.Buildings;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Torlavex.World
{
    /// <summary>
    /// Per-site garden features read from Torlavex/SiteOverrides/&lt;siteId&gt;.json:
    ///
    /// - rockPiles: boulder heaps, each with a centre, a radius and a clear
    ///   radius; form "outcrop" marks a cliff outcrop, no form a plain heap.
    ///
    /// - footbridges: decked walkways with railings spanning the creek channels,
    ///   from the "from" point to the "to" point.
    ///
    /// - rockWalls: dry-stone walls along a polyline of site points, stacked
    ///   between the ground and a top at the wall's height. Walls the loaded
    ///   level plans already raised are skipped.
    /// </summary>
    public static class SiteGardenFeatures
    {
        /// <summary>
        /// Height of the deck's middle above the ground at each bridge end; BuildBridge lifts both
        /// ends by this.
        /// </summary>
        public const float DeckLift = 0.18f;
        /// <summary>
        /// Half of each deck board's thickness, so the board top sits at DeckLift +
        /// BoardHalfThickness above the ground, 0.21 m with these values.
        /// </summary>
        public const float BoardHalfThickness = 0.03f;

        /// <summary>One boulder stack: its centre and a guaranteed-clear radius.</summary>
        public sealed class RockPile
        {
            public string Id;
            public Vector2 Center;
            public float Radius = 1.3f;
            public float Clearance = 0.6f;
            public float RockMeters = 0.4f;

            /// <summary>
            /// True for a cliff outcrop (form "outcrop"); false for a plain heap.
            /// </summary>
            public bool Outcrop;
        }

        public static List<RockPile> LoadRockPiles(string siteId)
        {
            var piles = new List<RockPile>();
            var doc = Document(siteId, out var path);
            if (doc == null) return piles;
            // A file with no rockPiles key loops over an empty array and returns an empty list.
            foreach (var token in doc["rockPiles"] ?? new JArray())
            {
                var pile = new RockPile
                {
                    Id = (string)token["id"],
                    Center = new Vector2((float?)token["x"] ?? float.NaN, (float?)token["z"] ?? float.NaN),
                    Radius = (float?)token["radiusMeters"] ?? 1.3f,
                    Clearance = (float?)token["clearanceMeters"] ?? 0.6f,
                    RockMeters = (float?)token["rockMeters"] ?? 0.4f,
                };
                var form = (string)token["form"];
                // Any form other than exactly "outcrop" is rejected; leaving form out gives a
                // plain heap.
                if (form != null && form != "outcrop")
                    throw new InvalidDataException($"{path}: rock pile {pile.Id} has form \"{form}\"; the only form is \"outcrop\" (or none, a heap).");
                pile.Outcrop = form == "outcrop";
                if (string.IsNullOrEmpty(pile.Id) || float.IsNaN(pile.Center.x) || float.IsNaN(pile.Center.y))
                    throw new InvalidDataException($"{path}: each rock pile needs \"id\", \"x\" and \"z\".");
                // Written as negated comparisons so a NaN radius or rock size also fails. With the
                // defaults, 1.3 > 0.6 + 0.2 passes, while a radius of 0.7 with clearance 0.6 is
                // rejected.
                if (!(pile.Radius > pile.Clearance + 0.2f) || pile.Clearance < 0f || !(pile.RockMeters > 0.05f))
                    throw new InvalidDataException($"{path}: rock pile {pile.Id} needs radiusMeters at least 0.2 m above clearanceMeters, and rockMeters above 0.05.");
                piles.Add(pile);
            }
            return piles;
        }

        private static JObject Document(string siteId, out string path)
        {
            // The path is built even when there is no file, so loaders can name it in their error
            // messages.
            path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
            return !string.IsNullOrEmpty(siteId) && File.Exists(path) ? SiteOverrides.Read(path) : null;
        }

        /// <summary>
        /// Reads a two-element [x, z] array as a site point, with z in the vector's y.
        /// </summary>
        private static Vector2 Point(JToken t) { return new Vector2((float)t[0], (float)t[1]); }

        private static Color Srgb(JToken t, Color fallback)
        {
            var a = t as JArray;
            // Anything other than a three-number array, including a missing key, falls back to the
            // given colour.
            if (a == null || a.Count != 3) return fallback;
            // Converts 0–255 channels to 0–1; for example [255, 128, 0] gives (1, about 0.502, 0).
            return new Color((float)a[0] / 255f, (float)a[1] / 255f, (float)a[2] / 255f);
        }

        /// <summary>One garden bridge: a decked walkway crossing a creek
        /// channel, with a railing each side.</summary>
        public sealed class Footbridge
        {
            public string Id;
            public string Road;
            public Vector2 From;
            public Vector2 To;
            public float Width = 2f;
            public Color Deck = new Color(0.70f, 0.42f, 0.36f);
            public Color Rail = new Color(0.60f, 0.20f, 0.17f);

            /// <summary>Is this point on the bridge's footprint (its deck rectangle
            /// between From and To, at most width/2 + margin to either side)?</summary>
            public bool Covers(Vector2 p, float margin)
            {
                var axis = To - From;
                float length = axis.magnitude;
                // A bridge whose ends coincide covers nothing, which also avoids dividing by zero
                // below.
                if (length < 0.001f) return false;
                axis /= length;
                float along = Vector2.Dot(p - From, axis);
                // Distance from the centre line, measured along the perpendicular of the unit
                // axis.
                float across = Mathf.Abs(Vector2.Dot(p - From, new Vector2(-axis.y, axis.x)));
                // Ends get a fixed 0.2 m allowance while the sides get the caller's margin. With
                // From (0,0), To (4,0), width 2 and margin 0.5, point (2, 1.4) is covered since
                // 1.4 < 1.5, but (4.3, 0) is not since 4.3 > 4.2.
                return along > -0.2f && along < length + 0.2f && across < Width / 2f + margin;
            }
        }

        public static List<Footbridge> LoadFootbridges(string siteId)
        {
            var bridges = new List<Footbridge>();
            var doc = Document(siteId, out var path);
            if (doc == null) return bridges;
            foreach (var token in doc["footbridges"] ?? new JArray())
            {
                // from and to must both be arrays. id, road, width and colours are optional, and
                // road is stored without checks.
                if (!(token["from"] is JArray) || !(token["to"] is JArray))
                    throw new InvalidDataException($"{path}: footbridge {token["id"]} needs \"from\" and \"to\" as [x, z].");
                bridges.Add(new Footbridge
                {
                    Id = (string)token["id"],
                    Road = (string)token["road"],
                    From = Point(token["from"]),
                    To = Point(token["to"]),
                    Width = (float?)token["widthMeters"] ?? 2f,
                    Deck = Srgb(token["deckSrgb"], new Color(0.70f, 0.42f, 0.36f)),
                    Rail = Srgb(token["railSrgb"], new Color(0.60f, 0.20f, 0.17f)),
                });
            }
            return bridges;
        }

        /// <summary>One procedural dry-stone wall along a civic path or at a
        /// plot's edge: a polyline of site-grid points, the RockWall stacked
        /// between a ground elevation and a top elevation.</summary>
        public sealed class RockWallLine
        {
            public string Id;
            public string Model;
            public string Rocks = "dark-basalt";
            public List<Vector2> Points;
            public float Height = 0.6f;
            public float RockMeters = 0.25f;
            public float ThicknessMeters = 0.45f;
            public bool FaceLeft;
            public Color[] Palette = RockWall.DarkBasalt;

            public float Thickness { get { return ThicknessMeters; } }

            /// <summary>Polyline into Unity segments, each with its outer-face normal.</summary>
            public List<(Vector3 from, Vector3 to, Vector3 outward)> Segments()
            {
                var result = new List<(Vector3 from, Vector3 to, Vector3 outward)>();
                // n points give n − 1 segments; a single point would give none.
                for (int i = 0; i + 1 < Points.Count; i++)
                {
                    var from = SiteFrame.ToUnity(Points[i].x, 0f, Points[i].y);
                    var to = SiteFrame.ToUnity(Points[i + 1].x, 0f, Points[i + 1].y);
                    var along = to - from; along.y = 0f;
                    // Horizontal perpendicular to the segment. FaceLeft takes it as the outer
                    // face's normal, otherwise its negation is used.
                    var left = Vector3.Cross(Vector3.up, along.normalized);
                    result.Add((from, to, FaceLeft ? left : -left));
                }
                return result;
            }

            /// <summary>Footprint of the wall, one quad per segment, reaching
            /// 0.1 m beyond either face.</summary>
            public List<List<Vector2>> Footprint()
            {
                Vector2 V(Vector3 p) { return new Vector2(p.x, p.z); }
                var quads = new List<List<Vector2>>();
                foreach (var (from, to, outwardNormal) in Segments())
                {
                    var outward = outwardNormal * 0.1f;
                    // Each quad runs from 0.1 m outside the outer face to Thickness + 0.1 m
                    // inward; with the default 0.45 m thickness that is a 0.65 m band.
                    var inner = -outwardNormal * (Thickness + 0.1f);
                    quads.Add(new List<Vector2>
                    {
                        V(from + outward), V(to + outward), V(to + inner), V(from + inner),
                    });
                }
                return quads;
            }

            /// <summary>The wall's middle line on the ground: its own corners shifted
            /// toward the inner face by half its thickness.</summary>
            public List<Vector2> MiddleLine()
            {
                var list = new List<Vector2>();
                var segments = Segments();
                for (int i = 0; i < Points.Count; i++)
                {
                    // Both end points use the normal of their one segment. Because of the Min, the
                    // last point reads the final segment.
                    var normal = segments[Mathf.Min(i, segments.Count - 1)].outward;
                    if (i > 0 && i < segments.Count)
                        normal = (segments[i - 1].outward + segments[i].outward).normalized;
                    var inward = -normal * (Thickness / 2f);
                    // Moves the site point half the thickness inward, 0.225 m by default. The
                    // Unity x offset is added as is and the z offset is subtracted when mapped
                    // back to site coordinates.
                    list.Add(new Vector2(Points[i].x + inward.x, Points[i].y - inward.z));
                }
                return list;
            }
        }

        public static List<RockWallLine> LoadRockWalls(string siteId)
        {
            var lines = new List<RockWallLine>();
            var doc = Document(siteId, out var path);
            if (doc == null) return lines;
            foreach (var token in doc["rockWalls"] ?? new JArray())
            {
                var points = new List<Vector2>();
                foreach (var p in token["points"] ?? new JArray())
                    points.Add(Point(p));
                // Fewer than two points would leave a wall with no segments, so it is rejected
                // here.
                if (points.Count < 2)
                    throw new InvalidDataException($"{path}: rock wall {token["id"]} needs at least 2 points.");
                // The look defaults to dark-basalt and must be a key of DryStoneWall.Looks.
                var rocks = (string)token["rocks"] ?? "dark-basalt";
                if (!DryStoneWall.Looks.ContainsKey(rocks))
                    throw new InvalidDataException($"{path}: rock wall {token["id"]} has rocks '{rocks}'; use {string.Join(", ", DryStoneWall.Looks.Keys)}.");
                lines.Add(new RockWallLine
                {
                    Id = (string)token["id"],
                    Model = (string)token["model"],
                    Rocks = rocks,
                    Points = points,
                    Height = (float?)token["heightMeters"] ?? 0.6f,
                    RockMeters = (float?)token["rockMeters"] ?? 0.25f,
                    ThicknessMeters = (float?)token["thicknessMeters"] ?? 0.45f,
                    FaceLeft = (string)token["face"] == "left",
                    Palette = rocks == "red-brown" ? RockWall.RedBrown : RockWall.DarkBasalt,
                });
            }
            return lines;
        }

        /// <summary>Raises the site's rock walls and footbridges.</summary>
        /// <param name="laidFromModules">Ids of walls the loaded level plans already
        /// raised; those are skipped here.</param>
        public static void Build(BuildingMesh m, string siteId, System.Func<float, float, float> groundY,
            ICollection<string> laidFromModules = null)
        {
            // Resets the pattern settings before any wall or bridge is added.
            m.PatternOrigin = Vector3.zero;
            m.PatternScale = Vector2.one;
            foreach (var wall in LoadRockWalls(siteId))
            {
                // Walls whose ids are in laidFromModules are skipped entirely; a null collection
                // skips none.
                if (laidFromModules != null && laidFromModules.Contains(wall.Id)) continue;
                // Folds the wall id's hash into a fraction for the mesh seed; the full hash goes
                // to the wall spec below.
                m.Seed = (BuildingDesigns.Hash(wall.Id) % 997) / 997f;
                var line = new List<Vector3>();
                var at = new List<float> { 0f };
                foreach (var p in wall.Points) line.Add(SiteFrame.ToUnity(p.x, 0f, p.y));
                for (int i = 1; i < wall.Points.Count; i++)
                    at.Add(at[at.Count - 1] + Vector2.Distance(wall.Points[i - 1], wall.Points[i]));
                var spans = wall.Segments();

                // ground height at distance u along the polyline
                float Ground(float u)
                {
                    int k = 0;
                    while (k + 2 < at.Count && at[k + 1] < u) k++;
                    var p = Vector2.Lerp(wall.Points[k], wall.Points[k + 1],
                        Mathf.Clamp01((u - at[k]) / Mathf.Max(0.0001f, at[k + 1] - at[k])));
                    return groundY(p.x, p.y);
                }

                RockWall.Wall(m, new RockWall.Spec
                {
                    Line = line,
                    Outward = spans[0].outward,
                    Ground = Ground,
                    Top = u => Ground(u) + wall.Height,
                    Thickness = wall.Thickness,
                    Palette = wall.Palette,
                    RockSize = wall.RockMeters,
                    Seed = BuildingDesigns.Hash(wall.Id),
                });
            }
            // Bridges are built after all walls.
            foreach (var bridge in LoadFootbridges(siteId))
                BuildBridge(m, bridge, groundY);
        }

        /// <summary>Where a deck lands: the deck-top height at each end and
        /// the half-width.</summary>
        public static (Vector3 from, Vector3 to, float halfWidth) DeckTop(Footbridge bridge, System.Func<float, float, float> groundY)
        {
            // Deck-top height is the board top: 0.18 + 0.03 = 0.21 m above the ground sampled at
            // each end.
            const float deckLift = DeckLift + BoardHalfThickness;
            float yFrom = groundY(bridge.From.x, bridge.From.y) + deckLift;
            float yTo = groundY(bridge.To.x, bridge.To.y) + deckLift;
            // Unlike BuildBridge, the ends are returned as raw site x/z with the height in y, not
            // passed through SiteFrame.ToUnity.
            return (new Vector3(bridge.From.x, yFrom, bridge.From.y),
                    new Vector3(bridge.To.x, yTo, bridge.To.y), bridge.Width / 2f);
        }

        private static void BuildBridge(BuildingMesh m, Footbridge bridge, System.Func<float, float, float> groundY)
        {
            // A per-bridge seed from the id, in the same form as the walls'.
            m.Seed = (BuildingDesigns.Hash(bridge.Id) % 997) / 997f;
            m.Weathering = 0.35f;

            // Each end gets its own lift, so the deck slopes when the banks are at different
            // heights.
            float yFrom = groundY(bridge.From.x, bridge.From.y) + DeckLift;
            float yTo = groundY(bridge.To.x, bridge.To.y) + DeckLift;
            var a = SiteFrame.ToUnity(bridge.From.x, yFrom, bridge.From.y);
            var b = SiteFrame.ToUnity(bridge.To.x, yTo, bridge.To.y);
            var axis = b - a;
            var planar = new Vector3(axis.x, 0f, axis.z);
            float length = planar.magnitude;
            // Sideways unit vector across the deck, taken from the level direction so slope does
            // not tilt it.
            var side = Vector3.Cross(Vector3.up, planar.normalized);
            float half = bridge.Width / 2f;

            // a point t along the deck, s to the side and lift above it
            Vector3 At(float t, float s, float lift = 0f) { return Vector3.Lerp(a, b, t) + side * s + Vector3.up * lift; }

            // The lower value is the ground height at the lower end. The upper value is 1 m above
            // the higher deck end, the height of the top rail.
            m.GroundY = Mathf.Min(yFrom, yTo) - DeckLift;
            m.TopY = Mathf.Max(yFrom, yTo) + 1f;

            // decking: boards about 0.16 m on centre, colour-varied, bank to bank.
            int boards = Mathf.Max(2, Mathf.RoundToInt(length / 0.16f));
            for (int i = 0; i < boards; i++)
            {
                // Each board covers 88% of its slot, leaving 6% of the slot open on each side.
                float t0 = (i + 0.06f) / boards, t1 = (i + 0.94f) / boards; // a small gap between boards
                // The shade factor cycles through 0.92, 0.984, 1.048, 0.952 and 1.016 as i rises,
                // since (i·7) mod 5 steps 0, 2, 4, 1, 3.
                m.Use(bridge.Deck * (0.92f + 0.16f * ((i * 7) % 5 / 5f)), Surface.StainedWood, 0.75f);
                // Each board gets its own seed in [0, 1).
                m.Seed = (i * 0.137f) % 1f;
                var from = At(t0, 0f);
                var to = At(t1, 0f);
                // The box is centred between the board's ends and spans the full width,
                // 2·BoardHalfThickness in depth and half its share of the deck axis either way.
                m.Box((from + to) * 0.5f, side * half, Vector3.up * BoardHalfThickness, (b - a) * ((t1 - t0) * 0.5f), BoxFace.None);
            }
            m.Use(bridge.Rail * 0.8f, Surface.StainedWood, 0.75f);
            // Two stringers run the full length 0.08 m in from each edge, 0.15 m below deck level.
            foreach (float s in new[] { -half + 0.08f, half - 0.08f })
                m.Beam(At(0f, s, -0.15f), At(1f, s, -0.15f), 0.10f, 0.22f, Vector3.up, BoxFace.None);

            // rails: posts along both sides, dropped to the bank so the deck
            // reads as planted, with a top rail and a mid rail between them.
            int posts = Mathf.Max(2, Mathf.RoundToInt(length / 1.5f) + 1);
            m.Use(bridge.Rail, Surface.StainedWood, 0.6f);
            foreach (float s in new[] { -half + 0.05f, half - 0.05f })
            {
                for (int i = 0; i < posts; i++)
                {
                    float t = (float)i / (posts - 1);
                    var top = At(t, s, 1.0f);
                    var grass = At(t, s, 0f);
                    // The ground is sampled under each post, not just at the ends.
                    var (sampleX, sampleZ) = SiteFrame.FromUnity(grass);
                    float g = groundY(sampleX, sampleZ);
                    // Each post reaches 0.1 m below whichever is lower, the deck line or the
                    // ground beneath it, so it meets a bank that dips under the deck.
                    float postBottom = Mathf.Min(grass.y - 0.1f, g - 0.1f);
                    m.Beam(new Vector3(grass.x, postBottom, grass.z), top, 0.09f, 0.09f, planar.normalized, BoxFace.None);
                }
                // The top rail sits 1 m above the deck line and the mid rail 0.55 m, both spanning
                // the full length on each side.
                m.Beam(At(0f, s, 1f), At(1f, s, 1f), 0.09f, 0.12f, Vector3.up, BoxFace.None);
                m.Beam(At(0f, s, 0.55f), At(1f, s, 0.55f), 0.06f, 0.08f, Vector3.up, BoxFace.None);
            }
        }
    }
}
