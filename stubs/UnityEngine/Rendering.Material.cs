// Stands in for Unity: Shader, Material, MaterialPropertyBlock, ComputeShader and shader keywords. Not the engine; only what Torlavex calls. Properties that are set can be read back, and a new material starts with the number defaults of its shader file's Properties; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // One store of named shader values, shared by materials, property blocks, compute shaders and the global state.
    internal sealed class PropertyStore
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Set(int id, object v) => values[id] = v;
        public bool Has(int id) => values.ContainsKey(id);
        public bool Has<T>(int id) => values.TryGetValue(id, out var v) && v is T;
        public T Get<T>(int id, T fallback = default) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public float Float(int id) => values.TryGetValue(id, out var v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public int Int(int id) => values.TryGetValue(id, out var v) ? v is int i ? i : v is float f ? (int)f : 0 : 0;
        public Vector4 Vector(int id) => values.TryGetValue(id, out var v) ? v is Vector4 x ? x : v is Color c ? new Vector4(c.r, c.g, c.b, c.a) : default : default;
        public Color Color(int id, Color fallback) => values.TryGetValue(id, out var v) ? v is Color c ? c : v is Vector4 x ? new Color(x.x, x.y, x.z, x.w) : fallback : fallback;
        public void CopyFrom(PropertyStore o) { values.Clear(); foreach (var p in o.values) values[p.Key] = p.Value is Array a ? a.Clone() : p.Value; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly PropertyStore globals = new PropertyStore();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();
        internal readonly List<string> passes = new List<string>();
        internal readonly PropertyStore defaults = new PropertyStore();

        public static int globalMaximumLOD { get; set; } = int.MaxValue;
        public static string globalRenderPipeline { get; set; } = "";
        public int maximumLOD { get; set; } = -1;
        /// <summary>
        /// This is always true in this stub, while Unity reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; internal set; } = 2000;
        public int passCount => Math.Max(1, passes.Count);
        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace(this);
        /// <summary>
        /// This always gives ShaderTagId.none in this stub, whatever the pass and tag, whereas
        /// Unity returns the value of that tag on the given pass.
        /// </summary>
        public ShaderTagId FindPassTagValue(int passIndex, ShaderTagId tagName) => ShaderTagId.none;

        Shader(string name) { this.name = name; }

        /// <summary>
        /// Any non-null name gives a Shader here, created on the first request and returned again
        /// on later ones. Unity's Find returns null for a shader it cannot locate, so a caller's
        /// null branch is never taken in this stub.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (found)
            {
                if (!found.TryGetValue(name, out var s)) found[name] = s = new Shader(name);
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (ids.TryGetValue(name, out var id)) return id;
                id = idNames.Count + 1;
                ids[name] = id;
                idNames.Add(name);
                return id;
            }
        }

        internal static string IdToName(int id) { lock (ids) return id > 0 && id <= idNames.Count ? idNames[id - 1] : null; }

        internal int FindPassIndex(string passName)
        {
            lock (passes)
            {
                int i = passes.IndexOf(passName);
                if (i < 0) { passes.Add(passName); i = passes.Count - 1; }
                return i;
            }
        }

        public static void SetGlobalFloat(string name, float value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int id, float value) => globals.Set(id, value);
        public static void SetGlobalInt(string name, int value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalInt(int id, int value) => globals.Set(id, value);
        public static void SetGlobalInteger(string name, int value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalInteger(int id, int value) => globals.Set(id, value);
        public static void SetGlobalVector(string name, Vector4 value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int id, Vector4 value) => globals.Set(id, value);
        public static void SetGlobalColor(string name, Color value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalColor(int id, Color value) => globals.Set(id, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalMatrix(int id, Matrix4x4 value) => globals.Set(id, value);
        public static void SetGlobalTexture(string name, Texture value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(int id, Texture value) => globals.Set(id, value);
        public static void SetGlobalTexture(int id, RenderTargetIdentifier value) => globals.Set(id, value);
        public static void SetGlobalBuffer(string name, ComputeBuffer value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalBuffer(int id, ComputeBuffer value) => globals.Set(id, value);
        public static void SetGlobalBuffer(string name, GraphicsBuffer value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalBuffer(int id, GraphicsBuffer value) => globals.Set(id, value);
        public static void SetGlobalFloatArray(string name, float[] values) => globals.Set(PropertyToID(name), (float[])values.Clone());
        public static void SetGlobalFloatArray(int id, float[] values) => globals.Set(id, (float[])values.Clone());
        public static void SetGlobalFloatArray(int id, List<float> values) => globals.Set(id, values.ToArray());
        public static void SetGlobalVectorArray(string name, Vector4[] values) => globals.Set(PropertyToID(name), (Vector4[])values.Clone());
        public static void SetGlobalVectorArray(int id, Vector4[] values) => globals.Set(id, (Vector4[])values.Clone());
        public static void SetGlobalVectorArray(int id, List<Vector4> values) => globals.Set(id, values.ToArray());
        public static void SetGlobalMatrixArray(string name, Matrix4x4[] values) => globals.Set(PropertyToID(name), (Matrix4x4[])values.Clone());
        public static void SetGlobalMatrixArray(int id, Matrix4x4[] values) => globals.Set(id, (Matrix4x4[])values.Clone());
        public static void SetGlobalMatrixArray(int id, List<Matrix4x4> values) => globals.Set(id, values.ToArray());
        public static float GetGlobalFloat(string name) => globals.Float(PropertyToID(name));
        public static float GetGlobalFloat(int id) => globals.Float(id);
        public static int GetGlobalInt(int id) => globals.Int(id);
        public static int GetGlobalInteger(int id) => globals.Int(id);
        public static Vector4 GetGlobalVector(string name) => globals.Vector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int id) => globals.Vector(id);
        public static Color GetGlobalColor(int id) => globals.Color(id, default);
        public static Matrix4x4 GetGlobalMatrix(int id) => globals.Get<Matrix4x4>(id);
        public static Texture GetGlobalTexture(string name) => globals.Get<Texture>(PropertyToID(name));
        public static Texture GetGlobalTexture(int id) => globals.Get<Texture>(id);
        public static Matrix4x4[] GetGlobalMatrixArray(string name) => globals.Get<Matrix4x4[]>(PropertyToID(name));
        public static Matrix4x4[] GetGlobalMatrixArray(int id) => globals.Get<Matrix4x4[]>(id);
        public static Vector4[] GetGlobalVectorArray(int id) => globals.Get<Vector4[]>(id);

        public static void EnableKeyword(string keyword) { lock (globalKeywords) globalKeywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { lock (globalKeywords) globalKeywords.Remove(keyword); }
        public static bool IsKeywordEnabled(string keyword) { lock (globalKeywords) return globalKeywords.Contains(keyword); }
        public static void EnableKeyword(in GlobalKeyword keyword) => EnableKeyword(keyword.name);
        public static void DisableKeyword(in GlobalKeyword keyword) => DisableKeyword(keyword.name);
        public static bool IsKeywordEnabled(in GlobalKeyword keyword) => IsKeywordEnabled(keyword.name);
        public static void SetKeyword(in GlobalKeyword keyword, bool value) { if (value) EnableKeyword(keyword.name); else DisableKeyword(keyword.name); }
        /// <summary>
        /// This does nothing in this stub, while Unity prepares the shader variants that are
        /// loaded.
        /// </summary>
        public static void WarmupAllShaders() { }
    }

    public class Material : Object
    {
        internal PropertyStore store = new PropertyStore();
        HashSet<string> keywords = new HashSet<string>();
        Dictionary<string, string> tags = new Dictionary<string, string>();
        HashSet<string> disabledPasses = new HashSet<string>();
        Dictionary<int, (Vector2 scale, Vector2 offset)> placement = new Dictionary<int, (Vector2, Vector2)>();
        int queue = -1;

        internal override void Cloned()
        {
            var source = (store, keywords, tags, disabledPasses, placement);
            store = new PropertyStore();
            store.CopyFrom(source.store);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
            disabledPasses = new HashSet<string>(source.disabledPasses);
            placement = new Dictionary<int, (Vector2, Vector2)>(source.placement);
        }

        public Material(Shader shader) { this.shader = shader; if (shader != null) store.CopyFrom(shader.defaults); }
        public Material(Material source)
        {
            shader = source.shader;
            CopyPropertiesFromMaterial(source);
            name = source.name;
        }

        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; set => queue = value; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public int passCount => shader != null ? shader.passCount : 0;

        static readonly int BaseColor = Shader.PropertyToID("_BaseColor"), PlainColor = Shader.PropertyToID("_Color");
        static readonly int BaseMap = Shader.PropertyToID("_BaseMap"), MainTex = Shader.PropertyToID("_MainTex");
        int ColorId => store.Has(BaseColor) || !store.Has(PlainColor) && shader != null && shader.name.StartsWith("Universal Render Pipeline/") ? BaseColor : PlainColor;
        int MapId => store.Has(BaseMap) || !store.Has(MainTex) && shader != null && shader.name.StartsWith("Universal Render Pipeline/") ? BaseMap : MainTex;

        public Color color { get => store.Color(ColorId, Color.white); set => store.Set(ColorId, value); }
        public Texture mainTexture { get => store.Get<Texture>(MapId); set => store.Set(MapId, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MapId); set => SetTextureScale(MapId, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MapId); set => SetTextureOffset(MapId, value); }

        /// <summary>
        /// This is true here only for ids that hold a value in this material's store, which starts
        /// from its shader's defaults or a copied material. Unity answers from the properties the
        /// shader declares, whether or not a value was ever set.
        /// </summary>
        public bool HasProperty(string name) => store.Has(Shader.PropertyToID(name));
        public bool HasProperty(int id) => store.Has(id);
        public bool HasFloat(string name) => store.Has<float>(Shader.PropertyToID(name));
        public bool HasFloat(int id) => store.Has<float>(id);
        public bool HasInt(string name) => store.Has<int>(Shader.PropertyToID(name));
        public bool HasInteger(int id) => store.Has<int>(id);
        public bool HasColor(string name) => store.Has<Color>(Shader.PropertyToID(name)) || store.Has<Vector4>(Shader.PropertyToID(name));
        public bool HasColor(int id) => store.Has<Color>(id) || store.Has<Vector4>(id);
        public bool HasVector(string name) => HasColor(name);
        public bool HasVector(int id) => HasColor(id);
        public bool HasTexture(string name) => store.Has<Texture>(Shader.PropertyToID(name));
        public bool HasTexture(int id) => store.Has<Texture>(id);
        public bool HasBuffer(int id) => store.Has(id);
        public bool HasMatrix(int id) => store.Has<Matrix4x4>(id);

        public void SetFloat(string name, float value) => store.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => store.Set(id, value);
        public void SetInt(string name, int value) => store.Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int id, int value) => store.Set(id, (float)value);
        public void SetInteger(string name, int value) => store.Set(Shader.PropertyToID(name), value);
        public void SetInteger(int id, int value) => store.Set(id, value);
        public void SetColor(string name, Color value) => store.Set(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => store.Set(id, value);
        public void SetVector(string name, Vector4 value) => store.Set(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => store.Set(id, value);
        public void SetMatrix(string name, Matrix4x4 value) => store.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int id, Matrix4x4 value) => store.Set(id, value);
        public void SetTexture(string name, Texture value) => store.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => store.Set(id, value);
        public void SetBuffer(string name, ComputeBuffer value) => store.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(int id, ComputeBuffer value) => store.Set(id, value);
        public void SetBuffer(string name, GraphicsBuffer value) => store.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(int id, GraphicsBuffer value) => store.Set(id, value);
        public void SetFloatArray(string name, float[] values) => store.Set(Shader.PropertyToID(name), (float[])values.Clone());
        public void SetFloatArray(int id, float[] values) => store.Set(id, (float[])values.Clone());
        public void SetFloatArray(int id, List<float> values) => store.Set(id, values.ToArray());
        public void SetVectorArray(string name, Vector4[] values) => store.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int id, Vector4[] values) => store.Set(id, (Vector4[])values.Clone());
        public void SetVectorArray(string name, List<Vector4> values) => store.Set(Shader.PropertyToID(name), values.ToArray());
        public void SetVectorArray(int id, List<Vector4> values) => store.Set(id, values.ToArray());
        public void SetColorArray(int id, Color[] values) => store.Set(id, (Color[])values.Clone());
        public void SetMatrixArray(string name, Matrix4x4[] values) => store.Set(Shader.PropertyToID(name), (Matrix4x4[])values.Clone());
        public void SetMatrixArray(int id, Matrix4x4[] values) => store.Set(id, (Matrix4x4[])values.Clone());

        public float GetFloat(string name) => store.Float(Shader.PropertyToID(name));
        public float GetFloat(int id) => store.Float(id);
        public int GetInt(string name) => store.Int(Shader.PropertyToID(name));
        public int GetInt(int id) => store.Int(id);
        public int GetInteger(string name) => store.Int(Shader.PropertyToID(name));
        public int GetInteger(int id) => store.Int(id);
        public Color GetColor(string name) => store.Color(Shader.PropertyToID(name), default);
        public Color GetColor(int id) => store.Color(id, default);
        public Vector4 GetVector(string name) => store.Vector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => store.Vector(id);
        public Matrix4x4 GetMatrix(string name) => store.Get<Matrix4x4>(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int id) => store.Get<Matrix4x4>(id);
        public Texture GetTexture(string name) => store.Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => store.Get<Texture>(id);
        public float[] GetFloatArray(int id) => store.Get<float[]>(id);
        public Vector4[] GetVectorArray(string name) => store.Get<Vector4[]>(Shader.PropertyToID(name));
        public Vector4[] GetVectorArray(int id) => store.Get<Vector4[]>(id);

        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int id, Vector2 value) { var p = Placement(id); placement[id] = (value, p.offset); }
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int id, Vector2 value) { var p = Placement(id); placement[id] = (p.scale, value); }
        public Vector2 GetTextureScale(string name) => Placement(Shader.PropertyToID(name)).scale;
        public Vector2 GetTextureScale(int id) => Placement(id).scale;
        public Vector2 GetTextureOffset(string name) => Placement(Shader.PropertyToID(name)).offset;
        public Vector2 GetTextureOffset(int id) => Placement(id).offset;
        (Vector2 scale, Vector2 offset) Placement(int id) => placement.TryGetValue(id, out var p) ? p : (new Vector2(1, 1), new Vector2(0, 0));

        /// <summary>
        /// Only ids whose stored value is a non-null Texture are listed here, so a texture slot
        /// that was never set or was set to null is left out. Unity lists every texture property
        /// the shader declares.
        /// </summary>
        public int[] GetTexturePropertyNameIDs()
        {
            var r = new List<int>();
            foreach (var p in store.values) if (p.Value is Texture) r.Add(p.Key);
            return r.ToArray();
        }
        public void GetTexturePropertyNameIDs(List<int> into) { into.Clear(); into.AddRange(GetTexturePropertyNameIDs()); }
        public string[] GetTexturePropertyNames() => Array.ConvertAll(GetTexturePropertyNameIDs(), Shader.IdToName);
        public void GetTexturePropertyNames(List<string> into) { into.Clear(); into.AddRange(GetTexturePropertyNames()); }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void EnableKeyword(in LocalKeyword keyword) => keywords.Add(keyword.name);
        public void DisableKeyword(in LocalKeyword keyword) => keywords.Remove(keyword.name);
        public bool IsKeywordEnabled(in LocalKeyword keyword) => keywords.Contains(keyword.name);
        public void SetKeyword(in LocalKeyword keyword, bool value) { if (value) keywords.Add(keyword.name); else keywords.Remove(keyword.name); }
        public string[] shaderKeywords
        {
            get { var r = new string[keywords.Count]; keywords.CopyTo(r); return r; }
            set { keywords.Clear(); if (value != null) foreach (var k in value) keywords.Add(k); }
        }

        public void SetOverrideTag(string tag, string value) { if (string.IsNullOrEmpty(value)) tags.Remove(tag); else tags[tag] = value; }
        /// <summary>
        /// searchFallbacks is ignored here, and only tags set through SetOverrideTag are seen, so
        /// defaultValue comes back for any other tag. Unity also returns tags declared in the
        /// shader itself.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName); }
        public bool GetShaderPassEnabled(string passName) => !disabledPasses.Contains(passName);
        /// <summary>
        /// A pass name not yet known is appended to the shader's list and its new index is
        /// returned, so the result is -1 only when shader is null. Unity returns -1 for any pass
        /// the shader lacks.
        /// </summary>
        public int FindPass(string passName) => shader != null ? shader.FindPassIndex(passName) : -1;
        /// <summary>
        /// This returns true without activating anything in this stub, while Unity binds the pass
        /// for immediate drawing and can return false.
        /// </summary>
        public bool SetPass(int pass) => true;

        public void CopyPropertiesFromMaterial(Material source)
        {
            store.CopyFrom(source.store);
            keywords.Clear();
            foreach (var k in source.keywords) keywords.Add(k);
            placement.Clear();
            foreach (var p in source.placement) placement[p.Key] = p.Value;
            tags.Clear();
            foreach (var p in source.tags) tags[p.Key] = p.Value;
            queue = source.queue;
            enableInstancing = source.enableInstancing;
        }

        public void CopyMatchingPropertiesFromMaterial(Material source)
        {
            foreach (var p in source.store.values) if (store.Has(p.Key)) store.Set(p.Key, p.Value);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore store = new PropertyStore();

        public bool isEmpty => store.values.Count == 0;
        public void Clear() => store.values.Clear();

        public void SetFloat(string name, float value) => store.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => store.Set(id, value);
        public void SetInt(string name, int value) => store.Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int id, int value) => store.Set(id, (float)value);
        public void SetInteger(string name, int value) => store.Set(Shader.PropertyToID(name), value);
        public void SetInteger(int id, int value) => store.Set(id, value);
        public void SetColor(string name, Color value) => store.Set(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => store.Set(id, value);
        public void SetVector(string name, Vector4 value) => store.Set(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => store.Set(id, value);
        public void SetMatrix(string name, Matrix4x4 value) => store.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int id, Matrix4x4 value) => store.Set(id, value);
        public void SetTexture(string name, Texture value) => store.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => store.Set(id, value);
        public void SetBuffer(string name, ComputeBuffer value) => store.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(int id, ComputeBuffer value) => store.Set(id, value);
        public void SetBuffer(string name, GraphicsBuffer value) => store.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(int id, GraphicsBuffer value) => store.Set(id, value);
        public void SetFloatArray(string name, float[] values) => store.Set(Shader.PropertyToID(name), (float[])values.Clone());
        public void SetFloatArray(int id, float[] values) => store.Set(id, (float[])values.Clone());
        public void SetFloatArray(int id, List<float> values) => store.Set(id, values.ToArray());
        public void SetVectorArray(string name, Vector4[] values) => store.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int id, Vector4[] values) => store.Set(id, (Vector4[])values.Clone());
        public void SetVectorArray(int id, List<Vector4> values) => store.Set(id, values.ToArray());
        public void SetMatrixArray(int id, Matrix4x4[] values) => store.Set(id, (Matrix4x4[])values.Clone());

        public float GetFloat(string name) => store.Float(Shader.PropertyToID(name));
        public float GetFloat(int id) => store.Float(id);
        public int GetInt(int id) => store.Int(id);
        public int GetInteger(int id) => store.Int(id);
        public Color GetColor(string name) => store.Color(Shader.PropertyToID(name), default);
        public Color GetColor(int id) => store.Color(id, default);
        public Vector4 GetVector(string name) => store.Vector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => store.Vector(id);
        public Matrix4x4 GetMatrix(int id) => store.Get<Matrix4x4>(id);
        public Texture GetTexture(string name) => store.Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => store.Get<Texture>(id);
        public float[] GetFloatArray(int id) => store.Get<float[]>(id);
        public Vector4[] GetVectorArray(int id) => store.Get<Vector4[]>(id);

        public bool HasProperty(string name) => store.Has(Shader.PropertyToID(name));
        public bool HasProperty(int id) => store.Has(id);
        public bool HasFloat(int id) => store.Has<float>(id);
        public bool HasFloat(string name) => store.Has<float>(Shader.PropertyToID(name));
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasColor(int id) => store.Has<Color>(id) || store.Has<Vector4>(id);
        public bool HasVector(string name) => HasColor(name);
        public bool HasVector(int id) => HasColor(id);
        public bool HasTexture(int id) => store.Has<Texture>(id);
        public bool HasMatrix(int id) => store.Has<Matrix4x4>(id);
        public bool HasBuffer(int id) => store.Has(id);
    }

    public sealed class ComputeShader : Object
    {
        List<string> kernels = new List<string>();
        internal PropertyStore store = new PropertyStore();
        HashSet<string> keywords = new HashSet<string>();

        internal override void Cloned()
        {
            kernels = new List<string>(kernels);
            var s = new PropertyStore();
            s.CopyFrom(store);
            store = s;
            keywords = new HashSet<string>(keywords);
        }

        public ComputeShader() { }

        /// <summary>
        /// An unknown kernel name is added and given the next index here, while Unity throws when
        /// the compute shader has no such kernel.
        /// </summary>
        public int FindKernel(string name)
        {
            int i = kernels.IndexOf(name);
            if (i < 0) { kernels.Add(name); i = kernels.Count - 1; }
            return i;
        }

        /// <summary>
        /// This is always true in this stub, while Unity reports whether the kernel exists.
        /// </summary>
        public bool HasKernel(string name) => true;

        public void SetFloat(string name, float value) => store.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => store.Set(id, value);
        public void SetFloats(string name, params float[] values) => store.Set(Shader.PropertyToID(name), values);
        public void SetFloats(int id, params float[] values) => store.Set(id, values);
        public void SetInt(string name, int value) => store.Set(Shader.PropertyToID(name), value);
        public void SetInt(int id, int value) => store.Set(id, value);
        public void SetInts(string name, params int[] values) => store.Set(Shader.PropertyToID(name), values);
        public void SetInts(int id, params int[] values) => store.Set(id, values);
        public void SetBool(string name, bool value) => store.Set(Shader.PropertyToID(name), value ? 1 : 0);
        public void SetBool(int id, bool value) => store.Set(id, value ? 1 : 0);
        public void SetVector(string name, Vector4 value) => store.Set(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => store.Set(id, value);
        public void SetVectorArray(string name, Vector4[] values) => store.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int id, Vector4[] values) => store.Set(id, (Vector4[])values.Clone());
        public void SetMatrix(string name, Matrix4x4 value) => store.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int id, Matrix4x4 value) => store.Set(id, value);
        public void SetMatrixArray(int id, Matrix4x4[] values) => store.Set(id, (Matrix4x4[])values.Clone());
        /// <summary>
        /// kernelIndex and mipLevel are ignored here, so one value per property id is shared by
        /// every kernel. Unity binds textures and buffers to the given kernel only.
        /// </summary>
        public void SetTexture(int kernelIndex, string name, Texture texture) => store.Set(Shader.PropertyToID(name), texture);
        public void SetTexture(int kernelIndex, int id, Texture texture) => store.Set(id, texture);
        public void SetTexture(int kernelIndex, int id, Texture texture, int mipLevel) => store.Set(id, texture);
        public void SetTexture(int kernelIndex, string name, Texture texture, int mipLevel) => store.Set(Shader.PropertyToID(name), texture);
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => store.Set(Shader.PropertyToID(name), buffer);
        public void SetBuffer(int kernelIndex, int id, ComputeBuffer buffer) => store.Set(id, buffer);
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => store.Set(Shader.PropertyToID(name), buffer);
        public void SetBuffer(int kernelIndex, int id, GraphicsBuffer buffer) => store.Set(id, buffer);
        public void SetConstantBuffer(int id, ComputeBuffer buffer, int offset, int size) => store.Set(id, buffer);
        public void SetConstantBuffer(int id, GraphicsBuffer buffer, int offset, int size) => store.Set(id, buffer);
        /// <summary>
        /// The Dispatch calls do nothing in this stub, so buffers and textures a kernel would write
        /// keep their old contents. Unity runs the kernel on the GPU.
        /// </summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
        public void DispatchIndirect(int kernelIndex, ComputeBuffer argsBuffer, uint argsOffset = 0) { }
        public void DispatchIndirect(int kernelIndex, GraphicsBuffer argsBuffer, uint argsOffset = 0) { }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void EnableKeyword(in LocalKeyword keyword) => keywords.Add(keyword.name);
        public void DisableKeyword(in LocalKeyword keyword) => keywords.Remove(keyword.name);
        public void SetKeyword(in LocalKeyword keyword, bool value) { if (value) keywords.Add(keyword.name); else keywords.Remove(keyword.name); }
    }
}

namespace UnityEngine.Rendering
{
    public readonly struct GlobalKeyword
    {
        public readonly string name;
        public GlobalKeyword(string name) { this.name = name; }
        public static GlobalKeyword Create(string name) => new GlobalKeyword(name);
        public override string ToString() => name;
    }

    public readonly struct LocalKeyword : IEquatable<LocalKeyword>
    {
        readonly string keywordName;
        public LocalKeyword(Shader shader, string name) { keywordName = name; }
        public LocalKeyword(ComputeShader shader, string name) { keywordName = name; }
        public string name => keywordName;
        /// <summary>
        /// Any non-null name counts as valid in this stub, and the shader argument is ignored.
        /// Unity's isValid is false for a keyword that the shader's keyword space does not contain.
        /// </summary>
        public bool isValid => keywordName != null;
        public bool Equals(LocalKeyword o) => keywordName == o.keywordName;
        public override bool Equals(object o) => o is LocalKeyword k && Equals(k);
        public override int GetHashCode() => keywordName?.GetHashCode() ?? 0;
        public override string ToString() => keywordName;
    }

    public readonly struct LocalKeywordSpace
    {
        readonly Shader shader;
        internal LocalKeywordSpace(Shader shader) { this.shader = shader; }
        public LocalKeyword FindKeyword(string name) => new LocalKeyword(shader, name);
    }

    public readonly struct ShaderTagId : IEquatable<ShaderTagId>
    {
        readonly string tag;
        public static readonly ShaderTagId none = default;
        public ShaderTagId(string name) { tag = name; }
        public string name => tag;
        public bool Equals(ShaderTagId o) => tag == o.tag;
        public override bool Equals(object o) => o is ShaderTagId t && Equals(t);
        public override int GetHashCode() => tag?.GetHashCode() ?? 0;
        public static bool operator ==(ShaderTagId a, ShaderTagId b) => a.Equals(b);
        public static bool operator !=(ShaderTagId a, ShaderTagId b) => !a.Equals(b);
        public static explicit operator ShaderTagId(string name) => new ShaderTagId(name);
        public static explicit operator string(ShaderTagId id) => id.tag;
    }
}
