/*
 * The render-pipeline feature that runs the plant cull in a pass of its own: while it is present,
 * VegetationRenderer parks each camera's recorded cull (TakePendingCull) for it instead of
 * executing the cull before the camera renders.
 */
namespace Torlavex.Vegetation
{
    public static class VegetationCullFeature
    {
        /// <summary>True while the active renderer holds the feature.</summary>
        public static bool Present { get; internal set; }
    }
}
