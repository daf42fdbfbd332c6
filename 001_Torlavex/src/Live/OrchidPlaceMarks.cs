/*
 * Draws the marks shown while an orchid is being placed: a sleeve-shaped mesh hugging the surface
 * it would go on, a camera-facing ghost ring at the candidate spot, and a fading sign after a
 * refused placement. Attach must be called first; it loads the shader and creates the four hidden
 * renderers, their materials and the two shared meshes. Each LateUpdate then reads the
 * controller's current hold and camera and shows, sizes and colours each part. The sleeve is
 * rebuilt only when the held target changes, or once a second while it stays the same. A tree's
 * wood surface is also cached in woodKept while its inputs match, and OnDestroy frees the meshes
 * and materials that Attach created.
 */
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.Vegetation;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
    /// <summary>The client place marks for an orchid: the host surface it would be placed on, a ghost marker
    /// facing the camera where it would stand, and a fading sign where a placement was refused.</summary>
    [DefaultExecutionOrder(200)]
    public sealed class OrchidPlaceMarks : MonoBehaviour
    {
        /// <summary>
        /// Path handed to Resources.Load, so the shader must sit under a Resources folder at this
        /// path or Attach returns null.
        /// </summary>
        public const string ShaderResource = "Outline/OrchidMarks";

        // The sleeve grid: height rows by yaw columns.
        private const int Rings = 14;
        /// <summary>
        /// Rows builds Rings+1 rows of Segments+1 vertices, so column 0 and column Segments both
        /// sit at yaw 0 and 360, and the texture's u can run from 0 to 1 without wrapping.
        /// </summary>
        private const int Segments = 20;
        // Size of the ghost marker in screen points, with a floor in metres.
        private const float RingPoints = 13f;
        private const float RingLeastMeters = 0.12f;
        // Pad of the host highlight in screen points, with a floor in metres.
        private const float PadPoints = 2.5f;
        private const float PadLeastMeters = 0.02f;
        // How long a refusal stays up, and the shown share of the opacity when hidden and when only hovered.
        private const float NoSeconds = 0.8f;
        private const float HiddenShare = 0.35f;
        private const float HoverShare = 0.55f;
        /// <summary>
        /// Upper limit for any sleeve row height in Rows, whatever the band asks for.
        /// </summary>
        private const float SleeveTopMeters = 5f;

        private static readonly Color OkColor = new(0.45f, 1f, 0.55f, 0.95f);
        private static readonly Color RefusedColor = new(1f, 0.38f, 0.32f, 0.95f);
        private static readonly Color NoColor = new(0.93f, 0.93f, 0.93f, 0.9f);
        private static readonly Color HostColor = new(0.82f, 1f, 0.84f, 0.6f);
        /// <summary>
        /// Shader property ids are looked up once here and reused by Paint every frame.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int PadId = Shader.PropertyToID("_Pad");
        private static readonly int ModeId = Shader.PropertyToID("_Mode");

        /// <summary>
        /// Set only by Attach; when it is null, LateUpdate hides every part.
        /// </summary>
        private SiteController controller;
        private MeshRenderer hostSeen, hostHidden;
        private MeshRenderer ring, no;

        /// <summary>
        /// sleeve is rebuilt in place by BuildSleeve and shared by both host renderers; quad is
        /// shared by the ring and the no sign.
        /// </summary>
        private Mesh sleeve, quad;
        /// <summary>
        /// Identifies what the sleeve was last built for; null means there is currently no sleeve
        /// to show.
        /// </summary>
        private string sleeveKey;
        private float sleeveBuiltAt;
        /// <summary>
        /// Base point of the current host, used for the pad's screen-size estimate and as the
        /// fallback position in Rows.
        /// </summary>
        private Vector3 sleeveFoot;

        /// <summary>
        /// One property block is reused for all four renderers; Paint clears it before each use.
        /// </summary>
        private MaterialPropertyBlock block;
        /// <summary>
        /// Build buffers kept between rebuilds and cleared at the start of BuildSleeve, so Wood and
        /// Rows only append to them.
        /// </summary>
        private readonly List<Vector3> vertices = new();
        private readonly List<Vector3> normals = new();
        private readonly List<Vector2> uvs = new();
        private readonly List<int> triangles = new();

        // The last wood surface built from a bark mesh, reused while its inputs stay the same.
        private const float WoodLevelStep = 0.04f;
        /// <summary>
        /// Keys (mesh reference, matrix, pad radius, top and both band arrays) plus copies of the
        /// built geometry, which is replayed into the buffers on a match.
        /// </summary>
        private (BarkMesh Mesh, Matrix4x4 Matrix, float RingWidth, float RingTop, float[] Top, float[] Bottom,
            Vector3[] Vertices, (Vector3[] Normals, Vector2[] Uvs, int[] Triangles) Geometry)? woodKept;

        /// <summary>
        /// Creates the holder under parent and wires every part. block, sleeve and quad are
        /// assigned before Part is called because the parts take the meshes directly.
        /// </summary>
        public static OrchidPlaceMarks Attach(Transform parent, SiteController controller)
        {
            Shader shader = Resources.Load<Shader>(ShaderResource);
            // With no shader, nothing is created and the caller gets null.
            if (shader == null)
            {
                Debug.LogError($"{nameof(OrchidPlaceMarks)}: no shader at Resources/{ShaderResource}");
                return null;
            }

            GameObject holder = new GameObject("Orchid place marks");
            OrchidPlaceMarks marks = holder.AddComponent<OrchidPlaceMarks>();
            marks.transform.SetParent(parent, false);
            marks.controller = controller;
            marks.block = new MaterialPropertyBlock();
            marks.sleeve = new Mesh { name = "orchid host sleeve" };
            marks.sleeve.MarkDynamic();
            marks.quad = Quad();

            marks.hostSeen = marks.Part("host seen", marks.sleeve,
                MakeStencilEmission("Orchid host seen", CompareFunction.LessEqual, 3010, 2, shader));
            marks.hostHidden = marks.Part("host hidden", marks.sleeve,
                MakeStencilEmission("Orchid host hidden", CompareFunction.Greater, 3011, 2, shader));
            marks.ring = marks.Part("ghost ring", marks.quad,
                MakeStencilEmission("Orchid ghost ring", CompareFunction.Always, 3990, 0, shader));
            marks.no = marks.Part("no", marks.quad,
                MakeStencilEmission("Orchid no", CompareFunction.Always, 3991, 0, shader));
            return marks;
        }

        /// <summary>
        /// Every part is a child of this component's object, draws no shadows and starts disabled
        /// until LateUpdate turns it on.
        /// </summary>
        private MeshRenderer Part(string name, Mesh mesh, Material material)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
            return renderer;
        }

        /// <summary>
        /// Each part gets its own material instance, with its depth test, cull value and render
        /// queue written as floats for the shader to read.
        /// </summary>
        private static Material MakeStencilEmission(string name, CompareFunction test, int queue, int cull, Shader shader)
        {
            Material material = new Material(shader) { name = name, renderQueue = queue };
            material.SetFloat("_ZTest", (float)test);
            material.SetFloat("_Cull", cull);
            return material;
        }

        private static Mesh Quad()
        {
            // A 1 x 1 quad in the XY plane; Face turns its +z away from the camera.
            Mesh mesh = new Mesh { name = "orchid mark quad" };
            mesh.SetVertices(new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
            });
            // Normals point along -z, which Face turns toward the camera.
            mesh.SetNormals(new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back });
            mesh.SetUVs(0, new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            // The bounds are set to 2 units on each side, wider than the unit quad.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            return mesh;
        }

        /// <summary>
        /// DefaultExecutionOrder(200) makes this LateUpdate run after scripts with a lower order in
        /// the same frame.
        /// </summary>
        void LateUpdate()
        {
            Camera camera = controller != null ? controller.OrchidCamera : null;
            // hold is null unless the orchid gesture is active, which hides the host and ring but
            // not the no sign.
            OrchidHold? hold = controller != null && controller.OrchidGesture ? controller.OrchidHoldNow : null;
            if (camera == null)
            {
                hostSeen.enabled = hostHidden.enabled = ring.enabled = no.enabled = false;
                return;
            }
            float perPoint = controller.OrchidPixelsPerPoint;
            ShowHost(hold, camera, perPoint);
            ShowRing(hold, camera, perPoint);
            ShowNo(camera, perPoint);
        }

        /// <summary>World metres one screen pixel spans at a point, at its own distance down the view.</summary>
        private static float PerPixel(Camera camera, Vector3 at)
        {
            // Depth is measured along the camera's forward axis, not as straight-line distance,
            // and held at 0.1 or more. For a 60° field of view at depth 10 on a 1080-pixel screen:
            // 2·10·tan 30° ≈ 11.55 m, divided by 1080 gives about 0.0107 m per pixel.
            float depth = Mathf.Max(0.1f, Vector3.Dot(at - camera.transform.position, camera.transform.forward));
            return 2f * depth * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad)
                / Mathf.Max(1, Screen.height);
        }

        private void ShowHost(OrchidHold? hold, Camera camera, float perPoint)
        {
            // The tree key also includes the decor item and variant, because the mount's pad width
            // changes which wood triangles Wood keeps.
            string key = hold is { Kind: OrchidHostKind.Tree }
                ? $"tree {hold.Value.Tree} {controller.DecorItem} {controller.DecorVariant}"
                : hold is { Kind: OrchidHostKind.Stump }
                    ? $"stump {hold.Value.Stump}"
                    : hold is { Kind: OrchidHostKind.Holder }
                        ? hold.Value.Holder is { } held ? $"holder {held.Item1} {held.Item2}" : null
                        : null;
            // A failed build leaves sleeveKey null, so the non-null key differs next frame and the
            // build is retried every frame until it succeeds.
            if (key != sleeveKey || key != null && Time.unscaledTime - sleeveBuiltAt > 1f)
            {
                // Rebuilt when the thing held changes, and once a second while it stays held.
                sleeveKey = key;
                sleeveBuiltAt = Time.unscaledTime;
                if (key == null || !BuildSleeve(hold.Value))
                {
                    sleeveKey = null;
                }
            }
            // show being true implies the key was non-null, so hold has a value for the .Value
            // reads below.
            bool show = sleeveKey != null;
            hostSeen.enabled = hostHidden.enabled = show;
            if (!show) return;

            // The highlight is padded by a few screen points, held at a floor in metres.
            float pad = Mathf.Max(PadLeastMeters, PadPoints * perPoint * PerPixel(camera, sleeveFoot));
            Color color = HostColor;
            // From 0.6 alpha, hovering without a press gives 0.33, Off halves that to 0.165, and
            // the hidden pass then takes 35% of the result.
            if (!hold.Value.Pressed) color.a *= HoverShare;
            if (hold.Value.Off) color.a *= 0.5f;
            Paint(hostSeen, color, pad, mode: 0);
            color.a *= HiddenShare;
            Paint(hostHidden, color, pad, mode: 0);
        }

        private void ShowRing(OrchidHold? hold, Camera camera, float perPoint)
        {
            // The ring shows only when the hold carries a ghost position.
            if (hold is not { Ghost: { } at }) { ring.enabled = false; return; }
            ring.enabled = true;

            Color color = hold.Value.Off ? NoColor : hold.Value.Ok ? OkColor : RefusedColor;
            if (!hold.Value.Pressed) color.a *= HoverShare;
            Face(ring.transform, camera, at, Mathf.Max(RingLeastMeters, RingPoints * perPoint * PerPixel(camera, at)));
            // Mode 2 is the same mode the no sign uses, and it is picked here when the hold is
            // Off.
            Paint(ring, color, 0f, hold.Value.Off ? 2 : 1);
        }

        private void ShowNo(Camera camera, float perPoint)
        {
            if (controller.OrchidNo is not { } shown
                || Time.unscaledTime - shown.Item2 > NoSeconds) { no.enabled = false; return; }
            var (at, started) = shown;

            float age = (Time.unscaledTime - started) / NoSeconds;
            no.enabled = true;
            Color color = NoColor;
            // The alpha falls as 1 − age² while the size grows by up to 25%. At age 0.5 the alpha
            // is 0.9·0.75 = 0.675 and the scale is ×1.125.
            color.a *= 1f - age * age;
            Face(no.transform, camera, at, Mathf.Max(RingLeastMeters, RingPoints * perPoint * PerPixel(camera, at)) * (1f + 0.25f * age));
            Paint(no, color, 0f, mode: 2);
        }

        private static void Face(Transform part, Camera camera, Vector3 at, float radius)
        {
            // LookRotation points +z from the camera toward the point, with the camera's up kept,
            // so the quad's -z normals face the viewer.
            part.SetPositionAndRotation(at, Quaternion.LookRotation(at - camera.transform.position, camera.transform.up));
            // The quad is 1 unit across, so scaling by twice the radius gives a ring of that
            // radius.
            part.localScale = Vector3.one * (radius * 2f);
        }

        private void Paint(Renderer renderer, Color color, float pad, int mode)
        {
            // Clearing first means no property from an earlier Paint on another renderer carries
            // over.
            block.Clear();
            block.SetColor(ColorId, color);
            block.SetFloat(PadId, pad);
            block.SetFloat(ModeId, mode);
            renderer.SetPropertyBlock(block);
        }

        // The surface of the thing held: a tree through its bark (or a plain round when it has none), a stump
        // through its seat, or a placed decor item as a round of its footprint.
        private bool BuildSleeve(OrchidHold hold)
        {
            vertices.Clear();
            normals.Clear();
            uvs.Clear();
            triangles.Clear();

            IWorldView view = controller.View;
            // Each case sets sleeveFoot and fills the buffers, or returns false before touching
            // the mesh.
            if (view == null) return false;

            switch (hold.Kind)
            {
                case OrchidHostKind.Tree:
                {
                    if (!view.PlantExtent(hold.Tree, null, out Vector3 foot, out _, out _)) return false;
                    sleeveFoot = foot;
                    bool fine = view.BarkSurfaceOf(hold.Tree, out BarkSurface bark) && bark.Ok;
                    // The band samples OrchidBandOn at the yaw rounded to whole degrees, scales
                    // both ends down by 100, and never lets the high end fall below the low.
                    System.Func<float, (float Low, float High)> band = yaw =>
                    {
                        SiteController.OrchidBand b = controller.OrchidBandOn(hold.Tree, foot, Mathf.RoundToInt(yaw), true);
                        return (b.Low / 100f, Mathf.Max(b.Low, b.High) / 100f);
                    };
                    // A fine trunk wears the wood surface itself; otherwise the bark's spots or a plain round.
                    bool wood = fine && bark.Fine && Wood(bark, band);
                    // Without a usable bark surface, the sleeve is a round of RingLeastMeters
                    // radius around the foot. With bark but no wood mesh, it follows bark.Spot,
                    // and spots that miss fall back to Rows' stacking.
                    if (!fine) Rows(band,
                        (yaw, up) => Round(foot, RingLeastMeters, yaw, up));
                    else if (!wood) Rows(band,
                        (yaw, up) => bark.Spot(yaw, up, out Vector3 at, out Vector3 away)
                            ? (at, away)
                            : null);
                    break;
                }
                case OrchidHostKind.Stump:
                {
                    if (!StumpSeats.Find(hold.Stump, out StumpSeats.Seat seat)) return false;
                    // The foot is the seat's top lowered by its height.
                    Vector3 foot = seat.Top - Vector3.up * seat.Height;
                    sleeveFoot = foot;
                    Rows(_ => (0.03f, seat.Height),
                        (yaw, up) =>
                        {
                            // up is turned into a fraction of the seat height, kept within
                            // 0.02–0.99. The height floor of 0.05 avoids dividing by a near-zero
                            // height.
                            seat.Side(yaw, Mathf.Clamp(up / Mathf.Max(seat.Height, 0.05f), 0.02f, 0.99f),
                                out Vector3 at, out Vector3 away);
                            return (at, away);
                        });
                    break;
                }
                case OrchidHostKind.Holder:
                {
                    // A placed decor item: a round of its catalog footprint around its foot.
                    if (hold.Holder is not { } holder || view.Decor?.FootOf(holder.Item1, holder.Item2) is not { } foot)
                        return false;
                    sleeveFoot = foot;
                    float radius = 0.2f;
                    if (controller.DecorItemOf(holder) is { } item
                        && Torlavex.Play.Decor.Catalog.TryGetValue(item, out Torlavex.Play.Decor.Entry catalog) && catalog.FootprintCm > 0)
                    {
                        // The footprint reads as a diameter in cm, so dividing by 200 gives a
                        // radius in metres: 60 cm gives 0.3 m. The result is never below
                        // RingLeastMeters.
                        radius = Mathf.Max(RingLeastMeters, catalog.FootprintCm / 200f);
                    }
                    // Block sleeves span a fixed band of 0.03 to 0.45 at every yaw.
                    Rows(_ => (0.03f, 0.45f), (yaw, up) => Round(foot, radius, yaw, up));
                    break;
                }
                default:
                    return false;
            }

            // Reached only after a case has filled the buffers.
            sleeve.Clear();
            // More than 65535 vertices need 32-bit indices.
            sleeve.indexFormat = vertices.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
            sleeve.SetVertices(vertices);
            sleeve.SetNormals(normals);
            sleeve.SetUVs(0, uvs);
            sleeve.SetTriangles(triangles, 0);
            sleeve.RecalculateBounds();
            Bounds bounds = sleeve.bounds;
            // Expand grows the box's size by 1, which is 0.5 on each side beyond the vertices.
            bounds.Expand(1f);
            sleeve.bounds = bounds;
            // For stumps and decor items Rows always adds vertices, so only the tree path through
            // Wood can end empty here.
            return vertices.Count > 0;
        }

        /// <summary>The bark mesh's own triangles that lie within the height band `span` gives for each yaw,
        /// with normals turned outward from the nearest bark ring. Reuses the last result while its inputs
        /// are the same.</summary>
        private bool Wood(BarkSurface bark, System.Func<float, (float Low, float High)> span)
        {
            BarkMesh mesh = bark.Mesh;
            if (mesh == null || mesh.Triangles == 0) return false;

            // The band is sampled at all Segments+1 columns, and these arrays also serve as the
            // cache keys.
            float[] side = new float[Segments + 1];
            float[] far = new float[Segments + 1];
            for (int i = 0; i <= Segments; i++)
            {
                (side[i], far[i]) = span(360f * i / Segments);
            }
            float top = Mathf.Min(new[] { 2.44f, bark.RingTopMeters, 5f });

            // The mount's pad, as a radius.
            MountCard card = controller.View?.Decor?
                .MountOf(controller.DecorItem, controller.DecorVariant);
            // PadWidth is treated as a circumference, so dividing by 2π gives a radius: a width of
            // 0.3 gives about 0.048.
            float padRadius = card != null ? card.PadWidth / (2f * Mathf.PI) : 0f;
            // The arrays are compared element by element, so a band that changes at any column
            // forces a rebuild.
            if (woodKept is { } kept && kept.Mesh == mesh && kept.Matrix == bark.Matrix
                && kept.RingWidth == padRadius && kept.RingTop == top
                && kept.Top.SequenceEqual(side) && kept.Bottom.SequenceEqual(far))
            {
                // A cache hit replays the stored copies into the buffers that BuildSleeve just
                // cleared.
                vertices.AddRange(kept.Vertices);
                normals.AddRange(kept.Geometry.Normals);
                uvs.AddRange(kept.Geometry.Uvs);
                triangles.AddRange(kept.Geometry.Triangles);
                return triangles.Count > 0;
            }

            // A vertex shared by several triangles is added once and accumulates the normal of every face
            // that touches it.
            Dictionary<Vector3Int, int> shared = new Dictionary<Vector3Int, int>();
            // Bark rings per height level, read once each.
            Dictionary<int, List<BarkRing>> levels = new();
            // Finds the ring closest to a point in the mesh's own space. Ring lists are fetched
            // per 0.04 level and memoised: y = 1.03 rounds to key 26 and reads level 1.04, clamped
            // to 0..WoodTop. Only rings nearer than 0.2 count, otherwise the result is null.
            BarkRing RingUnder(Vector3 stage)
            {
                int key = Mathf.RoundToInt(stage.y / WoodLevelStep);
                if (!levels.TryGetValue(key, out List<BarkRing> rings))
                {
                    rings = new List<BarkRing>();
                    mesh.Rings(Mathf.Clamp(key * WoodLevelStep, 0f, mesh.WoodTop), rings);
                    levels[key] = rings;
                }
                BarkRing best = null;
                float bestAt = 0.2f;
                foreach (BarkRing ring in rings)
                {
                    float distance = ring.Distance(new Vector2(stage.x, stage.z));
                    if (distance >= bestAt) continue;
                    best = ring;
                    bestAt = distance;
                }
                return best;
            }
            Vector3[] corner = new Vector3[3], out3 = new Vector3[3];
            float[] spread = new float[3];
            for (int t = 0; t < mesh.Triangles; t++)
            {
                mesh.Corners(t, out corner[0], out corner[1], out corner[2]);
                bool inside = true;
                // A triangle is kept only when every corner lies within the band at its own yaw
                // (with 1 mm of slack), below top, and in a band of non-zero height. spread
                // records each corner's fraction up that band for the texture's v.
                for (int v = 0; v < 3 && inside; v++)
                {
                    bark.PlaceOf(corner[v], out float around, out float up, out _);
                    float low = At(side, around), high = Mathf.Min(top, At(far, around));
                    inside = up >= low - 0.001f && up <= high + 0.001f && high > low;
                    spread[v] = inside ? Mathf.Clamp01((up - low) / (high - low)) : 0f;
                    // World positions are taken per corner here, and all three are filled only
                    // when the triangle passes.
                    bark.ToWorld(corner[v], Vector3.up, out out3[v], out _);
                }
                if (!inside) continue;
                Vector3 centre = (corner[0] + corner[1] + corner[2]) / 3f;
                // A triangle over a ring narrower than the mount's pad is left out.
                BarkRing toward = RingUnder(centre);
                // Ring radius is scaled by PerAcross before it is compared with the pad radius.
                if (padRadius > 0f && toward != null && toward.Radius * bark.PerAcross < padRadius) continue;
                // The unnormalised cross product is used, so larger faces weigh more in the summed
                // vertex normal.
                Vector3 outward = Vector3.Cross(out3[1] - out3[0], out3[2] - out3[0]);
                // The face is turned to point away from the nearest bark ring.
                if (toward != null)
                {
                    toward.Nearest(new Vector2(centre.x, centre.z), out Vector3 way, out _);
                    bark.ToWorld(centre, way, out _, out Vector3 away);
                    if (Vector3.Dot(outward, away) < 0f) outward = -outward;
                }
                for (int v = 0; v < 3; v++)
                {
                    // Corners are welded by position rounded to a thousandth of a mesh unit,
                    // before the world transform.
                    Vector3Int key = Vector3Int.RoundToInt(corner[v] * 1000f);
                    if (!shared.TryGetValue(key, out int index))
                    {
                        index = vertices.Count;
                        shared[key] = index;
                        vertices.Add(out3[v]);
                        normals.Add(Vector3.zero);
                        uvs.Add(new Vector2(0f, spread[v]));
                    }
                    normals[index] += outward;
                    triangles.Add(index);
                }
            }
            for (int i = 0; i < normals.Count; i++)
            {
                // Normals that summed to nearly zero fall back to straight up instead of
                // normalising a zero vector.
                normals[i] = normals[i].sqrMagnitude > 1e-12f ? normals[i].normalized : Vector3.up;
            }
            // ToArray stores copies, so later clears of the buffers leave the cache intact.
            woodKept = (mesh, bark.Matrix, padRadius, top, side, far, vertices.ToArray(),
                (normals.ToArray(), uvs.ToArray(), triangles.ToArray()));
            return triangles.Count > 0;
        }

        private static float At(float[] side, float yaw)
        {
            // Linear between the two columns either side of the yaw.
            float along = Mathf.Repeat(yaw, 360f) / 360f * Segments;
            // Clamped so column+1 stays within the Segments+1 samples.
            int column = Mathf.Min(Mathf.FloorToInt(along), Segments - 1);
            return Mathf.Lerp(side[column], side[column + 1], along - column);
        }

        private static (Vector3 At, Vector3 Away)? Round(Vector3 foot, float radius, float yaw, float up)
        {
            // Yaw 0 points along +z and yaw 90 along +x, turning around the vertical axis.
            Vector3 away = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            return (foot + away * radius + Vector3.up * up, away);
        }

        private void Rows(System.Func<float, (float Side, float High)> span,
            System.Func<float, float, (Vector3 At, Vector3 Away)?> spot)
        {
            (float Side, float Far)[] extents = new (float, float)[Segments + 1];
            for (int i = 0; i <= Segments; i++)
            {
                (float side, float far) = span(360f * i / Segments);
                // The top of each column is held between its own bottom and SleeveTopMeters, so
                // rows never run downward.
                extents[i] = (side, Mathf.Clamp(far, side, SleeveTopMeters));
            }

            // Rows count up from the ground. Where a spot has no surface, the vertex is stacked on the one
            // below it, or placed straight above the foot on the first row.
            for (int row = 0; row <= Rings; row++)
            {
                for (int column = 0; column <= Segments; column++)
                {
                    float yaw = 360f * column / Segments;
                    float up = Mathf.Lerp(extents[column].Side, extents[column].Far,
                        (float)row / Rings);
                    (Vector3 At, Vector3 Away)? point = spot(yaw, up);

                    // Since the buffers start empty, vertices.Count − (Segments+1) is the same
                    // column one row down, and it is negative only on the first row.
                    int above = vertices.Count - (Segments + 1);
                    vertices.Add(point != null
                        ? point.Value.At
                        : above >= 0 ? vertices[above] + Vector3.up * ((extents[column].Far - extents[column].Side) / Rings)
                        : sleeveFoot + Vector3.up * up);
                    normals.Add(point != null
                        ? point.Value.Away
                        : above >= 0 ? normals[above]
                        : Quaternion.Euler(0f, yaw, 0f) * Vector3.forward);
                    // The sleeve grid fills 15 rows of 21 vertices, for 315 vertices in all.
                    uvs.Add(new Vector2((float)column / Segments, (float)row / Rings));
                }
            }
            for (int row = 0; row < Rings; row++)
            {
                for (int column = 0; column < Segments; column++)
                {
                    // a is a vertex and b the one directly above it; each cell becomes two
                    // triangles, giving 14·20·2 = 560 triangles.
                    int a = row * (Segments + 1) + column, b = a + Segments + 1;
                    triangles.Add(a);
                    triangles.Add(a + 1);
                    triangles.Add(b);
                    triangles.Add(a + 1);
                    triangles.Add(b + 1);
                    triangles.Add(b);
                }
            }
        }

        private void OnDestroy()
        {
            // The meshes and the per-part materials were created in Attach, so this component
            // destroys them.
            if (sleeve != null) Destroy(sleeve);
            if (quad != null) Destroy(quad);
            foreach (MeshRenderer renderer in new[] { hostSeen, hostHidden, ring, no })
            {
                if (renderer != null && renderer.sharedMaterial != null)
                {
                    Destroy(renderer.sharedMaterial);
                }
            }
        }
    }
}
