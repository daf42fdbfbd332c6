/*
 * Builds and caches the UI Toolkit font faces for each weight key, from the platform's installed
 * families or from a bundled typeface loaded through Resources. The chosen typeface comes from the
 * launch line, the saved preference or the platform default, and is resolved once into a static
 * field. Apply walks a tree and sets each element's face from its weight classes, and marks some
 * classes for the story or rounded faces. Every face built for a UI weight is recorded against its
 * key, so SetTypeface can find inline faces on screen and swap them for the same weight of the new
 * typeface. Warm fills atlases ahead of use, one face per call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // Fonts for the UI Toolkit screens. Each face is built from the platform's own UI fonts
    // (the Windows families on Windows, macOS/Linux/mobile faces elsewhere) or from a bundled
    // typeface the player has chosen. Everything is created lazily and cached.
    public static class UiFonts
    {
        /// <summary>
        /// Only the Windows player and editor count as Windows; every other platform uses the
        /// longer family lists below.
        /// </summary>
        private static readonly bool OnWindows = Application.platform == RuntimePlatform.WindowsPlayer
                                                 || Application.platform == RuntimePlatform.WindowsEditor;

        // Tried in order; the first that resolves on this device wins.
        private static readonly string[] Families = OnWindows
            ? new[] { "Segoe UI", "Arial" }
            : new[] { "Avenir Next", "Segoe UI", "Helvetica Neue", "Arial", "Roboto", "Noto Sans" };

        // The extra faces every system face carries as fallbacks, in order. A glyph a typeface
        // lacks renders from the first of these that has it.
        private static readonly string[] SymbolFamilies = OnWindows
            ? new[] { "Segoe UI Symbol" }
            : new[] { "Apple Symbols", "Menlo", "Segoe UI Symbol", "Arial Unicode MS", "Noto Sans Symbols" };

        /// <summary>
        /// Used only through the "Mono" key, so monospace is always a system face and never
        /// bundled.
        /// </summary>
        private static readonly string[] MonoFamilies = OnWindows
            ? new[] { "Consolas", "Courier New" }
            : new[] { "Menlo", "Consolas", "Courier New", "Droid Sans Mono", "Roboto Mono", "Noto Sans Mono" };

        /// <summary>
        /// System faces by weight key, including "Mono". These faces do not depend on the chosen
        /// typeface, so they survive typeface switches. A failed lookup is cached as default and is
        /// not retried.
        /// </summary>
        private static readonly Dictionary<string, FontDefinition> faces = new Dictionary<string, FontDefinition>();

        /// <summary>
        /// Null until Symbols first runs. MissingTextGlyphs also uses it to tell symbol fallbacks
        /// apart from the other fallbacks.
        /// </summary>
        private static List<FontAsset> symbols;

        // The typefaces a player can choose, by id and display name. The first is the
        // platform's own; the others are bundled.
        public static readonly (string id, string name)[] Typefaces =
        {
            ("system",           "System fonts"),
            ("nunito-sans",      "Nunito Sans"),
            ("red-hat-display",  "Red Hat Display"),
            ("inter",            "Inter"),
        };

        // Bundled typefaces whose glyphs are scaled to sit with the other faces.
        private static readonly Dictionary<string, float> TypefaceScale = new Dictionary<string, float>
        {
            ["inter"] = 0.94f,
        };

        // The elements, by class, whose text is set in the bundled story face.
        // Add a class here when a screen moves onto this face; nothing else changes.
        private static readonly string[] StoryClasses =
        {
            "fr-calendar-month", "round-word", "fr-slot-name", "fr5-assign-word",
            "fr5-hex-tab-word", "fr-page-title", "fr-page-label", "fr-info-title",
            "fr-info-name", "fr-raze-title", "fr-raze-choice", "fr-hold-choice",
            "filter-menu-title", "fr5-tracker-title", "fr5-box-title",
            "fr5-list-total", "fr-mission-title", "fr-mission-tag",
            "palette-tile-name", "sb-title", "sb-row-name", "sb-station-title",
            "sb-station-label", "sb-h3-small", "sb-modal-title", "sb-bench-title",
            "sb-bench-name", "sb-process-label", "sb-ask-title", "sb-bench-job-name",
            "plant-info-title", "coach-name", "fr-coach-name", "report-mobile-title",
        };

        /// <summary>
        /// Story faces load from the bundled folder of this id, whatever typeface is chosen.
        /// </summary>
        private const string StoryId = "fraunces";

        // The elements, by class, whose text is set in the bundled rounded face.
        private static readonly string[] RoundedClasses =
        {
            "coach-line", "fr-coach-line",
        };

        private const string RoundedId = "nunito-sans";

        /// <summary>
        /// Null entries are cached too, so a missing rounded file is logged once and not loaded
        /// again.
        /// </summary>
        private static readonly Dictionary<string, FontDefinition?> roundedFaces = new Dictionary<string, FontDefinition?>();

        /// <summary>
        /// Applied to every story weight through the asset's face scale.
        /// </summary>
        private const float StoryScale = 0.95f;

        /// <summary>
        /// Warm indexes these after the UI weights, so index 5 is Medium, 6 Demi Bold and 7 Bold.
        /// </summary>
        private static readonly string[] StoryKeys = { "Medium", "Demi Bold", "Bold" };
        /// <summary>
        /// Keyed by weight key. Like the other caches, it keeps null results.
        /// </summary>
        private static readonly Dictionary<string, FontDefinition?> storyFaces = new Dictionary<string, FontDefinition?>();

        // A player's choice is remembered here, and may be named on the launch line
        // instead, to hold a screen to one typeface: -uiFont red-hat-display.
        public const string PreferenceKey = "ui-typeface";
        /// <summary>
        /// Read through LaunchArguments.Value; it is null when the flag is absent.
        /// </summary>
        private const string LaunchFlag = "-uiFont";

        // Resolved once, kept thereafter.
        private static string typeface;
        /// <summary>
        /// Maps each system face, and each face of the chosen bundled typeface, back to its weight
        /// key. Story and rounded assets are never entered, so SetTypeface leaves elements set in
        /// those faces alone.
        /// </summary>
        private static readonly Dictionary<FontAsset, string> keyOfAsset = new Dictionary<FontAsset, string>();

        // The weights every bundled typeface ships, as file suffixes.
        private static readonly string[] BundledWeights = { "regular", "medium", "semibold", "bold", "heavy" };
        /// <summary>
        /// Keyed "typeface/weight key", e.g. "inter/Bold", so each typeface keeps its own assets
        /// and switching back reuses them.
        /// </summary>
        private static readonly Dictionary<string, FontDefinition?> bundled = new Dictionary<string, FontDefinition?>();

        /// <summary>
        /// Phones and tablets start in Inter, other platforms in the system fonts.
        /// </summary>
        public static string DefaultTypeface => Application.isMobilePlatform ? "inter" : "system";

        // The typeface the screens are set in: the launch line's, else the remembered choice,
        // else the default. Resolved once and held until SetTypeface changes it.
        public static string Typeface
        {
            // The first read decides the value for the rest of the run. Only SetTypeface, and
            // SystemFace briefly, write the field after that.
            get
            {
                // A cached value skips the launch line and the preferences entirely.
                if (typeface != null) return typeface;
                // A launch-line value that names no typeface of this build is reported
                // and the remembered choice is used instead.
                var named = LaunchArguments.Value(LaunchFlag);
                if (named != null && !Known(named))
                    Debug.LogError($"UI fonts: {LaunchFlag} {named} is not a typeface of this build. "
                                   + $"Use one of: {string.Join(", ", Ids())}. Using the system fonts.");
                // The remembered choice is read both when the flag is absent and when it names an
                // unknown id.
                if (named == null || !Known(named))
                {
                    // Any exception while reading preferences falls back to the platform default.
                    try { named = DevicePrefs.GetString(PreferenceKey, DefaultTypeface); }
                    catch (Exception) { named = DefaultTypeface; }
                }
                // A saved id that is no longer in Typefaces also falls back to the default.
                var found = Known(named) ? named : DefaultTypeface;
                typeface = found;
                return found;
            }
        }

        // Switches the UI face at once, and restyles everything already on screen to
        // it. The choice is remembered for the next run. Returns what's missing on
        // disk, else null.
        public static string SetTypeface(string id)
        {
            // An unknown id is neither saved nor applied.
            if (!Known(id)) return $"{id} is not a typeface of this build.";
            try
            {
                // The choice is saved before the no-change check, so picking the current face
                // still persists it.
                DevicePrefs.SetString(PreferenceKey, id);
                DevicePrefs.Save();
            }
            catch (Exception) { /* unsaved still holds for this run */ }
            // Reading Typeface here resolves it first if nothing has read it yet.
            if (id == Typeface) return null;
            // Assigned before Missing and Restyle run, so FaceFor and Bundled resolve against the
            // new id.
            typeface = id;
            // Only reported. Each weight whose file is absent falls back to the system face on its
            // own inside FaceFor.
            var missing = Missing(id);
            var changed = 0;

            // Every element that was given one of these faces inline is given the
            // same weight of the new typeface. Elements with no such face keep theirs.
            void Restyle(VisualElement root)
            {
                // Runs through the whole tree under the root; changed counts the elements actually
                // given a new face.
                root.Query().ForEach(element =>
                {
                    var style = element.style.unityFontDefinition;
                    // Skips elements with no inline font, whose keyword is not Undefined, and
                    // inline definitions that hold no asset.
                    if (style.keyword != StyleKeyword.Undefined || style.value.fontAsset == null) return;
                    if (!keyOfAsset.TryGetValue(style.value.fontAsset, out var key)) return;
                    // The same weight key under the new typeface, e.g. an element on the system
                    // "Bold" gets "inter/Bold" after a switch to inter.
                    var repicked = FaceFor(key);
                    // If the new typeface yields nothing for this weight, the element keeps its
                    // current face.
                    if (repicked.fontAsset == null && repicked.font == null) return;
                    element.style.unityFontDefinition = repicked;
                    changed++;
                });
            }
            // The panels of every document, and every styled root that is not on a panel
            // at the moment, so it is already in the new typeface when it returns.
            foreach (var document in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Documents whose root is not on a panel are skipped here. Panels found now join
                // those recorded earlier by Remember.
                var panel = document.rootVisualElement?.panel;
                if (panel != null) panels.Add(panel);
            }
            // Panels from earlier Apply calls are walked even if their document is no longer
            // found.
            foreach (var panel in panels) Restyle(panel.visualTree);
            // Collected roots are dropped first, so only live ones remain.
            styledRoots.RemoveAll(reference => !reference.TryGetTarget(out _));
            foreach (var reference in styledRoots)
                if (reference.TryGetTarget(out var root) && root.panel == null) Restyle(root);

            // The count covers both panels and detached roots.
            Debug.Log($"UI fonts: typeface {Name(id)}; {changed} elements restyled.");
            return missing;
        }

        // What of a bundled typeface is missing from this build, else null.
        public static string Missing(string id)
        {
            // The system typeface has no bundled files to check.
            if (id == "system") return null;
            // Stops at the first absent weight, checked in BundledWeights order, and names only
            // that file.
            foreach (var weight in BundledWeights)
                if (Resources.Load<Font>(BundledPath(id, weight)) == null)
                    return $"{Name(id)} is not complete in this build: {BundledPath(id, weight)} is missing. "
                           + "The system fonts stand in.";
            return null;
        }

        public static string Name(string id)
        {
            // An unknown id comes back unchanged as its own name.
            foreach (var (i, name) in Typefaces) if (i == id) return name;
            return id;
        }

        private static bool Known(string id)
        {
            foreach (var (i, _) in Typefaces) if (i == id) return true;
            return false;
        }

        private static IEnumerable<string> Ids()
        {
            foreach (var (i, _) in Typefaces) yield return i;
        }

        /// <summary>
        /// For example, ("inter", "bold") gives "UI/Fonts/inter/inter-bold", a Resources path with
        /// no extension.
        /// </summary>
        private static string BundledPath(string id, string weight) => $"UI/Fonts/{id}/{id}-{weight}";

        /// <summary>
        /// Each read goes through FaceFor, so these follow the current typeface; the assets
        /// underneath are cached.
        /// </summary>
        public static FontDefinition Regular   => FaceFor("Regular");
        public static FontDefinition Medium    => FaceFor("Medium");
        public static FontDefinition DemiBold  => FaceFor("Demi Bold");
        public static FontDefinition Bold      => FaceFor("Bold");
        public static FontDefinition Heavy     => FaceFor("Heavy");
        /// <summary>
        /// Only this call builds the "Mono" entry of faces. The family list is ignored on later
        /// cache hits.
        /// </summary>
        public static FontDefinition Mono      => Face("Mono", MonoFamilies, "Regular");

        // The bundled story face, in the weight closest to the key.
        private static FontDefinition? Story(string key)
        {
            // A cached null means the file was already found missing.
            if (storyFaces.TryGetValue(key, out var cached)) return cached;
            // Demi Bold maps to semibold, Bold and Heavy to bold, and every other key, Regular
            // included, to medium.
            var weight = key == "Demi Bold" ? "semibold" : key == "Bold" || key == "Heavy" ? "bold" : "medium";
            // The assignment stores the result, null included, and returns it.
            return storyFaces[key] = FixedFace(StoryId, weight, key, scale: StoryScale,
                "names and titles use the plain face");
        }

        // The bundled rounded face, in the weight the key names.
        private static FontDefinition? Rounded(string key)
        {
            if (roundedFaces.TryGetValue(key, out var cached)) return cached;
            // Each key maps to the rounded file of the same weight; keys not listed get regular.
            var weight = key == "Medium" ? "medium" : key == "Demi Bold" ? "semibold"
                       : key == "Bold" ? "bold" : key == "Heavy" ? "heavy" : "regular";
            // The scale of 1 keeps the rounded face at its own size.
            return roundedFaces[key] = FixedFace(RoundedId, weight, key, scale: 1f,
                "Aunty's lines use the plain face");
        }

        // One bundled face at its own scale, with the system face of the same weight as its
        // fallback, or the symbol faces where there is none. Null where the file is missing.
        private static FontDefinition? FixedFace(string id, string weight, string key,
                                                 float scale, string otherwise)
        {
            var ttf = Resources.Load<Font>(BundledPath(id, weight));
            // The face samples at 90 points with 9 padding on 1024 by 1024 atlases, fills them
            // dynamically and allows more atlases. A missing file skips creation.
            var asset = ttf == null ? null : FontAsset.CreateFontAsset(ttf, 90, 9, GlyphRenderMode.SDFAA,
                                                                       1024, 1024, AtlasPopulationMode.Dynamic, true);
            if (asset == null)
            {
                Debug.LogError($"UI fonts: {BundledPath(id, weight)} is not in this build, "
                               + $"or Unity could not load it; {otherwise}.");
                return null;
            }

            // Names the asset after its file, e.g. "fraunces-bold".
            asset.name = $"{id}-{weight}";
            // faceInfo is a struct, so it is copied, changed and assigned back. Changing the copy
            // alone would leave the asset unscaled.
            var info = asset.faceInfo; info.scale = scale; asset.faceInfo = info;

            // A new asset may have no fallback table, so one is created before adding to it.
            asset.fallbackFontAssetTable ??= new List<FontAsset>();
            // The fallback is resolved as if the system typeface were chosen, so a bundled choice
            // never becomes the story face's fallback.
            var system = SystemFace(key);
            // The system face already carries the symbol faces, so they are added directly only
            // when it is absent.
            if (system.fontAsset != null) asset.fallbackFontAssetTable.Add(system.fontAsset);
            else asset.fallbackFontAssetTable.AddRange(Symbols());
            return FontDefinition.FromSDFFont(asset);
        }

        /// <summary>
        /// True for any element carrying one of StoryClasses, and for buttons under a seed bank
        /// dialog.
        /// </summary>
        private static bool TakesStoryFace(VisualElement element)
        {
            foreach (var storyClass in StoryClasses)
                if (element.ClassListContains(storyClass)) return true;

            // Buttons inside the seed bank's dialog take the story face too.
            return element is Button && InSeedBank(element);
        }

        // The bundled face an element's text is set in, walking outward until an element
        // takes a fixed face or carries an inline font of its own; null where none applies.
        public static string FixedFaceOf(VisualElement element)
        {
            // Starts at the element itself and climbs through its ancestors.
            for (var at = element; at != null; at = at.parent)
            {
                // At each level the story classes win over the rounded ones.
                if (TakesStoryFace(at)) return StoryId;
                if (TakesRoundedFace(at)) return RoundedId;
                // An inline font, or a keyword other than Null, ends the search, since that
                // element's own font governs the text below it.
                if (at.style.unityFontDefinition.keyword != StyleKeyword.Null) return null;
            }
            return null;
        }

        private static bool TakesRoundedFace(VisualElement element)
        {
            foreach (var roundedClass in RoundedClasses)
                if (element.ClassListContains(roundedClass)) return true;
            return false;
        }

        internal static bool InSeedBank(VisualElement element)
        {
            // Starts at the parent, so the dialog element itself is not counted.
            for (var at = element.parent; at != null; at = at.parent)
                if (at.ClassListContains("sb-dialog")) return true;
            return false;
        }

        // The face for a weight key: the chosen bundled typeface where it has one,
        // else the platform's own face of that weight.
        private static FontDefinition FaceFor(string key)
        {
            // Reading Typeface may resolve it here. Mono never looks for a bundled file.
            if (key != "Mono" && Typeface != "system")
            {
                var own = Bundled(key);
                // A null from Bundled, for a missing file or a failed asset, drops through to the
                // system face of the same key.
                if (own.HasValue) return own.Value;
            }
            switch (key)
            {
                case "Regular":
                    // Each case passes its key plus the styles to try in order; the key also names
                    // the cache entry.
                    return Face("Regular", "Regular");
                case "Medium":
                    // On Windows the Medium key asks only for Regular, so it gets its own asset of
                    // that style cached under "Medium".
                    return OnWindows ? Face("Medium", "Regular") : Face("Medium", "Medium", "Regular");
                case "Demi Bold":
                    // Demi Bold tries Semibold and then Bold, with "Demi Bold" also tried first
                    // off Windows.
                    return OnWindows ? Face("Demi Bold", "Semibold", "Bold")
                                     : Face("Demi Bold", "Demi Bold", "Semibold", "Bold");
                case "Bold":
                    return Face("Bold", "Bold");
                case "Heavy":
                    // Heavy tries Black and then Bold, and the system Bold face is then put first
                    // in its fallback chain.
                    return WithFallback(OnWindows ? Face("Heavy", "Black", "Bold")
                                                  : Face("Heavy", "Heavy", "Black", "Bold"), "Bold");
                default:
                    // Any key not named above is treated as Mono.
                    return Mono;
            }
        }

        private static FontDefinition? Bundled(string key)
        {
            // The cache key includes the typeface, so entries for other typefaces stay valid after
            // a switch.
            var cacheKey = Typeface + "/" + key;
            if (bundled.TryGetValue(cacheKey, out var cached)) return cached;
            // A null result is stored as well, so a missing weight is logged only once per
            // typeface.
            return bundled[cacheKey] = LoadBundled(key);
        }

        // One weight of the chosen bundled typeface, with the system face of the same
        // weight as its fallback, or the symbol faces where there is none.
        private static FontDefinition? LoadBundled(string key)
        {
            // Unlisted keys, Regular included, use the regular file.
            var weight = key == "Medium" ? "medium" : key == "Demi Bold" ? "semibold"
                       : key == "Bold" ? "bold" : key == "Heavy" ? "heavy" : "regular";
            // Resolved against the typeface current at the time, which SetTypeface has already
            // updated.
            var ttf = Resources.Load<Font>(BundledPath(Typeface, weight));
            if (ttf == null)
            {
                Debug.LogError($"UI fonts: {BundledPath(Typeface, weight)} is not in this build; "
                               + $"the system {key} face stands in.");
                return null;
            }
            var asset = FontAsset.CreateFontAsset(ttf, 90, 9, GlyphRenderMode.SDFAA,
                                                  1024, 1024, AtlasPopulationMode.Dynamic, true);
            if (asset == null)
            {
                Debug.LogError($"UI fonts: Unity could not make a font asset from {BundledPath(Typeface, weight)}; "
                               + $"the system {key} face stands in.");
                return null;
            }

            asset.name = $"{Typeface}-{weight}";
            // Only typefaces listed in TypefaceScale are rescaled, e.g. every inter weight to
            // 0.94; the others keep 1.
            if (TypefaceScale.TryGetValue(Typeface, out var scale))
            {
                var info = asset.faceInfo; info.scale = scale; asset.faceInfo = info;
            }

            asset.fallbackFontAssetTable ??= new List<FontAsset>();
            // SystemFace sets the typeface to system for the call, so this cannot recurse back
            // into Bundled.
            var system = SystemFace(key);
            if (system.fontAsset != null) asset.fallbackFontAssetTable.Add(system.fontAsset);
            else asset.fallbackFontAssetTable.AddRange(Symbols());
            // Registered so a later SetTypeface can find elements using this asset and remap them.
            keyOfAsset[asset] = key;
            return FontDefinition.FromSDFFont(asset);
        }

        // The platform's own face for a weight key, whatever typeface is chosen.
        private static FontDefinition SystemFace(string key)
        {
            // Saves the raw field, not the property, so an unresolved null is restored as null and
            // resolved later.
            var chosen = typeface;
            typeface = "system";
            // The finally restores the choice even if building the face throws.
            try { return FaceFor(key); }
            finally { typeface = chosen; }
        }

        /// <summary>
        /// Uses the interface families in their fixed order.
        /// </summary>
        private static FontDefinition Face(string key, params string[] styles) => Face(key, Families, styles);

        // The first family and style that resolve on this device, with the symbol faces
        // chained on; a Regular stands in where no asked-for style exists.
        private static FontDefinition Face(string key, string[] families, params string[] styles)
        {
            // The cache is keyed by weight key alone, so the first call for a key fixes its
            // families and styles.
            if (faces.TryGetValue(key, out var cached)) return cached;

            FontAsset asset = null;
            // Families are the outer loop, so the first family in any listed style beats a later
            // family. On Windows, Demi Bold tries Segoe UI Semibold, then Segoe UI Bold, then
            // Arial.
            foreach (var family in families)
            {
                foreach (var style in styles)
                {
                    asset = FontAsset.CreateFontAsset(family, style, 90);
                    if (asset != null) break;
                }
                if (asset != null) break;
            }
            // The Regular fallback runs only when Regular was not already among the styles tried.
            if (asset == null && Array.IndexOf(styles, "Regular") < 0)
            {
                foreach (var family in families)
                {
                    if ((asset = FontAsset.CreateFontAsset(family, "Regular", 90)) != null)
                    {
                        Debug.Log($"No {key} face of the interface fonts; {family} Regular stands in.");
                        break;
                    }
                }
            }
            if (asset == null)
            {
                Debug.LogWarning($"No system font for {key}; using the default interface font.");
                // Caches an empty definition, so the warning appears once. Apply and Restyle skip
                // such empty faces.
                return faces[key] = default;
            }

            asset.fallbackFontAssetTable ??= new List<FontAsset>();
            // Every system face shares the same symbol asset instances as its last fallbacks.
            asset.fallbackFontAssetTable.AddRange(Symbols());
            // Lets SetTypeface map elements on system faces to the chosen bundled typeface.
            keyOfAsset[asset] = key;
            return faces[key] = FontDefinition.FromSDFFont(asset);
        }

        // Every weight that is warmed ahead of use.
        private static readonly string[] WarmFaces = { "Regular", "Medium", "Demi Bold", "Bold", "Heavy" };

        // The characters added to each warmed face's atlas.
        private const string WarmCharacters =
            " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz"
            + "{|}~ʻĀĒĪŌŪāēīōū·–—…‘’“”°×";

        // Warms one face: indexes past the UI weights name the story weights. Returns
        // false where the index names no face.
        public static bool Warm(int index)
        {
            // The valid range is 0 to 7: five UI weights, then three story weights.
            if (index < 0 || index >= WarmFaces.Length + StoryKeys.Length) return false;
            using (PerfMarkers.Load("FontWarm").Auto())
            {
                // A missing story file yields null through the ?. operator, and nothing is warmed,
                // yet the call still returns true.
                var asset = index < WarmFaces.Length
                    ? FaceFor(WarmFaces[index]).fontAsset
                    : Story(StoryKeys[index - WarmFaces.Length])?.fontAsset;
                if (asset != null)
                {
                    // Adds the listed characters to the atlas now, so first use does not have to
                    // render them.
                    asset.TryAddCharacters(WarmCharacters, out _, true);
                    asset.getFontFeatures = false;
                }
            }
            return true;
        }

        // Puts the face for another key at the front of a face's fallback chain.
        private static FontDefinition WithFallback(FontDefinition face, string key)
        {
            // Resolved under the current typeface, after the face itself has been built.
            var other = FaceFor(key).fontAsset;
            var chain = face.fontAsset?.fallbackFontAssetTable;
            // Skips the insert when the other face would be the face itself or is already in the
            // chain.
            if (chain != null && other != null && other != face.fontAsset && !chain.Contains(other))
                chain.Insert(0, other);
            return face;
        }

        // The characters of the text that neither the face nor its fallbacks (bar the symbol
        // faces) can draw; only the face itself is asked where ownFaceOnly is set.
        public static string MissingTextGlyphs(FontDefinition face, string text, bool ownFaceOnly = false)
        {
            var asset = face.fontAsset;
            // A face without an asset draws nothing, so the whole text is reported.
            if (asset == null) return text;

            var chain = new List<FontAsset> { asset };
            if (!ownFaceOnly && asset.fallbackFontAssetTable != null)
            {
                // Symbol faces are left out of the chain, so characters only they can draw still
                // count as missing.
                foreach (var fallback in asset.fallbackFontAssetTable)
                    if (fallback != null && (symbols == null || !symbols.Contains(fallback)))
                        chain.Add(fallback);
            }

            var missing = new StringBuilder();
            // Each asset is asked on its own; an empty text returns an empty string.
            foreach (var character in text)
                if (!chain.Exists(candidate => candidate.HasCharacter(character, false, true)))
                    missing.Append(character);
            return missing.ToString();
        }

        // The symbol faces that resolve on this device, built once.
        private static List<FontAsset> Symbols()
        {
            // The list is built once; it stays cached even when empty because no symbol family
            // resolved.
            if (symbols != null) return symbols;
            symbols = new List<FontAsset>();
            foreach (var family in SymbolFamilies)
            {
                var asset = FontAsset.CreateFontAsset(family, "Regular", 90);
                if (asset != null) symbols.Add(asset);
            }
            return symbols;
        }

        // The panels styled roots were on, and the roots styled while on no panel,
        // for SetTypeface to restyle.
        private static readonly List<WeakReference<VisualElement>> styledRoots = new List<WeakReference<VisualElement>>();
        /// <summary>
        /// Panels are held strongly, while detached roots are held only weakly.
        /// </summary>
        private static readonly HashSet<IPanel> panels = new HashSet<IPanel>();

        private static void Remember(VisualElement root)
        {
            // A root on a panel is covered through that panel, so it is not kept as a root.
            if (root.panel != null) { panels.Add(root.panel); return; }
            // Pruning happens only once 512 entries exist, and the new root is added whether or
            // not pruning freed space.
            if (styledRoots.Count >= 512)   // dead references are pruned before the list grows further
                styledRoots.RemoveAll(reference => !reference.TryGetTarget(out _));
            styledRoots.Add(new WeakReference<VisualElement>(root));
        }

        // Replaces the built-in button class with the screens' own "btn" class.
        public static void NormalizeButtons(VisualElement root)
        {
            // Only buttons that still carry the built-in class are matched, so a second call
            // changes nothing.
            root.Query<Button>(className: Button.ussClassName).ForEach(button =>
            {
                button.RemoveFromClassList(Button.ussClassName);
                button.AddToClassList("btn");
            });
        }

        // Sets the face of every element under the root from its weight classes, with the
        // story and rounded faces for the elements that take them, and remembers the root
        // for later typeface changes.
        public static void Apply(VisualElement root)
        {
            // The button classes are swapped before the walk, so the faces are chosen against the
            // classes the screens use.
            NormalizeButtons(root);
            Remember(root);
            root.Query().ForEach(element =>
            {
                // The heaviest class wins: an element with both w7 and w5 gets Bold. With no
                // weight class and no mono class, the face is null.
                FontDefinition? face =
                    element.ClassListContains("w8") ? Heavy
                    : element.ClassListContains("w7") ? Bold
                    : element.ClassListContains("w6") ? DemiBold
                    : element.ClassListContains("w5") ? Medium
                    : element.ClassListContains("mono") ? Mono
                    : (FontDefinition?)null;

                if (TakesStoryFace(element))
                {
                    // The story face has three weights: w8 and w7 map to Bold, w6 to Demi Bold,
                    // and everything else to Medium.
                    var story = Story(element.ClassListContains("w8") || element.ClassListContains("w7") ? "Bold"
                                    : element.ClassListContains("w6") ? "Demi Bold" : "Medium");
                    // If the story file is missing, the element keeps the weight face chosen
                    // above.
                    face = story ?? face;
                }
                else if (TakesRoundedFace(element))
                {
                    // The rounded face follows the weight classes one to one and defaults to
                    // Regular.
                    var rounded = Rounded(element.ClassListContains("w8") ? "Heavy"
                                        : element.ClassListContains("w7") ? "Bold"
                                        : element.ClassListContains("w6") ? "Demi Bold"
                                        : element.ClassListContains("w5") ? "Medium" : "Regular");
                    // As with the story face, a missing rounded file leaves the weight face in
                    // place.
                    face = rounded ?? face;
                }
                // A face is set only where it has a font asset or a font.
                if (face is { } v && (v.fontAsset != null || v.font != null))
                    element.style.unityFontDefinition = v;
            });
        }
    }
}
