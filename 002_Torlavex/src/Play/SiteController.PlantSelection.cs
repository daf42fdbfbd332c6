/*
 * Handles the end of a decorate drag on the site: it checks the press and the decor ghost, places
 * the orchid, and keeps a bounded newest-last list of placed orchids that undo walks backwards.
 * Plant picks live in the plantSelection set. Every gesture that changes the set bumps
 * PlantSelectionVersion. PlantSelectionNow prunes picks that are no longer present.
 * CollectablePicks then drops what the collect filter refuses, and that result feeds the seed
 * totals, the collect preview and the Collect job. The helpers branch on PlantRowsAreSpecies,
 * where picks are tally species keys across several cells rather than plant ids on one cell.
 * Ribbon calls only work under the launch switch, and each one sends a single action through
 * Submit.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
namespace Torlavex.Play {
	public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource {
		// MARK: Decorate — trees, pots, and stone walls.

		// Ends a decorate drag: the orchid lands where the press settled, or the player reads why not.
		void EndOrchidPress() {
			// The press fields are copied to locals and cleared before any check, so every return
			// path below leaves no press, miss flag or OrchidStop behind.
			var press = orchidPress;
			var missed = orchidPressMissed;
			orchidPress = null;
			orchidPressMissed = false;
			OrchidStop = null;
			// A miss, or no press at all, is refused at orchidMissedAt because there is no press
			// ghost position to show it at.
			if (missed || press == null) {
				OrchidRefused(orchidMissedAt, GameText.Problem("decor-tree-missing"));
				return;
			}
			if (press.Off) {
				OrchidRefused(press.Ghost, "Not placed.");
				return;
			}
			var g = DecorGhost;
			if (g == null) { OrchidRefused(press.Ghost, "Not placed."); return; }
			// A ghost problem goes out twice with the same DecorProblem text: once as a reported
			// problem and once as the note at the press.
			if (g.Value.problem != null) {
				ReportProblem(DecorProblem(g.Value.problem));
				OrchidRefused(press.Ghost, DecorProblem(g.Value.problem));
				return;
			}
			// What this orchid will be called if it is kept: the next number on that tree.
			var trunk = Torlavex.Net.WorldCells.Hex(World, g.Value.cell.index);
			// A missing cell, decor object or next value falls back to 1.
			var nameNumber = (long?)trunk?["decor"]?["next"] ?? 1;
			// Placement counts as done only if the DecorPlacedForTest counter rises across
			// PlaceDecor. Otherwise nothing is recorded, no hint is shown, and only the ghost is
			// hidden.
			var nPlaced = DecorPlacedForTest;
			PlaceDecor();
			if (DecorPlacedForTest > nPlaced) {
				orchidsPlaced.Add((g.Value.cell.index, nameNumber));
				// Only the newest 50 placements can be undone, so the 51st drops the entry at
				// index 0.
				if (orchidsPlaced.Count > 50) orchidsPlaced.RemoveAt(0);
				Feedback.Raise(Feedback.Kind.ActionSent);
				// The hint checks touch layout first, then Windows for Ctrl Z; every other
				// platform gets ⌘Z.
				bool windows = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
				SetOrchidNote(TouchLayout ? "Placed. Undo takes it back." : windows ? "Placed. Ctrl Z takes it back." : "Placed. ⌘Z takes it back.");
			}
			HideOrchidGhost();
		}

		/// <summary>
		/// Clears both ghost fields and the view's ghost, then raises Changed so listeners redraw.
		/// </summary>
		void HideOrchidGhost() {
			DecorGhost = null;
			OrchidHoldNow = null;
			View?.Decor?.HideGhost();
			Changed?.Invoke();
		}

		// What the player reads where that press would have put an orchid.
		void OrchidRefused(Vector3? at, string note) {
			Feedback.Raise(Feedback.Kind.Rejected);
			// OrchidNo is stamped with the spot and unscaled time only when a position is known;
			// the note and ghost reset happen either way.
			if (at != null) OrchidNo = (at.Value, Time.unscaledTime);
			SetOrchidNote(note);
			HideOrchidGhost();
		}

		/// <summary>
		/// The note expires OrchidNoteSeconds of unscaled time from now, so a zero time scale does
		/// not hold it on screen.
		/// </summary>
		void SetOrchidNote(string note) { OrchidNote = note; orchidNoteUntil = Time.unscaledTime + OrchidNoteSeconds; Changed?.Invoke(); }

		// One press takes off the newest orchid still on the tree. The recorded item's state is checked,
		// then decor.remove is sent for that pot.
		public void UndoOrchid() {
			// Walks from newest to oldest and removes each record as it is looked at. Records
			// whose item is gone from the world, or whose catalog entry is missing or not a tree
			// decoration, are dropped for good during the search.
			for (var i = orchidsPlaced.Count - 1; i >= 0; i--) {
				var rec = orchidsPlaced[i];
				orchidsPlaced.RemoveAt(i);
				var inWorld = DecorRecord(rec);
				if (inWorld == null) continue;
				if (!Decor.Catalog.TryGetValue((string)inWorld["item"] ?? "", out var entry) || !entry.OnTree) continue;
				// Only the first live tree item is acted on, and the method returns whether Submit
				// succeeded or not. A failed send therefore still uses up its record; only success
				// shows the note.
				if (Submit(new JObject { ["type"] = "decor.remove", ["cell"] = rec.cell, ["n"] = rec.n }).sent)
					SetOrchidNote("Taken back.");
				return;
			}
			// Reached only when the whole list ran out without a live tree item.
			ReportProblem("No orchid to take back.");
		}

		// What the toolbox says on the decorate tab: how to do the current drag. Null outside the orchid
		// gesture. A refusal tells you what to try, not just that it failed.
		public string OrchidStatus(bool touch) {
			// Precedence: a standing note beats a missed press, which beats the press's own state.
			// With no press, a ghost problem beats the generic hint.
			if (!OrchidGesture) return null;
			if (OrchidNote != null) return OrchidNote;
			if (orchidPressMissed) return GameText.Problem("decor-tree-missing");
			var press = orchidPress;
			if (press != null) {
				var what = OrchidHostName(press);
				if (press.Off) return touch ? "Lift to cancel, or slide back onto the " + what + "." : "Release to cancel, or drag back onto the " + what + ".";
				var g = DecorGhost;
				var problem = g?.problem;
				if (problem != null) return DecorProblem(problem);
				return touch ? "Slide over the " + what + ". Lift to place." : "Drag over the " + what + ". Release to place.";
			}
			{
				var g = DecorGhost;
				var problem = g?.problem;
				if (problem != null) return DecorProblem(problem);
			}
			return touch ? "Slide on a tree, stump, pot or wall. Lift to place." : "Drag on a tree, stump, pot or wall. Release to place.";
		}
		/// <summary>
		/// Trees, stumps and walls have fixed words. Anything else reads as the holder item's look
		/// name in lowercase, so a look named "Clay Pot" reads "clay pot"; a missing record or look
		/// falls back to "pot".
		/// </summary>
		string OrchidHostName(OrchidPress press) {
			var what = press.Kind switch {
				OrchidHostKind.Tree => "bark",
				OrchidHostKind.Stump => "stump",
				OrchidHostKind.Wall => "wall",
				_ => DecorRecord(press.Holder) is JObject trunk
						? Torlavex.Live.DecorLooks.LookOf((string)trunk["item"])?.Name?.ToLowerInvariant() ?? "pot"
						: "pot",
			};
			return what;
		}
		// The species on a placed orchid, for the History list. Null when the item is gone from the
		// world.
		public string DecorItemOf((string cell, long name) item) => (string)DecorRecord(item)?["item"];

		// The pose the cat needs and the press under the finger, for tests.
		public int? OrchidAimUpForTest => decorAimUp;
		public (OrchidHostKind kind, string tree, string stump, bool off)? OrchidPressForTest {
			get {
				var p = orchidPress;
				return p == null ? null : (p.Kind, p.Tree, p.Stump, p.Off);
			}
		}
		public (string cell, long name)? OrchidLastPlacedForTest =>
			orchidsPlaced.Count > 0 ? orchidsPlaced[orchidsPlaced.Count - 1] : null;

		// What the Plant tab moves.
		public IReadOnlyCollection<string> PlantSelection => plantSelection;

		// The standalone HUD's "is the panel stale?" signal. Any plant-selection gesture or a rebuild
		// that removes a picked plant bumps it.
		public int PlantSelectionVersion { get; private set; }

		/// <summary>
		/// With more than one cell selected, picks are treated as species keys from the tally
		/// instead of plant ids on one cell.
		/// </summary>
		public bool PlantRowsAreSpecies => selection.Count > 1;

		void ClearPlantSelection() {
			// An already empty set returns early so the version is not bumped and the HUD is not
			// marked stale for nothing.
			if (plantSelection.Count == 0) return;
			plantSelection.Clear();
			PlantSelectionVersion++;
			SyncSelectedResident();
		}
		public void PickPlant(string key, PlantPick pick, IEnumerable<string> speciesKeys = null) {
			if (string.IsNullOrEmpty(key)) return;
			// While moving, a pick hands over the arrows instead of editing the set, and the pick
			// mode is ignored.
			if (MoveHeld) { PickWhileMoving(key); return; }
			switch (pick) {
				case PlantPick.Toggle:
					// When Remove returns false the key was absent, so it is added instead.
					if (!plantSelection.Remove(key)) plantSelection.Add(key);
					break;
				case PlantPick.Species:
					plantSelection.Clear();
					// Species replaces the set and AddSpecies extends it. Either way the tapped
					// key is always added, and null speciesKeys leaves just that key.
					foreach (var k in speciesKeys ?? new[] { key }) plantSelection.Add(k);
					plantSelection.Add(key);
					break;
				case PlantPick.AddSpecies:
					foreach (var k in speciesKeys ?? new[] { key }) plantSelection.Add(k);
					plantSelection.Add(key);
					break;
				// Any other pick mode replaces the set with the single key.
				default:
					plantSelection.Clear();
					plantSelection.Add(key);
					break;
			}
			PlantSelectionVersion++;
			SyncSelectedResident();
			// Every change to the set cancels a pending raze confirmation.
			CancelRazeConfirmation();
			Changed?.Invoke();
		}

		// While the move arrows are held, a tap on another plant hands the arrows over to it; the same
		// plant keeps them. The pending move is dropped.
		void PickWhileMoving(string key) {
			// Tapping the plant that already has the arrows, or having no moving cell, does
			// nothing.
			if (key == movingPlantId || movingCell == null) return;
			var tree = SiteRules.MovableTree(Torlavex.Net.WorldCells.Hex(World, movingCell.index), key);
			// If the key is not a movable tree on the moving cell, the arrows stay where they
			// were. The problem text comes from MoveTreeProblem, or OnlyPlantedTrees when that
			// gives null.
			if (tree == null) { ReportProblem(MoveTreeProblem(movingCell, key, null) ?? OnlyPlantedTrees); return; }
			// The pending move and its preview are cleared before the arrows change hands.
			pendingMove = null;
			View?.PreviewMove(null, null, default);
			movingPlantId = key;
			plantSelection.Clear();
			plantSelection.Add(key);
			PlantSelectionVersion++;
			// The resident is set directly here rather than through SyncSelectedResident.
			SelectedResidentId = key;
			CancelRazeConfirmation();
			Changed?.Invoke();
		}

		// The panel's checkboxes set the whole picked set in one gesture.
		public void SetPlantSelection(IEnumerable<string> keys) {
			plantSelection.Clear();
			// A null sequence empties the selection, and null or empty keys are skipped.
			foreach (var key in keys ?? Enumerable.Empty<string>())
				if (!string.IsNullOrEmpty(key)) plantSelection.Add(key);
			PlantSelectionVersion++;
			SyncSelectedResident();
			CancelRazeConfirmation();
			Changed?.Invoke();
		}

		// With one cell and one plant picked, that plant becomes the selected resident.
		void SyncSelectedResident() {
			// The resident stays unchanged in species mode, with no selected cell, with zero or
			// several picks, or when the pick is not a resident of the cell.
			if (selection.Count != 1 || SelectedCell == null || plantSelection.Count != 1) return;
			var id = plantSelection.First();
			if (SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World, SelectedCell.index)).Any(p => (string)p["id"] == id))
				SelectedResidentId = id;
		}

		// The single picked trunk if it lies free on the cell, else null.
		public string TrunkPick(Cell cell) {
			// Going through PlantSelectionNow prunes stale picks before the single-pick check.
			var picked = PlantSelectionNow();
			if (picked.Count != 1 || cell == null) return null;
			var id = picked.First();
			return FallenTrees.FreeTrunks(Torlavex.Net.WorldCells.Hex(World, cell.index), Site?.siteId,
					FallenTrees.RuleTime(World)).Any(trunk => (string)trunk["id"] == id) ? id : null;
		}

		// The picks the toolbox acts on right now: within the current tab and still present.
		public HashSet<string> PlantSelectionNow() {
			var live = new HashSet<string>(StringComparer.Ordinal);
			if (plantSelection.Count == 0) return live;
			// In species mode a pick survives only while Tally.Kinds has its key. In cell mode,
			// residents, free trunks and "wild:"-prefixed ground cover on the selected cell
			// survive. With neither species mode nor a selected cell, every pick is pruned.
			if (PlantRowsAreSpecies) {
				foreach (var id in plantSelection)
					if (Tally.Kinds.ContainsKey(id)) live.Add(id);
			} else if (SelectedCell != null) {
				var host = Torlavex.Net.WorldCells.Hex(World, SelectedCell.index);
				foreach (var plant in SiteRules.Residents(host)) if (plantSelection.Contains((string)plant["id"])) live.Add((string)plant["id"]);
				foreach (var trunk in FallenTrees.FreeTrunks(host, Site?.siteId, FallenTrees.RuleTime(World))) if (plantSelection.Contains((string)trunk["id"])) live.Add((string)trunk["id"]);
				// Ground cover shows in this tab's own rows.
				foreach (var species in GroundCoverSlots.WildSpeciesNow(SelectedCell, host, Catalog))
					if (plantSelection.Contains("wild:" + species)) live.Add("wild:" + species);
			}
			// Pruning rewrites plantSelection as a side effect and bumps the version. For example,
			// three picks with one plant cut down give a live set of 2, and the stored set shrinks
			// to 2.
			if (live.Count != plantSelection.Count) {
				plantSelection.IntersectWith(live);
				PlantSelectionVersion++;
			}
			return live;
		}

		// Everything the picked plants the collect filter keeps would add up to, by species.
		public Dictionary<string, int> PlantSelectionSeeds() {
			var totals = new Dictionary<string, int>(StringComparer.Ordinal);
			// Only picks that survive both pruning and the collect filter are counted.
			var picked = CollectablePicks(PlantSelectionNow(), out _);
			if (picked.Count == 0) return totals;
			if (PlantRowsAreSpecies) {
				foreach (var id in picked) if (Tally.Kinds.TryGetValue(id, out var kind) && kind.Seeds > 0)
					totals[kind.Species] = totals.GetValueOrDefault(kind.Species) + kind.Seeds;
				return totals;
			}
			// SelectedCell is non-null here, because in cell mode PlantSelectionNow keeps picks
			// only when a cell is selected.
			var hex = SelectedCell;
			var trees = Torlavex.Net.WorldCells.Hex(World, hex.index);
			foreach (var plant in SiteRules.Residents(trees)) {
				if (!picked.Contains((string)plant["id"])) continue;
				// Missing seeds count as 0 and are skipped. Totals are summed by species, so
				// picked oaks with 3 and 4 seeds give oak 7.
				var seeds = (int?)plant["seeds"] ?? 0;
				if (seeds > 0) totals[(string)plant["species"]] =
					totals.GetValueOrDefault((string)plant["species"]) + seeds;
			}
			// Wild seeds are counted only with a positive step time and a catalog entry for the
			// species.
			var now = Torlavex.Net.WorldAnchors.StepTime(World);
			foreach (var species in GroundCoverSlots.WildSpeciesNow(hex, trees, Catalog)) {
				if (!picked.Contains("wild:" + species)) continue;
				if (!(Catalog.Get(species) is { } spec) || now <= 0) continue;
				var ripe = SiteRules.WildSeedsAvailable(World, hex.index, species, spec, now);
				if (ripe > 0) totals[species] = totals.GetValueOrDefault(species) + ripe;
			}
			return totals;
		}
		// What a collect would carry: how much it takes per species and how much is held, plus the
		// number of plants it reaches.
		public Dictionary<string, (int take, int held)> PlantSelectionCollect(long fractionBp, out int targets) {
			// targets counts only picks that contribute seeds, not every pick.
			targets = 0;
			var totals = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
			void Add(string species, int take, int held) {
				var now = totals.GetValueOrDefault(species);
				totals[species] = (now.Item1 + take, now.Item2 + held);
			}
			var picked = CollectablePicks(PlantSelectionNow(), out _);
			if (picked.Count == 0) return totals;
			if (PlantRowsAreSpecies) {
				foreach (var id in picked) if (Tally.Kinds.TryGetValue(id, out var kind) && kind.Seeds > 0) {
					targets++; Add(kind.Species, kind.CollectTake, kind.Seeds);
				}
				return totals;
			}
			var hex = SelectedCell;
			var trees = Torlavex.Net.WorldCells.Hex(World, hex.index);
			foreach (var plant in SiteRules.Residents(trees)) {
				if (!picked.Contains((string)plant["id"])) continue;
				var seeds = (int?)plant["seeds"] ?? 0;
				if (seeds <= 0) continue;
				targets++; Add((string)plant["species"], (int)SiteRules.CollectTake(seeds, fractionBp), seeds);
			}
			var now = Torlavex.Net.WorldAnchors.StepTime(World);
			foreach (var species in GroundCoverSlots.WildSpeciesNow(hex, trees, Catalog)) {
				if (!picked.Contains("wild:" + species)) continue;
				if (!(Catalog.Get(species) is { } spec) || now <= 0) continue;
				var ripe = SiteRules.WildSeedsAvailable(World, hex.index, species, spec, now);
				if (ripe > 0) { targets++; Add(species, (int)SiteRules.CollectTake(ripe, fractionBp), ripe); }
			}
			return totals;
		}

		// The line after a collect filter refuses picked plants.
		public static string CollectFilterSkipsPicks(int skipped) =>
			"The collect filter skips the picked invasive " + (skipped == 1 ? "plant" : "plants") + ". Set it to All to collect " + (skipped == 1 ? "it" : "them") + ".";
		// How many picked plants the collect filter skips right now.
		public int PlantSelectionSkippedByFilter() {
			CollectablePicks(PlantSelectionNow(), out var skipped);
			return skipped;
		}
		// Drops picked plants the collect filter refuses, counting them out.
		HashSet<string> CollectablePicks(HashSet<string> picked, out int skipped) {
			skipped = 0;
			// The "all" filter returns the incoming set instance itself, and skipped stays 0.
			if (picked.Count == 0 || CollectFilter == "all") return picked;
			var kept = new HashSet<string>(StringComparer.Ordinal);
			var residents = PlantRowsAreSpecies || SelectedCell == null ? null : SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World, SelectedCell.index));
			foreach (var key in picked) {
				// A "wild:" prefix is stripped (5 characters), a species-mode key is already the
				// species, and anything else is looked up among the cell's residents. A pick with
				// no species found, such as a free trunk, is kept.
				var species = key.StartsWith("wild:", StringComparison.Ordinal) ? key.Substring(5)
						: PlantRowsAreSpecies ? key
						: (string)residents?.FirstOrDefault(plant => (string)plant["id"] == key)?["species"];
				// A species with no catalog entry or no status is judged as "native".
				if (species != null && !SiteRules.CollectFilterSelects(Catalog?.Get(species)?.Status() ?? "native", CollectFilter)) {
					skipped++;
					continue;
				}
				kept.Add(key);
			}
			return kept;
		}

		// Primary slot "Collect". One cell keeps the single-square action; several cells send the
		// collector around gathering the picked species.
		void CollectPlantSelection(HashSet<string> picked) {
			// Collect banks the credit, so it is refused while the bank is out of reach.
			if (!BankAvailable) {
				ReportProblem(GameText.Problem("Server unavailable"));
				return;
			}
			if (PlantRowsAreSpecies) {
				// One trip over the picked squares that have ripe seeds.
				var haveSeeds = selection.Where(Site.CellsByIndex.ContainsKey).Select(id => Site.CellsByIndex[id])
						.Where(cell => SiteRules.CollectBySpecies(World, cell, picked, Catalog).Seeds > 0).ToList();
				if (haveSeeds.Count == 0) {
					ReportProblem("The picked plants have no ripe seeds yet.");
					return;
				}
				// The trip starts from the hover point, else the selection's center, else the
				// origin.
				var from = HoverPoint ?? SelectionCenter() ?? Vector2.zero;
				// Nearest-first order from the pointer or the selection's center.
				var indexes = ActionJobs.OrderByDistance(haveSeeds, from.x, from.y)
						.Select(cell => cell.index).ToList();
				StartJob(JobVerb.Collect, indexes, new JobOptions {
					CollectAll = CollectAll,
					OnlySpecies = picked.OrderBy(key => key, StringComparer.Ordinal).ToList(),
				});
				return;
			}
			var cell = SelectedCell;
			var trees = Torlavex.Net.WorldCells.Hex(World, cell.index);
			// The picked names that are plants here with seeds, in cell order.
			var seedSet = SiteRules.Residents(trees)
					.Where(plant => picked.Contains((string)plant["id"]) && (int?)plant["seeds"] is > 0)
					.Select(plant => (string)plant["id"]).ToList();
			var now = Torlavex.Net.WorldAnchors.StepTime(World);
			foreach (var species in GroundCoverSlots.WildSpeciesNow(cell, trees, Catalog)) {
				if (!picked.Contains("wild:" + species)) continue;
				if (!(Catalog.Get(species) is { } spec) || now <= 0) continue;
				if (SiteRules.WildSeedsAvailable(World, cell.index, species, spec, now) > 0) seedSet.Add("wild:" + species);
			}
			if (seedSet.Count == 0) {
				ReportProblem("The selected plants have no ripe seeds yet.");
				return;
			}
			// A single-cell job with one pick set holding every id and wild key that has seeds.
			StartJob(JobVerb.Collect, new List<string> { cell.index }, new JobOptions {
				CollectAll = CollectAll,
				PickSets = new[] { seedSet },
			});
		}

		// The standalone HUD's Raze button, aimed at the hex where the picks are.
		void RazePlants(Cell hex, IReadOnlyCollection<string> keys) {
			long now = Torlavex.Net.WorldAnchors.StepTime(World);
			// Picks already gone are refused first; then the raze filter may keep every remaining pick.
			if (RazeConfirmationView.RemovedBy(Catalog, World, new[] { hex }, keys, false, "all", now).Count == 0) { ReportProblem("The selected plants are gone already."); return; }
			var ids = RazeConfirmationView.RemovedBy(Catalog, World, new[] { hex }, keys, false, RazeFilter, now).Select(plant => (string)plant["id"]).ToList();
			if (ids.Count == 0) { ReportProblem(RazeFilterKeepsPicks); return; }
			StartJob(JobVerb.Raze, new List<string> { hex.index }, new JobOptions { PickSets = new[] { ids } });
		}

		// MARK: Ribbons — tying, restyling, untying a ribbon on one plant.

		// Test switch (-selfTest -ribbonTest): ribbons are off in every other run.
		public static bool RibbonsOn => ribbonsOn ??= LaunchArguments.Has("-selfTest") && LaunchArguments.Has("-ribbonTest");

		// Per-plant ribbon, or null when there is none or ribbons are off.
		public Ribbons.Ribbon? RibbonOf(string plantId) => RibbonsOn ? Ribbons.Of(World, plantId) : null;

		// Whether a ribbon can be tied: a plant of that id stands among the cell's trees.
		public bool CanTieRibbon(Cell cell, string plantId) =>
			RibbonsOn && cell != null && plantId != null &&
			Torlavex.Net.WorldCells.Hex(World, cell.index)?["plants"]?["trees"] is JArray trees &&
			trees.Any(plant => plant is JObject p && (string)p["id"] == plantId);

		// Where the panel's Tie cell fires: a single-picked plant (or the selected resident when nothing
		// is picked) on the one selected cell, while the move arrows are not held.
		public (Cell cell, string plantId)? RibbonTarget {
			get {
				if (selection.Count != 1 || SelectedCell == null || MoveHeld) return null;
				// One pick is the target, and no pick falls back to SelectedResidentId. Several
				// picks give null, so CanTieRibbon refuses.
				var plantId = plantSelection.Count == 1 ? plantSelection.First()
						: plantSelection.Count == 0 ? SelectedResidentId : null;
				return CanTieRibbon(SelectedCell, plantId) ? (SelectedCell, plantId) : null;
			}
		}
		// Ribbons tied this session.
		public int RibbonsTied { get; private set; }

		// A fresh ribbon in the first color and style. Refused off the rules or when one is already tied.
		public bool TieRibbon(Cell cell, string plantId) {
			// A plant that already has a ribbon is refused, so tying never restyles.
			if (!CanTieRibbon(cell, plantId) || RibbonOf(plantId).HasValue) return false;
			if (!Submit(Ribbons.Action(cell.index, plantId,
					new Ribbons.Ribbon(Ribbons.Colors[0], Ribbons.Styles[0], null)), null, false).sent) return false;
			// The count and the sound follow only a successful submit.
			RibbonsTied++;
			Tones.Flutter(1f);
			return true;
		}
		// Recolor, restyle, and/or rename a tied ribbon in one action.
		public bool ChangeRibbon(Cell cell, string plantId, string? color = null, string? style = null,
				string? name = null) {
			if (cell == null) return false;
			var old = RibbonOf(plantId);
			if (old == null) return false;
			// Null arguments keep the old values, and a given name is passed through
			// Ribbons.CleanName.
			var next = new Ribbons.Ribbon(color ?? old.Value.Color, style ?? old.Value.Style,
					name == null ? old.Value.Name : Ribbons.CleanName(name));
			// An unchanged ribbon returns true without sending anything.
			if (next.Equals(old.Value)) return true;
			bool ok = Submit(Ribbons.Action(cell.index, plantId, next)).sent;
			// The flutter plays only when color or style actually changed, not for a rename alone.
			if (ok && ((color != null && color != old.Value.Color) || (style != null && style != old.Value.Style))) Tones.Flutter(0.6f);
			return ok;
		}
		// Take the plant's ribbon off.
		public bool UntieRibbon(Cell cell, string plantId) =>
			cell != null && RibbonOf(plantId) is not null ? Submit(Ribbons.Action(cell.index, plantId, null)).sent : false;
	}
}
