/*
 * What the scene, the chickens and the dog's voice ask of whatever plans a dog's chases: the chases
 * that overlap a span of time. DogSchedule plans the shared dog's; AdoptedDogChases an adopted one's.
 */
namespace Torlavex.Live
{
    /// <summary>A source of planned dog chases.</summary>
    public interface IDogChases
    {
        /// <summary>The chases that overlap [from, to], in seconds of the animal clock.</summary>
        DogSchedule.ChaseRange Chases(double from, double to);
    }
}
