/*
 * Stages one-time wildlife arrivals. Once a second, and only while no arrival is playing, Check
 * finds the habitat areas near the orbit target for each unmet creature. It re-evaluates a limited
 * number of stale ones, then asks TryStart for a visible, unblocked perch on a home plant and for
 * a start point off screen. Area levels, a schedule of condition-change ticks and world-change
 * tracking are shared between checks, so an area is evaluated only after its hexes change or a
 * scheduled tick passes. PlayFrame then drives the flight frame by frame. On landing it stores the
 * creature id under a per-world key in device prefs, so Met and Rearm decide what may arrive
 * again.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
  /// <summary>
  /// A creature JOINS the view the first time its habitat is ready. About
  /// once a second, while nothing is playing, the habitat areas of each unmet
  /// payoff species near the orbit target are evaluated through
  /// <see cref="WildlifeCriteria.Level"/>. When an area reaches level 2 and
  /// the creature may show in this phase and wind, a
  /// <see cref="WildlifeFlight.ArrivalPlan"/> flies it in from outside the
  /// view to a perch on a plant it calls home. It lingers there and leaves.
  /// Landing remembers the (world, creature) arrival in device prefs, so the
  /// species arrives only once per world, and a bird calls from its perch.
  ///
  /// An area is evaluated again only when the world changes one of its hexes
  /// or a scheduled change time passes, and no more than
  /// <see cref="RunsPerCheck"/> areas are evaluated in one check.
  /// </summary>
  public sealed class FirstArrivals
  {
    /// <summary>
    /// One payoff creature accepted by the constructor. Its index in the creatures list is also its
    /// slot in every Area.Levels array and its bit in the unmet mask.
    /// </summary>
    public sealed class Creature
    {
      /// <summary>
      /// The criteria entry's id, used as the remembered-arrival key, in LastMiss text and in the
      /// flight seed.
      /// </summary>
      public string Id;
      /// <summary>
      /// The entry's model wildlifeIndex. IsBird and the flight plan read it, and it is passed to
      /// the call and the arrival rendering.
      /// </summary>
      public uint Species;
      /// <summary>
      /// The raw criteria entry. Its "show" block gates visibility, and WildlifeCriteria.Level
      /// reads the whole entry.
      /// </summary>
      public JObject Entry;
      /// <summary>
      /// Hex resolution of the creature's areas, taken from the entry's area.resolution or
      /// DefaultResolution (11).
      /// </summary>
      public int Resolution;
      /// <summary>
      /// Plant species named by any "plants" need in arrive or stay. Only plants of these species
      /// offer spots to land on.
      /// </summary>
      public HashSet<string> Homes = new HashSet<string>();
      /// <summary>
      /// The largest minStage over the plant needs, never below 1. A plant counts as home only once
      /// its growth stage reaches this.
      /// </summary>
      public int HomeStage = 1;
    }

    /// <summary>
    /// Writes up to the given arrays' lengths of perch and bloom points for a plant and returns how
    /// many of each it wrote. TryStart reads only that many entries, and a plant returning (0, 0)
    /// is treated as not drawn.
    /// </summary>
    public delegate (int perches, int blooms) PerchLookup(
      string plantId, Vector3[] perches, Vector3[] blooms);

    /// <summary>One area the staging watches, built from the site's cells
    /// (<see cref="WildlifeCriteria.SiteAreas"/>).</summary>
    sealed class Area
    {
      /// <summary>
      /// The area key from SiteAreas. The schedule also stores it, and LevelAt looks it up.
      /// </summary>
      public string Id;
      /// <summary>
      /// Resolution of the grid this area belongs to. Evaluate fills only creatures with the same
      /// resolution.
      /// </summary>
      public int Resolution;
      /// <summary>
      /// Site cells of this area that lie inside the field. Their world state is handed to the
      /// criteria.
      /// </summary>
      public List<string> Hexes;
      /// <summary>
      /// Mean x and z of the area's cells in Unity space, at height zero.
      /// </summary>
      public Vector3 Centre;
      /// <summary>
      /// Farthest cell from the centre plus 2 units. Check uses it to keep areas whose circle
      /// overlaps the view circle.
      /// </summary>
      public float Radius;

      // One slot per watched creature for areas of its resolution; -1 until
      // first evaluated at this area.
      public int[] Levels;
      // The next tick any hex's condition changes, or null when nothing here
      // is time-driven.
      public long? Next;
      /// <summary>
      /// Starts true so the first check that reaches an area evaluates it.
      /// </summary>
      public bool Dirty = true;
      /// <summary>
      /// The evaluation count when Evaluate last ran here; -1 until then.
      /// </summary>
      public int EvaluatedAt = -1;
    }

    /// <summary>
    /// The arrival currently playing. It is a struct, so PlayFrame writes a changed copy back into
    /// playing.
    /// </summary>
    public struct Moment
    {
      /// <summary>
      /// The creature flying, remembered when it lands.
      /// </summary>
      public Creature Creature;
      /// <summary>
      /// The planned path and timings. Its flightIn marks landing and its Length marks the end.
      /// </summary>
      public WildlifeFlight.ArrivalPlan Plan;
      /// <summary>
      /// Update time at which the moment began; PlayFrame measures age from it.
      /// </summary>
      public float Start;
      /// <summary>
      /// Set on the first frame whose age reaches flightIn, so landing effects run once.
      /// </summary>
      public bool Landed;
      /// <summary>
      /// Id of the area the moment was staged in.
      /// </summary>
      public string Area;
      /// <summary>
      /// Id of the plant the creature perches on.
      /// </summary>
      public string Plant;
    }

    /// <summary>
    /// Horizontal reach from the orbit target. Areas farther than this plus their radius are
    /// skipped, and spots farther than this are rejected.
    /// </summary>
    public const float ViewRadius = 60f;
    /// <summary>
    /// How many habitat areas may be evaluated in any one check, nearest
    /// first.
    /// </summary>
    public const int RunsPerCheck = 1;
    /// <summary>
    /// Left edge of the screen box (right edge is BoxTop). Phase also uses it as the light where
    /// day starts rising and as the night threshold.
    /// </summary>
    public const float BoxX = 0.15f;
    /// <summary>
    /// Bottom edge of the screen box. Check also uses it as the squared eye movement, 0.5 units,
    /// under which the view counts as unmoved.
    /// </summary>
    public const float BoxBottom = 0.25f;
    /// <summary>
    /// Top and right edge of the screen box, and the light at which twilight has fully faded into
    /// day.
    /// </summary>
    public const float BoxTop = 0.85f;
    /// <summary>
    /// Minimum spacing between checks while nothing plays.
    /// </summary>
    public const float CheckSeconds = 1f;
    /// <summary>
    /// Minimum time between the starts of two moments. Checks keep dirtying areas during the gap
    /// but stage nothing.
    /// </summary>
    public const float GapSeconds = 60f;
    /// <summary>
    /// How long a creature stays on its perch before it leaves.
    /// </summary>
    public const float LingerSeconds = 12f;
    /// <summary>
    /// Gain passed to the ambience dip on landing.
    /// </summary>
    public const float DipGain = 0.5f;
    /// <summary>
    /// Duration passed to the ambience dip on landing.
    /// </summary>
    public const float DipSeconds = 3f;
    /// <summary>
    /// Prefix of the device-prefs key. The world key, or the site id, follows it.
    /// </summary>
    public const string PrefsPrefix = "wildlife.firstArrivals.";
    /// <summary>
    /// Key under which the missing-criteria notice is reported and cleared.
    /// </summary>
    public const string CriteriaFailureKey = "wildlife-criteria";
    /// <summary>
    /// Used when a creature entry gives no area resolution.
    /// </summary>
    const int DefaultResolution = 11;

    /// <summary>
    /// Shown whenever the export is absent. Without it the whole mechanism
    /// silently does nothing, so a stale checkout would look like a broken
    /// game.
    /// </summary>
    internal static string MissingCriteriaMessage(string siteId) =>
      $"Missing wildlife-criteria.json on {siteId}; run unity/tools/site-exports.sh.";

    /// <summary>
    /// Returns null when there is no site directory, clearing any earlier notice, or when the
    /// criteria file is absent, reporting a notice. Invalid JSON throws from JObject.Parse. With no
    /// view, the world is null, so Check returns at once, and every perch lookup yields (0, 0).
    /// </summary>
    public static FirstArrivals Create(
      SiteData site,
      WorldView view,
      PlantEcology ecology,
      Camera camera,
      Func<Vector3> orbitTarget,
      SpeciesCatalog catalog = null)
    {
      if(site?.Directory == null)
      {
        FailureNotice.Clear(CriteriaFailureKey);
        return null;
      }
      var path = System.IO.Path.Combine(site.Directory, "wildlife-criteria.json");
      if(!System.IO.File.Exists(path))
      {
        FailureNotice.Report(CriteriaFailureKey,
          MissingCriteriaMessage(site.siteId),
          $"First arrivals: {path} is missing, so no payoff creature arrives on {site.siteId}. Run unity/tools/site-exports.sh.");
        return null;
      }
      var criteria = WildlifeCriteria.Read(
        JObject.Parse(System.IO.File.ReadAllText(path)), path);
      FailureNotice.Clear(CriteriaFailureKey);
      return new FirstArrivals(site,
        () => view != null ? view.World : null,
        view != null ? new PerchLookup(view.PlantPerches) : (_, _, _) => (0, 0),
        ecology, camera, orbitTarget, criteria,
        catalog ?? new SpeciesCatalog(site));
    }

    /// <summary>Where the remembered arrivals are stored, so that clearing them
    /// here leaves another site's met creatures alone.</summary>
    public Func<string> WorldKey { get; set; }
    /// <summary>Terrain height under a site-frame point in Unity units (y up),
    /// used for the bottom and top of a mapped canopy's column. Unset, the
    /// ground is taken as zero.</summary>
    public Func<float, float, float> GroundY { get; set; }
    /// <summary>The hour this session is looking in, read fresh each check.
    /// Only the calling phase reads it; staging never does. Unset, it is
    /// taken as <see cref="LingerSeconds"/>.
    /// </summary>
    public Func<float> Hour { get; set; }

    /// <summary>
    /// Supplies cells, neighbours, region and mapped canopies for areas and occlusion.
    /// </summary>
    readonly SiteData site;
    /// <summary>
    /// Returns the current world object, or null. Check does nothing on null.
    /// </summary>
    readonly Func<JObject> worldOf;
    /// <summary>
    /// Perch and bloom points for a plant id, written into the shared scratch arrays.
    /// </summary>
    readonly PerchLookup perchesOf;
    /// <summary>
    /// Builds the PlantIndex each check needs for evaluation and perch search.
    /// </summary>
    readonly PlantEcology ecology;
    /// <summary>
    /// Provides the eye, the gaze and viewport tests. TryStart never stages anything without it.
    /// </summary>
    readonly Camera camera;
    /// <summary>
    /// Gives the point areas and spots are measured from.
    /// </summary>
    readonly Func<Vector3> orbitTarget;
    /// <summary>
    /// Passed to criteria evaluation, and supplies a mature height when a mapped canopy lacks one.
    /// </summary>
    readonly SpeciesCatalog catalog;
    /// <summary>
    /// The parsed criteria. Its plantGroups resolve named groups, both when homes are built and
    /// during evaluation.
    /// </summary>
    readonly JObject criteria;
    /// <summary>
    /// Only creatures that passed the constructor's filters, in criteria order. Index i here
    /// matches Levels[i] and bit i of the mask.
    /// </summary>
    readonly List<Creature> creatures = new List<Creature>();
    // A species lives in its own resolution's grid, so one pass sees every
    // hex exactly once per resolution rather than once per species.
    readonly Dictionary<int, Dictionary<string, Area>> areas =
      new Dictionary<int, Dictionary<string, Area>>();
    /// <summary>
    /// Maps each hex to its area per resolution, so a changed hex dirties exactly its areas.
    /// </summary>
    readonly Dictionary<int, Dictionary<string, Area>> areaOfHex =
      new Dictionary<int, Dictionary<string, Area>>();

    // Scratch list for one pass, sorted by distance and then by area id.
    readonly List<(float d, Area a)> near = new List<(float, Area)>();

    // The ticks at which some area's condition changes, in order, so an area
    // is evaluated again once such a boundary has passed.
    readonly SortedSet<(long, string)> schedule = new SortedSet<(long, string)>();
    /// <summary>
    /// Reused by Evaluate so each evaluation builds its hex list without allocating a new one.
    /// </summary>
    readonly List<WildlifeCriteria.AreaHex> scratchHexes = new List<WildlifeCriteria.AreaHex>();
    (long six, long seq) lastStamp = WorldStamp.None;
    /// <summary>
    /// Negative infinity lets the first check pass the GapSeconds test.
    /// </summary>
    float lastMoment = float.NegativeInfinity;

    /// <summary>
    /// Mapped canopies bucketed by hex id, built on first use by MappedCrown.
    /// </summary>
    Dictionary<string, List<SiteData.MappedCanopy>> canopiesByHex;

    // The last world tracked, and the set of creature ids already met.
    Newtonsoft.Json.Linq.JObject lastWorld;
    /// <summary>
    /// Cached remembered ids for metKey. Null forces Met to reload from prefs.
    /// </summary>
    HashSet<string> met;
    /// <summary>
    /// The prefs key met was loaded from.
    /// </summary>
    string metKey;
    /// <summary>
    /// Earliest time of the next check. Zero makes the first Update check at once.
    /// </summary>
    float nextCheck;
    /// <summary>
    /// The active moment. Non-null suppresses all checking.
    /// </summary>
    Moment? playing;
    /// <summary>
    /// The previous frame's pose, passed as the earlier pose to SetArrival. Its zero position means
    /// no previous frame.
    /// </summary>
    WildlifeFlight.Pose lastPose;

    // The eye, the view axis, the evaluation count and the unmet mask of the
    // last check that started nothing.
    (Vector3 eye, Vector3 axis, int evaluations, long sightings) missedView =
      (Vector3.positiveInfinity, Vector3.zero, -1, 0);

    /// <summary>
    /// Keeps only payoff entries whose model is in-game, a songbird or butterfly, and carries an
    /// integer wildlifeIndex. It then builds one area layer per distinct resolution.
    /// </summary>
    public FirstArrivals(
      SiteData site,
      Func<JObject> world,
      PerchLookup perches,
      PlantEcology ecology,
      Camera camera,
      Func<Vector3> orbitTarget,
      JObject criteria,
      SpeciesCatalog catalog)
    {
      this.site = site;
      worldOf = world;
      perchesOf = perches;
      this.ecology = ecology;
      this.camera = camera;
      this.orbitTarget = orbitTarget;
      this.criteria = criteria;
      this.catalog = catalog;
      foreach(JObject item in (JArray)criteria["creatures"])
      {
        if((bool?)item["payoff"] != true || (string)item["model"]?["status"] != "in-game")
        {
          continue;
        }
        // Only songbirds and butterflies can arrive.
        var bodyPlan = (string)item["model"]?["bodyPlan"];
        if(bodyPlan != "songbird" && bodyPlan != "butterfly")
        {
          continue;
        }
        if(!(item["model"]?["wildlifeIndex"] is JValue index
             && index.Type == JTokenType.Integer))
        {
          continue;
        }
        // A missing area.resolution falls back to DefaultResolution.
        var creature = new Creature { Id = (string)item["id"], Species = (uint)(long)index,
          Entry = item, Resolution = (int?)item["area"]?["resolution"] ?? DefaultResolution };
        // Needs from both arrive and stay count. Non-object items are skipped, and a missing list
        // acts as empty.
        foreach(JObject need in (item["arrive"] as JArray ?? new JArray())
                  .OfType<JObject>().Concat(
                  (item["stay"] as JArray ?? new JArray()).OfType<JObject>()))
        {
          if((string)need["type"] != "plants")
          {
            continue;
          }
          var group = (string)need["group"];
          // A named group takes its species from criteria plantGroups. Otherwise the need's own
          // species list is used, and a need with neither adds no homes.
          var species = group != null
            ? criteria["plantGroups"]?[group]?["species"] as JArray
            : need["species"] as JArray;
          if(species == null)
          {
            continue;
          }
          // Every plant species a need names is a home the creature may
          // perch on.
          foreach(JToken name in species)
          {
            creature.Homes.Add((string)name);
          }
          // The strictest minStage wins. For example, needs with minStage 2 and 3 give HomeStage
          // 3.
          creature.HomeStage = Math.Max(creature.HomeStage,
            (int?)need["minStage"] ?? 1);
        }
        creatures.Add(creature);
      }
      // One shared area layer per resolution, over the site's cells inside
      // the field.
      foreach(Creature creature in creatures)
      {
        // Creatures sharing a resolution share one layer, built once.
        if(areas.ContainsKey(creature.Resolution))
        {
          continue;
        }
        var byId = new Dictionary<string, Area>();
        var withHex = new Dictionary<string, Area>();
        // Only cells inside the field feed the grouping, so areas never include outside cells.
        foreach((var id, var hexes) in WildlifeCriteria.SiteAreas(site.cells
          .Where(c => !site.OutsideField(c)).Select(c => c.index),
          creature.Resolution))
        {
          var area = new Area { Id = id, Resolution = creature.Resolution,
            Hexes = hexes,
            Levels = Enumerable.Repeat(-1, creatures.Count).ToArray() };
          float cx = 0f, cz = 0f;
          foreach(var hex in hexes)
          {
            // Hexes come from the site's own cells, so the lookup is expected to find each.
            var c = site.CellsByIndex[hex];
            cx += c.x;
            cz += c.z;
          }
          // Mean of the cell positions. For example, cells at (0, 0) and (4, 0) give a centre of
          // (2, 0).
          cx /= hexes.Count;
          cz /= hexes.Count;
          var radius = 0f;
          foreach(var hex in hexes)
          {
            var c = site.CellsByIndex[hex];
            radius = Mathf.Max(radius, Mathf.Sqrt(
              (c.x - cx) * (c.x - cx) + (c.z - cz) * (c.z - cz)));
          }
          area.Centre = SiteFrame.ToUnity(cx, 0f, cz);
          // Continuing the example, the farthest cell is 2 away, so the radius is 4 after the
          // 2-unit margin.
          area.Radius = radius + 2f;
          byId[id] = area;
          foreach(var hex in hexes)
          {
            withHex[hex] = area;
          }
        }
        areas[creature.Resolution] = byId;
        areaOfHex[creature.Resolution] = withHex;
      }
    }

    /// <summary>The moment now playing, if any.</summary>
    public Moment? Playing => playing;

    /// <summary>The payoff creatures this site can receive.</summary>
    public IReadOnlyList<Creature> Creatures => creatures;

    /// <summary>Area evaluations since the first. A profiler count.</summary>
    public int Evaluations { get; private set; }

    /// <summary>Per-hex runs reported by change keys since the first.</summary>
    public int ChangedRuns { get; private set; }

    /// <summary>Schedule crossings since the first.</summary>
    public int StageRuns { get; private set; }

    /// <summary>World changes that could not name their hexes and so dirtied
    /// every area.</summary>
    public int WholeWorldChanges { get; private set; }

    /// <summary>Why the most recent try did not begin, or null when it did,
    /// so a creature that never arrives says which gate held it.</summary>
    public string LastMiss { get; private set; }
    /// <summary>Moments started this session.</summary>
    public int Moments { get; private set; }
    /// <summary>Plays an arriving bird's call at its perch. When unset, the
    /// call goes to Ambience.Current.CallFrom instead; either way it is
    /// recorded in LastCall.</summary>
    public Action<uint, Vector3> Call { get; set; }
    public (uint species, Vector3 at, bool sang)? LastCall { get; private set; }
    /// <summary>How long the last check took, in milliseconds: watching,
    /// evaluating, and scoring. Flying is never counted here.</summary>
    public double CheckMs { get; private set; }

    /// <summary>The ambience's dip (gain, seconds) as a creature lands. When
    /// unset, Ambience.Current.Dip is used.</summary>
    public Action<float, float> Dip { get; set; }

    /// <summary>
    /// The world key, when set, separates remembered arrivals per world; otherwise the site id
    /// does.
    /// </summary>
    string Key() => PrefsPrefix + (WorldKey?.Invoke() ?? site.siteId);

    /// <summary>
    /// Returns the remembered-id set for the current key, loading it from prefs only when the key
    /// changed or the cache was cleared.
    /// </summary>
    HashSet<string> Met()
    {
      var key = Key();
      if(met != null && metKey == key)
      {
        return met;
      }
      // Any other world's list cannot be right for this one, so a key that
      // differs is the whole staleness check.
      metKey = key;
      // Prefs hold ids joined by commas. Empty entries are dropped, so an empty or missing value
      // gives an empty set.
      met = new HashSet<string>(
        (DevicePrefs.GetString(key, "") ?? "").Split(
          new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
        StringComparer.Ordinal);
      return met;
    }

    /// <summary>
    /// Reads through Met, so a change of world key is seen on the next call.
    /// </summary>
    public bool HasMet(string id) => Met().Contains(id);

    /// <summary>
    /// Adds an id and persists the whole set sorted ordinally. A duplicate writes nothing.
    /// </summary>
    void Remember(string id)
    {
      if(!Met().Add(id))
      {
        return;
      }
      // Met() above set metKey, so the write goes to the current key.
      DevicePrefs.SetString(metKey, string.Join(",",
        met.OrderBy(s => s, StringComparer.Ordinal)));
      DevicePrefs.Save();
    }

    /// <summary>
    /// Forget the remembered arrivals and allow them again, without
    /// touching the world.
    /// </summary>
    public string Rearm()
    {
      // The count is taken before deletion for the returned message.
      var key = Key();
      var before = Met().Count;
      DevicePrefs.DeleteKey(key);
      DevicePrefs.Save();
      // Clearing the cache makes the next Met reload from the now-empty key.
      met = null;
      // Reset so the next moment need not wait out GapSeconds.
      lastMoment = float.NegativeInfinity;
      // The next Update checks at once.
      nextCheck = 0f;
      foreach(var perResolution in areas.Values)
      {
        foreach(var area in perResolution.Values)
        {
          // Levels stay as they were, but every area is re-evaluated before it is trusted again.
          area.Dirty = true;
        }
      }
      // For example, before = 1 gives "1 creature" and before = 3 gives "3 creatures".
      return before == 0
        ? "No first arrival had played on this site yet."
        : $"First arrivals armed again for {before} creature{(before == 1 ? "" : "s")} on this site.";
    }

    /// <summary>
    /// Called once per frame while looking, with the time and the light's
    /// strength. Plays the current moment, or checks for a new one at most
    /// once every <see cref="CheckSeconds"/>.
    /// </summary>
    public void Update(float time, float light, Wildlife wildlife)
    {
      // While a moment plays, only its frames run and no check happens.
      if(playing is { } current)
      {
        PlayFrame(current, time, wildlife);
        return;
      }
      if(time < nextCheck)
      {
        return;
      }
      // The next check time is set before the early exits, so an all-met site is re-tested once
      // per CheckSeconds, not every frame.
      nextCheck = time + CheckSeconds;
      // Nothing to watch once every payoff has been met.
      if(creatures.Count == 0 || creatures.All(c => HasMet(c.Id)))
      {
        return;
      }
      // CheckMs covers only Check, not the early exits or PlayFrame.
      var started = Stopwatch.GetTimestamp();
      Check(time, light, wildlife);
      CheckMs = (Stopwatch.GetTimestamp() - started) * 1000.0
        / Stopwatch.Frequency;
    }

    void Check(float time, float light, Wildlife wildlife)
    {
      // Check runs in order: note world changes, dirty areas whose scheduled tick passed, honour
      // the gap, then try areas nearest first.
      var world = worldOf();
      if(world == null)
      {
        return;
      }
      TrackChanges(world);
      // The world's step time is the tick the schedule and the criteria use.
      var step = WorldAnchors.StepTime(world);
      // Every scheduled change that has come due dirties its area.
      while(schedule.Count > 0 && schedule.Min.Item1 <= step)
      {
        // Entries sort by tick, so Min is the earliest due change.
        var (_, id) = schedule.Min;
        schedule.Remove(schedule.Min);
        foreach(var perResolution in areas.Values)
        {
          if(perResolution.TryGetValue(id, out var area))
          {
            area.Dirty = true;
            // StageRuns counts one for each area dirtied this way.
            StageRuns++;
          }
        }
      }
      // Moments are spaced so the picture does not change too quickly.
      if(time - lastMoment < GapSeconds)
      {
        // Dirtying above still happens during the gap, so areas are already marked when the gap
        // ends.
        return;
      }
      // The calling phase reads the hour this session asked for.
      var phase = Phase(light, Hour?.Invoke() ?? LingerSeconds);
      // The orbit target rather than the camera's position, so creatures are
      // staged around where the eye is heading.
      var target = orbitTarget();
      // A failed index build returns from Check without recording missedView.
      PlantIndex index = null;
      // The plant index is built once, only when some area needs it.
      bool Index()
      {
        if(index != null)
        {
          return true;
        }
        var view = Net.WorldCells.Of(world);
        return view != null && ecology.TryIndex(view, out index);
      }
      var evaluated = 0;
      var eye = (camera != null ? camera.transform.position : Vector3.zero,
                  camera != null ? camera.transform.forward : Vector3.zero);
      // The unmet creatures that may show now, as one 64-bit mask.
      var unmet = 0L;
      // The mask has 64 bits, so only the first 64 creatures are ever considered.
      for(var k = 0; k < creatures.Count && k < 64; k++)
      {
        if(!HasMet(creatures[k].Id) && Shown(creatures[k].Entry["show"], phase))
        {
          unmet |= 1L << k;
        }
      }
      // When the eye, the view axis, the evaluations and the unmet set are
      // the same as at the last miss, an area that was not evaluated again
      // cannot start anything new.
      var provablySame =
        (eye.Item1 - missedView.eye).sqrMagnitude < BoxBottom
        && Vector3.Dot(eye.Item2, missedView.axis) > 0.9995f
        && Evaluations == missedView.evaluations
        && unmet == missedView.sightings;
      var firstEvaluation = Evaluations;
      for(var i = 0; i < creatures.Count && i < 64; i++)
      {
        var creature = creatures[i];
        if((unmet & (1L << i)) == 0)
        {
          continue;
        }
        near.Clear();
        foreach(var area in areas[creature.Resolution].Values)
        {
          var d = area.Centre - target;
          // Distance is measured in plan, ignoring height.
          d.y = 0f;
          var distance = d.magnitude;
          // Only areas whose circles reach the view are opened.
          if(distance > ViewRadius + area.Radius)
          {
            continue;
          }
          near.Add((distance, area));
        }
        // Ties in distance fall back to area id, so the order is the same every run.
        near.Sort(Nearest);
        foreach(var candidate in near)
        {
          var area = candidate.a;
          // Stale means dirty, or never evaluated for this creature.
          var stale = area.Dirty || area.Levels[i] < 0;
          // Once RunsPerCheck evaluations are spent, a stale area ends this creature's scan. Later
          // creatures still try areas that are already current.
          if(stale && evaluated >= RunsPerCheck)
          {
            break;
          }
          // The index is needed both to evaluate and to look for perches.
          if(area.Levels[i] == 2 || stale)
          {
            if(!Index())
            {
              return;
            }
          }
          if(stale)
          {
            // One evaluation fills the levels of every creature of this resolution, so later
            // creatures may find this area current.
            Evaluate(area, world, index, step);
            evaluated++;
          }
          // Level 2 is the level that stages. When the view is provably the same, only areas this
          // check evaluated, for any creature, are tried again.
          if(area.Levels[i] == 2
             && (!provablySame || area.EvaluatedAt >= firstEvaluation)
             && TryStart(creature, area, index, target, time, step, wildlife))
          {
            // A started moment ends the check, leaving missedView unchanged.
            return;
          }
        }
      }
      // Reached only when nothing started, recording the state of this miss.
      missedView = (eye.Item1, eye.Item2, Evaluations, unmet);
    }

    /// <summary>
    /// Marks the areas the world has changed since the last check as dirty.
    /// The world stamp answers first; when the change can name its hexes,
    /// only their areas are dirtied, otherwise every area is.
    /// </summary>
    void TrackChanges(JObject world)
    {
      var stamp = WorldStamp.Of(world);
      // Both the same stamp and the same object are required to skip. A new object with an equal
      // stamp is still compared.
      if(stamp == lastStamp && ReferenceEquals(world, lastWorld))
      {
        return;
      }
      // The first world has nothing to compare against and falls to the branch that dirties
      // everything.
      if(lastWorld != null
         && WorldChange.TryGetSince(lastWorld, world, out var changedHost,
              out var wholeWorld, false))
      {
        foreach(var hex in changedHost)
        {
          foreach(var perResolution in areaOfHex.Values)
          {
            if(perResolution.TryGetValue(hex, out var area))
            {
              area.Dirty = true;
              // ChangedRuns counts one for each area dirtied by a hex, so a hex shared by two
              // resolutions counts twice.
              ChangedRuns++;
            }
          }
        }
      }
      else
      {
        if(lastWorld != null)
        {
          // Only comparisons that failed after the first world count.
          WholeWorldChanges++;
        }
        foreach(var perResolution in areas.Values)
        {
          foreach(var area in perResolution.Values)
          {
            area.Dirty = true;
          }
        }
      }
      lastWorld = world;
      lastStamp = stamp;
    }

    void Evaluate(Area area, JObject world, PlantIndex index, long step)
    {
      scratchHexes.Clear();
      foreach(var hex in area.Hexes)
      {
        // Each hex is paired with its current world state for the criteria.
        scratchHexes.Add(new WildlifeCriteria.AreaHex(hex, WorldCells.Hex(world, hex)));
      }
      // One context for this pass, shared by every creature of the area.
      var enhanced = index.EnhancedById;
      var context = new WildlifeCriteria.Context {
        Catalog = catalog,
        Region = site.Region ?? "hawaii",
        Time = step,
        Groups = criteria["plantGroups"] as JObject,
        Enhanced = id => id != null && enhanced.TryGetValue(id, out var e) && e,
        Enclosed = _ => false
      };
      // Only creatures on this area's resolution get a level. Other slots are left untouched.
      foreach((var creature, var i) in creatures.Select((c, k) => (c, k)))
      {
        if(creature.Resolution != area.Resolution)
        {
          continue;
        }
        area.Levels[i] = WildlifeCriteria.Level(creature.Entry, scratchHexes, context,
          new WildlifeCriteria.Site { RegionId = site.Region });
      }
      if(area.Next is { } old)
      {
        // Any earlier schedule entry is removed first, so an area has at most one pending entry.
        schedule.Remove((old, area.Id));
      }
      // Null means nothing in the area changes with time, and then no entry is scheduled.
      area.Next = WildlifeCriteria.NextChangeAt(scratchHexes, step);
      if(area.Next is { } next)
      {
        schedule.Add((next, area.Id));
      }
      area.Dirty = false;
      area.EvaluatedAt = Evaluations++;
    }

    /// <summary>The calling phase at this light level: "night" when the day
    /// curve is below <see cref="BoxX"/>, "dawn" or "dusk" inside the
    /// twilight band (before or after <see cref="LingerSeconds"/> o'clock),
    /// and "day" otherwise.
    /// </summary>
    public static string Phase(float light, float hour)
    {
      // Day rises smoothly from light 0.15 to 0.6; below 0.15 it is 0, which is night.
      var day = Mathf.SmoothStep(0f, 1f,
        Mathf.InverseLerp(BoxX, 0.6f, light));
      // Twilight rises from light 0.02 to 0.2 and fades from 0.55 to 0.85. At light 0.3, twilight
      // is 1 and day is about 0.26, giving dawn or dusk. At light 0.8, twilight is about 0.07 and
      // the phase is day.
      var twilight = Mathf.SmoothStep(0f, 1f,
        Mathf.InverseLerp(0.02f, 0.2f, light))
        * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, BoxTop, light)));
      if(day < BoxX)
      {
        return "night";
      }
      // Inside the twilight band, the hour decides which of the two it is.
      if(twilight > 0.35f)
      {
        // An hour below LingerSeconds (12) gives dawn, otherwise dusk.
        return hour < LingerSeconds ? "dawn" : "dusk";
      }
      return "day";
    }

    /// <summary>
    /// Any name other than calm or breeze ranks 2, and WindNow never exceeds 2, so such a setting
    /// never hides a creature.
    /// </summary>
    static int WindRank(string name) => name switch
    {
      "calm" => 0,
      "breeze" => 1,
      _ => 2
    };

    /// <summary>How much wind there is right now, 0 "calm" through 2
    /// "windy". A pinned value stands in for the current spell.
    /// </summary>
    static int WindNow()
    {
      if(SiteWind.Pinned is { } pinned)
      {
        // A pinned value of 0.5 gives calm (0), 1.0 gives breeze (1), and 1.4 gives windy (2).
        return pinned < 0.65f ? 0 : pinned < 1.35f ? 1 : 2;
      }
      return SiteWind.Current switch
      {
        SiteWind.Spell.Calm => 0,
        SiteWind.Spell.Windy => 1,
        _ => 2
      };
    }

    /// <summary>Whether a show specification lets the creature be seen in
    /// this phase under the current wind. An absent "show" allows it.
    /// </summary>
    public static bool Shown(JToken show, string phase)
    {
      // A phases list that does not name the current phase hides the creature. An absent list
      // allows every phase.
      if(show?["phases"] is JArray phases
         && !phases.Any(p => (string)p == phase))
      {
        return false;
      }
      // A wind setting hides the creature only when the current wind ranks above it. For example,
      // "breeze" hides it only when windy.
      if(show?["weather"]?["wind"] is JToken wind
         && wind.Type == JTokenType.String
         && (string)wind != "any"
         && WindNow() > WindRank((string)wind))
      {
        return false;
      }
      // A non-empty "quiet" object always hides the creature. A missing, empty or non-object quiet
      // allows it.
      return !(show?["quiet"] is JObject quiet) || quiet.Count == 0;
    }

    /// <summary>
    /// Orders by plan distance, then by ordinal area id, so sorting is deterministic.
    /// </summary>
    static readonly Comparison<(float d, Area a)> Nearest = (x, y) =>
      x.d != y.d ? x.d.CompareTo(y.d)
        : string.CompareOrdinal(x.a.Id, y.a.Id);

    // Scratch for TryStart, reused every call.
    readonly List<(string id, Vector3 at, float r)> crowns =
      new List<(string, Vector3, float)>();
    /// <summary>
    /// Candidate landing points, each with its plant.
    /// </summary>
    readonly List<(PlantIndex.Plant, Vector3)> spots =
      new List<(PlantIndex.Plant, Vector3)>();
    /// <summary>
    /// Mapped-tree columns as x, z, radius, bottom and top, used for occlusion.
    /// </summary>
    readonly List<(float, float, float, float, float)> columns =
      new List<(float, float, float, float, float)>();
    /// <summary>
    /// Hexes of the area and its two neighbour rings.
    /// </summary>
    readonly HashSet<string> ring = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Neighbours gathered before being added, so the ring set is not changed while it is
    /// enumerated.
    /// </summary>
    readonly List<string> ringNext = new List<string>();
    /// <summary>
    /// Receives perch points from perchesOf. Only the returned count is read.
    /// </summary>
    readonly Vector3[] perchPoints = new Vector3[4];
    /// <summary>
    /// Receives bloom points from perchesOf. Only the returned count is read.
    /// </summary>
    readonly Vector3[] bloomPoints = new Vector3[2];

    /// <summary>
    /// Tries to start this creature's arrival in this area. Every spot on a
    /// home plant old enough is a candidate; the nearest one inside the
    /// screen box and not hidden behind another crown or a mapped canopy's
    /// column is chosen, and a start point outside the view is planned for
    /// it.
    /// </summary>
    bool TryStart(Creature creature, Area area, PlantIndex index,
      Vector3 target, float time, long step, Wildlife wildlife)
    {
      if(camera == null)
      {
        return false;
      }
      // Birds take perches, while butterflies prefer blooms.
      var bird = WildlifeFlight.IsBird(creature.Species);

      var best = (d: float.MaxValue, plant: (PlantIndex.Plant)null,
        at: Vector3.zero);
      var candidates = 0;
      var drawn = 0;
      var inside = 0;

      // Every drawn crown in the area, and every spot on a home plant.
      crowns.Clear();
      spots.Clear();
      columns.Clear();
      foreach(var hex in area.Hexes)
      {
        foreach(var plant in index.InHex(hex))
        {
          if(plant.Id == null)
          {
            continue;
          }
          var (p, b) = perchesOf(plant.Id, perchPoints, bloomPoints);
          // A plant with no points is neither an occluder nor a home.
          if(p + b == 0)
          {
            continue;
          }
          // Every drawn plant's crown, home or not, can hide spots on other plants.
          crowns.Add(Crown(plant.Id, perchPoints, p, bloomPoints, b));
          if(!creature.Homes.Contains(plant.Species))
          {
            continue;
          }
          // A plant younger than the creature's home stage is not a home yet.
          if(1 + Mathf.FloorToInt(plant.GrowthAgeAt(step) / 65f)
             < creature.HomeStage)
          {
            continue;
          }
          candidates++;
          // A butterfly settles on a bloom when the plant has any; a bird
          // takes a perch.
          var useBlooms = !bird && b > 0;
          var count = useBlooms ? b : p;
          // A bird on a plant with blooms but no perches has nowhere to land.
          if(count == 0)
          {
            continue;
          }
          drawn++;
          // A per-plant hash picks which point is listed first. Since ties keep the earlier spot,
          // it decides between equally near points.
          var first = (int)(GoatLook.Hash(plant.Id) % (uint)count);
          for(var s = 0; s < count; s++)
          {
            spots.Add((plant, useBlooms
              ? bloomPoints[(first + s) % count] + Vector3.up * 0.03f
              : perchPoints[(first + s) % count]));
          }
        }
      }
      // Pre-existing mapped trees in the area and two rings around it: their
      // columns may stand between the eye and a spot.
      ring.Clear();
      foreach(var hex in area.Hexes)
      {
        ring.Add(hex);
      }
      // Two rounds add two rings of neighbours around the area.
      for(var r = 0; r < 2; r++)
      {
        ringNext.Clear();
        foreach(var hex in ring)
        {
          if(site.CellsByIndex.TryGetValue(hex, out var cell) && cell.neighbors != null)
          {
            ringNext.AddRange(cell.neighbors);
          }
        }
        foreach(var hex in ringNext)
        {
          ring.Add(hex);
        }
      }
      foreach(var hex in ring)
      {
        foreach(var plant in index.InHex(hex))
        {
          // Only pre-existing trees may have mapped canopies to block the view.
          if(!plant.PreExisting || !plant.Tree)
          {
            continue;
          }
          if(MappedCrown(plant) is { } column)
          {
            columns.Add(column);
          }
        }
      }
      var eye = camera.transform.position;
      foreach(var (plant, at) in spots)
      {
        var d = at - target;
        d.y = 0f;
        var distance = d.magnitude;
        // Each spot must be within ViewRadius of the target in plan, nearer than the best so far,
        // and inside the screen box.
        if(distance > ViewRadius || distance >= best.d || !InBox(camera, at))
        {
          continue;
        }
        // Spots that pass every test but are hidden are counted for the miss report.
        if(Hidden(eye, at, plant.Id))
        {
          inside++;
          continue;
        }
        best = (distance, plant, at);
      }
      if(best.plant == null)
      {
        LastMiss = $"{creature.Id} in {area.Id}: {candidates} home plants at stage {creature.HomeStage}+, {drawn} with a spot drawn, {inside} spots in the middle of the view behind other crowns, none open there";
        return false;
      }
      // The seed depends on both plant and creature, so the same pair always plans the same way.
      var seed = GoatLook.Hash(best.plant.Id + creature.Id);
      if(Plan(creature.Species, seed, best.at, camera) is not { } plan)
      {
        LastMiss = $"{creature.Id} in {area.Id}: no start point outside the view";
        return false;
      }
      LastMiss = null;
      playing = new Moment { Creature = creature, Plan = plan, Start = time,
        Area = area.Id, Plant = best.plant.Id };
      // Sets the GapSeconds spacing from this start.
      lastMoment = time;
      // Clears the previous pose so the first frame uses its own pose as the earlier one.
      lastPose = default;
      Moments++;
      // The first frame plays at once, so the creature appears in the same update that staged it.
      PlayFrame(playing.Value, time, wildlife);
      return true;
    }

    /// <summary>
    /// The flight for one arrival, or none. The start lies to one side of
    /// the gaze and a little behind, birds farther out and higher than
    /// butterflies; each distance is tried on one side, then the other,
    /// until a start lies outside the view. The way out leaves on the
    /// opposite side.
    /// </summary>
    public static WildlifeFlight.ArrivalPlan? Plan(uint species, uint seed, Vector3 perch, Camera camera)
    {
      var bird = WildlifeFlight.IsBird(species);
      // Flight times scale with distance. A bird takes 3 to 5 seconds, so 30 units takes 3.75 s. A
      // butterfly takes 4 to 14 seconds, so 12 units takes 5 s.
      float Seconds(float metres) => bird
        ? Mathf.Clamp(metres / 8f, 3f, 5f)
        : Mathf.Clamp(metres / 2.4f, 4f, 14f);
      var right = camera.transform.right;
      right.y = 0f;
      // With the gaze near vertical the horizontal right vanishes, so world right is used instead.
      right = right.sqrMagnitude > 1e-6f ? right.normalized : Vector3.right;
      var back = camera.transform.forward;
      back.y = 0f;
      back = back.sqrMagnitude > 1e-6f ? -back.normalized : Vector3.back;
      // The seed's lowest bit chooses the first side tried.
      var side = (seed & 1) == 0 ? 1f : -1f;
      Vector3? from = null;
      for(var attempt = 0; attempt < 2 && from == null; attempt++)
      {
        // Birds try 25 to 35 units in steps of 2.5 (five distances); butterflies try 8 to 35 in
        // steps of 1.5.
        for(float distance = bird ? 25f : 8f; distance <= 35f && from == null;
            distance += bird ? 2.5f : 1.5f)
        {
          var d = right * side + back * 0.35f;
          // Height above the perch is 5 plus a tenth of the distance for birds (7.5 at 25 units)
          // and 1.5 for butterflies.
          var v = perch + d.normalized * distance
                             + Vector3.up * (bird ? 5f + distance * 0.1f : 1.5f);
          // A margin of -0.05 widens the screen by 5% on each edge, so a start just past the edge
          // still counts as in view.
          if(!InView(camera, v, -0.05f))
          {
            from = v;
          }
        }
        if(from == null)
        {
          side = -side;
        }
      }
      if(from == null)
      {
        // When neither side at any distance is out of view, there is no flight.
        return null;
      }
      var d2 = -right * side + back * 0.2f;
      // The exit point lies 32 units out and 6 up for birds, and 20 out and 2 up for butterflies.
      var away = perch + d2.normalized * (bird ? 32f : 20f)
                       + Vector3.up * (bird ? 6f : 2f);
      var direction = perch - from.Value;
      direction.y = 0f;
      return new WildlifeFlight.ArrivalPlan
      {
        species = species,
        seed = seed,
        from = from.Value,
        perch = perch,
        away = away,
        crownRadius = 1.5f,
        flightIn = Seconds(Vector3.Distance(from.Value, perch)),
        linger = LingerSeconds,
        flightOut = Seconds(Vector3.Distance(perch, away)),
        yaw = Mathf.Atan2(direction.x, direction.z)
      };
    }

    /// <summary>
    /// A plant's crown as the centre of its perches and blooms and a radius
    /// reaching the farthest of them, plus a small margin.
    /// </summary>
    static (string id, Vector3 at, float r) Crown(string id, Vector3[] perches,
      int perchCount, Vector3[] blooms, int bloomCount)
    {
      // Callers pass a positive total count, so the division is defined.
      var centre = Vector3.zero;
      for(var k = 0; k < perchCount; k++)
      {
        centre += perches[k];
      }
      for(var k = 0; k < bloomCount; k++)
      {
        centre += blooms[k];
      }
      centre /= perchCount + bloomCount;
      var farthest = 0f;
      for(var k = 0; k < perchCount; k++)
      {
        farthest = Mathf.Max(farthest, (perches[k] - centre).sqrMagnitude);
      }
      for(var k = 0; k < bloomCount; k++)
      {
        farthest = Mathf.Max(farthest, (blooms[k] - centre).sqrMagnitude);
      }
      // For example, points 1 unit from the centre give a radius of 1.2.
      return (id, centre, Mathf.Sqrt(farthest) + 0.2f);
    }

    /// <summary>
    /// One pre-existing tree's column of air, in Unity units (x, z, crown
    /// radius, base height, top height), from the nearest mapped canopy in
    /// its hex: its height, else the species' mature height. Null when none
    /// belongs to it or its size is unknown.
    /// </summary>
    (float x, float z, float radius, float bottom, float top)? MappedCrown(
      PlantIndex.Plant plant)
    {
      if(canopiesByHex == null)
      {
        // Built once on first use, since the site's canopies do not change here.
        canopiesByHex = new Dictionary<string,
          List<SiteData.MappedCanopy>>(StringComparer.Ordinal);
        foreach(var tree in site.mappedCanopies ?? new List<SiteData.MappedCanopy>())
        {
          if(tree == null || tree.h3Index == null)
          {
            continue;
          }
          if(!canopiesByHex.TryGetValue(tree.h3Index, out var bucket))
          {
            canopiesByHex[tree.h3Index] = bucket
              = new List<SiteData.MappedCanopy>();
          }
          bucket.Add(tree);
        }
      }
      // Only canopies mapped in the tree's own hex are considered.
      if(plant.Hex == null || !canopiesByHex.TryGetValue(plant.Hex,
           out var here))
      {
        return null;
      }
      SiteData.MappedCanopy nearest = null;
      var nearestSq = float.MaxValue;
      foreach(var tree in here)
      {
        var dSq = (tree.x - plant.X) * (tree.x - plant.X)
                    + (tree.z - plant.Z) * (tree.z - plant.Z);
        if(dSq < nearestSq)
        {
          nearestSq = dSq;
          nearest = tree;
        }
      }
      if(nearest == null)
      {
        return null;
      }
      // A mapped height wins; otherwise the catalog's mature height is used. If neither is
      // positive, the tree has no column.
      var height = nearest.heightMeters > 0f
        ? nearest.heightMeters
        : (float)(catalog?.Get(plant.Species)?.matureHeightMeters ?? 0);
      if(height <= 0f)
      {
        return null;
      }
      var ground = GroundY?.Invoke(nearest.x, nearest.z) ?? 0f;
      // Without a mapped diameter the radius is 0.4 of the height. For a height of 10 on ground 2,
      // that gives radius 4 and a column from 5.5 to 12.
      var radius = nearest.crownDiameterMeters > 0f
        ? nearest.crownDiameterMeters / 2f
        : height * 0.4f;
      var at = SiteFrame.ToUnity(nearest.x, 0f, nearest.z);
      return (at.x, at.z, radius, ground + height * 0.35f, ground + height);
    }

    /// <summary>
    /// Whether the line from the eye to a point passes through the crown of
    /// some OTHER plant, or through a mapped tree's column.
    /// </summary>
    bool Hidden(Vector3 eye, Vector3 point, string own)
    {
      foreach(var (id, at, r) in crowns)
      {
        // A plant's own crown is skipped, so its leaves never hide its own perch.
        if(id != own && Behind(eye, point, at, r))
        {
          return true;
        }
      }
      foreach(var (x, z, radius, bottom, top) in columns)
      {
        if(Under(eye, point, new Vector2(x, z), radius, bottom, top))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>Whether the segment from eye to point, within the band
    /// between <paramref name="bottom"/> and <paramref name="top"/>, passes
    /// within <paramref name="radius"/> of the column's axis in plan.
    /// </summary>
    public static bool Under(Vector3 eye, Vector3 point, Vector2 axis,
      float radius, float bottom, float top)
    {
      // The part of the segment between the two heights: (0, 1) for a level
      // segment inside the band.
      var aY = eye.y - point.y;
      // Positions are parameters along the segment, with 0 at the point and 1 at the eye.
      float from, to;
      if(Mathf.Abs(aY) < 1e-5f)
      {
        if(point.y < bottom || point.y > top)
        {
          return false;
        }
        from = 0f;
        to = 1f;
      }
      else
      {
        // For example, with the point at height 0, the eye at 10, and a band from 2 to 6, the part
        // inside the band runs from 0.2 to 0.6.
        from = (bottom - point.y) / aY;
        to = (top - point.y) / aY;
        if(from > to)
        {
          (from, to) = (to, from);
        }
        from = Mathf.Max(from, 0f);
        to = Mathf.Min(to, 1f);
        // The segment never enters the band, so the column cannot block it.
        if(from > to)
        {
          return false;
        }
      }
      var start = new Vector2(
        point.x + (eye.x - point.x) * from,
        point.z + (eye.z - point.z) * from);
      var end = new Vector2(
        point.x + (eye.x - point.x) * to,
        point.z + (eye.z - point.z) * to) - start;
      // The band part is projected to plan, and the point on it nearest the axis is found. A
      // segment with no length in plan uses its start.
      var t = end.sqrMagnitude > 1e-8f
        ? Mathf.Clamp01(Vector2.Dot(axis - start, end) / end.sqrMagnitude)
        : 0f;
      return (start + (end * t) - axis).sqrMagnitude < radius * radius;
    }

    /// <summary>True when the segment from eye to point passes within the
    /// radius of the crown centre.
    /// </summary>
    public static bool Behind(Vector3 eye, Vector3 point, Vector3 centre, float radius)
    {
      var d = point - eye;
      // The closest point to the centre is clamped onto the segment. The minimum on the length
      // avoids dividing by zero when the eye is at the point.
      var t = Mathf.Clamp01(Vector3.Dot(centre - eye, d)
        / Mathf.Max(d.sqrMagnitude, 1e-6f));
      return (eye + d * t - centre).sqrMagnitude < radius * radius;
    }

    /// <summary>Whether a point lies in the middle box of the screen, in
    /// front of the camera.</summary>
    public static bool InBox(Camera camera, Vector3 point)
    {
      var v = camera.WorldToViewportPoint(point);
      // Viewport x must lie in 0.15 to 0.85 and y in 0.25 to 0.85, at least 0.5 units in front of
      // the camera.
      return v.z > 0.5f && v.x > BoxX && v.x < BoxTop
             && v.y > BoxBottom && v.y < BoxTop;
    }

    /// <summary>
    /// Whether a point is on screen, in front of the camera, inside the
    /// given margin.
    /// </summary>
    public static bool InView(Camera camera, Vector3 point, float margin)
    {
      var v = camera.WorldToViewportPoint(point);
      // A negative margin extends the accepted area past the screen edges.
      return v.z > 0.5f && v.x > margin && v.x < 1f - margin
             && v.y > margin && v.y < 1f - margin;
    }

    /// <summary>Plays one frame of the moment: drives the flight, and on the
    /// frame it lands remembers the arrival, plays a bird's call from its
    /// perch, and dips the ambience. Clears once the flight is over.</summary>
    void PlayFrame(Moment moment, float time, Wildlife wildlife)
    {
      var age = time - moment.Start;
      var plan = moment.Plan;
      // At the end of the flight the moment clears and the rendered arrival is removed.
      if(age >= plan.Length)
      {
        playing = null;
        wildlife?.ClearArrival();
        return;
      }
      var pose = WildlifeFlight.Arrival(plan, age);
      wildlife?.SetArrival(pose,
        lastPose.position != Vector3.zero ? lastPose : pose, plan.species);
      lastPose = pose;
      if(!moment.Landed && age >= plan.flightIn)
      {
        // The moment arrived by value, so the landed copy must be stored back for later frames to
        // skip this block.
        moment.Landed = true;
        playing = moment;
        // The arrival is remembered on landing, so a moment stopped before landing leaves the
        // creature unmet.
        Remember(moment.Creature.Id);
        // A bird calls as it lands; an insect only settles.
        var at = plan.perch + Vector3.up * 0.08f;
        if(WildlifeFlight.IsBird(plan.species))
        {
          // Without a hook the call goes straight to the current ambience,
          // and the bool records whether it played.
          var sang = Call != null || (Ambience.Current != null
            && Ambience.Current.CallFrom(plan.species, at));
          if(Call != null)
          {
            Call(plan.species, at);
          }
          LastCall = (plan.species, at, sang);
        }
        // The ambience dips for a moment as the creature settles.
        (Dip
          ?? ((gain, seconds) => Ambience.Current?.Dip(gain, seconds)))(
          DipGain, DipSeconds);
      }
    }

    /// <summary>
    /// Ends any moment at once without remembering it. The gap set when it started still applies.
    /// </summary>
    public void Stop(Wildlife wildlife)
    {
      playing = null;
      wildlife?.ClearArrival();
    }

    /// <summary>The level the creature's area holding this hex was last
    /// evaluated at, or -1.</summary>
    public int LevelAt(string creature, string hex)
    {
      // An unknown creature id gives -1.
      var i = creatures.FindIndex(c => c.Id == creature);
      if(i < 0)
      {
        return -1;
      }
      // The hex is mapped to its area on the creature's grid. An area outside the field is not
      // watched and gives -1.
      var area = WildlifeCriteria.AreaOf(hex, creatures[i].Resolution);
      return areas[creatures[i].Resolution].TryGetValue(area, out var a)
        ? a.Levels[i] : -1;
    }
  }
}
