/*
 * Decides whether music starts on, and keeps the player's choice in PlayerPrefs as 1 or 0 under
 * its own key.
 */
using UnityEngine;

namespace Torlavex.UI
{
    // Music, kept apart from sound, so a player can turn the music off
    // while the sounds stay on.
    public static class MusicSetting
    {
        public const string Key = "music";

        public static bool StartsOn(bool appDefault)
        {
            // When SoundSetting.Quiet holds without -selfTestAudio, music starts off; otherwise a
            // stored choice wins over appDefault.
            if (!SoundSetting.SwitchesOnAtStart)
                return StartsOnFor(SoundSetting.Quiet && !LaunchArguments.Has("-selfTestAudio"), Stored, appDefault);
            return appDefault;
        }

        public static bool StartsOnFor(bool automation, bool? stored, bool appDefault)
        {
            return automation ? false : stored ?? appDefault;
        }

        /// <summary>
        /// Null when nothing was ever stored, so StartsOnFor falls back to appDefault.
        /// </summary>
        public static bool? Stored =>
            PlayerPrefs.HasKey(Key) ? PlayerPrefs.GetInt(Key, 0) == 1 : (bool?)null;

        public static void Remember(bool on)
        {
            // Nothing is kept while SoundSetting.Quiet holds; Store writes regardless.
            if (SoundSetting.Quiet) return;
            Store(on);
        }

        public static void Store(bool on) { PlayerPrefs.SetInt(Key, on ? 1 : 0); PlayerPrefs.Save(); }
    }
}
