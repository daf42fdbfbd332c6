/*
 * Builds the 3D parts of each surveyed structure into a shared BuildingMesh and lists the ground
 * polygons that the terrain pass clears and grades. Add wraps AddParts, which first picks a design
 * from the structure's look style and then, if no style matched, from its kind. AddSharedRoofs
 * runs separately over all containers and draws arched roofs between close parallel pairs. The
 * polygon methods (Yards, YardPads, PodDecks, ExtraClearings) read the same survey and look data,
 * so the ground they clear lines up with the buildings. All per-structure randomness comes from
 * Hash of the structure id, so the result does not depend on the order in which structures are
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torlavex.World.Buildings
{
    /// <summary>The design vocabulary every built structure draws from. A structure is composed
    /// of parts chosen by its look's style or, failing that, by its kind; the parts draw into the
    /// shared batch, and the ground under them is cleared and graded by the polygons listed here.</summary>
    public static partial class BuildingDesigns
    {
        const float Deg = Mathf.Deg2Rad;

        /// <summary>The roofing: corrugated modules, each its own panel.</summary>
        public const float RoofModuleWidth = 0.99f;
        public const float RoofModuleHeight = 1.65f;
        public const float RoofModuleGap = 0.02f;
        public const float RoofModuleStandoff = 0.1f;
        public const float RoofModuleDepth = 0.04f;
        public const float RoofEaveSetback = 0.4f;
        public const float RoofRidgeSetback = 0.45f;
        public const float RoofHipSetback = 0.45f;
        public const float RibbonLift = 0.06f;
        public const float BarnYardLift = 0.03f;
        public const float LitterLift = 0.03f;
        public const float SkirtDepth = 0.15f;
        public const float PadGravelLift = 0.03f;
        public const float LaneSpacing = 1.25f;
        public const float KitchenHalfWidth = 2.6f;
        const float DeckDepth = 3f;
        const float YardWidth = 5.5f;
        const float BackLanaiDepth = 3.2f;
        const float PodEaves = 1.1f;

        public const float CarportOverhang = 0.35f;
        public const float CarportBackOverhang = 0.12f;
        public const float CarportFrontOverhang = 0.12f;
        public const float CarportSlabHeight = 0.06f;

        /// <summary>Parts of one finished structure, added into the shared batch, with the
        /// structure's own window lighting for the duration.</summary>
        public static void Add(BuildingMesh mesh, SiteData site, SiteData.Structure structure,
            Func<float, float, float> groundY)
        {
            // The batch-wide window lighting is saved and then restored in the finally block, so a
            // design that throws still leaves the next structure with the batch's own setting.
            bool windows = mesh.WindowsLit;
            mesh.WindowsLit = SiteLooks.For(structure.id).WindowsLit;
            try { AddParts(mesh, site, structure, groundY); }
            finally { mesh.WindowsLit = windows; }
        }

        static void AddParts(BuildingMesh mesh, SiteData site, SiteData.Structure structure,
            Func<float, float, float> groundY)
        {
            var pts = structure.footprint;
            // Footprints with fewer than three points draw nothing. Other methods in this class
            // also require exactly four points.
            if (pts == null || pts.Count < 3) return;
            uint h = Hash(structure.id);
            var plan = Footprint.From(structure.footprint);
            // The random generator is seeded with the id hash masked to a non-negative int, so the
            // same id always gives the same choices.
            var kit = new BuildingKit(mesh, plan, new System.Random((int)h & int.MaxValue),
                p => groundY(p.x, -p.z)) { Look = SiteLooks.For(structure.id) };
            float gy = groundY(structure.center.x, structure.center.z);
            // The ground under the block is stamped on before it lands, and the look is seeded on
            // the structure's id (Hash above), never on the order the batch was drawn.
            mesh.GroundY = gy;
            // The seed lies in [0, 1): for example, a hash of 2000 gives 2000 % 997 = 6, so the
            // seed is 6/997 ≈ 0.006.
            mesh.Seed = (h % 997) / 997f;
            // Reset to the identity so no earlier mesh's pattern frame carries over.
            mesh.PatternOrigin = Vector3.zero;
            mesh.PatternScale = Vector2.one;
            // Heights below 1 m are raised to 1 m, so a zero or missing survey height still gives
            // a visible structure.
            float height = Mathf.Max(1f, structure.heightMeters);
            // Style cases that end in break (when the plan is not a rectangle) fall through to the
            // kind switch below. Cases that end in return never reach it.
            switch (kit.Look.Style)
            {
                case "office":    if (plan.IsRectangle) { Office(kit, gy, height); return; } break;
                case "craftsman": Outline(kit, gy, height, true); return;
                case "pod":       PodHouse(kit, site, structure, gy, height); return;
                case "solar-deck": if (plan.IsRectangle) { SolarDeck(kit, gy, height); return; } break;
                case "painted-tank": PaintedTank(kit, structure, gy, height); return;
                case "shop":         if (plan.IsRectangle) { Shop(kit, gy, height, ShopUse.Shop); return; } break;
                case "baseyard-office": if (plan.IsRectangle) { Shop(kit, gy, height, ShopUse.Office); return; } break;
                case "garage":          if (plan.IsRectangle) { Shop(kit, gy, height, ShopUse.Garage); return; } break;
                case "canopy-shelter": if (plan.IsRectangle) { CanopyShelter(kit, gy, height); return; } break;
                case "carport": if (plan.IsRectangle) { Carport(kit, gy, height); return; } break;
                case "pump-shack": if (plan.IsRectangle) { PumpShack(kit, gy, height); return; } break;
                case "container-pair": ContainerPair(kit, site, structure, gy); return;
                case "container":
                    // A "container" style ignores the surveyed size and forces a standard 6.06 ×
                    // 2.44 m rectangle, 2.59 m tall.
                    plan.Length = 6.06f;
                    plan.Width = 2.44f;
                    plan.IsRectangle = true;
                    Container(kit, site, structure, gy, 2.59f);
                    return;
            }
            switch (structure.kind)
            {
                case "tank": Tank(kit, structure, gy, height); return;
                case "pavilion": Pavilion.Build(kit, gy); return;
                case "solar":     if (plan.IsRectangle) { Solar(kit, site, structure, gy, height); return; } Outline(kit, gy, height, false); return;
                case "container": if (plan.IsRectangle) { Container(kit, site, structure, gy, height); return; } Outline(kit, gy, height, false); return;
                case "equipment": if (plan.IsRectangle) { Equipment(kit, gy, height); return; } Outline(kit, gy, height, false); return;
                case "hip-roof":  if (plan.IsRectangle) { House(kit, gy, height); return; } Outline(kit, gy, height, true); return;
                case "flat-roof": if (plan.IsRectangle) { Workshop(kit, site, structure, gy, height); return; } Outline(kit, gy, height, false); return;
                case "brown-roof": if (plan.IsRectangle) { Shed(kit, gy, height, BarnStyle.Barn); return; } Outline(kit, gy, height, false); return;
                // An unknown or null kind gets a shed on a rectangular plan and a plain outline on
                // any other plan.
                default:          if (plan.IsRectangle) { Shed(kit, gy, height, BarnStyle.Shed); return; } Outline(kit, gy, height, false); return;
            }
        }

        /// <summary>Containers that stand side by side, parallel and close together, are joined: an
        /// arched roof is built over the gap between them.</summary>
        public static void AddSharedRoofs(BuildingMesh mesh, SiteData site, Func<float, float, float> groundY)
        {
            // Despite the list's name, only structures of kind "container" with exactly four
            // footprint points are collected here.
            var carports = new List<(SiteData.Structure s, Footprint p)>();
            foreach (var s in site.infrastructure)
            {
                if (s.kind != "container") continue;
                var pts = s.footprint;
                if (pts == null || pts.Count != 4) continue;
                carports.Add((s, Footprint.From(s.footprint)));
            }
            // Each unordered pair is tested once (b > a). A container can be joined to more than
            // one neighbour.
            for (int a = 0; a < carports.Count; a++)
            for (int b = a + 1; b < carports.Count; b++)
            {
                var (structA, fa) = carports[a];
                var (structB, fb) = carports[b];
                // The lengths must be within about 14° of parallel (|cos| ≥ 0.97). The absolute
                // value lets containers that face opposite ways still pair.
                if (Mathf.Abs(Vector3.Dot(fa.Along, fb.Along)) < 0.97f) continue;
                Vector3 d = fb.Center - fa.Center;
                float actx = Vector3.Dot(d, fa.Across), along = Vector3.Dot(d, fa.Along);
                // The gap is the clear space between the facing long sides. For example, two 2.44
                // m wide containers 7 m apart centre to centre leave 7 − 2.44 = 4.56 m, which
                // passes the 2.5–7 m test.
                float gap = Mathf.Abs(actx) - (fa.Width + fb.Width) / 2f;
                if (gap < 2.5f || gap > 7f || Mathf.Abs(along) > 3f) continue;
                float sign = Mathf.Sign(actx);
                // The roof runs along the shorter container, pulled in 0.3 m at each end.
                float run = Mathf.Min(fa.Length, fb.Length) - 0.6f;
                Vector3 mid = fa.Center + fa.Along * (along / 2f);
                float topA = groundY(structA.center.x, structA.center.z) + structA.heightMeters;
                float topB = groundY(structB.center.x, structB.center.z) + structB.heightMeters;
                // The arch starts 0.25 m inside A's near side and ends 0.25 m inside B's near
                // side. In the 7 m example it spans from 0.97 m to 6.03 m across from A's centre.
                Vector3 start = mid + fa.Across * sign * (fa.Width / 2f - 0.25f);
                Vector3 end = mid + fa.Across * sign * (Mathf.Abs(actx) - fb.Width / 2f + 0.25f);
                // The ground level is taken as the lower of the two bases, so the roof's ground
                // reference sits under both containers.
                mesh.GroundY = Mathf.Min(topA - structA.heightMeters, topB - structB.heightMeters);
                mesh.Seed = (Hash(structA.id + structB.id) % 997) / 997f;
                mesh.Weathering = CarportOverhang;
                mesh.TopY = Mathf.Max(topA, topB) + 0.6f;
                // The crown rise is 12% of the gap, capped at 0.8 m. The 4.56 m gap gives 0.547 m.
                float rise = Mathf.Min(0.8f, gap * 0.12f);
                // The arch blends linearly from A's roof height to B's, plus 0.05 m clearance and
                // a sine bump that is zero at both ends and equal to rise at the middle.
                Vector3 Arch(float u) => Vector3.Lerp(start, end, u)
                                         + Vector3.up * (Mathf.Lerp(topA, topB, u) + 0.05f
                                                          + rise * Mathf.Sin(Mathf.PI * u));
                Vector3 along2 = fa.Along * (run / 2f);
                Vector3 skirt2 = Vector3.up * 0.06f;
                for (int i = 0; i < 4; i++)
                {
                    // Each of the four arch segments gets a corrugated top, a metal underside 0.06
                    // m lower and two metal end strips. Together these close the sheet's
                    // thickness.
                    Vector3 u0 = Arch(i / 4f), u1 = Arch((i + 1) / 4f);
                    Vector3 n = Vector3.Cross(u1 - u0, fa.Along);
                    // The normal is flipped to point upward whatever the direction of the arch, so
                    // the top always faces the sky.
                    if (n.y < 0) n = -n;
                    mesh.Use(new Color(0.66f, 0.68f, 0.67f), Surface.CorrugatedRoof);
                    mesh.Quad(u0 - along2, u0 + along2, u1 + along2, u1 - along2, n, fa.Along);
                    mesh.Use(new Color(0.52f, 0.53f, 0.52f), Surface.Metal);
                    mesh.Quad(u0 - along2 - skirt2, u0 + along2 - skirt2,
                              u1 + along2 - skirt2, u1 - along2 - skirt2, -n, fa.Along);
                    mesh.Quad(u0 + along2, u1 + along2, u1 + along2 - skirt2, u0 + along2 - skirt2,
                              fa.Along, u1 - u0);
                    mesh.Quad(u0 - along2, u1 - along2, u1 - along2 - skirt2, u0 - along2 - skirt2,
                              -fa.Along, u1 - u0);
                }
                mesh.Use(new Color(0.55f, 0.56f, 0.55f), Surface.Metal);
                for (int p = 0; p <= 3; p++)
                {
                    // Four supports are spaced evenly along the run, 0.2 m in from each end. Each
                    // is lowered 0.09 m (1.5 × the 0.06 m skirt) so it sits under the sheet.
                    Vector3 off = fa.Along * Mathf.Lerp(-run / 2f + 0.2f, run / 2f - 0.2f, p / 3f) - skirt2 * 1.5f;
                    for (int i = 0; i < 4; i++)
                        mesh.Beam(Arch(i / 4f) + off, Arch((i + 1) / 4f) + off,
                            0.08f, RoofModuleStandoff, Vector3.up, BoxFace.None);
                }
            }
        }

        /// <summary>The yards of the structures drawn on wild ground.</summary>
        public static List<List<Vector2>> WildGroundYards(SiteData site) => Yards(site, true);

        /// <summary>The yards of the structures whose look has one, split by whether the structure
        /// is kept on wild ground.</summary>
        static List<List<Vector2>> Yards(SiteData site, bool wildGround)
        {
            var polys = new List<List<Vector2>>();
            // With wildGround true, only structures for which ClearsWholeHex is false are kept;
            // with false, only the others. Each structure with a yard therefore lands in exactly
            // one of the two lists.
            foreach (var s in site.infrastructure ?? new List<SiteData.Structure>())
            {
                if (SiteLooks.For(s.id).Yard is null) continue;
                var pts = s.footprint;
                if (pts == null || pts.Count != 4) continue;
                if (SiteSoftEdges.ClearsWholeHex(site.siteId, new[] { s.id }) == wildGround) continue;
                var plan = Footprint.From(s.footprint);
                Vector2 C(float x, float z) { var w = plan.P(x, 0f, z); return new Vector2(w.x, w.z); }
                float yardWidth = wildGround ? 3f : YardWidth;
                // The yard is the footprint grown by the margin on every side. For example, a 6 ×
                // 2.44 m plan with the 5.5 m margin gives a 17 × 13.44 m rectangle.
                float run = plan.Length / 2f + yardWidth, half = plan.Width / 2f + yardWidth;
                polys.Add(new List<Vector2> { C(-run, -half), C(run, -half), C(run, half), C(-run, half) });
            }
            return polys;
        }

        /// <summary>The two pads of an office's yard in its own frame: x..y along the length and
        /// z..w across it. The first covers the porch end, the second the side strip.</summary>
        static Vector4[] OfficeYardPads(float length, float width, float porchSign)
        {
            float halfWidth = width / 2f;
            // The porch depth is 18% of the length, clamped to 3–4.5 m. Worked through for length
            // 20, width 8, porchSign 1: depth 3.6, so the porch pad runs 6.1..12.5 along and
            // −5.2..5.2 across.
            float porchDepth = Mathf.Clamp(0.18f * length, 3f, 4.5f);
            float porchOuter = porchSign * (length / 2f + 2.5f);
            float porchInner = porchSign * (length / 2f - porchDepth - 0.3f);
            // In the same example, backEnd is −9.1. The side pad then runs −9.7..−2.5 along and
            // 3.1..6.8 across, on the positive-z side near the back end.
            float backEnd = -porchSign * (length / 2f - 0.9f);
            float sideStart = backEnd + porchSign * 0.2f - porchSign * 0.8f;
            float sideEnd = backEnd + porchSign * 6.6f;
            // Min/Max keep x ≤ y and z ≤ w whichever sign porchSign has.
            return new[]
            {
                new Vector4(Mathf.Min(porchOuter, porchInner), Mathf.Max(porchOuter, porchInner), -halfWidth - 1.2f, halfWidth + 1.2f),
                new Vector4(Mathf.Min(sideStart, sideEnd), Mathf.Max(sideStart, sideEnd), halfWidth - 0.9f, halfWidth + 2.8f)
            };
        }

        /// <summary>The pads the offices stand on — read by the ground so the grading flattens the
        /// land under each one rather than only clearing the trees.</summary>
        public static List<List<Vector2>> YardPads(SiteData site)
        {
            var polys = new List<List<Vector2>>();
            foreach (var s in site.infrastructure ?? new List<SiteData.Structure>())
            {
                var look = SiteLooks.For(s.id);
                if (look.Yard is null || look.Style != "office") continue;
                var pts = s.footprint;
                if (pts == null || pts.Count != 4) continue;
                if (SiteSoftEdges.ClearsWholeHex(site.siteId, new[] { s.id })) continue;
                var plan = Footprint.From(s.footprint);
                // C captures the plan variable, so it uses the frame as reoriented by
                // FaceAcrossToward below, not the frame as loaded.
                Vector2 C(float x, float z) { var w = plan.P(x, 0f, z); return new Vector2(w.x, w.z); }
                // Only rectangular offices that keep their own yard (not whole-hex clearing) get
                // graded pads.
                if (!plan.IsRectangle) continue;
                // The porch end is picked from which way the office's length runs.
                plan.FaceAcrossToward(Vector3.zero);
                // The porch goes at the end of the length that points toward (−1, 0, 1).
                float forward = Vector3.Dot(plan.Along, new Vector3(-1f, 0f, 1f)) > 0f ? 1f : -1f;
                foreach (var p in OfficeYardPads(plan.Length, plan.Width, forward))
                    polys.Add(new List<Vector2> { C(p.x, p.z), C(p.y, p.z), C(p.y, p.w), C(p.x, p.w) });
            }
            return polys;
        }

        /// <summary>The land a generated structure stands on, cleared with the ground pass: the
        /// yards, road strips, pod decks, ground areas, ground cover, prop clearings and rock walls,
        /// as extra polygons for the same write.</summary>
        public static List<List<Vector2>> ExtraClearings(SiteData site, bool softAreas = true,
            bool groundCover = true, bool wildGroundYards = true, bool podDecks = true)
        {
            // The list starts with the yards not on wild ground and always includes them. The
            // other groups are added in a fixed order, each one switchable by a flag except props
            // and rock walls.
            var polys = Yards(site, false);
            if (wildGroundYards) polys.AddRange(WildGroundYards(site));
            // Survey polygons are flipped on y into the clearing space.
            Vector2 U(Vector2 p) => new Vector2(p.x, -p.y);
            foreach (var road in SiteRoad.Load(site.siteId))
            {
                var centre = road.Smoothed(2f);
                foreach (var (across, width) in road.Strips())
                    for (int i = 0; i + 1 < centre.Count; i++)
                    {
                        // Each centre-line segment becomes its own quad, shifted sideways by the
                        // strip's offset and as wide as the strip. Neighbouring quads meet at the
                        // shared centre-line point.
                        Vector2 dir = (centre[i + 1] - centre[i]).normalized;
                        // The side vector is the direction turned 90° counter-clockwise, so a
                        // positive across value is to the left of travel.
                        Vector2 sideWaySway = new Vector2(-dir.y, dir.x);
                        Vector2 segCenter = centre[i] + sideWaySway * across;
                        Vector2 segEnd = centre[i + 1] + sideWaySway * across;
                        Vector2 axis = sideWaySway * width / 2f;
                        polys.Add(new List<Vector2> { U(segCenter - axis), U(segEnd - axis), U(segEnd + axis), U(segCenter + axis) });
                    }
            }
            if (podDecks)
                foreach (var (pad, _, _) in PodDecks(site)) polys.Add(pad);
            foreach (var soft in SiteGroundArea.Load(site.siteId, site.mappedCanopies))
            {
                // Without soft areas, an area whose edge is blended is left out.
                if (!softAreas && (SiteSoftEdges.Of(site.siteId, soft.Id)?.Blend ?? 0f) > 0f) continue;
                polys.Add(soft.Polygon.ConvertAll(U));
            }
            if (groundCover)
            {
                var cover = SiteGroundCover.Load(site.siteId, site);
                if (cover != null)
                    foreach (var pts in cover.ClearedPolygons())
                        polys.Add(pts.ConvertAll(U));
            }
            // Prop clearings and rock-wall footprints are added as they are, without the y flip
            // that U applies.
            polys.AddRange(SiteProps.Clearings(site.siteId));
            polys.AddRange(SiteGardenFeatures.LoadRockWalls(site.siteId).SelectMany(wall => wall.Footprint()));
            return polys;
        }

        /// <summary>Each pod's deck: the pad cleared under it, the tighter skirt outline, and the
        /// strip beside the far corner.</summary>
        public static List<(List<Vector2> pad, List<Vector2> skirts, List<Vector2> hull)> PodDecks(SiteData site)
        {
            var pads = new List<(List<Vector2>, List<Vector2>, List<Vector2>)>();
            Vector2 V(Vector3 p) => new Vector2(p.x, p.z);
            foreach (var s in site.infrastructure ?? new List<SiteData.Structure>())
            {
                // Structures that PodPair does not match are skipped. Of the matched tuple, only
                // the two bunk corners and the porch edge are used here.
                if (PodPair(site, s) is not { } pair) continue;
                var (bunkCorner, _, bunkAlong, _, porchEdge) = pair;
                Vector3 along = (bunkAlong - bunkCorner).normalized;
                // The across direction is perpendicular to the bunk edge and flipped to the same
                // side as porchEdge, so the decks grow toward the porch.
                Vector3 across = new Vector3(-along.z, 0f, along.x)
                                 * (Vector3.Dot(new Vector3(-along.z, 0f, along.x), porchEdge) >= 0 ? 1f : -1f);
                // Every outline starts 6 m behind the bunk edge, opposite the porch side.
                Vector3 back = -across * 6f;
                List<Vector2> Quad(float reach)
                {
                    Vector3 side = across * reach;
                    return new List<Vector2> { V(bunkCorner + back), V(bunkAlong + back), V(bunkAlong + side), V(bunkCorner + side) };
                }
                // With span 5.6, the pad reaches 6.1 m toward the porch and the skirt outline 5.66
                // m, so the skirt always sits inside the pad.
                float span = 5.6f;
                // This strip runs from 2.2 m to 0.7 m back from bunkAlong along the edge, and from
                // 5.5 m to 6.4 m across, just beyond the deck's far corner.
                var sixth = new List<Vector2>
                {
                    V(bunkAlong - along * 2.2f + across * (span - RoofModuleStandoff)), V(bunkAlong - along * 0.7f + across * (span - RoofModuleStandoff)),
                    V(bunkAlong - along * 0.7f + across * (span + 0.8f)), V(bunkAlong - along * 2.2f + across * (span + 0.8f))
                };
                pads.Add((Quad(span + 0.5f), Quad(span + 0.06f), sixth));
            }
            return pads;
        }

        /// <summary>A stable 32-bit FNV-1a hash of an id; null hashes as the empty string.</summary>
        public static uint Hash(string id)
        {
            uint hash = 2166136261u;
            string text = id ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                // Whole UTF-16 chars are XORed in, not their bytes. The multiply relies on
                // unsigned arithmetic wrapping modulo 2^32.
                hash ^= text[i];
                hash *= 16777619u;
            }
            return hash;
        }
    }
}
