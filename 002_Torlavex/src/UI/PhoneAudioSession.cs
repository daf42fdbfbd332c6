/*
 * The phone's audio session as feedback reports it: how the player's sound output is set up on a
 * phone or tablet, as a small JSON object. A desktop player has no session to report.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.UI
{
    public static class PhoneAudioSession
    {
        /// <summary>The session's facts as JSON text, or null off a phone or tablet.</summary>
        public static string ReportFacts()
        {
            if (!Application.isMobilePlatform) return null;
            var config = AudioSettings.GetConfiguration();
            return new JObject
            {
                ["sampleRate"] = config.sampleRate,
                ["bufferSize"] = config.dspBufferSize,
                ["speakerMode"] = config.speakerMode.ToString(),
                ["paused"] = AudioListener.pause,
                ["volume"] = AudioListener.volume,
            }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
