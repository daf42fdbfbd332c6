/*
 * Builds building meshes into a BuildingKit for two kinds of structure. Footprint houses start
 * from an inset of the plan outline: a concrete plinth, clad walls with corner trim, a door or
 * glazing chosen per wall, and a hip roof over the full outline. Pods take a centre and radius
 * from a structure's recorded footprint. A pod is paired with the structure its look names as
 * partner, then built as an octagon whose glazing follows the pair's front direction. The same
 * pairing also gives a front point for a pod pair in browser coordinates, with world Z negated.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World.Buildings
{
    public static partial class BuildingDesigns
    {
        // a house on any footprint: walls set in from the roof outline by the eave overhang,
        // a door on the wall that faces away from the plan's centre, and a hip roof over it all.
        static void Outline(BuildingKit kit, float baseY, float h, bool house)
        {
            var m = kit.Mesh;
            var fp = kit.Plan;
            var ring = fp.Outline;
            bool craftsman = kit.Look.Style == "craftsman";
            // Walls sit inset from the roof outline by this distance, so it is also the eave
            // overhang: 0.8 for craftsman, 0.55 otherwise.
            float inset = craftsman ? 0.8f : 0.55f;
            var env = Footprint.Offset(ring, -inset);
            float cladTop = baseY + 0.8f * h;
            float slope = Mathf.Tan((craftsman ? 26f : 22f) * Deg);
            float signed = Mathf.Abs(Footprint.SignedArea(ring));
            // halfRun is the horizontal run from eave to ridge, the smaller of a height limit and
            // a footprint limit. Example: h = 6 with a 22° slope (tan ≈ 0.404) gives 6 × 0.45 /
            // 0.404 ≈ 6.7, while a 10 × 10 plan gives 100 × 0.9 / 40 = 2.25. So halfRun is 2.25
            // and the apex sits about 0.91 above cladTop.
            float halfRun = Mathf.Min(h * 0.45f / slope,
                                      signed * 0.9f / Footprint.Perimeter(ring));
            float apex = cladTop + halfRun * slope;
            // The roof plane starts at cladTop on the outline and has climbed inset × slope by the
            // time it reaches the inset wall line; walls stop at that height adjusted by
            // SkirtDepth and RoofModuleGap.
            float gap = cladTop + inset * slope - SkirtDepth + RoofModuleGap;
            float slabTop = baseY + 0.2f;

            // A look's own colours win; otherwise houses draw from the whole wall palette and
            // other buildings from four fixed entries, so Palette.Walls must hold at least five.
            Color wall = kit.Look.Wall ?? (house
                ? kit.Pick(Palette.Walls)
                : kit.Pick(Palette.Walls[3], Palette.Walls[1], Palette.Walls[0], Palette.Walls[4]));
            Color roof = kit.Look.Roof ?? (house ? kit.Pick(Palette.Roofs) : Palette.BrownRoof);
            var cladSurface = kit.Look.DarkWood ? Surface.DarkWood : Surface.Cladding;
            Color trim = kit.Look.Trim ?? Palette.Trim;
            Color accent = kit.Pick(new Color(0.35f, 0.52f, 0.55f),
                                    new Color(0.62f, 0.3f, 0.24f), new Color(0.42f, 0.53f, 0.38f));
            m.Weathering = kit.Look.Weathering ?? 0.5f;

            // the plinth reaches down to the lowest ground sampled along the walls
            float foot = float.MaxValue;
            // Each inset wall is sampled at ceil(length) evenly spaced points starting at its
            // first corner, and its end corner is covered as the next wall's start. A 4.3 m wall
            // gives five samples at 0, 20, 40, 60 and 80 percent.
            for (var si = 0; si < env.Count; si++)
            {
                var a = env[si]; var b2 = env[(si + 1) % env.Count];
                int samples = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b2)));
                for (var s = 0; s < samples; s++) foot = Mathf.Min(foot, kit.Ground(Vector3.Lerp(a, b2, s / (float)samples)));
            }
            // The plinth is the inset outline grown by 6 cm and reaches 0.3 below the lowest
            // sample, so it meets sloping ground everywhere.
            var shadow = Footprint.Offset(env, 0.06f);
            m.Use(Palette.Concrete, Surface.Concrete, 0.6f);
            m.TopY = slabTop;
            Prism(m, shadow, foot - 0.3f, slabTop);

            // up is the reverse of the plan centre with height removed, pointing from the centre
            // back toward the world origin; it is normalized inside the loop.
            var up = -fp.Center; up.y = 0f;
            // the entry wall: the longest run facing away from the plan's centre
            int exPatientIndex = -1; float exPatientBest = float.MinValue;
            // Each wall scores its length times how closely its outward normal matches up, so a
            // long wall facing that way beats a short one. Walls of 3 m or less never qualify, and
            // if none qualifies the index stays -1 and no wall gets a door.
            for (var i = 0; i < env.Count; i++)
            {
                var a = env[i]; var b2 = env[(i + 1) % env.Count];
                var n = Footprint.OutwardNormal(a, b2);
                float len = Vector3.Distance(a, b2);
                float down = Vector3.Dot(n, up.normalized) * len;
                if (len > 3f && down > exPatientBest) { exPatientBest = down; exPatientIndex = i; }
            }

            for (var i = 0; i < env.Count; i++)
            {
                var a = env[i]; var b2 = env[(i + 1) % env.Count];
                var n = Footprint.OutwardNormal(a, b2);
                var along = (b2 - a).normalized;
                float faceLen = Vector3.Distance(a, b2);

                m.Use(wall, cladSurface, -1f);
                m.TopY = gap;
                m.Quad(a + Vector3.up * slabTop, b2 + Vector3.up * slabTop, b2 + Vector3.up * gap, a + Vector3.up * gap, n, along);
                m.Use(trim, Surface.Paint, CarportOverhang);
                // The corner post at vertex a is turned along the bisector of the previous wall's
                // normal and this one; adding Count before subtracting one keeps the index
                // non-negative for the first wall.
                var butt = (Footprint.OutwardNormal(env[(i + env.Count - 1) % env.Count], a) + n).normalized;
                m.Box(a + Vector3.up * (slabTop + gap) / 2f, butt * 0.08f,
                      Vector3.up * (gap - slabTop) / 2f, Vector3.Cross(Vector3.up, butt) * 0.08f);
                float glazingBot = slabTop + 1f;
                // The window head is what remains above the 1 m sill less 0.3, held between 0.5
                // and 1.2.
                float glazingHead = Mathf.Clamp(gap - glazingBot - 0.3f, 0.5f, 1.2f);
                if (craftsman)
                {
                    // a row of glazed bays along every wall long enough to carry one
                    if (faceLen >= 2.2f)
                    {
                        // Bay count is wall length less 0.8 divided by BackLanaiDepth, at least
                        // one. Each bay is centred in an equal share of the wall, and its width is
                        // that share less 0.7, capped at 2.4.
                        int gcols = Mathf.Max(1, Mathf.FloorToInt((faceLen - 0.8f) / BackLanaiDepth));
                        float ghead = Mathf.Min(2.1f, gap - slabTop - 0.45f);
                        for (var c = 0; c < gcols; c++)
                        {
                            var cc = Vector3.Lerp(a, b2, (c + 0.5f) / gcols);
                            float cw = Mathf.Min(2.4f, faceLen / gcols - 0.7f);
                            // On the entry wall the middle bay (index gcols / 2) starts at the
                            // slab instead of 0.55 above it, is taller and passes a different
                            // count argument; the craftsman branch places no door, so this bay is
                            // the entry wall's only difference.
                            bool highSide = i == exPatientIndex && c == gcols / 2;
                            float sill = highSide ? slabTop : slabTop + 0.55f;
                            kit.Glazing(new Vector3(cc.x, sill, cc.z) + n * 0.01f, n, cw,
                                        highSide ? ghead + RoofModuleStandoff : ghead - 0.55f, trim,
                                        highSide ? 2 : 3, true, false);
                        }
                    }
                }
                else if (i == exPatientIndex)
                {
                    // Walls over 6 m get a barn door sized from wall length and wall height.
                    // Shorter entry walls get a 0.95 m door whose height leaves 0.2 below the wall
                    // top, capped at 2.05.
                    var la = (a + b2) / 2f;
                    if (faceLen > 6f)
                        kit.BarnDoor(new Vector3(la.x, slabTop, la.z), n,
                                    Mathf.Min(3f, faceLen * RoofEaveSetback), Mathf.Min(KitchenHalfWidth, gap - slabTop - RoofModuleStandoff), accent, trim);
                    else
                        kit.Door(new Vector3(la.x, slabTop, la.z), n, 0.95f, Mathf.Min(2.05f, gap - slabTop - 0.2f), accent, trim, house);
                    // a window either side of the door on a wide entry wall
                    if (faceLen > 5f)
                        for (var sc = 0; sc < 2; sc++)
                        {
                            // The side windows sit at 14% and 86% along the wall, symmetric about
                            // the central door.
                            var cc = Vector3.Lerp(a, b2, 0.14f + 0.72f * sc);
                            kit.Window(new Vector3(cc.x, glazingBot, cc.z) + n * 0.01f, n,
                                    0.9f, glazingHead, trim, true);
                        }
                }
                else if (faceLen >= KitchenHalfWidth)
                    // one window per 2.8m of wall
                    for (var k = 0; k < Mathf.Max(1, Mathf.FloorToInt((faceLen - 1f) / 2.8f)); k++)
                    {
                        // Windows are spaced one per 2.8 m once 1 m is taken off, at least one,
                        // each centred in its share; a 9 m wall gives floor(8 / 2.8) = 2 windows
                        // at 25% and 75%. This count expression must match the loop bound above
                        // it.
                        var c = Vector3.Lerp(a, b2, (k + 0.5f) / Mathf.Max(1, Mathf.FloorToInt((faceLen - 1f) / 2.8f)));
                        kit.Window(new Vector3(c.x, glazingBot, c.z) + n * 0.01f, n,
                                0.9f, glazingHead, trim, true);
                    }
            }

            // The roof uses the full outline rather than the inset walls, which produces the
            // overhang; craftsman roofs also pass trim and a darkened wall colour as the last two
            // arguments, others pass null.
            kit.OutlineHipRoof(ring, cladTop, apex, halfRun, roof, fp.Along,
                               SkirtDepth, craftsman ? Surface.Shingles : Surface.Corrugated,
                               craftsman ? (Color?)trim : null,
                               craftsman ? (Color?)(wall * 0.9f) : null);
        }

        /// <summary>
        /// The front of a pod pair in browser coordinates (north = -Z world): both pod
        /// centres pushed out sideways from the line between them, on the side of the
        /// recorded front, plus that outward direction. Null when the pod is missing or
        /// has no partner.
        /// </summary>
        public static (Vector2 entry, Vector2 lateralA, Vector2 lateralB)? LanaiFront(
            SiteData site, string podId)
        {
            // A null site or infrastructure list, or an unknown id, gives a null pod and so a null
            // result.
            var pod = site?.infrastructure?.Find(s => s.id == podId);
            var pair = pod != null ? PodPair(site, pod) : null;
            if (!pair.HasValue) return null;
            var (centre, _, other, _, towardOther) = pair.Value;
            // between is the unit vector from this pod to its partner in the ground plane, and to
            // is that vector turned a quarter turn about the vertical.
            var between = other - centre; between.y = 0f; between.Normalize();
            var to = new Vector3(-between.z, 0f, between.x);
            if (Vector3.Dot(to, towardOther) < 0) to = -to;        // on the recorded front's side
            // Both centres are pushed 5.6 out on that side. Example: pods at (0,0,0) and (10,0,0)
            // give to = (0,0,1). With the default front Vector3.back the dot is -1, so to flips to
            // (0,0,-1), giving browser points (0, 5.6) and (10, 5.6) and direction (0, 1).
            var outY = to * 5.6f;
            Vector2 Browser(Vector3 p) => new Vector2(p.x, -p.z);
            return (Browser(centre + outY), Browser(other + outY), new Vector2(to.x, -to.z));
        }

        /// <summary>
        /// A pod and its partner pod: both centres and radii, and the direction the pair
        /// faces — a part's recorded front, else the look's, else south.
        /// </summary>
        static (Vector3 centre, float radius, Vector3 other, float oy, Vector3 towardOther)? PodPair(SiteData site, SiteData.Structure structure)
        {
            // Only structures whose look is a pod and names a partner pair up, and both footprints
            // need at least three points.
            var look = SiteLooks.For(structure.id);
            if (look.Style != "pod" || look.Partner == null) return null;
            var partner = site.infrastructure.Find(s => s.id == look.Partner);
            if (partner == null || partner.footprint == null || partner.footprint.Count < 3
                || structure.footprint == null || structure.footprint.Count < 3) return null;
            // oy receives the partner's radius from Pod.
            var (centre, radius) = Pod(structure);
            var (other, oy) = Pod(partner);
            // The front comes from the first part with frontFacing on this pod, then on the
            // partner. A part's vector keeps x and negates z, a look's two-component FrontFacing
            // keeps x and negates y, and without either the pair faces Vector3.back.
            var frontPart = structure.parts?.Find(p => p.frontFacing.HasValue) ?? partner.parts?.Find(p => p.frontFacing.HasValue);
            var towardOther = frontPart != null ? new Vector3(frontPart.frontFacing.Value.x, 0f, -frontPart.frontFacing.Value.z).normalized
                            : look.FrontFacing.HasValue ? new Vector3(look.FrontFacing.Value.x, 0f, -look.FrontFacing.Value.y).normalized
                            : Vector3.back;
            return (centre, radius, other, oy, towardOther);
        }

        /// <summary>
        /// The pod's centre and wall radius from its footprint: a near-circular ring gives
        /// its mean centre and mean radius less the eaves; any other ring its centroid and
        /// a clamped radius from its area.
        /// </summary>
        static (Vector3 center, float radius) Pod(SiteData.Structure structure)
        {
            // Rings of twelve points or more are tested for roundness about their vertex mean.
            var ring = Footprint.From(structure.footprint).Outline;
            if (ring.Count >= 12)
            {
                var mean = Vector3.zero;
                foreach (var v in ring) mean += v;
                mean /= ring.Count;
                float lo = float.MaxValue, hi = 0f, sum = 0f;
                foreach (var v in ring)
                {
                    var distance = Vector3.Distance(v, mean);
                    lo = Mathf.Min(lo, distance); hi = Mathf.Max(hi, distance); sum += distance;
                }
                // Example: with a mean distance of 6 the ring counts as a circle when nearest and
                // farthest points differ by under 0.3; the radius is then the mean less PodEaves,
                // never below 2.
                float avg = sum / ring.Count;
                if (hi - lo < 0.05f * avg)                 // a circle: the recorded ring is the eave line
                    return (new Vector3(mean.x, 0f, mean.z), Mathf.Max(2f, avg - PodEaves));
            }
            // Otherwise the shoelace formula gives the signed area and area-weighted centroid; a
            // near-zero area falls back to the first vertex.
            float signed = 0f, sdx = 0f, sdz = 0f;
            for (var k = 0; k < ring.Count; k++)
            {
                var p = ring[k]; var q = ring[(k + 1) % ring.Count];
                float c = p.x * q.z - q.x * p.z;
                signed += c; sdx += (p.x + q.x) * c; sdz += (p.z + q.z) * c;
            }
            signed /= 2f;
            var centroid = Mathf.Abs(signed) > 0.001f
                ? new Vector3(sdx / (6f * signed), 0f, sdz / (6f * signed))
                : ring[0];
            // The radius is 0.72 of an equal-area circle's radius, held to 3.5–4.6. An area of 100
            // gives sqrt(100/π) ≈ 5.64 × 0.72 ≈ 4.06, while 50 gives about 2.87, raised to 3.5.
            float radius = Mathf.Clamp(Mathf.Sqrt(Mathf.Abs(signed) / Mathf.PI) * 0.72f, 3.5f, 4.6f);
            return (centroid, radius);
        }

        /// <summary>
        /// An octagonal pod: plinth, walls with glazing, a louvred eave, a cone roof,
        /// optional skylights, and the shared section when it has a partner.
        /// </summary>
        static void PodHouse(BuildingKit kit, SiteData site, SiteData.Structure structure, float baseY, float h)
        {
            const int OctagonSides = 8;
            var m = kit.Mesh;
            var (center, radius) = Pod(structure);
            // Ring places octagon corner k at distance dz from the centre at height y; the angle
            // is periodic, so k + 1 at k = 7 returns corner 0 with no modulo.
            Vector3 Ring(float dz, int k, float y) { float a = -k * Mathf.PI * 2f / OctagonSides;
                                                     return center + new Vector3(Mathf.Cos(a) * dz, y, Mathf.Sin(a) * dz); }
            var pair = PodPair(site, structure);
            Color wall = kit.Look.Wall ?? Palette.Walls[0];
            Color roof = kit.Look.Roof ?? Palette.BrownRoof;
            Color trim = kit.Look.Trim ?? Palette.Trim;
            m.Weathering = kit.Look.Weathering ?? 0.25f;

            float slabTop = baseY + 0.3f, cladTop = baseY + 0.8f * h;
            float slope = Mathf.Tan(26f * Deg);
            // gap is where the roof plane, climbing from cladTop at the eave line, crosses the
            // wall ring after the PodEaves overhang, lowered by 0.13.
            float gap = cladTop + PodEaves * slope - 0.13f;
            var toward = Vector3.zero;
            // A pod without its own pair still finds its partner by searching for any structure
            // that names it as partner, and the last match wins. away is taken from that
            // structure's pair the same way, else it stays Vector3.back (south).
            if (pair.HasValue) { var (_, _, other, _, _) = pair.Value; toward = (other - center).normalized; }
            else foreach (var s in site.infrastructure)
                     if (SiteLooks.For(s.id).Partner == structure.id) { var (other, _) = Pod(s); toward = (other - center).normalized; }
            var away = pair.HasValue ? pair.Value.towardOther : -Vector3.forward;
            if (!pair.HasValue)
                foreach (var s in site.infrastructure)
                    if (SiteLooks.For(s.id).Partner == structure.id)
                    {
                        var q = PodPair(site, s);
                        if (q.HasValue) away = q.Value.towardOther;
                    }

            // the plinth reaches down to the lowest ground under the ring
            float foot = float.MaxValue;
            // Only the eight wall corners are sampled for the lowest ground.
            for (var k = 0; k < OctagonSides; k++)
                foot = Mathf.Min(foot, kit.Ground(Ring(radius, k, 0f)));
            m.Use(Palette.Concrete, Surface.Concrete, 0.4f);
            m.TopY = slabTop;
            var shadow = new List<Vector3>();
            for (var k = 0; k < OctagonSides; k++) shadow.Add(Ring(radius + 0.08f, k, 0f));
            Prism(m, shadow, foot - 0.3f, slabTop);

            // Every side gets its wall, corner post and base board before glazing is skipped on
            // sides whose normal lies within about 57° of the partner direction. Normals are 45°
            // apart, so a partner square to one side blanks three sides (dots 1 and 0.707), and
            // one lying between two normals blanks only those two (0.924).
            for (var k = 0; k < OctagonSides; k++)
            {
                var a = Ring(radius, k, 0f); var b = Ring(radius, k + 1, 0f);
                var n = Footprint.OutwardNormal(a, b);
                var along = (b - a).normalized;
                float cTop = gap - 0.55f;
                m.Use(wall, kit.Look.Photos ? Surface.Aluminium : Surface.Corrugated, -1f);
                m.TopY = gap;
                m.Quad(a + Vector3.up * slabTop, b + Vector3.up * slabTop, b + Vector3.up * gap, a + Vector3.up * gap, n, Vector3.up);
                // corner post and base board
                m.Use(trim, Surface.Paint, 0.2f);
                m.Box(a + Vector3.up * (slabTop + gap) / 2f, n * 0.05f,
                      Vector3.up * (gap - slabTop) / 2f, along * 0.05f);
                m.Box((a + b) / 2f + Vector3.up * (slabTop + 0.08f) + n * 0.03f,
                      along * Vector3.Distance(a, b) / 2f, Vector3.up * 0.08f, n * 0.03f);

                // no glazing on the walls facing the partner pod
                if (toward != Vector3.zero && Vector3.Dot(n, toward) > 0.55f) continue;
                var c = (a + b) / 2f;
                var wLen = Vector3.Distance(a, b) - 0.5f;
                // Front sides (dot over 0.3, so the facing side and its two neighbours when square
                // on) get near full-height glazing. Other sides get a shorter, higher window only
                // when k is even. A side skipped for the partner stays blank even if it also faces
                // front.
                if (Vector3.Dot(n, away) > 0.3f)            // full-height glazing on the front
                    kit.Glazing(new Vector3(c.x, slabTop + 0.5f, c.z) + n * 0.01f, n, wLen,
                                cTop - slabTop - 0.62f, trim, 2, true, false, Surface.HomeGlass);
                else if (k % 2 == 0)                        // a window on every other side
                    kit.Glazing(new Vector3(c.x, slabTop + 1.15f, c.z) + n * 0.01f, n, wLen * 0.8f,
                                cTop - slabTop - 1.05f, trim, 2, false, false, Surface.HomeGlass);
            }

            // octagonal cone roof
            var eaveRing = new List<Vector3>();
            for (var k = 0; k < OctagonSides; k++) eaveRing.Add(Ring(radius + PodEaves, k, 0f));
            // skirt is the eave radius; eave is the horizontal run of the roof slope, kept 0.5
            // short of the full radius and further limited by height through LaneSpacing.
            float skirt = radius + PodEaves;
            float eave = Mathf.Min(skirt - 0.5f, (LaneSpacing * h - 0.8f * h) / slope);
            float apex = cladTop + eave * slope;
            var photoSurface = kit.Look.Photos ? Surface.ThinFilm : Surface.Shingles;
            kit.OutlineHipRoof(eaveRing, cladTop, apex, eave, roof, Vector3.right,
                               SkirtDepth, photoSurface, trim, wall * 0.9f);

            // louvres from the wall top out to the eave
            m.Use(new Color(0.72f, 0.62f, 0.5f), Surface.Planks, 0.3f);
            // Four louvre beams per side at 20, 40, 60 and 80 percent along it, each running from
            // just under the wall top out and down to 0.12 inside the eave ring.
            for (var k = 0; k < OctagonSides; k++)
            {
                for (var j = 1; j <= 4; j++)
                {
                    float u = j / 5f;
                    var pa = Vector3.Lerp(Ring(radius, k, 0f), Ring(radius, k + 1, 0f), u);
                    var pb = Vector3.Lerp(Ring(radius + PodEaves - 0.12f, k, 0f),
                                          Ring(radius + PodEaves - 0.12f, k + 1, 0f), u);
                    float pTop = gap - 0.08f;
                    float pBot = cladTop + 0.12f * slope - RoofModuleStandoff;
                    m.TopY = pTop + 0.05f;
                    m.Beam(pa + Vector3.up * pTop, pb + Vector3.up * pBot, 0.07f, 0.12f, Vector3.up);
                }
            }
            // the cap rising from the top ring to the point
            m.Use(roof * 0.9f, photoSurface, -1f);
            // The cone roof stops at innerRadius, skirt less eave, at apex height. This cap closes
            // it with eight triangles to a point 0.3 higher, each normal tilted upward from its
            // side's outward normal.
            var apexPoint = center + Vector3.up * (apex + 0.3f);
            float innerRadius = skirt - eave;
            for (var k = 0; k < OctagonSides; k++)
            {
                var p0 = Ring(innerRadius, k, apex + 0.01f);
                var p1 = Ring(innerRadius, k + 1, apex + 0.01f);
                m.Triangle(p0, p1, apexPoint, Footprint.OutwardNormal(p0, p1) + Vector3.up, p1 - p0);
            }

            // Skylights are given the eave ring and the eave ring offset inward by the run as the
            // top edge, at cladTop and apex heights.
            if (kit.Look.SkylightCount > 0)
                Skylights(kit, eaveRing, Footprint.Offset(eaveRing, -eave), cladTop, apex,
                          kit.Look.SkylightCount, kit.Look.SkylightFacing);

            // The shared section is built only when this pod's own look yields a pair.
            if (pair.HasValue)
                Kitchen(kit, pair.Value, slabTop, cladTop, h, wall, roof, trim);
        }

        /// <summary>
        /// Places count skylights on one sloped face of the roof, between the eave ring at height
        /// eave and the top ring at height top.
        /// </summary>
        static void Skylights(BuildingKit kit, List<Vector3> eaveRing, List<Vector3> topRing,
                              float eave, float top, int count, Vector2 facing)
        {
            var m = kit.Mesh;
            // facing is a two-component direction with y toward north, so y is negated into world
            // Z. A zero facing normalizes to zero, every dot is then 0, and the first face wins.
            var faceDir = new Vector3(facing.x, 0f, -facing.y).normalized;
            // the roof face that best matches the requested facing
            int fi = 0; float best = float.MinValue;
            for (var i = 0; i < eaveRing.Count; i++)
            {
                float d = Vector3.Dot(Footprint.OutwardNormal(eaveRing[i], eaveRing[(i + 1) % eaveRing.Count]),
                                      faceDir);
                if (d > best) { best = d; fi = i; }
            }
            int ni = (fi + 1) % eaveRing.Count;
            var e0 = eaveRing[fi] + Vector3.up * eave; var e1 = eaveRing[ni] + Vector3.up * eave;
            var t0 = topRing[fi] + Vector3.up * top; var t1 = topRing[ni] + Vector3.up * top;
            // P blends bilinearly across the chosen face: u runs along the eave edge, and v runs
            // up the slope from the eave edge to the matching top edge.
            Vector3 P(float u, float v) =>
                Vector3.Lerp(Vector3.Lerp(e0, e1, u), Vector3.Lerp(t0, t1, u), v);
            // The normal is flipped if the winding makes it point down, so curbs and glass stand
            // out above the roof.
            var normal = Vector3.Cross(e1 - e0, t0 - e0).normalized;
            if (normal.y < 0f) normal = -normal;
            var streamDir = (e1 - e0).normalized;
            for (var k = 0; k < count; k++)
            {
                // evenly spaced along the eave, between 30% and 55% up the slope
                float u = (k + 1f) / (count + 1);
                // Skylights sit at u = (k + 1) / (count + 1), so two land at one third and two
                // thirds along the face, each from 30% to 55% up the slope.
                var lo = P(u, 0.3f); var hi = P(u, 0.55f);
                var along = (hi - lo).normalized; float len = Vector3.Distance(lo, hi);
                var mid = (lo + hi) / 2f;
                m.TopY = Mathf.Max(lo.y, hi.y) + 0.2f;
                m.Use(new Color(0.78f, 0.78f, 0.75f), Surface.Metal, 0.2f);
                // The curb is 0.64 across, extends RoofModuleDepth past the glass at each end and
                // rises 0.12 off the roof surface.
                m.Box(mid + normal * 0.06f, streamDir * 0.32f,
                      along * (len / 2f + RoofModuleDepth), normal * 0.06f);          // curb
                m.Use(Palette.Glass, Surface.Glass, RoofModuleStandoff);
                // The glass sits 0.125 off the slope, just above the curb's 0.12 top, and at 0.52
                // wide stays inside the curb on each side.
                var glassC = mid + normal * 0.125f;
                m.Quad(glassC - streamDir * 0.26f - along * len / 2f,
                       glassC + streamDir * 0.26f - along * len / 2f,
                       glassC + streamDir * 0.26f + along * len / 2f,
                       glassC - streamDir * 0.26f + along * len / 2f, normal, streamDir);
            }
        }
    }
}
