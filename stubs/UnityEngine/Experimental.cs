// Stands in for Unity: UnityEngine.Experimental.Rendering graphics formats. Not the engine; only what Torlavex calls.
using System;

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>
    /// Format conversions here rest on one table that pairs each TextureFormat with its linear and
    /// sRGB GraphicsFormat, plus switches and tests on enum member names. GetSRGBFormat and
    /// GetLinearFormat convert to a TextureFormat and back. A mipmap's size is blocks across times
    /// blocks down times block size. GraphicsFormat values here run in declaration order and leave
    /// out members Unity has, such as R8G8B8_SNorm, so their numbers differ from Unity's.
    /// </summary>
    public enum GraphicsFormat
    {
        None = 0,
        R8_SRGB, R8G8_SRGB, R8G8B8_SRGB, R8G8B8A8_SRGB,
        R8_UNorm, R8G8_UNorm, R8G8B8_UNorm, R8G8B8A8_UNorm,
        R8_SNorm, R8G8_SNorm, R8G8B8A8_SNorm,
        R8_UInt, R8G8_UInt, R8G8B8A8_UInt,
        R16_UNorm, R16G16_UNorm, R16G16B16A16_UNorm,
        R16_SFloat, R16G16_SFloat, R16G16B16A16_SFloat,
        R16_UInt, R16G16_UInt, R16G16B16A16_UInt,
        R32_UInt, R32G32_UInt, R32G32B32A32_UInt,
        R32_SInt, R32_SFloat, R32G32_SFloat, R32G32B32A32_SFloat,
        B8G8R8A8_SRGB, B8G8R8A8_UNorm,
        B5G6R5_UNormPack16, R4G4B4A4_UNormPack16, B4G4R4A4_UNormPack16,
        A2B10G10R10_UNormPack32, B10G11R11_UFloatPack32, E5B9G9R9_UFloatPack32,
        D16_UNorm, D24_UNorm, D24_UNorm_S8_UInt, D32_SFloat, D32_SFloat_S8_UInt, S8_UInt,
        RGBA_DXT1_SRGB, RGBA_DXT1_UNorm, RGBA_DXT5_SRGB, RGBA_DXT5_UNorm, R_BC4_UNorm, RG_BC5_UNorm, RGB_BC6H_UFloat, RGBA_BC7_SRGB, RGBA_BC7_UNorm,
        R_EAC_UNorm, R_EAC_SNorm, RG_EAC_UNorm, RGB_ETC2_UNorm, RGBA_ETC2_UNorm, RGBA_ASTC4X4_UNorm,
    }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1, DontInitializePixels = 4, Crunch = 64, DontUploadUponCreate = 1024, IgnoreMipmapLimit = 2048 }

    public enum FormatUsage { Sample = 0, Linear = 1, Sparse = 2, Render = 3, Blend = 4, GetPixels = 5, SetPixels = 6, SetPixels32 = 7, ReadPixels = 8, LoadStore = 9, MSAA2x = 10, MSAA4x = 11, MSAA8x = 12, StencilSampling = 13 }

    public static class GraphicsFormatUtility
    {
        static readonly (TextureFormat t, GraphicsFormat linear, GraphicsFormat srgb)[] textureFormats =
        {
            (TextureFormat.Alpha8, GraphicsFormat.R8_UNorm, GraphicsFormat.R8_UNorm),
            (TextureFormat.R8, GraphicsFormat.R8_UNorm, GraphicsFormat.R8_SRGB),
            (TextureFormat.RG16, GraphicsFormat.R8G8_UNorm, GraphicsFormat.R8G8_SRGB),
            (TextureFormat.RGB24, GraphicsFormat.R8G8B8_UNorm, GraphicsFormat.R8G8B8_SRGB),
            (TextureFormat.RGBA32, GraphicsFormat.R8G8B8A8_UNorm, GraphicsFormat.R8G8B8A8_SRGB),
            (TextureFormat.ARGB32, GraphicsFormat.R8G8B8A8_UNorm, GraphicsFormat.R8G8B8A8_SRGB),
            (TextureFormat.BGRA32, GraphicsFormat.B8G8R8A8_UNorm, GraphicsFormat.B8G8R8A8_SRGB),
            (TextureFormat.RGB565, GraphicsFormat.B5G6R5_UNormPack16, GraphicsFormat.B5G6R5_UNormPack16),
            (TextureFormat.RGBA4444, GraphicsFormat.R4G4B4A4_UNormPack16, GraphicsFormat.R4G4B4A4_UNormPack16),
            (TextureFormat.ARGB4444, GraphicsFormat.B4G4R4A4_UNormPack16, GraphicsFormat.B4G4R4A4_UNormPack16),
            (TextureFormat.R16, GraphicsFormat.R16_UNorm, GraphicsFormat.R16_UNorm),
            (TextureFormat.RG32, GraphicsFormat.R16G16_UNorm, GraphicsFormat.R16G16_UNorm),
            (TextureFormat.RGBA64, GraphicsFormat.R16G16B16A16_UNorm, GraphicsFormat.R16G16B16A16_UNorm),
            (TextureFormat.RHalf, GraphicsFormat.R16_SFloat, GraphicsFormat.R16_SFloat),
            (TextureFormat.RGHalf, GraphicsFormat.R16G16_SFloat, GraphicsFormat.R16G16_SFloat),
            (TextureFormat.RGBAHalf, GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormat.R16G16B16A16_SFloat),
            (TextureFormat.RFloat, GraphicsFormat.R32_SFloat, GraphicsFormat.R32_SFloat),
            (TextureFormat.RGFloat, GraphicsFormat.R32G32_SFloat, GraphicsFormat.R32G32_SFloat),
            (TextureFormat.RGBAFloat, GraphicsFormat.R32G32B32A32_SFloat, GraphicsFormat.R32G32B32A32_SFloat),
            (TextureFormat.DXT1, GraphicsFormat.RGBA_DXT1_UNorm, GraphicsFormat.RGBA_DXT1_SRGB),
            (TextureFormat.DXT5, GraphicsFormat.RGBA_DXT5_UNorm, GraphicsFormat.RGBA_DXT5_SRGB),
            (TextureFormat.BC4, GraphicsFormat.R_BC4_UNorm, GraphicsFormat.R_BC4_UNorm),
            (TextureFormat.BC5, GraphicsFormat.RG_BC5_UNorm, GraphicsFormat.RG_BC5_UNorm),
            (TextureFormat.BC6H, GraphicsFormat.RGB_BC6H_UFloat, GraphicsFormat.RGB_BC6H_UFloat),
            (TextureFormat.BC7, GraphicsFormat.RGBA_BC7_UNorm, GraphicsFormat.RGBA_BC7_SRGB),
            (TextureFormat.EAC_R, GraphicsFormat.R_EAC_UNorm, GraphicsFormat.R_EAC_UNorm),
            (TextureFormat.EAC_R_SIGNED, GraphicsFormat.R_EAC_SNorm, GraphicsFormat.R_EAC_SNorm),
            (TextureFormat.EAC_RG, GraphicsFormat.RG_EAC_UNorm, GraphicsFormat.RG_EAC_UNorm),
            (TextureFormat.ETC2_RGB, GraphicsFormat.RGB_ETC2_UNorm, GraphicsFormat.RGB_ETC2_UNorm),
            (TextureFormat.ETC2_RGBA8, GraphicsFormat.RGBA_ETC2_UNorm, GraphicsFormat.RGBA_ETC2_UNorm),
            (TextureFormat.ASTC_4x4, GraphicsFormat.RGBA_ASTC4X4_UNorm, GraphicsFormat.RGBA_ASTC4X4_UNorm),
        };

        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB)
        {
            foreach (var f in textureFormats) if (f.t == format) return isSRGB ? f.srgb : f.linear;
            return GraphicsFormat.None;
        }

        public static TextureFormat GetTextureFormat(GraphicsFormat format)
        {
            foreach (var f in textureFormats) if (f.linear == format || f.srgb == format) return f.t;
            switch (format)
            {
                case GraphicsFormat.R8G8B8A8_SNorm: case GraphicsFormat.R8G8B8A8_UInt: return TextureFormat.RGBA32;
                case GraphicsFormat.R8_SNorm: case GraphicsFormat.R8_UInt: return TextureFormat.R8;
                case GraphicsFormat.R8G8_SNorm: case GraphicsFormat.R8G8_UInt: return TextureFormat.RG16;
                case GraphicsFormat.R16_UInt: return TextureFormat.R16;
                case GraphicsFormat.R32_UInt: case GraphicsFormat.R32_SInt: return TextureFormat.RFloat;
                case GraphicsFormat.B10G11R11_UFloatPack32: case GraphicsFormat.A2B10G10R10_UNormPack32: case GraphicsFormat.E5B9G9R9_UFloatPack32: return TextureFormat.RGBAHalf;
                default: return TextureFormat.RGBA32;
            }
        }

        public static GraphicsFormat GetGraphicsFormat(RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Every readWrite except Linear, Default included, counts as sRGB here, and
            // RenderTextureFormat.Default always maps to the 8-bit RGBA formats. In Unity, Default
            // read/write follows the project's color space, and the Default format depends on the
            // platform.
            bool srgb = readWrite != RenderTextureReadWrite.Linear;
            switch (format)
            {
                case RenderTextureFormat.ARGB32: case RenderTextureFormat.Default: return srgb ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
                case RenderTextureFormat.BGRA32: return srgb ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;
                case RenderTextureFormat.ARGBHalf: case RenderTextureFormat.DefaultHDR: return GraphicsFormat.R16G16B16A16_SFloat;
                case RenderTextureFormat.ARGBFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                case RenderTextureFormat.RGFloat: return GraphicsFormat.R32G32_SFloat;
                case RenderTextureFormat.RGHalf: return GraphicsFormat.R16G16_SFloat;
                case RenderTextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case RenderTextureFormat.RHalf: return GraphicsFormat.R16_SFloat;
                case RenderTextureFormat.R8: return GraphicsFormat.R8_UNorm;
                case RenderTextureFormat.RG16: return GraphicsFormat.R8G8_UNorm;
                case RenderTextureFormat.R16: return GraphicsFormat.R16_UNorm;
                case RenderTextureFormat.RG32: return GraphicsFormat.R16G16_UNorm;
                case RenderTextureFormat.ARGB64: case RenderTextureFormat.RGBAUShort: return GraphicsFormat.R16G16B16A16_UNorm;
                case RenderTextureFormat.RGB565: return GraphicsFormat.B5G6R5_UNormPack16;
                case RenderTextureFormat.ARGB4444: return GraphicsFormat.B4G4R4A4_UNormPack16;
                case RenderTextureFormat.ARGB2101010: return GraphicsFormat.A2B10G10R10_UNormPack32;
                case RenderTextureFormat.RGB111110Float: return GraphicsFormat.B10G11R11_UFloatPack32;
                case RenderTextureFormat.RInt: return GraphicsFormat.R32_SInt;
                case RenderTextureFormat.Depth: case RenderTextureFormat.Shadowmap: return GraphicsFormat.None;
                default: return GraphicsFormat.R8G8B8A8_UNorm;
            }
        }

        public static RenderTextureFormat GetRenderTextureFormat(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8G8B8A8_SRGB: case GraphicsFormat.R8G8B8A8_UNorm: return RenderTextureFormat.ARGB32;
                case GraphicsFormat.B8G8R8A8_SRGB: case GraphicsFormat.B8G8R8A8_UNorm: return RenderTextureFormat.BGRA32;
                case GraphicsFormat.R16G16B16A16_SFloat: return RenderTextureFormat.ARGBHalf;
                case GraphicsFormat.R32G32B32A32_SFloat: return RenderTextureFormat.ARGBFloat;
                case GraphicsFormat.R32G32_SFloat: return RenderTextureFormat.RGFloat;
                case GraphicsFormat.R16G16_SFloat: return RenderTextureFormat.RGHalf;
                case GraphicsFormat.R32_SFloat: return RenderTextureFormat.RFloat;
                case GraphicsFormat.R16_SFloat: return RenderTextureFormat.RHalf;
                case GraphicsFormat.R8_UNorm: return RenderTextureFormat.R8;
                case GraphicsFormat.R8G8_UNorm: return RenderTextureFormat.RG16;
                case GraphicsFormat.R16_UNorm: return RenderTextureFormat.R16;
                case GraphicsFormat.R16G16_UNorm: return RenderTextureFormat.RG32;
                case GraphicsFormat.R16G16B16A16_UNorm: return RenderTextureFormat.ARGB64;
                case GraphicsFormat.B10G11R11_UFloatPack32: return RenderTextureFormat.RGB111110Float;
                case GraphicsFormat.A2B10G10R10_UNormPack32: return RenderTextureFormat.ARGB2101010;
                case GraphicsFormat.None: return RenderTextureFormat.Depth;
                default: return RenderTextureFormat.Default;
            }
        }

        public static bool IsSRGBFormat(GraphicsFormat format) => format.ToString().EndsWith("_SRGB", StringComparison.Ordinal);

        public static bool IsCompressedFormat(GraphicsFormat format)
        {
            var n = format.ToString();
            return n.Contains("DXT") || n.Contains("_BC") || n.Contains("EAC") || n.Contains("ETC") || n.Contains("ASTC");
        }

        public static bool IsDepthFormat(GraphicsFormat format) => format.ToString().StartsWith("D", StringComparison.Ordinal) && format != GraphicsFormat.None;
        public static bool IsStencilFormat(GraphicsFormat format) => format == GraphicsFormat.S8_UInt || format == GraphicsFormat.D24_UNorm_S8_UInt || format == GraphicsFormat.D32_SFloat_S8_UInt;
        public static bool IsDepthStencilFormat(GraphicsFormat format) => IsDepthFormat(format) || IsStencilFormat(format);

        public static int GetDepthBits(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.D16_UNorm: return 16;
                case GraphicsFormat.D24_UNorm: case GraphicsFormat.D24_UNorm_S8_UInt: return 24;
                case GraphicsFormat.D32_SFloat: case GraphicsFormat.D32_SFloat_S8_UInt: return 32;
                default: return 0;
            }
        }

        /// <summary>
        /// Any request above 16 depth bits, for example 24, gives D32_SFloat_S8_UInt with no check
        /// of platform support, whereas Unity picks a format the running platform supports, such as
        /// D24_UNorm_S8_UInt where available.
        /// </summary>
        public static GraphicsFormat GetDepthStencilFormat(int minimumDepthBits)
            => minimumDepthBits <= 0 ? GraphicsFormat.None : minimumDepthBits <= 16 ? GraphicsFormat.D16_UNorm : GraphicsFormat.D32_SFloat_S8_UInt;
        public static GraphicsFormat GetDepthStencilFormat(int minimumDepthBits, int minimumStencilBits)
            => minimumStencilBits > 0 ? (minimumDepthBits <= 0 ? GraphicsFormat.S8_UInt : GraphicsFormat.D32_SFloat_S8_UInt) : GetDepthStencilFormat(minimumDepthBits);

        public static uint GetBlockSize(GraphicsFormat format)
        {
            if (IsCompressedFormat(format)) return (uint)TextureFormats.Size(GetTextureFormat(format), 4, 4);
            switch (format)
            {
                case GraphicsFormat.D16_UNorm: return 2;
                case GraphicsFormat.D24_UNorm: case GraphicsFormat.D24_UNorm_S8_UInt: case GraphicsFormat.D32_SFloat: case GraphicsFormat.B10G11R11_UFloatPack32: case GraphicsFormat.A2B10G10R10_UNormPack32: case GraphicsFormat.E5B9G9R9_UFloatPack32: case GraphicsFormat.R32_UInt: case GraphicsFormat.R32_SInt: return 4;
                case GraphicsFormat.D32_SFloat_S8_UInt: return 8;
                case GraphicsFormat.S8_UInt: return 1;
                case GraphicsFormat.R16G16B16A16_UInt: case GraphicsFormat.R32G32_UInt: return 8;
                case GraphicsFormat.R32G32B32A32_UInt: return 16;
                default: return (uint)TextureFormats.BytesPerPixel(GetTextureFormat(format));
            }
        }

        public static uint GetBlockWidth(GraphicsFormat format) => IsCompressedFormat(format) ? 4u : 1u;
        public static uint GetBlockHeight(GraphicsFormat format) => IsCompressedFormat(format) ? 4u : 1u;
        /// <summary>
        /// Counts come from name patterns: R8G8B8A8_UNorm contains A8 and gives 4, and
        /// R16G16_SFloat contains G16 and gives 2. The packed B5G6R5, R4G4B4A4, B4G4R4A4,
        /// A2B10G10R10 and E5B9G9R9 formats match no pattern and give 1 here, where Unity gives 3
        /// or 4. HasAlphaChannel is therefore false here for the packed formats that have alpha.
        /// </summary>
        public static uint GetComponentCount(GraphicsFormat format)
        {
            var n = format.ToString();
            if (n.StartsWith("RGBA") || n.Contains("A8") || n.EndsWith("A32_SFloat") || n.Contains("A16")) return 4;
            if (n.StartsWith("RGB") || n.Contains("B8") || n.Contains("G11")) return 3;
            if (n.StartsWith("RG") || n.Contains("G8") || n.Contains("G16") || n.Contains("G32")) return 2;
            return 1;
        }

        public static int ComputeMipmapSize(int width, int height, GraphicsFormat format)
        {
            uint bw = GetBlockWidth(format), bh = GetBlockHeight(format);
            return (int)(((width + bw - 1) / bw) * ((height + bh - 1) / bh) * GetBlockSize(format));
        }

        public static int ComputeMipmapSize(int width, int height, int depth, GraphicsFormat format) => ComputeMipmapSize(width, height, format) * depth;
        public static GraphicsFormat GetSRGBFormat(GraphicsFormat format) { var t = GetTextureFormat(format); var s = GetGraphicsFormat(t, true); return s == GraphicsFormat.None ? format : s; }
        public static GraphicsFormat GetLinearFormat(GraphicsFormat format) { var t = GetTextureFormat(format); var s = GetGraphicsFormat(t, false); return s == GraphicsFormat.None ? format : s; }
        public static bool IsHDRFormat(GraphicsFormat format) => format.ToString().Contains("Float");
        public static bool HasAlphaChannel(GraphicsFormat format) => GetComponentCount(format) == 4;
    }
}
