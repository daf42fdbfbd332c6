/*
 * Holds the control settings (trackpad or mouse, slide speed, inverted look), each read lazily
 * from DevicePrefs into a nullable cache and written back with a save, with errors ignored. The
 * -controls launch value takes precedence over the saved scheme. ChoiceFixed tells whether
 * automatic detection may switch schemes, and Detected leaves a note that TakeNote hands out once.
 * Setters raise Changed only when the value actually changes.
 */
using UnityEngine;

namespace Torlavex.Play
{
    public static class ControlScheme
    {
        const string SchemeKey = "Torlavex.controls.trackpad";
        const string SpeedKey = "Torlavex.controls.slideSpeed";
        const string InvertKey = "Torlavex.controls.invertLook";
        const string ByHandKey = "Torlavex.controls.byHand";
        public const string LaunchFlag = "-controls";

        public static event System.Action Changed;

        static System.Nullable<bool> trackpad;
        public static bool Trackpad
        {
            get
            {
                if (trackpad != null) return trackpad.Value;
                // A valid launch value wins and is never saved; an invalid one logs its problem
                // and falls through to the saved choice.
                trackpad = FromLaunch(LaunchArguments.Value(LaunchFlag), out var problem);
                if (problem != null) Debug.LogError(problem);
                trackpad ??= Read(() => DevicePrefs.GetInt(SchemeKey, 0) != 0, false);
                return trackpad.Value;
            }
            set
            {
                // Comparing through the getter loads the cache first, so setting the current value
                // neither saves nor raises Changed.
                if (Trackpad == value) return;
                trackpad = value;
                Save(() => DevicePrefs.SetInt(SchemeKey, value ? 1 : 0));
                Debug.Log($"Controls: {(value ? "Trackpad" : "Mouse")}.");
                Changed?.Invoke();
            }
        }

        public static bool ChoiceFixed
        {
            get
            {
                // Reparses the launch value on each call, so a valid flag keeps the choice fixed
                // even after Trackpad has been set.
                if (pinnedForTest || LaunchArguments.Unattended
                    || FromLaunch(LaunchArguments.Value(LaunchFlag), out _) != null) return true;
                return byHand ??= Read(() => DevicePrefs.GetInt(ByHandKey, 0) != 0, false);
            }
        }

        public static event System.Action ChosenInSettings;

        public static void Choose(bool trackpadScheme)
        {
            if (byHand != true)
            {
                // byHand is set before Trackpad, so listeners to Changed already see ChoiceFixed
                // as true; ChosenInSettings fires even when the scheme stays the same.
                byHand = true;
                Save(() => DevicePrefs.SetInt(ByHandKey, 1));
            }
            Trackpad = trackpadScheme;
            ChosenInSettings?.Invoke();
        }
        static bool? byHand;

        public static bool Detected(bool trackpadScheme)
        {
            // Returns true only when it switches the scheme; an untaken note is overwritten.
            if (ChoiceFixed || Trackpad == trackpadScheme) return false;
            Trackpad = trackpadScheme;
            note = trackpadScheme ? NoteTrackpad : NoteMouse;
            return true;
        }

        public const string NoteTrackpad = "controls-trackpad";
        public const string NoteMouse = "controls-mouse";
        static string note;

        public static string TakeNote()
        {
            // Gives the pending note once and then clears it; null when nothing was detected.
            var said = note;
            note = null;
            return said;
        }

        public static float SlideSpeed
        {
            // A saved speed is clamped to 0.25–4 on load; when it is missing or unreadable, 1 is
            // used.
            get => speed ?? (speed = Mathf.Clamp(Read(() => DevicePrefs.GetFloat(SpeedKey, 1), 1f),
                MinSpeed, MaxSpeed)).Value;
            set
            {
                // Clamps before comparing, so setting 10 while the speed is already 4 changes
                // nothing.
                value = Mathf.Clamp(value, MinSpeed, MaxSpeed);
                if (Mathf.Approximately(SlideSpeed, value)) return;
                speed = value;
                Save(() => DevicePrefs.SetFloat(SpeedKey, value));
                Changed?.Invoke();
            }
        }
        public static readonly float[] SlideSpeeds = {0.5f, 1, 2};

        public static bool InvertLook
        {
            get => invert ?? (invert = Read(() => DevicePrefs.GetInt(InvertKey, 0) != 0, false)).Value;
            set
            {
                if (InvertLook == value) return;
                invert = value;
                Save(() => DevicePrefs.SetInt(InvertKey, value ? 1 : 0));
                Changed?.Invoke();
            }
        }
        static System.Nullable<bool> invert;

        public static string ZoomKeyName => Mac ? "⌘" : "Ctrl";
        public static string OrbitKeyName => Mac ? "Option (⌥)" : "Alt";
        static bool Mac =>
            Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer;
        static System.Nullable<float> speed;
        const float MinSpeed = 0.25f, MaxSpeed = 4;

        public static System.Nullable<bool> FromLaunch(string value, out string problem)
        {
            problem = null;
            if (value == null) return null;
            if (value == "trackpad") return true;
            if (value == "mouse") return false;
            problem = $"{LaunchFlag} {value}: the value must be mouse or trackpad."
                + " The saved choice applies.";
            return null;
        }

        /// <summary>
        /// Fills the caches without saving and pins ChoiceFixed to true.
        /// </summary>
        public static void UseForTest(bool trackpadScheme, float slideSpeed = 1, bool invertLook = false)
        {
            pinnedForTest = true;
            trackpad = trackpadScheme;
            speed = slideSpeed;
            invert = invertLook;
            Changed?.Invoke();
        }

        public static void ForgetForTest()
        {
            // Clearing the caches makes the next reads consult the launch value and DevicePrefs
            // again.
            byHand = invert = trackpad = null;
            speed = null;
            pinnedForTest = false;
            note = null;
            Changed?.Invoke();
        }
        static bool pinnedForTest;

        static T Read<T>(System.Func<T> read, T fallback)
        {
            // Any exception thrown by the read yields the fallback.
            try { return read(); } catch (System.Exception) { return fallback; }
        }

        static void Save(System.Action write)
        {
            try { write(); DevicePrefs.Save(); } catch (System.Exception) { }
        }
    }
}
