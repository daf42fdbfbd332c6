/*
 * Reads a site's ground profile from JSON under StreamingFiles.Root, rejects files with the wrong
 * format, version or out-of-range values, and otherwise falls back to built-in defaults. Load also
 * makes the result the shared Current profile. Apply pushes the profile into global shader vectors
 * and floats, mostly clamped or with fallbacks for short arrays. SetGrassParameters records the
 * grass-generation values into a command buffer for a compute shader. Weed settings combine the
 * per-site weeds section with static tuning fields shared by every instance and a launch switch
 * read once.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Newtonsoft.Json;
using Torlavex.Grass;

namespace Torlavex.Ground
{
    /// <summary>
    /// The JSON root object; field names match JSON keys, and any key a file leaves out keeps the
    /// initializer value shown here, so a partial file inherits the defaults.
    /// </summary>
    [Serializable]
    public sealed class GroundProfile
    {
        /// <summary>
        /// Read accepts a file only when its "format" equals this and its "version" is 1; new
        /// instances already carry both.
        /// </summary>
        public const string Format = "torlavex-ground-profile";
        public string format = Format;
        public int version = 1;
        /// <summary>
        /// When the file does not set this, Read fills it with the requested id, including when no
        /// file was found.
        /// </summary>
        public string siteId;
        public string source;

        public RockProfile rocks = new RockProfile();
        public GroundColors ground = new GroundColors();
        public GrassProfile grass = new GrassProfile();
        public ReliefProfile relief = new ReliefProfile();
        public WindProfile wind = new WindProfile();
        public MeadowProfile meadow = new MeadowProfile();
        public WeedsProfile weeds = new WeedsProfile();

        /// <summary>
        /// Read once, when the type is first used: true only when the launch argument "-grassWeeds"
        /// is "off" in any letter case; a missing argument gives null and leaves weeds on. When
        /// true, WeedsVector is zero, and so is every term gated on its .x.
        /// </summary>
        public static readonly bool WeedsOff = Torlavex.LaunchArguments.Value("-grassWeeds")?.ToLowerInvariant() == "off";
        /// <summary>
        /// Static tuning values shared by all profiles; Json.NET ignores static members, so files
        /// never set them. The getters below clamp each one before it reaches a shader, so an
        /// out-of-range value is bounded rather than rejected.
        /// </summary>
        [Tune] public static float WeedsStandBare = 0.05f;
        [Tune] public static float WeedsClearedBare = 0.85f;
        [Tune] public static float WeedsStandCoverage = 0.12f;
        [Tune] public static float WeedsThatchLive = 0.5f;
        [Tune] public static float WeedsThatchGrain = 0.35f;
        [Tune] public static float WeedsTierDensity = 1f;
        [Tune] public static float WeedsTierWidth = 1.3f;
        [Tune] public static float WeedsTierMatHeight = 2.4f;
        [Tune] public static float WeedsTierMatRough = 0.6f;
        [Tune] public static float WeedsTierMatWind = 0.2f;
        [Tune] public static float WeedsTierShade = 0.6f;
        [Tune] public static Color WeedsTierShadeColour = new Color32(52, 64, 30, 255);
        [Tune] public static float WeedsShadeFill = 0.7f;
        [Tune] public static Vector3 WeedsShadeTint = new Vector3(1.12f, 1.02f, 0.72f);
        [Tune] public static Color WeedsKikuyuGreen = new Color32(82, 89, 45, 255);
        [Tune] public static float WeedsKikuyuBright = 1f;

        // A fallback, not part of the mask: under the cast
        // shadow the matting keeps its own darkness.
        public static Vector4 WeedsFloorVector => GrassRenderer.CastShadows ? Vector4.zero
            : new Vector4(WeedsTierShadeColour.linear.r, WeedsTierShadeColour.linear.g,
                WeedsTierShadeColour.linear.b, Mathf.Clamp(WeedsTierShade, 0f, 0.9f));

        // Zero where no weed grows, so the ground looks exactly as it did.
        public Vector4 WeedsShadeVector
        {
            // The tint is floored at zero and divided by its weighted sum (0.3, 0.55, 0.15), so
            // that sum becomes 1 and only the hue is kept. Default (1.12, 1.02, 0.72): m = 0.336 +
            // 0.561 + 0.108 = 1.005, giving about (1.114, 1.015, 0.716); with rank 0.5 and fill
            // 0.7, w = 0.35.
            get
            {
                Vector3 v = Vector3.Max(WeedsShadeTint, Vector3.zero);
                float m = (0.3f * v.x) + (0.55f * v.y) + (0.15f * v.z);
                // A black or fully negative tint would divide by nearly zero, so it becomes white
                // instead.
                if (m <= 0.0001f) v = Vector3.one;
                else v /= m;
                float active = WeedsVector.x;
                // Negated so that a NaN rank also returns zero.
                if (!(active > 0f)) return Vector4.zero;
                return new Vector4(v.x, v.y, v.z,
                    Mathf.Clamp01(WeedsShadeFill) * active);
            }
        }

        // The kikuyu green, luminance-normalised as _GrassWeedsShade is.
        public Vector4 WeedsKikuyuVector
        {
            // Same weighted normalisation as the shade tint, applied to the linear colour. A
            // colour whose weighted sum is not above 0.0001, or is NaN, disables the term. The w
            // component is the brightness, clamped to 0–2.
            get
            {
                if (WeedsVector.x <= 0f) return Vector4.zero;
                Color c = WeedsKikuyuGreen.linear;
                float m = (0.3f * c.r) + (0.55f * c.g) + (0.15f * c.b);
                if (!(m > 0.0001f)) return Vector4.zero;
                return new Vector4(c.r / m, c.g / m, c.b / m,
                    Mathf.Clamp(WeedsKikuyuBright, 0f, 2f));
            }
        }

        // The leafy layer's density, width, matting height and roughness.
        public Vector4 WeedsTierVector
        {
            // Zero unless weeds are active; density is clamped to 0–1, width to 0.5–2, matting
            // height to 0.5–3 and roughness to 0–0.6.
            get
            {
                if (WeedsVector.x <= 0f) return Vector4.zero;
                return new Vector4(Mathf.Clamp01(WeedsTierDensity),
                    Mathf.Clamp(WeedsTierWidth, 0.5f, 2f),
                    Mathf.Clamp(WeedsTierMatHeight, 0.5f, 3f),
                    Mathf.Clamp(WeedsTierMatRough, 0f, 0.6f));
            }
        }

        // The live fraction of the thatch under the tips, and the grain through it.
        // Independent of the layer's rank and colour.
        public static Vector4 WeedsThatchVector => new Vector4(Mathf.Clamp01(WeedsThatchLive),
            Mathf.Clamp(WeedsThatchGrain, 0f, 0.5f), 0f, 0f);

        // .x the rank, .y bare under the stand, .z bare where everything
        // has been cleared, .w the stand's coverage.
        public Vector4 WeedsGroundVector => new Vector4(WeedsVector.x, Mathf.Clamp01(WeedsStandBare),
            Mathf.Clamp01(WeedsClearedBare), Mathf.Clamp(WeedsStandCoverage, 0.01f, 1f));

        // .x the layer's rank, .y its own height, .z the kikuyu height,
        // .w the straw as a dead fraction of the stand. Zeroed by WeedsOff.
        public Vector4 WeedsVector => WeedsOff ? Vector4.zero
            : new Vector4(Mathf.Clamp01(weeds.rank), Mathf.Clamp(weeds.guineaHeight, 0.5f, 2f),
                Mathf.Clamp(weeds.kikuyuHeight, 0.5f, 2f), Mathf.Clamp01(weeds.guineaStraw));

        /// <summary>
        /// A getter, so every access builds a fresh instance and a caller can change the result
        /// without affecting later defaults.
        /// </summary>
        public static GroundProfile Default => new GroundProfile();
        /// <summary>
        /// Starts as a default profile, so readers never see null before the first Load.
        /// </summary>
        public static GroundProfile Current { get; private set; } = Default;

        /// <summary>
        /// Read runs first and may throw; Current is assigned only after it succeeds, so a bad file
        /// leaves the previous profile current.
        /// </summary>
        public static GroundProfile Load(string siteId)
        {
            GroundProfile profile = Read(siteId);
            Current = profile;
            return profile;
        }

        // Reads the site's profile file without making it current; Load is this plus that.
        public static GroundProfile Read(string siteId)
        {
            // A null siteId still forms a path, but the check below returns defaults before the
            // file is touched.
            string path = Path.Combine(StreamingFiles.Root, "Torlavex", "GroundProfiles", siteId + ".json");
            GroundProfile profile = Default;
            // An empty id or a missing file is not an error: the defaults come back.
            if (!string.IsNullOrEmpty(siteId) && File.Exists(path))
            {
                // Json.NET constructs the object before filling it, so field initializers supply
                // every value the file omits; a document that is just null yields null and is
                // rejected below.
                profile = JsonConvert.DeserializeObject<GroundProfile>(File.ReadAllText(path));
                if (profile == null || profile.format != Format || profile.version != 1)
                    throw new InvalidDataException(path + ": expected " + Format + " version 1.");
                // Validate throws on the first bad setting, so a profile that loads is within its
                // ranges; defaults are never passed through Validate.
                profile.Validate(path);
            }
            if (profile.siteId == null) profile.siteId = siteId;
            return profile;
        }

        /// <summary>
        /// Packs an RGB array into xyz with w as the fourth component; a null array or one shorter
        /// than 3 becomes black with the given w, and elements past the third are ignored.
        /// </summary>
        static Vector4 V(float[] c, float w = 0f)
        {
            if (c == null || c.Length < 3) return new Vector4(0f, 0f, 0f, w);
            return new Vector4(c[0], c[1], c[2], w);
        }

        /// <summary>
        /// Sets every ground, rock, grass, meadow and weed value as a global shader property, so it
        /// must run again after the profile or the static tuning fields change.
        /// GroundClipmap.Invalidate and GroundMobileLod.Apply run before any global is set.
        /// </summary>
        public void Apply()
        {
            GroundClipmap.Invalidate();
            GroundMobileLod.Apply();
            // Each colour array carries a related amount in w, here dryLand with dryLandAmount.
            Shader.SetGlobalVector("_GroundDryLand", V(ground.dryLand, ground.dryLandAmount));
            Shader.SetGlobalVector("_GroundSoil", V(ground.soil, ground.soilUnderGrass));
            Shader.SetGlobalVector("_GroundPoorSoil", V(ground.poorSoilTint));
            Shader.SetGlobalVector("_GroundPoorSoilMottle", V(ground.poorSoilMottle));
            Shader.SetGlobalFloat("_GroundSoilPhotoVariation", Mathf.Clamp01(ground.soilPhotoVariation));
            // Inverted: 1 when GraphicsOptions.GroundDetail is off.
            Shader.SetGlobalFloat("_GroundDetailOff", Torlavex.World.GraphicsOptions.GroundDetail ? 0f : 1f);
            // Sent only when RegionalToSoil holds, as (full, gone, strength); the defaults [3000,
            // 8000] with regionalToSoil 0.6 give (3000, 8000, 0.6, 0).
            Shader.SetGlobalVector("_GroundRegionalSoilReach", RegionalToSoil ? new Vector4(ground.regionalToSoilMeters[0],
                            ground.regionalToSoilMeters[1],
                            Mathf.Clamp01(ground.regionalToSoil), 0f) : Vector4.zero);
            // With rocks disabled the gravel colour is still sent, but its strength is zero.
            Shader.SetGlobalVector("_GroundGravel", V(rocks.gravel, rocks.enabled ? rocks.gravelStrength : 0f));
            Shader.SetGlobalVector("_GroundRockiness", RockinessVector);
            Shader.SetGlobalVector("_RockColorBase", V(rocks.colorBase));
            Shader.SetGlobalVector("_RockColorDark", V(rocks.colorDark));
            Shader.SetGlobalVector("_RockColorRind", V(rocks.colorRind));
            Shader.SetGlobalVector("_RockColorPit", V(rocks.colorPit));
            Shader.SetGlobalVector("_RockColorFresh", V(rocks.colorFresh));
            Shader.SetGlobalVector("_RockColorDust", V(rocks.colorDust));
            Shader.SetGlobalVector("_RockColorSoil", V(rocks.colorSoil));
            // The basalt share goes into w, clamped to 0–1; vesicles are floored at 0.
            Shader.SetGlobalVector("_RockColorBasalt", V(rocks.colorBasalt, Mathf.Clamp01(rocks.basaltShare)));
            Shader.SetGlobalFloat("_RockVesicles", Mathf.Max(0f, rocks.vesicles));
            Shader.SetGlobalVector("_GrassTussockColor", V(grass.tussockColor, grass.tussockMinBrightness));
            Shader.SetGlobalVector("_GrassTussockStyle", new Vector4(grass.buffelStyle, grass.greenClumps, grass.lawn, 0f));
            Shader.SetGlobalVector("_GroundDryLandMode", new Vector4(ground.dryLandEverywhere, ground.dryLandOutside, ground.greyAsLitter, 0f));
            // stripeAngle is in degrees; 90 gives the direction (sin, cos) = (1, 0). The period is
            // floored at 0.5.
            float stripeAngle = ground.stripeAngle * Mathf.Deg2Rad;
            Shader.SetGlobalVector("_GroundStripes", new Vector4(Mathf.Sin(stripeAngle), Mathf.Cos(stripeAngle),
                            Mathf.Max(ground.stripePeriod, 0.5f), ground.stripeContrast));
            Shader.SetGlobalFloat("_GroundTireLines", ground.tireContrast);
            // imageryHaze is given in 0–255 steps and scaled to 0–1, so 51 becomes 0.2.
            Shader.SetGlobalVector("_GroundImageryHaze", V(ground.imageryHaze) / 255f);
            Shader.SetGlobalVector("_GroundSoilDryness", SoilDrynessVector);
            Shader.SetGlobalVector("_GroundRestoredLook", RestoredLookVector);
            Shader.SetGlobalVector("_GroundHealthLook", HealthLookVector);
            Shader.SetGlobalVector("_GroundWallFoot", WallFootVector);
            Shader.SetGlobalVector("_GrassSward", SwardVector);
            // Whether the meadow fills depends on GrassRenderer.MeadowActive at the moment Apply
            // runs, not only on the profile.
            Shader.SetGlobalVector("_GrassMeadow", MeadowVector(GrassRenderer.MeadowActive));
            Shader.SetGlobalVector("_GrassMeadowStyle", MeadowStyleVector);
            Shader.SetGlobalVector("_GrassMeadowShape", MeadowShapeVector);
            Shader.SetGlobalVector("_GrassMeadowFar", MeadowFarVector);
            Shader.SetGlobalFloat("_GrassMeadowLeafWidth", MeadowLeafWidth);
            // The shade and kikuyu terms are zero whenever WeedsVector.x is not positive; the
            // thatch and floor vectors are sent regardless.
            Shader.SetGlobalVector("_GrassWeeds", WeedsVector);
            Shader.SetGlobalVector("_GrassWeedsShade", WeedsShadeVector);
            Shader.SetGlobalVector("_GrassWeedsKikuyu", WeedsKikuyuVector);
            Shader.SetGlobalVector("_GroundWeeds", WeedsGroundVector);
            Shader.SetGlobalVector("_GroundWeedsThatch", WeedsThatchVector);
            Shader.SetGlobalVector("_GroundWeedsFloor", WeedsFloorVector);
            Shader.SetGlobalVector("_TorlavexGrassReach", Reach.Vector);
            // 1 when GrassRenderer.Enabled is false.
            Shader.SetGlobalFloat("_TorlavexGrassThinShare", GrassRenderer.Enabled ? 0f : 1f);
        }

        /// <summary>
        /// Any reach array that is not exactly two long gives default(GrassReach); for loaded files
        /// Validate already rejects a non-null array of another length.
        /// </summary>
        public GrassReach Reach
        {
            get
            {
                float[] r = grass.reach;
                return r == null || r.Length != 2 ? default : new GrassReach(r[0], r[1]);
            }
        }

        public float FarWind => wind.far;

        /// <summary>
        /// When the meadow is enabled but not active, oldFarWind (0.3 by default) replaces
        /// wind.far; otherwise wind.far applies, 1 by default.
        /// </summary>
        public float EffectiveFarWind(bool meadowActive)
            => meadow.enabled && !meadowActive ? meadow.oldFarWind : wind.far;

        public bool HasMeadow => meadow.enabled;

        /// <summary>
        /// The upper strand height, falling back to 0.78 when the meadow is off or strandHeight has
        /// fewer than two entries; this matches MeadowVector's .z.
        /// </summary>
        public float MeadowStrandMax => !meadow.enabled || meadow.strandHeight is not { Length: >= 2 }
            ? 0.78f : meadow.strandHeight[1];

        // .x fill, .y and .z the strand height range,
        // .w the tussock share. All zeros when not active.
        public Vector4 MeadowVector(bool active)
        {
            // Zero unless the caller passes active and the profile enables the meadow. Short
            // strandHeight arrays fall back to the MeadowProfile defaults, 0.44 and 0.78.
            if (!active || !meadow.enabled) return Vector4.zero;
            return new Vector4(1f,
                meadow.strandHeight is { Length: >= 2 } ? meadow.strandHeight[0] : 0.44f,
                meadow.strandHeight is { Length: >= 2 } ? meadow.strandHeight[1] : 0.78f,
                Mathf.Clamp01(meadow.tussockShare));
        }

        /// <summary>
        /// Straw, wisp and lay shares are each clamped to 0–1, sheen to 0–2; this vector is not
        /// gated on the meadow being enabled.
        /// </summary>
        public Vector4 MeadowStyleVector => new Vector4(Mathf.Clamp01(meadow.strawShare),
            Mathf.Clamp01(meadow.wispShare), Mathf.Clamp01(meadow.layStrength),
            Mathf.Clamp(meadow.sheen, 0f, 2f));

        // Patch scale and share, the far band.
        public Vector4 MeadowShapeVector
        {
            get
            {
                // A disabled meadow sends (0, 1, 40, 220), the same as an enabled one with the
                // default spread and farRange.
                if (!meadow.enabled) return new Vector4(0f, 1f, 40f, 220f);
                // A negative cap is floored at 0, and the share is clamped to 0–1.
                float s = meadow.spread is { Length: >= 2 } ? Mathf.Max(meadow.spread[0], 0f) : 0f;
                float shr = meadow.spread is { Length: >= 2 }
                    ? Mathf.Clamp01(meadow.spread[1]) : 1f;
                float near = meadow.farRange is { Length: >= 2 }
                    ? meadow.farRange[0] : 40f;
                float far = meadow.farRange is { Length: >= 2 }
                    ? meadow.farRange[1] : 220f;
                return new Vector4(s, shr, near, far);
            }
        }

        /// <summary>
        /// A disabled meadow uses width 1.
        /// </summary>
        public float MeadowLeafWidth => meadow.enabled
            ? Mathf.Clamp(meadow.leafWidth, 0.25f, 4f) : 1f;

        /// <summary>
        /// Every component is clamped to 0–1, and a disabled meadow sends zero.
        /// </summary>
        public Vector4 MeadowFarVector => !meadow.enabled ? Vector4.zero
            : new Vector4(Mathf.Clamp(meadow.farLight, 0f, 1f), Mathf.Clamp01(meadow.farPale),
                Mathf.Clamp01(meadow.farWarm), Mathf.Clamp01(meadow.farCalm));

        /// <summary>
        /// Throws InvalidDataException naming the file and the setting. The checks run in this
        /// order, so the message reports the earliest problem. Meadow ranges are checked only when
        /// the meadow is enabled.
        /// </summary>
        public void Validate(string path)
        {
            // Checked only when regionalToSoil is positive: [full, gone] with full at least 0 and
            // gone beyond full; [3000, 8000] passes, [5000, 5000] fails.
            if (ground.regionalToSoil > 0f && (ground.regionalToSoilMeters is not { Length: 2 }
                || ground.regionalToSoilMeters[0] < 0f || ground.regionalToSoilMeters[1] <= ground.regionalToSoilMeters[0]))
                throw new InvalidDataException(path + ": ground \"regionalToSoilMeters\" needs [full, gone] with gone beyond full.");
            // Always required: exactly two entries, each 0–1, so a null array fails even where the
            // look is unused.
            if (ground.restoredGround is not { Length: 2 } || ground.restoredGround[0] < 0f
                || ground.restoredGround[0] > 1f || ground.restoredGround[1] < 0f || ground.restoredGround[1] > 1f)
                throw new InvalidDataException(path + ": ground \"restoredGround\" needs [palette, soil], each 0–1.");
            // The gain must be above 0; the offset is not checked.
            if (ground.soilDryness is not { Length: 2 } || ground.soilDryness[0] <= 0f)
                throw new InvalidDataException(path + ": ground \"soilDryness\" needs [gain (above 0), offset].");
            if (ground.degradedYard is < 0f or > 1f || ground.dryPatchesOutside is < 0f or > 1f)
                throw new InvalidDataException(path + ": ground \"degradedYard\" and \"dryPatchesOutside\" are each 0–1.");
            if (wind.far is < 0f or > 3f)
                throw new InvalidDataException(path + ": wind \"far\" is 0–3 (1: Pacific Flight's far grass motion).");
            // min must be above 0.05, and max must be at least min and at most 2.5; the default
            // [0.44, 0.78] passes.
            if (meadow.enabled && (meadow.strandHeight is not { Length: 2 } || meadow.strandHeight[0] <= 0.05f
                || meadow.strandHeight[1] < meadow.strandHeight[0] || meadow.strandHeight[1] > 2.5f))
                throw new InvalidDataException(path + ": meadow \"strandHeight\" needs [min, max] in 0.05–2.5 m.");
            // The comparisons are negated so NaN entries fail as well.
            if (meadow.enabled && (meadow.farRange is not { Length: 2 } || !(meadow.farRange[0] >= 0f)
                || !(meadow.farRange[1] > meadow.farRange[0])))
                throw new InvalidDataException(path + ": meadow \"farRange\" needs [start, end] metres with end past start.");
            if (meadow.enabled && (meadow.spread is not { Length: 2 } || meadow.spread[0] < 0f
                || meadow.spread[1] is < 0f or > 1f))
                throw new InvalidDataException(path + ": meadow \"spread\" needs [cap (0: none, else metres), share 0–1].");
            if (meadow.enabled && (meadow.farLight is < 0f or > 1f || meadow.farPale is < 0f or > 1f
                || meadow.farWarm is < 0f or > 1f || meadow.farCalm is < 0f or > 1f))
                throw new InvalidDataException(path + ": meadow \"farLight\", \"farPale\", \"farWarm\" and \"farCalm\" are each 0–1.");
            if (meadow.enabled && meadow.leafWidth is < 0.25f or > 4f)
                throw new InvalidDataException(path + ": meadow \"leafWidth\" is 0.25–4 (1: the mesh's leaves).");
            if (weeds.rank is < 0f or > 1f || weeds.guineaStraw is < 0f or > 1f
                || weeds.guineaHeight is < 0.5f or > 2f || weeds.kikuyuHeight is < 0.5f or > 2f)
                throw new InvalidDataException(path + ": weeds \"rank\" and \"guineaStraw\" are each 0–1, \"guineaHeight\" and \"kikuyuHeight\" 0.5–2.");
            // reach is optional: null skips the last check.
            if (grass.reach == null) return;
            // Needs start of at least 5 and end beyond 5 × start: [10, 60] passes, [10, 50] fails,
            // and a three-element array fails too.
            if (grass.reach.Length != 2 || grass.reach[0] < 5f || grass.reach[1] <= grass.reach[0] * 5f)
                throw new InvalidDataException(path + ": grass \"reach\" needs [start (5 m or more), end (beyond 5 × start)]. The form [start, widest spread, end] ended on October 14, 2026: clumps no longer widen with distance.");
        }

        /// <summary>
        /// Tuft heights fall back to 0.22–0.45; .w is 1 − plumes, so the default plumes of 1 sends
        /// 0.
        /// </summary>
        public Vector4 SwardVector => new Vector4(
            grass.tuftHeight is { Length: >= 2 } ? grass.tuftHeight[0] : 0.22f,
            grass.tuftHeight is { Length: >= 2 } ? grass.tuftHeight[1] : 0.45f,
            Mathf.Clamp01(grass.tussockPatchiness), 1f - Mathf.Clamp01(grass.plumes));

        public Vector4 SoilDrynessVector
        {
            get
            {
                float[] d = ground.soilDryness;
                // The fallback (6, 0.4) equals the GroundColors default.
                return d == null || d.Length != 2 ? new Vector4(6f, 0.4f, 0f, 0f) : new Vector4(d[0], d[1], 0f, 0f);
            }
        }

        public Vector4 RestoredLookVector
        {
            get
            {
                float[] r = ground.restoredGround;
                if (r == null || r.Length != 2) return Vector4.zero;
                // Inverted, so the default [1, 1] sends (0, 0) and [0.25, 1] sends (0.75, 0).
                return new Vector4(1f - Mathf.Clamp01(r[0]), 1f - Mathf.Clamp01(r[1]), 0f, 0f);
            }
        }

        public Vector4 HealthLookVector => new Vector4(Mathf.Clamp01(ground.degradedYard),
            Mathf.Clamp01(ground.dryPatchesOutside), 0f, 0f);

        /// <summary>
        /// .x is 1 when naturalWallFoot is set.
        /// </summary>
        public Vector4 WallFootVector => new Vector4(ground.naturalWallFoot ? 1f : 0f, 0f, 0f, 0f);

        /// <summary>
        /// Passed unclamped; Apply and SetGrassParameters both send it.
        /// </summary>
        public Vector4 RockinessVector => new Vector4(rocks.rockinessFloor, rocks.rockinessGain,
            rocks.stonyFrom, rocks.stonyTo);

        /// <summary>
        /// Needs a positive regionalToSoil and a soil colour with a positive sum; soil defaults to
        /// three zeros, so this stays false unless a file sets a colour.
        /// </summary>
        public bool RegionalToSoil => ground.regionalToSoil > 0f && ground.soil is { Length: >= 3 }
            && ground.soil[0] + ground.soil[1] + ground.soil[2] > 0f;

        /// <summary>
        /// buffelStyle counts as on only above 0.5; exactly 0.5 is off.
        /// </summary>
        public bool BuffelMesh => grass.buffelStyle > 0.5f;

        /// <summary>
        /// The compute parameters are recorded into commands and take effect when the buffer
        /// executes. The meadow globals at the end go straight to the global shader state at once,
        /// repeating what Apply sets.
        /// </summary>
        public void SetGrassParameters(CommandBuffer commands, ComputeShader shader)
        {
            commands.SetComputeVectorParam(shader, "_GrassProfile", new Vector4(grass.fountainAbove, grass.guineaAbove,
                grass.clumping, grass.dryTufts));
            commands.SetComputeVectorParam(shader, "_GrassTussock", new Vector4(
                grass.tussockHeight is { Length: >= 2 } ? grass.tussockHeight[0] : 0.42f,
                grass.tussockHeight is { Length: >= 2 } ? grass.tussockHeight[1] : 0.66f,
                grass.tussockWidth, grass.rednessOffset));
            commands.SetComputeVectorParam(shader, "_GroundRockiness", RockinessVector);
            commands.SetComputeVectorParam(shader, "_GrassLawn", new Vector4(grass.lawn,
                grass.lawnHeight is { Length: >= 2 } ? grass.lawnHeight[0] : 0.05f,
                grass.lawnHeight is { Length: >= 2 } ? grass.lawnHeight[1] : 0.08f,
                grass.lawnTussocks));
            commands.SetComputeVectorParam(shader, "_GrassSward", SwardVector);
            commands.SetComputeVectorParam(shader, "_GroundSoilDryness", SoilDrynessVector);
            commands.SetComputeVectorParam(shader, "_GroundHealthLook", HealthLookVector);
            commands.SetComputeVectorParam(shader, "_GroundWallFoot", WallFootVector);
            // A tuftWidth of zero or below falls back to 1; poorSoilGrass falls back to (0.4,
            // 0.75).
            commands.SetComputeVectorParam(shader, "_GrassTuft", new Vector4(grass.tuftWidth > 0f ? grass.tuftWidth : 1f,
                BuffelMesh ? 1f : 0f,
                grass.poorSoilGrass is { Length: >= 2 } ? grass.poorSoilGrass[0] : 0.4f,
                grass.poorSoilGrass is { Length: >= 2 } ? grass.poorSoilGrass[1] : 0.75f));
            // Computed once, so the compute parameter and the global meadow vector agree.
            Vector4 meadowVector = MeadowVector(GrassRenderer.MeadowActive);
            commands.SetComputeVectorParam(shader, "_GrassMeadow", meadowVector);
            commands.SetComputeVectorParam(shader, "_GrassWeeds", WeedsVector);
            commands.SetComputeVectorParam(shader, "_GrassWeedsTier", WeedsTierVector);
            // The matting wind is clamped to 0.001–1 and is zero when weeds are inactive.
            commands.SetComputeVectorParam(shader, "_GrassWeedsTierWind", WeedsVector.x <= 0f ? Vector4.zero
                : new Vector4(Mathf.Clamp(WeedsTierMatWind, 0.001f, 1f), 0f, 0f, 0f));
            commands.SetComputeVectorParam(shader, "_GroundWeeds", WeedsGroundVector);
            Shader.SetGlobalVector("_GrassMeadow", meadowVector);
            Shader.SetGlobalVector("_GrassMeadowStyle", MeadowStyleVector);
            Shader.SetGlobalVector("_GrassMeadowShape", MeadowShapeVector);
            Shader.SetGlobalVector("_GrassMeadowFar", MeadowFarVector);
            Shader.SetGlobalFloat("_GrassMeadowLeafWidth", MeadowLeafWidth);
        }

        /// <summary>
        /// Rank 0 by default keeps weeds off; the default heights of 1 lie inside Validate's 0.5–2.
        /// </summary>
        [Serializable]
        public sealed class WeedsProfile
        {
            public float rank;
            public float guineaStraw;
            public float guineaHeight = 1f;
            public float kikuyuHeight = 1f;
        }

        [Serializable]
        public sealed class WindProfile
        {
            /// <summary>
            /// Validate accepts 0–3.
            /// </summary>
            public float far = 1f;
        }

        /// <summary>
        /// The defaults all pass Validate, so a file that only sets enabled to true is accepted.
        /// </summary>
        [Serializable]
        public sealed class MeadowProfile
        {
            public bool enabled;
            public float farLight;
            public float farPale;
            public float farWarm;
            public float farCalm;
            public float[] strandHeight = { 0.44f, 0.78f };
            public float tussockShare = 0.025f;
            public float strawShare = 0.24f;
            public float wispShare = 0.06f;
            public float layStrength = 0.72f;
            public float sheen = 0.48f;
            public float oldFarWind = 0.3f;
            public float[] spread = { 0f, 1f };   // cap metres (0 = no patchiness), share
            public float[] farRange = { 40f, 220f }; // metres
            public float leafWidth = 1f;
        }

        [Serializable]
        public sealed class RockProfile
        {
            /// <summary>
            /// Off by default, which zeroes the gravel strength in Apply; the rock colours and
            /// rockiness are sent either way.
            /// </summary>
            public bool enabled;
            public float density = 1.0f;
            public float rockinessFloor = 0.22f, rockinessGain = 2.2f, stonyFrom = 0.60f, stonyTo = 0.95f;
            public float roundedCobbles = 0.75f;
            public float[] colorBase = { 0.178f, 0.067f, 0.025f };
            public float[] colorDark = { 0.122f, 0.045f, 0.018f };
            public float[] colorRind = { 0.26f, 0.10f, 0.04f };
            public float[] colorPit = { 0.06f, 0.025f, 0.012f };
            public float[] colorFresh = { 0.14f, 0.115f, 0.095f };
            public float[] colorDust = { 0.30f, 0.14f, 0.065f };
            public float[] colorSoil = { 0.238f, 0.093f, 0.036f };
            public float[] colorBasalt = { 0.13f, 0.06f, 0.03f };
            public float basaltShare = 0.10f;
            public float vesicles = 1.6f;
            public float[] gravel = { 0.21f, 0.100f, 0.055f };
            public float gravelStrength = 0.45f;
        }

        [Serializable]
        public sealed class ReliefProfile
        {
            public float amplitude;
            public float washSoftening = 0.6f;
            public float nearRadius = 150f, phoneRadius = 70f;
        }

        [Serializable]
        public sealed class GroundColors
        {
            public float dryLandAmount;
            public float[] dryLand = { 0.284f, 0.186f, 0.116f };
            /// <summary>
            /// All zero by default, which keeps RegionalToSoil false.
            /// </summary>
            public float[] soil = new float[3];
            public float soilUnderGrass;
            public float soilPhotoVariation;
            public float regionalToSoil;
            public float[] poorSoilTint = { 0.3564f, 0.2542f, 0.147f };
            public float[] poorSoilMottle = { 0.16f, 0.115f, 0.075f };
            public float[] regionalToSoilMeters = { 3000f, 8000f };
            public float dryLandEverywhere, dryLandOutside, greyAsLitter, stripeContrast, stripeAngle;
            public float tireContrast;
            public float stripePeriod = 3.4f;
            /// <summary>
            /// Three 0–255 values, which Apply scales to 0–1.
            /// </summary>
            public float[] imageryHaze = new float[3];
            public float degradedYard, dryPatchesOutside;
            public float[] soilDryness = { 6f, 0.4f };
            public float[] restoredGround = { 1f, 1f };
            public bool naturalWallFoot;
        }

        [Serializable]
        public sealed class GrassProfile
        {
            public float fountainAbove = 0.62f, guineaAbove = 0.78f, clumping, buffelStyle, greenClumps;
            public float lawn;
            public float lawnTussocks;
            public float tussockPatchiness;
            public float[] reach;                  // metres — [start, end]
            public float[] tussockHeight = { 0.42f, 0.66f };
            public float tussockWidth = 1f;
            public float dryTufts = 1f;
            public float rednessOffset = 0.15f;
            public float[] tussockColor = { 0.62f, 0.47f, 0.25f };
            public float tussockMinBrightness = 0.09f;
            public float[] lawnHeight = { 0.05f, 0.08f };
            public float[] tuftHeight = { 0.22f, 0.45f };
            public float tuftWidth = 1f;
            public float plumes = 1f;
            public float[] poorSoilGrass = { 0.40f, 0.75f };
        }
    }
}
