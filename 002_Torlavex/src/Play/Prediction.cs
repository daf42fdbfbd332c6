// Local prediction of a player's mutation: one handler per action type,
// applied to a copy of the loaded world so the cues show at once. The server
// writes the true record; when in doubt `Apply` returns a reason and the wait
// for the authority happens.

using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Net;
using Torlavex.World;
using static Torlavex.Play.SiteRules;

namespace Torlavex.Play {
public static partial class Prediction {
  /// <summary>
  /// When the world's plant.growthSixteenths equals this value, Plant writes no growthSixteenths on
  /// the new record; any other value is stored on the record.
  /// </summary>
  const long GodGrowthSixteenths = 16L;
  /// <summary>
  /// Fertilize compares fertilizer.growthSixteenths with this value: if they are equal it removes
  /// fertilizerSixteenths from the cell, and otherwise it writes the configured value there.
  /// </summary>
  const long GodFertilizerSixteenths = 32L;
  /// <summary>
  /// Upper bound on one species' total seeds after a Deposit, and on the seedCount a pickseed
  /// action may name; a larger request is refused rather than clamped.
  /// </summary>
  const long MaxSeedUnits = 1000000000L;
  /// <summary>
  /// Shoo refuses an ids list longer than this as invalid-goats before it touches any animal.
  /// </summary>
  const int MaxGoats = 1024;

  /// <summary>
  /// Per-call inputs shared by every handler. Site resolves cell indexes through CellOf and is
  /// dereferenced without a null check there, so it must be set. NowMs is wall-clock milliseconds,
  /// and most handlers floor it to a whole long before writing timestamps or reading materials.
  /// </summary>
  public sealed class Context {
    public SiteData Site;
    public SpeciesCatalog Catalog;
    public CellLocator Locator;
    public double NowMs;
    // Seeds already promised to earlier accepted actions, per species; they
    // are not plantable a second time.
    public Func<string, long> ReservedSeeds;
    // True when the action is a queued job's; the job-only actions refuse
    // otherwise.
    public bool JobItem;
  }

  /// <summary>
  /// Outcome of one prediction. A null Reason means the change was written to the world. The
  /// collect fields feed the cues: Collected is the sum of deposited seeds, and CollectedSpecies
  /// becomes "" once seeds from more than one species were taken.
  /// </summary>
  public sealed class Result {
    public string Reason;
    /// <summary>
    /// Set when a plant action spends its seed but adds no plant record: either the world has no
    /// nextPlantId, or a tree's crown plan is not Known.
    /// </summary>
    public bool SeedOnly;
    public int Collected;
    public string CollectedSpecies;
    /// <summary>
    /// Set only by the filtered and species-set sweeps through CollectFound. Plain and wild
    /// collects leave it false.
    /// </summary>
    public bool CollectFiltered;
    public int CollectedPlants;
    /// <summary>
    /// The plan's skipped count, copied only when a filtered sweep succeeds.
    /// </summary>
    public int Skipped;
    /// <summary>
    /// Ids of the plant records Plant created, in creation order; Plant adds at most one per call.
    /// </summary>
    public readonly List<string> AddedPlants = new List<string>();
    public bool Applied => Reason == null;
  }

  /// <summary>
  /// Caches data across many PlantHexRefusal calls over one world state. Posts and Removed are
  /// built lazily on first use. TutorialRead separates "not looked up yet" from "looked up and
  /// found none", so a null tutorial is still fetched only once. Reuse a cache only while the
  /// world's posts, canopies and tutorial are unchanged.
  /// </summary>
  public sealed class PlantCheckCache {
    public HashSet<string> Posts;
    public HashSet<string> Removed;
    public bool TutorialRead;
    public Tutorial Tutorial;
  }

  /// <summary>
  /// Action types this class predicts for ordinary actions. Apply also dispatches weed, pickseed,
  /// guard, unguard and mulch, which are missing here because Apply refuses them unless the action
  /// belongs to a queued job. Lookups use ordinal comparison, so the case must match exactly.
  /// </summary>
  public static readonly HashSet<string> Types = new HashSet<string>(StringComparer.Ordinal) {
    "plant",
    "fertilize",
    "raze",
    "post.add",
    "post.remove",
    "fence.connect",
    "fence.remove",
    "fence.mend",
    "shoo",
    "plant.move",
    "seed.collect",
    "seed.process",
    "seed.process.cancel",
    "seed.withdraw",
    "seed.deposit",
    "seed.discard",
    "debug.goats.tune",
    "compost.set",
    "compost.speed",
    "chipper.set",
    "decor.place",
    "decor.remove",
    "decor.edit",
    "decor.collect",
    "ribbon.set",
    "flag.place",
    "flag.remove"
  };

  /// <summary>
  /// False only for plant.move and decor.edit; every other type, including unknown ones, counts as
  /// writing fields.
  /// </summary>
  public static bool WritesFields(string type) => type != "plant.move" && type != "decor.edit";

  /// <summary>
  /// Mutates the world passed in. The steps run in this order: the job-only gate, tutorial locks,
  /// the config read and materials snapshot, dispatch to one handler, then settlement of the
  /// snapshot only if the handler succeeded. Any exception is reported and turns into
  /// not-predicted. Writes made before the throw stay in the world object, so on any non-null
  /// Reason the caller should not trust the world's contents.
  /// </summary>
  public static Result Apply(JObject world, JObject action, Context context) {
    var result = new Result();
    // Declared outside the try so the catch block can report the type even when the failure
    // happened after it was read.
    string actionType = null;
    try {
    actionType = (string)action["type"];
    // Weeding, picking, guarding and mulching happen only as queued jobs.
    if ((actionType == "weed" || actionType == "pickseed" || actionType == "guard" || actionType == "unguard" || actionType == "mulch") && !context.JobItem) {
      result.Reason = "job-only-action";
      return result;
    }
    // A hex inside a tutorial's locked area refuses the area actions.
    if (Tutorial.AreaActions.Contains(actionType)) {
      // If the cell is unknown or belongs to a neighbour's pasture, the lock check is skipped; the
      // handler then refuses with its own reason.
      var sight = CellOf(context, (string)action["cell"]);
      if (sight != null && sight.pasture == null) {
        var sayer = Tutorial.Of(context.Site, world);
        if (sayer != null && sayer.Locked(sight.index, actionType)) { result.Reason = "area-locked"; return result; }
      }
    }
    // Removing a line refuses when either end lies in a locked area.
    if (actionType == "fence.remove") {
      var decree = Tutorial.Of(context.Site, world);
      // The raw from and to strings go to Locked unchecked; a null end is passed through as null.
      if (decree != null && (decree.Locked((string)action["from"], actionType) || decree.Locked((string)action["to"], actionType))) {
        result.Reason = "area-locked";
        return result;
      }
    }
    // bill holds a materials snapshot taken before the handler runs. Apply settles it against the
    // world afterwards, using values and extendedGameplay, only when the handler returned null.
    Materials.Fences bill = null;
    IReadOnlyDictionary<string, long> values = null;
    // Starts true so that action types outside the config list below never depend on the God flag.
    bool extendedGameplay = true;
    if (actionType == "post.add" || actionType == "fence.connect" || actionType == "post.remove" || actionType == "fence.remove" || actionType == "raze" || actionType == "fertilize" || actionType == "compost.set" || actionType == "compost.speed" || actionType == "chipper.set") {
      // Read once for the listed types and passed on to the compost, speed and chipper handlers. A
      // missing config refuses before any handler runs.
      values = GameplayConfig.WorldValues(world);
      if (values == null) { result.Reason = "gameplay-config-missing"; return result; }
      extendedGameplay = GameplayConfig.God(world);
      // Fertilize and the compost, speed and chipper settings never take a snapshot. Fence and
      // raze actions take one unless the world is in God mode with all three fence wood values at
      // zero. Example: God true with buildWood 0, refundWood 0 and brokenRefundWood 0 gives a null
      // bill, so no Settle happens.
      if (actionType != "fertilize" && actionType != "compost.set" && actionType != "compost.speed" && actionType != "chipper.set" && (!extendedGameplay || values["fence.buildWood"] != 0 || values["fence.refundWood"] != 0 || values["fence.brokenRefundWood"] != 0)) bill = Materials.Before(world);
    }
    string reason;
    switch (actionType) {
      case "plant":      reason = Plant(world, action, context, result); break;
      case "fertilize":  reason = Fertilize(world, action, context); break;
      case "raze":       reason = Raze(world, action, context); break;
      case "weed":       reason = Weed(world, action, context); break;
      case "pickseed":   reason = PickSeed(world, action, context); break;
      case "guard":      reason = Guard(world, action, context); break;
      case "unguard":    reason = Unguard(world, action, context); break;
      case "mulch":      reason = Mulch(world, action, context); break;
      // A single post is built as a one-cell fence with from == to, which Fence refuses as
      // lone-post outside God mode. A pasture cell is refused before Fence is called.
      case "post.add":   reason = CellOf(context, (string)action["cell"])?.pasture != null
          ? "neighbor-pasture"
          : Fence(world, (string)action["cell"], (string)action["cell"], false, context); break;
      case "fence.connect": reason = Fence(world, (string)action["from"], (string)action["to"], (bool?)action["long"] == true, context); break;
      // With lone=true, the post is refused if any segment key, split on '|', names the cell.
      // Otherwise RemovePost drops the post together with every segment and broken piece that
      // touches it.
      case "post.remove": reason = (bool?)action["lone"] == true && Strings(world["fenceSegments"])
          .Any(s => s.Split('|').Contains((string)action["cell"]))
        ? "post-connected" : RemovePost(world, (string)action["cell"]); break;
      case "fence.remove": reason = RemoveLine(world, (string)action["from"], (string)action["to"], (bool?)action["lonePosts"] == true); break;
      case "fence.mend": reason = Mend(world, (string)action["from"], (string)action["to"], context); break;
      case "shoo":       reason = Shoo(world, action, context); break;
      case "plant.move": reason = Move(world, action, context); break;
      // The checks run in this order: the cell, the pasture, a corrupt `all`, then onlySpecies,
      // filter, wild, and finally a plain collect. An action carrying both onlySpecies and filter
      // therefore reaches CollectSpeciesSet, which refuses it.
      case "seed.collect": {
        var cell = CellOf(context, (string)action["cell"]);
        reason = cell == null ? "outside-play-area"
          : cell.pasture != null ? "neighbor-pasture"
          : BadCollectAll(action) ? "invalid-seed-target"
          : action["onlySpecies"] != null ? CollectSpeciesSet(world, action, context, result)
          : action["filter"] != null ? CollectFiltered(world, action, context, result)
          : action["wild"] != null ? CollectWild(world, action, context, result)
          : Collect(world, action, context, result);
        break;
      }
      case "compost.set": reason = SetCompost(world, action, context, values); break;
      case "chipper.set": reason = SetChipper(world, action, context, values); break;
      case "decor.place": reason = PlaceDecor(world, action, context); break;
      case "decor.remove":
      case "decor.edit":
      case "decor.collect":
        // Removal, edit and collect of decorations pass a null seed pool; only a placed plant
        // decoration draws seeds.
        reason = Decor.Predict(world, Cells(world), action, context.Site, context.Catalog, CellOf(context, (string)action["cell"]), null);
        break;
      // Applies locally only when no other plant's tag has to be pruned;
      // otherwise the authority decides.
      case "ribbon.set": reason = Ribbons.NeedsPrune(world, action) ? "not-predicted" : Ribbons.Apply(world, action); break;
      case "flag.place":
      case "flag.remove":
        // PlanFlags receives a predicate that is true only for indexes inside the play area.
        reason = PlanFlags.Apply(world, action, index => CellOf(context, index) != null);
        break;
      case "compost.speed": reason = SetCompostSpeed(world, action, context, values); break;
      case "debug.goats.tune": reason = GoatTuning.Apply(world, action); break;
      case "seed.process": case "seed.process.cancel": case "seed.withdraw":
      case "seed.deposit": case "seed.discard":
        // This branch is not in the config list above, so it reads the values itself. The
        // catalog's species ids are passed as an ordinal set, and the time is the floored wall
        // clock.
        var bankValues = GameplayConfig.WorldValues(world);
        reason = bankValues != null
          ? SeedBench.Apply(world["seedBank"] as JObject, action, (long)Math.Floor(context.NowMs), bankValues,
              new HashSet<string>(context.Catalog.Species.Select(s => s.id), StringComparer.Ordinal))
          : "gameplay-config-missing";
        break;
      default:           reason = "not-predicted"; break;
    }
    result.Reason = reason;
    // Settlement runs only after a successful handler and only when a snapshot was taken, at the
    // floored wall-clock time.
    if (result.Reason == null && bill != null) Materials.Settle(world, bill, values, extendedGameplay, (long)Math.Floor(context.NowMs));
    } catch (Exception error) {
      // Prefers the type already read. If the throw happened before that point, ActionTypeOf
      // re-reads it without throwing again.
      ReportException("Apply", string.IsNullOrEmpty(actionType) ? ActionTypeOf(action) : actionType, error);
      result.Reason = "not-predicted";
    }
    return result;
  }

  /// <summary>
  /// The writable cell map that every handler reads and modifies.
  /// </summary>
  static JObject Cells(JObject world) => WorldCells.Writable(world);

  /// <summary>
  /// Has two paths. An action with from or fromN moves an existing decoration, after checking both
  /// the target and origin cells. Otherwise a new decoration is placed, and a plant decoration
  /// spends one seed of its species only after Decor.Predict accepts it.
  /// </summary>
  static string PlaceDecor(JObject world, JObject action, Context context) {
    var cell = CellOf(context, (string)action["cell"]);
    if (action["from"] != null || action["fromN"] != null) {
      if (cell == null) return "outside-play-area";
      if (cell.pasture != null) return "neighbor-pasture";
      // from must be a string, and fromN must be an integer of at least 1.
      if (action["from"]?.Type != JTokenType.String || !Decor.IsInt(action["fromN"], out var wasIndex) || wasIndex < 1) return "decor-invalid";
      var origin = CellOf(context, (string)action["from"]);
      if (origin == null) return "outside-play-area";
      if (origin.pasture != null) return "neighbor-pasture";
      var sight = Tutorial.Of(context.Site, world);
      // The origin is checked against the decor.remove lock because a move takes the decoration
      // away from that cell.
      if (sight != null && sight.Locked(origin.index, "decor.remove")) return "area-locked";
      return Decor.PredictMove(world, Cells(world), action, context.Site, context.Catalog, cell, origin);
    }
    long? pooled = null;
    // A plant decoration draws one seed of its species from the bank; seeds
    // already promised elsewhere do not count as plantable.
    string speciesId = action["species"]?.Type == JTokenType.String ? (string)action["species"] : null;
    // A plant decoration needs a string item found in Decor.Catalog and flagged IsPlant, plus a
    // species the catalog knows. Anything else takes the plain placement path.
    bool makingPlant = action["item"]?.Type == JTokenType.String
      && Decor.Catalog.TryGetValue((string)action["item"], out var held) && held.IsPlant
      && context.Catalog.Get(speciesId) != null;
    if (makingPlant) {
      var bank = world["seedBank"] as JObject;
      long at = (long)Math.Floor(context.NowMs);
      long half = SiteRules.FreshHalfLife(world);
      // The reservation check reads the later of the wall clock and the world's simulatedAt.
      long now = Math.Max(at, (long?)world["simulatedAt"] ?? at);
      // If fewer than one plantable seed remains after reservations at the later clock, spare is
      // 0. Otherwise it is the plantable count at wall time. Example: 3 plantable seeds with 3
      // reserved gives spare 0, and Decor.Predict decides what a zero pool means.
      long spare = context.ReservedSeeds != null
        && JobSchedule.PlantableSeeds(bank, speciesId, now, half) - context.ReservedSeeds(speciesId) < 1
        ? 0
        : JobSchedule.PlantableSeeds(bank, speciesId, at, half);
      var baulk = Decor.Predict(world, Cells(world), action, context.Site, context.Catalog, cell, spare);
      if (baulk != null) return baulk;
      // Runs only after Predict accepted the placement; the boolean result of ConsumeSeed is not
      // checked here.
      ConsumeSeed(bank, speciesId, at, half);
      return null;
    }
    return Decor.Predict(world, Cells(world), action, context.Site, context.Catalog, cell, pooled);
  }

  /// <summary>
  /// Returns null for a null index or one missing from the site's cell table, which callers report
  /// as outside-play-area.
  /// </summary>
  static Torlavex.World.SiteData.Cell CellOf(Context context, string index) =>
    index != null && context.Site.CellsByIndex.TryGetValue(index, out var found) ? found : null;

  /// <summary>
  /// PlantCheck runs first with the same refusals the preview uses. The plant then either spends a
  /// seed without a record (SeedOnly) or spends one and appends a new tree or ground-cover record
  /// to the cell.
  /// </summary>
  static string Plant(JObject world, JObject action, Context context, Result result) {
    var checkCell = PlantCheck(world, action, context, out var cell, out var speciesId, out var species, out var plan, out var radii);
    if (checkCell != null) return checkCell;
    var values = GameplayConfig.WorldValues(world);
    if (values == null) return "gameplay-config-missing";

    var cells = Cells(world);
    var cellState = cells[cell.index] as JObject;
    var bank = world["seedBank"] as JObject;
    long now = (long)Math.Floor(context.NowMs);
    long halfLife = SiteRules.FreshHalfLife(world);
    // plan is null when the world has no nextPlantId, because PlantCheck skips planning then. A
    // ground cover with a plan always gets a record; a tree whose plan is not Known only spends
    // the seed.
    if (plan == null || (!species.isGroundCover && !plan.Known)) return SeedOnly(bank, speciesId, result, now, halfLife);
    // The seed is consumed before the id counter moves, so "no-seeds" leaves nextPlantId
    // untouched.
    if (!ConsumeSeed(bank, speciesId, now, halfLife)) return "no-seeds";
    // A non-null plan implies nextPlantId exists. Example: nextPlantId 41 gives "plant-41" and
    // stores 42.
    long rawId = (long)world["nextPlantId"];
    string plantId = $"plant-{rawId}";
    world["nextPlantId"] = rawId + 1;
    var record = new JObject {
      ["id"] = plantId,
      ["species"] = speciesId,
      ["growth"] = 1,
      ["growthAge"] = 0,
      ["plantedAt"] = (long)Math.Round(context.NowMs),
      ["establishment"] = new JObject { ["version"] = 1, ["origin"] = "player" }
    };
    if (!species.isGroundCover) {
      // A plan without a position puts the tree at (0, 0).
      var (x, z) = plan.Position ?? (0d, 0d);
      record["position"] = new JObject { ["x"] = x, ["z"] = z };
      record["proportionalScale"] = plan.Scale;
      record["heightFactor"] = 1;
      // birthStageCap falls back to 3 when the plan gives no stage.
      record["birthStageCap"] = plan.Stage ?? 3;
      var envelope = new JObject();
      // The envelope copies plan.Radii at indexes 3, 4 and 5 under string keys; Radii must hold at
      // least six entries.
      envelope["3"] = plan.Radii[3];
      envelope["4"] = plan.Radii[4];
      envelope["5"] = plan.Radii[5];
      record["crownEnvelope"] = new JObject {
        ["version"] = 1,
        ["contentRevision"] = radii?.contentRevision,
        ["stageRadiiMeters"] = envelope,
        ["scalingRule"] = "fixed-young-smoothstep-v1",
      };
      // A tree planted on a trunk records its host.
      if (plan.Host != null) record["hostTrunk"] = plan.Host;
    }
    // Deterministic from the id and species, so the same plant always faces the same way.
    record["rotation"] = Rotation(plantId, speciesId);
    // A missing randomSeed falls back to a fixed constant. The unchecked cast keeps the low 32
    // bits, so the colours stay deterministic for a given world seed and plant id.
    long seed = (long?)world["randomSeed"] ?? 1592598566;
    string tint = SiteRules.SeedlingLeafColor(unchecked((uint)seed), species, plantId);
    if (tint != null) record["leafColor"] = tint;
    string repro = SiteRules.ReproColor(unchecked((uint)seed), species, plantId, null);
    if (repro != null) record["reproColor"] = repro;
    record["seeds"] = 0;
    record["seedProgress"] = 0;
    record["seedDropAt"] = null;
    // Status is read for the fixed region string "hawaii", not for the site's Region.
    record["regionStatus"] = species.Status("hawaii");
    long growth = values["plant.growthSixteenths"];
    if (growth != GodGrowthSixteenths) record["growthSixteenths"] = growth;
    // A cell with no state yet is created with an empty trees array and fertilized false. A state
    // without a plants object gets one on the next line.
    if (cellState == null) cells[cell.index] = cellState = new JObject { ["plants"] = new JObject { ["trees"] = new JArray() }, ["fertilized"] = false };
    var plants = cellState["plants"] as JObject ?? (JObject)(cellState["plants"] = new JObject { ["trees"] = new JArray() });
    if (species.isGroundCover) {
      // Creates the array when it is absent or not an array, replacing any other value under that
      // key.
      if (plants["groundCovers"] is not JArray covers) plants["groundCovers"] = covers = new JArray();
      covers.Add(record);
    } else {
      if (plants["trees"] is not JArray trees) plants["trees"] = trees = new JArray();
      trees.Add(record);
    }
    result.AddedPlants.Add(plantId);
    return null;
  }

  /* The same refusals Plant applies, read without writing anything, so a
     placement can be checked before it is sent. */
  static string PlantCheck(JObject world, JObject action, Context context, out Torlavex.World.SiteData.Cell cell, out string speciesId, out SpeciesCatalog.Entry species, out CrownSpace.Placement plan, out Torlavex.World.SiteData.CrownSpeciesEntry radii) {
    // Sets the outs first so every early return leaves them null.
    plan = null;
    radii = null;
    var hexRefusal = HexChecks(world, action, context, null, out cell, out speciesId, out species);
    if (hexRefusal != null) return hexRefusal;
    var bank = world["seedBank"] as JObject;
    // Crown planning happens only when the world tracks plant ids. Authored radii come from the
    // site's crownSpecies when present, the placement defaults to centered, and the host id is
    // passed through.
    if (world["nextPlantId"] != null) {
      radii = context.Site.crownSpecies != null && context.Site.crownSpecies.TryGetValue(speciesId, out var authored) ? authored : null;
      plan = CrownSpace.Plan(world, context.Site, cell, speciesId, species.isGroundCover, (string)action["placement"] ?? "centered", radii?.stageRadiiMeters, null, null, (string)action["host"]);
      if (plan.Reason != null) return plan.Reason;
    }
    long at = (long)Math.Floor(context.NowMs);
    // Same clock as PlaceDecor: the later of the floored wall time and simulatedAt.
    long now = Math.Max(at, (long?)world["simulatedAt"] ?? (long)Math.Floor(context.NowMs));
    // Two seed checks. The first subtracts the seeds reserved by earlier accepted actions at the
    // later clock; the second needs at least one plantable seed at wall time. Example: 2 plantable
    // with 2 reserved gives no-seeds, while 1 reserved passes to the wall-time check.
    if (context.ReservedSeeds != null && JobSchedule.PlantableSeeds(bank, speciesId, now, SiteRules.FreshHalfLife(world)) - context.ReservedSeeds(speciesId) < 1) return "no-seeds";
    return JobSchedule.PlantableSeeds(bank, speciesId, (long)Math.Floor(context.NowMs), SiteRules.FreshHalfLife(world)) >= 1 ? null : "no-seeds";
  }

  /* The hex-level refusals PlantCheck and PlantHexRefusal share; a cache
     keeps the fence posts across the samples of one sweep. */
  static string HexChecks(JObject world, JObject action, Context context, PlantCheckCache cache, out Torlavex.World.SiteData.Cell cell, out string speciesId, out SpeciesCatalog.Entry species) {
    // Refusals come in this order: outside-play-area, the placement word, a trunk placement
    // without a string host, an unknown species, the planting blocker, then a fallen log.
    species = null;
    speciesId = (string)action["species"];
    cell = CellOf(context, (string)action["cell"]);
    if (cell == null) return "outside-play-area";
    var placement = (string)action["placement"] ?? "centered";
    if (placement != "random" && placement != "centered" && placement != "trunk") return "invalid-placement";
    if (placement == "trunk" && action["host"]?.Type != JTokenType.String) return "invalid-placement";
    species = context.Catalog.Get(speciesId);
    if (species == null) return "unknown-species";
    var state = WorldCells.Hex(world, cell.index);
    // With a cache, the fence-post set is built once and reused for every sample. Without one, the
    // post list is scanned on every call.
    bool fenced = cache == null
      ? Strings(world["fencePosts"]).Contains(cell.index)
      : (cache.Posts ??= new HashSet<string>(Strings(world["fencePosts"]), StringComparer.Ordinal)).Contains(cell.index);
    string host = placement == "trunk" ? (string)action["host"] : null;
    // Besides the cell, hex state, fence and species, PlantingBlocker receives the standing dead
    // tree that FallenTrees finds for this state, site id, rule time and host.
    var kill = SiteRules.PlantingBlocker(cell, state, fenced, species,
      FallenTrees.StandingDead(state, context.Site?.siteId, FallenTrees.RuleTime(world), host));
    if (kill != null) return kill;
    // Without a Site the fallen-log check is skipped and the hex passes.
    if (context.Site == null) return null;
    long time = FallenTrees.RuleTime(world);
    // A host id that matches a stump is checked with LogOverStump; otherwise the general LogOver
    // runs with the host. Any non-null answer refuses as fallen-log.
    var stump = host == null ? null : FallenTrees.StumpsOf(state, context.Site.siteId, time).FirstOrDefault(plant => (string)plant["id"] == host);
    return (stump != null
      ? FallenTrees.LogOverStump(world, context.Site, cell.index, stump, time)
      : FallenTrees.LogOver(world, context.Site, cell.index, time, host)) != null
      ? "fallen-log" : null;
  }

  /* PlantCheck behind the tutorial lock, for the placement preview; a crash
     reads as not predicted. */
  public static string PlantRefusal(JObject world, JObject action, Context context) {
    // Checks the tutorial lock with a null action type first, then runs PlantCheck and discards
    // its outs. Nothing in the world is written on either path.
    try {
      var cell = CellOf(context, (string)action["cell"]);
      if (cell != null && cell.pasture == null) {
        var sayer = Tutorial.Of(context.Site, world);
        if (sayer != null && sayer.Locked(cell.index, null)) return "area-locked";
      }
      return PlantCheck(world, action, context, out _, out _, out _, out _, out _);
    } catch (Exception error) {
      ReportException("PlantRefusal", ActionTypeOf(action, "plant"), error);
      return "not-predicted";
    }
  }

  /// <summary>
  /// A cheaper per-hex refusal for sweeping many cells. It uses the cache for the tutorial, posts
  /// and removed canopies, and checks crown space only when the world has nextPlantId. cache must
  /// be non-null. An exception is reported and returns null, so the hex then shows no refusal.
  /// </summary>
  public static string PlantHexRefusal(JObject world, JObject action, Context context, PlantCheckCache cache) {
    try {
      var cell = CellOf(context, (string)action["cell"]);
      if (cell != null && cell.pasture == null) {
        if (!cache.TutorialRead) { cache.Tutorial = Tutorial.Of(context.Site, world); cache.TutorialRead = true; }
        if (cache.Tutorial != null && cache.Tutorial.Locked(cell.index, null)) return "area-locked";
      }
      var refusal = HexChecks(world, action, context, cache, out var targetCell, out _, out var species);
      if (refusal != null) return refusal;
      if (world["nextPlantId"] == null) return null;
      // Ground covers pass no removed-canopy set; trees read it from the cache, which builds it
      // once.
      return CrownSpace.HexRefusal(world, context.Site, targetCell, species.isGroundCover,
        (string)action["placement"] ?? "centered",
        species.isGroundCover ? null : (cache.Removed ??= CrownSpace.RemovedCanopies(world)),
        out _);
    } catch (Exception error) {
      ReportException("PlantHexRefusal", ActionTypeOf(action, "plant"), error);
      return null;
    }
  }

  static string ActionTypeOf(JObject action, string fallback = "unknown") {
    // Only a non-empty string type counts. A null action, a missing type or a non-string type
    // returns the fallback.
    return action?["type"] is JValue { Type: JTokenType.String } typed && !string.IsNullOrEmpty((string)typed) ? (string)typed : fallback;
  }

  /// <summary>
  /// Prefers the exception's TargetSite as "Type.Method". Otherwise it takes the first non-blank
  /// stack line, drops a leading "at " and the argument list. Example: "  at Foo.Bar (Int32 x)"
  /// gives "Foo.Bar". Returns "" when neither exists.
  /// </summary>
  static string ThrowSiteOf(Exception error) {
    if (error == null) return "";
    var method = error.TargetSite;
    if (method != null) {
      var declaring = method.DeclaringType?.Name;
      return string.IsNullOrEmpty(declaring) ? method.Name : declaring + "." + method.Name;
    }
    var stack = error.StackTrace;
    if (string.IsNullOrWhiteSpace(stack)) return "";
    int start = 0;
    while (start < stack.Length) {
      int break_ = stack.IndexOf('\n', start);
      int lineEnd = break_ < 0 ? stack.Length : break_;
      var line = stack.Substring(start, lineEnd - start).Trim();
      start = break_ < 0 ? stack.Length : break_ + 1;
      if (line.Length == 0) continue;
      if (line.StartsWith("at ", StringComparison.Ordinal)) line = line.Substring(3).TrimStart();
      int at = line.IndexOf('(', StringComparison.Ordinal);
      if (at > 0) line = line.Substring(0, at).TrimEnd();
      return line;
    }
    return "";
  }

  /// <summary>
  /// Keeps the first three non-blank lines joined with " | ". Anything past 550 characters is cut
  /// to 547 with "..." appended, so the result never exceeds 550.
  /// </summary>
  static string CompactStack(string stackTrace) {
    if (string.IsNullOrWhiteSpace(stackTrace)) return "";
    var lines = new List<string>(3);
    for (int start = 0; start < stackTrace.Length && lines.Count < 3;) {
      int break_ = stackTrace.IndexOf('\n', start);
      int lineEnd = break_ < 0 ? stackTrace.Length : break_;
      var line = stackTrace.Substring(start, lineEnd - start).Trim();
      start = break_ < 0 ? stackTrace.Length : break_ + 1;
      if (line.Length > 0) lines.Add(line);
    }
    if (lines.Count == 0) return "";
    var compact = string.Join(" | ", lines);
    const int maxBytes = 550;
    return compact.Length <= maxBytes ? compact : compact.Substring(0, maxBytes - 3) + "...";
  }

  /// <summary>
  /// Builds a colon-separated kind key and a one-line detail for FailureNotice. Example: kind
  /// "prediction:Apply:plant:NullReferenceException:Prediction.Plant". Line breaks in the message
  /// become spaces, so the detail stays on one line.
  /// </summary>
  static void ReportException(string method, string actionType, Exception error) {
    var action = string.IsNullOrEmpty(actionType) ? "unknown" : actionType;
    var errorType = error?.GetType().Name ?? "Exception";
    var site = ThrowSiteOf(error);
    var kindBuilder = "prediction:" + method + ":" + action + ":" + errorType;
    if (!string.IsNullOrEmpty(site)) kindBuilder += ":" + site;
    var kind = kindBuilder;

    var messageText = (string.IsNullOrWhiteSpace(error?.Message) ? "(no message)" : error.Message.Trim()).Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
    var stack = CompactStack(error?.StackTrace);
    var detailBuilder = "method=" + method + " action=" + action + " exception=" + errorType + ": " + messageText;
    if (!string.IsNullOrEmpty(stack)) detailBuilder += " stack=" + stack;
    var detail = detailBuilder;
    FailureNotice.Report(kind, "Client prediction failed in " + method + " (" + action + "); waiting for authority.", detail);
  }

  /* The group key a blocked cursor is drawn under: the kind of plant (or the
     unknown species) and the placement. */
  public static string PlantHexGroup(SpeciesCatalog catalog, string speciesId, string placement) {
    // Example: a known tree with centered placement gives "tree\ncentered"; an unknown id X with
    // random gives "species X\nrandom", so each unknown species gets its own group.
    var species = catalog.Get(speciesId);
    return (species != null ? species.isGroundCover ? "groundCover" : "tree" : "species " + speciesId)
      + "\n" + placement;
  }

  /// <summary>
  /// Spends the seed without adding a record and flags the result, so the cue can show a seed spent
  /// with no plant.
  /// </summary>
  static string SeedOnly(JObject bank, string speciesId, Result result, long now, long halfLife) {
    if (!ConsumeSeed(bank, speciesId, now, halfLife)) return "no-seeds";
    result.SeedOnly = true;
    return null;
  }

  /// <summary>
  /// Hashes "rotation-v1:" + plant id + ":" + species over UTF-16 code units, then mixes the bits
  /// further. Dividing the 32-bit result by 2^32 gives a value in [0, 1), so the angle always falls
  /// in [0, 2π) radians.
  /// </summary>
  public static double Rotation(string plantId, string speciesId) {
    uint hash = 2166136261u;
    string seed = "rotation-v1:" + plantId + ":" + speciesId;
    for (int i = 0; i < seed.Length; i++) { char ch = seed[i]; hash = unchecked((hash ^ ch) * 16777619u); }
    hash = unchecked((hash ^ (hash >> 16)) * 2246822507u);
    hash = unchecked((hash ^ (hash >> 13)) * 3266489909u);
    hash = unchecked(hash ^ (hash >> 16));
    return hash / 4294967296.0 * Math.PI * 2.0;
  }

  // Takes one seed: a legacy fresh count first, then the carried stock's
  // fresh seeds, then its dry ones.
  static bool ConsumeSeed(JObject bank, string species, long now, long halfLife) {
    // Only version-2 banks are spent from; a null bank or any other version returns false without
    // writing.
    if ((int?)bank?["version"] != 2) return false;
    // A positive legacy fresh count for the species is spent before any carried stock.
    if (bank["legacyFresh"]?[species] is JValue legacy && (long)legacy > 0) {
      bank["legacyFresh"][species] = (long)legacy - 1;
      return true;
    }
    var carried = SiteRules.CarriedStocks(bank).FirstOrDefault(stock => (string)stock["species"] == species);
    if (carried == null) return false;
    long fresh = SiteRules.Fresh(carried, now, halfLife);
    long dry = (long?)carried["dry"] ?? 0;
    long gifted = (long?)carried["giftedDry"] ?? 0;
    // A stock holding no fresh or dry seeds returns false and leaves the bank unchanged.
    if (fresh + dry <= 0) return false;
    if (fresh > 0) SiteRules.AddFresh(carried, -1, now, halfLife);
    else {
      carried["dry"] = dry - 1;
      // Keeps giftedDry no larger than the remaining dry count. Example: dry 5 and gifted 5 become
      // 4 and 4, while dry 5 and gifted 2 leave gifted at 2.
      if (gifted > dry - 1) carried["giftedDry"] = gifted - 1;
    }
    return true;
  }

  /// <summary>
  /// Refuses a non-version-2 bank, a negative amount, or a deposit that would push the species
  /// total past MaxSeedUnits. Zero succeeds without writing. Seeds go in as fresh at the given
  /// time.
  /// </summary>
  static bool Deposit(JObject bank, string species, long amount, long now, long halfLife) {
    if ((int?)bank?["version"] != 2 || amount < 0 || SeedBench.TotalSeeds(bank, species, now, halfLife) + amount > MaxSeedUnits) return false;
    if (amount == 0) return true;
    var stock = SiteRules.CarriedStocks(bank).FirstOrDefault(item => (string)item["species"] == species);
    if (stock == null) {
      var legacy = bank["pouch"] as JArray;
      // With no stock for the species, a legacy pouch entry without a species is reused and gets
      // stamped with this species below.
      stock = legacy?.OfType<JObject>().FirstOrDefault(item => item["species"] == null || item["species"].Type == JTokenType.Null);
    }
    var row = stock ?? new JObject { ["species"] = species, ["fresh"] = 0, ["dry"] = 0, ["giftedDry"] = 0 };
    // Only a brand-new row is appended to carried, and carried is created if missing. A reused
    // pouch entry stays where it is.
    if (stock == null) ((bank["carried"] as JArray) ?? (JArray)(bank["carried"] = new JArray())).Add(row);
    row["species"] = species;
    SiteRules.AddFresh(row, amount, now, halfLife);
    return true;
  }

  /// <summary>
  /// Returns null when the world has no gameplay config, and every collect then refuses with
  /// gameplay-config-missing. With all, collect.fractionBp is replaced by 10000.
  /// </summary>
  static (bool god, long fractionBp, long slotSeeds, long halfLife, long extraSeeds, long extraBp, long now, bool otherSeeds)? CollectRule(JObject world, long now, bool otherSeeds = false, bool all = false) {
    var values = GameplayConfig.WorldValues(world);
    return values == null ? null
      : (GameplayConfig.God(world), all ? 10000 : values["collect.fractionBp"], values["pouch.slotSeeds"], values["seeds.freshHalfLifeMs"], values["collect.extraSeeds"], values["collect.extraBp"], now, otherSeeds);
  }

  // `all` takes every held seed: an explicit true on the action, or the
  // tutorial's own rule.
  static bool CollectsAll(JObject world, JObject action, Context context) {
    // An explicit true wins. Otherwise the tutorial's CollectsAllSeeds applies, and false when
    // there is no tutorial.
    var flag = action["all"] as JValue;
    return flag != null && flag.Type == JTokenType.Boolean && (bool)flag
      ? true : Tutorial.Of(context.Site, world)?.CollectsAllSeeds ?? false;
  }

  // An `all` that is present but not an explicit true is corrupt.
  static bool BadCollectAll(JObject action) =>
    action["all"] != null && (!(action["all"] is JValue typed) || typed.Type != JTokenType.Boolean || !(bool)typed);

  static bool CollectsToOtherSeeds(JObject world, Context context) =>
    Tutorial.Of(context.Site, world)?.CollectsToOtherSeeds ?? false;

  // The take is limited by the pouch room; the extra share rides on top up
  // to the remaining room, and a full pouch takes none.
  static (long take, long deposit) CollectAmounts(JObject bank, string species, long held, (bool god, long fractionBp, long slotSeeds, long halfLife, long extraSeeds, long extraBp, long now, bool otherSeeds) rule) {
    long room = SiteRules.PouchRoom(bank, species, rule.god, rule.slotSeeds, rule.now, rule.halfLife, rule.otherSeeds);
    long take = Math.Min(SiteRules.CollectTake(held, rule.fractionBp), room);
    if (take < 1) return (0, 0);
    return (take, take + Math.Min(SiteRules.CollectExtra(take, rule.extraSeeds, rule.extraBp), room - take));
  }

  /// <summary>
  /// Returns 0 when nothing fits, -1 when the bank refuses the deposit, and otherwise the deposited
  /// amount, which can exceed the seeds taken from the plant. Taking everything resets seed
  /// production; a partial take leaves the rest and clears seedDropAt.
  /// </summary>
  static long CollectPlant(JObject bank, JObject plant, long held, (bool god, long fractionBp, long slotSeeds, long halfLife, long extraSeeds, long extraBp, long now, bool otherSeeds) rule) {
    string species = (string)plant["species"];
    var (take, deposit) = CollectAmounts(bank, species, held, rule);
    if (take < 1) return 0;
    if (!Deposit(bank, species, deposit, rule.now, rule.halfLife)) return -1;
    if (take == held) ResetSeedProduction(plant);
    else { plant["seeds"] = held - take; plant["seedDropAt"] = null; }
    return deposit;
  }

  // The filtered and species-set sweeps share one apply: planted plants in
  // the plan's order, then the wild species with their harvest record.
  static string CollectFound(JObject world, SiteRules.CollectPlan plan, string cellIndex, Context context, Result result, bool all) {
    var rule = CollectRule(world, (long)Math.Floor(context.NowMs), CollectsToOtherSeeds(world, context), all);
    if (rule == null) return "gameplay-config-missing";
    var bank = world["seedBank"] as JObject;
    var deposited = new HashSet<string>(StringComparer.Ordinal);
    long total = 0;
    int count = 0;
    foreach (var plant in plan.Planted) {
      long amount = CollectPlant(bank, plant, (long?)plant["seeds"] ?? 0, rule.Value);
      if (amount < 0) return "seed-storage-full";
      if (amount == 0) continue;
      total += amount;
      count++;
      deposited.Add((string)plant["species"]);
    }
    foreach (var (species, usedSeeds) in plan.Wild) {
      var (wildTake, wildDeposit) = CollectAmounts(bank, species, usedSeeds, rule.Value);
      if (wildTake < 1) continue;
      if (!Deposit(bank, species, wildDeposit, rule.Value.now, rule.Value.halfLife)) return "seed-storage-full";
      total += wildDeposit;
      count++;
      deposited.Add(species);
      // The harvest record uses the plan's own clock and the seeds it counted, not the wall time
      // the pouch rule uses.
      long after = SiteRules.WildHarvestAfter(world, cellIndex, species, context.Catalog.Get(species), plan.Now.Value, usedSeeds, wildTake, "hawaii");
      var harvests = world["wildHarvests"] as JObject ?? (world["wildHarvests"] = new JObject());
      var here = harvests[cellIndex] as JObject ?? (harvests[cellIndex] = new JObject());
      here[species] = after;
    }
    if (total < 1) return "pouch-full";
    result.CollectFiltered = true;
    result.Collected = (int)total;
    result.CollectedPlants = count;
    result.CollectedSpecies = deposited.Count == 1 ? deposited.First() : "";
    return null;
  }

  /// <summary>
  /// Job-only. plantId must pass ValidPickPlant, and seedCount must be an integer from 1 to
  /// MaxSeedUnits. Example: seedCount 50 with 12 available picks 12. If the amount equals the
  /// plant's held seeds, production resets; otherwise the remainder stays.
  /// </summary>
  static string PickSeed(JObject world, JObject action, Context context) {
    var cell = CellOf(context, (string)action["cell"]);
    if (cell == null) return "outside-play-area";
    if (cell.pasture != null) return "neighbor-pasture";
    string plantId = action["plantId"] is JValue plantIdValue && plantIdValue.Type == JTokenType.String ? (string)plantIdValue : null;
    long pickArgument = action["seedCount"] is JValue pickCountValue && pickCountValue.Type == JTokenType.Integer ? (long)pickCountValue : 0;
    if (!JobSchedule.ValidPickPlant(plantId) || pickArgument < 1 || pickArgument > MaxSeedUnits) return "invalid-seed-target";
    var values = GameplayConfig.WorldValues(world);
    if (values == null) return "gameplay-config-missing";
    var cellState = Cells(world)[(string)action["cell"]];
    var plant = SiteRules.Residents(cellState).FirstOrDefault(entry => (string)entry["id"] == plantId);
    if (plant == null) return "plant-changed";
    var (held, available) = JobSchedule.PickShare(values, plant);
    if (available < 1) return "no-seeds-to-pick";
    long amount = Math.Min(pickArgument, available);
    // SeedBench.Pick writes to the bank and may refuse; the plant is changed only after it
    // succeeds.
    string fault = SeedBench.Pick(world["seedBank"] as JObject, (string)plant["species"], amount, (long)Math.Floor(context.NowMs), values);
    if (fault != null) return fault;
    if (amount == held) ResetSeedProduction(plant); else { plant["seeds"] = held - amount; plant["seedDropAt"] = null; }
    return null;
  }

  /// <summary>
  /// Clears the stock, the progress toward the next seed and the drop time together.
  /// </summary>
  static void ResetSeedProduction(JObject plant) {
    plant["seeds"] = 0;
    plant["seedProgress"] = 0;
    plant["seedDropAt"] = null;
  }

  // A wild plant as a record the shared target and raze rules can read.
  static JObject WildRecord(GroundCoverSlots.WildPlant plant) => new JObject {
    ["id"] = plant.Id, ["species"] = plant.Species, ["wild"] = true,
    ["growth"] = plant.Growth, ["slots"] = plant.Slots,
  };

  // The plants a target word names: "tree"/"groundCover" must match one
  // part; "all"/"both" (or no target) pool every entry of the hex.
  static (List<(string Kind, JObject Plant)> targets, bool pooled, string reason) Target(JToken state, JObject action, List<GroundCoverSlots.WildPlant> wild = null, bool dead = false) {
    var entries = SiteRules.Entries(state);
    if (wild != null)
      foreach (var plant in wild) entries.Add(("groundCover", WildRecord(plant)));
    // A dead tree razes like a live one, after the cell's living plants.
    if (dead)
      foreach (var plant in FallenTrees.RazableDeadTrees(state)) entries.Add(("tree", plant));
    string target = (string)action["target"];
    if (target != null && target != "all" && target != "both" && target != "tree" && target != "groundCover") return (null, false, "invalid-plant-target");
    var plantId = action["plantId"];
    if (plantId != null && plantId.Type != JTokenType.Null) {
      if (target == "all" || target == "both") return (null, false, "ambiguous-plant-target");
      var only = entries.FirstOrDefault(e => (string)e.Plant["id"] == (string)plantId);
      if (only.Plant == null || (target != null && only.Kind != target)) return (null, false, "plant-changed");
      return (new List<(string, JObject)> { only }, false, null);
    }
    if (target == null || target == "all" || target == "both") return (entries, true, null);
    var matches = entries.Where(e => e.Kind == target).ToList();
    if (matches.Count > 1) return (null, false, "ambiguous-plant-target");
    return matches.Count > 0 ? (matches, false, null) : (null, false, "plant-required");
  }

  /// <summary>
  /// The cell has already been checked in Apply; a null index reads the "" key. Only targets
  /// holding seeds count, and the bank rules apply per plant.
  /// </summary>
  static string Collect(JObject world, JObject action, Context context, Result result) {
    var (targets, _, planReason) = Target(Cells(world)[(string)action["cell"] ?? ""] as JObject, action);
    if (planReason != null) return planReason == "invalid-plant-target" ? "invalid-seed-target" : planReason;
    if (!targets.Any(p => ((long?)p.Plant["seeds"] ?? 0) > 0)) return "no-seeds-to-collect";

    var bank = world["seedBank"] as JObject;
    var rule = CollectRule(world, (long)Math.Floor(context.NowMs), CollectsToOtherSeeds(world, context), CollectsAll(world, action, context));
    if (rule == null) return "gameplay-config-missing";

    long total = 0;
    foreach (var (_, plant) in targets) {
      long held = (long?)plant["seeds"] ?? 0;
      if (held <= 0) continue;
      string species = (string)plant["species"];
      long amount = CollectPlant(bank, plant, held, rule.Value);
      if (amount < 0) return "seed-storage-full";
      if (amount == 0) continue;
      total += amount;
      result.Collected += (int)amount;
      // Becomes "" as soon as two species have been collected, and stays "" after that.
      result.CollectedSpecies = result.CollectedSpecies == null || result.CollectedSpecies == species ? species : "";
    }
    return total > 0 ? null : "pouch-full";
  }

  // Collecting from a wild ground cover: the available seeds at the site's
  // step time, the pouch share, and the harvest record that holds the plant
  // until it regrows.
  static string CollectWild(JObject world, JObject action, Context context, Result result) {
    var cell = CellOf(context, (string)action["cell"]);
    if (cell == null) return "outside-play-area";
    if (cell.pasture != null) return "neighbor-pasture";
    if (action["wild"] is not JValue { Type: JTokenType.String } wildSpecies || action["plantId"] != null || action["target"] != null) return "invalid-seed-target";
    string species = (string)wildSpecies;
    var entry = context.Catalog.Get(species);
    if (!GroundCoverSlots.WildPresent(cell, Cells(world)[cell.index], entry)) return "no-wild-plant";
    if ((world["nextEcologyAt"] is not JValue nextValue || nextValue.Type != JTokenType.Integer)) return "invalid-seed-target";
    long now = Torlavex.Net.WorldAnchors.StepTime(world);
    if (now < 0) return "invalid-seed-target";
    int available = SiteRules.WildSeedsAvailable(world, cell.index, species, entry, now, "hawaii");
    if (available < 1) return "no-seeds-to-collect";
    var bank = world["seedBank"] as JObject;
    var rule = CollectRule(world, (long)Math.Floor(context.NowMs), CollectsToOtherSeeds(world, context), CollectsAll(world, action, context));
    if (rule == null) return "gameplay-config-missing";

    var (take, deposit) = CollectAmounts(bank, species, available, rule.Value);
    if (take < 1) return "pouch-full";
    if (!Deposit(bank, species, deposit, rule.Value.now, rule.Value.halfLife)) return "seed-storage-full";
    long harvested = SiteRules.WildHarvestAfter(world, cell.index, species, entry, now, available, take, "hawaii");
    var harvests = world["wildHarvests"] as JObject ?? (world["wildHarvests"] = new JObject());
    var here = harvests[cell.index] as JObject ?? (harvests[cell.index] = new JObject());
    here[species] = harvested;
    result.Collected = (int)deposit;
    result.CollectedSpecies = species;
    return null;
  }

  /* One filtered sweep: every collectible plant in the hex the filter
     selects. An unknown filter, or a wild/plantId/non-"all" target, refuses
     as corrupted. */
  static string CollectFiltered(JObject world, JObject action, Context context, Result result) {
    var cell = CellOf(context, (string)action["cell"]);
    if (cell == null) return "outside-play-area";
    if (cell.pasture != null) return "neighbor-pasture";
    string filter = action["filter"]?.Type == JTokenType.String ? (string)action["filter"] : null;
    if (!SiteRules.CollectFilters.Contains(filter)) return "invalid-collect-filter";
    if (action["wild"] != null || action["plantId"] != null || (action["target"] is JToken target && (target.Type != JTokenType.String || (string)target != "all"))) return "invalid-seed-target";
    var plan = SiteRules.CollectByFilter(world, cell, filter, context.Catalog);
    if (plan.Seeds < 1) return "no-seeds-to-collect";
    var reason = CollectFound(world, plan, cell.index, context, result, CollectsAll(world, action, context));
    if (reason == null) result.Skipped = plan.Skipped;
    return reason;
  }

  /* One species-set sweep: the filtered sweep with a named set of species
     instead of a filter. */
  static string CollectSpeciesSet(JObject world, JObject action, Context context, Result result) {
    var cell = CellOf(context, (string)action["cell"]);
    if (cell == null) return "outside-play-area";
    if (cell.pasture != null) return "neighbor-pasture";
    if (!SiteRules.ValidOnlySpecies(action["onlySpecies"])) return "invalid-species-set";
    if (action["filter"] != null || action["wild"] != null || action["plantId"] != null || (action["target"] is JToken target && (target.Type != JTokenType.String || (string)target != "all"))) return "invalid-seed-target";
    var only = new HashSet<string>(((JArray)action["onlySpecies"]).Select(id => (string)id), StringComparer.Ordinal);
    var plan = SiteRules.CollectBySpecies(world, cell, only, context.Catalog);
    if (plan.Seeds < 1) return "no-seeds-to-collect";
    return CollectFound(world, plan, cell.index, context, result, CollectsAll(world, action, context));
  }

  /// <summary>
  /// Pasture and plant rules are left to FertilizeBlocker. A positive fertilizer cost is checked
  /// against the compost store and then spent, capped at fertilizer.capTenths. A cell with no state
  /// is created before it is marked fertilized.
  /// </summary>
  static string Fertilize(JObject world, JObject action, Context context) {
    var cell = CellOf(context, (string)action["cell"]);
    if (cell == null) return "outside-play-area";
    var cells = Cells(world);
    var cellState = cells[cell.index] as JObject;
    string fertilizeReason = SiteRules.FertilizeBlocker(cell, cellState);
    if (fertilizeReason != null) return fertilizeReason;
    var values = GameplayConfig.WorldValues(world);
    if (values == null) return "gameplay-config-missing";
    long fuel = values["fertilizer.perHexTenths"];
    if (fuel > 0) {
      long wallNow = (long)Math.Floor(context.NowMs);
      if (Materials.CompostNow(world, wallNow, values).fertilizer < fuel) return "not-enough-fertilizer";
      Materials.ChangeCompost(world, wallNow, values, "fertilizer", -fuel, values["fertilizer.capTenths"]);
    }
    if (cellState == null) cells[cell.index] = cellState = new JObject { ["plants"] = new JObject { ["trees"] = new JArray(), ["groundCovers"] = new JArray() }, ["fertilized"] = false };
    cellState["fertilized"] = true;
    long growth = values["fertilizer.growthSixteenths"];
    if (growth != GodFertilizerSixteenths) cellState["fertilizerSixteenths"] = growth; else cellState.Remove("fertilizerSixteenths");
    return null;
  }

  /* The members one raze press selects: a filter or a species set picks
     every matching plant, living, dead or wild; otherwise the target word
     picks one plant or pools the whole hex, which takes the hex down. */
  static (string reason, Torlavex.World.SiteData.Cell cell, JObject cellState, long now, List<(string Kind, JObject Plant)> members, bool takeDown) RazeSelection(JObject world, JObject action, Context context, Func<string, JObject> hexOf) {
    var cell = CellOf(context, (string)action["cell"]);
    if (cell == null) return ("outside-play-area", null, null, 0, null, false);
    var cellState = hexOf(cell.index);
    long now = world["nextEcologyAt"] is JValue { Type: JTokenType.Integer } ? Torlavex.Net.WorldAnchors.StepTime(world) : (long)context.NowMs;
    var wild = GroundCoverSlots.WildPlants(cell, cellState, context.Catalog, now, "hawaii");
    var filter = (string)action["target"] == "filter" ? (string)action["filter"] : null;
    // target "filter" requires a known filter, so a missing filter is also invalid-raze-filter.
    if ((string)action["target"] == "filter" && !JobSchedule.RazeFilters.Contains(filter)) return ("invalid-raze-filter", null, null, 0, null, false);
    bool bySpecies = (string)action["target"] == "species";
    if (bySpecies && !SiteRules.ValidOnlySpecies(action["onlySpecies"])) return ("invalid-species-set", null, null, 0, null, false);
    // onlySpecies is allowed only with target "species".
    if (!bySpecies && action["onlySpecies"] != null) return ("invalid-raze-target", null, null, 0, null, false);
    if (action["plantId"] is JValue { Type: JTokenType.String } && FallenTrees.StumpHoldsItem(cellState, (string)action["plantId"])) return ("trunk-holds-item", null, null, 0, null, false);
    List<(string Kind, JObject Plant)> members;
    bool takeDown;
    string reason;
    if (filter != null || bySpecies) {
      members = SiteRules.Entries(cellState);
      members.AddRange(FallenTrees.RazableDeadTrees(cellState).Select(plant => ("tree", plant)));
      members.AddRange(wild.Select(w => ("groundCover", WildRecord(w))));
      var only = bySpecies ? new HashSet<string>(((JArray)action["onlySpecies"]).Select(id => (string)id), StringComparer.Ordinal) : null;
      members = members.Where(e => bySpecies
        ? only.Contains(SiteRules.OnlySpeciesKey(e.Plant))
        : JobSchedule.RazeFilterSelects(JobSchedule.Status(context.Catalog, (string)e.Plant["species"]), filter, false, false)).ToList();
      takeDown = false;
      reason = null;
      if (members.Count == 0) return ("nothing-to-raze", null, null, 0, null, false);
    } else {
      // Target gets the wild plants and dead trees, so one press can aim at any of them. A pooled
      // result becomes takeDown.
      var scatter = Target(cellState, action, wild, dead: true);
      members = scatter.targets;
      takeDown = scatter.pooled;
      reason = scatter.Item3;
    }
    if (reason != null) return (reason == "invalid-plant-target" ? "invalid-raze-target" : reason, null, null, 0, null, false);
    return (null, cell, cellState, now, members, takeDown);
  }

  /// <summary>
  /// Reads the hex without the writable map and answers whether this raze would clear the hex of
  /// invasives. Nothing is written.
  /// </summary>
  public static bool RazeGivesXp(JObject world, JObject action, Context context) {
    var (reason, cell, resident, now, members, _) = RazeSelection(world, action, context, index => WorldCells.Hex(world, index) as JObject);
    return reason == null && JobSchedule.RazeClearsInvasives(resident, members.Select(e => e.Plant), context.Catalog, cell, now, context.Site?.Region ?? "hawaii");
  }

  /* Counts the actions that newly clear a hex of invasives, walking a
     running list of the members each hex has lost so far. */
  public static int RazeXpActions(JObject world, IEnumerable<JObject> actions, Context context) {
    var region = context.Site?.Region ?? "hawaii";
    Dictionary<string, List<JObject>> hexes = null;
    int xp = 0;
    foreach (var action in actions) {
      var (reason, cell, resident, now, members, _) = RazeSelection(world, action, context, index => WorldCells.Hex(world, index) as JObject);
      if (reason != null) continue;
      hexes ??= new Dictionary<string, List<JObject>>(StringComparer.Ordinal);
      if (!hexes.TryGetValue(cell.index, out var remaining)) hexes[cell.index] = remaining = new List<JObject>();
      bool clearsBefore = remaining.Count > 0 && JobSchedule.RazeClearsInvasives(resident, remaining, context.Catalog, cell, now, region);
      remaining.AddRange(members.Select(e => e.Plant));
      if (!clearsBefore && JobSchedule.RazeClearsInvasives(resident, remaining, context.Catalog, cell, now, region)) xp++;
    }
    return xp;
  }

  static string Raze(JObject world, JObject action, Context context) {
    // Steps run in this order: selection, half-seed refunds, wood, clippings and guard wood, soil
    // bank and soil value, remnants, removal, wild removal, canopy ids, and finally dropping an
    // empty hex.
    var (reason, cell, cellState, now, members, takeDown) = RazeSelection(world, action, context, index => Cells(world)[index] as JObject);
    if (reason != null) return reason;

    var cells = Cells(world);
    var bank = world["seedBank"] as JObject;
    var wild = new List<string>();
    var rule = CollectRule(world, (long)Math.Floor(context.NowMs));
    if (rule == null) return "gameplay-config-missing";
    foreach (var (_, plant) in members) {
      // Dead members give no seeds.
      if (FallenTrees.IsDead(plant)) continue;
      string species = (string)plant["species"];
      bool isWild = plant["wild"] is JValue w && w.Type == JTokenType.Boolean && (bool)w;
      if (isWild) wild.Add(species);
      var wildEntry = isWild ? context.Catalog?.Get(species) : null;
      long seeds = wildEntry != null
        ? SiteRules.WildSeedsAvailable(world, cell.index, species, wildEntry, now, "hawaii")
        : (long?)plant["seeds"] ?? 0;
      // Half the seeds, rounded down (7 gives 3), capped by the pouch room; raze refunds never go
      // to other seeds. A refused deposit aborts with earlier deposits kept.
      long amount = Math.Min(seeds / 2, SiteRules.PouchRoom(bank, species, rule.Value.god, rule.Value.slotSeeds, rule.Value.now, rule.Value.halfLife, false));
      if (!Deposit(bank, species, amount, rule.Value.now, rule.Value.halfLife)) return "seed-storage-full";
    }
    var values = GameplayConfig.WorldValues(world);
    if (values != null && Materials.RazeGivesWood(values)) Materials.ChangeWood(world, (long)Math.Floor(context.NowMs), values, Materials.RazeWood(members.Select(e => e.Plant), context.Catalog, values, now, context.Site?.siteId), values["wood.capTenths"]);
    if (values != null) Materials.ChangeCompost(world, (long)Math.Floor(context.NowMs), values, "clippings", Materials.RazeClippings(members.Select(e => e.Plant), context.Catalog, values) + Materials.RazeGreenWaste(members.Select(e => e.Plant), context.Catalog, values, now, context.Site?.siteId), values["clippings.capTenths"]);
    if (values != null) {
      long guardYield = TreeGuard.RazedGuardWood(members.Select(e => e.Plant), values);
      if (guardYield != 0) Materials.ChangeWood(world, (long)Math.Floor(context.NowMs), values, guardYield, values["wood.capTenths"]);
    }
    // Bring the hex's soil bank up to date before anything leaves it.
    if (context.Catalog != null && context.Site != null) cellState = SoilBank.Record(world, context.Site, context.Catalog, cell.index, now);
    if (context.Catalog != null && context.Site != null) {
      var grassValues = GameplayConfig.WorldValues(world);
      if (grassValues != null)
        SoilBank.PullGrassSeeds(world, context.Site, context.Catalog, cell.index,
          members.Select(e => e.Plant), grassValues["grass.bankLossBp"], now);
    }
    // Living, non-wild plants leave their soil value behind.
    if (context.Catalog != null && context.Site != null) {
      int soilStart = SoilValue.Start(context.Site, world, cell.index);
      foreach (var (_, plant) in members) {
        // Wild and dead members are skipped, so only living planted plants leave soil value.
        if ((plant["wild"]?.Type != JTokenType.Boolean || !(bool)plant["wild"]) && !FallenTrees.IsDead(plant))
          SoilValue.Keep(cellState, plant, context.Catalog, context.Site.Region ?? "hawaii", now, soilStart);
      }
    }
    // What the cut leaves lying: a held stump for a dead tree, a trunk record
    // for a living tree with a trunk form.
    var chopped = new List<JObject>();
    foreach (var (_, plant) in members) {
      if (plant["wild"] is JValue w && w.Type == JTokenType.Boolean && (bool)w) continue;
      if (FallenTrees.IsDead(plant)) {
        if (FallenTrees.HeldStump(plant, now, context.Site) is JObject held) chopped.Add(held);
        continue;
      }
      var species = context.Catalog?.Get((string)plant["species"]);
      if (species == null || species.isGroundCover || !FallenTrees.TrunkForm(species)) continue;
      if (plant["preExisting"]?.Type == JTokenType.Boolean && (bool)plant["preExisting"]) {
        // A mapped tree spanning several canopies advances the id counter
        // by the extra canopies.
        if (plant["canopyIds"] is JArray epochs && epochs.Count > 1 && world["nextPlantId"] != null)
          world["nextPlantId"] = (long)world["nextPlantId"] + epochs.Count - 1;
        continue;
      }
      var record = FallenTrees.RazedTrunkRecord(plant, now, SoilValue.StageAt(plant, now), FallenTrees.WorldDecayRate(world), context.Site);
      if (record != null) chopped.Add(record);
    }
    // Remnants never carry a guard.
    foreach (var record in chopped) record.Remove("guard");
    // A sorted set, so removedCanopyIds is rewritten sorted and without duplicates.
    var removed = new SortedSet<string>(Strings(world["removedCanopyIds"]), StringComparer.Ordinal);
    // Takedown empties both plant arrays and the singular groundCover key. Dead trees that host a
    // plant or hold an item are kept as deep clones. Fertilizer is reset, any post on the hex is
    // removed, and every canopy id of the cell is marked removed.
    if (takeDown) {
      if (cellState != null) {
        // Dead trees that host a plant or hold an item survive the clearing.
        var survivors = FallenTrees.DeadTrees(cellState)
          .Where(p => FallenTrees.HostedBy(cellState, (string)p["id"]) != null || FallenTrees.StumpHoldsItem(cellState, (string)p["id"]))
          .Select(p => p.DeepClone()).ToList();
        var plants = cellState["plants"] as JObject;
        if (plants == null) cellState["plants"] = plants = new JObject();
        plants["trees"] = new JArray();
        plants["groundCovers"] = new JArray();
        plants.Remove("groundCover");
        if (survivors.Count > 0) cellState["deadTrees"] = new JArray(survivors);
        else cellState.Remove("deadTrees");
        cellState["fertilized"] = false;
        cellState.Remove("fertilizerSixteenths");
        // A wilted flower decoration turns into what a raze leaves of it.
        long decorNow = FallenTrees.RuleTime(world);
        uint decorLives = Decor.Lives(world, cell.index);
        // Decoration changes happen only when the cell holds a wilted flower. A null result from
        // AfterRaze removes the decoration entirely.
        if (Decor.HoldsWiltedFlower(cellState, decorNow, decorLives)) {
          var tended = Decor.AfterRaze(cellState["decor"], decorNow, decorLives);
          if (tended != null) cellState["decor"] = tended;
          else cellState.Remove("decor");
        }
      }
      // RemovePost also drops the segments and broken pieces that touch the cell.
      if (Strings(world["fencePosts"]).Contains(cell.index)) RemovePost(world, cell.index);
      foreach (var id in cell.canopies ?? new List<string>()) removed.Add(id);
    } else {
      bool changed = false;
      // Wild members are removed later through GroundCoverSlots. A mapped tree adds its canopy ids
      // to the removed set. A ground cover stored directly under the singular key is removed by
      // that key; anything else is removed from its array.
      foreach (var (kind, plant) in members) {
        if (plant["wild"] is JValue w && w.Type == JTokenType.Boolean && (bool)w) continue;
        if (plant["preExisting"] is JValue pre && pre.Type == JTokenType.Boolean && (bool)pre)
          foreach (var id in Strings(plant["canopyIds"])) removed.Add(id);
        if (kind == "groundCover" && plant.Parent is JProperty)
          (cellState["plants"] as JObject)?.Remove("groundCover");
        else
          plant.Remove();
        changed = true;
      }
      // An emptied deadTrees array is dropped, so a hex does not keep an empty list.
      if (cellState?["deadTrees"] is JArray remnants && remnants.Count == 0) cellState.Remove("deadTrees");
      // Fertilizer is reset only if something was removed and no resident remains.
      if (changed && cellState != null && Residents(cellState).Count == 0) {
        cellState["fertilized"] = false;
        cellState.Remove("fertilizerSixteenths");
      }
    }
    // Added after the takedown rewrote deadTrees, so both the survivors and the new remnants are
    // kept.
    if (chopped.Count > 0 && cellState != null) {
      var piles = cellState["deadTrees"] as JArray ?? (JArray)(cellState["deadTrees"] = new JArray());
      foreach (var record in chopped) piles.Add(record);
    }
    if (wild.Count > 0) {
      GroundCoverSlots.RemoveWild(cells, cell, wild, context.Catalog, now, "hawaii");
      // Harvest records for the razed wild species are dropped, and the cell's entry goes too once
      // it is empty.
      if (world["wildHarvests"]?[cell.index] is JObject harvests) {
        foreach (var species in wild) harvests.Remove(species);
        if (!harvests.HasValues) (world["wildHarvests"] as JObject)?.Remove(cell.index);
      }
    }
    world["removedCanopyIds"] = new JArray(removed);
    // A cell left with nothing worth keeping frees its hex.
    var cleared = cells[cell.index] as JObject;
    // Runs last, after the remnants are added, so a hex holding a new remnant is judged with it.
    if (cleared != null && Decor.RemovableEmpty(cleared)) cells.Remove(cell.index);
    return null;
  }

  /// <summary>
  /// Job-only. The wild cover at the slot is removed, with the soil bank brought up to date first.
  /// The species' harvest record is dropped once no plant of that species remains. Grass clippings
  /// are added to compost, and a weeded mark is added that expires 1,200,000 ms after the wall
  /// time.
  /// </summary>
  static string Weed(JObject world, JObject action, Context context) {
    var cell = CellOf(context, (string)action["cell"]);
    if (cell == null) return "outside-play-area";
    if (cell.pasture != null) return "neighbor-pasture";
    long at = (long)Math.Floor(context.NowMs);
    // The clock a wild plant's birth rate reads: the site's own step time.
    long now = world["nextEcologyAt"] is JValue { Type: JTokenType.Integer } ? Torlavex.Net.WorldAnchors.StepTime(world) : at;
    string weedRegion = context.Site?.Region ?? "hawaii";
    var cellState = Cells(world);
    string slot = action["slot"]?.Type == JTokenType.String ? (string)action["slot"] : null;
    var (reason, index, species, takenSeeds) = GroundCoverSlots.WeedTarget(cell, cellState[cell.index], slot, context.Catalog, weedRegion, at);
    if (reason != null) return reason;
    // Checked after the target is found, so a bad target is reported even without a Site.
    if (context.Site == null) return "not-predicted";
    var values = GameplayConfig.WorldValues(world);
    if (values == null) return "gameplay-config-missing";
    // Bring the soil bank up to date before the slot changes.
    SoilBank.Record(world, context.Site, context.Catalog, cell.index, now);
    var remaining = GroundCoverSlots.WildCover(cell, cellState[cell.index]);
    remaining.RemoveAt(index);
    var after = GroundCoverSlots.WriteWild(cellState, cell, remaining, context.Catalog, now, weedRegion);
    if (!remaining.Exists(wild => wild.Species == species)
        && world["wildHarvests"] is JObject harvests2 && harvests2[cell.index] is JObject cellHarvests
        && cellHarvests.Remove(species) && !cellHarvests.HasValues) harvests2.Remove(cell.index);
    Materials.ChangeCompost(world, at, values, "clippings", values["grass.clippingsTenths"], values["clippings.capTenths"]);
    var marks = GroundCoverSlots.ActiveWeeded(after, at);
    // At most two older marks are kept, removing the one expiring soonest first. Example: marks
    // ending at 10, 20 and 30 lose 10 and 20. With the new mark the list never exceeds three.
    while (marks.Count >= 3) {
      int soonest = 0;
      for (int i = 1; i < marks.Count; i++) if (marks[i].Until < marks[soonest].Until) soonest = i;
      marks.RemoveAt(soonest);
    }
    var inspected = new JArray();
    foreach (var mark in marks) inspected.Add(new JObject { ["species"] = mark.Species, ["n"] = mark.N, ["until"] = mark.Until });
    inspected.Add(new JObject { ["species"] = species, ["n"] = takenSeeds, ["until"] = at + 1200000L });
    after["weeded"] = inspected;
    return null;
  }

  /// <summary>
  /// Job-only. TreeGuard picks the plant, reading the step time when nextEcologyAt is an integer. A
  /// non-zero wood cost is checked and spent with the same floored time before the flag is set.
  /// </summary>
  static string Guard(JObject world, JObject action, Context context) {
    var cell = CellOf(context, (string)action["cell"]);
    if (cell == null) return "outside-play-area";
    if (cell.pasture != null) return "neighbor-pasture";
    long at = (long)Math.Floor(context.NowMs);
    long now = world["nextEcologyAt"] is JValue { Type: JTokenType.Integer } ? Torlavex.Net.WorldAnchors.StepTime(world) : at;
    // The named plant must stand in the cell.
    var (resident, guardReason) = TreeGuard.GuardTarget(Cells(world)[cell.index], action["plant"]?.Type == JTokenType.String ? (string)action["plant"] : null, context.Catalog, now);
    if (guardReason != null) return guardReason;
    var values = GameplayConfig.WorldValues(world);
    if (values == null) return "gameplay-config-missing";
    // Placing a guard costs wood; a zero row keeps it free.
    long cost = values["guard.placeWood"];
    if (cost != 0 && Materials.WoodNow(world, at, values) < cost) return "not-enough-wood";
    if (cost != 0) Materials.ChangeWood(world, at, values, -cost, values["wood.capTenths"]);
    resident["guard"] = true;
    return null;
  }

  /// <summary>
  /// Job-only. The flag is removed, then a non-zero lift refund is added to wood, capped by
  /// wood.capTenths.
  /// </summary>
  static string Unguard(JObject world, JObject action, Context context) {
    var cell = CellOf(context, (string)action["cell"]);
    if (cell == null) return "outside-play-area";
    if (cell.pasture != null) return "neighbor-pasture";
    var (resident, unguardReason) = TreeGuard.UnguardTarget(Cells(world)[cell.index],
      action["plant"]?.Type == JTokenType.String ? (string)action["plant"] : null);
    if (unguardReason != null) return unguardReason;
    var values = GameplayConfig.WorldValues(world);
    if (values == null) return "gameplay-config-missing";
    resident.Remove("guard");
    long refund = values["guard.liftWood"];
    if (refund != 0) Materials.ChangeWood(world, (long)Math.Floor(context.NowMs), values, refund, values["wood.capTenths"]);
    return null;
  }

  /* Mulch on a cell: paid in clippings, it lasts a fixed time. */
  static string Mulch(JObject world, JObject action, Context context) {
    var cell = CellOf(context, (string)action["cell"]);
    if (cell == null) return "outside-play-area";
    if (cell.pasture != null) return "neighbor-pasture";
    long at = (long)Math.Floor(context.NowMs);
    var cells = Cells(world);
    var cellState = cells[cell.index] as JObject;
    string blocker = GroundCoverSlots.MulchBlocker(cell, cellState, at);
    if (blocker != null) return blocker;
    var values = GameplayConfig.WorldValues(world);
    if (values == null) return "gameplay-config-missing";
    long fill = values["mulch.clippingsTenths"];
    if (fill > 0) {
      if (Materials.CompostNow(world, at, values).clippings < fill) return "not-enough-clippings";
      Materials.ChangeCompost(world, at, values, "clippings", -fill, values["clippings.capTenths"]);
    }
    if (cellState == null) cells[cell.index] = cellState = new JObject { ["plants"] = new JObject { ["trees"] = new JArray(), ["groundCovers"] = new JArray() }, ["fertilized"] = false };
    cellState["mulchUntil"] = at + 2400000L;
    return null;
  }

  /* Anything but an explicit boolean is corrupt; naming the setting already
     held changes nothing. */
  static string SetCompost(JObject world, JObject action, Context context, IReadOnlyDictionary<string, long> values) {
    if (action["on"]?.Type != JTokenType.Boolean) return "invalid-compost";
    bool on = (bool)action["on"];
    if (Materials.CompostOn(world) == on) return null;
    if (on && !Materials.CompostUnlocked(values)) return "compost-locked";
    Materials.SetCompost(world, (long)Math.Floor(context.NowMs), values, on);
    return null;
  }

  /* The same rule for the chipper. */
  static string SetChipper(JObject world, JObject action, Context context, IReadOnlyDictionary<string, long> values) {
    if (action["on"]?.Type != JTokenType.Boolean) return "invalid-chipper";
    bool on = (bool)action["on"];
    if (Materials.ChipperOn(world) == on) return null;
    if (on && !Materials.ChipperUnlocked(values)) return "chipper-locked";
    Materials.SetChipper(world, (long)Math.Floor(context.NowMs), values, on);
    return null;
  }

  /* The compost speed must be one of the listed speeds. */
  static string SetCompostSpeed(JObject world, JObject action, Context context, IReadOnlyDictionary<string, long> values) {
    if (!(action["speed"] is JValue speedValue) || speedValue.Type != JTokenType.Integer || Array.IndexOf(Materials.CompostSpeeds, (long)speedValue) < 0)
      return "invalid-compost-speed";
    Materials.SetCompostSpeed(world, (long)Math.Floor(context.NowMs), values, (long)speedValue);
    return null;
  }

  /* A post or a route of posts and segments, refused in order:
     outside-play-area, lone-post, not-adjacent, the route, pastures, locks,
     fence-exists, animals in the way, then wood. */
  static string Fence(JObject world, string from, string to, bool longRoute, Context context) {
    var source = CellOf(context, from);
    var target = CellOf(context, to);
    if (source == null || target == null) return "outside-play-area";
    if (from == to && !GameplayConfig.God(world)) return "lone-post";
    if (from != to && !longRoute) {
      if (source.neighbors?.Contains(to) != true) return "not-adjacent";
    }
    // FenceRoute receives removed canopy ids as an ordinal set.
    var removed = new HashSet<string>(Strings(world["removedCanopyIds"]));
    var (path, routeReason) = FenceRoute(source, target, context.Site, context.Locator, WorldCells.Of(world), removed);
    if (routeReason != null) return routeReason;
    if (path.Count > 500) return "fence-route-too-long";
    if (path.Any(id => CellOf(context, id)?.pasture != null)) return "neighbor-pasture";
    var tutorial = Tutorial.Of(context.Site, world);
    if (tutorial != null && path.Any(id => tutorial.Locked(id, "fence.connect"))) return "area-locked";
    var posts = Strings(world["fencePosts"]).ToList();
    var newIds = path.Where(id => !posts.Contains(id)).ToList();
    var segments = Strings(world["fenceSegments"]).ToList();
    // Refused only when every cell on the route already has a post and its lines stand. A lone
    // post (from == to) never reaches this refusal.
    if (from != to && newIds.Count == 0 && LinesStand(path, segments)) return "fence-exists";
    var goats = (world["goats"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
    var held = new HashSet<string>(goats.Select(g => (string)g["currentIndex"]));
    if (newIds.Any(held.Contains)) return "goat-occupies-hex";
    var cows = (world["cows"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
    var standing = new HashSet<string>(cows.Select(c => (string)c["currentIndex"]));
    if (newIds.Any(standing.Contains)) return "cow-occupies-hex";
    var values = GameplayConfig.WorldValues(world);
    long wood = values != null ? values["fence.buildWood"] : 0;
    if (wood != 0 && Materials.WoodNow(world, (long)Math.Floor(context.NowMs), values) < wood * Materials.NewSegmentCount(path, new HashSet<string>(segments, StringComparer.Ordinal))) return "not-enough-wood";
    // New posts are appended in route order. Each consecutive pair on the route adds its
    // SegmentKey once.
    foreach (var id in path) if (!posts.Contains(id)) posts.Add(id);
    for (int i = 1; i < path.Count; i++) {
      string key = SegmentKey(path[i - 1], path[i]);
      if (!segments.Contains(key)) segments.Add(key);
    }
    world["fencePosts"] = new JArray(posts);
    world["fenceSegments"] = new JArray(segments);
    // A rebuilt line is no longer broken.
    if (world["brokenFenceSegments"] is JArray brokenPieces)
      world["brokenFenceSegments"] = new JArray(brokenPieces.OfType<JObject>().Where(b => !segments.Contains((string)b["key"])).Select(b => b.DeepClone()));
    return null;
  }

  /* Rebuilds one broken line between two neighbouring cells, paying the
     mend wood. */
  static string Mend(JObject world, string from, string to, Context context) {
    var source = CellOf(context, from);
    var target = CellOf(context, to);
    if (source == null || target == null) return "outside-play-area";
    if (from == to || source.neighbors?.Contains(to) != true) return "not-adjacent";
    if (source.pasture != null || target.pasture != null) return "neighbor-pasture";
    var sentence = Tutorial.Of(context.Site, world);
    if (sentence != null && (sentence.Locked(from, "fence.mend") || sentence.Locked(to, "fence.mend"))) return "area-locked";
    var segments = Strings(world["fenceSegments"]).ToList();
    var standing = new HashSet<string>(segments, StringComparer.Ordinal);
    string fault = MendProblem(standing, BrokenLines(world), OldLines(world), from, to);
    if (fault != null) return fault;
    var values = GameplayConfig.WorldValues(world);
    if (values == null) return "gameplay-config-missing";
    long wood = values["fence.mendWood"];
    long at = (long)Math.Floor(context.NowMs);
    if (wood != 0 && Materials.WoodNow(world, at, values) < wood) return "not-enough-wood";
    if (wood != 0) Materials.ChangeWood(world, at, values, -wood, values["wood.capTenths"]);
    string key = SegmentKey(from, to);
    segments.Add(key);
    standing.Add(key);
    world["fenceSegments"] = new JArray(segments);
    var posts = new HashSet<string>(Strings(world["fencePosts"]), StringComparer.Ordinal);
    if (world["brokenFenceSegments"] is JArray brokenPieces)
      world["brokenFenceSegments"] = new JArray(brokenPieces.OfType<JObject>().Where(b => ImStanding(standing, posts, (string)b["key"])).Select(b => b.DeepClone()));
    return null;
  }

  /// <summary>
  /// Never refuses: a cell with no post still has its lists rewritten. Segments and broken pieces
  /// are matched by splitting their keys on '|', and a broken piece without a key is treated as "".
  /// </summary>
  static string RemovePost(JObject world, string cell) {
    var posts = Strings(world["fencePosts"]).Where(p => p != cell).ToList();
    var segments = Strings(world["fenceSegments"]).Where(s => !s.Split('|').Contains(cell)).ToList();
    world["fencePosts"] = new JArray(posts);
    world["fenceSegments"] = new JArray(segments);
    if (world["brokenFenceSegments"] is JArray brokenPieces)
      world["brokenFenceSegments"] = new JArray(brokenPieces.OfType<JObject>().Where(b => !((string)b["key"] ?? "").Split('|').Contains(cell)).Select(b => b.DeepClone()));
    return null;
  }

  /// <summary>
  /// Null ends become "" before the key is built. List.Remove drops only the first matching key.
  /// With lonePosts, each end that no remaining segment uses loses its post through RemovePost.
  /// </summary>
  static string RemoveLine(JObject world, string from, string to, bool lonePosts = false) {
    string key = SegmentKey(from ?? "", to ?? "");
    var segments = Strings(world["fenceSegments"]).ToList();
    if (!segments.Remove(key)) return "line-not-found";
    world["fenceSegments"] = new JArray(segments);
    if (lonePosts) {
      // An end that no remaining segment uses goes with the line.
      foreach (var id in new[]{from, to})
        if (!segments.Any(segment => segment.Split('|').Contains(id))) RemovePost(world, id);
    }
    return null;
  }

  /// <summary>
  /// Ids are collected as strings; ids that match no animal are ignored. The kid goat named by the
  /// tutorial is rebuilt at the truck with energy 100000 and energyAt now, keeping bornAt and
  /// parentId. Every other matched goat and cow is removed.
  /// </summary>
  static string Shoo(JObject world, JObject action, Context context) {
    if (action["ids"] is not JArray removed || removed.Count > MaxGoats) return "invalid-goats";
    var ids = new HashSet<string>(removed.Select(id => (string)id));
    var goats = world["goats"] as JArray;
    // On the tutorial hill, while no post stands at the truck, its kid goat
    // is put back at the truck instead of leaving.
    var tutorial = Tutorial.Of(context.Site, world);
    string keep = tutorial != null && tutorial.IsSoldera && tutorial.Kolohe != null && !Strings(world["fencePosts"]).Contains(tutorial.Site.truck)
      ? tutorial.Kolohe : null;
    if (goats != null) {
      // ToList copies the matches first, so removing or replacing elements does not disturb the
      // enumeration.
      foreach (var g in goats.OfType<JObject>().Where(g => ids.Contains((string)g["id"])).ToList()) {
        if ((string)g["id"] != keep) { g.Remove(); continue; }
        var reset = new JObject { ["id"] = keep, ["currentIndex"] = context.Site.tutorial.truck, ["nextIndex"] = null, ["energy"] = 100000, ["energyAt"] = (long)Math.Floor(context.NowMs) };
        if (g["bornAt"] != null) reset["bornAt"] = g["bornAt"];
        if (g["parentId"] != null) reset["parentId"] = g["parentId"];
        g.Replace(reset);
      }
    }
    if ((world["cows"] as JArray) is JArray cows)
      foreach (var g in cows.OfType<JObject>().Where(c => ids.Contains((string)c["id"])).ToList()) g.Remove();
    return null;
  }

  /// <summary>
  /// Only planted trees move: mapped trees and trees rooted on a trunk refuse. The new position
  /// must be numeric, inside the cell and clear of the paved exclusion. The x and z tokens are
  /// deep-copied, so their integer or float type is kept.
  /// </summary>
  static string Move(JObject world, JObject action, Context context) {
    var cell = CellOf(context, (string)action["cell"]);
    if (cell == null) return "outside-play-area";
    var plants = Cells(world)[cell.index] as JObject;
    var entry = SiteRules.Entries(plants).FirstOrDefault(e => (string)e.Plant["id"] == (string)action["plantId"]);
    // A missing id reads as plant-changed when the cell still has some tree, and as tree-required
    // otherwise.
    if (entry.Plant == null) return SiteRules.Entries(plants).Any(e => e.Kind == "tree") ? "plant-changed" : "tree-required";
    if (entry.Kind == "groundCover") return "tree-required";
    // A mapped tree keeps its place.
    if (entry.Plant["preExisting"] is JValue pre && pre.Type == JTokenType.Boolean && (bool)pre) return "mapped-tree-immovable";
    if (entry.Plant["hostTrunk"]?.Type == JTokenType.String || FallenTrees.FootCm(entry.Plant) > 0)
      return "rooted-on-trunk";
    // A missing, non-numeric, or outside position is a corrupted action.
    double x = action["position"]?["x"]?.Type is JTokenType.Float or JTokenType.Integer ? (double)action["position"]["x"] : double.NaN;
    double z = action["position"]?["z"]?.Type is JTokenType.Float or JTokenType.Integer ? (double)action["position"]["z"] : double.NaN;
    if (!SiteRules.PlantPositionInside(cell, x, z)) return "invalid-plant-position";
    if (CrownSpace.InsideExclusion(Decor.PavedCell(world, context.Site, cell, null), x, z, false)) return "road";
    var position = entry.Plant["position"] as JObject ?? (JObject)(entry.Plant["position"] = new JObject());
    position["x"] = action["position"]["x"].DeepClone();
    position["z"] = action["position"]["z"].DeepClone();
    return null;
  }

  /// <summary>
  /// A missing or non-array token gives an empty sequence, so list lookups here never throw on an
  /// absent field.
  /// </summary>
  static IEnumerable<string> Strings(JToken list) => (list as JArray)?.Select(t => (string)t) ?? Enumerable.Empty<string>();
}
}
