// The start of Torlavex on the engine stand-in (stubs/UnityEngine): it does what a Unity player does
// with the game's scene. It creates what the scene holds -- a camera tagged MainCamera with its audio listener, and one
// GameObject with SiteBootstrap whose serialized fields are set as the scene sets them, its
// materials blank -- then runs frames until the game quits and exits with the game's exit code.
// The launch arguments are this program's command line, which the game reads itself
// (Environment.GetCommandLineArgs). Everything the game does is the game's own code.
using Torlavex;
using UnityEngine;

EngineLoop.Boot(PlayerScene.Load, typeof(SiteBootstrap).Assembly);

return EngineLoop.Run();

// The game's scene, as the player loads it (the tests that run the game in their own process load it too).
public static class PlayerScene
{
    public static void Load()
    {
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<AudioListener>();

        // Created inactive so that Awake runs only once the fields below hold the scene's values.
        var host = new GameObject("Site");
        host.SetActive(false);
        var bootstrap = host.AddComponent<SiteBootstrap>();
        bootstrap.siteId = "pacific-flight";
        bootstrap.buildOnStart = true;
        bootstrap.connectOnStart = true;
        bootstrap.groundMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        bootstrap.landMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        bootstrap.oceanMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        bootstrap.structureMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        bootstrap.skyboxMaterial = new Material(Shader.Find("Skybox/Procedural"));
        bootstrap.ghostMaterial = new Material(Shader.Find("Torlavex/GhostTree"));
        bootstrap.surroundingsMaterial = new Material(Shader.Find("Torlavex/Surroundings"));
        host.SetActive(true);
    }
}
