/*
 * Runs once before the first scene loads and turns launch arguments into global floats for the
 * vegetation shaders. Each on/off switch becomes 1 when its argument is exactly "off" and 0
 * otherwise. The near fade sets one of two floats, and fork bark encodes off, show and grid as 1,
 * 2 and 3, with 0 when the argument is absent.
 */
using Torlavex.Play;
using UnityEngine;

namespace Torlavex.Vegetation
{
    // Bark and near-fade switches, one launch argument each, passed to the vegetation shaders as
    // globals: -vegTrunkNear off, -vegNearFade orbit|plane, -vegBarkDetail off, -vegGenLeafNear off,
    // -vegBarkParallax off and -vegForkBark off|show|grid.
    public static class BarkDiagnostics
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Apply()
        {
            Shader.SetGlobalFloat("_VegTrunkNearOff",
                LaunchArguments.Value("-vegTrunkNear") == "off" ? 1f : 0f);
            string nearFade = LaunchArguments.Value("-vegNearFade");
            // Matching is exact and case-sensitive; an unknown value is logged and then leaves
            // both near-fade floats at 0, just as with no argument.
            if (!string.IsNullOrEmpty(nearFade) && nearFade != "orbit" && nearFade != "plane")
                Debug.LogError("-vegNearFade " + nearFade + ": give orbit or plane.");
            Shader.SetGlobalFloat("_VegNearOrbit", nearFade == "orbit" ? 1f : 0f);
            Shader.SetGlobalFloat("_VegNearPlaneFade", nearFade == "plane" ? 1f : 0f);
            Shader.SetGlobalFloat("_VegBarkDetailOff",
                LaunchArguments.Value("-vegBarkDetail") == "off" ? 1f : 0f);
            Shader.SetGlobalFloat("_VegGenLeafNearOff",
                LaunchArguments.Value("-vegGenLeafNear") == "off" ? 1f : 0f);
            Shader.SetGlobalFloat("_VegBarkParallaxOff", LaunchArguments.Value("-vegBarkParallax") == "off" ? 1f : 0f);
            string fork = LaunchArguments.Value("-vegForkBark");
            if (!string.IsNullOrEmpty(fork) && fork != "off" && fork != "show" && fork != "grid")
                Debug.LogError("-vegForkBark " + fork + ": give off, show or grid.");
            // An unknown fork value is logged above and falls through to 0 here, the same as no
            // argument.
            Shader.SetGlobalFloat("_VegForkBark", fork == "off" ? 1f : fork == "show" ? 2f : fork == "grid" ? 3f : 0f);
        }
    }
}
