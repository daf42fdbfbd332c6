/*
 * Builds one transform per guarded tree from the world JSON and keeps them grouped by hex, so an
 * update can replace only the hexes it names. Pack then flattens every hex into one array, which
 * Draw renders in instanced batches. Apply and SeatAgain change the groups and repack. Draw
 * re-seats every guard when the drawn surface object changes, moves a few heights each frame
 * toward the far grid, and builds the shared mesh and material on its first successful call. Draw
 * reads only the packed array, so any change to byHex must be followed by Pack.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Packs;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>The guards standing over the yard: every guarded tree (<see cref="TreeGuard"/>),
    /// live or dead, gets one instanced tree guard — a meshed plastic tube with a solid rim,
    /// a wooden stake and two ties — drawn with the foliage shader under an alpha test and
    /// kept seated on the drawn ground.</summary>
    public sealed class GuardModels
    {
        /// <summary>
        /// Guard dimensions that BuildMesh uses; the rim split and the texture tile side follow
        /// from Height, RimHeight and Radius.
        /// </summary>
        public const float Height = 0.45f;
        public const float Radius = 0.1f;
        public const float RimHeight = 0.012f;
        public const float StakeHeight = 0.55f;
        public const float StakeSide = 0.025f;
        /// <summary>
        /// The mesh texture repeats this many times around the tube, which together with Radius
        /// fixes the tile side.
        /// </summary>
        const int CellsAround = 24;
        /// <summary>
        /// Side of the generated mesh texture; a power of two, so every mip level divides it
        /// evenly.
        /// </summary>
        const int TileTexels = 32;
        /// <summary>
        /// Strand width in texels: 4 of every 32 texels along each diagonal are opaque.
        /// </summary>
        const int StrandTexels = 4;
        /// <summary>
        /// Tilts every wall normal upward; 0.35 raises it about 19 degrees above horizontal.
        /// </summary>
        const float NormalLift = 0.35f;
        /// <summary>
        /// Wall segments around the tube; each ring gets Sides + 1 vertex columns.
        /// </summary>
        const int Sides = 20;
        /// <summary>
        /// Instances per RenderMeshInstanced call; Draw splits larger counts into batches of this
        /// size.
        /// </summary>
        const int Batch = 1023;

        public static readonly bool Preview = LaunchArguments.Has("-guardPreview");
        static readonly bool LogCount = LaunchArguments.Has("-shotList");

        /// <summary>
        /// Shared by every instance and built once by EnsureAssets, so the template of the first
        /// instance to draw decides the material.
        /// </summary>
        static Mesh mesh;
        static Material material;

        readonly SiteData site;
        /// <summary>
        /// Ground height at site (x, z), used to seat each guard when it is added and again by
        /// SeatAgain.
        /// </summary>
        readonly Func<float, float, float> groundY;

        /// <summary>
        /// Optional second ground; Pack records each guard's offset to it so SeatFade can blend
        /// between the two.
        /// </summary>
        public Func<float, float, float> FarGroundY { get; set; }
        /// <summary>Each guard's seated height, and how far the far grid's ground lies from it.</summary>
        float[] nearY = Array.Empty<float>(), farShift = Array.Empty<float>();

        /// <summary>
        /// Guard transforms per hex, with ordinal keys; Pack flattens these groups.
        /// </summary>
        readonly Dictionary<string, List<Matrix4x4>> byHex = new Dictionary<string, List<Matrix4x4>>(StringComparer.Ordinal);
        /// <summary>
        /// Packed copy of byHex; only the first count entries are live, and the array grows in
        /// powers of two and never shrinks.
        /// </summary>
        Matrix4x4[] matrices = Array.Empty<Matrix4x4>();
        int count;
        /// <summary>
        /// Set when byHex has changed and matrices no longer match it.
        /// </summary>
        bool dirty;
        /// <summary>
        /// Box around every guard's base point, padded by one unit on each side and passed to the
        /// renderer as worldBounds.
        /// </summary>
        Bounds bounds;
        RenderParams renderParams;
        /// <summary>
        /// Cleared by Pack so that Draw rebuilds renderParams with the new bounds.
        /// </summary>
        bool hasParams;

        /// <summary>The material whose shader and settings the guards take; without one, the
        /// build's foliage shader.</summary>
        readonly Material template;
        /// <summary>
        /// Only stores its inputs; nothing is built until Apply and Draw run.
        /// </summary>
        public GuardModels(SiteData site, Func<float, float, float> groundY, Material template = null)
        {
            this.site = site;
            this.groundY = groundY;
            this.template = template;
        }
        /// <summary>
        /// Next packed index SeatFade visits; it wraps to 0, so 200 guards are all revisited every
        /// 4 frames.
        /// </summary>
        int seatCursor;

        /// <summary>How many guards each frame re-seats toward the far grid.</summary>
        const int SeatPerFrame = 64;
        /// <summary>
        /// Height changes smaller than this are skipped, so small blend differences do not rewrite
        /// a matrix.
        /// </summary>
        const float SeatStep = 0.01f;

        // The ground surface the guards were last seated on.
        object seatedOn;
        public int Count => count;
        /// <summary>
        /// Exposes only the live prefix of the packed array.
        /// </summary>
        public System.ReadOnlySpan<Matrix4x4> Matrices => new System.ReadOnlySpan<Matrix4x4>(matrices, 0, count);

        /// <summary>Every guarded tree's guard, from the world's cells — every cell without
        /// <paramref name="hexes"/> (a first apply), else only the cells named.</summary>
        public void Apply(JObject world, IEnumerable<string> hexes)
        {
            // A world with no cell view leaves every guard as it was.
            var view = WorldCells.Of(world);
            if (view == null)
                return;
            if (hexes == null)
            {
                // Full rebuild: stale hexes are dropped first, and then every id in the view is
                // applied again.
                if (byHex.Count > 0)
                {
                    byHex.Clear();
                    dirty = true;
                }

                foreach (var id in view.Ids)
                    ApplyHex(world, id);
            }
            else
                foreach (var hex in hexes)
                    ApplyHex(world, hex);

            // Repacks only when some hex actually changed, so an update that reproduces the same
            // guards costs nothing.
            if (dirty)
                Pack();
        }

        /// <summary>Drop them all — a non-site world has nothing to guard against.</summary>
        public void Clear()
        {
            // The packed array and bounds stay in place; count 0 alone stops Draw.
            byHex.Clear();
            count = 0;
            dirty = false;
        }

        /// <summary>
        /// Collects this hex's guards into a new list, left null when there are none, then removes,
        /// keeps or replaces the stored entry; an unknown hex or cell counts as having none.
        /// </summary>
        void ApplyHex(JObject world, string hex)
        {
            List<Matrix4x4> list = null;
            if (hex != null && site?.CellsByIndex != null && site.CellsByIndex.TryGetValue(hex, out var cell) && cell != null)
            {
                if (WorldCells.Hex(world, hex)?["plants"] is JObject plants)
                {
                    // A trees array takes precedence; a single tree object is read only when there
                    // is no array.
                    if (plants["trees"] is JArray trees)
                    {
                        foreach (var tree in trees)
                            if (tree is JObject trunk && (TreeGuard.Guarded(trunk) || (Preview && PreviewGuard(trunk))))
                                Add(ref list, cell, trunk);
                    }
                    else if (plants["tree"] is JObject one && (TreeGuard.Guarded(one) || (Preview && PreviewGuard(one))))
                        Add(ref list, cell, one);
                }

                // A dead tree keeps its guard too.
                foreach (var dead in FallenTrees.DeadTreesAt(world, hex))
                    if (TreeGuard.Guarded(dead))
                        Add(ref list, cell, dead);
            }

            // No guards here: removing an existing entry counts as a change, while a missing entry
            // was already none.
            if (list == null)
            {
                if (byHex.Remove(hex))
                    dirty = true;
                return;
            }

            // A list equal matrix by matrix leaves dirty untouched.
            if (byHex.TryGetValue(hex, out var old) && Same(old, list))
                return;
            byHex[hex] = list;
            dirty = true;
        }

        /// <summary>Under <c>-guardPreview</c>, every tree that is not pre-existing and has
        /// reached stage 1 or 2 is shown guarded.</summary>
        static bool PreviewGuard(JObject plant)
        {
            // A pre-existing tree gets no preview guard.
            if ((bool?)plant?["preExisting"] == true)
                return false;

            var stage = PackNeeds.StageOf(plant);
            return stage == 1 || stage == 2;
        }

        void Add(ref List<Matrix4x4> list, SiteData.Cell cell, JObject plant)
        {
            var position = plant["position"] as JObject;
            // The plant's position is relative to its cell; a missing position or coordinate
            // places the guard on the cell's own point.
            var x = cell.x + ((float?)position?["x"] ?? 0);
            var z = cell.z + ((float?)position?["z"] ?? 0);
            // Without a ground function the guard sits at height 0.
            var y = groundY != null ? groundY(x, z) : 0;
            // The yaw depends only on the id, so a tree keeps the same facing across rebuilds and
            // Same can match its matrix; a null id gives 0 degrees.
            var yaw = Hash((string)plant["id"]) % 360;
            (list ??= new List<Matrix4x4>(1)).Add(Matrix4x4.TRS(
                SiteFrame.ToUnity(x, y, z), Quaternion.Euler(0, yaw, 0), Vector3.one));
        }

        /// <summary>Recompute every guard's height from the bound <see cref="groundY"/> at its
        /// stored <c>(m03, m23)</c>, then repack.</summary>
        public void SeatAgain()
        {
            if (groundY == null || byHex.Count == 0)
                return;
            foreach (var list in byHex.Values)
                for (var i = 0; i < list.Count; i++)
                {
                    var m = list[i];
                    // Only the y of the translation changes; rotation, x and z stay as they were.
                    m.m13 = groundY(m.m03, -m.m23);
                    list[i] = m;
                }
            // Pack also refreshes nearY and farShift from the new heights.
            Pack();
        }

        /// <summary>Move a few guards' heights each frame between their seated height and the
        /// far grid's, by how much of the near ground's circle covers their point; changes
        /// under <see cref="SeatStep"/> are left alone.</summary>
        void SeatFade()
        {
            // Read once, so every guard this frame is weighed against the same circle.
            var open = DrawnGround.Circle;
            // Visits at most SeatPerFrame guards, and with fewer guards visits each one only once
            // per frame.
            for (var n = Mathf.Min(SeatPerFrame, count); n > 0; n--)
            {
                if (seatCursor >= count)
                    seatCursor = 0;
                var i = seatCursor++;
                if (farShift[i] == 0)
                    continue; // no far grid, or it agrees with the seat.
                // A full near share keeps the seated height and a zero share uses the far ground:
                // nearY 2, farShift 0.3 and share 0.5 give 2.15.
                var home = nearY[i] + farShift[i] * (1f - DrawnGround.NearShare(open, matrices[i].m03, -matrices[i].m23));
                if (Mathf.Abs(matrices[i].m13 - home) < SeatStep)
                    continue;
                // Only the packed copy moves; byHex keeps the seated height, so a repack starts
                // the blend again from nearY.
                matrices[i].m13 = home;
            }
        }

        static int Hash(string id)
        {
            if (id == null)
                return 0;
            unchecked
            {
                // Each UTF-16 char is XORed in and then multiplied; unchecked lets the product
                // wrap around.
                int hash = (int)2166136261, kind = 16777619;
                foreach (var c in id)
                    hash = (hash ^ c) * kind;
                // Clearing the sign bit keeps the result non-negative, so Hash(id) % 360 lies
                // between 0 and 359.
                return hash & int.MaxValue;
            }
        }

        static bool Same(List<Matrix4x4> a, List<Matrix4x4> b)
        {
            if (a.Count != b.Count)
                return false;
            for (var i = 0; i < a.Count; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        void Pack()
        {
            // Cleared first; every path below leaves matrices matching byHex.
            dirty = false;
            var total = 0;
            foreach (var list in byHex.Values)
                total += list.Count;
            // Grows only: 300 guards allocate 512 slots, and nearY and farShift stay as long as
            // matrices.
            if (matrices.Length < total)
            {
                matrices = new Matrix4x4[Mathf.NextPowerOfTwo(total)];
                nearY = new float[matrices.Length];
                farShift = new float[matrices.Length];
            }

            count = 0;
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = -min;
            foreach (var list in byHex.Values)
                foreach (var matrix in list)
                {
                    nearY[count] = matrix.m13;
                    // Zero when there is no far ground, which SeatFade treats as nothing to blend.
                    farShift[count] = FarGroundY != null
                        ? FarGroundY(matrix.m03, -matrix.m23) - matrix.m13 : 0;
                    matrices[count++] = matrix;
                    // Column 3 holds the translation, which is the guard's base point.
                    var position = (Vector3)matrix.GetColumn(3);
                    min = Vector3.Min(min, position);
                    max = Vector3.Max(max, position);
                }
            if (LogCount)
                Debug.Log($"GuardModels: {count} guard(s) stand");
            // With no guards the old bounds and params are kept, and Draw returns before it uses
            // them.
            if (count > 0)
            {
                // Starts from a zero-size box at the centre and grows it to the extreme positions
                // plus one unit, which leaves room for the guard mesh above each base point.
                bounds = new Bounds((min + max) * 0.5f, Vector3.zero);
                bounds.Encapsulate(min - new Vector3(1, 1, 1));
                bounds.Encapsulate(max + new Vector3(1, 1, 1));
                hasParams = false;
            }
        }

        /// <summary>Terrain's pass order (shadow, then color): the guards cast shadows and
        /// receive them; <c>worldBounds</c> keeps the shadow pass as tight a cull as the
        /// color one's.</summary>
        public void Draw()
        {
            // A new drawn surface seats every guard on it once.
            if (!ReferenceEquals(seatedOn, DrawnGround.Surface))
            {
                // Compared by reference, so any new surface object causes one full re-seat, even
                // if its heights are the same.
                seatedOn = DrawnGround.Surface;
                SeatAgain();
            }
            if (count == 0)
                return;
            // Toll mode: the field and the models' owner-side height move
            // together, so no settle correction.
            if (!DrawnGround.Tolling)
                SeatFade();
            // Rebuilt after each Pack, so worldBounds always holds the latest bounds.
            if (!hasParams)
            {
                // With no shader available, this frame draws nothing and the next frame tries
                // again.
                if (!EnsureAssets(template))
                    return;
                renderParams = new RenderParams(material)
                {
                    shadowCastingMode = ShadowCastingMode.On,
                    receiveShadows = true,
                    worldBounds = bounds,
                };
                hasParams = true;
            }

            // Each call draws up to 1023 instances starting at done: 2500 guards take calls of
            // 1023, 1023 and 454.
            for (var done = 0; done < count; done += Batch)
                Graphics.RenderMeshInstanced(ref renderParams, mesh, 0, matrices, Math.Min(Batch, count - done), done);
        }

        /// <summary>The shared mesh and material, built once; false while no shader is there
        /// to draw with.</summary>
        static bool EnsureAssets(Material template)
        {
            if (mesh == null)
                mesh = BuildMesh();
            if (material != null)
                return true;
            // The template's shader wins; Shader.Find is used only when there is no template.
            var shader = template != null ? template.shader : Shader.Find("Torlavex/Foliage");
            if (shader == null)
                return false;
            // Copying the template keeps its settings; the keywords and properties below then
            // override them.
            material = template != null ? new Material(template) : new Material(shader);
            material.name = "Tree guard";
            material.enableInstancing = true;
            // These shader paths are turned off for the guard.
            foreach (var keyword in new[] { "_NORMALMAP", "_PLANT_SWAY", "_PLANT_GROWTH", "_PLANT_COPY" })
                material.DisableKeyword(keyword);
            // An alpha test with cutoff 0.5 cuts the mesh holes; _Cull 0 turns culling off, so
            // both faces draw and the inside of the tube shows through the holes.
            material.EnableKeyword("_ALPHATEST_ON");
            Set(material, "_AlphaTest", 1);
            Set(material, "_Cutoff", 0.5f);
            Set(material, "_Cull", 0);
            Set(material, "_Coverage", 1);
            Set(material, "_LeafPart", 0);
            Set(material, "_TakeCanopySky", 1);
            Set(material, "_Metallic", 0);
            Set(material, "_Roughness", 0.75f);
            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_BaseMap"))
                material.SetTexture("_BaseMap", MeshTexture());
            if (material.HasProperty("_MetallicRoughnessMap"))
                material.SetTexture("_MetallicRoughnessMap", Texture2D.whiteTexture);
            return true;

            // Properties the shader lacks are skipped, so a template with another shader still
            // takes these settings.
            static void Set(Material m, string name, float value)
            {
                if (m.HasProperty(name))
                    m.SetFloat(name, value);
            }
        }

        /// <summary>The mesh's strands: two diagonal families crossing into diamonds, white
        /// with the coverage in alpha; the smaller mips are thickened so the mesh does not
        /// fade away with distance.</summary>
        static Texture2D MeshTexture()
        {
            var texture = new Texture2D(TileTexels, TileTexels, TextureFormat.RGBA32, true)
            {
                name = "Tree guard mesh",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 4,
            };
            // 1 marks a strand texel: (x + y) % 32 < 4 or (x − y) % 32 < 4, which gives 240 of
            // 1024 texels.
            var strands = new float[TileTexels * TileTexels];
            for (var y = 0; y < TileTexels; y++)
                for (var x = 0; x < TileTexels; x++)
                    strands[y * TileTexels + x] = (x + y) % TileTexels >= StrandTexels
                        && (x - y + TileTexels) % TileTexels >= StrandTexels ? 0 : 1;

            // Per-mip alpha multiplier, with the last value reused for deeper mips; the pattern
            // averages about 0.23, so mip 3 reaches roughly 0.75 and mips from 4 down clamp to
            // nearly full alpha.
            var gain = new[] { 1f, 1.15f, 1.5f, 3.2f, 4.5f, 4.5f, 4.5f };
            for (var mip = 0; mip < texture.mipmapCount; mip++)
            {
                // Mip m is 32 >> m texels wide, and each of its texels averages a step × step
                // block of the full-size pattern.
                var size = Math.Max(1, TileTexels >> mip);
                var step = TileTexels / size;
                var pixels = new Color32[size * size];
                for (var y = 0; y < size; y++)
                    for (var x = 0; x < size; x++)
                    {
                        var sum = 0f;
                        for (var dy = 0; dy < step; dy++)
                            for (var dx = 0; dx < step; dx++)
                                sum += strands[(y * step + dy) * TileTexels + x * step + dx];
                        var alpha = Mathf.Clamp01(sum / (step * step) * gain[Math.Min(mip, gain.Length - 1)]);
                        pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255));
                    }
                texture.SetPixels32(pixels, mip);
            }
            // The mips are written by hand, so Apply must not regenerate them; true also drops the
            // CPU copy, which makes the texture unreadable.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>A vertex colour given in sRGB bytes, in the project's colour space.</summary>
        static Color Vertex(byte r, byte g, byte b)
        {
            Color color = new Color32(r, g, b, 255);
            // In linear space the sRGB bytes are converted so the colour renders as given.
            return QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color;
        }

        /// <summary>One guard: a meshed tube with a solid rim on top, a wooden stake beside it
        /// and two dark ties holding them together.</summary>
        static Mesh BuildMesh()
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var colors = new List<Color>();
            var triangles = new List<int>();
            var plastic = Vertex(112, 154, 90);
            var wood = Vertex(134, 102, 66);
            var tie = Vertex(46, 52, 42);
            // The side of one of the CellsAround mesh cells round the tube.
            var tile = 0.02617994f;
            // A texel inside a strand: fully opaque.
            var solid = new Vector2(0.015625f, 0.015625f);

            // Adds one ring from y0 to y1: Sides + 1 columns of two vertices, where the last
            // column repeats the first position so u runs fully to CellsAround, and two triangles
            // per segment.
            void AddWall(float y0, float y1, bool meshed)
            {
                var first = vertices.Count;
                for (var i = 0; i <= Sides; i++)
                {
                    var angle = i * Mathf.PI * 2 / Sides;
                    var outward = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                    var normal = (outward + Vector3.up * NormalLift).normalized;
                    // u runs from 0 to 24 around the tube and v is height over the tile side, so
                    // the mesh cells come out square; at height 0.438, v is about 16.7.
                    var u = (float)i / Sides * CellsAround;
                    vertices.Add(outward * Radius + Vector3.up * y0);
                    vertices.Add(outward * Radius + Vector3.up * y1);
                    normals.Add(normal);
                    normals.Add(normal);
                    uvs.Add(meshed ? new Vector2(u, y0 / tile) : solid);
                    uvs.Add(meshed ? new Vector2(u, y1 / tile) : solid);
                    colors.Add(plastic);
                    colors.Add(plastic);
                }
                for (var i = 0; i < Sides; i++)
                {
                    var s = first + i * 2;
                    // Vertex s is the bottom and s + 1 the top of column i; the two triangles join
                    // it to column i + 1.
                    triangles.AddRange(new[] { s, s + 1, s + 2, s + 2, s + 1, s + 3 });
                }
            }

            // Height less RimHeight: where the solid rim starts.
            var rim = 0.438f;
            // Both walls share Radius and meet at the same height, so their rings line up at the
            // seam.
            AddWall(0, rim, true);
            AddWall(rim, Height, false);

            // The stake centre sits 0.1165 out on x, so its inner face at 0.1165 − 0.0125 = 0.104
            // lies just outside the tube's 0.1 radius.
            var stake = new Vector3(0.1165f, 0, 0);
            var half = StakeSide / 2;
            AddBox(vertices, normals, uvs, colors, triangles,
                stake + new Vector3(-half, -0.05f, -half), stake + new Vector3(half, StakeHeight, half), solid, wood);
            // Two tie bands 0.008 tall at 0.12 and 0.36, running from x 0.094, inside the tube
            // wall, to 0.131, just past the stake's outer face at 0.129, and standing 0.002 proud
            // of the stake on z.
            foreach (var y in new[] { 0.12f, 0.36f })
                AddBox(vertices, normals, uvs, colors, triangles,
                    new Vector3(0.094f, y, -half - 0.002f), new Vector3(stake.x + half + 0.002f, y + 0.008f, half + 0.002f), solid, tie);

            var built = new Mesh { name = "Tree guard" };
            built.SetVertices(vertices);
            built.SetNormals(normals);
            built.SetUVs(0, uvs);
            built.SetColors(colors);
            built.SetTriangles(triangles, 0);
            // Tangents are computed from the normals and uvs set above.
            built.RecalculateTangents();
            built.RecalculateBounds();
            // true drops the CPU copy, so the mesh cannot be read or edited afterwards.
            built.UploadMeshData(true);
            return built;
        }

        /// <summary>
        /// Appends an axis-aligned box as six quads with their own vertices, so each face keeps a
        /// flat normal; the whole box uses one uv and one colour.
        /// </summary>
        static void AddBox(List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<Color> colors,
            List<int> triangles, Vector3 lo, Vector3 hi, Vector2 uv, Color color)
        {
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
            {
                var first = vertices.Count;
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(c);
                vertices.Add(d);
                for (var i = 0; i < 4; i++)
                {
                    normals.Add(normal);
                    uvs.Add(uv);
                    colors.Add(color);
                }
                // Two triangles per quad: a, b, c and a, c, d.
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }

            // Corners run clockwise as seen from outside along each face's normal, which is
            // Unity's front-face winding.
            Quad(new Vector3(lo.x, lo.y, lo.z), new Vector3(lo.x, hi.y, lo.z), new Vector3(hi.x, hi.y, lo.z), new Vector3(hi.x, lo.y, lo.z), Vector3.back);
            Quad(new Vector3(hi.x, lo.y, hi.z), new Vector3(hi.x, hi.y, hi.z), new Vector3(lo.x, hi.y, hi.z), new Vector3(lo.x, lo.y, hi.z), Vector3.forward);
            Quad(new Vector3(lo.x, lo.y, hi.z), new Vector3(lo.x, hi.y, hi.z), new Vector3(lo.x, hi.y, lo.z), new Vector3(lo.x, lo.y, lo.z), Vector3.left);
            Quad(new Vector3(hi.x, lo.y, lo.z), new Vector3(hi.x, hi.y, lo.z), new Vector3(hi.x, hi.y, hi.z), new Vector3(hi.x, lo.y, hi.z), Vector3.right);
            Quad(new Vector3(lo.x, hi.y, lo.z), new Vector3(lo.x, hi.y, hi.z), new Vector3(hi.x, hi.y, hi.z), new Vector3(hi.x, hi.y, lo.z), Vector3.up);
            Quad(new Vector3(lo.x, lo.y, hi.z), new Vector3(lo.x, lo.y, lo.z), new Vector3(hi.x, lo.y, lo.z), new Vector3(hi.x, lo.y, hi.z), Vector3.down);
        }
    }
}
