/*
 * Drives the game from the tutorial's end into its backyard, grows a canopy there, and then checks
 * that selecting a seedling stopped by a crown's shade makes the coach say the shade line. First
 * the tutorial is stepped to its end, the win is awaited and its dialogs are closed. Then canopy
 * species are seeded, planted round-robin into the empty yard hexes and grown. Next the hexes with
 * the most trees are razed and replanted with koaia seedlings until one passes the shade test.
 * That hex is clicked, the selection, its info and the coach line are checked, and the caller's
 * shot coroutine runs last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.World;
using Torlavex.Presentation;
using Torlavex.Tutorials;
using Torlavex.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityInput = UnityEngine.Input;

namespace Torlavex.Play
{
	public sealed partial class PlayerSelfTest : MonoBehaviour
	{
		/// <summary>
		/// The backyard after the tutorial: a seedling under a crown that stops it shows
		/// shade in the plant info, and selecting its hex makes Aunty say her shade line once.
		/// </summary>
		private IEnumerator PlantInfoShadeLine(Func<string, IEnumerator> shot)
		{
			SiteBootstrap bootstrap = this.bootstrap;
			SiteController controller = bootstrap.Controller;
			Hud hud = bootstrap.Interface;
			// Step a tutorial that is still running to its end.
			if (controller.Tutorial is { Won: false })
			{
				// One debug step whose step is StepCount asks the tutorial to jump straight to its
				// last step rather than advancing one step at a time.
				controller.DevAction(
					new JObject { ["type"] = "debug.tutorial.step", ["step"] = controller.Tutorial.StepCount });
			}
			// Waits up to 20 seconds for the won, released tutorial and for the win display
			// together, since the later checks need both.
			yield return WaitFor(
				() => controller.Tutorial is { Won: true, Hold: false }
				      && hud.WinShownForTest,
				20f);
			Check(controller.Tutorial is { Won: true, Hold: false },
				$"the tutorial is won and its backyard released (step {controller.Tutorial.Step}, hold {controller.Tutorial.Hold})");
			// The pattern binds the won tutorial as yardBegun; if it does not match, nothing after
			// this can run, so the coroutine ends after the failed check above.
			if (controller.Tutorial is not { Won: true, Hold: false } yardBegun)
			{
				yield break;
			}
			yield return WaitFor(() => !yardBegun.Paused, LevelColourPlantElevation);
			Check(hud.WinShownForTest, "the win is shown");
			// The loop ends as soon as no dialog is open and gives up after five tries, so a
			// dialog that keeps reopening cannot stall the test.
			for (int closeTry = 0; closeTry < 5 && hud.DialogOpen; closeTry++)
			{
				hud.CloseDialogsForTest();
				yield return Frames(HudJobsStopAsksAbove);
			}
			Check(!hud.DialogOpen, "the win's dialogs are closed");
			yield return Frames(SwayMaskLayer);
			SiteData world = bootstrap.Site;
			IEnumerable<string> yard = controller.Tutorial.Site.yard;
			controller.Deselect();
			if (!playTouch && hud.CoachCardForTest is { } visibleCard)
			{
				yield return MoveMouse(PanelCenter(visibleCard));
			}
			// The flag must still be clear here, or the final check that the line was said in this
			// run would prove nothing.
			Check(!TutorialProgress.Said("backyard", "shade"), "Aunty has not said her shade line in this run yet");
			// The exact text is fixed now from the view model's carried items and pouch, and the
			// coach line is later compared to it with ==.
			string expected = GameText.TutorialShade(
				Hud.ShadeCoverName(controller.Catalog, ViewModelNow().Carried, ViewModelNow().Pouch));
			// The canopy species the catalogue knows, seeded and then planted across the yard.
			List<string> canopy = new[] { "wiliwili", "koaia", "aalii" }
				.Where(s => controller.Catalog.Has(s)).ToList();
			foreach (var sp in canopy)
			{
				controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = sp, ["amount"] = 40 });
			}
			// A hex's standing trees and the player's plant in it, read from the world.
			int TreesIn(string index) => SiteRules.Entries(Net.WorldCells.Hex(controller.World, index)).Count(e => e.Kind == "tree");
			JObject PlantIn(string index) => SiteRules.Residents(Net.WorldCells.Hex(controller.World, index)).FirstOrDefault(TutorialGuide.PlayerPlant);
			// How far the plant has grown (0-1), and the share of it under crowns that shade it.
			double Growth(JObject plant) => Net.WorldAnchors.GrowthAgeAt(plant, Net.WorldAnchors.StepTime(controller.World)) / 260.0;
			double ShadesBelow(string index, JObject plant) => ForestShade.Of(controller.World, world, controller.Catalog, index, plant,
				Net.WorldAnchors.StepTime(controller.World)).shadeEighths / 8.0;
			// Waits up to 10 seconds until at least one yard hex holds 12 or more trees.
			yield return WaitFor(() => yard.Any(i => TreesIn(i) >= 12), 10f);
			List<string> planted = yard.Where(hex => PlantIn(hex) == null).ToList();
			// Species go round-robin: with all three kept, hexes 0, 1, 2, 3 get wiliwili, koaia,
			// aalii, wiliwili.
			for (int k = 0; k < planted.Count; k++)
			{
				controller.Submit(new JObject
				{
					["type"] = "plant", ["cell"] = planted[k], ["species"] = canopy[k % canopy.Count], ["placement"] = "random"
				}, null, true);
			}
			yield return WaitFor(() => yard.Any(hex => PlantIn(hex) != null), 20f);
			// Four grow rounds, each waiting until the fullest yard hex reaches 100 trees and then
			// holding for WeatherHoldSeconds of real time.
			for (int t = 0; t < 4; t++)
			{
				controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = true });
				yield return WaitFor(() => yard.Max(i => TreesIn(i)) >= 100, 10f);
				yield return new WaitForSecondsRealtime(WeatherHoldSeconds);
			}
			// Look for a yard hex whose seedling a crown stops: the hexes with the most
			// trees first, each razed and replanted with a koaia seedling a few times.
			yield return Frames(HudJobsStopAsksAbove);
			JObject probe = new JObject { ["id"] = "plant-info-probe", ["species"] = "koaia", ["growth"] = 1 };
			// A hex counts when its plant has grown to at least 0.55, at least a quarter of its
			// spots lie under a stopping crown, and an info line mentions shade.
			bool shows(string index) =>
				PlantIn(index) is { } plant
				                                   && Growth(plant) >= 0.55
				                                   && ShadesBelow(index, plant) >= 0.25
				                                   && hud.StoppedTreeInForTest(index);
			double shadedShare(string index) => ShadesBelow(index, PlantIn(index) ?? probe);
			// The ordinal tie-break keeps the search order the same from run to run.
			List<string> byTrees = yard.OrderByDescending(hex => TreesIn(hex))
				.ThenBy(hex => hex, StringComparer.Ordinal).ToList();
			string yardHex = yard.FirstOrDefault(shows);
			int seedlings = 0;
			foreach (var hex in byTrees)
			{
				// At most 24 seedlings are tried across all hexes.
				if (yardHex != null || seedlings >= 24)
				{
					break;
				}
				controller.Submit(new JObject { ["type"] = "raze", ["cell"] = hex, ["target"] = "all" }, null, true);
				yield return WaitFor(() => TreesIn(hex) <= 0 && PlantIn(hex) == null, 10f);
				double shaded = shadedShare(hex);
				// Up to three seedlings per hex, only while more than 15% of it is shaded and no
				// hex has been found yet.
				for (int attempt = 0; attempt < 3 && shaded > 0.15 && yardHex == null; attempt++)
				{
					seedlings++;
					controller.Submit(new JObject
					{
						["type"] = "plant", ["cell"] = hex, ["species"] = "koaia", ["placement"] = "random"
					}, null, true);
					// Waits for 12 trees and either no plant or a plant that is at least a quarter
					// shaded.
					yield return WaitFor(() => TreesIn(hex) >= 12
					                           && (PlantIn(hex) is not { } plant
					                               || ShadesBelow(hex, plant) >= 0.25), 10f);
					yield return Frames(3);
					if (shows(hex))
					{
						yardHex = hex;
						break;
					}
					// Razes the hex again so the next attempt starts from an empty hex.
					controller.Submit(new JObject { ["type"] = "raze", ["cell"] = hex, ["target"] = "all" }, null, true);
					yield return WaitFor(() => TreesIn(hex) <= 0 && PlantIn(hex) == null, 10f);
				}
				Debug.Log(string.Format(
					"SelfTest: plant info: {0}: {1:P0} of its spots under a crown that stops a seedling{2}.",
					hex, shaded, yardHex == hex ? "; the seedling stopped" : ""));
			}
			string stopped = yardHex;
			Debug.Log(string.Format(
				"SelfTest: plant info: {0} trees planted and grown; {1} seedling(s) tried; stopped tree in {2}.",
				planted.Count, seedlings, stopped ?? "no hex"));
			Check(stopped != null, "the grown yard holds a tree that shade stops (" + stopped + ")");
			if (stopped == null)
			{
				yield break;
			}
			// Still unsaid before the click, so the selection is what must trigger the line.
			Check(!TutorialProgress.Said("backyard", "shade"), "no line before the player looks (" + hud.CoachLine + ")");
			SiteData.Cell yardCell = world.CellsByIndex[stopped];
			Debug.Log("SelfTest: plant info: the player selects " + yardCell.index + ".");
			yield return ClickHex(yardCell, "yard hex " + yardCell.index + ", with a stopped tree");
			Check(controller.Selection.Contains(yardCell.index)
			      && controller.Selection.Any(index => hud.StoppedTreeInForTest(index)),
				"the selected hex " + yardCell.index + " shows a stopped tree");
			// Waits up to 5 seconds for the exact expected text.
			yield return WaitFor(() => hud.CoachLine == expected, 5f);
			Check(hud.CoachLine == expected, "Aunty says her shade line (" + hud.CoachLine + ")");
			Check(TutorialProgress.Said("backyard", "shade"), "the line is said once in this run");
			yield return Frames(HudJobsStopAsksAbove);
			yield return shot("4-aunty-shade");
		}
	}
}
