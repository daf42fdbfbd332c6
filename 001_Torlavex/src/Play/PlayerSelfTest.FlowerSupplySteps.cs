/*
 * Runs one scripted flower-supply scenario as a coroutine against a freshly made world. It waits
 * for the site to load, requires exactly five pua-kala in stock, and freezes animals. It then
 * places four flowers in pots and one bare flower to empty the stock, and checks the refused
 * ghost, the empty tiles, the bar and a faded Collect. Finally it removes one healthy flower,
 * waits for a bloom season, and collects from two selected flowers and then the third. The
 * `compare` object carries the shared controller, site and selection state that its helper
 * delegates read, and every exit after freezing unfreezes the animals.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;
using World = Torlavex.World;

namespace Torlavex.Play
{
public sealed partial class PlayerSelfTest
{
	/// <summary>
	/// A null touchLayout leaves the panel scale alone; otherwise only the value "tablet" selects
	/// the tablet touch size.
	/// </summary>
	System.Collections.IEnumerator FlowerSupplySteps(string touchLayout)
	{
		// The helpers on `compare` read its controller and site fields, so those are filled in
		// before the first helper call.
		var compare = new StockCompare(this);
		var offlineAt = Time.realtimeSinceStartup + OfflineStartSeconds;
		// Polls once per frame for at most OfflineStartSeconds of real time, so a site that never
		// loads fails the check below instead of hanging the run.
		while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null) && Time.realtimeSinceStartup < offlineAt)
			yield return null;
		Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
		// Everything after this dereferences the interface and world, so the run stops here when
		// either is missing.
		if (bootstrap.Interface == null || bootstrap.View?.World == null)
			yield break;
		if (touchLayout != null)
			bootstrap.Interface.Panel.scale = Screen.width / TouchPoints(touchLayout == "tablet");
		compare.controller = bootstrap.Controller;
		compare.site = bootstrap.Site;
		var ui = bootstrap.Interface;
		// Captures are taken only in a windowed run that was launched with the capture flag.
		var saveShots = !Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures");
		var layoutName = compare.controller.TouchLayout ? "touch" : "desktop";
		// All later counts assume a start of five: four potted flowers plus one bare flower leave
		// the stock at zero.
		if (compare.stock() != 5)
		{
			Check(false, $"a new world holds 5 pua-kala"
				+ $" ({compare.stock()}): this test needs a new world. gb.sh self-test makes one for each run; "
				+ $"on a development authority, start it with a new owner (node prototype/tools/dev-authority.mjs start --new-owner)");
			yield break;
		}
		// From here on, every early exit unfreezes the animals before breaking.
		yield return SetAnimalsFrozen(true, "flower supply");
		yield return Frames(30);
		var center = OpenArea();
		Check(center != null, "found an open area");
		if (center == null)
		{
			yield return SetAnimalsFrozen(false, "flower supply");
			yield break;
		}
		// Takes the radius-2 brush minus the centre and sorts by x then z, so the hex order is
		// repeatable. Spots 0–3 get pots, spot 4 gets the bare flower, and spot 5 stays open as an
		// aim target and later a pot.
		var spots = HexSelection.Brush(center, 2, compare.site)
			.Except(new[] { center }).OrderBy(c => c.x).ThenBy(c => c.z).ToList();
		Check(spots.Count >= 6, $"six open hexes ({spots.Count})");
		if (spots.Count < 6)
		{
			yield return SetAnimalsFrozen(false, "flower supply");
			yield break;
		}
		compare.controller.SetDecorMode(true);
		compare.controller.SetDecorTool(DecorTool.Place);
		compare.controller.ChooseDecor("pua-kala", -1);
		if (!compare.controller.TouchLayout)
			ui.OpenDecorCatalogueForTest();
		ui.ForceRefresh();
		yield return Frames(10);
		Check(compare.bar()?.text == "5",
			$"in Place the bar's item shows the count 5 ({compare.bar()?.text ?? "none shown"})");
		if (saveShots)
			yield return SaveWindow($"flower-supply-place-{layoutName}");
		ui.CloseDecorCatalogueForTest();
		compare.controller.SetDecorMode(false);
		yield return Frames(4);
		var planted = new System.Collections.Generic.List<(World.SiteData.Cell, long)>();
		// Each pot is free, so before flower i the stock should still be 5 - i; for example, at i
		// = 2 it is 3.
		for (var i = 0; i < 4; i++)
		{
			var spot = spots[i];
			compare.controller.Submit(new JObject
			{
				["type"] = "decor.place", ["cell"] = spot.index, ["item"] = "terracotta-pot", ["palette"] = 0,
				["x"] = 0, ["z"] = 0, ["yaw"] = 0
			}, null, true);
			yield return compare.waitAction();
			var pot = compare.placements(spot).FirstOrDefault(item => (string)item["item"] == "terracotta-pot");
			Check(pot != null && compare.stock() == 5 - i, $"a pot spends no pua-kala unit ({compare.stock()})");
			if (pot == null)
				continue;
			var before = compare.stock();
			// Hosts the flower in the pot just placed, using the pot's n as host at spot 0.
			compare.controller.Submit(new JObject
			{
				["type"] = "decor.place", ["cell"] = spot.index, ["item"] = "pua-kala", ["palette"] = 0,
				["yaw"] = 200, ["host"] = (long)pot["n"], ["spot"] = 0
			}, null, true);
			// Checked before waiting, which requires the client to lower the count predictively in
			// the same frame. The next check confirms the authority agrees.
			Check(compare.stock() == before - 1, $"placement {i + 1} lowers the count from {before} to {before - 1} in the frame it is sent ({compare.stock()})");
			yield return compare.waitAction();
			Check(compare.stock() == before - 1, $"the authority keeps placement {i + 1}'s count at {before - 1} ({compare.stock()})");
			var row = compare.placements(spot).FirstOrDefault(item => (string)item["item"] == "pua-kala");
			// Only flowers the authority actually reports are remembered, as (cell, n), for
			// removal and collection later.
			if (row != null)
				planted.Add((spot, (long)row["n"]));
		}
		Check(planted.Count == 4, $"four pua-kala stand in pots ({planted.Count})");
		// Runs at most once, for spot 4, and is skipped if the stock already hit zero.
		for (var i = 4; i < 5 && compare.stock() > 0; i++)
		{
			compare.controller.Submit(new JObject
			{
				["type"] = "decor.place", ["cell"] = spots[i].index, ["item"] = "pua-kala", ["palette"] = 0,
				["x"] = 0, ["z"] = 0, ["yaw"] = 0
			}, null, true);
			yield return compare.waitAction();
		}
		Check(compare.stock() == 0, $"five placements empty the store ({compare.stock()})");
		// Nothing left: the ghost is refused, and the bar says what to do
		compare.controller.SetDecorMode(true);
		compare.controller.SetDecorTool(DecorTool.Place);
		compare.controller.ChooseDecor("pua-kala", -1);
		// Holding the aim keeps the ghost evaluated while the test moves it.
		compare.controller.DecorAimHeldForTest = true;
		yield return Frames(4);
		var aims = new[] { spots[5], center };
		foreach (var aim in aims)
		{
			// Aims at a point just off the hex's own coordinates, at both an open hex and the
			// centre.
			compare.controller.AimDecorForTest(new Vector2(aim.x + SwayCalmLevel, aim.z - 0.2f));
			yield return Frames(2);
			var refused = compare.controller.DecorGhost;
			// Item6 holds the ghost's refusal reason; no ghost yields null, which the message
			// reports as accepted.
			var reason = refused.HasValue ? refused.Value.Item6 : null;
			Check(reason == "decor-no-stock", $"with none left the ghost is refused at hex {aim.index} with decor-no-stock ({reason ?? "accepted"})");
		}
		var status = compare.controller.DecorProblem("decor-no-stock");
		Check(status == "In Edit, select a blooming pua kala and press Collect for more seeds.",
			$"the status line names the flower and Collect ({status})");
		ui.OpenDecorCatalogueForTest();
		ui.ForceRefresh();
		yield return Frames(10);
		var tileCount = InterfaceElement(e => e.name == "decor-tile-count-pua-kala") as Label;
		var tile = tileCount?.GetFirstAncestorOfType<VisualElement>();
		// Climbs from the count label to the nearest ancestor that carries the tile class, because
		// the empty-tile class is set on that tile.
		while (tile != null && !tile.ClassListContains("decor-tile"))
			tile = tile.parent;
		Check(tileCount?.text == "0" && tile != null && tile.ClassListContains("decor-tile-empty"),
			$"the pua-kala tile shows 0 and is dimmed ({tileCount?.text ?? "no count"}, {(tile?.ClassListContains("decor-tile-empty") == true ? "dimmed" : "not dimmed")})");
		var ohaiCount = InterfaceElement(e => e.name == "decor-tile-count-ohai") as Label;
		// The ʻōhai count is compared against its live stock rather than a fixed number, so only
		// the label's agreement is tested.
		Check(ohaiCount?.text == Decor.Stock(compare.controller.World, "ohai").ToString(),
			$"the ʻōhai tile shows its count ({ohaiCount?.text ?? "no count"})");
		Check(compare.bar()?.text == "0", $"the bar's item shows the count 0 ({compare.bar()?.text ?? "none shown"})");
		if (saveShots)
			yield return SaveWindow($"flower-supply-empty-{layoutName}");
		ui.CloseDialogsForTest();
		ui.CloseDecorCatalogueForTest();
		yield return Frames(4);
		if (touchLayout != null && saveShots)
			yield return SaveWindow("flower-supply-empty-touch-bar");
		compare.controller.DecorAimHeldForTest = false;
		// The Collect control has a different element name in the touch layout.
		compare.collectName = compare.controller.TouchLayout ? "frame-decor-collect" : "decor-collect";
		ui.ForceRefresh();
		yield return Frames(2);
		var pendingBefore = compare.controller.Session.Pending.Count;
		var well = compare.collectWell();
		// Clicks only a well that exists and is disabled. The click result is compared with the
		// well to prove the press landed on it, and an unchanged pending count proves nothing was
		// sent.
		var pressed = well != null && !well.enabledSelf ? InterfaceClick.Click(well, EventModifiers.None, 1) : null;
		yield return Frames(3);
		Check(pressed != null && pressed == compare.collectWell() && !ui.DecorCatalogueOpen
			&& compare.controller.Session.Pending.Count == pendingBefore,
			$"a press on the faded {compare.collectName} in Place reaches it and does nothing (pressed {pressed?.name ?? "nothing"}; the catalogue {(ui.DecorCatalogueOpen ? "opened" : "stays shut")}; {compare.controller.Session.Pending.Count - pendingBefore} sent)");
		// Closes anything a stray press opened so the later steps start from a shut catalogue.
		if (ui.DecorCatalogueOpen)
		{
			ui.CloseDialogsForTest();
			ui.CloseDecorCatalogueForTest();
			yield return Frames(4);
		}
		// Remove a flower while it is plain: the unit comes back at once
		if (planted.Count > 3)
		{
			// The stock is zero here, so a returned unit brings it to exactly 1. After RemoveAt,
			// what was the fourth flower becomes planted[2].
			var taken = planted[2];
			compare.controller.Submit(new JObject { ["type"] = "decor.remove", ["cell"] = taken.Item1.index, ["n"] = taken.Item2 }, null, true);
			yield return compare.waitAction();
			Check(compare.stock() == 1, $"the removal of a healthy pua-kala returns its unit (count {compare.stock()}, want 1)");
			planted.RemoveAt(2);
		}
		if (planted.Count == 3)
		{
			// The first two flowers are collected together; the third is kept aside for a single
			// pressed Collect.
			compare.chosen = planted.Take(2).Select(p => (p.Item1.index, p.Item2)).ToList();
			var third = (planted[2].Item1.index, planted[2].Item2);
			compare.controller.SetDecorTool(DecorTool.Edit);
			compare.controller.SelectDecorManyForTest(compare.chosen);
			ui.ForceRefresh();
			yield return Frames(4);
			// A new flower has nothing to collect yet
			Check(!compare.controller.DecorCollectOffered, "Collect fades in the flowers' first season");
			var well0 = compare.collectWell();
			Check(well0 != null && !well0.enabledSelf, $"{compare.collectName} is there, faded ({(compare.collectWell() == null ? "none" : compare.collectWell().enabledSelf ? "on" : "faded")})");
			Check(compare.bar() == null, $"in Edit the bar's item shows no count ({compare.bar()?.text})");
			var rulePast = FallenTrees.RuleTime(compare.controller.World);
			Check(compare.state() == "decor-nothing-to-collect",
				$"a new flower has nothing to collect ({compare.state() ?? "ready"})");
			// Polls every two seconds for up to 720 s of real time until the pair reports no
			// reason, meaning ready; the rule-time difference goes into the message.
			var decorTimeout = Time.realtimeSinceStartup + 720f;
			while (compare.state() != null && Time.realtimeSinceStartup < decorTimeout)
				yield return new WaitForSecondsRealtime(2f);
			var seasons = FallenTrees.RuleTime(compare.controller.World) - rulePast;
			Check(compare.state() == null, $"both flowers give in a later bloom season (after {seasons / 1000} s of rule time; {compare.state() ?? "ready"})");
			ui.ForceRefresh();
			yield return Frames(4);
			Check(compare.controller.DecorCollectOffered, "Collect is offered for the selected blooming flowers");
			var well1 = compare.collectWell();
			Check(well1 != null && well1.enabledSelf, $"{compare.collectName} is on ({(compare.collectWell() == null ? "none" : compare.collectWell().enabledSelf ? "on" : "faded")})");
			if (saveShots)
				yield return SaveWindow($"flower-supply-edit-collect-{layoutName}");
			var beforeCollect = compare.stock();
			var goldBefore = compare.controller.DecorCollectedForTest;
			// The pot is sent without waiting, so it is still pending when Collect goes out. This
			// tests that Collect queues behind another action and is not blocked by it.
			compare.controller.Submit(new JObject
			{
				["type"] = "decor.place", ["cell"] = spots[5].index, ["item"] = "terracotta-pot", ["palette"] = 0,
				["x"] = 0, ["z"] = 0, ["yaw"] = 0
			}, null, true);
			int waiting = compare.controller.Session.Pending.Count;
			compare.controller.CollectDecor();
			// The stock predicted right after Collect, before any reply; it must later match the
			// authority's count.
			var afterCollect = compare.stock();
			var gained = compare.controller.DecorCollectedForTest - goldBefore;
			// Requires that something was already waiting and that the queue then grew by at least
			// two, one per selected flower.
			Check(waiting > 0 && !(compare.controller.Session.Pending.Count < waiting + 2),
				$"the two Collects went while another action waited ({waiting} waiting, then {compare.controller.Session.Pending.Count})");
			Check(gained >= 2, $"Collect took units from both flowers ({gained})");
			// The gain is counted against the stock the status line banked before the Collect was sent, so a
			// placement still in flight on a loaded machine does not fold into what Collect reports
			Check(compare.controller.DecorNote
				== $"Collected {gained} pua kala {(gained == 1 ? "seed" : "seeds")}. You have {beforeCollect + gained}.",
				$"the line counts from the store before the Collect ({compare.controller.DecorNote}; want {beforeCollect + gained})");
			// After the authority answers, both the settled count and the earlier prediction must
			// equal the pre-Collect stock plus the gain.
			yield return compare.waitAction();
			Check(compare.stock() == beforeCollect + gained && compare.stock() == afterCollect,
				$"Collect raises the count ({beforeCollect} to {compare.stock()}, predicted {afterCollect}, want {beforeCollect + gained})");
			var took = compare.stock() - beforeCollect;
			Check(compare.controller.DecorNote == $"Collected {took} pua kala {(took == 1 ? "seed" : "seeds")}. You have {compare.stock()}.",
				$"the status line says what Collect took ({compare.controller.DecorNote})");
			ui.ForceRefresh();
			yield return Frames(4);
			if (saveShots)
				yield return SaveWindow($"flower-supply-edit-collected-{layoutName}");
			// Every chosen flower must pass advanceKey; describeKey builds the failure text.
			Check(Enumerable.All(compare.chosen, compare.advanceKey),
				$"each flower gives once a season ({string.Join(", ", Enumerable.Select(compare.chosen, compare.describeKey))})");
			UnityEngine.Debug.Log($"PlayerSelfTest: flower supply: rule time {rulePast} to {FallenTrees.RuleTime(compare.controller.World)}; collected {compare.stock() - beforeCollect}");
			compare.controller.SelectDecorForTest(third.Item1, third.Item2);
			var readyAt = Time.realtimeSinceStartup + OfflineStartSeconds;
			// Waits up to OfflineStartSeconds, once per second, for the third flower to report no
			// reason, meaning it is ready.
			while (compare.keyState(third).Item1 != null && Time.realtimeSinceStartup < readyAt)
				yield return new WaitForSecondsRealtime(1f);
			ui.ForceRefresh();
			yield return Frames(30);
			var countBefore = compare.stock();
			var thirdWell = compare.collectWell();
			// Presses only an enabled well. Success needs the stock to rise and the third flower
			// to report nothing to collect afterwards.
			var pressedCollect = thirdWell != null && thirdWell.enabledSelf ? InterfaceClick.Click(thirdWell, EventModifiers.None, 1) : null;
			yield return compare.waitAction();
			Check(pressedCollect != null && pressedCollect == compare.collectWell() && compare.stock() > countBefore
				&& compare.keyState(third).Item1 == "decor-nothing-to-collect" && !ui.DecorCatalogueOpen,
				$"a press on {compare.collectName} collects from the third flower (count {countBefore} to {compare.stock()}; pressed {pressedCollect?.name ?? "nothing"}; "
				+ (compare.keyState(third).Item1 ?? "still ready") + "; the catalogue " + (ui.DecorCatalogueOpen ? "opened" : "stays shut") + ")");
		}
		// Reached both after the collect steps and when fewer than three flowers remained, so both
		// paths leave decor mode and unfreeze the animals.
		compare.controller.SetDecorMode(false);
		yield return SetAnimalsFrozen(false, "flower supply");
	}

	/// <summary>
	/// The flower supply's readings: the pua-kala stock, the bar's count, a hex's records, and
	/// whether the chosen flowers have something to collect at the rule time.
	/// </summary>
	private sealed class StockCompare
	{
		readonly PlayerSelfTest test;
		public SiteController controller;
		public World.SiteData site;
		public string collectName;
		public System.Collections.Generic.List<(string, long)> chosen;

		public StockCompare(PlayerSelfTest test) { this.test = test; }

		internal long stock() => Decor.Stock(controller.World, "pua-kala");

		// The count on the bar's item, while it shows.
		internal Label bar() => test.bootstrap.Interface.InterfaceRoot.Q<Label>(controller.TouchLayout ? "frame-decor-item-count" : "decor-item-count")
			is { } count && Displayed(count) ? count : null;

		internal JObject[] placements(World.SiteData.Cell cell) =>
			(Net.WorldCells.Hex(controller.World, cell.index)?["decor"]?["items"] as JArray)?.OfType<JObject>().ToArray() ?? new JObject[0];

		// Waits for the sent actions to be answered, 15 s at most.
		internal System.Collections.IEnumerator waitAction()
		{
			var until = Time.realtimeSinceStartup + 15f;
			while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until) yield return null;
			yield return Frames(2);
		}

		internal VisualElement collectWell() => test.bootstrap.Interface.InterfaceRoot.Q(collectName);

		// Why the flower has nothing to collect now (null when it has), and what it would give.
		internal (string, long) keyState((string, long) key)
		{
			var world = controller.World;
			var time = FallenTrees.RuleTime(world);
			return Decor.Collect(Net.WorldCells.Hex(world, key.Item1), key.Item1, key.Item2, time,
				() => SoilValue.Level(world, site, controller.Catalog, key.Item1, time), site.siteId, Decor.Lives(world, key.Item1));
		}

		internal string state() => chosen.Select(key => keyState(key).Item1).FirstOrDefault(code => code != null);

		// Collected this season: nothing more until the next.
		internal bool advanceKey((string, long) key) => keyState(key).Item1 == "decor-nothing-to-collect";

		internal string describeKey((string, long) key) => $"{key.Item1} n {key.Item2}: {keyState(key).Item1 ?? "ready"}";
	}
}
}
