// Stands in for Unity: image encoding and decoding behind ImageConversion. Not the engine; only what Torlavex calls. Writes plain PNG (RGBA, 8 bits) and baseline JPEG; reads image sizes from PNG/JPEG headers and pixels of 8-bit non-interlaced PNG.
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    internal static class ImageCodec
    {
        // Pixels of a raw array laid out bottom row first, as textures store them.
        public static Color32[] Pixels(Array array, GraphicsFormat format, int w, int h, int rowBytes)
        {
            var bytes = new byte[Buffer.ByteLength(array)];
            Buffer.BlockCopy(array, 0, bytes, 0, bytes.Length);
            var tf = GraphicsFormatUtility.GetTextureFormat(format);
            int bpp = TextureFormats.BytesPerPixel(tf);
            if (bpp == 0) throw new ArgumentException("Cannot encode pixels of format " + format);
            if (rowBytes <= 0) rowBytes = w * bpp;
            var r = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int at = y * rowBytes + x * bpp;
                    if (at + bpp > bytes.Length) continue;
                    r[y * w + x] = TextureFormats.Decode(tf, bytes, at);
                }
            return r;
        }

        public static bool Size(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                w = BE(d, 16); h = BE(d, 20);
                return w > 0 && h > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    int m = d[i + 1];
                    if (m == 0xFF) { i++; continue; }
                    if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        h = (d[i + 5] << 8) | d[i + 6];
                        w = (d[i + 7] << 8) | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        static int BE(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        static readonly uint[] crcTable = MakeCrc();
        static uint[] MakeCrc()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            head[0] = (byte)(data.Length >> 24); head[1] = (byte)(data.Length >> 16); head[2] = (byte)(data.Length >> 8); head[3] = (byte)data.Length;
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) crc = crcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (var b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            crc ^= 0xFFFFFFFFu;
            s.Write(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc }, 0, 4);
        }

        public static byte[] Png(Color32[] px, int w, int h)
        {
            var raw = new byte[(w * 4 + 1) * h];
            for (int y = 0; y < h; y++)
            {
                int row = y * (w * 4 + 1);
                raw[row] = 0;
                int src = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    var c = px[src + x];
                    int o = row + 1 + x * 4;
                    raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a;
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var deflate = new DeflateStream(z, CompressionLevel.Fastest, true)) deflate.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (var v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            z.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
            var s = new MemoryStream();
            s.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new byte[13];
            ihdr[0] = (byte)(w >> 24); ihdr[1] = (byte)(w >> 16); ihdr[2] = (byte)(w >> 8); ihdr[3] = (byte)w;
            ihdr[4] = (byte)(h >> 24); ihdr[5] = (byte)(h >> 16); ihdr[6] = (byte)(h >> 8); ihdr[7] = (byte)h;
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(s, "IHDR", ihdr);
            Chunk(s, "IDAT", z.ToArray());
            Chunk(s, "IEND", new byte[0]);
            return s.ToArray();
        }

        // Pixels of an 8-bit, non-interlaced PNG (grey, grey+alpha, RGB or RGBA), bottom row first; null otherwise.
        public static Color32[] DecodePng(byte[] d)
        {
            if (d.Length < 33 || d[0] != 0x89 || d[1] != 'P') return null;
            int w = BE(d, 16), h = BE(d, 20), depth = d[24], type = d[25], interlace = d[28];
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 4 ? 2 : type == 6 ? 4 : 0;
            // Palette PNGs (colour type 3), PNGs with 1, 2, 4 or 16 bits per sample, and
            // interlaced PNGs give null in this stub, whereas Unity's ImageConversion.LoadImage
            // decodes all of these. JPEG pixels are never decoded here; Size only reads a JPEG's
            // width and height, while Unity's LoadImage also decodes JPEG pixels.
            if (depth != 8 || channels == 0 || interlace != 0) return null;
            var idat = new MemoryStream();
            for (int i = 8; i + 8 <= d.Length;)
            {
                int len = BE(d, i);
                string t = System.Text.Encoding.ASCII.GetString(d, i + 4, 4);
                if (t == "IDAT") idat.Write(d, i + 8, len);
                if (t == "IEND") break;
                i += 12 + len;
            }
            byte[] raw;
            try
            {
                idat.Position = 2;
                using (var inflate = new DeflateStream(idat, CompressionMode.Decompress))
                using (var o = new MemoryStream()) { inflate.CopyTo(o); raw = o.ToArray(); }
            }
            catch (InvalidDataException) { return null; }
            int stride = w * channels;
            if (raw.Length < (stride + 1) * h) return null;
            var prev = new byte[stride];
            var cur = new byte[stride];
            var r = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)];
                Buffer.BlockCopy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= channels ? cur[i - channels] : 0, up = prev[i], ul = i >= channels ? prev[i - channels] : 0;
                    int add = f == 1 ? left : f == 2 ? up : f == 3 ? (left + up) / 2 : f == 4 ? Paeth(left, up, ul) : 0;
                    cur[i] = (byte)(cur[i] + add);
                }
                int dst = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int o = x * channels;
                    r[dst + x] = channels == 1 ? new Color32(cur[o], cur[o], cur[o], 255)
                        : channels == 2 ? new Color32(cur[o], cur[o], cur[o], cur[o + 1])
                        : channels == 3 ? new Color32(cur[o], cur[o + 1], cur[o + 2], 255)
                        : new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]);
                }
                var swap = prev; prev = cur; cur = swap;
            }
            return r;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        // Baseline JPEG: 8x8 DCT, YCbCr without subsampling, the standard Huffman tables.
        static readonly byte[] lumQ = { 16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62, 18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99 };
        static readonly byte[] chrQ = { 17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99 };
        static readonly byte[] zigzag = { 0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28, 35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63 };
        static readonly byte[] dcLumBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        static readonly byte[] dcLumVal = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        static readonly byte[] dcChrBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        static readonly byte[] dcChrVal = dcLumVal;
        static readonly byte[] acLumBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        static readonly byte[] acLumVal =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07, 0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08,
            0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0, 0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59,
            0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6,
            0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa
        };
        static readonly byte[] acChrBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        static readonly byte[] acChrVal =
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71, 0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91,
            0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0, 0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58,
            0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4,
            0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa
        };

        static (int code, int length)[] Codes(byte[] bits, byte[] values)
        {
            var t = new (int, int)[256];
            int code = 0, k = 0;
            for (int len = 1; len <= 16; len++)
            {
                for (int i = 0; i < bits[len - 1]; i++) t[values[k++]] = (code++, len);
                code <<= 1;
            }
            return t;
        }

        sealed class BitWriter
        {
            readonly MemoryStream s;
            int acc, n;
            public BitWriter(MemoryStream s) { this.s = s; }
            public void Put(int code, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    acc = (acc << 1) | ((code >> i) & 1);
                    if (++n == 8) { s.WriteByte((byte)acc); if (acc == 0xFF) s.WriteByte(0); acc = 0; n = 0; }
                }
            }
            public void Flush() { while (n != 0) Put(1, 1); }
        }

        public static byte[] Jpeg(Color32[] px, int w, int h, int quality)
        {
            quality = Math.Max(1, Math.Min(100, quality));
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            var qy = new int[64];
            var qc = new int[64];
            for (int i = 0; i < 64; i++)
            {
                qy[i] = Math.Max(1, Math.Min(255, (lumQ[i] * scale + 50) / 100));
                qc[i] = Math.Max(1, Math.Min(255, (chrQ[i] * scale + 50) / 100));
            }
            var s = new MemoryStream();
            void Marker(int m, byte[] body)
            {
                s.WriteByte(0xFF); s.WriteByte((byte)m);
                if (body == null) return;
                s.WriteByte((byte)((body.Length + 2) >> 8)); s.WriteByte((byte)(body.Length + 2));
                s.Write(body, 0, body.Length);
            }
            Marker(0xD8, null);
            Marker(0xE0, new byte[] { (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            var dqt = new byte[130];
            dqt[0] = 0; dqt[65] = 1;
            for (int i = 0; i < 64; i++) { dqt[1 + i] = (byte)qy[zigzag[i]]; dqt[66 + i] = (byte)qc[zigzag[i]]; }
            Marker(0xDB, dqt);
            Marker(0xC0, new byte[] { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1 });
            var dht = new MemoryStream();
            void Table(int cls, byte[] bits, byte[] vals) { dht.WriteByte((byte)cls); dht.Write(bits, 0, 16); dht.Write(vals, 0, vals.Length); }
            Table(0x00, dcLumBits, dcLumVal); Table(0x10, acLumBits, acLumVal); Table(0x01, dcChrBits, dcChrVal); Table(0x11, acChrBits, acChrVal);
            Marker(0xC4, dht.ToArray());
            Marker(0xDA, new byte[] { 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0 });

            var dcY = Codes(dcLumBits, dcLumVal); var acY = Codes(acLumBits, acLumVal);
            var dcC = Codes(dcChrBits, dcChrVal); var acC = Codes(acChrBits, acChrVal);
            var bw = new BitWriter(s);
            int[] pred = new int[3];
            var block = new float[3][];
            for (int c = 0; c < 3; c++) block[c] = new float[64];
            for (int by = 0; by < h; by += 8)
                for (int bx = 0; bx < w; bx += 8)
                {
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 8; x++)
                        {
                            int sx = Math.Min(bx + x, w - 1), sy = Math.Min(by + y, h - 1);
                            var p = px[(h - 1 - sy) * w + sx];
                            block[0][y * 8 + x] = 0.299f * p.r + 0.587f * p.g + 0.114f * p.b - 128f;
                            block[1][y * 8 + x] = -0.168736f * p.r - 0.331264f * p.g + 0.5f * p.b;
                            block[2][y * 8 + x] = 0.5f * p.r - 0.418688f * p.g - 0.081312f * p.b;
                        }
                    for (int c = 0; c < 3; c++)
                        EncodeBlock(bw, block[c], c == 0 ? qy : qc, ref pred[c], c == 0 ? dcY : dcC, c == 0 ? acY : acC);
                }
            bw.Flush();
            Marker(0xD9, null);
            return s.ToArray();
        }

        static void EncodeBlock(BitWriter bw, float[] b, int[] q, ref int pred, (int code, int length)[] dc, (int code, int length)[] ac)
        {
            var coef = new int[64];
            var rows = new double[64];
            for (int y = 0; y < 8; y++)
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int x = 0; x < 8; x++) sum += b[y * 8 + x] * cosine[x * 8 + u];
                    rows[y * 8 + u] = sum;
                }
            for (int v = 0; v < 8; v++)
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int y = 0; y < 8; y++) sum += rows[y * 8 + u] * cosine[y * 8 + v];
                    double cu = u == 0 ? 1 / Math.Sqrt(2) : 1, cv = v == 0 ? 1 / Math.Sqrt(2) : 1;
                    coef[v * 8 + u] = (int)Math.Round(0.25 * cu * cv * sum / q[v * 8 + u]);
                }
            int diff = coef[0] - pred;
            pred = coef[0];
            int cat = Category(diff);
            bw.Put(dc[cat].code, dc[cat].length);
            if (cat > 0) bw.Put(diff < 0 ? diff + (1 << cat) - 1 : diff, cat);
            int run = 0;
            for (int k = 1; k < 64; k++)
            {
                int v = coef[zigzag[k]];
                if (v == 0) { run++; continue; }
                while (run > 15) { bw.Put(ac[0xF0].code, ac[0xF0].length); run -= 16; }
                int size = Category(v);
                int sym = (run << 4) | size;
                bw.Put(ac[sym].code, ac[sym].length);
                bw.Put(v < 0 ? v + (1 << size) - 1 : v, size);
                run = 0;
            }
            if (run > 0) bw.Put(ac[0].code, ac[0].length);
        }

        static readonly double[] cosine = MakeCosine();
        static double[] MakeCosine() { var c = new double[64]; for (int x = 0; x < 8; x++) for (int u = 0; u < 8; u++) c[x * 8 + u] = Math.Cos((2 * x + 1) * u * Math.PI / 16); return c; }

        static int Category(int v) { v = Math.Abs(v); int n = 0; while (v > 0) { n++; v >>= 1; } return n; }
    }
}
