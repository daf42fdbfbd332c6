// Stand-in of the world authority's world-sync block: a request that names `sync` (the client's
// WorldSyncStore.Query, Net/WorldSyncStore.cs:297-310) gets the world as a `sync` block beside
// `world`, and the client's store rebuilds the world from it (WorldSyncStore.Receive, WorldPublisher),
// keeps it, and writes it to its world cache. Always a full reply (every leaf, `full: true`), which
// the store takes whatever copy it holds, a resumed copy from the cache too. The leaves are the
// world's cells by id, each other top-level field as `g:<name>`, each goat as `goat:<id>` with
// `g:goatOrder` (the ids the publisher reads back); the root is the client's own MerkleTree over the
// client's own leaf hashes (Net/MerkleTree.cs, Net/WorldHash.cs); stepAt is the world's step
// (WorldAnchors.StepTime), from which the publisher writes nextEcologyAt again.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;

static class Sync
{
    // Fields the publisher writes itself (revision, nextEcologyAt, simulatedAt) or builds from leaves (cells, goats).
    static readonly HashSet<string> Own = new(StringComparer.Ordinal) { "revision", "nextEcologyAt", "simulatedAt", "cells", "goats" };

    /// <summary>Adds the reply's world as a sync block when the request asked for one. The world stays
    /// beside it: the store puts the world it rebuilds in its place, and a reply whose rebuild it holds
    /// back (WorldSyncStore.ChangeIntervalMs) shows the world as sent.</summary>
    public static void Attach(JObject reply, HttpRequest request)
    {
        if (request == null || string.IsNullOrEmpty(request.Query["sync"]) || reply["world"] is not JObject world) return;
        // The leaves as the client parses them (numbers written and read back), so that both hash the same values.
        using var text = new JsonTextReader(new StringReader(world.ToString(Formatting.None))) { DateParseHandling = DateParseHandling.None, MaxDepth = null };
        reply["sync"] = Block(JObject.Load(text));
    }

    static JObject Block(JObject world)
    {
        var cells = new JObject();
        var globals = new JObject();
        using var hasher = new WorldHash.Hasher();
        using var tree = new MerkleTree();
        void Leaf(JObject group, string id, JToken value)
        {
            if (value == null || value.Type == JTokenType.Null) return;
            group[id] = value;
            tree.Set(id, hasher.Leaf(id, value));
        }
        foreach (var cell in (world["cells"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) Leaf(cells, cell.Name, cell.Value);
        foreach (var field in world.Properties().Where(field => !Own.Contains(field.Name))) Leaf(globals, "g:" + field.Name, field.Value);
        var order = new JArray();
        foreach (var goat in (world["goats"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            if (goat["id"]?.Type != JTokenType.String) continue;
            order.Add((string)goat["id"]);
            Leaf(globals, "goat:" + (string)goat["id"], goat);
        }
        Leaf(globals, "g:goatOrder", order);
        var sync = new JObject
        {
            ["version"] = WorldSyncStore.Version,
            ["revision"] = (long?)world["revision"] ?? 0,
            ["full"] = true,
            ["cells"] = cells,
            ["globals"] = globals,
            ["root"] = tree.Root,
        };
        long? stepAt = world["nextEcologyAt"]?.Type == JTokenType.Integer ? WorldAnchors.StepTime(world) : null;
        if (stepAt != null) sync["stepAt"] = stepAt;
        // Every reply runs the world (its ecology and job book, Rules.Tick) up to now first, so its
        // simulated time is at least its step: the store measures its world's age by it.
        if (((long?)world["simulatedAt"] is long simulated ? Math.Max(simulated, stepAt ?? simulated) : stepAt) is long at) sync["simulatedAt"] = at;
        return sync;
    }
}
