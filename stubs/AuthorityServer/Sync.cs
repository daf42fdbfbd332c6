// Stand-in of the world authority's world sync (the client's Net/WorldSyncStore.cs): a request that
// names `sync` (WorldSyncStore.Query, :297-310) gets the world as a `sync` block beside `world`, and
// the client's store rebuilds the world from it (WorldSyncStore.Receive, WorldPublisher), keeps it,
// and writes it to its world cache. The leaves are the world's cells by id (each anchored plant as it
// stood at its anchor, from which the client evaluates it), each other top-level
// field as `g:<name>`, each goat as `goat:<id>` with `g:goatOrder` (the ids the publisher reads
// back); the root is the client's own MerkleTree over the client's own leaf hashes (Net/MerkleTree.cs,
// Net/WorldHash.cs); stepAt is the world's step (WorldAnchors.StepTime), from which the publisher
// writes nextEcologyAt again.
// The block is a delta (`base` = the client's `since`, the leaves that changed since) when the client
// names a revision of this world's generation that this run has told of, without `full=1`; a client
// asking to resume (`resume=1`) from an older revision gets a resume block (its root to compare, no
// clock shifts: the stand-in's clocks run on), and POST world-sync/resume answers the buckets whose
// hashes differ from the client's (`resumed`); GET world-sync answers the Merkle repair's nodes and
// leaves. Anything else gets a full block (every leaf, `full: true`). Which leaves changed since a
// revision: the book keeps each leaf's hash as last told and the revision at which it was last seen
// to change.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;

static class Sync
{
    // Fields the publisher writes itself (revision, nextEcologyAt, simulatedAt) or builds from leaves (cells, goats).
    static readonly HashSet<string> Own = new(StringComparer.Ordinal) { "revision", "nextEcologyAt", "simulatedAt", "cells", "goats" };

    /// <summary>A world's leaves as last told: each one's hash (null once gone) and the revision at
    /// which it was last seen to change, from revision From of generation Generation on.</summary>
    public sealed class Book
    {
        public long Generation, From;
        public readonly Dictionary<string, (string Hash, long At)> Leaves = new(StringComparer.Ordinal);
    }

    /// <summary>Adds the reply's world as a sync block when the request asked for one. The world stays
    /// beside it: the store puts the world it rebuilds in its place, and a reply whose rebuild it holds
    /// back (WorldSyncStore.ChangeIntervalMs) shows the world as sent.</summary>
    public static void Attach(JObject reply, HttpRequest request, World world)
    {
        if (request == null || string.IsNullOrEmpty(request.Query["sync"]) || reply["world"] == null) return;
        using var now = Now(world);
        long? since = long.TryParse(request.Query["since"], out long s) ? s : null;
        bool known = since <= now.Revision && long.TryParse(request.Query["generation"], out long g) && g == world.Generation;
        if (known && since >= world.SyncBook.From && request.Query["full"] != "1")
        {
            // A delta: the leaves seen to change at or after the client's revision (a leaf can change
            // at a revision after it was told, as a frozen plant's anchor does), none when it holds this one.
            var changed = now.Revision == since ? new List<string>()
                : world.SyncBook.Leaves.Where(leaf => leaf.Value.At >= since).Select(leaf => leaf.Key).ToList();
            reply["sync"] = now.Block(changed);
            reply["sync"]["base"] = since;
        }
        else if (known && request.Query["resume"] == "1")
        {
            var sync = now.Block(new List<string>());
            sync["resume"] = true;
            sync["shifts"] = new JArray();
            reply["sync"] = sync;
        }
        else reply["sync"] = now.Full();
    }

    /// <summary>POST world-sync/resume: the buckets whose hashes differ from the client's (body
    /// `buckets`, 4096 × 16 bytes as WorldSyncStore.BucketHashes writes them) with their leaves; a
    /// full block to a copy of another generation.</summary>
    public static void Resume(JObject reply, JObject body, World world)
    {
        using var now = Now(world);
        if ((long?)body["generation"] != world.Generation || body["buckets"]?.Type != JTokenType.String) { reply["sync"] = now.Full(); return; }
        byte[] theirs = Convert.FromBase64String((string)body["buckets"]);
        var resumed = new JArray();
        var ids = new List<string>();
        for (int i = 0; i < 4096; i++)
        {
            string path = i.ToString("x3");
            if (theirs.AsSpan(i * WorldHash.HashBytes, WorldHash.HashBytes).SequenceEqual(now.Tree.Node(path))) continue;
            resumed.Add(path);
            ids.AddRange(now.Tree.Bucket(path).Keys);
        }
        var sync = now.Block(ids);
        sync["resumed"] = resumed;
        reply["sync"] = sync;
    }

    /// <summary>GET world-sync: the repair's walk (WorldSyncStore.RepairAsync): `nodes=root,<path>,…`
    /// answers each node's sixteen child hashes, or a bucket's leaf hashes; `leaves=<id>,…` answers
    /// those leaves (null for one the world lacks) with the revision and root they belong to.</summary>
    public static JObject Repair(HttpRequest request, World world)
    {
        using var now = Now(world);
        var reply = new JObject { ["generation"] = world.Generation };
        if (!string.IsNullOrEmpty(request.Query["nodes"]))
        {
            var nodes = new JObject();
            foreach (string name in ((string)request.Query["nodes"]).Split(','))
            {
                string path = name == "root" ? "" : name;
                nodes[path] = path.Length == MerkleTree.Depth
                    ? new JObject { ["leaves"] = JObject.FromObject(now.Tree.Bucket(path)) }
                    : new JObject { ["children"] = new JArray(now.Tree.Children(path)) };
            }
            reply["nodes"] = nodes;
        }
        if (!string.IsNullOrEmpty(request.Query["leaves"]))
        {
            var leaves = new JObject();
            foreach (string id in ((string)request.Query["leaves"]).Split(','))
                leaves[id] = now.Values.TryGetValue(id, out var value) ? value : JValue.CreateNull();
            reply["leaves"] = leaves;
            reply["revision"] = now.Revision;
            reply["root"] = now.Tree.Root;
            if (now.SimulatedAt is long at) reply["simulatedAt"] = at;
        }
        return reply;
    }

    /// <summary>The world's leaves as they stand, and the tree over them; the world's book brought up
    /// to them (a new book for a new generation).</summary>
    static Leaves Now(World world)
    {
        // The leaves as the client parses them (numbers written and read back), so that both hash the same values.
        using var text = new JsonTextReader(new StringReader(world.Document.ToString(Formatting.None))) { DateParseHandling = DateParseHandling.None, MaxDepth = null };
        var now = new Leaves(JObject.Load(text));
        var book = world.SyncBook;
        if (book == null || book.Generation != world.Generation)
            world.SyncBook = book = new Book { Generation = world.Generation, From = now.Revision };
        foreach (var (id, value) in now.Values)
        {
            string hash = WorldHash.Hex(now.Tree.Leaf(id));
            if (!book.Leaves.TryGetValue(id, out var told) || told.Hash != hash) book.Leaves[id] = (hash, now.Revision);
        }
        foreach (var id in book.Leaves.Keys.ToList())
            if (book.Leaves[id].Hash != null && !now.Values.ContainsKey(id)) book.Leaves[id] = (null, now.Revision);
        return now;
    }

    sealed class Leaves : IDisposable
    {
        public readonly Dictionary<string, JToken> Values = new(StringComparer.Ordinal);
        public readonly MerkleTree Tree = new();
        public readonly long Revision;
        public readonly long? StepAt, SimulatedAt;

        public Leaves(JObject world)
        {
            using var hasher = new WorldHash.Hasher();
            void Leaf(string id, JToken value)
            {
                if (value == null || value.Type == JTokenType.Null) return;
                Values[id] = value;
                Tree.Set(id, hasher.Leaf(id, value));
            }
            foreach (var cell in (world["cells"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                // An anchored plant goes as it stood at its anchor: the client evaluates it from there
                // (WorldAnchors.MaterializeCell), so its leaf changes only when it is anchored anew.
                var plants = cell.Value["plants"] as JObject;
                foreach (var plant in ((plants?["trees"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    .Concat((plants?["groundCovers"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>()))
                    if (WorldAnchors.PlantAnchor.TryRead(plant, out var anchor)) WorldAnchors.EvaluatePlant((JObject)plant["anchor"], anchor.T, plant);
                Leaf(cell.Name, cell.Value);
            }
            foreach (var field in world.Properties().Where(field => !Own.Contains(field.Name))) Leaf("g:" + field.Name, field.Value);
            var order = new JArray();
            foreach (var goat in (world["goats"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                if (goat["id"]?.Type != JTokenType.String) continue;
                order.Add((string)goat["id"]);
                Leaf("goat:" + (string)goat["id"], goat);
            }
            Leaf("g:goatOrder", order);
            Revision = (long?)world["revision"] ?? 0;
            StepAt = world["nextEcologyAt"]?.Type == JTokenType.Integer ? WorldAnchors.StepTime(world) : null;
            // Every reply runs the world (its ecology and job book, Rules.Tick) up to now first, so its
            // simulated time is at least its step: the store measures its world's age by it.
            SimulatedAt = (long?)world["simulatedAt"] is long simulated ? Math.Max(simulated, StepAt ?? simulated) : StepAt;
        }

        /// <summary>Every leaf, as a full block.</summary>
        public JObject Full()
        {
            var sync = Block(Values.Keys);
            sync["full"] = true;
            return sync;
        }

        /// <summary>A block of the named leaves (null for one the world no longer has), cells and globals apart.</summary>
        public JObject Block(IEnumerable<string> ids)
        {
            var cells = new JObject();
            var globals = new JObject();
            foreach (string id in ids)
                (id.StartsWith("g:", StringComparison.Ordinal) || id.StartsWith("goat:", StringComparison.Ordinal) ? globals : cells)[id] =
                    Values.TryGetValue(id, out var value) ? value.DeepClone() : JValue.CreateNull();
            var sync = new JObject
            {
                ["version"] = WorldSyncStore.Version,
                ["revision"] = Revision,
                ["cells"] = cells,
                ["globals"] = globals,
                ["root"] = Tree.Root,
            };
            if (StepAt != null) sync["stepAt"] = StepAt;
            if (SimulatedAt != null) sync["simulatedAt"] = SimulatedAt;
            return sync;
        }

        public void Dispose() => Tree.Dispose();
    }
}
