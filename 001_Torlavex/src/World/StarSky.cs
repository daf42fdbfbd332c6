/*
 * Draws the cached star mesh and an optional shooting star in a URP render-graph pass queued after
 * rendering. The caller feeds Set each frame with the hour, moon direction, glare, visibility and
 * cloud flag. The beginCameraRendering hook, registered in OnEnable, filters cameras and enqueues
 * the pass. RecordRenderGraph then copies those values, together with the look settings, into
 * PassData. Execute binds them on a shared property block and draws the catalog with shader pass
 * 0, repeated as many times as requested, and the meteor strip with pass 1.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Torlavex.World
{
    public sealed class StarSky
    {
        readonly Material material;
        readonly StarPass pass;
        /// <summary>
        /// Zero or below skips drawing entirely; it also scales meteor brightness.
        /// </summary>
        float visibility;
        bool clouds;
        readonly Mesh meteorMesh;

        /// <summary>
        /// Defaults until the first Set: an identity sky, the moon straight down and full glare.
        /// </summary>
        Matrix4x4 equatorialToWorld = Matrix4x4.identity;
        Vector3 toMoon = Vector3.down;
        float moonGlare = 1f;

        /// <summary>
        /// Seeded from the tick count, so shooting stars differ between runs.
        /// </summary>
        public readonly ShootingStars Meteors = new ShootingStars(Environment.TickCount, ShootingStars.Launch);

        /// <summary>
        /// Looked up once; these names must match the properties of the StarPoints shader.
        /// </summary>
        static readonly int ToClipId = Shader.PropertyToID("_StarToClip");
        static readonly int ToWorldId = Shader.PropertyToID("_StarToWorld");
        static readonly int TargetId = Shader.PropertyToID("_StarTarget");
        static readonly int DepthSizeId = Shader.PropertyToID("_StarDepthSize");
        static readonly int CloudSizeId = Shader.PropertyToID("_StarCloudSize");
        static readonly int LookId = Shader.PropertyToID("_StarLook");
        static readonly int Look2Id = Shader.PropertyToID("_StarLook2");
        static readonly int MoonId = Shader.PropertyToID("_StarMoon");
        static readonly int Moon2Id = Shader.PropertyToID("_StarMoon2");
        static readonly int DepthId = Shader.PropertyToID("_StarDepth");
        static readonly int MeteorId = Shader.PropertyToID("_Meteor");
        static readonly int Meteor2Id = Shader.PropertyToID("_Meteor2");

        // `-starsRepeat N' draws each star's quad N times.
        static int Repeat => int.TryParse(LaunchArguments.Value("-starsRepeat"), out int repeat) ? Mathf.Clamp(repeat, 1, 1000) : 1;

        // `-stars off' hides the star field.
        public static bool Enabled { get; set; } = LaunchArguments.Value("-stars") != "off";

        /// <summary>
        /// A missing shader leaves material null, which BeforeCamera treats as off, while the pass
        /// and meteor mesh are still built. The log line reads StarField.Stars, so the catalog
        /// loads here rather than on the first frame.
        /// </summary>
        public StarSky()
        {
            Shader shader = Resources.Load<Shader>("Sky/StarPoints");
            if (shader == null)
            {
                Debug.LogError("Star field: the shader Resources/Sky/StarPoints is missing; the night sky has no stars.");
            }
            else
            {
                material = new Material(shader) { name = "Stars", hideFlags = HideFlags.DontSave };
            }
            // AfterRendering places the stars after every other pass of the camera.
            pass = new StarPass(this) { renderPassEvent = RenderPassEvent.AfterRendering };

            // The shooting star's strip: four vertices drawn with the shader's second pass.
            meteorMesh = new Mesh { name = "Shooting star", hideFlags = HideFlags.DontSave };
            // All four positions are zero, so the mesh data itself holds no placement; UV0 runs
            // 0..1 along the strip and -1..1 across it.
            meteorMesh.SetVertices(new[] { Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero });
            meteorMesh.SetUVs(0, new[] { new Vector2(0, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(0, 1) });
            meteorMesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            // Very large bounds keep the strip from being culled wherever it ends up drawn.
            meteorMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1000000f);
            Debug.Log($"Star field: {StarField.Stars.Length} catalog stars{(Enabled ? "" : " (hidden: -stars off)")}.");
        }

        public void Set(float hour, Vector3 moonDirection, float moonGlareShare, float starVisibility, bool cloudsOn)
        {
            // The hour becomes the equatorial matrix here, so recording a frame does no sky math;
            // the values hold until the next Set.
            this.equatorialToWorld = StarField.EquatorialToWorld(hour);
            this.toMoon = moonDirection.normalized;
            this.moonGlare = moonGlareShare;
            this.visibility = starVisibility;
            this.clouds = cloudsOn;
        }

        /// <summary>
        /// Each call adds one subscription, so it must pair with OnDisable; two calls in a row
        /// would enqueue the pass twice per camera.
        /// </summary>
        public void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
        }

        public void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
        }

        void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            // Only game cameras that ShotCamera accepts as viewers get stars, which leaves out
            // scene and preview cameras.
            if (material == null || !Enabled || visibility <= 0f || camera.cameraType != CameraType.Game || !ShotCamera.IsViewer(camera)) return;
            if (StarField.Stars.Length == 0) return;
            if (!camera.TryGetComponent(out UniversalAdditionalCameraData data) || data.scriptableRenderer == null) return;
            // Meteors advance once a frame, on the main camera only, so extra viewers don't speed
            // them up; other cameras draw whatever streak is current.
            if (camera == Camera.main)
            {
                Meteors.Tick(Time.unscaledTimeAsDouble, visibility, camera);
            }
            // Asks URP for the camera depth texture for this pass.
            pass.ConfigureInput(ScriptableRenderPassInput.Depth);
            data.scriptableRenderer.EnqueuePass(pass);
        }

        sealed class StarPass : ScriptableRenderPass
        {
            readonly StarSky sky;
            /// <summary>
            /// Reused every frame; Execute overwrites every value it draws with.
            /// </summary>
            readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

            /// <summary>
            /// Values captured while recording, so the static Execute reads no StarSky state when
            /// the graph runs.
            /// </summary>
            sealed class PassData
            {
                public Material material;
                public Mesh mesh;
                public MaterialPropertyBlock properties;
                public TextureHandle target, depth;
                public Matrix4x4 viewProjection, equatorialToWorld;
                public Vector4 target2, depthSize, cloudSize, look, look2, moon, moon2;

                // A shooting star this frame, or none.
                public Vector4 meteor, meteor2;
                public Mesh meteorMesh;

                public int repeat;
            }

            public StarPass(StarSky sky)
            {
                this.sky = sky;
                profilingSampler = new ProfilingSampler("Star field");
            }

            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                UniversalResourceData resources = frameData.Get<UniversalResourceData>();
                UniversalCameraData cameraData = frameData.Get<UniversalCameraData>();
                TextureHandle color = resources.activeColorTexture;
                TextureHandle depth = resources.cameraDepthTexture;
                // With no color target there is nothing to draw onto, so the pass is skipped.
                if (!color.IsValid())
                {
                    return;
                }

                Camera camera = cameraData.camera;
                using IRasterRenderGraphBuilder builder = renderGraph.AddRasterRenderPass<PassData>("Star field", out PassData data, profilingSampler);

                // Looks are tuned for a view 1080 pixels tall. A 2160-pixel view gives pixelScale
                // 2, which grows star size and halo by √2 and the light term by 4.
                float pixelScale = Mathf.Max(camera.pixelHeight, 1) / 1080f;

                float size = SiteLighting.Look.starSize * Mathf.Sqrt(pixelScale);
                float halo = SiteLighting.Look.starHalo * Mathf.Sqrt(pixelScale);

                // Unscaled, so a change of game time scale neither speeds up nor freezes the
                // phases below.
                double twilight = Time.unscaledTimeAsDouble;

                data.material = sky.material;
                data.mesh = StarField.StarMesh(SiteLighting.Look.starColor);
                data.properties = properties;
                data.target = color;
                data.depth = depth;

                // The view's rotation only: the stars sit at infinity.
                Matrix4x4 view = camera.worldToCameraMatrix;
                // Zeroing the translation column removes the camera's position, so stars don't
                // shift as the camera moves.
                view.SetColumn(3, new Vector4(0, 0, 0, 1));
                Matrix4x4 rasterize = GL.GetGPUProjectionMatrix(camera.projectionMatrix, false) * view;
                // One matrix takes equatorial vectors straight to clip space.
                data.viewProjection = rasterize * sky.equatorialToWorld;
                data.equatorialToWorld = sky.equatorialToWorld;
                data.target2 = new Vector4(camera.pixelWidth, camera.pixelHeight, 1, 0);

                RenderTextureDescriptor descriptor = cameraData.cameraTargetDescriptor;
                data.depthSize = new Vector4(
                    descriptor.width,
                    descriptor.height,
                    0f,
                    depth.IsValid() ? 1f : 0f);
                // Half the target size, at least one texel each way, with z flagging clouds on.
                data.cloudSize = new Vector4(Mathf.Max(1, descriptor.width / 2), Mathf.Max(1, descriptor.height / 2), sky.clouds ? 1f : 0f, 0f);

                data.look = new Vector4(
                    SiteLighting.Look.stars * SiteLighting.Look.starLight * pixelScale * pixelScale,
                    SiteLighting.Look.starContrast,
                    SiteLighting.Look.starLimit,
                    size);

                data.look2 = new Vector4(
                    halo,
                    SiteLighting.Look.starHaloShare,
                    SiteLighting.Look.starTwinkle,
                    SiteLighting.Look.starExtinction);

                // w is the half-angle of the moon disc in radians, from a diameter in degrees.
                data.moon = new Vector4(
                    sky.toMoon.x, sky.toMoon.y, sky.toMoon.z,
                    SiteLighting.Look.moonDisc * 0.5f * Mathf.Deg2Rad);

                // z and w are phases advancing 2.1 and 3.7 radians a second, wrapped into 0..2π in
                // double before the cast, so float precision holds over long sessions.
                data.moon2 = new Vector4(
                    SiteLighting.Look.starMoonGlare * sky.moonGlare * Mathf.Deg2Rad,
                    sky.visibility,
                    (float)(twilight * 2.1 % (2 * Math.PI)),
                    (float)(twilight * 3.7 % (2 * Math.PI)));

                data.repeat = Repeat;
                data.meteorMesh = sky.meteorMesh;
                data.meteor = data.meteor2 = Vector4.zero;
                // The endpoints go through the inverse of the equatorial-to-world rotation, its
                // transpose, so the meteor is sent in the same frame as the catalog directions.
                // Its w is the speed times visibility, and a zero there makes Execute skip it.
                if (sky.Meteors.Streak(Time.unscaledTimeAsDouble, out Vector3 begin, out Vector3 end, out float speed))
                {
                    Matrix4x4 inverse = sky.equatorialToWorld.inverse;
                    Vector3 worldBegin = inverse.MultiplyVector(begin), worldEnd = inverse.MultiplyVector(end);
                    data.meteor = new Vector4(worldBegin.x, worldBegin.y, worldBegin.z, speed * sky.visibility);
                    data.meteor2 = new Vector4(worldEnd.x, worldEnd.y, worldEnd.z, 1.6f * Mathf.Sqrt(pixelScale));
                }

                // ReadWrite so the stars draw onto the image already rendered.
                builder.SetRenderAttachment(color, 0, AccessFlags.ReadWrite);
                if (depth.IsValid()) builder.UseTexture(depth);

                // Lets the material read globally bound textures that this pass does not declare.
                builder.UseAllGlobalTextures(true);

                // Nothing in the graph reads this pass's output, so culling must be off for it to
                // run.
                builder.AllowPassCulling(false);
                builder.SetRenderFunc(static (PassData d, RasterGraphContext context) => Execute(d, context));
            }

            static void Execute(PassData d, RasterGraphContext context)
            {
                // UV origin varies by platform: _StarTarget z carries -1 for bottom-left, and
                // _StarDepthSize z carries 1 when depth is bottom-left.
                bool targetFlip = context.GetTextureUVOrigin(d.target) == TextureUVOrigin.BottomLeft;
                bool depthFlip = d.depth.IsValid() && context.GetTextureUVOrigin(d.depth) == TextureUVOrigin.BottomLeft;

                d.properties.SetMatrix(ToClipId, d.viewProjection);
                d.properties.SetMatrix(ToWorldId, d.equatorialToWorld);
                d.properties.SetVector(TargetId, new Vector4(d.target2.x, d.target2.y, targetFlip ? -1 : 1, 0));
                d.properties.SetVector(DepthSizeId, new Vector4(d.depthSize.x, d.depthSize.y, depthFlip ? 1 : 0, d.depthSize.w));
                if (d.depth.IsValid()) d.properties.SetTexture(DepthId, d.depth);
                d.properties.SetVector(CloudSizeId, d.cloudSize);
                d.properties.SetVector(LookId, d.look);
                d.properties.SetVector(Look2Id, d.look2);
                d.properties.SetVector(MoonId, d.moon);
                d.properties.SetVector(Moon2Id, d.moon2);
                // The -starsRepeat count draws the whole catalog that many times in the same
                // place.
                for (int pass = 0; pass < d.repeat; pass++)
                {
                    context.cmd.DrawMesh(d.mesh, Matrix4x4.identity, d.material, 0, 0, d.properties);
                }

                // The shooting star after every catalog star, with the shader's second pass.
                if (d.meteor.w > 0f && d.meteorMesh != null)
                {
                    d.properties.SetVector(MeteorId, d.meteor);
                    d.properties.SetVector(Meteor2Id, d.meteor2);
                    context.cmd.DrawMesh(d.meteorMesh, Matrix4x4.identity, d.material, 0, 1, d.properties);
                }
            }
        }
    }
}
