// Stand-in of the world authority's ecology step: as server time passes, the world steps every
// WorldAnchors.StepMs (world.nextEcologyAt is the next step due, Play/SiteRules.cs:199), and each
// living plant grows and fills with seeds by the client's own anchored formula (Net/WorldAnchors.cs:
// Evaluate, EvaluatePlant, StepTime), never a copy. The stand-in only writes each plant's anchor
// {v, t, age, growth, rate, ageCap, seeds, p, drop, cap, sps} (the fields WorldAnchors.PlantAnchor
// reads): from the plant's own fields when it has none or an action changed them since the last
// step (planting, collect, debug.grow), and again when it reaches the stage that bears seeds.
// The game's data names no seed numbers, so a plant bears from SeedStage, one seed every
// SecondsPerSeed up to Cap, held until collected (no drop cycle).
using Newtonsoft.Json.Linq;
using Torlavex.Net;

static class Ecology
{
    const int SeedStage = 3;
    const double Cap = 3;
    const double SecondsPerSeed = 20;
    // Growth speed 16 sixteenths is one growth-age second a step (Play/Prediction.cs GodGrowthSixteenths).
    const double Sixteenths = 16;

    /// <summary>Steps the world's plants to the last step at or before now; true when a plant's
    /// stage, seeds or anchor changed (the world then gets a new revision).</summary>
    public static bool Step(JObject world, long now)
    {
        if ((long?)world["nextEcologyAt"] is not long due) { world["nextEcologyAt"] = now + WorldAnchors.StepMs; return false; }
        if (now < due) return false;
        bool changed = Settle(world);
        long step = due + (now - due) / WorldAnchors.StepMs * WorldAnchors.StepMs;
        world["nextEcologyAt"] = step + WorldAnchors.StepMs;
        bool frozen = world["growthFrozen"] is JObject;
        foreach (var plant in Plants(world))
        {
            WorldAnchors.PlantAnchor.TryRead(plant, out var anchor);
            if (frozen)
            {
                // Frozen growth: each step anchors the plant where it stands.
                plant["anchor"] = FromFields(plant, step);
                continue;
            }
            if (anchor.Cap == 0 && WorldAnchors.Evaluate(anchor, step) is var grown && grown.Growth >= SeedStage)
            {
                plant["anchor"] = Anchor(plant, step, grown.Growth.Value, grown.GrowthAge ?? Age(plant), 0, 0, null);
                changed = true;
            }
            var before = (plant["growth"]?.DeepClone(), plant["seeds"]?.DeepClone());
            WorldAnchors.EvaluatePlant((JObject)plant["anchor"], step, plant);
            changed |= !JToken.DeepEquals(before.Item1, plant["growth"]) || !JToken.DeepEquals(before.Item2, plant["seeds"]);
        }
        return changed;
    }

    /// <summary>Anchors, at the world's step, each plant that has no anchor or that an action changed
    /// since (planting, collect, debug.grow): the client evaluates a plant from its anchor alone, so
    /// the plant's own fields become the anchor's. True when one did.</summary>
    public static bool Settle(JObject world)
    {
        if (world["nextEcologyAt"]?.Type != JTokenType.Integer) return false;
        long at = WorldAnchors.StepTime(world);
        bool changed = false;
        foreach (var plant in Plants(world))
        {
            if (WorldAnchors.PlantAnchor.TryRead(plant, out var anchor) && !Edited(plant, WorldAnchors.Evaluate(anchor, at))) continue;
            plant["anchor"] = FromFields(plant, at);
            changed = true;
        }
        return changed;
    }

    static JObject FromFields(JObject plant, long t) => Anchor(plant, t, (double?)plant["growth"] ?? 1, Age(plant),
        (double?)plant["seeds"] ?? 0, (double?)plant["seedProgress"] ?? 0, plant["seedDropAt"]);

    // The living plants of every cell: trees and ground covers (Live/PlantEcology.cs Residents).
    static IEnumerable<JObject> Plants(JObject world) =>
        (world["cells"] as JObject)?.Properties().Select(cell => cell.Value["plants"] as JObject).Where(plants => plants != null)
            .SelectMany(plants => ((plants["trees"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                .Concat((plants["groundCovers"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>()))
            .Where(plant => plant["diedAt"] == null).ToList() ?? new List<JObject>();

    // Whether an action changed the plant since the step its anchor last gave it.
    static bool Edited(JObject plant, WorldAnchors.PlantState state) =>
        (double?)plant["growth"] != state.Growth || ((double?)plant["seeds"] ?? 0) != (state.Seeds ?? 0)
        || Math.Abs(((double?)plant["seedProgress"] ?? 0) - (state.SeedProgress ?? 0)) > 1e-6;

    // The plant's growth age, as the client reads a record (WorldAnchors.RecordGrowthAge), unless its
    // stage was set without it (debug.grow): then the start of that stage.
    static double Age(JObject plant)
    {
        double age = WorldAnchors.RecordGrowthAge(plant);
        double stage = (double?)plant["growth"] ?? 1;
        return 1 + Math.Floor(age / WorldAnchors.StageSeconds) == stage ? age : (stage - 1) * WorldAnchors.StageSeconds;
    }

    static JObject Anchor(JObject plant, long t, double growth, double age, double seeds, double progress, JToken drop)
    {
        // Grows to its birth stage cap (Live/PlantIndex.cs:151, 1-5), at its planting's growth speed.
        int stageCap = Math.Clamp((int?)plant["birthStageCap"] ?? 5, 1, 5);
        var anchor = new JObject
        {
            ["v"] = WorldAnchors.Version, ["t"] = t, ["age"] = age, ["growth"] = growth,
            ["rate"] = ((double?)plant["growthSixteenths"] ?? Sixteenths) / Sixteenths,
            // A stage set past the cap (debug.grow) is kept, not pulled back to the cap.
            ["ageCap"] = Math.Max((stageCap - 1) * WorldAnchors.StageSeconds, age),
            ["seeds"] = seeds, ["p"] = progress,
            ["cap"] = growth >= SeedStage ? Cap : 0, ["sps"] = SecondsPerSeed,
        };
        if (drop != null) anchor["drop"] = drop.DeepClone();
        return anchor;
    }
}
