/*
 * Measures how many GPU milliseconds each rendering part costs by hiding the parts one at a time
 * in a macOS player. Install decides once, after the first scene loads, whether to add a hidden,
 * persistent GpuSweep, and Update then walks the part list every frame. Each part gets a fresh
 * Pair, which reads blocks of GPU spans with the part shown, hidden and shown again, and Update
 * toggles the part each time a block fills. Finished pairs feed shared cost, interval and bound
 * collections. After every full round the cumulative medians become a line that is logged and kept
 * in the device preferences. Whenever Open gives a reason not to measure, Stop shows the current
 * part again and drops the unfinished pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
	/// <summary>The GPU part sweep. It hides the parts of the picture one at a time and times the GPU
	/// with each part shown and hidden. It then logs a line with the ms each part saves. The line is kept
	/// in the device preferences, and <see cref="Last"/> holds it. <see cref="GpuCost"/> gives the
	/// parts.</summary>
	public sealed class GpuSweep : MonoBehaviour
	{
		/// <summary>How many times the sweep goes through all the parts.</summary>
		public const int Rounds = 3;
		/// <summary>The part that hides nothing: the noise the other figures are read against.</summary>
		public const string NoChange = "no change";
		/// <summary>The preference the last line is kept in: <see cref="DevicePrefs"/>.</summary>
		const string PrefsKey = "gpuParts";

		static string Flag => LaunchArguments.Value("-gpuSweep");

		/// <summary>
		/// "no change" appears twice, so each round adds two noise measures under that one name,
		/// and their median is the figure the line ends with.
		/// </summary>
		public static readonly string[] PartNames = new[] {
			"no change",   // What the frame costs with nothing hidden: the noise the other figures are read against.
			"vegetation colour", "vegetation shadows", "ground", "grass",
			"rocks colour", "rock shadows", "all sun shadows", "ambient occlusion", "no change",
			"sky", "sky atmospheric scattering", "volumetric clouds", "post and anti-aliasing", "far land and sea",
			"buildings", "stone walls", "decorations", "interface", "presenter",
			};

		/// <summary>What the last sweep said.</summary>
		public static string Last { get; private set; }

		/// <summary>
		/// Set only by Install; Sweeping reads it statically.
		/// </summary>
		static GpuSweep instance;
		/// <summary>
		/// Built once on the first measured frame, in PartNames order.
		/// </summary>
		List<(string name, Action<bool> set)> parts;
		SiteBootstrap bootstrap;
		Pair pair;
		/// <summary>
		/// Position in parts within the current round; it survives a pause, so the interrupted part
		/// is measured again from its first block.
		/// </summary>
		int index;
		int round;
		/// <summary>
		/// Set after Rounds full rounds; from then on Update does nothing and every part stays
		/// shown.
		/// </summary>
		bool finished;
		/// <summary>
		/// Keeps the start message to one log line, however often the sweep pauses and resumes.
		/// </summary>
		bool started;

		/// <summary>True while a part is being measured.</summary>
		public static bool Sweeping => instance != null && instance.pair != null;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Install()
		{
			// The kept line is read before the Wanted check, so Last shows an earlier result even
			// in players that do not sweep.
			if (Application.isEditor || !Application.isPlaying) return;
			// The line an earlier run kept, shown until this run has one of its own.
			var kept = DevicePrefs.GetString(PrefsKey, "");
			if (!string.IsNullOrEmpty(kept)) Last = kept;
			if (!Wanted(Application.platform, Application.isBatchMode, QualityTier.Mobile,
				FieldHooks.AutomationRequested(), Flag)) return;
			// Hidden from the hierarchy and kept across scene loads, so one sweep spans the whole
			// run.
			var owner = new GameObject("GPU part sweep") { hideFlags = HideFlags.HideInHierarchy };
			DontDestroyOnLoad(owner);
			instance = owner.AddComponent<GpuSweep>();
		}

		/// <summary>Whether the sweep should run in this player. It runs only in a macOS player, never in
		/// batch mode or on the mobile tier. -gpuSweep off turns it off. Under automation it runs only when
		/// -gpuSweep on asks for it.</summary>
		public static bool Wanted(RuntimePlatform platform, bool batchMode, bool mobileTier, bool automated, string flag)
		{
			// For example, an automated run with no flag gives false, while a manual run with no
			// flag gives true; "off" always gives false.
			return platform == RuntimePlatform.OSXPlayer && !batchMode && !mobileTier && flag != "off"
				&& (!automated || flag == "on");
		}

		/// <summary>The median of what was measured: the part's cost, and the frame interval it is measured
		/// at.</summary>
		public static float Median(IReadOnlyList<float> values)
		{
			if (values == null || values.Count == 0) return 0f;
			var ordered = values.OrderBy(v => v).ToList();
			var middle = ordered.Count / 2;
			// For example, {3, 1, 2, 4} is ordered to 1, 2, 3, 4, the middle index is 2, and the
			// result is (2 + 3) / 2 = 2.5; an odd count takes the middle value alone.
			return ordered.Count % 2 == 1 ? ordered[middle] : (ordered[middle - 1] + ordered[middle]) / 2f;
		}

		/// <summary>The sweep's line. It gives the rounds, the frame rate the sweep ran at, the GPU span with
		/// all parts on, and the ms each part saves when it is off, largest first. The figure with no change
		/// comes last, as the noise.</summary>
		public static string Line(int rounds, float fps, float allOnMs, IReadOnlyDictionary<string, List<float>> costs,
			ICollection<string> bound, string build, DateTime utc)
		{
			var culture = CultureInfo.InvariantCulture;
			// Parts with no measures are dropped, and the rest are sorted by median saving,
			// largest first, with ties in ordinal name order so the line is stable.
			var saved = costs.Where(p => p.Key != "no change" && p.Value.Count > 0)
				.Select(p => (name: p.Key, ms: Median(p.Value))).OrderByDescending(p => p.ms)
				.ThenBy(p => p.name, StringComparer.Ordinal)
				.Select(p => string.Format(culture, "{0} {1:0.0}{2}", p.name, p.ms,
					bound.Contains(p.name) ? " (GPU-bound)" : ""));
			var noChange = costs.TryGetValue("no change", out var whole) && whole.Count > 0
				? string.Format(culture, "; no change {0:0.0} (the noise)", Median(whole)) : "";
			return string.Format(culture,
				"GPU parts: {0} round{1} while hidden at {2:0.0} fps; all on {3:0.0} ms (GPU span); ms saved with each part off: {4}{5}; build {6}, {7:yyyy-MM-dd HH:mm}Z.",
				rounds, rounds == 1 ? "" : "s", fps, allOnMs, string.Join(", ", saved), noChange, build, utc);
		}

		void Update()
		{
			if (finished) return;
			if (!Open(out var why)) { Stop(why); return; }
			parts ??= BuildParts();
			if (pair == null)
			{
				pair = new Pair();
				// Logged only before the first pair, not on each resume after a pause.
				if (!started) Debug.Log($"GPU parts: the window is hidden; the sweep starts ({parts.Count} parts, {Rounds} rounds).");
				started = true;
			}
			// When a block is full, the part is hidden or shown for the next one.
			if (pair.Add(GpuWork.LatestSpan(timings), Time.unscaledDeltaTime * 1000f))
				parts[index].set(!pair.PartOff);
			// Until all three blocks are read, the pair keeps collecting frames.
			if (!pair.Done) return;
			var name = parts[index].name;
			// Each part's list gains one cost per round, so the line reports the median over the
			// rounds run so far.
			if (!costs.TryGetValue(name, out var list)) costs[name] = list = new List<float>();
			list.Add(pair.CostMs);
			onMs.Add(pair.OnMs);
			intervalMs.Add(pair.IntervalMs);
			if (pair.Bound) bound.Add(name);
			pair = null;
			// More parts remain in this round; the round's line is written only after the last
			// part.
			if (++index < parts.Count) return;
			index = 0;
			round++;
			// This is the median frame interval in ms, not a frame rate: an interval of 33.3 ms
			// gives 1000 / 33.3 = 30 fps in the line.
			var fps = Median(intervalMs);
			Last = Line(round, fps > 0f ? 1000f / fps : 0f, Median(onMs), costs, bound, BuildInfo.Id, DateTime.UtcNow);
			// Kept, so that the next run of the player still has the line.
			DevicePrefs.SetString(PrefsKey, Last);
			Debug.Log(Last);
			if (round >= Rounds) finished = true;
		}

		/// <summary>Whether the result means something. The window must not have the focus and the frame cap
		/// must be on. No load may be running, the frame rate must be above 5 fps and a site must be shown.
		/// This platform has no visibility test, so the answer here is always no.</summary>
		bool Open(out string why)
		{
			// The checks run in order, and the first one that fails becomes the reason; 0.2 s a
			// frame is the 5 fps floor.
			why = SharedScreen.Focused ? "the window has the focus"
				: !FramePacing.Throttled ? "the frame cap is off"
				: LoadingStatus.Step != null ? "a load runs"
				: Time.unscaledDeltaTime > 0.2f ? "under 5 fps"
				: null;
			if (why != null) return false;
			// The SiteBootstrap is found once and then reused until it is destroyed.
			if (bootstrap == null) bootstrap = FindAnyObjectByType<SiteBootstrap>();
			if (bootstrap == null || bootstrap.View?.World == null || bootstrap.WorldRoot == null ||
				!bootstrap.WorldRoot.gameObject.activeInHierarchy) { why = "no site shown"; return false; }
			why = "no visibility test on this platform";
			return why == null;
		}

		/// <summary>Shows again what was hidden before the window gets the device back: a part is never
		/// left hidden.</summary>
		void Stop(string why)
		{
			// Between pairs nothing is hidden, so there is nothing to restore.
			if (pair == null) return;
			// A part is hidden only during block 1; in blocks 0 and 2 it is already shown.
			if (pair.PartOff) parts[index].set(true);
			pair = null;
			Debug.Log($"GPU parts: paused at \"{parts[index].name}\" (round {round + 1}): {why}.");
		}

		void OnApplicationFocus(bool focus) { if (focus) Stop("the window has the focus"); }
		void OnDisable() => Stop("the sweep stops");

		List<(string, Action<bool>)> BuildParts()
		{
			var all = GpuCost.Parts(bootstrap);
			var ordered = new List<(string, Action<bool>)>();
			foreach (var name in PartNames)
			{
				// The noise entry gets a setter that does nothing, so its pair times the same
				// picture three times.
				if (name == "no change") { ordered.Add((name, _ => { })); continue; }
				// When GpuCost has no part by that name, Find gives the default tuple, whose null
				// setter drops the name with a warning.
				var found = all.Find(p => p.Name == name);
				if (found.Set != null) ordered.Add(found);
				else Debug.LogWarning($"GPU parts: no part \"{name}\" in GpuCost; the sweep leaves it out.");
			}
			return ordered;
		}

		/// <summary>
		/// A one-slot buffer reused for every GpuWork.LatestSpan read.
		/// </summary>
		readonly FrameTiming[] timings = new FrameTiming[1];
		readonly Dictionary<string, List<float>> costs = new Dictionary<string, List<float>>();
		/// <summary>
		/// Shown-part spans and frame intervals from every pair are pooled, and their medians give
		/// the line's "all on" figure and frame rate.
		/// </summary>
		readonly List<float> onMs = new List<float>();
		readonly List<float> intervalMs = new List<float>();
		readonly HashSet<string> bound = new HashSet<string>();

		/// <summary>One part's measure in three blocks: the part shown, then hidden, then shown again.
		/// Each block skips a few settling frames before it reads.</summary>
		public sealed class Pair
		{
			/// <summary>The frames each block skips before it reads.</summary>
			public const int Settle = 6;
			/// <summary>The GPU spans each block reads.</summary>
			public const int Samples = 12;
			/// <summary>
			/// Frames skipped in the current block; reset to zero when a block fills.
			/// </summary>
			int skipped;

			public int Block { get; private set; }
			public bool PartOff => Block == 1;
			public bool Done => Block >= 3;

			public bool Add(float spanMs, float intervalMs)
			{
				if (Done) return false;
				// Frames with no usable span (zero, negative or NaN) are not counted, so a block
				// waits until it has 12 real spans. Each part therefore needs at least 3 × (6 +
				// 12) = 54 frames.
				if (skipped < Settle) { skipped++; return false; }   // The settling frames, unread.
				if (!(spanMs > 0f)) return false;              // No GPU timings on this build.
				spans[Block].Add(spanMs);
				this.intervals.Add(intervalMs);
				if (spans[Block].Count < Samples) return false;
				Block++;
				skipped = 0;
				// Returns true only when block 0 or block 1 has just filled, which is when Update
				// hides or shows the part; filling block 2 returns false, because the part is
				// already shown.
				return Block < 3;
			}

			/// <summary>The part shown: the two shown blocks averaged, so that a drift between them
			/// cancels.</summary>
			public float OnMs => (GpuSweep.Median(spans[0]) + GpuSweep.Median(spans[2])) / 2f;
			public float OffMs => GpuSweep.Median(spans[1]);
			/// <summary>What hiding the part saves.</summary>
			public float CostMs => OnMs - OffMs;
			/// <summary>
			/// Intervals from all three blocks are pooled here, unlike the spans.
			/// </summary>
			public float IntervalMs => GpuSweep.Median(intervals);
			/// <summary>Whether the GPU is what the frame waits for while the part is shown.</summary>
			public bool Bound => GpuWork.Bound(OnMs, IntervalMs);

			readonly List<float>[] spans = { new List<float>(), new List<float>(), new List<float>() };
			readonly List<float> intervals = new List<float>();
		}
	}
}
