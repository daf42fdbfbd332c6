using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live;

public static class Stumps
{
    public const float Meters = 0.7f;

    public const float SinkShare = 0.25f;
    public const float Share = 0.35f;

    /// <summary>
    /// With a positive cut the sink is capped at a quarter of it, e.g. sink 0.3 and cut 0.7 give
    /// min(0.3, 0.175) = 0.175; a zero or negative cut leaves the sink unchanged.
    /// </summary>
    public static float Sink(float sink, float cut) => cut > 0f ? Mathf.Min(sink, SinkShare * cut) : sink;

    /// Rendered root height: the stump's modelled cut.
    public static float Height(JObject plant, SiteData site) => CutCm(plant, site) / 100f;

    public static long CutCm(JObject plant, SiteData site) =>
        (long?)plant["standInCutCm"] ?? FallenTrees.StumpCutOf(plant, site);

    public static float Top(JObject plant, SiteData site) => FallenTrees.StumpTopCm(plant, site) / 100f;

    /// A base's root: the top of the dead host it stands on, else its own foot.
    public static float Foot(JObject plant, System.Collections.Generic.IEnumerable<JObject> dead, SiteData site)
    {
        // Only a host found among the dead gives the root; a host missing from the list, or a null
        // list, falls back to the plant's own foot, centimetres over 100.
        var host = FallenTrees.HostOf(plant);
        if (host != null && dead != null)
            foreach (JObject d in dead)
                if ((string)d["id"] == host) return Top(d, site);
        return FallenTrees.FootCm(plant) / 100f;
    }

    /// The id a base's root grows from: its host's, the trunk's below it, or its own stump's stand-in.
    public static string UnderFoot(JObject plant)
    {
        var host = FallenTrees.HostOf(plant);
        if (host != null)
            return host;
        var below = FallenTrees.TrunkBelow(plant)?["id"];
        if (below != null)
            return (string)below;
        return FallenTrees.FootCm(plant) > 0 && !OnLog(plant) ? StandInId(plant) : null;
    }

    /// Rooted on a laid log.
    public static bool OnLog(JObject plant) => FallenTrees.NurseLogOf(plant) != null;

    /// The trunk a plant grows from, else its own stump's stand-in. Null when it has no foot, stands on a log,
    /// or its host is among the dead.
    public static JObject Below(JObject plant, System.Collections.Generic.IEnumerable<JObject> dead)
    {
        var below = FallenTrees.TrunkBelow(plant);
        if (below != null)
            return below;
        if (FallenTrees.FootCm(plant) <= 0 || OnLog(plant))
            return null;
        var host = FallenTrees.HostOf(plant);
        // A dead host yields null here, where Foot would use that host's top instead.
        if (host != null && dead != null)
            foreach (JObject d in dead)
                if ((string)d["id"] == host)
                    return null;
        return StandIn(plant);
    }

    static string StandInId(JObject plant) => (string)plant["id"] + ":stump";

    /// <summary>
    /// Builds a new object on each call, with a deep-cloned position so changes to it leave the
    /// plant's position untouched.
    /// </summary>
    static JObject StandIn(JObject plant) => new()
    {
        ["id"] = StandInId(plant),
        ["species"] = plant["species"],
        ["growth"] = 4,
        ["position"] = plant["position"]?.DeepClone(),
        ["rotation"] = plant["rotation"],
        ["diedAt"] = 0L,
        ["razedAt"] = 0L,
        ["standInCutCm"] = FallenTrees.FootCm(plant),
    };
}
