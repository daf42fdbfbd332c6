/*
 * Runs the sea scene around the current site. Attach reads the zone, ship and model data on the
 * main thread and hands only strings and bytes to a background task for parsing. Each Update polls
 * that task through Ready, which builds meshes, materials, the spray mesh and the audio source on
 * the main thread exactly once. After that, every frame clears the shared OceanSpray buffer, lets
 * DrawWhales and DrawShips draw bodies and add spray puffs to it, and then DrawSpray uploads that
 * buffer into one dynamic mesh. OceanModels turns a binary model file into one mesh array per
 * kind, indexed by level of detail.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>
    /// Only one instance is live at a time: Attach destroys the previous Current before creating
    /// another, and OnDestroy clears Current only while it still points at this instance.
    /// </summary>
    public sealed class OceanLife : MonoBehaviour
    {
        /// <summary>
        /// Resources paths are given without file extensions, as Resources.Load expects.
        /// </summary>
        public const string ZonesPath = "OceanLife/ocean-zones";
        public const string BoatsPath = "OceanLife/ocean-boats";

        /// <summary>
        /// Camera distance below which a whale uses mesh level 0; farther whales use level 1 when
        /// the model has one.
        /// </summary>
        public const float WhaleNear = 450f;
        /// <summary>
        /// Ships farther than this from the camera are skipped entirely, including their wake and
        /// towed barge.
        /// </summary>
        public const float ShipReach = 42000f;
        const float SoundSpeed = 343f;
        /// <summary>
        /// Splash volume keeps its full factor up to this distance and then falls as SoundFull /
        /// distance; at SoundReach the factor is 1500 / 12000 = 0.125.
        /// </summary>
        const float SoundFull = 1500f;
        const float SoundReach = 12000f;
        /// <summary>
        /// Events stay in the list this long past their end, so a breach's splash can still be
        /// heard after the body has gone.
        /// </summary>
        const double SoundTrailMs = 36485.42404174805;
        /// <summary>
        /// Upper bound on wake points per ship, and the size of the trail buffer shared by all
        /// ships.
        /// </summary>
        const int WakePatches = 24;

        public static OceanLife Current { get; private set; }
        /// <summary>
        /// When set, ForcedEvents, ForcedTracks and Clock replace the zone-generated events, the
        /// sampled day's tracks and the server time.
        /// </summary>
        public static List<Humpbacks.Event> ForcedEvents;
        public static List<ShipTracks.Track> ForcedTracks;
        public static Func<double> Clock;
        /// <summary>
        /// When true, DrawShips writes one line per drawn ship into ShipLog, which is cleared every
        /// frame.
        /// </summary>
        public static bool LogShips;
        public readonly List<string> ShipLog = new List<string>();

        public int WhalesDrawn { get; private set; }
        public int ShipsDrawn { get; private set; }
        public int Puffs { get { return spray.Count; } }
        /// <summary>
        /// SoundsDue counts every splash whose moment arrived, even when sound is off or the clip
        /// is missing; SoundsPlayed counts only the splashes actually played.
        /// </summary>
        public int SoundsDue { get; private set; }
        public int SoundsPlayed { get; private set; }
        /// <summary>
        /// Becomes true only after Ready has consumed the loading task and built the meshes.
        /// </summary>
        public bool IsReady { get { return models != null; } }

        SiteBootstrap bootstrap;
        string siteId;
        Func<bool> soundOn;

        readonly OceanSpray spray = new OceanSpray();
        readonly List<Humpbacks.Event> events = new List<Humpbacks.Event>();
        /// <summary>
        /// Reused for each ship in turn; only the first count entries written for the current ship
        /// are valid.
        /// </summary>
        readonly Vector3[] trail = new Vector3[WakePatches];

        Humpbacks.Zone zone;
        ShipTracks ships;
        Dictionary<string, Mesh[]> models;
        /// <summary>
        /// Holds the background parse until Ready consumes it; it is set to null once it has been
        /// read or has faulted.
        /// </summary>
        Task<(Humpbacks.Zone zone, ShipTracks ships, Dictionary<string, OceanModels.Level[]> models)> loading;
        Material bodyMaterial;
        Material sprayMaterial;
        Mesh sprayMesh;
        Vector3[] sprayVertices;
        Vector4[] sprayUv0;
        Vector4[] sprayUv1;
        MaterialPropertyBlock block;
        AudioSource voice;
        AudioClip[] splashes;
        /// <summary>
        /// Splashes that fired and whose 1.5 s window has not yet ended, each with the time after
        /// which it can be forgotten.
        /// </summary>
        readonly List<(double start, uint seed, double until)> soundsHeard = new List<(double start, uint seed, double until)>();

        static readonly int NightId = Shader.PropertyToID("_OceanNight");
        static readonly int FadeId = Shader.PropertyToID("_OceanFade");
        static readonly int WetId = Shader.PropertyToID("_OceanWet");
        static readonly Vector2[] Corners = { new Vector2(-1, -1), new Vector2(-1, 1), new Vector2(1, 1), new Vector2(1, -1) };
        Humpbacks.Mode mode;

        /// <summary>False when the program was launched with "-oceanLife off".</summary>
        public static bool Enabled { get { return LaunchArguments.Value("-oceanLife") != "off"; } }

        /// <summary>
        /// Returns null, having still destroyed any earlier instance, when the feature is off,
        /// FarLand is inactive, the site has no centre, or either JSON asset is missing. Destroy
        /// takes effect at the end of the frame, so Current is cleared at once instead of waiting
        /// for OnDestroy.
        /// </summary>
        public static OceanLife Attach(SiteBootstrap bootstrap, Func<bool> soundOn)
        {
            if (Current != null) Destroy(Current.gameObject);
            Current = null;
            var site = bootstrap.Site;
            if (!Enabled || !FarLand.Active || site?.center == null) return null;
            var zonesAsset = Resources.Load<TextAsset>(ZonesPath);
            var boatsAsset = Resources.Load<TextAsset>(BoatsPath);
            if (zonesAsset == null || boatsAsset == null)
            {
                Debug.LogWarning("Ocean life: Resources/OceanLife/ocean-zones.json or ocean-boats.json is missing from the build.");
                return null;
            }
            // The text is copied out before the assets are unloaded, because only these strings
            // reach the worker task.
            string zonesText = zonesAsset.text, boatsText = boatsAsset.text;
            var center = site.center; var siteId = site.siteId ?? "";
            byte[] modelBytes = OceanModels.LoadBytes();
            Resources.UnloadAsset(zonesAsset); Resources.UnloadAsset(boatsAsset);

            var child = new GameObject("Ocean life");
            var life = child.AddComponent<OceanLife>();
            child.transform.SetParent(bootstrap.transform, false);
            life.bootstrap = bootstrap; life.siteId = siteId; life.soundOn = soundOn; life.mode = Humpbacks.Launch;
            // A throw in any of the three parsers faults the task; Ready reports it and disables
            // the component. A missing models file gives a null models result, which Ready also
            // treats as fatal.
            life.loading = Task.Run(() => (ParseZone(zonesText, siteId), ShipTracks.Parse(boatsText, center, 30000f), modelBytes != null ? OceanModels.Parse(modelBytes) : null));
            Current = life;
            return life;
        }

        /// <summary>
        /// Reads sites[siteId] and returns null when that site is absent. For example,
        /// {"sites":{"a":{"rate":0.2,"spots":[[10,20]]}}} with "a" gives rate 0.2 and one spot (10,
        /// 20).
        /// </summary>
        public static Humpbacks.Zone ParseZone(string json, string siteId)
        {
            var report = JObject.Parse(json)["sites"]?[siteId] as JObject;
            if (report == null) return null;
            var spots = new List<Vector2>();
            foreach (JToken spot in (JArray)report["spots"]) spots.Add(new Vector2((float)spot[0], (float)spot[1]));
            return new Humpbacks.Zone { siteId = siteId, rate = (float)report["rate"], spots = spots.ToArray() };
        }

        /// <summary>
        /// Update polls this every frame. After success it returns true immediately. It returns
        /// false while the task runs, and on failure it sets enabled to false so that Update stops
        /// being called.
        /// </summary>
        bool Ready()
        {
            if (models != null) return true;
            if (loading == null || !loading.IsCompleted) return false;
            if (loading.IsFaulted)
            {
                Debug.LogWarning("Ocean life: " + loading.Exception?.GetBaseException().Message);
                loading = null; enabled = false; return false;
            }
            var result = loading.Result; loading = null;
            zone = result.zone; ships = result.ships; var parsed = result.models;
            // Meshes are created here and not in the task, because Unity objects have to be made
            // on the main thread.
            models = parsed != null ? OceanModels.Build(parsed) : null;
            bodyMaterial = Resources.Load<Material>("OceanLife/OceanLife");
            sprayMaterial = Resources.Load<Material>("OceanLife/OceanSpray");
            if (models == null || bodyMaterial == null || sprayMaterial == null)
            {
                Debug.LogWarning("Ocean life: its models or materials are missing from the build; nothing at sea is drawn.");
                enabled = false; return false;
            }
            block = new MaterialPropertyBlock();
            BuildSprayMesh();
            // Clips whale-splash-1 to 3; a missing clip stays null and Sound skips it.
            splashes = new AudioClip[3];
            for (int i = 0; i < splashes.Length; i++)
                splashes[i] = Resources.Load<AudioClip>("Ambience/whale-splash-" + (i + 1));
            voice = gameObject.AddComponent<AudioSource>();
            // A spatialBlend of 0 makes the sound fully 2D, so distance reaches the listener only
            // through the volume set in Sound.
            voice.playOnAwake = false; voice.spatialBlend = 0; voice.loop = false;
            int tracks = 0; foreach (var day in ships.days) tracks += day.tracks.Length;
            Debug.Log("Ocean life: " + bootstrap.Site?.siteId + ": " + (zone != null ? $"{zone.spots.Length} whale places, rate {zone.rate}" : "no whale places")
                + ", " + $"{ships.days.Length} sample days with {tracks} ship tracks in reach, whales {mode}.");
            return true;
        }

        /// <summary>
        /// Creates 512 quads with four vertices and two triangles each; quad 1, for example, uses
        /// vertices 4 to 7 with triangles (4,5,6) and (4,6,7). The 2048 vertices fit UInt16
        /// indices. DrawSpray loops over the same 512 slots.
        /// </summary>
        void BuildSprayMesh()
        {
            const int capacity = 512;
            sprayVertices = new Vector3[capacity * 4];
            sprayUv0 = new Vector4[capacity * 4];
            sprayUv1 = new Vector4[capacity * 4];
            var triangles = new int[capacity * 6];
            for (int i = 0; i < capacity; i++)
            {
                triangles[i * 6] = i * 4; triangles[i * 6 + 1] = i * 4 + 1; triangles[i * 6 + 2] = i * 4 + 2;
                triangles[i * 6 + 3] = i * 4; triangles[i * 6 + 4] = i * 4 + 2; triangles[i * 6 + 5] = i * 4 + 3;
            }
            sprayMesh = new Mesh { name = "ocean-spray", indexFormat = UnityEngine.Rendering.IndexFormat.UInt16 };
            sprayMesh.MarkDynamic();
            sprayMesh.SetVertices(sprayVertices); sprayMesh.SetUVs(0, sprayUv0); sprayMesh.SetUVs(1, sprayUv1); sprayMesh.SetTriangles(triangles, 0, false);
        }

        /// <summary>
        /// The order matters: spray is cleared before whales and ships add to it, and it is drawn
        /// last. Frames are skipped when there is no main camera or the bootstrap has switched to
        /// another site.
        /// </summary>
        void Update()
        {
            if (!Ready()) return;
            var camera = Camera.main;
            if (camera == null || bootstrap.Site?.siteId != siteId || !FarLand.Active) return;
            double now = Clock != null ? Clock() : bootstrap.ServerNow;
            float seaY = bootstrap.Site.seaY;
            Vector3 eye = camera.transform.position;
            Shader.SetGlobalFloat(NightId, bootstrap.Lighting != null ? SiteLighting.NightWeight(bootstrap.Lighting.hour) : 0f);
            spray.Clear();
            DrawWhales(now, seaY, eye);
            DrawShips(now, seaY, eye);
            DrawSpray(eye);
        }

        /// <summary>
        /// Gets this frame's events either by filtering ForcedEvents or from Humpbacks.At. Each
        /// event contributes spray, possibly a splash sound and, when Pose reports a visible body,
        /// a whale mesh.
        /// </summary>
        void DrawWhales(double now, float seaY, Vector3 eye)
        {
            WhalesDrawn = 0;
            if (ForcedEvents != null)
            {
                events.Clear();
                foreach (var e in ForcedEvents)
                    if (now >= e.startMs && now < e.EndMs + SoundTrailMs) events.Add(e);
            }
            else Humpbacks.At(zone, now, mode, events, SoundTrailMs);
            if (!models.TryGetValue("humpback", out var full)) return;
            foreach (var e in events)
            {
                var evt = e;
                // Seconds since the event started; Pose and the spray are driven by this value.
                float age = (float)((now - evt.startMs) / 1000.0);
                var root = SiteFrame.ToUnity(evt.at.x, seaY, evt.at.y);
                if (now >= evt.EndMs)
                {
                    // Once the event is over, only a breach's splash may still be on its way.
                    if (evt.kind == Humpbacks.Kind.Breach) Sound(in evt, now, Vector3.Distance(eye, root));
                    continue;
                }
                // Spray is still added when Pose reports no body, for example while only the water
                // surface shows the whale.
                bool body = Humpbacks.Pose(in evt, age, out var offset, out var pitch);
                var grounded = root + offset;
                spray.AddEvent(in evt, age, root, grounded, pitch * Vector3.forward);
                if (evt.kind == Humpbacks.Kind.Breach) Sound(in evt, now, Vector3.Distance(eye, root));
                if (!body) continue;
                // For example, a whale 600 away with a two-level model draws level 1, while a
                // single-level model always draws level 0.
                var mesh = full[Vector3.Distance(eye, grounded) < WhaleNear || full.Length == 1 ? 0 : 1];
                block.SetFloat(FadeId, 1); block.SetFloat(WetId, 0.75f);
                Graphics.DrawMesh(mesh, Matrix4x4.TRS(grounded, pitch, Vector3.one), bodyMaterial, 0, null, 0, block,
                    UnityEngine.Rendering.ShadowCastingMode.Off, false);
                WhalesDrawn++;
            }
        }

        /// <summary>Plays the splash once, when the sound of the breach has had time to travel the distance.</summary>
        void Sound(in Humpbacks.Event e, double now, float distance)
        {
            if (distance > SoundReach) return;
            // The splash is due at BreachImpact seconds plus travel time. At 3430 away the sound
            // takes 10 s, so it is due at start + (BreachImpact + 10) × 1000 ms and may fire
            // anywhere in the 1500 ms after that.
            double heard = e.startMs + (Humpbacks.BreachImpact + distance / SoundSpeed) * 1000.0;
            if (now < heard || now > heard + 1500.0) return;
            // Every splash still inside its window is remembered, so the dedupe covers repeated
            // calls for the same event across frames, even when windows overlap.
            soundsHeard.RemoveAll(s => s.until < now);
            foreach (var s in soundsHeard) if (s.start == e.startMs && s.seed == e.seed) return;
            soundsHeard.Add((e.startMs, e.seed, heard + 1500.0));
            SoundsDue++;
            if (soundOn == null || !soundOn() || splashes == null) return;
            // The seed picks one of the three clips, and a multiple of the seed varies the pitch
            // upward from 0.92.
            var clip = splashes[e.seed % (uint)splashes.Length];
            if (clip == null) return;
            voice.volume = Mathf.Clamp(SoundFull / Mathf.Max(distance, SoundFull), 0.08f, 1f) * 0.55f * Live.Ambience.Master * Live.Ambience.RestGain;
            voice.pitch = 0.92f + 0.12f * (float)Humpbacks.Unit(e.seed * 7919u);
            voice.PlayOneShot(clip); SoundsPlayed++;
        }

        /// <summary>
        /// Tracks come from ForcedTracks or from the sample day for now. Each visible ship within
        /// reach is drawn with its bob, wake points and optional barge.
        /// </summary>
        void DrawShips(double now, float seaY, Vector3 eye)
        {
            ShipsDrawn = 0; ShipLog.Clear();
            IReadOnlyList<ShipTracks.Track> at = ForcedTracks;
            if (at == null) at = ships.DayAt(now)?.tracks;
            if (at == null) return;
            float second = ShipTracks.SecondOfDay(now);
            // Current time in seconds; this is the time input to Bob's oscillation.
            double day = now / 1000;
            foreach (var track in at)
            {
                if (!ShipTracks.At(track, second, out var position, out var heading, out var speed, out var visible)) continue;
                var root = SiteFrame.ToUnity(position.x, seaY, position.y);
                float distance = Vector3.Distance(eye, root);
                if (distance > ShipReach) continue;
                // Falls back to the "workboat" model when the track's kind has none; the track is
                // skipped only when both are missing.
                if (!models.TryGetValue(track.kind, out var full) && !models.TryGetValue("workboat", out full)) continue;
                var mesh = full[0];
                var size = mesh.bounds.size;
                // Stretches the mesh bounds to the track's beam and length. A mesh 10 wide and 40
                // long with beam 20 and length 120 gives x 2 and z 3, and y = √6 ≈ 2.45 is clamped
                // to 1.6.
                var scale = new Vector3(track.beam / Mathf.Max(size.x, 0.1f), 1, track.length / Mathf.Max(size.z, 0.1f));
                scale.y = Mathf.Clamp(Mathf.Sqrt(scale.x * scale.z), 0.6f, 1.6f);
                var rotation = Bob(track.seed, day, track.length, heading);
                block.SetFloat(FadeId, visible); block.SetFloat(WetId, 0.3f);
                Graphics.DrawMesh(mesh, Matrix4x4.TRS(root, rotation, scale), bodyMaterial, 0, null, 0, block, UnityEngine.Rendering.ShadowCastingMode.Off, false);
                ShipsDrawn++;
                if (LogShips) ShipLog.Add($"{track.kind} {track.length:0} m at {distance / 1000f:0.0} km, {ShipTracks.Knots(speed):0.0} kn");
                var aim = Quaternion.Euler(0, heading * Mathf.Rad2Deg, 0) * Vector3.forward;
                int count = 0;
                // Wake points lie length × (0.5 + 0.3 i) behind the ship; for length 100 that is
                // 80, 110, … up to 770. Sampling stops at the first point Behind cannot give, and
                // count keeps the number filled.
                for (int i = 1; i <= WakePatches; i++)
                {
                    if (!ShipTracks.Behind(track, second, track.length * (0.5f + 0.3f * i), out var behind, out var _)) break;
                    trail[i - 1] = SiteFrame.ToUnity(behind.x, seaY, behind.y); count = i;
                }
                // The wake runs from a bow point to a stern point, each 0.45 × length from the
                // root along the heading, and only while the ship is more than half faded in.
                if (visible > 0.5f) spray.AddWake(track.seed, speed, track.beam, root + aim * (track.length * 0.45f), root - aim * (track.length * 0.45f), trail, count);
                if (track.tow > 0 && models.TryGetValue("barge", out var barge)
                    && ShipTracks.Behind(track, second, track.tow, out var towed, out var towedHeading))
                {
                    var at2 = SiteFrame.ToUnity(towed.x, seaY, towed.y);
                    block.SetFloat(FadeId, visible);
                    // XORing the seed gives the barge its own bob phase, and 110 sets its bob as
                    // for a hull of that length. WetId keeps the ship's 0.3.
                    Graphics.DrawMesh(barge[0], Matrix4x4.TRS(at2, Bob(track.seed ^ 0xBA4E, day, 110, towedHeading), Vector3.one),
                        bodyMaterial, 0, null, 0, block, UnityEngine.Rendering.ShadowCastingMode.Off, false);
                    ShipsDrawn++;
                }
            }
        }

        /// <summary>
        /// Smaller hulls bob more and faster: area = √(12 / max(length, 6)). Length 12 gives roll
        /// amplitude 3.2° at 0.9 rad/s, and length 48 gives 1.6° at 0.45 rad/s. Wrapping the angle
        /// at 2π keeps float precision at large times.
        /// </summary>
        static Quaternion Bob(uint seed, double time, float length, float heading)
        {
            float Angle(double rate) => (float)(time * rate % (2 * Math.PI));
            float area = Mathf.Sqrt(12 / Mathf.Max(length, 6));
            float phase = (float)Humpbacks.Unit(seed) * 6.283f;
            float roll = 3.2f * area * Mathf.Sin(Angle(0.9 * area) + phase);
            float pitch = 1.6f * area * Mathf.Sin(Angle(1.3 * area) + phase * 1.7f);
            // Pitch and roll are applied in the hull's own frame, then turned by the heading yaw.
            return Quaternion.Euler(0, heading * Mathf.Rad2Deg, 0) * Quaternion.Euler(pitch, 0, roll);
        }

        /// <summary>Rebuilds every patch's corners each frame; unused patches collapse to the origin and the
        /// bounds cover only the live ones.</summary>
        void DrawSpray(Vector3 eye)
        {
            int live = spray.Count;
            if (live == 0) return;
            var low = Vector3.positiveInfinity; var high = Vector3.negativeInfinity;
            // All four vertices sit at the centre, and the corner sign and size travel in uv0, so
            // the quad only gains area if the material's shader spreads it. That is why the bounds
            // are widened by shape.x and then padded by 2.
            for (int i = 0; i < 512; i++)
            {
                bool used = i < live;
                var centre = used ? spray.centres[i] : Vector3.zero;
                var shape = used ? spray.shape[i] : Vector4.zero;
                for (int c = 0; c < 4; c++)
                {
                    int v = i * 4 + c;
                    sprayVertices[v] = centre;
                    sprayUv0[v] = new Vector4(Corners[c].x, Corners[c].y, shape.x, shape.w);
                    sprayUv1[v] = new Vector4(shape.y, shape.z, 0, 0);
                }
                if (used)
                {
                    low = Vector3.Min(low, centre - Vector3.one * shape.x);
                    high = Vector3.Max(high, centre + Vector3.one * shape.x);
                }
            }
            sprayMesh.SetVertices(sprayVertices); sprayMesh.SetUVs(0, sprayUv0); sprayMesh.SetUVs(1, sprayUv1);
            sprayMesh.bounds = new Bounds((low + high) * 0.5f, high - low + Vector3.one * 2f);
            Graphics.DrawMesh(sprayMesh, Matrix4x4.identity, sprayMaterial, 0, null, 0, null,
                UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }

        /// <summary>
        /// Destroys only the meshes this component created; materials and clips loaded from
        /// Resources are left alone.
        /// </summary>
        void OnDestroy()
        {
            if (Current == this) Current = null;
            if (sprayMesh != null) Destroy(sprayMesh);
            if (models != null) foreach (var levels in models.Values) foreach (var mesh in levels) Destroy(mesh);
        }
    }

    /// <summary>Reads the ocean models file and builds a mesh for each kind and level of detail.</summary>
    public static class OceanModels
    {
        public const string Path = "OceanLife/ocean-models";

        public static Dictionary<string, Mesh[]> Read(byte[] data, bool readable = false)
            => Build(Parse(data), readable);

        /// <summary>
        /// Passing readable = false frees the CPU copy after upload, so those meshes cannot be read
        /// back from scripts.
        /// </summary>
        public static Dictionary<string, Mesh[]> Build(Dictionary<string, Level[]> parsed, bool readable = false)
        {
            var kinds = new Dictionary<string, Mesh[]>(StringComparer.Ordinal);
            foreach (var (name, levels) in parsed)
            {
                var meshes = new Mesh[levels.Length];
                for (int i = 0; i < levels.Length; i++)
                {
                    var level = levels[i];
                    var mesh = new Mesh { name = level.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt16 };
                    mesh.SetVertices(level.positions);
                    mesh.SetNormals(level.normals);
                    mesh.SetColors(level.colors);
                    mesh.SetTriangles(level.indices, 0);
                    mesh.RecalculateBounds();
                    mesh.UploadMeshData(!readable);
                    meshes[i] = mesh;
                }
                kinds[name] = meshes;
            }
            return kinds;
        }

        /// <summary>
        /// Layout, little-endian: "TFOL", uint32 version 1, uint32 kind count. Each kind has a
        /// byte-length ASCII name and a byte level count. Each level has uint32 vertex and index
        /// counts, then per vertex three floats, four signed normal bytes with the last ignored,
        /// and RGBA bytes, then uint16 indices. Truncated data throws when reading, and a repeated
        /// name overwrites the earlier kind.
        /// </summary>
        public static Dictionary<string, Level[]> Parse(byte[] data)
        {
            var kinds = new Dictionary<string, Level[]>(StringComparer.Ordinal);
            using var binary = new System.IO.BinaryReader(new System.IO.MemoryStream(data));
            if (Encoding.ASCII.GetString(binary.ReadBytes(4)) != "TFOL")
                throw new System.IO.InvalidDataException("ocean-models.bytes: not an ocean model file (no TFOL).");
            uint version = binary.ReadUInt32();
            if (version != 1) throw new System.IO.InvalidDataException($"ocean-models.bytes: version {version}, expected 1.");
            uint count = binary.ReadUInt32();
            for (int m = 0; m < count; m++)
            {
                var name = Encoding.ASCII.GetString(binary.ReadBytes(binary.ReadByte()));
                var levels = new Level[binary.ReadByte()];
                for (int l = 0; l < levels.Length; l++)
                {
                    int vertexCount = (int)binary.ReadUInt32(), indexCount = (int)binary.ReadUInt32();
                    var positions = new Vector3[vertexCount];
                    var normals = new Vector3[vertexCount];
                    var colors = new Color32[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                    {
                        positions[i] = new Vector3(binary.ReadSingle(), binary.ReadSingle(), binary.ReadSingle());
                        var n = new Vector3(binary.ReadSByte(), binary.ReadSByte(), binary.ReadSByte()) / 127f; binary.ReadSByte();
                        // A zero-length packed normal becomes straight up.
                        normals[i] = n.sqrMagnitude > 1e-6f ? n.normalized : Vector3.up;
                        colors[i] = new Color32(binary.ReadByte(), binary.ReadByte(), binary.ReadByte(), binary.ReadByte());
                    }
                    var indices = new int[indexCount];
                    for (int i = 0; i < indexCount; i++) indices[i] = binary.ReadUInt16();
                    levels[l] = new Level
                    {
                        name = $"ocean-{name}-{l}", positions = positions, normals = normals,
                        colors = colors, indices = indices,
                    };
                }
                kinds[name] = levels;
            }
            return kinds;
        }

        /// <summary>
        /// Returns null with a warning when the asset is absent; the asset is unloaded after its
        /// bytes are read.
        /// </summary>
        public static byte[] LoadBytes()
        {
            var asset = Resources.Load<TextAsset>(Path);
            if (asset == null) { UnityEngine.Debug.LogWarning("Ocean life: Resources/OceanLife/ocean-models.bytes is missing from the build."); return null; }
            try { return asset.bytes; }
            finally { Resources.UnloadAsset(asset); }
        }

        /// <summary>
        /// Plain data filled by Parse, which can run off the main thread, and turned into meshes by
        /// Build.
        /// </summary>
        public sealed class Level
        {
            public string name;
            public Vector3[] positions;
            public Vector3[] normals;
            public Color32[] colors;
            public int[] indices;
        }
    }
}
