/*
 * The kinds of the dog's voice. The values match BridgeVoice.Ids, which names each kind's clips:
 * bridge-bark, bridge-series, bridge-woof, bridge-yip, bridge-whine, bridge-pant.
 */
namespace Torlavex.Live
{
    /// <summary>A kind of dog sound, in the order of BridgeVoice.Ids.</summary>
    public enum DogCall
    {
        Bark,
        Series,
        Woof,
        Yip,
        Whine,
        Pant,
        /// <summary>An alarm is a run of barks: it sounds the series clips.</summary>
        Alarm = Series,
    }
}
