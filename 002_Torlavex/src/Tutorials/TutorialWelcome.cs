/*
 * Decides whether to suggest the welcome tutorial and keeps the player's choice never to see it in
 * device prefs.
 */
namespace Torlavex.Tutorials {
    public static class TutorialWelcome {
        public enum Policy { Suggest, Require }

        private const string NeverKey = "tutorials.welcome.never";

        public static Policy Mode { get { return Policy.Suggest; } }

        public static bool Never { get { return DevicePrefs.GetInt(NeverKey, 0) == 1; } }

        public static void SetNever(bool never) {
            if (never) DevicePrefs.SetInt(NeverKey, 1);
            else DevicePrefs.DeleteKey(NeverKey);
            DevicePrefs.Save();
        }

        /// <summary>
        /// True only while the gate is open, the player has not opted out and no catalog tutorial
        /// has left New; Mode always returns Suggest.
        /// </summary>
        public static bool Wanted {
            get {
                return TutorialGate.Open && Mode == Policy.Suggest && !Never
                    && !TutorialProgress.AnyStarted;
            }
        }

        public static int Forget() {
            if (!DevicePrefs.HasKey(NeverKey)) return 0;
            DevicePrefs.DeleteKey(NeverKey);
            DevicePrefs.Save();
            return 1;
        }
    }
}
