/*
 * Writes a film's stored frame JPEGs into one mp4 without re-encoding them: each JPEG becomes one
 * sample of a Motion-JPEG video track (an 'mp4v' sample entry whose decoder config names JPEG),
 * all samples in one chunk after the header, at fps frames a second. The file is written to the
 * given path in full or not at all; any failure deletes it and returns the reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Torlavex.Photo
{
    /// <summary>
    /// The film encoder TimelapseFilmBuilder hands its frame list to.
    /// </summary>
    public static class TimelapseWindowsEncoder
    {
        /// <summary>MPEG-4 systems object type of JPEG images.</summary>
        const byte JpegObjectType = 0x6C;
        const uint MovieTimescale = 1000;

        /// <summary>
        /// Encodes the JPEGs, in order, into mp4Path as a width × height film of fps frames a
        /// second; bitrate is recorded as the track's nominal rate. False with error set when a
        /// frame is missing or unreadable or the file cannot be written.
        /// </summary>
        public static bool EncodeJpegs(string mp4Path, IReadOnlyList<string> jpegPaths, int width, int height,
            int fps, int bitrate, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(mp4Path)) { error = "No film path."; return false; }
            if (jpegPaths == null || jpegPaths.Count == 0) { error = "No frames to encode."; return false; }
            if (width <= 0 || height <= 0 || width > 0xFFFF || height > 0xFFFF) { error = $"Bad film size {width}×{height}."; return false; }
            if (fps <= 0) { error = $"Bad frame rate {fps}."; return false; }

            try
            {
                var sizes = new uint[jpegPaths.Count];
                long dataBytes = 0;
                for (int i = 0; i < jpegPaths.Count; i++)
                {
                    var info = new FileInfo(jpegPaths[i]);
                    if (!info.Exists) { error = "Missing frame " + jpegPaths[i]; return false; }
                    if (info.Length < 4 || info.Length > uint.MaxValue) { error = "Unreadable frame " + jpegPaths[i]; return false; }
                    sizes[i] = (uint)info.Length;
                    dataBytes += info.Length;
                }
                if (dataBytes + 64 > uint.MaxValue) { error = "The film's frames exceed 4 GB."; return false; }

                byte[] ftyp = Box("ftyp", Concat(Ascii("isom"), U32(512), Ascii("isom"), Ascii("iso2"), Ascii("mp41")));
                // One chunk: the samples start right after ftyp and the mdat header.
                uint chunkOffset = (uint)(ftyp.Length + 8);
                byte[] moov = Movie(sizes, chunkOffset, width, height, fps, bitrate);

                using (var file = new FileStream(mp4Path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    file.Write(ftyp, 0, ftyp.Length);
                    var mdatHeader = Concat(U32((uint)(8 + dataBytes)), Ascii("mdat"));
                    file.Write(mdatHeader, 0, mdatHeader.Length);
                    for (int i = 0; i < jpegPaths.Count; i++)
                    {
                        byte[] jpeg = File.ReadAllBytes(jpegPaths[i]);
                        if (jpeg.Length != sizes[i] || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
                            throw new InvalidDataException("Not a JPEG frame: " + jpegPaths[i]);
                        file.Write(jpeg, 0, jpeg.Length);
                    }
                    file.Write(moov, 0, moov.Length);
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)
            {
                error = "Could not encode the film: " + e.Message;
                try { if (File.Exists(mp4Path)) File.Delete(mp4Path); } catch (Exception) { }
                return false;
            }
        }

        static byte[] Movie(uint[] sizes, uint chunkOffset, int width, int height, int fps, int bitrate)
        {
            uint frames = (uint)sizes.Length;
            uint movieDuration = (uint)Math.Min(uint.MaxValue, (ulong)frames * MovieTimescale / (ulong)fps);
            var unity = Concat(U32(0x00010000), U32(0), U32(0), U32(0), U32(0x00010000), U32(0), U32(0), U32(0), U32(0x40000000));

            byte[] mvhd = FullBox("mvhd", 0, 0, Concat(U32(0), U32(0), U32(MovieTimescale), U32(movieDuration),
                U32(0x00010000), U16(0x0100), new byte[10], unity, new byte[24], U32(2)));
            byte[] tkhd = FullBox("tkhd", 0, 3, Concat(U32(0), U32(0), U32(1), U32(0), U32(movieDuration),
                new byte[8], U16(0), U16(0), U16(0), U16(0), unity, U32((uint)width << 16), U32((uint)height << 16)));
            byte[] mdhd = FullBox("mdhd", 0, 0, Concat(U32(0), U32(0), U32((uint)fps), U32(frames), U16(0x55C4), U16(0)));
            byte[] hdlr = FullBox("hdlr", 0, 0, Concat(U32(0), Ascii("vide"), new byte[12], Ascii("Timelapse\0")));
            byte[] vmhd = FullBox("vmhd", 0, 1, new byte[8]);
            byte[] dinf = Box("dinf", FullBox("dref", 0, 0, Concat(U32(1), FullBox("url ", 0, 1, new byte[0]))));

            // The decoder config names JPEG; the rates are in bits a second.
            byte[] decoderConfig = Descriptor(0x04, Concat(new[] { JpegObjectType, (byte)0x11 }, new byte[3],
                U32((uint)Math.Max(0, bitrate)), U32((uint)Math.Max(0, bitrate))));
            byte[] esDescriptor = Descriptor(0x03, Concat(U16(1), new byte[] { 0 }, decoderConfig, Descriptor(0x06, new byte[] { 2 })));
            byte[] esds = FullBox("esds", 0, 0, esDescriptor);
            byte[] mp4v = Box("mp4v", Concat(new byte[6], U16(1), new byte[16], U16((ushort)width), U16((ushort)height),
                U32(0x00480000), U32(0x00480000), U32(0), U16(1), new byte[32], U16(0x0018), U16(0xFFFF), esds));
            byte[] stsd = FullBox("stsd", 0, 0, Concat(U32(1), mp4v));
            byte[] stts = FullBox("stts", 0, 0, Concat(U32(1), U32(frames), U32(1)));
            byte[] stsc = FullBox("stsc", 0, 0, Concat(U32(1), U32(1), U32(frames), U32(1)));
            var sizeTable = new List<byte[]> { U32(0), U32(frames) };
            foreach (uint size in sizes) sizeTable.Add(U32(size));
            byte[] stsz = FullBox("stsz", 0, 0, Concat(sizeTable.ToArray()));
            byte[] stco = FullBox("stco", 0, 0, Concat(U32(1), U32(chunkOffset)));
            // Every Motion-JPEG frame is a key frame, so no sync table is written.
            byte[] stbl = Box("stbl", Concat(stsd, stts, stsc, stsz, stco));

            byte[] minf = Box("minf", Concat(vmhd, dinf, stbl));
            byte[] mdia = Box("mdia", Concat(mdhd, hdlr, minf));
            byte[] trak = Box("trak", Concat(tkhd, mdia));
            return Box("moov", Concat(mvhd, trak));
        }

        static byte[] Box(string type, byte[] body) => Concat(U32((uint)(8 + body.Length)), Ascii(type), body);

        static byte[] FullBox(string type, byte version, uint flags, byte[] body)
            => Box(type, Concat(new[] { version, (byte)(flags >> 16), (byte)(flags >> 8), (byte)flags }, body));

        /// <summary>An MPEG-4 descriptor: tag, then the length in the four-byte expandable form.</summary>
        static byte[] Descriptor(byte tag, byte[] body)
        {
            int n = body.Length;
            return Concat(new[] { tag, (byte)(0x80 | (n >> 21) & 0x7F), (byte)(0x80 | (n >> 14) & 0x7F),
                (byte)(0x80 | (n >> 7) & 0x7F), (byte)(n & 0x7F) }, body);
        }

        static byte[] U32(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        static byte[] U16(ushort v) => new[] { (byte)(v >> 8), (byte)v };
        static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

        static byte[] Concat(params byte[][] parts)
        {
            int total = 0;
            foreach (var p in parts) total += p.Length;
            var all = new byte[total];
            int at = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, all, at, p.Length); at += p.Length; }
            return all;
        }
    }
}
