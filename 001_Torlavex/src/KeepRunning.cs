/*
 * Before the splash screen, asks Windows to keep the system from idle sleep while the process
 * holds the request. It also turns off execution-speed and timer-resolution power throttling for
 * the process, and logs what Windows accepted and what it now reports. The execution state is
 * handed back when the application quits. A self-test run with -selfTestNoActivity skips all of
 * this.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Torlavex
{
	/// <summary>
	/// Keeps Windows from idle sleep while the game runs, and turns power throttling off for the process.
	/// </summary>
	public static class KeepRunning
	{
		public const string Reason = "Torlavexation: the world runs while the game is open";

		/// <summary>ES_CONTINUOUS.</summary>
		public const uint ContinuousState = 0x8000_0000;

		/// <summary>ES_SYSTEM_REQUIRED.</summary>
		public const uint SystemRequired = 0x0000_0001;

		/// <summary>
		/// Returns the previous state, or 0 when Windows refuses.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern uint SetThreadExecutionState(uint flags);

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetCurrentProcess();

		/// <summary>
		/// SetLastError lets ThrottlingState report the Win32 error code when a read fails.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool SetProcessInformation(IntPtr process, int informationClass, ref PowerThrottlingState information, uint size);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetProcessInformation(IntPtr process, int informationClass, ref PowerThrottlingState information, uint size);

		/// <summary>
		/// Whether Windows accepted the execution state.
		/// </summary>
		public static bool Held { get; private set; }

		/// <summary>
		/// Off for a self-test started with -selfTestNoActivity.
		/// </summary>
		public static bool Skipped => LaunchArguments.Has("-selfTest") && LaunchArguments.Has("-selfTestNoActivity");

		public static bool Applies => Application.platform is RuntimePlatform.WindowsPlayer;

		/// <summary>
		/// ProcessPowerThrottling and its control bits.
		/// </summary>
		private const int ProcessPowerThrottling = 4;
		private const uint ThrottleExecutionSpeed = 0x1;
		private const uint ThrottleIgnoreTimerResolution = 0x4;

		/// <summary>
		/// Turns the given kinds of power throttling off; false when Windows refuses.
		/// </summary>
		private static bool NoThrottling(uint kinds)
		{
			// Bits in ControlMask name the throttles this call manages, and a clear bit in
			// StateMask turns each of them off.
			var state = new PowerThrottlingState()
			{
				Version = 0x1,
				ControlMask = kinds,
				StateMask = 0,
			};

			return SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, (uint)Marshal.SizeOf<PowerThrottlingState>());
		}

		/// <summary>The power throttling state Windows reports, for the log.</summary>
		private static string ThrottlingState()
		{
			// Only Version is set; a successful call fills in both masks.
			var state = new PowerThrottlingState()
			{
				Version = 0x1,
			};

			return GetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, (uint)Marshal.SizeOf<PowerThrottlingState>())
				? $"control 0x{state.ControlMask:x}, state 0x{state.StateMask:x}"
				: $"unread (error {Marshal.GetLastWin32Error()})";
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
		private static void Install()
		{
			// Returns before Begin and before End is registered, so nothing is requested or handed
			// back.
			if (Skipped)
			{
				Debug.Log("Keep running: off for this self-test (-selfTestNoActivity).");
				return;
			}

			try
			{
				Begin();
			}
			catch (Exception failure)
			{
				// A failed system call only leaves the game without these settings.
				Debug.LogWarning($"Keep running: the system call failed ({failure.GetType().Name}: {failure.Message}).");
			}

			// Registered even after a failed Begin, since End acts only when Held is true.
			Application.quitting += End;
		}

		private static void Begin()
		{
			// ES_CONTINUOUS keeps the request in force until it is changed, rather than resetting
			// the idle timer once.
			Held = SetThreadExecutionState(ContinuousState | SystemRequired) is not 0;

			// Both throttles off first; if Windows refuses that, execution speed alone.
			bool timerRestored = NoThrottling(ThrottleExecutionSpeed | ThrottleIgnoreTimerResolution);
			// When the combined call succeeds, execution speed counts as off without a second
			// call; the fallback manages execution speed alone.
			bool speedRestored = timerRestored || NoThrottling(ThrottleExecutionSpeed);
			string message =
				$"Keep running: {(Held ? "holding" : "Windows refused")} ES_SYSTEM_REQUIRED: no idle sleep while the game runs; the display may sleep. " +
				$"Power throttling off: execution speed {(speedRestored ? "yes" : "no")}, timer resolution {(timerRestored ? "yes" : "no")} " +
				$"(Windows reports {ThrottlingState()}).";

			// A refused execution state is logged as a warning, whatever the throttling results
			// were.
			if (Held)
			{
				Debug.Log(message);
			}
			else
			{
				Debug.LogWarning(message);
			}
		}

		/// <summary>
		/// Gives the execution state back at quit.
		/// </summary>
		private static void End()
		{
			if (!Held)
			{
				return;
			}

			// ES_CONTINUOUS alone clears the system-required request.
			SetThreadExecutionState(ContinuousState);
			Held = false;
			Debug.Log("Keep running: the Windows execution state ended (the game quits).");
		}

		/// <summary>PROCESS_POWER_THROTTLING_STATE.</summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct PowerThrottlingState
		{
			/// <summary>
			/// Three 32-bit fields in sequence, so Marshal.SizeOf gives the 12 bytes both
			/// process-information calls pass as the size.
			/// </summary>
			public uint Version;
			public uint ControlMask;
			public uint StateMask;
		}
	}
}
