/*
 * The keyboard as the game reads it: keys pressed this frame or held, the modifier keys (Shift,
 * Alt/Option, Command or Control), and a per-frame claim so that one press is answered by one
 * owner only. With no keyboard nothing is pressed or held.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public static class KeyInput
    {
        static readonly HashSet<Key> claimed = new HashSet<Key>();
        static int claimedFrame = -1;

        /// <summary>Whether a keyboard is there to read.</summary>
        public static bool Available => Keyboard.current != null;

        static bool Is(Key key, bool pressedThisFrame)
        {
            var keyboard = Keyboard.current;
            if (keyboard == null || key == Key.None) return false;
            var control = keyboard[key];
            return control != null && (pressedThisFrame ? control.wasPressedThisFrame : control.isPressed);
        }

        static void ForgetOldClaims()
        {
            if (claimedFrame == Time.frameCount) return;
            claimed.Clear();
            claimedFrame = Time.frameCount;
        }

        /// <summary>Whether the key went down this frame and no one has claimed it yet.</summary>
        public static bool Pressed(Key key)
        {
            ForgetOldClaims();
            return !claimed.Contains(key) && Is(key, true);
        }

        /// <summary>Whether the key is held down now.</summary>
        public static bool Down(Key key) => Is(key, false);

        /// <summary>
        /// Takes this frame's press of the key for the caller: true the first time in a frame (the
        /// key must have gone down this frame, or be held when @held), false once it is taken.
        /// </summary>
        public static bool Claim(Key key, bool held)
        {
            ForgetOldClaims();
            if (claimed.Contains(key) || !Is(key, !held)) return false;
            claimed.Add(key);
            return true;
        }

        /// <summary>Whether any of the keys went down this frame (unclaimed).</summary>
        public static bool AnyPressed(IEnumerable<Key> keys)
        {
            if (keys == null) return false;
            foreach (var key in keys) if (Pressed(key)) return true;
            return false;
        }

        /// <summary>Whether any key at all went down this frame.</summary>
        public static bool AnyPressed() => Keyboard.current?.anyKey?.wasPressedThisFrame ?? false;

        /// <summary>Whether any key at all is held.</summary>
        public static bool AnyHeld() => Keyboard.current?.anyKey?.isPressed ?? false;

        /// <summary>Either Shift held.</summary>
        public static bool Shift => Down(Key.LeftShift) || Down(Key.RightShift);

        /// <summary>Either Shift went down this frame, or was let go this frame.</summary>
        public static bool ShiftPressed => Is(Key.LeftShift, true) || Is(Key.RightShift, true);
        public static bool ShiftReleased
        {
            get
            {
                var keyboard = Keyboard.current;
                return keyboard != null && (keyboard[Key.LeftShift].wasReleasedThisFrame || keyboard[Key.RightShift].wasReleasedThisFrame);
            }
        }

        /// <summary>Either Alt (Option on a Mac) held.</summary>
        public static bool Alt => Down(Key.LeftAlt) || Down(Key.RightAlt);

        /// <summary>The command modifier: Command on a Mac, Control elsewhere (either is taken).</summary>
        public static bool Command => Down(Key.LeftCommand) || Down(Key.RightCommand) || Down(Key.LeftCtrl) || Down(Key.RightCtrl);

        /// <summary>Forgets the claims and held state carried over, when the window loses focus.</summary>
        public static void ClearRepeats()
        {
            claimed.Clear();
            claimedFrame = -1;
        }
    }
}
