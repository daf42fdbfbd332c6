/*
 * Part of the goat visual. It undoes a death fade by restoring each renderer's original shared
 * materials and shadow mode and destroying the material copies made for the fade. It also sends
 * each command's report to the host once, through a caller-supplied submit function that returns
 * whether the host took it. StartleWalk holds the state of one startled walk.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
	public sealed partial class WorldView : MonoBehaviour, IAnimalObstacleSource, IAnimalCoverSource, IWorldView
	{
		private sealed partial class GoatVisual : IGoatCaller
		{
			/// <summary>Puts back the materials the fade swapped in, destroys the copies, and shows the goat again.</summary>
			void ClearDeathOpacity()
			{
				// With no fade recorded nothing changes, and the goat is not reactivated either.
				if (deathFade == null) return;
				foreach (var (renderer, originals, copies, originalShadowMode) in deathFade)
				{
					if (renderer != null) { renderer.sharedMaterials = originals; renderer.shadowCastingMode = originalShadowMode; }
					foreach (var copy in copies) if (copy != null) UnityEngine.Object.Destroy(copy);
				}
				// Clearing the record makes a second call a no-op.
				deathFade = null;
				Root.SetActive(true);
			}

			/// <summary>
			/// True for any -goatRouteCache value other than exactly "off".
			/// </summary>
			private static readonly bool KeepRouteLengths =
				LaunchArguments.Value("-goatRouteCache") != "off";

			/// <summary>Reports a command to the host once; a report the host did not take may be sent again.</summary>
			private void Report(string command, string status, int hop, Func<JObject, bool> submit)
			{
				if (submit == null || string.IsNullOrEmpty(command)) return;
				if (reportedCommands.Contains(command)) return;
				// At most eight command ids are kept: the oldest are dropped down to seven before
				// the new one is added, so a long-past command can be reported again.
				while (reportedCommands.Count > 7)
					reportedCommands.RemoveAt(0);
				reportedCommands.Add(command);
				JObject report = new JObject { ["type"] = "goat.report", ["goatId"] = id, ["commandId"] = command, ["status"] = status, ["hop"] = hop };
				// Dropping the id on refusal lets a later call send the same report again.
				if (!submit(report)) reportedCommands.Remove(command);
			}

			/// <summary>The walk a startled goat takes away from what startled it.</summary>
			private sealed class StartleWalk
			{
				public double startMs;
				public float riseLag;
				public Vector2 way;
				public float distance;
				public float lastAlong;
				public AnimalStartle.GoatPlan plan;
				public string command;
				public double travel;
				public Vector3 strike;
				public bool turnedBack;
			}
		}
	}
}
