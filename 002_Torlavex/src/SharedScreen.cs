/*
 * Sets up the player's window and focus at start up from launch arguments. Configure runs before
 * the first scene loads. Only when both -ignoreFocus and -selfTest are present in a built player
 * does it turn IgnoreFocus on and let the Input System keep reading devices in the background, so
 * Focused stays true. PlaceWindow runs after the first scene loads. It parses -windowPlace with
 * ParsePlace and moves the window to the corner that PlaceCorner computes from the work area and
 * from the window size with TitleBar added.
 */
using System;
using UnityEngine;

namespace Torlavex
{
    /// Control of how the player's window sits on the screen. None of this runs from inside a
    /// frame, only at start up.
    public static class SharedScreen
    {
        /// The macOS title bar, in points. The window is placed as if it were Screen.height plus
        /// this high, so the bar stays on the work area too.
        public const int TitleBar = 28;

        /// <summary>
        /// Set once by Configure before any scene loads, and false unless both flags were given to
        /// a built player.
        /// </summary>
        public static bool IgnoreFocus { get; private set; }

        /// Whether the player should work with its input: when it has the focus, and always when
        /// the focus is ignored.
        public static bool Focused => IgnoreFocus || Application.isFocused;

        /// K/N to the place. Null when the text is not K/N.
        public static Vector2Int? ParsePlace(string text)
        {
            // A null text becomes empty, which splits into one part and is refused below.
            string[] parts = (text ?? "").Split('/');
            if (parts.Length != 2)
            {
                return null;
            }
            // NumberStyles.None accepts digits only, so a sign, spaces or a decimal point make the
            // text fail, as in "+1/2" or " 1/2".
            if (!int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int k))
            {
                return null;
            }
            if (!int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n))
            {
                return null;
            }
            // K must lie in 1..N and N may be at most 99: "0/3", "5/4" and "1/100" give null,
            // while "2/4" gives (2, 4).
            if (k < 1 || k > n || n > 99)
            {
                return null;
            }
            return new Vector2Int(k, n);
        }

        /// Where the window's top-left corner goes, kept entirely on the work area. n equal to
        /// one puts the window at the work area's corner.
        public static Vector2Int PlaceCorner(int k, int n, RectInt area, Vector2Int window)
        {
            // This is the room the corner can move in. A window larger than the area gets zero on
            // that axis, so it stays at the area's corner there.
            int xs = Mathf.Max(0, area.width - window.x);
            int ys = Mathf.Max(0, area.height - window.y);
            // t runs from 0 for K = 1 to 1 for K = N and is the same fraction on both axes, so the
            // places lie on the diagonal. Example: area (0, 25, 1440, 875), window 800×628, K = 2,
            // N = 4 gives xs = 640, ys = 247, t = 1/3 and corner (213, 107).
            float t = n > 1 ? (k - 1) / (float)(n - 1) : 0f;
            return new Vector2Int(area.x + Mathf.RoundToInt(xs * t), area.y + Mathf.RoundToInt(ys * t));
        }

        /// Runs before the first scene loads, so before any Awake.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Configure()
        {
            // The Editor is left alone; only a built player in play honours the flag.
            if (!Application.isPlaying || Application.isEditor)
            {
                return;
            }
            if (!LaunchArguments.Has("-ignoreFocus"))
            {
                return;
            }
            // -ignoreFocus given alone is refused with a warning, and IgnoreFocus stays false.
            if (!LaunchArguments.Has("-selfTest"))
            {
                Debug.LogWarning("Shared screen: -ignoreFocus works only with -selfTest; the player keeps the usual focus rules.");
                return;
            }
            IgnoreFocus = true;
            // The Input System then keeps delivering device input while the window is in the
            // background, which matches Focused.
            UnityEngine.InputSystem.InputSystem.settings.backgroundBehavior
                = UnityEngine.InputSystem.InputSettings.BackgroundBehavior.IgnoreFocus;
            Debug.Log($"Shared screen: -ignoreFocus: the player acts as if it had the focus (focused now {Application.isFocused}; " +
                      $"input background behavior {UnityEngine.InputSystem.InputSystem.settings.backgroundBehavior}, runInBackground {Application.runInBackground}).");
        }

        /// -windowPlace K/N puts the window at place K of N, spread from the work area's top-left
        /// corner to its bottom-right one. The title bar is counted in the window's height.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void PlaceWindow()
        {
            // Batch mode is skipped too, along with the Editor.
            if (!Application.isPlaying || Application.isEditor || Application.isBatchMode)
            {
                return;
            }
            string given = LaunchArguments.Value("-windowPlace");
            if (given == null)
            {
                return;
            }
            Vector2Int? parsed = ParsePlace(given);
            if (parsed == null)
            {
                Debug.LogError($"Shared screen: -windowPlace takes K/N, place K of N (for example 2/4), not '{given}'. The window stays where macOS put it.");
                return;
            }
            var place = parsed.Value;
            // Only a windowed player is moved; the full-screen modes log a warning and keep their
            // place.
            if (Screen.fullScreenMode != FullScreenMode.Windowed)
            {
                Debug.LogWarning($"Shared screen: -windowPlace {given} needs a window, and the player is {Screen.fullScreenMode}; not moved.");
                return;
            }
            var display = Screen.mainWindowDisplayInfo;
            // A work area of zero width is taken as absent, and the whole display is used instead.
            RectInt area = display.workArea.width > 0 ? display.workArea : new RectInt(0, 0, display.width, display.height);
            // The height includes TitleBar so that the bar also fits inside the work area.
            Vector2Int corner = PlaceCorner(place.x, place.y, area, new Vector2Int(Screen.width, Screen.height + TitleBar));
            // The move finishes asynchronously. The completion handler logs the position actually
            // reached next to the one asked for.
            Screen.MoveMainWindowTo(ref display, corner).completed += _ =>
                Debug.Log($"Shared screen: place {place.x} of {place.y}: window at {Screen.mainWindowPosition.x}," +
                          $"{Screen.mainWindowPosition.y} (asked {corner.x},{corner.y}), {Screen.width}×{Screen.height} on a {display.width}×{display.height} " +
                          $"display, work area {area.x},{area.y} {area.width}×{area.height}.");
        }
    }
}
