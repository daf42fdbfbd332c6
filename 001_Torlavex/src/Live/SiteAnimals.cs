/*
 * Places a site's ambient dog and chicken flock in the living world and runs them every frame.
 * Attach reads the site's config and builds the flock, the dog's schedule or the shared dog's
 * chases, their visuals, voices and highlight beams, then leaves the bodies hidden. SetRocks must
 * come next: a worker sorts the rocks into ones that block and ones chickens perch on, and
 * ContinueDay adopts them and lays the day around now before the bodies are shown. Update then
 * samples the scene on the current clock, feeds voices and crows, and steps each visual. Prefetch
 * and the replan methods lay later walks on worker copies and adopt them only while still current
 * and in time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Torlavex.Ground;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using static Torlavex.World.SiteFrame;
using static Torlavex.World.SiteLighting;

namespace Torlavex.Live
{
	/// <summary>
	/// The ambient animals of a site — Bridge the dog and the chickens — drawn in
	/// the living world.
	///
	/// The ground under them is the drawn ground (<see cref="DrawnGround"/>). Their
	/// clock is <see cref="Now"/>, the server's clock, unless a fixed or manual clock
	/// is set.
	/// </summary>
	public sealed class SiteAnimals : MonoBehaviour
	{
		/// <summary>The dog's model in the model library.</summary>
		public const string DogModel = "bridge-dog";

		/// <summary>The chickens' model in the model library.</summary>
		public const string ChickenModel = "pf-chicken";

		// The breeds the review dogs can be shown as (see BreedModel).
		public static readonly string[] ReviewBreeds = {
			"shetland-sheepdog",
			"beagle",
			"english-cocker-spaniel",
			"australian-cattle-dog",
			"border-collie",
			"australian-shepherd",
			"siberian-husky",
			"rough-collie",
			"labrador-retriever",
			"golden-retriever",
			"german-shepherd",
			"belgian-malinois",
			"belgian-tervuren",
			"english-foxhound",
			"afador",
			"chinook",
			"beauceron",
			"calupoh",
			"african-wild-dog",
			"doberman",
			"leonberger",
			"saint-bernard",
			"great-dane"
		};

		/// <summary>The model id of a breed's dog in the model library.</summary>
		public static string BreedModel(string breed) => $"dog-{breed}";

		/// <summary>The shared dog's state in this scene, when the site shows no Bridge.</summary>
		public System.Nullable<DogState> AdoptedSceneDog;

		/// <summary>The key of the shared dog's own ambient body, left out of the neighbours.</summary>
		public object AdoptedSceneKey;

		/// <summary>
		/// Set only when the config shows the dog. It then also serves as the flock's dog, and it
		/// drives the scene unless Drive overrides it.
		/// </summary>
		public DogSchedule Schedule { get; private set; }
		/// <summary>
		/// Always set by a successful Attach, even with no chickens; its Count decides how many
		/// chicken visuals and beams are made.
		/// </summary>
		public ChickenFlock Flock { get; private set; }
		/// <summary>
		/// Set only when the site has a dog that is not shown and at least one chicken, so it never
		/// coexists with Schedule.
		/// </summary>
		public AdoptedDogChases AdoptedChases { get; private set; }
		public SiteData Site => site;
		/// <summary>
		/// Null when the config hides the dog or her model could not be loaded; the dog's beam and
		/// root exist only while this is set.
		/// </summary>
		public DogVisual Dog { get; private set; }
		/// <summary>
		/// Null without a shown dog, or when her timing failed to load; every use below checks for
		/// it.
		/// </summary>
		public BridgeVoice Voice { get; private set; }

		/// <summary>What Bridge is saying right now.</summary>
		public DogUtterance? Saying { get; private set; }

		/// <summary>The roosters' crows, or null without roosters.</summary>
		public RoosterVoice Crows { get; private set; }

		// roosterOf[i] is the rooster the chicken i crows as, or -1.
		int[] roosterOf = Array.Empty<int>();
		/// <summary>
		/// Per rooster (an index into Crows.Roosters): the crow being shown, and whether the
		/// rooster has been looked at yet. ShownCrow reallocates both when the rooster count
		/// changes.
		/// </summary>
		Crow?[] shownCrows = Array.Empty<Crow?>();
		bool[] crowSeen = Array.Empty<bool>();
		/// <summary>
		/// Set once by Attach and not null afterwards; the methods below read it without checks.
		/// </summary>
		public AmbientAnimalsConfig Config { get; private set; }

		/// <summary>The one the scene started.</summary>
		public static SiteAnimals Active { get; private set; }

		/// <summary>
		/// An offset on the ambient clock in seconds (-dogClock); a reading that does not
		/// parse is zero.
		/// </summary>
		public static double ClockOffset = ParseOffset();
		/// <summary>
		/// When set, Update takes the night and the roosters' activity from this hour; when null,
		/// it derives the night from the daylight and uses full activity.
		/// </summary>
		public System.Func<float> Hour;

		// A fixed clock for every scene (SetClock), and a manual clock for this one:
		// null is the server's clock.
		public static System.Nullable<double> FixedClock;
		/// <summary>
		/// When set, it takes precedence over Now in Update, Say, Crow and TreeThud, and the
		/// frame-step statistics are skipped.
		/// </summary>
		public System.Nullable<double> ManualClock;

		/// <summary>Drives the dog in place of her schedule, or null.</summary>
		public Func<double, DogState> Drive
		{
			get => drive;
			set
			{
				// The drive function built in Attach reads this field on every call, so a new
				// value applies to the next sample at once.
				drive = value;
				// The scene is told to forget whenever the driver changes, so what it held from
				// the old driver is not reused.
				Scene?.Forget();
			}
		}

		public AmbientScene Scene { get; private set; }

		Func<double, DogState> drive;
		/// <summary>
		/// Set once by SetRocks. Update does nothing until it is true, and a second SetRocks
		/// throws.
		/// </summary>
		bool perchesSet;
		/// <summary>
		/// From -ambientAnimals hide. AdoptDay keeps the roots inactive, and voices, crows and
		/// squawks are not sent, while the simulation keeps running.
		/// </summary>
		bool hidden;
		/// <summary>
		/// The drawn rocks. OnShownRock uses them to check that a perch's rock is shown where the
		/// layout put it.
		/// </summary>
		RockField field;
		/// <summary>
		/// The large rocks from the worker. It stays null until AdoptRocks, so until then the
		/// shared obstacle test sees only the site's polygons.
		/// </summary>
		AnimalRocks rocks;
		GameObject dogBeam;
		readonly List<GameObject> chickenBeams = new List<GameObject>();
		Func<double> serverNowMs;
		/// <summary>
		/// Already wrapped by DrawnGround.Standing in Attach, so heights read here match the drawn
		/// ground.
		/// </summary>
		Func<float, float, float> groundY;
		Func<float> daylight;
		SiteData site;
		/// <summary>
		/// The shared obstacle test. It is null only before Attach assigns it, which is why
		/// IsBlocked falls back to the site test.
		/// </summary>
		Func<Vector2, bool> blocked;

		/// <summary>
		/// The parse uses the invariant culture, so "1.5" reads the same under every locale; a
		/// missing or unreadable value gives 0.
		/// </summary>
		static double ParseOffset() =>
			double.TryParse(LaunchArguments.Value("-dogClock"),
				NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;

		/// <summary>
		/// Builds and discards one chicken of each body kind, so the wing meshes start
		/// building on worker threads before the scene lays its chickens. A site without
		/// chickens starts nothing.
		/// </summary>
		public static void StartChickenWings(SiteData site)
		{
			// The same off switch as Attach, so nothing is warmed up for animals that will not
			// run.
			if (LaunchArguments.Value("-ambientAnimals") == "off")
				return;
			Stopwatch clock = Stopwatch.StartNew();
			AmbientAnimalsConfig config = null;
			ModelLibrary.AnimalModel? model = default;
			// Any failure while loading the config or the model ends the warm-up quietly; Attach
			// repeats both loads and reports the problem there.
			try
			{
				config = AmbientAnimalsConfig.Load(site?.siteId);
				if (config != null && config.chickenCount > 0)
					model = ModelLibrary.Load().Animal(ChickenModel);
			}
			catch (Exception) { return; }
			if (!model.HasValue)
				return;
			// One lay per body kind.
			var bodies = new HashSet<string>();
			var host = new GameObject("Chicken wings (starting)");
			try
			{
				// A throwaway flock whose obstacle test always says no, used only for its looks.
				// Each body kind is built once at ground height zero under a temporary host and
				// destroyed at once; the last argument is true here and false in Attach's real
				// lay.
				var flock = new ChickenFlock(config, _ => false);
				for (int i = 0; i < config.chickenCount; i++)
				{
					ChickenLook look = flock.Look(i);
					if (!bodies.Add(look.Body))
						continue;
					new ChickenVisual(model.Value, host.transform, (x, z) => 0, i, look, true)
						.Destroy();
				}
			}
			catch (Exception) { /* the scene's own lay reports it */ }
			finally { UnityEngine.Object.Destroy(host); }
			// The log lists each body kind built and the time taken on the main thread to start
			// them.
			UnityEngine.Debug.Log(
				$"Ambient animals: the chickens' wings for {bodies.Count} bodies "
				+ $"({string.Join(", ", bodies)}) build on worker threads (started in "
				+ $"{clock.Elapsed.TotalMilliseconds:0} ms).");
		}

		/// <summary>
		/// Puts the site's animals in the living world, under parent. Returns null when the
		/// site has none.
		/// </summary>
		public static SiteAnimals Attach(Transform parent, SiteData site,
			Func<float, float, float> groundY, Func<double> serverNowMs, Func<float> daylight,
			Action<string> reportProblem, Material highlightTemplate = null)
		{
			if (LaunchArguments.Value("-ambientAnimals") == "off")
			{
				UnityEngine.Debug.Log("Ambient animals: off (-ambientAnimals off).");
				return null;
			}
			AmbientAnimalsConfig config;
			try { config = AmbientAnimalsConfig.Load(site?.siteId); }
			catch (Exception badConfig)
			{
				// Animals that will not start must not take the site down with them: say
				// so, where the player can read it, and run without them.
				UnityEngine.Debug.LogError(
					$"Ambient animals: the site overrides for {site?.siteId} are invalid: "
					+ badConfig.Message);
				reportProblem?.Invoke("The site's animals could not start: " + badConfig.Message);
				return null;
			}
			// A null config makes no GameObject; the caller gets null.
			if (config == null)
				return null;
			// A global shader float, 1 only with -furDebug on and 0 otherwise, so it is reset on
			// every Attach.
			Shader.SetGlobalFloat("_FurDebug",
				LaunchArguments.Value("-furDebug") == "on" ? 1 : 0);
			// The bodies' feet on the drawn ground.
			groundY = DrawnGround.Standing(groundY);

			// The component is configured on its own GameObject under parent before any animal is
			// built, because the builders below read these fields.
			var animals = new GameObject("Ambient animals").AddComponent<SiteAnimals>();
			animals.transform.SetParent(parent, false);
			animals.Config = config;
			animals.site = site;
			animals.groundY = groundY;
			animals.serverNowMs = serverNowMs;
			animals.daylight = daylight;

			// One obstacle test for all the animals: the site's obstacles and the large rocks.
			Func<Vector2, bool> blocked = p =>
				Blocked(site, p)
				|| (animals.rocks != null && animals.rocks.Blocked(p));
			// The flock, the schedule, the chases and the dog's worker copies in Prefetch all
			// share this one closure. Because it reads animals.rocks on each call, the large rocks
			// adopted later join the test without rebuilding any of them.
			animals.blocked = blocked;

			animals.Flock = new ChickenFlock(config, blocked);
			// The cover is built from the mapped canopies with the site boundary and the site's
			// own obstacles; the rocks are not part of this test.
			animals.Flock.SetCover(CoverCrowns(site),
				p => InSite(site, p), p => Blocked(site, p));

			// Unlike the other failures below, a flock whose ranges do not check out stops the
			// whole attach: the new GameObject is destroyed and null is returned.
			try { animals.Flock.CheckRanges(); }
			catch (Exception live)
			{
				UnityEngine.Debug.LogError("Ambient animals: " + live.Message);
				reportProblem?.Invoke("The chickens could not start: " + live.Message);
				Destroy(animals.gameObject);
				return null;
			}

			if (config.dogShown)
			{
				// The schedule is given the flock only when there are chickens, and the flock then
				// keeps the schedule as its dog.
				animals.Schedule = new DogSchedule(config,
					animals.Flock.Count > 0 ? animals.Flock : null, blocked);
				animals.Flock.Dog = animals.Schedule;
				// If the voice cannot be built, Voice stays null and the dog runs silent.
				try { animals.Voice = new BridgeVoice(animals.Schedule, BridgeVoice.Timing.Load(),
					config.seed); }
				catch (Exception voice)
				{
					UnityEngine.Debug.LogError($"Ambient animals: Bridge's voice cannot start: {voice.Message}");
					reportProblem?.Invoke("Bridge's barks are missing: " + voice.Message);
				}
			}
			else if (config.hasDog && animals.Flock.Count > 0)
			{
				// The shared dog chases the chickens when the site shows no Bridge.
				animals.AdoptedChases = new AdoptedDogChases(config, animals.Flock, blocked);
				animals.Flock.Dog = animals.AdoptedChases;
			}

			// If the library cannot load, library stays null, so both model lookups below yield no
			// value and throw their own message, which is then reported.
			ModelLibrary library = null;
			try { library = ModelLibrary.Load(); }
			catch (Exception missing)
			{
				UnityEngine.Debug.LogError("Ambient animals: " + missing.Message);
			}

			// An animal that cannot be drawn is reported, and the rest still runs.
			if (config.dogShown)
				try
				{
					ModelLibrary.AnimalModel? dog = library?.Animal(DogModel);
					if (!dog.HasValue)
						throw new InvalidOperationException(
							$"The model library has no '{DogModel}'. Pull Git LFS "
							+ $"(unity/Assets/Torlavex/Art/Dog/{DogModel}.glb) and run "
							+ $"unity/tools/gb.sh setup.");
					animals.Dog = new DogVisual(dog.Value, animals.transform, groundY,
						"Bridge");
				}
				catch (Exception missing)
				{
					UnityEngine.Debug.LogError($"Ambient animals: Bridge the dog cannot be drawn: {missing.Message}");
					reportProblem?.Invoke("Bridge the dog is missing: " + missing.Message);
				}

			string layDone = "";
			if (animals.Flock.Count > 0)
				try
				{
					ModelLibrary.AnimalModel? chicken = library?.Animal(ChickenModel);
					if (!chicken.HasValue)
						throw new InvalidOperationException(
							$"The model library has no '{ChickenModel}'. Pull Git LFS "
							+ $"(unity/Assets/Torlavex/Art/Chicken/{ChickenModel}.glb) and run "
							+ $"unity/tools/gb.sh setup.");
					// The whole lay in milliseconds, and the wings' share of it.
					double wingsBefore = ChickenWings.MeshMilliseconds;
					Stopwatch layTime = Stopwatch.StartNew();
					// Chicken i's visual is at index i of Chickens, matching the flock and
					// Scene.Chickens; Update, Pick, RootOf and the beams rely on that. If a lay
					// throws partway, the chickens made so far stay in the list.
					for (int i = 0; i < animals.Flock.Count; i++)
						animals.Chickens.Add(new ChickenVisual(chicken.Value, animals.transform,
							groundY, i, animals.Flock.Look(i), false));
					layDone = $" in {layTime.Elapsed.TotalMilliseconds:0} ms (wing meshes "
						+ $"{ChickenWings.MeshMilliseconds - wingsBefore:0} ms)";
				}
				catch (Exception missing)
				{
					UnityEngine.Debug.LogError($"Ambient animals: the chickens cannot be drawn: {missing.Message}");
					reportProblem?.Invoke("The chickens are missing: " + missing.Message);
				}

			// Highlight beams, one per drawn animal, only with a highlight material.
			if (highlightTemplate != null)
			{
				// The dog's beam exists only when she is drawn. chickenBeams[i] pairs with
				// Chickens[i], and Update places them by that index.
				if (animals.Dog != null)
					animals.dogBeam = AnimalHighlight.Create(
						animals.transform, highlightTemplate, AnimalHighlight.Bridge, "Bridge highlight");
				foreach (ChickenVisual chicken in animals.Chickens)
					animals.chickenBeams.Add(
						AnimalHighlight.Create(animals.transform, highlightTemplate, AnimalHighlight.Chicken, "Chicken highlight"));
			}

			// -ambientAnimals hide: the animals keep running, but nothing is drawn.
			animals.hidden = LaunchArguments.Value("-ambientAnimals") == "hide";

			// With a schedule, each sample asks the Drive override first and falls back to the
			// schedule. With only the shared dog's chases, the dog is whatever AdoptedSceneDog
			// holds, or NoDog when it is null. With neither, the scene gets no drive function.
			Func<double, DogState> drive = animals.Schedule != null
				? t => animals.drive != null
					? animals.drive(t)
					: animals.Schedule.Sample(t)
				: animals.AdoptedChases != null
					// The shared dog's state in this scene, or no dog at all.
					? (_ => animals.AdoptedSceneDog ?? NoDog)
					: null;
			// The scene's chases are the schedule, the shared dog's chases, or null when the site
			// has no dog at all.
			animals.Scene = new AmbientScene(drive, animals.Schedule ?? (IDogChases)animals.AdoptedChases,
				animals.Flock, blocked, config.seed);
			// The shared dog leaves alone the chickens that are visiting or startled.
			if (animals.AdoptedChases != null)
			{
				// The captured scene is asked afresh each time Busy is called, so visits and
				// startles that begin later count.
				AmbientScene scene = animals.Scene;
				animals.AdoptedChases.Busy = i => scene.Visits.Visiting(i) || scene.Startled(i);
			}

			// Roosters crow, one voice per rooster.
			if (Enumerable.Range(0, animals.Flock.Count)
				.Any(i => animals.Flock.Look(i).IsRooster))
				try
				{
					animals.Crows = new RoosterVoice(animals.Flock, RoosterVoice.Timing.Load(),
						config.seed);
					// Every chicken starts at -1 and each rooster's chicken index gets its rooster
					// number. With five chickens and roosters at chickens 1 and 4, roosterOf is
					// [-1, 0, -1, -1, 1].
					animals.roosterOf = Enumerable.Repeat(-1, animals.Flock.Count).ToArray();
					for (int r = 0; r < animals.Crows.Roosters.Length; r++)
						animals.roosterOf[animals.Crows.Roosters[r]] = r;
				}
				catch (Exception crow)
				{
					UnityEngine.Debug.LogError($"Ambient animals: the roosters cannot crow: {crow.Message}");
					reportProblem?.Invoke("The roosters' crows are missing: " + crow.Message);
				}

			// Chickens that walk around the live world's plants and fences.
			if (animals.Flock.AnyLive)
				animals.PrepareLiveWorld();

			// Drawn, but hidden until the day around now is laid (AdoptDay).
			foreach (GameObject root in animals.Roots())
				root.SetActive(false);

			// The dog is described as none, off, drawn or missing, from the config and from
			// whether her visual was made.
			UnityEngine.Debug.Log(
				$"Ambient animals: {config}; dog {(!config.hasDog ? "none (no ambientAnimals.dog)" : !config.dogShown ? "off (ambientAnimals.dog.shown)" : animals.Dog != null ? "drawn" : "MISSING")}, " +
				$"{animals.Chickens.Count} chickens drawn{layDone}.");
			if (animals.Flock.Cover is
				{ } cover)
				UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
					"Ambient animals: the chickens' cover: {0} trees reached, " +
					"{1} chickens range out in {2} bands, tours of {3} blocks.",
					cover.TreesReached,
					Enumerable.Range(0, animals.Flock.Count).Count(animals.Flock.Roams),
					cover.Bands,
					string.Join("/", Enumerable.Range(0, cover.Bands).Select(cover.TourBlocks))));
			// Active is set only when the whole attach succeeds; OnDestroy clears it only for this
			// instance.
			Active = animals;
			return animals;
		}

		/// <summary>
		/// Whether a world point is where an animal must not walk: in or near a structure,
		/// a structure's part or an animal obstacle of the site.
		/// </summary>
		public static bool Blocked(SiteData site, Vector2 p)
		{
			// A null site never blocks. The grid index is cached per site and rebuilt by For when
			// the site's counts change.
			return site == null ? false : ObstacleIndex.For(site).Blocked(p);
		}

		/// <summary>
		/// Before Attach assigns the shared test, only the site's polygons are checked.
		/// </summary>
		public bool IsBlocked(Vector2 p) =>
			blocked != null ? blocked(p) : Blocked(site, p);

		/// <summary>
		/// The same test as <see cref="Blocked"/>, polygon by polygon, without the index.
		/// </summary>
		public static bool BlockedByEveryPolygon(SiteData site, Vector2 p)
		{
			// This walks every polygon with the same coverage as the grid index, so its cost grows
			// with the number of obstacles.
			if (site == null)
				return false;
			if (site.infrastructure != null)
				foreach (SiteData.Structure building in site.infrastructure)
				{
					if (Hit(building.footprint, p))
						return true;
					if (building.parts != null)
						foreach (SiteData.Part part in building.parts)
							if (Hit(part.footprint, p))
								return true;
				}
			if (site.animalObstacles != null)
				foreach (SiteData.AnimalObstacle obstacle in site.animalObstacles)
					if (Hit(obstacle.points, p, Grow(obstacle)))
						return true;
			return false;
		}

		// A footbridge rail is grown by less than the other obstacles.
		static float Grow(SiteData.AnimalObstacle obstacle) =>
			obstacle.kind == "footbridge-rail" ? 0.25f : 0.5f;

		// Inside a polygon, or within grow of its edges.
		static bool Hit(List<SiteData.Point> polygon, Vector2 p, float grow = 0.5f)
		{
			// Fewer than three points make no area, so such a polygon never blocks.
			if (polygon == null || polygon.Count < 3)
				return false;
			float minX = float.MaxValue, maxX = float.MinValue,
				minZ = float.MaxValue, maxZ = float.MinValue;
			foreach (SiteData.Point v in polygon)
			{
				minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x);
				minZ = Mathf.Min(minZ, v.z); maxZ = Mathf.Max(maxZ, v.z);
			}
			// A quick box test, widened by grow on every side, rejects points far away. For a
			// square from (0, 0) to (10, 10) with grow 0.5, (10.6, 5) is rejected here, while
			// (10.4, 5) passes the box, is not inside, and is within 0.5 m of an edge, so it is
			// blocked.
			if (p.x < minX - grow || p.x > maxX + grow || p.y < minZ - grow || p.y > maxZ + grow)
				return false;
			return Inside(polygon, p) || Near(polygon, p, grow);
		}

		/// <summary>
		/// The site's mapped canopies as crowns (centre and radius), the cover the
		/// chickens range around. A site without them has none.
		/// </summary>
		public static IEnumerable<(Vector2 center, float radius)> CoverCrowns(SiteData site)
		{
			// The crown radius is half the mapped diameter, so a 6 m crown gives radius 3. Select
			// is lazy, so the list is read when the result is enumerated.
			List<SiteData.MappedCanopy> trunks = site?.mappedCanopies ?? new List<SiteData.MappedCanopy>();
			return trunks.Select(c => (new Vector2(c.x, c.z), c.crownDiameterMeters / 2f));
		}

		/// <summary>Whether a point is inside the site's boundary; a site without one holds every point.</summary>
		public static bool InSite(SiteData site, Vector2 p) =>
			site?.boundary == null || site.boundary.Count < 3 || Inside(site.boundary, p);

		/// <summary>
		/// Measure mode (-animalClockLog): how far the clock's step is from the frame
		/// time, with a summary line every thirty seconds.
		/// </summary>
		public static class ClockStats
		{
			/// <summary>
			/// Static, so every scene adds to the same counts. Add counts even when logging is off;
			/// only the summary line needs -animalClockLog.
			/// </summary>
			public static int Frames, Off5, Off15, Backward;
			public static double Largest, SumSquares;
			static double since;

			public static void Add(double clockStep, double realStep)
			{
				// A positive offset means the clock ran ahead of the frame time. A clock step of
				// 0.020 s against a frame of 0.010 s gives 0.010, which counts in Off5 but not in
				// Off15.
				double off = clockStep - realStep;
				Frames++;
				SumSquares += off * off;
				if (Math.Abs(off) > 0.005) Off5++;
				if (Math.Abs(off) > 0.015) Off15++;
				if (clockStep < 0) Backward++;
				Largest = Math.Max(Largest, Math.Abs(off));
				// Frame time, not clock time, paces the summaries: one every thirty seconds of
				// frames.
				since += realStep;
				if (Logging && since >= 30)
				{
					UnityEngine.Debug.Log(Summary());
					since = 0;
				}
			}

			public static string Summary() => string.Format(CultureInfo.InvariantCulture,
				"Ambient animals clock: {0} frames; the clock's step differs from " +
				"the frame time by more than 5 ms in {1} frames and by more than " +
				"15 ms in {2}; largest {3:0.0} ms, root mean square " +
				"{4:0.00} ms; backward steps {5}.",
				Frames, Off5, Off15, Largest * 1000,
				(Frames > 0 ? Math.Sqrt(SumSquares / Frames) : 0) * 1000, Backward);

			static readonly bool Logging = LaunchArguments.Has("-animalClockLog");
		}

		// A grid over the site's obstacle polygons, rebuilt when the counts of
		// structures or animal obstacles change.
		sealed class ObstacleIndex
		{
			/// <summary>
			/// Cells are 4 m squares, indexed by flooring. The point (9.5, -0.1) falls in cell (2,
			/// -1).
			/// </summary>
			const float CellMeters = 4f;

			/// <summary>
			/// For compares these two counts with the site's current counts to decide whether to
			/// rebuild.
			/// </summary>
			readonly int infrastructureCount;
			readonly int obstacleCount;
			readonly List<(List<SiteData.Point> pts, float minX, float maxX, float minZ, float maxZ, float grow)> polygons
				= new List<(List<SiteData.Point>, float, float, float, float, float)>();
			readonly Dictionary<(int, int), List<int>> cells = new Dictionary<(int, int), List<int>>();

			/// <summary>
			/// Keyed by SiteData reference, and an entry lives only as long as its site. The lock
			/// in For is needed because the obstacle test also runs on worker threads, in the dog's
			/// and the cover's replans.
			/// </summary>
			static readonly ConditionalWeakTable<SiteData, ObstacleIndex> indexes = new ConditionalWeakTable<SiteData, ObstacleIndex>();

			public static ObstacleIndex For(SiteData site)
			{
				lock (indexes)
				{
					if (indexes.TryGetValue(site, out ObstacleIndex existing)
						&& existing.infrastructureCount == (site.infrastructure?.Count ?? 0)
						&& existing.obstacleCount == (site.animalObstacles?.Count ?? 0))
						return existing;
					// ConditionalWeakTable.Add throws on a key that is already present, so a stale
					// index is removed before its replacement is added.
					indexes.Remove(site);
					existing = new ObstacleIndex(site);
					indexes.Add(site, existing);
					return existing;
				}
			}

			ObstacleIndex(SiteData site)
			{
				infrastructureCount = site.infrastructure?.Count ?? 0;
				obstacleCount = site.animalObstacles?.Count ?? 0;
				// Same coverage as SiteAnimals.BlockedByEveryPolygon.
				if (site.infrastructure != null)
					foreach (SiteData.Structure building in site.infrastructure)
					{
						Add(building.footprint);
						if (building.parts != null)
							foreach (SiteData.Part part in building.parts)
								Add(part.footprint);
					}
				if (site.animalObstacles != null)
					foreach (SiteData.AnimalObstacle obstacle in site.animalObstacles)
						Add(obstacle.points, Grow(obstacle));
			}

			void Add(List<SiteData.Point> polygon, float grow = 0.5f)
			{
				if (polygon == null || polygon.Count < 3)
					return;
				float minX = float.MaxValue, maxX = float.MinValue,
					minZ = float.MaxValue, maxZ = float.MinValue;
				foreach (SiteData.Point v in polygon)
				{
					minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x);
					minZ = Mathf.Min(minZ, v.z); maxZ = Mathf.Max(maxZ, v.z);
				}
				int id = polygons.Count;
				polygons.Add((polygon, minX, maxX, minZ, maxZ, grow));
				// A polygon is registered in every cell its grown box touches. A box from x 3 to 5
				// with grow 0.5 spans 2.5 to 5.5, which is cells 0 and 1.
				for (int cz = Cell(minZ - grow); cz <= Cell(maxZ + grow); cz++)
					for (int cx = Cell(minX - grow); cx <= Cell(maxX + grow); cx++)
					{
						if (!cells.TryGetValue((cx, cz), out List<int> ids))
							cells[(cx, cz)] = ids = new List<int>();
						ids.Add(id);
					}
			}

			static int Cell(float v) => Mathf.FloorToInt(v / CellMeters);

			/// <summary>
			/// Only the point's own cell is read: every polygon whose grown box could reach the
			/// point was registered in that cell, so the answer matches BlockedByEveryPolygon.
			/// </summary>
			public bool Blocked(Vector2 p)
			{
				if (!cells.TryGetValue((Cell(p.x), Cell(p.y)), out List<int> ids))
					return false;
				foreach (int id in ids)
				{
					var (pts, minX, maxX, minZ, maxZ, grow) = polygons[id];
					if (p.x < minX - grow || p.x > maxX + grow || p.y < minZ - grow || p.y > maxZ + grow)
						continue;
					if (Inside(pts, p) || Near(pts, p, grow))
						return true;
				}
				return false;
			}
		}

		// Even-odd ray casting; the polygon is open (first != last).
		static bool Inside(List<SiteData.Point> polygon, Vector2 p)
		{
			bool inside = false;
			for (int index = 0, previous = polygon.Count - 1; index < polygon.Count; previous = index++)
			{
				SiteData.Point a = polygon[index], b = polygon[previous];
				// The first condition holds only when the edge crosses the point's height, which
				// also means the two z values differ, so the division never divides by zero. The
				// site's z is the vector's y.
				if (a.z > p.y != b.z > p.y
					&& p.x < (b.x - a.x) * (p.y - a.z) / (b.z - a.z) + a.x)
					inside = !inside;
			}
			return inside;
		}

		static bool Near(List<SiteData.Point> polygon, Vector2 p, float distance)
		{
			for (int index = 0, previous = polygon.Count - 1; index < polygon.Count; previous = index++)
			{
				Vector2 a = new Vector2(polygon[previous].x, polygon[previous].z);
				Vector2 edge = new Vector2(polygon[index].x, polygon[index].z) - a;
				// An edge of zero length is treated as its start point. Otherwise t clamps the
				// projection onto the segment, so ends are measured from their corners.
				float t = edge.sqrMagnitude > 1e-8f
					? Mathf.Clamp01(Vector2.Dot(p - a, edge) / edge.sqrMagnitude)
					: 0;
				// The test is strict: a point exactly at the distance is not near.
				if ((a + edge * t - p).sqrMagnitude < distance * distance)
					return true;
			}
			return false;
		}

		/// <summary>The shared dogs, whose bodies can be picked too.</summary>
		public System.Func<AdoptedDogs> Adopted { get; set; }

		/// <summary>
		/// The nearest of the shown bodies the ray meets within maxDistance, and how far
		/// it is: Bridge, the clickable chickens and the shared dogs.
		/// </summary>
		public (string id, float distance)? Pick(Ray ray, float maxDistance)
		{
			(string id, float distance)? best = null;
			// A hit at the same distance as the best so far replaces it, so on a tie the body
			// tried later wins.
			void Try(string id, GameObject root)
			{
				float? hit = HitDistance(root, ray);
				if (hit is float distance && distance <= (best?.distance ?? maxDistance))
					best = (id, distance);
			}

			Try("bridge", Dog?.Root);
			for (int i = 0; i < Chickens.Count; i++)
				if (ChickenClickable(i))
					Try($"chicken:{i}", Chickens[i].Root);
			AdoptedDogs adopted = Adopted?.Invoke();
			if (adopted != null)
			{
				(string id, float distance)? hit = adopted.Pick(ray, best?.distance ?? maxDistance);
				if (hit.HasValue)
					best = hit;
			}
			return best;
		}

		/// <summary>How far along the ray the body's box, widened by half a metre, is struck.</summary>
		public static float? HitDistance(GameObject root, Ray ray)
		{
			// Inactive bodies, such as those before the day is laid or under -ambientAnimals hide,
			// cannot be picked.
			if (root == null || !root.activeInHierarchy)
				return null;
			Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
			if (renderers.Length == 0)
				return null;
			// One box around every renderer of the body.
			Bounds bounds = renderers[0].bounds;
			foreach (Renderer rendered in renderers)
				bounds.Encapsulate(rendered.bounds);
			bounds.Expand(0.5f);
			return bounds.IntersectRay(ray, out float distance) ? distance : (float?)null;
		}

		/// <summary>Whether a body can be clicked.</summary>
		public bool Clickable(string id)
		{
			if (id == null)
				return false;
			if (id == "bridge")
				return true;
			// Ids that do not start with "chicken:", and chicken ids without a number, are
			// clickable; only a numbered chicken is checked further. Substring(8) skips the eight
			// characters of "chicken:".
			return !id.StartsWith("chicken:") || !int.TryParse(id.Substring(8), out int i)
				|| ChickenClickable(i);
		}

		/// <summary>
		/// A chicken must be clickable in the config and not away in the scene. Indices outside the
		/// scene's chickens pass the away test.
		/// </summary>
		bool ChickenClickable(int i) =>
			Config.Clickable(i) && (Scene == null || i < 0
				|| i >= Scene.Chickens.Length || !Scene.Chickens[i].away);

		/// <summary>The GameObject of a body ("bridge", "chicken:15" or a shared dog), or null.</summary>
		public GameObject RootOf(string id)
		{
			if (id == "bridge")
				return Dog?.Root;
			// A chicken id must be in range of Chickens; other ids are tried as shared dogs, and
			// anything else gives null.
			return id != null && id.StartsWith("chicken:")
				&& int.TryParse(id.Substring(8), out int i) && i >= 0 && i < Chickens.Count
				? Chickens[i].Root
				: FieldHooks.IsAdoptedDog(id) ? Adopted?.Invoke()?.RootOf(id)
				: null;
		}

		/// <summary>The centre of a dog's body, or null at an unknown id.</summary>
		public Vector3? DogBodyCentre(string id) =>
			id == "bridge" ? Dog?.BodyCentre
				: FieldHooks.IsAdoptedDog(id) ? Adopted?.Invoke()?.BodyCentre(id)
				: null;

		/// <summary>The spoken name of a body.</summary>
		public static string NameOf(string id) =>
			FieldHooks.AmbientAnimalName(id);

		/// <summary>
		/// The scene's clock in seconds: the fixed clock running on from when it was first
		/// read, or the server's clock plus the offset.
		/// </summary>
		public double Now
		{
			get
			{
				// A fixed clock runs in real time from its first read. With FixedClock 3600, first
				// read at real time 10 s, the clock reads 3600; at real time 12.5 s it reads
				// 3602.5.
				if (FixedClock is { } fixedClock)
				{
					if (fixedStartRealtime == 0)
						fixedStartRealtime = UnityEngine.Time.realtimeSinceStartupAsDouble;
					return fixedClock + (UnityEngine.Time.realtimeSinceStartupAsDouble - fixedStartRealtime);
				}
				// Clearing the start means a fixed clock set later starts fresh from its own first
				// read.
				fixedStartRealtime = 0;
				return serverNowMs() / 1000.0 + ClockOffset;
			}
		}

		/// <summary>
		/// Per instance, while FixedClock is static: SetClock stamps this instance, and other
		/// instances stamp themselves at their first read.
		/// </summary>
		double fixedStartRealtime;

		/// <summary>Say a named line now.</summary>
		public bool Say(string clip) =>
			Voice != null && Voice.Force(clip, ManualClock ?? Now);

		/// <summary>Stop whatever Bridge is saying right now.</summary>
		public void Hush() => Voice?.Cancel();

		/// <summary>
		/// A tree fell at strike: Bridge hears the thud, and the chickens near it are
		/// startled. Returns how many chickens were startled.
		/// </summary>
		public int TreeThud(Vector3 strike, string fall, uint seed)
		{
			using (PerfMarkers.AnimalStartle.Auto())
			{
				// Before the day is laid, or before Attach has made a scene, no thud is heard and
				// nothing is startled.
				if (!dayLaid || Scene == null)
					return 0;
				if (Voice != null && Scene.HasDog)
					Voice.HeardThud(ManualClock ?? Now,
						Vector2.Distance(Scene.Dog.position, new Vector2(strike.x, -strike.z)));
				// A null fall, or startles switched off, startles no chicken; the dog still hears
				// the thud.
				int startled = fall != null && AnimalStartle.On
					? Scene.Startle(new Vector2(strike.x, -strike.z), fall, seed)
					: 0;
				if (startled > 0)
					UnityEngine.Debug.Log(FormattableString.Invariant(
						$"Animals: {startled} chickens startled by the fall of {fall}."));
				return startled;
			}
		}

		/// <summary>
		/// The crow a rooster shows now: one still showing is kept; a new one is shown
		/// only when the rooster is first looked at or the crow has only just begun.
		/// </summary>
		Crow? ShownCrow(int r, double now, float activity)
		{
			// When the number of roosters changes, the arrays are remade, so every rooster counts
			// as first looked at again.
			if (shownCrows.Length != Crows.Roosters.Length)
			{
				shownCrows = new Crow?[Crows.Roosters.Length];
				crowSeen = new bool[Crows.Roosters.Length];
			}
			bool first = !crowSeen[r];
			crowSeen[r] = true;
			// A crow still showing is kept, unless it is local and the voice does not force it.
			if (shownCrows[r] is { } shown && shown.Showing(now)
				&& (!shown.local || Crows.Forces(shown)))
				return shown;
			shownCrows[r] = null;
			if (!(Crows.Current(r, now, activity) is { } crow))
				return null;
			// A crow is shown from 1.2 s before its start. For a rooster already seen, a crow more
			// than half a second into that lead is not picked up. With start 100, now 99.5 gives
			// 0.7 and nothing is shown; now 99.1 gives 0.3 and the crow is shown.
			if (!first && now - (crow.start - 1.2f) > 0.5)
				return null;
			shownCrows[r] = crow;
			return crow;
		}

		/// <summary>Make a rooster crow a named clip now, heard from the main camera.</summary>
		public bool Crow(string clip)
		{
			if (Crows == null)
				return false;
			// Without a main camera the listener is at the world origin.
			Vector3 ear = UnityEngine.Camera.main != null
				? UnityEngine.Camera.main.transform.position : Vector3.zero;
			return Crows.Force(clip, ManualClock ?? Now, new Vector2(ear.x, -ear.z));
		}

		/// <summary>Sets the fixed clock of every scene, running on from now.</summary>
		public void SetClock(double seconds)
		{
			// FixedClock is static and affects every scene, but only this instance's start is
			// stamped here.
			FixedClock = seconds;
			fixedStartRealtime = UnityEngine.Time.realtimeSinceStartupAsDouble;
		}

		/// <summary>
		/// Hands the animals the site's rocks, once: the large rocks they walk around and
		/// the low rocks the chickens can stand on are worked out on a worker thread.
		/// </summary>
		public void SetRocks(RockLayout layout, RockField drawn)
		{
			// The rocks can be handed over only once; after that the worker's result is the only
			// source of rocks and perches.
			if (perchesSet)
				throw new InvalidOperationException("The ambient animals already have their rocks.");
			perchesSet = true;
			field = drawn;
			// Update stops at ContinueDay until the rocks and then the day are adopted, so the
			// bodies stay hidden until then.
			dayLaid = false;
			AmbientAnimalsConfig config = Config;
			TriangleSurface surface = DrawnGround.Surface;
			// The surface is captured now, so the perch search and each RockStand's level read the
			// ground as it was at hand-over; RockPerchProbe compares it with the current drawn
			// surface.
			searchSurface = surface;
			// Without a drawn surface, the perch search gets no standing function.
			Func<float, float, float?> standing = surface != null
				? new Func<float, float, float?>(surface.SampleNear)
				: null;
			// Everything passed to the worker is a local, so it does not read this component's
			// fields.
			rocksTask = Workers.Run(() => LayRocks(layout, config, standing));
		}

		static (AnimalRocks, List<RockLayout.Perch>, int, int, string) LayRocks(RockLayout layout,
			AmbientAnimalsConfig config, Func<float, float, float?> standing)
		{
			AnimalRocks all = AnimalRocks.From(layout?.Rocks);
			var large = new AnimalRocks();
			int blocking = 0;
			if (layout != null)
				foreach (Rock rock in layout.Rocks)
				{
					// Rocks whose top is under 0.25 m never block; they may still be perches.
					if (rock.Top < 0.25f)
						continue;
					// The rock's reach is the largest of its radius and its half width and half
					// depth.
					float radius = Mathf.Max(rock.Radius, Mathf.Max(rock.HalfWidth, rock.HalfDepth));
					// A rock over one of Bridge's spots does not block her.
					AmbientAnimalsConfig.Spot covered = config.spots.FirstOrDefault(spot =>
						(spot.point - new Vector2(rock.X, rock.Z)).magnitude < radius + 0.2f + 0.3f);
					if (covered != null)
						UnityEngine.Debug.LogWarning(
							$"Ambient animals: the rock at ({rock.X:0.0}, {rock.Z:0.0}), {radius * 2f:0.00} m across, "
							+ $"covers Bridge's spot {covered.id}; it does not block.");
					else
					{
						large.Add(rock.X, rock.Z, radius);
						blocking++;
					}
				}

			// How many of Bridge's walking links pass the large rocks, and for how long.
			int crossing = 0;
			float crossed = 0;
			foreach ((string from, string to) in config.links)
			{
				// An unknown spot id throws here. AdoptRocks then sees a failed task and falls
				// back to no rocks and no perches.
				Vector2 start = config.byId[from].point;
				Vector2 end = config.byId[to].point;
				// Each link is sampled every 10 cm. A 3 m link has 30 steps and 31 samples; if 4
				// are blocked it adds 0.4 m. Max(1, steps) keeps a zero-length link from dividing
				// by zero.
				int steps = Mathf.CeilToInt(Vector2.Distance(start, end) / 0.1f);
				int hits = 0;
				for (int s = 0; s <= steps; s++)
					if (large.Blocked(Vector2.Lerp(start, end, (float)s / Mathf.Max(1, steps))))
						hits++;
				if (hits > 0)
				{
					crossing++;
					crossed += hits * Vector2.Distance(start, end) / Mathf.Max(1, steps);
				}
			}

			// The stopwatch starts here, so the report times only the perch search.
			Stopwatch search = Stopwatch.StartNew();
			List<RockLayout.Perch> perches = layout != null
				? layout.Perches(standing, 0.12f, 0.9f)
				: new List<RockLayout.Perch>();
			return (large, perches, blocking, all.Count,
				$"Ambient animals: {crossing} of Bridge's {config.links.Count} walking links run within "
				+ $"{0.2f:0.0} m of a large rock, {crossed:0.0} m in all; her walks go around them. "
				+ $"The perch search took {search.ElapsedMilliseconds} ms.");
		}

		void AdoptRocks()
		{
			// This is called only after the task has completed. A failed or cancelled task gives
			// no rocks and no perches, and only a failure is logged.
			Task<(AnimalRocks rocks, List<RockLayout.Perch> perches, int blocking, int total, string report)> task = rocksTask;
			rocksTask = null;
			(AnimalRocks laid, List<RockLayout.Perch> perches, int blocking, int total, string report) =
				task.Status == TaskStatus.RanToCompletion
					? task.Result
					: (new AnimalRocks(), new List<RockLayout.Perch>(), 0, 0, null);
			if (task.IsFaulted)
				UnityEngine.Debug.LogException(task.Exception);
			// From here on, the shared obstacle test sees the large rocks.
			rocks = laid;
			if (report != null)
				UnityEngine.Debug.Log(report);
			Flock.SetPerches(perches.Select(p => p.Top));
			// Each perch's rock index maps to its top's x and z; OnShownRock matches a perched
			// chicken to its rock through this map.
			perchOf = perches.ToDictionary(p => p.Rock, p => new Vector2(p.Top.x, p.Top.z));
			UnityEngine.Debug.Log(
				$"Ambient animals: {Flock.PerchCount} low rocks the chickens can stand on (of {perches.Count} "
				+ $"rocks with a flat top; tops {(perches.Count > 0 ? perches.Min(r => r.Top.y) : 0f):0.00}–"
				+ $"{(perches.Count > 0 ? perches.Max(r => r.Top.y) : 0f):0.00} m over the ground there); "
				+ $"Bridge and the chickens walk around {blocking} rocks at least {0.25f:0.00} m high (of {total}).");
			// The day can only be laid after the rocks and perches are in place.
			StartDay();
		}

		/// <summary>Whether the day around now has been laid and the animals are shown.</summary>
		public bool DayLaid => dayLaid;

		// Lays the day around now: on a worker when the scene has one, or here.
		void StartDay()
		{
			dayLaid = false;
			// The live obstacles are read before the day so that the first lay already walks
			// around them.
			if (Flock.AnyLive && Obstacles != null)
			{
				seenObstacles = Obstacles.AnimalObstacleVersion;
				newestLive = ReadLiveWorld();
				Flock.SetLive(newestLive);
			}
			(Vector2 center, float radius)[] initialCoverCrowns = null;
			// When a cover source is live, its crowns become the active and newest cover, and a
			// cover that differs from the flock's is set before the day.
			if (Flock.Cover != null && ActiveCoverSource is { HasAnimalCoverWorld: true } source)
			{
				seenCover = source.AnimalCoverVersion;
				initialCoverCrowns = activeCoverCrowns = newestCoverCrowns = ReadLiveCover(source);
			}
			// Without prefetching, a worker or a scene, the cover and the day are done here, at
			// once.
			if (!PrefetchEnabled || !Workers.Available || Scene == null)
			{
				if (initialCoverCrowns != null)
				{
					var cover = new ChickenCover(Config, initialCoverCrowns,
						p => InSite(site, p), p => Blocked(site, p));
					if (!cover.SameAs(Flock.Cover))
						Flock.SetCoverBeforeDay(cover);
				}
				AdoptDay();
				return;
			}
			// The worker gets locals only; site, Config and Flock are captured as they stand now.
			double now = ManualClock ?? Now;
			AmbientScene scene = Scene;
			AmbientAnimalsConfig config = Config;
			SiteData currentSite = site;
			ChickenFlock flock = Flock;
			dayTask = Workers.Run(() =>
			{
				Stopwatch time = Stopwatch.StartNew();
				if (initialCoverCrowns != null)
				{
					var cover = new ChickenCover(config, initialCoverCrowns,
						p => InSite(currentSite, p), p => Blocked(currentSite, p));
					if (!cover.SameAs(flock.Cover))
						flock.SetCoverBeforeDay(cover);
				}
				// The scene is sampled from now to eight seconds on in half-second steps, 17
				// samples, with no neighbours and the last argument false. The main thread keeps
				// the bodies hidden until this finishes.
				for (double t = now; t <= now + LookAheadSeconds; t += 0.5)
					scene.Sample(t, Array.Empty<AmbientBody>(), false);
				return time.Elapsed.TotalMilliseconds;
			});
		}

		/// <summary>Takes the rocks and the day when their work is done.</summary>
		public void ContinueDay()
		{
			// Rocks first: while their task runs nothing else moves, and adopting them starts the
			// day.
			if (rocksTask != null)
			{
				if (!rocksTask.IsCompleted)
					return;
				AdoptRocks();
			}
			// A null dayTask with the day not laid happens only when the day has not been started;
			// a running one is waited for.
			if (!dayLaid && (dayTask == null || dayTask.IsCompleted))
				AdoptDay();
		}

		void AdoptDay()
		{
			// A failed day is logged, but the day still counts as laid and the bodies are shown.
			if (dayTask != null)
			{
				if (dayTask.Status == TaskStatus.RanToCompletion)
					UnityEngine.Debug.Log(
						$"Ambient animals: the day around now laid on a worker in {dayTask.Result:0} ms.");
				else
					UnityEngine.Debug.LogException(dayTask.Exception);
				dayTask = null;
			}
			dayLaid = true;
			// With hide on, the roots stay inactive.
			foreach (GameObject root in Roots())
				root.SetActive(!hidden);
		}

		IEnumerable<GameObject> Roots()
		{
			if (Dog != null)
				yield return Dog.Root;
			foreach (ChickenVisual chicken in Chickens)
				yield return chicken.Root;
		}

		ChickenState OnShownRock(ChickenState state, out Func<float, float, float> top) =>
			OnShownRock(state, out top, out _);

		/// <summary>
		/// A perched chicken on a rock that is shown where the layout put it stands on that
		/// rock's top; any other perched chicken is put back on the ground.
		/// </summary>
		ChickenState OnShownRock(ChickenState state, out Func<float, float, float> top, out int shown)
		{
			top = null;
			shown = -1;
			// Only perched chickens off walls are matched to a rock; everything else returns
			// unchanged with no top.
			if (!state.perched || state.wall)
				return state;
			if (field != null)
			{
				// Rocks within 5 cm are collected into a list shared across calls, so this runs
				// only on the main thread.
				field.RocksNear(state.position.x, state.position.y, 0.05f, near);
				foreach (int index in near)
				{
					// The perch laid on this rock must lie within a millimetre of the chicken's
					// position.
					if (!perchOf.TryGetValue(index, out Vector2 perch)
						|| Mathf.Abs(perch.x - state.position.x) > 0.001f
						|| Mathf.Abs(perch.y - state.position.y) > 0.001f)
						continue;
					Rock rock = field.Rock(index);
					// The rock must be shown and drawn within 2 cm of where the layout put it.
					if (!field.Shown(index)
						|| Vector2.Distance(field.Position(index), new Vector2(rock.X, rock.Z)) >= 0.02f)
						continue;
					// A stand is made on the first perch on each rock and kept after. Its level is
					// the search surface's height there plus the chicken's height, or NaN without
					// a search surface.
					if (!rockStands.TryGetValue(index, out RockStand stand))
					{
						float? under = searchSurface?.SampleNear(state.position.x, state.position.y);
						rockStands[index] = stand = new RockStand(
							new RockLayout.OutcropSurface(in rock, true).At,
							under.HasValue ? under.Value + state.height : float.NaN);
					}
					// The shift is worked out again on every call, so the top follows the rock's
					// drawn ground.
					state = stand.Stand(state,
						RockStand.ShiftAt(DrawnGround.Circle, field.Position(index),
							field.GroundY(index), field.FarGroundY(index)),
						groundY(state.position.x, state.position.y));
					top = stand.Top;
					shown = index;
					return state;
				}
			}
			// A perched chicken not matched to a shown rock is set back on the ground.
			state.perched = false;
			state.height = 0;
			return state;
		}

		/// <summary>
		/// How far a perched chicken's toes and heels are from the top of its rock, or null
		/// when it stands on no shown rock.
		/// </summary>
		public (float leftToe, float rightToe, float leftHeel, float rightHeel)? RockFootGaps(int i)
		{
			if (Scene == null || i < 0 || i >= Chickens.Count)
				return null;
			OnShownRock(Scene.Chickens[i], out Func<float, float, float> top);
			if (top == null)
				return null;
			ChickenVisual chicken = Chickens[i];
			float Toe(int foot)
			{
				if (!chicken.Standing(foot))
					return float.NaN;
				Vector3 tip = chicken.ToeTip(foot);
				// The top takes site coordinates, so the toe's z is negated. The gap is the toe's
				// height less its standing height, less the rock's top there.
				return tip.y - chicken.StandingToeHeight(foot) - top(tip.x, -tip.z);
			}
			float Heel(int foot, float height)
			{
				if (!chicken.Standing(foot))
					return float.NaN;
				return height - chicken.HeelHeight;
			}
			var clearance = chicken.GroundClearance(top);
			// The second and third items of GroundClearance are taken as the left and right heel
			// heights. A foot that is not standing gives NaN.
			return (Toe(0), Toe(1), Heel(0, clearance.Item2), Heel(1, clearance.Item3));
		}

		/// <summary>The heights behind a perched chicken's footing, by name, or null.</summary>
		public List<(string, double)> RockPerchProbe(int i)
		{
			if (Scene == null || i < 0 || i >= Chickens.Count || field == null)
				return null;
			ChickenState state = Scene.Chickens[i];
			OnShownRock(state, out Func<float, float, float> top, out int index);
			if (top == null || index < 0)
				return null;
			float x = state.position.x;
			float z = state.position.y;
			TriangleSurface drawn = DrawnGround.Surface;
			Vector4 circle = DrawnGround.Circle;
			Vector2 at = field.Position(index);
			float rockNearShare = DrawnGround.NearShare(circle, at.x, at.y);
			Rock rock = field.Rock(index);
			// The stand exists because OnShownRock has just matched this rock index and made its
			// stand if it was missing.
			RockStand stand = rockStands[index];
			return new List<(string, double)>
			{
				("rock", index),
				("perchHeight", state.height),
				("rockTop", stand.NearTop(x, z)),
				("drawnRockTop", top(x, z)),
				("drawnGround", DrawnGround.Height(x, z) ?? float.NaN),
				("nearGround", drawn?.SampleNear(x, z) ?? float.NaN),
				("farGround", drawn?.SampleFar(x, z) ?? float.NaN),
				("nearShare", DrawnGround.NearShare(circle, x, z)),
				("nearCircleRadius", circle.z),
				("searchGround", searchSurface?.SampleNear(x, z) ?? float.NaN),
				("searchSurfaceIsDrawn", searchSurface == drawn ? 1 : 0),
				("fieldGround", field.GroundY(index)),
				("fieldFarGround", field.FarGroundY(index)),
				("layoutGround", rock.GroundY),
				("layoutFarGround", rock.FarGroundY),
				("rockNearShare", rockNearShare),
				("rockShift", stand.Shift),
				("bodyBase", Chickens[i].BaseY),
			};
		}

		/// <summary>
		/// Kept in step with the flock's indices by Attach; see Pick, RootOf and Update.
		/// </summary>
		public readonly List<ChickenVisual> Chickens = new List<ChickenVisual>();
		/// <summary>
		/// Each review dog is updated every frame with its own drive and the full frame step,
		/// without far skipping.
		/// </summary>
		public readonly List<(DogVisual, Func<double, DogState>)> ReviewDogs = new();
		/// <summary>
		/// Reused every frame to collect the neighbours, without allocating.
		/// </summary>
		readonly List<AmbientBody> others = new List<AmbientBody>();
		readonly List<int> near = new List<int>();
		Dictionary<int, Vector2> perchOf = new Dictionary<int, Vector2>();
		/// <summary>
		/// Starts true, so TreeThud works before the rocks arrive; SetRocks clears it until the day
		/// is adopted.
		/// </summary>
		bool dayLaid = true;
		readonly Dictionary<int, RockStand> rockStands = new Dictionary<int, RockStand>();
		Task<(AnimalRocks rocks, List<RockLayout.Perch> perches, int blocking, int total, string report)> rocksTask;
		Task<double> dayTask;
		/// <summary>
		/// The worker lays the day eight seconds ahead of now.
		/// </summary>
		const double LookAheadSeconds = 8;
		TriangleSurface searchSurface;

		/// <summary>
		/// Placed at 100 000 m on both axes and facing down the second axis; the shared-dog drive
		/// returns it while AdoptedSceneDog is null.
		/// </summary>
		static readonly DogState NoDog = new DogState
		{
			position = new Vector2(100000, 100000), forward = new Vector2(0, -1)
		};

		/// <summary>The clock the previous frame used; NaN means never.</summary>
		double lastNow = double.NaN;

		/// <summary>
		/// Far bodies (-ambientFar): a body out of range or out of view is updated only
		/// every FarStepSeconds.
		/// </summary>
		public static readonly bool FarEnabled;
		public const float FarStepSeconds = 0.1f;
		public const float FarMeters = 200;

		float dogWaited;
		/// <summary>
		/// One wait per chicken; Update resizes it when the number of chickens changes.
		/// </summary>
		float[] chickenWaited = Array.Empty<float>();

		static readonly PerfMarker AnimalsDayMarker, AnimalsWorldMarker, AnimalsPrefetchMarker, AnimalsSampleMarker, AnimalsDogMarker, AnimalsChickensMarker;

		static SiteAnimals()
		{
			// On with "on", off with "off", otherwise on a mobile quality tier only.
			FarEnabled = LaunchArguments.Value("-ambientFar") == "on"
				|| LaunchArguments.Value("-ambientFar") != "off" && QualityTier.Mobile;
			AnimalsDayMarker = PerfMarkers.Load("AnimalsDay");
			AnimalsWorldMarker = PerfMarkers.Load("AnimalsWorld");
			AnimalsPrefetchMarker = PerfMarkers.Load("AnimalsPrefetch");
			AnimalsSampleMarker = PerfMarkers.Load("AnimalsSample");
			AnimalsDogMarker = PerfMarkers.Load("AnimalsDog");
			AnimalsChickensMarker = PerfMarkers.Load("AnimalsChickens");
			// Prefetching is on unless -ambientPrefetch is off; it gates the worker day as well as
			// Prefetch and the off-thread replans.
			PrefetchEnabled = LaunchArguments.Value("-ambientPrefetch") != "off";
		}

		/// <summary>Whether one body's per-frame work runs this frame (FarEnabled).</summary>
		public static bool Step(ref float waited, float dt, UnityEngine.Camera view,
			Vector3 position, out float step)
		{
			// A far body gets a step that covers its whole wait. At 0.016 s frames it runs on the
			// seventh frame with a step of 0.112 s.
			waited += dt;
			// The step covers the whole wait since the body last ran.
			step = waited;
			// Without a camera, which is the case when far bodies are off, every body runs every
			// frame; near bodies always run every frame.
			if (view != null && waited < FarStepSeconds && !Near(view, position))
				return false;
			waited = 0;
			return true;
		}

		/// <summary>Within FarMeters of the camera and in its view.</summary>
		static bool Near(UnityEngine.Camera view, Vector3 position)
		{
			Vector3 eye = view.transform.position;
			// Compared squared: 200 m becomes 40 000.
			if ((position - eye).sqrMagnitude > FarMeters * FarMeters)
				return false;
			return PlantSchedule.InView(eye, view.transform.forward, PlantSchedule.ViewCos(view), position);
		}

		void Update()
		{
			using (PerfMarkers.SiteAnimals.Auto())
			{
				// The animals freeze while the living world is paused.
				if (LivingWorld.Paused)
					return;

				// Nothing runs until the rocks have been handed over (SetRocks).
				if (!perchesSet)
					return;

				// The rocks and the day are adopted here, frame by frame, until both are done.
				using (AnimalsDayMarker.Auto())
					ContinueDay();
				if (!dayLaid)
					return;
				double now = ManualClock ?? Now;

				using (AnimalsWorldMarker.Auto())
					FollowWorld(now);
				using (AnimalsPrefetchMarker.Auto())
					Prefetch(now);

				// The clock's step against the frame time (-animalClockLog); manual clocks
				// are not measured.
				if (!ManualClock.HasValue && !double.IsNaN(lastNow))
					ClockStats.Add(now - lastNow, UnityEngine.Time.unscaledDeltaTime);

				// The step follows the clock, clamped to between 0 and 0.1 s: a clock that runs
				// backward gives 0, and a jump of 5 s gives 0.1.
				float dt = double.IsNaN(lastNow)
					? Mathf.Min(UnityEngine.Time.deltaTime, FarStepSeconds)
					: (float)Math.Clamp(now - lastNow, 0, 0.1);
				lastNow = now;

				Vector3? eye = UnityEngine.Camera.main != null
					? UnityEngine.Camera.main.transform.position : null;

				// A scene without lighting reads as daylit.
				float daylight = this.daylight?.Invoke() ?? 1;

				// The neighbours are collected fresh every frame into the reused list.
				AmbientSpace.Collect(others, true);
				// Without Bridge, the shared dog's own body is not among her neighbours.
				if (Schedule == null && AdoptedSceneKey != null)
					for (int i = others.Count - 1; i >= 0; i--)
						if (others[i].key == AdoptedSceneKey)
							others.RemoveAt(i);

				// The startle clock runs on the manual clock's step, or on the frame time.
				float startleStep = ManualClock.HasValue
					? dt
					: Mathf.Min(UnityEngine.Time.deltaTime, FarStepSeconds);
				Scene.StartleNow += startleStep;
				// Bodies that move off the clock keep moving when the clock stands still.
				float step = dt <= 0 && Scene.MovesOffTheClock ? startleStep : dt;
				using (AnimalsSampleMarker.Auto())
					Scene.Sample(now, others, true);
				// The dog's state is read after the sample, so it belongs to this frame's clock.
				DogState dog = Scene.Dog;

				// What Bridge hears and says this frame.
				if (Voice != null && Scene.HasDog)
				{
					// The listener's spot on the site, and how high over the ground it is.
					Vector2? eyeGround = eye == null ? null
						: new Vector2(eye.Value.x, -eye.Value.z);
					float eyeAltitude = eye == null ? 0
						: eye.Value.y - groundY(eye.Value.x, -eye.Value.z);
					Voice.React(now, dog, Scene.DogBirdInterest, Scene.DogBirdRunning,
						Scene.DogHerdWatch, eyeGround, eyeAltitude);
					Saying = Voice.Current(now);
					if (Dog != null)
					{
						Dog.Mouth = Voice.Mouth(Saying, now);
						Dog.SinceOpen = Voice.SinceOpen(Saying, now);
					}
				}

				// A null camera here makes Step run every body every frame.
				UnityEngine.Camera far = FarEnabled ? UnityEngine.Camera.main : null;
				if (Dog != null && Scene.HasDog && Step(ref dogWaited, dt, far, Dog.Root.transform.position, out float dogStep))
				{
					using (AnimalsDogMarker.Auto())
						Dog.Update(dog, dogStep, eye, daylight);
				}
				foreach (var (review, drive) in ReviewDogs)
					review.Update(drive(now), dt, eye, daylight);

				// Bridge's voice at her head.
				if (Voice != null && Scene.HasDog && !hidden)
				{
					// Without a drawn dog, the head is put 0.45 m above the ground at her
					// position.
					Vector3 head = Dog?.HeadPosition
						?? ToUnity(dog.position.x,
							groundY(dog.position.x, dog.position.y) + 0.45f, dog.position.y);
					Ambience.Current?.DogFrame(head, Saying, now, Dog?.Panting ?? 0);
				}

				// Where the dog is, for the chickens to keep an eye on; null without a dog.
				Vector3? dogPosition = Dog != null || AdoptedSceneDog != null
					? ToUnity(dog.position.x, 0, dog.position.y)
					: (Vector3?)null;

				float speed = dog.velocity.magnitude;
				if (chickenWaited.Length != Chickens.Count)
					Array.Resize(ref chickenWaited, Chickens.Count);
				// The night and the roosters' activity from the hour of the day; without an
				// hour, the night from the daylight and full activity.
				float? hour = Hour?.Invoke();
				// Without an hour, daylight of 0.15 or more gives night 0, and 0.075 gives 0.5.
				float night = hour is { } time
					? new SiteLighting.SkyState(time, null).night
					: 1 - Mathf.Clamp01(daylight / 0.15f);
				float activity = hour is { } phase
					? RoosterVoice.Activity(phase) : 1;
				using (AnimalsChickensMarker.Auto())
					for (int i = 0; i < Chickens.Count; i++)
					{
						// A perched chicken stands on its rock's top.
						ChickenState state = OnShownRock(Scene.Chickens[i], out Func<float, float, float> rockTop);

						// Her crow, while it lasts.
						int r = Crows != null && i < roosterOf.Length ? roosterOf[i] : -1;
						Crow? crow = r >= 0 ? ShownCrow(r, now, activity) : (Crow?)null;
						if (crow is { } c)
						{
							state.crowLength = c.length;
							// Counted from the crow's start, so it is negative during the lead
							// before the crow begins.
							state.crowAt = (float)(now - c.start);
							state.crowClap = c.clap;
							state.crowVoice = Crows.Clips.Sounding(c.number, state.crowAt) ? 1 : 0;
						}

						// The chickens use step, not dt, so they keep moving when the clock stands
						// still and the scene moves off the clock.
						if (Step(ref chickenWaited[i], step, far,
							Chickens[i].Root.transform.position, out float chickenStep))
							Chickens[i].Update(state, chickenStep, dogPosition, speed, night, rockTop);

						// The crow's sound at the rooster's beak.
						if (r >= 0 && !hidden)
							Ambience.Current?.RoosterFrame(r, Chickens[i].BeakTip, crow, now,
								Crows.Pitch[r]);
					}

				// Each squawk at the squawking chicken's beak.
				foreach (var (body, sound, deadline) in Scene.Squawks)
					if (!hidden && body < Chickens.Count)
						Ambience.Current?.ChickenSquawk(
							Chickens[body].BeakTip, sound, deadline);
				// Squawks last one frame: those not played, because hidden or out of range, are
				// dropped.
				Scene.Squawks.Clear();

				// The highlight beams follow their animals.
				if (dogBeam != null)
					PlaceBeam(dogBeam, Dog.Root);
				// chickenBeams is either empty or one per chicken in Chickens, in the same order.
				for (int i = 0; i < chickenBeams.Count; i++)
					PlaceBeam(chickenBeams[i], Chickens[i].Root);
			}
		}

		/// <summary>
		/// Chicken blocks are 600 s and are laid from 120 s before they start; dog blocks are 7200
		/// s and are laid from 600 s before.
		/// </summary>
		const double ChickenLead = 120;
		const double DogLead = 600;
		Task<List<ChickenFlock.Segment>[]> chickenTask;
		Task<List<DogSchedule.Move>> dogTask;
		long chickenTaskBlock;
		LiveObstacles chickenTaskLive;
		ChickenCover chickenTaskCover;
		/// <summary>
		/// MinValue means no block has been asked for; the replans reset chickenBlock to it so the
		/// next block is laid again.
		/// </summary>
		long chickenBlock = long.MinValue;
		long dogBlock = long.MinValue;
		static readonly bool PrefetchEnabled;

		/// <summary>
		/// Lays the chickens' next block and the dog's next block on worker threads ahead
		/// of time (-ambientPrefetch off turns it off), and adopts them when done.
		/// </summary>
		void Prefetch(double now)
		{
			if (!PrefetchEnabled || !Workers.Available || Flock == null)
				return;

			// A finished chicken block is adopted with the live obstacles and cover the worker's
			// copy was made with, so the flock can tell whether they are still current.
			if (chickenTask is { IsCompleted: true })
			{
				if (chickenTask.Status == TaskStatus.RanToCompletion)
					Flock.Adopt(chickenTaskBlock, chickenTask.Result,
						chickenTaskLive, chickenTaskCover);
				else UnityEngine.Debug.LogException(chickenTask.Exception);
				chickenTask = null;
			}
			if (dogTask is { IsCompleted: true })
			{
				if (dogTask.Status == TaskStatus.RanToCompletion)
					Schedule?.Adopt(dogBlock, dogTask.Result);
				else UnityEngine.Debug.LogException(dogTask.Exception);
				dogTask = null;
			}

			// Always one block ahead of the one playing.
			long nextChicken = (long)Math.Floor(now / ChickenFlock.BlockSeconds) + 1;
			if (chickenTask == null && nextChicken != chickenBlock
				&& Flock.Count > 0 && now > nextChicken * ChickenFlock.BlockSeconds - ChickenLead)
			{
				chickenBlock = chickenTaskBlock = nextChicken;
				// The live obstacles and the cover the copy was made with, taken together.
				ChickenFlock copy = Flock.CopyForWorker(null, null);
				chickenTaskLive = copy.Live;
				chickenTaskCover = copy.Cover;
				chickenTask = Workers.Run(() => copy.LayAll(nextChicken));
			}
			// With now at 6700, the next dog block is 1; it starts at 7200, and since 6700 is past
			// 7200 − 600 = 6600, it is laid now.
			long nextDog = (long)Math.Floor(now / DogSchedule.BlockSeconds) + 1;
			if (dogTask == null && Schedule != null
				&& nextDog != dogBlock && now > nextDog * DogSchedule.BlockSeconds - DogLead)
			{
				dogBlock = nextDog;
				// The worker's schedule gets its own copy of the flock, pointing back at that
				// schedule, so nothing it touches belongs to the live animals.
				ChickenFlock flock = Flock.Count > 0 ? Flock.CopyForWorker(null, null) : null;
				DogSchedule copy = new DogSchedule(Schedule.Config, flock, blocked);
				if (flock != null)
					flock.Dog = copy;
				// Only one dog task runs at a time, so dogBlock still names the block when the
				// task completes.
				dogTask = Workers.Run(() => copy.Block(nextDog));
			}
		}

		public IAnimalObstacleSource Obstacles { get; set; }
		public IAnimalCoverSource CoverSource { get; set; }

		/// <summary>
		/// A separate cover source wins; otherwise the obstacle source is used when it also
		/// provides cover.
		/// </summary>
		IAnimalCoverSource ActiveCoverSource
			=> CoverSource ?? Obstacles as IAnimalCoverSource;

		/// <summary>
		/// Counts of adopted replans, and of replans that came back after their cut and were
		/// dropped.
		/// </summary>
		public int CoverReplans { get; private set; }
		public int LateCoverReplans { get; private set; }
		public int Replans { get; private set; }
		public int LateReplans { get; private set; }

		public const double ReplanLeadSeconds = 0.5;
		HashSet<string> liveHexes;
		/// <summary>
		/// Raised on each read of the live world, so every snapshot gets a new version, the first
		/// being 1.
		/// </summary>
		int liveVersion;
		LiveObstacles newestLive;
		Task<List<ChickenFlock.Segment>[]> replanTask;
		(double cut, long block, LiveObstacles live, int[] bodies) replanJob;
		int[] liveChickens;
		readonly List<(Vector2 center, float radius)> contextTrunks = new List<(Vector2 center, float radius)>();
		/// <summary>
		/// MinValue never matches a real version, so the first check always reads the world.
		/// </summary>
		int seenObstacles = int.MinValue;
		uint replanSalt = 1;

		public const double CoverReplanLeadSeconds = 1;
		public const double CoverReplanMaxLeadSeconds = 6;
		(Vector2 center, float radius)[] activeCoverCrowns;
		(Vector2 center, float radius)[] newestCoverCrowns;
		/// <summary>
		/// The worker returns the cover it built, each roaming chicken's replanned walks, and the
		/// seconds the build took.
		/// </summary>
		Task<(ChickenCover growth, List<ChickenFlock.Segment>[][] results, double seconds)> coverTask;
		(double cut, long block, (Vector2 center, float radius)[] crowns, int[] roamers) coverJob;
		int seenCover = int.MinValue;
		/// <summary>
		/// The cover's lead adapts between one and six seconds through NextCoverLead.
		/// </summary>
		double coverLead = CoverReplanLeadSeconds;
		uint coverSalt = 1;

		void PrepareLiveWorld()
		{
			// Each range is a centre and a radius.
			var ranges = Config.LiveRanges().ToList();
			// Whether a point is within margin metres of one of the live ranges.
			bool InRange(float x, float z, float margin) =>
				ranges.Any(r => (new Vector2(x, z) - r.Item1).sqrMagnitude
					<= (r.Item2 + margin) * (r.Item2 + margin));
			liveHexes = new HashSet<string>(StringComparer.Ordinal);
			if (site?.cells != null)
			{
				// Hex cells are kept within 8 m of a range. For a range of radius 20 at the
				// origin, a cell at (27, 0) is kept, because 729 ≤ 28 × 28 = 784.
				foreach (SiteData.Cell cell in site.cells)
					if (InRange(cell.x, cell.z, 8))
						liveHexes.Add(cell.index);
			}
			// Context canopies are kept within 3 m of a range, with half their crown as the
			// trunk's radius.
			if (site?.contextCanopies is { } contexts)
				foreach (SiteData.MappedCanopy canopy in contexts)
					if (InRange(canopy.x, canopy.z, 3))
						contextTrunks.Add(
							(new Vector2(canopy.x, canopy.z), canopy.crownDiameterMeters / 2));
			// The chickens that walk around the live world.
			liveChickens = Enumerable.Range(0, Flock.Count).Where(Flock.UsesLive).ToArray();
			UnityEngine.Debug.Log(
				$"Ambient animals: chickens {string.Join(", ", liveChickens)} walk around " +
				$"the plants and fences of {liveHexes.Count} hexes" +
				$" and {contextTrunks.Count} context plants; they take " +
				$"{(liveChickens.All(i => !Config.Clickable(i)) ? "no clicks" : "clicks")}.");
		}

		LiveObstacles ReadLiveWorld()
		{
			var builder = new LiveObstacles.Builder();
			foreach (var trunk in contextTrunks)
				builder.Trunk(trunk.center.x, trunk.center.y, trunk.radius);
			Obstacles?.CollectAnimalObstacles(liveHexes, builder);
			// The context trunks are added on every read, next to whatever the obstacle source
			// collects for the live hexes.
			return builder.Build(++liveVersion);
		}

		void FollowWorld(double now)
		{
			// Cover is followed even when no chicken walks around live obstacles.
			FollowCover(now);
			if (liveChickens == null || liveChickens.Length == 0 || Obstacles == null)
				return;
			// A finished replan is ended before the world is read again, so its result is judged
			// against the newest world seen so far.
			if (replanTask is { IsCompleted: true })
				EndReplan(now);
			int version = Obstacles.AnimalObstacleVersion;
			// A new version replaces the newest world only when its shapes differ, so re-reads of
			// the same shapes start no replan.
			if (version != seenObstacles)
			{
				seenObstacles = version;
				LiveObstacles snapshot = ReadLiveWorld();
				if (newestLive == null || !snapshot.SameShapes(newestLive))
					newestLive = snapshot;
			}
			// Only one replan runs at a time. A world with the flock's shapes is taken as the
			// flock's own, so no replan starts.
			if (replanTask == null && newestLive != null && newestLive != Flock.Live)
			{
				if (newestLive.SameShapes(Flock.Live))
					newestLive = Flock.Live;
				else StartReplan(newestLive, now);
			}
		}

		void StartReplan(LiveObstacles live, double now)
		{
			bool offThread = PrefetchEnabled && Workers.Available;
			// On a worker the new walks start half a second ahead; run here, they start now.
			double cut = now + (offThread ? ReplanLeadSeconds : 0);
			// The cut's block: a cut at 1199.8 s falls in block 1.
			long block = (long)Math.Floor(cut / ChickenFlock.BlockSeconds);
			int[] bodies = liveChickens;
			// The old walks are read on the main thread before the worker starts.
			var old = new IReadOnlyList<ChickenFlock.Segment>[bodies.Length];
			for (int i = 0; i < bodies.Length; i++)
				old[i] = Flock.Segments(bodies[i], block);
			ChickenFlock copy = Flock.CopyForWorker(live, null);
			// Each replan gets a fresh salt: 20000 for the first, 30000 for the second. It wraps
			// after 400 000 replans, at most 4 000 000 000, within a uint.
			uint salt = 10000 + 10000 * (replanSalt++ % 400000);
			replanJob = (cut, block, live, bodies);
			Func<List<ChickenFlock.Segment>[]> replan = () =>
			{
				var results = new List<ChickenFlock.Segment>[bodies.Length];
				for (int i = 0; i < bodies.Length; i++)
					results[i] = copy.Replan(bodies[i], old[i], block, cut, salt);
				return results;
			};
			if (offThread)
			{
				replanTask = Workers.Run(replan);
				return;
			}
			// Without a worker the replan runs here, at once.
			replanTask = Task.FromResult(replan());
			EndReplan(now);
		}

		// Adopts a finished replan, unless a newer live world superseded it, it came
		// back after its cut, or it declined a body.
		void EndReplan(double now)
		{
			Task<List<ChickenFlock.Segment>[]> task = replanTask;
			replanTask = null;
			if (task.Status != TaskStatus.RanToCompletion)
			{
				// After a failed replan the flock's own world is taken as the newest, so the same
				// world is not tried again until the obstacles change.
				UnityEngine.Debug.LogException(task.Exception);
				newestLive = Flock.Live;
				return;
			}
			(double cut, long block, LiveObstacles live, int[] bodies) = replanJob;
			if (live != newestLive)
				return; // a newer live world superseded it: take the next one
			// A late replan is dropped; the newest world still differs from the flock's, so
			// FollowWorld starts another on the next frame.
			if (now > cut)
			{
				LateReplans++;
				return;
			}
			// A declined replan leaves the flock's walks as they are; the next frame starts
			// another replan with a new salt.
			if (task.Result.Any(segments => segments == null))
				return; // the build declined: the old lay holds
			Flock.AdoptReplan(block, bodies, task.Result, live);
			// The scene forgets from the cut, so later samples follow the new walks.
			Scene.ForgetFrom(cut);
			chickenBlock = long.MinValue; // the next block is laid again
			Replans++;
		}

		/// <summary>
		/// The next cover replan lead: a little more than the last build took, more after
		/// a late one, between one and six seconds.
		/// </summary>
		public static double NextCoverLead(double currentLead, double elapsedSeconds, bool late)
		{
			// A build of 2 s gives 3.5 s. When late, the lead grows by at least half: 3.5 s
			// becomes 5.25 s, and a second late build gives 7.875 s, clamped to 6. A negative time
			// counts as 0, which gives the floor of 1 s.
			double observed = Math.Max(0, elapsedSeconds) * 1.5 + 0.5;
			double next = late ? Math.Max(currentLead * 1.5, observed) : Math.Max(1, observed);
			return Math.Clamp(next, 1, CoverReplanMaxLeadSeconds);
		}

		/// <summary>
		/// The cover source's crowns, rounded to the millimetre, sorted and without
		/// duplicates, so that the same cover compares equal.
		/// </summary>
		static (Vector2 center, float radius)[] ReadLiveCover(IAnimalCoverSource source)
		{
			var crowns = new List<(Vector2, float)>();
			source.CollectAnimalCover(crowns);
			for (int i = 0; i < crowns.Count; i++)
				crowns[i] = (new Vector2(Mathf.Round(crowns[i].Item1.x * 1000) / 1000,
						Mathf.Round(crowns[i].Item1.y * 1000) / 1000),
					Mathf.Round(Mathf.Max(0, crowns[i].Item2) * 1000) / 1000);
			// Sorted by x, then by the second coordinate, then by radius. Only consecutive equal
			// crowns are dropped, so two crowns at one centre with different radii are both kept.
			crowns.Sort((a, b) => a.Item1.x != b.Item1.x ? a.Item1.x.CompareTo(b.Item1.x)
				: a.Item1.y != b.Item1.y ? a.Item1.y.CompareTo(b.Item1.y) : a.Item2.CompareTo(b.Item2));
			var distinct = new List<(Vector2, float)>(crowns.Count);
			foreach (var crown in crowns)
				if (distinct.Count == 0 || distinct[distinct.Count - 1].Item1 != crown.Item1
					|| !distinct[distinct.Count - 1].Item2.Equals(crown.Item2))
					distinct.Add(crown);
			return distinct.ToArray();
		}

		static bool SameCrowns((Vector2 center, float radius)[] a, (Vector2 center, float radius)[] b)
		{
			// Reference equality answers at once; a null against a non-null array is never the
			// same.
			if (a == b)
				return true;
			if (a == null || b == null || a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i].center != b[i].center || !a[i].radius.Equals(b[i].radius))
					return false;
			return true;
		}

		void FollowCover(double now)
		{
			// Nothing happens without a flock cover and a cover source whose world is live.
			if (Flock?.Cover == null || ActiveCoverSource is not { HasAnimalCoverWorld: true } source)
				return;
			if (coverTask is { IsCompleted: true })
				EndCoverReplan(now);
			int version = source.AnimalCoverVersion;
			if (version != seenCover)
			{
				seenCover = version;
				var snapshot = ReadLiveCover(source);
				// A new version replaces the newest crowns only when they differ, so re-reads of
				// the same cover start nothing.
				if (newestCoverCrowns == null || !SameCrowns(snapshot, newestCoverCrowns))
					newestCoverCrowns = snapshot;
			}
			if (coverTask == null && newestCoverCrowns != null
				&& newestCoverCrowns != activeCoverCrowns)
			{
				// Newest crowns equal to the active ones are made the same array, so the reference
				// check stops further work.
				if (activeCoverCrowns != null && SameCrowns(newestCoverCrowns, activeCoverCrowns))
				{
					newestCoverCrowns = activeCoverCrowns;
					return;
				}
				StartCoverReplan(newestCoverCrowns, now);
			}
		}

		void StartCoverReplan((Vector2 center, float radius)[] crowns, double now)
		{
			// Only roaming chickens are replanned; with none, the new cover is taken without any
			// work.
			int[] roamers = Enumerable.Range(0, Flock.Count).Where(Flock.Roams).ToArray();
			if (roamers.Length == 0)
			{
				// Nothing roams: the cover is taken as it is.
				activeCoverCrowns = crowns;
				return;
			}
			bool offThread = PrefetchEnabled && Workers.Available;
			// The cut lies coverLead ahead on a worker, or now when run here.
			double cut = now + (offThread ? coverLead : 0);
			long block = (long)Math.Floor(cut / ChickenFlock.BlockSeconds);
			var old = new IReadOnlyList<ChickenFlock.Segment>[roamers.Length];
			for (int i = 0; i < roamers.Length; i++)
				old[i] = Flock.Segments(roamers[i], block);
			ChickenCover oldCover = Flock.Cover;
			AmbientAnimalsConfig config = Config;
			SiteData currentSite = site;
			ChickenFlock copyBase = Flock.CopyForWorker(null, null);
			// A separate counter from the live-world replans: 30000 for the first cover replan,
			// then 40000, and so on.
			uint salt = 20000 + 10000 * (coverSalt++ % 400000);
			coverJob = (cut, block, crowns, roamers);
			Func<(ChickenCover, List<ChickenFlock.Segment>[][], double)> replan = () =>
			{
				var stopwatch = System.Diagnostics.Stopwatch.StartNew();
				ChickenCover growth = new ChickenCover(config, crowns,
					p => InSite(currentSite, p), p => Blocked(currentSite, p));
				// A cover equal to the old one returns no results, and the walks are left as they
				// are.
				if (growth.SameAs(oldCover))
					return (growth, null, stopwatch.Elapsed.TotalSeconds);
				// The worker's copy carries the new cover, so the replan walks around it.
				ChickenFlock copy = copyBase.CopyForWorker(null, growth);
				var results = new List<ChickenFlock.Segment>[roamers.Length][];
				for (int i = 0; i < roamers.Length; i++)
					results[i] = copy.ReplanCover(roamers[i], old[i], block, cut, salt);
				return (growth, results, stopwatch.Elapsed.TotalSeconds);
			};
			if (offThread)
			{
				coverTask = Workers.Run(replan);
				return;
			}
			// Without a worker the replan runs here, at once.
			coverTask = Task.FromResult(replan());
			EndCoverReplan(now);
		}

		void EndCoverReplan(double now)
		{
			Task<(ChickenCover, List<ChickenFlock.Segment>[][], double)> task = coverTask;
			coverTask = null;
			if (task.Status != TaskStatus.RanToCompletion)
			{
				// After a failure, the newest crowns are taken as active, so they are not tried
				// again until the cover changes.
				UnityEngine.Debug.LogException(task.Exception);
				activeCoverCrowns = newestCoverCrowns;
				return;
			}
			(double cut, long block, var crowns, int[] roamers) = coverJob;
			// A newer cover has arrived since the start: the result is dropped, and FollowCover
			// starts on the newest.
			if (crowns != newestCoverCrowns)
				return; // a newer cover superseded it: take the next one
			var (growth, results, seconds) = task.Result;
			if (results == null)
			{
				activeCoverCrowns = crowns; // same cover
				coverLead = NextCoverLead(coverLead, seconds, false);
				return;
			}
			// A late replan is dropped and the lead grows; the next frame tries again with the
			// longer lead.
			if (now > cut)
			{
				LateCoverReplans++;
				coverLead = NextCoverLead(coverLead, seconds, true);
				return;
			}
			if (results.Any(body => body == null))
				return; // the build declined: the old lay holds
			// The roaming chickens' walks and the new cover are adopted from the block of the cut,
			// and the scene forgets from the cut.
			Flock.AdoptCoverReplan(block, roamers, results, growth);
			Scene.ForgetFrom(cut);
			chickenBlock = long.MinValue; // the next block is laid again
			activeCoverCrowns = crowns;
			coverLead = NextCoverLead(coverLead, seconds, false);
			CoverReplans++;
			UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
				"Ambient animals: the chickens' live cover updated: {0} " +
				"trees reached, tours of {1} blocks.",
				growth.TreesReached,
				string.Join("/", Enumerable.Range(0, growth.Bands).Select(growth.TourBlocks))));
		}

		void PlaceBeam(GameObject beam, GameObject animal)
		{
			// A beam shows only when highlights are on and its animal is active, so beams stay
			// hidden until the day is laid or under hide.
			bool wanted = AnimalHighlight.Shown && animal.activeInHierarchy;
			if (beam.activeSelf != wanted)
				beam.SetActive(wanted);
			if (!wanted)
				return;
			// The beam stands on the ground at the body's place.
			Vector3 feet = animal.transform.position;
			(float x, float z) = FromUnity(feet);
			// The beam stands on the ground at the body's x and z.
			beam.transform.position = new Vector3(feet.x, groundY(x, z), feet.z);
		}

		// A review dog of another breed, driven by the caller.
		public DogVisual AddReviewDog(string modelId, Func<double, DogState> drive)
		{
			// A missing model throws to the caller; nothing is added.
			ModelLibrary.AnimalModel? model = ModelLibrary.Load().Animal(modelId);
			if (!model.HasValue)
				throw new InvalidOperationException(
					$"The model library has no '{modelId}'. The breed dogs are in it only in a "
					+ $"build made with -dogBreeds (unity/tools/gb.sh build-mac -dogBreeds).");
			// Review dogs hang under this component's transform, use its ground, and do not
			// glance.
			var dog = new DogVisual(model.Value, transform, groundY, modelId) { Glance = false };
			ReviewDogs.Add((dog, drive));
			return dog;
		}

		public void ClearReviewDogs()
		{
			foreach (var (dog, _) in ReviewDogs)
				dog.Destroy();
			ReviewDogs.Clear();
		}

		void OnDestroy()
		{
			// The collected neighbours are cleared, and every visual made here is destroyed.
			AmbientSpace.Clear();
			Dog?.Destroy();
			ClearReviewDogs();
			foreach (var chicken in Chickens)
				chicken.Destroy();
			// Active is cleared only when it is this instance, so a newer scene's animals stay
			// active.
			if (Active == this)
				Active = null;
		}

		/// <summary>
		/// A chicken's stand on a rock: the rock's near top, the drawn top (the near top
		/// plus the shift), and the level the chicken stood at when first perched there.
		/// A level that is not finite leaves the chicken's height as it is.
		/// </summary>
		public sealed class RockStand
		{
			public readonly Func<float, float, float> NearTop;
			public readonly Func<float, float, float> Top;
			readonly float level;
			public float Shift { get; private set; }

			public RockStand(Func<float, float, float> nearTop, float level)
			{
				NearTop = nearTop;
				this.level = level;
				// Top reads Shift on each call, so every Stand moves the top along with the drawn
				// rock.
				Top = (x, z) => NearTop(x, z) + Shift;
			}

			/// <summary>The drawn rock's shift in metres, less where the near ground is drawn.</summary>
			public static float ShiftAt(Vector4 circle, Vector2 at, float groundY, float farGroundY) =>
				RockRenderer.FarShiftCentimeters(groundY, farGroundY) * 0.01f
				* (1 - DrawnGround.NearShare(circle, at.x, at.y));

			/// <summary>Sets the shift, and the chicken's height over the ground from its level.</summary>
			public ChickenState Stand(ChickenState state, float shift, float ground)
			{
				Shift = shift;
				// With level 1.30, shift 0.02 and ground 1.10, the height is 0.22 m. A NaN level,
				// when there was no search surface, leaves the height as it was.
				if (float.IsFinite(level))
					state.height = level + shift - ground;
				return state;
			}
		}
	}
}
