// Stands in for Unity: renderers, mesh filters, lights and LOD groups. Not the engine; only what Torlavex calls. Components keep what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LODFadeMode { None = 0, CrossFade = 1, SpeedTree = 2 }

    public class Renderer : Component
    {
        Material[] materials_ = new Material[0];
        Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        bool enabledFlag = true;
        internal Bounds? localBoundsSet;

        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
        /// <summary>
        /// This is always false here. In Unity it is true while some camera renders the object.
        /// </summary>
        public bool isVisible => false;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool staticShadowCaster { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1, 1, 0, 0);
        public Transform probeAnchor { get; set; }
        public uint shaderUserValue { get; private set; }
        public void SetShaderUserValue(uint value) => shaderUserValue = value;
        public Matrix4x4 localToWorldMatrix => transform != null ? transform.localToWorldMatrix : Matrix4x4.identity;
        public Matrix4x4 worldToLocalMatrix => transform != null ? transform.worldToLocalMatrix : Matrix4x4.identity;

        internal override void Cloned()
        {
            materials_ = (Material[])materials_.Clone();
            blocks = new Dictionary<int, MaterialPropertyBlock>();
        }

        public Material sharedMaterial
        {
            get => materials_.Length > 0 ? materials_[0] : null;
            set { if (materials_.Length == 0) materials_ = new Material[1]; materials_[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials_.Clone();
            set => materials_ = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> into) { into.Clear(); into.AddRange(materials_); }
        public void SetSharedMaterials(List<Material> from) => materials_ = from.ToArray();
        public void GetMaterials(List<Material> into) { into.Clear(); into.AddRange(materials); }
        public void SetMaterials(List<Material> from) => materials_ = from.ToArray();

        // The first use of material(s) gives this renderer its own copies, as Unity does.
        bool[] owned = new bool[0];
        Material Own(int i)
        {
            if (owned.Length != materials_.Length) Array.Resize(ref owned, materials_.Length);
            if (!owned[i] && materials_[i] != null)
            {
                materials_[i] = new Material(materials_[i]) { name = materials_[i].name + " (Instance)" };
                owned[i] = true;
            }
            return materials_[i];
        }

        public Material material
        {
            get => materials_.Length > 0 ? Own(0) : null;
            set { sharedMaterial = value; if (owned.Length > 0) owned[0] = true; }
        }

        public Material[] materials
        {
            get { for (int i = 0; i < materials_.Length; i++) Own(i); return (Material[])materials_.Clone(); }
            set { sharedMaterials = value; owned = new bool[materials_.Length]; for (int i = 0; i < owned.Length; i++) owned[i] = true; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            copy.store.CopyFrom(properties.store);
            blocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (blocks.TryGetValue(materialIndex, out var b)) dest.store.CopyFrom(b.store);
            else dest.Clear();
        }

        public bool HasPropertyBlock() => blocks.Count > 0;

        internal virtual Bounds? MeshBounds => null;

        public Bounds localBounds
        {
            get => localBoundsSet ?? MeshBounds ?? default;
            set => localBoundsSet = value;
        }

        public void ResetLocalBounds() => localBoundsSet = null;

        public Bounds bounds
        {
            get => WorldBounds(localBounds, localToWorldMatrix);
            // Assignments are dropped in this stub. In Unity, setting bounds overrides the world
            // bounds until ResetBounds is called.
            set { }
        }

        internal static Bounds WorldBounds(Bounds local, Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(local.center);
            var e = local.extents;
            var x = m.MultiplyVector(new Vector3(e.x, 0, 0));
            var y = m.MultiplyVector(new Vector3(0, e.y, 0));
            var z = m.MultiplyVector(new Vector3(0, 0, e.z));
            var size = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z)) * 2f;
            return new Bounds(c, size);
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        public Mesh enlightenVertexStream { get; set; }
        public int subMeshStartIndex { get; }
        internal override Bounds? MeshBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds;
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;
        bool owned;

        public Mesh sharedMesh { get => shared; set { shared = value; owned = false; } }

        public Mesh mesh
        {
            get
            {
                if (shared is null) { shared = new Mesh(); owned = true; }
                else if (!owned) { var copy = shared.Copy(); copy.name = shared.name + " Instance"; shared = copy; owned = true; }
                return shared;
            }
            set { shared = value; owned = true; }
        }

        internal override void Cloned() => owned = false;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool forceMatrixRecalculationPerRender { get; set; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        internal override Bounds? MeshBounds => sharedMesh?.bounds;

        internal override void Cloned()
        {
            base.Cloned();
            boneList = (Transform[])boneList.Clone();
        }

        internal override void RemapRefs(Dictionary<Object, Object> map)
        {
            boneList = Array.ConvertAll(boneList, b => b is not null && map.TryGetValue(b, out var m) ? (Transform)m : b);
            if (rootBone is not null && map.TryGetValue(rootBone, out var r)) rootBone = (Transform)r;
        }

        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;

        /// <summary>
        /// This returns the shared mesh's own vertex buffer for stream 0, not a skinned result.
        /// Unity returns the buffer that its skinning wrote, so deformed vertices are not seen
        /// here.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer() => sharedMesh == null ? null : sharedMesh.GetVertexBuffer(0);
        /// <summary>
        /// This gives the same buffer as GetVertexBuffer. Unity returns the previous frame's
        /// skinned vertices.
        /// </summary>
        public GraphicsBuffer GetPreviousVertexBuffer() => GetVertexBuffer();

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        // Skins the shared mesh on the CPU into the renderer's local space: blend shapes first, then bones.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            var src = sharedMesh;
            if (mesh == null || src == null) return;
            var pos = src.vertices;
            var nor = src.normals;
            for (int s = 0; s < src.blendShapeCount; s++)
            {
                float w = GetBlendShapeWeight(s);
                if (w == 0f) continue;
                var frames = src.shapes[s].frames;
                if (frames.Count == 0) continue;
                int f = 0;
                while (f < frames.Count - 1 && frames[f].weight < w) f++;
                float t = frames[f].weight != 0f ? w / frames[f].weight : 0f;
                var dv = frames[f].dv;
                var dn = frames[f].dn;
                for (int i = 0; i < pos.Length; i++)
                {
                    if (dv != null && i < dv.Length) pos[i] += dv[i] * t;
                    if (dn != null && i < dn.Length && i < nor.Length) nor[i] += dn[i] * t;
                }
            }
            var poses = src.bindposes;
            var weightsPer = src.boneWeights;
            if (boneList.Length > 0 && weightsPer.Length == pos.Length && poses.Length > 0)
            {
                var toLocal = transform.worldToLocalMatrix;
                if (!useScale)
                {
                    var s = transform.lossyScale;
                    toLocal = Matrix4x4.Scale(s) * toLocal;
                }
                var skin = new Matrix4x4[boneList.Length];
                for (int b = 0; b < boneList.Length; b++)
                    skin[b] = boneList[b] != null && b < poses.Length ? toLocal * boneList[b].localToWorldMatrix * poses[b] : Matrix4x4.identity;
                for (int i = 0; i < pos.Length; i++)
                {
                    var bw = weightsPer[i];
                    Vector3 p = Vector3.zero, n = Vector3.zero;
                    void Add(int bone, float weight)
                    {
                        if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
                        p += skin[bone].MultiplyPoint3x4(pos[i]) * weight;
                        if (i < nor.Length) n += skin[bone].MultiplyVector(nor[i]) * weight;
                    }
                    Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1); Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3);
                    pos[i] = p;
                    if (i < nor.Length) nor[i] = n.normalized;
                }
            }
            // The baked mesh copies vertices, normals, tangents, colors, UVs and indices. Bone
            // weights, bind poses and blend shapes are not carried over; Unity's baked mesh also
            // has no skinning data.
            mesh.Clear();
            mesh.indexFormat = src.indexFormat;
            mesh.vertices = pos;
            if (nor.Length == pos.Length) mesh.normals = nor;
            var tangents = src.tangents;
            if (tangents.Length == pos.Length) mesh.tangents = tangents;
            var colors = src.colors;
            if (colors.Length == pos.Length) mesh.colors = colors;
            var uvs = new List<Vector4>();
            for (int c = 0; c < 8; c++)
            {
                src.GetUVs(c, uvs);
                if (uvs.Count == pos.Length) mesh.SetUVs(c, uvs);
            }
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetIndices(src.GetIndices(s), src.GetTopology(s), s, false);
            mesh.RecalculateBounds();
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public int shadowCustomResolution { get; set; } = -1;
        public int cullingMask { get; set; } = -1;
        public int renderingLayerMask { get; set; } = 1;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public float[] layerShadowCullDistances { get; set; }
        public bool useBoundingSphereOverride { get; set; }
        public Vector4 boundingSphereOverride { get; set; }
        public bool useViewFrustumForShadowCasterCull { get; set; } = true;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        bool enabledFlag = true;

        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => lods.Length;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public int forcedLod { get; private set; } = -1;
        public static float crossFadeAnimationDuration { get; set; } = 0.5f;

        internal override void Cloned() => lods = (LOD[])lods.Clone();

        public LOD[] GetLODs()
        {
            var r = new LOD[lods.Length];
            for (int i = 0; i < r.Length; i++) { r[i] = lods[i]; r[i].renderers = (Renderer[])lods[i].renderers?.Clone(); }
            return r;
        }

        public void SetLODs(LOD[] value)
        {
            for (int i = 1; i < value.Length; i++)
                if (value[i].screenRelativeTransitionHeight > value[i - 1].screenRelativeTransitionHeight)
                    throw new ArgumentException("SetLODs: LOD transition heights must decrease");
            lods = new LOD[value.Length];
            for (int i = 0; i < value.Length; i++) { lods[i] = value[i]; lods[i].renderers = (Renderer[])value[i].renderers?.Clone(); }
        }

        /// <summary>
        /// This only records the index in forcedLod. Since nothing is drawn in this stub, no level
        /// is actually selected or hidden as it would be in Unity.
        /// </summary>
        public void ForceLOD(int index) => forcedLod = index;

        // Fits a cube around the renderers of every level, in the group's local space.
        public void RecalculateBounds()
        {
            bool any = false;
            var b = default(Bounds);
            foreach (var lod in lods)
                if (lod.renderers != null)
                    foreach (var r in lod.renderers)
                    {
                        if (r == null) continue;
                        var wb = r.bounds;
                        if (!any) { b = wb; any = true; } else b.Encapsulate(wb);
                    }
            if (!any) return;
            var t = transform;
            localReferencePoint = t != null ? t.InverseTransformPoint(b.center) : b.center;
            float scale = 1f;
            if (t != null) { var s = t.lossyScale; scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); if (scale == 0f) scale = 1f; }
            var e = b.size;
            size = Math.Max(e.x, Math.Max(e.y, e.z)) / scale;
        }
    }
}
