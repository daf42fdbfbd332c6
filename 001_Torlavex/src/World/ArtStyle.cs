/*
 * Chooses the active art style from a fixed table of presets and pushes its values into global
 * shader properties and renderer settings. On first use, the static constructor reads the launch
 * arguments. The -artStyleTune entries are written into the shared preset objects first; then
 * -artStyle is resolved against the tier's default, and the class subscribes to server feature
 * switch changes. Set and SwitchesChanged change the shared static index, call Apply, then raise
 * Changed. Apply falls back to the first style when the switches forbid the current one, writes
 * every shader vector, adjusts upscaler sharpness and ambient occlusion, refreshes contact
 * shadows, and rebuilds the ground clipmap only when the flat value in effect changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.Ground;
using Torlavex.Net;
using Torlavex.Vegetation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace Torlavex.World
{
    /// <summary>
    /// User art style: post-grading and renderer presets over the tier's look.
    ///
    /// Styles:
    ///   painterly       the game's look before styles: soft haze, lifted shade, warm light, cool shadow
    ///   painterly-clear the look today tuned for small, bright screens: less haze near the player, deeper shade, light sharpening
    ///   crisp           a clear-day photograph: more contrast, clear air near the player, true colour, sharpening
    ///   detailed        crisp natural plus ambient occlusion and local contrast, for leaf, rock and ground detail
    ///   graphic         clean and illustrative: dark outlines along silhouettes, richer colour, flatter light, little haze
    ///   cel             cartoon: the sun in hard bands, crowns as solid masses, flat colour, dark ink lines, a banded sky;
    ///                   launched only together with a tune
    ///   photoreal       contact shadows, ambient occlusion, crown gaps, colour variety, true colour, clear air,
    ///                   bloom and a lens vignette; the photoreal tier opens with it
    ///
    /// Launch: -artStyle name and -artStyleTune ID.LEVER=VALUE,... . Torlavex.World.ArtStyle.Set(int index).
    /// </summary>
    public sealed class ArtStyle
    {
        /// <summary>
        /// The order of this table is part of its contract. Index 0 is the fallback used by
        /// DefaultIndex, Resolve callers, SwitchesChanged and Apply, and Index, Set and Parse all
        /// speak in positions here. The entries are shared mutable instances, so values written by
        /// Tune last for the whole run.
        /// </summary>
        public static readonly ArtStyle[] All =
        {
            new ArtStyle { Id = "painterly",       Tooltip = "The game's look before styles: soft haze, lifted shade, warm light and cool shadow" },
            new ArtStyle
            {
                Id = "painterly-clear",
                Tooltip = "Today's look for small, bright screens: less haze near the player, deeper shade, light sharpening",
                Contrast = 0.4f, Vibrance = 0.12f, LiftCut = 0.6f, Sharpen = 0.25f,
                HazeAmount = 0.7f, HazeStart = 1.5f, Visibility = 1.4f, Ambient = 0.85f, UpscaleSharpness = 1f
            },
            new ArtStyle
            {
                Id = "crisp",
                Tooltip = "A clear-day photograph: more contrast, clear air near the player, true colour, sharpening",
                Contrast = 0.5f, Vibrance = 0.1f, LiftCut = 0.6f, SplitCut = 0.5f, Sharpen = 0.3f, Clarity = 0.25f,
                HazeAmount = 0.5f, HazeStart = 2f, Visibility = 2f, Ambient = 0.85f, UpscaleSharpness = 1f
            },
            new ArtStyle
            {
                Id = "detailed",
                Tooltip = "Crisp natural with ambient occlusion and stronger local contrast, for leaf, rock and ground detail",
                Contrast = 0.45f, Vibrance = 0.08f, LiftCut = 0.6f, SplitCut = 0.5f,
                Sharpen = 0.4f, Clarity = 0.35f,
                HazeAmount = 0.55f, HazeStart = 2f, Visibility = 2f, Ambient = 0.9f,
                Occlusion = true, UpscaleSharpness = 1f
            },
            new ArtStyle
            {
                Id = "graphic",
                Tooltip = "Clean and illustrative: thin dark silhouette lines, richer colour, flatter light, little haze",
                Contrast = 0.45f, Vibrance = 0.35f, LiftCut = 0.5f, SplitCut = 0.4f, Sharpen = 0.3f, Edges = 1f,
                HazeAmount = 0.5f, HazeStart = 1.5f, Visibility = 1.6f, Ambient = 1.1f, UpscaleSharpness = 1f
            },
            new ArtStyle
            {
                Id = "cel", TuneOnly = true,
                Tooltip = "Cartoon: the sun in hard bands, crowns as solid masses, flat colour, dark ink lines, a banded sky",
                Cel = true,
                Contrast = 0.25f, Vibrance = 0.15f, LiftCut = 0.7f, SplitCut = 0.6f,
                Ink = 1f, InkWidth = 2.5f, SkyBands = 6f, InkFrom = 0.02f, InkFull = 0.06f,
                InkFromMetres = 3.5f, InkFullMetres = 7f, InkThin = 0.2f, InkTone = 0.15f, InkMax = 0.1f,
                CloudBlur = 10f, FillReach = 4f, FillRange = 0.12f, ShadeFloor = 0.04f,
                BandLow = 0.3f, BandHigh = 0.8f, BandMid = 0.6f, ShadeLight = 0.3f, GroundShade = 0.4f,
                CrownReach = 3f,
                HazeAmount = 0.7f, HazeStart = 1.5f, Visibility = 1.3f, Ambient = 1.15f
            },
            new ArtStyle
            {
                Id = "photoreal",
                Tooltip = "Photographic: ambient occlusion and contact shadows that ground things, true colour, clear air, bloom, a lens vignette",
                Real = true,
                Contrast = 0.35f, LiftCut = 1f, SplitCut = 1f, Contact = 1f, ContactReach = 1f, Sheen = 1.3f,
                Occlusion = true, OcclusionRadius = 1f, OcclusionDirect = 0.35f,
                CrownGaps = 0.35f, VarietyShape = 1f, VarietySpread = 3f, VarietyDry = 0.6f,
                GrassNear = 15f,
                HazeAmount = 0.25f, HazeStart = 2.5f, Visibility = 3f, Ambient = 0.7f, Exposure = 1.3f,
                Bloom = 1f, Vignette = 0.35f
            }
        };

        /// <summary>
        /// Find matches this case-insensitively after trimming the request, but Allowed compares it
        /// exactly against "cel" and "photoreal".
        /// </summary>
        public string Id;
        public string Tooltip;
        /// <summary>
        /// Resolve refuses to launch a style marked with this unless -artStyleTune was passed, and
        /// falls back instead.
        /// </summary>
        public bool TuneOnly;
        public float Contrast;
        public float Vibrance;
        public float LiftCut;
        public float SplitCut;
        public float Sharpen;
        public float Clarity;
        public float Edges;
        public bool Occlusion;
        /// <summary>
        /// Null leaves the upscaler sharpness to the pipeline asset. A tune value below zero sets
        /// null, and any other value is clamped to 0..1 when applied.
        /// </summary>
        public float? UpscaleSharpness;
        /// <summary>
        /// Apply sends Flat, FillReach, ShadeFloor, Levels and GreenSaturation only while this is
        /// set; otherwise it sends neutral values (1 or 0).
        /// </summary>
        public bool Cel;
        public float GroundShade;
        public float InkMax;
        public float Ink;
        public float Crease;
        public float SkyBands;
        public float FillReach;
        public float ShadeFloor;
        public float Levels;
        /// <summary>
        /// Crown gap and variety vectors are zeroed unless this is set, and ContactStrength returns
        /// 0 without it.
        /// </summary>
        public bool Real;
        public float Contact;
        /// <summary>
        /// Null, here and in OcclusionDirect, means the asset's own occlusion value. A negative
        /// tune value restores null.
        /// </summary>
        public float? OcclusionRadius;
        public float? OcclusionDirect;
        public float CrownGaps;
        public float VarietyShape;
        public float VarietySpread;
        public float VarietyDry;
        public float GrassNear;
        public float Bloom;
        public float Vignette;

        /// <summary>
        /// From here on, fields carry non-zero defaults that every preset keeps unless it sets
        /// them. The multipliers start at 1, which Describe prints as ×1.
        /// </summary>
        public float HazeAmount = 1f;
        public float HazeStart = 1f;
        public float Visibility = 1f;
        public float Ambient = 1f;
        public float Shadow = 1f;

        /// <summary>
        /// Band defaults apply to every style, but cel overrides low, high and mid with 0.3, 0.8
        /// and 0.6.
        /// </summary>
        public float BandLow = 0.12f;
        public float BandHigh = 0.45f;
        public float BandMid = 0.5f;
        public float BandSoft = 0.025f;
        public float ShadeLight = 0.4f;

        public float GreenSaturation = 1f;

        public float InkFar = 300f;
        public float InkSkip = 2.5f;

        public float CrownShare = 1f;

        /// <summary>
        /// Takes effect only for cel styles, where Apply sends it to shaders and compares it
        /// against appliedFlat to decide on a clipmap rebuild.
        /// </summary>
        public float Flat = 8f;

        public float Extras = 0.3f;
        public float EvenOcclusion = 0.6f;

        public float InkWidth = 2f;
        public float CreaseAt = 0.015f;
        public float InkFrom = 0.02f;
        public float InkFull = 0.06f;
        public float InkFromMetres = 0.8f;
        public float InkFullMetres = 2.5f;

        public float InkThin = 0.12f;

        public float InkTone = 0.36f;

        public float CloudBlur = 3f;

        public float FillRange = 0.15f;

        public float LevelSoft = 0.1f;

        public float CrownReach = 1.5f;

        public float LeafTilt = 0.35f;
        public float CelWrap = 0.15f;

        public float EvenTo = 0.85f;
        public float ContactReach = 0.5f;
        public float Wrap = 0.5f;
        public float Sheen = 1f;

        /// <summary>
        /// Apply sends these crown gap values only for styles with Real; other styles send zeros.
        /// </summary>
        public float CrownGapCell = 1.6f;
        public float CrownGapRim = 0.3f;
        public float CrownGapSoft = 0.06f;

        /// <summary>
        /// Apply clamps stretch to at least 0.1 and the far distance to at least near plus 1. A
        /// tune of near 25, far 20 therefore sends far 26.
        /// </summary>
        public float CrownGapStretch = 2.5f;
        public float CrownGapNear = 25f;
        public float CrownGapFar = 90f;
        public float CrownGapFarShare = 0.55f;

        public float GrassNearFade = 3f;
        public float GrassNearShare = 0.5f;
        public float GrassNearSize = 0.6f;

        public float Exposure = 1f;

        /// <summary>
        /// The shared position of the current style in All. It is written by the static
        /// constructor, Set, SwitchesChanged and the guard in Apply.
        /// </summary>
        private static int index;
        /// <summary>
        /// True while an Occlusion style has forced SSAO; the two launch fields below hold the
        /// state to restore when such styles are left.
        /// </summary>
        private static bool rendererForced;
        /// <summary>
        /// Records whether the last applied style set an occlusion radius or direct value, so
        /// leaving it sends nulls exactly once.
        /// </summary>
        private static bool occlusionStyled;
        private static bool? launchOcclusion;
        private static bool? launchAfterOpaque;

        /// <summary>
        /// Property IDs are looked up once and reused on every Apply.
        /// </summary>
        private static readonly int ToneId = Shader.PropertyToID("_TorlavexStyleTone");
        private static readonly int DetailId = Shader.PropertyToID("_TorlavexStyleDetail");
        private static readonly int LookId = Shader.PropertyToID("_TorlavexLook");
        private static readonly int BandsId = Shader.PropertyToID("_TorlavexToonBands");
        private static readonly int ShapeId = Shader.PropertyToID("_TorlavexToonShape");
        private static readonly int RealId = Shader.PropertyToID("_TorlavexRealShape");
        private static readonly int InkId = Shader.PropertyToID("_TorlavexInk");
        private static readonly int InkEdgeId = Shader.PropertyToID("_TorlavexInkEdge");
        private static readonly int ToonLightId = Shader.PropertyToID("_TorlavexToonLight");
        private static readonly int ToonMassId = Shader.PropertyToID("_TorlavexToonMass");
        private static readonly int CelFillId = Shader.PropertyToID("_TorlavexCelFill");
        private static readonly int CelLineId = Shader.PropertyToID("_TorlavexCelLine");
        private static readonly int CelToneId = Shader.PropertyToID("_TorlavexCelTone");
        private static readonly int RealCrownId = Shader.PropertyToID("_TorlavexRealCrown");
        private static readonly int RealCrownFarId = Shader.PropertyToID("_TorlavexRealCrownFar");
        private static readonly int RealVarietyId = Shader.PropertyToID("_TorlavexRealVariety");

        /// <summary>Raised after a style change has been applied.</summary>
        public static event Action Changed;

        public static ArtStyle Current => All[index];
        public static int Index => index;

        /// <summary>The flat value in effect, so the ground clipmap rebuilds only when it changes.</summary>
        private static float appliedFlat = 1f;

        /// <summary>The style a launch opens with: photoreal on the photoreal tier, painterly elsewhere.</summary>
        public static int DefaultIndex(bool photorealTier)
        {
            // Off the photoreal tier the launch default is the first entry; on it, the photoreal
            // entry's index.
            if (!photorealTier) return 0;
            return Find("photoreal");
        }

        private static int LaunchIndex()
        {
            // Tuning runs before the style is resolved, so tuned values are already on the
            // presets. A present argument counts as tuned even when every entry in it is rejected.
            string tune = LaunchArguments.Value("-artStyleTune");
            Tune(tune);
            string wanted = LaunchArguments.Value("-artStyle");
            int def = DefaultIndex(QualityTier.Photoreal);
            // For example, -artStyle cel without -artStyleTune yields the default, with a problem
            // message that is logged as an error.
            int result = Resolve(wanted, tune != null, def, out string problem);
            if (problem != null) Debug.LogError(problem);
            else if (wanted == null && result != 0) Debug.Log($"Art style: {All[result].Id}, the photoreal tier's style.");
            return result;
        }

        static ArtStyle()
        {
            // Only the index is chosen here; nothing reaches the shaders until Apply runs.
            index = LaunchIndex();
            ServerFeatures.Changed += SwitchesChanged;
        }

        private static void SwitchesChanged()
        {
            // Acts only when the current style has just become forbidden; other switch changes
            // leave everything untouched.
            if (Allowed(index)) return;
            Debug.Log($"Art style: the feature switches turn {Current.Id} off; back to {All[0].Id}.");
            index = 0;
            Apply();
            Changed?.Invoke();
        }

        /// <summary>Index by id; -1 when unknown.</summary>
        public static int Find(string id) => Array.FindIndex(All, style => string.Equals(style.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Resolves the launch request, falling back when it is unknown or a tune-only style is launched without its
        /// tune; the problem comes back as text so a caller deciding between several requests keeps its quiet pick.</summary>
        public static int Resolve(string id, bool tuned, int fallback, out string problem)
        {
            problem = null;
            // No request means the fallback, with no problem reported.
            if (id == null) return fallback;
            int found = Find(id);
            // For example, "sepia" is unknown, so the message lists Ids and names the fallback
            // style.
            if (found < 0) problem = $"Art style: unknown -artStyle {id}. Use {Ids}. Using {All[fallback].Id}.";
            else if (All[found].TuneOnly && !tuned) problem = $"Art style: -artStyle {All[found].Id} works only with -artStyleTune. Using {All[fallback].Id}.";
            // A found index is returned only when no problem was recorded.
            return problem == null ? found : fallback;
        }

        /// <summary>Entries ID.LEVER=VALUE joined by commas, each set on its style; bad entries are logged and skipped.</summary>
        public static void Tune(string list)
        {
            // Null, empty or whitespace input tunes nothing.
            if (string.IsNullOrWhiteSpace(list)) return;
            var changed = new HashSet<ArtStyle>();
            foreach (string pair in list.Split(','))
            {
                // An entry with two '=' signs gives three parts and is rejected below. Values
                // parse with the invariant culture, so 0.5 works and 0,5 cannot arrive because
                // commas already split entries.
                string[] bits = pair.Split('=');
                string[] ids = bits[0].Trim().Split('.');
                // Exactly one dot is required: "cel.ink" gives style cel and lever ink, while
                // "cel" or "a.b.c" gives -1.
                int style = ids.Length == 2 ? Find(ids[0]) : -1;
                // The checks short-circuit in order, so SetLever runs only after the value has
                // parsed, and a bad entry never assigns anything.
                if (bits.Length != 2 || style < 0
                    || !float.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                    || !All[style].SetLever(ids[1].ToLowerInvariant(), value))
                {
                    Debug.LogError($"Art style: -artStyleTune '{pair}' is not ID.LEVER=VALUE with a style of {Ids} and a known lever.");
                    continue;
                }
                // The set logs each tuned style once, after all entries, so a lever tuned twice
                // shows its last value.
                changed.Add(All[style]);
            }
            foreach (ArtStyle style in changed) Debug.Log($"Art style: tuned at launch: {style.Describe()}.");
        }

        /// <summary>
        /// Expects a lowercase lever name and returns false for unknown ones. Boolean levers are on
        /// above 0.5, and nullable levers treat negatives as none; for example,
        /// photoreal.occlusionradius=-1 gives back the asset radius.
        /// </summary>
        private bool SetLever(string lever, float value)
        {
            switch (lever)
            {
                case "contrast": Contrast = value; return true;
                case "vibrance": Vibrance = value; return true;
                case "liftcut": LiftCut = value; return true;
                case "splitcut": SplitCut = value; return true;
                case "sharpen": Sharpen = value; return true;
                case "clarity": Clarity = value; return true;
                case "edges": Edges = value; return true;
                case "hazeamount": HazeAmount = value; return true;
                case "hazestart": HazeStart = value; return true;
                case "visibility": Visibility = value; return true;
                case "ambient": Ambient = value; return true;
                case "shadow": Shadow = value; return true;
                case "occlusion": Occlusion = value > 0.5f; return true;
                case "upscalesharpness": UpscaleSharpness = value < 0 ? null : value; return true;
                case "cel": Cel = value > 0.5f; return true;
                case "bandlow": BandLow = value; return true;
                case "bandhigh": BandHigh = value; return true;
                case "bandmid": BandMid = value; return true;
                case "bandsoft": BandSoft = value; return true;
                case "crownshare": CrownShare = value; return true;
                case "flat": Flat = value; return true;
                case "extras": Extras = value; return true;
                case "ink": Ink = value; return true;
                case "inkwidth": InkWidth = value; return true;
                case "crease": Crease = value; return true;
                case "creaseat": CreaseAt = value; return true;
                case "inkfrom": InkFrom = value; return true;
                case "inkfull": InkFull = value; return true;
                case "inkfrommetres": InkFromMetres = value; return true;
                case "inkfullmetres": InkFullMetres = value; return true;
                case "skybands": SkyBands = value; return true;
                case "real": Real = value > 0.5f; return true;
                case "contact": Contact = value; return true;
                case "contactreach": ContactReach = value; return true;
                case "wrap": Wrap = value; return true;
                case "sheen": Sheen = value; return true;
                case "crowngaps": CrownGaps = value; return true;
                case "crowngapcell": CrownGapCell = value; return true;
                case "crowngaprim": CrownGapRim = value; return true;
                case "crowngapsoft": CrownGapSoft = value; return true;
                case "crowngapstretch": CrownGapStretch = value; return true;
                case "crowngapnear": CrownGapNear = value; return true;
                case "crowngapfar": CrownGapFar = value; return true;
                case "crowngapfarshare": CrownGapFarShare = value; return true;
                case "varietyshape": VarietyShape = value; return true;
                case "varietyspread": VarietySpread = value; return true;
                case "varietydry": VarietyDry = value; return true;
                case "grassnear": GrassNear = value; return true;
                case "grassnearfade": GrassNearFade = value; return true;
                case "grassnearshare": GrassNearShare = value; return true;
                case "grassnearsize": GrassNearSize = value; return true;
                case "occlusionradius": OcclusionRadius = value < 0 ? null : value; return true;
                case "occlusiondirect": OcclusionDirect = value < 0 ? null : value; return true;
                case "exposure": Exposure = value; return true;
                case "bloom": Bloom = value; return true;
                case "vignette": Vignette = value; return true;
                case "evenocclusion": EvenOcclusion = value; return true;
                case "shadelight": ShadeLight = value; return true;
                case "inkthin": InkThin = value; return true;
                case "groundshade": GroundShade = value; return true;
                case "greensaturation": GreenSaturation = value; return true;
                case "inkfar": InkFar = value; return true;
                case "inkskip": InkSkip = value; return true;
                case "inkmax": InkMax = value; return true;
                case "inktone": InkTone = value; return true;
                case "cloudblur": CloudBlur = value; return true;
                case "fillreach": FillReach = value; return true;
                case "fillrange": FillRange = value; return true;
                case "shadefloor": ShadeFloor = value; return true;
                case "levels": Levels = value; return true;
                case "levelsoft": LevelSoft = value; return true;
                case "crownreach": CrownReach = value; return true;
                case "leaftilt": LeafTilt = value; return true;
                case "celwrap": CelWrap = value; return true;
                case "evento": EvenTo = value; return true;
                default: return false;
            }
        }

        /// <returns>Whether a style may show: cel and photoreal follow their feature switches,
        /// every other style shows everywhere.</returns>
        public static bool Allowed(int i) => i >= 0 && i < All.Length && All[i].Id switch
        {
            "cel" => ServerFeatures.On("celLook"),
            "photoreal" => ServerFeatures.On("photorealLook"),
            _ => true
        };

        /// <summary>
        /// Out-of-range input is clamped, so Set(99) asks for the last style. Setting the current
        /// index again returns without reapplying or raising Changed, and a forbidden style keeps
        /// the current one with only a log line.
        /// </summary>
        public static void Set(int value)
        {
            value = Mathf.Clamp(value, 0, All.Length - 1);
            if (value == index) return;
            if (!Allowed(value))
            {
                Debug.Log($"Art style: the feature switches turn {All[value].Id} off; keeping {Current.Id}.");
                return;
            }
            index = value;
            Apply();
            Debug.Log($"Art style: {Current.Id}.");
            Changed?.Invoke();
        }

        /// <summary>
        /// Public, so a caller can reapply the current style after its fields change. Every global
        /// vector is written on each call.
        /// </summary>
        public static void Apply()
        {
            // Guards against the switches turning a style off before any switch event has been
            // handled.
            if (!Allowed(index)) index = 0;
            var look = Current;
            // Vectors pack four values each, with the component order fixed by what the shaders
            // read. For example, tone is contrast, vibrance, lift cut and split cut.
            Shader.SetGlobalVector(ToneId, new Vector4(look.Contrast, look.Vibrance, look.LiftCut, look.SplitCut));
            Shader.SetGlobalVector(DetailId, new Vector4(look.Sharpen, look.Clarity, look.Edges, look.Ink));
            Shader.SetGlobalVector(InkId, new Vector4(look.InkWidth, look.Crease, look.CreaseAt, look.SkyBands));
            Shader.SetGlobalVector(InkEdgeId, new Vector4(look.InkFrom, look.InkFull, look.InkFromMetres, look.InkFullMetres));
            Shader.SetGlobalVector(BandsId, new Vector4(look.BandLow, look.BandHigh, look.BandMid, look.BandSoft));

            // Non-cel styles send a flat factor of 1 here, matching the value compared for the
            // clipmap below.
            Shader.SetGlobalVector(ShapeId, new Vector4(look.CrownShare, look.Cel ? look.Flat : 1f, look.Extras, look.EvenOcclusion));
            Shader.SetGlobalVector(RealId, new Vector4(look.Wrap, look.Sheen, 0f, 0f));
            // Crown gaps and variety are zeroed for non-photoreal styles, while the far crown
            // settings are always sent.
            Shader.SetGlobalVector(RealCrownId, look.Real
                ? new Vector4(look.CrownGaps, look.CrownGapCell, look.CrownGapRim, look.CrownGapSoft)
                : Vector4.zero);
            Shader.SetGlobalVector(RealCrownFarId, new Vector4(
                Mathf.Max(look.CrownGapStretch, 0.1f), look.CrownGapNear,
                Mathf.Max(look.CrownGapFar, look.CrownGapNear + 1f), look.CrownGapFarShare));
            Shader.SetGlobalVector(RealVarietyId, look.Real
                ? new Vector4(look.VarietySpread, look.VarietyDry, 0f, 0f)
                : Vector4.zero);
            Shader.SetGlobalVector(ToonLightId, new Vector4(look.ShadeLight, 0, look.GroundShade, 0));
            // Green saturation goes out as 1 unless the style is cel; the ink distance values are
            // sent regardless.
            Shader.SetGlobalVector(CelToneId, new Vector4(look.Cel ? look.GreenSaturation : 1f, look.InkFar, look.InkSkip, look.InkMax));
            Shader.SetGlobalVector(ToonMassId, new Vector4(look.CrownReach, look.LeafTilt, look.CelWrap, look.EvenTo));
            Shader.SetGlobalVector(CelFillId,
                new Vector4(look.Cel ? look.FillReach : 0f, look.FillRange, look.Cel ? look.ShadeFloor : 0f, look.InkTone));
            Shader.SetGlobalVector(CelLineId,
                new Vector4(look.InkThin, look.CloudBlur, look.Cel ? look.Levels : 0f, look.LevelSoft));

            // The renderer goes first because ContactStrength reads the SSAO enabled and
            // after-opaque state that ApplyRenderer may have just changed.
            ApplyRenderer(look);
            RefreshContact();

            // The ground clipmap rebuilds only when the flat value in effect changes.
            float flat = look.Cel ? look.Flat : 1f;
            // Approximate equality avoids rebuilding over float noise; the rebuild runs only when
            // flat actually moves, such as entering or leaving cel with Flat 8.
            if (!Mathf.Approximately(flat, appliedFlat))
            {
                appliedFlat = flat;
                GroundClipmap.Invalidate();
            }
        }

        /// <summary>Sets the look flags and the contact shadow strength for the current style.</summary>
        public static void RefreshContact()
        {
            // Reads live SSAO state, so it must run again whenever that state changes outside
            // Apply.
            var look = Current;
            Shader.SetGlobalVector(LookId, new Vector4(
                look.Cel ? 1f : 0f, look.Real ? 1f : 0f, ContactStrength(look), look.ContactReach));
        }

        /// <summary>
        /// Contact shadows need a Real style, positive Contact, SSAO enabled and SSAO not after
        /// opaque. On mobile, photoreal's forced occlusion sets after-opaque, so the strength comes
        /// out as 0.
        /// </summary>
        private static float ContactStrength(ArtStyle style) =>
            style.Real && style.Contact > 0f && SsaoTuning.Enabled && !SsaoTuning.AfterOpaque ? style.Contact : 0f;

        /// <summary>
        /// Adjusts renderer-wide settings and remembers what it changed so that leaving a style can
        /// restore the launch state.
        /// </summary>
        private static void ApplyRenderer(ArtStyle style)
        {
            // A style with an upscaler sharpness overrides the pipeline's; a style without one leaves it to the asset.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp && !Application.isEditor)
            {
                // Skipped in the editor, so pipeline asset sharpness is never written there.
                urp.fsrOverrideSharpness = style.UpscaleSharpness.HasValue;
                if (style.UpscaleSharpness.HasValue) urp.fsrSharpness = Mathf.Clamp01(style.UpscaleSharpness.Value);
            }

            // Ambient occlusion is forced on for styles that need it; the launch state comes back when they are left.
            if (style.Occlusion && !rendererForced)
            {
                // The snapshot is taken only on first entry. Moving from detailed to photoreal
                // keeps the state captured before detailed, so leaving both restores the true
                // launch state.
                launchOcclusion = SsaoTuning.Enabled;
                launchAfterOpaque = SsaoTuning.AfterOpaque;
                rendererForced = true;
                // On mobile, occlusion is moved after opaque before being enabled.
                if (QualityTier.Mobile && !SsaoTuning.AfterOpaque) SsaoTuning.SetAfterOpaque(true);
                if (!SsaoTuning.Enabled) SsaoTuning.SetEnabled(true);
            }
            else if (!style.Occlusion && rendererForced)
            {
                // Each setting is restored only when it differs from the launch snapshot; a false
                // after-opaque snapshot is passed on as null.
                rendererForced = false;
                if (launchAfterOpaque is bool hadAfterOpaque && hadAfterOpaque != SsaoTuning.AfterOpaque)
                    SsaoTuning.SetAfterOpaque(hadAfterOpaque ? true : null);
                if (launchOcclusion is bool had && had != SsaoTuning.Enabled) SsaoTuning.SetEnabled(had);
            }

            // Runs when the new style sets a radius or direct value, or when the previous one did.
            // Photoreal followed by detailed sends SetStyle(null, null) once, then clears the
            // flag.
            if (style.OcclusionRadius.HasValue || style.OcclusionDirect.HasValue || occlusionStyled)
            {
                occlusionStyled = style.OcclusionRadius.HasValue || style.OcclusionDirect.HasValue;
                // In the editor the flag still updates, but SsaoTuning is not called.
                if (!Application.isEditor) SsaoTuning.SetStyle(style.OcclusionRadius, style.OcclusionDirect);
            }
        }

        /// <summary>Style indices from ids joined by commas, or all of them for "all"; unknown ids are logged and skipped.</summary>
        public static int[] Parse(string list)
        {
            // Blank input gives an empty array, and only lowercase "all" after trimming selects
            // every style.
            if (string.IsNullOrWhiteSpace(list)) return Array.Empty<int>();
            if (list.Trim() == "all") return Enumerable.Range(0, All.Length).ToArray();
            // Each id is trimmed by Find and unknown ids are dropped. For example, "crisp,
            // cel,foo" gives [2, 5] and logs foo.
            return list.Split(',').Select(id =>
            {
                int found = Find(id);
                if (found < 0) Debug.LogError($"Art style: unknown style '{id}' in a list. Use {Ids} or all.");
                return found;
            }).Where(found => found >= 0).ToArray();
        }

        /// <summary>Style ids joined by '|'.</summary>
        public static string Ids => string.Join("|", All.Select(style => style.Id));

        /// <summary>
        /// Builds a one-line, culture-invariant summary used by Tune's log. The cel and photoreal
        /// sections appear only when their flags are set.
        /// </summary>
        public string Describe()
        {
            string cel = Cel
                ? FormattableString.Invariant($", cel bands {BandLow}/{BandHigh} mid {BandMid} soft {BandSoft}, crown {CrownShare}, flat ×{Flat}, extras {Extras}, ink {Ink} width {InkWidth} crease {Crease} at {CreaseAt}, sky bands {SkyBands}, shade band light {ShadeLight}, ink from {InkFrom}/{InkFull} metres {InkFromMetres}/{InkFullMetres} thin {InkThin} tone {InkTone}, cloud blur {CloudBlur}, fill {FillReach} px range {FillRange}, shade floor {ShadeFloor}, levels {Levels} soft {LevelSoft}, crown reach {CrownReach} m tilt {LeafTilt} wrap {CelWrap} even to {EvenTo}, ground shade {GroundShade}, green saturation {GreenSaturation}, ink far {InkFar} m skip {InkSkip} max {InkMax}")
                : "";
            string real = Real
                ? FormattableString.Invariant($", photoreal contact {Contact} reach {ContactReach} m, wrap {Wrap}, sheen ×{Sheen}, occlusion radius {OcclusionRadius?.ToString(CultureInfo.InvariantCulture) ?? "asset"} direct {OcclusionDirect?.ToString(CultureInfo.InvariantCulture) ?? "asset"}, crown gaps {CrownGaps} cell {CrownGapCell} m rim {CrownGapRim} soft {CrownGapSoft} stretch {CrownGapStretch} far ×{CrownGapFarShare} from {CrownGapNear} to {CrownGapFar} m, variety shape {VarietyShape} spread {VarietySpread} dry {VarietyDry}, near grass {GrassNear} m fade {GrassNearFade} m share {GrassNearShare} size {GrassNearSize}")
                : "";
            // Unset nullable values print as "default" or "asset", and occlusion prints "as the
            // tier" when the style does not force it.
            return FormattableString.Invariant($"{Id}: contrast {Contrast}, vibrance {Vibrance}, lift cut {LiftCut}, split cut {SplitCut}, sharpen {Sharpen}, clarity {Clarity}, edges {Edges}, ") +
                FormattableString.Invariant($"haze ×{HazeAmount} from ×{HazeStart}, visibility ×{Visibility}, shade light ×{Ambient}, shadows ×{Shadow}, occlusion {(Occlusion ? "on" : "as the tier")}, upscaler sharpness {(UpscaleSharpness?.ToString(CultureInfo.InvariantCulture) ?? "default")}") +
                FormattableString.Invariant($"{cel}{real}, exposure ×{Exposure}, bloom {Bloom}, vignette {Vignette}");
        }
    }
}
