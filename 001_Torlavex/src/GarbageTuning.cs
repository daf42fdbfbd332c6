/*
 * Before the first scene loads, sets the incremental garbage collector's time slice from
 * -gcSliceMs, given in milliseconds and stored in nanoseconds.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.Scripting;

namespace Torlavex
{
	/// <summary>
	/// Sets the incremental garbage collector's time slice from the -gcSliceMs launch argument.
	/// </summary>
	internal static class GarbageTuning
	{
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		private static void Apply()
		{
			if (!GarbageCollector.isIncremental)
			{
				return;
			}

			// A missing, unparsable or non-positive value leaves the engine's slice unchanged.
			if (!float.TryParse(LaunchArguments.Value("-gcSliceMs"), NumberStyles.Float, CultureInfo.InvariantCulture, out float milliseconds)
				|| milliseconds <= 0)
			{
				return;
			}

			// For example, 2.5 ms becomes 2,500,000 ns.
			GarbageCollector.incrementalTimeSliceNanoseconds = (ulong)(milliseconds * 1_000_000f);
			Debug.Log($"Garbage collection: incremental slices of {milliseconds} ms.");
		}
	}
}
