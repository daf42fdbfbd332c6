/*
 * Compares a frame's GPU time with its frame interval. Cap clamps a span to the interval, Bound
 * tests the span against 95% of the interval, and LatestSpan reads the newest GPU time.
 */
using UnityEngine;

namespace Torlavex
{
	/// <summary>
	/// Helpers for reading a frame's GPU time against its frame interval.
	/// </summary>
	public static class GpuWork
	{
		/// <summary>
		/// The share of the interval at which a GPU span counts as bound by it.
		/// </summary>
		public const float BoundShare = 0.95f;

		/// <summary>
		/// The span, capped at the interval when the interval is known.
		/// </summary>
		public static float Cap(float spanMs, float intervalMs)
		{
			// A 20 ms span in a 16.7 ms interval gives 16.7; an interval of 0 or less leaves the
			// span as it is.
			return intervalMs > 0 && spanMs > intervalMs ? intervalMs : spanMs;
		}

		/// <summary>
		/// Whether the span takes at least BoundShare of the interval.
		/// </summary>
		public static bool Bound(float spanMs, float intervalMs)
		{
			// A 16 ms span in a 16.67 ms interval is bound, since 0.95 × 16.67 = 15.84.
			return intervalMs > 0 && spanMs >= BoundShare * intervalMs;
		}

		/// <summary>The latest frame's GPU time in milliseconds, or 0 when none was reported.</summary>
		public static float LatestSpan(FrameTiming[] buffer)
		{
			FrameTimingManager.CaptureFrameTimings();

			return FrameTimingManager.GetLatestTimings(1, buffer) > 0 && buffer[0].gpuFrameTime > 0
				? (float)buffer[0].gpuFrameTime
				: 0f;
		}
	}
}
