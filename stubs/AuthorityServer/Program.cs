// A plain stand-in of Torlavex's world server (the "world authority"), not the game's server:
// enough of it for the game's client (002_Torlavex/src/Net: AuthorityClient, WorldSession,
// ServerCheck) to make a session, read its world and have its actions judged.
//
//     dotnet run --project stubs/AuthorityServer -- --urls http://127.0.0.1:7781 [--data DIR]
//
// Routes answer at / and under /api/ (health, auth-config, session, settings, features, snapshot,
// actions, offline, world-sync, world-sync/resume, dev/worlds, world/start-over, history/start,
// history, datafile, debug/reset, debug/graphics-map, gameplay-configs, dev/errors, dev/perf,
// dev/load, dev/reports, feedback);
// every reply is a JSON object, errors too ({error, code}).
// Development sign-in only: POST session hands out a 64-hex token, and the world routes answer
// 401 to any other. One world per (namespace, site), seeded from the site's
// Assets/StreamingAssets/Torlavex/Generated/<site>/site.json (Seed.World below); its revision rises
// with each accepted action. Actions are judged by the game's own rules (Rules.cs); the ecology steps
// as time passes (Ecology.cs); a request naming `sync` gets a world-sync block, a delta where it can,
// and world-sync answers resumes and repairs (Sync.cs). With `wait`, a snapshot is held until the
// world changes (an action, or an ecology step that changes it) or the wait ends.
// The folder DIR (default: a new folder under the temp dir, named on the first line of the log)
// keeps what the game sends (dev/errors, dev/perf, dev/load, dev/reports, feedback), uploaded
// gameplay configs (gameplay-configs/<sha256>.json), world backups (backups/) and the worlds
// themselves (dev/worlds/), so that a stand-in restarted on the same folder still holds them.
// For the action handlers: the world document keeps world["progression"] (the record
// Play/Progression.cs parses, sent as the reply's `progression`), world["training"], world["dogs"]
// and world["jobs"]; Seed.World(directory, revision, now) and Seed.Progression(revision) build them
// anew (for resets).
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.World;

const string Ruleset = "pac-flight-272";
const int Protocol = 1;
const string DefaultNamespace = "unity/dev";
const string DefaultSite = "pacific-flight";
const long DatafileMaxBytes = 64L * 1024 * 1024;
const int LongestWaitMs = 30000;

string serverId = RandomNumberGenerator.GetHexString(32, lowercase: true);
// The generation of the worlds this run seeds: a world a restarted stand-in seeds anew has a
// higher one, which tells the client so.
long generation = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
string generated = Path.Combine(FindAssets(), "StreamingAssets", "Torlavex", "Generated");
var gate = new object();
var sessions = new Dictionary<string, string>(StringComparer.Ordinal);      // token -> userId
var settings = new Dictionary<string, JObject>(StringComparer.Ordinal);     // userId -> settings
var worlds = new Dictionary<(string Namespace, string Site), World>();
// The capabilities of this development server, sent with every world reply.
var capabilities = new JObject
{
    ["debug"] = true, ["datafiles"] = true, ["datafileExport"] = true, ["datafileMaxBytes"] = DatafileMaxBytes,
    ["debugResets"] = true, ["longPoll"] = 1, ["offlineReplay"] = 1, ["worldStartOver"] = true,
};

var builder = WebApplication.CreateBuilder(args);
// Without --urls: this computer's address the game's server picker offers.
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:7781");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// Datafiles (up to datafileMaxBytes) and feedback packages come in whole.
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
string data = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "torlavex-authority-" + Environment.ProcessId));
Directory.CreateDirectory(data);
Console.WriteLine("World authority stand-in: its files are in " + data);
LoadWorlds();
// Owners of the worlds read back from the folder: a first session is theirs (see POST session).
var savedOwners = worlds.Values.Select(world => world.Owner).Where(owner => owner != null).Distinct().ToList();

var app = builder.Build();
app.UsePathBase("/api");
app.UseRouting();   // after the path base, so /api/health routes as /health
// Every error is a JSON object: thrown ones, and the statuses routing gives (404, 405).
app.Use(async (context, next) =>
{
    try { await next(context); }
    catch (BadRequest bad) { await Write(context, 400, Error(bad.Message, "bad-request")); }
    catch (Exception e) when (!context.Response.HasStarted && !context.RequestAborted.IsCancellationRequested)
    {
        Console.Error.WriteLine(e);
        await Write(context, 500, Error(e.GetType().Name + ": " + e.Message, "server-error"));
    }
});
app.UseStatusCodePages(async status =>
{
    int code = status.HttpContext.Response.StatusCode;
    await Write(status.HttpContext, code, Error($"HTTP {code}: {status.HttpContext.Request.Method} {status.HttpContext.Request.Path} is not served by this stand-in.",
        code == 404 ? "not-found" : code == 405 ? "method-not-allowed" : "http-" + code));
});

app.MapGet("/health", () => Reply(new JObject
{
    ["ok"] = true,
    ["serverId"] = serverId,
    ["rulesetVersion"] = Ruleset,
    ["protocolVersion"] = Protocol,
    ["standIn"] = true,
    ["debugEnabled"] = true,
    ["datafilesEnabled"] = true,
    ["datafileExportEnabled"] = true,
    ["datafileMaxBytes"] = DatafileMaxBytes,
    ["worldStartOver"] = true,
}));

app.MapGet("/auth-config", () => Reply(new JObject { ["mode"] = "development", ["packHosts"] = new JArray(PackHost.Path) }));

app.MapPost("/session", async (HttpRequest request) =>
{
    var body = await Body(request);
    string owner = body["owner"]?.Type == JTokenType.String ? (string)body["owner"] : null;
    string token = RandomNumberGenerator.GetHexString(64, lowercase: true);
    lock (gate)
    {
        // A stand-in restarted on a folder of saved worlds, asked for a first session it cannot
        // place: the worlds of its one owner are that session's; with several owners it can't
        // tell whose the player is (the client then lists them from GET dev/worlds).
        bool saved = false;
        if (owner == null && sessions.Count == 0 && savedOwners.Count > 1)
            return Reply(Error($"This server holds the saved worlds of {savedOwners.Count} owners and can't tell which are yours.", "existing-worlds"), 409);
        if (owner == null && sessions.Count == 0 && savedOwners.Count == 1) { owner = savedOwners[0]; saved = true; }
        string userId = owner ?? "dev-" + RandomNumberGenerator.GetHexString(16, lowercase: true);
        sessions[token] = userId;
        var reply = new JObject { ["token"] = token, ["userId"] = userId };
        if (owner != null) reply["savedOwner"] = saved || worlds.Values.Any(world => world.Owner == owner);
        return Reply(reply);
    }
});

app.MapGet("/settings", (HttpRequest request) =>
{
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        return Reply(new JObject { ["settings"] = SettingsOf(user).DeepClone() });
    }
});

app.MapPut("/settings", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        var stored = SettingsOf(user);
        foreach (var property in body.Properties()) stored[property.Name] = property.Value.DeepClone();
        return Reply(new JObject { ["settings"] = stored.DeepClone() });
    }
});

app.MapPost("/features", async (HttpRequest request) =>
{
    await Body(request);
    return Reply(new JObject { ["features"] = new JObject(), ["faults"] = new JArray() });
});

// With `wait` (ms), the request is held until the world changes after it arrived, or the wait
// ends; a request the client aborts meanwhile is dropped. The world steps while it is held: at each
// ecology step due (nextEcologyAt) it runs, and a step that changes the world answers it.
app.MapGet("/snapshot", async (HttpContext context) =>
{
    var request = context.Request;
    Task changed;
    long end;
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        if (WorldOf(request, user) is not World world) return NoSite(request);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Tick(world, now);
        if (!int.TryParse(request.Query["wait"], out int wait) || wait <= 0) return Reply(Snapshot(world, request));
        // While jobs are in the book, their items fall due as time passes: hold no longer than a poll.
        if (world.Document["jobs"] is JArray { Count: > 0 }) wait = Math.Min(wait, 500);
        end = now + Math.Min(wait, LongestWaitMs);
        changed = world.Changed.Task;
    }
    while (true)
    {
        long next;
        lock (gate)
            next = Math.Min(end, (long?)WorldOf(request, UserOf(request)).Document["nextEcologyAt"] ?? end);
        await Task.WhenAny(changed, Task.Delay((int)Math.Max(0, next - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), context.RequestAborted));
        if (context.RequestAborted.IsCancellationRequested) return Results.Empty;
        lock (gate)
        {
            var world = WorldOf(request, UserOf(request));
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Tick(world, now);
            if (changed.IsCompleted || now >= end) return Reply(Snapshot(world, request));
        }
    }
});

app.MapPost("/actions", async (HttpRequest request) =>
{
    var body = await Body(request);
    string clientId = body["clientId"]?.Type == JTokenType.String ? (string)body["clientId"] : "";
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        if (body["actions"] is not JArray actions) throw new BadRequest("The body has no actions array.");
        if (WorldOf(request, user) is not World world) return NoSite(request);
        var results = new JArray();
        // Applied in the stream's order; an id already seen gets its first answer again.
        var ordered = actions.Select((action, at) => (action: action as JObject, at))
            .OrderBy(entry => (long?)entry.action?["sequence"] ?? long.MaxValue).ThenBy(entry => entry.at);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Tick(world, now);
        long before = world.Revision;
        foreach (var (action, _) in ordered)
            results.Add(Judge(world, action, clientId, now));
        if (world.Revision != before) Changed(world);
        var reply = Envelope(world);
        Sync.Attach(reply, request, world);
        reply["results"] = results;
        return Reply(reply);
    }
});

// World sync's resume of a saved copy by its bucket hashes, and the Merkle repair's reads (Sync.cs).
app.MapPost("/world-sync/resume", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        if (WorldOf(request, user) is not World world) return NoSite(request);
        Tick(world, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var reply = Envelope(world);
        Sync.Resume(reply, body, world);
        return Reply(reply);
    }
});

app.MapGet("/world-sync", (HttpRequest request) =>
{
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        if (WorldOf(request, user) is not World world) return NoSite(request);
        return Reply(Sync.Repair(request, world));
    }
});

// Offline play replayed: the commands in their order through the same judging as a batch. No
// ecology runs here, so there are no steps to replay between them.
app.MapPost("/offline", async (HttpRequest request) =>
{
    var body = await Body(request);
    string clientId = body["clientId"]?.Type == JTokenType.String ? (string)body["clientId"] : "";
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        if (body["commands"] is not JArray commands) throw new BadRequest("The body has no commands array.");
        if (WorldOf(request, user) is not World world) return NoSite(request);
        if ((long?)body["generation"] is long sent && sent != 0 && sent != world.Generation)
            return Reply(Error("The world was replaced while you were offline.", "world-replaced"), 409);
        var results = new JArray();
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        long before = world.Revision;
        foreach (var command in commands.OfType<JObject>())
            results.Add(Judge(world, command["action"] as JObject, clientId, now));
        if (world.Revision != before) Changed(world);
        var reply = Envelope(world);
        Sync.Attach(reply, request, world);
        reply["results"] = results;
        reply["replay"] = new JObject { ["exact"] = true, ["steps"] = 0 };
        return Reply(reply);
    }
});

app.MapGet("/dev/worlds", () =>
{
    lock (gate)
        return Reply(new JObject
        {
            ["worlds"] = new JArray(worlds.Values.Select(world => new JObject
            {
                ["owner"] = world.Owner,
                ["file"] = WorldFile(world),
                ["savedAt"] = world.SavedAt.ToUnixTimeMilliseconds(),
                ["plants"] = Plants(world.Document),
                ["site"] = world.Site,
                ["namespace"] = world.Namespace,
            }))
        });
});

PackHost.Map(app, generated);
// The site's world seeded anew, the old one kept as a backup; the same requestId answers again.
app.MapPost("/world/start-over", async (HttpRequest request) =>
{
    var body = await Body(request);
    string requestId = (string)body["requestId"];
    lock (gate)
    {
        if (UserOf(request) == null) return Unknown();
        string ns = Query(request, "world", DefaultNamespace), site = Query(request, "site", (string)body["site"] ?? DefaultSite);
        if (!worlds.TryGetValue((ns, site), out var world))
            return Reply(Error($"There is no saved world of {site} in {ns} to start over.", "no-saved-world"), 404);
        if (requestId != null && world.StartOvers.TryGetValue(requestId, out var earlier))
        {
            var again = (JObject)earlier.DeepClone();
            again["replayed"] = true;
            return Reply(again);
        }
        string backupId = Renew(world);
        var reply = new JObject
        {
            ["site"] = site,
            ["generation"] = world.Generation,
            ["editRevision"] = world.EditRevision,
            ["backupId"] = backupId,
            ["keptUntil"] = DateTimeOffset.UtcNow.AddDays(30).ToString("o"),
            ["replayed"] = false,
        };
        if (requestId != null) world.StartOvers[requestId] = reply;
        return Reply(reply);
    }
});

app.MapPost("/history/start", async (HttpRequest request) =>
{
    await Body(request);
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        if (WorldOf(request, user) is not World world) return NoSite(request);
        if (world.HistoryStartedAt == null)
        {
            world.HistoryStartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Sample(world);
        }
        return Reply(new JObject { ["siteId"] = world.Site, ["userId"] = user, ["startedAt"] = world.HistoryStartedAt });
    }
});

// The history in the columns format Presentation/HistoryCache.cs reads: per metric, the first
// time absolute and the rest as differences, with the values as they were.
app.MapGet("/history", (HttpRequest request) =>
{
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        if (WorldOf(request, user) is not World world) return NoSite(request);
        if (world.HistoryStartedAt == null)
            return Reply(Error("This project's history has not started (POST history/start).", "history-not-started"), 404);
        long? from = long.TryParse(request.Query["from"], out long f) ? f : null;
        long? to = long.TryParse(request.Query["to"], out long t) ? t : null;
        long? after = long.TryParse(request.Query["after"], out long a) ? a : null;
        int maxPoints = int.TryParse(request.Query["maxPoints"], out int m) && m > 0 ? m : 1000;
        var points = world.History.Where(p => (from == null || p.At >= from) && (to == null || p.At <= to) && (after == null || p.At >= after)).ToList();
        // Over maxPoints, every k-th sample is kept, and the last.
        int stride = (points.Count + maxPoints - 1) / maxPoints;
        if (stride > 1) points = points.Where((p, index) => index % stride == 0 || index == points.Count - 1).ToList();
        var current = world.History[^1];
        string wanted = request.Query["metrics"];
        var ids = string.IsNullOrEmpty(wanted) ? current.Values.Properties().Select(p => p.Name) : wanted.Split(',').Where(id => current.Values[id] != null);
        var series = new JArray();
        foreach (var id in ids)
        {
            var at = new JArray();
            var value = new JArray();
            long last = 0;
            foreach (var point in points)
            {
                at.Add(at.Count == 0 ? point.At : point.At - last);
                last = point.At;
                value.Add(point.Values[id] ?? 0);
            }
            series.Add(new JObject { ["id"] = id, ["firstAt"] = world.HistoryStartedAt, ["at"] = at, ["value"] = value, ["breaks"] = new JArray() });
        }
        return Reply(new JObject
        {
            ["siteId"] = world.Site,
            ["userId"] = user,
            ["user"] = user,
            ["scope"] = (string)request.Query["scope"] ?? "project",
            ["startedAt"] = world.HistoryStartedAt,
            ["lastAt"] = current.At,
            ["resolutionMs"] = 1000,
            ["availableMetrics"] = new JArray(current.Values.Properties().Select(p => p.Name)),
            ["discontinuitiesDownsampled"] = false,
            ["current"] = new JObject { ["at"] = current.At, ["values"] = current.Values.DeepClone() },
            ["series"] = series,
        });
    }
});

// The whole world as a developer datafile, and a datafile loaded as the world (the old one kept
// as a backup).
app.MapGet("/datafile", (HttpRequest request) =>
{
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        if (WorldOf(request, user) is not World world) return NoSite(request);
        return Reply(new JObject
        {
            ["format"] = "torlavex-world-datafile",
            ["version"] = 1,
            ["siteId"] = world.Site,
            ["savedAt"] = DateTimeOffset.UtcNow.ToString("o"),
            ["producer"] = new JObject { ["name"] = "authority stand-in", ["version"] = Ruleset },
            ["world"] = world.Document.DeepClone(),
        });
    }
});

app.MapPost("/datafile", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        if (WorldOf(request, user) is not World world) return NoSite(request);
        if (body["datafile"]?["world"] is not JObject loaded) throw new BadRequest("The datafile has no world object.");
        if ((string)loaded["siteId"] is string other && other != world.Site)
            return Reply(Error($"The datafile is a world of {other}, not of {world.Site}.", "datafile-wrong-site"), 409);
        string backupId = Backup(world);
        var document = (JObject)loaded.DeepClone();
        document["siteId"] = world.Site;
        document["revision"] = ++world.Revision;
        world.Document = document;
        world.EditRevision++;
        world.StartMapOpen = false;
        Changed(world);
        var reply = Envelope(world);
        reply["backupId"] = backupId;
        return Reply(reply);
    }
});

// Dev › Reset: the project's world seeded anew, its history cleared, or (regional targets) the
// region's seed store; each with a backup of the world.
app.MapPost("/debug/reset", async (HttpRequest request) =>
{
    var body = await Body(request);
    string target = (string)body["target"];
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        if (WorldOf(request, user) is not World world) return NoSite(request);
        string backupId;
        switch (target)
        {
            case "project": backupId = Renew(world); break;
            case "project-history":
                backupId = Backup(world);
                world.History.Clear();
                world.HistoryStartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Sample(world);
                break;
            case "region":
                backupId = Backup(world);
                if (world.Document["seedBank"] is JObject bank && bank.Remove("regional")) Bump(world);
                break;
            case "regional-history": backupId = Backup(world); break;
            default: throw new BadRequest("Unknown reset target: " + target);
        }
        var reply = Envelope(world);
        reply["target"] = target;
        reply["backupId"] = backupId;
        return Reply(reply);
    }
});

// The graphics test map: a world under the map's own namespace (made on first use like any
// other) and its tests. The game keeps no test list of its own, so the map offers one view of
// the site from above its start cell.
app.MapPost("/debug/graphics-map", async (HttpRequest request) =>
{
    await Body(request);
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        if (!GraphicsTests.IsMapNamespace(Query(request, "world", "")))
            return Reply(Error("The graphics test map lives in a graphics-tests namespace.", "not-a-map-namespace"), 400);
        if (WorldOf(request, user) is not World world) return NoSite(request);
        var site = Rules.SiteOf(world.Directory);
        var (x, z) = site.About(site.startCell ?? "") ?? (0f, 0f);
        var tests = new JArray
        {
            new JObject
            {
                ["id"] = "site-overview",
                ["title"] = "The site from above its start",
                ["camera"] = new JObject { ["x"] = x, ["z"] = z, ["distance"] = 60, ["pitchDegrees"] = 45, ["yawDegrees"] = 0 },
                ["hour"] = 15,
                ["weather"] = "clear",
            },
        };
        return Reply(new JObject { ["tests"] = tests, ["refused"] = new JArray(), ["siteId"] = world.Site });
    }
});

// Gameplay configs uploaded from Dev › Gameplay: each kept as <data>/gameplay-configs/<sha256>.json.
app.MapGet("/gameplay-configs", (HttpRequest request) =>
{
    lock (gate)
    {
        if (UserOf(request) == null) return Unknown();
        string folder = Path.Combine(data, "gameplay-configs");
        var configs = new JArray();
        if (Directory.Exists(folder))
            foreach (var file in new DirectoryInfo(folder).GetFiles("*.json").OrderBy(file => file.LastWriteTimeUtc))
            {
                string sha = Path.GetFileNameWithoutExtension(file.Name);
                configs.Add(new JObject
                {
                    ["sha256"] = sha,
                    ["name"] = sha[..Math.Min(8, sha.Length)],
                    ["savedAt"] = file.LastWriteTimeUtc.ToString("o"),
                    ["hidden"] = false,
                    ["readable"] = GameplayConfig.Register(sha, File.ReadAllBytes(file.FullName)) == null,
                });
            }
        return Reply(new JObject { ["configs"] = configs, ["defaultSha256"] = GameplayConfig.DefaultConfigSha256 });
    }
});

app.MapPut("/gameplay-configs", async (HttpRequest request) =>
{
    byte[] bytes = await Bytes(request);
    lock (gate)
    {
        if (UserOf(request) == null) return Unknown();
        string sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (GameplayConfig.Register(sha, bytes) is string problem)
            return Reply(Error("This gameplay config can't be read: " + problem, "config-invalid"), 400);
        Directory.CreateDirectory(Path.Combine(data, "gameplay-configs"));
        File.WriteAllBytes(Path.Combine(data, "gameplay-configs", sha + ".json"), bytes);
        return Reply(new JObject { ["sha256"] = sha });
    }
});

// What the game reports, each kept as a file in the stand-in's folder; the reply names its id.
app.MapPost("/dev/errors", async (HttpRequest request) => Reply(new JObject { ["id"] = Keep("dev/errors", ".json", await Bytes(request)) }));
app.MapPost("/dev/load", async (HttpRequest request) => Reply(new JObject { ["id"] = Keep("dev/load", ".json", await Bytes(request)) }));
app.MapPost("/dev/perf", async (HttpRequest request) => Reply(new JObject
{
    ["id"] = Keep("dev/perf", ".json", await Bytes(request)), ["features"] = new JObject(), ["faults"] = new JArray(),
}));
app.MapPost("/feedback", async (HttpRequest request) => Reply(new JObject { ["id"] = Keep("feedback", ".gz", await Bytes(request)) }));
app.MapPost("/dev/reports", async (HttpRequest request) => Reply(new JObject { ["id"] = Keep("dev/reports", ".gz", await Bytes(request)) }));
app.MapGet("/feedback", () => Reply(new JObject { ["folder"] = Path.Combine(data, "feedback") }));
app.MapGet("/dev/reports", () =>
{
    string folder = Path.Combine(data, "dev", "reports");
    var reports = Directory.Exists(folder)
        ? new JArray(Directory.GetFiles(folder).Select(file => new JObject { ["id"] = Path.GetFileNameWithoutExtension(file), ["file"] = file }))
        : new JArray();
    return Reply(new JObject { ["folder"] = folder, ["reports"] = reports });
});

app.MapFallback((HttpContext context) =>
    Reply(Error($"{context.Request.Method} {context.Request.Path} is not served by this stand-in.", "not-found"), 404));

app.Run();

// ---------------------------------------------------------------------------------------------

// What a world reply carries around its world (WorldSession.Accept reads it).
JObject Envelope(World world) => new JObject
{
    ["siteId"] = world.Site,
    ["generation"] = world.Generation,
    ["serverTime"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    ["rulesetVersion"] = Ruleset,
    ["editRevision"] = world.EditRevision,
    ["startMapOpen"] = world.StartMapOpen,
    ["capabilities"] = capabilities.DeepClone(),
    ["progression"] = world.Document["progression"]?.DeepClone(),
    ["world"] = world.Document.DeepClone(),
};

// The snapshot reply: the envelope, and the stream's last sequence when the client asks.
JObject Snapshot(World world, HttpRequest request)
{
    var reply = Envelope(world);
    Sync.Attach(reply, request, world);
    string client = request.Query["client"];
    if (!string.IsNullOrEmpty(client))
        reply["clientSequence"] = world.Streams.TryGetValue(client, out long last) ? last : 0;
    return reply;
}

// One action judged against the world: a copy of it goes through the rules and replaces the
// world when they accept. An id already seen gets its first answer again.
JObject Judge(World world, JObject action, string clientId, long now)
{
    string id = action?["id"]?.Type == JTokenType.String ? (string)action["id"] : null;
    if (id != null && world.Results.TryGetValue(id, out var earlier)) return (JObject)earlier.DeepClone();
    string reason;
    if (id == null || action["type"]?.Type != JTokenType.String) reason = "invalid-action";
    else
    {
        // The rules may write before they refuse, so they judge a copy.
        var trial = (JObject)world.Document.DeepClone();
        reason = Rules.Apply(trial, action, world.Directory, now);
        if (reason == null)
        {
            trial["revision"] = ++world.Revision;
            world.Document = trial;
            // Housekeeping is no edit of the world.
            if ((string)action["type"] is not ("presence" or "goat.report" or "seed.events.ack"))
            {
                world.EditRevision++;
                world.StartMapOpen = false;
            }
        }
    }
    var result = new JObject { ["id"] = id, ["accepted"] = reason == null, ["revision"] = world.Revision };
    if (reason != null) result["reason"] = reason;
    if (id != null) world.Results[id] = result;
    if ((long?)action?["sequence"] is long sequence)
        world.Streams[clientId] = Math.Max(sequence, world.Streams.GetValueOrDefault(clientId));
    return (JObject)result.DeepClone();
}

// Job items falling due up to now land in the world (Rules.Tick), a new revision when they did.
void Tick(World world, long now)
{
    if (Rules.Tick(world.Document, world.Directory, now)) Bump(world);
}

// After each accepted change: the world saved, a history sample taken, held snapshots answered.
void Changed(World world)
{
    world.SavedAt = DateTimeOffset.UtcNow;
    if (world.HistoryStartedAt != null) Sample(world);
    Save(world);
    var waiting = world.Changed;
    world.Changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    waiting.TrySetResult();
}

void Bump(World world)
{
    world.Document["revision"] = ++world.Revision;
    Changed(world);
}

// The world's own counts, one history sample: the metrics the Graphs and Seed Bank trends ask for
// (Hud.GraphTabs, Hud.Tables), each plant's status as the game's species catalogue gives it.
void Sample(World world)
{
    var doc = world.Document;
    var site = Rules.SiteOf(world.Directory);
    var catalog = Rules.CatalogOf(world.Directory);
    var values = new JObject();
    void Add(string id, int n = 1) => values[id] = ((int?)values[id] ?? 0) + n;
    foreach (var kind in new[] { "woody", "groundCover", "grass" })
        foreach (var status in new[] { "native", "naturalized", "invasive" })
            values[kind + ":" + status] = 0;
    foreach (var id in new[] { "trees", "playerPlanted", "naturallyPlanted", "selfSown:native" }) values[id] = 0;
    var cells = (doc["cells"] as JObject)?.Properties().Select(cell => cell.Value as JObject).Where(cell => cell != null).ToList() ?? new List<JObject>();
    var natives = new HashSet<string>(StringComparer.Ordinal);
    int treeCells = 0;
    foreach (var cell in cells)
    {
        bool hasTree = false;
        foreach (var (list, tree) in new[] { ("trees", true), ("groundCovers", false) })
            foreach (var plant in (cell["plants"]?[list] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                if (plant["diedAt"] != null) continue;
                string species = (string)plant["species"] ?? "";
                var entry = catalog.Get(species);
                string status = (string)plant["regionStatus"] ?? entry?.Status(site.Region) ?? "native";
                string origin = (string)plant["establishment"]?["origin"];
                if (status == "native") natives.Add(species);
                if (tree) { hasTree = true; Add("trees"); Add("woody:" + status); Add("plantedSpecies:" + species); }
                else
                {
                    Add("groundCover:" + status);
                    Add("coverSpecies:" + species);
                    if (entry?.form is "bunchgrass" or "stoloniferous-grass") Add("grass:" + status);
                }
                if (origin == "player") { Add("playerPlanted"); Add("playerSpecies:" + species); }
                if (origin == "natural")
                {
                    Add("naturallyPlanted");
                    Add("naturalSpecies:" + species);
                    if (status == "native") Add("selfSown:native");
                }
            }
        if (hasTree) treeCells++;
    }
    int siteCells = site.cells?.Count ?? 0;
    values["nativeSpecies"] = natives.Count;
    values["coverSlots"] = siteCells * 3;
    values["treeCoveragePercent"] = siteCells == 0 ? 0 : Math.Round(100.0 * treeCells / siteCells, 1);
    values["goats"] = (doc["goats"] as JArray)?.Count(goat => goat["deathAt"] == null) ?? 0;
    values["cows"] = (doc["cows"] as JArray)?.Count ?? 0;
    values["fences"] = (doc["fenceSegments"] as JArray)?.Count ?? 0;
    // The soil rows (Hud.Trends): each land hex's soil level by the client's SoilValue, 1 to 4 added up
    // (0 below 1), the count of those hexes, and the invasive seeds in their soil by SoilBank.Read.
    long stepAt = Torlavex.Net.WorldAnchors.StepTime(doc);
    var land = site.cells?.Where(cell => !site.OutsideProject(cell, Tutorial.FieldOpen(site, doc))).ToList() ?? new List<SiteData.Cell>();
    values["soilQuality"] = land.Sum(cell => Math.Max(0, SoilValue.Level(doc, site, catalog, cell.index, stepAt)));
    values["soilHexes"] = land.Count;
    values["weedPressure"] = Math.Round(land.Sum(cell => SoilBank.Read(doc, site, catalog, cell.index, stepAt, site.Region).InvasiveMilli) / (double)SoilBank.Milli, 3);
    world.History.Add((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), values));
}

// The world seeded anew under a new generation, the old one kept as a backup; the backup's id.
string Renew(World world)
{
    string backupId = Backup(world);
    world.Generation = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), world.Generation + 1);
    world.Document = Seed.World(world.Directory, ++world.Revision, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    world.EditRevision = 0;
    world.StartMapOpen = StartMaps(world.Directory);
    world.Results.Clear();
    Changed(world);
    return backupId;
}

string Backup(World world)
{
    string id = "backup-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "-" + RandomNumberGenerator.GetHexString(8, lowercase: true);
    Directory.CreateDirectory(Path.Combine(data, "backups"));
    File.WriteAllText(Path.Combine(data, "backups", id + ".json"), world.Document.ToString(Formatting.None));
    return id;
}

// A file the game sent, kept under the folder's route; its id.
string Keep(string route, string extension, byte[] bytes)
{
    string id = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + RandomNumberGenerator.GetHexString(8, lowercase: true);
    string folder = Path.Combine(data, route);
    Directory.CreateDirectory(folder);
    File.WriteAllBytes(Path.Combine(folder, id + extension), bytes);
    return id;
}

string WorldFile(World world) =>
    Path.Combine(data, "dev", "worlds", Uri.EscapeDataString(world.Namespace) + "~" + Uri.EscapeDataString(world.Site) + ".json");

void Save(World world)
{
    string file = WorldFile(world);
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    var saved = new JObject
    {
        ["namespace"] = world.Namespace, ["site"] = world.Site, ["owner"] = world.Owner,
        ["generation"] = world.Generation, ["editRevision"] = world.EditRevision, ["startMapOpen"] = world.StartMapOpen,
        ["savedAt"] = world.SavedAt.ToUnixTimeMilliseconds(), ["world"] = world.Document,
    };
    File.WriteAllText(file + ".tmp", saved.ToString(Formatting.None));
    File.Move(file + ".tmp", file, true);
}

// The worlds a stand-in on this folder saved before.
void LoadWorlds()
{
    string folder = Path.Combine(data, "dev", "worlds");
    if (!Directory.Exists(folder)) return;
    foreach (string file in Directory.GetFiles(folder, "*.json"))
    {
        var saved = Parse(File.ReadAllText(file));
        string site = (string)saved["site"], directory = Path.Combine(generated, site ?? "");
        if (saved["world"] is not JObject document || !File.Exists(Path.Combine(directory, "site.json"))) continue;
        worlds[((string)saved["namespace"], site)] = new World
        {
            Namespace = (string)saved["namespace"], Site = site, Directory = directory, Owner = (string)saved["owner"],
            Document = document, Revision = (long?)document["revision"] ?? 1,
            Generation = (long?)saved["generation"] ?? generation, EditRevision = (long?)saved["editRevision"] ?? 0,
            StartMapOpen = (bool?)saved["startMapOpen"] ?? false,
            SavedAt = DateTimeOffset.FromUnixTimeMilliseconds((long?)saved["savedAt"] ?? 0),
        };
    }
}

// The user of the request's bearer token, null for none or an unknown one.
string UserOf(HttpRequest request)
{
    string header = request.Headers.Authorization;
    if (header == null || !header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
    return sessions.TryGetValue(header.Substring(7).Trim(), out var user) ? user : null;
}

JObject SettingsOf(string user) =>
    settings.TryGetValue(user, out var stored) ? stored : settings[user] = new JObject();

static string Query(HttpRequest request, string name, string otherwise)
{
    string value = request.Query[name];
    return string.IsNullOrEmpty(value) ? otherwise : value;
}

// The world of the request's query (world=<namespace>&site=<site>), made on first use; null when
// the site, or the map a project names (SiteProject.MapOf), has no site.json here.
World WorldOf(HttpRequest request, string user)
{
    string ns = Query(request, "world", DefaultNamespace);
    string site = Query(request, "site", DefaultSite);
    if (worlds.TryGetValue((ns, site), out var world)) return world;
    if (site.Contains('/') || site.Contains('\\') || site.StartsWith('.')) return null;
    string directory = Path.Combine(generated, site);
    if (!File.Exists(Path.Combine(generated, SiteProject.MapOf(site), "site.json"))) return null;
    world = new World
    {
        Namespace = ns, Site = site, Directory = directory, Owner = user, Revision = 1, Generation = generation,
        SavedAt = DateTimeOffset.UtcNow, StartMapOpen = StartMaps(directory),
        Document = Seed.World(directory, 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
    };
    worlds[(ns, site)] = world;
    Save(world);
    return world;
}

static bool StartMaps(string directory) => Rules.SiteOf(directory).startMaps is { Count: > 0 };

static int Plants(JObject world) =>
    (world["cells"] as JObject)?.Properties().Sum(cell =>
        ((cell.Value["plants"]?["trees"] as JArray)?.Count ?? 0) + ((cell.Value["plants"]?["groundCovers"] as JArray)?.Count ?? 0)) ?? 0;

IResult Unknown() => Reply(Error("This server does not know the session token; start a new session (POST /session).", "unknown-session"), 401);

IResult NoSite(HttpRequest request) =>
    Reply(Error($"No site \"{request.Query["site"]}\" here: no site.json under {generated}.", "unknown-site"), 404);

static JObject Error(string message, string code) => new JObject { ["error"] = message, ["code"] = code };

static IResult Reply(JObject body, int status = 200) =>
    Results.Text(body.ToString(Formatting.None), "application/json", Encoding.UTF8, status);

static Task Write(HttpContext context, int status, JObject body)
{
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    return context.Response.WriteAsync(body.ToString(Formatting.None));
}

static JObject Parse(string text)
{
    using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, MaxDepth = null };
    return JObject.Load(reader);
}

// The request's JSON object; an empty body reads as {}.
static async Task<JObject> Body(HttpRequest request)
{
    using var text = new StreamReader(request.Body, Encoding.UTF8);
    string body = await text.ReadToEndAsync();
    if (string.IsNullOrWhiteSpace(body)) return new JObject();
    try { return Parse(body); }
    catch (JsonException e) { throw new BadRequest("The body is not a JSON object: " + e.Message); }
}

// The request's body as sent (feedback and capture packages are gzip).
static async Task<byte[]> Bytes(HttpRequest request)
{
    using var copy = new MemoryStream();
    await request.Body.CopyToAsync(copy);
    return copy.ToArray();
}

// The repository's Assets folder: the first one walking up from the app's base directory.
static string FindAssets()
{
    foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        for (var folder = new DirectoryInfo(start); folder != null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "Assets", "StreamingAssets")))
                return Path.Combine(folder.FullName, "Assets");
    throw new DirectoryNotFoundException("No Assets/StreamingAssets folder above " + AppContext.BaseDirectory);
}

// A new world for a site, each part shaped as the game's readers read it. The game has no
// function that builds one from SiteData (its worlds come from the server), so this is the
// plainest document they take: the schema field (revision) and the site id the bootstrap checks,
// plant ids from 1, empty fences, the site's mapped canopies as pre-existing trees, goats at the
// entrances the game's own rule offers where the site has goats, a cow on each cell of its cow
// paddock where it has one, a version-2 seed bank whose
// pouch holds the site's starter species (else its first, the rest carried), ten dry seeds of each (on the backyard Aunty's seed gifts), the
// game's own calendar, the tutorial's training where the site has one (and on the backyard its lanai
// seats), no dogs but Bridge where she lives, no jobs, and
// the progression record with the world's "gameplay" profile that follows it (Gameplay.cs).
static class Seed
{
    const int PouchSlots = 5;
    const int Seeds = 10;
    const string BridgeSite = "pacific-flight";

    public static JObject World(string directory, long revision, long now)
    {
        var site = Rules.SiteOf(directory);
        string siteId = site.ProjectId;
        var species = (site.species ?? new List<SiteData.SpeciesEntry>()).Where(entry => entry.id != null)
            .OrderBy(entry => entry.isGroundCover).ToList();
        // The pouch holds the site's starter species (SiteData.starterSpeciesIds, which only a server
        // reads) and nothing else is carried: a species new to the pouch holds only the seeds given it
        // (001 Play/PlayerSelfTest.PouchPlanting.cs:255); the slots left stay empty, so a collect has room for a
        // species the pouch does not hold yet (SiteRules.PouchRoom). A site naming none fills the pouch with
        // its first species and carries the rest.
        // The backyard's pouch holds Aunty's seed gifts instead (001 Play/PlayerSelfTest.TutorialRowReset.cs:253-272): each kind of her
        // rounds in order, the start round's with the tutorial's starterSeeds, the later ones empty until given (Actions.Gifts).
        var gifts = site.tutorial?.id == "backyard" ? site.tutorial.seedGifts?.InOrder.SelectMany(kinds => kinds ?? new List<string>()).ToList() : null;
        var starters = (gifts ?? site.starterSpeciesIds ?? species.Select(entry => entry.id).ToList())
            .Where(id => species.Any(entry => entry.id == id)).Take(PouchSlots).ToList();
        var pouch = new JArray(starters.Select((id, n) => new JObject { ["id"] = "slot-" + (n + 1), ["species"] = id, ["fresh"] = 0,
            ["dry"] = gifts == null ? Seeds : site.tutorial.seedGifts.start.Contains(id) ? site.tutorial.starterSeeds : 0 }));
        var carried = new JArray(species.Where(entry => site.starterSpeciesIds == null && gifts == null && !starters.Contains(entry.id))
            .Select(entry => new JObject { ["species"] = entry.id, ["fresh"] = 0, ["dry"] = Seeds }));
        while (pouch.Count < PouchSlots)
            pouch.Add(new JObject { ["id"] = "slot-" + (pouch.Count + 1), ["species"] = null, ["fresh"] = 0, ["dry"] = 0 });

        long nextPlantId = 1;
        var cells = new JObject();
        foreach (var canopy in site.mappedCanopies ?? new List<SiteData.MappedCanopy>())
        {
            if (canopy.h3Index == null || canopy.speciesId == null) continue;
            if (cells[canopy.h3Index] is not JObject cell)
                cells[canopy.h3Index] = cell = new JObject { ["plants"] = new JObject { ["trees"] = new JArray(), ["groundCovers"] = new JArray() } };
            ((JArray)cell["plants"]["trees"]).Add(new JObject
            {
                ["id"] = "plant-" + nextPlantId++,
                ["species"] = canopy.speciesId,
                ["growth"] = 5,
                ["preExisting"] = true,
                ["canopyIds"] = new JArray(canopy.id),
                ["position"] = new JObject { ["x"] = canopy.x, ["z"] = canopy.z },
                ["establishment"] = new JObject { ["version"] = 1, ["origin"] = "map" },
            });
        }

        var calendar = Calendar.New(now, site.center?.lon ?? 0);
        var world = new JObject
        {
            ["revision"] = revision,
            ["siteId"] = siteId,
            ["cells"] = cells,
            ["goats"] = new JArray(),
            ["nextPlantId"] = nextPlantId,
            ["randomSeed"] = BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(siteId ?? ""))),
            ["seedBank"] = new JObject { ["version"] = 2, ["pouch"] = pouch, ["carried"] = carried },
            ["fencePosts"] = new JArray(),
            ["fenceSegments"] = new JArray(),
            ["calendar"] = new JObject { ["day"] = calendar.Day, ["at"] = calendar.At },
            ["simulatedAt"] = now,
            ["nextEcologyAt"] = now + Torlavex.Net.WorldAnchors.StepMs,
            ["dogs"] = new JArray(),
            ["jobs"] = new JArray(),
            ["progression"] = Progression(1),
        };
        // The backyard's lanai seats, which its rest lesson sits on (001 Play/PlayerSelfTest.RestSeats.cs
        // LanaiSeats): a rocking chair and a bench, placed by the game's own decor rule on the first
        // hex beyond the yard, nearest its start hex (west first), that takes them, facing the start.
        if (site.tutorial?.id == "backyard")
        {
            var start = site.CellsByIndex[site.startCell];
            foreach (var cell in site.cells.Where(cell => !site.tutorial.yard.Contains(cell.index) && !site.tutorial.field.Contains(cell.index))
                .OrderBy(cell => Math.Round(Math.Sqrt((cell.x - start.x) * (cell.x - start.x) + (cell.z - start.z) * (cell.z - start.z)))).ThenBy(cell => cell.x))
            {
                long yaw = (long)Math.Round((Math.Atan2(start.x - cell.x, cell.z - start.z) * 180 / Math.PI + 360) % 360);
                JObject Seat(string item, long x) => new JObject { ["type"] = "decor.place", ["cell"] = cell.index, ["item"] = item, ["palette"] = 0, ["x"] = x, ["z"] = 0, ["yaw"] = yaw };
                var placed = (JObject)world.DeepClone();
                if (Rules.Apply(placed, Seat("rocking-chair", -100), directory, now) == null && Rules.Apply(placed, Seat("bench", 100), directory, now) == null)
                {
                    world = placed;
                    break;
                }
            }
        }
        if (site.tutorial?.id != null) world["training"] = Training(site.tutorial, now);
        Gameplay.Keep(world);
        // Goats where the site has goat pens: one at each of the first two entrances the game's
        // own rule opens to them.
        if (site.goats)
        {
            var goats = (JArray)world["goats"];
            foreach (var entrance in Tutorial.OpenGoatEntrances(world, site).Take(2))
                goats.Add(new JObject { ["id"] = "goat-" + (goats.Count + 1), ["currentIndex"] = entrance.index, ["nextIndex"] = null });
        }
        // Cows where the site has a cow paddock (cells whose pasture is "cows"): one on each of its
        // cells, at rest in the goats' shape (a null nextIndex: GoatMotion, by which Herd places them).
        var paddock = site.cells.Where(cell => cell.pasture == "cows").ToList();
        if (paddock.Count > 0)
            world["cows"] = new JArray(paddock.Select((cell, n) => new JObject { ["id"] = "cow-" + (n + 1), ["currentIndex"] = cell.index, ["nextIndex"] = null }));
        // Bridge, the patrol dog of dog-breeds.json's tier-0 breed "bridge", is one of Pacific Flight's dogs, female
        // (001 Play/PlayerSelfTest.DogList.cs: her row where she lives; PlayerSelfTest.DogFollow.cs follows her).
        if (siteId == BridgeSite)
        {
            ((JArray)world["dogs"]).Add(new JObject { ["id"] = "dog-1", ["breed"] = "bridge", ["name"] = "Bridge", ["sex"] = "female", ["adoptedAt"] = now,
                ["currentIndex"] = Actions.DogHome(site), ["nextIndex"] = null });
            world["nextDogId"] = 2;
        }
        return world;
    }

    // A fresh training of the tutorial at step 1 (Play/Tutorial.cs:Of); where Aunty gives seeds, her
    // start round counts as given (gifts 1: the rounds of seedGifts.InOrder given so far).
    public static JObject Training(SiteData.TutorialData tutorial, long now)
    {
        var training = new JObject { ["tutorial"] = tutorial.id, ["step"] = 1, ["startedAt"] = now };
        if (tutorial.seedGifts != null) training["gifts"] = 1;
        return training;
    }

    // The progression record as Play/Progression.cs parses it: no Xp, nothing bought, the default
    // gameplay config, progression on.
    public static JObject Progression(long revision) => new JObject
    {
        ["revision"] = revision,
        ["xp"] = 0,
        ["owned"] = new JArray(),
        ["god"] = false,
        ["on"] = true,
        ["configSha256"] = GameplayConfig.DefaultConfigSha256,
        ["internships"] = new JObject(),
        ["tallies"] = new JObject(),
        ["levelFloor"] = 1,
        ["key"] = RandomNumberGenerator.GetHexString(32, lowercase: true),
    };
}

sealed class World
{
    public string Namespace, Site, Directory, Owner;
    public JObject Document;
    public long Revision, Generation, EditRevision;
    public bool StartMapOpen;
    public DateTimeOffset SavedAt;
    public long? HistoryStartedAt;
    public readonly List<(long At, JObject Values)> History = new();
    // Completed (and replaced) at each change: what a held snapshot waits for.
    public TaskCompletionSource Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public Sync.Book SyncBook;   // the leaves last told, for delta replies (Sync.cs)
    public readonly Dictionary<string, JObject> Results = new(StringComparer.Ordinal);   // action id -> result
    public readonly Dictionary<string, long> Streams = new(StringComparer.Ordinal);      // clientId -> last sequence
    public readonly Dictionary<string, JObject> StartOvers = new(StringComparer.Ordinal); // requestId -> reply
}

sealed class BadRequest(string message) : Exception(message);
