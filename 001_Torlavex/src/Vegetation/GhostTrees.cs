/*
 * Keeps a pool of preview plant copies addressed by integer handles and turns the visible ones
 * into indirect indexed draws each frame. Callers add, update, hide or remove copies through their
 * handles. Freed slots go onto a stack and are reused by the next Add. Once per frame the
 * pipeline's beginContextRendering event runs Queue. Queue rebuilds the command and draw lists
 * from the copies' current state, uploads the commands to one shared argument buffer and issues
 * one draw per command. In Glow style, copies that count as small also feed a single ground quad.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Vegetation
{
    /// <summary>The Planting tool's planned plantings as translucent previews: each copy is drawn
    /// with indirect draws of its species' stage mesh through the ghost material, faded in or out.
    /// Rendering only. Drawing is queued once per frame before the cameras render, so the preview
    /// tracks the live plan.
    ///
    /// With <see cref="Style.Glow"/>, young plants also get one translucent mark on the ground,
    /// drawn with the ghost-glow material.</summary>
    public sealed class GhostTrees : MonoBehaviour, IPlantInstances
    {
        /// <summary>
        /// TintColor, Tint and Opacity go onto every ghost material, and Color, when set, replaces
        /// each source material's base colour; Glow is read only in Create, where it decides
        /// whether the glow material and quad exist.
        /// </summary>
        public struct Style { public Color TintColor; public float Tint, Opacity; public Color? Color; public bool Glow; }

        /// <summary>
        /// Resolved once; each copy's own property block carries its matrix, fade and smallness, so
        /// copies that share a ghost material can still differ.
        /// </summary>
        private static readonly int ObjectToWorldId = Shader.PropertyToID("_GhostObjectToWorld");
        private static readonly int FadeId = Shader.PropertyToID("_GhostFade");
        private static readonly int SmallId = Shader.PropertyToID("_GhostSmall");

        /// <summary>
        /// Paths for Resources.Load, so they are relative to a Resources folder and carry no file
        /// extension.
        /// </summary>
        public const string MaterialPath = "Previews/Ghost tree";
        public const string GlowMaterialPath = "Previews/Ghost glow";

        // ── IPlantInstances ───────────────────────────────

        public void AddSpeciesInUse(ISet<VegetationSpecies> into)
        {
            // Only live copies with a species count; the set is added to, not cleared, and
            // duplicate species collapse in it.
            foreach (var copy in copies)
                if (copy.used && copy.species != null) into.Add(copy.species);
        }

        /// <summary>Creates the preview renderer under <paramref name="parent"/> with the given
        /// <paramref name="style"/>.</summary>
        public static GhostTrees Create(Transform parent, string name, Style style)
        {
            // Style, shader, glow block and glow resources are set only here, so a component made
            // without Create has no shader and Queue only logs an error for it.
            var trees = new GameObject(name).AddComponent<GhostTrees>();
            trees.transform.SetParent(parent, false);
            trees.style = style;
            trees.glowBlock = new MaterialPropertyBlock();
            // The project's ghost shader (a .mat asset) — found through Resources rather than
            // Shader.Find, which a standalone build's shader stripping can remove.
            var authored = Resources.Load<Material>(MaterialPath);
            // If neither the asset nor the shader is found, shader stays null and nothing is ever
            // drawn, since shader is set nowhere else.
            trees.shader = authored != null ? authored.shader : Shader.Find("Torlavex/GhostTree");
            if (style.Glow)
            {
                var glowAuthored = Resources.Load<Material>(GlowMaterialPath);
                // A copy of the asset is used, so setting its colour and opacity leaves the shared
                // asset untouched; when neither asset nor shader exists it stays null and
                // QueueGlow returns at once.
                trees.glowMaterial = glowAuthored != null ? new Material(glowAuthored) : (Shader.Find("Torlavex/GhostGlow") is { } shader ? new Material(shader) : null);
                if (trees.glowMaterial)
                {
                    trees.glowMaterial.SetColor("_Color", style.TintColor);
                    trees.glowMaterial.SetFloat("_Opacity", 0.75f);
                }
                // The quad is built even without a glow material; OnDestroy destroys it either
                // way.
                trees.glowQuad = GlowQuad();
            }
            return trees;
        }

        /// <summary>Adds a copy and returns its handle, or -1 when there is no species.</summary>
        public int Add(VegetationSpecies species, int variant, int stage, Matrix4x4 matrix,
            float seed, float fade = 1f, bool outgoing = false, float morph = 0f, bool seat = true)
        {
            if (species == null) return -1;
            // A handle freed by Remove is reused first, the last freed first; otherwise the handle
            // is the next index, e.g. with 3 slots and an empty stack the handle is 3 and a slot
            // is appended.
            int handle = free.Count > 0 ? free.Pop() : copies.Count;
            if (handle == copies.Count) copies.Add(new Copy { block = new MaterialPropertyBlock() });
            copies[handle].used = true;
            // A reused slot may still carry hidden or removed flags from its last use, so they are
            // reset; its property block is kept and overwritten in Queue.
            copies[handle].hidden = copies[handle].removed = false;
            // Must follow setting used to true, because Set ignores unused handles.
            Set(handle, species, variant, stage, matrix, fade, outgoing, morph);
            return handle;
        }

        public void Set(int handle, VegetationSpecies species, int variant, int stage,
            Matrix4x4 matrix, float fade = 1f, bool outgoing = false, float morph = 0f, bool seat = true)
        {
            // Out-of-range and freed handles are ignored without error.
            if (handle < 0 || handle >= copies.Count || !copies[handle].used) return;
            var copy = copies[handle];
            (copy.species, copy.variant, copy.stage, copy.matrix, copy.fade, copy.outgoing) = (species, variant, stage, matrix, fade, outgoing);
        }

        public void SetShadowOnly(int handle, bool shadowOnly)
        {
            // Queue skips a shadow-only copy entirely, as ghost draws cast no shadows.
            if (handle >= 0 && handle < copies.Count) copies[handle].hidden = shadowOnly;
        }

        public void SetRemoved(int handle, bool removed)
        {
            // Unlike Remove, this keeps the handle and its data, so passing false again brings the
            // same preview back.
            if (handle >= 0 && handle < copies.Count) copies[handle].removed = removed;
        }

        // The Planting preview is a static ghost, so the growth-presentation calls are accepted
        // as no-ops to satisfy IPlantInstances.
        public void TakeLevel(int handle, int from) { }
        public void SetSelected(int handle, bool selected) { }
        /// <summary>
        /// Reports no extent: the outputs are zeroed and the result is false.
        /// </summary>
        public bool CopyExtent(int handle, out Vector3 foot, out float height, out float radius)
        { foot = default; height = radius = 0; return false; }
        public bool CopyWind(int handle, out CopyWindData wind) { wind = default; return false; }
        public void SetLeafColor(int handle, VegetationSpecies species, string colorId) { }
        public void SetReproColor(int handle, VegetationSpecies species, string formId) { }
        public void SetShadeStress(int handle, ShadeStress stress) { }
        public void SetGrowthLook(int handle, GrowthLook look) { }
        public void SetLookOverride(int handle, bool on) { }
        public void SetDeadLook(int handle, DeadLook look) { }
        public void SetLogPose(int handle, Fallen.FallBindRig rig, Vector4[] pose, Vector3 foot, float reach) { }

        public void Remove(int handle)
        {
            if (handle < 0 || handle >= copies.Count || !copies[handle].used) return;
            // The used check above keeps a handle from being pushed twice; after this the handle
            // may go to another copy, so a caller must stop using it.
            copies[handle].used = false;
            copies[handle].species = null;
            free.Push(handle);
        }

        /// <summary>
        /// With this pairing a disabled component queues nothing, and the static event holds no
        /// reference to it once it is disabled.
        /// </summary>
        private void OnEnable() => RenderPipelineManager.beginContextRendering += BeforeRender;
        private void OnDisable() => RenderPipelineManager.beginContextRendering -= BeforeRender;
        private void OnDestroy()
        {
            // The argument buffer holds GPU memory and is released explicitly; the ghost and glow
            // materials and the quad were created by this component, so they are destroyed here.
            args?.Dispose();
            args = null;
            foreach (var ghost in ghosts.Values) Object.Destroy(ghost);
            ghosts.Clear();
            if (glowMaterial) Object.Destroy(glowMaterial);
            if (glowQuad) Object.Destroy(glowQuad);
        }

        // ── Drawing ───────────────────────────────────────

        // beginContextRendering runs before the cameras render, so the draws queued here land in
        // this frame.
        private void BeforeRender(ScriptableRenderContext context, List<Camera> cameras)
        {
            if (queuedFrame == Time.frameCount) return; // one queue per frame, whichever camera arrives first
            // Marked before Queue runs, so a Queue that returns early is not retried by a later
            // context in the same frame.
            queuedFrame = Time.frameCount;
            Queue();
        }

        private void Queue()
        {
            // The error is logged once, through reportedShader, and every later frame returns here
            // silently.
            if (shader == null)
            {
                if (!reportedShader) Debug.LogError("Shader Torlavex/GhostTree is missing, so planting previews do not show. Run Torlavex ▸ Setup Project, which writes Resources/Previews/Ghost tree.mat.");
                reportedShader = true;
                return;
            }
            // All three lists are rebuilt from scratch each frame, so nothing from the previous
            // frame carries over.
            commands.Clear();
            draws.Clear();
            glowCopies.Clear();
            // First pass finds the highest stage among drawable copies; smallness, and with it the
            // glow, applies only while that is 0 or 1.
            int peakStage = 0;
            foreach (var copy in copies)
                if (copy.used && !copy.hidden && !copy.removed && copy.species != null) peakStage = Mathf.Max(peakStage, copy.stage);

            for (int c = 0; c < copies.Count; c++)
            {
                var copy = copies[c];
                if (!copy.used || copy.hidden || copy.removed || copy.species == null) continue;
                // Copies with an out-of-range variant or a variant without stages are skipped; a
                // stage past the end is clamped, e.g. stage 7 with 4 stages draws stages[3].
                if (copy.variant >= copy.species.variants.Count) continue;
                var stages = copy.species.variants[copy.variant].stages;
                if (stages.Count == 0) continue;
                var stage = stages[Mathf.Clamp(copy.stage, 0, stages.Count - 1)];
                // The first LOD that exists and has a mesh is drawn; a stage with none is skipped.
                var lod = stage.lods.FirstOrDefault(l => l != null && l.mesh != null);
                if (lod == null) continue;
                // Each direction uses half of the 0..1 fade: incoming is full from 0.5 on (0.25
                // gives 0.5), outgoing stays full until 0.5 and reaches 0 at 1 (0.75 gives 0.5).
                float fade = copy.outgoing ? 1 - Mathf.Clamp01(2 * copy.fade - 1) : Mathf.Clamp01(2 * copy.fade);
                if (fade <= 0.001f) continue;
                copy.block.SetMatrix(ObjectToWorldId, copy.matrix);
                copy.block.SetFloat(FadeId, fade);
                float worldHeight = stage.height * copy.matrix.lossyScale.y;
                // Smallness is 1 at 0.5 m or lower and 0 at 2.5 m or higher, linear between, e.g.
                // a 1.5 m plant gets (2.5 - 1.5) / 2 = 0.5.
                float small = Mathf.Clamp01((2.5f - worldHeight) / 2f) * (peakStage <= 1 ? 1 : 0); // short plants only, while no copy is past stage 1
                copy.block.SetFloat(SmallId, small);
                // Adds the copy's world origin, its crown radius times x scale and fade, and its
                // weight, smallness times fade.
                if (small > 0.001f) glowCopies.Add((copy.matrix.MultiplyPoint3x4(Vector3.zero), stage.crownRadius * copy.matrix.lossyScale.x * fade, small * fade));
                var origin = copy.matrix.MultiplyPoint3x4(stage.bounds.center);
                var scale = copy.matrix.lossyScale;
                // A cube around the transformed bounds centre whose edge is twice the larger of
                // the sphere radius and the bounds' half-diagonal, times the largest axis scale,
                // so its size does not depend on rotation.
                var bounds = new Bounds(origin, Vector3.one * (2 * Mathf.Max(stage.sphereRadius, stage.bounds.extents.magnitude) * Mathf.Max(scale.x, scale.y, scale.z)));
                // Drawn count is the shorter of the index ranges and the material list.
                int subs = Mathf.Min(lod.indexStart.Length, stage.materials.Length);
                for (int sub = 0; sub < subs; sub++)
                {
                    if (lod.indexCount[sub] <= 0 || stage.materials[sub] == null) continue;
                    // One command with one instance per submesh; commands and draws grow together,
                    // so command d belongs to draws[d].
                    commands.Add(new GraphicsBuffer.IndirectDrawIndexedArgs
                    {
                        indexCountPerInstance = (uint)lod.indexCount[sub],
                        instanceCount = 1,
                        startIndex = (uint)lod.indexStart[sub],
                        baseVertexIndex = (uint)lod.baseVertex[sub],
                    });
                    draws.Add((lod.mesh, Ghost(stage.materials[sub]), bounds, copy.block));
                }
            }
            // Queued before the returns below, so the glow still draws when no tree command exists
            // or indirect draws are unavailable.
            QueueGlow();
            if (commands.Count == 0) return;
            if (!SystemInfo.supportsIndirectArgumentsBuffer)
            { // iOS Simulator (Metal) and anything else without indirect draws.
                if (!reportedIndirect) Debug.LogWarning("Planting previews are off: this GPU has no indirect draws (iOS Simulator).");
                reportedIndirect = true;
                return;
            }
            // The buffer only grows, to the next power of two, e.g. 5 commands allocate 8, reused
            // until more than 8 are needed.
            if (args == null || args.count < commands.Count)
            {
                args?.Dispose();
                args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, Mathf.NextPowerOfTwo(commands.Count), GraphicsBuffer.IndirectDrawIndexedArgs.size);
            }
            // The full list is uploaded before any draw refers to it.
            args.SetData(commands);
            for (int d = 0; d < draws.Count; d++)
            {
                var (mesh, material, bounds, block) = draws[d];
                var render = new RenderParams(material)
                {
                    worldBounds = bounds,
                    layer = gameObject.layer,
                    matProps = block,
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = false,
                };
                // startCommand picks command d, drawn with its own mesh, material, bounds and
                // property block.
                Graphics.RenderMeshIndirect(ref render, mesh, args, commandCount: 1, startCommand: d);
            }
        }

        // The Glow mode's mark: one translucent quad on the ground centred under all the young
        // plants.
        private void QueueGlow()
        {
            // Needs both the glow material from Create and at least one small copy gathered by
            // this frame's Queue.
            if (glowMaterial == null || glowCopies.Count == 0) return;
            Vector3 centroid = Vector3.zero;
            float small = 0;
            // The centre is the plain average of the small copies' positions and the weight is the
            // largest copy weight, e.g. copies at x 0 and 4 put the centre at x 2.
            foreach (var (position, _, copyWeight) in glowCopies) { centroid += position; small = Mathf.Max(small, copyWeight); }
            centroid /= glowCopies.Count;
            // At least a size scaled by the camera's distance, and wide enough to cover every
            // young plant's crown.
            float halfSize = Mathf.Max(0.7f, Camera.main ? 0.04f * Torlavex.CameraControl.ViewZoom.DetailDistance(Vector3.Distance(Camera.main.transform.position, centroid)) : 0);
            // Distance is measured in the ground plane, e.g. a copy 2 m from the centre with
            // radius 0.5 needs a half size of 2 + 0.5 + 0.4 = 2.9.
            foreach (var (position, radius, _) in glowCopies) halfSize = Mathf.Max(halfSize, new Vector2(position.x - centroid.x, position.z - centroid.z).magnitude + radius + 0.4f);
            glowBlock.SetFloat(SmallId, small);
            var render = new RenderParams(glowMaterial)
            {
                worldBounds = new Bounds(centroid, new Vector3(2 * halfSize, 1, 2 * halfSize)),
                layer = gameObject.layer,
                matProps = glowBlock,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
            };
            // The quad spans -1 to 1, so scaling by halfSize gives a square 2 × halfSize wide,
            // lifted 0.03 above the centre.
            Graphics.RenderMesh(ref render, glowQuad, 0, Matrix4x4.TRS(centroid + Vector3.up * 0.03f, Quaternion.identity, Vector3.one * halfSize));
        }

        // A flat quad on the ground plane with its corner signs in the UVs.
        private static Mesh GlowQuad()
        {
            var mesh = new Mesh { name = "Preview glow" };
            mesh.SetVertices(new Vector3[] { new(-1, 0, -1), new(1, 0, -1), new(1, 0, 1), new(-1, 0, 1) });
            // UVs equal each vertex's x and z, so the shader gets signed -1 to 1 coordinates from
            // the centre.
            mesh.SetUVs(0, new Vector2[] { new(-1, -1), new(1, -1), new(1, 1), new(-1, 1) });
            mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            // The quad is flat, so its bounds are set by hand with a small height.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(2, 0.1f, 2));
            return mesh;
        }

        private Material Ghost(Material source)
        {
            // Keyed by source material, so every submesh that uses one material shares one ghost,
            // kept until OnDestroy.
            if (ghosts.TryGetValue(source, out var ghost)) return ghost;
            ghost = new Material(shader) { name = source.name + " (preview)" };
            // Only the base texture and colour come from the source; a source without _BaseColor
            // gives white, and Style.Color overrides either.
            if (source.HasProperty("_BaseMap") && source.GetTexture("_BaseMap") is Texture texture) ghost.SetTexture("_BaseMap", texture);
            var color = source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : Color.white;
            ghost.SetColor("_BaseColor", style.Color ?? color);
            ghost.SetColor("_TintColor", style.TintColor);
            ghost.SetFloat("_Tint", style.Tint);
            ghost.SetFloat("_Opacity", style.Opacity);
            // Alpha-tested sources keep their own cutoff; all others use 0.01.
            ghost.SetFloat("_Cutoff", source.IsKeywordEnabled("_ALPHATEST_ON") && source.HasProperty("_Cutoff") ? source.GetFloat("_Cutoff") : 0.01f);
            return ghosts[source] = ghost;
        }

        /// <summary>
        /// Indexed by handle; slots are never removed, only marked unused with their index pushed
        /// onto free.
        /// </summary>
        private readonly List<Copy> copies = new List<Copy>();
        private readonly Stack<int> free = new Stack<int>();
        /// <summary>
        /// A class rather than a struct, so Set's local and Queue's loop variable change the stored
        /// slot itself; each slot's block is created once.
        /// </summary>
        private sealed class Copy { public VegetationSpecies species; public int variant, stage; public Matrix4x4 matrix; public float fade = 1; public bool outgoing, hidden, removed, used; public MaterialPropertyBlock block; }
        private readonly Dictionary<Material, Material> ghosts = new Dictionary<Material, Material>();
        private readonly List<GraphicsBuffer.IndirectDrawIndexedArgs> commands = new List<GraphicsBuffer.IndirectDrawIndexedArgs>();
        private readonly List<(Mesh mesh, Material material, Bounds bounds, MaterialPropertyBlock block)> draws = new List<(Mesh, Material, Bounds, MaterialPropertyBlock)>();
        private Shader shader;
        private Style style;
        private GraphicsBuffer args;
        /// <summary>
        /// Starts at -1 so the first frame is never taken as already queued.
        /// </summary>
        private int queuedFrame = -1;
        private bool reportedShader;
        private Material glowMaterial;
        private Mesh glowQuad;
        private MaterialPropertyBlock glowBlock;
        /// <summary>
        /// Filled by Queue and read by QueueGlow within the same frame.
        /// </summary>
        private readonly List<(Vector3 position, float radius, float smallness)> glowCopies = new List<(Vector3, float, float)>();
        private bool reportedIndirect;
    }
}
