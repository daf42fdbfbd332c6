// Stands in for the third-party PhysicallyBasedSky URP port (renderer feature, volume components and its
// static overrides). Not the package; only what Torlavex calls. Nothing is precomputed or drawn: the
// sky never updates, so updatedFrame stays as set.
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Only the package's settings are kept here, as plain fields and volume parameters with their
/// defaults, and no code in these classes reads them, so setting a skip flag, a probe count or a
/// quality mode changes nothing that this stub does.
/// </summary>
public class PhysicallyBasedSkyURP : ScriptableRendererFeature
{
    public enum PrecomputationQualityMode { Low, Medium, High }

    public static bool SkipAmbientProbe;
    public static bool SkipAtmosphericScattering;
    public static bool SkipScatteringFlag;
    public static int SkyProbeFacesPerFrame = 6;

    public PrecomputationQualityMode PrecomputationQuality { get; set; } = PrecomputationQualityMode.Medium;
}

public static class PhysicallyBasedSkyOverrides
{
    public static int updatedFrame = -1;
    public static int probeDirections;
    public static Light skyLight;
    public static Light probeLight;
    public static Light ambientLight;
    public static float ambientLightScale = 1f;
    public static Vector3 mainLightColor;
    public static float cloudSunHeight;
    public static Vector3 cloudSunAttenuation = new Vector3(1f, 1f, 1f);
    public static float sunDiskDiameterDegrees = 0.53f;
    public static float sunFlareDegrees;
    public static float sunFlareEdge = 1f;
    public static float sunFlareFalloff = 4f;
    public static float sunFlarePower;
    public static float sunLimbDarkening;
    public static bool mirrorSky;
    public static float probeSkyLight;
    public static float ambientSkyLight;
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class VisualEnvironment : VolumeComponent
    {
        public enum PlanetMode { Automatic, Manual }
        public enum SkyAmbientMode { Static, Dynamic }

        public IntParameter skyType = new IntParameter(0);
        public VolumeParameter<PlanetMode> centerMode = new VolumeParameter<PlanetMode>(PlanetMode.Automatic);
        public MinFloatParameter planetRadius = new MinFloatParameter(6378.1f, 0f);
        public Vector3Parameter planetCenter = new Vector3Parameter(new Vector3(0f, -6378.1f, 0f));
        public VolumeParameter<SkyAmbientMode> skyAmbientMode = new VolumeParameter<SkyAmbientMode>(SkyAmbientMode.Static);
    }

    public sealed class PhysicallyBasedSky : VolumeComponent
    {
        public ClampedFloatParameter aerosolDensity = new ClampedFloatParameter(0.01f, 0f, 1f);
        public ClampedFloatParameter aerosolAnisotropy = new ClampedFloatParameter(0f, -1f, 1f);
        public ColorParameter aerosolTint = new ColorParameter(new Color(0.9f, 0.9f, 0.9f));
        public ColorParameter groundTint = new ColorParameter(new Color(0.4f, 0.25f, 0.15f));
        public TextureParameter spaceEmissionTexture = new TextureParameter(null);
    }

    public sealed class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
        public MinFloatParameter meanFreePath = new MinFloatParameter(400f, 1f);
        public FloatParameter baseHeight = new FloatParameter(0f);
        public FloatParameter maximumHeight = new FloatParameter(50f);
        public MinFloatParameter maxFogDistance = new MinFloatParameter(5000f, 0f);
    }
}
