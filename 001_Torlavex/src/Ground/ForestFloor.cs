/*
 * Drives forest-floor litter shading and caches each site's computed ground. ForestFloor turns
 * launch arguments into one global shader vector and, when disabled, binds a black field and a
 * zero area. It also packs each species' leaf colour, accent colour, accent share and piece size
 * into two 32-bit words for the trunk grid. GroundBake either computes a site's grading, wash
 * field, relief samples, triangle indices and rocks, or reads them from a binary resource whose
 * stored key must equal a SHA-256 of everything they depend on. A stored bake that cannot be read
 * or does not match is refused, and the caller computes at load.
 */
using System.Collections.Generic;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Ground
{
    public static class ForestFloor
    {
        /// <summary>
        /// Passed to both RestorationField calls, so the field built at load and the one prepared
        /// ahead use the same cell size.
        /// </summary>
        public const float Texel = 2f;
        /// <summary>
        /// Sent to shaders as the z component of the look vector in Apply.
        /// </summary>
        public const float GreenYield = 0.9f;
        private const string FieldName = "_ForestFloorField";
        private const string AreaName = "_ForestFloorArea";
        private static readonly int LookId = Shader.PropertyToID("_ForestFloorLook");
        /// <summary>
        /// Read once when the type initialises. Only "-forestFloor on" (any case) also starts
        /// strength at 1, so "-windowForestFloor" alone enables the binding but starts at strength
        /// 0.
        /// </summary>
        public static readonly bool Enabled = LaunchArguments.Value("-forestFloor")?.ToLowerInvariant() == "on"
                                              || LaunchArguments.Has("-windowForestFloor");
        private static float strength = LaunchArguments.Value("-forestFloor")?.ToLowerInvariant() == "on" ? 1f : 0f;

        // A species' litter: the leaf colour, the accent colour, the share of cells taking the accent
        // and the piece size in centimetres.
        public readonly struct Litter
        {
            public readonly Color32 leaf;
            public readonly Color32 accent;
            public readonly float accentShare;
            public readonly float pieceCm;
            public Litter(Color32 leaf, Color32 accent, float accentShare, float pieceCm)
            {
                this.leaf = leaf; this.accent = accent; this.accentShare = accentShare; this.pieceCm = pieceCm;
            }
            /// <summary>
            /// Packs RGB into the low three bytes and a byte-scaled value into the top byte. For
            /// Default: leaf 116,99,81 with share 0.2 gives round(51), so 0x33516374; accent
            /// 195,164,127 with 4 cm gives 0x047FA4C3. A share outside 0..1 is clamped first, and a
            /// piece size that rounds below 1 is stored as 1.
            /// </summary>
            public TrunkGrid.Litter Packed() => new()
            {
                leaf = leaf.r | (uint)leaf.g << 8 | (uint)leaf.b << 16
                       | (uint)Mathf.RoundToInt(Mathf.Clamp01(accentShare) * 255f) << 24,
                accent = accent.r | (uint)accent.g << 8 | (uint)accent.b << 16
                         | (uint)Mathf.Clamp(Mathf.RoundToInt(pieceCm), 1, 255) << 24
            };
        }
        public static readonly Litter Default = new(new Color32(116, 99, 81, 255), new Color32(195, 164, 127, 255),
                                                    0.2f, 4f);
        /// <summary>
        /// Looked up by exact, case-sensitive name through LitterOf; any other name, or null, gets
        /// Default.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, Litter> Species = new Dictionary<string, Litter>
        {
            { "kiawe", new Litter(new Color32(150, 140, 100, 255), new Color32(218, 192, 154, 255), 0.3f, 6f) },
            { "aalii", new Litter(new Color32(120, 85, 60, 255), new Color32(155, 129, 75, 255), 0.4f, 2f) },
            { "metrosideros-polymorpha", new Litter(new Color32(116, 99, 81, 255), new Color32(195, 164, 127, 255), 0.35f, 4f) },
            { "wiliwili", new Litter(new Color32(158, 142, 130, 255), new Color32(201, 186, 182, 255), 0.35f, 7f) },
            { "acacia-koa", new Litter(new Color32(150, 115, 80, 255), new Color32(140, 145, 115, 255), 0.15f, 10f) },
            { "koaia", new Litter(new Color32(150, 115, 80, 255), new Color32(140, 145, 115, 255), 0.15f, 6f) },
            { "lama", new Litter(new Color32(130, 100, 70, 255), new Color32(116, 99, 81, 255), 0.2f, 6f) }
        };

        public static float Strength
        {
            get => strength;
            // Clamps to 0..1 (1.5 becomes 1) and pushes the new value to shaders at once through
            // Apply.
            set { strength = Mathf.Clamp01(value); Apply(); }
        }
        public static bool DetailOn
        {
            // Reads the argument afresh on every get: "on" or "off" force the detail flag, and
            // anything else, including no argument, follows the mobile quality tier.
            get => LaunchArguments.Value("-forestFloorDetail")?.ToLowerInvariant() switch
            {
                "on" => true,
                "off" => false,
                _ => !QualityTier.Mobile
            };
        }
        /// <summary>
        /// Look vector: x is strength, y is 1 or 0 for detail, z is GreenYield, and w is always 0.
        /// </summary>
        public static void Apply() =>
            Shader.SetGlobalVector(LookId, new Vector4(strength, DetailOn ? 1f : 0f, GreenYield, 0f));
        /// <summary>
        /// Runs before the first scene loads, so shaders see the look vector, and when disabled a
        /// black field and zero area, before anything draws.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ApplyAtStart()
        {
            Apply();
            // Off: no field and no area are bound.
            if (!Enabled)
            {
                Shader.SetGlobalTexture(FieldName, Texture2D.blackTexture);
                Shader.SetGlobalVector(AreaName, Vector4.zero);
            }
        }

        public static RestorationField Field(SiteData site) =>
            RestorationField.Named(site, FieldName, AreaName, null, Texel);

        public static System.Threading.Tasks.Task<RestorationField> PrepareAsync(SiteData site) =>
            RestorationField.PrepareNamedAsync(site, FieldName, AreaName, Texel);

        // The litter of a species -- named, or the default.
        public static TrunkGrid.Litter LitterOf(string species) =>
            species != null && Species.TryGetValue(species, out var litter) ? litter.Packed() : Default.Packed();
    }

    /// <summary>
    /// A site's precomputed ground. Compute builds it and Write stores it. LoadOverFrames reads it
    /// back and checks its Key, and Apply and MakeCurrent install it for the build.
    /// </summary>
    public sealed class GroundBake
    {
        /// <summary>
        /// Written both into the file header and into the key, so changing it makes older files
        /// fail in Read and also changes every key.
        /// </summary>
        private const int Version = 6;

        public const string ResourceFolder = "GroundBake";
        /// <summary>
        /// Lowercase hex SHA-256 from KeyFor; LoadOverFrames accepts a stored bake only when this
        /// equals the key recomputed for the current inputs.
        /// </summary>
        public string Key;
        /// <summary>
        /// The number of xyz triples in the graded positions, and so the length of VertexRelief.
        /// </summary>
        public int FieldVertices;
        public Torlavex.World.PadGrading.Stored Grading;
        public WashField Washes;
        // The ground relief's cells, so a stored bake restores the relief it was computed under.
        public uint ReliefSeed;
        public float ReliefAmplitude;
        public float ReliefMinX, ReliefMinZ;
        /// <summary>
        /// Null when relief is disabled. Write uses its nullness as the flag for the whole relief
        /// block, including VertexRelief.
        /// </summary>
        public byte[] ReliefMask;
        public int ReliefWidth, ReliefDepth;
        public float[] VertexRelief;

        public int[] FieldIndex;
        public int[] LandIndex;
        /// <summary>
        /// Null when rocks are disabled, which Write stores as a count of -1 so that Read can tell
        /// it apart from an empty list.
        /// </summary>
        public System.Collections.Generic.List<Rock> Rocks;

        // The bake the build flows adopt (null: computed at load) and why a stored bake refused.
        public static GroundBake Current { get; private set; }
        public static string Refused { get; private set; }

        /// <summary>
        /// Keeps only the first reason in Refused but logs every one.
        /// </summary>
        public static void Refuse(string why)
        {
            if (Refused == null) Refused = why;
            Debug.LogWarning(why);
        }
        /// <summary>
        /// Clears the reason at each start-up so one stored in the static during an earlier run is
        /// not reported again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ClearRefused() => Refused = null;

        /// <summary>
        /// Serialises the current profile itself. The private overload takes the JSON ready-made,
        /// so LoadOverFrames can serialise on the main thread and hash on a worker.
        /// </summary>
        public static string KeyFor(SiteData site, Torlavex.World.GroundBuilder.Export export) =>
            KeyFor(site, export, JsonUtility.ToJson(GroundProfile.Current));

        private static string KeyFor(SiteData site, Torlavex.World.GroundBuilder.Export export, string profileJson)
        {
            // Every input the bake depends on, joined with "|". A change to the version, site
            // hash, export length or header, profile, pad definition or hard-surface definition
            // gives a different key.
            string text = Version + "|" + site.siteId + "|" + site.siteDataSha256 + "|" + export.Bytes.Length
                + "|" + export.HeaderText + "|" + profileJson
                + "|" + Torlavex.World.SitePad.DefinitionText(site.siteId)
                + "|" + GroundRelief.HardSurfaceDefinitionText(site.siteId);
            // BitConverter gives "AB-CD-..." pairs; removing the dashes and lowering gives a
            // 64-character lowercase hex key.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return System.BitConverter.ToString(
                    sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Grades the field, builds the wash field and relief, samples relief per field vertex,
        /// merges field and land triangles, and lays out rocks, in that order, because each step
        /// feeds the next.
        /// </summary>
        public static GroundBake Compute(SiteData site, Torlavex.World.GroundBuilder.Export export)
        {
            var grading = export.Grade(site, export.Read<ushort>("field.color"), null);
            var bake = new GroundBake { Key = KeyFor(site, export), FieldVertices = grading.Positions.Length / 3,
                                        Grading = grading.Store };
            var profile = GroundProfile.Current;
            // Sets the global WashField.Current as a side effect, as well as keeping the field in
            // the bake for Write.
            bake.Washes = WashField.Current = WashField.Build(grading.Positions);
            var relief = GroundRelief.Finish(
                GroundRelief.Roughness(site, grading.Positions, bake.Washes, profile, 1f), site, grading.Pads);
            // When relief is off, the relief fields keep their defaults and ReliefMask stays null,
            // so Write records no relief block.
            if (relief.Enabled)
            {
                bake.ReliefSeed = relief.Seed;
                bake.ReliefAmplitude = relief.Amplitude;
                bake.ReliefMask = relief.Mask;
                bake.ReliefWidth = relief.Width;
                bake.ReliefDepth = relief.Depth;
                bake.ReliefMinX = relief.MinX;
                bake.ReliefMinZ = relief.MinZ;
                // one sample per shared grid vertex
                var positions = grading.Positions;
                var field = new float[bake.FieldVertices];
                // Splits the vertices into chunks of 4096, rounding up: 10,000 vertices give 3
                // chunks (0–4095, 4096–8191, 8192–9999). Each chunk writes only its own indices.
                Torlavex.Workers.For(0, (field.Length + 4095) / 4096, chunk =>
                {
                    // Positions are packed xyz, so vertex i has x at i*3 and z at i*3+2.
                    for (int i = chunk * 4096, s = System.Math.Min(field.Length, i + 4096); i < s; i++)
                        field[i] = relief.CoarseOffset(positions[i * 3], positions[i * 3 + 2]);
                }, -1);
                bake.VertexRelief = field;
            }
            // One surface holds the graded field triangles and the export's land triangles;
            // ExportIndex returns an index array for each.
            var land = new Torlavex.World.TriangleSurface();
            land.AddTriangles(grading.Positions);
            land.AddLandTriangles(export.Read<float>("land.position"), export.Read<uint>("land.index"));
            (bake.FieldIndex, bake.LandIndex) = land.ExportIndex();
            if (profile.rocks.enabled)
            {
                // Gives the surface the per-vertex relief, which is null when relief is off,
                // before the rock layout queries its near and far ground.
                land.SetFieldRelief(bake.VertexRelief);
                var layout = RockLayout.ForSite(site, RockLayout.NearGround(land), site.seaY, grading.Pads,
                                        profile.rocks, RockLayout.FarGround(land));
                bake.Rocks = new RockLayout(layout).Rocks;
            }
            return bake;
        }

        /// <summary>
        /// A coroutine that calls done exactly once, with a verified bake or with null, on every
        /// path. It clears Current but never sets it, so the caller must call MakeCurrent to adopt
        /// the result.
        /// </summary>
        public static System.Collections.IEnumerator LoadOverFrames(SiteData site,
                                                                    Torlavex.World.GroundBuilder.Export export,
                                                                    System.Action<GroundBake> done)
        {
            Current = null;
            // The stored bake is reused only at a relief scale argument of exactly 1; any other
            // scale, or "-groundBake off", computes at load.
            if (LaunchArguments.Value("-groundBake") == "off" || GroundRelief.ScaleArgument != 1f)
            {
                done(null);
                yield break;
            }
            // The bake for a site is the resource "GroundBake/<siteId>", waited on through the
            // prefetcher.
            string path = ResourceFolder + "/" + site.siteId;
            while (!Torlavex.Prefetch.Finished(path)) yield return null;
            var asset = Torlavex.Prefetch.Load<TextAsset>(path);
            if (asset == null) { done(null); yield break; }
            // The bytes are kept before the asset is unloaded, and only they are used afterwards.
            byte[] bytes = asset.bytes;
            Resources.UnloadAsset(asset);
            // The profile is serialized on the main thread; the read and the key run on a worker.
            string profileJson = JsonUtility.ToJson(GroundProfile.Current);
            var reading = Workers.Run(() => (Read(bytes), KeyFor(site, export, profileJson)));
            while (!reading.IsCompleted) yield return null;
            // Task faults arrive wrapped; GetBaseException gives the inner error, for example
            // Read's "another bake version" when the file has a different Version.
            if (reading.Exception != null)
            {
                Refuse("Ground bake: cannot read the stored bake of " + site.siteId + " ("
                       + reading.Exception.GetBaseException().Message + "); computing at load.");
                done(null);
                yield break;
            }
            var (bake, key) = reading.Result;
            if (bake.Key != key)
            {
                Refuse("Ground bake: the stored bake of " + site.siteId + " does not match its export, "
                       + "ground profile or pads; computing at load.");
                done(null);
                yield break;
            }
            done(bake);
        }

        public void MakeCurrent() => Current = this;
        /// <summary>
        /// Returns the globals to their no-bake state: no current bake, no wash field, and relief
        /// restored with a zero seed and amplitude and no mask.
        /// </summary>
        public static void ResetGlobals()
        {
            Current = null;
            WashField.Current = WashField.None;
            GroundRelief.Restore(0, 0f, null, 0, 0, 0f, 0f);
        }

        /// <summary>
        /// Fixed field order, which Read must mirror exactly. Washes.Values, FieldIndex and
        /// LandIndex must be non-null because their lengths are written unconditionally.
        /// </summary>
        public byte[] Write()
        {
            using var memory = new System.IO.MemoryStream();
            using (var w = new System.IO.BinaryWriter(memory))
            {
                w.Write("TFGB");
                w.Write(Version);
                w.Write(Key);
                w.Write(FieldVertices);
                w.Write(Washes.Columns);
                w.Write(Washes.Rows);
                w.Write(Washes.MinX);
                w.Write(Washes.MinZ);
                Floats(w, Washes.Values);
                // A boolean flag ahead of each optional block (relief, grading) tells Read whether
                // the block follows.
                w.Write(ReliefMask != null);
                if (ReliefMask != null)
                {
                    w.Write(ReliefSeed);
                    w.Write(ReliefAmplitude);
                    w.Write(ReliefWidth);
                    w.Write(ReliefDepth);
                    w.Write(ReliefMinX);
                    w.Write(ReliefMinZ);
                    w.Write(ReliefMask.Length);
                    w.Write(ReliefMask);
                    Floats(w, VertexRelief);
                }
                Ints(w, FieldIndex);
                Ints(w, LandIndex);
                w.Write(Rocks != null ? Rocks.Count : -1);
                if (Rocks != null) foreach (var rock in Rocks)
                {
                    // Per rock: eleven floats, then Shape and Kind as one byte each, then Hex as
                    // an int, Tint and FarGroundY as floats, and Support as an int, in exactly
                    // Read's order.
                    w.Write(rock.X); w.Write(rock.Z); w.Write(rock.GroundY); w.Write(rock.Yaw);
                    w.Write(rock.TiltX); w.Write(rock.TiltZ);
                    w.Write(rock.HalfWidth); w.Write(rock.Height); w.Write(rock.HalfDepth);
                    w.Write(rock.Sink); w.Write(rock.Radius); w.Write(rock.Shape); w.Write((byte)rock.Kind);
                    w.Write(rock.Hex); w.Write(rock.Tint); w.Write(rock.FarGroundY); w.Write(rock.Support);
                }
                w.Write(Grading != null);
                if (Grading != null)
                {
                    Ints(w, Grading.Triangles);
                    Ints(w, Grading.Pieces);
                    Floats(w, Grading.Positions);
                    Floats(w, Grading.Weights);
                    // The sbyte normals are copied bit for bit into a byte array and written
                    // behind their count; Read reverses the copy.
                    w.Write(Grading.Normals.Length);
                    var normals = new byte[Grading.Normals.Length];
                    System.Buffer.BlockCopy(Grading.Normals, 0, normals, 0, normals.Length);
                    w.Write(normals);
                }
                w.Flush();
                return memory.ToArray();
            }
        }
        /// <summary>
        /// Mirrors Write field by field. It throws InvalidDataException when the marker string or
        /// Version differs, so a file of another version is refused rather than misread.
        /// </summary>
        public static GroundBake Read(byte[] bytes)
        {
            using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes));
            // The version is read only if the marker string matches, because || short-circuits.
            if (r.ReadString() != "TFGB" || r.ReadInt32() != Version) throw new System.IO.InvalidDataException("another bake version");
            var bake = new GroundBake { Key = r.ReadString(), FieldVertices = r.ReadInt32() };
            int columns = r.ReadInt32(), rows = r.ReadInt32();
            float minX = r.ReadSingle(), minZ = r.ReadSingle();
            bake.Washes = WashField.FromValues(Floats(r), columns, rows, minX, minZ);
            if (r.ReadBoolean())
            {
                bake.ReliefSeed = r.ReadUInt32();
                bake.ReliefAmplitude = r.ReadSingle();
                bake.ReliefWidth = r.ReadInt32();
                bake.ReliefDepth = r.ReadInt32();
                bake.ReliefMinX = r.ReadSingle();
                bake.ReliefMinZ = r.ReadSingle();
                bake.ReliefMask = r.ReadBytes(r.ReadInt32());
                bake.VertexRelief = Floats(r);
            }
            bake.FieldIndex = Ints(r);
            bake.LandIndex = Ints(r);
            int rocks = r.ReadInt32();
            // A count of -1 leaves Rocks null, while 0 gives an empty list.
            if (rocks >= 0)
            {
                bake.Rocks = new System.Collections.Generic.List<Rock>(rocks);
                for (int i = 0; i < rocks; i++)
                    bake.Rocks.Add(new Rock { X = r.ReadSingle(), Z = r.ReadSingle(),
                        GroundY = r.ReadSingle(), Yaw = r.ReadSingle(), TiltX = r.ReadSingle(), TiltZ = r.ReadSingle(),
                        HalfWidth = r.ReadSingle(), Height = r.ReadSingle(), HalfDepth = r.ReadSingle(),
                        Sink = r.ReadSingle(), Radius = r.ReadSingle(), Shape = r.ReadByte(), Kind = (RockKind)r.ReadByte(), Hex = r.ReadInt32(), Tint = r.ReadSingle(),
                        FarGroundY = r.ReadSingle(), Support = r.ReadInt32() });
            }
            if (r.ReadBoolean())
            {
                // Object initialisers assign in written order, so the four arrays are read in the
                // order Write stored them.
                bake.Grading = new Torlavex.World.PadGrading.Stored { Triangles = Ints(r), Pieces = Ints(r), Positions = Floats(r), Weights = Floats(r) };
                var normals = r.ReadBytes(r.ReadInt32());
                bake.Grading.Normals = new sbyte[normals.Length];
                System.Buffer.BlockCopy(normals, 0, bake.Grading.Normals, 0, normals.Length);
            }
            return bake;
        }

        // Restores the wash field and the relief the stored bake was computed under.
        public void Apply()
        {
            WashField.Current = Washes;
            GroundRelief.Restore(ReliefSeed, ReliefAmplitude, ReliefMask, ReliefWidth, ReliefDepth,
                                 ReliefMinX, ReliefMinZ);
        }

        /// <summary>
        /// Writes a length prefix, then the raw 4-byte memory image of each value: 3 floats become
        /// an int 3 followed by 12 bytes.
        /// </summary>
        private static void Floats(System.IO.BinaryWriter w, float[] values)
        {
            w.Write(values.Length);
            var bytes = new byte[values.Length * 4];
            System.Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            w.Write(bytes);
        }
        /// <summary>
        /// Reads the count, then count × 4 bytes, and copies them back into a float array.
        /// </summary>
        private static float[] Floats(System.IO.BinaryReader r)
        {
            var values = new float[r.ReadInt32()];
            var bytes = r.ReadBytes(values.Length * 4);
            System.Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }
        /// <summary>
        /// Same layout as the float writer: an int count, then 4 raw bytes per value.
        /// </summary>
        private static void Ints(System.IO.BinaryWriter w, int[] values)
        {
            w.Write(values.Length);
            var bytes = new byte[values.Length * 4];
            System.Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            w.Write(bytes);
        }
        private static int[] Ints(System.IO.BinaryReader r)
        {
            var values = new int[r.ReadInt32()];
            var bytes = r.ReadBytes(values.Length * 4);
            System.Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }
    }

    // The empty-scene binding: empty buffers bound as globals and an empty grid.
    public static class GroundBuffers
    {
        public readonly static string[] Names =
            { "_RockGridCells", "_RockGridCircles", "_TrunkGridCells", "_TrunkCircles", "_TrunkLitter" };
        /// <summary>
        /// Binds empty rock globals only when no rock renderer is active, leaving an active
        /// renderer's buffers in place. The trunk grid is cleared before upload, so the upload
        /// sends an empty grid.
        /// </summary>
        public static void BindEmpty()
        {
            if (RockRenderer.Active == null) GrassRocks.Empty.BindGlobals();
            TrunkGrid.Clear();
            TrunkGrid.Upload();
        }
    }
}
