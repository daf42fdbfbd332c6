/*
 * The short scripted actions a dog plays on top of her posture, each over actionLength seconds.
 */
namespace Torlavex.Live
{
    /// <summary>A one-off dog action, timed by DogState.actionTime and actionLength.</summary>
    public enum DogAction
    {
        None,
        Stretch,
        Yawn,
        Scratch,
        Shake,
        FallAsleep,
        GetUpAndSit,
    }
}
