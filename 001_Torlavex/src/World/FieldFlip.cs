/*
 * Builds a short-lived animation over a site's field hexes. Rings gives each field hex a ring
 * number by stepping inward from the edge hexes. Build then turns each hex into a Card, with a
 * rest plane from RestPlane, a turning axis pointing away from the middle of the non-field hexes,
 * and a start time of ring × RingSeconds. Each Update advances an unscaled clock, and Draw
 * rebuilds one shared dynamic mesh from the cards whose time window is open, posed by Pose. When
 * the clock passes Seconds the object destroys itself, and OnDestroy frees the mesh and material
 * that Build made, so Attach is the way to create one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Torlavex.Live;
namespace Torlavex.World
{
    /// <summary>
    /// A brand-new field's flip: every field hex laid as a card on the ground at its hex and turned
    /// over, ring by ring inward from the field's edge.
    /// </summary>
    public sealed class FieldFlip : MonoBehaviour
    {
        public const float FlipSeconds = .4f;
        public const float RingSeconds = .12f;
        public const float FadeInSeconds = .1f;
        public const float LandedSeconds = .25f;
        public const float FadeOutSeconds = .45f;
        /// <summary>
        /// One card's whole life: .1 + .4 + .25 + .45 = 1.2 s. A new ring starts every .12 s, so
        /// about ten rings are on screen at once.
        /// </summary>
        public const float CardSeconds = FadeInSeconds + FlipSeconds + LandedSeconds + FadeOutSeconds;

        /// How high a card rises halfway through its flip, as a share of its radius.
        public const float RiseShare = .35f;

        /// Height above the ground a card rests at.
        public const float RestHeight = .30f;

        /// <summary>
        /// The card's thickness, split half above and half below its plane along the turned normal.
        /// </summary>
        public const float Thickness = .06f;

        /// Cards are shrunk toward their middle, leaving a gap between neighbours.
        public const float Inset = .92f;

        /// <summary>
        /// Given in sRGB; AddCard converts them to linear and sets their alpha. Pasture colours the
        /// top face, Gold the underside and Edge the rim.
        /// </summary>
        public static readonly Color Pasture = new Color(.36f, .47f, .25f);
        public static readonly Color Gold = new Color(.86f, .56f, .12f);
        public static readonly Color Edge = new Color(.55f, .35f, .09f);

        /// <summary>
        /// One hex's fixed data, computed once in Build. Middle is the rest point in world space.
        /// Corners are relative to Middle, already inset and lying in the rest plane. Start is the
        /// number of seconds after launch at which the card begins.
        /// </summary>
        sealed class Card
        {
            public string Id;
            public Vector3 Middle;
            public Vector3[] Corners;
            public Vector3 Normal;
            public Vector3 Axis;
            public float Radius;
            public float Start;
        }

        /// <summary>
        /// The last ring's start plus one card's life; for example, rings 0 to 4 give 4 × .12 + 1.2
        /// = 1.68 s.
        /// </summary>
        public float Seconds { get; private set; }
        public int RingCount { get; private set; }
        public int CardCount => cards.Length;
        public bool Running => age < Seconds;

        /// Most hexes ever on screen at once during the run — what the test asserts on.
        public int MostShownForTest { get; private set; }
        /// <summary>
        /// Counts Draw calls, including the one Build makes before the first Update.
        /// </summary>
        public int FramesForTest { get; private set; }

        /// <summary>
        /// Starts as an empty array rather than null, so CardCount and Draw work before Build fills
        /// it.
        /// </summary>
        Card[] cards = Array.Empty<Card>();
        Mesh mesh;
        Material material;
        float age;
        /// <summary>
        /// These lists are reused by every Draw, which clears them first, so a frame allocates no
        /// new lists.
        /// </summary>
        readonly List<Card> shown = new List<Card>();
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Vector3> normals = new List<Vector3>();
        readonly List<Color> colors = new List<Color>();
        readonly List<int> triangles = new List<int>();
        /// <summary>
        /// Scratch corner buffers for one card; AddCard grows them when a hex has more than eight
        /// corners.
        /// </summary>
        Vector3[] top = new Vector3[8];
        Vector3[] bottom = new Vector3[8];

        /// <summary>
        /// Returns null and logs a message when the material is missing or the field has no rings.
        /// Otherwise it creates the object under the parent, keeping local placement, and builds
        /// it. groundY takes a site x and z and returns the ground height there.
        /// </summary>
        public static FieldFlip Attach(
            Transform parent, SiteData site, Func<float, float, float> groundY, Material ghost)
        {
            if (ghost == null)
            {
                UnityEngine.Debug.LogError("Field flip: no preview material, so the field's hexes do not flip.");
                return null;
            }
            // Rings are worked out before any object exists, so an empty field creates nothing.
            var rings = Rings(site);
            if (rings.Count == 0)
            {
                UnityEngine.Debug.Log("Field flip: the site has no field hexes to flip.");
                return null;
            }
            var flip = new GameObject("Field flip").AddComponent<FieldFlip>();
            flip.transform.SetParent(parent, false);
            flip.Build(site, rings, groundY, ghost);
            return flip;
        }

        /// <summary>
        /// Every field hex with its ring: how many hexes it lies from the field's edge, where an edge
        /// hex borders a hex outside the field that is not drawn as surroundings.
        /// </summary>
        public static List<(string id, int ring)> Rings(SiteData site)
        {
            var rings = new List<(string id, int ring)>();
            // A missing site, tutorial, field list or cell index all give an empty list.
            var claimed = site?.tutorial?.field;
            if (claimed == null || claimed.Count == 0 || site.CellsByIndex == null)
                return rings;

            // FieldSet answers membership questions, while the field list sets the visiting order;
            // duplicates in the list are skipped through found.
            var field = site.tutorial.FieldSet;
            var found = new Dictionary<string, int>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            // A claimed hex is ring 0 when at least one known neighbour lies outside the field and
            // is not drawn as surroundings. Neighbours that are drawn as surroundings, or whose
            // ids are unknown, do not make an edge.
            foreach (var id in site.tutorial.field)
            {
                if (found.ContainsKey(id) || !site.CellsByIndex.TryGetValue(id, out var cell))
                    continue;
                foreach (var next in cell.neighbors ?? new List<string>())
                {
                    if (field.Contains(next) || !site.CellsByIndex.TryGetValue(next, out var beyond))
                        continue;
                    if (!site.DrawnAsSurroundings(beyond))
                    {
                        found[id] = 0;
                        queue.Enqueue(id);
                        // One qualifying neighbour is enough, so the hex is queued only once.
                        break;
                    }
                }
            }
            // A breadth-first walk through field hexes only. Each hex gets its parent's ring plus
            // one the first time it is reached, which is its fewest steps to an edge. For example,
            // edge hex A is ring 0, its field neighbour B is ring 1, and B's unvisited neighbour C
            // is ring 2.
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                foreach (var next in site.CellsByIndex[id].neighbors ?? new List<string>())
                {
                    if (!field.Contains(next) || found.ContainsKey(next) || !site.CellsByIndex.ContainsKey(next))
                        continue;
                    found[next] = found[id] + 1;
                    queue.Enqueue(next);
                }
            }
            // A claimed hex cut off from the edge (a hole the search cannot reach) gets its distance to
            // the nearest edge hex in hex spacings, so every claimed hex has a ring.
            var frontier = new List<SiteData.Cell>();
            // The ring-0 cells are the only reference points for hexes the walk could not reach.
            foreach (var entry in found)
            {
                var id = entry.Key;
                if (entry.Value == 0) frontier.Add(site.CellsByIndex[id]);
            }
            foreach (var id in site.tutorial.field)
            {
                if (found.ContainsKey(id) || !site.CellsByIndex.TryGetValue(id, out var cell))
                    continue;
                // Neighbouring hex centres lie √3 × the corner radius apart. For example, radius 1
                // gives a spacing of about 1.732, and a nearest edge centre 5.2 away gives 5.2 /
                // 1.732 ≈ 3.0, so ring 3. With no edge hexes, or no boundary (spacing 0), the ring
                // is 0.
                var spacing = Mathf.Sqrt(3f) * Radius(cell);
                var nearest = float.MaxValue;
                foreach (var seed in frontier)
                    nearest = Mathf.Min(nearest, new Vector2(seed.x - cell.x, seed.z - cell.z).magnitude);
                found[id] = frontier.Count == 0 || spacing <= 0f
                    ? 0 : Mathf.Max(0, Mathf.RoundToInt(nearest / spacing));
            }
            foreach (var entry in found) rings.Add((entry.Key, entry.Value));
            // Sorting by ring, then by ordinal id, makes the order independent of dictionary
            // order.
            rings.Sort((a, b) => a.ring != b.ring ? a.ring.CompareTo(b.ring)
                : string.CompareOrdinal(a.id, b.id));
            return rings;
        }

        /// <summary>
        /// The plane a hex's card rests in: a least-squares fit of the ground height over the cell's
        /// centre and rim, raised until it clears those points and the ground along every rim edge,
        /// then lifted by <see cref="RestHeight"/>. Returns the height at the centre and the slopes.
        /// </summary>
        public static (float height, float slopeX, float slopeZ) RestPlane(
            SiteData.Cell cell, Func<float, float, float> groundY)
        {
            // Sample 0 is the centre, and the rim samples are taken relative to it, so the plane's
            // constant term is its height at the centre. The boundary must not be null; Build only
            // calls this with three or more corners.
            var n = cell.boundary.Count;
            var px = 0f; var pz = 0f; var ph = 0f;
            var heights = new (float x, float z, float h)[n + 1];
            heights[0] = (0f, 0f, groundY(cell.x, cell.z));
            for (var i = 0; i < n; i++)
            {
                var x = cell.boundary[i].x - cell.x;
                var z = cell.boundary[i].z - cell.z;
                heights[i + 1] = (x, z, groundY(cell.x + x, cell.z + z));
            }
            foreach (var (x, z, h) in heights) { px += x; pz += z; ph += h; }
            px /= heights.Length; pz /= heights.Length; ph /= heights.Length;

            // Solves the least-squares normal equations for h = a·x + b·z on mean-centred samples.
            // A near-zero determinant (degenerate samples) leaves a and b at 0, giving a flat
            // plane at the mean height.
            var sxx = 0f; var sxz = 0f; var szz = 0f; var sxy = 0f; var szy = 0f;
            foreach (var (x, z, h) in heights)
            {
                var dx = x - px; var dz = z - pz; var dh = h - ph;
                sxx += dx * dx; sxz += dx * dz; szz += dz * dz; sxy += dx * dh; szy += dz * dh;
            }
            var det = sxx * szz - sxz * sxz;
            float a = 0f, b = 0f;
            if (det > 1e-6f)
            {
                a = (sxy * szz - szy * sxz) / det;
                b = (szy * sxx - sxy * sxz) / det;
            }
            var offset = ph - a * px - b * pz;     // height = offset + a·x + b·z

            // Raised just enough that no one point sits above the plane.
            var lift = 0f;
            void Clear((float x, float z, float h) p) =>
                lift = Mathf.Max(lift, p.h - (offset + a * p.x + b * p.z));
            foreach (var p in heights) Clear(p);
            for (var i = 0; i < n; i++)
            {
                // The index wraps, so the last edge closes back to corner 0.
                var j = (i + 1) % n;
                var mx = (heights[i + 1].x + heights[j + 1].x) * .5f;
                var mz = (heights[i + 1].z + heights[j + 1].z) * .5f;
                // The edge's midpoint, and halfway from the centre to that midpoint and to the corner.
                foreach (var m in new[] {
                    (mx, mz),
                    (mx * .5f, mz * .5f),
                    (heights[i + 1].x * .5f, heights[i + 1].z * .5f) })
                    Clear((m.Item1, m.Item2, groundY(cell.x + m.Item1, cell.z + m.Item2)));
            }
            // Plane height at the centre plus lift plus RestHeight. The slopes are the change in
            // height per unit of site x and z.
            return (offset + lift + RestHeight, a, b);
        }

        /// <summary>
        /// The mean distance from the centre to the corners on the ground plane. It is 0 with no
        /// boundary, which Rings treats as ring 0.
        /// </summary>
        static float Radius(SiteData.Cell cell)
        {
            if (cell.boundary == null || cell.boundary.Count == 0) return 0f;
            var total = 0f;
            foreach (var point in cell.boundary)
                total += new Vector2(point.x - cell.x, point.z - cell.z).magnitude;
            return total / cell.boundary.Count;
        }

        void Build(SiteData site, List<(string id, int ring)> rings, Func<float, float, float> groundY, Material ghost)
        {
            // The middle of the hexes outside the field: every card turns over away from it.
            Vector3 yard = Vector3.zero; var hexes = 0;
            // The mean Unity position of project cells outside the field, taken at height 0; it
            // stays at zero when there are none.
            foreach (var cell in site.ProjectCells) if (!site.InField(cell))
            {
                yard += SiteFrame.ToUnity(cell.x, 0, cell.z);
                hexes++;
            }
            if (hexes > 0) yard /= hexes;

            var all = new List<Card>(rings.Count);
            var clock = Stopwatch.StartNew();
            foreach (var (id, ring) in rings)
            {
                var cell = site.CellsByIndex[id];
                // Cells with fewer than three corners make no card and do not count toward
                // RingCount.
                if (cell.boundary == null || cell.boundary.Count < 3) continue;
                var middle = SiteFrame.ToUnity(cell.x, 0f, cell.z);

                // Laid on the ground: the card rests in the plane fitted to the hex's ground.
                var (restHeight, slopeX, slopeZ) = RestPlane(cell, groundY);
                // The z slope takes the opposite sign both here and in the corner heights below,
                // so the two agree: the dot product of each corner with this normal is zero, and
                // every corner lies in the card's plane.
                var normal = new Vector3(-slopeX, 1f, slopeZ).normalized;
                var corners = new Vector3[cell.boundary.Count];
                for (var i = 0; i < corners.Length; i++)
                {
                    // Scaling by Inset (.92) leaves an 8% gap toward each neighbour.
                    var at = (SiteFrame.ToUnity(cell.boundary[i].x, 0, cell.boundary[i].z) - middle) * Inset;
                    at.y = slopeX * at.x - slopeZ * at.z;
                    corners[i] = at;
                }
                // The horizontal direction from the yard to the hex; Vector3.forward is used when
                // the hex sits within 0.01 of the yard.
                var outward = middle - yard; outward.y = 0f;
                outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : Vector3.forward;
                var axis = Vector3.Cross(Vector3.up, outward);
                // If a +90° turn about the axis tips up away from outward, the axis is reversed,
                // so the top always tips away from the yard. The axis is then projected into the
                // card's plane, so the turn happens about a line lying in the card.
                if (Vector3.Dot(Quaternion.AngleAxis(90f, axis) * Vector3.up, outward) < 0f) axis = -axis;
                axis = Vector3.ProjectOnPlane(axis, normal).normalized;

                all.Add(new Card
                {
                    Id = id,
                    Middle = middle + Vector3.up * restHeight,
                    Corners = corners,
                    Normal = normal,
                    Axis = axis,
                    Radius = Radius(cell),
                    Start = ring * RingSeconds,
                });
                // The highest built ring plus one.
                RingCount = Mathf.Max(RingCount, ring + 1);
            }
            cards = all.ToArray();
            Seconds = (RingCount - 1) * RingSeconds + CardSeconds;

            // A private copy of the material, so these overrides leave the shared one alone;
            // OnDestroy destroys it. Back-face culling pairs with Triangle, which winds every
            // triangle toward its face's normal.
            material = new Material(ghost) { name = "Field flip" };
            material.SetTexture("_BaseMap", Texture2D.whiteTexture);
            material.SetColor("_BaseColor", Color.white);
            material.SetFloat("_Tint", 0f);
            material.SetFloat("_Opacity", 1f);
            material.SetFloat("_Lit", 1f);
            material.SetFloat("_Cutoff", 0f);
            material.SetFloat("_Cull", (float)CullMode.Back);
            material.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.LessEqual);

            mesh = new Mesh { name = "Field flip" };
            // Marked dynamic because Draw rewrites the mesh every frame.
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var shown = gameObject.AddComponent<MeshRenderer>();
            shown.sharedMaterial = material;
            shown.shadowCastingMode = ShadowCastingMode.Off;
            shown.receiveShadows = false;
            shown.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            shown.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            shown.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

            UnityEngine.Debug.Log(
                $"Field flip: {cards.Length} hexes in {RingCount} rings over {Seconds:0.0} s; " +
                $"cards laid on the ground in {clock.Elapsed.TotalMilliseconds:0.0} ms.");
            // Drawing once here fills the mesh before the first Update; at age 0, ring 0's cards
            // are present with alpha 0.
            Draw();
        }

        void Update()
        {
            // Unscaled time keeps the run going when the time scale is paused or slowed.
            age += Time.unscaledDeltaTime;
            // The last frame destroys the object instead of drawing.
            if (!Running) { Destroy(gameObject); return; }
            Draw();
        }

        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
        }

        void Draw()
        {
            // A card is shown while its local time is in [0, CardSeconds).
            shown.Clear();
            foreach (var card in cards)
            {
                var local = age - card.Start;
                if (local >= 0f && local < CardSeconds) shown.Add(card);
            }
            var eye = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            // Sorted far to near from the main camera, or from the origin without one, so
            // translucent cards in this single mesh blend back to front.
            shown.Sort((a, b) => (b.Middle - eye).sqrMagnitude.CompareTo((a.Middle - eye).sqrMagnitude));

            vertices.Clear(); normals.Clear(); colors.Clear(); triangles.Clear();
            foreach (var card in shown) AddCard(card, age - card.Start);
            // Clearing first means the old triangle indices never refer past a shorter new vertex
            // list.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetColors(colors);
            // Bounds are recomputed so culling follows the rising, turning cards.
            mesh.SetTriangles(triangles, 0, calculateBounds: true);
            MostShownForTest = Mathf.Max(MostShownForTest, shown.Count);
            FramesForTest++;
        }

        /// <summary>
        /// Exposed so the test can assert the gesture's shape without taking a screenshot of it.
        /// <paramref name="local"/> is seconds since the card began; angle is the share of the half
        /// turn done, rise goes from 0 up to 1 and back, alpha is in 0..1.
        /// </summary>
        public static (float angle, float rise, float alpha) Pose(float local)
        {
            // The angle stays 0 through the fade-in, eases from 0 to 1 over FlipSeconds, then
            // holds at 1. For example, local .3 gives (.3 − .1) / .4 = .5, which smoothsteps to
            // .5, so rise = sin(π/2) = 1.
            var angle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((local - FadeInSeconds) / FlipSeconds));
            var rise = Mathf.Sin(Mathf.PI * angle);
            const float held = FadeInSeconds + FlipSeconds + LandedSeconds;
            // Alpha ramps from 0 to 1 over the first .1 s, holds, then falls over .45 s after held
            // (.75 s). For example, local 1.0 gives 1 − .25 / .45 ≈ .44, reaching 0 at 1.2 s.
            var alpha = local < FadeInSeconds ? local / FadeInSeconds
                : local > held ? 1f - (local - held) / FadeOutSeconds
                : 1f;
            return (angle, rise, Mathf.Clamp01(alpha));
        }

        void AddCard(Card card, float local)
        {
            var (angle, rise, alpha) = Pose(local);

            // A full flip is 180° about the card's own axis.
            var rotation = Quaternion.AngleAxis(angle * 180f, card.Axis);
            var normal = rotation * card.Normal;
            // Rising lifts the middle straight up; at rise 1 and radius 1, that is .35 units.
            var middle = card.Middle + Vector3.up * (rise * RiseShare * card.Radius);
            var offset = normal * (Thickness * .5f);
            var n = card.Corners.Length;
            if (top.Length < n) { top = new Vector3[n]; bottom = new Vector3[n]; }
            for (var i = 0; i < n; i++)
            {
                // Corners turn about the card's middle, then split into top and bottom by half the
                // thickness.
                var corner = middle + rotation * card.Corners[i];
                top[i] = corner + offset;
                bottom[i] = corner - offset;
            }

            // Pasture on top, fading out as the card turns; gold underneath.
            Face(middle + offset, top, n, normal, ToLinear(Pasture, 1f - angle));
            Face(middle - offset, bottom, n, -normal, ToLinear(Gold));
            var rimColor = ToLinear(Edge);
            // One quad per edge joins the top and bottom rings, facing out from the top centre
            // through that edge's midpoint.
            for (var i = 0; i < n; i++)
            {
                var j = (i + 1) % n;
                var outward = ((top[i] + top[j]) * .5f - (middle + offset)).normalized;
                Quad(top[i], top[j], bottom[j], bottom[i], outward, rimColor);
            }

            // Converts to linear and sets alpha to the pose alpha times share.
            Color ToLinear(Color srgb, float share = 1f)
            {
                var c = srgb.linear;
                c.a = alpha * share;
                return c;
            }
        }

        /// <summary>
        /// A fan: a centre vertex, then the count rim vertices, and one triangle from the centre to
        /// each consecutive rim pair, wrapping at the end. Each face gets its own vertices, so
        /// normals and colours do not blend across faces.
        /// </summary>
        void Face(Vector3 middle, Vector3[] ring, int count, Vector3 normal, Color color)
        {
            int at = vertices.Count;
            Vertex(middle, normal, color);
            for (var i = 0; i < count; i++) Vertex(ring[i], normal, color);
            for (var i = 0; i < count; i++) Triangle(at, at + 1 + i, at + 1 + (i + 1) % count, normal);
        }

        /// <summary>
        /// Four fresh vertices split into triangles a-b-c and a-c-d.
        /// </summary>
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Color color)
        {
            int at = vertices.Count;
            Vertex(a, normal, color); Vertex(b, normal, color);
            Vertex(c, normal, color); Vertex(d, normal, color);
            Triangle(at, at + 1, at + 2, normal);
            Triangle(at, at + 2, at + 3, normal);
        }

        void Vertex(Vector3 position, Vector3 normal, Color color)
        {
            vertices.Add(position); normals.Add(normal); colors.Add(color);
        }

        /// Winding follows the face it is meant for.
        void Triangle(int a, int b, int c, Vector3 normal)
        {
            // When the cross product of the two edges points against the intended normal, b and c
            // are swapped. Every triangle then winds the same way relative to its face's normal,
            // whatever order its points came in.
            var facing = Vector3.Dot(Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]), normal);
            triangles.Add(a);
            if (facing >= 0f) { triangles.Add(b); triangles.Add(c); }
            else { triangles.Add(c); triangles.Add(b); }
        }
    }
}
