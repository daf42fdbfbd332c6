/*
 * The postures a dog's visual blends toward; Stand is the rest of the body with no posture
 * weight on it.
 */
namespace Torlavex.Live
{
    /// <summary>A dog's posture: the visual blends its clips toward one or two of these.</summary>
    public enum DogPose
    {
        Stand,
        Sit,
        Lie,
        LieSide,
        Bow,
    }
}
