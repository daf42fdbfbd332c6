// Stands in for the glTFast package (com.unity.cloud.gltfast). Not the package; only what Torlavex calls.
// GltfModel reads a glTF 2.0 file as glTFast's importer makes Unity assets of it (for Resources, .asset
// references and GltfImport); nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GLTFast.Schema
{
    public static class Sampler
    {
        public enum MinFilterMode { None = 0, Nearest = 9728, Linear = 9729, NearestMipmapNearest = 9984, LinearMipmapNearest = 9985, NearestMipmapLinear = 9986, LinearMipmapLinear = 9987 }
    }
}

namespace GLTFast
{
    public class ImportSettings
    {
        public bool GenerateMipMaps;
        public bool TexturesReadable;
        public int AnisotropicFilterLevel = 1;
        public Schema.Sampler.MinFilterMode DefaultMinFilterMode = Schema.Sampler.MinFilterMode.Linear;
    }

    public class GltfImport : IDisposable
    {
        GltfModel model;

        /// <summary>
        /// Both arguments are ignored here, whereas glTFast fetches external buffers and images
        /// through the download provider and builds materials with the material generator.
        /// </summary>
        public GltfImport(Loading.IDownloadProvider downloadProvider = null, Materials.IMaterialGenerator materialGenerator = null) { }

        /// <summary>
        /// The import settings and the cancellation token are ignored here, so no mipmap,
        /// readability, anisotropy or filter setting reaches any texture, unlike glTFast, which
        /// applies them when it creates textures.
        /// </summary>
        public Task<bool> Load(byte[] data, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            // Only a file URI gives a folder for external buffers and images; with any other URI
            // they stay unread, where glTFast would download them.
            try { model = new GltfModel(data, "glTF", uri != null && uri.IsFile ? Path.GetDirectoryName(uri.LocalPath) : null); }
            catch (Exception e) { Debug.LogError("glTFast: " + e.Message); model = null; }
            return Task.FromResult(model != null);
        }

        public Mesh[] GetMeshes() => model?.assets.OfType<Mesh>().ToArray();
        /// <summary>
        /// Each texture here is blank at its image's size, where glTFast returns the decoded image.
        /// </summary>
        public Texture2D GetTexture(int index = 0) => model?.assets.OfType<Texture2D>().ElementAtOrDefault(index);
        // The importer's meshes, materials, textures and clips go with it, as glTFast's do.
        public void Dispose()
        {
            if (model == null) return;
            foreach (var asset in model.assets) Object.DestroyImmediate(asset);
            Object.DestroyImmediate(model.root);
            model = null;
        }
    }

    // A glTF 2.0 file (.gltf JSON or .glb) as Unity assets: a prefab of its default scene (root named like the file,
    // a GameObject a node with its name and transform; a node with a mesh gets MeshFilter and MeshRenderer, a skinned
    // one SkinnedMeshRenderer with its joints as bones), a Mesh a glTF mesh (a submesh a primitive, a blend shape a
    // morph target), a blank Material a material, a blank Texture2D of its size an image, an AnimationClip an animation
    // (named, its last key time as length, a curve a channel). glTF's right-handed space comes mirrored in x, and v
    // flipped, as glTFast brings them in.
    // The prefab is an asset: it is in no scene; Instantiate copies it.
    internal sealed class GltfModel
    {
        static readonly Dictionary<string, GltfModel> files = new Dictionary<string, GltfModel>();
        internal readonly GameObject root;
        internal readonly List<Object> assets = new List<Object>();
        readonly Dictionary<string, object> json;
        readonly List<object> accessors, views;
        readonly byte[][] buffers;

        internal static bool Is(string file) => file.EndsWith(".glb", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase);
        internal static void Forget() { lock (files) files.Clear(); }

        // The file's assets, read once; null (and an error) when it is no glTF that can be read.
        internal static GltfModel Of(string file)
        {
            lock (files)
            {
                if (files.TryGetValue(file, out var model)) return model;
                try { model = new GltfModel(File.ReadAllBytes(file), Path.GetFileNameWithoutExtension(file), Path.GetDirectoryName(file)); }
                catch (Exception e) { Debug.LogError($"glTF import of {file} failed: {e.Message}"); }
                return files[file] = model;
            }
        }

        // The main asset for a GameObject (or any Object), a component of the root for a component type, else the
        // index-th (1-based) asset of the type, or the first where index is out of range.
        internal Object Get(Type type, long index)
        {
            if (type.IsAssignableFrom(typeof(GameObject))) return root;
            if (typeof(Component).IsAssignableFrom(type)) return root.GetComponent(type);
            var found = assets.Where(type.IsInstanceOfType).ToList();
            return index >= 1 && index <= found.Count ? found[(int)index - 1] : found.FirstOrDefault();
        }

        internal IEnumerable<Object> All(Type type) => (type.IsAssignableFrom(typeof(GameObject)) ? new Object[] { root } : new Object[0]).Concat(assets.Where(type.IsInstanceOfType));

        internal GltfModel(byte[] data, string name, string folder)
        {
            string text = null;
            byte[] bin = null;
            if (data.Length >= 12 && Encoding.ASCII.GetString(data, 0, 4) == "glTF")
                for (int at = 12; at + 8 <= data.Length; at += 8 + BitConverter.ToInt32(data, at))
                {
                    int length = BitConverter.ToInt32(data, at), type = BitConverter.ToInt32(data, at + 4);
                    if (type == 0x4E4F534A) text = Encoding.UTF8.GetString(data, at + 8, length);
                    else if (type == 0x004E4942) { bin = new byte[length]; Buffer.BlockCopy(data, at + 8, bin, 0, length); }
                }
            else text = Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
            json = Json.Parse(text ?? throw new InvalidDataException("no JSON chunk")) as Dictionary<string, object> ?? throw new InvalidDataException("not glTF JSON");
            accessors = List(json, "accessors");
            views = List(json, "bufferViews");
            buffers = List(json, "buffers").Select(b => Str(b, "uri") is string uri
                ? uri.StartsWith("data:") ? Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1))
                : folder != null && File.Exists(Path.Combine(folder, Uri.UnescapeDataString(uri))) ? File.ReadAllBytes(Path.Combine(folder, Uri.UnescapeDataString(uri))) : null
                : bin).ToArray();

            // Materials here are blank: no base colour, metallic or roughness factor, texture or
            // alpha mode is read from the glTF material, whereas glTFast sets all of these.
            var materials = List(json, "materials").Select((m, i) => new Material(Shader.Find("glTF/PbrMetallicRoughness")) { name = Str(m, "name") ?? "material" + i }).ToList();
            Material blank = null;
            var meshes = new List<(Mesh mesh, Material[] materials)>();
            foreach (var m in List(json, "meshes"))
            {
                var mesh = new Mesh { name = Str(m, "name") ?? "mesh" + meshes.Count };
                var prims = List(m, "primitives");
                var used = new Material[prims.Count];
                var pos = new List<Vector3>(); var normals = new List<Vector3>(); var tangents = new List<Vector4>();
                var uvs = new List<Vector2>(); var colors = new List<Color>(); var weights = new List<BoneWeight>();
                var subs = new List<(List<int>, int)>();
                var morphs = new List<(List<Vector3> dv, List<Vector3> dn)>();
                for (int k = 0; k < prims.Count; k++)
                {
                    var attributes = Map(prims[k], "attributes");
                    var p = Read(Int(attributes, "POSITION"), out _);
                    int first = pos.Count, count = p.Length / 3;
                    for (int i = 0; i < count; i++) pos.Add(new Vector3(-p[3 * i], p[3 * i + 1], p[3 * i + 2]));
                    void Channel<T>(List<T> into, string attribute, Func<float[], int, int, T> make)
                    {
                        var values = Int(attributes, attribute) >= 0 ? Read(Int(attributes, attribute), out var width) : null;
                        if (values == null && into.Count == 0) return;
                        while (into.Count < first) into.Add(default);
                        for (int i = 0; i < count; i++) into.Add(values == null ? default : make(values, i, values.Length / count));
                    }
                    Channel(normals, "NORMAL", (v, i, w) => new Vector3(-v[w * i], v[w * i + 1], v[w * i + 2]));
                    Channel(tangents, "TANGENT", (v, i, w) => new Vector4(-v[w * i], v[w * i + 1], v[w * i + 2], v[w * i + 3]));
                    // Only the first UV, colour and joint/weight sets are read here; glTFast also
                    // imports further sets such as TEXCOORD_1.
                    Channel(uvs, "TEXCOORD_0", (v, i, w) => new Vector2(v[w * i], 1f - v[w * i + 1]));
                    Channel(colors, "COLOR_0", (v, i, w) => new Color(v[w * i], v[w * i + 1], v[w * i + 2], w > 3 ? v[w * i + 3] : 1f));
                    var joints = Int(attributes, "JOINTS_0") >= 0 ? Read(Int(attributes, "JOINTS_0"), out _) : null;
                    Channel(weights, "WEIGHTS_0", (v, i, w) => joints == null ? default : new BoneWeight
                    {
                        boneIndex0 = (int)joints[4 * i], boneIndex1 = (int)joints[4 * i + 1], boneIndex2 = (int)joints[4 * i + 2], boneIndex3 = (int)joints[4 * i + 3],
                        weight0 = v[4 * i], weight1 = v[4 * i + 1], weight2 = v[4 * i + 2], weight3 = v[4 * i + 3],
                    });
                    var targets = List(prims[k], "targets");
                    for (int t = 0; t < targets.Count; t++)
                    {
                        if (morphs.Count <= t) morphs.Add((new List<Vector3>(), new List<Vector3>()));
                        foreach (var (into, key) in new[] { (morphs[t].dv, "POSITION"), (morphs[t].dn, "NORMAL") })
                        {
                            var d = Int(targets[t], key) >= 0 ? Read(Int(targets[t], key), out _) : null;
                            while (into.Count < first) into.Add(default);
                            for (int i = 0; i < count; i++) into.Add(d == null ? default : new Vector3(-d[3 * i], d[3 * i + 1], d[3 * i + 2]));
                        }
                    }
                    var indices = Int(prims[k], "indices") >= 0 ? Read(Int(prims[k], "indices"), out _).Select(x => (int)x).ToList() : Enumerable.Range(0, count).ToList();
                    if (Int(prims[k], "mode", 4) != 4) indices.Clear();
                    for (int i = 0; i + 2 < indices.Count; i += 3) { var swap = indices[i + 1]; indices[i + 1] = indices[i + 2]; indices[i + 2] = swap; }
                    subs.Add((indices, first));
                    used[k] = Int(prims[k], "material") is int mi && mi >= 0 && mi < materials.Count ? materials[mi]
                        : blank ??= new Material(Shader.Find("glTF/PbrMetallicRoughness")) { name = "default" };
                }
                mesh.SetVertices(pos);
                foreach (var list in new System.Collections.IList[] { normals, tangents, uvs, colors, weights }) while (list.Count > 0 && list.Count < pos.Count) list.Add(Activator.CreateInstance(list.GetType().GetGenericArguments()[0]));
                if (normals.Count > 0) mesh.SetNormals(normals);
                if (tangents.Count > 0) mesh.SetTangents(tangents);
                if (uvs.Count > 0) mesh.SetUVs(0, uvs);
                if (colors.Count > 0) mesh.SetColors(colors);
                if (weights.Count > 0) mesh.boneWeights = weights.ToArray();
                mesh.subMeshCount = subs.Count;
                for (int k = 0; k < subs.Count; k++) mesh.SetTriangles(subs[k].Item1, k, false, subs[k].Item2);
                // A blend shape a morph target, named from the mesh's extras.targetNames, one frame at weight 100.
                var targetNames = List(Map(m, "extras"), "targetNames");
                for (int t = 0; t < morphs.Count; t++)
                {
                    foreach (var list in new[] { morphs[t].dv, morphs[t].dn }) while (list.Count < pos.Count) list.Add(default);
                    mesh.AddBlendShapeFrame(targetNames.ElementAtOrDefault(t) as string ?? t.ToString(), 100f, morphs[t].dv.ToArray(), morphs[t].dn.ToArray(), null);
                }
                mesh.RecalculateBounds();
                meshes.Add((mesh, used));
                assets.Add(mesh);
            }
            assets.AddRange(materials);
            if (blank != null) assets.Add(blank);

            var images = List(json, "images");
            foreach (var texture in List(json, "textures"))
            {
                var image = images.ElementAtOrDefault(Int(texture, "source"));
                var bytes = Int(image, "bufferView") >= 0 ? View(Int(image, "bufferView"))
                    : Str(image, "uri") is string uri && uri.StartsWith("data:") ? Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1))
                    : Str(image, "uri") is string path && folder != null && File.Exists(Path.Combine(folder, Uri.UnescapeDataString(path))) ? File.ReadAllBytes(Path.Combine(folder, Uri.UnescapeDataString(path))) : null;
                var (w, h) = bytes != null ? Resources.ImageSize(bytes) : (1, 1);
                // The image bytes give only the width and height here: the pixels are not decoded
                // and the sampler's wrap and filter modes are not applied, unlike glTFast, which
                // loads the image into the texture.
                assets.Add(new Texture2D(w, h) { name = Str(texture, "name") ?? Str(image, "name") ?? "texture" + assets.OfType<Texture2D>().Count() });
            }

            root = new GameObject(name);
            EngineLoop.Roots.Remove(root);
            var nodes = List(json, "nodes");
            var made = new Transform[nodes.Count];
            // Node cameras and punctual lights are not read here, where glTFast adds Camera and
            // Light components for them.
            void Node(int i, Transform parent)
            {
                if (i < 0 || i >= nodes.Count || made[i] is not null) return;
                var n = nodes[i];
                var t = made[i] = new GameObject(Str(n, "name") ?? "Node-" + i).transform;
                t.SetParent(parent, false);
                if (List(n, "matrix") is { Count: 16 } matrix)
                {
                    var m = Flip(matrix.Select(Convert.ToSingle).ToArray(), 0);
                    t.localPosition = m.GetColumn(3); t.localRotation = m.rotation; t.localScale = m.lossyScale;
                }
                else
                {
                    var p = List(n, "translation").Select(Convert.ToSingle).ToArray();
                    var r = List(n, "rotation").Select(Convert.ToSingle).ToArray();
                    var s = List(n, "scale").Select(Convert.ToSingle).ToArray();
                    if (p.Length == 3) t.localPosition = new Vector3(-p[0], p[1], p[2]);
                    if (r.Length == 4) t.localRotation = new Quaternion(r[0], -r[1], -r[2], r[3]);
                    if (s.Length == 3) t.localScale = new Vector3(s[0], s[1], s[2]);
                }
                foreach (var child in List(n, "children")) Node(Convert.ToInt32(child), t);
            }
            var scenes = List(json, "scenes");
            foreach (var top in List(scenes.ElementAtOrDefault(Math.Max(0, Int(json, "scene"))), "nodes")) Node(Convert.ToInt32(top), root.transform);

            // A channel a curve on the node's path from the root, its keys mirrored like the nodes.
            string PathOf(Transform t) => t.parent == root.transform ? t.name : PathOf(t.parent) + "/" + t.name;
            foreach (var animation in List(json, "animations"))
            {
                var samplers = List(animation, "samplers");
                var length = samplers.Select(s => Int(s, "input")).Where(a => a >= 0)
                    .Select(a => List(accessors[a], "max").Count > 0 ? Convert.ToSingle(List(accessors[a], "max")[0]) : Read(a, out _).DefaultIfEmpty(0f).Max()).DefaultIfEmpty(0f).Max();
                var clip = new AnimationClip { name = Str(animation, "name") ?? "animation" + assets.OfType<AnimationClip>().Count(), length = length };
                foreach (var channel in List(animation, "channels"))
                {
                    var target = Map(channel, "target");
                    var sampler = samplers.ElementAtOrDefault(Int(channel, "sampler"));
                    var path = Str(target, "path");
                    // Channels that animate morph target weights are skipped here, though glTFast
                    // turns them into blend shape weight curves.
                    if (made.ElementAtOrDefault(Int(target, "node")) is not Transform node || sampler == null || path is not ("translation" or "rotation" or "scale")) continue;
                    var times = Read(Int(sampler, "input"), out _);
                    var v = Read(Int(sampler, "output"), out _);
                    clip.curves.Add((PathOf(node), path, times, times.Select((_, i) => path == "translation" ? new Vector4(-v[3 * i], v[3 * i + 1], v[3 * i + 2])
                        : path == "rotation" ? new Vector4(v[4 * i], -v[4 * i + 1], -v[4 * i + 2], v[4 * i + 3]) : new Vector4(v[3 * i], v[3 * i + 1], v[3 * i + 2])).ToArray()));
                }
                assets.Add(clip);
            }

            var skins = List(json, "skins");
            for (int i = 0; i < nodes.Count; i++)
            {
                if (made[i] is null || Int(nodes[i], "mesh") is int mi && (mi < 0 || mi >= meshes.Count)) continue;
                var (mesh, used) = meshes[Int(nodes[i], "mesh")];
                var go = made[i].gameObject;
                var skin = skins.ElementAtOrDefault(Int(nodes[i], "skin"));
                if (skin == null) { go.AddComponent<MeshFilter>().sharedMesh = mesh; go.AddComponent<MeshRenderer>().sharedMaterials = used; continue; }
                var renderer = go.AddComponent<SkinnedMeshRenderer>();
                var bones = List(skin, "joints").Select(j => made.ElementAtOrDefault(Convert.ToInt32(j))).ToArray();
                renderer.sharedMesh = mesh; renderer.sharedMaterials = used; renderer.bones = bones;
                renderer.rootBone = made.ElementAtOrDefault(Int(skin, "skeleton")) ?? bones.FirstOrDefault();
                var inverse = Int(skin, "inverseBindMatrices") >= 0 ? Read(Int(skin, "inverseBindMatrices"), out _) : null;
                mesh.bindposes = bones.Select((_, b) => inverse != null && inverse.Length >= 16 * (b + 1) ? Flip(inverse, 16 * b) : Matrix4x4.identity).ToArray();
            }
        }

        static List<object> List(object o, string key) => o is Dictionary<string, object> d && d.TryGetValue(key, out var v) && v is List<object> l ? l : new List<object>();
        static Dictionary<string, object> Map(object o, string key) => o is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v as Dictionary<string, object> : null;
        static int Int(object o, string key, int fallback = -1) => o is Dictionary<string, object> d && d.TryGetValue(key, out var v) && v is double n ? (int)n : fallback;
        static string Str(object o, string key) => o is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v as string : null;

        // A column-major glTF matrix mirrored in x (S M S, S = diag(-1, 1, 1, 1)).
        static Matrix4x4 Flip(float[] v, int at)
        {
            var m = new Matrix4x4();
            for (int i = 0; i < 16; i++) m[i] = (i % 4 == 0) != (i / 4 == 0) ? -v[at + i] : v[at + i];
            return m;
        }

        byte[] View(int index)
        {
            var view = views.ElementAtOrDefault(index);
            var data = buffers.ElementAtOrDefault(Math.Max(0, Int(view, "buffer", 0)));
            if (view == null || data == null) return null;
            var bytes = new byte[Int(view, "byteLength", 0)];
            Buffer.BlockCopy(data, Math.Max(0, Int(view, "byteOffset", 0)), bytes, 0, bytes.Length);
            return bytes;
        }

        // An accessor's components as floats (normalized where it says so); zeros where it has no buffer view.
        float[] Read(int index, out int width)
        {
            var a = accessors.ElementAtOrDefault(index);
            width = Str(a, "type") switch { "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT2" => 4, "MAT3" => 9, "MAT4" => 16, _ => 1 };
            int count = Int(a, "count", 0), kind = Int(a, "componentType", 5126);
            var values = new float[count * width];
            var view = views.ElementAtOrDefault(Int(a, "bufferView"));
            var data = view == null ? null : buffers.ElementAtOrDefault(Math.Max(0, Int(view, "buffer", 0)));
            if (data == null) return values;
            int size = kind == 5126 || kind == 5125 ? 4 : kind == 5123 || kind == 5122 ? 2 : 1;
            int stride = Int(view, "byteStride", 0) is int s && s > 0 ? s : size * width;
            int start = Math.Max(0, Int(view, "byteOffset", 0)) + Math.Max(0, Int(a, "byteOffset", 0));
            bool normalized = a is Dictionary<string, object> d && d.TryGetValue("normalized", out var n) && n is true;
            for (int i = 0; i < count; i++)
                for (int c = 0; c < width; c++)
                {
                    int at = start + i * stride + c * size;
                    float v = kind == 5126 ? BitConverter.ToSingle(data, at) : kind == 5125 ? BitConverter.ToUInt32(data, at) : kind == 5123 ? BitConverter.ToUInt16(data, at)
                        : kind == 5122 ? BitConverter.ToInt16(data, at) : kind == 5121 ? data[at] : (sbyte)data[at];
                    values[i * width + c] = !normalized || kind == 5126 || kind == 5125 ? v
                        : Math.Max(-1f, v / (kind == 5123 ? 65535f : kind == 5122 ? 32767f : kind == 5121 ? 255f : 127f));
                }
            return values;
        }
    }
}

namespace GLTFast.Loading
{
    public interface IDownloadProvider { }
}

namespace GLTFast.Materials
{
    public interface IMaterialGenerator { }
}
