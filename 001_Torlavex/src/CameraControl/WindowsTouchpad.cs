/*
 * Watches the Windows precision touchpad so a wheel notch can be told apart from a two-finger
 * scroll. A thread of its own registers a message-only window for Raw Input from touchpads (HID
 * digitizer page 0x0D, usage 0x05) also while the game is in front, and each report stamps the
 * time; PadAge is the seconds since the last one. Every member is safe on any platform: off the
 * Windows player, or when the window or the registration fails, nothing runs, PadAge is NaN
 * (unknown) and Problem says why.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// The Windows counterpart of MacTrackpad's watch: how long ago the touchpad last reported a
    /// touch.
    /// </summary>
    public static class WindowsTouchpad
    {
        const ushort DigitizerPage = 0x0D, TouchPadUsage = 0x05;
        const uint RidevRemove = 0x00000001, RidevInputSink = 0x00000100;
        const uint WmInput = 0x00FF, WmQuit = 0x0012;
        static readonly IntPtr MessageOnlyParent = new IntPtr(-3);

        [StructLayout(LayoutKind.Sequential)]
        struct RawInputDevice
        {
            public ushort UsagePage, Usage;
            public uint Flags;
            public IntPtr Target;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct Msg
        {
            public IntPtr Window;
            public uint Message;
            public UIntPtr WParam;
            public IntPtr LParam;
            public uint Time;
            public int X, Y;
        }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateWindowExW(uint exStyle, string className, string windowName, uint style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr window);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool RegisterRawInputDevices([In] RawInputDevice[] devices, uint count, uint size);
        [DllImport("user32.dll")] static extern int GetMessageW(out Msg msg, IntPtr window, uint min, uint max);
        [DllImport("user32.dll")] static extern IntPtr DispatchMessageW(ref Msg msg);
        [DllImport("user32.dll")] static extern bool PostThreadMessageW(uint threadId, uint msg, UIntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();

        static Thread thread;
        static uint threadId;
        static volatile bool running;
        /// <summary>Stopwatch timestamp of the last report; -1 before the first.</summary>
        static long lastReport = -1;
        static int reports;

        /// <summary>True while the watch thread holds its registration.</summary>
        public static bool Running => running;

        /// <summary>Why the watch is not running; empty while it runs.</summary>
        public static string Problem { get; private set; } = "";

        /// <summary>Touchpad reports seen since the watch began.</summary>
        public static int Reports => Volatile.Read(ref reports);

        /// <summary>
        /// Seconds since the touchpad last reported: infinity while it has never reported, NaN
        /// when the watch is not running and the age is unknown.
        /// </summary>
        public static double PadAge
        {
            get
            {
                if (!running) return double.NaN;
                long last = Interlocked.Read(ref lastReport);
                return last < 0 ? double.PositiveInfinity : (Stopwatch.GetTimestamp() - last) / (double)Stopwatch.Frequency;
            }
        }

        /// <summary>Begins watching; false when the watch could not begin (Problem says why).</summary>
        public static bool Start()
        {
            if (thread != null) return running;
            if (Application.platform != RuntimePlatform.WindowsPlayer)
            {
                Problem = "The touchpad watch runs only in the Windows game.";
                return false;
            }
            // Not disposed: the thread may still signal it after a timed-out wait.
            var ready = new ManualResetEventSlim();
            thread = new Thread(() => Watch(ready)) { IsBackground = true, Name = "Touchpad watch" };
            thread.Start();
            ready.Wait(2000);
            if (!running) Debug.LogWarning("Touchpad: " + Problem + " Wheel notches count as a mouse; the game runs on.");
            return running;
        }

        /// <summary>Ends the watch and its thread; nothing happens when it is not running.</summary>
        public static void Stop()
        {
            var watching = thread;
            if (watching == null) return;
            if (running) PostThreadMessageW(threadId, WmQuit, UIntPtr.Zero, IntPtr.Zero);
            watching.Join(1000);
            thread = null;
        }

        static void Watch(ManualResetEventSlim ready)
        {
            IntPtr window = IntPtr.Zero;
            bool registered = false;
            try
            {
                threadId = GetCurrentThreadId();
                window = CreateWindowExW(0, "STATIC", "Torlavex touchpad watch", 0, 0, 0, 0, 0,
                    MessageOnlyParent, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (window == IntPtr.Zero)
                {
                    Problem = $"No message window for the touchpad (error {Marshal.GetLastWin32Error()}).";
                    return;
                }
                var device = new[] { new RawInputDevice { UsagePage = DigitizerPage, Usage = TouchPadUsage, Flags = RidevInputSink, Target = window } };
                if (!RegisterRawInputDevices(device, 1, (uint)Marshal.SizeOf<RawInputDevice>()))
                {
                    Problem = $"Windows refused the touchpad registration (error {Marshal.GetLastWin32Error()}).";
                    return;
                }
                registered = true;
                Problem = "";
                Interlocked.Exchange(ref lastReport, -1);
                Interlocked.Exchange(ref reports, 0);
                running = true;
                ready.Set();
                // Reports are posted to this thread's queue; GetMessage returns 0 on WM_QUIT.
                while (GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0)
                {
                    if (msg.Message == WmInput)
                    {
                        Interlocked.Exchange(ref lastReport, Stopwatch.GetTimestamp());
                        Interlocked.Increment(ref reports);
                    }
                    DispatchMessageW(ref msg);
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                Problem = $"The touchpad watch could not reach Windows ({e.Message}).";
            }
            finally
            {
                running = false;
                if (registered)
                {
                    var remove = new[] { new RawInputDevice { UsagePage = DigitizerPage, Usage = TouchPadUsage, Flags = RidevRemove, Target = IntPtr.Zero } };
                    RegisterRawInputDevices(remove, 1, (uint)Marshal.SizeOf<RawInputDevice>());
                }
                if (window != IntPtr.Zero) DestroyWindow(window);
                ready.Set();
            }
        }
    }
}
