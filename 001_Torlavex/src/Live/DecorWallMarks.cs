/*
 * Builds and refreshes, every frame, the overlay meshes for a decor wall draft. It reads the draft
 * points, the selection, the snap guide, the grip, the T-join, the stroke, the hover and the loop
 * state from the SiteController, and writes them into a few shared vertex and triangle lists.
 * LateUpdate fills those lists in a fixed order and copies them into dynamic meshes, and it
 * positions camera-facing quads for the rings and the glow. Every size is given both in screen
 * points and as a least world width, and Across converts it at the mark's depth. When a loupe
 * point is set, a render pass copies a clamped square of the camera's colour target into a
 * 256-pixel texture that the static LoupeTexture exposes.
 */
using System.Collections.Generic;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Live
{
    /// <summary>
    /// The order of 200 runs LateUpdate after scripts at the default order of 0, so the controller
    /// state it reads has already been set for this frame.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class DecorWallMarks : MonoBehaviour
    {
        /// <summary>
        /// Each "Points" constant is a size in screen points, which Across turns into world units,
        /// and its "Least" partner is the smallest world size allowed.
        /// </summary>
        private const float LinePoints = 3f;
        private const float LineLeast = 0.03f;
        private const float Lift = 0.03f;
        private const float Step = 0.25f;
        private const float DesktopPointPoints = 12f;
        private const float DesktopPointLeast = 0.08f;
        private const float DesktopEndPoints = 16f;
        private const float DesktopEndLeast = 0.12f;
        private const float TouchPointPoints = 15f;
        private const float TouchPointLeast = 0.1f;
        private const float TouchEndPoints = 20f;
        private const float TouchEndLeast = 0.14f;
        private const float DesktopRingPoints = 26f;
        private const float DesktopRingLeast = 0.2f;
        private const float TouchRingPoints = 34f;
        private const float TouchRingLeast = 0.24f;
        private const float DesktopDotPoints = 7f;
        private const float DesktopDotLeast = 0.05f;
        private const float TouchDotPoints = 9f;
        private const float TouchDotLeast = 0.06f;
        private const float HandleRimPoints = 3f;
        private const float GripRimPoints = 5f;
        private const float GripPoints = 32f;
        private const float GripLeast = 0.22f;
        private const float DashLength = 0.24f;
        private const float DashGap = 0.16f;
        private const float TickLengthPoints = 26f;
        private const float TickLengthLeast = 0.36f;
        private const float TickWidthPoints = 6f;
        private const float TickWidthLeast = 0.07f;
        /// <summary>
        /// Sets the side length of the square loupe render texture, in pixels.
        /// </summary>
        private const int LoupePixels = 256;

        /// <summary>
        /// This dark translucent colour is drawn under every mark, slightly wider, so the marks
        /// keep an outline on any ground.
        /// </summary>
        private static readonly Color Backing = new Color(0.08f, 0.07f, 0.05f, 0.92f);
        private static readonly Color Line = new Color(1f, 1f, 1f, 0.94f);
        private static readonly Color Refused = new Color(1f, 0.35f, 0.3f, 0.96f);
        private static readonly Color Next = new Color(1f, 0.88f, 0.32f, 0.98f);
        private static readonly Color GripFill = new Color(1f, 0.96f, 0.62f, 1f);
        private static readonly Color GuideColor = new Color(1f, 0.94f, 0.52f, 0.95f);
        private static readonly Color GlowRing = new Color(1f, 0.88f, 0.28f, 0.96f);
        private static readonly Color GlowCore = new Color(1f, 0.96f, 0.65f, 0.38f);
        private static readonly Color FreeRing = new Color(1f, 1f, 1f, 0.92f);

        /// <summary>
        /// Holds the most recently attached instance, which the static LoupeTexture reads.
        /// OnDestroy clears it only if it still points to this instance.
        /// </summary>
        private static DecorWallMarks activeInstance;

        private SiteController controller;
        private Camera eye;
        private RenderTexture loupeTexture;
        private RTHandle loupeHandle;
        private LoupePass loupePass;
        private bool loupeActive;
        private Vector2 loupeViewport;
        private MeshRenderer backing;
        private MeshRenderer lines;
        private MeshRenderer next;
        private MeshRenderer guides;
        private Mesh backingMesh;
        private Mesh lineMesh;
        private Mesh nextMesh;
        private Mesh guideMesh;
        private Mesh quad;
        private MeshRenderer startRing;
        private MeshRenderer endRing;
        private MeshRenderer loopOuter;
        private MeshRenderer loopInner;
        /// <summary>
        /// Holds an extra height added to the ground by OnGround. The snap guide, the T-join, the
        /// stroke and the hover change it for a while, and the loop glow and the loupe reset it
        /// from the controller.
        /// </summary>
        private float top;

        /// <summary>
        /// These lists are reused every frame. vertices and triangles are cleared and refilled
        /// three times, for lines, guides and next, while backVertices and backTriangles gather the
        /// outlines of all of them for the single backing mesh.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector3> backVertices = new List<Vector3>();
        private readonly List<int> triangles = new List<int>();
        private readonly List<int> backTriangles = new List<int>();

        /// <summary>
        /// Returns null unless an instance exists and UpdateLoupeCamera found a visible loupe point
        /// on the last frame.
        /// </summary>
        public static RenderTexture LoupeTexture
        {
            get
            {
                if (activeInstance == null || !activeInstance.loupeActive)
                    return null;
                return activeInstance.loupeTexture;
            }
        }

        /// <summary>
        /// These counters and flags record what the last LateUpdate drew, and they are reset to
        /// zero or false when the marks are hidden.
        /// </summary>
        public int PointsForTest { get; private set; }
        public int SquaresForTest { get; private set; }
        public int DotsForTest { get; private set; }
        public int GripsForTest { get; private set; }
        public bool SnapGuideShownForTest { get; private set; }
        public bool TJoinTickShownForTest { get; private set; }
        public bool LoopGlowShownForTest { get; private set; }

        /// <summary>
        /// Returns null, and creates nothing, if the marks shader cannot be loaded. Otherwise it
        /// builds every child renderer and material once, and LateUpdate only refills or moves
        /// them.
        /// </summary>
        public static DecorWallMarks Attach(Transform parent, SiteController controller)
        {
            Shader shader = Resources.Load<Shader>("Outline/OrchidMarks");
            if (shader == null)
            {
                Debug.LogError("DecorWallMarks: no shader at Resources/Outline/OrchidMarks");
                return null;
            }

            // Each call makes a new material, so every renderer owns its own material, which
            // OnDestroy later destroys. The queue values from 3990 to 3995 set the draw order:
            // backing, lines, guides, next, then the rings and the glow.
            Material MakeMaterial(string name, float mode, int queue, float inner = 0f)
            {
                var material = new Material(shader) { name = name, renderQueue = queue };
                material.SetFloat("_Mode", mode);
                material.SetFloat("_Inner", inner);
                material.SetFloat("_ZTest", 8f);
                material.SetFloat("_Cull", 0f);
                return material;
            }

            // AddComponent runs OnEnable at once, before controller is set, so the render callback
            // is already subscribed and relies on loupeActive still being false.
            DecorWallMarks marks = new GameObject("Decor wall marks").AddComponent<DecorWallMarks>();
            marks.transform.SetParent(parent, false);
            marks.controller = controller;

            (marks.backing, marks.backingMesh) = marks.Part("backing", MakeMaterial("Decor wall backing", 3f, 3990, 0f));
            marks.backing.sharedMaterial.SetColor("_Color", Backing);
            (marks.lines, marks.lineMesh) = marks.Part("lines", MakeMaterial("Decor wall line", 3f, 3991, 0f));
            (marks.guides, marks.guideMesh) = marks.Part("guides", MakeMaterial("Decor wall guide", 3f, 3992, 0f));
            marks.guides.sharedMaterial.SetColor("_Color", GuideColor);
            (marks.next, marks.nextMesh) = marks.Part("next", MakeMaterial("Decor wall next", 3f, 3993, 0f));
            marks.next.sharedMaterial.SetColor("_Color", Next);

            // A unit quad centred on the origin, shared by the four ring and glow renderers, so
            // that PlaceQuad's uniform scale equals the world size that Across returns.
            marks.quad = new Mesh { name = "decor wall ring quad" };
            marks.quad.SetVertices(new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            });
            marks.quad.SetUVs(0, new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
            });
            marks.quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            // The bounds are fixed because this mesh never changes. An extent of 1 on every axis
            // covers the ±0.5 corners.
            marks.quad.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);

            marks.startRing = marks.QuadPart("start-ring", MakeMaterial("Decor wall start ring", 1f, 3994, 0.72f), FreeRing);
            marks.endRing = marks.QuadPart("end-ring", MakeMaterial("Decor wall end ring", 1f, 3994, 0.72f), Next);
            marks.loopOuter = marks.QuadPart("loop-outer", MakeMaterial("Decor wall loop ring", 1f, 3995, 0.58f), GlowRing);
            marks.loopInner = marks.QuadPart("loop-inner", MakeMaterial("Decor wall loop core", 4f, 3995, 0f), GlowCore);

            // From here on, the static LoupeTexture reads this instance.
            activeInstance = marks;
            return marks;
        }

        /// <summary>
        /// Creates a child with its own dynamic mesh, since the mesh is rebuilt every frame. The
        /// renderer starts disabled until Fill gives it vertices.
        /// </summary>
        private (MeshRenderer, Mesh) Part(string name, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var mesh = new Mesh { name = "decor wall " + name };
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
            return (renderer, mesh);
        }

        /// <summary>
        /// Sets the starting colour on the material before sharing the one quad mesh. PlaceQuad
        /// recolours and enables the renderer later.
        /// </summary>
        private MeshRenderer QuadPart(string name, Material material, Color color)
        {
            material.SetColor("_Color", color);
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
            return renderer;
        }

        /// <summary>
        /// Rebuilds all marks from scratch. The line mesh is filled first, then the guides, then
        /// the next mesh. The backing is filled last because every earlier step also added its
        /// wider outline to backVertices.
        /// </summary>
        private void LateUpdate()
        {
            var view = controller?.View?.Decor as DecorView;
            eye = controller != null ? controller.OrchidCamera : null;
            // When there is no decor view, no camera or the handles are hidden, it switches
            // everything off, including the loupe, and zeros the test counters.
            if (view == null || eye == null || !controller.DecorWallHandlesShown)
            {
                backing.enabled = lines.enabled = next.enabled = guides.enabled = false;
                startRing.enabled = endRing.enabled = loopOuter.enabled = loopInner.enabled = false;
                PointsForTest = SquaresForTest = DotsForTest = GripsForTest = 0;
                SnapGuideShownForTest = TJoinTickShownForTest = LoopGlowShownForTest = false;
                loupeActive = false;
                return;
            }

            // The touch layout uses larger handles, rings and dots than the desktop layout.
            bool touch = controller.TouchLayout;
            float pointSize = touch ? TouchPointPoints : DesktopPointPoints;
            float pointLeast = touch ? TouchPointLeast : DesktopPointLeast;
            float endSize = touch ? TouchEndPoints : DesktopEndPoints;
            float endLeast = touch ? TouchEndLeast : DesktopEndLeast;
            float ringSize = touch ? TouchRingPoints : DesktopRingPoints;
            float ringLeast = touch ? TouchRingLeast : DesktopRingLeast;
            float dotSize = touch ? TouchDotPoints : DesktopDotPoints;
            float dotLeast = touch ? TouchDotLeast : DesktopDotLeast;

            var points = controller.DecorWallDraft.Points;
            bool loop = controller.DecorWallDraft.Loop;
            PointsForTest = points.Count;
            top = controller.DecorWallMarkTop;

            // Clears all four lists because they still hold last frame's geometry.
            backVertices.Clear();
            backTriangles.Clear();
            vertices.Clear();
            triangles.Clear();

            // Each drafted stretch is drawn twice: a 5.5-point backing strip and a 3-point white
            // strip on top, which leaves a dark rim of about 1.25 points on each side.
            for (int i = 1; i < points.Count; i++)
            {
                Segment(backVertices, backTriangles, view, points[i - 1].At, points[i].At, 5.5f, 0.055f);
                Segment(vertices, triangles, view, points[i - 1].At, points[i].At, LinePoints, LineLeast);
            }

            // A negative or out-of-range index means nothing is selected. The checks further down
            // only draw a selection that falls inside points.
            int selectedPoint = controller.DecorWallSelectedPoint;
            int selectedStretch = controller.DecorWallSelectedStretch;
            SquaresForTest = DotsForTest = 0;

            for (int i = 0; i < points.Count; i++)
            {
                // The first and last points count as ends only for an open draft. A closed loop
                // has no ends.
                bool end = (i == 0 || i == points.Count - 1) && !loop;
                if (i == selectedPoint)
                    continue;
                // The selected point is skipped here because it is drawn later, end-sized, in the
                // next mesh. Other points get a square only if they are an end or flagged Own or
                // Corner.
                if (end || points[i].Own || points[i].Corner)
                {
                    float size = end ? endSize : pointSize;
                    float least = end ? endLeast : pointLeast;
                    // The backing square is HandleRimPoints larger and 0.03 larger at its least,
                    // so it shows as a rim around the handle.
                    Square(backVertices, backTriangles, view, points[i].At, size + HandleRimPoints, least + 0.03f);
                    Square(vertices, triangles, view, points[i].At, size, least);
                    SquaresForTest++;
                }
            }

            // Places a midpoint dot on each stretch i from point i to point i+1 that the
            // controller allows. A closing stretch back to point 0 is never considered here.
            for (int i = 0; i + 1 < points.Count; i++)
            {
                if (!controller.DecorWallDotShown(i))
                    continue;
                Vector2 middle = (points[i].At + points[i + 1].At) / 2f;
                Square(backVertices, backTriangles, view, middle, dotSize + HandleRimPoints, dotLeast + 0.02f);
                Square(vertices, triangles, view, middle, dotSize, dotLeast);
                DotsForTest++;
            }

            // The lines mesh is filled now, so vertices and triangles can be cleared and reused
            // for the guides. The whole line set turns red while the controller reports a refusal.
            Fill(lines, lineMesh, vertices, triangles);
            lines.sharedMaterial.SetColor("_Color", controller.DecorWallRefusal != null ? Refused : Line);

            // In an open draft the end ring sits on the last point. The start ring appears only
            // once there are two points, so that one point never gets both rings.
            startRing.enabled = endRing.enabled = false;
            if (!loop && points.Count > 0)
            {
                int last = points.Count - 1;
                PlaceQuad(endRing, view, points[last].At, ringSize, ringLeast, Next);
                if (points.Count >= 2)
                    PlaceQuad(startRing, view, points[0].At, ringSize, ringLeast, selectedPoint == 0 ? Next : FreeRing);
            }

            vertices.Clear();
            triangles.Clear();
            SnapGuideShownForTest = false;
            var snap = controller.DecorWallSnapGuide;
            if (snap.HasValue)
            {
                var guide = snap.Value;
                // The guide may draw at ground level when Item7 is set, and its optional second
                // dashed line at height Item6. The shared top is restored afterwards so later
                // marks are not moved.
                float savedTop = top;
                if (guide.Item7)
                    top = 0f;
                DashedSegment(view, guide.Item1, guide.Item2);
                if (guide.Item4.HasValue && guide.Item5.HasValue)
                {
                    top = guide.Item6;
                    DashedSegment(view, guide.Item4.Value, guide.Item5.Value);
                }
                top = savedTop;
                SnapGuideShownForTest = true;
            }
            Fill(guides, guideMesh, vertices, triangles);

            // The next mesh is built from here. It holds the selected point, the selected stretch,
            // the grip arrow and its shaft, the T-join tick and the live stroke or hover line.
            vertices.Clear();
            triangles.Clear();
            if (selectedPoint >= 0 && selectedPoint < points.Count)
            {
                Square(backVertices, backTriangles, view, points[selectedPoint].At, endSize + HandleRimPoints, endLeast + 0.03f);
                Square(vertices, triangles, view, points[selectedPoint].At, endSize, endLeast);
            }
            if (selectedStretch >= 0 && selectedStretch + 1 < points.Count)
            {
                Segment(backVertices, backTriangles, view, points[selectedStretch].At, points[selectedStretch + 1].At, 6f, 0.06f);
                Segment(vertices, triangles, view, points[selectedStretch].At, points[selectedStretch + 1].At, 4f, 0.04f);
            }

            GripsForTest = 0;
            var grip = controller.DecorWallGrip;
            if (grip.HasValue && points.Count > 0)
            {
                Vector2 gripAt = grip.Value.Item1;
                Vector2 gripToward = grip.Value.Item2;
                Vector2 last = points[points.Count - 1].At;
                // The shaft starts just inside the end ring, at 0.48 of the ring size, and ends
                // behind the arrow. 7.04 and 0.0484 are 0.22 times GripPoints and GripLeast, so
                // the end lands 0.44 of the arrow's half-size behind gripAt, under its notch and
                // wings.
                Vector2 from = last + gripToward * Across(OnGround(view, last), ringSize * 0.48f, ringLeast * 0.48f);
                Vector2 to = gripAt - gripToward * Across(OnGround(view, gripAt), 7.04f, 0.0484f);
                // The shaft is drawn only when its end lies ahead of its start along the drag
                // direction, so a short drag shows the arrow alone.
                if (Vector2.Dot(to - from, gripToward) > 0.02f)
                {
                    Segment(backVertices, backTriangles, view, from, to, 8f, 0.06f);
                    Segment(vertices, triangles, view, from, to, 4.5f, 0.035f);
                }
                // The backing arrow is drawn at 42 points against 32 for the arrow on top, so it
                // shows as an outline.
                Arrow(backVertices, backTriangles, view, gripAt, gripToward, 42f, 0.28f);
                Arrow(vertices, triangles, view, gripAt, gripToward, GripPoints, GripLeast);
                GripsForTest = 1;
            }

            TJoinTickShownForTest = false;
            var tJoin = controller.DecorWallTJoin;
            if (tJoin.HasValue)
            {
                var join = tJoin.Value;
                float savedTop = top;
                // The tick is raised to at least the height the join reports, and top is restored
                // afterwards.
                top = Mathf.Max(top, join.Item3);
                TJoinTick(view, join.Item1, join.Item2);
                top = savedTop;
                TJoinTickShownForTest = true;
            }

            var stroke = controller.DecorWallStroke;
            // A stroke with at least two samples replaces the hover line, and both are drawn at
            // ground level. top is not restored here, so the code after this point that uses
            // OnGround sets it again first.
            if (stroke != null && stroke.Count > 1)
            {
                top = 0f;
                for (int i = 1; i < stroke.Count; i++)
                {
                    Segment(backVertices, backTriangles, view, stroke[i - 1], stroke[i], 5.5f, 0.055f);
                    Segment(vertices, triangles, view, stroke[i - 1], stroke[i], LinePoints, LineLeast);
                }
            }
            else
            {
                var hover = controller.DecorWallHover;
                if (hover.HasValue && points.Count > 0)
                {
                    top = 0f;
                    Vector2 last = points[points.Count - 1].At;
                    Segment(backVertices, backTriangles, view, last, hover.Value, 5.5f, 0.055f);
                    Segment(vertices, triangles, view, last, hover.Value, LinePoints, LineLeast);
                }
            }

            // The grip fill colour is used only when the arrow is not shown together with a hover
            // line, a stroke or a tick. The selected point and the selected stretch do not affect
            // this test.
            bool gripOnly = GripsForTest > 0
                && !controller.DecorWallHover.HasValue
                && controller.DecorWallStroke == null
                && !TJoinTickShownForTest;
            next.sharedMaterial.SetColor("_Color", gripOnly ? GripFill : Next);
            Fill(next, nextMesh, vertices, triangles);
            // The backing is filled last because it holds the outlines from every earlier step.
            Fill(backing, backingMesh, backVertices, backTriangles);

            // The glow needs at least three points. pulse goes from 0 to 1 on unscaled time, so it
            // keeps moving when the time scale is zero. On desktop the outer ring grows from 32 to
            // 40 points and the core from 16 to 19.
            LoopGlowShownForTest = controller.DecorWallLoopGlow && points.Count >= 3;
            loopOuter.enabled = loopInner.enabled = false;
            if (LoopGlowShownForTest)
            {
                top = controller.DecorWallMarkTop;
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5.5f);
                float outerSize = (touch ? 44f : 32f) + pulse * 8f;
                float innerSize = (touch ? 22f : 16f) + pulse * 3f;
                PlaceQuad(loopOuter, view, points[0].At, outerSize, 0.34f, GlowRing);
                PlaceQuad(loopInner, view, points[0].At, innerSize, 0.16f, GlowCore);
            }

            UpdateLoupeCamera(view);
        }

        /// <summary>
        /// The render callback stays subscribed while the component is enabled, and
        /// OnBeginCameraRendering checks loupeActive on every camera.
        /// </summary>
        private void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            loupeActive = false;
        }

        /// <summary>
        /// The texture and its RTHandle are created on first use and kept until OnDestroy. A loupe
        /// point behind the camera (depth of 0 or less) turns the loupe off, and any other point is
        /// clamped into the 0 to 1 viewport range.
        /// </summary>
        private void UpdateLoupeCamera(DecorView view)
        {
            var loupe = controller.DecorWallLoupe;
            if (!loupe.HasValue)
            {
                loupeActive = false;
                return;
            }

            if (loupeTexture == null)
            {
                loupeTexture = new RenderTexture(LoupePixels, LoupePixels, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                {
                    name = "Decor wall loupe",
                    antiAliasing = 1,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                loupeTexture.Create();
                loupeHandle = RTHandles.Alloc(loupeTexture, false);
            }

            top = controller.DecorWallMarkTop;
            Vector3 world = OnGround(view, loupe.Value.Item1);
            Vector3 viewport = eye.WorldToViewportPoint(world);
            if (viewport.z <= 0f)
            {
                loupeActive = false;
                return;
            }

            loupeViewport = new Vector2(Mathf.Clamp01(viewport.x), Mathf.Clamp01(viewport.y));
            loupeActive = true;
        }

        /// <summary>
        /// Runs for every camera, but enqueues the copy only on the camera that the marks are built
        /// for, and only when that camera has a URP renderer.
        /// </summary>
        private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (!loupeActive || eye == null || camera != eye || loupeHandle == null)
                return;

            UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
            if (data?.scriptableRenderer == null)
                return;

            // A single pass object is created and reused. Its target and its viewport are updated
            // before each enqueue.
            if (loupePass == null)
                loupePass = new LoupePass();
            loupePass.Target = loupeHandle;
            loupePass.Viewport = loupeViewport;
            data.scriptableRenderer.EnqueuePass(loupePass);
        }

        /// <summary>
        /// The handle wrapping the texture is released before the texture itself. Every material is
        /// destroyed here because MakeMaterial gave each renderer its own.
        /// </summary>
        private void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            if (activeInstance == this)
                activeInstance = null;
            loupeActive = false;

            loupeHandle?.Release();
            loupeHandle = null;
            if (loupeTexture != null)
            {
                if (RenderTexture.active == loupeTexture)
                    RenderTexture.active = null;
                loupeTexture.Release();
                Destroy(loupeTexture);
                loupeTexture = null;
            }

            foreach (Mesh mesh in new[] { backingMesh, lineMesh, nextMesh, guideMesh, quad })
            {
                if (mesh != null)
                    Destroy(mesh);
            }

            foreach (MeshRenderer renderer in new[] { backing, lines, next, guides, startRing, endRing, loopOuter, loopInner })
            {
                if (renderer != null && renderer.sharedMaterial != null)
                    Destroy(renderer.sharedMaterial);
            }
        }

        /// <summary>
        /// The quad is turned to the camera's rotation so it faces the view. Its uniform scale is
        /// the world size from Across, because the quad is one unit wide.
        /// </summary>
        private void PlaceQuad(MeshRenderer renderer, DecorView view, Vector2 at, float points, float least, Color color)
        {
            Vector3 position = OnGround(view, at);
            float size = Across(position, points, least);
            renderer.sharedMaterial.SetColor("_Color", color);
            renderer.transform.SetPositionAndRotation(position, eye.transform.rotation);
            renderer.transform.localScale = Vector3.one * size;
            renderer.enabled = true;
        }

        /// <summary>
        /// An empty list disables the renderer. The transform is reset to the origin and identity
        /// because the vertices are already in world coordinates.
        /// </summary>
        private void Fill(MeshRenderer renderer, Mesh mesh, List<Vector3> verts, List<int> tris)
        {
            renderer.enabled = verts.Count > 0;
            if (!renderer.enabled)
                return;
            renderer.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Lifts the site position by the ground height, the current top and the constant Lift
        /// before mapping it to Unity coordinates, so the marks sit just above the ground.
        /// </summary>
        private Vector3 OnGround(DecorView view, Vector2 at)
        {
            return SiteFrame.ToUnity(at.x, view.GroundAt(at.x, at.y) + top + Lift, at.y);
        }

        /// <summary>
        /// Converts a point size to world units at a given camera depth. For a 60° field of view, a
        /// depth of 10 and a 1000-pixel screen, one pixel is 2·10·tan30°/1000 ≈ 0.0115. With 2
        /// pixels per point, 3 points gives ≈ 0.069, which is above a least of 0.03. Depth is
        /// floored at 0.1.
        /// </summary>
        private float Across(Vector3 at, float points, float least)
        {
            float depth = Mathf.Max(0.1f, Vector3.Dot(at - eye.transform.position, eye.transform.forward));
            float perPixel = 2f * depth * Mathf.Tan(eye.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, Screen.height);
            return Mathf.Max(least, points * controller.OrchidPixelsPerPoint * perPixel);
        }

        /// <summary>
        /// Builds a ground-hugging ribbon sampled every Step. A 1-unit segment gives 4 steps, 10
        /// vertices and 8 triangles. The width is recomputed at every sample, so it stays even on
        /// screen as depth changes along the ribbon. Segments shorter than 0.0001 add nothing.
        /// </summary>
        private void Segment(List<Vector3> verts, List<int> tris, DecorView view, Vector2 a, Vector2 b, float widthPoints, float widthLeast)
        {
            float length = (b - a).magnitude;
            if (length < 0.0001f)
                return;

            Vector2 side = new Vector2(-(b - a).y, (b - a).x) / length;
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / Step));
            int start = verts.Count;
            for (int i = 0; i <= steps; i++)
            {
                Vector2 at = Vector2.Lerp(a, b, (float)i / steps);
                Vector2 half = side * (Across(OnGround(view, at), widthPoints, widthLeast) / 2f);
                verts.Add(OnGround(view, at - half));
                verts.Add(OnGround(view, at + half));
                if (i != 0)
                {
                    // k is the index of the left vertex of the current pair. The two triangles
                    // join it to the previous pair at k-2 and k-1.
                    int k = start + 2 * i;
                    tris.AddRange(new[] { k - 2, k - 1, k, k - 1, k + 1, k });
                }
            }
        }

        /// <summary>
        /// Dashes repeat every 0.4 units, each 0.24 long. A 1-unit guide gives dashes over 0 to
        /// 0.24, 0.4 to 0.64 and 0.8 to 1.0, with the last one cut at the end. Guides shorter than
        /// 0.05 are skipped.
        /// </summary>
        private void DashedSegment(DecorView view, Vector2 a, Vector2 b)
        {
            float length = (b - a).magnitude;
            if (length < 0.05f)
                return;

            Vector2 direction = (b - a) / length;
            const float period = DashLength + DashGap;
            for (float from = 0f; from < length; from += period)
            {
                float to = Mathf.Min(length, from + DashLength);
                Vector2 start = a + direction * from;
                Vector2 end = a + direction * to;
                Segment(backVertices, backTriangles, view, start, end, 6f, 0.05f);
                Segment(vertices, triangles, view, start, end, 3.5f, 0.03f);
            }
        }

        /// <summary>
        /// Draws a crossbar across the wall direction with a shorter stem along it, at 0.55 of the
        /// crossbar's half-length on each side. The backing pieces reach 0.03 further at each end
        /// and are drawn wider.
        /// </summary>
        private void TJoinTick(DecorView view, Vector2 at, Vector2 along)
        {
            Vector2 side = new Vector2(-along.y, along.x);
            float half = Across(OnGround(view, at), TickLengthPoints, TickLengthLeast) / 2f;
            float stem = half * 0.55f;
            Segment(backVertices, backTriangles, view, at - side * (half + 0.03f), at + side * (half + 0.03f), 10f, 0.11f);
            Segment(vertices, triangles, view, at - side * half, at + side * half, TickWidthPoints, TickWidthLeast);
            Segment(backVertices, backTriangles, view, at - along * (stem + 0.03f), at + along * (stem + 0.03f), 9f, 0.1f);
            Segment(vertices, triangles, view, at - along * stem, at + along * stem, 4.8f, 0.056f);
        }

        /// <summary>
        /// Four vertices form a dart: a tip ahead of at, two side wings behind it and a notch
        /// between them. The two triangles share the tip and the notch.
        /// </summary>
        private void Arrow(List<Vector3> verts, List<int> tris, DecorView view, Vector2 at, Vector2 toward, float points, float least)
        {
            float half = Across(OnGround(view, at), points, least) / 2f;
            Vector2 side = new Vector2(-toward.y, toward.x);
            int start = verts.Count;
            verts.Add(OnGround(view, at + toward * (half * 1.15f)));
            verts.Add(OnGround(view, at - toward * (half * 0.85f) + side * (half * 1.05f)));
            verts.Add(OnGround(view, at - toward * (half * 0.3f)));
            verts.Add(OnGround(view, at - toward * (half * 0.85f) - side * (half * 1.05f)));
            tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }

        /// <summary>
        /// The square is aligned with the site x and y axes, and each corner takes its own ground
        /// height, so it follows sloped ground.
        /// </summary>
        private void Square(List<Vector3> verts, List<int> tris, DecorView view, Vector2 at, float points, float least)
        {
            float half = Across(OnGround(view, at), points, least) / 2f;
            int start = verts.Count;
            verts.Add(OnGround(view, at + new Vector2(-half, -half)));
            verts.Add(OnGround(view, at + new Vector2(half, -half)));
            verts.Add(OnGround(view, at + new Vector2(half, half)));
            verts.Add(OnGround(view, at + new Vector2(-half, half)));
            tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }

        /// <summary>
        /// After post-processing, copies a square region around the loupe point from the camera's
        /// colour target into the loupe texture.
        /// </summary>
        private sealed class LoupePass : ScriptableRenderPass
        {
            public RTHandle Target;
            public Vector2 Viewport;

            public LoupePass()
            {
                renderPassEvent = RenderPassEvent.AfterRenderingPostProcessing;
            }

            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                if (Target == null)
                    return;

                var resources = frameData.Get<UniversalResourceData>();
                TextureHandle source = resources.activeColorTexture;
                // Stops when the camera renders straight to the back buffer or has no valid colour
                // texture, because there is then no intermediate texture to read.
                if (resources.isActiveTargetBackBuffer || !source.IsValid())
                    return;

                TextureDesc desc = renderGraph.GetTextureDesc(source);
                if (desc.width < 16 || desc.height < 16)
                    return;

                // The region is 22% of the shorter screen side, kept between 96 and 280 pixels. At
                // 1920×1080 it is 237.6 pixels, so it spans about 0.124 of the width and 0.22 of
                // the height.
                float pixels = Mathf.Clamp(Mathf.Min(desc.width, desc.height) * 0.22f, 96f, 280f);
                float width = Mathf.Min(1f, pixels / desc.width);
                float height = Mathf.Min(1f, pixels / desc.height);
                // The centre is clamped so the whole region stays inside the source texture, even
                // when the loupe point is near an edge.
                float centerX = Mathf.Clamp(Viewport.x, width * 0.5f, 1f - width * 0.5f);
                float centerY = Mathf.Clamp(Viewport.y, height * 0.5f, 1f - height * 0.5f);
                TextureHandle target = renderGraph.ImportTexture(Target);

                using (var builder = renderGraph.AddRasterRenderPass<PassData>("Decor wall loupe copy", out var passData))
                {
                    passData.source = source;
                    // The scale and bias choose the source UV rectangle, so the region is
                    // stretched across the full 256-pixel target.
                    passData.scaleBias = new Vector4(width, height, centerX - width * 0.5f, centerY - height * 0.5f);
                    builder.UseTexture(source, AccessFlags.Read);
                    builder.SetRenderAttachment(target, 0, AccessFlags.Write);
                    // Culling is turned off because nothing later in the graph reads the imported
                    // target, which could otherwise get the pass removed.
                    builder.AllowPassCulling(false);
                    builder.SetRenderFunc((PassData data, RasterGraphContext context) =>
                        Blitter.BlitTexture(context.cmd, data.source, data.scaleBias, 0f, true));
                }
            }

            private sealed class PassData
            {
                public TextureHandle source;
                public Vector4 scaleBias;
            }
        }
    }
}
