/*
 * Runs one hidden component that sets Unity's vertical sync count from the monitor's refresh rate,
 * and drops an unfocused window to a fixed 20 fps with vertical sync off. With -steadyPacing on,
 * the count also follows a percentile of recent frame work. Check applies a count at most once a
 * second, and only when the refresh rate has moved. TickSteady fills a 60-reading ring of GPU and
 * main-thread times and asks SteadyTarget for a count, and a new count must hold for a while
 * before it is taken. A -vsync value or SetForced overrides both rules.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Torlavex
{
	/// <summary>Decides how many refreshes each frame is shown for; a background window drops to vertical sync off and 20 fps.</summary>
	public sealed class FramePacing : MonoBehaviour
	{
		/// <summary>How often to look at the monitor's refresh rate.</summary>
		private const float CheckSeconds = 1f;

		/// <summary>The vertical sync count used when the measured rule is off: a frame at every refresh.</summary>
		public const int AutoVSyncCount = 1;

		/// <summary>
		/// The one live component, set in Awake; while it is null the static properties fall back
		/// to their defaults.
		/// </summary>
		private static FramePacing instance;

		/// <summary>The frame rate an unfocused window is held to, with vertical sync off.</summary>
		public const int BackgroundFps = 20;
		/// <summary>
		/// Readings per window; TickSteady decides nothing until all 60 slots hold a reading.
		/// </summary>
		private const int SteadyWindow = 60;

		/// <summary>
		/// With no component, SteadyCount reports 30 / 30 = 1.
		/// </summary>
		public const int SlowestSteadyFps = 30;

		/// <summary>The share of a step's refresh period the work may take and still fit that step.</summary>
		public const float FitShare = 0.90f;

		/// <summary>The lower share the work must stay under before the rule steps to a faster rate.</summary>
		public const float FasterShare = 0.75f;

		/// <summary>How long a slower target must hold before it is taken.</summary>
		public const float SlowerAfterSeconds = 2f;

		/// <summary>How long a faster target must hold before it is taken.</summary>
		public const float FasterAfterSeconds = 5f;

		/// <summary>How long the rule waits after a load before it reads the work again.</summary>
		private const float SteadySettleSeconds = 5f;

		private float nextCheck;
		private bool throttled;
		/// <summary>
		/// -1 means no rate has been applied, so the next Check applies one; a return to focus and
		/// SetForced reset it to force that.
		/// </summary>
		private double appliedHz = -1;

		/// <summary>The most refreshes a frame may be shown for at this refresh rate: down to 30 fps, at most four.</summary>
		public static int MostRefreshes(double hz)
		{
			// The 0.01 keeps near rates from rounding down. 59.94 Hz gives 1.998 + 0.01, floored
			// to 2, so 29.97 fps; 144 Hz gives 4.8, clamped to 4, so 36 fps.
			return Mathf.Clamp((int)Math.Floor(hz / 30d + 0.01), 1, 4);
		}

		/// <summary>The smallest count of refreshes whose period, at the given share, holds this much work; 0 when none does.</summary>
		public static int Fits(float workMs, double hz, float share)
		{
			// At 60 Hz the period is 16.67 ms, and at share 0.9 one refresh holds 15 ms and two
			// hold 30 ms. So 20 ms of work gives 2, and 35 ms gives 0 because MostRefreshes(60) is
			// 2.
			double period = 1000d / hz;

			for (int count = 1; count <= MostRefreshes(hz); count++)
			{
				if (workMs <= count * period * share)
				{
					return count;
				}
			}

			return 0;
		}

		/// <summary>What the rule would settle on for this much work at this refresh rate, starting from the current count.</summary>
		public static int SteadyTarget(float workMs, double hz, int current)
		{
			int fits = Fits(workMs, hz, FitShare);

			if (fits == 0)
			{
				// The work does not fit any allowed count, so each frame shows at the next refresh.
				return 1;
			}

			// Counts equal to or slower than the current one are returned directly; only a faster
			// one must also pass the lower share.
			if (fits >= current)
			{
				return fits;
			}

			// A faster rate is only taken when the work also fits it at the lower share.
			int faster = Fits(workMs, hz, FasterShare);

			// At 60 Hz from count 2, 14 ms fits one refresh at 0.9 (15 ms) but not at 0.75 (12.5
			// ms), so the count stays 2; 12 ms fits both and gives 1.
			return faster == 0 || faster >= current ? current : faster;
		}

		/// <summary>
		/// Read once, when the type is first used, so the argument does not change during a run.
		/// </summary>
		private static readonly bool SteadyArgument = LaunchArguments.Value("-steadyPacing") == "on";

		/// <summary>Whether the measured rule may change the rate, read from the -steadyPacing argument.</summary>
		public static bool Steady => SteadyArgument;

		/// <summary>How many refreshes each frame is shown for.</summary>
		public static int SteadyCount => instance != null ? instance.steadyCount : SlowestSteadyFps / 30;
		/// <summary>
		/// Starts at one refresh per frame, and Check sets it back to 1 whenever it sees a new
		/// refresh rate.
		/// </summary>
		private int steadyCount = 1;
		private double steadyHz = -1;
		private int workNext;
		private int workCount;

		/// <summary>
		/// The count waiting to be taken, 0 when there is none, and the time it was first proposed.
		/// </summary>
		private int pendingTarget;
		private float pendingSince;
		private float steadySettleUntil;

		/// <summary>Each reading's work: the capped GPU span or the main thread's, whichever is larger.</summary>
		private readonly float[] work = new float[SteadyWindow];

		/// <summary>
		/// The raw readings are kept apart so each GPU span can be capped at the window's average
		/// interval before the two are combined.
		/// </summary>
		private readonly float[] workGpu = new float[SteadyWindow];
		private readonly float[] workMain = new float[SteadyWindow];

		/// <summary>Each reading's frame interval in milliseconds.</summary>
		private readonly float[] workInterval = new float[SteadyWindow];

		private readonly FrameTiming[] steadyTimings = new FrameTiming[1];
		private readonly float[] sorted = new float[SteadyWindow];

		public static bool Installed => instance != null;

		public static bool Throttled { get; private set; }

		public static int? Forced { get; private set; } = Override;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		private static void Install()
		{
			// There is no component in batch mode or on the mobile tier, so there SteadyCount
			// reports 1 and Throttled stays false.
			if (!Application.isPlaying || Application.isBatchMode)
			{
				return;
			}

			if (QualityTier.Mobile)
			{
				return;
			}

			var host = new GameObject("Frame pacing") { hideFlags = HideFlags.HideInHierarchy };
			DontDestroyOnLoad(host);
			host.AddComponent<FramePacing>();
		}

		private void Awake()
		{
			instance = this;
			// Keeps Update running while unfocused, so the throttle can take effect.
			Application.runInBackground = true;
			// -1 removes any frame-rate cap and leaves the pace to vSyncCount.
			Application.targetFrameRate = -1;

			if (Override is int count)
			{
				QualitySettings.vSyncCount = count;
				Debug.Log(string.Format("Frame pacing: vSyncCount {0} (-vsync).", count));
				// Disabled so that Update does not run and the -vsync count stays; SetForced
				// enables the component again.
				enabled = false;
				return;
			}

			Check();
		}

		private void Update()
		{
			// A running load is not throttled, so it goes on at full speed in the background.
			bool background = !SharedScreen.Focused && LoadingStatus.Step == null;

			if (background != throttled)
			{
				Throttled = throttled = background;

				if (background)
				{
					QualitySettings.vSyncCount = 0;
					Application.targetFrameRate = BackgroundFps;
				}
				else
				{
					Application.targetFrameRate = -1;
					// The throttle set vSyncCount to 0, so appliedHz is cleared to make Check put
					// the count back even at an unchanged rate.
					appliedHz = -1;
					Check();
				}
			}

			if (throttled)
			{
				return;
			}

			if (Steady && !Forced.HasValue)
			{
				TickSteady();
			}

			if (Time.unscaledTime < nextCheck)
			{
				return;
			}

			Check();
		}

		private void Check()
		{
			nextCheck = Time.unscaledTime + CheckSeconds;
			double hz = Screen.currentResolution.refreshRateRatio.value;

			// Rates within 0.5 Hz of the applied one count as the same, so small jitter in the
			// reported rate does not reapply the count.
			if (Math.Abs(hz - appliedHz) < 0.5)
			{
				return;
			}

			appliedHz = hz;

			// steadyHz is compared separately because appliedHz is also cleared on focus and by
			// SetForced, and neither of those should discard the measured count.
			if (Math.Abs(hz - steadyHz) >= 0.5)
			{
				// A new refresh rate starts the measured rule over.
				steadyHz = hz;
				steadyCount = 1;
				workCount = 0;
				pendingTarget = 0;
			}

			// A forced count wins, then the measured count, then one refresh per frame.
			QualitySettings.vSyncCount = Forced ?? (Steady ? steadyCount : AutoVSyncCount);
			Debug.Log(string.Format("Frame pacing: {0:0.##} Hz screen, vSyncCount {1}.", hz, QualitySettings.vSyncCount));
		}

		/// <summary>Reads the frame's work and moves the count once a new target has held long enough.</summary>
		private void TickSteady()
		{
			// Nothing is read while a load runs, and for a settle period after it.
			if (LoadingStatus.Step != null)
			{
				workCount = 0;
				pendingTarget = 0;
				// Renewed on every frame of a load, so the 5 s are counted from the load's last
				// frame.
				steadySettleUntil = Time.unscaledTime + SteadySettleSeconds;
				return;
			}

			float now = Time.unscaledTime;

			// steadyHz stays -1 until Check has read a refresh rate.
			if (now < steadySettleUntil || steadyHz <= 0)
			{
				return;
			}

			FrameTimingManager.CaptureFrameTimings();

			float gpu = FrameTimingManager.GetLatestTimings(1, steadyTimings) > 0
				? (float)steadyTimings[0].gpuFrameTime
				: 0f;

			double cpu = MainThreadWork.LastMs;
			// A NaN or non-positive main-thread time counts as 0, and a frame with neither time is
			// skipped without taking a slot.
			float main = cpu > 0 && !double.IsNaN(cpu) ? (float)cpu : 0f;
			float own = Mathf.Max(gpu, main);

			if (own <= 0)
			{
				return;
			}

			workGpu[workNext] = Mathf.Max(gpu, 0f);
			workMain[workNext] = main;
			workInterval[workNext] = Time.unscaledDeltaTime * 1000f;
			workNext = (workNext + 1) % SteadyWindow;
			// workCount stops at 60 while workNext wraps, so once the ring is full every frame
			// evaluates the whole window again.
			workCount = Math.Min(workCount + 1, SteadyWindow);

			if (workCount < SteadyWindow)
			{
				return;
			}

			float interval = 0f;

			for (int i = 0; i < SteadyWindow; i++)
			{
				interval += workInterval[i];
			}

			// The GPU spans are capped at the window's average frame interval.
			interval /= SteadyWindow;
			for (int i = 0; i < SteadyWindow; i++)
			{
				work[i] = Mathf.Max(GpuWork.Cap(workGpu[i], interval), workMain[i]);
			}

			Array.Copy(work, sorted, SteadyWindow);
			Array.Sort(sorted);

			// Index (60 - 1) * 0.75 = 44.25 is truncated to 44 of the ascending values, which is
			// the 75th percentile, so a quarter of the frames may take longer.
			float chunkMs = sorted[(int)((SteadyWindow - 1) * 0.75)];
			int target = SteadyTarget(chunkMs, steadyHz, steadyCount);

			if (target == steadyCount)
			{
				pendingTarget = 0;
				return;
			}

			// A different target restarts the wait, so a count is taken only when the same target
			// is proposed at every evaluation for the whole wait.
			if (target != pendingTarget)
			{
				pendingTarget = target;
				pendingSince = now;
				return;
			}

			int fits = Fits(chunkMs, steadyHz, FitShare);
			// A target above the count is slower and waits 2 s, and a move to 1 because nothing
			// fits waits 2 s too; a smaller count that fits is faster and waits 5 s.
			bool faster = fits != 0 && !(fits > steadyCount);

			if (now - pendingSince < (faster ? FasterAfterSeconds : SlowerAfterSeconds))
			{
				return;
			}

			steadyCount = target;
			pendingTarget = 0;
			QualitySettings.vSyncCount = steadyCount;
			Debug.Log(string.Format("Frame pacing: vSyncCount {0} ({1:0.#} fps at {2:0.##} Hz): frame work 75th percentile {3:0.0} ms", steadyCount, steadyHz / steadyCount, steadyHz, chunkMs)
				+ (steadyCount == 1 && Fits(chunkMs, steadyHz, FitShare) == 0 ? string.Format(", over {0} refreshes, so each frame shows at the next refresh.", MostRefreshes(steadyHz)) : "."));
		}

		public static void SetForced(int? count)
		{
			// null hands the count back to the measured rule or the default; any other value is
			// clamped to 0 through 4.
			Forced = count == null ? null : Mathf.Clamp(count.Value, 0, 4);

			if (instance == null)
			{
				return;
			}

			// Enabled again in case Awake disabled it for -vsync.
			instance.enabled = true;
			instance.appliedHz = -1;

			// While throttled, the count is applied when focus returns, because that path clears
			// appliedHz and calls Check.
			if (!instance.throttled)
			{
				instance.Check();
			}
		}

		/// <summary>The vertical sync count given with -vsync, if any.</summary>
		private static int? Override => int.TryParse(LaunchArguments.Value("-vsync"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)
			? Mathf.Clamp(count, 0, 4)
			: (int?)null;
	}
}
