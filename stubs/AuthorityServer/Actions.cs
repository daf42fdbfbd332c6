// Stand-in of the world authority's handlers for the action types Prediction.Apply does not know
// (../shared/gaps/authority.md §3.3): jobs (Jobs.cs), the seed pouch, presence, resets and start
// maps, dogs, progression, tutorials and the Dev panel's actions. Each writes the plainest change
// its reader reads back (the reader's file:line beside it), calling the client's own code where
// it holds the rule. Rules.Apply asks here first and falls to Prediction.Apply for the rest.
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.World;

static class Actions
{
    delegate string Handler(JObject world, JObject action, Prediction.Context context, long now);

    /// <summary>True when the type is one of these; reason is then null (accepted) or the refusal.</summary>
    public static bool TryApply(JObject world, JObject action, Prediction.Context context, string siteDirectory, out string reason)
    {
        reason = null;
        string type = (string)action["type"];
        long now = (long)context.NowMs;
        if (type == "reset") reason = Reset(world, action, siteDirectory, now);
        else if (type == "tutorial.restart") reason = Restart(world, context, siteDirectory, now);
        else if (handlers.TryGetValue(type, out var handler)) reason = handler(world, action, context, now);
        else return false;
        // world.gameplay follows the progression record a progression action changed (Gameplay.cs).
        if (reason == null) Gameplay.Keep(world);
        return true;
    }

    static readonly Dictionary<string, Handler> handlers = new(StringComparer.Ordinal)
    {
        ["job.start"] = Jobs.Apply, ["job.cancel"] = Jobs.Apply, ["job.add"] = Jobs.Apply, ["job.release"] = Jobs.Apply, ["jobs.pace"] = Jobs.Apply,
        // The Fertilize verb on a selection (Play/SiteController.VerbPlan.cs:451): Prediction's fertilize on that cell.
        ["placeFertilizer"] = (world, action, context, now) =>
            Prediction.Apply(world, new JObject { ["type"] = "fertilize", ["cell"] = action["hexIndex"] }, context).Reason,
        // Housekeeping with nothing read back (Play/SiteController.Routing.cs:578-600, Live/WorldView.GoatReport.cs:42-55).
        ["presence"] = (world, action, context, now) => null,
        ["rest"] = (world, action, context, now) => null,
        ["goat.report"] = (world, action, context, now) => null,
        // world.startMap (UI/Hud.OverlayLayout.cs:644).
        ["start-map.choose"] = (world, action, context, now) =>
            action["map"] is JValue { Type: JTokenType.String } map ? Set(world, "startMap", map) : "invalid-action",

        // Seed pouch and bank: seedBank.pouch[{id, species, fresh, dry}] (Presentation/SiteViewModel.cs:196-225).
        ["seed.pouch.assign"] = (world, action, context, now) =>
            context.Catalog.Get((string)action["species"]) == null ? "unknown-species"
            : Slot(world, action) is JObject slot ? Set(slot, "species", (string)action["species"]) : "invalid-action",
        ["seed.pouch.clear"] = (world, action, context, now) =>
            Slot(world, action) is JObject slot ? Set(slot, "species", JValue.CreateNull()) : "invalid-action",
        // seedBank.acknowledgedEventId (Play/SiteController.Routing.cs:86-95).
        ["seed.events.ack"] = (world, action, context, now) => Set(Bank(world), "acknowledgedEventId", action["throughEventId"]),
        // Five more slots, slot-6..slot-10, or back to five (UI/Hud.DevPanel.cs:195-208, read UI/Hud.SoundsPanel.cs:131-133).
        ["debug.pouch.upgrade"] = (world, action, context, now) =>
        {
            var pouch = Pouch(world);
            for (int n = pouch.Count + 1; n <= 10; n++) pouch.Add(new JObject { ["id"] = "slot-" + n, ["species"] = null, ["fresh"] = 0, ["dry"] = 0 });
            return null;
        },
        ["debug.pouch.downgrade"] = (world, action, context, now) =>
        {
            var pouch = Pouch(world);
            while (pouch.Count > 5) pouch.RemoveAt(pouch.Count - 1);
            return null;
        },
        // Five dry seeds into the slot ("Adding 5 … seeds", UI/Hud.DevPanel.cs:243-251; read SiteRules.SeedCount).
        ["debug.seeds.add"] = (world, action, context, now) =>
        {
            if (Slot(world, action) is not JObject slot || context.Catalog.Get((string)action["species"]) == null) return "invalid-action";
            slot["species"] = (string)action["species"];
            slot["dry"] = ((long?)slot["dry"] ?? 0) + 5;
            return null;
        },
        // {species, amount} dry seeds carried (UI/Hud.PouchListRows.cs:254-257).
        ["debug.seed"] = (world, action, context, now) =>
        {
            string species = (string)action["species"];
            if (context.Catalog.Get(species) == null || (long?)action["amount"] is not long amount || amount < 1) return "invalid-action";
            var bank = Bank(world);
            var stock = SiteRules.CarriedStocks(bank).FirstOrDefault(row => (string)row["species"] == species);
            if (stock == null) ((JArray)(bank["carried"] ??= new JArray())).Add(stock = new JObject { ["species"] = species, ["fresh"] = 0, ["dry"] = 0 });
            stock["dry"] = ((long?)stock["dry"] ?? 0) + amount;
            return null;
        },

        // Dogs: world.dogs[{id, breed, name, sex}]; dogs.dismiss names its dog {dog} (Play/ISiteHost.cs:117) (UI/Hud.Dogs.cs:79, :89; 001 Live/AdoptedDogs.cs:238-);
        // names and breeds by the client's DogAdoption (UI/DogAdoption.cs).
        ["dogs.adopt"] = (world, action, context, now) =>
        {
            var data = DogAdoption.Load();
            string name = DogAdoption.Name((string)action["name"]), breed = (string)action["breed"];
            var dogs = world["dogs"] as JArray ?? (JArray)(world["dogs"] = new JArray());
            if (name == null) return "dogs-name";
            long? tier = DogTier(world);
            if (tier == 0) return "dogs-locked";
            if (string.IsNullOrEmpty(breed) || data.Breeds.Count > 0
                && !(tier is long open ? DogAdoption.Open(data, open) : data.Breeds).Any(b => b.Id == breed)) return "dogs-breed";
            if (data.MaxDogs > 0 && dogs.Count >= DogAdoption.Cap(data)) return "dogs-full";
            long next = (long?)world["nextDogId"] ?? 1;
            world["nextDogId"] = next + 1;
            // The game never chooses a dog's sex (read by Hud.DogRelease.cs:218 and DogWords): the client's own id hash picks it.
            string sex = Torlavex.Live.GoatMotion.IdHash("dog-" + next) % 2 == 0 ? "female" : "male";
            dogs.Add(new JObject { ["id"] = "dog-" + next, ["breed"] = breed, ["name"] = name, ["sex"] = sex, ["adoptedAt"] = now,
                ["currentIndex"] = DogHome(context.Site), ["nextIndex"] = null });
            return null;
        },
        ["dogs.dismiss"] = (world, action, context, now) =>
            (world["dogs"] as JArray)?.FirstOrDefault(dog => (string)dog["id"] == (string)action["dog"]) is JToken dog
                ? Removed(dog) : "dogs-unknown",

        // Progression: the record in world.progression as Play/Progression.cs:79-100 parses it.
        ["progression.unlock"] = (world, action, context, now) =>
        {
            var json = Progress(world);
            var record = ProgressionRecord.FromJson(json);
            string node = (string)action["node"];
            var config = GameplayConfig.ConfigOf(record.ConfigSha256) ?? GameplayConfig.DefaultConfig;
            if (Progression.UnlockProblem(record, config, node, record.On) is string problem) return problem;
            ((JArray)(json["owned"] ??= new JArray())).Add(node);
            return Bump(json);
        },
        ["progression.god"] = (world, action, context, now) =>
            action["on"] is JValue { Type: JTokenType.Boolean } on ? Bump(Progress(world), "god", on) : "invalid-action",
        ["progression.dev"] = (world, action, context, now) =>
        {
            var json = Progress(world);
            if (action["nodes"] is not JArray nodes) { json.Remove("dev"); return Bump(json); }
            var config = GameplayConfig.ConfigOf(ProgressionRecord.FromJson(json).ConfigSha256) ?? GameplayConfig.DefaultConfig;
            bool enforce = (bool?)action["enforce"] ?? false;
            if (Progression.DevTreeProblem(config, nodes.Select(id => (string)id).ToList(), enforce) is string problem) return problem;
            return Bump(json, "dev", new JObject { ["nodes"] = nodes, ["enforce"] = enforce });
        },
        ["progression.config"] = (world, action, context, now) =>
        {
            string sha = (string)action["sha256"];
            if (sha != null && GameplayConfig.ConfigOf(sha) == null) return "gameplay-config-missing";
            var json = Progress(world);
            json.Remove("configSha256"); json.Remove("configBase64");
            if (sha == null) return Bump(json);
            // The bytes ride along for a client that does not know the config yet (Play/Progression.cs:472-490).
            json["configBase64"] = Convert.ToBase64String(GameplayConfig.ConfigBytesOf(sha));
            return Bump(json, "configSha256", sha);
        },
        // Xp 0, nothing owned, no dev tree; config and god kept (UI/Hud.GameplayPanel.cs:138-140, :153-154).
        ["progression.reset"] = (world, action, context, now) =>
        {
            var json = Progress(world);
            json["xp"] = 0; json["owned"] = new JArray(); json.Remove("dev");
            return Bump(json);
        },
        ["debug.xp.add"] = (world, action, context, now) =>
            (long?)action["xp"] is long xp ? Bump(Progress(world), "xp", Math.Max(0, (long)Progress(world)["xp"] + xp)) : "invalid-action",

        // Tutorials: world.training as Play/Tutorial.cs:448-503 reads it.
        ["tutorial.ack"] = (world, action, context, now) =>
            Training(world) is JObject t && (int?)action["step"] == ((int?)t["step"] ?? 1) ? Stepped(world, t, ((int?)t["step"] ?? 1) + 1, now, context.Site?.tutorial) : "invalid-action",
        ["tutorial.bonus"] = (world, action, context, now) =>
        {
            if (Training(world) is not JObject t || (string)action["lesson"] is not string lesson) return "invalid-action";
            var bonus = t["bonus"] as JArray ?? (JArray)(t["bonus"] = new JArray());
            if (!bonus.Any(done => (string)done == lesson)) bonus.Add(lesson);
            return null;
        },
        ["tutorial.openField"] = (world, action, context, now) => Training(world) is JObject t ? Set(t, "field", "open") : "invalid-action",
        ["tutorial.pause"] = (world, action, context, now) =>
        {
            if (Training(world) is not JObject t) return "invalid-action";
            if ((bool?)action["paused"] == true) t["pausedAt"] = now; else t.Remove("pausedAt");
            return null;
        },
        ["debug.tutorial.step"] = (world, action, context, now) =>
            (int?)action["step"] is int step && step >= 1
                ? Stepped(world, Training(world) ?? (JObject)(world["training"] = new JObject { ["tutorial"] = context.Site?.tutorial?.id }), step, now, context.Site?.tutorial)
                : "invalid-action",

        // Dev panel (../shared/gaps/authority.md §3.3.9).
        // One growth stage on (stages 1-5, Play/SiteRules.cs:525-531), in one cell or all.
        ["debug.grow"] = (world, action, context, now) =>
        {
            string only = (bool?)action["all"] == true ? null : (string)action["cell"];
            foreach (var plant in Plants(world, only)) plant["growth"] = Math.Min(5, ((int?)plant["growth"] ?? 1) + 1);
            return null;
        },
        // world.growthFrozen / world.animalsFrozen objects (UI/Hud.ProgressRings.cs:190, UI/Hud.SoundsPanel.cs:657).
        ["debug.growth.freeze"] = (world, action, context, now) => Flag(world, "growthFrozen", (bool?)action["frozen"], new JObject { ["since"] = now }),
        ["debug.animals.freeze"] = (world, action, context, now) => Flag(world, "animalsFrozen", (bool?)action["frozen"], new JObject { ["since"] = now }),
        // world.drought (UI/Hud.Datafiles.cs:430).
        ["debug.drought"] = (world, action, context, now) => Flag(world, "drought", (bool?)action["on"], true),
        // world.treeDecayRate, 10 or 1 (Play/FallenTrees.cs:218-219).
        ["debug.tree.decayRate"] = (world, action, context, now) =>
            (long?)action["rate"] is long rate && (rate == 1 || rate == 10) ? Set(world, "treeDecayRate", rate) : "invalid-action",
        // A tree's diedAt and decay as Play/FallenTrees.cs:213-276 reads them (messages UI/Hud.PlantsPanel.cs:476-494).
        ["debug.tree.kill"] = (world, action, context, now) => Tree(world, action) is JObject plant && plant["diedAt"] == null
            ? Died(plant, now, FallenTrees.WorldDecayRate(world)) : "invalid-action",
        ["debug.tree.fell"] = (world, action, context, now) =>
        {
            if (Tree(world, action) is not JObject plant) return "invalid-action";
            long rate = plant["diedAt"] == null ? FallenTrees.WorldDecayRate(world) : FallenTrees.DecayRateOf(plant);
            var times = FallenTrees.TimesOf((string)plant["species"], 0, context.Site.siteId, rate, FallenTrees.LeavesTrunk(plant));
            return Died(plant, now - times.FallAt, rate);
        },
        // The next decay class; a stump goes.
        ["debug.tree.decay"] = (world, action, context, now) =>
        {
            if (Tree(world, action) is not JObject plant || plant["diedAt"] == null) return "invalid-action";
            if (FallenTrees.RazedAtOf(plant) != null) return Removed(plant);
            var times = FallenTrees.TimesOf(plant, context.Site.siteId);
            int from = FallenTrees.ClassAt(times, now);
            long diedAt = (long)plant["diedAt"], step = Math.Max(1000, times.FallAt / 10);
            for (int i = 0; i < 1000 && FallenTrees.ClassAt(FallenTrees.TimesOf(plant, context.Site.siteId), now) == from; i++)
                plant["diedAt"] = diedAt -= step;
            return null;
        },
        // A goat at the first open border entrance, by the client's own rule (Play/Tutorial.cs:247);
        // goats as UI/Hud.SoundsPanel.cs:598 and the live view read world.goats.
        ["debug.goat.add"] = (world, action, context, now) =>
        {
            if (!context.Site.goats) return "goats-disabled";
            if (Tutorial.OpenGoatEntrances(world, context.Site).FirstOrDefault() is not { } entrance) return "no-empty-goat-entrance";
            var goats = world["goats"] as JArray ?? (JArray)(world["goats"] = new JArray());
            goats.Add(new JObject { ["id"] = "goat-" + Next(goats, "goat-"), ["currentIndex"] = entrance.index, ["nextIndex"] = null });
            return null;
        },
        // {count} cows packed round the site's start cell, for a site with a herd (001 Play/PlayerSelfTest.CornerTurnCows.cs:158-165):
        // one on each point of a 3.5 m lattice nearest the cell's centre, each but the middle one walking 8 m
        // straight out, in the polyline motion the client draws (Live/GoatMotion.cs SampleAt/Position, read by
        // Live/Herd.cs). The client holds no rule for where a herd walks, so this plain walk is the stand-in's own.
        ["debug.cows.gather"] = (world, action, context, now) =>
        {
            if (world["cows"] is not JArray cows || (int?)action["count"] is not int count || count < 1) return "invalid-action";
            while (cows.Count < count) cows.Add(new JObject { ["id"] = "cow-" + Next(cows, "cow-") });
            const double Spacing = 3.5, Walk = 8, Speed = 0.5;
            var centre = context.Site.CellsByIndex[context.Site.startCell];
            var spots = (from q in Enumerable.Range(-8, 17) from r in Enumerable.Range(-8, 17)
                         select (x: Spacing * (q + r / 2d), z: Spacing * r * Math.Sqrt(3) / 2))
                .OrderBy(spot => spot.x * spot.x + spot.z * spot.z).ThenBy(spot => Math.Atan2(spot.z, spot.x)).ToList();
            string Nearest(double x, double z) => context.Site.cells.OrderBy(cell => (cell.x - x) * (cell.x - x) + (cell.z - z) * (cell.z - z)).First().index;
            foreach (var (cow, (x, z)) in cows.OfType<JObject>().Zip(spots))
            {
                double away = Math.Sqrt(x * x + z * z), fx = centre.x + x, fz = centre.z + z;
                double tx = away > 0 ? fx + x / away * Walk : fx, tz = away > 0 ? fz + z / away * Walk : fz;
                cow["currentIndex"] = Nearest(fx, fz);
                cow["nextIndex"] = null;
                cow["point"] = new JArray(fx, fz);
                cow.Remove("motion");
                if (away > 0)
                    cow["motion"] = new JObject
                    {
                        ["id"] = cow["id"] + "-gather-" + now, ["path"] = new JArray(Nearest(fx, fz), Nearest(tx, tz)),
                        ["departedAt"] = now, ["arrivalTimes"] = new JArray(now + (long)(Walk / Speed * 1000)),
                        ["points"] = new JArray(new JArray(fx, fz), new JArray(tx, tz)), ["distances"] = new JArray(Walk),
                    };
            }
            return null;
        },
        // {item, amount} flowers into the store, by Decor.AddStock (Play/Decor.FlowerLife.cs:390; read Decor.Stock).
        ["debug.flowers"] = (world, action, context, now) =>
        {
            string item = (string)action["item"];
            if (!Decor.Entries.Any(entry => entry.Id == item && entry.IsFlower) || (long?)action["amount"] is not long amount) return "invalid-action";
            Decor.AddStock(world, item, amount);
            return null;
        },
        // Plants (all, or the player's: establishment.origin "player", Play/Prediction.cs:378) and fences (UI/Hud.SoundsPanel.cs:460-465).
        ["debug.clear.plants"] = (world, action, context, now) =>
        {
            bool all = (string)action["scope"] == "all";
            foreach (var plant in Plants(world, null).Where(p => all || (string)p["establishment"]?["origin"] == "player").ToList()) plant.Remove();
            return null;
        },
        ["debug.clear.fences"] = (world, action, context, now) =>
        {
            world["fencePosts"] = new JArray(); world["fenceSegments"] = new JArray(); world.Remove("brokenFenceSegments");
            return null;
        },
    };

    // ---- small helpers ----

    static string Set(JObject target, string name, JToken value) { target[name] = value; return null; }
    static string Removed(JToken token) { token.Remove(); return null; }
    static string Flag(JObject world, string name, bool? on, JToken value)
    {
        if (on == null) return "invalid-action";
        if (on == true) world[name] = value; else world.Remove(name);
        return null;
    }

    static JObject Bank(JObject world) => world["seedBank"] as JObject ?? (JObject)(world["seedBank"] = new JObject { ["version"] = 2 });
    static JArray Pouch(JObject world) => Bank(world)["pouch"] as JArray ?? (JArray)(Bank(world)["pouch"] = new JArray());
    static JObject Slot(JObject world, JObject action) =>
        Pouch(world).OfType<JObject>().FirstOrDefault(slot => (string)slot["id"] == (string)action["slotId"]);

    // The progression record, made in the shape Progression.cs:79-100 parses when the world has none yet.
    static JObject Progress(JObject world) => world["progression"] as JObject
        ?? (JObject)(world["progression"] = new JObject { ["revision"] = 1, ["xp"] = 0, ["owned"] = new JArray(), ["god"] = false, ["on"] = true });
    static string Bump(JObject record, string name = null, JToken value = null)
    {
        if (name != null) record[name] = value;
        record["revision"] = ((long?)record["revision"] ?? 0) + 1;
        return null;
    }

    // The next number after the highest "prefix<n>" id of a list.
    static long Next(JArray list, string prefix) =>
        list.Select(row => (string)row["id"]).Where(id => id != null && id.StartsWith(prefix))
            .Select(id => long.TryParse(id.Substring(prefix.Length), out long n) ? n : 0).DefaultIfEmpty(0).Max() + 1;

    // Where a dog stands: the game draws it where its record's currentIndex is, as a goat (001 Live/AdoptedDogs.cs
    // Sample); at rest on the site's cell farthest from its centre, out of the start's way.
    public static string DogHome(SiteData site) =>
        site?.cells?.OrderByDescending(cell => cell.x * cell.x + cell.z * cell.z).FirstOrDefault()?.index;

    // The breed tier the player's skills give (UI/Hud.Dogs.cs:54-66): the dogs.breedTier constant
    // over the progression record's active skills (GameplayConfig.EffectiveValues); null without a record.
    static long? DogTier(JObject world)
    {
        if (world["progression"] is not JObject json) return null;
        var record = ProgressionRecord.FromJson(json);
        var config = GameplayConfig.ConfigOf(record.ConfigSha256) ?? GameplayConfig.DefaultConfig;
        var values = GameplayConfig.EffectiveValues(GameplayConfig.TheCatalog, config, GameplayConfig.DefaultConfig, record.God,
            Progression.ActiveNodes(record, config, record.On));
        return values.TryGetValue(DogAdoption.TierConstant, out long tier) ? tier : null;
    }

    static JObject Training(JObject world) => world["training"] as JObject;
    // A training at its tutorial's last step, "won" (Tutorial.StepsOf), is won (training.won, as the HUD coach's preview (Hud.Coach.cs) writes it),
    // with the win's time on the world's calendar (wonCalendarMs: ms since calendar.at, as Live/TutorialSky.cs:Days reads it).
    static string Stepped(JObject world, JObject training, int step, long now, SiteData.TutorialData tutorial)
    {
        training["step"] = step;
        Gifts(world, training, tutorial, step);
        if (Tutorial.StepsOf((string)training["tutorial"]) is { } steps && step >= steps.Length && (bool?)training["won"] != true)
        {
            training["won"] = true;
            if (Calendar.Of(world) is { } calendar) training["wonCalendarMs"] = now - calendar.At;
        }
        return null;
    }

    // Aunty's later seed rounds (seedGifts.InOrder after the start's) come with the backyard's steps that open
    // their areas (001 Play/PlayerSelfTest.Tutorial.cs:482, :705): each kind given gets the tutorial's
    // starterSeeds in its stock, and training.gifts counts the rounds given (Tutorial.GiftPending).
    static readonly string[] GiftSteps = { "area", "yard" };
    static void Gifts(JObject world, JObject training, SiteData.TutorialData tutorial, int step)
    {
        if (tutorial?.seedGifts == null || tutorial.id != "backyard") return;
        for (int given = (int?)training["gifts"] ?? 1; given <= GiftSteps.Length && step > Array.IndexOf(Tutorial.Steps, GiftSteps[given - 1]); training["gifts"] = ++given)
            foreach (var stock in SiteRules.CarriedStocks(world["seedBank"] as JObject).Where(stock => tutorial.seedGifts.InOrder[given]?.Contains((string)stock["species"]) == true))
                stock["dry"] = ((long?)stock["dry"] ?? 0) + tutorial.starterSeeds;
    }

    // Living and dead plant records, of one cell or every cell.
    static IEnumerable<JObject> Plants(JObject world, string cell) =>
        ((world["cells"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            .Where(property => cell == null || property.Name == cell)
            .SelectMany(property => new[] { "trees", "groundCovers" }.SelectMany(kind =>
                (property.Value["plants"]?[kind] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>()));

    static JObject Tree(JObject world, JObject action) =>
        Plants(world, (string)action["cell"] ?? "").FirstOrDefault(plant => (string)plant["id"] == (string)action["plantId"]);

    static string Died(JObject plant, long diedAt, long rate)
    {
        plant["diedAt"] = diedAt;
        if (rate == FallenTrees.DevDecayRate) plant["decayRate"] = rate;
        return null;
    }

    // tutorial.restart (Play/SiteController.Routing.cs:136-144, 300-329): the tutorial starts over as a new player's world
    // (Seed.World) starts it: a fresh training, its yard's cells (no player plants) and its pouch of Aunty's start gift
    // (001 Play/PlayerSelfTest.TutorialRowReset.cs:233-280 CheckFreshStart).
    static string Restart(JObject world, Prediction.Context context, string siteDirectory, long now)
    {
        if (context.Site?.tutorial is not { } tutorial) return "invalid-action";
        var seed = Seed.World(siteDirectory, (long)world["revision"], now);
        var cells = (JObject)world["cells"];
        foreach (var hex in tutorial.yard)
            if (seed["cells"][hex] is JToken cell) cells[hex] = cell; else cells.Remove(hex);
        world["seedBank"] = seed["seedBank"];
        world["training"] = seed["training"];
        return null;
    }

    // reset {startMap?} (UI/Hud.SoundsPanel.cs:474-535): the world seeded afresh (Seed.World), its progression
    // and revision kept; the start map chosen, when one is named.
    static string Reset(JObject world, JObject action, string siteDirectory, long now)
    {
        var seed = Seed.World(siteDirectory, (long)world["revision"], now);
        var keep = new[] { "revision", "progression" };
        foreach (var property in world.Properties().Where(p => !keep.Contains(p.Name)).ToList()) property.Remove();
        foreach (var property in seed.Properties().Where(p => !keep.Contains(p.Name))) world[property.Name] = property.Value;
        if (action["startMap"] is JValue { Type: JTokenType.String } map) world["startMap"] = map;
        return null;
    }
}
