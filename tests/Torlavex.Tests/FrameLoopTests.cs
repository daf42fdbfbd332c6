using Torlavex.World;
using UnityEngine;
using Xunit;

namespace Torlavex.Tests
{
    // The frame loop of the engine stand-in running the game's own behaviours, as a scene does.
    [Collection(Game.InProcess)]
    public class FrameLoopTests
    {
        [Fact]
        public void A_rainbow_follows_the_main_camera_each_frame()
        {
            GameObject camera = null;
            EngineLoop.Boot(() =>
            {
                camera = new GameObject("Main Camera") { tag = "MainCamera" };
                camera.AddComponent<Camera>();
            }, typeof(Rainbow).Assembly);
            try
            {
                var rainbow = Rainbow.Create(null);
                rainbow.Set(Vector3.back, 0.5f);
                Assert.True(rainbow.GetComponent<MeshRenderer>().enabled);
                camera.transform.position = new Vector3(10, 2, -5);
                // The rainbow is checked only after a Step, so it takes the camera's new position
                // within a frame.
                EngineLoop.Step();
                Assert.Equal(camera.transform.position, rainbow.transform.position);
                camera.transform.position = new Vector3(-3, 40, 7);
                EngineLoop.Step();
                Assert.Equal(camera.transform.position, rainbow.transform.position);
                // A strength of zero hides the renderer that 0.5 showed.
                rainbow.Set(Vector3.back, 0f);
                Assert.False(rainbow.GetComponent<MeshRenderer>().enabled);
            }
            finally { EngineLoop.Reset(); }
        }

        // The render size hands the pipeline back its own scale once the thermal and visit limits
        // lift, even after their product fell below the pipeline's 10 % floor.
        [Fact]
        public void The_render_scale_recovers_when_the_thermal_and_visit_limits_lift()
        {
            // The pipeline is process-wide, so the one in place is kept to restore afterwards.
            var before = QualitySettings.renderPipeline;
            var pipeline = new UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset();
            QualitySettings.renderPipeline = pipeline;
            try
            {
                RenderSizeSetting.PipelineReset();
                RenderSizeSetting.Apply();
                // Read after a reset and Apply with no limits set, this is the pipeline's own
                // scale.
                float own = pipeline.renderScale;
                RenderSizeSetting.SetThermalScale(0.25f);
                // Together the limits give 0.25 × 0.25 = 0.0625, below the 10 % floor.
                RenderSizeSetting.SetVisitScale(0.25f);
                RenderSizeSetting.SetThermalScale(1f);
                RenderSizeSetting.SetVisitScale(1f);
                Assert.Equal(own, pipeline.renderScale, 3);
            }
            finally
            {
                // Lifting both limits here keeps later tests from starting at a reduced scale.
                RenderSizeSetting.SetThermalScale(1f);
                RenderSizeSetting.SetVisitScale(1f);
                RenderSizeSetting.PipelineReset();
                QualitySettings.renderPipeline = before;
            }
        }
    }
}
