/*
 * Builds and refreshes two overlay meshes each frame, after other scripts have run: a batch of
 * flat ticks at every free decor join end, and one camera-facing square dot at the join the
 * controller reports for the current snap. Attach loads the marks shader and creates both meshes
 * and materials. It then hangs two hidden renderer children under a new object. LateUpdate
 * rebuilds the tick mesh from the controller's free ends and places the dot, and it hides both
 * parts whenever the camera or decor view is missing.
 */
using System.Collections.Generic;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
    /// <summary>
    /// Draws the decor join cues: a tick at every free join end and a dot at the join the current
    /// snap would use. Two MeshRenderer parts under one object, refreshed in LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class DecorJoinMarks : MonoBehaviour
    {
        /// <summary>
        /// Tick sizes are in world metres, and TickLift raises the ticks just above the 0.06 height
        /// the dot uses.
        /// </summary>
        private const float TickLength = 0.24f;
        private const float TickWidth = 0.04f;
        private const float TickLift = 0.004f;
        /// <summary>
        /// DotPoints is the dot's side in screen points, converted through the controller's
        /// pixels-per-point; DotLeastMeters is a floor on its world size.
        /// </summary>
        private const float DotPoints = 11f;
        private const float DotLeastMeters = 0.05f;

        /// <summary>
        /// Scratch lists that ShowTicks clears and refills each frame, so rebuilding the tick mesh
        /// reuses them instead of making new ones.
        /// </summary>
        private readonly List<Vector3> vertices = new();
        private readonly List<int> triangles = new();
        private SiteController controller;
        private MeshRenderer ticks, dot;
        private Mesh tickMesh, quad;

        static readonly Color TickColor = new(1f, 0.85f, 0.35f, 0.95f);
        static readonly Color DotColor = new(1f, 1f, 1f, 0.95f);

        /// <summary>
        /// Returns null, after logging, when the shader resource is missing. The ticks are
        /// depth-tested at queue 3005, while the dot uses ZTest Always at the later queue 3992, so
        /// it draws over geometry and after the ticks.
        /// </summary>
        public static DecorJoinMarks Attach(Transform parent, SiteController controller)
        {
            var shader = Resources.Load<Shader>("Outline/OrchidMarks");
            if (shader == null) { Debug.LogError("DecorJoinMarks: no shader at Resources/Outline/OrchidMarks"); return null; }
            var marks = new GameObject("Decor join marks").AddComponent<DecorJoinMarks>();
            marks.transform.SetParent(parent, false);
            marks.controller = controller;
            marks.tickMesh = new Mesh { name = "decor join ticks" };
            marks.tickMesh.MarkDynamic();
            marks.quad = new Mesh { name = "decor join dot" };
            marks.quad.SetVertices(new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            });
            marks.quad.SetUVs(0, new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            marks.quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            // Bounds are set by hand so that they cover the unit quad, which is later scaled
            // through localScale.
            marks.quad.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            var ticksMaterial = Material(shader, "Decor join tick", 3f, CompareFunction.LessEqual, 3005);
            ticksMaterial.SetColor("_Color", TickColor);
            marks.ticks = marks.Part("ticks", marks.tickMesh, ticksMaterial);
            var dotMaterial = Material(shader, "Decor join dot", 4f, CompareFunction.Always, 3992);
            dotMaterial.SetColor("_Color", DotColor);
            marks.dot = marks.Part("dot", marks.quad, dotMaterial);
            return marks;
        }

        /// <summary>
        /// Each part starts disabled and has no shadows; LateUpdate decides every frame whether it
        /// shows.
        /// </summary>
        private MeshRenderer Part(string name, Mesh mesh, Material material)
        {
            var part = new GameObject(name);
            part.transform.SetParent(transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = part.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.enabled = false;
            return r;
        }

        // --- what the play scene's probes read, kept public as their seam -----------------------

        public Vector3? DotForTest => dot != null && dot.enabled ? dot.transform.position : (Vector3?)null;
        /// <summary>
        /// Number of ticks built in the last frame, four vertices each; zero when the ticks are
        /// hidden.
        /// </summary>
        public int TicksForTest { get; private set; }

        // --- Composition ------------------------------------------------------------------------

        private void LateUpdate()
        {
            var camera = controller != null ? controller.OrchidCamera : null;
            var view = controller?.View?.Decor as DecorView;
            if (camera == null || view == null) { ticks.enabled = dot.enabled = false; TicksForTest = 0; return; }
            ShowTicks(view);
            ShowDot(view, camera);
        }

        private void ShowTicks(DecorView view)
        {
            vertices.Clear();
            triangles.Clear();
            foreach (var end in controller.DecorFreeEnds)
            {
                // Ends whose piece has no root in the view get no tick.
                var root = view.RootOf(end.Piece.Key.Item1, end.Piece.Key.Item2);
                if (root == null) continue;
                var join = end.Piece.Joins[end.Join];
                // Join U and V are divided by 100 (centimetres to local metres), and Dir is in
                // degrees.
                float yaw = join.Dir * Mathf.Deg2Rad;
                // World-space points; the ticks' own object sits at identity so the marks
                // don't ride the piece's transform.
                Vector3 centre = root.TransformPoint(new Vector3(join.U / 100f, 0.06f + TickLift, join.V / 100f));
                Vector3 axis = root.TransformDirection(new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw)));
                // Flattening keeps ticks horizontal on a tilted root; if the flattened axis is
                // near zero it would not normalise, so that end is skipped.
                axis.y = 0f;
                if (axis.sqrMagnitude < 1e-6f) continue;
                axis = axis.normalized * (TickLength / 2f);
                // side is the axis turned 90° in XZ at half the width; axis (0.12,0,0) gives side
                // (0,0,0.02), so each quad is 0.24 by 0.04.
                Vector3 side = new Vector3(-axis.z, 0, axis.x).normalized * (TickWidth / 2f);
                int at = vertices.Count;
                vertices.Add(centre - axis - side);
                vertices.Add(centre + axis - side);
                vertices.Add(centre + axis + side);
                vertices.Add(centre - axis + side);
                triangles.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
            }
            // The mesh is only rebuilt when at least one tick exists.
            TicksForTest = vertices.Count / 4;
            ticks.enabled = vertices.Count > 0;
            if (!ticks.enabled) return;
            // The vertices are already in world space, so the part is pinned at identity.
            ticks.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            tickMesh.Clear();
            tickMesh.SetVertices(vertices);
            tickMesh.SetTriangles(triangles, 0);
            tickMesh.RecalculateBounds();
        }

        private void ShowDot(DecorView view, Camera camera)
        {
            dot.enabled = false;
            // The dot stays hidden without a join mark, a look, a join index in range, a catalog
            // entry, or an outline; asset ?? "" keeps a null key out of TryGetValue.
            if (controller.DecorJoinMark is not (var end, var asset, var holder) ||
                DecorLooks.LookOf(asset) is not { } look || end.Join >= look.Joins.Length ||
                !Decor.Catalog.TryGetValue(asset ?? "", out var entry) || entry.OutlineCm == null) return;
            // A holder means a placed piece's root; otherwise the view's GhostRoot is used.
            var root = holder.HasValue ? view.RootOf(holder.Value.Item1, holder.Value.Item2) : view.GhostRoot;
            if (root == null) return;
            var join = look.Joins[end.Join];
            // (ax, az) is the join direction turned 90°, the across direction; Dir 0 gives (0, 1),
            // along +V.
            float yaw = join.Dir * Mathf.Deg2Rad, ax = -Mathf.Sin(yaw), az = Mathf.Cos(yaw);
            Vector3 Corner(float across) => root.TransformPoint(new Vector3(
                (join.U + ax * across) / 100f, 0.06f, (join.V + az * across) / 100f));
            // The run of the outline's points ACROSS the split, read off it in this footprint's own terms.
            float low = float.MaxValue, high = float.MinValue;
            foreach (var p in entry.OutlineCm)
            {
                // This projects each outline point onto the across direction. For a join at (50,
                // 0) with Dir 0 and outline V from -30 to 30, low is -30 and high is 30, which
                // puts the corners at V ±0.3 m.
                float d = (p[0] - join.U) * ax + (p[1] - join.V) * az;
                low = Mathf.Min(low, d);
                high = Mathf.Max(high, d);
            }
            var left = Corner(low);
            var right = Corner(high);
            var eye = camera.transform.position;
            // The edge nearer the camera gets the dot; on a tie, left is used.
            var visible = (left - eye).sqrMagnitude <= (right - eye).sqrMagnitude ? left : right;
            // Sized in screen points, so it keeps its on-screen size at any distance.
            float depth = Mathf.Max(0.1f, Vector3.Dot(visible - eye, camera.transform.forward));
            // World height of one pixel at that depth: at depth 10, a 60° field of view and 1080
            // px, 2·10·tan30°/1080 ≈ 0.0107 m, so with 2 pixels per point the dot is 11·2·0.0107 ≈
            // 0.235 m.
            float metresPerPixel = 2f * depth * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, Screen.height);
            float side = Mathf.Max(DotLeastMeters, DotPoints * controller.OrchidPixelsPerPoint * metresPerPixel);
            // Copying the camera's rotation turns the quad to face it.
            dot.transform.SetPositionAndRotation(visible, camera.transform.rotation);
            dot.transform.localScale = Vector3.one * side;
            dot.enabled = true;
        }

        /// <summary>
        /// _Cull 0 turns culling off so both faces draw; the queue and depth test come from Attach.
        /// </summary>
        private static Material Material(Shader shader, string name, float mode, CompareFunction test, int queue)
        {
            var material = new Material(shader) { name = name, renderQueue = queue };
            material.SetFloat("_Mode", mode);
            material.SetFloat("_Inner", 0f);
            material.SetFloat("_ZTest", (float)test);
            material.SetFloat("_Cull", 0f);
            return material;
        }
    }
}
