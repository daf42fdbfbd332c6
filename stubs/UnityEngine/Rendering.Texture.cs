// Stands in for Unity: textures, render textures and their formats. Not the engine; only what Torlavex calls. Texture pixels are kept in memory and can be read back; render textures hold no pixels (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's texture API with enums for formats and sampler settings, a Texture base
    /// class, and texture classes that keep their pixels on the CPU. Texture2D, Texture2DArray,
    /// Texture3D and Cubemap each keep a PixelStore, which holds one byte array per mip level, with
    /// every slice laid out one after another. TextureFormats converts between Color and those
    /// bytes, sizes block-compressed levels and wraps sample coordinates. RenderTexture holds only
    /// a descriptor, and each setter changes a copy of it and assigns the copy back. GetTemporary
    /// hands out a pooled RenderTexture whose descriptor matches, or else creates a new one, and
    /// ReleaseTemporary returns it to the shared, locked pool.
    /// </summary>
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC6H = 24, BC7 = 25, BC4 = 26, BC5 = 27,
        EAC_R = 41, EAC_R_SIGNED = 42, EAC_RG = 43, EAC_RG_SIGNED = 44, ETC2_RGB = 45, ETC2_RGBA8 = 47, ASTC_4x4 = 48, RG16 = 62, R8 = 63, RG32 = 72, RGBA64 = 74
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25, R16 = 28 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum RenderTextureMemoryless { None = 0, Color = 1, Depth = 2, MSAA = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum TextureMipmapLimitBiasMode { OffsetGlobalLimit = 0, OverrideGlobalLimit = 1 }

    public struct TextureMipmapLimitSettings
    {
        public TextureMipmapLimitBiasMode limitBiasMode { get; set; }
        public int limitBias { get; set; }
    }

    public static class TextureMipmapLimitGroups
    {
        internal static readonly List<string> groups = new List<string>();
        public static bool HasGroup(string groupName) => groups.Contains(groupName);
        public static string[] CreateGroupList() => groups.ToArray();
    }

    public class Texture : Object
    {
        internal int w, h;
        internal GraphicsFormat gformat;
        int aniso = 1;

        /// <summary>
        /// Every texture memory counter is fixed at 0 in this stub, unlike Unity, which reports the
        /// memory that textures use.
        /// </summary>
        public static ulong currentTextureMemory => 0;
        public static ulong totalTextureMemory => 0;
        public static ulong desiredTextureMemory => 0;
        public static ulong targetTextureMemory => 0;
        public static ulong nonStreamingTextureMemory => 0;
        public static bool allowThreadedTextureCreation { get; set; } = true;
        public static int masterTextureLimit { get => QualitySettings.globalTextureMipmapLimit; set => QualitySettings.globalTextureMipmapLimit = value; }

        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public GraphicsFormat graphicsFormat => gformat;
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public virtual bool isReadable => false;
        public virtual int mipmapCount => 1;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get => aniso; set => aniso = value; }
        public float mipMapBias { get; set; }
        public bool isDataSRGB => GraphicsFormatUtility.IsSRGBFormat(graphicsFormat);
        public uint updateCount { get; internal set; }
        public void IncrementUpdateCount() => updateCount++;
        /// <summary>
        /// Always gives IntPtr.Zero here, while Unity returns the graphics API handle of a created
        /// texture.
        /// </summary>
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
        /// <summary>
        /// Both limits are ignored here, unlike Unity, which clamps the anisotropic level of all
        /// textures to them.
        /// </summary>
        public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax) { }
    }

    // Pixel data of one texture: every mip level of every slice as raw bytes in the texture's format.
    internal sealed class PixelStore
    {
        internal TextureFormat format;
        internal int width, height, depth, levels;
        internal byte[][] data;

        public PixelStore(int width, int height, int depth, TextureFormat format, int levels)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height); this.depth = Math.Max(1, depth);
            this.format = format; this.levels = Math.Max(1, levels);
            data = new byte[this.levels][];
            for (int m = 0; m < this.levels; m++) data[m] = new byte[LevelSize(m)];
        }

        public PixelStore Copy()
        {
            var c = (PixelStore)MemberwiseClone();
            c.data = new byte[levels][];
            for (int m = 0; m < levels; m++) c.data[m] = (byte[])data[m].Clone();
            return c;
        }

        public static int FullChain(int w, int h, int d = 1) { int n = 1, s = Math.Max(w, Math.Max(h, d)); while (s > 1) { s >>= 1; n++; } return n; }
        public int W(int m) => Math.Max(1, width >> m);
        public int H(int m) => Math.Max(1, height >> m);
        public int D(int m, bool volume) => volume ? Math.Max(1, depth >> m) : depth;
        internal bool volume;
        public int SliceSize(int m) => TextureFormats.Size(format, W(m), H(m));
        public int LevelSize(int m) => SliceSize(m) * D(m, volume);

        public Color Get(int x, int y, int m = 0, int slice = 0)
        {
            int bpp = TextureFormats.BytesPerPixel(format);
            // Block-compressed formats such as DXT1 or BC7 have no per-pixel size here, so reading
            // them gives a default Color and writing them drops the value, while Unity decodes
            // most compressed formats when reading pixels.
            if (bpp == 0) return default;
            int w = W(m);
            return TextureFormats.Decode(format, data[m], slice * SliceSize(m) + (y * w + x) * bpp);
        }

        public void Set(int x, int y, Color c, int m = 0, int slice = 0)
        {
            int bpp = TextureFormats.BytesPerPixel(format);
            if (bpp == 0) return;
            TextureFormats.Encode(format, data[m], slice * SliceSize(m) + (y * W(m) + x) * bpp, c);
        }

        public void BuildMips()
        {
            if (TextureFormats.BytesPerPixel(format) == 0) return;
            int slices = volume ? 1 : depth;
            for (int m = 1; m < levels; m++)
            {
                int pw = W(m - 1), ph = H(m - 1);
                for (int s = 0; s < slices; s++)
                    for (int y = 0; y < H(m); y++)
                        for (int x = 0; x < W(m); x++)
                        {
                            int x0 = Math.Min(x * 2, pw - 1), x1 = Math.Min(x * 2 + 1, pw - 1), y0 = Math.Min(y * 2, ph - 1), y1 = Math.Min(y * 2 + 1, ph - 1);
                            var c = (Get(x0, y0, m - 1, s) + Get(x1, y0, m - 1, s) + Get(x0, y1, m - 1, s) + Get(x1, y1, m - 1, s)) * 0.25f;
                            Set(x, y, c, m, s);
                        }
            }
        }

        public byte[] All()
        {
            int total = 0;
            foreach (var d in data) total += d.Length;
            var r = new byte[total];
            int at = 0;
            foreach (var d in data) { Buffer.BlockCopy(d, 0, r, at, d.Length); at += d.Length; }
            return r;
        }

        public void Load(byte[] bytes)
        {
            int at = 0;
            for (int m = 0; m < levels && at < bytes.Length; m++)
            {
                int n = Math.Min(data[m].Length, bytes.Length - at);
                Buffer.BlockCopy(bytes, at, data[m], 0, n);
                at += n;
            }
        }
    }

    internal static class TextureFormats
    {
        public static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: case TextureFormat.R8: return 1;
                case TextureFormat.RG16: case TextureFormat.R16: case TextureFormat.RHalf: case TextureFormat.RGB565: case TextureFormat.ARGB4444: case TextureFormat.RGBA4444: return 2;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: case TextureFormat.BGRA32: case TextureFormat.RGHalf: case TextureFormat.RFloat: case TextureFormat.RG32: return 4;
                case TextureFormat.RGBAHalf: case TextureFormat.RGFloat: case TextureFormat.RGBA64: return 8;
                case TextureFormat.RGBAFloat: return 16;
                default: return 0;
            }
        }

        static int BlockBytes(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.DXT1: case TextureFormat.BC4: case TextureFormat.EAC_R: case TextureFormat.EAC_R_SIGNED: case TextureFormat.ETC2_RGB: return 8;
                default: return 16;
            }
        }

        public static int Size(TextureFormat f, int w, int h)
        {
            int bpp = BytesPerPixel(f);
            if (bpp > 0) return w * h * bpp;
            return ((w + 3) / 4) * ((h + 3) / 4) * BlockBytes(f);
        }

        static float U16(byte[] b, int i) => BitConverter.ToUInt16(b, i) / 65535f;
        static float F16(byte[] b, int i) => Half.ToFloat(BitConverter.ToUInt16(b, i));
        static float F32(byte[] b, int i) => BitConverter.ToSingle(b, i);
        static byte B(float v) => (byte)Math.Round((v < 0 ? 0 : v > 1 ? 1 : v) * 255f);
        static void W16(byte[] b, int i, ushort v) { b[i] = (byte)v; b[i + 1] = (byte)(v >> 8); }
        static void W32(byte[] b, int i, float v) => BitConverter.GetBytes(v).CopyTo(b, i);
        static ushort N16(float v) => (ushort)Math.Round((v < 0 ? 0 : v > 1 ? 1 : v) * 65535f);

        public static Color Decode(TextureFormat f, byte[] b, int i)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: return new Color(1, 1, 1, b[i] / 255f);
                case TextureFormat.R8: return new Color(b[i] / 255f, 0, 0, 1);
                case TextureFormat.RG16: return new Color(b[i] / 255f, b[i + 1] / 255f, 0, 1);
                case TextureFormat.R16: return new Color(U16(b, i), 0, 0, 1);
                case TextureFormat.RHalf: return new Color(F16(b, i), 0, 0, 1);
                case TextureFormat.RGB565: { int v = BitConverter.ToUInt16(b, i); return new Color((v >> 11) / 31f, ((v >> 5) & 63) / 63f, (v & 31) / 31f, 1); }
                case TextureFormat.ARGB4444: { int v = BitConverter.ToUInt16(b, i); return new Color(((v >> 8) & 15) / 15f, ((v >> 4) & 15) / 15f, (v & 15) / 15f, (v >> 12) / 15f); }
                case TextureFormat.RGBA4444: { int v = BitConverter.ToUInt16(b, i); return new Color((v >> 12) / 15f, ((v >> 8) & 15) / 15f, ((v >> 4) & 15) / 15f, (v & 15) / 15f); }
                case TextureFormat.RGB24: return new Color(b[i] / 255f, b[i + 1] / 255f, b[i + 2] / 255f, 1);
                case TextureFormat.RGBA32: return new Color(b[i] / 255f, b[i + 1] / 255f, b[i + 2] / 255f, b[i + 3] / 255f);
                case TextureFormat.ARGB32: return new Color(b[i + 1] / 255f, b[i + 2] / 255f, b[i + 3] / 255f, b[i] / 255f);
                case TextureFormat.BGRA32: return new Color(b[i + 2] / 255f, b[i + 1] / 255f, b[i] / 255f, b[i + 3] / 255f);
                case TextureFormat.RGHalf: return new Color(F16(b, i), F16(b, i + 2), 0, 1);
                case TextureFormat.RFloat: return new Color(F32(b, i), 0, 0, 1);
                case TextureFormat.RG32: return new Color(U16(b, i), U16(b, i + 2), 0, 1);
                case TextureFormat.RGBAHalf: return new Color(F16(b, i), F16(b, i + 2), F16(b, i + 4), F16(b, i + 6));
                case TextureFormat.RGFloat: return new Color(F32(b, i), F32(b, i + 4), 0, 1);
                case TextureFormat.RGBA64: return new Color(U16(b, i), U16(b, i + 2), U16(b, i + 4), U16(b, i + 6));
                case TextureFormat.RGBAFloat: return new Color(F32(b, i), F32(b, i + 4), F32(b, i + 8), F32(b, i + 12));
                default: return default;
            }
        }

        public static void Encode(TextureFormat f, byte[] b, int i, Color c)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: b[i] = B(c.a); break;
                case TextureFormat.R8: b[i] = B(c.r); break;
                case TextureFormat.RG16: b[i] = B(c.r); b[i + 1] = B(c.g); break;
                case TextureFormat.R16: W16(b, i, N16(c.r)); break;
                case TextureFormat.RHalf: W16(b, i, Half.FromFloat(c.r)); break;
                case TextureFormat.RGB565: W16(b, i, (ushort)((B(c.r) >> 3) << 11 | (B(c.g) >> 2) << 5 | B(c.b) >> 3)); break;
                case TextureFormat.ARGB4444: W16(b, i, (ushort)((B(c.a) >> 4) << 12 | (B(c.r) >> 4) << 8 | (B(c.g) >> 4) << 4 | B(c.b) >> 4)); break;
                case TextureFormat.RGBA4444: W16(b, i, (ushort)((B(c.r) >> 4) << 12 | (B(c.g) >> 4) << 8 | (B(c.b) >> 4) << 4 | B(c.a) >> 4)); break;
                case TextureFormat.RGB24: b[i] = B(c.r); b[i + 1] = B(c.g); b[i + 2] = B(c.b); break;
                case TextureFormat.RGBA32: b[i] = B(c.r); b[i + 1] = B(c.g); b[i + 2] = B(c.b); b[i + 3] = B(c.a); break;
                case TextureFormat.ARGB32: b[i] = B(c.a); b[i + 1] = B(c.r); b[i + 2] = B(c.g); b[i + 3] = B(c.b); break;
                case TextureFormat.BGRA32: b[i] = B(c.b); b[i + 1] = B(c.g); b[i + 2] = B(c.r); b[i + 3] = B(c.a); break;
                case TextureFormat.RGHalf: W16(b, i, Half.FromFloat(c.r)); W16(b, i + 2, Half.FromFloat(c.g)); break;
                case TextureFormat.RFloat: W32(b, i, c.r); break;
                case TextureFormat.RG32: W16(b, i, N16(c.r)); W16(b, i + 2, N16(c.g)); break;
                case TextureFormat.RGBAHalf: W16(b, i, Half.FromFloat(c.r)); W16(b, i + 2, Half.FromFloat(c.g)); W16(b, i + 4, Half.FromFloat(c.b)); W16(b, i + 6, Half.FromFloat(c.a)); break;
                case TextureFormat.RGFloat: W32(b, i, c.r); W32(b, i + 4, c.g); break;
                case TextureFormat.RGBA64: W16(b, i, N16(c.r)); W16(b, i + 2, N16(c.g)); W16(b, i + 4, N16(c.b)); W16(b, i + 6, N16(c.a)); break;
                case TextureFormat.RGBAFloat: W32(b, i, c.r); W32(b, i + 4, c.g); W32(b, i + 8, c.b); W32(b, i + 12, c.a); break;
            }
        }

        public static int Wrap(int i, int n, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat: i %= n; return i < 0 ? i + n : i;
                case TextureWrapMode.Mirror: { int p = n * 2; i %= p; if (i < 0) i += p; return i < n ? i : p - 1 - i; }
                case TextureWrapMode.MirrorOnce: i = i < 0 ? -1 - i : i; return i >= n ? n - 1 : i;
                default: return i < 0 ? 0 : i >= n ? n - 1 : i;
            }
        }
    }

    public sealed class Texture2D : Texture
    {
        internal PixelStore store;
        bool readable = true;
        static Texture2D black, white, gray, linearGray, normal, red;

        internal override void Cloned() => store = store.Copy();

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized) : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            Init(width, height, textureFormat, mipCount, linear);
        }
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags) : this(width, height, format, (flags & TextureCreationFlags.MipChain) != 0 ? -1 : 1, flags) { }
        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
        {
            Init(width, height, GraphicsFormatUtility.GetTextureFormat(format), mipCount, !GraphicsFormatUtility.IsSRGBFormat(format));
            gformat = format;
        }

        void Init(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D size must be positive: " + width + "x" + height);
            w = width; h = height;
            store = new PixelStore(width, height, 1, textureFormat, mipCount < 0 ? PixelStore.FullChain(width, height) : Math.Max(1, mipCount));
            gformat = GraphicsFormatUtility.GetGraphicsFormat(textureFormat, !linear);
        }

        public override int width { get => w; set => throw new NotSupportedException("Texture2D width is fixed; use Reinitialize"); }
        public override int height { get => h; set => throw new NotSupportedException("Texture2D height is fixed; use Reinitialize"); }
        public TextureFormat format => store.format;
        public override bool isReadable => readable;
        public override int mipmapCount => store.levels;
        public bool ignoreMipmapLimit { get; set; }
        public string mipmapLimitGroup { get; set; } = "";
        public int activeMipmapLimit => ignoreMipmapLimit ? 0 : QualitySettings.globalTextureMipmapLimit;
        public bool streamingMipmaps { get; set; }
        public int loadedMipmapLevel => Math.Min(requestedMipmapLevel, store.levels - 1);
        public int requestedMipmapLevel { get; set; }
        public bool alphaIsTransparency { get; set; }

        static Texture2D Solid(Color c, string name) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name }; var p = new Color[16]; for (int i = 0; i < 16; i++) p[i] = c; t.SetPixels(p); t.Apply(); return t; }
        public static Texture2D blackTexture => black ?? (black = Solid(new Color(0, 0, 0, 0), "Default Black"));
        public static Texture2D whiteTexture => white ?? (white = Solid(new Color(1, 1, 1, 1), "Default White"));
        public static Texture2D grayTexture => gray ?? (gray = Solid(new Color(0.5f, 0.5f, 0.5f, 0.5f), "Default Gray"));
        public static Texture2D linearGrayTexture => linearGray ?? (linearGray = Solid(new Color(0.5f, 0.5f, 0.5f, 0.5f), "Default Linear Gray"));
        public static Texture2D normalTexture => normal ?? (normal = Solid(new Color(0.5f, 0.5f, 1f, 0.5f), "Default Normal"));
        public static Texture2D redTexture => red ?? (red = Solid(new Color(1, 0, 0, 1), "Default Red"));

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, store.levels > 1);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            w = width; h = height;
            store = new PixelStore(width, height, 1, format, hasMipMap ? PixelStore.FullChain(width, height) : 1);
            gformat = GraphicsFormatUtility.GetGraphicsFormat(format, isDataSRGB);
            return true;
        }
        public bool Reinitialize(int width, int height, GraphicsFormat format, bool hasMipMap)
        {
            Reinitialize(width, height, GraphicsFormatUtility.GetTextureFormat(format), hasMipMap);
            gformat = format;
            return true;
        }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        public Color GetPixel(int x, int y) => GetPixel(x, y, 0);
        public Color GetPixel(int x, int y, int mipLevel) =>
            store.Get(TextureFormats.Wrap(x, store.W(mipLevel), wrapModeU), TextureFormats.Wrap(y, store.H(mipLevel), wrapModeV), mipLevel);

        public Color GetPixelBilinear(float u, float v) => GetPixelBilinear(u, v, 0);
        public Color GetPixelBilinear(float u, float v, int mipLevel)
        {
            float x = u * store.W(mipLevel) - 0.5f, y = v * store.H(mipLevel) - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            var a = Color.Lerp(GetPixel(x0, y0, mipLevel), GetPixel(x0 + 1, y0, mipLevel), fx);
            var b = Color.Lerp(GetPixel(x0, y0 + 1, mipLevel), GetPixel(x0 + 1, y0 + 1, mipLevel), fx);
            return Color.Lerp(a, b, fy);
        }

        public void SetPixel(int x, int y, Color color) => SetPixel(x, y, color, 0);
        public void SetPixel(int x, int y, Color color, int mipLevel)
        {
            if (x < 0 || y < 0 || x >= store.W(mipLevel) || y >= store.H(mipLevel)) return;
            store.Set(x, y, color, mipLevel);
        }

        public Color[] GetPixels() => GetPixels(0);
        public Color[] GetPixels(int miplevel) => GetPixels(0, 0, store.W(miplevel), store.H(miplevel), miplevel);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) => GetPixels(x, y, blockWidth, blockHeight, 0);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
        {
            if (x < 0 || y < 0 || x + blockWidth > store.W(miplevel) || y + blockHeight > store.H(miplevel)) throw new ArgumentException("Texture rectangle is out of bounds");
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = store.Get(x + i, y + j, miplevel);
            return r;
        }

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(0, 0, store.W(miplevel), store.H(miplevel), colors, miplevel);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) => SetPixels(x, y, blockWidth, blockHeight, colors, 0);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i], miplevel);
        }

        public Color32[] GetPixels32() => GetPixels32(0);
        public Color32[] GetPixels32(int miplevel) => Array.ConvertAll(GetPixels(miplevel), c => (Color32)c);
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels(Array.ConvertAll(colors, c => (Color)c), miplevel);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel = 0) => SetPixels(x, y, blockWidth, blockHeight, Array.ConvertAll(colors, c => (Color)c), miplevel);

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex));
            var dst = store.data[mipLevel];
            if (bytes.Length < dst.Length) throw new ArgumentException("SetPixelData: " + bytes.Length + " bytes given, " + dst.Length + " needed");
            bytes.Slice(0, dst.Length).CopyTo(dst);
        }
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct => SetPixelData(data.ToArray(), mipLevel, sourceDataStartIndex);
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            // The NativeArray wraps a copy of the level, so writes to it never reach the texture,
            // unlike Unity, where the array views the texture's own memory. GetRawTextureData<T>
            // below copies in the same way.
            var a = MemoryMarshal.Cast<byte, T>(store.data[mipLevel]).ToArray();
            return new NativeArray<T>(a, Allocator.None);
        }

        public byte[] GetRawTextureData() => store.All();
        public NativeArray<T> GetRawTextureData<T>() where T : struct => new NativeArray<T>(MemoryMarshal.Cast<byte, T>(store.All()).ToArray(), Allocator.None);
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < store.LevelSize(0)) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            store.Load(data);
        }
        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct => LoadRawTextureData(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data.ToArray())).ToArray());
        public void LoadRawTextureData(IntPtr data, int size)
        {
            var b = new byte[size];
            Marshal.Copy(data, b, 0, size);
            LoadRawTextureData(b);
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (updateMipmaps && store.levels > 1) store.BuildMips();
            if (makeNoLongerReadable) readable = false;
            updateCount++;
        }

        /// <summary>
        /// Empty in this stub, so the format and the pixels stay unchanged, while Unity compresses
        /// the texture to a block format.
        /// </summary>
        public void Compress(bool highQuality) { }

        // Reads from the active render texture or the screen. Nothing is drawn, so the pixels read are transparent black.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            int sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++) SetPixel(destX + x, destY + y, new Color(0, 0, 0, 0));
            if (recalculateMipMaps && store.levels > 1) store.BuildMips();
        }

        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data, false);
        public bool LoadImage(byte[] data, bool markNonReadable) => ImageConversion.LoadImage(this, data, markNonReadable);
        internal void MarkNonReadable() => readable = false;
    }

    public sealed class Texture2DArray : Texture
    {
        internal PixelStore store;
        readonly int slices;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) : this(width, height, depth, textureFormat, mipChain, false) { }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            w = width; h = height; slices = depth;
            store = new PixelStore(width, height, depth, textureFormat, mipChain ? PixelStore.FullChain(width, height) : 1);
            gformat = GraphicsFormatUtility.GetGraphicsFormat(textureFormat, !linear);
            dimension = TextureDimension.Tex2DArray;
        }
        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags) : this(width, height, depth, format, flags, (flags & TextureCreationFlags.MipChain) != 0 ? -1 : 1) { }
        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags, int mipCount)
        {
            w = width; h = height; slices = depth;
            store = new PixelStore(width, height, depth, GraphicsFormatUtility.GetTextureFormat(format), mipCount < 0 ? PixelStore.FullChain(width, height) : Math.Max(1, mipCount));
            gformat = format;
            dimension = TextureDimension.Tex2DArray;
        }

        public int depth => slices;
        public TextureFormat format => store.format;
        public override int mipmapCount => store.levels;
        public override bool isReadable => true;
        public bool ignoreMipmapLimit { get; set; }
        public string mipmapLimitGroup { get; set; } = "";
        public int activeMipmapLimit => ignoreMipmapLimit ? 0 : QualitySettings.globalTextureMipmapLimit;

        public Color[] GetPixels(int arrayElement, int miplevel = 0)
        {
            var r = new Color[store.W(miplevel) * store.H(miplevel)];
            for (int y = 0; y < store.H(miplevel); y++) for (int x = 0; x < store.W(miplevel); x++) r[y * store.W(miplevel) + x] = store.Get(x, y, miplevel, arrayElement);
            return r;
        }
        public void SetPixels(Color[] colors, int arrayElement, int miplevel = 0)
        {
            for (int y = 0; y < store.H(miplevel); y++) for (int x = 0; x < store.W(miplevel); x++) store.Set(x, y, colors[y * store.W(miplevel) + x], miplevel, arrayElement);
        }
        public Color32[] GetPixels32(int arrayElement, int miplevel = 0) => Array.ConvertAll(GetPixels(arrayElement, miplevel), c => (Color32)c);
        public void SetPixels32(Color32[] colors, int arrayElement, int miplevel = 0) => SetPixels(Array.ConvertAll(colors, c => (Color)c), arrayElement, miplevel);
        public void SetPixelData<T>(T[] data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex));
            int size = store.SliceSize(mipLevel);
            bytes.Slice(0, Math.Min(size, bytes.Length)).CopyTo(new Span<byte>(store.data[mipLevel], element * size, size));
        }
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct => SetPixelData(data.ToArray(), mipLevel, element, sourceDataStartIndex);
        /// <summary>
        /// makeNoLongerReadable is ignored and isReadable stays true, unlike Unity, which frees the
        /// CPU copy when that flag is set.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (updateMipmaps && store.levels > 1) store.BuildMips(); }
    }

    public sealed class Texture3D : Texture
    {
        internal PixelStore store;
        bool readable = true;

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height;
            store = new PixelStore(width, height, depth, textureFormat, mipChain ? PixelStore.FullChain(width, height, depth) : 1) { volume = true };
            Reallocate();
            gformat = GraphicsFormatUtility.GetGraphicsFormat(textureFormat, false);
            dimension = TextureDimension.Tex3D;
        }
        public Texture3D(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags) : this(width, height, depth, format, flags, (flags & TextureCreationFlags.MipChain) != 0 ? -1 : 1) { }
        public Texture3D(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags, int mipCount)
        {
            w = width; h = height;
            store = new PixelStore(width, height, depth, GraphicsFormatUtility.GetTextureFormat(format), mipCount < 0 ? PixelStore.FullChain(width, height, depth) : Math.Max(1, mipCount)) { volume = true };
            Reallocate();
            gformat = format;
            dimension = TextureDimension.Tex3D;
        }

        void Reallocate() { for (int m = 0; m < store.levels; m++) store.data[m] = new byte[store.LevelSize(m)]; }

        public int depth => store.depth;
        public TextureFormat format => store.format;
        public override int mipmapCount => store.levels;
        public override bool isReadable => readable;

        public Color GetPixel(int x, int y, int z, int mipLevel = 0) => store.Get(TextureFormats.Wrap(x, store.W(mipLevel), wrapModeU), TextureFormats.Wrap(y, store.H(mipLevel), wrapModeV), mipLevel, TextureFormats.Wrap(z, store.D(mipLevel, true), wrapModeW));
        public void SetPixel(int x, int y, int z, Color color, int mipLevel = 0) => store.Set(x, y, color, mipLevel, z);
        public Color[] GetPixels(int miplevel = 0)
        {
            int w0 = store.W(miplevel), h0 = store.H(miplevel), d0 = store.D(miplevel, true);
            var r = new Color[w0 * h0 * d0];
            for (int z = 0; z < d0; z++) for (int y = 0; y < h0; y++) for (int x = 0; x < w0; x++) r[(z * h0 + y) * w0 + x] = store.Get(x, y, miplevel, z);
            return r;
        }
        public void SetPixels(Color[] colors, int miplevel = 0)
        {
            int w0 = store.W(miplevel), h0 = store.H(miplevel), d0 = store.D(miplevel, true);
            for (int z = 0; z < d0; z++) for (int y = 0; y < h0; y++) for (int x = 0; x < w0; x++) store.Set(x, y, colors[(z * h0 + y) * w0 + x], miplevel, z);
        }
        public Color32[] GetPixels32(int miplevel = 0) => Array.ConvertAll(GetPixels(miplevel), c => (Color32)c);
        public void SetPixels32(Color32[] colors, int miplevel = 0) => SetPixels(Array.ConvertAll(colors, c => (Color)c), miplevel);
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex));
            var dst = store.data[mipLevel];
            bytes.Slice(0, Math.Min(dst.Length, bytes.Length)).CopyTo(dst);
        }
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct => SetPixelData(data.ToArray(), mipLevel, sourceDataStartIndex);
        /// <summary>
        /// updateMipmaps is ignored, so the lower mip levels keep whatever was written to them,
        /// while Unity rebuilds them from level 0 when that flag is set.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }
    }

    public sealed class Cubemap : Texture
    {
        internal PixelStore store;
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            w = h = width;
            store = new PixelStore(width, width, 6, textureFormat, mipChain ? PixelStore.FullChain(width, width) : 1);
            gformat = GraphicsFormatUtility.GetGraphicsFormat(textureFormat, false);
            dimension = TextureDimension.Cube;
        }
        public Cubemap(int width, GraphicsFormat format, TextureCreationFlags flags) : this(width, GraphicsFormatUtility.GetTextureFormat(format), (flags & TextureCreationFlags.MipChain) != 0) { gformat = format; }
        public TextureFormat format => store.format;
        public override int mipmapCount => store.levels;
        public override bool isReadable => true;
        public Color GetPixel(CubemapFace face, int x, int y) => store.Get(x, y, 0, (int)face);
        public void SetPixel(CubemapFace face, int x, int y, Color color) => store.Set(x, y, color, 0, (int)face);
        /// <summary>
        /// Both arguments are ignored here, so no mip levels are rebuilt and the cubemap stays
        /// readable, unlike Unity's Apply.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class CubemapArray : Texture
    {
        public CubemapArray(int faceSize, int cubemapCount, TextureFormat textureFormat, bool mipChain)
        {
            w = h = faceSize; this.cubemapCount = cubemapCount; format = textureFormat;
            gformat = GraphicsFormatUtility.GetGraphicsFormat(textureFormat, false);
            dimension = TextureDimension.CubeArray;
        }
        public CubemapArray(int faceSize, int cubemapCount, GraphicsFormat format, TextureCreationFlags flags) : this(faceSize, cubemapCount, GraphicsFormatUtility.GetTextureFormat(format), (flags & TextureCreationFlags.MipChain) != 0) { gformat = format; }
        public int cubemapCount { get; }
        public TextureFormat format { get; }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat stencilFormat { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public TextureDimension dimension { get; set; }
        public RenderTextureMemoryless memoryless { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool bindMS { get; set; }
        public bool useDynamicScale { get; set; }

        public int depthBufferBits
        {
            get => GraphicsFormatUtility.GetDepthBits(depthStencilFormat);
            set => depthStencilFormat = GraphicsFormatUtility.GetDepthStencilFormat(value);
        }

        public RenderTextureFormat colorFormat
        {
            get => GraphicsFormatUtility.GetRenderTextureFormat(graphicsFormat);
            set => graphicsFormat = GraphicsFormatUtility.GetGraphicsFormat(value, sRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
        }

        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat) : this(width, height, colorFormat, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this(width, height, colorFormat, depthBufferBits, 1) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits, int mipCount)
            : this(width, height, GraphicsFormatUtility.GetGraphicsFormat(colorFormat, RenderTextureReadWrite.Default), depthBufferBits, mipCount) { }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits) : this(width, height, colorFormat, depthBufferBits, 1) { }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits, int mipCount) : this()
        {
            this.width = width; this.height = height; graphicsFormat = colorFormat;
            depthStencilFormat = GraphicsFormatUtility.GetDepthStencilFormat(depthBufferBits);
            this.mipCount = mipCount; msaaSamples = 1; volumeDepth = 1; dimension = TextureDimension.Tex2D;
            sRGB = GraphicsFormatUtility.IsSRGBFormat(colorFormat); autoGenerateMips = true;
        }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat) : this(width, height, colorFormat, 0, 1)
        {
            this.depthStencilFormat = depthStencilFormat;
        }
    }

    public class RenderTexture : Texture
    {
        RenderTextureDescriptor desc;
        bool created;
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public static RenderTexture active { get; set; }

        public RenderTexture(RenderTextureDescriptor desc) { descriptor = desc; }
        public RenderTexture(RenderTexture textureToCopy) { descriptor = textureToCopy.desc; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height, GraphicsFormatUtility.GetGraphicsFormat(format, readWrite), depth)) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, int mipCount)
            : this(new RenderTextureDescriptor(width, height, GraphicsFormatUtility.GetGraphicsFormat(format, RenderTextureReadWrite.Default), depth, mipCount)) { }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format) : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format, int mipCount) : this(new RenderTextureDescriptor(width, height, format, depth, mipCount)) { }
        public RenderTexture(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat) : this(new RenderTextureDescriptor(width, height, colorFormat, depthStencilFormat)) { }
        public RenderTexture(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat, int mipCount) : this(new RenderTextureDescriptor(width, height, colorFormat, depthStencilFormat) { mipCount = mipCount }) { }

        public RenderTextureDescriptor descriptor
        {
            get => desc;
            set { desc = value; w = value.width; h = value.height; gformat = value.graphicsFormat; base.dimension = value.dimension; }
        }

        public override int width { get => desc.width; set { desc.width = value; w = value; } }
        public override int height { get => desc.height; set { desc.height = value; h = value; } }
        public new GraphicsFormat graphicsFormat { get => desc.graphicsFormat; set { var d = desc; d.graphicsFormat = value; descriptor = d; } }
        public RenderTextureFormat format { get => desc.colorFormat; set { var d = desc; d.colorFormat = value; descriptor = d; } }
        public GraphicsFormat depthStencilFormat { get => desc.depthStencilFormat; set { var d = desc; d.depthStencilFormat = value; descriptor = d; } }
        public GraphicsFormat stencilFormat { get => desc.stencilFormat; set { var d = desc; d.stencilFormat = value; descriptor = d; } }
        public int depth { get => desc.depthBufferBits; set { var d = desc; d.depthBufferBits = value; descriptor = d; } }
        public override TextureDimension dimension { get => desc.dimension; set { var d = desc; d.dimension = value; descriptor = d; } }
        public int volumeDepth { get => desc.volumeDepth; set { var d = desc; d.volumeDepth = value; descriptor = d; } }
        public int antiAliasing { get => desc.msaaSamples; set { var d = desc; d.msaaSamples = value; descriptor = d; } }
        public bool useMipMap { get => desc.useMipMap; set { var d = desc; d.useMipMap = value; descriptor = d; } }
        public bool autoGenerateMips { get => desc.autoGenerateMips; set { var d = desc; d.autoGenerateMips = value; descriptor = d; } }
        public bool enableRandomWrite { get => desc.enableRandomWrite; set { var d = desc; d.enableRandomWrite = value; descriptor = d; } }
        public bool bindTextureMS { get => desc.bindMS; set { var d = desc; d.bindMS = value; descriptor = d; } }
        public bool useDynamicScale { get => desc.useDynamicScale; set { var d = desc; d.useDynamicScale = value; descriptor = d; } }
        public bool sRGB => desc.sRGB;
        public RenderTextureMemoryless memorylessMode { get => desc.memoryless; set { var d = desc; d.memoryless = value; descriptor = d; } }
        public override int mipmapCount => desc.useMipMap ? (desc.mipCount > 0 ? desc.mipCount : PixelStore.FullChain(desc.width, desc.height)) : 1;
        public override bool isReadable => false;
        public RenderTexture colorBuffer => this;
        public RenderTexture depthBuffer => this;

        public bool Create() { created = true; return true; }
        public void Release() => created = false;
        public bool IsCreated() => created;
        public void DiscardContents() { }
        public void DiscardContents(bool discardColor, bool discardDepth) { }
        public void MarkRestoreExpected() { }
        public void GenerateMips() { }
        public void ResolveAntiAliasedSurface() { }
        public void ResolveAntiAliasedSurface(RenderTexture target) { }
        public void SetGraphicsFormat(GraphicsFormat f) { var d = desc; d.graphicsFormat = f; descriptor = d; }

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            lock (pool)
                for (int i = 0; i < pool.Count; i++)
                {
                    var d = pool[i].desc;
                    if (d.width == desc.width && d.height == desc.height && d.graphicsFormat == desc.graphicsFormat && d.depthStencilFormat == desc.depthStencilFormat
                        && d.msaaSamples == desc.msaaSamples && d.dimension == desc.dimension && d.volumeDepth == desc.volumeDepth && d.useMipMap == desc.useMipMap && d.enableRandomWrite == desc.enableRandomWrite)
                    {
                        var hit = pool[i];
                        pool.RemoveAt(i);
                        return hit;
                    }
                }
            var rt = new RenderTexture(desc) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
            => GetTemporary(new RenderTextureDescriptor(width, height, GraphicsFormatUtility.GetGraphicsFormat(format, readWrite), depthBuffer) { msaaSamples = antiAliasing });
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, GraphicsFormat format, int antiAliasing = 1)
            => GetTemporary(new RenderTextureDescriptor(width, height, format, depthBuffer) { msaaSamples = antiAliasing });

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (active == temp) active = null;
            // Released textures stay in the pool for the life of the process, unlike Unity, which
            // destroys temporaries that go unused for a few frames.
            lock (pool) if (!pool.Contains(temp)) pool.Add(temp);
        }

        public static bool SupportsStencil(RenderTexture rt) => rt == null || GraphicsFormatUtility.IsStencilFormat(rt.depthStencilFormat);
    }

}
