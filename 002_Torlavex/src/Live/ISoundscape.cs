/*
 * Contract a debug panel reads from the soundscape: altitude, the last played sound, land samples
 * and share, and playing or stopping clips by name. LastSound and SoundState are plain value
 * structs passed back to it.
 */
using System.Collections.Generic;

namespace Torlavex.Live
{
    /// <summary>What a debug panel asks of the soundscape.</summary>
    public interface ISoundscape
    {
        float Altitude { get; }

        LastSound Last { get; }

        int LandSamples { get; }

        float LandShare { get; }

        string Play(string clip);

        void Stop(string clip);

        /// <summary>
        /// Fills a list the caller passes in, so the caller owns and can reuse it.
        /// </summary>
        bool SoundStates(List<SoundState> into);
    }

    /// <summary>The last sound that was played.</summary>
    public struct LastSound
    {
        public string clip;
        public string from;
        public float meters;
        public float at;
        public bool dev;
    }

    public struct SoundState
    {
        public string clip;
        public string label;
        public string row;
        public string name;
        public int number;
        public bool bed;
        public bool dog;
        public bool playing;
        public bool muted;
        public float volume;
    }
}
