/*
 * Decides whether sound starts on from a launch flag, a quiet-launch check and a remembered "off"
 * in PlayerPrefs, and stores the switch there except in quiet launches.
 */
using Torlavex.Play;
using UnityEngine;

namespace Torlavex.UI
{
    /// The one sound switch the app reads and draws. A player that never touched the switch reads "on";
    /// a switch turned off is remembered, and `-soundSwitchesOn` starts with sound on regardless.
    public static class SoundSetting
    {
        public const string Key = "sound-off";
        public const string SwitchesOnFlag = "-soundSwitchesOn";

        /// Whether sound starts on: the flag turns it on; otherwise a quiet launch (unless it tests audio)
        /// or a remembered "off" starts it off.
        public static bool StartsOn => SwitchesOnAtStart || StartsOnFor(Quiet && !LaunchArguments.Has("-selfTestAudio"), RememberedOff);

        public static bool SwitchesOnAtStart => LaunchArguments.Has(SwitchesOnFlag);

        /// A launch nobody asked for sound with: its answer to the switch is not remembered.
        public static bool Quiet => FieldHooks.AutomationRequested() || Application.isBatchMode
            || LaunchArguments.Has("-silent") || LaunchArguments.Has("-mute");

        /// <summary>
        /// Sound starts on only when the launch is not treated as automated and the player has not
        /// turned it off; either one alone starts it off.
        /// </summary>
        public static bool StartsOnFor(bool automation, bool turnedOff) => !automation && !turnedOff;

        /// Remembers the switch, except in a quiet launch.
        public static void Remember(bool on)
        {
            if (Quiet) return;
            // Store skips the quiet-launch check, so callers using it directly always write the
            // setting.
            Store(on);
        }

        public static void Store(bool on)
        {
            // "On" deletes the key instead of storing 0, so on reads the same as never having
            // touched the switch.
            if (on) PlayerPrefs.DeleteKey(Key);
            else PlayerPrefs.SetInt(Key, 1);
            PlayerPrefs.Save();
        }

        /// Whether the sound was last turned off.
        public static bool RememberedOff => PlayerPrefs.GetInt(Key, 0) == 1;
    }
}
