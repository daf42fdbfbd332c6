/*
 * Reads a site's soft-edge settings and wild-structure list from its override file into a
 * single-site cache. It also supplies the geometry and noise that turn a hard polygon into a
 * faded, wavy coverage value. Load fills the cache under a lock, and Of, ClearsWholeHex and Area
 * all go through it, so asking about a different site replaces what the previous one loaded. Round
 * reshapes an area's outline beforehand. Area pairs an edge with its polygon and, when openTo
 * names a road, with that road's smoothed centreline from SiteRoad. SoftArea.Coverage then
 * combines AreaCoverage's noisy fade with the road's opening at each sampled point.
 */
using System.Collections.Generic;
using System.IO;

namespace Torlavex.World
{
    /// <summary>
    /// Soft edges blend a gravel area into the land by lowering its covering
    /// toward zero over a few metres instead of cutting it off at a line.
    /// Values come from the site id's "softEdges" block; areas and roads
    /// without a named edge keep hard edges.
    /// </summary>
    public static class SiteSoftEdges
    {
        /// <param name="cornerRadius">meters to round polygon corners by; 0 keeps them sharp</param>
        /// <param name="blend">meters over which coverage fades out at the edge; 0 cuts hard</param>
        /// <param name="wobble">meters of seeded low-frequency wander added to the edge</param>
        /// <param name="openTo">road id that must stay open where it meets the area; null for none</param>
        /// <param name="relief">0-1: drop fines from the small/medium rock meshes near edges and corners, so a dirt area stops reading as gravel</param>
        /// <param name="smallStones">0-1: share of blind-spot rocks rolled as small stones towards the edge</param>
        /// <param name="variation">0-1: widens the size and colour spread of the small stones</param>
        public readonly struct Edge
        {
            public readonly float CornerRadius;
            public readonly float Blend;
            public readonly float Wobble;
            public readonly float Relief;
            public readonly float SmallStones;
            public readonly float Variation;
            public readonly string OpenTo;

            /// <summary>
            /// variation defaults to 0.5, the same value Read uses when the key is missing, so an
            /// edge built in code and one read from a file agree.
            /// </summary>
            public Edge(float cornerRadius, float blend, float wobble = 0, string openTo = null,
                float relief = 0, float smallStones = 0, float variation = 0.5f)
            {
                CornerRadius = cornerRadius; Blend = blend; Wobble = wobble; OpenTo = openTo;
                Relief = relief; SmallStones = smallStones; Variation = variation;
            }
        }

        /// <summary>
        /// The cache holds one site only: loadedSite names it, and loaded and wildStructures belong
        /// to it until Load is asked for another id.
        /// </summary>
        static string loadedSite;
        static Dictionary<string, Edge> loaded = new Dictionary<string, Edge>();
        /// <summary>
        /// Guards the whole compare, read and swap in Load, so two threads cannot each read a
        /// different site into the cache at once.
        /// </summary>
        static readonly object loadLock = new object();

        /// <summary>
        /// True when a site's natural ground should be cleared whole under its
        /// structures rather than only right up against them: the site has
        /// structures, and they are not all wild ones.
        /// </summary>
        public static bool ClearsWholeHex(string siteId, IReadOnlyList<string> structures)
        {
            if (structures == null || structures.Count == 0) return false;
            // Load must run first, because wildStructures only reflects siteId after it. Example:
            // with wildGroundStructures ["easternBuilding"], structures ["easternBuilding",
            // "shed"] return true at "shed", while ["easternBuilding"] alone returns false.
            lock (loadLock)
            {
                Load(siteId);
                foreach (var s in structures) if (!wildStructures.Contains(s)) return true;
            }
            return false;
        }

        /// <summary>
        /// Replaced whole by Load rather than edited, so it always matches the file of loadedSite.
        /// </summary>
        static HashSet<string> wildStructures = new HashSet<string>();

        /// <summary>
        /// The site's soft-edge settings keyed by area or road id.
        /// {"wildGroundStructures":["easternBuilding"],
        ///  "softEdges":{ "von-hier-aus":{"cornerRadius":2,"blend":2.5,"wobble":0.25},
        ///                "dust-road":{"blend":1.5} } }
        /// </summary>
        public static IReadOnlyDictionary<string, Edge> Load(string siteId)
        {
            lock (loadLock)
            {
                // A repeat call for the cached id returns the same dictionary without touching the
                // disk. Because loadedSite starts null, a first call with a null id also lands
                // here and returns the empty dictionary.
                if (siteId == loadedSite) return loaded;
                // Fresh collections are filled before anything is swapped in. If Read throws, the
                // previous site's cache and loadedSite stay as they were, and the next call tries
                // again.
                var edges = new Dictionary<string, Edge>();
                var wild = new HashSet<string>();
                Read(siteId, edges, wild);
                loaded = edges;
                wildStructures = wild;
                loadedSite = siteId;
                return loaded;
            }
        }

        static void Read(string siteId, Dictionary<string, Edge> edges, HashSet<string> wild)
        {
            var path = Path.Combine(Torlavex.StreamingFiles.Root, "Torlavex", "SiteOverrides", $"{siteId}.json");
            // A null or empty id, or a site with no override file, leaves both collections empty:
            // no soft edges and no wild structures.
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) return;
            var overrides = SiteOverrides.Read(path);
            // Only an array is taken; any other value for wildGroundStructures is ignored rather
            // than rejected.
            if (overrides["wildGroundStructures"] is Newtonsoft.Json.Linq.JArray wildList)
                foreach (var entry in wildList) wild.Add((string)entry);
            if (!(overrides["softEdges"] is Newtonsoft.Json.Linq.JObject block)) return;
            foreach (var (id, body) in block)
            {
                // A "note" key holds free text and is not an edge.
                if (id == "note") continue;
                if (!(body is Newtonsoft.Json.Linq.JObject edge))
                    throw new InvalidDataException($"{path}: softEdges.{id} must be an object.");
                // Each missing key falls back to its off value of 0, except variation, which falls
                // back to 0.5.
                float cornerRadius = (float?)edge["cornerRadius"] ?? 0;
                float blend = (float?)edge["blend"] ?? 0;
                float wobble = (float?)edge["wobble"] ?? 0;
                float relief = (float?)edge["relief"] ?? 0;
                float smallStones = (float?)edge["smallStones"] ?? 0;
                float variation = (float?)edge["variation"] ?? 0.5f;
                // cornerRadius has no upper bound here because Round clamps the cut to the legs;
                // blend and wobble are capped at 4 and 6 m, and the three fractions must lie in 0
                // to 1. One bad entry throws for the whole file.
                if (cornerRadius < 0 || blend < 0 || blend > 4 || wobble < 0 || wobble > 6
                    || relief < 0 || relief > 1 || smallStones < 0 || smallStones > 1
                    || variation < 0 || variation > 1)
                    throw new InvalidDataException($"{path}: softEdges.{id} needs cornerRadius ≥ 0, blend from 0 to 4 m, wobble from 0 to 6 m, "
                        + "and relief, smallStones and variation from 0 to 1.");
                // openTo is stored as written; Area checks that it names a real road only when the
                // area is built.
                edges[id] = new Edge(cornerRadius, blend, wobble, (string)edge["openTo"], relief, smallStones, variation);
            }
        }

        /// <summary>The soft edge for an id, or null when the area keeps a hard one.</summary>
        public static Edge? Of(string siteId, string id)
            => id != null && Load(siteId).TryGetValue(id, out var e) ? e : null;

        /// <summary>
        /// Round an area's corners so the covering no longer traces straight
        /// sides bent at sharp angles. Each corner is replaced by an arc of the
        /// given radius, clamped so it fits on the legs.
        /// </summary>
        /// <param name="polygon">the area's corners, clockwise or anti-clockwise</param>
        /// <param name="radius">world metres of curvature per corner; 0 or less returns the corners unchanged</param>
        /// <param name="segmentDegrees">roughly how many degrees of arc per linear segment</param>
        public static List<UnityEngine.Vector2> Round(IReadOnlyList<UnityEngine.Vector2> polygon,
            float radius, float segmentDegrees = 12f)
        {
            // A new list is returned in every case, so callers may keep or change it without
            // touching the input.
            var result = new List<UnityEngine.Vector2>();
            if (polygon == null) return result;
            int n = polygon.Count;
            // Fewer than three points make no corner to round, so the points are copied unchanged.
            if (radius <= 0f || n < 3)
            {
                result.AddRange(polygon);
                return result;
            }
            for (int i = 0; i < n; i++)
            {
                // Neighbours wrap around, so the first and last points are treated as corners of
                // the closed outline too.
                UnityEngine.Vector2 prev = polygon[(i + n - 1) % n];
                UnityEngine.Vector2 corner = polygon[i];
                UnityEngine.Vector2 next = polygon[(i + 1) % n];
                UnityEngine.Vector2 toPrev = prev - corner, toNext = next - corner;
                float legPrev = toPrev.magnitude, legNext = toNext.magnitude;
                // A corner squashed to a point has nothing to round.
                if (legPrev < 0.0001f || legNext < 0.0001f)
                {
                    result.Add(corner);
                    continue;
                }
                // With unit legs, the dot product below is the cosine of the corner's angle.
                toPrev /= legPrev;
                toNext /= legNext;
                // 0 where the legs double back on each other, pi where they are straight.
                float turn = UnityEngine.Mathf.Acos(UnityEngine.Mathf.Clamp(
                    UnityEngine.Vector2.Dot(toPrev, toNext), -1f, 1f));
                // Within 0.05 rad of straight the arc would be almost flat and the bisector below
                // would shrink toward zero length, so such points are kept unchanged.
                if (turn > UnityEngine.Mathf.PI - 0.05f) // straight or blunt: the ridge is already smooth
                {
                    result.Add(corner);
                    continue;
                }
                // Clamp the cut back from the corner so a short leg never eats both curves.
                float tangent = radius / UnityEngine.Mathf.Tan(turn * 0.5f);
                // A cut of at most 0.45 per end leaves at least a tenth of each leg between the
                // two cuts that share it.
                tangent = UnityEngine.Mathf.Min(tangent, 0.45f * UnityEngine.Mathf.Min(legPrev, legNext));
                // Recomputed from the possibly clamped tangent so the arc still meets both tangent
                // points. With 3 m legs and radius 2 at a right angle, the tangent drops to 1.35 m
                // and so does the arc radius.
                float arcRadius = tangent * UnityEngine.Mathf.Tan(turn * 0.5f);
                UnityEngine.Vector2 tangentPrev = corner + toPrev * tangent;
                UnityEngine.Vector2 tangentNext = corner + toNext * tangent;
                // The arc's circle sits on the interior bisector of the corner.
                UnityEngine.Vector2 bisector = (toPrev + toNext).normalized;
                // The centre lies arcRadius / sin(turn/2) from the corner; for the 2 m
                // right-angled case that is about 2.83 m along the bisector.
                UnityEngine.Vector2 center = corner + bisector * (arcRadius / UnityEngine.Mathf.Sin(turn * 0.5f));
                float startAngle = UnityEngine.Mathf.Atan2(tangentPrev.y - center.y, tangentPrev.x - center.x);
                float endAngle = UnityEngine.Mathf.Atan2(tangentNext.y - center.y, tangentNext.x - center.x);
                // The short way round.
                float sweep = UnityEngine.Mathf.DeltaAngle(startAngle * UnityEngine.Mathf.Rad2Deg,
                    endAngle * UnityEngine.Mathf.Rad2Deg) * UnityEngine.Mathf.Deg2Rad;
                // DeltaAngle gives a signed sweep within ±180°, so the arc follows the polygon's
                // own winding. A right-angled corner sweeps 90°; at the default 12° per segment
                // that is ceil(7.5) = 8 steps, never fewer than 2.
                int steps = UnityEngine.Mathf.Max(2, UnityEngine.Mathf.CeilToInt(
                    UnityEngine.Mathf.Abs(sweep) * UnityEngine.Mathf.Rad2Deg / segmentDegrees));
                // Both ends of the arc are emitted, so each rounded corner adds steps + 1 points
                // and the output is longer than the input.
                for (int s = 0; s <= steps; s++)
                {
                    float angle = startAngle + sweep * s / steps;
                    result.Add(center + new UnityEngine.Vector2(
                        UnityEngine.Mathf.Cos(angle), UnityEngine.Mathf.Sin(angle)) * arcRadius);
                }
            }
            return result;
        }

        /// <summary>Hash-free noise in -0.5..0.5, continuous in world space.</summary>
        public static float Ragged(UnityEngine.Vector2 p)
        {
            // Two layered wavelengths: big wandering bends plus smaller kinks, so
            // the covering does not settle into a scalloped repeating pattern.
            float coarse = UnityEngine.Mathf.PerlinNoise(p.x * 0.31f + 17.3f, p.y * 0.31f + 5.1f) - 0.5f;
            // The offsets put the two layers in unrelated parts of the Perlin field so their bends
            // do not line up.
            float fine = UnityEngine.Mathf.PerlinNoise(p.x * 0.97f + 2.9f, p.y * 0.97f + 41.7f) - 0.5f;
            // The weights add to 1, so the mix keeps the range of a single layer.
            return coarse * 0.65f + fine * 0.35f;
        }

        /// <summary>
        /// Smooth noise in -0.5..0.5 for wandering an edge by whole metres, at a
        /// lower frequency than Ragged.
        /// </summary>
        public static float Wobble(UnityEngine.Vector2 p)
        {
            // Scales of 0.085 and 0.19, against Ragged's 0.31 and 0.97, give bends several times
            // broader, so the edge wanders over metres rather than kinking.
            float coarse = UnityEngine.Mathf.PerlinNoise(p.x * 0.085f + 31.7f, p.y * 0.085f + 12.9f) - 0.5f;
            float fine = UnityEngine.Mathf.PerlinNoise(p.x * 0.19f + 7.7f, p.y * 0.19f + 23.3f) - 0.5f;
            // The weights again add to 1, with the coarse layer dominating.
            return coarse * 0.75f + fine * 0.25f;
        }

        /// <summary>0–1 coverage for a point given its signed distance to the edge
        /// (positive inside).</summary>
        public static float AreaCoverage(Edge edge, float signedDistance, UnityEngine.Vector2 p)
        {
            // Ragged moves the edge by up to half the blend width and Wobble, doubled to span -1
            // to 1, by up to edge.Wobble metres, both in either direction. SoftArea's Reach of 1.5
            // × Blend + Wobble is the sum of these limits beyond the Blend-wide fade.
            float jittered = signedDistance + Ragged(p) * edge.Blend + Wobble(p) * 2f * edge.Wobble;
            // InverseLerp runs from Blend down to -Blend, so coverage is 1 at Blend or more inside
            // the jittered edge, 0.5 on it and 0 at Blend outside. Example: Blend 2 with no noise,
            // 1 m inside, gives InverseLerp 0.25, SmoothStep 0.156 and coverage about 0.84.
            return 1f - UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(edge.Blend, -edge.Blend, jittered));
        }

        /// <summary>A gravel area's soft edge paired with what it must stay open
        /// to: the road line and its half-width.</summary>
        public sealed class SoftArea
        {
            public readonly string Id;
            public readonly Edge Edge;
            public readonly List<UnityEngine.Vector2> Polygon;
            // The line an area must stay open to, and half its width. Null when no road
            // is named.
            readonly List<UnityEngine.Vector2> open;
            readonly float openHalf;

            public SoftArea(string id, Edge edge, List<UnityEngine.Vector2> polygon,
                List<UnityEngine.Vector2> openLine = null, float openHalfWidth = 0f)
            {
                Id = id; Edge = edge; Polygon = polygon; open = openLine; openHalf = openHalfWidth;
            }

            /// <summary>How far outside the polygon edge the covering still reaches,
            /// in metres: from the blend and the wobble.</summary>
            public float Reach => Edge.Blend * 1.5f + Edge.Wobble;

            /// <summary>0–1 coverage at a world point, joining the area's soft edge to
            /// the openness a named road asks for.</summary>
            public float Coverage(UnityEngine.Vector2 p)
            {
                bool inside = Torlavex.Ground.RockLayout.Inside(Polygon, p);
                float edgeDistance = Torlavex.Ground.RockLayout.EdgeDistance(Polygon, p);
                // The distance is given its sign here from the inside test: positive inside, as
                // AreaCoverage expects.
                float coverage = SiteSoftEdges.AreaCoverage(Edge, inside ? edgeDistance : -edgeDistance, p);
                // Without a named road, the soft edge alone decides.
                if (open == null) return coverage;
                float lineDistance = SiteSoftEdges.LineDistance(open, p);
                // Outside the polygon, wherever the road line is no farther away than the polygon
                // edge plus 0.25 m, the fade that would spill outward is cut to zero, so the
                // covering does not creep out along the road.
                if (!inside && lineDistance <= edgeDistance + 0.25f) return 0f;
                // Inside, the area stays fully covered up to openHalf + Blend from the road line
                // and eases back to its own soft value by openHalf + 3 × Blend, so it does not
                // fade out where it meets the road. Example: a 4 m road with Blend 1 gives full
                // cover to 3 m from the centreline, easing off by 5 m.
                if (inside) coverage = UnityEngine.Mathf.Max(coverage, 1f - UnityEngine.Mathf.SmoothStep(0f, 1f,
                    UnityEngine.Mathf.InverseLerp(openHalf + Edge.Blend, openHalf + 3f * Edge.Blend, lineDistance)));
                return coverage;
            }
        }

        /// <summary>The gravel area paired with its soft edge, or null when the area
        /// keeps a hard one; a road named in openTo is looked up and kept open.</summary>
        public static SoftArea Area(string siteId, string id, List<UnityEngine.Vector2> polygon)
        {
            var edge = Of(siteId, id);
            // A blend of zero gives no SoftArea even when cornerRadius is set; corner rounding is
            // applied separately when ground areas load.
            if (edge == null || edge.Value.Blend <= 0) return null;
            if (edge.Value.OpenTo == null) return new SoftArea(id, edge.Value, polygon);
            // The road file is read again for each such area. An openTo that matches no road
            // throws instead of falling back to a hard edge.
            var road = SiteRoad.Load(siteId).Find(r => r.Id == edge.Value.OpenTo)
                ?? throw new InvalidDataException($"softEdges.{id}.openTo names no road: {edge.Value.OpenTo}.");
            // The road is sampled about every metre so LineDistance follows its curve, and half
            // its width sets the open band.
            return new SoftArea(id, edge.Value, polygon, road.Smoothed(1f), road.Width / 2f);
        }

        /// <summary>
        /// Returns the shortest distance from p to any segment, projecting p onto each segment and
        /// clamping to its ends. A zero-length segment counts as its start point, and a line of
        /// fewer than two points returns float.MaxValue.
        /// </summary>
        static float LineDistance(List<UnityEngine.Vector2> line, UnityEngine.Vector2 p)
        {
            float best = float.MaxValue;
            for (int i = 0; i + 1 < line.Count; i++)
            {
                var a = line[i];
                var segment = line[i + 1] - a;
                float t = segment.sqrMagnitude > 1e-8f
                    ? UnityEngine.Mathf.Clamp01(UnityEngine.Vector2.Dot(p - a, segment) / segment.sqrMagnitude) : 0f;
                best = UnityEngine.Mathf.Min(best, (a + segment * t - p).magnitude);
            }
            return best;
        }
    }
}
