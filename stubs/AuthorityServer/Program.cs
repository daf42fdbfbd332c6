// A plain stand-in of Torlavex's world server (the "world authority"), not the game's server:
// enough of it for the game's client (002_Torlavex/src/Net: AuthorityClient, WorldSession,
// ServerCheck) to make a session, read its world and have its actions judged.
//
//     dotnet run --project stubs/AuthorityServer -- --urls http://127.0.0.1:7781
//
// Routes answer at / and under /api/ (health, auth-config, session, settings, features, snapshot,
// actions, offline, dev/worlds); every reply is a JSON object, errors too ({error, code}).
// Development sign-in only: POST session hands out a 64-hex token, and the world routes answer
// 401 to any other. One world per (namespace, site), kept in memory for the run, seeded from the
// site's Assets/StreamingAssets/Torlavex/Generated/<site>/site.json; its revision rises with each
// accepted action. Actions are judged by the game's own rules (Rules.cs); no ecology runs, no
// world-sync block is sent (the client then shows the world as sent), nothing is saved.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

const string Ruleset = "pac-flight-272";
const int Protocol = 1;
const string DefaultNamespace = "unity/dev";
const string DefaultSite = "pacific-flight";

string serverId = RandomNumberGenerator.GetHexString(32, lowercase: true);
// A restarted stand-in holds freshly seeded worlds: a higher generation tells the client so.
long generation = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
string generated = Path.Combine(FindAssets(), "StreamingAssets", "Torlavex", "Generated");
var gate = new object();
var sessions = new Dictionary<string, string>(StringComparer.Ordinal);      // token -> userId
var settings = new Dictionary<string, JObject>(StringComparer.Ordinal);     // userId -> settings
var worlds = new Dictionary<(string Namespace, string Site), World>();

var builder = WebApplication.CreateBuilder(args);
// Without --urls: this computer's address the game's server picker offers.
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:7781");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UsePathBase("/api");
app.UseRouting();   // after the path base, so /api/health routes as /health
// Every error is a JSON object: thrown ones, and the statuses routing gives (404, 405).
app.Use(async (context, next) =>
{
    try { await next(context); }
    catch (BadRequest bad) { await Write(context, 400, Error(bad.Message, "bad-request")); }
    catch (Exception e) when (!context.Response.HasStarted)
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
}));

app.MapGet("/auth-config", () => Reply(new JObject { ["mode"] = "development" }));

app.MapPost("/session", async (HttpRequest request) =>
{
    var body = await Body(request);
    string owner = body["owner"]?.Type == JTokenType.String ? (string)body["owner"] : null;
    string token = RandomNumberGenerator.GetHexString(64, lowercase: true);
    lock (gate)
    {
        string userId = owner ?? "dev-" + RandomNumberGenerator.GetHexString(16, lowercase: true);
        sessions[token] = userId;
        var reply = new JObject { ["token"] = token, ["userId"] = userId };
        if (owner != null) reply["savedOwner"] = worlds.Values.Any(world => world.Owner == owner);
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

app.MapGet("/snapshot", (HttpRequest request) =>
{
    lock (gate)
    {
        if (UserOf(request) is not string user) return Unknown();
        if (WorldOf(request, user) is not World world) return NoSite(request);
        Tick(world, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var reply = Envelope(world);
        string client = request.Query["client"];
        if (!string.IsNullOrEmpty(client))
            reply["clientSequence"] = world.Streams.TryGetValue(client, out long last) ? last : 0;
        return Reply(reply);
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
        foreach (var (action, _) in ordered)
        {
            string id = action?["id"]?.Type == JTokenType.String ? (string)action["id"] : null;
            if (id != null && world.Results.TryGetValue(id, out var earlier)) { results.Add(earlier.DeepClone()); continue; }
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
                }
            }
            var result = new JObject { ["id"] = id, ["accepted"] = reason == null, ["revision"] = world.Revision };
            if (reason != null) result["reason"] = reason;
            if (id != null) world.Results[id] = result;
            if ((long?)action?["sequence"] is long sequence)
                world.Streams[clientId] = Math.Max(sequence, world.Streams.GetValueOrDefault(clientId));
            results.Add(result.DeepClone());
        }
        world.SavedAt = DateTimeOffset.UtcNow;
        var reply = Envelope(world);
        reply["results"] = results;
        return Reply(reply);
    }
});

// No offline replay here: 404, and the client sends its offline taps as ordinary batches.
app.MapPost("/offline", (HttpRequest request) =>
{
    lock (gate)
        if (UserOf(request) == null) return Unknown();
    return Reply(Error("This stand-in does not replay offline play; send the actions as batches.", "no-offline-replay"), 404);
});

app.MapGet("/dev/worlds", () =>
{
    lock (gate)
        return Reply(new JObject
        {
            ["worlds"] = new JArray(worlds.Values.Select(world => new JObject
            {
                ["owner"] = world.Owner,
                ["file"] = null,
                ["savedAt"] = world.SavedAt.ToString("o"),
                ["plants"] = Plants(world.Document),
                ["site"] = world.Site,
                ["namespace"] = world.Namespace,
            }))
        });
});

app.MapFallback((HttpContext context) =>
    Reply(Error($"{context.Request.Method} {context.Request.Path} is not served by this stand-in.", "not-found"), 404));

app.Run();

// ---------------------------------------------------------------------------------------------

// What a world reply carries around its world (WorldSession.Accept reads it).
JObject Envelope(World world) => new JObject
{
    ["siteId"] = world.Site,
    ["generation"] = generation,
    ["serverTime"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    ["rulesetVersion"] = Ruleset,
    ["world"] = world.Document.DeepClone(),
};

// Job items falling due up to now land in the world (Rules.Tick), a new revision when they did.
void Tick(World world, long now)
{
    if (Rules.Tick(world.Document, world.Directory, now)) world.Document["revision"] = ++world.Revision;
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

// The world of the request's query (world=<namespace>&site=<site>), made on first use; null when
// the site has no site.json here.
World WorldOf(HttpRequest request, string user)
{
    string ns = request.Query["world"];
    string site = request.Query["site"];
    if (string.IsNullOrEmpty(ns)) ns = DefaultNamespace;
    if (string.IsNullOrEmpty(site)) site = DefaultSite;
    if (worlds.TryGetValue((ns, site), out var world)) return world;
    if (site.Contains('/') || site.Contains('\\') || site.StartsWith('.')) return null;
    string directory = Path.Combine(generated, site);
    string file = Path.Combine(directory, "site.json");
    if (!File.Exists(file)) return null;
    world = new World
    {
        Namespace = ns, Site = site, Directory = directory, Owner = user, Revision = 1,
        SavedAt = DateTimeOffset.UtcNow,
        Document = Seed(Parse(File.ReadAllText(file)), 1),
    };
    worlds[(ns, site)] = world;
    return world;
}

// A new world for the site. The game has no function that builds one from SiteData (its worlds
// come from the server), so this is the plainest document its readers take: the schema field
// (revision) and the site id the bootstrap checks, no cell state yet, no goats (site.json has
// "goats": false here), plant ids from 1, empty fences, and a version-2 seed bank carrying a few
// dry seeds of each site species, so that planting has seeds to spend. No "gameplay" object:
// the rules then read the default ("god") configuration.
static JObject Seed(JObject site, long revision)
{
    string siteId = (string)site["siteId"];
    var carried = new JArray();
    foreach (var species in (site["species"] as JArray ?? new JArray()).OfType<JObject>())
        if (species["id"]?.Type == JTokenType.String)
            carried.Add(new JObject { ["species"] = (string)species["id"], ["fresh"] = 0, ["dry"] = 10 });
    return new JObject
    {
        ["revision"] = revision,
        ["siteId"] = siteId,
        ["cells"] = new JObject(),
        ["goats"] = new JArray(),
        ["nextPlantId"] = 1,
        ["randomSeed"] = BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(siteId ?? ""))),
        ["seedBank"] = new JObject { ["version"] = 2, ["carried"] = carried },
        ["fencePosts"] = new JArray(),
        ["fenceSegments"] = new JArray(),
    };
}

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

// The repository's Assets folder: the first one walking up from the app's base directory.
static string FindAssets()
{
    foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        for (var folder = new DirectoryInfo(start); folder != null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "Assets", "StreamingAssets")))
                return Path.Combine(folder.FullName, "Assets");
    throw new DirectoryNotFoundException("No Assets/StreamingAssets folder above " + AppContext.BaseDirectory);
}

sealed class World
{
    public string Namespace, Site, Directory, Owner;
    public JObject Document;
    public long Revision;
    public DateTimeOffset SavedAt;
    public readonly Dictionary<string, JObject> Results = new(StringComparer.Ordinal);   // action id -> result
    public readonly Dictionary<string, long> Streams = new(StringComparer.Ordinal);      // clientId -> last sequence
}

sealed class BadRequest(string message) : Exception(message);
