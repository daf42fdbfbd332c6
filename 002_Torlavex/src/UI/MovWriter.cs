/*
 * Writes a QuickTime movie from already-encoded JPEG stills and reads such movies back. Write lays
 * out ftyp, then an mdat holding every frame back to back, then a moov atom that Moov builds from
 * nested atoms. Atom and Full wrap bodies in size-prefixed headers, and Writer emits the
 * big-endian fields. Because mdat always starts right after the fixed 20-byte ftyp, the single
 * chunk offset is the constant 28. Read walks the atom tree to recover the frame count, size,
 * duration and codec.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Torlavex.UI
{
    /// <summary>
    /// QuickTime movies made without a video encoder.
    ///
    /// A recording is a handful of stills rather than a moving picture, so the movie is a JPEG
    /// video track with one sample per still and no audio.
    /// </summary>
    public static class MovWriter
    {
        /// <summary>Ticks a second is divided into: whole milliseconds, so the stored durations add up.</summary>
        public const int TimeScale = 1000;

        /// <summary>
        /// Write a movie: the frames back to back, each shown for its duration in milliseconds.
        /// </summary>
        public static void Write(Stream output, IReadOnlyList<byte[]> frames,
            IReadOnlyList<int> durations, int width, int height)
        {
            if (frames.Count == 0)
            {
                throw new ArgumentException("A movie needs at least one frame.");
            }

            if (durations.Count != frames.Count)
            {
                throw new ArgumentException("Each frame needs one duration.");
            }

            long media = 0, total = 0;
            for (int i = 0; i < frames.Count; i++)
            {
                media += frames[i].Length;
                // Durations below 1 are counted as 1 ms, as in Stts, so the movie's total equals
                // the sum of the stored sample durations.
                total += Math.Max(1, durations[i]);
            }

            // 32-bit sizes and offsets: the media data must stay under 4 GB.
            if (media + 8 >= uint.MaxValue)
            {
                throw new ArgumentException("A clip must stay under 4 GB.");
            }

            // ftyp is 20 bytes: its size, "ftyp", the major brand "qt  ", the minor version and
            // one compatible brand.
            Writer file = new Writer(output);
            file.U32(20);
            file.Tag("ftyp");
            file.Tag("qt  ");
            file.U32(0x200); // minor version

            file.Tag("qt  ");
            // The mdat size counts its own 8-byte header plus all frame bytes, so the frame data
            // begins at byte 28.
            file.U32((uint)(media + 8));
            file.Tag("mdat");
            foreach (byte[] frame in frames)
            {
                output.Write(frame, 0, frame.Length);
            }

            // moov follows the media, so every offset inside it is fixed before it is built; 28 is
            // the 20-byte ftyp plus the mdat header.
            byte[] moov = Moov(frames, durations, width, height, (uint)total, chunkOffset: 28);
            output.Write(moov, 0, moov.Length);
        }

        private static byte[] Moov(IReadOnlyList<byte[]> frames, IReadOnlyList<int> durations,
            int width, int height, uint total, uint chunkOffset)
        {
            // Creation and modification times are seconds since the QuickTime epoch of 1904,
            // truncated to 32 bits.
            uint created = Seconds(DateTime.UtcNow);

            byte[] mvhd = Full("mvhd", 0, w =>
            {
                w.U32(created);
                w.U32(created);
                w.U32(TimeScale);
                w.U32(total);
                w.U32(0x00010000); // rate
                w.U16(0x0100);     // volume
                w.Zero(10);
                Matrix(w);
                w.Zero(24);        // previews and poster
                w.U32(2);          // a track to come
            });

            // Flags 3 mark the track as enabled and in the movie; width and height are 16.16 fixed
            // point, so 640 becomes 0x02800000.
            byte[] tkhd = Full("tkhd", 3, w =>
            {
                w.U32(created);
                w.U32(created);
                w.U32(1);          // track 1
                w.Zero(4);
                w.U32(total);
                w.Zero(8);
                w.U16(0);          // layer
                w.U16(0);          // alternate group
                w.U16(0);          // volume
                w.Zero(2);
                Matrix(w);
                w.U32((uint)(width << 16));
                w.U32((uint)(height << 16));
            });

            byte[] mdhd = Full("mdhd", 0, w =>
            {
                w.U32(created);
                w.U32(created);
                w.U32(TimeScale);
                w.U32(total);
                w.U16(0);          // language
                w.U16(0);
            });

            byte[] hdlr = Full("hdlr", 0, w => { w.Tag("mhlr"); w.Tag("vide"); w.Zero(12); w.Pascal("VideoHandler"); });
            byte[] vmhd = Full("vmhd", 1, w => { w.U16(0x40); w.U16(0x8000); w.U16(0x8000); w.U16(0x8000); });
            // One data reference whose flag 1 says the media is inside this same file, so no alias
            // data follows it.
            byte[] dinf = Atom("dinf", Full("dref", 0, w => { w.U32(1); w.U32(12); w.Tag("alis"); w.U32(1); }));
            byte[] dhlr = Full("hdlr", 0, w => { w.Tag("dhlr"); w.Tag("alis"); w.Zero(12); w.Pascal("DataHandler"); });

            // The sample tables together place frame i at 28 plus the sizes of all frames before
            // it.
            byte[] stbl = Atom("stbl",
                Concat(Stsd(width, height), Stts(durations), Stsc(frames.Count), Stsz(frames),
                    Stco(chunkOffset)));
            // moov holds trak, which holds mdia, then minf, then stbl, and Read descends the same
            // containers.
            byte[] minf = Atom("minf", Concat(vmhd, dhlr, dinf, stbl));
            byte[] mdia = Atom("mdia", Concat(mdhd, hdlr, minf));
            byte[] trak = Atom("trak", Concat(tkhd, mdia));
            return Atom("moov", Concat(mvhd, trak));
        }

        /// <summary>
        /// A Motion JPEG sample description: one "jpeg" entry of the given size.
        /// </summary>
        private static byte[] Stsd(int width, int height)
        {
            return Full("stsd", 0, w =>
            {
                w.U32(1);
                // 86 bytes is the whole entry, including its size and tag, and it ends with the
                // 32-byte name, the depth and the colour-table field.
                w.U32(86); // this entry's size
                w.Tag("jpeg");
                w.Zero(6);
                w.U16(1); // data reference
                w.U16(0);
                w.U16(0);
                w.Tag("appl");
                w.U32(0);
                w.U32(0x200);           // quality: normal
                w.U16((ushort)width);
                w.U16((ushort)height);
                w.U32(0x00480000);      // 72 dpi
                w.U32(0x00480000);
                w.U32(0);
                w.U16(1);               // one frame per sample
                // A length byte, twelve characters and zero padding make exactly 32 bytes.
                w.Pascal("Photo - JPEG", size: 32);
                w.U16(24);              // depth
                w.U16(0xFFFF);          // colour table: none
            });
        }

        /// <summary>Run-length encoded durations: consecutive samples with the same duration share one entry.</summary>
        private static byte[] Stts(IReadOnlyList<int> durations)
        {
            // Example: durations 200, 200 and 500 give two entries, (2, 200) and (1, 500); values
            // below 1 are stored as 1.
            var runs = new List<(uint count, uint each)>();
            foreach (int duration in durations)
            {
                uint each = (uint)Math.Max(1, duration);
                if (runs.Count > 0 && runs[runs.Count - 1].each == each)
                {
                    runs[runs.Count - 1] = (runs[runs.Count - 1].count + 1, each);
                    continue;
                }

                runs.Add((1, each));
            }

            return Full("stts", 0, w =>
            {
                w.U32((uint)runs.Count);
                foreach ((uint count, uint each) in runs)
                {
                    w.U32(count);
                    w.U32(each);
                }
            });
        }

        /// <summary>One chunk holding every sample, back to back; Stsz names their sizes.</summary>
        private static byte[] Stsc(int count)
        {
            // One entry: from chunk 1 on, each chunk holds count samples using sample description
            // 1, which places every frame in the single chunk.
            return Full("stsc", 0, w => { w.U32(1); w.U32(1); w.U32((uint)count); w.U32(1); });
        }

        private static byte[] Stsz(IReadOnlyList<byte[]> frames)
        {
            return Full("stsz", 0, w =>
            {
                // A zero default size means each sample's own size follows.
                w.U32(0);
                w.U32((uint)frames.Count);
                foreach (byte[] frame in frames)
                {
                    w.U32((uint)frame.Length);
                }
            });
        }

        private static byte[] Stco(uint offset)
        {
            // One chunk offset, counted from the start of the file.
            return Full("stco", 0, w => { w.U32(1); w.U32(offset); });
        }

        /// <summary>The identity matrix: 16.16 fixed point, 2.30 for the bottom row.</summary>
        private static void Matrix(Writer w)
        {
            w.U32(0x00010000); w.U32(0); w.U32(0);
            w.U32(0); w.U32(0x00010000); w.U32(0);
            w.U32(0);          w.U32(0); w.U32(0x40000000);
        }

        private static byte[] Atom(string type, byte[] body)
        {
            // The size field counts the 8-byte header as well, so a 12-byte body makes a 20-byte
            // atom.
            MemoryStream output = new MemoryStream(body.Length + 8);
            Writer writer = new Writer(output);
            writer.U32((uint)(body.Length + 8));
            writer.Tag(type);
            output.Write(body, 0, body.Length);
            return output.ToArray();
        }

        private static byte[] Full(string type, uint flags, Action<Writer> fields)
        {
            MemoryStream output = new MemoryStream();
            Writer writer = new Writer(output);
            // Full atoms begin with a version byte, always 0 here, followed by 24 bits of flags.
            writer.U32(flags & 0xFFFFFF);
            fields(writer);
            return Atom(type, output.ToArray());
        }

        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream output = new MemoryStream();
            foreach (byte[] part in parts)
            {
                output.Write(part, 0, part.Length);
            }

            return output.ToArray();
        }

        private static uint Seconds(DateTime when)
        {
            // Whole seconds since the QuickTime epoch; the fraction is dropped by the cast.
            return (uint)(when.ToUniversalTime() - new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                .TotalSeconds;
        }

        // ------------------------------------------------------------ reading back

        public readonly struct Summary
        {
            public readonly int Frames, Width, Height;
            public readonly long DurationMs;
            public readonly string Codec;

            public Summary(int frames, int width, int height, long durationMs, string codec)
            {
                Frames = frames;
                Width = width;
                Height = height;
                DurationMs = durationMs;
                Codec = codec;
            }
        }

        /// <summary>
        /// What a movie holds, read without a video pipeline — enough to check a clip kept playing
        /// for as many seconds as it recorded.
        /// </summary>
        public static Summary Read(byte[] movie)
        {
            // Minus one marks atoms not yet seen, so a file without stsz or mdhd is refused after
            // the walk.
            int frames = -1;
            int width = 0, height = 0;
            long duration = -1, scale = 1;
            string codec = null;

            void Walk(int start, int end)
            {
                // Sibling atoms are visited in order, and each 32-bit size must cover at least the
                // 8-byte header and stay inside the parent, or the file is rejected; sizes 0 and 1
                // therefore fail, as do sizes that turn negative when cast to int.
                for (int at = start; at + 8 <= end;)
                {
                    int size = (int)ReadU32(movie, at);
                    string type = Encoding.ASCII.GetString(movie, at + 4, 4);
                    if (size < 8 || at + size > end)
                    {
                        throw new InvalidDataException(
                            $"The movie's {type} atom at {at} is broken.");
                    }

                    int body = at + 8;
                    // Any other atom type, mdat included, is skipped whole by its size.
                    switch (type)
                    {
                        case "moov":
                        case "trak":
                        case "mdia":
                        case "minf":
                        case "stbl":
                            Walk(body, at + size); // containers: descend

                            break;
                        case "tkhd":
                            // Offsets count from the body, past the 4-byte version and flags: the
                            // width sits at 76, after the times, track ID, duration, layer fields
                            // and 36-byte matrix, and only the integer part of the 16.16 value is
                            // kept.
                            width = (int)(ReadU32(movie, body + 76) >> 16);
                            height = (int)(ReadU32(movie, body + 80) >> 16);

                            break;
                        case "mdhd":
                            // The timescale follows the version, flags and two times, and the
                            // duration comes right after it.
                            scale = ReadU32(movie, body + 12);
                            duration = ReadU32(movie, body + 16);

                            break;
                        case "stsd":
                            // The format of the first sample entry, after the version, flags,
                            // entry count and entry size; movies from Write give "jpeg".
                            codec = Encoding.ASCII.GetString(movie, body + 12, 4);

                            break;
                        case "stsz":
                            // The sample count follows the default sample size.
                            frames = (int)ReadU32(movie, body + 8);

                            break;
                    }

                    at += size;
                }
            }

            Walk(0, movie.Length);
            if (frames < 0 || duration < 0)
            {
                throw new InvalidDataException("The file is not a movie with a video track.");
            }

            // Later tkhd, mdhd, stsd or stsz atoms overwrite earlier ones, so with several tracks
            // the last one read is reported; 2700 units at a timescale of 600 gives 4500 ms, and a
            // zero timescale is treated as 1.
            return new Summary(frames, width, height, duration * 1000 / Math.Max(1, scale), codec);
        }

        private static uint ReadU32(byte[] data, int at)
        {
            // Big-endian, the byte order Writer produces.
            return (uint)data[at] << 24 | (uint)data[at + 1] << 16
                 | (uint)data[at + 2] << 8 | data[at + 3];
        }

        /// <summary>Writes the big-endian integers QuickTime is built out of.</summary>
        private sealed class Writer
        {
            private readonly Stream stream;

            public Writer(Stream stream)
            {
                this.stream = stream;
            }

            public void U32(uint value)
            {
                stream.WriteByte((byte)(value >> 24));
                stream.WriteByte((byte)(value >> 16));
                stream.WriteByte((byte)(value >> 8));
                stream.WriteByte((byte)value);
            }

            public void U16(ushort value)
            {
                stream.WriteByte((byte)(value >> 8));
                stream.WriteByte((byte)value);
            }

            /// <summary>
            /// Lets int literals be written without casts; bits above the low 16 are dropped.
            /// </summary>
            public void U16(int value)
            {
                U16((ushort)value);
            }

            public void Tag(string tag)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(tag);
                // Exactly four bytes are written, so a tag must be four ASCII characters; "qt  "
                // keeps its two trailing spaces.
                stream.Write(bytes, 0, 4);
            }

            public void Zero(int count)
            {
                for (int i = 0; i < count; i++)
                {
                    stream.WriteByte(0);
                }
            }

            public void Pascal(string text, int size = 0)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                // A length byte, then the text; when size is given, zeros pad the field to exactly
                // size bytes, which needs text shorter than size.
                stream.WriteByte((byte)bytes.Length);
                stream.Write(bytes, 0, bytes.Length);
                if (size > 0)
                {
                    Zero(size - 1 - bytes.Length);
                }
            }
        }
    }
}
