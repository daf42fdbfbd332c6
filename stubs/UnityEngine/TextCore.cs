// Stands in for Unity: TextCore fonts (UnityEngine.TextCore, .Text, .LowLevel) and UnityEngine.Font. Not the engine; only what Torlavex calls.
// No glyph rendering: a font asset made from a font file records its settings and the characters added to it.
using System.Collections.Generic;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine
{
    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
        public string styleName { get; set; }
        public int pointSize { get; set; }
        public float scale { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4122, RASTER = 4118, SDF = 4134, SDF8 = 8230, SDF16 = 16422, SDF32 = 32806, SDFAA_HINTED = 4169, SDFAA = 4165 }
}

namespace UnityEngine.TextCore.Text
{
    public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }

    public class TextAsset : ScriptableObject { }

    public class FontAsset : TextAsset
    {
        readonly HashSet<uint> m_Characters = new HashSet<uint>();

        public Font sourceFontFile { get; private set; }
        public FaceInfo faceInfo { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public List<FontAsset> fallbackFontAssetTable { get; set; }
        public bool getFontFeatures { get; set; } = true;
        public int atlasWidth { get; private set; }
        public int atlasHeight { get; private set; }
        public int atlasPadding { get; private set; }
        public GlyphRenderMode atlasRenderMode { get; private set; }

        public static FontAsset CreateFontAsset(Font font) => CreateFontAsset(font, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024, AtlasPopulationMode.Dynamic, true);

        public static FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            if (font == null) return null;
            var asset = CreateInstance<FontAsset>();
            asset.name = font.name;
            asset.sourceFontFile = font;
            // Line metrics are computed, not read from the font file: the line height is 1.2 times
            // the sampling size and the ascent and descent lines stay 0, whereas Unity takes them
            // from the font's face.
            asset.faceInfo = new FaceInfo { familyName = font.name, styleName = "Regular", pointSize = samplingPointSize, scale = 1f, lineHeight = samplingPointSize * 1.2f };
            asset.atlasPadding = atlasPadding; asset.atlasRenderMode = renderMode; asset.atlasWidth = atlasWidth; asset.atlasHeight = atlasHeight;
            asset.atlasPopulationMode = atlasPopulationMode;
            return asset;
        }

        // No operating-system fonts are reachable here, so a face asked for by family name is not found.
        public static FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90) => null;

        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            missingCharacters = string.Empty;
            if (characters == null) return false;
            if (sourceFontFile == null || atlasPopulationMode == AtlasPopulationMode.Static) { missingCharacters = characters; return false; }
            // Every character counts as added, with no check that the font file has a glyph for
            // it. missingCharacters stays empty, unlike Unity, which reports the characters the
            // font lacks.
            foreach (var c in characters) m_Characters.Add(c);
            return true;
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => HasCharacter((uint)character, searchFallbacks, tryAddCharacter);

        public bool HasCharacter(uint character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (m_Characters.Contains(character)) return true;
            if (tryAddCharacter && sourceFontFile != null && atlasPopulationMode != AtlasPopulationMode.Static) { m_Characters.Add(character); return true; }
            if (searchFallbacks && fallbackFontAssetTable != null)
                foreach (var f in fallbackFontAssetTable) if (f != null && f != this && f.HasCharacter(character, false, tryAddCharacter)) return true;
            return false;
        }

    }
}
