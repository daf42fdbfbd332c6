/*
 * Holds baked tree rigs as arrays of small integers and moves them to and from a compact binary
 * file. FallRigFile writes a magic tag, a format number, species and generator text, then each rig
 * as a length-prefixed block of variable-length integers. Read checks every length, rejects
 * leftover bytes and stamps each rig with a hash of its own block. Body links are stored as
 * distances back and forward, with zero meaning none. FallRigs loads a species' file from
 * Resources once and caches the result, caching a missing file as null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>
    /// A tree's bodies for the fall simulation, as read from a baked rig file.
    /// </summary>
    public sealed class FallRig
    {
        public const int LengthBits = 16;
        public const int VolumeBits = 24;
        public const int ShareBits = 16;

        public string species;
        public int variant;
        public int stage;
        public int height;
        public int trunkRadius;
        public int baseStems;

        public int[] ends;          // body * 6: start x, y, z, then end x, y, z
        public int[] radius;
        public byte[] kind;
        public byte[] level;
        public ushort[] phase;
        public int[] previous;      // -1 when there is none
        public int[] next;          // -1 when there is none
        public int[] jointRadius, jointStrength;
        public int[] twigVolume, twigArea;
        public int[] mainStem;
        public int[] snapBodies;

        public ushort[] riderPhase;
        public int[] riderHost;
        public ulong contentHash;   // set when read

        /// <summary>
        /// Body count follows radius; Allocate gives every per-body array the matching length.
        /// </summary>
        public int BodyCount => radius.Length;
        public string Key => $"{species} v{variant} s{stage}";

        /// <summary>
        /// Stored ints become raw values shifted up 16 bits, or 8 for Volume; Length(3) is raw
        /// 196608.
        /// </summary>
        public static F Length(int value) => F.FromRaw((long)value << LengthBits);
        public static F Volume(int value) => F.FromRaw((long)value << 8);
        public static F Share(int value) => F.FromRaw((long)value << ShareBits);

        public FV3 Start(int body)
        {
            // Six ints per body: the start point, then the end point.
            return new FV3(Length(ends[body * 6]), Length(ends[body * 6 + 1]), Length(ends[body * 6 + 2]));
        }

        public FV3 End(int body)
        {
            return new FV3(Length(ends[body * 6 + 3]), Length(ends[body * 6 + 4]), Length(ends[body * 6 + 5]));
        }

        /// <summary>
        /// Sizes only the per-body arrays; mainStem, snapBodies and the rider arrays are set
        /// separately by the reader.
        /// </summary>
        public void Allocate(int bodies)
        {
            ends = new int[bodies * 6];
            radius = new int[bodies];
            kind = new byte[bodies];
            level = new byte[bodies];
            phase = new ushort[bodies];
            previous = new int[bodies];
            next = new int[bodies];
            jointRadius = new int[bodies];
            jointStrength = new int[bodies];
            twigVolume = new int[bodies];
            twigArea = new int[bodies];
        }
    }

    public static class FallRigFile
    {
        /// <summary>
        /// Read refuses any other format number.
        /// </summary>
        public const int Format = 1;
        private static readonly byte[] Magic = { (byte)'F', (byte)'R', (byte)'I', (byte)'G' };

        public sealed class Contents
        {
            public int format;
            public string species;
            public string generator;
            public List<FallRig> rigs = new List<FallRig>();
        }

        private sealed class Writer
        {
            private readonly List<byte> bytes = new List<byte>();

            public void Byte(byte b) { bytes.Add(b); }
            public void Bytes(byte[] b) { bytes.AddRange(b); }
            public byte[] ToArray() { return bytes.ToArray(); }

            public void U(int value)
            {
                // Negative values are refused here, which keeps every unsigned value the reader
                // gets within int range.
                if (value < 0) throw new System.ArgumentOutOfRangeException(nameof(value), value,
                    "An unsigned rig value is negative.");
                UInt((uint)value);
            }

            public void S(int value)
            {
                // Zigzag moves the sign to the low bit so small magnitudes stay short: 0→0, −1→1,
                // 1→2, −2→3.
                UInt(unchecked((uint)((value << 1) ^ (value >> 31))));
            }

            private void UInt(uint v)
            {
                // Seven bits per byte, low bits first, with the high bit set on every byte but the
                // last; 300 becomes 0xAC 0x02.
                while (v >= 128)
                {
                    bytes.Add((byte)(v | 128));
                    v >>= 7;
                }
                bytes.Add((byte)v);
            }

            public void Ints(int[] values)
            {
                U(values.Length);
                foreach (int v in values) U(v);
            }

            public void Text(string text)
            {
                // Null is written as empty, and the length counts UTF-8 bytes, not characters.
                byte[] b = System.Text.Encoding.UTF8.GetBytes(text ?? "");
                U(b.Length);
                Bytes(b);
            }
        }

        private sealed class Reader
        {
            private readonly byte[] data;
            public int position;

            public Reader(byte[] data) { this.data = data; }

            public byte Byte()
            {
                if (position >= data.Length) throw new System.FormatException("Fall rig file ends early.");
                return data[position++];
            }

            private uint UInt()
            {
                uint value = 0;
                // At most five bytes are read; a fifth byte that still has its continuation bit
                // set is an error.
                for (int shift = 0; shift < 35; shift += 7)
                {
                    byte b = Byte();
                    value |= (uint)(b & 127) << shift;
                    if (b < 128) return value;
                }
                throw new System.FormatException("Fall rig file holds a value longer than 5 bytes.");
            }

            public int U()
            {
                uint v = UInt();
                // Writer.U never writes such a value, so it marks a damaged file.
                if (v > int.MaxValue) throw new System.FormatException("Fall rig file holds an unsigned value above 2^31.");
                return unchecked((int)v);
            }

            public int S()
            {
                uint v = UInt();
                // Undoes zigzag; 3 gives 1 ^ −1 = −2.
                return unchecked((int)(v >> 1)) ^ -unchecked((int)(v & 1));
            }

            public int[] Ints()
            {
                int n = U();
                int[] result = new int[n];
                for (int i = 0; i < n; i++) result[i] = U();
                return result;
            }

            public string Text()
            {
                int n = U();
                // The whole string must be present before it is decoded.
                if (position + n > data.Length) throw new System.FormatException("Fall rig file ends early.");
                string s = System.Text.Encoding.UTF8.GetString(data, position, n);
                position += n;
                return s;
            }
        }

        public static byte[] Write(string species, string generator, IReadOnlyList<FallRig> rigs)
        {
            var w = new Writer();
            foreach (byte m in Magic) w.Byte(m);
            w.U(Format);
            w.Text(species);
            w.Text(generator);
            w.U(rigs.Count);
            foreach (FallRig rig in rigs)
            {
                // Each rig is written to its own buffer first so its byte length can go before it;
                // Read uses that length to check the rig and to hash exactly its bytes.
                byte[] body = RigBytes(rig);
                w.U(body.Length);
                w.Bytes(body);
            }
            return w.ToArray();
        }

        public static byte[] RigBytes(FallRig rig)
        {
            var w = new Writer();
            // Field order must match ReadRig exactly; height and trunkRadius are signed and the
            // rest unsigned.
            w.U(rig.variant);
            w.U(rig.stage);
            w.S(rig.height);
            w.S(rig.trunkRadius);
            w.U(rig.baseStems);
            int n = rig.BodyCount;
            w.U(n);
            for (int i = 0; i < n; i++)
            {
                // Coordinates may be negative, so they use zigzag.
                for (int f = 0; f < 6; f++) w.S(rig.ends[i * 6 + f]);
                w.U(rig.radius[i]);
                w.Byte(rig.kind[i]);
                w.Byte(rig.level[i]);
                w.U(rig.phase[i]);
                // Links become distances, 0 for none, so previous must lie before i and next after
                // it, or U throws on the negative distance.
                w.U(rig.previous[i] < 0 ? 0 : i - rig.previous[i]);
                w.U(rig.next[i] < 0 ? 0 : rig.next[i] - i);
                w.U(rig.jointRadius[i]);
                w.U(rig.jointStrength[i]);
                w.U(rig.twigVolume[i]);
                w.U(rig.twigArea[i]);
            }
            w.Ints(rig.mainStem);
            w.Ints(rig.snapBodies);
            // riderHost is read at the same indices, so it must be at least as long as riderPhase.
            w.U(rig.riderPhase.Length);
            for (int i = 0; i < rig.riderPhase.Length; i++)
            {
                w.U(rig.riderPhase[i]);
                w.U(rig.riderHost[i]);
            }
            return w.ToArray();
        }

        public static Contents Read(byte[] data)
        {
            var r = new Reader(data);
            // The four tag bytes must match in order before anything else is read.
            foreach (byte m in Magic)
                if (r.Byte() != m) throw new System.FormatException("Not a fall rig file (FallRigBake writes them).");
            var contents = new Contents { format = r.U() };
            if (contents.format != Format) throw new System.FormatException(
                $"Fall rig format {contents.format}; this build reads {Format}. Rebake: " +
                "unity/tools/gb.sh Torlavex.Editor.Fallen.FallRigBake.Run -species ID.");
            contents.species = r.Text();
            contents.generator = r.Text();
            int count = r.U();
            for (int e = 0; e < count; e++)
            {
                // Each rig's stored length must equal exactly what ReadRig consumed.
                int length = r.U();
                int start = r.position;
                FallRig rig = ReadRig(r, contents.species);
                if (r.position != start + length)
                    throw new System.FormatException(
                        $"Fall rig {rig.Key}: {r.position - start} bytes read, {length} stored.");
                // The hash covers only this rig's bytes, so other rigs in the file do not change
                // it.
                rig.contentHash = Fnv(data, start, length);
                contents.rigs.Add(rig);
            }
            // Every byte must belong to the header or to a rig.
            if (r.position != data.Length) throw new System.FormatException(
                $"Fall rig file of {contents.species}: {data.Length - r.position} bytes left over.");
            return contents;
        }

        private static FallRig ReadRig(Reader r, string species)
        {
            // Species comes from the file header, shared by every rig in it.
            var rig = new FallRig
            {
                species = species,
                variant = r.U(),
                stage = r.U(),
                height = r.S(),
                trunkRadius = r.S(),
                baseStems = r.U()
            };
            int n = r.U();
            // Allocate must run before the per-body fields are filled in.
            rig.Allocate(n);
            for (int i = 0; i < n; i++)
            {
                for (int f = 0; f < 6; f++) rig.ends[i * 6 + f] = r.S();
                rig.radius[i] = r.U();
                rig.kind[i] = r.Byte();
                rig.level[i] = r.Byte();
                rig.phase[i] = (ushort)r.U();
                int before = r.U();
                // 0 means no link, anything else is a distance; body 5 with before 2 links back to
                // body 3.
                rig.previous[i] = before == 0 ? -1 : i - before;
                int after = r.U();
                rig.next[i] = after == 0 ? -1 : i + after;
                rig.jointRadius[i] = r.U();
                rig.jointStrength[i] = r.U();
                rig.twigVolume[i] = r.U();
                rig.twigArea[i] = r.U();
                // A back distance beyond i + 1, such as body 0 with before 2 giving −2, or a next
                // at or past n, is an error.
                if (rig.previous[i] < -1 || rig.next[i] >= n)
                    throw new System.FormatException($"Fall rig {rig.Key}: body {i} links outside the rig.");
            }
            rig.mainStem = r.Ints();
            rig.snapBodies = r.Ints();
            int riders = r.U();
            rig.riderPhase = new ushort[riders];
            rig.riderHost = new int[riders];
            for (int i = 0; i < riders; i++)
            {
                rig.riderPhase[i] = (ushort)r.U();
                rig.riderHost[i] = r.U();
            }
            return rig;
        }

        public static ulong Fnv(byte[] data, int start, int length)
        {
            ulong h = 0xCBF29CE484222325;
            // Xor in each byte, then multiply; an empty range returns the starting value.
            for (int i = start; i < start + length; i++)
            {
                h ^= data[i];
                h *= 0x100000001B3;
            }
            return h;
        }
    }

    /// <summary>Loads rig files from Resources, one per species, and caches them.</summary>
    public static class FallRigs
    {
        public const string ResourceFolder = "FallRigs";
        /// <summary>
        /// Ordinal keys. A null Contents is cached as well, so a missing species is not looked up
        /// again.
        /// </summary>
        private static readonly Dictionary<string, FallRigFile.Contents> bySpecies =
            new Dictionary<string, FallRigFile.Contents>(System.StringComparer.Ordinal);
        private static readonly object gate = new object();

        public static FallRigFile.Contents Load(string species)
        {
            if (string.IsNullOrEmpty(species)) return null;
            // The lock covers only dictionary access; loading and parsing run outside it, and
            // whichever caller stores last sets the cached entry.
            lock (gate)
            {
                if (bySpecies.TryGetValue(species, out FallRigFile.Contents cached)) return cached;
            }
            // The parsed Contents holds no reference to the asset, so the asset can be unloaded
            // straight away.
            var asset = Resources.Load<TextAsset>(ResourceFolder + "/" + species);
            // If Read throws on a malformed file, nothing is cached.
            FallRigFile.Contents contents = asset == null ? null : FallRigFile.Read(asset.bytes);
            if (asset != null) Resources.UnloadAsset(asset);
            lock (gate) bySpecies[species] = contents;
            return contents;
        }

        public static FallRig Get(string species, int variant, int stage)
        {
            FallRigFile.Contents c = Load(species);
            if (c == null) return null;
            // Linear search; the first rig with a matching variant and stage wins, and null means
            // none matched.
            foreach (FallRig rig in c.rigs)
                if (rig.variant == variant && rig.stage == stage) return rig;
            return null;
        }
    }
}
