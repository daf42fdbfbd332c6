// Stands in for the third-party VolumetricClouds URP port (renderer feature with its pass, and the clouds
// volume component). Not the package; only what Torlavex calls. No clouds are marched or drawn.
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public class VolumetricCloudsURP : ScriptableRendererFeature
{
    public float ResolutionScale { get; set; } = 0.5f;

    public class VolumetricCloudsPass : ScriptableRenderPass
    {
        public static bool DriftHeld;
        public static Camera ShotCamera;
        public static float ShotStepScale = 1f;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class VolumetricClouds : VolumeComponent
    {
        public enum CloudPresets { Sparse, Cloudy, Overcast, Stormy, Custom }

        VolumeParameter<CloudPresets> m_CloudPreset = new VolumeParameter<CloudPresets>(CloudPresets.Cloudy);

        public BoolParameter state = new BoolParameter(false);
        public ClampedFloatParameter densityMultiplier = new ClampedFloatParameter(0.4f, 0f, 1f);
        public ClampedFloatParameter shapeFactor = new ClampedFloatParameter(0.9f, 0f, 1f);
        public MinFloatParameter shapeScale = new MinFloatParameter(5f, 0.1f);
        public ClampedFloatParameter erosionFactor = new ClampedFloatParameter(0.8f, 0f, 1f);
        public MinFloatParameter bottomAltitude = new MinFloatParameter(1200f, 0.01f);
        public MinFloatParameter altitudeRange = new MinFloatParameter(2000f, 100f);
        public MinFloatParameter globalSpeed = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter globalOrientation = new ClampedFloatParameter(0f, 0f, 360f);
        public BoolParameter microErosion = new BoolParameter(false);
        public ClampedFloatParameter microErosionFactor = new ClampedFloatParameter(0.5f, 0f, 1f);
        public AnimationCurveParameter densityCurve = new AnimationCurveParameter(null);
        public ClampedFloatParameter multiScattering = new ClampedFloatParameter(0.5f, 0f, 1f);
        public ClampedFloatParameter powderEffectIntensity = new ClampedFloatParameter(0.25f, 0f, 1f);
        public ClampedFloatParameter ambientLightProbeDimmer = new ClampedFloatParameter(1f, 0f, 1f);
        public ClampedFloatParameter sunLightDimmer = new ClampedFloatParameter(1f, 0f, 1f);
        public ClampedFloatParameter erosionOcclusion = new ClampedFloatParameter(0.1f, 0f, 1f);
        public BoolParameter shadows = new BoolParameter(false);
        public ClampedFloatParameter shadowOpacity = new ClampedFloatParameter(1f, 0f, 1f);
        public MinFloatParameter shadowDistance = new MinFloatParameter(8000f, 1000f);
        public ClampedIntParameter numPrimarySteps = new ClampedIntParameter(32, 1, 256);
        public ClampedFloatParameter temporalAccumulationFactor = new ClampedFloatParameter(0.95f, 0f, 1f);
    }
}
