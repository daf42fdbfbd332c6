/*
 * Gives the length in milliseconds of one action: 1000 normally, or 100 when developer actions are
 * requested and the preference saved on the device is on.
 */
namespace Torlavex.Play
{
    public static class ActionSpeed
    {
        const string PreferenceKey = "Torlavex.Dev.actionSpeedX10";

        public static bool Preference
        {
            get
            {
                // Read from DevicePrefs only once, then cached; a read that throws counts as off.
                if (preference != null) return preference.Value;
                try { preference = DevicePrefs.GetInt(PreferenceKey, 0) != 0; }
                catch (System.Exception) { preference = false; }
                return preference.Value;
            }
            set
            {
                // The cache is set before saving, so the new value applies even if the write
                // fails.
                preference = value;
                try { DevicePrefs.SetInt(PreferenceKey, value ? 1 : 0); DevicePrefs.Save(); }
                catch (System.Exception) { }
            }
        }
        static bool? preference;

        public const long FastItemMs = 100L;

        public static long Speed(bool developerActions) =>
            developerActions && Preference ? FastItemMs : 1000L;
    }
}
