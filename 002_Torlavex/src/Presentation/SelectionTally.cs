/*
 * Keeps running totals over the selected hexes by storing what each hex added and subtracting
 * exactly that before a hex is counted again, so a recount is a Remove of the old entry followed
 * by a fresh Count. Update is the only entry point: it works out which hexes to recount from the
 * collect filter, the world change log, the fence post list, wild harvest marks and seed clocks.
 * It then recounts them at once or queues them and drains the queue under a time budget over later
 * calls. The scratch collections are instance fields reused by every Count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.Presentation {
	/// <summary>Roll-ups for the open selection: poor hexes, fence posts, kinds and collectible seeds.</summary>
	public sealed class SelectionTally {
		/// <summary>Whether recounts of more than a batch of hexes are spread over frames, BudgetMs
		/// at a time. The launch argument -selectionTally now turns it off.</summary>
		public static bool Spool = LaunchArguments.Value("-selectionTally") != "now";
		public static double BudgetMs = 3.0;
		/// <summary>
		/// Largest set of changed hexes that CountNowOrLater recounts in the same call; a larger
		/// set is queued when Spool is on.
		/// </summary>
		const int AtOnce = 64;
		/// <summary>
		/// Counted hexes by id, each holding its own contribution so Remove can subtract it
		/// exactly.
		/// </summary>
		readonly Dictionary<string, Hex> hexes = new Dictionary<string, Hex>(StringComparer.Ordinal);
		readonly Dictionary<string, Kind> kinds = new Dictionary<string, Kind>(StringComparer.Ordinal);
		readonly Dictionary<string, int> collect = new Dictionary<string, int>(StringComparer.Ordinal);
		readonly Dictionary<string, int> collectTake = new Dictionary<string, int>(StringComparer.Ordinal);
		readonly HashSet<string> posts = new HashSet<string>(StringComparer.Ordinal);
		/// <summary>
		/// Weak, so an old world can still be collected; once it is, TryGetTarget fails and Update
		/// recounts everything.
		/// </summary>
		readonly WeakReference<JObject> lastWorld = new WeakReference<JObject>(null);
		JToken lastPosts, lastHarvests;
		int selectionVersion = -1;
		string filter;
		/// <summary>
		/// Starts at 10000, the same default as Update's parameter, so the first call does not see
		/// a fraction change.
		/// </summary>
		long fractionBp = 10000;
		/// <summary>
		/// Earliest DueAt among the counted wild hexes; long.MaxValue when none has a seed clock
		/// running.
		/// </summary>
		long nextDue = long.MaxValue;
		/// <summary>
		/// Queue of ids to recount, read from index head so the front is never removed; pendingSet
		/// keeps each id in it only once.
		/// </summary>
		readonly List<string> pending = new List<string>();
		readonly HashSet<string> pendingSet = new HashSet<string>(StringComparer.Ordinal);
		/// <summary>
		/// Selected hexes that are queued but not yet counted, so Hexes covers the whole selection
		/// before the queue drains.
		/// </summary>
		readonly HashSet<string> joining = new HashSet<string>(StringComparer.Ordinal);
		readonly Stopwatch watch = new Stopwatch();
		string region = "hawaii";
		int head;
		ICollection<string> selected;
		readonly HashSet<string> wildHexes = new HashSet<string>(StringComparer.Ordinal);
		/// <summary>
		/// Scratch list of ids to recount, cleared before each use.
		/// </summary>
		readonly List<string> due = new List<string>();
		readonly HashSet<string> readPosts = new HashSet<string>(StringComparer.Ordinal);
		/// <summary>
		/// Per-call scratch for Count; the order lists keep rows in first-seen order.
		/// </summary>
		readonly Dictionary<string, (int residents, int seeds, int take)> kindSums = new Dictionary<string, (int residents, int seeds, int take)>(StringComparer.Ordinal);
		readonly List<string> kindOrder = new List<string>();
		readonly List<string> wildCollect = new List<string>();
		readonly Dictionary<string, (int seeds, int taken)> takenSums = new Dictionary<string, (int seeds, int taken)>(StringComparer.Ordinal);
		readonly List<string> takenOrder = new List<string>();

		public int Hexes => hexes.Count + joining.Count;
		public int Pending => pending.Count - head;
		public int Poor { get; private set; }
		public int FencePosts { get; private set; }
		/// <summary>Seeds the collect filter selects in the open selection.</summary>
		public int CollectSeeds { get; private set; }
		/// <summary>The part of those seeds taken at the collect fraction.</summary>
		public int CollectTakeSeeds { get; private set; }
		/// <summary>Seed sources the filter left out of those two counts.</summary>
		public int CollectSkipped { get; private set; }
		public int Counted { get; private set; }
		/// <summary>Residents by species and wild species in the open selection.</summary>
		public IReadOnlyDictionary<string, Kind> Kinds => kinds;
		/// <summary>Seeds the collect filter selects in the open selection, by species.</summary>
		public IReadOnlyDictionary<string, int> CollectBySpecies => collect;
		/// <summary>What that take becomes, by species, at the current filter fraction.</summary>
		public IReadOnlyDictionary<string, int> CollectTakeBySpecies => collectTake;

		/// <summary>One counted kind. Resident rows are keyed by their species; wild rows are
		/// keyed "wild:" followed by the species.</summary>
		public sealed class Kind {
			public string Key, Species;
			public bool Wild;
			public int Count, Seeds, CollectTake;
		}

		/// <summary>
		/// What one hex added to the totals, kept so the same amounts can be subtracted later.
		/// </summary>
		sealed class Hex {
			public readonly List<(string key, string species, bool wild, int n, int seeds, int take)> Kinds = new List<(string, string, bool, int, int, int)>();
			public readonly List<(string species, int seeds, int taken)> Collect = new List<(string, int, int)>();
			public long DueAt = long.MaxValue;
			public bool Poor, Post, Wild;
			public int Skipped;
			/// <summary>
			/// Copy of this hex's wildHarvests mark at count time, compared in Update to find hexes
			/// whose mark moved.
			/// </summary>
			public Newtonsoft.Json.Linq.JToken Harvest;
		}
		static long StepTime(JObject world) => WorldAnchors.StepTime(world);

		public void Update(JObject world, SiteData site, SpeciesCatalog catalog, IReadOnlyCollection<string> selection, int version, string collectFilter, long collectFractionBp = 10000) {
			region = site?.Region ?? "hawaii";
			// Disposed when Update returns, including on the early return below.
			using var __perf = PerfMarkers.SelectionTally.Auto();
			Counted = 0;
			// With no site nothing changes and Counted stays zero.
			if (site == null) return;
			bool filterChanged = collectFilter != filter || collectFractionBp != fractionBp;
			filter = collectFilter;
			fractionBp = collectFractionBp;
			// Changes since the last world name the hexes to recount; when they cannot be named, everything is recounted.
			HashSet<string> dirty = null;
			bool truncated = false;
			// A new world reference with an unchanged filter asks the change log for the touched
			// hexes; if the old world is gone or the log cannot answer, filterChanged is set and
			// every hex is queued.
			if (!(lastWorld.TryGetTarget(out var previous) && ReferenceEquals(previous, world)) && !filterChanged) {
				if (previous == null || !WorldChange.TryGetSince(previous, world, out dirty, out truncated, true)) filterChanged = true;
			}
			lastWorld.SetTarget(world);
			var posts = world?["fencePosts"];
			// A truncated change list or a filter change also rereads posts, since the list may
			// have changed without a new token.
			if (!ReferenceEquals(posts, lastPosts) || truncated || filterChanged) {
				lastPosts = posts;
				// Only when the post set really changed are FencePosts and every stored hex's Post
				// flag rebuilt, so later subtractions stay consistent.
				if (ReadPosts(posts)) {
					FencePosts = 0;
					foreach (var id in hexes.Keys) if (this.posts.Contains(id)) FencePosts++;
					foreach (var (id, hex) in hexes) hex.Post = this.posts.Contains(id);
				}
			}
			var harvests = world?["wildHarvests"];
			bool harvestsChanged = !ReferenceEquals(harvests, lastHarvests) || truncated;
			lastHarvests = harvests;
			if (version != selectionVersion || selected == null) {
				selectionVersion = version;
				// A selection that is not an ICollection is copied to a list so Contains can be
				// used below.
				selected = selection as ICollection<string> ?? new List<string>(selection);
				due.Clear();
				// Ids are gathered first and removed after, since Remove edits hexes while it is
				// being enumerated.
				foreach (var id in hexes.Keys) if (!selected.Contains(id)) due.Add(id);
				foreach (var id in due) Remove(id);
				joining.RemoveWhere(id => !selected.Contains(id));
				foreach (string id in selection) {
					// Ids already counted or not in the site's cells never join.
					if (hexes.ContainsKey(id) || !site.CellsByIndex.ContainsKey(id)) continue;
					if (joining.Add(id)) Enqueue(id);
				}
			}
			if (filterChanged) {
				// A filter or fraction change is always queued, even for a few hexes.
				foreach (string id in hexes.Keys) Enqueue(id);
			} else {
				if (dirty != null) {
					due.Clear();
					// Walks whichever of the two sets is smaller.
					if (dirty.Count < hexes.Count) {
						foreach (string id in dirty) if (hexes.ContainsKey(id)) due.Add(id);
					} else {
						foreach (string id in hexes.Keys) if (dirty.Contains(id)) due.Add(id);
					}
					CountNowOrLater(world, site, catalog);
				}
				if (harvestsChanged || StepTime(world) >= nextDue) {
					// Recount only the marks that moved and the ones whose clock has run out.
					due.Clear();
					long now = StepTime(world);
					foreach (string id in wildHexes) {
						if (!hexes.TryGetValue(id, out var prev)) continue;
						// Skips a wild hex unless its clock has run out or, with harvests changed,
						// its mark differs from the stored copy.
						if (prev.DueAt > now && !(harvestsChanged && !JToken.DeepEquals(harvests?[id], prev.Harvest))) continue;
						due.Add(id);
					}
					CountNowOrLater(world, site, catalog);
				}
			}
			if (Pending > 0) {
				watch.Restart();
				int handled = 0;
				while (head < pending.Count) {
					// The clock is read only every eighth hex and never before the first, so each
					// call makes progress; with Spool off the whole queue is drained.
					if (Spool && handled > 0 && (handled & 7) == 0 && watch.Elapsed.TotalMilliseconds >= BudgetMs) break;
					string id = pending[head++];
					pendingSet.Remove(id);
					// Deselected ids were already removed on deselection, so they are dropped
					// without a recount.
					if (!selected.Contains(id)) continue;
					joining.Remove(id);
					Recount(id, world, site, catalog);
					handled++;
				}
				// Once drained, the list is cleared and head reset so the queue does not grow
				// across calls.
				if (head >= pending.Count) {
					pending.Clear();
					head = 0;
				}
			}
			nextDue = long.MaxValue;
			// Recomputed on every call from the stored hexes, so hexes removed above no longer
			// hold it back.
			foreach (string id in wildHexes) if (hexes.TryGetValue(id, out var h) && h.DueAt < nextDue) nextDue = h.DueAt;
		}
		bool Enqueue(string id) {
			// Returns false when the id is already queued.
			if (!pendingSet.Add(id)) return false;
			pending.Add(id);
			return true;
		}
		void CountNowOrLater(JObject world, SiteData site, SpeciesCatalog catalog) {
			// Up to AtOnce hexes, or any number with Spool off, are recounted now; more are queued
			// for the budgeted drain.
			if (!Spool || due.Count <= AtOnce) {
				foreach (string id in due) Recount(id, world, site, catalog);
			} else {
				foreach (string id in due) Enqueue(id);
			}
		}
		bool ReadPosts(JToken token) {
			readPosts.Clear();
			// Only string entries count; a missing or non-array token reads as no posts.
			if (token is JArray list) foreach (var child in list) if (child.Type == JTokenType.String) readPosts.Add((string)child);
			if (readPosts.SetEquals(posts)) return false;
			posts.Clear();
			posts.UnionWith(readPosts);
			return true;
		}
		void Recount(string id, JObject world, SiteData site, SpeciesCatalog catalog) {
			Remove(id);
			// A hex missing from the site's cells ends up removed and not counted again.
			if (!site.CellsByIndex.TryGetValue(id, out var cell)) return;
			Count(id, cell, world, catalog);
		}
		void Count(string id, SiteData.Cell cell, JObject world, SpeciesCatalog catalog) {
			// Counts hexes handled in this Update call.
			Counted++;
			var hex = WorldCells.Hex(world, id);
			var entry = new Hex {
				Poor = SoilValue.Level(hex, catalog, region, StepTime(world), cell.soil) < 0,
				Post = posts.Contains(id)
			};
			string chosen = filter ?? "non-invasive";
			kindSums.Clear(); kindOrder.Clear();
			takenSums.Clear(); takenOrder.Clear();
			wildCollect.Clear();
			foreach (var plant in SiteRules.Residents(hex)) {
				string speciesId = (string)plant["species"];
				// Negative seed values add nothing to the sums, and a plant with zero or fewer
				// seeds is neither skipped nor taken.
				int seeds = (int?)plant["seeds"] ?? 0, carried = Math.Max(0, seeds);
				int taken = carried > 0 ? (int)SiteRules.CollectTake(carried, fractionBp) : 0;
				if (speciesId != null) {
					kindSums.TryGetValue(speciesId, out var sum);
					// A zero resident count marks the first plant of its species, fixing row
					// order.
					if (sum.residents == 0) kindOrder.Add(speciesId);
					kindSums[speciesId] = (sum.residents + 1, sum.seeds + carried, sum.take + taken);
				}
				if (seeds <= 0) continue;
				// Plants with no species are judged as native.
				string status = speciesId != null ? catalog?.Get(speciesId)?.Status("hawaii") ?? "native" : "native";
				if (!SiteRules.CollectFilterSelects(status, chosen)) entry.Skipped++;
				else Take(speciesId, seeds, taken);
			}
			foreach (string key in kindOrder) {
				var sum = kindSums[key];
				entry.Kinds.Add((key, key, false, sum.residents, sum.seeds, sum.take));
			}
			// nextEcologyAt being an integer enables the wild collection pass below, read at the
			// current step time.
			long now = StepTime(world);
			long? lastVisited = world?["nextEcologyAt"]?.Type == JTokenType.Integer ? (long?)now : null;
			var species = GroundCoverSlots.WildSpeciesNow(cell, hex, catalog);
			if (species.Count > 0) { entry.Wild = true; entry.Harvest = world?["wildHarvests"]?[id]?.DeepClone(); }
			foreach (string key in species) {
				var sp = catalog?.Get(key);
				// With no catalog entry or a step time of zero or less, the wild row reports no
				// seeds.
				int seeds = sp == null || now <= 0 ? 0 : SiteRules.WildSeedsAvailable(world, id, key, sp, now, "hawaii");
				int taken = seeds > 0 ? (int)SiteRules.CollectTake(seeds, fractionBp) : 0;
				// Each wild species adds a count of one per hex.
				entry.Kinds.Add(($"wild:{key}", key, true, 1, seeds, taken));
				if (sp != null && lastVisited is long now0 && now0 >= 0 && GroundCoverSlots.WildPresent(cell, hex, sp)) wildCollect.Add(key);
				if (sp == null) continue;
				long? marked = SiteRules.WildSeedClock(world, id, key);
				if (marked is not long seedAt) continue;
				var (cap, period) = SiteRules.WildSeedProfile(sp, "hawaii");
				// A species already at its cap sets no due time.
				if (seeds >= cap) continue;
				// Example: seedAt 100, period 30, now 175 gives (175 - 100) / 30 = 2, so the hex
				// is due at 100 + 3 × 30 = 190; before the mark, at now 90, it is due at 130.
				long due = Math.Max(0, (now - seedAt) / period);
				entry.DueAt = Math.Min(entry.DueAt, now < seedAt ? seedAt + period : seedAt + (due + 1) * period);
			}
			// Wild seeds present now, taken under the same filter as the residents'.
			if (wildCollect.Count > 0) {
				// Sorted so wild species enter the collect rows in a fixed order.
				wildCollect.Sort(string.CompareOrdinal);
				foreach (string key in wildCollect) {
					var sp = catalog.Get(key);
					// When now is positive the seeds come from the rows built above; otherwise
					// they are read at the lastVisited value.
					int seeds = now > 0 ? FindWildSeeds(entry, key) : SiteRules.WildSeedsAvailable(world, id, key, sp, lastVisited!.Value, "hawaii");
					if (seeds < 1) continue;
					if (!SiteRules.CollectFilterSelects(sp.Status("hawaii"), chosen)) entry.Skipped++;
					else Take(key, seeds, (int)SiteRules.CollectTake(seeds, fractionBp));
				}
			}
			foreach (string key in takenOrder) {
				var c = takenSums[key];
				entry.Collect.Add((key, c.seeds, c.taken));
			}
			// The new entry replaces the one Recount removed.
			Add(id, entry, 1);
		}
		void Take(string species, int seeds, int taken) {
			// Seeds from plants with no species are dropped here, so they count neither as taken
			// nor as skipped.
			if (species == null) return;
			takenSums.TryGetValue(species, out var c);
			// Every caller passes seeds above zero, so a zero sum marks the species' first
			// appearance.
			if (c.seeds == 0) takenOrder.Add(species);
			takenSums[species] = (c.seeds + seeds, c.taken + taken);
		}
		/// <summary>The wild seeds the recount above put in the hex, so the collection pass
		/// reads each mark once rather than once per species.</summary>
		static int FindWildSeeds(Hex hex, string species) {
			foreach (var kind in hex.Kinds) if (kind.wild && kind.species == species) return kind.seeds;
			return 0;
		}
		void Remove(string id) {
			if (!hexes.TryGetValue(id, out var old)) return;
			Add(id, old, -1);
		}
		/// <summary>
		/// A sign of 1 stores the hex and adds its amounts; -1 drops it and subtracts the same
		/// stored amounts.
		/// </summary>
		void Add(string id, Hex hex, int sign) {
			if (sign > 0) hexes[id] = hex; else hexes.Remove(id);
			if (hex.Wild) { if (sign > 0) wildHexes.Add(id); else wildHexes.Remove(id); }
			if (hex.Poor) Poor += sign;
			if (hex.Post) FencePosts += sign;
			foreach (var (key, species, wild, n, seeds, take) in hex.Kinds) {
				if (!kinds.TryGetValue(key, out var current)) kinds[key] = current = new Kind { Key = key, Species = species, Wild = wild };
				current.Count += sign * n;
				current.Seeds += sign * seeds;
				current.CollectTake += sign * take;
				// Rows whose count falls to zero leave the map and are rebuilt when next added.
				if (current.Count <= 0) kinds.Remove(key);
			}
			foreach (var (species, seeds, taken) in hex.Collect) {
				int total = collect.GetValueOrDefault(species) + sign * seeds;
				// Per-species collect entries are kept only while positive.
				if (total > 0) collect[species] = total; else collect.Remove(species);
				CollectSeeds += sign * seeds;
                int carried = collectTake.GetValueOrDefault(species) + sign * taken;
				if (carried > 0) collectTake[species] = carried; else collectTake.Remove(species);
				CollectTakeSeeds += sign * taken;
			}
			CollectSkipped += sign * hex.Skipped;
		}
	}

	/// <summary>
	/// What the presentation reads from the running game: site, catalog, world, tool state, plant
	/// heights, animal counts and problem messages.
	/// </summary>
	public interface ISiteSource {
		SiteData Site { get; }
		SpeciesCatalog Catalog { get; }
		JObject World { get; }
		Tool Tool { get; }
		string Species { get; }
		FenceMode FenceMode { get; }
		SiteData.Cell FenceAnchor { get; }
		SiteData.Cell SelectedCell { get; }
		string SelectedResidentId { get; }
		bool ShiftHeld { get; }
		bool MoveHeld { get; }
		bool ForceRaze { get; }
		bool BankAvailable { get; }
		bool SoundOn { get; }
		/// <summary>Whether debug tools are permitted in this launch.</summary>
		bool DeveloperToolsEnabled { get; }
		string FenceHint();
		IReadOnlyDictionary<string, bool> EnhancedPlants(string cellIndex);
		float[] AuthoredHeights(string species);
		float? MappedHeight(JObject plant);
		float[] PlantHeights(JObject plant);
		int GoatsInCell(string cellIndex);
		int CowsInCell(string cellIndex);
		string LastProblem { get; }
		int ProblemSequence { get; }

		/// <summary>Goats and cows in a selection of hexes, counted once.</summary>
		(int goats, int cows) AnimalsIn(IReadOnlyCollection<string> hexes) {
			int g = 0, c = 0;
			// Adds the per-hex goat and cow counts for each id as it is enumerated.
			foreach (string hexId in hexes) { g += GoatsInCell(hexId); c += CowsInCell(hexId); }
			return (g, c);
		}
		/// <summary>
		/// Default members return null or zero, so implementers need not provide them.
		/// </summary>
		string LastJobSummary => null;
		int JobSummarySequence => 0;
		string LastNotice => null;
		int NoticeSequence => 0;
	}

	/// <summary>
	/// Plain display rows with public fields and no behaviour; callers fill them in.
	/// </summary>
	public sealed class JobVerbView {
		public JobVerb Verb;
		public string Label;
		public int Running, Done, Total;
		public string Species;
	}

	public sealed class JobQueueView {
		public string Id;
		public JobVerb Verb;
		public string Label;
		public int Done, Total;
		public bool Waiting;
	}

	public sealed class SpeciesCountView {
		public string Species, Name, Short;
		public int Count;
	}
}
