/*
 * Reads a site's JSON overrides file into graded pads and ground mounds, and answers height
 * questions from them. A pad holds the ground outside its outline to cut and fill banks toward its
 * level, unless the nearest edge is walled; mounds add a cosine-shaped lift, summed over all of
 * them. Create builds every pad and fixes its winding and box, Load then fills in the pad's
 * options and marks walled edges, and SampleEdges fills EdgeSamples only when it is called.
 * SitePhotoLoad fetches each aerial photograph either by a background pack prefetch or from disk.
 * SitePlanters gathers planters from building meshes into one shared static list and plants them
 * in a single pass, waiting on species that arrive later.
 */
namespace Torlavex.World {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using UnityEngine;

    /// <summary>
    /// A hand-placed graded pad of land: where a carport or another structure stands on
    /// ground the site's surface was not graded for. Outside the outline the ground is
    /// graded toward the pad's level. Data only: the shape is read per site
    /// (Torlavex/SiteOverrides/{id}.json).
    /// </summary>
    public sealed class SitePad {
        /// <summary>The slopes at which the ground outside the pad is graded: fill below
        /// the pad's level, cut above it.</summary>
        private float fillSlope = 0.9f;
        /// <summary>
        /// Both slopes are set only through Create; Load passes the file's fillSlope and cutSlope,
        /// or 0.9 when either is absent.
        /// </summary>
        private float cutSlope = 0.9f;

        /// <summary>
        /// How far out the fill reaches: within it the fill is blended from the pad's level
        /// to the natural ground. Null lets the fill slope reach where it will.
        /// </summary>
        public float? FillReach;

        /// <summary>
        /// Which edges of the outline take a retaining wall, one per edge: true walls the
        /// edge, false leaves it graded. The ground outside a walled edge is not touched.
        /// </summary>
        public bool[] WalledEdges = new bool[0];

        /// <summary>Tread by which means: gravel (the site's rolled stone) or ground
        /// (the site's grass).</summary>
        public string Surface = Gravel;
        /// <summary>
        /// Load accepts only these two values and refuses any other surface string.
        /// </summary>
        public const string Gravel = "gravel";
        public const string Ground = "ground";

        /// <summary>The rock a retaining wall around this pad takes.</summary>
        public UnityEngine.Color[] WallPalette = Buildings.RockWall.RedBrown;

        /// <summary>
        /// How deep rocks sit in the trench under a built wall, and how much of the top they
        /// are laid to show above the ground.
        /// </summary>
        public float WallRockMeters = 0.25f, WallAbove = 0.2f;

        /// <summary>Whether the pad keeps the grass on it.</summary>
        public bool KeepsGrass;

        /// <summary>For every edge, the natural ground height sampled a little outside it,
        /// with the point on the edge and the edge's index; filled by
        /// <see cref="SampleEdges"/>.</summary>
        public List<(Vector2 mid, float drop, int edge)> EdgeSamples = new List<(Vector2, float, int)>();

        /// <summary>The outline's corners, in world x and z, counter-clockwise seen from
        /// above.</summary>
        public List<Vector2> Outline;

        /// <summary>The pad's level, in the world's height.</summary>
        public float Height;

        /// <summary>The outline's box.</summary>
        public Rect Bounds;

        /// <summary>The point the pad's level is read at, where it is taken from the site
        /// rather than given.</summary>
        public Vector2? HeightAt;

        /// <summary>A slope the pad's level leans by: <see cref="Height"/> is the level at
        /// <see cref="HeightAt"/> and changes by this much per meter in x and z.</summary>
        public Vector2 Gradient;
        /// <summary>The steepest lean a pad may have, in meters of rise per meter.</summary>
        public const float MaxGradient = 0.1f;

        /// <summary>The level at a point: flat at <see cref="Height"/>, or leaning along
        /// <see cref="Gradient"/> from <see cref="HeightAt"/>.</summary>
        public float SurfaceHeight(Vector2 p) {
            // The lean applies only when a gradient is set and HeightAt is known; a gradient
            // without HeightAt falls back to flat. Example: Height 10, HeightAt (0, 0), Gradient
            // (0.05, 0) and p (4, 2) give 10 + 4 × 0.05 = 10.2.
            return Gradient != Vector2.zero && HeightAt is Vector2 a
                ? Height + Vector2.Dot(p - a, Gradient)
                : Height;
        }

        /// <summary>The leaning pad's surface normal.</summary>
        public Vector3 SurfaceNormal => new Vector3(-Gradient.x, 1, -Gradient.y).normalized;

        /// <summary>Whether a point is on the outline or inside it.</summary>
        public bool Contains(Vector2 p) {
            // For each edge a to b, the cross product of the edge with a to p is negative when p
            // lies to the right of the edge. A right-hand side is outside a counter-clockwise
            // outline, so zero counts as inside and points on the outline pass. Passing every edge
            // means inside only for a convex outline. Example: in the square (0,0), (1,0), (1,1),
            // (0,1), the point (0.5, -1) gives 1 × -1 - 0 = -1 on the first edge, so it is
            // outside.
            for (int i = 0; i < Outline.Count; i++) {
                var a = Outline[i];
                var b = Outline[(i + 1) % Outline.Count];
                if ((b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x) < 0) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>How far a point is from the outline, meters; zero once on it or in
        /// it.</summary>
        public float Distance(Vector2 p) {
            // Points inside return zero at once. Outside, each edge is treated as a segment and
            // the smallest distance to any segment wins; Nearest repeats this search and also
            // reports which edge won.
            if (Contains(p)) {
                return 0;
            }
            var best = float.MaxValue;
            for (int i = 0; i < Outline.Count; i++) {
                var a = Outline[i];
                var b = Outline[(i + 1) % Outline.Count];
                // t projects p onto the edge's line and is clamped to 0..1, so the nearest point
                // stays between the corners. The 1e-6 floor keeps a repeated corner, which makes a
                // zero-length edge, from dividing by zero.
                var t = Mathf.Clamp01(Vector2.Dot(p - a, b - a) / Mathf.Max(1e-6f, (b - a).sqrMagnitude));
                best = Mathf.Min(best, Vector2.Distance(p, a + (b - a) * t));
            }
            return best;
        }

        /// <summary>The height a point outside the pad is held to.</summary>
        public float GradedOutside(Vector2 p, float natural) {
            // Inside the outline Nearest returns edge -1 and distance zero. The wall test then
            // fails and both banks collapse onto the surface, so an inside point is held exactly
            // at the pad's level.
            var (dist, edge) = Nearest(p);
            // A walled edge is a retaining wall: the bank stands its natural height up to
            // the slab and is not touched.
            if (edge >= 0 && edge < WalledEdges.Length && WalledEdges[edge]) {
                return natural;
            }
            var surface = SurfaceHeight(p);
            // Ground below the pad is raised along a bank falling fillSlope meters per meter of
            // distance, never below natural. Example: surface 5, natural 3, slope 0.9 and distance
            // 1 give a bank at 4.1.
            if (natural < surface) {
                var drop = surface - dist * fillSlope;
                // With a reach, the bank is also blended linearly from the surface to natural
                // across it, and the lower height wins. With fillSlope 0.2, surface 5, natural 3,
                // distance 2 and reach 4, the bank is at 4.6 and the blend at 4, so the result is
                // 4. Mathf.Lerp clamps its fraction, so at or beyond the reach the blend equals
                // natural and the fill ends.
                if (FillReach is float reach) {
                    drop = Mathf.Min(drop, Mathf.Lerp(surface, natural, dist / reach));
                }
                return Mathf.Max(natural, drop);
            }
            // Ground above the pad is lowered to a bank rising cutSlope per meter from the
            // surface, never above natural. Example: surface 5, natural 8, distance 2 and slope
            // 0.9 give 6.8.
            return Mathf.Min(natural, surface + dist * cutSlope);
        }

        /// <summary>The distance to the outline and the index of the edge met, or -1 and
        /// zero inside.</summary>
        public (float dist, int edge) Nearest(Vector2 p) {
            // Only a strictly shorter distance replaces the best, so on a tie the lower edge index
            // is kept. At a corner shared by two edges the earlier edge is reported, and that
            // edge's wall flag decides GradedOutside.
            if (Contains(p)) {
                return (0, -1);
            }
            var best = float.MaxValue;
            var bestEdge = -1;
            for (int i = 0; i < Outline.Count; i++) {
                var a = Outline[i];
                var b = Outline[(i + 1) % Outline.Count];
                var t = Mathf.Clamp01(Vector2.Dot(p - a, b - a) / Mathf.Max(1e-6f, (b - a).sqrMagnitude));
                var d = Vector2.Distance(p, a + (b - a) * t);
                if (d < best) {
                    best = d;
                    bestEdge = i;
                }
            }
            return (best, bestEdge);
        }

        /// <summary>Samples, about a meter apart along every edge, the natural ground a
        /// little way outside it, with the index of the edge carried along.</summary>
        public void SampleEdges(Func<float, float, float> natural) {
            // Clearing first makes a repeated call replace the samples rather than add to them.
            EdgeSamples.Clear();
            for (int i = 0; i < Outline.Count; i++) {
                var a = Outline[i];
                var b = Outline[(i + 1) % Outline.Count];
                // The step count is the edge length rounded up, at least one. A 2.3 m edge is
                // sampled at fractions 0, 1/3 and 2/3; its far corner is left to the next edge,
                // which starts there.
                var steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b)));
                // The outward direction is the edge direction turned clockwise, (dy, -dx), which
                // points away from the inside for the counter-clockwise winding Create ensures. A
                // zero-length edge normalizes to zero, so its sample sits on the corner itself.
                var outward = new Vector2((b - a).normalized.y, -(b - a).normalized.x);
                for (int k = 0; k < steps; k++) {
                    var mid = Vector2.Lerp(a, b, (float)k / steps);
                    var step = mid + outward * 0.05f;
                    // The stored point is on the edge, but the height is read 5 cm outward; the
                    // field named drop holds that natural height.
                    EdgeSamples.Add((mid, natural(step.x, step.y), i));
                }
            }
        }

        /// <summary>How far outside the outline the graded land adjoins it, meters.</summary>
        public float Reach => 10f;

        /// <summary>
        /// The raw text of a site's hand-placed pads and ground mounds, empty where the site
        /// has no overrides file; it changes whenever either is edited.
        /// </summary>
        public static string DefinitionText(string siteId) {
            // Only the gradedPads and groundMounds entries count. They are serialized without
            // formatting, so whitespace in the file does not change the text, and other entries
            // can change without changing it.
            var path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) {
                return "";
            }
            // The hand-placed ground rides along with the pads: editing a mound changes
            // the ground.
            var o = SiteOverrides.Read(path);
            var pads = o["gradedPads"]?.ToString(Formatting.None) ?? "";
            var mounds = o["groundMounds"];
            // The marker keeps a file with mounds distinct from one with only pads. The text is
            // empty when neither entry exists.
            return mounds == null ? pads : pads + "|groundMounds:" + mounds.ToString(Formatting.None);
        }

        /// <summary>
        /// Each gradedPads entry takes its outline from one of three sources: a carport's slab, a
        /// half disc on a named lanai front, or literal x and z points. Shaped pads need the site
        /// data and are skipped without it, so a call with no site returns only literal pads. A
        /// malformed entry throws InvalidDataException naming the file and the pad. Load neither
        /// reads mounds nor samples edges.
        /// </summary>
        public static List<SitePad> Load(string siteId, SiteData site = null) {
            var path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
            var pads = new List<SitePad>();
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) {
                return pads;
            }
            var o = SiteOverrides.Read(path);
            // The header is checked once, before any pad is read.
            if ((string)o["format"] != "torlavex-site-overrides" || (int)o["version"] != 1) {
                throw new System.IO.InvalidDataException(path + ": unsupported format. Expected torlavex-site-overrides version 1.");
            }
            foreach (var v in o["gradedPads"] ?? new JArray()) {
                var outline = new List<Vector2>();
                Vector2? attachment = null;
                // A carport shape takes its slab outline from the building designs. The carport's
                // centre becomes the attachment point, later used for heightFrom and for the arc
                // wall.
                if (v["shape"] is JObject shape && (string)shape["carport"] is string carportId) {
                    if (site == null) {
                        continue;
                    }
                    var carport = site.infrastructure?.Find(s => s.id == carportId) ?? throw new System.IO.InvalidDataException(
                        $"{path}: pad {v["id"]} takes its shape from carport {carportId}, which the site data does not have.");
                    outline = Buildings.BuildingDesigns.CarportSlabOutline(carport);
                    attachment = new Vector2(carport.center.x, carport.center.z);
                } else if (v["shape"] is JObject shape2) {
                    if (site == null) {
                        continue;
                    }
                    var frontName = (string)shape2["lanaiSemicircle"];
                    (Vector2 a, Vector2 b, Vector2 seaInland) front = Buildings.BuildingDesigns.LanaiFront(site, frontName) ?? throw new System.IO.InvalidDataException(
                        $"{path}: pad {v["id"]} takes its shape from the lanai of {frontName}, which the site data does not have.");
                    outline = LanaiSemicircle(front, (int?)shape2["segments"] ?? 24);
                    attachment = (front.a + front.b) / 2;
                } else {
                    // Without a shape the outline comes from literal points in file order; Create
                    // fixes the winding afterwards.
                    foreach (var p in (JArray)v["outline"]) {
                        outline.Add(new Vector2((float)(double)p["x"], (float)(double)p["z"]));
                    }
                }
                // Fewer than three corners cannot enclose an area, so such a pad is refused.
                if (outline.Count < 3) {
                    throw new System.IO.InvalidDataException($"{path}: pad {v["id"]} needs at least 3 outline points.");
                }
                // Both heightFrom values are handled the same way. Height is left at 0 and
                // HeightAt carries the attachment point, so both need a carport or lanai shape to
                // supply that point.
                var lanai = (string)v["heightFrom"] == "lanai-front" || (string)v["heightFrom"] == "carport-middle";
                if (lanai && attachment == null) {
                    throw new System.IO.InvalidDataException($"{path}: pad {v["id"]}: \"heightFrom\" needs a lanai or carport shape.");
                }
                var atPoint = false;
                // heightAt names the point directly and replaces any attachment. It excludes
                // heightFrom, heightMeters and any shape, so only one source sets the level.
                if (v["heightAt"] is JObject heightAt) {
                    if (v["heightFrom"] != null || v["heightMeters"] != null || v["shape"] != null) {
                        throw new System.IO.InvalidDataException($"{path}: pad {v["id"]}: \"heightAt\" takes the height from the ground at a point; remove \"heightFrom\", \"heightMeters\" and \"shape\", or remove \"heightAt\".");
                    }
                    attachment = new Vector2((float)(double)heightAt["x"], (float)(double)heightAt["z"]);
                    atPoint = true;
                }
                // A pad with none of the three height sources has no level and is refused.
                if (!lanai && !atPoint && v["heightMeters"] == null) {
                    throw new System.IO.InvalidDataException($"{path}: pad {v["id"]} needs \"heightMeters\", \"heightAt\" or \"heightFrom\".");
                }
                // Create runs before the options are read, so its reversal of a clockwise outline
                // is already applied when walls are matched to edges below.
                var pad = Create(outline, lanai || atPoint ? 0 : (float)(double)v["heightMeters"],
                    (float?)v["fillSlope"] ?? 0.9f, (float?)v["cutSlope"] ?? 0.9f);
                if (lanai || atPoint) {
                    pad.HeightAt = attachment;
                }
                pad.Surface = (string)v["surface"] ?? Gravel;
                if (pad.Surface != Gravel && pad.Surface != Ground) {
                    throw new System.IO.InvalidDataException($"{path}: pad {v["id"]} has surface '{pad.Surface}'; use gravel or ground.");
                }
                var wallRocks = (string)v["wallRocks"] ?? "red-brown";
                if (wallRocks != "red-brown" && wallRocks != "dark-basalt") {
                    throw new System.IO.InvalidDataException($"{path}: pad {v["id"]} has wallRocks '{wallRocks}'; use red-brown or dark-basalt.");
                }
                pad.WallPalette = wallRocks == "dark-basalt" ? Buildings.RockWall.DarkBasalt : Buildings.RockWall.RedBrown;
                pad.WallRockMeters = (float?)v["wallRockMeters"] ?? 0.25f;
                pad.WallAbove = (float?)v["wallAboveMeters"] ?? 0.2f;
                // One flag per edge of the possibly reversed outline, all false until a wall rule
                // sets them.
                pad.WalledEdges = new bool[pad.Outline.Count];
                // A missing keepsGrass compares null with true and gives false.
                pad.KeepsGrass = (bool?)v["keepsGrass"] == true;
                pad.FillReach = (float?)v["fillReach"];
                // A reach must be above zero and at most Reach. Zero is refused because
                // GradedOutside divides the distance by the reach.
                if (pad.FillReach is float reach && (reach <= 0 || reach > pad.Reach)) {
                    throw new System.IO.InvalidDataException($"{path}: pad {v["id"]}: \"fillReach\" is {reach} m; give 0 to {pad.Reach} m, the graded reach.");
                }
                // A gradient is allowed only on a heightAt pad with surface ground and no
                // retaining wall. Its length is capped by MaxGradient: (0.06, 0.08) has length 0.1
                // and passes, while (0.08, 0.08), about 0.113, is refused.
                if (v["gradient"] is JObject g) {
                    pad.Gradient = new Vector2((float?)g["x"] ?? 0, (float?)g["z"] ?? 0);
                    if (!atPoint || pad.Surface != Ground || v["retainingWall"] != null) {
                        throw new System.IO.InvalidDataException($"{path}: pad {v["id"]}: \"gradient\" needs \"heightAt\" and surface \"ground\", and no \"retainingWall\".");
                    }
                    if (pad.Gradient.magnitude > MaxGradient) {
                        throw new System.IO.InvalidDataException($"{path}: pad {v["id"]}: \"gradient\" rises {pad.Gradient.magnitude * 100:0.#} % per meter; at most {MaxGradient * 100:0} %.");
                    }
                }
                // The string arc walls every edge except one whose middle lies within 1 cm of the
                // attachment; with no attachment every edge is walled. Such a pad then skips the
                // polyline step.
                if (v["retainingWall"] is JValue pads2 && pads2.Type == JTokenType.String && (string)pads2 == "arc") {
                    // Every edge but the one the deck stands on: a bank broken at the slab.
                    for (int i = 0; i < pad.Outline.Count; i++) {
                        pad.WalledEdges[i] = !(attachment is Vector2 at) || Vector2.Distance((pad.Outline[i] + pad.Outline[(i + 1) % pad.Outline.Count]) / 2, at) >= 0.01f;
                    }
                    pads.Add(pad);
                    continue;
                }
                // Retaining walls: given as a polyline; every edge whose middle lies near it
                // is walled.
                var path2 = new List<Vector2>();
                foreach (var q in v["retainingWall"] ?? new JArray()) {
                    path2.Add(new Vector2((float)(double)q["x"], (float)(double)q["z"]));
                }
                // The wall polyline needs at least two points to form a segment. Each edge's
                // middle is tested against every segment, clamped as in Nearest, and an edge
                // within 0.75 m of any segment is walled. Example: the edge from (0,0) to (4,0)
                // has its middle at (2,0); a wall from (0,0.5) to (4,0.5) lies 0.5 m away, so that
                // edge is walled.
                for (int i = 0; i < pad.Outline.Count && path2.Count >= 2; i++) {
                    var mid = (pad.Outline[i] + pad.Outline[(i + 1) % pad.Outline.Count]) / 2;
                    for (int j = 0; j + 1 < path2.Count; j++) {
                        var a = path2[j];
                        var b = path2[j + 1];
                        var t = Mathf.Clamp01(Vector2.Dot(mid - a, b - a) / Mathf.Max(1e-6f, (b - a).sqrMagnitude));
                        if (Vector2.Distance(mid, a + (b - a) * t) < 0.75f) {
                            pad.WalledEdges[i] = true;
                        }
                    }
                }
                pads.Add(pad);
            }
            return pads;
        }

        /// <summary>
        /// The points of a half disc on a lanai front's line, from one end of the front
        /// round to the other through the inland direction.
        /// </summary>
        public static List<Vector2> LanaiSemicircle((Vector2 a, Vector2 b, Vector2 seaInland) front, int segments) {
            // The radius is half the front's length. At t = 0 the point is mid + axis × radius,
            // which is front.b; at π/2 it is the inland direction at the radius; at π it is
            // front.a. The closing edge back to the first point runs along the front, and its
            // middle is the lanai attachment, so an arc wall leaves exactly that edge open.
            var mid = (front.a + front.b) / 2;
            var radius = Vector2.Distance(front.a, front.b) / 2;
            var axis = (front.b - front.a).normalized;
            var outline = new List<Vector2>();
            for (int i = 0; i <= segments; i++) {
                float t = Mathf.PI * i / segments;
                outline.Add(mid + (axis * Mathf.Cos(t) + front.seaInland.normalized * Mathf.Sin(t)) * radius);
            }
            return outline;
        }

        /// <summary>A pad over an outline (any winding), its level and the slopes it is graded
        /// at.</summary>
        public static SitePad Create(List<Vector2> outline, float height, float fillSlope = 0.9f, float cutSlope = 0.9f) {
            // Counter-clockwise from above is the winding the walls are built over.
            float area = 0;
            // The summed cross products are twice the signed area, negative for a clockwise
            // outline, which is then reversed in place; the caller's list itself changes order.
            // Example: (0,0), (1,0), (1,1), (0,1) sums to 2, counter-clockwise, and is kept.
            for (int i = 0; i < outline.Count; i++) {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Count];
                area += a.x * b.y - b.x * a.y;
            }
            if (area < 0) {
                outline.Reverse();
            }
            var pad = new SitePad {
                Outline = outline, Height = height, fillSlope = fillSlope, cutSlope = cutSlope,
                WalledEdges = new bool[outline.Count],
            };
            // The box spans world x and z; the Rect's y holds z.
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (var p in outline) {
                x0 = Mathf.Min(x0, p.x);
                x1 = Mathf.Max(x1, p.x);
                z0 = Mathf.Min(z0, p.y);
                z1 = Mathf.Max(z1, p.y);
            }
            pad.Bounds = Rect.MinMaxRect(x0, z0, x1, z1);
            return pad;
        }
    }

    /// <summary>
    /// A hand-placed hump of land: a slope rising to a flat crown, round or drawn out in
    /// one direction. Carried by a site's overrides file beside its pads.
    /// </summary>
    public sealed class SiteMound {
        public string Id;
        public Vector2 Centre;
        /// <summary>The direction the slope runs out further in, from the centre; zero for
        /// a round mound.</summary>
        public Vector2 Outward;
        public float Height;
        /// <summary>The crown's radius and the slope's foot radius, in meters.</summary>
        public float TopRadius, FootRadius;
        /// <summary>How far out the slope runs in <see cref="Outward"/>, meters; no less than
        /// the foot radius.</summary>
        public float OutwardFoot;
        /// <summary>The steepest rise the data may give a mound's slope, in meters per
        /// meter.</summary>
        public const float MaxSlope = 0.5f;

        /// <summary>
        /// The larger of the two foot radii is used on every side, so the square covers the
        /// drawn-out slope too.
        /// </summary>
        public Rect Bounds {
            get {
                var r = Mathf.Max(FootRadius, OutwardFoot);
                return Rect.MinMaxRect(Centre.x - r, Centre.y - r, Centre.x + r, Centre.y + r);
            }
        }

        /// <summary>How far out the slope reaches toward a direction: the foot radius
        /// across the run and behind, an ellipse toward the outward foot ahead.</summary>
        public float Foot(Vector2 direction) {
            // The direction must be a unit vector, as HeightAt passes it. Behind or across the
            // run, or when the outward foot is no longer than the foot radius, the plain foot
            // radius holds. Ahead, the reach is the polar radius of an ellipse: FootRadius across,
            // OutwardFoot along. Example: foot 4 and outward foot 8 give 8 straight ahead, and at
            // 60° (along 0.5, across 0.866) about 4.44.
            var along = Vector2.Dot(direction, Outward);
            if (along <= 0 || OutwardFoot <= FootRadius) {
                return FootRadius;
            }
            var across = direction.x * Outward.y - direction.y * Outward.x;
            return 1 / Mathf.Sqrt(across * across / (FootRadius * FootRadius) + along * along / (OutwardFoot * OutwardFoot));
        }

        /// <summary>The mound's lift at a point, meters: the crown flat, the slope a
        /// half cosine hump, nothing beyond the foot.</summary>
        public float HeightAt(Vector2 p) {
            // The centre itself falls in the crown branch because TopRadius is at least 0, so v /
            // d never divides by zero. Every foot is at least FootRadius, which Load keeps above
            // TopRadius, so the run below is never zero.
            var v = p - Centre;
            var d = v.magnitude;
            if (d <= TopRadius) {
                return Height;
            }
            var foot = Foot(v / d);
            if (d >= foot) {
                return 0;
            }
            // Between crown and foot, t runs from 0 to 1, and the half cosine falls from Height to
            // 0 with a flat start and end. Example: height 2, top 1, foot 5 and d 3 give t 0.5 and
            // a lift of 1.
            var t = (d - TopRadius) / (foot - TopRadius);
            return Height * 0.5f * (1 + Mathf.Cos(Mathf.PI * t));
        }

        /// <summary>The lift of all mounds at a point.</summary>
        public static float Sum(List<SiteMound> mounds, Vector2 p) {
            // Lifts add, so overlapping mounds stack; a null list gives 0.
            float sum = 0;
            if (mounds != null) foreach (var m in mounds) {
                sum += m.HeightAt(p);
            }
            return sum;
        }

        /// <summary>The site's mounds, from its overrides file; every mound checked: one
        /// that does not rise, has its foot inside its crown or is too steep is refused.</summary>
        public static List<SiteMound> Load(string siteId) {
            var path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
            var mounds = new List<SiteMound>();
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path)) {
                return mounds;
            }
            // Only groundMounds is read; unlike SitePad.Load, the header is not checked here. An
            // outward direction is normalized and must come with its own foot.
            foreach (var v in SiteOverrides.Read(path)["groundMounds"] ?? new JArray()) {
                var m = new SiteMound {
                    Id = (string)v["id"],
                    Centre = new Vector2((float)(double)v["x"], (float)(double)v["z"]),
                    Height = (float)(double)v["heightMeters"],
                    TopRadius = (float)(double)v["topRadiusMeters"],
                    FootRadius = (float)(double)v["footRadiusMeters"],
                }; m.OutwardFoot = m.FootRadius;
                if (v["outward"] is JObject o) {
                    m.Outward = new Vector2((float)(double)o["x"], (float)(double)o["z"]).normalized;
                    m.OutwardFoot = (float?)v["outwardFootMeters"] ?? throw new System.IO.InvalidDataException(
                        path + ": mound " + m.Id + ": \"outward\" needs \"outwardFootMeters\".");
                }
                if (m.Height <= 0 || m.TopRadius < 0 || m.FootRadius <= m.TopRadius || m.OutwardFoot < m.FootRadius) {
                    throw new System.IO.InvalidDataException(
                        path + ": mound " + m.Id + " needs a height above 0 and 0 <= top < foot <= outward foot.");
                }
                // The steepest the slope rises: half a cosine hump over the run, steepest
                // halfway down.
                var slope = Mathf.PI / 2 * m.Height / (m.FootRadius - m.TopRadius);
                // Example: a height of 1 over a 4 m run gives about 0.39 and passes, while a
                // height of 2 over 4 m gives about 0.79 and is refused. Only the round run is
                // checked; the outward run is no shorter, so it is never steeper.
                if (slope > SiteMound.MaxSlope) {
                    throw new System.IO.InvalidDataException(
                        $"{path}: mound {m.Id} rises {slope * 100:0} % per meter at its steepest; at most {SiteMound.MaxSlope * 100:0} %.");
                }
                mounds.Add(m);
            }
            return mounds;
        }
    }

    /// <summary>
    /// How the aerial photographs of a site are brought to where they are fitted: from the
    /// project pack when the pack has the file under its key
    /// (<c>SiteImagery/{siteId}/{file name}</c>), and from disk otherwise. Readable
    /// textures are always loaded from disk.
    /// </summary>
    public sealed class SitePhotoLoad {
        public const string Folder = "SiteImagery";
        /// <summary>The pack's key, or null when the file comes from disk.</summary>
        private readonly string key;
        /// <summary>The disk load, when the file comes from disk.</summary>
        public TextureLoad File { get; }
        /// <summary>Whether the file comes from the pack.</summary>
        public bool FromPack => key != null;

        /// <summary>
        /// Exactly one of the two is set: a key for a packed file, or a disk load.
        /// </summary>
        private SitePhotoLoad(string key, TextureLoad file) {
            this.key = key;
            File = file;
        }

        /// <summary>
        /// The directory and extension are dropped: site s1 with the path a/b/ortho.jpg gives
        /// SiteImagery/s1/ortho.
        /// </summary>
        public static string KeyOf(string siteId, string file) =>
            Folder + "/" + siteId + "/" + Path.GetFileNameWithoutExtension(file);

        /// <summary>Whether the project pack has the photograph at the path.</summary>
        public static bool InPack(string siteId, string path) =>
            !string.IsNullOrEmpty(siteId) && Packs.PackAssets.Has(KeyOf(siteId, path));

        /// <summary>
        /// Starts bringing a site's packed imagery in the background, ahead of its fit, so
        /// that the fit finds each file ready when it asks for it by its key.
        /// </summary>
        public static void StartSite(string siteId) {
            // Nothing is prefetched when the platform lacks async GPU readback or the
            // -contextGround launch argument is off. Otherwise every packed file under the site's
            // prefix is started as a Texture2D under the same key Start uses.
            if (string.IsNullOrEmpty(siteId) || !SystemInfo.supportsAsyncGPUReadback || LaunchArguments.Value("-contextGround") == "off") {
                return;
            }
            foreach (var key in Packs.PackAssets.KeysWithPrefix(Folder + "/" + siteId + "/")) {
                Prefetch.Start(key, typeof(Texture2D));
            }
        }

        /// <summary>Starts a load: textures readable (the GPU readback's source) or not.</summary>
        public static SitePhotoLoad Start(string siteId, string path, bool readable, bool mipmaps = true, bool pack = true, bool linear = false) {
            // Readable textures always come from disk. A packed one starts a prefetch by the same
            // key StartSite may already have started, and is taken later through Prefetch.
            if (pack && !readable && InPack(siteId, path)) {
                var key = KeyOf(siteId, path);
                Prefetch.Start(key, typeof(Texture2D));
                return new SitePhotoLoad(key, null);
            }
            return new SitePhotoLoad(null, TextureLoad.Start(path, readable, mipmaps, linear));
        }

        /// <summary>Whether the photograph is in hand.</summary>
        public bool IsDone => key != null ? Prefetch.Finished(key) : File.IsDone;

        /// <summary>The photograph, or throws when the pack lacks it.</summary>
        public Texture2D Take() {
            // A packed load that yields null throws rather than returning null; a disk load hands
            // over what its TextureLoad gives.
            if (key != null) {
                return Prefetch.Load<Texture2D>(key) ?? throw new System.IO.InvalidDataException("The project pack has no texture " + key + ". Rebuild the packs with this app (unity/tools/gb.sh build-packs).");
            }
            return File.Take();
        }
    }

    /// <summary>
    /// The planters building designs asked to be fitted, and how each is planted: every
    /// building mesh that carries planters adds them here, and they are filled together.
    /// </summary>
    public static class SitePlanters {
        /// <summary>
        /// One static list for the whole program, kept until Clear. Add appends without checking,
        /// so adding the same mesh twice lists its pots twice, and Plant plants every pot listed.
        /// </summary>
        private static readonly List<Buildings.BuildingMesh.Planter> planters = new List<Buildings.BuildingMesh.Planter>();
        /// <summary>The planters asked for so far.</summary>
        public static IReadOnlyList<Buildings.BuildingMesh.Planter> Current => planters;
        public static void Clear() => planters.Clear();
        public static void Add(Buildings.BuildingMesh mesh) => planters.AddRange(mesh.Planters);

        /// <summary>
        /// Returns the last index whose height and radius both fit, which is the largest stage only
        /// when stages grow with index. If none fits, 0 is returned anyway. Example: stages (1,
        /// 0.5), (2, 1), (3, 2) with limits 2.5 and 1.2 give 1.
        /// </summary>
        public static int StageThatFits(IReadOnlyList<(float height, float radius)> stages, float maxHeight, float maxRadius) {
            var best = 0;
            for (int i = 0; i < stages.Count; i++) {
                if (stages[i].height <= maxHeight && stages[i].radius <= maxRadius) {
                    best = i;
                }
            }
            return best;
        }

        public static int Plant(Vegetation.VegetationRenderer vegetation) {
            if (planters.Count == 0) {
                return 0;
            }
            if (vegetation == null) {
                Debug.Log($"Planters: no vegetation renderer, so {planters.Count} pots stand without plants.");
                return 0;
            }
            var planted = 0;
            foreach (var planter in planters) {
                var plant = Vegetation.VegetationSpecies.PlantKey(planter.Species);
                var species = Vegetation.VegetationSpecies.Load(plant);
                if (species == null && Vegetation.StandIns.WillArrive(plant)) {
                    var waiting = planter;
                    // The callback checks the renderer again because Unity's null test also
                    // catches a renderer destroyed before the species arrives; waiting keeps this
                    // pot for the callback.
                    Vegetation.StandIns.Wait(plant, arrived => {
                        if (vegetation != null) {
                            Put(vegetation, waiting, arrived);
                        }
                    });
                } else if (Put(vegetation, planter, species)) {
                    planted++;
                }
            }
            Debug.Log($"Planters: {planted} of {planters.Count} pots planted.");
            return planted;
        }

        /// <summary>Fills one pot: as many plants as the pot holds, each the largest stage
        /// that fits the pot, its variant, place and turn dealt from the pot's
        /// position.</summary>
        private static bool Put(Vegetation.VegetationRenderer vegetation, Buildings.BuildingMesh.Planter planter, Vegetation.VegetationSpecies species) {
            bool standIn = species != null && species.Split && Vegetation.VegetationRenderer.StandInOf(species) != null;
            if (species == null || species.variants.Count == 0 || (species.DrawableStage < 0 && !standIn)) {
                Debug.LogError($"Planters: species {planter.Species} has no model here, so its pot at {planter.Soil} stands empty. Run unity/tools/gb.sh setup and build again.");
                return false;
            }
            // The hash depends only on the soil's x and z, so the same pot always gets the same
            // variants, places and turns.
            var hash = Mathf.Abs(planter.Soil.x * 12.9898f + planter.Soil.z * 78.233f);
            // A count of zero or below still plants one.
            int n = Mathf.Max(1, planter.Count);
            int placed = 0;
            for (int i = 0; i < n; i++) {
                // Which variant this plant is: dealt from the pot's place and the plant's
                // index in it.
                var variant = ((int)(hash * 7.31f) + i) % species.variants.Count;
                var stages = new List<(float height, float radius)>();
                foreach (var s in species.variants[variant].stages) {
                    stages.Add((s.height, s.crownRadius));
                }
                var stage = StageThatFits(stages, planter.MaxHeight, planter.MaxRadius);
                // A plant split to streaming draws nothing until its meshes arrive, by the
                // level the renderer will settle on for it.
                var drawn = standIn ? stage : Mathf.Min(stage, species.DrawableStage);
                if (drawn > species.DrawableStage) {
                    Packs.StageGroupFetch.Waiting(species, drawn, species.DrawableStage);
                }
                // A single plant sits at the soil's centre. Several are spread evenly round a ring
                // at 0.4 of the soil radius, 360 / n degrees apart from a start angle taken from
                // the hash; three plants, for example, stand 120° apart.
                float phase = Mathf.Repeat(hash * 57.3f + i * 360f / n, 360f) * Mathf.Deg2Rad;
                var at = planter.Soil + (n > 1 ? new Vector3(Mathf.Cos(phase), 0, Mathf.Sin(phase)) * (0.4f * planter.SoilRadius) : Vector3.zero);
                // Each plant's turn about the vertical axis comes from the hash plus 137.5° per
                // plant index, wrapped to 0..360.
                var rotation = Quaternion.Euler(0, Mathf.Repeat(hash * 137.5f + i * 137.5f, 360f), 0);
                // A non-negative result from Add counts the plant as placed.
                if (vegetation.Add(species, variant, drawn, Matrix4x4.TRS(at, rotation, Vector3.one), Mathf.Repeat(hash * 0.618034f + i * 0.381966f, 1f), 1f, false, 0f, true) >= 0) {
                    placed++;
                }
            }
            // True only when every plant in the pot was placed.
            return placed == n;
        }
    }
}
