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
                EngineLoop.Step();
                Assert.Equal(camera.transform.position, rainbow.transform.position);
                camera.transform.position = new Vector3(-3, 40, 7);
                EngineLoop.Step();
                Assert.Equal(camera.transform.position, rainbow.transform.position);
                rainbow.Set(Vector3.back, 0f);
                Assert.False(rainbow.GetComponent<MeshRenderer>().enabled);
            }
            finally { EngineLoop.Reset(); }
        }
    }
}
