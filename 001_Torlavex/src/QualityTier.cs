/*
 * Decides this run's graphics tier and quality level, and pushes both into Unity settings and
 * global shader properties during startup. The tier comes from -quality or the platform and is
 * cached for the run. Many properties derive numbers from it, from launch arguments and from the
 * delivery profile. Three RuntimeInitializeOnLoadMethod hooks run in Unity's load order:
 * ApplyQualityLevel picks and holds a level after assemblies load; the splash-screen hook and
 * Apply restore that level if Unity switched to a saved one. Apply then sets the leaf shadow bias
 * and either the integrated-GPU pixel budget or the mobile frame rate, mip limit and shadow map
 * size.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Torlavex
{
    /// <summary>Picks the look the scene code runs with: the desktop look by default, the reduced
    /// mobile look on phones, and the photoreal look when it's asked for on the command line.
    /// Read once; the tier sets quality settings and global shader properties at startup.</summary>
    public static class QualityTier
    {
        public enum Tier { Desktop, Mobile, Photoreal }

        /// <summary>
        /// Set on the first read of Current and never reset, so the tier stays fixed for the rest
        /// of the run.
        /// </summary>
        static Tier? current;

        /// <summary>
        /// DevicePrefs key. A stored value of 1 marks a photoreal choice left by an earlier run.
        /// </summary>
        public const string StoredChoiceKey = "quality.photoreal";

        /// <summary>The tier for this run, from -quality or the platform. A desktop build first clears
        /// a photoreal choice stored by an earlier run.</summary>
        public static Tier Current
        {
            get
            {
                // A desktop player clears any stored choice only once, just before the tier is
                // first cached. The switch below never reads that choice.
                if (current == null && !Application.isEditor && !Application.isMobilePlatform)
                    DiscardStoredChoice();
                // Worked: "-quality Photoreal" lowercases to photoreal, which gives Photoreal on
                // desktop and Mobile on a phone. With no argument the platform decides. Any other
                // word is logged and also gets the platform's tier.
                return current ??= LaunchArguments.Value("-quality")?.ToLowerInvariant() switch
                {
                    "mobile" => Tier.Mobile,
                    "desktop" => Tier.Desktop,
                    "photoreal" when !Application.isMobilePlatform => Tier.Photoreal,
                    "photoreal" => Tier.Mobile,
                    null => Application.isMobilePlatform ? Tier.Mobile : Tier.Desktop,
                    var other => Warn(other),
                };
            }
        }

        /// <summary>Clears the stored photoreal choice, so a game start falls back to the mainline
        /// look. Returns true when it found one to clear.</summary>
        public static bool DiscardStoredChoice()
        {
            // The default of 0 makes an absent key read as no stored choice, so nothing is deleted
            // or logged.
            if (DevicePrefs.GetInt(StoredChoiceKey, 0) != 1)
                return false;
            DevicePrefs.DeleteKey(StoredChoiceKey);
            DevicePrefs.Save();
            Debug.LogWarning("Quality tier: an earlier run stored the photoreal tier. The photoreal switch " +
                             "is gone from Dev › Graphics, so the game starts on the mainline look; the stored " +
                             "choice is cleared. -quality photoreal still starts the tier for the review tools.");
            return true;
        }

        /// <summary>
        /// Returns the same tier as the no-argument case, after logging the unrecognised value.
        /// </summary>
        static Tier Warn(string value)
        {
            Debug.LogError($"Quality tier: unknown -quality {value}. Use mobile, desktop or photoreal. " +
                           "Using the platform's tier.");
            return Application.isMobilePlatform ? Tier.Mobile : Tier.Desktop;
        }

        public static bool Mobile => Current == Tier.Mobile;
        public static bool Photoreal => Current == Tier.Photoreal;

        /// <summary>Sets the anisotropic filtering of the ground shader's texture read from the
        /// project's filtering setting: off reads as one step, forced on as nine, anything else
        /// as eight.</summary>
        static void ApplyGroundAnisotropy()
        {
            float aniso = QualitySettings.anisotropicFiltering switch
            {
                AnisotropicFiltering.ForceEnable => 9f,
                AnisotropicFiltering.Disable => 1f,
                _ => 8f,
            };
            // A global float, so every material using the ground shader sees the value without a
            // per-material set.
            Shader.SetGlobalFloat("_TorlavexGroundAniso", aniso);
        }

        /// <summary>The quality levels a build opens on: Medium for phones, Ultra for the desktop.
        /// -qualityLevel names any level; an unknown name falls back to the default with a message.</summary>
        public const string PhoneQualityLevel = "Medium";
        public const string DesktopQualityLevel = "Ultra";

        /// <summary>
        /// The PlayerPrefs key this code treats as the level another run saved. ApplyQualityLevel
        /// reads it for its log, and SaveAsAnotherRun writes it for the bleed test.
        /// </summary>
        public const string SavedLevelKey = "UnityGraphicsQuality";

        /// <summary>The quality level this run chose at startup, or -1 when it chose none. Unity may
        /// later switch to a level another run saved on this host; HoldQualityLevel puts this one
        /// back.</summary>
        static int heldLevel = -1;

        /// <summary>
        /// After assemblies load comes before the splash-screen and before-scene hooks in this
        /// class, so heldLevel is set before either HoldQualityLevel call reads it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void ApplyQualityLevel()
        {
            // The editor and phones keep Unity's own quality level.
            if (Application.isEditor || Application.isMobilePlatform)
            {
                // The ground anisotropy is still set, so the shader property exists. heldLevel
                // stays -1 here, so both later hold calls return at once on these platforms.
                ApplyGroundAnisotropy();
                return;
            }
            var named = LaunchArguments.Value("-qualityLevel");
            // This first read of Mobile caches the tier early and, on a desktop player, clears a
            // stored photoreal choice.
            var wanted = Mobile ? PhoneQualityLevel : DesktopQualityLevel;
            // A named level takes precedence. LevelIndex ignores case, so "-qualityLevel ultra"
            // finds "Ultra".
            var level = LevelIndex(named ?? wanted);
            // An unknown named level falls back to the tier's default. named is cleared so the log
            // below gives the default's reason.
            if (level < 0 && named != null)
            {
                Debug.LogError($"Quality tier: no quality level {named}. Use one of: " +
                               $"{string.Join(", ", QualitySettings.names)}. The run takes {wanted}.");
                named = null;
                level = LevelIndex(wanted);
            }
            // If the build lacks the default level as well, heldLevel stays -1 and no level is set
            // or held.
            if (level < 0)
            {
                Debug.LogError($"Quality tier: no quality level {wanted} in this build " +
                               $"({string.Join(", ", QualitySettings.names)}).");
                return;
            }
            // Read before SetQualityLevel so the log can mention a different level saved on this
            // host. -1 means none was saved.
            var savedByOtherRun = PlayerPrefs.GetInt(SavedLevelKey, -1);
            heldLevel = level;
            // The true argument also applies expensive changes at once.
            QualitySettings.SetQualityLevel(level, true);
            ApplyGroundAnisotropy();
            Debug.Log($"Quality tier: quality level {LevelName(level)} " +
                      $"({(named != null ? "-qualityLevel" : Mobile ? "the phones' level, for -quality mobile" : "the desktop level: no -qualityLevel")}): " +
                      $"anisotropic filtering {QualitySettings.anisotropicFiltering}, LOD bias {QualitySettings.lodBias:0.##}" +
                      (savedByOtherRun >= 0 && savedByOtherRun != level
                          ? $". The level saved on this host, {LevelName(savedByOtherRun)}, is not used."
                          : "."));
            // The opposite level is saved only after this run's level is held, so the later hold
            // calls can be seen restoring it.
            if (LaunchArguments.Has("-qualityBleedTest"))
                SaveAsAnotherRun(level);
        }

        /// <summary>Takes back the run's own quality level before the splash screen.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        static void HoldQualityLevelAtStart() =>
            HoldQualityLevel("before the splash screen", late: false);

        /// <summary>Restores the run's own quality level if Unity has switched to another one; a late
        /// switch is logged as an error, an early one as a warning.</summary>
        static void HoldQualityLevel(string when, bool late)
        {
            // -1 means ApplyQualityLevel set no level (editor, phone or missing level), so there
            // is nothing to hold.
            if (heldLevel < 0)
                return;
            var setBeforeUs = QualitySettings.GetQualityLevel();
            if (setBeforeUs == heldLevel)
                return;
            // The ground anisotropy is reapplied because the restored level may carry a different
            // filtering setting.
            QualitySettings.SetQualityLevel(heldLevel, true);
            ApplyGroundAnisotropy();
            var note = $"Quality tier: Unity set quality level {LevelName(setBeforeUs)}, the level another run " +
                       $"saved on this host, {when}; the run takes its own, {LevelName(heldLevel)}, again.";
            if (late)
                Debug.LogError(note + " That came after the splash screen's check, so a setting made as " +
                               "the first scene loaded may belong to the other level.");
            else
                Debug.LogWarning(note);
        }

        /// <summary>For -qualityBleedTest: saves the other desktop/phone quality level where Unity
        /// reads the saved level, as another run on this host would.</summary>
        static void SaveAsAnotherRun(int level)
        {
            // Picks the opposite of the held level: Ultra saves Medium's index, and any other
            // level saves Ultra's. If the build lacks that level, LevelIndex gives -1 and -1 is
            // stored.
            var other = LevelIndex(LevelName(level) == DesktopQualityLevel ? PhoneQualityLevel : DesktopQualityLevel);
            PlayerPrefs.SetInt(SavedLevelKey, other);
            PlayerPrefs.Save();
            Debug.Log($"Quality tier: -qualityBleedTest saved quality level {LevelName(other)}, " +
                      "as another run on this host would.");
        }

        /// <summary>
        /// Returns -1 when no name matches. When two names differ only in case, the first one wins.
        /// </summary>
        public static int LevelIndex(string name) =>
            System.Array.FindIndex(QualitySettings.names, n => System.String.Equals(n, name, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// An index outside the name list prints as "#" and the number, so a log can show -1 or a
        /// stale saved index.
        /// </summary>
        static string LevelName(int level) =>
            level >= 0 && level < QualitySettings.names.Length ? QualitySettings.names[level] : $"#{level}";

        /// <summary>The low end's pass: a mobile run on a device of the lite memory tier.</summary>
        public static bool Lite => Mobile && MemoryTier.Current == MemoryTier.Tier.Lite;

        /// <summary>The frame rate the delivery profile declares.</summary>
        public static int FrameRate => DeliveryProfile.Int("frame.targetFps");

        /// <summary>
        /// Cached on first read, so the phone profile is resolved only once per run.
        /// </summary>
        static int? mobileMipLimit;

        /// <summary>How many texture mip levels the phone profile drops. Resolved once.</summary>
        public static int MobileTextureMipLimit =>
            mobileMipLimit ??= ProfileInt("phone-3d", "textures.mipDrop");

        /// <summary>Reads a number from the named delivery profile.</summary>
        static int ProfileInt(string profile, string path) =>
            DeliveryProfiles.Int(DeliveryProfiles.Resolve(profile, DeliveryProfiles.ReadResource), path);

        /// <summary>How many top texture mip levels are dropped at asset load: -textureMipLimit,
        /// clamped to 0 to 3, or else the delivery profile's number.</summary>
        public static int TextureMipLimit
        {
            get
            {
                // Any integer argument wins, clamped: -textureMipLimit 7 gives 3 and -2 gives 0. A
                // missing or non-numeric argument falls back to the profile's number, which is not
                // clamped.
                return int.TryParse(LaunchArguments.Value("-textureMipLimit"), out var value)
                    ? Mathf.Clamp(value, 0, 3)
                    : DeliveryProfile.Int("textures.mipDrop");
            }
        }

        /// <summary>The directional shadow distance and the eye-to-ground near distance.</summary>
        public static float ShadowFar => Lite ? 100f : Mobile ? 140f : 300f;
        /// <summary>
        /// Lite is tested first because a Lite run is also Mobile. Lite gets 100 and 50 metres,
        /// other phones 140 and 70, and desktop and photoreal 300 and 110.
        /// </summary>
        public static float ShadowEye => Lite ? 50f : Mobile ? 70f : 110f;

        /// <summary>
        /// The mobile default when -vegShadowMipBias is absent or does not parse.
        /// </summary>
        public const float MobileLeafShadowMipBias = 1f;

        /// <summary>How many mip levels leaf alpha-test shadows cut past the caster pass's default:
        /// -vegShadowMipBias (0 to 4), or else one on mobile and none on the desktop.</summary>
        public static float LeafShadowMipBias =>
            float.TryParse(LaunchArguments.Value("-vegShadowMipBias"),
               System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var bias)
                ? Mathf.Clamp(bias, 0f, 4f)
                : Mobile ? MobileLeafShadowMipBias : 0f;

        /// <summary>The grass density, as a share of the stock tuft count.</summary>
        public static float GrassDensity => Lite ? 0.3f : Mobile ? 0.5f : 1f;

        /// <summary>Scales an object's detail switch distances on this device, as the delivery
        /// profile declares.</summary>
        public static float DetailSwitchScale => (float)DeliveryProfile.Number("levels.switchScale");

        /// <summary>The detail switch scales the delivery profile declares for a species model.</summary>
        public static float[] SpeciesSwitchScales(string species) => DeliveryProfile.SwitchScales(species);

        /// <summary>The cloud march's step count cap, or null for the default.</summary>
        public static int? CloudSteps => Lite ? 8 : Mobile ? 16 : null;

        /// <summary>-pixelBudget's megapixels, or off: the one place that parses it.</summary>
        static float? PixelBudgetArgument() =>
            float.TryParse(LaunchArguments.Value("-pixelBudget"),
                           System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mega)
                ? Mathf.Clamp(mega, 0.5f, 2f) * 1_000_000f
                : null;

        /// <summary>
        /// Only the exact lowercase word off disables the budget. "Off" would also fail to parse in
        /// PixelBudgetArgument and leave the profile budget in place.
        /// </summary>
        static bool PixelBudgetOff => LaunchArguments.Value("-pixelBudget") == "off";

        /// <summary>
        /// Matches a name that starts with "Apple M" and a number as a whole word, such as "Apple
        /// M2".
        /// </summary>
        static readonly Regex AppleMSeries = new Regex(@"^apple\s+m\d+\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// pro, max or ultra as a word anywhere in the name excludes it. "Apple M3 Pro" matches
        /// both patterns, so it does not count as base.
        /// </summary>
        static readonly Regex HigherAppleMSeries = new Regex(@"\b(pro|max|ultra)\b", RegexOptions.IgnoreCase);

        /// <summary>True for a base Apple Silicon M-series GPU. Pro / Max / Ultra remain outside.</summary>
        public static bool BaseAppleSilicon(string gpuName)
        {
            if (string.IsNullOrWhiteSpace(gpuName))
                return false;
            var name = gpuName.Trim();
            return AppleMSeries.IsMatch(name) && !HigherAppleMSeries.IsMatch(name);
        }

        /// <summary>
        /// Always false on mobile. Otherwise true for a GPU that MemoryTier counts as integrated,
        /// or a base M-series chip.
        /// </summary>
        public static bool IsIntegratedDesktop(bool mobile, int graphicsMemoryMB, string gpuVendor, string gpuName) =>
            !mobile && (MemoryTier.IntegratedGpu(graphicsMemoryMB, gpuVendor, gpuName)
                        || BaseAppleSilicon(gpuName));

        /// <summary>
        /// Cached on the first read of IntegratedDesktop. The SystemInfo values it depends on are
        /// read only that once.
        /// </summary>
        static bool? integratedDesktop;

        public static bool IntegratedDesktop =>
            integratedDesktop ??= IsIntegratedDesktop(Mobile, SystemInfo.graphicsMemorySize,
                SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsDeviceName);

        /// <summary>The most renderer pixels the world layer may fill on this launch, or 0 for none.</summary>
        public static float PixelBudget
        {
            get
            {
                if (PixelBudgetOff)
                    return 0f;                              // opt-out: the stock path, nothing requested
                // A positive profile budget applies on any device. Otherwise only an integrated
                // desktop GPU gets the integrated budget, and every other device gets none.
                var declared = (float)DeliveryProfile.Number("render.pixelBudget");
                var budget = declared > 0f ? declared :
                    IntegratedDesktop
                        ? (float)DeliveryProfile.Number("render.integratedGpuPixelBudget")
                        : 0f;
                // Written as !(budget > 0) so that a NaN budget also counts as none.
                if (!(budget > 0f))
                    return 0f;
                // -pixelBudget only replaces a budget that already applies. With a profile budget,
                // "-pixelBudget 3" clamps to 2 million pixels; with no budget the result stays 0.
                return PixelBudgetArgument() ?? budget;
            }
        }

        /// <summary>The renderer scale the world pass asks the upscaler for, under PixelBudget. Changes
        /// nothing where the budget is off.</summary>
        public static float RenderScale(float desktopScale, int width, int height) =>
            BudgetScale(desktopScale, width, height, PixelBudget);

        /// <summary>The same, at an explicit budget. Within [0.5, 1] whenever a budget applies.</summary>
        public static float BudgetScale(float desktopScale, int width, int height, float budget)
        {
            // Worked: a 2,073,600-pixel budget at 2560 by 1440 (3,686,400 pixels) gives
            // sqrt(0.5625) = 0.75, so a desktopScale of 1 becomes 0.75. A desktopScale of 0.6
            // stays 0.6, and a very small budget clamps up to 0.5.
            if (budget <= 0f || width <= 0 || height <= 0)
                return desktopScale;
            return Mathf.Clamp(Mathf.Min(desktopScale,
                Mathf.Sqrt(budget / ((float)width * height))), 0.5f, 1f);
        }

        /// <summary>Shrinks a default render size to fit the pixel budget, keeping its aspect and
        /// even dimensions of at least two.</summary>
        public static Vector2Int BudgetSize(Vector2Int defaultSize, float budget)
        {
            // The small epsilon keeps a division that lands a few ulps below a whole pixel from
            // rounding down a pixel.
            int Even(double v) => Mathf.Max(2, (int)(v + 1e-6) & ~1);
            // Even rounds down to an even number of at least 2.
            if (budget <= 0f || defaultSize.x <= 0 || defaultSize.y <= 0)
                return defaultSize;
            double px = (double)defaultSize.x * defaultSize.y;
            // A size already within the budget comes back unchanged, odd dimensions included.
            if (px <= budget)
                return defaultSize;
            // Worked: 2560 by 1440 at 2,000,000 gives s ≈ 0.7366, so x ≈ 1885.7 becomes 1884 and y
            // ≈ 1060.7 becomes 1060.
            double s = System.Math.Sqrt(budget / px);
            return new Vector2Int(Even(defaultSize.x * s), Even(defaultSize.y * s));
        }

        /// <summary>
        /// Apply writes these into the URP asset on mobile players: the Lite size on Lite devices,
        /// the other on the rest.
        /// </summary>
        public const int MobileShadowResolution = 2048;
        public const int LiteShadowResolution = 1024;

        /// <summary>
        /// The property ID is looked up once, so Apply sets the global without hashing the name
        /// again.
        /// </summary>
        static readonly int LeafShadowMipBiasId = Shader.PropertyToID("_VegShadowMipBias");

        /// <summary>Leaf shadow bias, the integrated-GPU pixel budget, and on mobile the frame rate,
        /// texture mip limit and main light shadow map size, before the first scene loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Apply()
        {
            // Runs before the first scene, after the splash-screen hook. A switch Unity made in
            // between is restored here and logged as an error.
            HoldQualityLevel("as the first scene loaded", late: true);
            var tier = Current;
            // Apply runs once per run, so the handler is added only once.
            Application.lowMemory += LowMemory;
            // Set on every platform, so the plant shader never reads an unset property.
            Shader.SetGlobalFloat(LeafShadowMipBiasId, LeafShadowMipBias);
            // Logs whenever the argument is present, even if it failed to parse and the default
            // bias applied.
            if (LaunchArguments.Value("-vegShadowMipBias") is { } biasArg)
                Debug.Log($"Quality tier: leaf shadows cut from mip 3 + {LeafShadowMipBias:0.##} " +
                          $"(-vegShadowMipBias {biasArg}; a number from 0 to 4).");
            // Desktop and photoreal both take this branch. Only Mobile goes on to the frame rate
            // and texture settings.
            if (tier != Tier.Mobile)
            {
                Debug.Log(!IntegratedDesktop ? (Photoreal ? "Quality tier: photoreal." : "Quality tier: desktop.")
                              : PixelBudget > 0
                                  ? $"Quality tier: desktop, integrated GPU ({SystemInfo.graphicsDeviceName}): world at most {PixelBudget / 1_000_000f:0.0#} million pixels, upscaled with FSR 1."
                                  : $"Quality tier: desktop, integrated GPU ({SystemInfo.graphicsDeviceName}): no pixel budget (-pixelBudget off).");
                // The fixed canvas's default render size shrinks to the pixel budget.
                if (IntegratedDesktop && Application.isPlaying && !Application.isEditor)
                {
                    // The default render size shrinks only while the fixed canvas is active and
                    // outside batch mode. ??= keeps a render choice that was already recorded.
                    if (PixelBudget > 0 && Torlavex.UI.FixedCanvas.Active && !Application.isBatchMode)
                    {
                        Torlavex.UI.FixedCanvas.DefaultRenderSize =
                            BudgetSize(Torlavex.UI.FixedCanvas.DefaultRenderSize, PixelBudget);
                        Torlavex.UI.FixedCanvas.RenderChoice ??=
                            LaunchArguments.Value("-renderSize") != null ? "-renderSize" : $"{PixelBudget / 1_000_000f:0.0#}M pixel budget";
                    }
                    // Called for every integrated desktop player, even with the pixel budget off.
                    SiteBootstrap.ApplyUsualRenderScale();
                }

                return;
            }

            // A positive -targetFps wins. Zero, a negative number or an unreadable value falls
            // back to the profile's frame rate.
            Application.targetFrameRate =
                int.TryParse(LaunchArguments.Value("-targetFps"), out var fps) && fps > 0 ? fps : FrameRate;
            QualitySettings.vSyncCount = 0;   // frameRate is the only ask; vsync would cap it anyway
            // Drops the top mip levels of textures globally, by the count TextureMipLimit
            // resolves.
            QualitySettings.globalTextureMipmapLimit = TextureMipLimit;

            // The main light's shadow map is a URP asset setting, not a QualitySettings one. The
            // editor keeps its own asset untouched.
            if (!Application.isEditor && UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is
                    UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset stock)
                stock.mainLightShadowmapResolution = Lite ? LiteShadowResolution : MobileShadowResolution;
            Debug.Log($"Quality tier: {(Lite ? "mobile, Lite" : "mobile")} ({SystemInfo.deviceModel}, {SystemInfo.systemMemorySize} MB memory, " +
                      $"{SystemInfo.graphicsDeviceName}, {SystemInfo.graphicsDeviceType}). {FrameRate} fps target " +
                      $"(the power budget paces it), textures drop {TextureMipLimit} mip level(s), " +
                      $"world at most {PixelBudget / 1_000_000f:0.0#} million pixels, shadows {ShadowFar:0} m with a {(Lite ? LiteShadowResolution : MobileShadowResolution)} map, " +
                      $"grass density {GrassDensity:0.##}, detail switches ×{DetailSwitchScale:0.##}.");
        }

        //   -sunShadows hard|soft : the Sun's shadow filtering (default hard on mobile, soft on desktop).
        public static UnityEngine.LightShadows SunShadows => LaunchArguments.Value("-sunShadows")?.ToLowerInvariant() switch
        {
            "hard" => UnityEngine.LightShadows.Hard,
            "soft" => UnityEngine.LightShadows.Soft,
            _ => Mobile ? UnityEngine.LightShadows.Hard : UnityEngine.LightShadows.Soft,
        };

        /// <summary>
        /// Any value other than low or medium, including no argument, gives High.
        /// </summary>
        public static SoftShadowQuality SoftShadows => LaunchArguments.Value("-softShadows")?.ToLowerInvariant() switch
        {
            "low" => SoftShadowQuality.Low,
            "medium" => SoftShadowQuality.Medium,
            _ => SoftShadowQuality.High,
        };

        /// <summary>
        /// Added to Application.lowMemory by Apply. The released amount is shifted right 20 bits
        /// for the megabyte figure in the warning.
        /// </summary>
        static void LowMemory()
        {
            var freed = MemoryWatch.Release();
            Debug.LogWarning($"Low memory warning from the operating system. {PerfLog.MemorySummary()} " +
                             $"Released near levels ({freed >> 20} MB) and kept hexes.");
        }
    }
}
