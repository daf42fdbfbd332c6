/*
 * Drives one site's sky each frame. It places sun and moon from date, hour and latitude, turns the
 * day's weather into cloud cover, wetness, rain and a rainbow, and publishes the matching lights,
 * volume overrides and global shader values. Create builds the lights and a runtime volume
 * profile. Update advances or holds the hour, feeds the season clock and recomputes the sky date.
 * Apply derives a SkyState and pushes every light, haze, grade and cloud setting, then LateUpdate
 * meters exposure from the ambient probe and sets tone-curve and moon globals. Most tuning comes
 * from the static Look fields, so `-lighting` is parsed before anything reads them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Ground;
using Torlavex.Live;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using LightExtensions = UnityEngine.Rendering.Universal.LightExtensions;

namespace Torlavex.World
{
    /// <summary>
    /// A component that owns the site's four directional lights, the post-processing volume and its
    /// profile components. Much of its output is global: RenderSettings, Shader globals and the
    /// PhysicallyBasedSkyOverrides statics, so only one active instance should drive them at a
    /// time. It is built through Create rather than added by hand, because Initialize must run
    /// before Apply touches main or cumulus.
    /// </summary>
    public sealed class SiteLighting : MonoBehaviour, ISiteLighting
    {
        /// <summary>
        /// When false, or while the living world is paused, Update treats the sky as frozen and
        /// does not move hour forward.
        /// </summary>
        public bool advanceTime;
        /// <summary>
        /// When set, the sky is drawn at this hour instead of hour (see ShownHour), while hour and
        /// the carried sky offset keep following the clock.
        /// </summary>
        public float? PhotoHour;
        /// <summary>
        /// True once the hour was fixed by SetHour or `-hour`. It stops Update from copying the
        /// season clock's hour and makes this component own the hour it hands to Seasons.
        /// </summary>
        private bool hourSet;
        private StarSky starSky;
        private bool starsHooked;
        private Light main;
        private Light skySun;
        private Light probeSun;
        private Light nightSky;
        private Material sky;
        private Volume volume;
        private Bloom bloom;
        private Vignette vignette;
        private DepthOfField depthOfField;
        private MotionBlur motionBlur;
        private Fog haze;
        private PhysicallyBasedSky skySettings;
        private VolumetricClouds cumulus;
        /// <summary>
        /// World Y of sea level, or null for sites without sea. It drives the planet centre, cloud
        /// and haze heights, and whether far haze and sea grading are shown.
        /// </summary>
        private float? seaLevelY;

        public const string StaleSkyNoticeKey = "pbr-sky";
        public const int StaleSkyFrameThreshold = 30;
        public const string StaleSkyNoticeText = "Physically based sky stopped updating; using default skybox and wrong ambient light.";
        /// <summary>
        /// Bumped on subsystem registration and whenever the sky features are deactivated. A
        /// stale-sky report only counts while its stored generation still matches, so older reports
        /// are forgotten without touching every instance.
        /// </summary>
        private static int staleSkyGeneration;
        /// <summary>
        /// Shared across instances so a deactivation can close a notice that any instance opened.
        /// </summary>
        private static bool staleSkyNoticeOpen;
        private bool reportedStaleSky;
        private int reportedStaleSkyGeneration;

        /// <summary>
        /// Shader property ids below are static and shared, so every instance writes the same
        /// global slots.
        /// </summary>
        private static readonly int ExposureId;
        private static readonly int CloudSunId;
        private static readonly int CloudSunColorId;
        private static readonly int DayCurveId;
        private static readonly int NearShadeId;
        private static readonly int CrownShadeId;
        private static readonly int BarkId;
        private static readonly int BarkGrainId;
        private static readonly int GroundBounceId;
        private static readonly int GroundBounceLeafId;
        private static readonly int GroundDryLandId;
        private static readonly int GroundSoilId;
        private static readonly int SkyGradeId;
        private static readonly int SkyClearId;
        private static readonly int SkyAirOnceId;
        private static readonly int SkyCeilingId;
        private static readonly int FarClearId;
        private static readonly int SkySunId;
        private static readonly int SkySunRingId;
        private static readonly int SeaRoughId;
        private static readonly int SeaGradeId;
        private static readonly int ShoulderClipId;
        private static readonly int FlowerHueId;
        public const float MobileBarkCavity = 0.6f;
        public const float MobileBarkGrain = 1f;
        public const float MobileBarkGrainScale = 6f;
        private static readonly int ShoulderPaleId;
        private static readonly int AmbientScaleId;
        private static readonly int ShadeSideId;
        private static readonly int NightId;
        private static readonly int LampsOnId;
        private static readonly int GradeId;
        private static readonly int HazeColorId;
        private static readonly int HazeRangeId;
        private static readonly int CloudHazeId;
        private static readonly int TwilightId;
        private static readonly int AmbientShiftId;
        private static readonly int MorningId;
        private static readonly int MoonId;
        private static readonly int MoonColorId;
        private static readonly int MoonGlowId;
        private static readonly int MoonGlowColorId;
        private static readonly int MoonRimId;
        private static readonly int MoonNorthId;
        private static readonly int MoonMapId;
        private static readonly int NightSkyGlowId;
        private static readonly int MilkyWayId;
        private static readonly int MilkyWayColorId;
        private static readonly int SkyToEquatorialId;

        public const float ObliquityDegrees = 23.44f;
        public static double? CaptureDay;
        private const float SunIntensity = 3f;
        public const float DayExposure = 0.34f;
        public const float HandoffDegrees = 2f;
        /// <summary>
        /// Hours between the shown hour and the season calendar's hour. It can grow past 24 when
        /// carried across midnight, and that keeps the sky date moving forward.
        /// </summary>
        private double skyOffset;
        /// <summary>
        /// True when skyOffset was computed in the previous step while this component owned the
        /// hour, so the next step may carry it instead of re-wrapping it.
        /// </summary>
        private bool skyOffsetCarried;
        /// <summary>
        /// The cloud cover last applied to the clouds, from 0 to 1. It is also reported through
        /// SkyNow and used for the ceiling and shade-side maths.
        /// </summary>
        private float weatherCover;
        private RainStreaks rain;
        private Rainbow rainbow;
        /// <summary>
        /// Direction opposite the sun, stored by ApplyWeatherOfTheDay and handed to the rainbow
        /// during exposure updates.
        /// </summary>
        private Vector3 bowAntisolar;
        private float bowStrength;
        private static readonly int WetId;
        private static readonly int MoonSunId;
        public const float ClosedCover = 0.3f;
        public const float CloudyCover = 0.7f;
        public const float UnderCloudShare = 0.85f;
        /// <summary>
        /// Renderer features are cached together with the pipeline they were found under. They are
        /// looked up again when the pipeline changes or a cached feature has been destroyed.
        /// </summary>
        private static PhysicallyBasedSkyURP[] skyFeatures;
        private static VolumetricCloudsURP[] cloudFeatures;
        private static RenderPipelineAsset featuresPipeline;
        /// <summary>
        /// Cloud quality values set at run time. They are static so a lighting object created later
        /// starts with the same steps and accumulation.
        /// </summary>
        private static int? cloudSteps;
        private static float? cloudAccumulation;
        private static float? cloudResolution;
        /// <summary>
        /// Site id to weather name, checked before `-weather` in Create and before the in-use
        /// weather in WeatherFor. A null site id is stored under the empty string.
        /// </summary>
        public static readonly Dictionary<string, string> WeatherOverrides = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> weatherInUse = new Dictionary<string, string>();
        /// <summary>
        /// Share of the sun glow shown this frame, set by Apply and read by UpdateExposure. A value
        /// of 0 skips the camera facing test.
        /// </summary>
        private float glowShown;
        public static bool DayCurveOff;
        public static readonly Vector4 NearShade = ReadNearShade();
        public static bool NearShadeOff;
        public const float ProbeHoldDegrees = 0.5f;
        public const float ProbeTwilightEndDegrees = -8f;
        private const float EarthRadius = 6.371e+06f;
        private static readonly (float, float)[] MeterRises;
        public static float LightStepMinutes;
        private static readonly Vector3 LightUp;
        private static readonly int LeafUpId;
        private static readonly int LeafUpBelowId;
        /// <summary>
        /// Ground height used for the sun-width shader settings, taken from the camera controller's
        /// target. It is cached only once that controller is enabled, so an early reading while the
        /// controller is off is used but not kept.
        /// </summary>
        private float? fleckGround;
        private static readonly int LeafTuneId;
        private static readonly int LeafTune2Id;
        private static readonly int LeafCrownId;
        private static readonly int LeafPhysicalId;
        private static readonly int LeafSheenId;
        private static readonly int LeafSheenTintId;
        private static readonly int CanopyAboveId;
        private static readonly int FarId;
        public static bool LeafLightOff;
        public const float FarImpostor = 1.2f;
        public const float FarStart = 300f;
        public const float FarEnd = 900f;
        public const float FarSun = 0.3f;
        public const float CanopyAboveDefault = 0.55f;
        public static bool CanopyAboveOff;
        /// <summary>
        /// Last exact sun direction from Apply, kept statically so ShadeLightReport can work
        /// without an instance.
        /// </summary>
        private static Vector3 shadeLightSun;
        private static readonly Vector3[] MeterNormals;
        private static readonly Color[] MeterSkyLight;
        /// <summary>
        /// Scratch arrays reused every frame by UpdateShadeSide, so probe sampling allocates
        /// nothing. Slots are toward sun, away, across and up.
        /// </summary>
        private static readonly Vector3[] ShadeSideNormals = new Vector3[4];
        private static readonly Color[] ShadeSideLight = new Color[4];
        private static float shadeSideElevation;
        private static float shadeSideToward;
        private static float shadeSideAway;
        private static float shadeSideAcross;
        private static float shadeSideBounce;
        private static float shadeSideGame;
        private static float shadeSideReal;
        private static float shadeSideStrength;
        private static Color shadeSideBounceColour;
        private static Color shadeSideSunColour;

        /// <summary>
        /// The clock hour this component holds, 0 to 24. In the editor a change triggers OnValidate
        /// and so Apply.
        /// </summary>
        [Range(0f, 24f)]
        public float hour = 12f;

        public float ArrivalHour { get; private set; } = 12f;

        /// <summary>
        /// Example: at 0.02 a game hour takes 50 real seconds and a full day about 20 minutes.
        /// </summary>
        [Tooltip("Game hours per real second when time advances (browser: 1/50).")]
        public float hoursPerSecond = 0.02f;

        /// <summary>
        /// The sky derived from ShownHour in the last Apply. Its constructor already places the sun
        /// from the current static latitude and longitudes.
        /// </summary>
        private SkyState state = new SkyState(12f);
        private float exposure = 0.34f;

        public SiteWeather Weather { get; private set; } = SiteWeather.Default;

        /// <summary>
        /// Starts at -1 so the first ApplyAir after the profile exists always writes the aerosol
        /// values.
        /// </summary>
        private float airShown = -1f;
        /// <summary>
        /// Weather's 0-to-1 share of clouds kept. At 0 the clouds are switched off and SiteSunScale
        /// returns to 1.
        /// </summary>
        private float cloudKeep = 1f;
        /// <summary>
        /// Starts at -1 to mean that nothing has been baked yet (see SetBakedWet).
        /// </summary>
        private float bakedWet = -1f;
        private readonly ShadowGridAnchor shadowGrid = new ShadowGridAnchor();

        public Vector3 SunPosition { get; private set; } = new Vector3(0f, 1350f, 300f);
        public float Daylight { get; private set; } = 1f;
        public float SunElevation { get; private set; } = 90f;
        public float ExposureGain { get; set; } = 1f;
        public float GlowKey { get; private set; } = 1f;
        public float GlowFacing { get; private set; } = 1f;
        private float glowExposure = 1f;

        /// <summary>
        /// Explicit interface members forward to the public fields so the interface and the
        /// inspector edit the same values.
        /// </summary>
        float ISiteLighting.hour
        {
            get => hour;
            set => hour = value;
        }

        bool ISiteLighting.advanceTime
        {
            get => advanceTime;
            set => advanceTime = value;
        }

        float? ISiteLighting.PhotoHour
        {
            get => PhotoHour;
            set => PhotoHour = value;
        }

        (Vector3, Vector3, float, double?, float)? ISiteLighting.SkyNow =>
            (state.toSun, state.toMoon, MoonPhase, SkyDaysShown, weatherCover);

        /// <summary>
        /// Wraps the value into 0 to 24, for example 25.5 becomes 1.5. Only a real change drops the
        /// carried sky offset and asks Seasons to jump to the hour rather than ease into it. It
        /// then marks the hour as owned, recomputes the date with ownHour true and applies at once
        /// instead of waiting for the next Update.
        /// </summary>
        public void SetHour(float value)
        {
            value = Mathf.Repeat(value, 24f);
            if (value != hour)
            {
                skyOffsetCarried = false;
                Seasons?.ShowHourAtOnce();
            }
            hour = value;
            hourSet = true;
            UpdateSkyDate(true);
            Apply();
        }

        /// <summary>
        /// Gives the hour back to the season clock. Dropping the carry makes the next UpdateSkyDate
        /// re-wrap the offset instead of extending a stale one.
        /// </summary>
        public void FollowWorldHour()
        {
            hourSet = false;
            skyOffsetCarried = false;
        }

        public float ShownHour => PhotoHour ?? hour;

        /// <summary>
        /// `-dayCycle run` or `freeze` decides outright. Otherwise the day cycles unless an hour
        /// was given on the command line or the run is unattended.
        /// </summary>
        public static bool CycleByDefault
        {
            get
            {
                switch (LaunchArguments.Value("-dayCycle"))
                {
                    case "run":
                        return true;
                    case "freeze":
                        return false;
                    default:
                        return LaunchArguments.Value("-hour") == null && !LaunchArguments.Unattended;
                }
            }
        }

        public Tutorial SkyTutorial { get; set; }

        public bool TutorialSkyShown { get; private set; }

        /// <summary>
        /// Maps the sun's height to a 0-to-1 night weight: a sun vector y of 0.05 gives 0, -0.15
        /// gives 1, and values between follow a smoothstep. It uses the current static latitude and
        /// declination.
        /// </summary>
        public static float NightWeight(float hour) =>
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, -0.15f, SunDirection(hour).y));

        public StarSky Stars => starSky;

        /// <summary>
        /// Clouds and haze are authored relative to sea level, so they shift by minus the sea
        /// height. Without sea there is no shift.
        /// </summary>
        public float CloudAltitudeOffset => seaLevelY.HasValue ? -seaLevelY.Value : 0f;

        /// <summary>
        /// A report only counts if it was made in the current stale-sky generation.
        /// </summary>
        private bool HasReportedStaleSky =>
            reportedStaleSky && reportedStaleSkyGeneration == staleSkyGeneration;

        public static float LatitudeDegrees { get; private set; }
        public static float SunLongitudeDegrees { get; private set; }
        public static float MoonLongitudeDegrees { get; private set; }
        public static float MoonLatitudeDegrees { get; private set; }

        /// <summary>
        /// Solar declination from the ecliptic longitude and the fixed obliquity. For example, a
        /// sun longitude of 90 gives 23.44 degrees.
        /// </summary>
        public static float DeclinationDegrees =>
            Mathf.Asin(Mathf.Sin(ObliquityDegrees * Mathf.Deg2Rad) * Mathf.Sin(SunLongitudeDegrees * Mathf.Deg2Rad)) * Mathf.Rad2Deg;

        /// <summary>
        /// Elongation of moon from sun as a fraction of a turn: 0 when the longitudes match, 0.5
        /// when they are opposite.
        /// </summary>
        public static float MoonPhase =>
            Mathf.Repeat(MoonLongitudeDegrees - SunLongitudeDegrees, 360f) / 360f;

        /// <summary>
        /// Sets the static sun and moon longitudes, the moon latitude and the observer latitude
        /// that every direction calculation reads. Nothing is returned, so all instances see the
        /// latest call. Callers must call it before building a SkyState for that date.
        /// </summary>
        public static void SetDate(double daysSinceEpoch, float latitudeDegrees, double longitudeDegrees = 0d)
        {
            static double SinDegrees(double degrees) => Math.Sin(degrees * Math.PI / 180d);

            // Day count relative to a fixed reference, shifted by longitude. Each degree east
            // moves the instant back 1/360 of a day.
            double days = daysSinceEpoch - longitudeDegrees / 360d - 10957.5;
            double meanAnomaly = (357.529 + 0.98560028 * days) * Mathf.Deg2Rad;
            // Sun's ecliptic longitude is the mean longitude plus two periodic terms in the mean
            // anomaly, wrapped into 0 to 360.
            SunLongitudeDegrees = (float)Repeat360(280.459 + 0.98564736 * days + 1.915 * Math.Sin(meanAnomaly) + 0.02 * Math.Sin(2d * meanAnomaly));
            double centuries = days / 36525d;
            // Moon's longitude is a mean motion per Julian century plus six periodic corrections.
            // Moon latitude below is a sum of four such terms with no mean part.
            MoonLongitudeDegrees = (float)Repeat360(218.32 + 481267.881 * centuries
                + 6.29 * SinDegrees(135d + 477198.87 * centuries)
                - 1.27 * SinDegrees(259.3 - 413335.36 * centuries)
                + 0.66 * SinDegrees(235.7 + 890534.22 * centuries)
                + 0.21 * SinDegrees(269.9 + 954397.74 * centuries)
                - 0.19 * SinDegrees(357.5 + 35999.05 * centuries)
                - 0.11 * SinDegrees(186.5 + 966404.03 * centuries));
            MoonLatitudeDegrees = (float)(5.13 * SinDegrees(93.3 + 483202.02 * centuries)
                + 0.28 * SinDegrees(228.2 + 960400.89 * centuries)
                - 0.28 * SinDegrees(318.3 + 6003.15 * centuries)
                - 0.17 * SinDegrees(217.6 - 407332.21 * centuries));
            // Latitude is kept off the poles so the cosine terms in SunDirection and Pole never
            // reach zero.
            LatitudeDegrees = Mathf.Clamp(latitudeDegrees, -89f, 89f);
        }

        /// <summary>
        /// Fixed fallback sky used when no live season clock drives the date.
        /// </summary>
        public static void ResetDate()
        {
            SunLongitudeDegrees = 30.4f;
            MoonLongitudeDegrees = 210.4f;
            MoonLatitudeDegrees = 0f;
            LatitudeDegrees = 19.9f;
        }

        /// <summary>
        /// Unlike C#'s %, this keeps negatives in range: -30 gives 330 and 725 gives 5.
        /// </summary>
        private static double Repeat360(double degrees) => degrees - 360d * Math.Floor(degrees / 360d);

        public SiteSeasons Seasons { get; set; }

        /// <summary>
        /// With daily air enabled and a live season, the sky's aerosol depth follows the day's air.
        /// Otherwise it is the fixed Look.aerosol.
        /// </summary>
        public float AirDepth
        {
            get
            {
                var seasons = Seasons;
                if (Look.dailyAir > 0.5f && seasons is not null && seasons.Live) return SkyAir(seasons.Air);
                return Look.aerosol;
            }
        }

        /// <summary>
        /// Adds extra aerosol that grows with the square of haziness. For example, skyAir 0.021
        /// with haziness 0.5 adds about 0.0053 to the base 0.012.
        /// </summary>
        public static float SkyAir(float depth)
        {
            float haziness = DailyAir.Haziness(depth);
            return Look.aerosol + Mathf.Max(Look.skyAir, 0f) * haziness * haziness;
        }

        private float AirSight
        {
            get
            {
                var seasons = Seasons;
                if (Look.dailyAir > 0.5f && seasons is not null && seasons.Live) return DailyAir.Sight(seasons.Air);
                return 1f;
            }
        }

        /// <summary>
        /// Pushes aerosol density and anisotropy to the sky only when the depth changed. Note that
        /// a lobe-only change with the same depth is not written.
        /// </summary>
        private void ApplyAir()
        {
            if (skySettings == null) return;
            float depth = AirDepth;
            if (depth == airShown) return;
            airShown = depth;
            // Optical depth is turned into a 0-to-1 density by 1 - e^-depth: 0.012 gives about
            // 0.0119, and a depth of 1 gives about 0.63.
            skySettings.aerosolDensity.Override(1f - Mathf.Exp(-Mathf.Max(depth, 0f)));
            var seasons = Seasons;
            float lobe = Look.dailyAir > 0.5f && seasons is not null && seasons.Live
                ? DailyAir.Lobe(seasons.Air)
                : Look.aerosolLobe;
            skySettings.aerosolAnisotropy.Override(Mathf.Clamp(lobe, -1f, 1f));
        }

        /// <summary>
        /// Low-sun glare only exists on the Photoreal tier. It is 1 with the sun at or below
        /// lowSunFull, 0 from lowSunNone up, and it is also removed at night.
        /// </summary>
        public static float LowSun(SkyState sky)
        {
            if (QualityTier.Current != QualityTier.Tier.Photoreal) return 0f;
            return (1f - Smooth(Look.lowSunFull, Look.lowSunNone, sky.sunElevation)) * (1f - sky.night);
        }

        /// <summary>
        /// Sun glow share rises from glowFrom to glowFull degrees, then fades out as the sun climbs
        /// from lowSunFull to lowSunNone.
        /// </summary>
        public static float GlowShare(float sunElevation) =>
            Smooth(Look.glowFrom, Look.glowFull, sunElevation) * (1f - Smooth(Look.lowSunFull, Look.lowSunNone, sunElevation));

        /// <summary>
        /// How directly the camera looks toward the sun, 0 to 1. Horizontal alignment is multiplied
        /// by a pitch term that reaches 0 once the view tilts down by half the vertical field of
        /// view. For example, with a 60-degree field (half tangent 0.577), looking 30 degrees down
        /// gives 1 - 1 = 0, and looking level gives 1.
        /// </summary>
        public static float SunFacing(Vector3 view, Vector3 toSun, float verticalFovDegrees)
        {
            var flatView = new Vector2(view.x, view.z);
            var flatSun = new Vector2(toSun.x, toSun.z);
            // A view or sun pointing straight up or down has no horizontal direction, so it counts
            // as not facing.
            if (flatView.sqrMagnitude < 1e-08f || flatSun.sqrMagnitude < 1e-08f) return 0f;
            float toward = Mathf.Clamp01(Vector2.Dot(flatView.normalized, flatSun.normalized));
            float halfTan = Mathf.Tan(0.5f * Mathf.Clamp(verticalFovDegrees, 1f, 170f) * Mathf.Deg2Rad);
            return toward * Mathf.Clamp01(1f + view.y / flatView.magnitude / halfTan);
        }

        /// <summary>
        /// Keeps share in full when facing is 1 and scales it to away when facing is 0. For
        /// example, share 0.8, facing 0.5 and away 0 give 0.4.
        /// </summary>
        public static float FacingShare(float share, float facing, float away) =>
            share * Mathf.Lerp(Mathf.Clamp01(away), 1f, Mathf.Clamp01(facing));

        /// <summary>
        /// Sets up a lighting object for one site. The steps run in order: tuning is parsed,
        /// weather is chosen, the hour and capture day are read, the cycle default is set, and only
        /// then does Initialize build lights and call Apply with those values in place.
        /// </summary>
        public static SiteLighting Create(Transform parent, Material skybox, string siteId = null, float? seaLevelY = null)
        {
            Look.Parse(LaunchArguments.Value("-lighting"));
            var go = new GameObject("Lighting");
            go.transform.SetParent(parent, false);
            var lighting = go.AddComponent<SiteLighting>();
            using (PerfMarkers.Load("LightingWeather").Auto())
            {
                // An override registered for this site beats `-weather`. SiteWeather.Load receives
                // whichever name results, which may be null.
                lighting.Weather = SiteWeather.Load(siteId,
                    WeatherOverrides.TryGetValue(siteId ?? "", out var weatherName) ? weatherName : LaunchArguments.Value("-weather"));
            }
            // Records the chosen weather so WeatherFor can report it later.
            weatherInUse[siteId ?? ""] = lighting.Weather.name;
            lighting.Weather.Set(LaunchArguments.Value("-weatherSet"));
            Debug.Log("Weather for " + (siteId ?? "the site") + ": " + lighting.Weather.Describe());
            if (float.TryParse(LaunchArguments.Value("-hour"), NumberStyles.Float, CultureInfo.InvariantCulture, out var launchHour))
            {
                lighting.hour = Mathf.Repeat(launchHour, 24f);
                lighting.hourSet = true;
            }
            long? captureDay = SiteSeasons.LaunchDay("-sunMoonDate");
            if (captureDay.HasValue) CaptureDay = captureDay.Value;
            // A hand-set hour wins. Otherwise the weather's arrival hour is used if it has one,
            // else the current hour (12 by default).
            lighting.ArrivalHour = lighting.hourSet ? lighting.hour : lighting.Weather.ArrivalHour ?? lighting.hour;
            lighting.advanceTime = CycleByDefault;
            lighting.seaLevelY = seaLevelY;
            using (PerfMarkers.Load("LightingSetup").Auto())
            {
                lighting.Initialize(skybox);
            }
            return lighting;
        }

        /// <summary>
        /// Builds the sun-and-moon light, three helper lights, a copy of the skybox and a fresh
        /// volume profile. It then subscribes to art-style changes and runs the first Apply. Apply
        /// dereferences main and cumulus, so it cannot run before this.
        /// </summary>
        private void Initialize(Material skybox)
        {
            var sunObject = new GameObject("Sun and moon");
            sunObject.transform.SetParent(transform, false);
            main = sunObject.AddComponent<Light>();
            main.type = LightType.Directional;
            // Makes sure URP's per-light data component exists before GraphicsOptions configures
            // the sun.
            LightExtensions.GetUniversalAdditionalLightData(main);
            GraphicsOptions.ApplyToSun(main);
            main.shadowStrength = 0.9f;
            main.shadowNormalBias = 0.6f;
            RenderSettings.sun = main;

            // Sky sun, probe sun and night sky stay disabled. They only carry a direction and
            // intensity that Apply hands to PhysicallyBasedSkyOverrides, so they never light the
            // scene themselves.
            var skySunObject = new GameObject("Sky sun");
            skySunObject.transform.SetParent(transform, false);
            skySun = skySunObject.AddComponent<Light>();
            skySun.type = LightType.Directional;
            skySun.shadows = LightShadows.None;
            skySun.color = Color.white;
            skySun.intensity = SunIntensity;
            skySun.enabled = false;

            var probeSunObject = new GameObject("Probe sun");
            probeSunObject.transform.SetParent(transform, false);
            probeSun = probeSunObject.AddComponent<Light>();
            probeSun.type = LightType.Directional;
            probeSun.shadows = LightShadows.None;
            probeSun.color = Color.white;
            probeSun.intensity = SunIntensity;
            probeSun.enabled = false;

            var nightSkyObject = new GameObject("Night sky");
            nightSkyObject.transform.SetParent(transform, false);
            nightSky = nightSkyObject.AddComponent<Light>();
            nightSky.type = LightType.Directional;
            nightSky.shadows = LightShadows.None;
            nightSky.intensity = 0f;
            nightSky.enabled = false;

            // The skybox is copied so runtime changes affect this instance and not the shared
            // asset. A null skybox leaves RenderSettings with no skybox.
            sky = skybox != null ? new Material(skybox) : null;
            RenderSettings.skybox = sky;
            RenderSettings.ambientMode = AmbientMode.Skybox;
            RenderSettings.reflectionIntensity = 1f;
            RenderSettings.fog = false;

            // Tonemapping mode is None with a fixed paper white. Exposure and the day curve are
            // instead written as shader globals in UpdateExposure.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var tonemapping = profile.Add<Tonemapping>(true);
            tonemapping.mode.Override(TonemappingMode.None);
            tonemapping.detectPaperWhite.Override(false);
            tonemapping.paperWhite.Override(HdrDisplay.PaperWhite);

            var environment = profile.Add<VisualEnvironment>(true);
            environment.skyType.Override(4);
            // Places the planet centre one planet radius below sea level; the factors of 1000
            // convert the radius parameter to and from metres, so the ground of the sky model sits
            // at seaLevelY.
            if (seaLevelY.HasValue)
            {
                float seaLevel = seaLevelY.Value;
                environment.centerMode.Override(VisualEnvironment.PlanetMode.Manual);
                environment.planetCenter.Override(new Vector3(0f, (seaLevel - environment.planetRadius.value * 1000f) / 1000f, 0f));
            }
            environment.skyAmbientMode.Override(VisualEnvironment.SkyAmbientMode.Dynamic);

            // Initial aerosol uses the fixed Look values. ApplyAir replaces them with the day's
            // air on the first Apply, because airShown starts at -1.
            skySettings = profile.Add<PhysicallyBasedSky>(true);
            skySettings.aerosolDensity.Override(1f - Mathf.Exp(-Mathf.Max(Look.aerosol, 0f)));
            skySettings.aerosolAnisotropy.Override(Mathf.Clamp(Look.aerosolLobe, -1f, 1f));
            float albedo = Mathf.Clamp01(Look.aerosolAlbedo);
            skySettings.aerosolTint.Override(new Color(albedo, albedo, albedo));
            PhysicallyBasedSkyOverrides.probeDirections = Mathf.RoundToInt(Look.skyProbe);
            skySettings.spaceEmissionTexture.Override(null);

            // The Milky Way and moon textures are global shader textures. A missing moon map is
            // logged but does not stop setup. Stars are hooked only if the component is already
            // active, and OnEnable hooks them otherwise.
            using (PerfMarkers.Load("LightingStars").Auto())
            {
                Texture2D milkyWay = StarField.MilkyWayTexture();
                if (milkyWay is not null) Shader.SetGlobalTexture(MilkyWayId, milkyWay);
                Texture2D moonMap = Resources.Load<Texture2D>("Sky/moon-map");
                if (moonMap is not null) Shader.SetGlobalTexture(MoonMapId, moonMap);
                else Debug.LogError("Lighting: Resources/Sky/moon-map is missing; the moon has no face.");
                starSky = new StarSky();
                if (isActiveAndEnabled) EnableStars(true);
            }

            // Ground tint is overridden only when the weather differs from the default, so the
            // default weather leaves the sky's own ground colour.
            if (Weather.SkyGround != SiteWeather.Default.SkyGround)
                skySettings.groundTint.Override(Weather.SkyGround);

            bloom = profile.Add<Bloom>(true);
            bloom.threshold.Override(0.75f);
            bloom.scatter.Override(0.65f);
            bloom.intensity.Override(CameraLook.Active ? 0f : ArtStyle.Current.Bloom);

            vignette = profile.Add<Vignette>(true);
            vignette.smoothness.Override(0.45f);
            vignette.intensity.Override(CameraLook.Active ? 0f : ArtStyle.Current.Vignette);

            depthOfField = profile.Add<DepthOfField>(true);
            depthOfField.mode.Override(DepthOfFieldMode.Off);

            motionBlur = profile.Add<MotionBlur>(true);
            motionBlur.mode.Override(MotionBlurMode.CameraOnly);
            motionBlur.intensity.Override(0f);

            haze = profile.Add<Fog>(true);
            haze.enabled.Override(true);
            haze.meanFreePath.Override(Weather.hazeMeanFreePath * ArtStyle.Current.Visibility);
            float hazeBase = CloudAltitudeOffset;
            haze.baseHeight.Override(hazeBase);
            haze.maximumHeight.Override(Weather.hazeMaxHeight + hazeBase);
            haze.maxFogDistance.Override(60000f);

            cumulus = profile.Add<VolumetricClouds>(true);
            // Clouds start from the weather's values; the preset is forced to Custom through its
            // private field by reflection before the individual parameters are overridden.
            cumulus.state.Override(true);
            ((VolumeParameter<VolumetricClouds.CloudPresets>)typeof(VolumetricClouds)
                .GetField("m_CloudPreset", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(cumulus)).Override(VolumetricClouds.CloudPresets.Custom);
            cumulus.densityMultiplier.Override(Weather.cloudDensity);
            cumulus.shapeFactor.Override(Weather.cloudShape);
            cumulus.shapeScale.Override(Weather.cloudShapeScale);
            cumulus.erosionFactor.Override(Weather.cloudErosion);
            cumulus.bottomAltitude.Override(Weather.cloudBottom + CloudAltitudeOffset);
            cumulus.altitudeRange.Override(Weather.cloudRange);
            cumulus.globalSpeed.Override(Weather.cloudSpeed);
            cumulus.globalOrientation.Override(225f);
            cumulus.microErosion.Override(true);
            cumulus.microErosionFactor.Override(0.5f);
            // The density profile through the cloud layer rises quickly to 1 at 0.08 of its
            // height, falls to UnderCloudShare at CloudyCover and reaches 0 at the top.
            cumulus.densityCurve.Override(new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(0.08f, 1f), new Keyframe(CloudyCover, UnderCloudShare), new Keyframe(1f, 0f)));
            cumulus.multiScattering.Override(Weather.cloudMultiScattering);
            cumulus.powderEffectIntensity.Override(0.45f);
            cumulus.ambientLightProbeDimmer.Override(Weather.cloudAmbient);
            cumulus.sunLightDimmer.Override(1f);
            cumulus.erosionOcclusion.Override(0.05f);
            cumulus.shadows.Override(true);
            cumulus.shadowOpacity.Override(Weather.cloudShadowOpacity);
            cumulus.shadowDistance.Override(12000f);
            // Run-time quality values set through SetCloudSteps or SetCloudAccumulation win over
            // the tier default. Without either, the profile's own default stays.
            if (cloudSteps.HasValue) cumulus.numPrimarySteps.Override(cloudSteps.Value);
            else if (QualityTier.CloudSteps is int tierSteps) cumulus.numPrimarySteps.Override(tierSteps);
            if (cloudAccumulation.HasValue) cumulus.temporalAccumulationFactor.Override(cloudAccumulation.Value);

            // The volume is given the profile only after every component has been added and set
            // up.
            var post = new GameObject("Post-processing");
            post.transform.SetParent(transform, false);
            volume = post.AddComponent<Volume>();
            volume.isGlobal = true;
            using (PerfMarkers.Load("LightingVolume").Auto())
            {
                volume.sharedProfile = profile;
            }

            ArtStyle.Apply();
            // Art-style changes re-run Apply. The subscription is removed in OnDestroy.
            ArtStyle.Changed += Apply;
            using (PerfMarkers.Load("LightingApply").Auto())
            {
                Apply();
            }
        }

        /// <summary>
        /// Unhooks the static event so a destroyed instance is not called, and closes any stale-sky
        /// notice it opened.
        /// </summary>
        private void OnDestroy()
        {
            ArtStyle.Changed -= Apply;
            ClearStaleSkyNotice();
        }

        /// <summary>
        /// Runs each frame to decide who owns the hour, advance it, update the season clock and sky
        /// date, and then apply. A frozen sky re-applies only while weather is changing.
        /// </summary>
        private void Update()
        {
            using (PerfMarkers.SiteLighting.Auto())
            {
                // Frozen means time does not move, either because cycling is off or the living
                // world is paused.
                bool frozen = !advanceTime || LivingWorld.Paused;
                double? tutorialDays = TutorialSkyDays(frozen);
                if (tutorialDays.HasValue) hour = TutorialSky.HourOf(tutorialDays.Value);
                // When this component owns the hour, Seasons receives it in minutes (hour 6.5
                // becomes 390). Otherwise it receives null and runs on its own clock.
                bool ownHour = frozen || hourSet || tutorialDays.HasValue;
                Seasons?.Update(ownHour ? hour * 60d : (double?)null);
                // The tutorial is checked again after Seasons.Update, because it needs a live
                // season that may only have become live just now. The hour then jumps at once
                // instead of easing.
                if (!tutorialDays.HasValue)
                {
                    tutorialDays = TutorialSkyDays(frozen);
                    if (tutorialDays.HasValue)
                    {
                        hour = TutorialSky.HourOf(tutorialDays.Value);
                        Seasons.ShowHourAtOnce();
                    }
                }
                var seasons = Seasons;
                bool live = seasons is not null && seasons.Live;
                // Moving time follows the season clock when it is live and the hour is not
                // hand-set. Otherwise the local hour advances by the frame delta and wraps at 24.
                // A tutorial hour is never advanced here.
                if (!frozen && !tutorialDays.HasValue)
                {
                    if (live && !hourSet) hour = Seasons.Hour;
                    else hour = Mathf.Repeat(hour + LivingWorld.FrameDelta * hoursPerSecond, 24f);
                }
                TutorialSkyShown = tutorialDays.HasValue;
                UpdateSkyDate(ownHour || tutorialDays.HasValue, tutorialDays);
                // While frozen, Apply still runs if showers, cover, a weather choice, a turning
                // day or a cloud-keep change are in play. This lets weather settle with the clock
                // stopped.
                if (frozen)
                {
                    if (live && (Seasons.Shower01 > 0f || Seasons.Cover01 > 0f || weatherCover > 0f
                        || Seasons.ChoiceApplying || Seasons.DayTurning || Seasons.CloudKeep01 != cloudKeep))
                        Apply();
                    return;
                }
                Apply();
            }
        }

        /// <summary>
        /// Works out the absolute sky date shown, then sets the static sun and moon positions from
        /// it. Without a live season the fixed ResetDate sky is used. A capture day always has the
        /// last word.
        /// </summary>
        private void UpdateSkyDate(bool ownHour, double? tutorialDays = null)
        {
            SkyDaysShown = null;
            var seasons = Seasons;
            if (seasons is not null && seasons.Live)
            {
                // With a tutorial, the offset is whatever makes the calendar's day and hour land
                // on the tutorial's days.
                if (tutorialDays.HasValue)
                    skyOffset = (tutorialDays.Value - SkyDays(seasons.SkyDay, seasons.Hour, 0d)) * 24d;
                else
                    skyOffset = ownHour && skyOffsetCarried
                        ? CarrySkyOffset(skyOffset, hour, seasons.Hour)
                        : WrapHours(hour - seasons.Hour);
                // A carry is only allowed when this step owned the hour. The next owned step can
                // then continue the offset across midnight instead of jumping a day back.
                skyOffsetCarried = ownHour;
                // The photo hour's difference from hour is wrapped and added, so a photo at 23
                // while hour is 1 shows 2 hours earlier on the same calendar reading.
                SkyDaysShown = SkyDays(seasons.SkyDay, seasons.Hour, skyOffset + WrapHours(ShownHour - hour));
                // The site centre's latitude and longitude are used when known. Otherwise the
                // previous static latitude and longitude 0 are kept.
                float latitude = seasons.Site?.center is not null ? (float)seasons.Site.center.lat : LatitudeDegrees;
                SetDate(SkyDaysShown.Value, latitude, seasons.Site?.center?.lon ?? 0d);
            }
            else
            {
                skyOffsetCarried = false;
                ResetDate();
            }
            // A fixed capture day replaces the computed date, using the current hour and the
            // latitude already set.
            if (CaptureDay.HasValue)
            {
                SkyDaysShown = CaptureDay.Value + hour / 24d;
                SetDate(SkyDaysShown.Value, LatitudeDegrees, Seasons?.Site?.center?.lon ?? 0d);
            }
        }

        /// <summary>
        /// Returns the tutorial's sky days, moved by the gap between the sky day and the moment's
        /// day. It returns null when time is frozen, the hour is hand-set, there is no tutorial or
        /// the season is not live.
        /// </summary>
        private double? TutorialSkyDays(bool frozen)
        {
            var seasons = Seasons;
            if (frozen || hourSet || SkyTutorial is null || seasons is null || !seasons.Live) return null;
            double? days = TutorialSky.Days(seasons.Field, seasons.NowMs, SkyTutorial, TutorialSky.LatitudeOf(seasons.Site));
            double dayShift = seasons.SkyDay - seasons.Moment.Day;
            if (!days.HasValue) return null;
            return days.Value + dayShift;
        }

        /// <summary>
        /// Wraps an hour difference into -12 up to but not including 12. For example, 13 gives -11
        /// and 12 gives -12.
        /// </summary>
        public static double WrapHours(double hours) => hours - 24d * Math.Floor((hours + 12d) / 24d);

        /// <summary>
        /// Picks the offset congruent to hour - calendarHour that lies nearest the last offset. For
        /// example, a last offset of 23 and a difference of -0.5 give 23.5, not -0.5.
        /// </summary>
        public static double CarrySkyOffset(double lastOffset, float hour, float calendarHour) =>
            lastOffset + WrapHours(hour - calendarHour - lastOffset);

        /// <summary>
        /// Example: day 100 at calendar hour 18 with an offset of 8 gives 101.0833.
        /// </summary>
        public static double SkyDays(long skyDay, float calendarHour, double offsetHours) =>
            skyDay + (calendarHour + offsetHours) / 24d;

        public double? SkyDaysShown { get; private set; }

        public bool CloudsDrawnForTest => CloudsDrawn;

        /// <summary>
        /// Clouds count as drawn only when switched on with positive density.
        /// </summary>
        private bool CloudsDrawn =>
            cumulus != null && cumulus.state.value && cumulus.densityMultiplier.value > 0f;

        /// <summary>
        /// The weather's sun scale applies in proportion to how much cloud is kept, so with no
        /// clouds kept the sun is unscaled.
        /// </summary>
        private float SiteSunScale => Mathf.Lerp(1f, Weather.sunScale, cloudKeep);

        public int RainDropsForTest => rain != null ? rain.DropsForTest : 0;

        /// <summary>
        /// Turns the live season's weather into cloud cover, wetness, rainbow and rain for this
        /// frame, and returns the cover that Apply uses to dim the sun and shadows. Without a live
        /// season everything is reset to dry and clear and 0 is returned.
        /// </summary>
        private float ApplyWeatherOfTheDay(SkyState sky)
        {
            var seasons = Seasons;
            if (seasons is not null) seasons.SunDown = sky.sunElevation < 0f;
            // Clouds are reset only if they currently differ from clear, so an idle dry sky does
            // not rewrite the cloud parameters every frame.
            if (seasons is null || !seasons.Live)
            {
                if (weatherCover > 0f || cloudKeep < 1f)
                {
                    weatherCover = 0f;
                    cloudKeep = 1f;
                    ApplyCover(0f);
                }
                Shader.SetGlobalFloat(WetId, 0f);
                SetBakedWet(0f);
                bowStrength = 0f;
                rain?.SetRate(0f);
                return 0f;
            }
            // A rainbow counts only where it is not raining. It thins the normal cover by up to 65
            // percent, but shower cover is a floor. For example, Cover01 1 with no rainbow gives
            // 0.7.
            float bow = seasons.Rainbow01 * (1f - seasons.Shower01);
            float cover = Mathf.Max(seasons.Cover01 * CloudyCover * (1f - 0.65f * bow), seasons.ShowerCover01);
            // Small cover drift under 0.003 is ignored. A change to exactly zero always applies so
            // the clouds can fully clear.
            if (Mathf.Abs(cover - weatherCover) > 0.003f || cover == 0f && weatherCover != 0f || seasons.CloudKeep01 != cloudKeep)
            {
                weatherCover = cover;
                cloudKeep = seasons.CloudKeep01;
                ApplyCover(cover);
            }
            Shader.SetGlobalFloat(WetId, seasons.Wet01);
            SetBakedWet(seasons.Wet01);
            // The rainbow is full with the sun between 2 and 30 degrees, fades out by 42 degrees
            // and below -2 degrees.
            float bowHeight = Smooth(42f, 30f, sky.sunElevation) * Smooth(-2f, 2f, sky.sunElevation);
            bowAntisolar = -sky.toSun;
            bowStrength = seasons.Rainbow01 * bowHeight * (1f - seasons.Shower01);
            // Rainbow and rain objects are created on first need and then kept.
            if (bowStrength > 0f && rainbow == null) rainbow = Rainbow.Create(transform);
            if (seasons.Shower01 > 0f && rain == null) rain = RainStreaks.Create(transform);
            rain?.SetRate(seasons.Shower01);
            return cover;
        }

        /// <summary>
        /// Tracks the wetness the ground clipmap was last rebuilt for. A change of more than 0.08
        /// invalidates it, so 0.1 to 0.15 does nothing but 0.1 to 0.2 rebuilds. The first call
        /// rebuilds only if the ground is wet.
        /// </summary>
        private void SetBakedWet(float wet)
        {
            if (bakedWet >= 0f && Mathf.Abs(wet - bakedWet) <= 0.08f) return;
            if (bakedWet >= 0f || wet > 0f) GroundClipmap.Invalidate();
            bakedWet = wet;
        }

        /// <summary>
        /// Scales the clouds with cover. Density rises up to 2.6 times, shape moves toward 0.5, the
        /// base lowers to 70 percent and shadow opacity moves toward 0.7. Density and shadows are
        /// multiplied by cloudKeep, and cloudKeep 0 switches the clouds off.
        /// </summary>
        private void ApplyCover(float cover)
        {
            if (cumulus == null) return;
            cumulus.state.Override(cloudKeep > 0f);
            cumulus.densityMultiplier.Override(Weather.cloudDensity * Mathf.Lerp(1f, 2.6f, cover) * cloudKeep);
            cumulus.shapeFactor.Override(Mathf.Lerp(Weather.cloudShape, 0.5f, cover));
            cumulus.bottomAltitude.Override(CloudBase(cover) + CloudAltitudeOffset);
            cumulus.shadowOpacity.Override(Mathf.Lerp(Weather.cloudShadowOpacity, CloudyCover, cover) * cloudKeep);
        }

        private float CloudBase(float cover) => CloudBase(Weather.cloudBottom, cover);

        /// <summary>
        /// Lowers the base with cover, for example a bottom of 1000 at cover 0.5 gives 850.
        /// </summary>
        public static float CloudBase(float cloudBottom, float cover) =>
            Mathf.Lerp(cloudBottom, cloudBottom * CloudyCover, cover);

        /// <summary>
        /// Light under a rain deck is full up to cover 0.7 and eases to rainDeckLight at cover 1.
        /// </summary>
        public static float RainDeckLight(float cover) =>
            Mathf.Lerp(1f, Mathf.Clamp01(Look.rainDeckLight), Smooth(CloudyCover, 1f, cover));

        public float? ArrivalCeiling => ArrivalCeilingFor(Weather.cloudBottom, weatherCover, CloudsDrawn);

        /// <summary>
        /// A ceiling exists only when clouds are drawn and cover is at least 0.3 (NaN cover also
        /// gives none). It lies at 85 percent of the lowered cloud base.
        /// </summary>
        public static float? ArrivalCeilingFor(float cloudBottom, float cover, bool cloudsDrawn)
        {
            if (!cloudsDrawn || !(cover >= ClosedCover)) return null;
            return UnderCloudShare * CloudBase(cloudBottom, cover);
        }

        public float WeatherCover => weatherCover;

        /// <summary>
        /// Exposure runs after other scripts have moved the camera and lights this frame, so the
        /// facing test and metering see final values.
        /// </summary>
        private void LateUpdate()
        {
            UpdateExposure();
        }

        public ShadowGridAnchor ShadowGrid => shadowGrid;

        /// <summary>
        /// Inspector edits re-apply once Initialize has created the main light.
        /// </summary>
        private void OnValidate()
        {
            if (main != null) Apply();
        }

        /// <summary>
        /// Hooks or unhooks the star sky once per change of state, so repeated enables do not hook
        /// it twice.
        /// </summary>
        private void EnableStars(bool on)
        {
            if (starSky == null || starsHooked == on) return;
            starsHooked = on;
            if (on) starSky.OnEnable();
            else starSky.OnDisable();
        }

        /// <summary>
        /// Rehooks shadow grid and stars and reactivates the sky features. It applies only if
        /// Initialize has already built the lights.
        /// </summary>
        private void OnEnable()
        {
            shadowGrid.Hook(true);
            EnableStars(true);
            SetSkyActive(true);
            if (main != null) Apply();
        }

        /// <summary>
        /// Runs at subsystem registration so a new play session starts with no sky update recorded,
        /// no open notice and a new stale-sky generation.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSkyTracking()
        {
            PhysicallyBasedSkyOverrides.updatedFrame = -1;
            staleSkyNoticeOpen = false;
            staleSkyGeneration++;
        }

        /// <summary>
        /// Forgets every instance's report by moving to a new generation, then closes the shared
        /// notice if one is open.
        /// </summary>
        private static void ClearStaleSkyOnDeactivation()
        {
            staleSkyGeneration++;
            if (!staleSkyNoticeOpen) return;
            staleSkyNoticeOpen = false;
            FailureNotice.Clear(StaleSkyNoticeKey);
        }

        /// <summary>
        /// Switches every sky and cloud renderer feature on or off and sets the grade global to
        /// match. Deactivation also marks the sky as never updated, so stale-frame checks do not
        /// fire while it is off.
        /// </summary>
        public static void SetSkyActive(bool active)
        {
            RenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline;
            // Resources.FindObjectsOfTypeAll is costly, so the lists are refreshed only on first
            // use, a pipeline change or a destroyed feature.
            if (skyFeatures == null || pipeline != featuresPipeline
                || Array.Exists(skyFeatures, f => f == null)
                || Array.Exists(cloudFeatures, f => f == null))
            {
                skyFeatures = Resources.FindObjectsOfTypeAll<PhysicallyBasedSkyURP>();
                cloudFeatures = Resources.FindObjectsOfTypeAll<VolumetricCloudsURP>();
                featuresPipeline = pipeline;
            }
            foreach (var feature in skyFeatures)
            {
                feature.SetActive(active);
                // Lite builds outside the editor drop sky precomputation to low quality every time
                // the features are set.
                if (QualityTier.Lite && !Application.isEditor)
                    feature.PrecomputationQuality = PhysicallyBasedSkyURP.PrecomputationQualityMode.Low;
            }
            foreach (var feature in cloudFeatures)
            {
                feature.SetActive(active);
                if (cloudResolution.HasValue) feature.ResolutionScale = cloudResolution.Value;
            }
            if (!active)
            {
                PhysicallyBasedSkyOverrides.updatedFrame = -1;
                ClearStaleSkyOnDeactivation();
            }
            Shader.SetGlobalFloat(GradeId, active ? 1f : 0f);
        }

        /// <summary>
        /// Returns the launch argument as an invariant-culture float, or null when it is absent or
        /// not a number.
        /// </summary>
        private static float? Number(string name)
        {
            if (!float.TryParse(LaunchArguments.Value(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return null;
            return value;
        }

        /// <summary>
        /// Returns the clouds of the first lighting object that has built them, or null when none
        /// exists.
        /// </summary>
        private static VolumetricClouds Clouds()
        {
            foreach (var lighting in FindObjectsByType<SiteLighting>(FindObjectsSortMode.None))
                if (lighting.cumulus != null) return lighting.cumulus;
            return null;
        }

        public static float? CloudStepsNow
        {
            get
            {
                var clouds = Clouds();
                if (clouds is null) return null;
                return clouds.numPrimarySteps.value;
            }
        }

        public static float? CloudAccumulationNow
        {
            get
            {
                var clouds = Clouds();
                if (clouds is null) return null;
                return clouds.temporalAccumulationFactor.value;
            }
        }

        /// <summary>
        /// Reports the first cloud feature's scale, and only while some lighting object has clouds.
        /// </summary>
        public static float? CloudResolutionNow
        {
            get
            {
                if (Clouds() == null) return null;
                foreach (var feature in Resources.FindObjectsOfTypeAll<VolumetricCloudsURP>())
                    return feature.ResolutionScale;
                return null;
            }
        }

        /// <summary>
        /// Remembers the steps for lighting objects built later, then applies them to the current
        /// clouds if there are any.
        /// </summary>
        public static void SetCloudSteps(int steps)
        {
            cloudSteps = steps;
            var clouds = Clouds();
            if (clouds is null) return;
            clouds.numPrimarySteps.Override(steps);
        }

        public static void SetCloudAccumulation(float factor)
        {
            cloudAccumulation = factor;
            var clouds = Clouds();
            if (clouds is null) return;
            clouds.temporalAccumulationFactor.Override(factor);
        }

        /// <summary>
        /// Stored for SetSkyActive, which reapplies it to features every time they are activated,
        /// and written to all features now.
        /// </summary>
        public static void SetCloudResolution(float scale)
        {
            cloudResolution = scale;
            foreach (var feature in Resources.FindObjectsOfTypeAll<VolumetricCloudsURP>())
                feature.ResolutionScale = scale;
        }

        /// <summary>
        /// An override wins over the weather actually in use. It returns null for a site never
        /// loaded and not overridden.
        /// </summary>
        public static string WeatherFor(string siteId)
        {
            if (WeatherOverrides.TryGetValue(siteId ?? "", out var overridden)) return overridden;
            return weatherInUse.TryGetValue(siteId ?? "", out var inUse) ? inUse : null;
        }

        /// <summary>
        /// Releases everything this instance published. It closes the notice, unhooks the grid and
        /// stars, zeroes the grade and turns the HDR display off. The sky and probe light overrides
        /// are cleared only if they still point to this instance's lights, so another instance's
        /// lights are left alone.
        /// </summary>
        private void OnDisable()
        {
            ClearStaleSkyNotice();
            shadowGrid.Hook(false);
            EnableStars(false);
            Shader.SetGlobalFloat(GradeId, 0f);
            HdrDisplay.Off();
            if (PhysicallyBasedSkyOverrides.skyLight == skySun) PhysicallyBasedSkyOverrides.skyLight = null;
            if (PhysicallyBasedSkyOverrides.probeLight == probeSun) PhysicallyBasedSkyOverrides.probeLight = null;
            PhysicallyBasedSkyOverrides.ambientLight = null;
            PhysicallyBasedSkyOverrides.updatedFrame = -1;
        }

        public float Exposure => exposure;

        public float SunDiscShown { get; private set; }

        public float Meter { get; private set; }

        public SkyState State => state;

        /// <summary>
        /// Ambient scale combines the tuning, the weather boost and the art-style factor. ByDay
        /// fades the art factor to 1 at night.
        /// </summary>
        private float AmbientScale =>
            Look.ambientScale * Weather.ambientBoost * ByDay(ArtStyle.Current.Ambient);

        /// <summary>
        /// Full factor by day, 1 at full night. For example, a factor of 0.5 at night weight 0.5
        /// gives 0.75.
        /// </summary>
        private float ByDay(float factor) => Mathf.Lerp(factor, 1f, state.night);

        private static bool DayCurveTier =>
            !DayCurveOff && (QualityTier.Current == QualityTier.Tier.Photoreal || QualityTier.Current == QualityTier.Tier.Mobile);

        /// <summary>
        /// Reads `-nearShade` as four numbers, or `off` for all zeros. Bad input is logged and the
        /// defaults are kept. The last component is stored as 1/(W - Z), so the defaults 6 and 30
        /// give 1/24.
        /// </summary>
        private static Vector4 ReadNearShade()
        {
            var shade = new Vector4(0.85f, 0.5f, 6f, 30f);
            string text = LaunchArguments.Value("-nearShade");
            if (text == "off") return Vector4.zero;
            if (text != null)
            {
                string[] parts = text.Split(',');
                var values = new float[4];
                bool ok = parts.Length == 4;
                for (int i = 0; ok && i < 4; i++)
                    ok = float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
                // X and Y must lie in 0 to 1, Z must not be negative, and W must exceed Z so the
                // reciprocal below is finite and positive.
                if (ok && values[0] >= 0f && values[0] <= 1f && values[1] >= 0f && values[1] <= 1f && values[2] >= 0f && values[3] > values[2])
                    shade = new Vector4(values[0], values[1], values[2], values[3]);
                else
                    Debug.LogError(string.Format("-nearShade {0}: expected off or X,Y,Z,W (X and Y from 0 to 1, 0 <= Z < W metres); keeping {1},{2},{3},{4}.",
                        text, shade.x, shade.y, shade.z, shade.w));
            }
            return new Vector4(shade.x, shade.y, shade.z, 1f / (shade.w - shade.z));
        }

        /// <summary>
        /// Weather's day key applies fully once the sun is 15 degrees up and not at all at the
        /// horizon.
        /// </summary>
        private float DayKey(SkyState sky) => Mathf.Lerp(1f, Weather.dayKey, Smooth(0f, 15f, sky.sunElevation));

        /// <summary>
        /// Unit vector to the sun in a frame where x is east, y is up and z is north. It uses the
        /// static latitude and either the given or the current declination. The hour angle is 15
        /// degrees per hour from noon. For example, at noon with latitude 19.9 and declination 0,
        /// up is about 0.94 and north about -0.34, so the sun stands due south.
        /// </summary>
        public static Vector3 SunDirection(float hour, float? declinationDegrees = null)
        {
            float latitude = LatitudeDegrees * Mathf.Deg2Rad;
            float declination = (declinationDegrees ?? DeclinationDegrees) * Mathf.Deg2Rad;
            float hourAngle = (hour - 12f) * 15f * Mathf.Deg2Rad;
            float east = -Mathf.Cos(declination) * Mathf.Sin(hourAngle);
            float north = Mathf.Cos(latitude) * Mathf.Sin(declination) - Mathf.Sin(latitude) * Mathf.Cos(declination) * Mathf.Cos(hourAngle);
            float up = Mathf.Sin(latitude) * Mathf.Sin(declination) + Mathf.Cos(latitude) * Mathf.Cos(declination) * Mathf.Cos(hourAngle);
            return new Vector3(east, up, north).normalized;
        }

        public static Vector3 MoonDirection(float hour) => -SunDirection(hour);

        /// <summary>
        /// Real moon direction from the star field, available only with a live season or a capture
        /// day. Otherwise null, and callers fall back to the moon opposite the sun.
        /// </summary>
        private Vector3? MoonAt(float hour)
        {
            var seasons = Seasons;
            if ((seasons is null || !seasons.Live) && !CaptureDay.HasValue) return null;
            return StarField.MoonDirection(hour);
        }

        public Vector3 MoonInSky => MoonAt(ShownHour) ?? state.toMoon;

        /// <summary>
        /// Morning glow raises shadow strength toward morningShadow but never lowers it. For
        /// example, strength 0.5 and glow 0.5 give 0.625.
        /// </summary>
        public static float MorningShadow(float shadowStrength, float glow) =>
            Mathf.Lerp(shadowStrength, Mathf.Max(shadowStrength, Look.morningShadow), Mathf.Clamp01(glow));

        /// <summary>
        /// Tints the sun toward the morning colour and returns a gain of one over the linear luma
        /// of that colour, so brightness stays about the same as the colour warms. The gain is
        /// capped at 20 by the 0.05 floor.
        /// </summary>
        public static (Color, float) MorningSun(float glow)
        {
            if (glow <= 0f) return (Color.white, 1f);
            Color colour = Color.Lerp(Color.white, new Color(Look.morningRed, Look.morningGreen, Look.morningBlue), Mathf.Clamp01(glow));
            Color linear = colour.linear;
            float luma = 0.2126f * linear.r + 0.7152f * linear.g + 0.0722f * linear.b;
            return (colour, 1f / Mathf.Max(luma, 0.05f));
        }

        /// <summary>
        /// Below half a degree the probe light is held half a degree above the horizon at the sun's
        /// azimuth. Its intensity fades to zero by -8 degrees, so the sky probe keeps a usable
        /// direction through twilight. A sun straight up or down uses forward as its azimuth.
        /// </summary>
        public static (Vector3, float) TwilightProbe(Vector3 toSun, float elevationDegrees)
        {
            if (elevationDegrees >= ProbeHoldDegrees) return (toSun, SunIntensity);
            var flat = new Vector3(toSun.x, 0f, toSun.z);
            flat = flat.sqrMagnitude > 1e-08f ? flat.normalized : Vector3.forward;
            float hold = ProbeHoldDegrees * Mathf.Deg2Rad;
            return (flat * Mathf.Cos(hold) + Vector3.up * Mathf.Sin(hold),
                SunIntensity * Smooth(ProbeTwilightEndDegrees, ProbeHoldDegrees, elevationDegrees));
        }

        /// <summary>
        /// Share of sky light the clouds keep in twilight. The held probe sky is divided by its
        /// hold factor and limited by a halving curve, then mixed with moon sky. With a halving of
        /// 0.8, a sun at -1.1 degrees gives 2^-2, which is 0.25. It is 1 by day or when no sky
        /// light is known.
        /// </summary>
        public static float CloudSkyShare(float elevationDegrees, float heldSky, float moonSky)
        {
            if (elevationDegrees >= ProbeHoldDegrees || heldSky + moonSky <= 0f) return 1f;
            float held = Smooth(ProbeTwilightEndDegrees, ProbeHoldDegrees, elevationDegrees);
            if (held <= 0f) return 1f;
            float halving = Mathf.Pow(2f, -(ProbeHoldDegrees - elevationDegrees) / Mathf.Max(Look.cloudDuskHalving, 0.05f));
            return (heldSky / held * Mathf.Min(halving, held) + moonSky) / (heldSky + moonSky);
        }

        /// <summary>
        /// Splits the light falling on clouds into sky, sun and below-horizon shares. At 3 degrees
        /// and above the clouds keep their normal lighting (lit false). Between 3 degrees and the
        /// top's horizon dip, sun light takes over between 3 and 2 degrees, scaled by how much of
        /// the layer still sees the sun. Below the dip only the below share is used, growing over
        /// one further degree.
        /// </summary>
        public static (bool, float, float, float) CloudSunWeights(float elevationDegrees, float baseDip, float topDip)
        {
            float elevation = elevationDegrees;
            if (elevation >= 3f) return (false, 1f, 0f, 0f);
            if (elevation >= -topDip)
            {
                float handoff = Smooth(3f, 2f, elevation);
                return (true, 1f - handoff, handoff * Smooth(-topDip, -Mathf.Min(baseDip, topDip - 0.05f), elevation), 0f);
            }
            float below = Smooth(-topDip, -topDip - 1f, elevation);
            return (below < 1f, 0f, 0f, below);
        }

        /// <summary>
        /// Angle the horizon drops below level at a given height on a sphere of Earth's radius. For
        /// example, 1000 metres gives about 1.0 degree. Negative heights count as zero.
        /// </summary>
        public static float HorizonDip(float heightMetres) =>
            Mathf.Acos(EarthRadius / (EarthRadius + Mathf.Max(heightMetres, 0f))) * Mathf.Rad2Deg;

        /// <summary>
        /// Publishes a direction and colour for lighting the cloud layer near sunrise and sunset,
        /// when the sun may be below the camera's horizon but still above the clouds'. Heights are
        /// measured from the main camera, or from 0 without one. A zero vector in CloudSunId tells
        /// shaders not to use it.
        /// </summary>
        private void ApplyCloudSun(SkyState stepped, float coverSun, float glow)
        {
            float cameraY = Camera.main != null ? Camera.main.transform.position.y : 0f;
            float baseHeight = cumulus.bottomAltitude.value - cameraY;
            float topHeight = baseHeight + cumulus.altitudeRange.value;
            // Cloud-top height given to the sky. It is at least 1 while clouds are on and 0 when
            // they are off.
            PhysicallyBasedSkyOverrides.cloudSunHeight = cumulus.state.value ? Mathf.Max(topHeight, 1f) : 0f;
            float topDip = HorizonDip(topHeight);
            // Weights come from the exact sun elevation while the direction below comes from the
            // stepped state, so the colour changes smoothly even when light steps are on.
            var (lit, skyShare, sunShare, belowShare) = CloudSunWeights(state.sunElevation, HorizonDip(baseHeight), topDip);
            if (!lit || Look.cloudDuskSun <= 0f || !cumulus.state.value)
            {
                Shader.SetGlobalVector(CloudSunId, Vector4.zero);
                return;
            }
            Vector3 skyColour = PhysicallyBasedSkyOverrides.mainLightColor;
            Vector3 direction, colour;
            // Once the sun is under the layer top's horizon, the main light's own direction is
            // used with sky colour scaled by the below share.
            if (state.sunElevation < -topDip)
            {
                direction = -main.transform.forward;
                colour = skyColour * belowShare;
            }
            else
            {
                var (sunColour, sunGain) = MorningSun(glow);
                // The sun colour matches the main light's sun path (tint, site scale, cover
                // dimming and morning gain), scaled by cloudDuskSun and then by the sky's
                // per-channel attenuation toward the clouds.
                Color sun = sunColour.linear * (SunIntensity * SiteSunScale * coverSun * sunGain * Mathf.Max(Look.cloudDuskSun, 0f));
                Vector3 attenuation = PhysicallyBasedSkyOverrides.cloudSunAttenuation;
                direction = stepped.toSun;
                colour = skyColour * skyShare + new Vector3(sun.r * attenuation.x, sun.g * attenuation.y, sun.b * attenuation.z) * sunShare;
            }
            Shader.SetGlobalVector(CloudSunId, new Vector4(direction.x, direction.y, direction.z, 1f));
            Shader.SetGlobalVector(CloudSunColorId, colour);
        }

        /// <summary>
        /// A clear-day factor for Photoreal only. It needs a haze mean free path beyond 6000 to
        /// 16000, cover under 0.5 to 0.1, and daylight.
        /// </summary>
        private float ClearDay(float cover)
        {
            if (QualityTier.Current != QualityTier.Tier.Photoreal) return 0f;
            return Smooth(6000f, 16000f, Weather.hazeMeanFreePath) * Smooth(0.5f, 0.1f, cover) * (1f - state.night);
        }

        /// <summary>
        /// Smoothstep that also runs backwards when from is greater than to. For example,
        /// Smooth(42, 30, 36) gives 0.5.
        /// </summary>
        private static float Smooth(float from, float to, float x)
        {
            float t = Mathf.Clamp01((x - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Exposure key raised for haze deeper than hazeKeyFrom, weighted by the elevation curve
        /// from MeterRise. At the default depth the excess is 0, so the key is 1.
        /// </summary>
        public static float HazeKey(float depth, float sunElevation) =>
            1f + Mathf.Clamp01(Look.hazeKeyShare) * MeterRise(sunElevation) * Mathf.Max(0f, depth - Look.hazeKeyFrom);

        /// <summary>
        /// Piecewise-linear lookup in MeterRises, ordered by elevation. It interpolates between the
        /// first entry at or above the elevation and the one before it. Values before the first
        /// entry clamp to it and values past the last return the last.
        /// </summary>
        public static float MeterRise(float sunElevation)
        {
            for (int i = 1; i < MeterRises.Length; i++)
            {
                var (elevation, rise) = MeterRises[i];
                if (!(sunElevation > elevation))
                {
                    var (lastElevation, lastRise) = MeterRises[i - 1];
                    return Mathf.Lerp(lastRise, rise, Mathf.InverseLerp(lastElevation, elevation, sunElevation));
                }
            }
            return MeterRises[MeterRises.Length - 1].Item2;
        }

        /// <summary>
        /// Exposure that brings the meter to mid-key: DayExposure × key × meterNoon / meter, then
        /// softly limited to maxExposure by a fourth-power knee. For example, key 1 and meter 3.18
        /// give about 0.34, while a meter of 0.01 gives a raw 108 that is limited to about 7.
        /// </summary>
        public static float MeteredExposure(float key, float meter)
        {
            float raw = DayExposure * key * Look.meterNoon / Mathf.Max(meter, 0.0001f);
            return raw / Mathf.Pow(1f + Mathf.Pow(raw / Look.maxExposure, 4f), 0.25f);
        }

        /// <summary>
        /// Ground colour for bounce light. It prefers the dry-land colour when that is marked valid
        /// and non-black, then soil, then a fixed brown.
        /// </summary>
        private static Vector4 GroundColour()
        {
            Vector4 dryLand = Shader.GetGlobalVector(GroundDryLandId);
            if (dryLand.w > 0f && dryLand.x + dryLand.y + dryLand.z > 0f) return new Vector4(dryLand.x, dryLand.y, dryLand.z);
            Vector4 soil = Shader.GetGlobalVector(GroundSoilId);
            if (!(soil.x + soil.y + soil.z > 0f)) return new Vector4(0.24f, 0.19f, 0.12f);
            return new Vector4(soil.x, soil.y, soil.z);
        }

        /// <summary>
        /// Meter reading is the main light's luma, weighted from half at the horizon to full
        /// overhead, plus sky luma times the ambient scale. Negative sky luma counts as zero.
        /// </summary>
        public static float MeterReading(Vector3 mainLightColor, float lightUp, Color skyLight, float ambientScale)
        {
            float Luma(float r, float g, float b) => 0.2126f * r + 0.7152f * g + 0.0722f * b;

            return Luma(mainLightColor.x, mainLightColor.y, mainLightColor.z) * (1f + Mathf.Clamp01(lightUp)) * 0.5f
                + ambientScale * Mathf.Max(Luma(skyLight.r, skyLight.g, skyLight.b), 0f);
        }

        /// <summary>
        /// Rounds the hour to whole light steps when LightStepMinutes is positive. For example,
        /// 10.04 with 5-minute steps gives 10.0. Zero, negative or NaN steps leave it unchanged.
        /// </summary>
        private static float StepHour(float hour)
        {
            if (!(LightStepMinutes > 0f)) return hour;
            return Mathf.Round(hour * 60f / LightStepMinutes) * LightStepMinutes / 60f;
        }

        /// <summary>
        /// Direction of the celestial pole in the east-up-north frame: its height is the latitude.
        /// </summary>
        public static Vector3 Pole =>
            new Vector3(0f, Mathf.Sin(LatitudeDegrees * Mathf.Deg2Rad), Mathf.Cos(LatitudeDegrees * Mathf.Deg2Rad));

        /// <summary>
        /// Unity lights shine along their forward axis, so a light is turned to face away from the
        /// direction it comes from.
        /// </summary>
        public static Quaternion LightRotation(Vector3 toLight) => Quaternion.LookRotation(-toLight, LightUp);

        /// <summary>
        /// Twelve-hour clock text. 13.5 gives "1:30 PM" and 0 gives "12:00 AM". The 0.001 keeps a
        /// value just under a whole minute from rounding down a minute.
        /// </summary>
        public static string FormatClock(float hour)
        {
            int minutes = Mathf.FloorToInt(Mathf.Repeat(hour, 24f) * 60f + 0.001f) % 1440;
            int hours = minutes / 60;
            return string.Format("{0}:{1:00} {2}", (hours + 11) % 12 + 1, minutes % 60, hours < 12 ? "AM" : "PM");
        }

        private static float Number(string name, float fallback) =>
            float.TryParse(LaunchArguments.Value(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

        /// <summary>
        /// Far vegetation settings, read from launch arguments on every call. `-vegFar off` zeroes
        /// only the impostor share.
        /// </summary>
        public static Vector4 Far =>
            new Vector4(Number("-vegFarStart", FarStart), Number("-vegFarEnd", FarEnd), Number("-vegFarSun", FarSun),
                LaunchArguments.Value("-vegFar") == "off" ? 0f : Number("-vegFarImpostor", FarImpostor));

        /// <summary>
        /// Physical leaf light is on unless switched off statically, by a cel art style or by
        /// `-vegLeafLight off`.
        /// </summary>
        public static bool LeafLight =>
            !LeafLightOff && !ArtStyle.Current.Cel && LaunchArguments.Value("-vegLeafLight") != "off";

        public static void ApplyLeafLight()
        {
            Shader.SetGlobalFloat(LeafPhysicalId, LeafLight ? 1f : 0f);
        }

        /// <summary>
        /// These leaf and canopy values are read from launch arguments on each access, with fixed
        /// defaults, and Apply publishes them every time.
        /// </summary>
        public static Vector4 LeafTune =>
            new Vector4(Number("-vegLeafThrough", 1f), Number("-vegLeafPeak", 0.6f), Number("-vegLeafCrossing", 0.06f), Number("-vegLeafLeak", 0.06f));

        public static Vector4 LeafTune2 =>
            new Vector4(Number("-vegLeafFront", 0.5f), Number("-vegLeafImpostor", 1.12f), Number("-vegLeafDepth", 1.5f));

        private static float LeafUpBelow =>
            float.TryParse(LaunchArguments.Value("-vegLeafUpBelow"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0f;

        private static float LeafUp =>
            float.TryParse(LaunchArguments.Value("-vegLeafUp"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 1.2f;

        private static float LeafSheen =>
            float.TryParse(LaunchArguments.Value("-vegLeafSheen"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 1f;

        private static float LeafSheenTint =>
            float.TryParse(LaunchArguments.Value("-vegLeafSheenTint"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0.5f;

        /// <summary>
        /// CanopyAboveOff publishes 1 rather than the tuned value.
        /// </summary>
        public static float CanopyAbove =>
            float.TryParse(LaunchArguments.Value("-vegCanopyAbove"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : CanopyAboveDefault;

        public static void ApplyCanopyAbove()
        {
            Shader.SetGlobalFloat(CanopyAboveId, CanopyAboveOff ? 1f : CanopyAbove);
        }

        /// <summary>
        /// Recomputes the whole sky for ShownHour and publishes it: light directions and colours,
        /// sky overrides, stars, haze, grading, sea, post-processing and clouds, then exposure. It
        /// reads main and cumulus, so it must only run after Initialize. It calls UpdateExposure
        /// itself so a change shows in the same frame.
        /// </summary>
        public void Apply()
        {
            // Features are reactivated on every apply, which also picks up a pipeline change.
            SetSkyActive(true);
            // The exact state drives sky, stars and shader values, while the stepped state only
            // turns the shadow-casting lights. Stepped light moves in jumps while the sky moves
            // smoothly.
            state = new SkyState(ShownHour, MoonAt(ShownHour));
            var stepped = new SkyState(StepHour(ShownHour), MoonAt(StepHour(ShownHour)));
            // Weather runs first because its cover dims the sun and shadows below.
            float cover = ApplyWeatherOfTheDay(state);
            ApplyAir();
            // Full cover leaves 30 percent of the sun and 50 percent of shadow strength. For
            // example, cover 0.7 gives 0.51 and 0.65.
            float coverSun = Mathf.Lerp(1f, 0.3f, cover);
            float coverShadow = Mathf.Lerp(1f, 0.5f, cover);
            // Morning glow needs a morning sky, the weather's warmth and open sky.
            float glow = state.morning * Weather.morningWarmth * (1f - cover);
            Daylight = state.daylight;
            // Sun position is 1400 units out along the sun direction with z mirrored.
            SunPosition = new Vector3(state.toSun.x, state.toSun.y, -state.toSun.z) * 1400f;
            var moonColour = new Color(Look.moonRed, Look.moonGreen, Look.moonBlue);
            // With the sun below the horizon the shadow light becomes the moon, using the moon's
            // light and shadow tuning. Otherwise it is the sun, tinted and scaled by weather and
            // cover.
            if (state.MoonIsMain)
            {
                main.transform.rotation = LightRotation(stepped.toMoon);
                main.color = moonColour;
                main.intensity = state.moonLight;
                main.shadowStrength = Look.moonShadow;
            }
            else
            {
                main.transform.rotation = LightRotation(stepped.toSun);
                var (sunColour, sunGain) = MorningSun(glow);
                main.color = sunColour;
                // Sun intensity combines the elevation ramp, the site's scale, cover dimming and
                // the morning gain that keeps the tinted sun's luma.
                main.intensity = state.sunLight * SiteSunScale * coverSun * sunGain;
                main.shadowStrength = Mathf.Min(1f, MorningShadow(Weather.shadowStrength, glow) * ArtStyle.Current.Shadow * coverShadow);
            }

            // The sky's sun always follows the exact direction, even below the horizon, so the sky
            // itself is never stepped.
            skySun.transform.rotation = Quaternion.LookRotation(-state.toSun, Vector3.up);
            PhysicallyBasedSkyOverrides.skyLight = skySun;
            // Probe light follows the sun but is held above the horizon through twilight (see
            // TwilightProbe).
            var (probeDirection, probeIntensity) = TwilightProbe(state.toSun, state.sunElevation);
            probeSun.transform.rotation = Quaternion.LookRotation(-probeDirection, Vector3.up);
            probeSun.intensity = probeIntensity;
            PhysicallyBasedSkyOverrides.probeLight = probeSun;
            // A positive sunDisc overrides the disc size. Otherwise Photoreal shows the true size
            // and other tiers a wider disc.
            PhysicallyBasedSkyOverrides.sunDiskDiameterDegrees = Look.sunDisc > 0f
                ? Look.sunDisc
                : QualityTier.Current == QualityTier.Tier.Photoreal ? Look.SunDiscTrue : Look.SunDiscWide;
            // Glare grows as the sun gets low, moving from normal glow toward the low-sun size,
            // edge, falloff and power.
            float lowSun = LowSun(state);
            PhysicallyBasedSkyOverrides.sunFlareDegrees = Mathf.Lerp(Look.sunGlow, Look.lowSunGlare, lowSun);
            PhysicallyBasedSkyOverrides.sunFlareEdge = Mathf.Lerp(1f, Look.lowSunGlareEdge, lowSun);
            PhysicallyBasedSkyOverrides.sunFlareFalloff = Mathf.Lerp(4f, Look.lowSunGlareFalloff, lowSun);
            PhysicallyBasedSkyOverrides.sunFlarePower = Mathf.Max(Look.lowSunGlarePower, 0f) * lowSun;
            PhysicallyBasedSkyOverrides.sunLimbDarkening = Mathf.Clamp01(Look.sunLimb);

            // Night sky light comes from opposite the stepped sun. It serves as the sky's ambient
            // source only while the moon is the main light.
            nightSky.transform.rotation = LightRotation(-stepped.toSun);
            nightSky.color = moonColour;
            nightSky.intensity = state.nightSky;
            PhysicallyBasedSkyOverrides.ambientLight = state.MoonIsMain ? nightSky : null;
            PhysicallyBasedSkyOverrides.ambientLightScale = Look.moonAmbient;
            // Rotation from the sky to equatorial coordinates for the star shaders, transposed
            // from the star field's equatorial-to-world matrix.
            Shader.SetGlobalMatrix(SkyToEquatorialId, StarField.EquatorialToWorld(ShownHour).transpose);

            Vector3 moon = MoonInSky;
            // Moon phase follows from the angle between moon and sun. Stars receive the square
            // root of the moon's phase brightness and whether clouds are drawn.
            var phase = new MoonPhaseLook(Mathf.Acos(Mathf.Clamp(Vector3.Dot(moon, state.toSun), -1f, 1f)) * Mathf.Rad2Deg);
            starSky?.Set(ShownHour, moon, Mathf.Sqrt(phase.illuminance), state.stars,
                cumulus.state.value && cumulus.densityMultiplier.value > 0f);

            Shader.SetGlobalFloat(TwilightId, state.twilight);
            Shader.SetGlobalFloat(AmbientScaleId, AmbientScale);
            // Per-tier shading tweaks. Each tier without a given effect gets zeros so shaders
            // switch it off.
            Shader.SetGlobalVector(CrownShadeId, QualityTier.Current == QualityTier.Tier.Photoreal
                ? new Vector4(0.25f - Look.crownLeak, 0.5f - Look.crownWrap)
                : Vector4.zero);
            Shader.SetGlobalVector(NearShadeId, QualityTier.Current == QualityTier.Tier.Mobile && !NearShadeOff ? NearShade : Vector4.zero);
            Shader.SetGlobalVector(BarkId, QualityTier.Current switch
            {
                QualityTier.Tier.Desktop => new Vector4(Look.barkLeak, Look.barkCavity, Look.barkRelief, Look.barkReliefReach),
                QualityTier.Tier.Mobile => new Vector4(0f, MobileBarkCavity, 0f, 0f),
                _ => Vector4.zero,
            });
            Shader.SetGlobalVector(BarkGrainId, QualityTier.Current switch
            {
                QualityTier.Tier.Desktop => new Vector4(Look.barkGrain, Mathf.Max(1f, Mathf.Round(Look.barkGrainScale))),
                QualityTier.Tier.Mobile => new Vector4(MobileBarkGrain, MobileBarkGrainScale),
                _ => Vector4.zero,
            });
            bool desktop = QualityTier.Current == QualityTier.Tier.Desktop;
            // Bounce colour and leaf bounce are Desktop only. A non-positive bounce height gives a
            // zero reciprocal.
            Shader.SetGlobalVector(GroundBounceId, desktop ? GroundColour() * Look.groundBounce : Vector4.zero);
            Shader.SetGlobalVector(GroundBounceLeafId, desktop
                ? new Vector4(Look.bounceLeaf, Look.bounceHeight > 0f ? 1f / Look.bounceHeight : 0f)
                : Vector4.zero);
            Shader.SetGlobalFloat(LeafUpId, LeafUp);
            Shader.SetGlobalFloat(LeafUpBelowId, LeafUpBelow);
            Shader.SetGlobalFloat(LeafSheenId, LeafSheen);
            ApplyLeafLight();
            Shader.SetGlobalVector(LeafTuneId, LeafTune);

            // Sun width depends on soft shadows and the ground height under the camera target.
            bool softShadows = main != null && main.shadows == LightShadows.Soft;
            float ground = fleckGround.GetValueOrDefault();
            // Ground height is read from the camera controller until it can be cached (see
            // fleckGround). Without a controller 0 is used.
            if (!fleckGround.HasValue && Camera.main != null && Camera.main.TryGetComponent(out SiteCameraController controller))
            {
                ground = controller.Target.y;
                if (controller.enabled) fleckGround = ground;
            }
            SunWidth.Apply(softShadows, ground);
            Shader.SetGlobalVector(LeafTune2Id, LeafTune2);
            Shader.SetGlobalFloat(LeafCrownId, Number("-vegLeafCrown", 0.5f));
            Shader.SetGlobalFloat(LeafSheenTintId, LeafSheenTint);
            ApplyCanopyAbove();
            CanopyLight.Apply();
            PhotorealLitter.Apply();
            Shader.SetGlobalVector(FarId, Far);

            Shader.SetGlobalVector(AmbientShiftId, new Vector4(Look.twilightShift * state.twilight, 0f, 0f, 0f));
            Shader.SetGlobalFloat(NightId, state.night);
            Shader.SetGlobalFloat(LampsOnId, state.lampsOn);
            // Horizon glow peaks with the sun at 3 degrees and is gone 9 degrees either side, so
            // at 8 degrees it is about 0.44.
            float horizonGlow = Mathf.Clamp01(1f - Mathf.Abs(state.sunElevation - 3f) / 9f);
            // Haze is tinted toward warm at the horizon or in morning glow, then toward a dark
            // blue at night. At night the amount moves to 0.3.
            Color hazeColour = Color.Lerp(
                Color.Lerp(Weather.DayHaze, new Color(0.7f, 0.58f, 0.46f), Mathf.Max(horizonGlow * 0.6f, glow * Look.morningHaze)),
                new Color(0.012f, 0.018f, 0.035f), state.night);
            ArtStyle style = ArtStyle.Current;
            Shader.SetGlobalVector(HazeColorId, new Vector4(hazeColour.r, hazeColour.g, hazeColour.b,
                Mathf.Lerp(Weather.gradeHazeAmount * style.HazeAmount, 0.3f, state.night)));
            // Far haze only exists for sites with sea and fades out at night.
            float hazeFar = seaLevelY.HasValue ? Mathf.Lerp(Weather.gradeHazeFar, 0f, state.night) : 0f;
            Shader.SetGlobalVector(HazeRangeId, new Vector4(Weather.gradeHazeStart * ByDay(style.HazeStart), Weather.gradeHazeLength, hazeFar, 0f));
            // Haze visibility combines the weather, the day's air sight and the art style, with
            // the style's effect removed at night.
            if (haze != null) haze.meanFreePath.Override(Weather.hazeMeanFreePath * AirSight * ByDay(style.Visibility));

            // Clear-day weight gates the sky fog, grade, cloud fog, far fog and sea effects below,
            // so overcast or hazy weather turns them off.
            float clear = ClearDay(cover);
            glowShown = GlowShare(state.sunElevation) * clear;
            bool airOnce = QualityTier.Current == QualityTier.Tier.Photoreal && Look.airOnce > 0.5f;
            Shader.SetGlobalFloat(SkyAirOnceId, airOnce ? 1f : 0f);
            // Mirror sky is only used on Photoreal when enabled and when air-once is off.
            PhysicallyBasedSkyOverrides.mirrorSky = QualityTier.Current == QualityTier.Tier.Photoreal && Look.mirrorSky > 0.5f && !airOnce;
            // Packed as sky fog, sky grade, cloud fog and sky key. The key is never under 1.
            Shader.SetGlobalVector(SkyClearId, new Vector4(
                clear * (1f - Mathf.Clamp01(Look.skyFog)),
                clear * Mathf.Clamp01(Look.skyGrade),
                clear * (1f - Mathf.Clamp01(Look.cloudFog)),
                Mathf.Max(Look.skyKey, 1f)));
            float horizon = Mathf.Max(Look.skyHorizon, 0f) * Smooth(15f, 32f, state.sunElevation);
            float ceiling = Mathf.Clamp(Look.skyHorizonCeiling, 0.1f, 4f);
            // The second component is a reciprocal whose divisor is never under 0.26. The horizon
            // weight fades in as the sun climbs from 15 to 32 degrees.
            Shader.SetGlobalVector(SkyCeilingId, new Vector4(ceiling, 1f / Mathf.Max(0.26f, 1.05f * horizon * ceiling), 0f, 0f));
            float outer = Mathf.Cos(Mathf.Clamp(Look.skySunOuter, 0f, 180f) * Mathf.Deg2Rad);
            // Sun direction with z mirrored, matching SunPosition. The unmirrored direction is
            // kept for the shade report.
            Shader.SetGlobalVector(SkySunId, new Vector4(state.toSun.x, state.toSun.y, -state.toSun.z, 0f));
            shadeLightSun = state.toSun;
            // The ring is packed as the outer cosine, the reciprocal of the inner-to-outer cosine
            // span (never dividing by less than 0.0001), the reciprocal sine of the low-sky angle,
            // and its fade by sun height. A low-sky angle of 0 or less turns that part off.
            Shader.SetGlobalVector(SkySunRingId, new Vector4(
                outer,
                1f / Mathf.Max(Mathf.Cos(Mathf.Clamp(Look.skySunInner, 0f, 180f) * Mathf.Deg2Rad) - outer, 0.0001f),
                Look.skyLowDegrees > 0f ? 1f / Mathf.Sin(Mathf.Clamp(Look.skyLowDegrees, 0.5f, 89f) * Mathf.Deg2Rad) : 0f,
                Look.skyLowDegrees > 0f ? Smooth(15f, 32f, state.sunElevation) : 1f));
            Shader.SetGlobalVector(FarClearId, new Vector4(clear * (1f - Mathf.Clamp01(Look.farFog)), Look.FarFogStart, 1f / (Look.FarFogEnd - Look.FarFogStart), 0f));
            Shader.SetGlobalVector(SkyGradeId, new Vector4(
                Mathf.Max(Look.skyChroma - 1f, 0f),
                horizon,
                1f / Mathf.Sin(Mathf.Max(Look.skyHorizonDegrees, 0.1f) * Mathf.Deg2Rad),
                Look.skyLevel));
            // Sea roughness and grade need a clear day and a sun at least 3 degrees up, reaching
            // full strength at 20.
            float sea = clear * Smooth(3f, 20f, state.sunElevation);
            Shader.SetGlobalVector(SeaRoughId, new Vector4(Mathf.Clamp(Look.seaRough, 0f, 2f) * sea, 0f, 0f, 0f));
            float roughness = 0.13f * Mathf.Clamp(Look.seaRough, 0f, 2f) * sea;
            // Sea grade carries the sea level in Y. It is 0 without sea, so the level is then 0.
            Shader.SetGlobalVector(SeaGradeId, new Vector4(
                seaLevelY.HasValue ? Mathf.Clamp01(Look.seaGrade) * sea : 0f,
                seaLevelY.GetValueOrDefault(),
                3f * roughness * roughness,
                Look.seaDebug));

            bool photo = CameraLook.Active;
            if (bloom != null) bloom.intensity.Override(photo ? 0f : style.Bloom * Mathf.Lerp(1f, 0.5f, state.night));
            if (vignette != null) vignette.intensity.Override(photo ? 0f : style.Vignette);
            // Photo mode removes bloom and vignette. Bokeh depth of field is only on when a focus
            // distance is set, with the aperture clamped to 1 to 32.
            if (depthOfField != null)
            {
                CameraLook.Settings settings = CameraLook.Current;
                bool focus = photo && settings.Focus > 0f;
                depthOfField.mode.Override(focus ? DepthOfFieldMode.Bokeh : DepthOfFieldMode.Off);
                if (focus)
                {
                    depthOfField.focusDistance.Override(settings.Focus);
                    depthOfField.aperture.Override(Mathf.Clamp(settings.Aperture, 1f, 32f));
                    float halfTan = main != null && Camera.main != null
                        ? Mathf.Tan(Camera.main.fieldOfView * 0.5f * Mathf.Deg2Rad)
                        : 0.577f;
                    // Focal length is derived from the camera field of view: a 60-degree field
                    // (half tangent 0.577) gives about 20.8, clamped to 1 to 300. Without a camera
                    // a 60-degree field is assumed.
                    depthOfField.focalLength.Override(Mathf.Clamp(12f / halfTan, 1f, 300f));
                }
                // Motion blur is applied inside the depth-of-field block, so it is only updated
                // when that component exists.
                motionBlur.intensity.Override(photo ? settings.MotionBlur : 0f);
            }

            Shader.SetGlobalFloat(CloudHazeId, cumulus != null && cumulus.state.value ? 1f : 0f);
            Shader.SetGlobalFloat(GradeId, 1f);
            Shader.SetGlobalFloat(MorningId, glow * Look.morningGrade);
            cumulus.sunLightDimmer.Override(Mathf.Lerp(Weather.cloudSunLight, Look.cloudMoonLight, state.night));
            // Cloud ambient light is dimmed at night, raised on clear days, reduced by the
            // twilight sky share in open sky and reduced again under a rain deck. Open is 1 with
            // no cover and 0 at CloudyCover and above.
            float open = 1f - Mathf.Clamp01(cover / CloudyCover);
            float skyShare = Mathf.Lerp(1f, CloudSkyShare(state.sunElevation, PhysicallyBasedSkyOverrides.probeSkyLight, PhysicallyBasedSkyOverrides.ambientSkyLight), open);
            cumulus.ambientLightProbeDimmer.Override(
                Mathf.Lerp(Weather.cloudAmbient, Weather.cloudAmbient * Look.cloudNightAmbient, state.night)
                * Mathf.Lerp(1f, Mathf.Max(Look.cloudAmbient, 0f), ClearDay(cover))
                * skyShare
                * RainDeckLight(cover));
            // Cloud sun runs after the clouds' own dimmers are set, then exposure is metered
            // against the new lights.
            ApplyCloudSun(stepped, coverSun, glow);
            UpdateExposure();
        }

        /// <summary>
        /// Diagnostic text that samples the ambient probe toward, away from and across the last sun
        /// and straight up, plus 72 horizontal directions 5 degrees apart. It names the brightest
        /// and darkest azimuths. Azimuth 0 is +z and grows toward +x.
        /// </summary>
        public static string ShadeLightReport()
        {
            float Grey(Color colour) => 0.2126f * colour.r + 0.7152f * colour.g + 0.0722f * colour.b;

            var flatSun = new Vector3(shadeLightSun.x, 0f, shadeLightSun.z);
            if (flatSun.sqrMagnitude < 1e-06f) return "no sun direction yet";
            flatSun.Normalize();
            var normals = new Vector3[76];
            normals[0] = flatSun;
            normals[1] = -flatSun;
            normals[2] = new Vector3(-flatSun.z, 0f, flatSun.x);
            normals[3] = Vector3.up;
            // The horizontal ring starts after the four fixed directions, so ring index i sits at
            // 4 + i.
            for (int i = 0; i < 72; i++)
                normals[4 + i] = new Vector3(Mathf.Sin(i * 5f * Mathf.Deg2Rad), 0f, Mathf.Cos(i * 5f * Mathf.Deg2Rad));
            var light = new Color[normals.Length];
            RenderSettings.ambientProbe.Evaluate(normals, light);
            int brightest = 0;
            int darkest = 0;
            for (int i = 1; i < 72; i++)
            {
                if (Grey(light[4 + i]) > Grey(light[4 + brightest])) brightest = i;
                if (Grey(light[4 + i]) < Grey(light[4 + darkest])) darkest = i;
            }
            float elevation = Mathf.Asin(Mathf.Clamp(shadeLightSun.y, -1f, 1f)) * Mathf.Rad2Deg;
            float azimuth = Mathf.Repeat(Mathf.Atan2(flatSun.x, flatSun.z) * Mathf.Rad2Deg, 360f);
            return string.Format(CultureInfo.InvariantCulture,
                "sun {0:F1} deg at azimuth {6:F0}, sky toward {1:F4} away {2:F4} across {3:F4} up {4:F4}, toward over away {5:F3}, brightest {7:F4} at azimuth {8}, darkest {9:F4} at azimuth {10}",
                elevation, Grey(light[0]), Grey(light[1]), Grey(light[2]), Grey(light[3]),
                Grey(light[0]) / Mathf.Max(Grey(light[1]), 1e-06f), azimuth,
                Grey(light[4 + brightest]), brightest * 5, Grey(light[4 + darkest]), darkest * 5);
        }

        /// <summary>
        /// Returns "off" when UpdateShadeSide last disabled the effect. Otherwise it describes the
        /// values from its last run.
        /// </summary>
        public static string ShadeSideReport
        {
            get
            {
                if (shadeSideReal <= 0f) return "off";
                return string.Format("sun {0:0.0} deg, sky toward {1:0.000} away {2:0.000} across {3:0.000}, ",
                        shadeSideElevation, shadeSideToward, shadeSideAway, shadeSideAcross)
                    + string.Format("bounce {0:0.000}, ratio in game {1:0.00} real {2:0.00}, strength {3:0.000}; ",
                        shadeSideBounce, shadeSideGame, shadeSideReal, shadeSideStrength)
                    + "colours: sky toward " + Rgb(ShadeSideLight[0]) + " away " + Rgb(ShadeSideLight[1])
                    + " across " + Rgb(ShadeSideLight[2]) + " up " + Rgb(ShadeSideLight[3])
                    + ", bounce " + Rgb(shadeSideBounceColour) + ", sun " + Rgb(shadeSideSunColour);
            }
        }

        private static string Rgb(Color c) => string.Format("({0:0.0000} {1:0.0000} {2:0.0000})", c.r, c.g, c.b);

        /// <summary>
        /// Shades the side of objects facing away from the sun more deeply on Photoreal by day. It
        /// compares the game's toward-to-away light ratio with a target ratio and publishes a
        /// strength with the horizontal sun direction. It runs only after the sky has updated,
        /// because it samples the ambient probe.
        /// </summary>
        private void UpdateShadeSide()
        {
            Vector3 toSun = -main.transform.forward;
            var flatSun = new Vector3(toSun.x, 0f, toSun.z);
            // Moonlight, a sun at or below the horizon, a sun straight overhead, other tiers and a
            // sky that has not updated turn the effect off.
            if (QualityTier.Current != QualityTier.Tier.Photoreal || state.MoonIsMain || toSun.y <= 0f
                || flatSun.sqrMagnitude < 1e-06f || PhysicallyBasedSkyOverrides.updatedFrame < 0)
            {
                shadeSideReal = 0f;
                Shader.SetGlobalVector(ShadeSideId, Vector4.zero);
                return;
            }
            flatSun.Normalize();
            ShadeSideNormals[0] = flatSun;
            ShadeSideNormals[1] = -flatSun;
            ShadeSideNormals[2] = new Vector3(-flatSun.z, 0f, flatSun.x);
            ShadeSideNormals[3] = Vector3.up;
            RenderSettings.ambientProbe.Evaluate(ShadeSideNormals, ShadeSideLight);
            // Ambient is never scaled down here, so a scale under 1 counts as 1.
            float scale = Mathf.Max(AmbientScale, 1f);
            shadeSideToward = Mathf.Max(0f, ShadeSideLight[0].grayscale) * scale;
            shadeSideAway = Mathf.Max(0f, ShadeSideLight[1].grayscale) * scale;
            shadeSideAcross = Mathf.Max(0f, ShadeSideLight[2].grayscale) * scale;
            // Bounce is half the sunlit and sky-lit ground light times the ground colour, and it
            // is added to both sides of the ratio.
            Vector4 groundColour = GroundColour() * Look.groundBounce;
            Vector3 sun = PhysicallyBasedSkyOverrides.mainLightColor * toSun.y;
            Color onGround = new Color(sun.x, sun.y, sun.z) + ShadeSideLight[3] * scale;
            shadeSideSunColour = new Color(sun.x, sun.y, sun.z);
            shadeSideBounceColour = 0.5f * new Color(onGround.r * groundColour.x, onGround.g * groundColour.y, onGround.b * groundColour.z);
            shadeSideBounce = shadeSideBounceColour.grayscale;
            shadeSideGame = (shadeSideToward + shadeSideBounce) / Mathf.Max(shadeSideAway + shadeSideBounce, 1e-06f);
            shadeSideElevation = Mathf.Asin(Mathf.Clamp01(toSun.y)) * Mathf.Rad2Deg;
            // The target ratio is largest with a low sun and clear day, for example 1.9 for a sun
            // at 30 degrees (y 0.5), and falls to 1 under full cover or at night.
            shadeSideReal = 1f + 1.2f * (1f - toSun.y * toSun.y) * (1f - Mathf.Clamp01(weatherCover)) * (1f - state.night);
            float ratio = shadeSideReal / shadeSideGame;
            // Strength is (r - 1)/(r + 1) for the ratio of target to game, clamped to 0 to 0.6.
            // For example, a ratio of 2 gives 0.33. A game already at the target gives 0.
            shadeSideStrength = Mathf.Clamp((ratio - 1f) / (ratio + 1f), 0f, 0.6f) * Look.shadeSide;
            Shader.SetGlobalVector(ShadeSideId, new Vector4(flatSun.x * shadeSideStrength, 0f, flatSun.z * shadeSideStrength, shadeSideStrength));
        }

        /// <summary>
        /// Reports once when the sky has not updated for more than 30 frames and clears the report
        /// once it updates again. An updated frame below zero means no update yet or the sky is
        /// off, which also clears.
        /// </summary>
        public void CheckStaleSky(int currentFrame, int updatedFrame)
        {
            if (updatedFrame < 0)
            {
                ClearStaleSkyNotice();
                return;
            }
            int staleFrames = currentFrame - updatedFrame;
            if (staleFrames > StaleSkyFrameThreshold)
            {
                // A report made in this generation is not repeated, so the notice is sent once per
                // stall.
                if (HasReportedStaleSky) return;
                reportedStaleSky = true;
                reportedStaleSkyGeneration = staleSkyGeneration;
                staleSkyNoticeOpen = true;
                FailureNotice.Report(StaleSkyNoticeKey, StaleSkyNoticeText,
                    string.Format("PhysicallyBasedSkyURP stale for {0} frames; currentFrame={1}, updatedFrame={2}", staleFrames, currentFrame, updatedFrame));
                return;
            }
            if (HasReportedStaleSky) ClearStaleSkyNotice();
        }

        /// <summary>
        /// Closes the notice only if this instance's report is current, so an instance never closes
        /// a notice it did not open.
        /// </summary>
        private void ClearStaleSkyNotice()
        {
            if (!HasReportedStaleSky) return;
            reportedStaleSky = false;
            staleSkyNoticeOpen = false;
            FailureNotice.Clear(StaleSkyNoticeKey);
        }

        /// <summary>
        /// Meters exposure from the sky probe and main light, then publishes exposure, the
        /// tone-curve and shoulder values, and every moon, rainbow, night glow and Milky Way colour
        /// that depends on exposure. It runs from LateUpdate and from Apply. Without the main light
        /// it does nothing.
        /// </summary>
        private void UpdateExposure()
        {
            // Converts the colour to gamma space, passes it with the exposure to
            // ToneMapping.Untonemapped and returns the result in linear space.
            Color Hdr(Color display, float exposure) => ToneMapping.Untonemapped(display.gamma, exposure).linear;

            if (main == null) return;
            // The stale check runs every frame, even when metering below is skipped.
            CheckStaleSky(Time.frameCount, PhysicallyBasedSkyOverrides.updatedFrame);
            // Facing is measured only while there is glow to weigh. Without glow or a main camera
            // it counts as fully facing.
            Camera view = glowShown > 0f ? Camera.main : null;
            GlowFacing = view != null ? SunFacing(view.transform.forward, state.toSun, view.fieldOfView) : 1f;
            GlowKey = Mathf.Lerp(1f, Mathf.Max(Look.keyGlow, 0f), FacingShare(glowShown, GlowFacing, Look.keyGlowAway));
            float glowCurve = FacingShare(glowShown, GlowFacing, Look.glowCurveAway);

            // Exposure is only re-metered after the sky has updated at least once. Before that the
            // last exposure, initially DayExposure, is kept.
            if (PhysicallyBasedSkyOverrides.updatedFrame >= 0)
            {
                RenderSettings.ambientProbe.Evaluate(MeterNormals, MeterSkyLight);
                Color mean = Color.clear;
                Color peak = Color.clear;
                foreach (Color light in MeterSkyLight)
                {
                    mean += light / MeterNormals.Length;
                    if (light.grayscale > peak.grayscale) peak = light;
                }
                // The sky reading leans toward the brightest probe sample (meterPeak 0.9) rather
                // than the average, so a bright sky side drives exposure.
                Color skyLight = Color.Lerp(mean, peak, Look.meterPeak);
                float lightUp = Mathf.Max(0f, -main.transform.forward.y);
                float elevation = Mathf.Asin(lightUp) * Mathf.Rad2Deg;
                // SunElevation reports -90 while the moon lights the scene.
                SunElevation = state.MoonIsMain ? -90f : elevation;
                // Low lights count for less: at the horizon the main light is reduced by
                // lowLightShade, and from 30 degrees it counts in full.
                float shade = 1f - Look.lowLightShade * (1f - Smooth(0f, 30f, elevation));
                Vector3 lightColour = PhysicallyBasedSkyOverrides.mainLightColor * shade * (state.MoonIsMain ? 1f : SiteSunScale);
                Meter = MeterReading(lightColour, lightUp, skyLight, AmbientScale);
                float key = state.key * DayKey(state) * HazeKey(AirDepth, state.sunElevation);
                // The glow key changes exposure only while glow is shown. glowExposure records
                // that ratio for the pale shoulder below, and it is 1 when the key is 1 or more.
                float metered = MeteredExposure(key * GlowKey, Meter);
                exposure = metered * ExposureGain * ByDay(ArtStyle.Current.Exposure);
                glowExposure = GlowKey < 1f ? metered / Mathf.Max(MeteredExposure(key, Meter), 1e-06f) : 1f;
            }
            UpdateShadeSide();
            Shader.SetGlobalFloat(ExposureId, exposure);

            // Sun disc brightness is the sky's main light in green per steradian of disc, divided
            // by the scene light's green and scaled by exposure. It is 0 for moonlight or an unlit
            // sun.
            float sunGreen = main.color.linear.g * main.intensity;
            if (!state.MoonIsMain && sunGreen > 0.001f)
            {
                float discRadius = 0.5f * PhysicallyBasedSkyOverrides.sunDiskDiameterDegrees * Mathf.Deg2Rad;
                // One over the disc's solid angle, so a smaller disc gets a higher value for the
                // same light.
                float perSteradian = 1f / (2f * Mathf.PI * (1f - Mathf.Cos(discRadius)));
                SunDiscShown = 0.18849556f * perSteradian * PhysicallyBasedSkyOverrides.mainLightColor.y / sunGreen * exposure / 0.6f;
            }
            else
            {
                SunDiscShown = 0f;
            }

            // The day tone curve is only used on Photoreal and Mobile unless turned off. Its gain
            // is reduced as sun glow faces the camera, and it is the full gain only at night.
            Vector3 dayCurve = DayCurveTier
                ? new Vector3(
                    Mathf.Max(0f, ByDay(Look.dayGain) - 1f) * (1f - glowCurve * Mathf.Clamp01(Look.glowCurve)),
                    Mathf.Max(Look.dayToe, 0.001f),
                    Mathf.Max(Look.dayStart, 0f))
                : Vector3.zero;
            ToneMapping.Day = dayCurve;
            bool desktop = QualityTier.Current == QualityTier.Tier.Desktop;
            float lowShoulder = Mathf.Clamp01(Look.lowSunShoulder) * LowSun(state);
            float hueShoulder = desktop ? Mathf.Clamp01(Look.hueShoulder) : 0f;
            // Shoulder strength is the Desktop hue shoulder or the low-sun shoulder, whichever is
            // larger. Clipping only applies with a hue shoulder.
            Shader.SetGlobalVector(DayCurveId, new Vector4(dayCurve.x, dayCurve.y, dayCurve.z, Mathf.Max(hueShoulder, lowShoulder)));
            Shader.SetGlobalFloat(ShoulderClipId, hueShoulder > 0f ? Mathf.Max(Look.shoulderClip, 0f) : 0f);
            Shader.SetGlobalFloat(FlowerHueId, DayCurveTier ? Mathf.Clamp01(Look.flowerHue) : 0f);
            float fullGain = DayCurveTier ? Mathf.Max(0f, ByDay(Look.dayGain) - 1f) : 0f;
            // Pale strength follows the glow exposure ratio and the reduced day gain relative to
            // the full gain. It is published only when the low-sun shoulder is active and there is
            // no hue shoulder.
            float pale = Mathf.Max(Look.lowSunPale, 0f) * glowExposure * (1f + dayCurve.x) / (1f + fullGain);
            Shader.SetGlobalVector(ShoulderPaleId, hueShoulder > 0f || lowShoulder <= 0f
                ? Vector4.zero
                : new Vector4(pale, 1f / Mathf.Max(Look.lowSunPaleStops, 0.01f)));
            HdrDisplay.Apply(Time.unscaledDeltaTime);

            Vector3 moon = MoonInSky;
            float moonElevation = Mathf.Asin(Mathf.Clamp(moon.y, -1f, 1f)) * Mathf.Rad2Deg;
            var phase = new MoonPhaseLook(Mathf.Acos(Mathf.Clamp(Vector3.Dot(moon, state.toSun), -1f, 1f)) * Mathf.Rad2Deg);
            // The moon fades in between 2 degrees below and above the horizon. Full moon
            // brightness needs the sun 1 degree or more below the horizon, ramping from 3 degrees
            // above.
            float moonUp = Smooth(-2f, 2f, moonElevation);
            float sunDown = Smooth(-3f, 1f, -state.sunElevation);
            float moonRadius = Look.moonDisc * 0.5f * Mathf.Deg2Rad;
            Vector3 north = StarField.MoonNorth(ShownHour);
            Shader.SetGlobalVector(MoonId, new Vector4(moon.x, moon.y, moon.z, moonRadius));
            Shader.SetGlobalVector(MoonSunId, new Vector4(state.toSun.x, state.toSun.y, state.toSun.z,
                Mathf.Lerp(Look.moonDayBrightness, Look.moonBrightness, sunDown)));
            Shader.SetGlobalVector(MoonNorthId, new Vector4(north.x, north.y, north.z, Look.moonRelief));
            rainbow?.Set(bowAntisolar, bowStrength > 0f ? Hdr(Color.white * 0.55f, exposure).r * bowStrength : 0f);
            var moonTint = new Color(1f, 0.97f, 0.93f);
            // Moon colour strength is divided by exposure so the moon disc keeps the same
            // displayed brightness as exposure changes.
            Shader.SetGlobalVector(MoonColorId, new Vector4(moonTint.r, moonTint.g, moonTint.b, moonUp * 0.6f / Mathf.Max(exposure, 0.0001f)));
            float discScale = Look.moonDisc / Look.MoonDiscLookedRight;
            float core = Mathf.Max(Look.moonGlowCore, 0.01f) * discScale * Mathf.Deg2Rad;
            float glowAmount = Look.moonGlow * Mathf.Pow(phase.illuminance, Look.moonGlowPhase) * sunDown * moonUp;
            // Glow and rim colours subtract the untonemapped black so only the added light counts.
            // The glow is widened as the disc grows relative to its core.
            Color glowColour = (Hdr(Color.white * glowAmount, exposure) - Hdr(Color.black, exposure))
                * (1f + Mathf.Pow(2f * discScale * Mathf.Deg2Rad / core, 2f)) * moonTint;
            Shader.SetGlobalVector(MoonGlowColorId, new Vector4(glowColour.r, glowColour.g, glowColour.b, phase.groundGain));
            Shader.SetGlobalVector(MoonGlowId, new Vector4(core, phase.terminator, Look.moonEarthshine * phase.earthLight * sunDown, Look.moonContrast));
            Color rim = (Hdr(Color.white * (Look.moonRim * phase.illuminated * sunDown * moonUp), exposure) - Hdr(Color.black, exposure)) * moonTint;
            Shader.SetGlobalVector(MoonRimId, new Vector4(rim.r, rim.g, rim.b, Mathf.Max(Look.moonRimWidth, 0f) * discScale * Mathf.Deg2Rad / moonRadius));
            // Night glow and the Milky Way are converted through the tone curve at this exposure.
            // The Milky Way brightens as the moon sinks, from milkyWayLowMoon at 10 degrees to
            // milkyWay at 45, and shows only when stars are visible.
            Color nightGlow = Hdr(new Color(0.3f, 0.45f, 1f) * Look.nightGlow, exposure) * state.night;
            Shader.SetGlobalVector(NightSkyGlowId, new Vector4(nightGlow.r, nightGlow.g, nightGlow.b, 0.3f));
            float milkyWay = Mathf.Lerp(Look.milkyWayLowMoon, Look.milkyWay, Smooth(10f, 45f, moonElevation));
            Color milkyWayColour = state.stars > 0f
                ? Hdr(new Color(0.86f, 0.9f, 1f) * milkyWay, exposure) * state.stars
                : Color.clear;
            Shader.SetGlobalVector(MilkyWayColorId, new Vector4(milkyWayColour.r, milkyWayColour.g, milkyWayColour.b, 0f));
        }

        /// <summary>
        /// Tuning values read throughout the sky, mostly degrees or linear factors. They are static
        /// and shared by every instance, and changed at launch by Parse.
        /// </summary>
        public static class Look
        {
            /// <summary>
            /// Parses comma-separated name=value pairs onto public static fields by name, using
            /// invariant-culture floats, for example "meterNoon=3,sunDisc=1". Unknown names or bad
            /// values are logged and skipped. Setting aerosol switches daily air off so the given
            /// value is kept.
            /// </summary>
            public static void Parse(string text)
            {
                if (string.IsNullOrEmpty(text)) return;
                foreach (var part in text.Split(','))
                {
                    var pair = part.Split('=');
                    var field = pair.Length == 2 ? typeof(Look).GetField(pair[0].Trim()) : null;
                    if (field != null && float.TryParse(pair[1],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        field.SetValue(null, value);
                        if (field.Name == "aerosol") dailyAir = 0f;
                    }
                    else Debug.LogWarning("Lighting: unknown setting '" + part + "'.");
                }
            }

            public const float FarFogStart = 12000f, FarFogEnd = 30000f;
            public const float MoonDiscLookedRight = 1.6f;
            public const float SunDiscTrue = 0.53f, SunDiscWide = 1.6f;

            public static float keyGolden = 0.72f;
            public static float keyNight = 0.38f;
            public static float meterNoon = 3.18f;
            public static float meterPeak = 0.9f;
            public static float lowLightShade = 0.25f;
            public static float twilightShift = 0.45f;
            public static float morningRed = 1f, morningGreen = 0.84f, morningBlue = 0.62f;
            public static float morningHaze = 0.5f;
            public static float morningGrade = 1f;
            public static float morningFull = 9f, morningEnd = 11f;
            public static float morningShadow = 0.75f;
            public static float maxExposure = 7f;
            public static float ambientScale = 1.5f;
            public static float dayGain = 6f;
            public static float dayToe = 0.3f;
            public static float dayStart = 0.12f;
            public static float hueShoulder = 0f;
            public static float flowerHue = 1f;
            public static float shoulderClip = 1.5f;
            public static float lowSunShoulder = 1f;
            public static float lowSunFull = 6f;
            public static float lowSunNone = 18f;
            public static float lowSunPale = 24f;
            public static float lowSunPaleStops = 1.5f;
            public static float keyGlow = 0.55f;
            public static float glowCurve = 1f;
            public static float glowFrom = -2f, glowFull = 2.5f;
            public static float keyGlowAway = 0f, glowCurveAway = 1f;
            public static float lowSunGlare = 12f;
            public static float lowSunGlareEdge = 0.5f;
            public static float lowSunGlareFalloff = 2f;
            public static float lowSunGlarePower = 2.5f;
            public static float sunLimb = 0.6f;
            public static float crownLeak = 0.08f;
            public static float crownWrap = 0.2f;
            public static float groundBounce = 1f, bounceLeaf = 1f, bounceHeight = 1.5f;
            public static float shadeSide = 1f;
            public static float barkLeak = 0f;
            public static float barkCavity = 0.6f;
            public static float barkRelief = 1f;
            public static float barkReliefReach = 1f;
            public static float barkGrain = 1f;
            public static float barkGrainScale = 6f;
            public static float skyChroma = 1.6f;
            public static float skyHorizon = 0.35f;
            public static float skyHorizonDegrees = 4.25f;
            public static float skyHorizonCeiling = 0.72f;
            public static float skyLevel = 1f;
            public static float skyGrade = 1f;
            public static float skyKey = 6f;
            public static float cloudAmbient = 2.5f;
            public static float skySunInner = 10f, skySunOuter = 35f;
            public static float skyLowDegrees = 14f;
            public static float farFog = 1f;
            public static float skyFog = 0f, cloudFog = 0f;
            public static float seaRough = 1f;
            public static float seaGrade = 1f;
            public static float seaDebug = 0f;
            public static float mirrorSky = 1f;
            public static float airOnce = 0f;
            public static float aerosol = 0.012f;
            public static float aerosolLobe = 0.8f;
            public static float aerosolAlbedo = 0.9f;
            public static float skyProbe = 64f;
            public static float dailyAir = 1f;
            public static float skyAir = 0.021f;
            public static float hazeKeyFrom = 0.012f;
            public static float hazeKeyShare = 1f;
            public static float moonIntensity = 0.3f;
            public static float moonAmbient = 3f;
            public static float moonRed = 0.74f;
            public static float moonGreen = 0.8f;
            public static float moonBlue = 1f;
            public static float moonShadow = 0.8f;
            public static float sunDisc = 0f;
            public static float sunGlow = 3f;
            public static float moonDisc = 3.2f;
            public static float moonBrightness = 0.92f;
            public static float moonDayBrightness = 0.25f;
            public static float moonContrast = 0.6f;
            public static float moonRelief = 1.2f;
            public static float moonEarthshine = 0.012f;
            public static float moonGlow = 0.015f;
            public static float moonGlowCore = 1f;
            public static float moonGlowPhase = 3f;
            public static float moonRim = 0.025f;
            public static float moonRimWidth = 0.2f;
            public static float nightGlow = 0.03f;
            public static float stars = 1f;
            public static float starLight = 14f;
            public static float starContrast = 0.6f;
            public static float starLimit = 5.9f;
            public static float starMoonGlare = 4f;
            public static float starSize = 0.6f;
            public static float starHalo = 1.8f;
            public static float starHaloShare = 0.15f;
            public static float starColor = 0.55f;
            public static float starTwinkle = 0.25f;
            public static float starExtinction = 0.25f;
            public static float milkyWay = 0.03f;
            public static float milkyWayLowMoon = 0.1f;
            public static float cloudMoonLight = 0.4f;
            public static float cloudNightAmbient = 0.5f;
            public static float cloudDuskHalving = 0.8f;
            public static float cloudDuskSun = 1f;
            public static float rainDeckLight = 0.39f;
        }

        /// <summary>
        /// Moon brightness terms derived from sun-moon elongation, used for star dimming, glow, rim
        /// and earthshine.
        /// </summary>
        public readonly struct MoonPhaseLook
        {
            public readonly float illuminated;
            public readonly float terminator;
            public readonly float illuminance;
            public readonly float groundGain;
            public readonly float earthLight;

            public MoonPhaseLook(float elongationDegrees)
            {
                // Brightness relative to full moon from the phase angle, in magnitude form. Angle
                // 0 gives 1 and 90 gives about 0.091.
                float Light(float phaseAngle) =>
                    Mathf.Pow(10f, -0.4f * (0.026f * phaseAngle + 4e-09f * phaseAngle * phaseAngle * phaseAngle * phaseAngle));

                // Phase angle is 0 at full (elongation 180) and 180 at new. Illuminated fraction
                // is (1 + cos)/2, so it is 1 at full and 0 at new.
                float phaseAngle = Mathf.Clamp(180f - elongationDegrees, 0f, 180f);
                float cosPhase = Mathf.Cos(phaseAngle * Mathf.Deg2Rad);
                illuminated = (1f + cosPhase) * 0.5f;
                terminator = -cosPhase;
                illuminance = Light(phaseAngle);
                float sinElongation = Mathf.Sin(elongationDegrees * Mathf.Deg2Rad);
                // Ground gain is 1 near new moon and smaller for a large elongation. For example,
                // elongation 90 gives about 0.74.
                groundGain = 1f / Mathf.Sqrt(Mathf.Max(1f, 2f * sinElongation / (sinElongation + 0.1f)));
                // Earthlight is 1 at new moon and 0 at full.
                earthLight = (1f - cosPhase) * (1f - cosPhase) * 0.25f;
            }
        }

        /// <summary>
        /// Everything the lighting needs for one hour, computed once from the static date state.
        /// Sun elevation drives smooth 0-to-1 weights for day, twilight, night, morning, lamps and
        /// stars, plus the exposure key.
        /// </summary>
        public readonly struct SkyState
        {
            public readonly float hour;
            public readonly Vector3 toSun;
            public readonly Vector3 toMoon;
            public readonly float sunElevation;
            public readonly float moonElevation;
            public readonly float sunLight;
            public readonly float moonLight;
            public readonly float nightSky;
            public readonly float daylight;
            public readonly float twilight;
            public readonly float night;
            public readonly float morning;
            public readonly float lampsOn;
            public readonly float key;
            public readonly float stars;

            /// <summary>
            /// The moon takes over as main light as soon as the sun's centre is below the horizon.
            /// </summary>
            public bool MoonIsMain => sunElevation < 0f;

            public SkyState(float hour, Vector3? moon = null)
            {
                this.hour = hour;
                toSun = SunDirection(hour);
                // Without a real moon direction the moon is put opposite the sun.
                toMoon = moon ?? -toSun;
                float elevation = sunElevation = Mathf.Asin(Mathf.Clamp(toSun.y, -1f, 1f)) * Mathf.Rad2Deg;
                moonElevation = Mathf.Asin(Mathf.Clamp(toMoon.y, -1f, 1f)) * Mathf.Rad2Deg;
                // Sun light ramps from 0 to SunIntensity over the first 2 degrees of elevation.
                // Night sky light ramps the same way as the sun sinks.
                sunLight = SunIntensity * Smooth(0f, 2f, elevation);
                nightSky = Look.moonIntensity * Smooth(0f, 2f, -elevation);
                // Moonlight needs both the sun below and the moon above the horizon, and it
                // follows whichever is nearer the horizon.
                moonLight = Look.moonIntensity * Smooth(0f, 2f, Mathf.Min(-elevation, moonElevation));
                daylight = Smooth(-2f, 10f, elevation);
                // Twilight rises between -9 and -3 degrees and falls away between 0 and 4, so it
                // is full from -3 to 0.
                twilight = Smooth(-9f, -3f, elevation) * (1f - Smooth(0f, 4f, elevation));
                night = 1f - Smooth(-7f, 0f, elevation);
                float clock = Mathf.Repeat(hour, 24f);
                // Morning only exists before clock noon. It needs the sun up to 4 degrees and
                // fades between morningFull and morningEnd clock hours.
                morning = clock < 12f
                    ? Smooth(0f, 4f, elevation) * (1f - Smooth(Look.morningFull, Look.morningEnd, clock))
                    : 0f;
                lampsOn = 1f - Smooth(1f, 7f, elevation);
                // The key runs from keyNight at -9 degrees to keyGolden at the horizon, then up to
                // 1 at 15 degrees.
                key = elevation >= 0f
                    ? Mathf.Lerp(Look.keyGolden, 1f, Smooth(0f, 15f, elevation))
                    : Mathf.Lerp(Look.keyNight, Look.keyGolden, Smooth(-9f, 0f, elevation));
                // Stars are fully visible below -12 degrees and gone above -6.
                stars = 1f - Smooth(-12f, -6f, elevation);
            }
        }
    }
}
