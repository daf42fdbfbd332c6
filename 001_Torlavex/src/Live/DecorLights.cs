/*
 * Keeps a pool of lamp records, one slot each, mirrored in a GPU structured buffer, and draws
 * their glow for the viewing camera in three render-graph passes. Add fills a slot, uploads only
 * that element and files the slot under its look's shared mesh; Remove and Lift change a single
 * slot the same way. Before each game camera renders, BeforeCamera walks part of the pool to find
 * how far out the lamp budget is met, eases the glow radius toward that distance, sets camera
 * values on the shared material and enqueues LightsPass. LightsPass draws each lamp's reach into a
 * smaller image tested against scene depth, lays that image over the frame, then draws each lamp's
 * glow and its look's shape mesh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>
    /// Owns the material, the lamp buffer, and one mesh and slot buffer per look; Dispose releases
    /// them and unhooks the camera callback set in the constructor.
    /// </summary>
    public sealed class DecorLights : IDisposable
    {
        /// <summary>
        /// Hard ceiling on slots: the arrays double from 64 up to this, and Add returns -1 beyond
        /// it.
        /// </summary>
        public const int Capacity = 8192;
        /// <summary>
        /// WalkLights visits at most ScanPerFrame slots a frame, so 8192 slots take 16 frames for a
        /// full lap; Bins is the number of distance buckets it counts into.
        /// </summary>
        const int ScanPerFrame = 512, Bins = 512;
        /// <summary>
        /// Each bin spans BinMeters, so the 512 bins cover 1024 m and anything farther lands in the
        /// last bin; MaxRadius caps the reach and is the reach used for shot cameras.
        /// </summary>
        const float BinMeters = 2f, MaxRadius = 600f;
        // Nothing glows closer than this, even where the screen is full.
        static readonly float MinRadius =
            TuneValue("--dl-radius", 60f);

        /// <summary>
        /// Flicker clock in thousandths of a second, sent as w of _TfCamera divided by 1000; while
        /// HoldClock is set it keeps its last value.
        /// </summary>
        long clock;

        /// <summary>
        /// Bit 4 of flags marks a test lamp; bits 1 and 2 mark a flame and a preview.
        /// </summary>
        const uint TestFlag = 4u;
        /// <summary>
        /// Number of live lamps carrying TestFlag; while it is above zero the glow draws even when
        /// the world's _TfLampsOn is off.
        /// </summary>
        int testing;
        public int Testing => testing;

        // Reach judged at half the screen each way, a quarter the pixels.
        static readonly int Downscale =
            (int)TuneValue("--dl-down", 2f);

        // Gain, floor, halo: 16, 0.005, 3.
        public static readonly Vector4 DefaultTune = new Vector4(
            TuneValue("--dl-gain", 16f),
            TuneValue("--dl-floor", 0.005f),
            0f,
            TuneValue("--dl-halo", 3f));
        /// <summary>
        /// Read by BeforeCamera; when off, the pass is not enqueued, but the lamp data stays
        /// intact.
        /// </summary>
        public static bool Enabled { get; set; } = true;
        public static bool HoldClock { get; set; }
        /// <summary>
        /// Number of lamps the glow reach should hold; WalkLights sets the target radius at the
        /// nearest 2 m step where the running count reaches it.
        /// </summary>
        public static int Budget { get; set; } = 24;

        /// <summary>
        /// Parses a launch argument as an invariant-culture float, so "0.5" reads the same in every
        /// locale; a missing or unparsable value returns the given default.
        /// </summary>
        static float TuneValue(string name, float value) =>
            float.TryParse(LaunchArguments.Value(name),
                NumberStyles.Float, CultureInfo.InvariantCulture,
                out var parsed)
                ? parsed
                : value;

        // === The packing of one lamp's colors. ===

        // Into the two words a lamp carries: four bits a colour, low colour
        // first, up to twelve colours, and the count in the top four bits.
        public static (uint, uint) PackColors(IReadOnlyList<int> colors)
        {
            // Example: colours 3, 15, 20 give count 3 and nibbles 3, 15, 15 (20 is clamped), so
            // low is 0xFF3 and high is 0x30000000.
            uint low = 0, high = 0;
            // A null list counts as empty, and more than twelve colours are cut to twelve.
            var count = Mathf.Clamp(colors?.Count ?? 0, 0, 12);
            for (var i = 0; i < count; i++)
            {
                // Each index is clamped to one nibble, 0 to 15; entries 0–7 fill low, and entries
                // 8–11 fill bits 0–15 of high.
                var bits = (uint)Mathf.Clamp(colors[i], 0, 15);
                if (i < 8)
                    low |= bits << (i * 4);
                else
                    high |= bits << ((i - 8) * 4);
            }

            // The count goes in bits 28–31 and is at least 1, so an empty list packs as low 0 and
            // high 0x10000000: one colour of index 0.
            high |= (uint)(Mathf.Max(1, count) << 28);
            return (low, high);
        }

        // === One record per lamp, slots reused. ===

        struct LightData
        {
            /// <summary>
            /// Sixteen 4-byte fields, 64 bytes in all; Upload uses Marshal.SizeOf of this struct as
            /// the buffer stride and copies the array unchanged, so the field order is the layout
            /// the shader reads.
            /// </summary>
            public Vector3 position;
            public float range;
            public Vector3 direction;
            public float cosOuter;
            public float cosInner;
            public float strength;
            public float halo;
            public float seed;
            public uint colors0;
            public uint colors1;
            public uint flags;
            public float pad;
        }

        /// <summary>
        /// Called once per viewer frame for the flicker clock; if it is null, the clock reads 0.
        /// </summary>
        readonly Func<double> serverNow;
        /// <summary>
        /// Null when the GPU check or the shader load fails; Add, SetTune and BeforeCamera check
        /// it, so without it the class draws and stores nothing.
        /// </summary>
        readonly Material material;
        /// <summary>
        /// Indexed by slot; it grows together with slotDraw and slotPlace, which must keep the same
        /// length.
        /// </summary>
        LightData[] data = new LightData[64];
        // Which draw each slot belongs to, and where in it.
        LookDraw[] slotDraw = new LookDraw[64];
        /// <summary>
        /// slotPlace[s] is s's index in slotDraw[s].slots; a null slotDraw marks a free slot, and
        /// Remove and Lift use that to ignore it.
        /// </summary>
        int[] slotPlace = new int[64];
        readonly LightsPass pass;
        /// <summary>
        /// Mirrors data at data.Length elements; it is nulled after growth so the next Upload makes
        /// a buffer of the new size.
        /// </summary>
        GraphicsBuffer buffer;

        // Every lamp of one look shares one mesh and is drawn instanced from
        // its slot.
        sealed class LookDraw
        {
            /// <summary>
            /// Built once by ShapeMesh and destroyed in Dispose.
            /// </summary>
            public Mesh mesh;
            public int count;
            // The slots that belong to it, packed at the front: the first count
            // are live.
            public GraphicsBuffer buffer;
            /// <summary>
            /// Doubles when full; the first count entries are the slot numbers the shape draw
            /// instances.
            /// </summary>
            public uint[] slots = new uint[16];
        }

        /// <summary>
        /// Keyed by look Id with ordinal comparison; entries are never removed, even when their
        /// count falls to zero.
        /// </summary>
        readonly Dictionary<string, LookDraw> draws = new Dictionary<string, LookDraw>(StringComparer.Ordinal);
        /// <summary>
        /// One past the highest slot ever handed out; it never shrinks, so the procedural draws and
        /// WalkLights also cover freed slots, whose records are zeroed.
        /// </summary>
        int high;
        /// <summary>
        /// Slots in use now, exposed as Count.
        /// </summary>
        int live;

        static readonly int LightsId = Shader.PropertyToID("_TfLights");
        static readonly int LookLightsId = Shader.PropertyToID("_TfLookLights");
        static readonly int ColorsId = Shader.PropertyToID("_TfColors");
        static readonly int ToClipId = Shader.PropertyToID("_TfToClip");
        static readonly int FromClipId = Shader.PropertyToID("_TfFromClip");
        static readonly int ViewId = Shader.PropertyToID("_TfView");
        static readonly int ProjectionId = Shader.PropertyToID("_TfProjection");
        static readonly int CameraId = Shader.PropertyToID("_TfCamera");
        static readonly int RightId = Shader.PropertyToID("_TfRight");
        static readonly int UpId = Shader.PropertyToID("_TfUp");
        static readonly int TuneId = Shader.PropertyToID("_TfTune");
        static readonly int DepthId = Shader.PropertyToID("_TfDepth");
        static readonly int DepthFlipId = Shader.PropertyToID("_TfDepthFlip");
        static readonly int LightTexId = Shader.PropertyToID("_TfLightTex");
        static readonly int LampsOnId = Shader.PropertyToID("_TfLampsOn");
        /// <summary>
        /// Freed slots, reused last-freed-first before high grows.
        /// </summary>
        readonly Stack<int> free = new Stack<int>();

        public DecorLights(Func<double> serverNow)
        {
            this.serverNow = serverNow;

            // The vertex shader reads two buffers; the null device passes.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null &&
                SystemInfo.maxComputeBufferInputsVertex < 2)
            {
                Debug.LogError($"Decor lights: this GPU reads {SystemInfo.maxComputeBufferInputsVertex} buffers " +
                               "in a vertex shader and the lights need 2, so they do not glow.");
                return;
            }

            // Loaded by name from a Resources folder; if the shader is missing, the error is
            // logged and the material stays null.
            var shader = Resources.Load<Shader>("Decor/DecorLight");
            if (shader == null)
            {
                Debug.LogError("Decor lights: the shader Resources/Decor/DecorLight is missing, so the lights do not glow.");
                return;
            }

            // DontSave keeps the material out of saved scenes; Dispose destroys it.
            material = new Material(shader)
            {
                name = "Decor lights",
                hideFlags = HideFlags.DontSave,
                enableInstancing = true,
            };

            // The shader receives ten linear-space colours: missing entries are zero, and any
            // beyond ten are dropped.
            var colorArray = new Vector4[10];
            var ids = DecorLooks.LightColors;
            for (var i = 0; i < colorArray.Length; i++)
                colorArray[i] = i < ids.Count ? (Vector4)ids[i].Item2.linear : Vector4.zero;
            material.SetVectorArray(ColorsId, colorArray);
            material.SetVector(TuneId, DefaultTune);

            // Runs before post-processing, so post-processing sees the glow as part of the frame.
            pass = new LightsPass(this) { renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing };
            // Hooks every camera's render; BeforeCamera filters which cameras get the pass.
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
        }

        public int Count => live;
        /// <summary>
        /// The current eased radius, not its target.
        /// </summary>
        public float Radius => radius;
        /// <summary>
        /// Same layout as DefaultTune; the z component stays 0.
        /// </summary>
        public void SetTune(float gain, float floor, float halo)
        {
            if (material != null)
                material.SetVector(TuneId, new Vector4(gain, floor, 0f, halo));
        }

        // Where each lit spot lamp is, and which way it points.
        public IEnumerable<(Vector3, Vector3)> SpotsForTest()
        {
            // Freed slots have strength 0 and are skipped; non-spot lamps store cosOuter -2, so
            // the -1 test keeps spots only.
            for (var slot = 0; slot < high; slot++)
                if (data[slot].strength > 0f && data[slot].cosOuter >= -1f)
                    yield return (data[slot].position, data[slot].direction);
        }

        // Hides every lamp without removing any.
        public void SetHidden(bool value) => hidden = value;

        public void Dispose()
        {
            // Unhooked first, so no camera callback runs after the buffers below are released.
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            buffer?.Release();
            foreach (var draw in draws.Values)
            {
                draw.buffer?.Release();
                if (draw.mesh != null) UnityEngine.Object.Destroy(draw.mesh);
            }
            draws.Clear();
            if (material != null) UnityEngine.Object.Destroy(material);
        }

        // Adds one lamp of a look and returns its slot, or -1 when there is no
        // material or every slot is taken.
        public int Add(DecorLooks.Look look, Vector3 position, Vector3 direction,
            IReadOnlyList<int> colors, uint hash, bool preview = false, bool test = false)
        {
            if (material == null) return -1;

            // Reuses a freed slot if there is one; otherwise takes high, the next fresh slot.
            var slot = free.Count > 0 ? free.Pop() : high;
            // Only a fresh slot can reach Capacity, because freed slots lie below high; the error
            // is logged once per instance.
            if (slot >= Capacity)
            {
                if (!capacityLogged)
                    Debug.LogError($"Decor lights: more than {Capacity} lights; the rest have no glow.");
                capacityLogged = true;
                return -1;
            }

            if (slot == high) high++;

            // Example: slot 64 with arrays of length 64 grows all three to 128; growth stops at
            // 8192.
            if (slot >= data.Length)
            {
                var grown = Mathf.Min(data.Length * 2, Capacity);
                Array.Resize(ref data, grown);
                Array.Resize(ref slotDraw, grown);
                Array.Resize(ref slotPlace, grown);
                buffer?.Release();
                buffer = null; // its new length is set when it is made again
            }

            // Shape, reach, cone and flicker kind come from the look; position, direction, colours
            // and seed come from the caller.
            var light = look.Light;
            var (colors0, colors1) = PackColors(colors);
            // Cone angles are stored as cosines; non-spots get -2, below any real cosine, which is
            // how SpotsForTest tells them apart. The seed scales the 32-bit hash into 0 to 1, so
            // hash 2147483648 gives 0.5.
            data[slot] = new LightData
            {
                position = position,
                range = light.Range,
                direction = direction,
                cosOuter = light.IsSpot ? Mathf.Cos(light.ConeOuter * Mathf.Deg2Rad) : -2f,
                cosInner = light.IsSpot ? Mathf.Cos(light.ConeInner * Mathf.Deg2Rad) : -2f,
                strength = light.Strength,
                halo = light.Halo,
                seed = hash / 4294967296f,
                colors0 = colors0,
                colors1 = colors1,
                flags = (light.IsFlame ? 1u : 0u) | (preview ? 2u : 0u) | (test ? TestFlag : 0u),
            };
            if (test) testing++;
            // The record is uploaded before the slot joins its draw; when the buffer is fresh,
            // this sends the whole array.
            Upload(slot);
            var draw = DrawOf(look);
            // Example: a look's seventeenth lamp finds all 16 places full, so the list doubles to
            // 32 and the buffer is dropped; UploadPlace then rebuilds it with every slot.
            if (draw.count >= draw.slots.Length)
            {
                // Grow the slot list; its buffer is made again at the new length.
                Array.Resize(ref draw.slots, draw.slots.Length * 2);
                draw.buffer?.Release();
                draw.buffer = null;
            }

            // Appends at count, so each look's live slots stay packed at the front.
            draw.slots[draw.count] = (uint)slot;
            slotDraw[slot] = draw;
            slotPlace[slot] = draw.count;
            draw.count++;
            UploadPlace(draw, slotPlace[slot]);
            live++;
            return slot;
        }

        // Frees a slot: the last of its draw takes its place, and its record is
        // cleared.
        public void Remove(int slot)
        {
            // Out-of-range or already freed slots are ignored, so a second Remove of the same slot
            // does nothing.
            if (slot < 0 || slot >= high || slotDraw[slot] == null) return;
            // The flag is read here, before the record is zeroed below and the flag is cleared.
            if ((data[slot].flags & TestFlag) != 0) testing--;

            var draw = slotDraw[slot];
            var place = slotPlace[slot];
            // Swap-remove: the draw's last slot moves into the hole, and its slotPlace is updated.
            // Example: with slots [5, 9, 12], removing 5 at place 0 leaves [12, 9] and sets
            // slotPlace[12] to 0; removing the last entry only shrinks count.
            draw.count--;
            if (place != draw.count)
            {
                draw.slots[place] = draw.slots[draw.count];
                slotPlace[draw.slots[place]] = place;
                UploadPlace(draw, place);
            }
            slotDraw[slot] = null;

            // Zero strength keeps the freed slot dark in the per-slot procedural draws and out of
            // WalkLights' counts, since high does not drop.
            data[slot] = default;
            Upload(slot);
            free.Push(slot);
            live--;
        }

        // Raises a lamp's place only; its draw stays.
        public void Lift(int slot, float metres)
        {
            if (slot < 0 || slot >= high || slotDraw[slot] == null) return;
            // Only the height changes; direction, cone and draw membership stay the same.
            data[slot].position.y += metres;
            Upload(slot);
        }

        void Upload(int slot)
        {
            // The first upload, or the first after growth, sends the whole array and rebinds the
            // buffer on the material; after that only one element is copied.
            if (buffer == null)
            {
                buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, data.Length, Marshal.SizeOf<LightData>());
                buffer.SetData(data);
                material.SetBuffer(LightsId, buffer);
                return;
            }

            buffer.SetData(data, slot, slot, 1);
        }

        /// <summary>
        /// Same pattern for a look's slot list: a fresh buffer takes all slots.Length entries, and
        /// later calls copy one.
        /// </summary>
        static void UploadPlace(LookDraw draw, int place)
        {
            if (draw.buffer == null)
            {
                draw.buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, draw.slots.Length, sizeof(uint));
                draw.buffer.SetData(draw.slots);
                return;
            }

            draw.buffer.SetData(draw.slots, place, place, 1);
        }

        // The gathering of one shape, made once and shared.
        LookDraw DrawOf(DecorLooks.Look look)
        {
            // The mesh is built the first time a look is seen and reused by every later lamp of
            // that look.
            if (draws.TryGetValue(look.Id, out var found)) return found;
            return draws[look.Id] = new LookDraw { mesh = ShapeMesh(look) };
        }

        // One mesh of a look's light shapes: boxes, spheres, cylinder sides,
        // discs, and the quads of flames and glows.
        public static Mesh ShapeMesh(DecorLooks.Look look)
        {
            // The z of each uv carries the vertex kind: 0 for solid faces, 1 for flame quads and 2
            // for glow points, with corners at ±1 in x and y.
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector3>();
            var triangles = new List<int>();

            // Appends four corners and two triangles, (a, b, c) and (a, c, d), all with one normal
            // and zero uvs; the flame and glow cases overwrite the uvs afterwards.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
            {
                var at = vertices.Count;
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(c);
                vertices.Add(d);
                for (var i = 0; i < 4; i++)
                {
                    normals.Add(normal);
                    uvs.Add(Vector3.zero);
                }
                triangles.Add(at); triangles.Add(at + 1); triangles.Add(at + 2);
                triangles.Add(at); triangles.Add(at + 2); triangles.Add(at + 3);
            }

            // Builds a twelve-sided open tube around the y axis from y0 to y1; each face's normal
            // points outward at its mid-angle, (p + q) normalised.
            void Ring(float radius, float y0, float y1)
            {
                const int sides = 12;
                for (var i = 0; i < sides; i++)
                {
                    var a = i * Mathf.PI * 2f / sides;
                    var b = (i + 1) * Mathf.PI * 2f / sides;
                    var p = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                    var q = new Vector3(Mathf.Sin(b), 0, Mathf.Cos(b));
                    Quad(p * radius + Vector3.up * y0, q * radius + Vector3.up * y0,
                        q * radius + Vector3.up * y1, p * radius + Vector3.up * y1,
                        (p + q).normalized);
                }
            }

            // Each part adds its own faces; a kind not listed adds none.
            foreach (var part in look.Light.Shapes)
            {
                var s = part.Size;
                // s.x is the radius; y and z are not used.
                void Sphere()
                {
                    // Six bands of twelve faces each.
                    const int rings = 6, sides = 12;
                    for (var r = 0; r < rings; r++)
                    {
                        // Latitudes run from -π/2 to π/2 in bands of 30°; at the poles, two
                        // corners of each quad coincide, so those quads draw as single triangles.
                        var t0 = r * Mathf.PI / rings - Mathf.PI / 2f;
                        var t1 = (r + 1) * Mathf.PI / rings - Mathf.PI / 2f;
                        for (var j = 0; j < sides; j++)
                        {
                            var a0 = j * Mathf.PI * 2f / sides;
                            var a1 = (j + 1) * Mathf.PI * 2f / sides;
                            Vector3 P(float t, float a) => new Vector3(
                                Mathf.Cos(t) * Mathf.Sin(a),
                                Mathf.Sin(t),
                                Mathf.Cos(t) * Mathf.Cos(a)) * s.x;
                            var p = P(t0, a0);
                            var q = P(t0, a1);
                            var w = P(t1, a1);
                            var v = P(t1, a0);
                            // One normal per face, taken at the face's middle, so each face is
                            // flat-shaded.
                            var centre = P((t0 + t1) / 2f, (a0 + a1) / 2f);
                            Quad(p, q, w, v, centre.normalized);
                        }
                    }
                }
                // Lies in the x–y plane facing +z with radius s.x; the second triangle of each
                // quad has no area.
                void Disc()
                {
                    // A fan of twelve quads, each folded to a triangle at the centre.
                    const int sides = 12;
                    for (var i = 0; i < sides; i++)
                    {
                        var a0 = i * Mathf.PI * 2f / sides;
                        var a1 = (i + 1) * Mathf.PI * 2f / sides;
                        Quad(Vector3.zero,
                            new Vector3(Mathf.Sin(a0), Mathf.Cos(a0), 0) * s.x,
                            new Vector3(Mathf.Sin(a1), Mathf.Cos(a1), 0) * s.x,
                            Vector3.zero, Vector3.forward);
                    }
                }

                // Marks where this part's vertices begin, so the offset below moves only them.
                var at = vertices.Count;
                switch (part.Kind)
                {
                    case "box":
                        // s holds half-extents, so the box spans -s to s on each axis.
                        Quad(new Vector3(-s.x, -s.y, s.z), new Vector3(s.x, -s.y, s.z), new Vector3(s.x, s.y, s.z), new Vector3(-s.x, s.y, s.z), Vector3.forward);
                        Quad(new Vector3(s.x, -s.y, -s.z), new Vector3(-s.x, -s.y, -s.z), new Vector3(-s.x, s.y, -s.z), new Vector3(s.x, s.y, -s.z), Vector3.back);
                        Quad(new Vector3(s.x, -s.y, s.z), new Vector3(s.x, -s.y, -s.z), new Vector3(s.x, s.y, -s.z), new Vector3(s.x, s.y, s.z), Vector3.right);
                        Quad(new Vector3(-s.x, -s.y, -s.z), new Vector3(-s.x, -s.y, s.z), new Vector3(-s.x, s.y, s.z), new Vector3(-s.x, s.y, -s.z), Vector3.left);
                        Quad(new Vector3(-s.x, s.y, s.z), new Vector3(s.x, s.y, s.z), new Vector3(s.x, s.y, -s.z), new Vector3(-s.x, s.y, -s.z), Vector3.up);
                        Quad(new Vector3(-s.x, -s.y, -s.z), new Vector3(s.x, -s.y, -s.z), new Vector3(s.x, -s.y, s.z), new Vector3(-s.x, -s.y, s.z), Vector3.down);
                        break;
                    case "sphere":
                        Sphere();
                        break;
                    case "cyl":
                        // The side only, no caps.
                        Ring(s.x, -s.y, s.y);
                        break;
                    case "disc":
                        Disc();
                        break;
                    case "flame":
                    {
                        var start = vertices.Count;
                        Quad(new Vector3(-s.x, -s.y, 0), new Vector3(s.x, -s.y, 0),
                            new Vector3(s.x, s.y, 0), new Vector3(-s.x, s.y, 0), Vector3.forward);
                        // Corners at ±1 with z 1 mark these as flame vertices.
                        uvs[start] = new Vector3(-1, -1, 1);
                        uvs[start + 1] = new Vector3(1, -1, 1);
                        uvs[start + 2] = new Vector3(1, 1, 1);
                        uvs[start + 3] = new Vector3(-1, 1, 1);
                        break;
                    }
                    // Four points at the centre, the size carried in the normal.
                    case "glow":
                    {
                        var start = vertices.Count;
                        // The normal's x is s.x, and z 2 in the uvs marks the four points as a
                        // glow.
                        Quad(Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, s.x * Vector3.right);
                        uvs[start] = new Vector3(-1, -1, 2);
                        uvs[start + 1] = new Vector3(1, -1, 2);
                        uvs[start + 2] = new Vector3(1, 1, 2);
                        uvs[start + 3] = new Vector3(-1, 1, 2);
                        break;
                    }
                }

                if (part.At != Vector3.zero)
                    for (var i = at; i < vertices.Count; i++) vertices[i] += part.At;
            }

            var mesh = new Mesh { name = look.Id + " glow", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Bounds of a million units each way keep the mesh from being culled by its own bounds
            // wherever its lamps stand.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
            // Passing true frees the CPU copy, so the mesh can no longer be read or changed from
            // script.
            mesh.UploadMeshData(true);
            return mesh;
        }

        void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            // Skips when there is nothing to draw, or when the camera is not a game camera that
            // ShotCamera accepts as a viewer.
            if (material == null || !Enabled || hidden || live == 0 ||
                camera.cameraType != CameraType.Game || !ShotCamera.IsViewer(camera)) return;
            // Lamps stay dark until the world turns them on, unless a test lamp
            // is lit.
            if (Shader.GetGlobalFloat(LampsOnId) <= 0f && testing == 0) return;

            // Only a camera with a URP renderer.
            if (!camera.TryGetComponent(out UniversalAdditionalCameraData data) || data.scriptableRenderer == null) return;

            var eye = camera.transform.position;
            var shot = ShotCamera.IsShot(camera);
            // Only the viewer walks the lamps and eases the radius; a shot uses
            // the full radius.
            if (!shot)
            {
                // WalkLights and the easing run only for the non-shot viewer. The step speed is
                // the larger of 8 m/s and twice the gap: going from 60 m toward 200 m at 60 fps,
                // the first step is 280 × 1/60 ≈ 4.7 m, and steps shrink as the gap closes.
                WalkLights(eye);
                // Ease toward the target, never a jump.
                radius = Mathf.MoveTowards(radius, radiusTarget,
                    Mathf.Max(8f, Mathf.Abs(radiusTarget - radius) * 2f) * Time.unscaledDeltaTime);

                // The flicker clock follows the server's time.
                var serverNow = this.serverNow?.Invoke() ?? 0;
                // The cast drops any fraction, and the clock wraps at 10,080,000, so w stays below
                // 10,080.
                if (!HoldClock)
                    clock = (long)serverNow % 10080000L;
            }

            // w is the clock in seconds.
            material.SetVector(CameraId, new Vector4(eye.x, eye.y, eye.z, clock / 1000f));
            // x and y are the projection's scale terms; z is 2 / P11 / pixel height, and each Max
            // keeps its divisor above zero. For a 60° vertical view, P11 ≈ 1.732, so at 1080
            // pixels z ≈ 0.00107, the size of one pixel at distance 1. w is the radius, MaxRadius
            // for a shot.
            var projection = camera.projectionMatrix;
            material.SetVector(ProjectionId, new Vector4(projection[0, 0], projection[1, 1],
                2f / Mathf.Max(projection[1, 1], 0.0001f) / Mathf.Max(camera.pixelHeight, 1),
                shot ? MaxRadius : radius));
            // The camera's right and up vectors; the Vector3 conversion sets w to 0.
            material.SetVector(RightId, camera.transform.right);
            material.SetVector(UpId, camera.transform.up);
            // Requests the depth texture so cameraDepthTexture is valid when the pass records; if
            // it is not valid, RecordRenderGraph returns without drawing.
            pass.ConfigureInput(ScriptableRenderPassInput.Depth);
            data.scriptableRenderer.EnqueuePass(pass);
        }

        // Counts the lamps by distance, a slice each frame; after a full pass
        // the reach that holds the budget becomes the target radius.
        void WalkLights(Vector3 camera)
        {
            // When high is below 512, the loop makes exactly one lap each frame, so the target
            // updates every frame.
            var end = Mathf.Min(ScanPerFrame, high);
            for (var n = 0; n < end; n++)
            {
                // cursor carries over between frames, so one lap may span many frames and several
                // eye positions.
                ref var light = ref data[cursor];
                if (light.strength > 0)
                {
                    // Example: a lamp 83.5 m away goes in bin 41, and one 1500 m away goes in the
                    // last bin, 511.
                    var bin = Mathf.Min((int)(Vector3.Distance(light.position, camera) / BinMeters), Bins - 1);
                    bins[bin]++;
                }

                if (++cursor >= high)
                {
                    cursor = 0;

                    // The nearest distance that holds the budget sets the reach.
                    var total = 0;
                    // If the lap found fewer lit lamps than Budget, the reach stays at MaxRadius.
                    var reach = MaxRadius;
                    var found = false;
                    for (var b = 0; b < Bins; b++)
                    {
                        total += bins[b];
                        // The first bin where the running count reaches Budget gives the reach at
                        // that bin's far edge: with Budget 24 reached in bin 40, the reach is 82
                        // m. The loop runs on past it only to clear every bin for the next lap.
                        if (!found && total >= Budget)
                        {
                            reach = (b + 1) * BinMeters;
                            found = true;
                        }
                        bins[b] = 0;
                    }
                    // Clamped to 60–600 m by default; a Budget of 0 or less is met at bin 0 and
                    // gives MinRadius.
                    radiusTarget = Mathf.Clamp(reach, MinRadius, MaxRadius);
                }
            }
        }

        readonly int[] bins = new int[Bins];
        /// <summary>
        /// Both start at MinRadius until the first full lap sets a target.
        /// </summary>
        float radius = MinRadius;
        float radiusTarget = MinRadius;

        // Each lamp's reach into a smaller image against the screen depth, that
        // image over the frame, then the lamps' own glow.
        sealed class LightsPass : ScriptableRenderPass
        {
            /// <summary>
            /// Filled while recording; the render functions read it when the graph executes.
            /// </summary>
            sealed class PassData
            {
                public DecorLights lights;
                public MaterialPropertyBlock properties;
                public List<(Mesh, GraphicsBuffer, int)> shapes;
                public TextureHandle depth;
                public TextureHandle lightTexture;
                public TextureHandle target;
                public int instances;
            }

            readonly DecorLights lights;
            /// <summary>
            /// One property block and one shape list are reused by all three passes every frame;
            /// each render function clears the block before setting it.
            /// </summary>
            readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
            readonly List<(Mesh, GraphicsBuffer, int)> shapes = new List<(Mesh, GraphicsBuffer, int)>();

            public LightsPass(DecorLights lights)
            {
                this.lights = lights;
                profilingSampler = new ProfilingSampler("Decor lights");
            }

            /// <summary>
            /// Records three raster passes in order: reach into a fresh reduced image, that image
            /// over the colour target, then glow and shapes on colour with the depth attachment
            /// read.
            /// </summary>
            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                var resources = frameData.Get<UniversalResourceData>();
                var camera = frameData.Get<UniversalCameraData>();
                var color = resources.activeColorTexture;
                var depth = resources.cameraDepthTexture;
                var target = resources.activeDepthTexture;
                // If the colour, the depth copy or the depth attachment is missing, this frame
                // draws no glow at all.
                if (!color.IsValid() || !depth.IsValid() || !target.IsValid()) return;

                // The matrices go on the shared material, not the property block, so they hold for
                // every pass this camera records.
                var material = lights.material;
                var view = camera.GetViewMatrix();
                material.SetMatrix(ViewId, view);
                // ToClip is the GPU projection, flipped for rendering into a texture, multiplied
                // by the view.
                material.SetMatrix(ToClipId, GL.GetGPUProjectionMatrix(camera.GetProjectionMatrix(), true) * view);
                // The view's translation is dropped before inverting, so FromClip maps clip space
                // to a direction relative to the eye rather than to a world point.
                var rotation = view;
                rotation.SetColumn(3, new Vector4(0, 0, 0, 1));
                var fromClip = GL.GetGPUProjectionMatrix(camera.camera.projectionMatrix, true) * rotation;
                material.SetMatrix(FromClipId, fromClip.inverse);

                var descriptor = camera.cameraTargetDescriptor;
                // Example: with Downscale 2, a 1920×1080 target gives a 960×540 reach image, and
                // each side is at least 1. B10G11R11 holds unsigned HDR colour with no alpha, and
                // the image is cleared to black each frame.
                var reachDescriptor = new TextureDesc(Mathf.Max(1, descriptor.width / Downscale),
                    Mathf.Max(1, descriptor.height / Downscale), false, false)
                {
                    format = UnityEngine.Experimental.Rendering.GraphicsFormat.B10G11R11_UFloatPack32,
                    name = "Decor light reach",
                    clearBuffer = true,
                    clearColor = Color.clear,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
                var lightTexture = renderGraph.CreateTexture(reachDescriptor);

                using (var builder = renderGraph.AddRasterRenderPass<PassData>("Decor light reach", out var data, profilingSampler))
                {
                    data.lights = lights;
                    data.properties = properties;
                    data.depth = depth;
                    // One instance per slot up to high, freed slots included.
                    data.instances = lights.high;
                    builder.SetRenderAttachment(lightTexture, 0, AccessFlags.Write);
                    builder.UseTexture(depth);
                    // Culling is turned off so the graph keeps the pass even if its output looks
                    // unused.
                    builder.AllowPassCulling(false);
                    builder.SetRenderFunc((PassData d, RasterGraphContext context) =>
                    {
                        d.properties.Clear();
                        d.properties.SetTexture(DepthId, d.depth);
                        // x is 1 when the depth texture's UV origin is top-left and 0 otherwise.
                        d.properties.SetVector(DepthFlipId, new Vector4(
                            context.GetTextureUVOrigin(d.depth) == TextureUVOrigin.TopLeft ? 1f : 0f, 0, 0, 0));
                        // Material pass 0, six vertices per instance.
                        context.cmd.DrawProcedural(Matrix4x4.identity, d.lights.material, 0,
                            MeshTopology.Triangles, 6, d.instances, d.properties);
                    });
                }

                // The reach image laid over the frame, in two draws.
                using (var builder = renderGraph.AddRasterRenderPass<PassData>("Decor light over the frame", out var data, profilingSampler))
                {
                    data.lights = lights;
                    data.properties = properties;
                    data.lightTexture = lightTexture;
                    builder.SetRenderAttachment(color, 0, AccessFlags.ReadWrite);
                    builder.UseTexture(lightTexture);
                    builder.AllowPassCulling(false);
                    builder.SetRenderFunc((PassData d, RasterGraphContext context) =>
                    {
                        d.properties.Clear();
                        d.properties.SetTexture(LightTexId, d.lightTexture);
                        // Material passes 1 and 2 each draw one three-vertex triangle on the
                        // colour target, both reading the reach image.
                        context.cmd.DrawProcedural(Matrix4x4.identity, d.lights.material, 1,
                            MeshTopology.Triangles, 3, 1, d.properties);
                        context.cmd.DrawProcedural(Matrix4x4.identity, d.lights.material, 2,
                            MeshTopology.Triangles, 3, 1, d.properties);
                    });
                }

                // Each lamp's glow and every look's shape mesh, drawn over the
                // frame and tested against its depth.
                shapes.Clear();
                // A look whose buffer is still null or whose lamps have all been removed is
                // skipped.
                foreach (var draw in lights.draws.Values)
                    if (draw.count > 0 && draw.buffer != null)
                        shapes.Add((draw.mesh, draw.buffer, draw.count));

                using (var builder = renderGraph.AddRasterRenderPass<PassData>("Decor light glow", out var data, profilingSampler))
                {
                    data.lights = lights;
                    data.properties = properties;
                    // Material pass 3 runs once per slot up to high; then pass 4 draws each look's
                    // mesh count times, reading slot numbers from that look's buffer.
                    data.instances = lights.high;
                    data.shapes = shapes;
                    builder.SetRenderAttachment(color, 0, AccessFlags.ReadWrite);
                    // Depth is attached read-only: the glow is tested against the scene but never
                    // writes depth.
                    builder.SetRenderAttachmentDepth(target, AccessFlags.Read);
                    builder.AllowPassCulling(false);
                    builder.SetRenderFunc((PassData d, RasterGraphContext context) =>
                    {
                        d.properties.Clear();
                        context.cmd.DrawProcedural(Matrix4x4.identity, d.lights.material, 3,
                            MeshTopology.Triangles, 6, d.instances, d.properties);
                        foreach (var (mesh, buffer, count) in d.shapes)
                        {
                            d.properties.Clear();
                            d.properties.SetBuffer(LookLightsId, buffer);
                            context.cmd.DrawMeshInstancedProcedural(mesh, 0, d.lights.material, 4, count,
                                d.properties);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Set on the first Add beyond Capacity, so the error is logged once.
        /// </summary>
        bool capacityLogged;
        /// <summary>
        /// Set by SetHidden; while it is true, BeforeCamera draws nothing.
        /// </summary>
        bool hidden;
        /// <summary>
        /// The next slot WalkLights will visit; it runs from 0 to high - 1 and wraps.
        /// </summary>
        int cursor;
    }
}
