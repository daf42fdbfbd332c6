/*
 * Builds each world snapshot for clients from the simulation's hexes and globals, and works
 * incrementally by stamping only candidate hexes and comparing those stamps with the ones last
 * published. The build then brings one of two alternating Copy buffers up to date, reusing its
 * JSON properties in place. Fields and goats are rebuilt from the globals on every build, and
 * goats whose stamp and arrival cursor are unchanged reuse their token. Released, Pin and Unpin
 * may run on consumer threads, and they decide whether the older copy can be overwritten or must
 * be replaced. MarkCell and MarkAllCells must be called between publishes so the next Publish
 * knows which hexes to compare.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Net
{
	/// <summary>
	/// Builds the world a player's client displays from the simulation's committed hex leaves, globals and goats.
	/// Each publish compares the hexes marked since the previous one against what the published copy serves, and
	/// brings only those into one of two alternating copies, so building a world does not scale with the grid.
	/// A consumer tracks the world it is materializing with Pin and Unpin, and reports it done through Released.
	/// </summary>
	public sealed class WorldPublisher
	{
		/// <summary>
		/// Milliseconds added to the step to give the world's nextEcologyAt.
		/// </summary>
		private const long StepMs = 1000;

		// A publish changing at least this many hexes is noted while snapshot preparation is recording.
		private const int NoteHexes = 500;

		/// <summary>
		/// Combined version of the globals and goat cursors at the last publish, from
		/// FieldsVersion; a difference forces a publish even when no hex changed.
		/// </summary>
		private ulong publishedFields;
		private JObject lastWorld; // the copy last served, kept so the next can list what differs
		/// <summary>
		/// Sequence the next published copy receives; it only grows, and changeLog is keyed by it.
		/// </summary>
		private long nextSeq;
		/// <summary>
		/// Highest sequence passed to Released, raised atomically because Released may run on a
		/// consumer thread while Publish reads it.
		/// </summary>
		private long releasedBelow;

		/// <summary>Scans compared against the change record, and those that disagreed -- only while perfCacheCheck runs.</summary>
		public static long ScanChecks, ScanMismatches;

		/// <summary>Reused goat tokens compared against a fresh materialization, and those that differed -- only while perfCacheCheck runs.</summary>
		public static long GoatChecks, GoatMismatches;

		/// <summary>How long a copy the consumer has not yet released is kept before a publish replaces it.</summary>
		public double StaleCopySeconds = 3d;

		// Copies alternate between two buffers, and Publish takes the one with the lower sequence.
		private Copy first = new Copy();
		/// <summary>
		/// A Copy with Seq -1 has never been published, so the first publish chooses `first` and
		/// builds it from nothing.
		/// </summary>
		private Copy second = new Copy();

		/// <summary>
		/// Persistent cell map, used only when Versions is on; each publish derives the next map
		/// from the previous one.
		/// </summary>
		private WorldCells.Hexes compact = WorldCells.Hexes.Empty;

		/// <summary>
		/// Stamps computed during the current publish, by hex id, for the candidates alone.
		/// </summary>
		private readonly Dictionary<string, ulong> stamps = new Dictionary<string, ulong>(StringComparer.Ordinal);
		/// <summary>
		/// Stamp of each hex as last published; an id missing here has never been published or was
		/// removed.
		/// </summary>
		private readonly Dictionary<string, ulong> published = new Dictionary<string, ulong>(StringComparer.Ordinal);
		/// <summary>
		/// Stage stamps for the current publish's candidates, the counterpart of stamps.
		/// </summary>
		private readonly Dictionary<string, ulong> stageStamps = new Dictionary<string, ulong>(StringComparer.Ordinal);
		/// <summary>
		/// Stage stamps as last published, compared by BeyondSeeds to tell changes in seeds alone
		/// from other changes.
		/// </summary>
		private readonly Dictionary<string, ulong> publishedStages = new Dictionary<string, ulong>(StringComparer.Ordinal);
		/// <summary>
		/// Maps each published wrapper to its boxed sequence without keeping the wrapper alive, so
		/// Released can find the sequence of a world the consumer hands back.
		/// </summary>
		private readonly ConditionalWeakTable<JObject, object> sequenceOf = new ConditionalWeakTable<JObject, object>();

		// Cells changed since the last publish, by id.
		private readonly HashSet<string> pending = new HashSet<string>(StringComparer.Ordinal);
		/// <summary>
		/// True at construction, so the first publish scans every hex.
		/// </summary>
		private bool allPending = true;

		// The ids whose leaves carry plant anchors, whose state changes with the step while the leaf stands still.
		private readonly HashSet<string> anchored = new HashSet<string>(StringComparer.Ordinal);

		// The step the published copy's leaves were composited at.
		private long publishedStep = long.MinValue;
		/// <summary>
		/// Scratch sets and list reused across publishes to avoid reallocating; each is cleared
		/// before use.
		/// </summary>
		private readonly HashSet<string> candidates = new HashSet<string>(StringComparer.Ordinal);
		private readonly HashSet<string> removedCandidates = new HashSet<string>(StringComparer.Ordinal);
		private readonly HashSet<string> copyIds = new HashSet<string>(StringComparer.Ordinal);
		private readonly List<string> sortedCandidates = new List<string>();
		/// <summary>
		/// Hex ids changed by each publish, by sequence; a null entry marks a whole-scan publish
		/// whose changes were not listed.
		/// </summary>
		private readonly Dictionary<long, List<string>> changeLog = new Dictionary<long, List<string>>();
		/// <summary>
		/// Pin counts per world, guarded by locking the dictionary itself, because pins come from
		/// consumer threads.
		/// </summary>
		private readonly Dictionary<JObject, int> pinned = new Dictionary<JObject, int>();

		// Global keys by goat id, so the key is built once per goat.
		private readonly Dictionary<string, string> goatKeys = new Dictionary<string, string>(StringComparer.Ordinal);

		public WorldPublisher()
		{
			LeakCensus.Track(this);
		}

		/// <summary>
		/// Number of publishes that returned a world.
		/// </summary>
		public long Published { get; private set; }

		/// <summary>
		/// Number of publishes that built their copy from nothing instead of carrying one forward.
		/// </summary>
		public long FullBuilds { get; private set; }

		/// <summary>Records that the consumer is done with the given published world and every one before it.</summary>
		public void Released(JObject world)
		{
			// Worlds that this publisher never produced, and null, are ignored.
			if (world == null || !this.sequenceOf.TryGetValue(world, out object boxed)) return;
			// The table holds the sequence boxed, since it stores only reference types.
			long seq = (long)boxed;
			long current;
			do
			{
				current = Interlocked.Read(ref this.releasedBelow);
				// A sequence at or below the recorded one changes nothing, so the recorded value
				// only ever rises.
				if (seq <= current) return;
			}
			while (Interlocked.CompareExchange(ref this.releasedBelow, seq, current) != current);
		}

		/// <summary>
		/// Returns the new world, or null when nothing changed or the older copy is still held;
		/// changedHexes is the number of hex ids added, changed or removed, and 0 when null is
		/// returned.
		/// </summary>
		public JObject Publish(SortedDictionary<string, Hex> hexes, Dictionary<string, (JToken token, ulong stamp)> globals, long? revision, long step, long? simulatedAt, bool force, out int changedHexes)
		{
			changedHexes = 0;
			// A whole scan stamps every hex, either because of MarkAllCells, the first publish, or
			// the ScanWhole switch.
			bool wholeScan = this.allPending || ScanWhole;

			// Changed ids in the order they are found, across the candidates and any hex removed.
			var changed = new List<string>();
			this.stamps.Clear();
			this.stageStamps.Clear();
			this.candidates.Clear();
			if (wholeScan)
			{
				foreach (string id in hexes.Keys) this.candidates.Add(id);
			}
			else
			{
				foreach (string id in this.pending) this.candidates.Add(id);
				// Anchored hexes are rechecked whenever the step moves, because their plant state
				// depends on time even when the leaf is unchanged.
				if (step != this.publishedStep) foreach (string id in this.anchored) this.candidates.Add(id);
			}

			this.sortedCandidates.Clear();
			this.sortedCandidates.AddRange(this.candidates);
			// Ordinal sorting keeps the order of changed ids deterministic, whatever order the
			// hash set enumerates in.
			this.sortedCandidates.Sort(StringComparer.Ordinal);
			this.removedCandidates.Clear();
			foreach (string id in this.sortedCandidates)
			{
				if (!hexes.TryGetValue(id, out var hex))
				{
					// A candidate with no hex counts as a removal only if it was published; an
					// unpublished id simply drops out.
					if (this.published.ContainsKey(id)) this.removedCandidates.Add(id);
					continue;
				}

				ulong stamp = hex.Stamp(step, out ulong stages);
				this.HexesStamped++;
				this.stamps[id] = stamp;
				this.stageStamps[id] = stages;

				// A hex is changed when it was never published or its stamp differs from the
				// published one.
				if (!this.published.TryGetValue(id, out ulong shown) || shown != stamp) changed.Add(id);
			}

			if (wholeScan)
			{
				// Removals are appended after the sorted candidates, in the published dictionary's
				// enumeration order.
				foreach (string id in this.published.Keys) if (!hexes.ContainsKey(id)) changed.Add(id);
			}
			else if (this.removedCandidates.Count > 0)
			{
				foreach (string id in this.published.Keys) if (this.removedCandidates.Contains(id)) changed.Add(id);
			}

			// Under perfCacheCheck, an incremental result is compared with a full scan, and
			// disagreements are counted in ScanMismatches.
			if (CheckScan && !wholeScan) this.CheckAgainstScan(hexes, step, changed);

			// Goat cursors use the simulated time when one is given, falling back to the step.
			long goatTick = WorldAnchors.GoatTick(simulatedAt ?? step);
			ulong fieldsStamp = FieldsVersion(globals, goatTick);
			bool fieldsChanged = fieldsStamp != this.publishedFields;
			// With nothing changed and a world already served, pending marks are consumed and the
			// step recorded, so anchored hexes are not rechecked until the step moves again.
			if (!force && changed.Count == 0 && !fieldsChanged && this.lastWorld != null)
			{
				this.pending.Clear();
				this.allPending = false;
				this.publishedStep = step;
				return null;
			}

			// The older of the two copies is brought up to date.
			var copy = this.first.Seq <= this.second.Seq ? this.first : this.second;
			// Read once, so the release test below uses one consistent value even if Released runs
			// meanwhile.
			long released = Interlocked.Read(ref this.releasedBelow);
			bool isPinned;
			// The pin check is made under the same lock that Pin and Unpin take.
			lock (this.pinned) isPinned = copy.Wrapper != null && this.pinned.ContainsKey(copy.Wrapper);

			// The pinned copy is left untouched for its materializer; the fresh Copy has Seq -1
			// and is built in full.
			if (copy.Seq >= 0 && isPinned)
			{
				// A materializer still reads this copy: build a fresh one in its place.
				copy = new Copy();
				if (this.first.Seq <= this.second.Seq) this.first = copy;
				else this.second = copy;
			}
			else if (copy.Seq >= 0 && copy.Seq >= released)
			{
				// Not yet released by the consumer: wait for it, unless it has been held too long.
				if (copy.Since.Elapsed.TotalSeconds < this.StaleCopySeconds) return null;
				// After StaleCopySeconds the held copy is abandoned rather than overwritten, and
				// its replacement is built from nothing.
				copy = new Copy();
				if (this.first.Seq <= this.second.Seq) this.first = copy;
				else this.second = copy;
			}

			// Detaches the reused properties from the copy's previous wrapper; Json.NET would
			// otherwise clone a token that already has a parent when it is added to the new
			// wrapper.
			copy.Wrapper?.RemoveAll();
			// With Versions on, a build is full only for a copy never published; otherwise, it is
			// full when the copy holds no hexes.
			bool fullBuild = Versions ? copy.Seq < 0 : copy.Hexes.Count == 0;
			if (Versions) this.compact = WorldPublisher.Next(this.compact, hexes, changed, step);
			else this.BringHexes(copy, hexes, changed, step, wholeScan);
			if (fullBuild) this.FullBuilds++;

			var wrapper = new JObject();
			foreach (var (key, (token, stamp)) in globals)
			{
				// Only keys with the "g:" prefix become fields, named without the prefix, so
				// "g:wind" appears as "wind"; the goat order is consumed separately below.
				if (!key.StartsWith("g:", StringComparison.Ordinal) || key == "g:goatOrder") continue;
				string fieldKey = key.Substring(2);
				if (!copy.Fields.TryGetValue(fieldKey, out var entry))
				{
					// A new field gets its own clone, so later edits to the globals do not reach a
					// world that has already been served.
					entry = (new JProperty(fieldKey, token.DeepClone()), stamp);
				}
				else if (entry.stamp != stamp)
				{
					// The existing property is updated in place only when the global's stamp
					// moved; an equal stamp keeps the old value.
					entry.property.Value = token.DeepClone();
					entry.stamp = stamp;
				}
				copy.Fields[fieldKey] = entry;
				wrapper.Add(entry.property);
			}

			if (copy.Fields.Count > 0)
			{
				// Fields withdrawn from the globals leave the copy too.
				var withdrawn = new List<string>();
				// Withdrawn fields were already left out of the new wrapper, so only the copy's
				// record of them needs dropping.
				foreach (string fieldKey in copy.Fields.Keys) if (!globals.ContainsKey("g:" + fieldKey)) withdrawn.Add(fieldKey);
				foreach (string fieldKey in withdrawn) copy.Fields.Remove(fieldKey);
			}

			JArray goats = copy.Goats ?? (copy.Goats = new JArray());
			// Clearing the array detaches every earlier goat token, which the Parent check below
			// relies on.
			goats.Clear();
			copy.GoatsSeen.Clear();
			if (globals.TryGetValue("g:goatOrder", out var goatOrder) && goatOrder.token is JArray order)
			{
				foreach (JToken orderEntry in order)
				{
					string goatId = (string)orderEntry;
					// Ids that are null or have no "goat:" global are skipped.
					if (goatId == null || !globals.TryGetValue(this.GoatKey(goatId), out var goat)) continue;

					int cursor = GoatCursor(goat.token, goatTick);
					JToken goatToken;
					// A goat with an unchanged stamp and cursor reuses its previous publish's token.
					if (ReuseGoats && copy.GoatTokens.TryGetValue(goatId, out var kept) && kept.stamp == goat.stamp && kept.cursor == cursor && kept.token.Parent == null && copy.GoatsSeen.Add(goatId))
					{
						goatToken = kept.token;
						if (CheckGoats)
						{
							GoatChecks++;
							// Under perfCacheCheck, a reused token is compared with a fresh
							// materialization, and differences are counted in GoatMismatches.
							if (!JToken.DeepEquals(goatToken, WorldAnchors.MaterializeGoat(goat.token, goatTick))) GoatMismatches++;
						}
					}
					else
					{
						goatToken = WorldAnchors.MaterializeGoat(goat.token, goatTick);
						this.GoatsMade++;
						// A fresh token is kept for reuse only at the goat's first appearance in
						// this publish.
						if (copy.GoatsSeen.Add(goatId)) copy.GoatTokens[goatId] = (goatToken, goat.stamp, cursor);
					}

					goats.Add(goatToken);
				}
			}

			// Tokens of goats absent from this publish's order are dropped, so GoatTokens holds
			// only the goats just served.
			if (copy.GoatTokens.Count > copy.GoatsSeen.Count)
			{
				var gone = new List<string>();
				foreach (string goatId in copy.GoatTokens.Keys) if (!copy.GoatsSeen.Contains(goatId)) gone.Add(goatId);
				foreach (string goatId in gone) copy.GoatTokens.Remove(goatId);
			}

			// The goats array and its property are reused across this copy's publishes; only their
			// contents change.
			if (copy.GoatsProperty == null) copy.GoatsProperty = new JProperty("goats", goats);
			wrapper.Add(copy.GoatsProperty);

			if (Versions)
			{
				WorldCells.Attach(wrapper, this.compact);
			}
			else
			{
				// The cells object stays the copy's own across publishes, and BringHexes edits it
				// in place.
				if (copy.CellsProperty == null) copy.CellsProperty = new JProperty("cells", copy.Cells);
				wrapper.Add(copy.CellsProperty);
			}

			wrapper["revision"] = revision;
			// Tells clients when the next ecology step is due: one StepMs after this step.
			wrapper["nextEcologyAt"] = step + StepMs;
			if (simulatedAt.HasValue) wrapper["simulatedAt"] = simulatedAt.Value;

			// Must run before the published stage stamps are updated below, since it compares
			// against the values shown last time.
			var beyondSeeds = this.BeyondSeeds(changed);
			if (this.lastWorld != null) WorldChange.Record(wrapper, this.lastWorld, changed, fieldsChanged, beyondSeeds);

			if (SnapshotPreparation.Recording && changed.Count >= NoteHexes)
			{
				SnapshotPreparation.Note(string.Format("publish: {0} hexes changed, {1} of them in seeds alone; ", changed.Count, changed.Count - beyondSeeds.Count)
					+ string.Format("step {0} to {1}", this.publishedStep == long.MinValue ? "none" : this.publishedStep.ToString(), step));
			}

			// Published stamps move only now, after the copy is built, so BringHexes could still
			// read the old ones for hexes not stamped this time.
			foreach (string id in changed)
			{
				if (this.stamps.TryGetValue(id, out ulong stamp))
				{
					this.published[id] = stamp;
					this.publishedStages[id] = this.stageStamps[id];
				}
				else
				{
					this.published.Remove(id);
					this.publishedStages.Remove(id);
				}
			}

			this.publishedFields = fieldsStamp;

			if (wholeScan)
			{
				this.anchored.Clear();
				// A whole scan rebuilds the anchored set from every hex that has plant anchors.
				foreach (var (id, hex) in hexes) if (hex.Anchors.Length != 0) this.anchored.Add(id);
			}
			else
			{
				// Otherwise only the hexes marked since the last publish can have gained or lost
				// anchors.
				foreach (string id in this.pending)
				{
					if (hexes.TryGetValue(id, out var hex) && hex.Anchors.Length != 0) this.anchored.Add(id);
					else this.anchored.Remove(id);
				}
			}

			this.pending.Clear();
			this.allPending = false;
			this.publishedStep = step;
			// Whole scans log null, which makes ChangedSince refuse to reconstruct the changes
			// across them.
			this.changeLog[this.nextSeq] = wholeScan ? null : changed;
			// Only the last four logs are kept; a copy older than that is rebuilt by visiting
			// every hex.
			this.changeLog.Remove(this.nextSeq - 4);
			copy.Seq = this.nextSeq++;
			copy.Wrapper = wrapper;
			copy.Since.Restart();
			// Registered so that Released can map this wrapper back to its sequence.
			this.sequenceOf.Add(wrapper, copy.Seq);
			this.lastWorld = wrapper;
			this.Published++;
			changedHexes = changed.Count;
			return wrapper;
		}

		// The changed hexes whose stage stamps moved, leaving out those whose change is in seeds alone.
		private IReadOnlyCollection<string> BeyondSeeds(List<string> changed)
		{
			// The list is allocated only when the first seeds-only hex is met; until then the
			// input itself is the answer.
			List<string> beyond = null;
			for (int i = 0; i < changed.Count; i++)
			{
				string id = changed[i];
				// A hex whose stage stamp matches the published one changed only in its seeds and
				// is excluded; removed or never-published hexes have no pair and stay in.
				if (this.stageStamps.TryGetValue(id, out ulong stage) && this.publishedStages.TryGetValue(id, out ulong stageShown) && stageShown == stage)
				{
					if (beyond == null)
					{
						beyond = new List<string>(changed.Count);
						// Copies the ids that preceded the first exclusion, which had all been
						// kept.
						for (int j = 0; j < i; j++) beyond.Add(changed[j]);
					}
					continue;
				}
				beyond?.Add(id);
			}
			return beyond ?? changed;
		}

		/// <summary>
		/// Brings the copy's cells up to date with the current hexes, visiting every hex or only
		/// those changed since the copy was last published.
		/// </summary>
		private void BringHexes(Copy copy, SortedDictionary<string, Hex> hexes, List<string> changed, long step, bool scanAll)
		{
			var target = new HexTarget { copy = copy, step = step };
			target.cells = copy.Cells ?? (copy.Cells = new JObject());

			// A copy with nothing to carry forward, or one whose changes the log no longer holds, visits every hex.
			var watch = copy.Hexes.Count == 0 | scanAll ? null : this.ChangedSince(copy.Seq);
			if (watch == null)
			{
				// Relies on every hex not stamped this publish having a published stamp; stamps
				// holds only this publish's candidates.
				foreach (var (id, hex) in hexes) CopyHex(id, hex, this.stamps.TryGetValue(id, out ulong stamp) ? stamp : this.published[id], ref target);
			}
			else
			{
				this.copyIds.Clear();
				this.copyIds.UnionWith(watch);
				this.copyIds.UnionWith(changed);
				this.sortedCandidates.Clear();
				this.sortedCandidates.AddRange(this.copyIds);
				this.sortedCandidates.Sort(StringComparer.Ordinal);
				foreach (string id in this.sortedCandidates)
				{
					if (hexes.TryGetValue(id, out var hex))
					{
						CopyHex(id, hex, this.stamps.TryGetValue(id, out ulong stamp) ? stamp : this.published[id], ref target);
					}
					else if (copy.Hexes.TryGetValue(id, out var existing))
					{
						// Removing the property detaches it from the copy's cells object.
						existing.property.Remove();
						copy.Hexes.Remove(id);
					}
				}
			}

			// Hexes the copy still holds that the world no longer has detach as well.
			if (copy.Hexes.Count > hexes.Count)
			{
				var gone = new List<string>();
				foreach (string id in copy.Hexes.Keys) if (!hexes.ContainsKey(id)) gone.Add(id);
				foreach (string id in gone)
				{
					copy.Hexes[id].property.Remove();
					copy.Hexes.Remove(id);
				}
			}
		}

		private struct HexTarget
		{
			public WorldPublisher.Copy copy;
			public long step;
			public JObject cells;
		}

		/// <summary>
		/// Adds or updates one hex's property in the target's cells, keeping the same JProperty
		/// instance so the cells object is not rebuilt.
		/// </summary>
		private static void CopyHex(string id, Hex hex, ulong stamp, ref HexTarget target)
		{
			if (!target.copy.Hexes.TryGetValue(id, out var entry))
			{
				entry = (new JProperty(id, WorldAnchors.MaterializeCell(hex.Leaf, target.step)), stamp, hex.Version);
				target.cells.Add(entry.property);
				target.copy.Hexes[id] = entry;
				return;
			}

			// An equal stamp means the cell shown already matches, so nothing is touched.
			if (entry.stamp != stamp)
			{
				JToken leaf = hex.Leaf;
				if (entry.property.Value is JObject child && leaf is JObject leafObject)
				{
					// A leaf whose version is unchanged only needs its step-dependent state refreshed.
					if (entry.version == hex.Version) WorldAnchors.RefreshCell(child, target.step);
					else WorldAnchors.UpdateCell(child, leafObject, target.step);
				}
				else
				{
					// A value or leaf that is not an object cannot be patched and is replaced
					// whole.
					entry.property.Value = WorldAnchors.MaterializeCell(leaf, target.step);
				}

				entry.stamp = stamp;
				entry.version = hex.Version;
				target.copy.Hexes[id] = entry;
			}
		}

		/// <summary>
		/// Derives the next persistent map by setting each changed hex present in the world and
		/// removing each one absent; the previous map is left intact.
		/// </summary>
		private static WorldCells.Hexes Next(WorldCells.Hexes last, SortedDictionary<string, Hex> hexes, List<string> changed, long step)
		{
			PersistentMap<string, WorldCells.Entry> map = last.Map;
			bool fresher = false;
			foreach (var id in changed)
			{
				if (hexes.TryGetValue(id, out var hex))
				{
					if (!map.ContainsKey(id)) fresher = true;
					map = map.SetItem(id, new WorldCells.Entry(hex, step));
				}
				else if (map.ContainsKey(id))
				{
					map = map.Remove(id);
					fresher = true;
				}
			}

			// The order array is shared with the previous map unless a hex was added or removed;
			// for example, a changed leaf alone keeps it.
			if (!fresher) return new WorldCells.Hexes(map, last.Order);
			var order = new string[hexes.Count];
			hexes.Keys.CopyTo(order, 0);
			return new WorldCells.Hexes(map, order);
		}

		/// <summary>Hexes the build stamped and compared against what the published copy serves.</summary>
		public long HexesStamped { get; private set; }

		/// <summary>Registers the world a consumer is about to materialize, so a build does not reuse its copy meanwhile.</summary>
		public void Pin(JObject world)
		{
			if (world == null) return;
			// Pins are counted, so a world pinned twice stays pinned until it is unpinned twice.
			lock (this.pinned) this.pinned[world] = this.pinned.TryGetValue(world, out int count) ? count + 1 : 1;
		}

		/// <summary>The consumer is done materializing the world it pinned.</summary>
		public void Unpin(JObject world)
		{
			if (world == null) return;
			lock (this.pinned)
			{
				// Unpinning a world that is not pinned does nothing.
				if (!this.pinned.TryGetValue(world, out int count)) return;
				if (count <= 1) this.pinned.Remove(world);
				else this.pinned[world] = count - 1;
			}
		}

		/// <summary>Marks one cell's leaf as changed, so the next publish compares it.</summary>
		public void MarkCell(string id)
		{
			this.pending.Add(id);
		}

		/// <summary>Every cell's leaf may have changed, the case after any whole-grid content replacement.</summary>
		public void MarkAllCells()
		{
			// The next publish checks every hex against the published copy's stamps, so nothing recorded individually is needed.
			this.allPending = true;
			// Individual marks are dropped because the whole scan covers them.
			this.pending.Clear();
		}

		/// <summary>
		/// Returns the union of logged changes for every publish after seq, or null when any log in
		/// that range is missing or came from a whole scan.
		/// </summary>
		private HashSet<string> ChangedSince(long seq)
		{
			var changed = new HashSet<string>(StringComparer.Ordinal);
			// A copy with Seq -1 asks for every log from 0 on, which succeeds only while the log
			// still reaches back that far.
			for (long s = seq + 1; s < this.nextSeq; s++)
			{
				if (!this.changeLog.TryGetValue(s, out var log) || log == null) return null;
				changed.UnionWith(log);
			}
			return changed;
		}

		// Compares the change record's set with a whole scan of the hexes.
		private void CheckAgainstScan(SortedDictionary<string, Hex> hexes, long step, List<string> changed)
		{
			var scan = new HashSet<string>(StringComparer.Ordinal);
			foreach (var (id, hex) in hexes)
			{
				// Stamps every hex afresh, ignoring marks, as a reference for the incremental
				// result.
				if (!this.published.TryGetValue(id, out ulong shown) || shown != hex.Stamp(step)) scan.Add(id);
			}
			foreach (string id in this.published.Keys) if (!hexes.ContainsKey(id)) scan.Add(id);

			ScanChecks++;
			if (!scan.SetEquals(changed)) ScanMismatches++;
		}

		/// <summary>Goats whose token the build constructed afresh.</summary>
		public long GoatsMade { get; private set; }

		private string GoatKey(string goatId)
		{
			// Builds the "goat:" prefixed key once per id.
			if (!this.goatKeys.TryGetValue(goatId, out var key))
			{
				// The map clears once it holds enough that regrown ids would otherwise accumulate without bound.
				if (this.goatKeys.Count > 4096) this.goatKeys.Clear();
				this.goatKeys[goatId] = key = "goat:" + goatId;
			}

			return key;
		}

		// A goat's motion.arrivalTimes index at the given tick -- how many authored instants have passed.
		// Malformed leaves read as -1.
		private static int GoatCursor(JToken leaf, long tick)
		{
			// Counts arrival times not later than the tick; with times [100, 200] and tick 150 the
			// cursor is 1.
			if (!(leaf is JObject goat && goat["motion"] is JObject motion && motion["arrivalTimes"] is JArray times)) return -1;
			var index = 0;
			while (index < times.Count && tick >= (double)times[index]) index++;
			return index;
		}

		// A composite of every global's stamp, with each goat's arrival cursor folded into its own.
		private static ulong FieldsVersion(Dictionary<string, (JToken token, ulong stamp)> globals, long goatTick)
		{
			// Starting from the count makes adding or removing a global change the result, even
			// when the stamps alone would not.
			var composite = (ulong)globals.Count;
			foreach (var (key, (token, stamp)) in globals)
			{
				// Each stamp is mixed separately and the results are added, so the dictionary's
				// enumeration order does not affect the sum.
				ulong mixed = (14695981039346656037UL ^ stamp) * 1099511628211UL;

				if (key.StartsWith("goat:", StringComparison.Ordinal) && token?["motion"] is JObject motion && motion["arrivalTimes"] is JArray times)
				{
					var index = 0;
					while (index < times.Count && goatTick >= (double)times[index]) index++;
					// Folding in the arrival index changes the version when a goat passes an
					// arrival time while its own stamp stays the same.
					mixed = (mixed ^ (ulong)index) * 1099511628211UL;
				}

				composite += mixed ^ (mixed >> 29);
			}

			return composite;
		}

		/// <summary>
		/// Chooses between the persistent cell map and in-place cell copies; any value other than
		/// "off" enables the map.
		/// </summary>
		public static bool Versions = LaunchArguments.Value("-worldVersions") != "off";

		/// <summary>Whether every publish scans the whole grid rather than only the marked hexes.</summary>
		public static bool ScanWhole { get; set; } = LaunchArguments.Value("-publishScan") == "whole";

		/// <summary>
		/// CheckScan and CheckGoats both follow -perfCacheCheck.
		/// </summary>
		private static readonly bool CheckScan = LaunchArguments.Has("-perfCacheCheck");

		/// <summary>Whether a goat with an unchanged stamp and cursor reuses its previous token.</summary>
		public static bool ReuseGoats { get; set; } = LaunchArguments.Value("-goatReuse") != "off";

		private static readonly bool CheckGoats = LaunchArguments.Has("-perfCacheCheck");

		public sealed class Hex
		{
			/// <summary>
			/// A hex holds either json or a chunk with its store, never both.
			/// </summary>
			private readonly JToken json;
			private readonly WorldChunk chunk;
			private readonly WorldStore store;

			public ulong Version;
			public ulong VersionWithoutSoilBank;
			public WorldAnchors.PlantAnchor[] Anchors;

			/// <summary>
			/// Per-thread scratch for flattening, reused across constructions on the same thread.
			/// </summary>
			[ThreadStatic]
			private static FlatJson scratch;

			private static readonly WorldAnchors.PlantAnchor[] NoAnchors = Array.Empty<WorldAnchors.PlantAnchor>();

			/// <summary>
			/// These flags start true, so a hex whose leaf could not be flattened is assumed to
			/// have every feature.
			/// </summary>
			public bool MayHaveDeadTrees { get; private set; } = true;

			public bool MayHaveDecor { get; private set; } = true;

			public bool MayHaveRaisedTrees { get; private set; } = true;

			/// <summary>Wraps a hex's leaf, encoding it into the store when it can.</summary>
			public Hex(JToken leaf, ulong version, WorldStore store = null)
			{
				this.Version = version;
				this.VersionWithoutSoilBank = version;
				// The scratch is overwritten by each flattening, so the anchors and summary are
				// read from it before the constructor returns.
				var scratch = WorldPublisher.Hex.scratch ?? (WorldPublisher.Hex.scratch = new FlatJson());

				if (FlatJson.From(leaf, scratch, true))
				{
					// If the store declines the leaf, the original token is kept instead.
					if (store == null || !store.TryEncode(scratch, 0, out this.chunk)) this.json = leaf;
					else this.store = store;
					this.Anchors = AnchorsOf(scratch, 0);
					this.Summarize(scratch, 0);
					return;
				}

				// A leaf that cannot be flattened is kept verbatim.
				this.json = leaf;
				var anchors = new List<WorldAnchors.PlantAnchor>();
				if (leaf?["plants"] is JObject plants)
				{
					// Reads anchors from trees, a single groundCover and a groundCovers array, in
					// the same order as AnchorsOf.
					if (plants["trees"] is JArray trees) foreach (var tree in trees) if (WorldAnchors.PlantAnchor.TryRead(tree, out var anchor)) anchors.Add(anchor);
					if (WorldAnchors.PlantAnchor.TryRead(plants["groundCover"], out var singleCover)) anchors.Add(singleCover);
					if (plants["groundCovers"] is JArray covers) foreach (var cover in covers) if (WorldAnchors.PlantAnchor.TryRead(cover, out var anchor)) anchors.Add(anchor);
				}

				this.Anchors = anchors.ToArray();
			}

			/// <summary>Wraps a hex's leaf already locatable in a shared flat value.</summary>
			public Hex(FlatJson leaf, int at, ulong version, WorldStore store = null, JToken original = null)
			{
				this.Version = version;
				this.VersionWithoutSoilBank = version;
				// Without an encoding, the supplied original is kept, or else a token is rebuilt
				// from the flat value.
				if (store == null || !store.TryEncode(leaf, at, out this.chunk)) this.json = original ?? leaf.ToJToken(at);
				else this.store = store;
				this.Anchors = AnchorsOf(leaf, at);
				this.Summarize(leaf, at);
			}

			public void ReadFlat(FlatJson into)
			{
				// A store-backed hex reads straight from its chunk, and a JSON-backed one is
				// flattened.
				if (this.chunk != null) this.store.ReadFlat(this.chunk, into);
				else if (!FlatJson.From(this.json, into, false)) throw new InvalidOperationException("A hex leaf holds a token that is not JSON.");
			}

			/// <summary>
			/// A store-backed hex decodes a new token on every access.
			/// </summary>
			public JToken Leaf => this.chunk == null ? this.json : this.store.Decode(this.chunk);

			// Whether Leaf freshly materializes every call -- true for a store-backed hex.
			public bool LeafIsNew => this.chunk != null;

			public long CompactBytes => this.chunk?.ManagedBytes ?? 0L;

			private void Summarize(FlatJson f, int at)
			{
				int deadTrees = f.Member(at, "deadTrees");
				// Dead trees are possible when the member exists and is anything but an empty
				// array.
				this.MayHaveDeadTrees = deadTrees >= 0 && (f[deadTrees].Kind != FlatJson.Kind.Array || f[deadTrees].Count != 0);
				this.MayHaveDecor = f.Member(at, "decor") >= 0;
				this.MayHaveRaisedTrees = false;
				int plants = f.Member(at, "plants");
				int trees = plants >= 0 ? f.Member(plants, "trees") : -1;
				if (trees < 0 || f[trees].Kind != FlatJson.Kind.Array) return;
				for (int i = 0; i < f[trees].Count; i++)
				{
					int tree = f[trees].First + i;
					// One tree with footCm or trunkBelow is enough to mark the hex, so the scan
					// stops there.
					if (f.Member(tree, "footCm") >= 0 || f.Member(tree, "trunkBelow") >= 0)
					{
						this.MayHaveRaisedTrees = true;
						return;
					}
				}
			}

			public ulong Stamp(long time) => this.Stamp(time, out _);

			public ulong Stamp(long time, out ulong stages)
			{
				// The stamp starts from Version and the stage stamp from VersionWithoutSoilBank,
				// and each anchor's state at the given time is folded into both.
				ulong stamp = this.Version;
				stages = this.VersionWithoutSoilBank;
				foreach (var plant in this.Anchors)
				{
					var state = WorldAnchors.Evaluate(in plant, time);
					stamp = state.DiscreteHash(stamp);
					stages = state.StageHash(stages);
				}
				return stamp;
			}

			internal struct AnchorScan
			{
				public FlatJson f;
				public List<WorldAnchors.PlantAnchor> anchors;
			}

			internal static void ReadAnchor(int plant, ref AnchorScan scan)
			{
				// Plants the anchor reader rejects are skipped, and the list is allocated only
				// when one is read.
				if (!WorldAnchors.PlantAnchor.TryRead(scan.f, plant, out var anchor)) return;
				(scan.anchors ?? (scan.anchors = new List<WorldAnchors.PlantAnchor>())).Add(anchor);
			}

			// The plant anchors of a flat leaf: its trees, its ground cover and its ground covers.
			private static WorldAnchors.PlantAnchor[] AnchorsOf(FlatJson f, int at)
			{
				var scan = new AnchorScan { f = f };
				int plants = f.Member(at, "plants");
				// A leaf without a plants object shares the empty array.
				if (plants < 0 || f[plants].Kind != FlatJson.Kind.Object) return NoAnchors;

				int trees = f.Member(plants, "trees");
				if (trees >= 0 && f[trees].Kind == FlatJson.Kind.Array)
				{
					for (int i = 0; i < f[trees].Count; i++) ReadAnchor(f[trees].First + i, ref scan);
				}

				int cover = f.Member(plants, "groundCover");
				if (cover >= 0) ReadAnchor(cover, ref scan);

				int covers = f.Member(plants, "groundCovers");
				if (covers >= 0 && f[covers].Kind == FlatJson.Kind.Array)
				{
					for (int i = 0; i < f[covers].Count; i++) ReadAnchor(f[covers].First + i, ref scan);
				}

				return scan.anchors?.ToArray() ?? NoAnchors;
			}
		}

		/// <summary>
		/// One of the two alternating builds: a wrapper with the properties reused across its
		/// publishes, and per-entry stamps used to skip unchanged work.
		/// </summary>
		private sealed class Copy
		{
			public JObject Wrapper;
			public JObject Cells;
			public JProperty CellsProperty;
			public JArray Goats;
			public JProperty GoatsProperty;
			/// <summary>
			/// -1 until first published; then the sequence of the world it last served.
			/// </summary>
			public long Seq = -1;
			/// <summary>
			/// Restarted at each publish and read to decide when a held copy has gone stale.
			/// </summary>
			public readonly Stopwatch Since = Stopwatch.StartNew();

			/// <summary>
			/// Each hex's property within Cells, with the stamp and leaf version it was built from.
			/// </summary>
			public readonly Dictionary<string, (JProperty property, ulong stamp, ulong version)> Hexes = new Dictionary<string, (JProperty, ulong, ulong)>(StringComparer.Ordinal);

			public readonly Dictionary<string, (JProperty property, ulong stamp)> Fields = new Dictionary<string, (JProperty, ulong)>(StringComparer.Ordinal);

			public readonly Dictionary<string, (JToken token, ulong stamp, int cursor)> GoatTokens = new Dictionary<string, (JToken, ulong, int)>(StringComparer.Ordinal);

			/// <summary>
			/// Goat ids added during the current publish, which guard reuse and pruning.
			/// </summary>
			public readonly HashSet<string> GoatsSeen = new HashSet<string>(StringComparer.Ordinal);
		}
	}
}
