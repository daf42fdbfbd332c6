/*
 * Keeps one Tree entry per dead plant, built from server world records by Apply and advanced each
 * frame by Tick. Apply reads each hex's dead trees, creates or updates entries and their visuals,
 * and drops entries its pass did not see. Show works out each tree's phase from the record's times
 * and poses it as dying, snag, falling or lying log, or stump, then records in nextAt when it must
 * look again. Falls run either as a simulated rig motion or as a scripted hinge, both advanced
 * through the falling list. Player fells, razed cuts and dust clouds each live in their own capped
 * lists and are timed out by Tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.Vegetation.Fallen;
using Torlavex.World;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Live
{
public sealed partial class DeadTreeView
{
  /// <summary>
  /// A fall is animated only if the tree was seen standing and less than this many milliseconds
  /// have passed since its fall time (see FallPlays). Older falls rest or are laid straight down.
  /// </summary>
  public const double PlayWithinMs = 10000d;
  /// <summary>
  /// While a tree is a snag, Show starts computing its fall motion this long before the fall time,
  /// and NextChange wakes at that moment, so the motion has frames ready when the fall is due.
  /// </summary>
  public const double PrefetchMs = 20000d;

  /// <summary>
  /// A waiting fall begins to play once its motion is done or has at least this many seconds
  /// computed ahead.
  /// </summary>
  public const float PlayAhead = 2f;
  /// <summary>
  /// Over this many seconds the rig pose is eased out of upright with a smoothstep share. Felled
  /// trees with FeelOn skip this easing.
  /// </summary>
  public const float LeanSeconds = 0.5f;

  /// <summary>
  /// While a dying tree eases between poses, Show asks to be called again after this interval, but
  /// never later than BareAt.
  /// </summary>
  private const double EaseStepMs = 250d;

  /// <summary>
  /// Appended to an id to keep a felled tree under a second key once the server records it razed.
  /// This lets the felled log and the record's own entry for the same id both exist.
  /// </summary>
  private const string FelledKey = "\x01felled";

  private readonly SiteData site;
  private readonly ModelLibrary models;
  private readonly Transform parent;
  private readonly IPlantInstances vegetation;
  private readonly Func<float, float, float> groundY;
  private readonly Func<double> now;
  private readonly Func<FieldTriangles> field;
  /// <summary>
  /// Keyed by record id, or by id plus FelledKey for a felled log whose razing has reached the
  /// record.
  /// </summary>
  private readonly Dictionary<string, Tree> trees = new(StringComparer.Ordinal);
  /// <summary>
  /// Hexes named in the current Apply. Only trees in these hexes may be dropped for being unseen.
  /// </summary>
  private readonly HashSet<string> scope = new(StringComparer.Ordinal);
  /// <summary>
  /// Ids collected first and dropped afterwards, because removing from trees while enumerating it
  /// would throw.
  /// </summary>
  private readonly List<string> dropped = new();
  /// <summary>
  /// Trees whose fall is being advanced by TickFalls. Entries leave on settling, on failure, or
  /// through ResetFall.
  /// </summary>
  private readonly List<Tree> falling = new();
  /// <summary>
  /// Player-felled trees. They count against MaxFelled and FallCap and are timed out by TickFelled.
  /// </summary>
  private readonly List<Tree> felled = new();
  private readonly string wetness;
  /// <summary>
  /// Raised once per Apply. A tree whose seen value differs after the pass was missing from the
  /// records.
  /// </summary>
  private int stamp;
  /// <summary>
  /// Earliest time at which any tree's look changes. TickTrees re-shows every tree once now reaches
  /// it, and each Show lowers it again.
  /// </summary>
  private double nextAt = double.PositiveInfinity;

  /// <summary>
  /// Milliseconds of suppression that make the shade value reach 1 in LookOf.
  /// </summary>
  public Func<string, long> ShadeLifetimeOf { get; set; } = _ => 720000L;

  public MappedCanopies Canopies { get; set; }
  public CrownShyness.Field Crowns { get; set; }

  /// <summary>
  /// Maps a canopy id to the id used when it was felled from the map. When the server's razed
  /// record for that canopy arrives under a different id, ApplyHex moves the entry to the new id.
  /// </summary>
  private readonly Dictionary<string, string> felledCanopies = new();
  /// <summary>
  /// Maps an id to the time its motion was prefetched. Entries count against FallCap for
  /// PrefetchCountsMs and are then discarded.
  /// </summary>
  private readonly Dictionary<string, double> prefetched = new();
  private readonly List<string> stale = new();
  private readonly List<DustCloud> dusts = new();
  /// <summary>
  /// NaN until the first Tick, so heldMs is zero on the first held frame instead of spanning from
  /// time zero.
  /// </summary>
  private double lastTickMs = double.NaN;

  public const int FellGrowth = 4;
  public const int MaxFalls = 4;
  public const int MaxFallsMobile = 2;
  public const int MaxFelled = 10;
  public const float LieSeconds = 4f;
  public const float SinkSeconds = 2.5f;
  public const float DustLieSeconds = 1f;
  public const float DustAfterCrashSeconds = 1.5f;
  public const int MaxRazed = 160;            // raw-felled cuts on screen at once; further ones are dropped
  public const int MaxRazedMobile = 80;
  public const long FelledMaxMs = 45000L;
  /// <summary>
  /// Stopwatch ticks spent in Fell and in TickTrees while felled trees exist. For example, 25,000
  /// ticks at a frequency of 10,000,000 is reported as 2.5 ms.
  /// </summary>
  private long fellWork;
  public const double PrefetchCountsMs = 5000d;
  private const float SinkFadeSeconds = 2f;
  /// <summary>
  /// False during the first Apply, so trees present at load are not marked as seen standing and do
  /// not animate falls that already happened.
  /// </summary>
  private bool appliedOnce;
  public const float StumpMeters = 0.7f;
  public const float StumpShare = 0.35f;
  private const float CutEndStep = 0.005f;
  private const float CutEndFineFrom = 0.95f;
  public const float SprayKeep = 0.5f;
  /// <summary>
  /// Milliseconds since the previous Tick while HoldFalls is set. Timers such as crashedAt, dustAt
  /// and razed ends are pushed forward by this amount so held effects stay frozen.
  /// </summary>
  private double heldMs;
  public const double RazedMaxMs = 10000d;

  /// <summary>
  /// Caps how far an unfinished motion counts as ready. Without it a long computed tail could let
  /// played run past what is known to be stable.
  /// </summary>
  private static readonly float UnsettledSeconds = 10f;
  /// <summary>
  /// Shared by every instance and read through LogLies. It holds the ids whose current phase is
  /// Log.
  /// </summary>
  private static readonly HashSet<string> lyingLogs = new(StringComparer.Ordinal);
  /// <summary>
  /// Set by every constructor, so the view constructed last decides the value.
  /// </summary>
  public static float SiteWetness { get; private set; } = FallenMaterials.Site(null).Item1;
  /// <summary>
  /// Basis points divided by 10000 to give a fraction. It is written into marks.z for herb snags in
  /// LookOf.
  /// </summary>
  public static readonly float HerbFallen = FallenTrees.ClassStartsBp[2] / 10000f;

  public static bool FallsOn => FallMotions.On;
  public bool HoldFalls { get; set; }
  public int Count => trees.Count;

  /// <summary>
  /// Raised when a grown tree starts to fall, with its foot and height. Shrubs and young trees
  /// raise Snapped instead.
  /// </summary>
  public event Action<string, Vector3, float> Cracked;
  /// <summary>
  /// Raised when a grown tree hits the ground, with the strike point, a middle point on the ground,
  /// and the height. Young trees raise YoungLanded instead.
  /// </summary>
  public event Action<string, Vector3, Vector3, float> Crashed;
  public event Action<string, Vector3, float> YoungLanded;
  public event Action<string, Vector3, float> Snapped;
  public int Snaps { get; private set; }

  /// <summary>
  /// The wetness key comes from the site id, with a null site passing null. The constructor also
  /// overwrites the static SiteWetness.
  /// </summary>
  public DeadTreeView(SiteData site, ModelLibrary models, Transform parent, IPlantInstances vegetation,
    Func<float, float, float> groundY, Func<double> now, Func<FieldTriangles> field = null)
  {
    this.site = site;
    this.models = models;
    this.parent = parent;
    this.vegetation = vegetation;
    this.groundY = groundY;
    this.now = now;
    this.field = field;
    wetness = FallenTrees.Wetness(site?.siteId);
    SiteWetness = FallenMaterials.Site(wetness).Item1;
  }

  /// <summary>
  /// Converts the accumulated Stopwatch ticks to milliseconds and clears them, so each call reports
  /// only the work done since the previous call.
  /// </summary>
  public double TakeFellWorkMs()
  {
    var ms = fellWork * 1000d / Stopwatch.Frequency;
    fellWork = 0;
    return ms;
  }

  /// <summary>
  /// A tree can be felled only with a species and a growth of FellGrowth or more. Growth 3 returns
  /// false; growth 4 with a species returns true.
  /// </summary>
  public static bool Fells(string species, int growth) => growth >= FellGrowth && species != null;

  /// <summary>
  /// For example, a fall at 100000 ms seen at 108000 ms plays (8000 &lt; 10000) if the tree was
  /// seen standing. Seen at 112000 ms it does not play.
  /// </summary>
  public static bool FallPlays(bool sawStanding, double t, double fallAt) =>
    sawStanding && t - fallAt < PlayWithinMs;

  /// <summary>
  /// Each of these three switches stays on for any launch value other than "off".
  /// </summary>
  public static readonly bool DustOn = LaunchArguments.Value("-razeDust") != "off";
  public static readonly bool FeelOn = LaunchArguments.Value("-fallFeel") != "off";
  public static readonly bool SoundFitOn = LaunchArguments.Value("-timberSound") != "off";
  /// <summary>
  /// True for young trees when timber sound fitting is on. This routes start and landing to Snapped
  /// and YoungLanded instead of Cracked and Crashed.
  /// </summary>
  public static bool YoungFall(int growth) => SoundFitOn && growth < FellGrowth;
  /// <summary>
  /// Copies FeelOn into FallSetup and into the global shader float _VegWispOn as 1 or 0.
  /// </summary>
  public static void ApplyFeel()
  {
    FallSetup.CatchOn = FeelOn;
    Shader.SetGlobalFloat("_VegWispOn", FeelOn ? 1 : 0);
  }
  /// <summary>
  /// Extra time felled logs and razed cuts stay after their dust ends. It is zero when FeelOn is
  /// off.
  /// </summary>
  private static double WispEndMs => FeelOn ? 2650d : 0;

  /// <summary>
  /// 1.2 s plus 0.1 s per metre, clamped to 1.2–2 s. A 5 m tree gets 1.7 s, and anything from 8 m
  /// up gets 2 s.
  /// </summary>
  public static float DustSeconds(float height) => Mathf.Clamp(1.2f + 0.1f * height, 1.2f, 2f);

  /// <summary>
  /// With FeelOn this is 1.4 s plus 0.22 s per metre, clamped to 1.6–3.2 s. A 5 m tree gets 2.5 s;
  /// a 1 m tree gets 1.62 s. Otherwise it equals DustSeconds.
  /// </summary>
  public static float FelledDustSeconds(float height)
  {
    if (!FeelOn) return DustSeconds(height);
    return Mathf.Clamp(1.4f + 0.22f * height, 1.6f, 3.2f);
  }

  /// <summary>
  /// 0.35 s plus 0.3 times the square root of the height, clamped to 0.4–1.2 s. A 4 m tree gets
  /// 0.95 s, height 0 gets 0.4 s, and from about 7.3 m on it is 1.2 s.
  /// </summary>
  public static float SlumpSeconds(float height) =>
    Mathf.Clamp(0.35f + 0.3f * Mathf.Sqrt(Mathf.Max(0f, height)), 0.4f, 1.2f);

  /// <summary>
  /// Counts fells refused because FallCap or MaxFelled was already reached.
  /// </summary>
  public int FellsCapped { get; private set; }

  public MappedCanopies MapCanopies => Canopies;

  /// <summary>
  /// Builds a new list on each call, so changes made by the caller do not affect felled.
  /// </summary>
  public List<(string id, string canopy, PlantVisual visual, LogCutEnd cutEnd)> FelledNow() =>
    felled.Select(tree => (tree.id, FallenTrees.CanopyOf(tree.record), tree.visual, tree.cutEnd)).ToList();
  private readonly List<Razed> razed = new();

  public int FelledCount => felled.Count;
  /// <summary>
  /// Counts felled trees still waiting, or playing or hinging before a crash time is set. Pattern
  /// precedence makes the NaN test apply only to Play and Hinge, so every Wait counts.
  /// </summary>
  public int FellingCount
  {
    get
    {
      var n = 0;
      foreach (var t in felled)
        if (t.fall == Fall.Wait || t.fall is Fall.Play or Fall.Hinge && double.IsNaN(t.crashedAt)) n++;
      return n;
    }
  }
  public int FelledTotal { get; private set; }
  /// <summary>
  /// Mobile quality allows two simultaneous falls; otherwise four.
  /// </summary>
  private int FallCap => QualityTier.Mobile ? MaxFallsMobile : MaxFalls;

  /// <summary>
  /// A synthetic growth-5 record at the cell origin. PreviewPlant, PreviewCut and PreviewStump
  /// share it so the preview stump matches the preview tree.
  /// </summary>
  private static JObject PreviewRecord(string species) => new()
  {
    ["id"] = "gallery:" + species,
    ["species"] = species,
    ["growth"] = 5,
    ["position"] = new JObject { ["x"] = 0, ["z"] = 0 },
    ["rotation"] = 0.5
  };

  /// <summary>
  /// Returns null when the species can't be drawn or has no baked data. Otherwise the caller owns
  /// the visual and must destroy it.
  /// </summary>
  public PlantVisual PreviewPlant(string species, SiteData.Cell cell)
  {
    var prefab = models.SpeciesPrefab(species);
    if (!PlantVisual.CanDraw(species, prefab, vegetation)) return null;
    var visual = new PlantVisual("gallery:" + species, species, prefab, models,
      parent, vegetation) { Clock = now };
    if (visual.BakedSpecies == null) { visual.Destroy(); return null; }
    var record = PlantVisual.Record.Read(PreviewRecord(species), false);
    visual.Apply(record, cell, groundY);
    // Holds the top growth stage, matching the growth 5 in the preview record.
    visual.HoldPose(4f);
    return visual;
  }

  // The stump's height, from the same record the real one is cut from.
  public float PreviewCut(string species) => StumpHeight(PreviewRecord(species), site);

  /// <summary>
  /// Needs both a stump model and drawable vegetation. The stump is shown as a snag look aging at
  /// one over the species' life, cut at the preview height.
  /// </summary>
  public PlantVisual PreviewStump(string species, SiteData.Cell cell, int variant)
  {
    if (vegetation == null || PlantVisual.StumpModelOf(species) == null) return null;
    var prefab = models.SpeciesPrefab(species);
    if (!PlantVisual.CanDraw(species, prefab, vegetation)) return null;
    var visual = new PlantVisual("gallery:" + species + ":stump", species, prefab, models,
      parent, vegetation, variant, true) { Clock = now };
    var record = PlantVisual.Record.Read(PreviewRecord(species), false);
    visual.Apply(record, cell, groundY);
    visual.HoldPose(4f);
    (Color wood, Color heartwood) = FallenLogPose.Wood(species, wetness);
    // The Snag look starts now, so the preview shows fresh wood.
    visual.SetDead(new DeadLook(DeadPhase.Snag, now(),
        1d / Math.Max(1L, FallenTrees.LifeMs(FallenTrees.Group(species), wetness)), 0,
        Vector4.zero, wood, heartwood, 1f, false, 0), null, PreviewCut(species));
    return visual;
  }

  /// <summary>
  /// Returns the fall state, the seconds played, and the motion's rest seconds once it is done
  /// (otherwise the seconds played again). Returns null for unknown ids.
  /// </summary>
  public (Fall, float, float)? FallOf(string id)
  {
    var tree = Falling(id);
    if (tree == null) return null;
    var motion = tree.motion;
    return (tree.fall, tree.played, motion != null && motion.Done ? motion.RestSeconds : tree.played);
  }

  public PlantVisual LogVisual(string id) => Falling(id)?.visual;

  public bool ShrubFall(string id)
  {
    var tree = Falling(id);
    return tree != null && tree.hinged && tree.hinge.Shrub;
  }

  /// <summary>
  /// Prefers the felled-key entry, so callers asking about an id see the felled log rather than any
  /// record entry under the same id.
  /// </summary>
  private Tree Falling(string id)
  {
    if (id == null) return null;
    if (trees.TryGetValue(id + FelledKey, out var felledTree)) return felledTree;
    return trees.TryGetValue(id, out var tree) ? tree : null;
  }

  /// <summary>
  /// For hinge falls the lean is 90 times the share, so a share of 0.5 is 45 degrees. For rig falls
  /// it is the angle between up and the root body's turned up axis.
  /// </summary>
  public float? LeanOf(string id)
  {
    var tree = Falling(id);
    if (tree == null) return null;
    if (tree.hinged) return 90f * tree.share;
    if (tree.rig == null || tree.pose == null) return null;
    // The root is the widest body with no previous body.
    var root = -1;
    for (var i = 0; i < tree.rig.BodyCount; i++)
      if (tree.rig.previous[i] < 0 && (root < 0 || tree.rig.radius[i] > tree.rig.radius[root])) root = i;
    // The pose holds two entries per body: a rotation quaternion and then a shift, so body i's
    // rotation sits at 2i.
    if (root < 0 || tree.pose.Length < (root + 1) * 2) return null;
    var turn = tree.pose[root * 2];
    return Vector3.Angle(Vector3.up, new Quaternion(turn.x, turn.y, turn.z, turn.w) * Vector3.up);
  }

  /// <summary>
  /// Counts the distinct w values of the shift entries as the number of pieces. An unknown id or a
  /// missing pose returns null and 0.
  /// </summary>
  public (FallenLogParts, int) PartsOf(string id)
  {
    if (!trees.TryGetValue(id, out var tree) || tree.pose == null) return (null, 0);
    var pieces = new HashSet<float>();
    for (var i = 1; i < tree.pose.Length; i += 2) pieces.Add(tree.pose[i].w);
    return (tree.parts, pieces.Count);
  }

  public FallenTrees.Phase? PhaseOf(string id)
  {
    if (!trees.TryGetValue(id, out var tree)) return null;
    return FallenTrees.PhaseAt(tree.times, (long)Math.Floor(now()));
  }

  /// <summary>
  /// Takes over an already drawn standing visual for a dead record of the same species in that hex.
  /// Any different visual held for the id is destroyed. Razed records are refused.
  /// </summary>
  public bool Adopt(string id, string hex, PlantVisual visual, JObject world)
  {
    if (vegetation == null || id == null || hex == null || world == null || visual?.BakedSpecies == null) return false;
    JObject plant = null;
    foreach (var dead in FallenTrees.DeadTreesAt(world, hex))
      if ((string)dead["id"] == id)
      {
        plant = dead;
        break;
      }
    if (plant == null || (string)plant["species"] != visual.Species) return false;
    if (FallenTrees.RazedAtOf(plant).HasValue) return false;
    if (trees.TryGetValue(id, out var old) && old.visual != null && old.visual != visual) old.visual.Destroy();
    var tree = old ?? new Tree { id = id };
    trees[id] = tree;
    visual.Woken = null;
    // Keeping the current pose lets Show ease from it toward the record's stage while dying,
    // instead of jumping.
    tree.fromPose = visual.CurrentPose;
    tree.visual = visual;
    tree.sawStanding = true;
    // The visual's own foot raise is used instead of recomputing it from stumps below.
    Read(tree, hex, plant, null, visual.FootRaise);
    tree.seen = stamp;
    Show(tree, now());
    return true;
  }

  public bool NaturalFall(string id)
  {
    var tree = Falling(id);
    return tree != null && !tree.felled;
  }

  /// <summary>
  /// The growth reads as 0 when the record or its growth field is missing.
  /// </summary>
  public (string, int)? FallNote(string id)
  {
    var tree = Falling(id);
    if (tree == null) return null;
    return (tree.species, ((int?)tree.record?["growth"]).GetValueOrDefault());
  }

  /// <summary>
  /// The reported height is at least 0.2.
  /// </summary>
  public void Snap(string id, PlantVisual visual)
  {
    if (visual == null) return;
    Snaps++;
    Snapped?.Invoke(id, visual.Position, Mathf.Max(0.2f, visual.DrawnHeight));
  }

  public int FallStartFrame(string id) => Falling(id)?.startFrame ?? 0;

  public (int, int)? CopyLevel(int handle) => (vegetation as VegetationRenderer)?.CopyLevel(handle);

  /// <summary>
  /// Measures how far the foot and the top point move at fall time zero compared with standing. A
  /// hinge compares the zero-share fall matrix with the stump frame; a rig takes the largest shift
  /// over all bodies. Any missing piece gives a pair of MaxValue.
  /// </summary>
  public (float, float) FirstPoseOff(string id, float tall)
  {
    var tree = Falling(id);
    if (tree == null || tree.visual == null
        || !tree.visual.StandingLog(out _, out _, out _, out _, out var foot, out var standing))
      return (float.MaxValue, float.MaxValue);
    var top = foot + Vector3.up * tall;
    if (tree.hinged)
    {
      if (!tree.visual.LogFallMatrix(0f, 0f, out var fallen, out _) || !tree.visual.StumpFrame(out _, out _, out var stump))
        return (float.MaxValue, float.MaxValue);
      return (Vector3.Distance(fallen.MultiplyPoint3x4(standing.inverse.MultiplyPoint3x4(foot)), stump.MultiplyPoint3x4(standing.inverse.MultiplyPoint3x4(foot))),
        Vector3.Distance(fallen.MultiplyPoint3x4(standing.inverse.MultiplyPoint3x4(top)), stump.MultiplyPoint3x4(standing.inverse.MultiplyPoint3x4(top))));
    }
    if (tree.motion?.Rig == null) return (float.MaxValue, float.MaxValue);
    var pose = new Vector4[tree.motion.Rig.BodyCount * 2];
    if (!tree.motion.PoseAt(0f, pose)) return (float.MaxValue, float.MaxValue);
    var footOff = 0f;
    var topOff = 0f;
    for (var i = 0; i + 1 < pose.Length; i += 2)
    {
      var turn = new Quaternion(pose[i].x, pose[i].y, pose[i].z, pose[i].w);
      var shift = (Vector3)pose[i + 1];
      footOff = Mathf.Max(footOff, Vector3.Distance(turn * foot + shift, foot));
      topOff = Mathf.Max(topOff, Vector3.Distance(turn * top + shift, top));
    }
    return (footOff, topOff);
  }

  public PlantVisual CopyOf(string id) => trees.TryGetValue(id, out var tree) ? tree.visual : null;

  /// <summary>
  /// Returns a readable line for the tree's mapped canopy footprint, or "none" when the tree or its
  /// footprint is unknown.
  /// </summary>
  public string CrownAt(string id, string hex)
  {
    if (!trees.TryGetValue(id, out var tree)) return "none";
    var footprint = Canopies?.FootprintOf(FallenTrees.CanopyOf(tree.record));
    if (!footprint.HasValue) return "none";
    var print = footprint.Value;
    return string.Format("x {0:0.00} z {1:0.00} radius {2:0.00} in hex {3} ({4:0.00}, {5:0.00}), variant {6}",
      print.X, print.Z, print.Radius, hex, site?.CellsByIndex?[hex].x, site?.CellsByIndex?[hex].z,
      Canopies.KiaweVariant(FallenTrees.CanopyOf(tree.record)));
  }

  /// <summary>
  /// The finally block adds the elapsed ticks to fellWork even when FellNow returns early or
  /// throws.
  /// </summary>
  public bool Fell(string id, string hex, PlantVisual visual, JObject record)
  {
    using (PerfMarkers.RazeFell.Auto())
    {
      var start = Stopwatch.GetTimestamp();
      try
      {
        return FellNow(id, hex, visual, record);
      }
      finally
      {
        fellWork += Stopwatch.GetTimestamp() - start;
      }
    }
  }

  /// <summary>
  /// Refuses null input, a species mismatch, trees too young, ids already held, unknown hexes, and
  /// fells beyond the caps. A refused fell still clears the prefetch entry and leaves nothing
  /// registered.
  /// </summary>
  private bool FellNow(string id, string hex, PlantVisual visual, JObject record)
  {
    if (vegetation == null || id == null || hex == null || record == null || visual?.BakedSpecies == null) return false;
    var species = (string)record["species"];
    if (species != visual.Species || !Fells(species, (int?)record["growth"] ?? 1)) return false;
    if (trees.ContainsKey(id) || site?.CellsByIndex == null || !site.CellsByIndex.TryGetValue(hex, out var cell)) return false;
    // Removed before the cap test, so a prefetched id does not count against its own fell.
    prefetched.Remove(id);
    if (FellingCount >= FallCap || felled.Count >= MaxFelled)
    {
      FellsCapped++;
      return false;
    }
    var tree = new Tree
    {
      id = id, hex = hex, cell = cell, species = species, record = record, visual = visual,
      felled = true, sawStanding = true, footMeters = visual.FootRaise
    };
    // Returning here happens before the tree is added, so no entry or list membership is left
    // behind.
    if (!FallsOn || !visual.StandingLog(out var variant, out var stage, out _, out var scale, out _, out var standing)) return false;
    // A motion with a rig uses simulated bodies. Without one the tree falls on a scripted hinge.
    tree.motion = StartFall(tree);
    var rig = tree.motion?.Rig;
    if (rig != null) FindTip(tree, rig, standing);
    else StartHinge(tree, variant, stage, scale, standing);
    // Freezes the visual at its current pose, so growth animation does not fight the fall.
    visual.HoldPose(visual.CurrentPose);
    var t = Math.Floor(now());
    tree.times = new FallenTrees.Times(FallenTrees.Group(species), wetness, FelledMaxMs, (long)t - 180000L - 11250L, 1L, false);
    visual.Woken = null;
    trees[id] = tree;
    felled.Add(tree);
    FelledTotal++;
    tree.seen = stamp;
    Show(tree, t);
    // If the motion is already done or has at least 120 frames, or the fall is a hinge, one
    // zero-length tick starts it this frame instead of the next.
    if (tree.fall == Fall.Wait && tree.motion is { } motion && (motion.Done || motion.Frames - 1 >= 120f)) TickFalls(0f);
    if (tree.fall == Fall.Hinge) TickFalls(0f);
    return true;
  }

  /// <summary>
  /// Fells a tree drawn only as a mapped canopy. It builds a copy placed from the canopy, hands it
  /// to Fell, and on success takes the canopy instance's level and remembers the canopy for
  /// re-keying. On failure the copy is destroyed.
  /// </summary>
  public bool FellMapped(string id, string hex, JObject record, string canopyId)
  {
    if (vegetation == null || id == null || hex == null || record == null || trees.ContainsKey(id) || !FallsOn) return false;
    var species = (string)record["species"];
    if (!Fells(species, (int?)record["growth"] ?? 1) || site?.CellsByIndex == null || !site.CellsByIndex.TryGetValue(hex, out var cell)) return false;
    if (FellingCount >= FallCap || felled.Count >= MaxFelled)
    {
      FellsCapped++;
      return false;
    }
    var prefab = models.SpeciesPrefab(species);
    if (!PlantVisual.CanDraw(species, prefab, vegetation)) return false;
    var visual = MapCopy(id, species, prefab, models, parent, vegetation, Canopies, canopyId, site, cell, groundY, now, ref record);
    if (visual == null) return false;
    if (Fell(id, hex, visual, record))
    {
      if (Canopies?.Instance(canopyId) is int instance) visual.TakeLevelOf(instance);
      if (canopyId != null) felledCanopies[canopyId] = id;
      return true;
    }
    visual.Destroy();
    return false;
  }

  /// <summary>
  /// The record is deep-cloned before editing, and the ref returns the clone, so the caller's
  /// original record is left alone. Position becomes the footprint relative to the cell.
  /// </summary>
  public static PlantVisual MapCopy(string id, string species, GameObject prefab, ModelLibrary models, Transform parent,
    IPlantInstances vegetation, MappedCanopies canopies, string canopyId, SiteData site, SiteData.Cell cell,
    Func<float, float, float> groundY, Func<double> clock, ref JObject record)
  {
    using (PerfMarkers.RazeMapCopy.Auto())
    {
      var footprint = canopies?.FootprintOf(canopyId);
      if (footprint.HasValue)
      {
        var print = footprint.Value;
        record = (JObject)record.DeepClone();
        record["growth"] = 5;
        record["position"] = new JObject { ["x"] = print.X - cell.x, ["z"] = print.Z - cell.z };
        record["rotation"] = print.Yaw;
        record["canopyId"] = canopyId;
        record.Remove("proportionalScaleRule");
        record.Remove("crownEnvelope");
        // Scale is footprint radius over the shape's radius. For example, radius 3 over a shape
        // radius of 2 gives 1.5.
        if (print.Radius > 0f && ForestShade.TreeShape(record, 5, site) is { } shape && shape.Item1 > 0d)
          record["proportionalScale"] = print.Radius / shape.Item1;
      }
      var drawn = canopies?.Drawn(canopyId);
      var visual = new PlantVisual(id, species, prefab, models, parent, vegetation,
        drawn.HasValue ? drawn.Value.Variant : canopies?.KiaweVariant(canopyId), false, canopyId,
        drawn.HasValue ? drawn.Value.Species : null, null) { Clock = clock };
      if (visual.BakedSpecies == null)
      {
        visual.Destroy();
        return null;
      }
      // Without a drawn copy, scale comes from the mesh scale or, failing that, from the canopy
      // height over the baked stage height.
      if (!drawn.HasValue)
      {
        var scale = canopies?.MeshScale(canopyId) ?? MapScale(canopies, canopyId, visual, 4f);
        if (scale.HasValue) record["proportionalScale"] = scale.Value;
      }
      if (!drawn.HasValue)
      {
        var height = canopies?.Height(canopyId);
        if (height.HasValue) visual.SinkAsMap(height.Value);
      }
      var stand = PlantVisual.Record.Read(record, false);
      visual.Apply(stand, cell, groundY);
      // Growth 5 written above becomes pose 4. Missing growth becomes pose 0.
      visual.HoldPose(Mathf.Clamp(((int?)record["growth"] ?? 1) - 1, 0, 4));
      if (drawn.HasValue) visual.DrawAsMap(drawn.Value.Matrix);
      return visual;
    }
  }

  /// <summary>
  /// Divides the canopy height by the baked height of the given stage. For example, 6 m over 4 m
  /// gives 1.5. Returns null if any input is missing or not positive.
  /// </summary>
  private static float? MapScale(MappedCanopies canopies, string canopyId, PlantVisual visual, float pose)
  {
    if (canopyId == null || !(canopies?.Height(canopyId) is float height) || !(height > 0f)) return null;
    var baked = visual?.BakedSpecies;
    var variant = visual?.Variant ?? 0;
    var stage = Mathf.Clamp(Mathf.RoundToInt(pose), 0, 4);
    if (baked == null || variant < 0 || variant >= baked.variants.Count || stage >= baked.variants[variant].stages.Count) return null;
    var drawnHeight = baked.variants[variant].stages[stage].height;
    if (!(drawnHeight > 0f)) return null;
    return height / drawnHeight;
  }

  /// <summary>
  /// Returns the lowest clearance of the posed trunk above ground (body radius removed) and the
  /// mean height of the body ends. A hinge instead returns the crown touch point's height above
  /// ground and its height.
  /// </summary>
  public (float, float)? DrawnFall(string id)
  {
    var tree = Falling(id);
    if (tree == null || tree.visual == null) return null;
    if (tree.hinged)
    {
      if (tree.fall != Fall.Hinge) return null;
      tree.visual.CrownTouches(tree.share, groundY, out var touch);
      if (touch == default(Vector3)) return null;
      var (x, z) = SiteFrame.FromUnity(touch);
      return (touch.y - groundY(x, z), touch.y);
    }
    if (tree.fall != Fall.Play || tree.pose == null) return null;
    var rig = tree.motion?.Rig;
    if (rig == null || !tree.visual.StandingLog(out _, out _, out _, out _, out _, out var standing)) return null;
    // Points within this radius of the foot are skipped so the butt resting at the stump does not
    // count. A 20 m tree skips 3 m; short trees skip at least 1 m.
    var clear = Mathf.Max(1f, 0.15f * Mathf.Max(1f, tree.tipStanding.y - tree.foot.y));
    var lowest = float.MaxValue;
    var sum = 0f;
    for (var i = 0; i < rig.BodyCount; i++)
    {
      var start = PosedPoint(tree, i, standing.MultiplyPoint3x4(rig.start[i]));
      var end = PosedPoint(tree, i, standing.MultiplyPoint3x4(rig.end[i]));
      sum += start.y + end.y;
      foreach (var point in new[] { start, end })
      {
        var (x, z) = SiteFrame.FromUnity(point);
        if (new Vector2(point.x - tree.foot.x, point.z - tree.foot.z).magnitude < clear) continue;
        lowest = Mathf.Min(lowest, point.y - groundY(x, z) - rig.radius[i]);
      }
    }
    return (lowest, sum / (2 * rig.BodyCount));
  }

  /// <summary>
  /// Gives the fall state, the seconds played, and the current butt and tip. It starts from the
  /// standing matrix and replaces them with posed points once a hinge matrix or playing rig pose is
  /// available.
  /// </summary>
  public (Fall, float, Vector3, Vector3)? DrawnBase(string id)
  {
    var tree = Falling(id);
    if (tree == null || tree.visual == null || !tree.visual.StandingLog(out _, out _, out _, out _, out _, out var standing)) return null;
    var butt = (Vector3)standing.GetColumn(3);
    var tip = tree.tipStanding;
    if (tree.hinged)
    {
      if (tree.visual.LogFallMatrix(tree.share, tree.off, out var fallen, out var length))
      {
        butt = (Vector3)fallen.GetColumn(3);
        tip = fallen.MultiplyPoint3x4(new Vector3(0f, length, 0f));
      }
    }
    else
    {
      var rig = tree.motion?.Rig;
      if (rig != null && tree.pose != null && tree.fall == Fall.Play)
      {
        // The butt is the lowest body kept after any snap, moved along it by cutAlong.
        var low = Mathf.Max(0, tree.motion.SnapBody);
        butt = PosedPoint(tree, low, standing.MultiplyPoint3x4(ButtRest(tree, rig, low)));
        if (tree.tip >= 0) tip = PosedPoint(tree, tree.tip, tree.tipStanding);
      }
    }
    return (tree.fall, tree.played, butt, tip);
  }

  /// <summary>
  /// Picks the body whose end is highest at rest as the tip, and stores that end in world space.
  /// With no bodies tip stays -1 and body 0's end is used.
  /// </summary>
  private static void FindTip(Tree tree, FallBindRig rig, Matrix4x4 standing)
  {
    tree.tip = -1;
    for (var i = 0; i < rig.BodyCount; i++)
      if (tree.tip < 0 || rig.end[i].y > rig.end[tree.tip].y) tree.tip = i;
    tree.tipStanding = standing.MultiplyPoint3x4(rig.end[Math.Max(0, tree.tip)]);
  }

  /// <summary>
  /// The height is the baked stage height times scale, at least 0.5 m, and falls back to 1 m when
  /// the stage is unknown. A felled stump-leaving species breaks at the stump height; other species
  /// take the shrub hinge.
  /// </summary>
  private void StartHinge(Tree tree, int variant, int stage, float scale, Matrix4x4 standing)
  {
    var baked = tree.visual.BakedSpecies;
    var height = variant < baked.variants.Count && stage < baked.variants[variant].stages.Count
      ? baked.variants[variant].stages[stage].height : 1f;
    tree.height = Mathf.Max(0.5f, height * scale);
    tree.foot = (Vector3)standing.GetColumn(3);
    tree.tipStanding = standing.MultiplyPoint3x4(new Vector3(0f, height, 0f));
    var leavesStump = LeavesStump(tree.species);
    tree.hinged = true;
    if (tree.felled && tree.record != null)
    {
      tree.breakHeight = leavesStump ? StumpHeight(tree.record, site) : 0f;
      tree.stagePose = tree.visual.CurrentPose;
    }
    tree.hinge = leavesStump ? HingeFall.Start(tree.breakHeight) : HingeFall.StartShrub();
    tree.off = tree.hinge.Off;
    tree.stumpTop = float.NaN;
    tree.cracked = tree.crashed = false;
    tree.share = 0f;
    tree.drop = 0f;
    tree.played = 0f;
    tree.startMs = now();
    tree.fall = Fall.Hinge;
    if (!falling.Contains(tree)) falling.Add(tree);
  }

  /// <summary>
  /// The species catalog is created on first use and reused by the other form checks.
  /// </summary>
  public bool Soft(string species) =>
    species != null && site?.Directory != null && (forms ??= new SpeciesCatalog(site)).Get(species)?.form == "herb";

  /// <summary>
  /// Defaults to true when the site directory, the species or its catalog entry is missing.
  /// </summary>
  private bool LeavesStump(string species)
  {
    if (site?.Directory == null || species == null) return true;
    var entry = (forms ??= new SpeciesCatalog(site)).Get(species);
    return entry == null || FallenTrees.TrunkForm(entry);
  }

  /// <summary>
  /// Starts computing a fall motion from the same inputs a later fell would use, and records the
  /// time. The prefetch counts against FallCap until it goes stale.
  /// </summary>
  public void Prefetch(string id, string hex, PlantVisual visual, JObject record)
  {
    if (vegetation == null || id == null || hex == null || record == null || visual?.BakedSpecies == null || trees.ContainsKey(id)) return;
    var species = (string)record["species"];
    if (!Fells(species, (int?)record["growth"] ?? 1) || site?.CellsByIndex == null || !site.CellsByIndex.TryGetValue(hex, out var cell)) return;
    var t = now();
    if (prefetched.Count > 0)
    {
      stale.Clear();
      // Stale keys are collected first because the dictionary cannot be modified while being
      // enumerated.
      foreach (var (key, at) in prefetched)
        if (t - at > PrefetchCountsMs) stale.Add(key);
      foreach (var key in stale) prefetched.Remove(key);
    }
    // With a cap of 4, three trees felling and one prefetch, a new prefetch is refused.
    if (prefetched.ContainsKey(id) || FellingCount + prefetched.Count >= FallCap || felled.Count >= MaxFelled) return;
    if (StartFall(new Tree { id = id, cell = cell, species = (string)record["species"], record = record, visual = visual, felled = true }) != null)
      prefetched[id] = t;
  }

  /// <summary>
  /// Removes a felled entry under the plain id, any razed cuts with that id, and the felled-key
  /// log. This lets the record's version take over.
  /// </summary>
  public void Unfell(string id)
  {
    if (trees.TryGetValue(id, out var tree) && tree.felled) Drop(id);
    for (var i = razed.Count - 1; i >= 0; i--)
      if (razed[i].id == id) EndRazed(i);
    if (id != null && trees.TryGetValue(id + FelledKey, out var laid) && laid.felled) Drop(id + FelledKey);
  }

  /// <summary>
  /// With FeelOn the motion's strike time decides the hit, and a negative strike time means no hit
  /// yet. Otherwise the tip's height decides.
  /// </summary>
  private bool Struck(Tree tree, FallMotion motion)
  {
    if (!FeelOn) return Landed(tree);
    var strike = motion.StrikeSeconds;
    return strike >= 0f && tree.played >= strike;
  }

  /// <summary>
  /// The tip counts as landed within max(0.8, 0.15 × height) of the ground. A 10 m tree lands
  /// within 1.5 m.
  /// </summary>
  private bool Landed(Tree tree)
  {
    if (tree.tip < 0 || tree.pose == null || 2 * tree.tip + 1 >= tree.pose.Length) return false;
    var tip = PosedPoint(tree, tree.tip, tree.tipStanding);
    var height = Mathf.Max(1f, tree.tipStanding.y - tree.foot.y);
    var (x, z) = SiteFrame.FromUnity(tip);
    return tip.y - groundY(x, z) < Mathf.Max(0.8f, 0.15f * height);
  }

  /// <summary>
  /// Starts at 1 and fades with smoothstep to 0 over two seconds. After one second it is 0.5. It is
  /// 0 once the motion is done and played past rest, or when there is no motion.
  /// </summary>
  private static float SinkKept(Tree tree)
  {
    if (tree.motion == null || tree.motion.Done && tree.played >= tree.motion.RestSeconds) return 0f;
    return 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(tree.played / SinkFadeSeconds));
  }

  /// <summary>
  /// Rotates the standing point by the body's quaternion, then adds its shift.
  /// </summary>
  private static Vector3 PosedPoint(Tree tree, int body, Vector3 standing)
  {
    var turn = tree.pose[2 * body];
    var shift = tree.pose[2 * body + 1];
    return new Quaternion(turn.x, turn.y, turn.z, turn.w) * standing + new Vector3(shift.x, shift.y, shift.z);
  }

  /// <summary>
  /// The middle point lies 30 percent of the way from the tip back to the foot, dropped to the
  /// ground. Without a posed tip the foot is used.
  /// </summary>
  private void Crash(Tree tree, FallMotion motion)
  {
    tree.crashed = true;
    tree.crashedAt = now();
    var height = Mathf.Max(1f, tree.tipStanding.y - tree.foot.y);
    var tip = tree.tip >= 0 && tree.pose != null ? PosedPoint(tree, tree.tip, tree.tipStanding) : tree.foot;
    var middle = OnGround(Vector3.Lerp(tip, tree.foot, 0.3f));
    var strike = FeelOn && motion != null && motion.StrikeSeconds >= 0f ? OnGround(motion.StrikePoint) : middle;
    Strikes(tree, strike, middle, height);
  }

  /// <summary>
  /// Shrub hinges and young trees snap instead of cracking.
  /// </summary>
  private void Goes(Tree tree, float height)
  {
    using (PerfMarkers.RazeCrack.Auto())
    {
      if (tree.hinged && tree.hinge.Shrub || YoungFall(GrowthOf(tree)))
      {
        Snap(tree.id, tree.visual);
        return;
      }
      Cracked?.Invoke(tree.id, tree.foot, height);
    }
  }

  private void Strikes(Tree tree, Vector3 strike, Vector3 middle, float height)
  {
    using (PerfMarkers.RazeCrash.Auto())
    {
      if (YoungFall(GrowthOf(tree)))
      {
        YoungLanded?.Invoke(tree.id, strike, height);
        return;
      }
      Crashed?.Invoke(tree.id, strike, middle, height);
    }
  }

  /// <summary>
  /// A missing growth counts as 4, so the tree is treated as grown.
  /// </summary>
  private static int GrowthOf(Tree tree) => (int?)tree.record?["growth"] ?? 4;

  private Vector3 OnGround(Vector3 point)
  {
    var (x, z) = SiteFrame.FromUnity(point);
    point.y = groundY(x, z);
    return point;
  }

  /// <summary>
  /// Loops backwards because Drop removes trees from felled during the loop.
  /// </summary>
  private void TickFelled(float deltaTime)
  {
    var t = now();
    for (var i = felled.Count - 1; i >= 0; i--)
    {
      var tree = felled[i];
      if (tree.visual == null || t >= tree.times.GoneAt)
      {
        Drop(tree.key ?? tree.id);
        continue;
      }
      // Resting means the fall is Still, the rest timer is running, and either a hinge or a kept
      // rig pose is present.
      var resting = tree.fall == Fall.Still && tree.rested >= 0f && (tree.hinged || tree.restPose != null && tree.rig != null);
      if (DustOn)
      {
        // Dust starts either after DustLieSeconds of rest or DustAfterCrashSeconds after the
        // crash, whichever comes first.
        if (double.IsNaN(tree.dustAt))
        {
          if (resting && !HoldFalls) tree.rested += deltaTime;
          // Pushing crashedAt forward by the held time stops the crash timer from advancing.
          if (HoldFalls && !double.IsNaN(tree.crashedAt)) tree.crashedAt += heldMs;
          var afterCrash = (tree.fall is Fall.Play or Fall.Still or Fall.Hinge) && !double.IsNaN(tree.crashedAt)
            && t - tree.crashedAt >= DustAfterCrashSeconds * 1000d;
          if ((resting && tree.rested >= DustLieSeconds) || afterCrash) StartDust(tree, t);
        }
        else
        {
          if (HoldFalls)
          {
            tree.dustAt += heldMs;
            ShowDust(tree);
          }
          // With dustMs 2500, cut ends hide after 2000 ms.
          if ((t - tree.dustAt) / Math.Max(1d, tree.dustMs) > BreakEndsGoAt)
          {
            if (tree.cutEnd != null) tree.cutEnd.Visible = false;
            if (tree.stubEnd != null) tree.stubEnd.Visible = false;
          }
          if (tree.parts != null)
          {
            var gone = (float)((t - tree.dustAt) / Math.Max(1d, tree.dustMs));
            tree.parts.ClosePit(Mathf.Clamp01(gone));
            // The pit closes as the dust progresses, and the parts disappear halfway through.
            if (gone > 0.5f) tree.parts.Visible = false;
          }
          if (t >= tree.dustAt + tree.dustMs + WispEndMs) Drop(tree.key ?? tree.id);
        }
      }
      else if (resting)
      {
        if (!HoldFalls) tree.rested += deltaTime;
        var sink = (tree.rested - LieSeconds) / SinkSeconds;
        if (sink <= 0f) continue;
        if (sink >= 1f)
        {
          Drop(tree.key ?? tree.id);
        }
        else if (tree.hinged)
        {
          // A hinge log drops by up to the stump share of its height plus 1 m.
          tree.drop = sink * sink * (StumpShare * tree.height + 1f);
          tree.visual.SetLogFall(1f, tree.drop, 1f);
          PoseCutEnd(tree, BreakAt(tree));
          if (tree.stump != null && tree.cell != null)
          {
            var stand = Stand(tree);
            stand.Raise -= sink * sink * (tree.breakHeight + 0.5f);
            tree.stump.Apply(stand, tree.cell, groundY);
          }
        }
        else
        {
          // Each body keeps its rest rotation and is lowered by the same distance from its rest
          // shift.
          var down = sink * sink * (tree.reach + 1f);
          for (var k = 0; k < tree.pose.Length; k += 2)
          {
            tree.pose[k] = tree.restPose[k];
            var rest = tree.restPose[k + 1];
            tree.pose[k + 1] = new Vector4(rest.x, rest.y - down, rest.z, rest.w);
          }
          tree.visual.SetRigSink(SinkKept(tree));
          tree.visual.SetLogPose(tree.rig, tree.pose, tree.foot, tree.reach + down);
          tree.parts?.Pose(tree.pose);
          PoseRigEnds(tree);
          tree.parts?.ClosePit(sink);
          // A stump with a cut sinks together with the log, by up to the break height plus 0.5 m.
          if (tree.cutAlong >= 0f && tree.stump != null && tree.cell != null)
          {
            var stand = Stand(tree);
            stand.Raise -= sink * sink * (tree.breakHeight + 0.5f);
            tree.stump.Apply(stand, tree.cell, groundY);
          }
        }
      }
    }
  }

  /// <summary>
  /// With null hexes every hex is applied and any unseen non-felled tree is dropped. Otherwise
  /// duplicate hexes are applied once, and drops are limited to the named hexes.
  /// </summary>
  public void Apply(JObject world, IEnumerable<string> hexes)
  {
    var view = WorldCells.Of(world);
    if (view == null) return;
    stamp++;
    var t = now();
    scope.Clear();
    if (hexes == null)
    {
      foreach (var hex in view.Ids) ApplyHex(world, hex, t);
    }
    else
    {
      foreach (var hex in hexes)
        if (scope.Add(hex)) ApplyHex(world, hex, t);
    }
    dropped.Clear();
    foreach (var (id, tree) in trees)
      if (!tree.felled && tree.seen != stamp && (hexes == null || scope.Contains(tree.hex)))
        dropped.Add(id);
    foreach (var id in dropped) Drop(id);
    // Set after the first pass, so later new entries can count as seen standing.
    appliedOnce = true;
  }

  /// <summary>
  /// Creates, updates and shows every dead tree in the hex, then walks the stump chains below dead
  /// and raised trees.
  /// </summary>
  private void ApplyHex(JObject world, string hex, double t)
  {
    var dead = FallenTrees.DeadTreesAt(world, hex);
    for (var i = 0; i < dead.Count; i++)
    {
      var plant = dead[i];
      var id = (string)plant["id"];
      if (id == null || !FallenTrees.IsDead(plant)) continue;
      int? stumpVariant = null;
      // A map-felled tree whose razed record arrives under a new id is moved to that id, so the
      // playing fall continues.
      if (!trees.ContainsKey(id) && FallenTrees.RazedAtOf(plant).HasValue)
      {
        var canopy = FallenTrees.CanopyOf(plant);
        if (canopy != null && felledCanopies.Remove(canopy, out var mappedId) && mappedId != id && trees.Remove(mappedId, out var mapped))
        {
          mapped.id = id;
          mapped.key = id;
          trees[id] = mapped;
        }
      }
      // When a felled tree meets its razed record, it moves to the felled key. Its own stump is
      // dropped so the record's stump takes over, and its variant is passed on. Any other record
      // for a felled id unfells it.
      if (trees.TryGetValue(id, out var known) && known.felled)
      {
        if (FallenTrees.RazedAtOf(plant).HasValue && !trees.ContainsKey(id + FelledKey))
        {
          trees.Remove(id);
          known.key = id + FelledKey;
          trees[known.key] = known;
          known.stump?.Destroy();
          known.stump = null;
          known.recordStump = true;
          stumpVariant = known.visual?.Variant;
        }
        else
        {
          Unfell(id);
        }
      }
      if (!trees.TryGetValue(id, out var tree))
      {
        // Counts as seen standing only after the first Apply and while its canopy footprint is
        // shown, so its fall can animate.
        trees[id] = tree = new Tree { id = id, stumpVariant = stumpVariant };
        tree.sawStanding = appliedOnce && Canopies != null
          && Canopies.ShownFootprint(FallenTrees.CanopyOf(plant)).HasValue;
      }
      // Read runs only when the record object changed, which keeps unchanged trees cheap.
      if (tree.record != plant) Read(tree, hex, plant, dead);
      tree.seen = stamp;
      Show(tree, t);
    }
    for (var i = 0; i < dead.Count; i++) ShowBelow(dead[i], hex, dead, t);
    foreach (var raised in FallenTrees.RaisedTreesAt(world, hex)) ShowBelow(raised, hex, dead, t);
  }

  /// <summary>
  /// Each stump below is shown once per pass. Trees already seen are skipped, and a null id ends
  /// the walk.
  /// </summary>
  private void ShowBelow(JObject plant, string hex, IReadOnlyList<JObject> dead, double t)
  {
    for (var below = Stumps.Below(plant, dead); below != null; below = Stumps.Below(below, dead))
    {
      var id = (string)below["id"];
      if (id == null) return;
      if (!trees.TryGetValue(id, out var tree)) trees[id] = tree = new Tree { id = id };
      else if (tree.seen == stamp) continue;
      if (tree.record != below) Read(tree, hex, below, dead);
      tree.seen = stamp;
      Show(tree, t);
    }
  }

  /// <summary>
  /// Updates the tree from the record. The foot raise comes from the stumps below unless given. A
  /// species change destroys the visual and stump and resets the fall.
  /// </summary>
  private void Read(Tree tree, string hex, JObject plant, IEnumerable<JObject> dead, float? foot = null)
  {
    tree.footMeters = foot ?? Stumps.Foot(plant, dead, site);
    var species = (string)plant["species"];
    if (tree.visual != null && tree.species != species)
    {
      tree.visual.Destroy();
      tree.visual = null;
      tree.fromPose = -1f;
      ResetFall(tree);
    }
    if (tree.stump != null && tree.species != species)
    {
      tree.stump.Destroy();
      tree.stump = null;
    }
    tree.record = plant;
    tree.species = species;
    tree.hex = hex;
    tree.times = FallenTrees.TimesOf(plant, site?.siteId);
    tree.stagePose = Mathf.Clamp(((int?)plant["growth"] ?? 1) - 1, 0, 4);
    tree.stumpHeight = tree.times.Trunk ? StumpHeight(plant, site) : 0f;
    tree.breakHeight = tree.stumpHeight;
    // A hex missing from the site keeps the record but builds no visual.
    if (site?.CellsByIndex == null || !site.CellsByIndex.TryGetValue(hex, out tree.cell)) return;
    if (tree.visual == null && vegetation != null)
    {
      var phase = FallenTrees.PhaseAt(tree.times, (long)Math.Floor(now()));
      // No visual is built for Gone or Stump phases, which show no standing or lying tree.
      if (phase != FallenTrees.Phase.Gone && phase != FallenTrees.Phase.Trunk)
      {
        var prefab = models.SpeciesPrefab(species);
        if (!PlantVisual.CanDraw(species, prefab, vegetation)) return;
        tree.visual = new PlantVisual(tree.id, species, prefab, models, parent, vegetation,
          Canopies?.KiaweVariant(FallenTrees.CanopyOf(plant)), false, null, null, hex) { Clock = now };
        if (tree.visual.BakedSpecies == null)
        {
          tree.visual.Destroy();
          tree.visual = null;
          return;
        }
      }
    }
    tree.visual?.Apply(Stand(tree), tree.cell, groundY);
  }

  /// <summary>
  /// Raises the tree by its foot height above stumps below. The form is looked up only when raised.
  /// </summary>
  private PlantVisual.Record Stand(Tree tree)
  {
    var stand = PlantVisual.Record.Read(tree.record, false);
    stand.Raise = tree.footMeters;
    if (tree.footMeters > 0f && site?.Directory != null)
      stand.Form = (forms ??= new SpeciesCatalog(site)).Get(tree.species)?.form;
    return stand;
  }

  public static bool LogLies(string id) => id != null && lyingLogs.Contains(id);

  /// <summary>
  /// Decides per phase: Gone clears everything; Stump keeps only the stump; other phases pose the
  /// visual and schedule the next change in nextAt.
  /// </summary>
  private void Show(Tree tree, double t)
  {
    using (PerfMarkers.RazeShow.Auto())
    {
      var phase = FallenTrees.PhaseAt(tree.times, (long)Math.Floor(t));
      if (phase == FallenTrees.Phase.Log) lyingLogs.Add(tree.id);
      else lyingLogs.Remove(tree.id);
      if (phase == FallenTrees.Phase.Gone)
      {
        ShowCrown(tree, false);
        tree.visual?.Destroy();
        tree.visual = null;
        tree.stump?.Destroy();
        tree.stump = null;
        ResetFall(tree);
        return;
      }
      if (phase == FallenTrees.Phase.Trunk)
      {
        ShowCrown(tree, false);
        DropParts(tree);
        tree.visual?.Destroy();
        tree.visual = null;
        ResetFall(tree);
        ShowStump(tree, phase);
        return;
      }
      if (tree.visual == null)
      {
        ShowCrown(tree, false);
        nextAt = Math.Min(nextAt, NextChange(tree, phase, t));
        return;
      }
      var lying = phase == FallenTrees.Phase.Log;
      if (!lying)
      {
        tree.sawStanding = true;
        if (tree.fall != Fall.None) ResetFall(tree);
      }
      // Easing runs only while dying and while the adopted pose differs from the record's stage.
      var easing = phase == FallenTrees.Phase.Dying && tree.fromPose >= 0f && Mathf.Abs(tree.fromPose - tree.stagePose) > 0.001f;
      if (tree.fromPose >= 0f) tree.visual.HoldPose(easing ? Eased(tree, t) : tree.stagePose);
      if (!easing) tree.fromPose = -1f;
      // Starts the motion early while the snag is within PrefetchMs of its fall time.
      if (phase == FallenTrees.Phase.Snag && t >= tree.times.FallAt - PrefetchMs && tree.motion == null && tree.fall == Fall.None)
        tree.motion = StartFall(tree);
      if (lying && tree.fall == Fall.None) DecideFall(tree, t);
      ShowFall(tree, phase);
      // Standing crowns take part in crown shyness. Lying or felled trees withdraw theirs.
      ShowCrown(tree, !lying && !tree.felled);
      if (lying) DecayParts(tree, t);
      ShowStump(tree, phase);
      // While easing, the next look is at most EaseStepMs away and capped at BareAt.
      nextAt = Math.Min(nextAt, easing ? Math.Min(t + EaseStepMs, tree.times.BareAt) : NextChange(tree, phase, t));
    }
  }

  /// <summary>
  /// Returns the visual only while the tree is dying or a snag.
  /// </summary>
  public PlantVisual StandingVisual(string id)
  {
    if (!trees.TryGetValue(id, out var tree) || tree.visual == null) return null;
    var phase = FallenTrees.PhaseAt(tree.times, (long)Math.Floor(now()));
    return phase == FallenTrees.Phase.Dying || phase == FallenTrees.Phase.Snag ? tree.visual : null;
  }

  public PlantVisual StumpOf(string id) => trees.TryGetValue(id, out var tree) ? tree.stump : null;

  /// <summary>
  /// Needs a drawn canopy copy. A felled tree cut before its record stump uses the break height;
  /// otherwise the record stump height is used.
  /// </summary>
  public (float, float)? StumpWidthsOf(string id)
  {
    if (!trees.TryGetValue(id, out var tree) || tree.stump == null) return null;
    var drawn = Canopies?.Drawn(FallenTrees.CanopyOf(tree.record));
    if (!drawn.HasValue) return null;
    var copy = drawn.Value;
    return StumpWidths(tree.stump, in copy,
      tree.felled && !tree.recordStump && tree.breakHeight > 0f ? tree.breakHeight : tree.stumpHeight, tree.species);
  }

  public static float StumpHeight(JObject plant, SiteData site) => Stumps.Height(plant, site);

  /// <summary>
  /// The stump's width below its cut and the canopy copy's width below the same height, each
  /// twice its stem reach; null without a stump frame, a cut, or bark samples on the copy.
  /// </summary>
  private static (float, float)? StumpWidths(PlantVisual stump, in MappedCanopies.DrawnCopy copy, float height, string species)
  {
    if (!(height > 0f) || !stump.StumpFrame(out _, out var stage, out _)) return null;
    var drawn = FittedReach(in copy, species, height);
    if (!drawn.HasValue) return null;
    return (2f * stump.StemAtStage(stage), 2f * drawn.Value);
  }

  /// <summary>
  /// A tree that leaves a stump, from its record or from a saw cut, shows it once it is down
  /// (lying or a trunk); while it stands, or where it leaves none, any stump goes. The stump is
  /// made on first need, at the cut height, waiting for its model where that is still to arrive,
  /// and takes the tree's dead look; its seat is kept under the tree's id.
  /// </summary>
  private void ShowStump(Tree tree, FallenTrees.Phase phase)
  {
    var down = phase == FallenTrees.Phase.Log || phase == FallenTrees.Phase.Trunk;
    var leaves = tree.times.Trunk || tree.felled && tree.cutAlong >= 0f;
    var height = tree.felled && !tree.recordStump && tree.breakHeight > 0f ? tree.breakHeight : tree.stumpHeight;
    if (!down || !leaves || !(height > 0f) || tree.cell == null)
    {
      tree.stump?.Destroy();
      tree.stump = null;
      return;
    }
    if (tree.stump == null)
    {
      if (vegetation == null) return;
      if (PlantVisual.StumpModelOf(tree.species) == null) { WaitForStump(tree); return; }
      var prefab = models.SpeciesPrefab(tree.species);
      if (!PlantVisual.CanDraw(tree.species, prefab, vegetation)) return;
      tree.stump = new PlantVisual(tree.id + ":stump", tree.species, prefab, models, parent, vegetation,
        tree.stumpVariant, true, null, null, tree.hex) { Clock = now };
      tree.stump.Apply(Stand(tree), tree.cell, groundY);
      tree.stump.HoldPose(tree.stagePose);
    }
    tree.stump.SetDead(LookOf(tree, phase), null, height);
    StumpSeats.Set(tree.id, tree.stump);
  }

  /// <summary>
  /// Compares the drawn stage height with the planted species' top-stage height. A 3 m drawn stage
  /// over a 6 m top stage gives 0.5. Returns 1 when that can't be computed.
  /// </summary>
  private static float ModelFit(in MappedCanopies.DrawnCopy copy, string species)
  {
    var planted = VegetationSpecies.Load(VegetationSpecies.PlantKey(species));
    if (planted == null || copy.Variant >= planted.variants.Count || copy.Variant >= copy.Species.variants.Count
        || planted.variants[copy.Variant].stages.Count < 5)
      return 1f;
    var full = planted.variants[copy.Variant].stages[4].height;
    if (!(full > 0f)) return 1f;
    return copy.Species.variants[copy.Variant].stages[copy.Stage].height / full;
  }

  /// <summary>
  /// Finds the planted variant and stage whose LOD meshes match the fitted drawn stage, and returns
  /// them with the fit's x scale. Returns null when the stage isn't LOD-fitted or nothing matches.
  /// </summary>
  private static (int, int, float)? FittedFrom(in MappedCanopies.DrawnCopy copy, string species)
  {
    var drawn = copy.Species;
    if (drawn == null || copy.Variant >= drawn.variants.Count || copy.Stage >= drawn.variants[copy.Variant].stages.Count) return null;
    var fitted = drawn.variants[copy.Variant].stages[copy.Stage];
    if (!fitted.lodFitted || fitted.lods.Count == 0) return null;
    var planted = VegetationSpecies.Load(VegetationSpecies.PlantKey(species));
    if (planted is null) return null;
    for (var v = 0; v < planted.variants.Count; v++)
      for (var s = 0; s < planted.variants[v].stages.Count; s++)
        if (SameLevels(planted.variants[v].stages[s], fitted))
          return (v, s, fitted.lodFitScale.x);
    return null;
  }

  /// <summary>
  /// Maps bark samples into the fitted stage and keeps those between 0.02 m and top. It returns the
  /// horizontal stem distance at the 90 percent position of the sorted list, clamped to the last
  /// entry.
  /// </summary>
  private static float? FittedReach(in MappedCanopies.DrawnCopy copy, string species, float top)
  {
    var from = FittedFrom(in copy, species);
    if (!from.HasValue) return null;
    var planted = VegetationSpecies.Load(VegetationSpecies.PlantKey(species));
    if (planted is null) return null;
    var samples = planted.variants[from.Value.Item1].stages[from.Value.Item2].barkSamples;
    if (samples == null || samples.Length == 0) return null;
    var stage = copy.Species.variants[copy.Variant].stages[copy.Stage];
    var stem = stage.Stem;
    var reaches = new List<float>();
    foreach (var sample in samples)
    {
      var point = stage.FitPosition(sample);
      if (point.y >= 0.02f && point.y <= top) reaches.Add(new Vector2(point.x - stem.x, point.z - stem.z).magnitude);
    }
    if (reaches.Count == 0) return null;
    reaches.Sort();
    return reaches[Mathf.Min(reaches.Count - 1, (int)(reaches.Count * 0.9f))];
  }

  /// <summary>
  /// The planted stage must itself be unfitted. Each LOD is compared by nearKey when one is set,
  /// otherwise by mesh identity.
  /// </summary>
  private static bool SameLevels(VegetationSpecies.Stage planted, VegetationSpecies.Stage fitted)
  {
    if (planted.lodFitted || planted.lods.Count != fitted.lods.Count) return false;
    for (var i = 0; i < planted.lods.Count; i++)
    {
      var plantedLod = planted.lods[i];
      var fittedLod = fitted.lods[i];
      if (plantedLod == null || fittedLod == null) return false;
      if (!string.IsNullOrEmpty(plantedLod.nearKey)
          ? plantedLod.nearKey != fittedLod.nearKey
          : plantedLod.mesh == null || !ReferenceEquals(plantedLod.mesh, fittedLod.mesh))
        return false;
    }
    return true;
  }

  /// <summary>
  /// Trunk radius ratio when both radii are positive; otherwise the height ratio from ModelFit.
  /// </summary>
  private static float WidthFit(in MappedCanopies.DrawnCopy copy, string species, float plantRadius)
  {
    var drawnRadius = PlantVisual.TrunkRadiusOf(copy.Species, copy.Variant, copy.Stage);
    if (drawnRadius is float radius && radius > 0f && plantRadius > 0f) return radius / plantRadius;
    return ModelFit(in copy, species);
  }

  /// <summary>
  /// Used only for hinge logs, since a rig pose places its ends in PoseRigEnds. The cap is
  /// destroyed when there is no break or no matrix.
  /// </summary>
  private void PoseCutEnd(Tree tree, float broken)
  {
    if (tree.pose != null) return;
    if (!(broken > 0f) || tree.visual == null
        || !tree.visual.LogFallMatrix(tree.share, tree.off, out var fallen, out _)
        || !tree.visual.LogFallMatrix(0f, 0f, out var upright, out _))
    {
      tree.cutEnd?.Destroy();
      tree.cutEnd = null;
      return;
    }
    tree.cutEnd ??= MakeCutEnd(tree);
    if (tree.cutEnd == null) return;
    var scale = ((Vector3)upright.GetColumn(1)).magnitude;
    // Only natural logs decay their cut face. Felled logs stay fresh.
    if (!tree.felled && tree.visual.LogDecayFrame(in fallen, out var plane, out var span, out var depth, out var center))
      tree.cutEnd.Decay(DecayX(tree, now()), broken / Mathf.Max(0.0001f, scale), center, plane, span, depth);
    // The cap is lowered with the sinking log.
    fallen.m13 -= tree.drop;
    tree.cutEnd.Place(in fallen, broken * ((Vector3)fallen.GetColumn(1)).magnitude / Mathf.Max(0.0001f, scale));
  }

  /// <summary>
  /// The next decay value at which the cut end should refresh: steps of 0.005 below 0.95, finer
  /// above. For example, x 0.312 gives 0.315. It is at least one ms ahead and infinite once the
  /// hold is reached.
  /// </summary>
  private static double NextCutEndAt(Tree tree, double t)
  {
    var x = DecayX(tree, t);
    if (x >= HoldOrOne(tree.times)) return double.PositiveInfinity;
    var first = FallenTrees.ClassStartsBp[3] / 10000d;
    var step = x < CutEndFineFrom ? CutEndStep : 0.0009999999f;
    // Before the first class start, the refresh jumps straight to it.
    var next = x < first ? first : Math.Min(1d, (Math.Floor(x / step + 1e-06) + 1d) * step);
    return Math.Max(t + 1d, tree.times.FallAt + next * LogSpan(tree.times));
  }

  /// <summary>
  /// Uses the measured stump top minus the log foot once a stump exists, the tree's own or the
  /// record entry under the plain id. This is cached in stumpTop and is at least 0.01. Otherwise
  /// the break height is used.
  /// </summary>
  private float BreakAt(Tree tree)
  {
    if (!(tree.breakHeight > 0f) || !(tree.visual?.LogFootY is float footY)) return tree.breakHeight;
    if (float.IsNaN(tree.stumpTop))
    {
      var stump = tree.stump ?? (tree.key != null && trees.TryGetValue(tree.id, out var other) && other != tree ? other.stump : null);
      if (stump?.StumpTopY is float top) tree.stumpTop = top;
    }
    return float.IsNaN(tree.stumpTop) ? tree.breakHeight : Mathf.Max(0.01f, tree.stumpTop - footY);
  }

  /// <summary>
  /// Built once per fall and cleared by ResetFall.
  /// </summary>
  private Vector2[] HingeRim(Tree tree) => tree.hingeRim ??= tree.breakHeight > 0f ? CutRim(tree, 1f) : null;

  /// <summary>
  /// The rim gets a 4 percent margin so the cap covers the trunk edge.
  /// </summary>
  private LogCutEnd MakeCutEnd(Tree tree)
  {
    var visual = tree.visual;
    var baked = visual.BakedSpecies;
    if (baked is null || !visual.StandingLog(out var variant, out var stage, out _, out _, out _, out _)
        || variant >= baked.variants.Count || stage >= baked.variants[variant].stages.Count)
      return null;
    var material = CutEndMaterial(baked, variant, stage, tree.species);
    if (material is null) return null;
    var rim = CutRim(tree, 1.04f);
    if (rim == null) return null;
    return new LogCutEnd(parent, tree.id, material, rim);
  }

  /// <summary>
  /// A fitted canopy copy supplies stage and scale; an unfitted drawn copy uses stage 4 and the
  /// trunk-radius ratio; a plain visual uses its current pose and a fit of 1.
  /// </summary>
  private Vector2[] CutRim(Tree tree, float margin)
  {
    var visual = tree.visual;
    var baked = visual?.BakedSpecies;
    if (baked is null || !visual.StandingLog(out var variant, out var stage, out _, out _, out _, out _)
        || variant >= baked.variants.Count || stage >= baked.variants[variant].stages.Count)
      return null;
    var drawn = Canopies?.Drawn(FallenTrees.CanopyOf(tree.record));
    var fitted = drawn.HasValue && (Canopies == null || !Canopies.KiaweVariant(FallenTrees.CanopyOf(tree.record)).HasValue)
      ? FittedFrom(drawn.Value, tree.species)
      : null;
    var level = fitted.HasValue ? fitted.Value.Item2 : drawn.HasValue ? 4 : Mathf.Clamp(Mathf.RoundToInt(visual.CurrentPose), 0, 4);
    var fit = fitted.HasValue
      ? fitted.Value.Item3
      : drawn.HasValue
        ? WidthFit(drawn.Value, tree.species,
          PlantVisual.TrunkRadiusOf(VegetationSpecies.Load(VegetationSpecies.PlantKey(tree.species)), variant, level).GetValueOrDefault())
        : 1f;
    var surface = StumpSurfaces.Get(StumpSurfaces.KeyOf(VegetationSpecies.PlantKey(tree.species)),
      fitted.HasValue ? fitted.Value.Item1 : variant, level);
    var stem = baked.variants[variant].stages[stage].Stem;
    return LogCutEnd.Rim(surface?.table, visual.ModelTrunkRadius(visual.CurrentPose), fit, new Vector2(stem.x, stem.z), margin);
  }

  /// <summary>
  /// Takes the first stage material or the merged one, then derives a fresh-wood material using the
  /// site wetness.
  /// </summary>
  private Material CutEndMaterial(VegetationSpecies baked, int variant, int stage, string species)
  {
    if (variant >= baked.variants.Count || stage >= baked.variants[variant].stages.Count) return null;
    var bakedStage = baked.variants[variant].stages[stage];
    var materials = bakedStage.materials;
    var source = materials != null && materials.Length > 0 ? materials[0] : bakedStage.mergedMaterial;
    if (source == null) return null;
    var (wet, shade, tint) = FallenMaterials.Site(wetness);
    return FallenMaterials.For(source, FallenLook.For(species, 1), wet, shade, tint, true, 0.8f);
  }

  /// <summary>
  /// Places the cut cap at the butt and a stub cap on the top of a snapped stump body. Both sink
  /// with SinkKept and hide while log parts are drawn.
  /// </summary>
  private void PoseRigEnds(Tree tree)
  {
    if (tree.pose == null) return;
    var rig = tree.motion?.Rig;
    if (rig == null) return;
    var baked = tree.visual?.BakedSpecies;
    if (baked is null || !tree.visual.StandingLog(out var variant, out var stage, out _, out _, out _, out var standing)
        || !tree.visual.StumpFrame(out _, out _, out var stumpFrame))
      return;
    var sunk = Vector3.down * ((standing.m13 - stumpFrame.m13) * SinkKept(tree));
    var scale = ((Vector3)standing.GetColumn(0)).magnitude;
    var snap = tree.motion.SnapBody;
    var low = Mathf.Max(0, snap);
    if (low >= rig.BodyCount) return;
    if (tree.cutEnd == null)
    {
      var material = CutEndMaterial(baked, variant, stage, tree.species);
      if (material is not null)
        tree.cutEnd = new LogCutEnd(parent, tree.id, material, LogCutEnd.Rim(null, rig.radius[low] * scale, 1f, default(Vector2), 1.04f));
    }
    if (tree.cutEnd != null)
    {
      var butt = PosedPoint(tree, low, standing.MultiplyPoint3x4(ButtRest(tree, rig, low)));
      tree.cutEnd.PlaceAt(butt + sunk, butt - PosedPoint(tree, low, standing.MultiplyPoint3x4(rig.end[low])));
    }
    if (tree.cutEnd != null && tree.parts != null) tree.cutEnd.Visible = false;
    // A stub exists only when a body snapped and there is no saw cut.
    if (snap <= 0 || tree.cutAlong >= 0f) return;
    if (tree.stubEnd == null)
    {
      var material = CutEndMaterial(baked, variant, stage, tree.species);
      if (material is not null)
        tree.stubEnd = new LogCutEnd(parent, tree.id + " stub", material, LogCutEnd.Rim(null, rig.radius[snap - 1] * scale, 1f, default(Vector2), 1.04f));
    }
    if (tree.stubEnd != null)
    {
      var top = PosedPoint(tree, snap - 1, standing.MultiplyPoint3x4(rig.end[snap - 1]));
      tree.stubEnd.PlaceAt(top + sunk, top - PosedPoint(tree, snap - 1, standing.MultiplyPoint3x4(rig.start[snap - 1])));
      if (tree.parts != null) tree.stubEnd.Visible = false;
    }
  }

  /// <summary>
  /// With a cut, the butt sits cutAlong of the way along the lowest body. Otherwise it sits at the
  /// body's start.
  /// </summary>
  private static Vector3 ButtRest(Tree tree, FallBindRig rig, int low)
  {
    if (!(tree.cutAlong >= 0f)) return rig.start[low];
    return Vector3.Lerp(rig.start[low], rig.end[low], tree.cutAlong);
  }

  /// <summary>
  /// Registers one callback at a time. The callback re-shows only if the tree is still the entry
  /// under its key.
  /// </summary>
  private void WaitForStump(Tree tree)
  {
    var key = PlantVisual.StumpKey(tree.species);
    if (tree.stumpWaits || !StandIns.WillArrive(key)) return;
    tree.stumpWaits = true;
    StandIns.Wait(key, _ =>
    {
      tree.stumpWaits = false;
      if (trees.TryGetValue(tree.key ?? tree.id, out var current) && current == tree)
        ShowStump(tree, FallenTrees.PhaseAt(tree.times, (long)Math.Floor(now())));
    });
  }

  /// <summary>
  /// Felled trees change only at GoneAt. Snags wake first at the prefetch point, then at the fall.
  /// Logs wake at the next part class or cut-end step.
  /// </summary>
  private static double NextChange(Tree tree, FallenTrees.Phase phase, double t)
  {
    if (tree.felled) return tree.times.GoneAt;
    switch (phase)
    {
      case FallenTrees.Phase.Dying:
        return tree.times.BareAt;
      case FallenTrees.Phase.Snag:
        return t < tree.times.FallAt - PrefetchMs ? tree.times.FallAt - PrefetchMs : tree.times.FallAt;
      case FallenTrees.Phase.Log:
        return Math.Min(
          tree.parts != null ? Math.Min(tree.times.GoneAt, NextClassAt(tree.times, t)) : tree.times.GoneAt,
          tree.cutEnd != null && !tree.felled ? NextCutEndAt(tree, t) : double.PositiveInfinity);
      default:
        return double.PositiveInfinity;
    }
  }

  /// <summary>
  /// Rounds each basis-point class start up when scaling by Life. For example, 2500 bp with Life
  /// 12345 gives 3087 ms past standing.
  /// </summary>
  private static double NextClassAt(FallenTrees.Times times, double t)
  {
    foreach (long start in FallenTrees.ClassStartsBp)
    {
      double at = times.At(times.StandingMs + (start * times.Life + 9999L) / 10000L);
      if (at > t) return at;
    }
    return times.GoneAt;
  }

  /// <summary>
  /// Natural trees keep a stump when their record has a trunk with positive stump height. Felled
  /// trees also need a stump-leaving species and a record that leaves a trunk.
  /// </summary>
  private bool StumpStays(Tree tree)
  {
    if (tree.recordStump || tree.stump != null) return true;
    if (!tree.felled) return tree.times.Trunk && tree.stumpHeight > 0f;
    return tree.record != null && LeavesStump(tree.species) && FallenTrees.LeavesTrunk(tree.record)
      && StumpHeight(tree.record, site) > 0f;
  }

  /// <summary>
  /// Builds the log's broken parts once from the motion's rig and pose, then decays them and
  /// schedules their next class change.
  /// </summary>
  private void MakeParts(Tree tree)
  {
    using (PerfMarkers.RazeParts.Auto())
    {
      if (!FallenLogParts.On || tree.parts != null) return;
      var motion = tree.motion;
      if (motion == null) return;
      var baked = tree.visual?.BakedSpecies;
      if (baked is null || motion.Rig == null) return;
      if (!tree.visual.StandingLog(out _, out _, out _, out _, out _, out var standing)) return;
      var rig = FallRigs.Get(tree.species, motion.Rig.variant, motion.Rig.stage);
      if (rig is null || motion.Rig.variant >= baked.variants.Count
          || motion.Rig.stage >= baked.variants[motion.Rig.variant].stages.Count)
        return;
      var stage = baked.variants[motion.Rig.variant].stages[motion.Rig.stage];
      var materials = stage.materials;
      var material = materials != null && materials.Length > 0 ? materials[0] : stage.mergedMaterial;
      var t = now();
      tree.parts = FallenLogParts.Make(parent, tree.id, rig, standing, motion.Foot, motion.Direction, motion.SnapBody,
        material, stage.barkSamples, wetness, DecayX(tree, t), groundY, StumpStays(tree), motion.CutAlong);
      if (tree.parts == null) return;
      DecayParts(tree, t);
      nextAt = Math.Min(nextAt, NextChange(tree, FallenTrees.Phase.Log, t));
    }
  }

  /// <summary>
  /// Felled logs stay at 0. Natural logs go from 0 at FallAt to 1 at LogEndAt, capped at the hold.
  /// With FallAt 0, LogEndAt 100000 and t 25000 the result is 0.25.
  /// </summary>
  private static float DecayX(Tree tree, double t)
  {
    if (tree.felled) return 0f;
    return (float)Math.Clamp((t - tree.times.FallAt) / LogSpan(tree.times), 0d, HoldOrOne(tree.times));
  }

  /// <summary>
  /// At least one ms, so dividing by it is safe.
  /// </summary>
  private static double LogSpan(FallenTrees.Times times) => Math.Max(1L, times.LogEndAt - times.FallAt);

  public static float HoldOf(FallenTrees.Times times) => times.Held ? FallenTrees.KeptLogBp / 10000f : 0f;

  private static float HoldOrOne(FallenTrees.Times times) => times.Held ? HoldOf(times) : 1f;

  /// <summary>
  /// Held logs sit at the hold value and felled logs don't advance. Otherwise the rate per second
  /// is 1000 over the log span.
  /// </summary>
  private static void DecayParts(Tree tree, double t)
  {
    var held = tree.times.Held && t >= tree.times.At(tree.times.StandingMs + tree.times.HeldLogMs);
    tree.parts?.Decay(held ? HoldOf(tree.times) : DecayX(tree, t),
      tree.felled || held ? 0f : (float)(1000d / LogSpan(tree.times)));
  }

  private static void DropBreakParts(Tree tree)
  {
    tree.parts?.Destroy();
    tree.parts = null;
  }

  private static void DropParts(Tree tree)
  {
    DropBreakParts(tree);
    tree.cutEnd?.Destroy();
    tree.cutEnd = null;
    tree.stubEnd?.Destroy();
    tree.stubEnd = null;
  }

  /// <summary>
  /// Returns null when falls are off, the species has no rig, or the visual, cell, record or
  /// terrain triangles are missing. A felled cut is clamped to 0–5000 cm and stored as a break
  /// height in metres.
  /// </summary>
  private FallMotion StartFall(Tree tree)
  {
    using (PerfMarkers.RazeFallStart.Auto())
    {
      if (!FallsOn || tree.visual == null || tree.cell == null || tree.record == null || !FallMotions.HasRig(tree.species)) return null;
      var triangles = field?.Invoke();
      if (triangles is null) return null;
      if (!tree.visual.StandingLog(out var variant, out var stage, out var pose, out var scale, out var foot)) return null;
      var (x, z) = FallenTrees.Base(tree.cell, tree.record);
      var cutCm = tree.felled && StumpStays(tree) ? (int)Math.Clamp(Stumps.CutCm(tree.record, site), 0L, 5000L) : 0;
      if (tree.felled) tree.breakHeight = cutCm / 100f;
      var request = new FallRequest(tree.id, tree.species, variant, stage, pose, scale, x, z, triangles, foot.y,
        tree.felled && FeelOn, cutCm);
      return FallMotions.Start(request);
    }
  }

  /// <summary>
  /// Without a motion, a playable fall uses the hinge and anything else is laid. With a motion, a
  /// playable fall waits for frames and an older one rests.
  /// </summary>
  private void DecideFall(Tree tree, double t)
  {
    tree.motion ??= StartFall(tree);
    tree.played = 0f;
    if (tree.motion == null)
    {
      if (FallsOn && FallPlays(tree.sawStanding, t, tree.times.FallAt)
          && tree.visual.StandingLog(out var variant, out var stage, out _, out var scale, out _, out var standing))
      {
        StartHinge(tree, variant, stage, scale, standing);
        return;
      }
      tree.fall = Fall.Lay;
      return;
    }
    tree.fall = FallPlays(tree.sawStanding, t, tree.times.FallAt) ? Fall.Wait : Fall.Rest;
    if (!falling.Contains(tree)) falling.Add(tree);
  }

  /// <summary>
  /// Laid or undecided trees get the static pose. Wait shows the standing snag, Rest hides the log
  /// until the motion finishes, Hinge poses the scripted fall, and Play or Still draw the rig pose
  /// with parts and ends.
  /// </summary>
  private void ShowFall(Tree tree, FallenTrees.Phase phase)
  {
    using (PerfMarkers.RazeShowFall.Auto())
    {
      var visual = tree.visual;
      // Hinge logs use the measured break. Rig logs use the break height only when sawn.
      var broken = tree.pose == null ? BreakAt(tree) : tree.cutAlong >= 0f ? tree.breakHeight : 0f;
      FallenLogPose.Fall? laid = phase != FallenTrees.Phase.Log || tree.cell == null
        ? null
        : FallenLogPose.Fall.Of(site, tree.cell, tree.record);
      if (phase != FallenTrees.Phase.Log || tree.fall == Fall.None || tree.fall == Fall.Lay)
      {
        DropBreakParts(tree);
        tree.stubEnd?.Destroy();
        tree.stubEnd = null;
        visual.LogHidden = false;
        visual.SetLogPose(null, null, default(Vector3), 0f);
        visual.SetLogFall(1f, 0f, 1f);
        if (laid.HasValue && broken > 0f) visual.SetLogHinge(HingeRim(tree));
        visual.SetDead(LookOf(tree, phase), laid, 0f, laid.HasValue ? broken : 0f);
        PoseCutEnd(tree, laid.HasValue ? broken : 0f);
        return;
      }
      switch (tree.fall)
      {
        case Fall.Wait:
          visual.LogHidden = false;
          visual.SetLogPose(null, null, default(Vector3), 0f);
          visual.SetDead(tree.felled ? DeadLook.None : LookOf(tree, FallenTrees.Phase.Snag), null, 0f, 0f);
          return;
        case Fall.Rest:
          if (tree.parts != null) tree.parts.Visible = false;
          visual.LogHidden = true;
          visual.SetDead(LookOf(tree, phase), laid, 0f, 0f);
          return;
        case Fall.Hinge:
          visual.LogHidden = false;
          visual.SetLogPose(null, null, default(Vector3), 0f);
          visual.SetLogHinge(HingeRim(tree));
          visual.SetLogFall(tree.share, tree.drop, tree.off);
          visual.SetDead(LookOf(tree, phase), laid, 0f, broken);
          PoseCutEnd(tree, broken);
          return;
      }
      if (tree.hinged)
      {
        visual.SetLogHinge(HingeRim(tree));
        visual.SetLogFall(tree.share, tree.drop, tree.off);
      }
      if (tree.pose != null)
      {
        visual.SetRigSink(SinkKept(tree));
        visual.SetLogPose(tree.rig, tree.pose, tree.foot, tree.reach);
      }
      visual.LogHidden = false;
      visual.SetDead(LookOf(tree, phase), laid, 0f, broken);
      if (tree.hinged) PoseCutEnd(tree, broken);
      // A sawn felled log without a record stump shows its own.
      if (tree.felled && tree.cutAlong >= 0f && tree.stump == null && !tree.recordStump) ShowStump(tree, phase);
      if (tree.parts != null)
      {
        tree.parts.Pose(tree.pose);
        tree.parts.Visible = true;
      }
      PoseRigEnds(tree);
    }
  }

  /// <summary>
  /// Loops backwards because trees leave falling during the loop.
  /// </summary>
  private void TickFalls(float deltaTime)
  {
    using (PerfMarkers.RazeTickFalls.Auto())
    {
      for (var i = falling.Count - 1; i >= 0; i--)
      {
        var tree = falling[i];
        // Reports the moving tree so occlusion can treat its area as changing.
        if (tree.visual != null && tree.fall is Fall.Play or Fall.Hinge)
          VegetationOcclusion.NoteMover(tree.visual.Position, 1.25f * Mathf.Max(1f, tree.visual.DrawnHeight));
        if (tree.fall == Fall.Hinge)
        {
          TickHinge(tree, deltaTime, i);
          continue;
        }
        var motion = tree.motion;
        if (tree.visual == null || motion == null || tree.fall is not (Fall.Wait or Fall.Play or Fall.Rest))
        {
          falling.RemoveAt(i);
          continue;
        }
        if (motion.Failed)
        {
          // A failed motion is reported and the log is laid instead.
          UnityEngine.Debug.LogError("Fallen tree " + tree.id + " (" + tree.species + "): its fall failed (" + motion.Error + "); the log lies laid instead.");
          tree.fall = Fall.Lay;
          tree.motion = null;
          falling.RemoveAt(i);
          ShowFall(tree, FallenTrees.Phase.Log);
        }
        else if (tree.fall == Fall.Rest)
        {
          if (motion.Done)
          {
            tree.played = motion.RestSeconds;
            if (Pose(tree, motion.RestSeconds, 1f)) MakeParts(tree);
            Settle(tree, i);
          }
        }
        else
        {
          // Frames count at 60 per second, capped at UnsettledSeconds. For example, 301 frames
          // give 5 s ready.
          var ready = motion.Done ? motion.RestSeconds : Math.Min((motion.Frames - 1) / 60f, UnsettledSeconds);
          var starting = tree.fall == Fall.Wait;
          if (starting)
          {
            if (!motion.Done && ready < PlayAhead) continue;
            tree.fall = Fall.Play;
            tree.played = 0f;
            tree.startFrame = Time.frameCount;
            tree.startMs = now();
            if (tree.tip < 0 && motion.Rig != null && tree.visual.StandingLog(out _, out _, out _, out _, out _, out var standing))
              FindTip(tree, motion.Rig, standing);
          }
          else if (!HoldFalls)
          {
            tree.played = Math.Min(tree.played + deltaTime, ready);
          }
          // For example, at 0.25 s played the lean is 0.5, and smoothstep gives 0.5.
          var lean = FeelOn && tree.felled ? 1f : Mathf.Clamp01(tree.played / LeanSeconds);
          if (Pose(tree, tree.played, lean * lean * (3f - 2f * lean)))
          {
            MakeParts(tree);
            if (starting) Goes(tree, Mathf.Max(1f, tree.tipStanding.y - tree.foot.y));
            if (!tree.crashed && tree.tip >= 0 && Struck(tree, motion)) Crash(tree, motion);
            if (motion.Done && tree.played >= motion.RestSeconds)
            {
              Settle(tree, i);
            }
            else if (starting)
            {
              ShowFall(tree, FallenTrees.Phase.Log);
            }
            else
            {
              tree.visual.SetLogPose(tree.rig, tree.pose, tree.foot, tree.reach);
              tree.parts?.Pose(tree.pose);
              PoseRigEnds(tree);
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Returns false when the motion can't pose at that time. Reach only ever grows, so sinking
  /// clears the widest extent seen.
  /// </summary>
  private static bool Pose(Tree tree, float seconds, float share)
  {
    using (PerfMarkers.RazePose.Auto())
    {
      var motion = tree.motion;
      var length = motion.Rig.BodyCount * 2;
      if (tree.pose == null || tree.pose.Length != length) tree.pose = new Vector4[length];
      if (!motion.PoseAt(seconds, tree.pose)) return false;
      tree.rig = motion.Rig;
      tree.foot = motion.Foot;
      tree.cutAlong = motion.CutAlong;
      tree.reach = Mathf.Max(tree.reach, motion.Reach);
      if (share >= 1f) return true;
      FallMotion.EaseFromUpright(tree.pose, tree.foot, share);
      return true;
    }
  }

  /// <summary>
  /// A played fall that never struck crashes here. Felled logs start their rest timer and copy the
  /// pose to sink from.
  /// </summary>
  private void Settle(Tree tree, int index)
  {
    tree.reach = Mathf.Max(tree.reach, tree.motion.Reach);
    var played = tree.fall == Fall.Play;
    var motion = tree.motion;
    tree.fall = Fall.Still;
    tree.motion = null;
    falling.RemoveAt(index);
    ShowFall(tree, FallenTrees.Phase.Log);
    if (played && !tree.crashed) Crash(tree, motion);
    if (tree.felled)
    {
      tree.rested = 0f;
      tree.restPose = (Vector4[])tree.pose?.Clone();
    }
  }

  /// <summary>
  /// Advances the hinge unless held. It cracks on the first tick and crashes once landed, after a
  /// strike when FeelOn applies. When done it fixes share and offset at 1 and settles.
  /// </summary>
  private void TickHinge(Tree tree, float deltaTime, int index)
  {
    if (tree.visual == null)
    {
      falling.RemoveAt(index);
      return;
    }
    if (!HoldFalls)
    {
      tree.share = tree.hinge.Advance(deltaTime, tree.height);
      tree.off = tree.hinge.Off;
    }
    tree.played = tree.hinge.Seconds;
    if (!tree.cracked)
    {
      tree.cracked = true;
      tree.startFrame = Time.frameCount;
      Goes(tree, tree.height);
    }
    Vector3? strike = null;
    if (FeelOn && !tree.crashed && !tree.hinge.Landed && tree.visual.CrownTouches(tree.share, groundY, out var touch))
    {
      strike = touch;
      tree.hinge.Strike(tree.height);
    }
    if (!tree.crashed && tree.hinge.Landed && (strike.HasValue || !FeelOn || tree.hinge.Done)) CrashHinge(tree, strike);
    if (tree.hinge.Done)
    {
      tree.share = 1f;
      tree.off = 1f;
      tree.fall = Fall.Still;
      falling.RemoveAt(index);
      ShowFall(tree, FallenTrees.Phase.Log);
      if (tree.felled) tree.rested = 0f;
      return;
    }
    ShowFall(tree, FallenTrees.Phase.Log);
  }

  /// <summary>
  /// The middle point lies 60 percent along the laid length, on the ground. Without a cell or
  /// record the foot is used.
  /// </summary>
  private void CrashHinge(Tree tree, Vector3? strike)
  {
    tree.crashed = true;
    tree.crashedAt = now();
    var middle = tree.foot;
    if (tree.cell != null && tree.record != null)
    {
      var laid = FallenLogPose.Fall.Of(site, tree.cell, tree.record);
      var along = 0.6f * LaidLength(tree, laid);
      var x = laid.Base.x + laid.Direction.x * along;
      var z = laid.Base.y + laid.Direction.y * along;
      middle = SiteFrame.ToUnity(x, groundY(x, z), z);
    }
    Strikes(tree, strike ?? middle, middle, tree.height);
  }

  /// <summary>
  /// Returns the tree to an undecided fall and destroys parts and cut ends, so the next lying Show
  /// decides afresh.
  /// </summary>
  private void ResetFall(Tree tree)
  {
    tree.startMs = 0d;
    tree.fall = Fall.None;
    tree.motion = null;
    tree.pose = null;
    tree.rig = null;
    tree.reach = 0f;
    tree.played = 0f;
    tree.hinged = false;
    tree.cutAlong = -1f;
    tree.share = 1f;
    tree.off = 1f;
    tree.drop = 0f;
    tree.stumpTop = float.NaN;
    tree.tip = -1;
    tree.cracked = tree.crashed = false;
    tree.hingeRim = null;
    DropParts(tree);
    falling.Remove(tree);
  }

  /// <summary>
  /// For example, with death at 1000 ms, BareAt at 11000 ms and t at 6000 ms, the pose is halfway
  /// between fromPose and stagePose.
  /// </summary>
  private static float Eased(Tree tree, double t)
  {
    var (from, span) = Dying(tree);
    var x = (float)Math.Clamp((t - from) / span, 0d, 1d);
    return Mathf.Lerp(tree.fromPose, tree.stagePose, x);
  }

  /// <summary>
  /// Without diedAt in the record, dying is taken to start 180000 ms before BareAt.
  /// </summary>
  private static (long, long) Dying(Tree tree)
  {
    var bare = tree.times.BareAt;
    var from = (long?)tree.record?["diedAt"] ?? bare - 180000L;
    return (from, Math.Max(1L, bare - from));
  }

  /// <summary>
  /// Felled logs keep a fixed fresh look with optional wind and dust. Natural trees age from the
  /// start of their phase at one over its span.
  /// </summary>
  private DeadLook LookOf(Tree tree, FallenTrees.Phase phase)
  {
    var times = tree.times;
    var (diedAt, dyingMs) = Dying(tree);
    var suppressedAt = (long?)tree.record["suppressedAt"];
    // For example, a death 360000 ms after suppression with a 720000 ms lifetime gives a shade of
    // 0.5.
    var shade = suppressedAt.HasValue
      ? Mathf.Clamp01((float)(diedAt - suppressedAt.Value) / ShadeLifetimeOf(tree.species))
      : 0f;
    var (wood, heartwood) = FallenLogPose.Wood(tree.species, wetness);
    if (tree.felled)
    {
      var logLook = new DeadLook(DeadPhase.Log, times.FallAt,
        1d / Math.Max(1L, FallenTrees.LifeMs(FallenTrees.Group(tree.species), wetness)), 0f, Vector4.zero,
        wood, heartwood, 1f, true, 0f, 0d, 0d, 0f, 0d, 0f, default(Vector2), false);
      if (tree.startMs > 0d) logLook = logLook.WithWind(tree.startMs);
      if (!double.IsNaN(tree.dustAt)) return logLook.WithDust(tree.dustAt, tree.dustMs);
      return logLook;
    }
    DeadPhase deadPhase;
    long from;
    double span;
    switch (phase)
    {
      case FallenTrees.Phase.Dying:
        deadPhase = DeadPhase.Dying;
        from = diedAt;
        span = dyingMs;
        break;
      case FallenTrees.Phase.Snag:
        deadPhase = DeadPhase.Snag;
        from = times.BareAt;
        // Razed snags age over the species' life, standing snags over the life divided by the
        // rate, and others over the time until they fall.
        span = times.Razed
          ? Math.Max(1L, FallenTrees.LifeMs(FallenTrees.Group(tree.species), wetness))
          : times.Stands
            ? Math.Max(1L, FallenTrees.LifeMs(FallenTrees.Group(tree.species), wetness) / Math.Max(1L, times.Rate))
            : Math.Max(1L, times.FallAt - times.BareAt);
        break;
      default:
        deadPhase = DeadPhase.Log;
        from = times.FallAt;
        span = LogSpan(times);
        break;
    }
    var marks = deadPhase == DeadPhase.Snag ? SnagWood(times) : Vector4.zero;
    // Standing shrubs keep half their sprays while dying and as snags.
    if ((deadPhase == DeadPhase.Dying || deadPhase == DeadPhase.Snag) && times.Stands && KeepsSprays(tree.species))
      marks.y = SprayKeep;
    if (deadPhase == DeadPhase.Snag && Soft(tree.species)) marks.z = HerbFallen;
    var look = new DeadLook(deadPhase, from, 1d / span, shade, marks, wood, heartwood, 1f, false, 0f, 0d, 0d, 0f, 0d,
      deadPhase == DeadPhase.Log ? HoldOf(times) : 0f, default(Vector2), Fronds(tree.species));
    if (deadPhase != DeadPhase.Log || !(tree.startMs > 0d)) return look;
    return look.WithWind(tree.startMs);
  }

  /// <summary>
  /// Wraps StumpLine in a snag look whose hold goes into marks.x.
  /// </summary>
  private DeadLook StumpLook(Tree tree)
  {
    var (wood, heartwood) = FallenLogPose.Wood(tree.species, wetness);
    var (from, span, hold) = StumpLine(tree.times, tree.felled, FallenTrees.LifeMs(FallenTrees.Group(tree.species), wetness));
    return new DeadLook(DeadPhase.Snag, from, 1d / span, 0f, new Vector4(hold, 0f, 0f, 0f), wood, heartwood, 1f, false,
      0f, 0d, 0d, 0f, 0d, 0f, default(Vector2), false);
  }

  /// <summary>
  /// Felled and razed stumps age over the species' life with full hold. Natural stumps follow the
  /// log span and hold.
  /// </summary>
  public static (double, double, float) StumpLine(FallenTrees.Times times, bool felled, long lifeMs)
  {
    var (from, span, hold) = felled
      ? (times.FallAt, Math.Max(1L, lifeMs), 1f)
      : times.Razed
        ? (times.BareAt, Math.Max(1L, lifeMs), 1f)
        : (times.FallAt, LogSpan(times), HoldOrOne(times));
    return (from, span, hold);
  }

  /// <summary>
  /// Standing snags put the third class start into marks.x; others get zero.
  /// </summary>
  public static Vector4 SnagWood(FallenTrees.Times times)
  {
    if (!times.Stands) return Vector4.zero;
    return new Vector4(FallenTrees.ClassStartsBp[2] / 10000f, 0f, 0f, 0f);
  }

  private bool Fronds(string species) =>
    species != null && site?.Directory != null && (forms ??= new SpeciesCatalog(site)).Get(species)?.form == "palm";

  private bool KeepsSprays(string species)
  {
    if (species == null || site?.Directory == null) return false;
    var form = (forms ??= new SpeciesCatalog(site)).Get(species)?.form;
    return form == "shrub" || form == "spreading-shrub";
  }

  /// <summary>
  /// Shifts held timers first, then advances razed cuts and prunes dust. Tree work runs only when
  /// trees exist, and is timed only while felled trees exist.
  /// </summary>
  public void Tick(float deltaTime)
  {
    using (PerfMarkers.DeadTrees.Auto())
    {
      var t = now();
      heldMs = HoldFalls && !double.IsNaN(lastTickMs) ? Math.Max(0d, t - lastTickMs) : 0d;
      lastTickMs = t;
      if (razed.Count > 0) TickRazed(deltaTime);
      if (dusts.Count > 0) PruneDusts();
      if (trees.Count == 0) return;
      var timed = felled.Count > 0;
      var start = timed ? Stopwatch.GetTimestamp() : 0L;
      TickTrees(deltaTime);
      if (timed) fellWork += Stopwatch.GetTimestamp() - start;
    }
  }

  /// <summary>
  /// Ticks moving visuals, falls and felled logs, then re-shows every tree once nextAt is reached.
  /// </summary>
  private void TickTrees(float deltaTime)
  {
    foreach (var tree in trees.Values)
    {
      var visual = tree.visual;
      if (visual != null && visual.Moving) visual.Tick(deltaTime);
    }
    if (falling.Count > 0) TickFalls(deltaTime);
    if (felled.Count > 0) TickFelled(deltaTime);
    var t = now();
    if (t < nextAt) return;
    nextAt = double.PositiveInfinity;
    foreach (var tree in trees.Values) Show(tree, t);
  }

  /// <summary>
  /// Registers the standing crown under a key made from the id, or removes it when the tree isn't
  /// standing.
  /// </summary>
  private void ShowCrown(Tree tree, bool standing)
  {
    if (Crowns == null) return;
    if (standing && tree.visual != null && tree.visual.StandingCrown(out var crown, out var reach))
    {
      Crowns.Set(tree.crownKey ??= "dead:" + tree.id, crown, reach, tree.visual);
      return;
    }
    if (tree.crownKey != null)
    {
      Crowns.Remove(tree.crownKey);
      tree.crownKey = null;
    }
  }

  /// <summary>
  /// Removes the entry and everything it draws. Felled trees also leave the felled list.
  /// </summary>
  private void Drop(string id)
  {
    if (!trees.Remove(id, out var tree)) return;
    lyingLogs.Remove(tree.id);
    ShowCrown(tree, false);
    RemoveDust(tree.id);
    tree.visual?.Destroy();
    tree.visual = null;
    tree.stump?.Destroy();
    tree.stump = null;
    ResetFall(tree);
    if (tree.felled) felled.Remove(tree);
  }

  /// <summary>
  /// Destroys every visual, stump, part and razed cut, and empties all lists.
  /// </summary>
  public void Clear()
  {
    foreach (var tree in trees.Values)
    {
      lyingLogs.Remove(tree.id);
      ShowCrown(tree, false);
      tree.visual?.Destroy();
      tree.stump?.Destroy();
      DropParts(tree);
    }
    trees.Clear();
    falling.Clear();
    felled.Clear();
    foreach (var cut in razed) cut.visual?.Destroy();
    razed.Clear();
    dusts.Clear();
  }

  public IReadOnlyList<DustCloud> Dusts => dusts;
  public double Now => now();
  public int RazedCount => razed.Count;
  public int DustTotal { get; private set; }
  public int DustsCapped { get; private set; }

  /// <summary>
  /// Starts a razed cut that slumps and then raises dust. The visual is owned from here on and
  /// destroyed by EndRazed. Refused beyond the razed cap.
  /// </summary>
  public bool Dust(string id, PlantVisual visual)
  {
    if (!DustOn || id == null || visual == null || vegetation == null || visual.CurrentPose < 0f || visual.BakedSpecies == null) return false;
    if (razed.Count >= (QualityTier.Mobile ? MaxRazedMobile : MaxRazed))
    {
      DustsCapped++;
      return false;
    }
    var height = Mathf.Max(0.1f, visual.DrawnHeight);
    var t = now();
    var slumpMs = SlumpSeconds(height) * 1000d;
    var dustMs = DustSeconds(height) * 1000d;
    visual.Woken = null;
    visual.HoldPose(visual.CurrentPose);
    // The slump share rises from 0 at 0.25 m to 1 at 1.5 m.
    var slump = Mathf.Clamp01((height - 0.25f) / 1.25f);
    var look = new DeadLook(DeadPhase.Razed, t, 0d, 0f, new Vector4(slump, 0f, 0f, 0f), Color.black, Color.black, 1f, false,
      0f, 0d, 0d, (float)slumpMs, 0d, 0f, default(Vector2), false).WithDust(t + slumpMs, dustMs);
    visual.SetDead(look, null, 0f, 0f);
    // The cut ends at slump plus dust plus wisp time, or at the RazedMaxMs deadline, whichever
    // comes first.
    razed.Add(new Razed { id = id, visual = visual, look = look, endAt = t + slumpMs + dustMs + WispEndMs, deadline = t + RazedMaxMs });
    DustTotal++;
    var foot = visual.Position;
    dusts.Add(new DustCloud
    {
      Leaf = TimberEffects.LeafColor(visual.Species),
      BarkTile = visual.BarkTexture,
      Id = id,
      Foot = foot,
      Tip = foot + Vector3.up * Mathf.Max(0.1f, 0.55f * height),
      Radius = Mathf.Clamp(0.6f * height, 0.5f, 2.5f),
      Height = height,
      AtMs = t + slumpMs,
      Ms = dustMs,
      Lying = false
    });
    return true;
  }

  /// <summary>
  /// Raises dust right away over a standing cut. A stump-leaving species with a cut below the drawn
  /// height has that height passed negated to SetDead, and the dust rises from the cut.
  /// </summary>
  public bool DustStanding(string id, PlantVisual visual, JObject record)
  {
    if (!DustOn || id == null || visual == null || record == null || vegetation == null || visual.CurrentPose < 0f
        || visual.BakedSpecies == null)
      return false;
    if (razed.Count >= (QualityTier.Mobile ? MaxRazedMobile : MaxRazed))
    {
      DustsCapped++;
      return false;
    }
    var height = Mathf.Max(0.5f, visual.DrawnHeight);
    var t = now();
    var dustMs = DustSeconds(height) * 1000d;
    visual.Woken = null;
    visual.HoldPose(visual.CurrentPose);
    var look = new DeadLook(DeadPhase.Razed, t, 0d, 0f, Vector4.zero, Color.black, Color.black, 1f, false,
      0f, 0d, 0d, 0f, 0d, 0f, default(Vector2), false).WithDust(t, dustMs);
    var cut = site != null && LeavesStump((string)record["species"]) ? StumpHeight(record, site) : 0f;
    visual.SetDead(look, null, cut > 0f && cut < height ? -cut : 0f, 0f);
    razed.Add(new Razed { id = id, visual = visual, look = look, endAt = t + dustMs + WispEndMs, deadline = t + RazedMaxMs });
    DustTotal++;
    var foot = visual.Position;
    dusts.Add(new DustCloud
    {
      Leaf = TimberEffects.LeafColor(visual.Species),
      BarkTile = visual.BarkTexture,
      Id = id,
      Foot = foot + Vector3.up * cut,
      Tip = foot + Vector3.up * height,
      Radius = Mathf.Clamp(0.35f * height, 0.5f, 4f),
      Height = height,
      AtMs = t,
      Ms = dustMs,
      Lying = false
    });
    return true;
  }

  /// <summary>
  /// While held, looks, ends and dust start times are moved forward by the held time, so the cut
  /// pauses.
  /// </summary>
  private void TickRazed(float deltaTime)
  {
    var t = now();
    for (var i = razed.Count - 1; i >= 0; i--)
    {
      var cut = razed[i];
      if (HoldFalls)
      {
        var held = heldMs;
        cut.look = cut.look.Shifted(held);
        cut.endAt += held;
        cut.visual?.SetDead(cut.look, null, cut.visual.StumpHeight, 0f);
        foreach (var dust in dusts)
          if (dust.Id == cut.id) dust.AtMs += held;
      }
      if (cut.visual == null || t >= cut.endAt || t >= cut.deadline) EndRazed(i);
    }
  }

  /// <summary>
  /// Destroys the cut's visual and removes its dust.
  /// </summary>
  private void EndRazed(int index)
  {
    var cut = razed[index];
    cut.visual?.Destroy();
    cut.visual = null;
    razed.RemoveAt(index);
    RemoveDust(cut.id);
  }

  /// <summary>
  /// Hinge logs that keep their size use the drawn height. Otherwise the record's laid length is
  /// used.
  /// </summary>
  public static float LaidLength(float rules, float drawn, bool keepsSize) => keepsSize ? drawn : rules;

  private static float LaidLength(Tree tree, FallenLogPose.Fall laid) =>
    LaidLength(laid.Length, tree.height, tree.hinged && tree.visual != null && tree.visual.KeepsLogSize);

  /// <summary>
  /// Dust lies along the posed rig from foot to tip, or along the laid direction on the ground.
  /// Without a cell or record no cloud is added.
  /// </summary>
  private void StartDust(Tree tree, double t)
  {
    var height = tree.hinged ? tree.height : Mathf.Max(1f, tree.tipStanding.y - tree.foot.y);
    tree.dustAt = t;
    tree.dustMs = FelledDustSeconds(height) * 1000d;
    ShowDust(tree);
    Vector3 foot, tip;
    if (!tree.hinged && tree.pose != null && tree.tip >= 0 && 2 * tree.tip + 1 < tree.pose.Length)
    {
      foot = tree.foot;
      tip = PosedPoint(tree, tree.tip, tree.tipStanding);
    }
    else if (tree.cell != null && tree.record != null)
    {
      var laid = FallenLogPose.Fall.Of(site, tree.cell, tree.record);
      var length = LaidLength(tree, laid);
      var end = laid.Base + laid.Direction * (length > 0f ? length : height);
      foot = SiteFrame.ToUnity(laid.Base.x, groundY(laid.Base.x, laid.Base.y), laid.Base.y);
      tip = SiteFrame.ToUnity(end.x, groundY(end.x, end.y), end.y);
    }
    else
    {
      return;
    }
    // Any earlier cloud for the id is removed, so each tree has one.
    RemoveDust(tree.id);
    dusts.Add(new DustCloud
    {
      Leaf = TimberEffects.LeafColor(tree.visual?.Species),
      BarkTile = tree.visual?.BarkTexture,
      Id = tree.id,
      Foot = foot,
      Tip = tip,
      Radius = Mathf.Clamp(0.3f * height, 0.5f, 4f),
      Height = height,
      AtMs = tree.dustAt,
      Ms = tree.dustMs,
      Lying = true
    });
  }

  /// <summary>
  /// Re-applies looks so they pick up the dust timing. While held, matching clouds take the moved
  /// start.
  /// </summary>
  private void ShowDust(Tree tree)
  {
    if (tree.visual != null) ShowFall(tree, FallenTrees.Phase.Log);
    if (tree.stump != null) ShowStump(tree, FallenTrees.Phase.Log);
    if (HoldFalls)
    {
      foreach (var dust in dusts)
        if (dust.Id == tree.id) dust.AtMs = tree.dustAt;
    }
  }

  private void RemoveDust(string id)
  {
    for (var i = dusts.Count - 1; i >= 0; i--)
      if (dusts[i].Id == id) dusts.RemoveAt(i);
  }

  /// <summary>
  /// Clouds are removed 500 ms after their dust ends.
  /// </summary>
  private void PruneDusts()
  {
    var t = now();
    for (var i = dusts.Count - 1; i >= 0; i--)
      if (t > dusts[i].AtMs + dusts[i].Ms + 500d) dusts.RemoveAt(i);
  }

  private SpeciesCatalog forms;

  /// <summary>
  /// Fraction of the dust time after which cut and stub ends hide.
  /// </summary>
  public const double BreakEndsGoAt = 0.8;

  /// <summary>
  /// Per-tree state shared by reading, showing, falling and felling. A value of -1 or NaN marks a
  /// field as not yet set.
  /// </summary>
  private sealed class Tree
  {
    public string id;
    public string hex;
    public string species;
    public JObject record;
    public SiteData.Cell cell;
    public FallenTrees.Times times;
    public PlantVisual visual;
    public float stagePose;
    /// <summary>
    /// Compared with the view's stamp to find trees missing from the last Apply.
    /// </summary>
    public int seen;
    public bool sawStanding;
    public string crownKey;
    public Fall fall;
    public FallMotion motion;
    public float played;
    public Vector4[] pose;
    public FallBindRig rig;
    public Vector3 foot;
    public float reach;
    public FallenLogParts parts;
    public LogCutEnd cutEnd;
    public LogCutEnd stubEnd;
    public bool felled;
    public PlantVisual stump;
    public bool stumpWaits;
    public float footMeters;
    public float stumpHeight;
    public Vector4[] restPose;
    public Vector3 tipStanding;
    public bool crashed;
    public bool cracked;
    public bool hinged;
    public int startFrame;
    public double startMs;
    public HingeFall hinge;
    public float height;
    public float drop;
    public Vector2[] hingeRim;
    public float breakHeight;
    /// <summary>
    /// The dictionary key when it differs from id, as for the felled key or a re-keyed map fell.
    /// </summary>
    public string key;
    public bool recordStump;
    public int? stumpVariant;
    public double dustMs;
    /// <summary>
    /// The pose to ease from while dying. Below zero, no easing is pending.
    /// </summary>
    public float fromPose = -1f;
    /// <summary>
    /// Seconds at rest for felled logs. Below zero, not counting.
    /// </summary>
    public float rested = -1f;
    public int tip = -1;
    public float share = 1f;
    public float off = 1f;
    public float stumpTop = float.NaN;
    /// <summary>
    /// The fraction along the lowest body where a saw cut lies. Below zero, no cut.
    /// </summary>
    public float cutAlong = -1f;
    /// <summary>
    /// The time dust started. NaN until it starts.
    /// </summary>
    public double dustAt = double.NaN;
    public double crashedAt = double.NaN;
  }

  /// <summary>
  /// Read by effects through Dusts. AtMs and Ms set when the cloud plays, and Lying marks dust
  /// along a fallen log.
  /// </summary>
  public sealed class DustCloud
  {
    public string Id;
    public Vector3 Foot;
    public Vector3 Tip;
    public Color Leaf;
    public Texture BarkTile;
    public float Radius;
    public float Height;
    public double AtMs;
    public double Ms;
    public bool Lying;
  }

  /// <summary>
  /// A razed cut in progress, ended at endAt or deadline.
  /// </summary>
  private sealed class Razed
  {
    public string id;
    public PlantVisual visual;
    public DeadLook look;
    public double endAt;
    public double deadline;
  }

  /// <summary>
  /// None is undecided; Wait means the motion is computing; Play is animating; Rest means finishing
  /// without playing; Still has settled; Lay uses the static laid pose; Hinge is the scripted fall.
  /// </summary>
  public enum Fall
  {
    None,
    Wait,
    Play,
    Rest,
    Still,
    Lay,
    Hinge
  }
}
}
