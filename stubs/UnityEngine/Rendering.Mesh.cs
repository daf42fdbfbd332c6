// Stands in for Unity: Mesh and its vertex/index data. Not the engine; only what Torlavex calls. A data holder: what is set can be read back.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        const int AttributeCount = 14;
        internal Vector4[][] channels = new Vector4[AttributeCount][];
        internal int[] dims = new int[AttributeCount];
        internal VertexAttributeFormat[] formats = new VertexAttributeFormat[AttributeCount];
        internal VertexAttributeDescriptor[] layout;
        int count;
        int[] indexBuffer = new int[0];
        IndexFormat format = IndexFormat.UInt16;
        List<SubMeshDescriptor> subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        Bounds meshBounds;
        byte[] bonesPerVertex = new byte[0];
        BoneWeight1[] allWeights = new BoneWeight1[0];
        Matrix4x4[] poses = new Matrix4x4[0];
        internal List<(string name, List<(float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt)> frames)> shapes = new List<(string, List<(float, Vector3[], Vector3[], Vector3[])>)>();
        bool readable = true;

        public Mesh() { }

        internal override void Cloned()
        {
            var source = (Mesh)MemberwiseClone();
            lodRanges = new Dictionary<(int, int), MeshLodRange>();
            shapes = new List<(string, List<(float, Vector3[], Vector3[], Vector3[])>)>();
            Take(source);
        }

        public bool isReadable => readable;
        public int vertexCount => count;
        public IndexFormat indexFormat { get => format; set => format = value; }
        public Bounds bounds { get => meshBounds; set => meshBounds = value; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;
        public int blendShapeCount => shapes.Count;

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount");
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new SubMeshDescriptor(indexBuffer.Length, 0));
            }
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            channels = new Vector4[AttributeCount][];
            count = 0;
            indexBuffer = new int[0];
            subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
            bonesPerVertex = new byte[0];
            allWeights = new BoneWeight1[0];
            shapes.Clear();
            meshBounds = default;
            if (!keepVertexLayout) { layout = null; dims = new int[AttributeCount]; }
        }

        /// <summary>
        /// This does nothing in this stub, while Unity uses it to optimise the mesh for frequent
        /// updates.
        /// </summary>
        public void MarkDynamic() { }
        /// <summary>
        /// This only clears isReadable here: vertex and index data stay, and every getter still
        /// returns them. When markNoLongerReadable is true, Unity frees the CPU copy and refuses
        /// later reads of vertices, triangles and similar data.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }
        /// <summary>
        /// This does nothing in this stub, while Unity reorders vertices and indices to suit the
        /// GPU vertex cache.
        /// </summary>
        public void Optimize() { }

        // Channel access
        Vector4[] Channel(VertexAttribute a) => channels[(int)a];

        /// <summary>
        /// No length check happens here, so a normal, color or UV array of another length than the
        /// positions is stored as given. Unity logs an error and rejects an array that does not
        /// match vertexCount.
        /// </summary>
        void SetChannel(VertexAttribute a, Vector4[] data, int dim, VertexAttributeFormat fmt = VertexAttributeFormat.Float32)
        {
            int i = (int)a;
            if (a == VertexAttribute.Position) count = data?.Length ?? 0;
            channels[i] = data != null && data.Length > 0 ? data : null;
            dims[i] = channels[i] == null ? 0 : dim;
            formats[i] = fmt;
            layout = null;
        }

        static Vector4[] From(IList<Vector2> s, int start, int n) { var r = new Vector4[n]; for (int i = 0; i < n; i++) { var v = s[start + i]; r[i] = new Vector4(v.x, v.y, 0, 0); } return r; }
        static Vector4[] From(IList<Vector3> s, int start, int n) { var r = new Vector4[n]; for (int i = 0; i < n; i++) { var v = s[start + i]; r[i] = new Vector4(v.x, v.y, v.z, 0); } return r; }
        static Vector4[] From(IList<Vector4> s, int start, int n) { var r = new Vector4[n]; for (int i = 0; i < n; i++) r[i] = s[start + i]; return r; }
        static Vector4[] From(IList<Color> s, int start, int n) { var r = new Vector4[n]; for (int i = 0; i < n; i++) { var c = s[start + i]; r[i] = new Vector4(c.r, c.g, c.b, c.a); } return r; }
        static Vector4[] From(IList<Color32> s, int start, int n) { var r = new Vector4[n]; for (int i = 0; i < n; i++) { var c = s[start + i]; r[i] = new Vector4(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); } return r; }
        static int Len<T>(IList<T> s) => s?.Count ?? 0;

        Vector3[] Get3(VertexAttribute a) { var c = Channel(a); if (c == null) return new Vector3[0]; var r = new Vector3[c.Length]; for (int i = 0; i < c.Length; i++) r[i] = new Vector3(c[i].x, c[i].y, c[i].z); return r; }
        Vector2[] Get2(VertexAttribute a) { var c = Channel(a); if (c == null) return new Vector2[0]; var r = new Vector2[c.Length]; for (int i = 0; i < c.Length; i++) r[i] = new Vector2(c[i].x, c[i].y); return r; }
        Vector4[] Get4(VertexAttribute a) { var c = Channel(a); return c == null ? new Vector4[0] : (Vector4[])c.Clone(); }
        Color[] GetC() { var c = Channel(VertexAttribute.Color); if (c == null) return new Color[0]; var r = new Color[c.Length]; for (int i = 0; i < c.Length; i++) r[i] = new Color(c[i].x, c[i].y, c[i].z, c[i].w); return r; }
        Color32[] GetC32() { var c = GetC(); var r = new Color32[c.Length]; for (int i = 0; i < c.Length; i++) r[i] = c[i]; return r; }

        public Vector3[] vertices { get => Get3(VertexAttribute.Position); set => SetChannel(VertexAttribute.Position, From(value, 0, Len(value)), 3); }
        public Vector3[] normals { get => Get3(VertexAttribute.Normal); set => SetChannel(VertexAttribute.Normal, From(value, 0, Len(value)), 3); }
        public Vector4[] tangents { get => Get4(VertexAttribute.Tangent); set => SetChannel(VertexAttribute.Tangent, From(value, 0, Len(value)), 4); }
        public Color[] colors { get => GetC(); set => SetChannel(VertexAttribute.Color, From(value, 0, Len(value)), 4); }
        public Color32[] colors32 { get => GetC32(); set => SetChannel(VertexAttribute.Color, From(value, 0, Len(value)), 4, VertexAttributeFormat.UNorm8); }
        public Vector2[] uv { get => Get2(VertexAttribute.TexCoord0); set => SetChannel(VertexAttribute.TexCoord0, From(value, 0, Len(value)), 2); }
        public Vector2[] uv2 { get => Get2(VertexAttribute.TexCoord1); set => SetChannel(VertexAttribute.TexCoord1, From(value, 0, Len(value)), 2); }
        public Vector2[] uv3 { get => Get2(VertexAttribute.TexCoord2); set => SetChannel(VertexAttribute.TexCoord2, From(value, 0, Len(value)), 2); }
        public Vector2[] uv4 { get => Get2(VertexAttribute.TexCoord3); set => SetChannel(VertexAttribute.TexCoord3, From(value, 0, Len(value)), 2); }
        public Vector2[] uv5 { get => Get2(VertexAttribute.TexCoord4); set => SetChannel(VertexAttribute.TexCoord4, From(value, 0, Len(value)), 2); }
        public Vector2[] uv6 { get => Get2(VertexAttribute.TexCoord5); set => SetChannel(VertexAttribute.TexCoord5, From(value, 0, Len(value)), 2); }
        public Vector2[] uv7 { get => Get2(VertexAttribute.TexCoord6); set => SetChannel(VertexAttribute.TexCoord6, From(value, 0, Len(value)), 2); }
        public Vector2[] uv8 { get => Get2(VertexAttribute.TexCoord7); set => SetChannel(VertexAttribute.TexCoord7, From(value, 0, Len(value)), 2); }

        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetVertices(List<Vector3> v) => SetChannel(VertexAttribute.Position, From(v, 0, Len(v)), 3);
        public void SetVertices(Vector3[] v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(VertexAttribute.Position, From(v, start, length), 3);
        public void SetVertices(List<Vector3> v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(VertexAttribute.Position, From(v, start, length), 3);
        public void SetVertices(NativeArray<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(NativeArray<Vector3> v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(VertexAttribute.Position, From(v.ToArray(), start, length), 3);
        public void SetNormals(Vector3[] v) => normals = v;
        public void SetNormals(List<Vector3> v) => SetChannel(VertexAttribute.Normal, From(v, 0, Len(v)), 3);
        public void SetNormals(Vector3[] v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(VertexAttribute.Normal, From(v, start, length), 3);
        public void SetNormals(List<Vector3> v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(VertexAttribute.Normal, From(v, start, length), 3);
        public void SetNormals(NativeArray<Vector3> v) => normals = v.ToArray();
        public void SetTangents(Vector4[] v) => tangents = v;
        public void SetTangents(List<Vector4> v) => SetChannel(VertexAttribute.Tangent, From(v, 0, Len(v)), 4);
        public void SetTangents(List<Vector4> v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(VertexAttribute.Tangent, From(v, start, length), 4);
        public void SetColors(Color[] v) => colors = v;
        public void SetColors(List<Color> v) => SetChannel(VertexAttribute.Color, From(v, 0, Len(v)), 4);
        public void SetColors(List<Color> v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(VertexAttribute.Color, From(v, start, length), 4);
        public void SetColors(Color32[] v) => colors32 = v;
        public void SetColors(List<Color32> v) => SetChannel(VertexAttribute.Color, From(v, 0, Len(v)), 4, VertexAttributeFormat.UNorm8);
        public void SetColors(List<Color32> v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(VertexAttribute.Color, From(v, start, length), 4, VertexAttributeFormat.UNorm8);

        static VertexAttribute Uv(int channel)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel));
            return VertexAttribute.TexCoord0 + channel;
        }
        public void SetUVs(int channel, Vector2[] uvs) => SetChannel(Uv(channel), From(uvs, 0, Len(uvs)), 2);
        public void SetUVs(int channel, Vector3[] uvs) => SetChannel(Uv(channel), From(uvs, 0, Len(uvs)), 3);
        public void SetUVs(int channel, Vector4[] uvs) => SetChannel(Uv(channel), From(uvs, 0, Len(uvs)), 4);
        public void SetUVs(int channel, List<Vector2> uvs) => SetChannel(Uv(channel), From(uvs, 0, Len(uvs)), 2);
        public void SetUVs(int channel, List<Vector3> uvs) => SetChannel(Uv(channel), From(uvs, 0, Len(uvs)), 3);
        public void SetUVs(int channel, List<Vector4> uvs) => SetChannel(Uv(channel), From(uvs, 0, Len(uvs)), 4);
        public void SetUVs(int channel, Vector2[] uvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(Uv(channel), From(uvs, start, length), 2);
        public void SetUVs(int channel, Vector3[] uvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(Uv(channel), From(uvs, start, length), 3);
        public void SetUVs(int channel, Vector4[] uvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(Uv(channel), From(uvs, start, length), 4);
        public void SetUVs(int channel, List<Vector2> uvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(Uv(channel), From(uvs, start, length), 2);
        public void SetUVs(int channel, List<Vector3> uvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(Uv(channel), From(uvs, start, length), 3);
        public void SetUVs(int channel, List<Vector4> uvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetChannel(Uv(channel), From(uvs, start, length), 4);
        public void SetUVs(int channel, NativeArray<Vector2> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, NativeArray<Vector3> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, NativeArray<Vector4> uvs) => SetUVs(channel, uvs.ToArray());

        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(Get3(VertexAttribute.Position)); }
        public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(Get3(VertexAttribute.Normal)); }
        public void GetTangents(List<Vector4> into) { into.Clear(); into.AddRange(Get4(VertexAttribute.Tangent)); }
        public void GetColors(List<Color> into) { into.Clear(); into.AddRange(GetC()); }
        public void GetColors(List<Color32> into) { into.Clear(); into.AddRange(GetC32()); }
        public void GetUVs(int channel, List<Vector2> into) { into.Clear(); into.AddRange(Get2(Uv(channel))); }
        public void GetUVs(int channel, List<Vector3> into) { into.Clear(); into.AddRange(Get3(Uv(channel))); }
        public void GetUVs(int channel, List<Vector4> into) { into.Clear(); into.AddRange(Get4(Uv(channel))); }

        // Indices and sub-meshes
        int[] SubIndices(int submesh, bool applyBase)
        {
            var d = GetSubMesh(submesh);
            var r = new int[d.indexCount];
            int add = applyBase ? d.baseVertex : 0;
            for (int i = 0; i < r.Length; i++) r[i] = indexBuffer[d.indexStart + i] + add;
            return r;
        }

        /// <summary>
        /// Indices are not checked against vertexCount here, so out-of-range values are stored and
        /// only fail later, when a getter or RecalculateNormals indexes the positions. Unity
        /// reports such indices when they are set, unless validation is turned off.
        /// </summary>
        void ReplaceSub(int submesh, int[] indices, MeshTopology topology, int baseVertex, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException("submesh " + submesh + " of " + subMeshes.Count);
            var parts = new List<int[]>();
            for (int s = 0; s < subMeshes.Count; s++) parts.Add(s == submesh ? indices : SubIndices(s, false));
            int total = 0;
            foreach (var p in parts) total += p.Length;
            var all = new int[total];
            int at = 0;
            for (int s = 0; s < parts.Count; s++)
            {
                Array.Copy(parts[s], 0, all, at, parts[s].Length);
                var d = subMeshes[s];
                d.indexStart = at;
                d.indexCount = parts[s].Length;
                if (s == submesh) { d.topology = topology; d.baseVertex = baseVertex; }
                subMeshes[s] = d;
                at += parts[s].Length;
            }
            indexBuffer = all;
            foreach (var i in indices) if (i + baseVertex > 65535) format = IndexFormat.UInt32;
            if (calculateBounds) RecalculateBounds();
        }

        static int[] Slice(IList<int> s, int start, int n) { var r = new int[n]; for (int i = 0; i < n; i++) r[i] = s[start + i]; return r; }

        public int[] triangles
        {
            get { var all = new List<int>(); for (int s = 0; s < subMeshes.Count; s++) if (subMeshes[s].topology == MeshTopology.Triangles) all.AddRange(SubIndices(s, true)); return all.ToArray(); }
            set { subMeshCount = 1; ReplaceSub(0, Slice(value, 0, value.Length), MeshTopology.Triangles, 0, true); }
        }

        public int[] GetTriangles(int submesh) => GetTriangles(submesh, true);
        public int[] GetTriangles(int submesh, bool applyBaseVertex) => GetSubMesh(submesh).topology == MeshTopology.Triangles ? SubIndices(submesh, applyBaseVertex) : new int[0];
        public void GetTriangles(List<int> into, int submesh, bool applyBaseVertex = true) { into.Clear(); into.AddRange(GetTriangles(submesh, applyBaseVertex)); }
        public int[] GetIndices(int submesh) => SubIndices(submesh, true);
        public int[] GetIndices(int submesh, bool applyBaseVertex) => SubIndices(submesh, applyBaseVertex);
        public void GetIndices(List<int> into, int submesh, bool applyBaseVertex = true) { into.Clear(); into.AddRange(SubIndices(submesh, applyBaseVertex)); }
        public uint GetIndexStart(int submesh) => (uint)GetSubMesh(submesh).indexStart;
        public uint GetIndexCount(int submesh) => (uint)GetSubMesh(submesh).indexCount;
        public uint GetBaseVertex(int submesh) => (uint)GetSubMesh(submesh).baseVertex;
        public MeshTopology GetTopology(int submesh) => GetSubMesh(submesh).topology;

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => ReplaceSub(submesh, Slice(triangles, 0, triangles.Length), MeshTopology.Triangles, baseVertex, calculateBounds);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => ReplaceSub(submesh, Slice(triangles, 0, triangles.Count), MeshTopology.Triangles, baseVertex, calculateBounds);
        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0) => ReplaceSub(submesh, Slice(triangles, trianglesStart, trianglesLength), MeshTopology.Triangles, baseVertex, calculateBounds);
        public void SetTriangles(List<int> triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0) => ReplaceSub(submesh, Slice(triangles, trianglesStart, trianglesLength), MeshTopology.Triangles, baseVertex, calculateBounds);
        public void SetTriangles(ushort[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => ReplaceSub(submesh, Array.ConvertAll(triangles, t => (int)t), MeshTopology.Triangles, baseVertex, calculateBounds);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => ReplaceSub(submesh, Slice(indices, 0, indices.Length), topology, baseVertex, calculateBounds);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => ReplaceSub(submesh, Slice(indices, 0, indices.Count), topology, baseVertex, calculateBounds);
        public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => ReplaceSub(submesh, Slice(indices, indicesStart, indicesLength), topology, baseVertex, calculateBounds);
        public void SetIndices(List<int> indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => ReplaceSub(submesh, Slice(indices, indicesStart, indicesLength), topology, baseVertex, calculateBounds);
        public void SetIndices(ushort[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => ReplaceSub(submesh, Array.ConvertAll(indices, t => (int)t), topology, baseVertex, calculateBounds);
        public void SetIndices<T>(NativeArray<T> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) where T : struct
            => ReplaceSub(submesh, ToInts(indices.ToArray()), topology, baseVertex, calculateBounds);

        static int[] ToInts<T>(T[] a) where T : struct
        {
            if (a is int[] i) return (int[])i.Clone();
            if (a is uint[] u) return Array.ConvertAll(u, x => (int)x);
            if (a is ushort[] s) return Array.ConvertAll(s, x => (int)x);
            if (a is short[] h) return Array.ConvertAll(h, x => (int)(ushort)x);
            throw new ArgumentException("index type " + typeof(T));
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            this.format = format;
            Array.Resize(ref indexBuffer, indexCount);
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => WriteIndices(ToIndexInts(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data)).ToArray()), dataStart, meshBufferStart, count, Marshal.SizeOf<T>());
        public void SetIndexBufferData<T>(List<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => SetIndexBufferData(data.ToArray(), dataStart, meshBufferStart, count, flags);
        public void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => SetIndexBufferData(data.ToArray(), dataStart, meshBufferStart, count, flags);

        int[] ToIndexInts(byte[] bytes)
        {
            if (format == IndexFormat.UInt32) { var r = new int[bytes.Length / 4]; Buffer.BlockCopy(bytes, 0, r, 0, r.Length * 4); return r; }
            var s = new ushort[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, s, 0, s.Length * 2);
            return Array.ConvertAll(s, x => (int)x);
        }

        void WriteIndices(int[] all, int dataStart, int meshBufferStart, int n, int elementSize)
        {
            int per = format == IndexFormat.UInt32 ? 4 : 2;
            int start = dataStart * elementSize / per, length = n * elementSize / per;
            if (meshBufferStart + length > indexBuffer.Length) Array.Resize(ref indexBuffer, meshBufferStart + length);
            Array.Copy(all, start, indexBuffer, meshBufferStart, length);
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= subMeshes.Count) throw new IndexOutOfRangeException("submesh " + index + " of " + subMeshes.Count);
            return subMeshes[index];
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index < 0 || index >= subMeshes.Count) throw new IndexOutOfRangeException("submesh " + index + " of " + subMeshes.Count);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                int first = int.MaxValue, last = -1;
                bool any = false;
                var b = default(Bounds);
                var pos = Channel(VertexAttribute.Position);
                for (int i = desc.indexStart; i < desc.indexStart + desc.indexCount && i < indexBuffer.Length; i++)
                {
                    int v = indexBuffer[i] + desc.baseVertex;
                    first = Math.Min(first, v); last = Math.Max(last, v);
                    if (pos == null || v < 0 || v >= pos.Length) continue;
                    var p = new Vector3(pos[v].x, pos[v].y, pos[v].z);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
                desc.bounds = b;
                desc.firstVertex = last < 0 ? 0 : first;
                desc.vertexCount = last < 0 ? 0 : last - first + 1;
            }
            subMeshes[index] = desc;
        }

        public void SetSubMeshes(SubMeshDescriptor[] desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            subMeshCount = desc.Length;
            for (int i = 0; i < desc.Length; i++) SetSubMesh(i, desc[i], flags);
        }

        public void SetSubMeshes(List<SubMeshDescriptor> desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetSubMeshes(desc.ToArray(), flags);

        internal int[] RawIndices => indexBuffer;

        // Mesh levels of detail: one level covering each sub-mesh unless ranges are set.
        Dictionary<(int submesh, int level), MeshLodRange> lodRanges = new Dictionary<(int, int), MeshLodRange>();
        int levels = 1;
        public int lodCount { get => levels; set { if (value < 1) throw new ArgumentException("lodCount"); levels = value; } }
        public MeshLodRange GetLod(int submesh, int level)
        {
            if (level < 0 || level >= levels) throw new IndexOutOfRangeException("mesh LOD " + level + " of " + levels);
            return lodRanges.TryGetValue((submesh, level), out var r) ? r : new MeshLodRange(0, (uint)GetSubMesh(submesh).indexCount);
        }
        public void SetLod(int submesh, int level, MeshLodRange levelRange, MeshUpdateFlags flags = MeshUpdateFlags.Default) => lodRanges[(submesh, level)] = levelRange;

        // Bounds, normals and tangents computed from the data
        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);
        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            var pos = Channel(VertexAttribute.Position);
            if (pos == null) { meshBounds = default; return; }
            Vector3 min = new Vector3(pos[0].x, pos[0].y, pos[0].z), max = min;
            foreach (var p in pos)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            meshBounds = new Bounds((min + max) * 0.5f, max - min);
            for (int s = 0; s < subMeshes.Count; s++) SetSubMesh(s, subMeshes[s], MeshUpdateFlags.Default);
        }

        public void RecalculateNormals() => RecalculateNormals(MeshUpdateFlags.Default);
        public void RecalculateNormals(MeshUpdateFlags flags)
        {
            var pos = Channel(VertexAttribute.Position);
            if (pos == null) return;
            var sum = new Vector3[pos.Length];
            for (int s = 0; s < subMeshes.Count; s++)
            {
                if (subMeshes[s].topology != MeshTopology.Triangles) continue;
                var t = SubIndices(s, true);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = P(pos[t[i]]), b = P(pos[t[i + 1]]), c = P(pos[t[i + 2]]);
                    var n = Vector3.Cross(b - a, c - a);
                    sum[t[i]] += n; sum[t[i + 1]] += n; sum[t[i + 2]] += n;
                }
            }
            var r = new Vector4[pos.Length];
            for (int i = 0; i < r.Length; i++) { var n = sum[i].normalized; r[i] = new Vector4(n.x, n.y, n.z, 0); }
            SetChannel(VertexAttribute.Normal, r, 3);
        }

        static Vector3 P(Vector4 v) => new Vector3(v.x, v.y, v.z);

        public void RecalculateTangents() => RecalculateTangents(MeshUpdateFlags.Default);
        public void RecalculateTangents(MeshUpdateFlags flags)
        {
            var pos = Channel(VertexAttribute.Position);
            var uv0 = Channel(VertexAttribute.TexCoord0);
            var nor = Channel(VertexAttribute.Normal);
            if (pos == null || uv0 == null || nor == null) return;
            var tan = new Vector3[pos.Length];
            var bit = new Vector3[pos.Length];
            for (int s = 0; s < subMeshes.Count; s++)
            {
                if (subMeshes[s].topology != MeshTopology.Triangles) continue;
                var t = SubIndices(s, true);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int i0 = t[i], i1 = t[i + 1], i2 = t[i + 2];
                    Vector3 e1 = P(pos[i1]) - P(pos[i0]), e2 = P(pos[i2]) - P(pos[i0]);
                    float s1 = uv0[i1].x - uv0[i0].x, s2 = uv0[i2].x - uv0[i0].x;
                    float t1 = uv0[i1].y - uv0[i0].y, t2 = uv0[i2].y - uv0[i0].y;
                    float d = s1 * t2 - s2 * t1;
                    float r = Math.Abs(d) < 1e-12f ? 0f : 1f / d;
                    var sd = (e1 * t2 - e2 * t1) * r;
                    var td = (e2 * s1 - e1 * s2) * r;
                    tan[i0] += sd; tan[i1] += sd; tan[i2] += sd;
                    bit[i0] += td; bit[i1] += td; bit[i2] += td;
                }
            }
            var result = new Vector4[pos.Length];
            for (int i = 0; i < result.Length; i++)
            {
                var n = P(nor[i]);
                var tt = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, tan[i]), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(tt.x, tt.y, tt.z, w);
            }
            SetChannel(VertexAttribute.Tangent, result, 4);
        }

        /// <summary>
        /// This does nothing in this stub, so the UV distribution metrics that Unity computes here
        /// are never set.
        /// </summary>
        public void RecalculateUVDistributionMetrics(float uvAreaThreshold = 1e-9f) { }

        // Skinning data
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        public void SetBindposes(Matrix4x4[] v) => bindposes = v;

        public BoneWeight[] boneWeights
        {
            get
            {
                var r = new BoneWeight[bonesPerVertex.Length];
                int at = 0;
                for (int v = 0; v < r.Length; v++)
                {
                    var w = new BoneWeight();
                    for (int k = 0; k < bonesPerVertex[v]; k++, at++)
                    {
                        var b = allWeights[at];
                        switch (k)
                        {
                            case 0: w.boneIndex0 = b.boneIndex; w.weight0 = b.weight; break;
                            case 1: w.boneIndex1 = b.boneIndex; w.weight1 = b.weight; break;
                            case 2: w.boneIndex2 = b.boneIndex; w.weight2 = b.weight; break;
                            case 3: w.boneIndex3 = b.boneIndex; w.weight3 = b.weight; break;
                        }
                    }
                    r[v] = w;
                }
                return r;
            }
            set
            {
                var per = new List<byte>();
                var all = new List<BoneWeight1>();
                foreach (var w in value ?? new BoneWeight[0])
                {
                    byte n = 0;
                    if (w.weight0 > 0) { all.Add(new BoneWeight1 { boneIndex = w.boneIndex0, weight = w.weight0 }); n++; }
                    if (w.weight1 > 0) { all.Add(new BoneWeight1 { boneIndex = w.boneIndex1, weight = w.weight1 }); n++; }
                    if (w.weight2 > 0) { all.Add(new BoneWeight1 { boneIndex = w.boneIndex2, weight = w.weight2 }); n++; }
                    if (w.weight3 > 0) { all.Add(new BoneWeight1 { boneIndex = w.boneIndex3, weight = w.weight3 }); n++; }
                    per.Add(n);
                }
                bonesPerVertex = per.ToArray();
                allWeights = all.ToArray();
            }
        }

        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            this.bonesPerVertex = bonesPerVertex.ToArray();
            allWeights = weights.ToArray();
        }

        public NativeArray<byte> GetBonesPerVertex() => new NativeArray<byte>(bonesPerVertex, Allocator.None);
        public NativeArray<BoneWeight1> GetAllBoneWeights() => new NativeArray<BoneWeight1>(allWeights, Allocator.None);

        // Blend shapes
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            int i = GetBlendShapeIndex(shapeName);
            if (i < 0) { shapes.Add((shapeName, new List<(float, Vector3[], Vector3[], Vector3[])>())); i = shapes.Count - 1; }
            shapes[i].frames.Add((frameWeight, (Vector3[])deltaVertices?.Clone(), (Vector3[])deltaNormals?.Clone(), (Vector3[])deltaTangents?.Clone()));
        }

        public int GetBlendShapeIndex(string shapeName) => shapes.FindIndex(s => s.name == shapeName);
        public string GetBlendShapeName(int shapeIndex) => shapes[shapeIndex].name;
        public int GetBlendShapeFrameCount(int shapeIndex) => shapes[shapeIndex].frames.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => shapes[shapeIndex].frames[frameIndex].weight;
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var f = shapes[shapeIndex].frames[frameIndex];
            if (deltaVertices != null && f.dv != null) Array.Copy(f.dv, deltaVertices, Math.Min(f.dv.Length, deltaVertices.Length));
            if (deltaNormals != null && f.dn != null) Array.Copy(f.dn, deltaNormals, Math.Min(f.dn.Length, deltaNormals.Length));
            if (deltaTangents != null && f.dt != null) Array.Copy(f.dt, deltaTangents, Math.Min(f.dt.Length, deltaTangents.Length));
        }
        public void ClearBlendShapes() => shapes.Clear();

        // Vertex layout and raw vertex buffers
        internal VertexAttributeDescriptor[] Layout()
        {
            if (layout != null) return layout;
            var list = new List<VertexAttributeDescriptor>();
            for (int a = 0; a < AttributeCount; a++)
                if (channels[a] != null)
                {
                    var f = formats[a];
                    int d = dims[a];
                    if (a == (int)VertexAttribute.Color && f == VertexAttributeFormat.UNorm8) d = 4;
                    list.Add(new VertexAttributeDescriptor((VertexAttribute)a, f, d, 0));
                }
            return list.ToArray();
        }

        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])Layout().Clone();
        public int GetVertexAttributes(List<VertexAttributeDescriptor> into) { into.Clear(); into.AddRange(Layout()); return into.Count; }
        public int vertexAttributeCount => Layout().Length;
        public bool HasVertexAttribute(VertexAttribute attr) => Array.FindIndex(Layout(), d => d.attribute == attr) >= 0;
        VertexAttributeDescriptor Find(VertexAttribute attr) { foreach (var d in Layout()) if (d.attribute == attr) return d; return default; }
        public int GetVertexAttributeDimension(VertexAttribute attr) => HasVertexAttribute(attr) ? Find(attr).dimension : 0;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => Find(attr).format;
        public int GetVertexAttributeStream(VertexAttribute attr) => HasVertexAttribute(attr) ? Find(attr).stream : -1;

        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int offset = 0;
            var l = Layout();
            int stream = GetVertexAttributeStream(attr);
            if (stream < 0) return -1;
            foreach (var d in l)
            {
                if (d.stream != stream) continue;
                if (d.attribute == attr) return offset;
                offset += VertexLayout.Size(d);
            }
            return -1;
        }

        public int vertexBufferCount { get { int n = 0; foreach (var d in Layout()) n = Math.Max(n, d.stream + 1); return n; } }
        public int GetVertexBufferStride(int stream) { int n = 0; foreach (var d in Layout()) if (d.stream == stream) n += VertexLayout.Size(d); return n; }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            var old = channels;
            channels = new Vector4[AttributeCount][];
            dims = new int[AttributeCount];
            foreach (var d in attributes)
            {
                int a = (int)d.attribute;
                var c = new Vector4[vertexCount];
                if (old[a] != null) Array.Copy(old[a], c, Math.Min(old[a].Length, vertexCount));
                channels[a] = c;
                dims[a] = d.dimension;
                formats[a] = d.format;
            }
            count = vertexCount;
            layout = (VertexAttributeDescriptor[])attributes.Clone();
        }

        public void SetVertexBufferParams(int vertexCount, NativeArray<VertexAttributeDescriptor> attributes) => SetVertexBufferParams(vertexCount, attributes.ToArray());

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            WriteVertexBytes(bytes, meshBufferStart * size, stream);
        }

        public void SetVertexBufferData<T>(List<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => SetVertexBufferData(data.ToArray(), dataStart, meshBufferStart, count, stream, flags);
        public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => SetVertexBufferData(data.ToArray(), dataStart, meshBufferStart, count, stream, flags);

        internal void WriteVertexBytes(ReadOnlySpan<byte> bytes, int byteOffset, int stream)
        {
            int stride = GetVertexBufferStride(stream);
            if (stride == 0) return;
            var l = Layout();
            for (int i = 0; i < bytes.Length / stride; i++)
            {
                int v = (byteOffset + i * stride) / stride;
                if (v >= count) break;
                int off = 0;
                foreach (var d in l)
                {
                    if (d.stream != stream) continue;
                    channels[(int)d.attribute][v] = VertexLayout.Read(bytes.Slice(i * stride + off), d);
                    off += VertexLayout.Size(d);
                }
            }
        }

        internal byte[] ReadVertexBytes(int stream)
        {
            int stride = GetVertexBufferStride(stream);
            var r = new byte[stride * count];
            var l = Layout();
            for (int v = 0; v < count; v++)
            {
                int off = 0;
                foreach (var d in l)
                {
                    if (d.stream != stream) continue;
                    var c = channels[(int)d.attribute];
                    VertexLayout.Write(new Span<byte>(r, v * stride + off, VertexLayout.Size(d)), d, c != null && v < c.Length ? c[v] : default);
                    off += VertexLayout.Size(d);
                }
            }
            return r;
        }

        internal byte[] ReadIndexBytes()
        {
            if (format == IndexFormat.UInt32) { var r = new byte[indexBuffer.Length * 4]; Buffer.BlockCopy(indexBuffer, 0, r, 0, r.Length); return r; }
            var s = Array.ConvertAll(indexBuffer, x => (ushort)x);
            var b = new byte[s.Length * 2];
            Buffer.BlockCopy(s, 0, b, 0, b.Length);
            return b;
        }

        internal void WriteIndexBytes(byte[] bytes) => indexBuffer = ToIndexInts(bytes);

        /// <summary>
        /// Each call here builds a new GraphicsBuffer holding a copy of the stream's vertex bytes,
        /// so writes to that buffer never reach the mesh. Unity hands out a buffer that refers to
        /// the mesh's own vertex data.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index < 0 || index >= vertexBufferCount) throw new ArgumentOutOfRangeException(nameof(index));
            int stride = GetVertexBufferStride(index);
            var b = new GraphicsBuffer(vertexBufferTarget, count, stride);
            b.SetData(ReadVertexBytes(index));
            return b;
        }

        /// <summary>
        /// As with GetVertexBuffer, this gives a new buffer holding a copy, in UInt16 or UInt32
        /// form following indexFormat. Writes to it do not change the mesh's indices, unlike
        /// Unity's buffer over the mesh's own index data.
        /// </summary>
        public GraphicsBuffer GetIndexBuffer()
        {
            int stride = format == IndexFormat.UInt32 ? 4 : 2;
            var b = new GraphicsBuffer(indexBufferTarget, indexBuffer.Length, stride);
            b.SetData(ReadIndexBytes());
            return b;
        }

        // Direct mesh data
        public struct MeshData
        {
            internal Mesh mesh;
            internal Dictionary<int, object> vertexViews;
            const int IndexKey = -1;

            public int vertexCount => mesh.count;
            public IndexFormat indexFormat => mesh.format;
            public int subMeshCount { get => mesh.subMeshCount; set => mesh.subMeshCount = value; }
            public int vertexBufferCount => mesh.vertexBufferCount;
            public bool HasVertexAttribute(VertexAttribute attr) => mesh.HasVertexAttribute(attr);
            public int GetVertexAttributeDimension(VertexAttribute attr) => mesh.GetVertexAttributeDimension(attr);
            public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => mesh.GetVertexAttributeFormat(attr);
            public int GetVertexAttributeStream(VertexAttribute attr) => mesh.GetVertexAttributeStream(attr);
            public int GetVertexAttributeOffset(VertexAttribute attr) => mesh.GetVertexAttributeOffset(attr);
            public int GetVertexBufferStride(int stream) => mesh.GetVertexBufferStride(stream);
            public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) => mesh.SetVertexBufferParams(vertexCount, attributes);
            public void SetVertexBufferParams(int vertexCount, NativeArray<VertexAttributeDescriptor> attributes) => mesh.SetVertexBufferParams(vertexCount, attributes.ToArray());
            public void SetIndexBufferParams(int indexCount, IndexFormat format) => mesh.SetIndexBufferParams(indexCount, format);
            public SubMeshDescriptor GetSubMesh(int index) => mesh.GetSubMesh(index);
            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) { Flush(); mesh.SetSubMesh(index, desc, flags); }

            /// <summary>
            /// Unity returns an array over the mesh's own data. Here the stream's bytes are copied
            /// on the first call and that copy is cached, so later calls return the same view.
            /// Edits reach the mesh only when Flush writes each cached view back whole, from
            /// SetSubMesh or ApplyAndDisposeWritableMeshData. For read-only data the views belong
            /// to a private copy of the mesh, so edits never reach the source.
            /// </summary>
            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct
            {
                if (vertexViews.TryGetValue(stream, out var view)) return (NativeArray<T>)view;
                var bytes = mesh.ReadVertexBytes(stream);
                var a = new NativeArray<T>(bytes.Length / Marshal.SizeOf<T>(), Allocator.None);
                a.CopyFrom(MemoryMarshal.Cast<byte, T>(bytes).ToArray());
                vertexViews[stream] = a;
                return a;
            }

            public NativeArray<T> GetIndexData<T>() where T : struct
            {
                if (vertexViews.TryGetValue(IndexKey, out var view) && view is NativeArray<T> same) return same;
                var bytes = mesh.ReadIndexBytes();
                var a = new NativeArray<T>(bytes.Length / Marshal.SizeOf<T>(), Allocator.None);
                a.CopyFrom(MemoryMarshal.Cast<byte, T>(bytes).ToArray());
                vertexViews[IndexKey] = a;
                return a;
            }

            public void GetVertices(NativeArray<Vector3> into) => into.CopyFrom(mesh.vertices);
            public void GetNormals(NativeArray<Vector3> into) => into.CopyFrom(mesh.normals);
            public void GetTangents(NativeArray<Vector4> into) => into.CopyFrom(mesh.tangents);
            public void GetColors(NativeArray<Color> into) => into.CopyFrom(mesh.colors);
            public void GetColors(NativeArray<Color32> into) => into.CopyFrom(mesh.colors32);
            public void GetUVs(int channel, NativeArray<Vector2> into) => into.CopyFrom(mesh.Get2(Uv(channel)));
            public void GetUVs(int channel, NativeArray<Vector3> into) => into.CopyFrom(mesh.Get3(Uv(channel)));
            public void GetUVs(int channel, NativeArray<Vector4> into) => into.CopyFrom(mesh.Get4(Uv(channel)));
            public void GetIndices(NativeArray<int> into, int submesh, bool applyBaseVertex = true) => into.CopyFrom(mesh.SubIndices(submesh, applyBaseVertex));

            internal void Flush()
            {
                foreach (var pair in vertexViews)
                    if (pair.Key == IndexKey) mesh.WriteIndexBytes(ViewBytes(pair.Value));
                    else mesh.WriteVertexBytes(ViewBytes(pair.Value), 0, pair.Key);
            }

            static byte[] ViewBytes(object view)
            {
                var toArray = view.GetType().GetMethod("ToArray", Type.EmptyTypes);
                var array = (Array)toArray.Invoke(view, null);
                int size = Marshal.SizeOf(array.GetType().GetElementType());
                var bytes = new byte[array.Length * size];
                var handle = GCHandle.Alloc(array, GCHandleType.Pinned);
                try { Marshal.Copy(handle.AddrOfPinnedObject(), bytes, 0, bytes.Length); } finally { handle.Free(); }
                return bytes;
            }
        }

        public struct MeshDataArray : IDisposable
        {
            internal MeshData[] items;
            public int Length => items?.Length ?? 0;
            public MeshData this[int index] => items[index];
            public void Dispose() => items = null;
        }

        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) => AcquireReadOnlyMeshData(new[] { mesh });
        public static MeshDataArray AcquireReadOnlyMeshData(Mesh[] meshes)
        {
            var items = new MeshData[meshes.Length];
            for (int i = 0; i < meshes.Length; i++) items[i] = new MeshData { mesh = meshes[i].Copy(), vertexViews = new Dictionary<int, object>() };
            return new MeshDataArray { items = items };
        }
        public static MeshDataArray AcquireReadOnlyMeshData(List<Mesh> meshes) => AcquireReadOnlyMeshData(meshes.ToArray());

        public static MeshDataArray AllocateWritableMeshData(int meshCount)
        {
            var items = new MeshData[meshCount];
            for (int i = 0; i < meshCount; i++) items[i] = new MeshData { mesh = new Mesh(), vertexViews = new Dictionary<int, object>() };
            return new MeshDataArray { items = items };
        }

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh mesh, MeshUpdateFlags flags = MeshUpdateFlags.Default)
            => ApplyAndDisposeWritableMeshData(data, new[] { mesh }, flags);

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh[] meshes, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            for (int i = 0; i < meshes.Length; i++)
            {
                var d = data[i];
                d.Flush();
                meshes[i].Take(d.mesh);
                if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) meshes[i].RecalculateBounds();
            }
            data.Dispose();
        }

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, List<Mesh> meshes, MeshUpdateFlags flags = MeshUpdateFlags.Default)
            => ApplyAndDisposeWritableMeshData(data, meshes.ToArray(), flags);

        internal Mesh Copy()
        {
            var m = new Mesh();
            m.Take(this);
            m.name = name;
            return m;
        }

        void Take(Mesh o)
        {
            channels = new Vector4[AttributeCount][];
            for (int a = 0; a < AttributeCount; a++) channels[a] = (Vector4[])o.channels[a]?.Clone();
            dims = (int[])o.dims.Clone();
            formats = (VertexAttributeFormat[])o.formats.Clone();
            layout = (VertexAttributeDescriptor[])o.layout?.Clone();
            count = o.count;
            indexBuffer = (int[])o.indexBuffer.Clone();
            format = o.format;
            subMeshes = new List<SubMeshDescriptor>(o.subMeshes);
            meshBounds = o.meshBounds;
            bonesPerVertex = (byte[])o.bonesPerVertex.Clone();
            allWeights = (BoneWeight1[])o.allWeights.Clone();
            poses = (Matrix4x4[])o.poses.Clone();
            levels = o.levels;
            lodRanges.Clear();
            foreach (var p in o.lodRanges) lodRanges[p.Key] = p.Value;
            shapes.Clear();
            foreach (var s in o.shapes) shapes.Add((s.name, new List<(float, Vector3[], Vector3[], Vector3[])>(s.frames)));
        }
    }

    public struct MeshLodRange
    {
        public MeshLodRange(uint indexStart, uint indexCount) { this.indexStart = indexStart; this.indexCount = indexCount; }
        public uint indexStart { get; set; }
        public uint indexCount { get; set; }
    }

    static class VertexLayout
    {
        public static int FormatSize(VertexAttributeFormat f)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32: return 4;
                case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16: case VertexAttributeFormat.SNorm16: case VertexAttributeFormat.UInt16: case VertexAttributeFormat.SInt16: return 2;
                default: return 1;
            }
        }

        public static int Size(VertexAttributeDescriptor d) => FormatSize(d.format) * d.dimension;

        public static Vector4 Read(ReadOnlySpan<byte> b, VertexAttributeDescriptor d)
        {
            var r = new float[4];
            int s = FormatSize(d.format);
            for (int i = 0; i < d.dimension && i < 4; i++)
            {
                var e = b.Slice(i * s, s);
                switch (d.format)
                {
                    case VertexAttributeFormat.Float32: r[i] = BitConverter.ToSingle(e.ToArray(), 0); break;
                    case VertexAttributeFormat.Float16: r[i] = Half.ToFloat(BitConverter.ToUInt16(e.ToArray(), 0)); break;
                    case VertexAttributeFormat.UNorm8: r[i] = e[0] / 255f; break;
                    case VertexAttributeFormat.SNorm8: r[i] = Math.Max((sbyte)e[0] / 127f, -1f); break;
                    case VertexAttributeFormat.UNorm16: r[i] = BitConverter.ToUInt16(e.ToArray(), 0) / 65535f; break;
                    case VertexAttributeFormat.SNorm16: r[i] = Math.Max(BitConverter.ToInt16(e.ToArray(), 0) / 32767f, -1f); break;
                    case VertexAttributeFormat.UInt8: r[i] = e[0]; break;
                    case VertexAttributeFormat.SInt8: r[i] = (sbyte)e[0]; break;
                    case VertexAttributeFormat.UInt16: r[i] = BitConverter.ToUInt16(e.ToArray(), 0); break;
                    case VertexAttributeFormat.SInt16: r[i] = BitConverter.ToInt16(e.ToArray(), 0); break;
                    case VertexAttributeFormat.UInt32: r[i] = BitConverter.ToUInt32(e.ToArray(), 0); break;
                    case VertexAttributeFormat.SInt32: r[i] = BitConverter.ToInt32(e.ToArray(), 0); break;
                }
            }
            return new Vector4(r[0], r[1], r[2], r[3]);
        }

        public static void Write(Span<byte> b, VertexAttributeDescriptor d, Vector4 v)
        {
            float[] c = { v.x, v.y, v.z, v.w };
            int s = FormatSize(d.format);
            for (int i = 0; i < d.dimension && i < 4; i++)
            {
                var e = b.Slice(i * s, s);
                float x = c[i];
                byte[] w;
                switch (d.format)
                {
                    case VertexAttributeFormat.Float32: w = BitConverter.GetBytes(x); break;
                    case VertexAttributeFormat.Float16: w = BitConverter.GetBytes(Half.FromFloat(x)); break;
                    case VertexAttributeFormat.UNorm8: w = new[] { (byte)Math.Round(Clamp(x, 0, 1) * 255f) }; break;
                    case VertexAttributeFormat.SNorm8: w = new[] { (byte)(sbyte)Math.Round(Clamp(x, -1, 1) * 127f) }; break;
                    case VertexAttributeFormat.UNorm16: w = BitConverter.GetBytes((ushort)Math.Round(Clamp(x, 0, 1) * 65535f)); break;
                    case VertexAttributeFormat.SNorm16: w = BitConverter.GetBytes((short)Math.Round(Clamp(x, -1, 1) * 32767f)); break;
                    case VertexAttributeFormat.UInt8: w = new[] { (byte)x }; break;
                    case VertexAttributeFormat.SInt8: w = new[] { (byte)(sbyte)x }; break;
                    case VertexAttributeFormat.UInt16: w = BitConverter.GetBytes((ushort)x); break;
                    case VertexAttributeFormat.SInt16: w = BitConverter.GetBytes((short)x); break;
                    case VertexAttributeFormat.UInt32: w = BitConverter.GetBytes((uint)x); break;
                    default: w = BitConverter.GetBytes((int)x); break;
                }
                w.CopyTo(e);
            }
        }

        static float Clamp(float x, float lo, float hi) => x < lo ? lo : x > hi ? hi : x;
    }

    static class Half
    {
        public static float ToFloat(ushort h)
        {
            int sign = (h >> 15) & 1, exp = (h >> 10) & 0x1f, man = h & 0x3ff;
            float v;
            if (exp == 0) v = man * (1f / 16777216f);
            else if (exp == 31) v = man == 0 ? float.PositiveInfinity : float.NaN;
            else v = (1f + man / 1024f) * (float)Math.Pow(2, exp - 15);
            return sign == 1 ? -v : v;
        }

        public static ushort FromFloat(float f)
        {
            uint x = (uint)BitConverter.SingleToInt32Bits(f);
            uint sign = (x >> 16) & 0x8000;
            int exp = (int)((x >> 23) & 0xff) - 127 + 15;
            uint man = x & 0x7fffff;
            if (((x >> 23) & 0xff) == 0xff) return (ushort)(sign | 0x7c00 | (man != 0 ? 0x200u : 0));
            if (exp >= 31) return (ushort)(sign | 0x7c00);
            if (exp <= 0)
            {
                if (exp < -10) return (ushort)sign;
                man |= 0x800000;
                int shift = 14 - exp;
                uint r = man >> shift;
                if (((man >> (shift - 1)) & 1) != 0) r++;
                return (ushort)(sign | r);
            }
            uint h = sign | ((uint)exp << 10) | (man >> 13);
            if ((man & 0x1000) != 0) h++;
            return (ushort)h;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public enum VertexAttribute { Position = 0, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }

    public enum VertexAttributeFormat { Float32 = 0, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct VertexAttributeDescriptor : IEquatable<VertexAttributeDescriptor>
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream;
        }

        public bool Equals(VertexAttributeDescriptor o) => attribute == o.attribute && format == o.format && dimension == o.dimension && stream == o.stream;
        public override bool Equals(object o) => o is VertexAttributeDescriptor d && Equals(d);
        public override int GetHashCode() => ((int)attribute * 397) ^ ((int)format * 31) ^ (dimension * 7) ^ stream;
        public override string ToString() => $"(attr={attribute} fmt={format} dim={dimension} stream={stream})";
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = default;
        }
    }
}
