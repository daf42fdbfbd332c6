/*
 * Puts the native plugin's entry points behind one availability check that runs once and is
 * cached. Every public member returns a neutral result (false, 0 or nothing) when the plugin is
 * unavailable, so callers need no guards of their own. Availability requires both a matching
 * interface version and a matching event size, so both sides agree on the marshalled Event layout.
 * Read copies waiting events into a buffer the caller supplies.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// The caller of the native trackpad plugin: trackpad scrolls, pinches and rotations taken
    /// from the macOS event stream.
    ///     Kind: 1 scroll, 2 pinch, 3 rotate. Phase/MomentumPhase carry the event phases; Flags:
    /// bit 1 precise, bit 2 natural; DeltaX/DeltaY: the scroll increments; Amount: the pinch's
    /// magnification or the rotation, 0 otherwise; Seconds: the event's own time.
    /// </summary>
    public static class MacTrackpad
    {
        // The library's name (no extension) and the interface version both sides build to; a
        // plugin of another version is treated as if it were not there.
        const string Library = "TrackpadInput";
        const int InterfaceVersion = 2;

        /// <summary>
        /// The values Event.Kind carries.
        /// </summary>
        public const int KindScroll = 1, KindMagnify = 2, KindRotate = 3;
        /// <summary>
        /// Bits tested in Event.Flags.
        /// </summary>
        public const int FlagPrecise = 1 << 0, FlagNatural = 1 << 1;

        /// <summary>
        /// Laid out field by field in declaration order. Reordering, adding or retyping a field
        /// changes what the plugin's bytes are read as, and Available rejects the plugin when the
        /// sizes differ.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Event
        {
            public int Kind, Phase, MomentumPhase, Flags, Modifiers;
            public float DeltaX, DeltaY, Amount;
            public double Seconds;
        }

        /// <summary>
        /// A missing library or entry point raises its exception on the first call, which Available
        /// catches.
        /// </summary>
        [DllImport(Library)] static extern int TFTrackpad_Version();
        [DllImport(Library)] static extern int TFTrackpad_EventSize();
        [DllImport(Library)] static extern int TFTrackpad_Start();
        [DllImport(Library)] static extern void TFTrackpad_Stop();
        [DllImport(Library)] static extern int TFTrackpad_Running();
        /// <summary>
        /// Fills at most capacity events and returns how many it wrote.
        /// </summary>
        [DllImport(Library)] static extern int TFTrackpad_Read([Out] Event[] output, int capacity);
        [DllImport(Library)] static extern int TFTrackpad_Dropped();
        [DllImport(Library)] static extern int TFTrackpad_SendScrollForTest(int which, int amount);
        [DllImport(Library)] static extern int TFTrackpad_RecordForTest(int kind, float amount);

        /// <summary>
        /// Null until first asked. After that the answer, including false, is never checked again.
        /// </summary>
        static bool? available;

        /// <summary>True when the plugin is present and is this interface's version; the first answer
        /// is remembered, and a reason for any refusal is then kept in Problem.</summary>
        public static bool Available
        {
            get
            {
                if (available != null) return available.Value;
                // Any other platform, the macOS editor included, is refused without touching the
                // library.
                if (Application.platform != RuntimePlatform.OSXPlayer) { available = false; Problem = "The trackpad plugin runs only in the macOS game."; return false; }
                try
                {
                    // Both calls sit inside the try, so a missing library or entry point is caught
                    // here.
                    int version = TFTrackpad_Version(), size = TFTrackpad_EventSize();
                    available = version == InterfaceVersion && size == Marshal.SizeOf<Event>();
                    // A version mismatch is reported ahead of a size mismatch.
                    if (version != InterfaceVersion) Problem = $"The trackpad plugin has version {version}; this game needs {InterfaceVersion}.";
                    else if (available != true) Problem = $"The trackpad plugin's events have {size} bytes; this game reads {Marshal.SizeOf<Event>()}.";
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { available = false; Problem = $"The trackpad plugin did not load ({e.Message})."; }
                // Logged only once, because later reads return the cached answer early.
                if (available != true) Debug.LogWarning("Trackpad: " + Problem + " Pinch and twist are off; the game runs on.");
                return available.Value;
            }
        }

        /// <summary>
        /// Stays empty when the plugin is available.
        /// </summary>
        public static string Problem { get; private set; } = "";

        /// <summary>Begins watching (a no-op when unavailable); false when the watching could not
        /// begin.</summary>
        public static bool Start()
        {
            if (!Available) return false;
            int status = TFTrackpad_Start();
            // A status of 0 means watching did not begin; any other value counts as started.
            if (status == 0) Debug.LogWarning("Trackpad: the plugin found no app to watch.");
            return status != 0;
        }

        /// <summary>
        /// Both are guarded by Available, so neither touches the library when it is unavailable.
        /// </summary>
        public static void Stop() { if (Available) TFTrackpad_Stop(); }
        public static bool Running => Available && TFTrackpad_Running() != 0;
        /// <summary>The events that arrived since the last read, oldest first; the count, and 0 when unavailable.</summary>
        public static int Read(Event[] buffer)
            => Available && buffer != null && buffer.Length > 0 ? TFTrackpad_Read(buffer, buffer.Length) : 0;
        /// <summary>
        /// The plugin's count of dropped events, or 0 when unavailable.
        /// </summary>
        public static int Dropped => Available ? TFTrackpad_Dropped() : 0;

        /// <summary>The kinds of scroll the tests tell apart: a trackpad touch, a wheel notch and
        /// coasting after the fingers lift.</summary>
        public enum TestScroll { TrackpadTouch = 1, WheelNotch = 2, Coast = 3 }

        /// <summary>Tests only: have the plugin post a scroll of this kind and amount for its own
        /// stream to read back. False when unavailable or the plugin refuses.</summary>
        public static bool SendScrollForTest(TestScroll which, int amount)
            => Available && TFTrackpad_SendScrollForTest((int)which, amount) == 1;

        /// <summary>Tests only: have the plugin record an event of this kind and amount as if it had
        /// arrived from outside, to be read back through Read. False when unavailable or the plugin
        /// refuses.</summary>
        public static bool RecordForTest(int kind, float amount) => Available && TFTrackpad_RecordForTest(kind, amount) == 1;
    }
}
