/*
 * Keeps an editable shadow copy of the confirmed world and shows either that copy or the confirmed
 * world itself. Rebuild takes a new confirmed world and drops actions no longer pending. It then
 * makes the shadow, possibly by deep-cloning on a worker through StartShadowCopy and
 * TakeShadowCopy. Follow marks changed hexes stale, Replay undoes earlier predictions and applies
 * the pending actions again, mixed with job items, walk steps and fence wear, and Show picks what
 * is shown and reports changed hexes through WorldChange.Record. Stale hexes are copied lazily:
 * near an action by TakeNear, in timed batches by RefreshStale, or all at once by TakeAll before
 * the first showing. Every write to the shadow must follow Edit, so a shown object is not changed
 * under the renderer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Net;

namespace Torlavex.Play
{
	// What the playing screen shows: the confirmed world plus what we believe
	// our queued work will produce, ahead of the server. One shadow copy is
	// edited in place, per action, by the same rules the server uses.
	public sealed class WorldOverlay
	{
		/// <summary>
		/// When false, Rebuild resets the shadow and shows Confirmed directly, and Predict returns
		/// the reason "not-predicted".
		/// </summary>
		public bool Enabled = true;

		// How long the last rebuild, prediction or refresh took.
		public double LastMilliseconds { get; private set; }
		public int Count => order.Count;
		public int LastUpdatedHexes { get; private set; }

		/// <summary>
		/// Zero when launched with "-overlayTake eager", otherwise 256; here it presizes the stale
		/// set, to 320 by default.
		/// </summary>
		public static readonly int IdleStaleHexes =
			LaunchArguments.Value("-overlayTake") == "eager" ? 0 : 256;
		/// <summary>
		/// Show holds back the first showing of a shadow while nothing is queued and more stale
		/// hexes than this remain; zero ("-overlayFirstShow now") never holds it back.
		/// </summary>
		public static int FirstShowStaleLimit =
			LaunchArguments.Value("-overlayFirstShow") == "now" ? 0 : 32;

		/// <summary>
		/// When true, an idle Rebuild deep-clones the world on a worker task rather than on the
		/// calling thread.
		/// </summary>
		public static bool CopyOnWorker = LaunchArguments.Value("-overlayShadow") != "now";

		public static long WorldClones, FullUpdates;
		/// <summary>
		/// long.MaxValue when there is no walk run, so comparisons against it never find a step
		/// due.
		/// </summary>
		public long NextWalkEventAt => run?.NextAt ?? long.MaxValue;
		/// <summary>
		/// Asks the wear events about the shadow, or about Confirmed before a shadow exists;
		/// long.MaxValue without wear.
		/// </summary>
		public long NextWearEventAt => wear?.NextAt(shadow ?? Confirmed, long.MaxValue) ?? long.MaxValue;
		public static double SlowestMs;
		/// <summary>
		/// A snapshot of the slowest Rebuild so far, formatted by Slowest and cleared by
		/// ResetSlowest.
		/// </summary>
		static (double total, double follow, int staleHexes, int staleLimit, long fullUpdates,
			int predicted, int circuits, (int keys, int gcs) counts) slowest;
		/// <summary>
		/// RefreshStale skips its work while idle, not showing the shadow, not asked soon, and
		/// below this many stale hexes; zero or less turns the skip off.
		/// </summary>
		public int IdleStaleLimit;
		/// <summary>
		/// Given a confirmed world and a whole-millisecond time, returns the job items that Replay
		/// applies in CompletesAt order.
		/// </summary>
		public Func<JObject, long, IReadOnlyList<ActionJobs.PredictedItem>> JobItems;
		/// <summary>
		/// When set, each replayed action sees the reserved seeds for a species at its own click
		/// time instead of context.ReservedSeeds.
		/// </summary>
		public Func<string, long, long> ReservedSeedsAt;
		public Func<JObject, ActionJobs.Run> WalkRun;
		ActionJobs.Run run;
		RunWorld runWorld;
		FenceWear.Events wear;
		/// <summary>
		/// Called with the world before a worker clone starts; the returned action runs when the
		/// clone ends, whether it succeeded or threw.
		/// </summary>
		public Func<JObject, System.Action> PinWorld;
		/// <summary>
		/// The clone in flight, and the world it clones; that world becomes shadowBase when the
		/// copy is taken.
		/// </summary>
		Task<JObject> shadowCopy;
		JObject shadowCopyOf;

		public static string Slowest => slowest.total > 0?
			$"{slowest.total:0.0} ms: follow {slowest.follow:0.0} ms, {slowest.staleHexes} hexes, {slowest.staleLimit} stale, {slowest.fullUpdates} full updates, {slowest.predicted} predicted hexes, "
			+ $"{slowest.circuits} commands, {slowest.counts.keys} items, {slowest.counts.gcs} collections" : null;
		public static void ResetSlowest() { SlowestMs = 0; slowest = default; }

		// True while the first showing of the shadow waits for more stale hexes
		// to be taken.
		public bool ShowWaits { get; private set; }

		/// <summary>
		/// Nothing queued, no applied job keys, and the shadow holds no predicted change.
		/// </summary>
		bool Idle => order.Count == 0 && jobKeys.Count == 0
			&& predictedHexes.Count == 0 && !predictedFields;

		// The job items and walk steps the shadow has applied.
		public IReadOnlyList<string> JobKeys => jobKeys;
		/// <summary>
		/// Keys of walk beats whose plant was applied as seed only.
		/// </summary>
		public IReadOnlyCollection<string> SeedOnlyBeats => seedOnlyBeats;

		// The world as the server last confirmed it.
		public JObject Confirmed { get; private set; }

		// What the player sees; may have edits that haven't reached the server.
		public JObject Shown { get; private set; }

		// The plants that exist only locally until the server agrees.
		public IReadOnlyCollection<string> Provisional => provisional;

		// How far in game time the prediction has been carried.
		public long PredictedThrough { get; private set; } = long.MinValue;

		// Local actions still in flight, oldest first.
		readonly Dictionary<string, JObject> predicted = new Dictionary<string, JObject>();
		/// <summary>
		/// Action ids in click order; Replay applies them in this order.
		/// </summary>
		readonly List<string> order = new List<string>();
		readonly HashSet<string> provisional = new HashSet<string>();
		/// <summary>
		/// Actions whose last application gave a SeedOnly result; ShowsPlant reports false for
		/// them.
		/// </summary>
		readonly HashSet<string> seedOnly = new HashSet<string>();
		public bool ShowsPlant(string actionId) => IsPredicted(actionId) && !seedOnly.Contains(actionId);
		/// <summary>
		/// Scratch set reused by Rebuild to look up pending ids.
		/// </summary>
		readonly HashSet<string> waiting = new HashSet<string>();
		readonly Stopwatch timer = new Stopwatch();
		readonly List<string> jobKeys = new List<string>();
		readonly HashSet<string> seedOnlyBeats = new HashSet<string>();
		// For predictions replayed into a Confirmed that moved past the click: ask
		// "could we do this then" at the time the player clicked, not the moment
		// the server got around to it.
		readonly Dictionary<string, double> predictedAt = new Dictionary<string, double>();

		// The hexes we have not copied yet, and the ones we wrote but haven't
		// therefore told the renderer about.
		readonly HashSet<string> stale = new HashSet<string>(IdleStaleHexes + 64, StringComparer.Ordinal);
		/// <summary>
		/// Hexes written by predictions since the last Restore; Restore copies each back from the
		/// base.
		/// </summary>
		readonly HashSet<string> predictedHexes = new HashSet<string>(StringComparer.Ordinal);
		/// <summary>
		/// Hexes to report to the renderer at the next Show.
		/// </summary>
		readonly HashSet<string> dirty = new HashSet<string>(StringComparer.Ordinal);
		/// <summary>
		/// Scratch lists reused so the per-frame paths do not allocate.
		/// </summary>
		readonly List<string> batch = new List<string>();
		readonly List<JProperty> moving = new List<JProperty>();
		/// <summary>
		/// Pin counts per world; every access takes a lock on it.
		/// </summary>
		readonly Dictionary<JObject, int> pinned = new Dictionary<JObject, int>();
		JObject shadow;           // the edited copy
		/// <summary>
		/// While true, Edit may write to the shadow in place.
		/// </summary>
		bool shadowFresh;         // the shadow has not been shown since it was last moved
		JObject shadowBase;       // the confirmed world the shadow was last brought up to
		/// <summary>
		/// Non-null means compact mode: the shadow's cells hold the hexes it owns, and the rest
		/// read through this base.
		/// </summary>
		WorldCells.Hexes baseHexes; // the shadow's dense base while it still has one
		bool predictedFields;     // the prediction changed a non-cell part of the world
		/// <summary>
		/// Cleared by Show.
		/// </summary>
		bool dirtyFields;         // ...or something other than a cell changed since Show
		bool dirtyAll;            // until the next Show every cell may differ
		bool shownShadow;         // the shadow itself is on screen

		public WorldOverlay() => LeakCensus.Track(this);

		/// <summary>
		/// Confirmed is replaced, actions not in pending are forgotten, then the shadow is
		/// followed, replayed and shown.
		/// </summary>
		public void Rebuild(JObject confirmed, IEnumerable<string> pending, Prediction.Context context)
		{
			// If walk steps fall before the new world's simulatedAt and are not predicted yet,
			// they are applied first under the old Confirmed. Example: PredictedThrough 1000, new
			// simulatedAt 1500, NextAt 1200 gives PredictJobItems through 1500.
			if (run != null && Confirmed != null
				&& (long?)confirmed?["simulatedAt"] is long simulatedAt
				&& simulatedAt > PredictedThrough
				&& run.NextAt <= simulatedAt)
				PredictJobItems(null, context, through: simulatedAt);
			using var marker = PerfMarkers.OverlayRebuild.Auto();
			timer.Restart();
			Confirmed = confirmed;
			if (order.Count > 0)
			{
				waiting.Clear();
				if (pending != null)
					foreach (var id in pending) waiting.Add(id);
				// Walks backwards because Forget removes entries from order.
				for (var i = order.Count - 1; i >= 0; i--)
					if (!waiting.Contains(order[i])) Forget(order[i]);
			}
			if (confirmed == null || !Enabled)
			{
				Reset();
				Shown = confirmed;          // nothing to edit; Show() mirrors it
				shownShadow = false;
				return;
			}
			// Without a shadow, a worker copy that has already finished is taken first, without
			// waiting.
			if (shadow == null && !TakeShadowCopy(wait: false))
			{
				var items = JobItems?.Invoke(confirmed, (long)Math.Floor(context.NowMs));
				run = WalkRun?.Invoke(confirmed);
				RestartWear(confirmed, context);
				// With nothing queued and no job item, walk step or wear due now, the clone is
				// left to a worker and Confirmed is shown unchanged; a later call takes the copy.
				if (CopyOnWorker && PinWorld != null && Idle
					&& (items == null || items.Count == 0)
					&& NextWalkEventAt > (long)Math.Floor(context.NowMs)
					&& NextWearEventAt > (long)Math.Floor(context.NowMs))
				{
					StartShadowCopy(confirmed);
					Shown = confirmed;
					shownShadow = false;
					ShowWaits = false;
					LastMilliseconds = timer.Elapsed.TotalMilliseconds;
					return;
				}
				// Otherwise any clone in flight is waited for, or the world is cloned here.
				if (!TakeShadowCopy(wait: true))
					NewShadow((JObject)confirmed.DeepClone(), confirmed);
			}
			Follow(confirmed);              // bring the base up to date and mark what changed
			var shifted = timer.Elapsed.TotalMilliseconds;  // ...the time that took
			Replay(context);                // ...and apply the pending predictions again
			Show();
			LastMilliseconds = timer.Elapsed.TotalMilliseconds;
			// Records the breakdown whenever this rebuild is the slowest seen.
			if (LastMilliseconds > SlowestMs)
				slowest = (LastMilliseconds, shifted, LastUpdatedHexes,
					stale.Count, FullUpdates, predictedHexes.Count, order.Count, (jobKeys.Count, GC.CollectionCount(0)));
			SlowestMs = Math.Max(SlowestMs, LastMilliseconds);
		}

		// Applies job items and walk steps due up to the last item's completion,
		// or up to through when that is given.
		public void PredictJobItems(IReadOnlyList<ActionJobs.PredictedItem> items,
			Prediction.Context context, long? through = null)
		{
			// Items completing at 100 and 250 with no through give until = 250; no items and no
			// through give long.MinValue, which returns below unless an event reports that time.
			var until = through ?? (items is { Count: > 0 } ? items[items.Count - 1].CompletesAt : long.MinValue);
			if (Shown == null || Confirmed == null || !Enabled
				|| (items is (null or { Count: 0 }) && NextWalkEventAt > until
					&& NextWearEventAt > until)) return;
			using var marker = PerfMarkers.OverlayPredict.Auto();
			timer.Restart();
			EnsureShadow();
			Edit();
			var next = 0;
			// allItems applies every given item whatever its time; walk steps and wear stop at
			// until.
			ApplyJobEvents(items, ref next, until, context, allItems: true);
			PredictedThrough = Math.Max(PredictedThrough, until);
			Show();
			LastMilliseconds = timer.Elapsed.TotalMilliseconds;
		}

		// A refused action is dropped and the rest rebuilt.
		public bool Resolved(string actionId, bool accepted, IEnumerable<string> pending,
			Prediction.Context context)
		{
			// Unknown or null ids change nothing and return false.
			if (actionId == null || !predicted.ContainsKey(actionId)) return false;
			if (accepted) return false;  // It stays until the confirmed world carries it.
			// A refusal removes the action, then the same Confirmed is replayed without it.
			Forget(actionId);
			Rebuild(Confirmed, pending, context);
			return true;
		}

		/// <summary>
		/// Touches only bookkeeping; the shadow keeps the action's edits until the next Replay.
		/// </summary>
		void Forget(string id)
		{
			predicted.Remove(id);
			predictedAt.Remove(id);
			order.Remove(id);
			seedOnly.Remove(id);
		}

		/// <summary>
		/// Drops the shadow, worker copy and derived sets, but keeps the remembered actions and
		/// their order.
		/// </summary>
		void Reset()
		{
			shadowCopy = null; shadowCopyOf = null; shadow = shadowBase = null;
			baseHexes = null;
			predictedHexes.Clear(); predictedFields = false; stale.Clear(); dirty.Clear();
			dirtyAll = dirtyFields = false; provisional.Clear(); jobKeys.Clear(); seedOnlyBeats.Clear(); run = null; wear = null;
		}

		void RestartWear(JObject world, Prediction.Context context)
		{
			// The wear clock starts at the confirmed simulatedAt when present, else at the current
			// whole millisecond.
			var now = (long?)Confirmed?["simulatedAt"] ?? (long)Math.Floor(context.NowMs);
			(wear ??= new FenceWear.Events()).Restart(world, now);
		}

		// Puts the shadow back to the confirmed world and applies every pending
		// action again, each at the time it was clicked, with the job items and
		// wear that fall between them.
		void Replay(Prediction.Context context)
		{
			// Edit comes before Restore so the shown object is not written.
			Edit();
			Restore();
			provisional.Clear();
			jobKeys.Clear();
			seedOnlyBeats.Clear();
			var now = (long)Math.Floor(context.NowMs);
			var items = JobItems?.Invoke(Confirmed, now);
			// The walk run is made again from Confirmed, so its steps replay from the start.
			run = WalkRun?.Invoke(Confirmed);
			RestartWear(shadow, context);
			var next = 0;
			var simulatedAt = (long?)Confirmed?["simulatedAt"];
			foreach (var id in order)
			{
				var clicked = predictedAt.TryGetValue(id, out var at) ? at : context.NowMs;
				// A click before the confirmed simulatedAt is moved up to it: clicked 900 with
				// simulatedAt 1000 becomes 1000.
				if (simulatedAt is long floor && clicked < floor) clicked = floor;
				// Job items, walk steps and wear up to the click land before the action.
				ApplyJobEvents(items, ref next, (long)Math.Floor(clicked), context);
				var type = (string)predicted[id]?["type"];
				// These types are judged at their click time; all others at the current NowMs.
				var atClick = type is "compost.set" or "compost.speed" or "chipper.set" or "post.add"
					or "fence.connect" or "post.remove" or "fence.remove" or "fence.mend"
					or "seed.process" or "seed.process.cancel" or "seed.withdraw" or "seed.deposit"
					or "seed.discard";
				var replayContext = context;
				if (ReservedSeedsAt != null || atClick)
					replayContext = new Prediction.Context
					{
						Site = context.Site,
						Catalog = context.Catalog,
						Locator = context.Locator,
						NowMs = atClick ? clicked : context.NowMs,
						ReservedSeeds = ReservedSeedsAt != null
							? species => ReservedSeedsAt(species, (long)clicked)
							: context.ReservedSeeds,
					};
				var result = Apply(predicted[id], replayContext);
				foreach (var plant in result.AddedPlants) provisional.Add(plant);
				if (result.SeedOnly) seedOnly.Add(id); else seedOnly.Remove(id);
				// Tells the wear events the shadow changed one millisecond after the click.
				wear?.Changed(shadow, (long)Math.Floor(clicked) + 1);
			}
			// Then every remaining item, and steps and wear up to now.
			ApplyJobEvents(items, ref next, now, context, allItems: true);
			PredictedThrough = now;
		}

		public void PredictedUpTo(long now)
			=> PredictedThrough = Math.Max(PredictedThrough, now);

		// Applies job items, walk steps and fence wear in the order they fall,
		// up to until (every remaining item with allItems).
		void ApplyJobEvents(IReadOnlyList<ActionJobs.PredictedItem> items, ref int next,
			long until, Prediction.Context context, bool allItems = false)
		{
			// The run world is made once and gets the caller's context each call.
			if (run != null) (runWorld ??= new RunWorld { Overlay = this }).Context = context;
			while (true)
			{
				// Merges three timelines. Items at 500, a walk step at 400 and wear at 300 with
				// until 600 apply wear, then the step, then the item.
				var time = items is { Count: > 0 } && next < items.Count
					? items[next].CompletesAt : long.MaxValue;
				var ready = items is { Count: > 0 } && next < items.Count
					&& (allItems || time <= until);
				var due = run?.NextAt ?? long.MaxValue;
				var fence = wear?.NextAt(shadow, until) ?? long.MaxValue;
				// Stops when no item is ready, the next step is past until, and the wear events
				// report none.
				if (!ready && due > until && fence == long.MaxValue) return;
				// Wear goes first only when strictly earlier than both the ready item and a step
				// within until.
				if (fence < Math.Min(ready ? time : long.MaxValue, due <= until ? due : long.MaxValue))
				{
					// A wear change marks the fields predicted and dirty.
					if (wear.Apply(shadow, fence)) predictedFields = dirtyFields = true;
					continue;
				}
				// On a tie with a walk step, the item goes first when its Order is not after the
				// run's NextOrder.
				if (ready && (due > until || time < due
					|| time == due && items[next].Order <= run.NextOrder))
				{
					ApplyJobItems(items, next, next + 1, context);
					next++;
					wear?.Changed(shadow, time);
				}
				else run.Step(runWorld);
			}
		}

		/// <summary>
		/// Each item is judged at its own CompletesAt with JobItem set; ReservedSeeds is not
		/// carried over.
		/// </summary>
		void ApplyJobItems(IReadOnlyList<ActionJobs.PredictedItem> items, int from, int to,
			Prediction.Context context)
		{
			for (var i = from; i < to; i++)
			{
				var item = items[i];
				var itemContext = new Prediction.Context
				{
					Site = context.Site,
					Catalog = context.Catalog,
					Locator = context.Locator,
					NowMs = item.CompletesAt,
					JobItem = true,
				};
				foreach (var plant in Apply(item.Action, itemContext).AddedPlants) provisional.Add(plant);
				jobKeys.Add(item.Key);
			}
		}

		// Runs one action against the shadow, first bringing in the hexes it reads.
		Prediction.Result Apply(JObject action, Prediction.Context context)
		{
			// Hexes the handler will read, around cell, from and to, are brought up to date before
			// it runs.
			if (stale.Count > 0)
			{
				TakeNear((string)action["cell"], context);
				TakeNear((string)action["from"], context);
				TakeNear((string)action["to"], context);
			}
			// In compact mode each written hex first gets its own copy from the base.
			if (Compact)
			{
				Own((string)action["cell"]);
				Own((string)action["from"]);
				Own((string)action["to"]);
			}
			var result = Prediction.Apply(shadow, action, context);
			var cell = (string)action["cell"];
			if (cell != null)
			{
				predictedHexes.Add(cell);
				dirty.Add(cell);
			}
			// A decor.place also writes its from hex, so that hex is restored and reported too.
			if ((string)action["type"] == "decor.place"
				&& action["from"] is JValue from && from.Type == JTokenType.String)
			{
				predictedHexes.Add((string)from);
				dirty.Add((string)from);
			}
			// Actions that write non-cell fields make the next Restore copy fields back.
			if (Prediction.WritesFields((string)action["type"])) predictedFields = dirtyFields = true;
			return result;
		}

		void StartShadowCopy(JObject world)
		{
			// One clone at a time, and none without PinWorld.
			if (shadowCopy != null || PinWorld == null) return;
			var release = PinWorld(world);
			shadowCopyOf = world;
			shadowCopy = Workers.Run(() => { try { return (JObject)world.DeepClone(); }
				finally { release?.Invoke(); } });
		}

		/// <summary>
		/// Returns false when no clone is in flight, when it has not finished and wait is false, or
		/// when it threw.
		/// </summary>
		bool TakeShadowCopy(bool wait)
		{
			if (shadowCopy == null || !wait && !shadowCopy.IsCompleted) return false;
			var copy = shadowCopy;
			var from = shadowCopyOf;
			// Cleared before reading Result so a failed clone is not taken twice.
			shadowCopy = null; shadowCopyOf = null;
			JObject result;
			try { result = copy.Result; }
			catch (Exception exception)
			{
				UnityEngine.Debug.LogWarning("World overlay: copying the world on a worker failed ("
					+ exception.GetBaseException().Message + "); copying it here.");
				// On failure the caller deep-clones on this thread.
				return false;
			}
			NewShadow(result, from);
			return true;
		}

		void NewShadow(JObject copy, JObject from)
		{
			shadow = copy;
			WorldClones++;
			shadowFresh = true;
			shadowBase = from;
			// The dense base comes from the world the copy was made of and is attached to the new
			// shadow.
			baseHexes = WorldCells.CompactOf(from);
			WorldCells.Attach(shadow, baseHexes);
			stale.Clear(); dirty.Clear();
			// The first Show() after this replaces the whole cell set.
			dirtyAll = Shown != from;
			// No redraw is needed when Shown already is that world.
			dirtyFields = dirtyAll;
		}

		/// <summary>
		/// Makes a shadow on demand and brings it up to Confirmed.
		/// </summary>
		void EnsureShadow()
		{
			if (shadow != null || Confirmed == null) return;
			if (!TakeShadowCopy(wait: true))
				NewShadow((JObject)Confirmed.DeepClone(), Confirmed);
			Follow(Confirmed);
		}

		/// <summary>
		/// In compact mode a hex missing from the shadow's cells reads through baseHexes.
		/// </summary>
		bool Compact => baseHexes != null;

		public int StaleHexes => stale.Count;

		public bool ShowsShadow => shownShadow;

		public bool IsPredicted(string actionId)
			=> actionId != null && predicted.ContainsKey(actionId);

		// Applies a new local action to the shadow and remembers it until the
		// server confirms or refuses it. Without a world, or when switched off,
		// the result only carries the reason.
		public Prediction.Result Predict(JObject action, Prediction.Context context)
		{
			// Results without a world or with prediction off carry a reason.
			if (Shown == null || Confirmed == null) return new Prediction.Result { Reason = "no-world" };
			if (!Enabled) return new Prediction.Result { Reason = "not-predicted" };
			using var marker = PerfMarkers.OverlayPredict.Auto();
			timer.Restart();
			EnsureShadow();
			Edit();

			var result = Apply(action, context);
			if (!result.Applied)
			{
				// The attempt is not remembered.
				Replay(context);          // put back anything a refused attempt may have edited
				Show();
				LastMilliseconds = timer.Elapsed.TotalMilliseconds;
				return result;
			}

			// Wear is told the shadow changed one millisecond after now, as in Replay.
			wear?.Changed(shadow, (long)Math.Floor(context.NowMs) + 1);
			var id = (string)action["id"];
			// An action without an id is applied but not remembered, so the next Replay leaves it
			// out.
			if (id != null)
			{
				// A copy is stored so the caller's object can change without affecting replays.
				predicted[id] = (JObject)action.DeepClone();
				predictedAt[id] = context.NowMs;
				order.Add(id);
				if (result.SeedOnly) seedOnly.Add(id); else seedOnly.Remove(id);
			}
			foreach (var plant in result.AddedPlants) provisional.Add(plant);
			Show();
			LastMilliseconds = timer.Elapsed.TotalMilliseconds;
			return result;
		}

		// Brings the shadow up to date with the confirmed world and copies stale
		// hexes within the time budget; true if the shadow was shown again.
		void Follow(JObject confirmed)
		{
			// Nothing to do when the shadow already stands on this world.
			LastUpdatedHexes = 0;
			if (shadowBase == confirmed) return;
			Edit();
			var compact = WorldCells.CompactOf(confirmed);
			// In compact mode only hexes the shadow owns become stale; the rest read through the
			// new base.
			if (compact != null && Compact)
			{
				var changed = new HashSet<string>(StringComparer.Ordinal);
				// When the change since the old base cannot be worked out, every owned hex is
				// treated as changed.
				if (WorldChange.TryAddSince(shadowBase, confirmed, changed, out _, out var count))
					LastUpdatedHexes = count;
				else
				{
					FullUpdates++;
					dirtyAll = true;
					LastUpdatedHexes = compact.Count;
				}
				var cells = Cells(shadow);
				foreach (var property in cells.Properties())
					if (dirtyAll || changed.Contains(property.Name)) stale.Add(property.Name);
				// A changed hex the shown shadow does not own reads through the new base, so it
				// must be redrawn.
				if (shownShadow)
					foreach (var hex in changed)
						if (!cells.ContainsKey(hex)) dirty.Add(hex);
				baseHexes = compact;
				WorldCells.Attach(shadow, compact);
			}
			else
			{
				// Changed hexes go straight into stale; on failure every hex of the confirmed
				// world and of the shadow becomes stale.
				if (WorldChange.TryAddSince(shadowBase, confirmed, stale, out _, out var count))
					LastUpdatedHexes = count;
				else
				{
					FullUpdates++;
					foreach (var hex in WorldCells.Of(confirmed)?.Ids ?? Array.Empty<string>()) stale.Add(hex);
					foreach (var property in Cells(shadow).Properties()) stale.Add(property.Name);
					LastUpdatedHexes = stale.Count;
				}
			}
			// A confirmed world without a dense form ends compact mode.
			if (compact == null && Compact)
			{
				baseHexes = null;
				WorldCells.Attach(shadow, null);
			}
			// Fields are copied at once; cells wait as stale hexes.
			CopyFields(confirmed);
			shadowBase = confirmed;
		}

		/// <summary>
		/// Returns true when it showed the shadow.
		/// </summary>
		public bool RefreshStale(double budgetMs, bool soon = false)
		{
			// A finished worker copy is taken and followed before anything else.
			if (shadow == null && Enabled && TakeShadowCopy(wait: false)) Follow(Confirmed);
			if (shadow == null || stale.Count == 0 || shadowBase == null || !Enabled) return false;
			if (IdleStaleLimit > 0 && !shownShadow && Idle && !soon && stale.Count < IdleStaleLimit) return false;
			timer.Restart();
			Edit();
			var after = Cells(shadow);
			var baseCells = shadowBase["cells"] as JObject;
			// Batches of eight keep budget checks frequent, so the budget is exceeded by at most
			// one batch.
			while (stale.Count > 0 && timer.Elapsed.TotalMilliseconds < budgetMs)
			{
				batch.Clear();
				// Hexes are copied out first because Take removes them from stale.
				foreach (var hex in stale)
				{
					batch.Add(hex);
					// A few at a time, so the budget is checked often.
					if (batch.Count == 8) break;
				}
				foreach (var hex in batch) Take(after, baseCells, hex);
			}
			if (ShowWaits)
			{
				// The held-back first showing happens once stale hexes drop to
				// FirstShowStaleLimit.
				if (stale.Count > FirstShowStaleLimit) return false;
				Show();
				return shownShadow;
			}

			if (!shownShadow) return false;
			Show(); return true;
		}

		// Copies every stale hex at once, before the shadow is first shown.
		void TakeAll()
		{
			if (stale.Count == 0) return;
			var after = Cells(shadow);
			var baseCells = shadowBase["cells"] as JObject;
			batch.Clear();
			// Copied out first because Take removes from stale.
			batch.AddRange(stale);
			foreach (var hex in batch) Take(after, baseCells, hex);
		}

		// Refresh what the handler is about to look at: the hex and its neighbours.
		void TakeNear(string hex, Prediction.Context context)
		{
			if (hex == null) return;
			var after = Cells(shadow);
			var baseCells = shadowBase["cells"] as JObject;
			if (stale.Contains(hex)) Take(after, baseCells, hex);
			// Neighbours come from the site's cell index when it has one.
			if (context.Site?.CellsByIndex != null
				&& context.Site.CellsByIndex.TryGetValue(hex, out var cell)
				&& cell.neighbors != null)
				foreach (var neighbor in cell.neighbors)
					if (stale.Contains(neighbor)) Take(after, baseCells, neighbor);
		}

		// On a compact shadow, a hex the prediction writes gets its own copy.
		void Own(string hex)
		{
			if (hex == null) return;
			var after = Cells(shadow);
			// Hexes the shadow already owns are left alone.
			if (after.ContainsKey(hex)) return;
			var copied = WorldCells.Hex(shadowBase, hex);
			if (copied != null) after.Add(new JProperty(hex, copied.DeepClone()));
		}

		void Take(JObject shadowCells, JObject cells, string hex)
		{
			CopyHex(shadowCells, cells, hex);
			stale.Remove(hex);
			// Redraw is needed when the renderer saw the shadow or a world other than this base.
			if (shownShadow || Shown != shadowBase) dirty.Add(hex);
		}

		// Undo the predicted hexes and fields, back to the confirmed world.
		void Restore()
		{
			// Nothing to undo when no prediction wrote hexes or fields.
			if (predictedHexes.Count == 0 && !predictedFields) return;
			var after = Cells(shadow);
			var baseCells = shadowBase["cells"] as JObject;
			foreach (var hex in predictedHexes)
			{
				CopyHex(after, baseCells, hex);
				// A restored hex is current, so it is no longer stale.
				stale.Remove(hex);
				dirty.Add(hex);
			}
			if (predictedFields)
			{
				CopyFields(shadowBase);
				dirtyFields = true;
			}
			predictedHexes.Clear();
			predictedFields = false;
		}

		void CopyHex(JObject shadowCells, JObject cells, string hex)
		{
			// In compact mode the owned copy is dropped and the hex reads through the base.
			var own = shadowCells.Property(hex);
			if (Compact)
			{
				own?.Remove();
				return;
			}
			var copy = cells?[hex];
			// A hex missing or null in the base is removed from the shadow.
			if (copy == null || copy.Type == JTokenType.Null)
			{
				own?.Remove();
				return;
			}
			if (own == null)
			{
				shadowCells.Add(new JProperty(hex, copy.DeepClone()));
				return;
			}
			// Updates in place where possible; a Different result replaces the value with a clone.
			if (JsonCopy.Into(own.Value, copy) == JsonCopy.Result.Different) own.Value = copy.DeepClone();
		}

		// Copies every part of the world but the cells; a change to anything but
		// the clock fields marks the fields dirty.
		void CopyFields(JObject confirmed)
		{
			using var marker = PerfMarkers.OverlayFields.Auto();
			var changed = false;
			for (var property = confirmed.First as JProperty; property != null; property = property.Next as JProperty)
			{
				if (property.Name == "cells") continue;
				var own = shadow.Property(property.Name);
				// Clock fields change every tick, so they alone do not mark the fields dirty.
				var clock = property.Name is "revision" or "simulatedAt" or "nextEcologyAt";
				if (own == null)
				{
					shadow.Add(new JProperty(property.Name, property.Value.DeepClone()));
					changed |= !clock;
				}
				else
				{
					var result = JsonCopy.Into(own.Value, property.Value);
					// Any result other than the enum's default counts as a change.
					if (result != default)
					{
						if (result == JsonCopy.Result.Different) own.Value = property.Value.DeepClone();
						changed |= !clock;
					}
				}
			}
			// Shadow fields missing from confirmed are collected, then removed, because removing
			// while following Next would cut the walk short.
			moving.Clear();
			for (var property = shadow.First as JProperty; property != null; property = property.Next as JProperty)
				if (property.Name != "cells" && confirmed.Property(property.Name) == null) moving.Add(property);
			foreach (var property in moving)
			{
				property.Remove();
				changed = true;
			}
			moving.Clear();
			dirtyFields |= changed;
		}

		static JObject Cells(JObject world)
			=> (world["cells"] as JObject) ?? (JObject)(world["cells"] = new JObject());

		// Worlds that are still read elsewhere; Edit copies rather than moves
		// their properties. Counted, so two pins together do not cancel.
		public void Pin(JObject world)
		{
			if (world == null) return;
			lock (pinned) pinned[world] = pinned.TryGetValue(world, out var n) ? n + 1 : 1;
		}

		public void Unpin(JObject world)
		{
			if (world == null) return;
			lock (pinned)
			{
				if (!pinned.TryGetValue(world, out var n)) return;
				// The last unpin removes the entry, so ContainsKey in Edit stops finding it.
				if (n <= 1) pinned.Remove(world); else pinned[world] = n - 1;
			}
		}

		// Before a shown shadow is changed, move it into a new object so the
		// shown one stays as it was.
		void Edit()
		{
			// A shadow not shown since its last edit is written in place.
			if (shadowFresh) return;
			JObject replacement = null;
			bool pinned;
			lock (this.pinned) pinned = this.pinned.ContainsKey(shadow);
			// A pinned world is still read elsewhere; copy instead of moving.
			if (pinned)
			{
				replacement = new JObject();
				foreach (var property in shadow.Properties())
					replacement.Add(new JProperty(property.Name, property.Value.DeepClone()));
			}
			else
			{
				moving.Clear();
				foreach (var property in shadow.Properties()) moving.Add(property);
				// Json.NET clones a property that already has a parent when it is added, so the
				// properties are detached first and then move.
				shadow.RemoveAll();
				replacement = new JObject();
				foreach (var property in moving) replacement.Add(property);
				moving.Clear();
			}
			shadow = replacement;
			WorldCells.Attach(shadow, baseHexes);   // the new object has no annotation
			shadowFresh = true;
		}

		void Show()
		{
			ShowWaits = false;
			var previous = Shown;
			// With no prediction applied, Confirmed is shown.
			if (predictedHexes.Count == 0 && !predictedFields)
			{
				// Back to the confirmed world: tell the renderer the hexes that
				// differ from the shadow it showed.
				if (previous != null && shownShadow && !dirtyAll)
				{
					// Dirty and stale hexes are the ones where the shown shadow may differ from
					// Confirmed.
					var changed = new HashSet<string>(dirty, StringComparer.Ordinal);
					changed.UnionWith(stale);
					WorldChange.Record(Confirmed, previous, ToArray(changed), dirtyFields);
				}
				Shown = Confirmed;
				shownShadow = false;
			}
			else
			{
				if (!shownShadow)
				{
					// With nothing queued and many stale hexes, wait for them to
					// be taken rather than taking them all in one frame.
					if (order.Count == 0 && FirstShowStaleLimit > 0 && stale.Count > FirstShowStaleLimit)
					{
						ShowWaits = true;
						return;
					}

					// The first showing copies every stale hex.
					TakeAll();
				}
				if (previous != null && !dirtyAll)
					WorldChange.Record(shadow, previous, ToArray(dirty), dirtyFields);
				// When the previous picture was not the base, the predicted and stale hexes are
				// recorded between base and shadow, as long as no more than 32 hexes are stale.
				if (previous != shadowBase && stale.Count <= 32)
				{
					var changed = new HashSet<string>(predictedHexes, StringComparer.Ordinal);
					changed.UnionWith(stale);
					WorldChange.Record(shadow, shadowBase, ToArray(changed), predictedFields);
				}
				Shown = shadow;
				shownShadow = true;
				// The next write must go through Edit again.
				shadowFresh = false;
			}
			dirty.Clear();
			dirtyFields = dirtyAll = false;
		}

		static string[] ToArray(HashSet<string> set)
		{
			var result = new string[set.Count]; set.CopyTo(result); return result;
		}

		// The world the walk jobs run against: the overlay's shadow.
		sealed class RunWorld : ActionJobs.IRunWorld, WalkJobs.IHexCheck
		{
			public WorldOverlay Overlay;
			public Prediction.Context Context;
			readonly Prediction.PlantCheckCache cache = new Prediction.PlantCheckCache();

			public JObject World => Overlay.shadow;

			public WalkJobs.IHexCheck Check => this;

			/// <summary>
			/// Cached plant checks are cleared at each beat.
			/// </summary>
			public void BeginBeat()
			{
				cache.Posts = null;
				cache.Removed = null;
				cache.TutorialRead = false;
				cache.Tutorial = null;
			}

			public string Group(WalkEntry entry)
				=> Prediction.PlantHexGroup(Context.Catalog, entry.Species, entry.Placement);

			public string Refusal(string hex, WalkEntry entry, long at)
			{
				// Neighbours are made current before the check reads them.
				var context = At(at);
				if (Overlay.stale.Count > 0) Overlay.TakeNear(hex, context);
				return Prediction.PlantHexRefusal(Overlay.shadow, ActionJobs.PlantAction(hex, entry), context, cache);
			}

			public string Apply(JObject action, long at, string key)
			{
				var overlay = Overlay;
				var context = At(at);
				if (overlay.stale.Count > 0) overlay.TakeNear((string)action["cell"], context);
				// A refused plant returns its reason and leaves the shadow untouched.
				var refusal = Prediction.PlantRefusal(overlay.shadow, action, context);
				if (refusal != null) return refusal;
				var result = overlay.Apply(action, context);
				foreach (var plant in result.AddedPlants) overlay.provisional.Add(plant);
				// Only applied steps count as job keys or seed-only beats.
				if (result.Applied) overlay.jobKeys.Add(key);
				if (result.Applied && result.SeedOnly) overlay.seedOnlyBeats.Add(key);
				return result.Reason;
			}

			/// <summary>
			/// Contexts for walk steps carry neither ReservedSeeds nor JobItem.
			/// </summary>
			Prediction.Context At(long at) => new Prediction.Context
			{
				Site = Context.Site,
				Catalog = Context.Catalog,
				Locator = Context.Locator,
				NowMs = at,
			};
		}
	}
}
