/*
 * Builds a looping world-space particle system at runtime whose particles are born on a flat box
 * above its transform and fall at a fixed slanted velocity, drawn as stretched transparent
 * streaks. Create adds it under a parent and builds it. SetRate turns a strength into an emission
 * rate and starts or stops emitting, and LateUpdate moves the emitter ahead of the main camera
 * each frame. Emission starts at zero, so nothing falls until SetRate gets a positive strength.
 */
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>Rain: short blue-white streaks falling through a box that follows the camera, with emission proportional to the rain strength.</summary>
    public sealed class RainStreaks : MonoBehaviour
    {
        ParticleSystem system;
        ParticleSystem.EmissionModule emission;
        float rate;
        public const float DropLifeSeconds = 2.6f;
        /// <summary>Emission at strength 1.</summary>
        const float FullRate = 7000f;
        /// <summary>Horizontal size of the box and the height it emits at.</summary>
        const float BoxSize = 40f, Height = 18f;

        public static RainStreaks Create(Transform parent)
        {
            var obj = new GameObject("Rain");
            obj.transform.SetParent(parent, false);
            var streaks = obj.AddComponent<RainStreaks>();
            streaks.Build();
            return streaks;
        }

        void Build()
        {
            system = gameObject.AddComponent<ParticleSystem>();
            var main = system.main;
            main.loop = true;
            main.startLifetime = DropLifeSeconds;
            // Start speed and gravity are zero, so all motion comes from velocity over lifetime.
            main.startSpeed = 0f;
            main.startSize3D = true;
            main.startSizeX = 0.012f;
            // Thin in x and z, with a random length between 0.35 and 0.7 in y.
            main.startSizeY = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            main.startSizeZ = 0.012f;
            main.startColor = new Color(0.85f, 0.9f, 1f, 0.35f);
            // At the full rate of 7000 per second and a 2.6-second life, about 18200 drops are
            // alive at once, under this cap of 20000.
            main.maxParticles = 20000;
            // World space keeps each drop falling where it was born while the box follows the
            // camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0f;
            main.playOnAwake = false;

            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(BoxSize, 0.5f, BoxSize);
            // Drops start 18 m above the emitter; at 9 m/s downward they fall about 23.4 m in
            // their 2.6-second life.
            shape.position = new Vector3(0, Height, 0);

            // A constant slanted fall, no gravity accumulation: the rendered stroke shows the same speed everywhere down the box.
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-1.6f);
            velocity.y = new ParticleSystem.MinMaxCurve(-9f);
            velocity.z = new ParticleSystem.MinMaxCurve(-1.2f);

            emission = system.emission;
            emission.rateOverTime = 0f;

            var renderer = GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            // In Stretch mode each streak is drawn along its velocity, with velocityScale adding
            // 0.06 times its speed of about 9.2 m/s.
            renderer.velocityScale = 0.06f;
            renderer.lengthScale = 1f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            // Without the shader, no material is assigned here.
            if (shader == null) Debug.LogError("Rain streaks: the URP particle shader is not in this build (GraphicsSettings, Always Included Shaders).");
            if (shader != null)
            {
                var material = new Material(shader);
                // These settings and the keyword put the URP particle shader into alpha blending
                // without depth writes, and queue 3000 draws it with transparent geometry.
                material.SetFloat("_Surface", 1f); // Transparent
                material.SetFloat("_Blend", 0f);
                material.SetOverrideTag("RenderType", "Transparent");
                material.renderQueue = 3000;
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.color = new Color(0.85f, 0.9f, 1f, 0.35f);
                renderer.material = material;
            }
        }

        public void SetRate(float strength)
        {
            // A repeat of the same strength does nothing; rate starts at 0, so a first call with 0
            // also does nothing.
            if (Mathf.Approximately(strength, rate)) return;
            rate = strength;
            emission.rateOverTime = FullRate * strength;
            if (strength > 0f && !system.isPlaying) system.Play();
            else if (strength <= 0f && system.isPlaying) system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }

        public int DropsForTest => system != null ? system.particleCount : 0;

        void LateUpdate()
        {
            var camera = Camera.main;
            if (camera == null) return;
            // Centre the box ten metres ahead of the camera on the ground plane.
            var forward = camera.transform.forward;
            forward.y = 0f;
            // Forward is flattened before normalising. If the camera looks straight down, the
            // flattened vector is zero, normalized gives zero, and the box sits under the camera.
            transform.position = camera.transform.position + forward.normalized * 10f;
        }
    }
}
