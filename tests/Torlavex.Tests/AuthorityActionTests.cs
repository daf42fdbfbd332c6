/*
 * Drives a running world authority through a game WorldSession by submitting action JSON objects,
 * then checks the session's World document for the effect. Each test opens its own world namespace
 * with Open or Sessions.Open. It then submits actions through Accept, which asserts acceptance and
 * returns an id, or through Submit, which returns the accepted flag and the refusal reason. Where
 * the authority applies work over time, as with jobs whose itemMs spaces their items, the test
 * polls with Until. The helpers at the end read jobs, pouch slots and ground covers out of the
 * World JSON and encode hex lists with the site's code table.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.UI.TechTree;
using Torlavex.World;
using UnityEngine;
using Xunit;
using static Torlavex.Tests.Sessions;

namespace Torlavex.Tests
{
    // The action types the world authority stand-in applies beside Prediction's (its Actions.cs and
    // Jobs.cs), one family a test, through the game's own WorldSession; each test has a world of
    // its own (its namespace) on one shared stand-in.
    [Collection(Game.InProcess)]
    public sealed class AuthorityActionTests : SessionTests, IClassFixture<AuthorityTests.Server>
    {
        /// <summary>
        /// xUnit builds the server fixture once for the class and only its Url reaches the base, so
        /// every test here talks to the same server and the tests stay apart by namespace.
        /// </summary>
        public AuthorityActionTests(AuthorityTests.Server server) : base(server.Url) { }

        [Fact]
        public void A_planting_walk_then_a_raze_end_in_the_world()
        {
            Open("test/walk-raze");
            // A new world plays the economy: one hex at a time until the queue skills; God Mode queues both.
            Accept(new JObject { ["type"] = "progression.god", ["on"] = true });
            // The walk's id is kept so it can be released after the raze; with 100 ms an item
            // starting now, both plant items land within a fraction of a second.
            string walk = Accept(new JObject { ["type"] = "job.start", ["verb"] = "plant", ["targetsCode"] = Code(Centre, Beside), ["species"] = "pili",
                ["placement"] = "random", ["startAt"] = Now, ["itemMs"] = 100 });
            // One cover in each hex means both items of the two-hex walk have landed, so the raze
            // below never races the planting.
            Until(() => Covers(Centre).Length == 1 && Covers(Beside).Length == 1);
            // The raze targets only Centre, with filter "all" taking every cover there.
            Accept(new JObject { ["type"] = "job.start", ["verb"] = "raze", ["targetsCode"] = Code(Centre), ["filter"] = "all",
                ["startAt"] = Now, ["itemMs"] = 100 });
            Until(() => Covers(Centre).Length == 0);
            // Beside still holds its one cover, so the raze reached its own target hex and no
            // other.
            Assert.Single(Covers(Beside));
            Accept(new JObject { ["type"] = "job.release", ["job"] = walk });
            // The type is checked before the cast so that a missing or non-boolean "released"
            // fails here rather than converting; if the job has left the list, Job returns null
            // and the indexer throws.
            Assert.Equal(JTokenType.Boolean, Job(walk)["released"].Type);
            Assert.True((bool)Job(walk)["released"]);
        }

        [Fact]
        public void A_weed_ends_in_the_world_a_fence_without_wood_ends_short_and_a_cancel_stops_a_queued_job()
        {
            Open("test/fence-weed");
            // The weed job takes a plain targets array of one hex and a wild slot id built from a
            // species and index 0, where the jobs around it take an encoded targetsCode.
            Accept(new JObject { ["type"] = "job.start", ["verb"] = "weed", ["targets"] = new JArray(Grassy),
                ["slot"] = GroundCoverSlots.WildSlotId("megathyrsus-maximus", 0), ["startAt"] = Now, ["itemMs"] = 100 });
            // The fence spans three hexes, and this new world has no wood for it, so the authority
            // cuts the job short.
            string fence = Accept(new JObject { ["type"] = "job.start", ["verb"] = "fence", ["targetsCode"] = Code(Beside, Centre, Grassy),
                ["startAt"] = Now, ["itemMs"] = 100 });
            // The ?. keeps the poll false while the job is not yet in World's jobs list.
            Until(() => Job(fence)?["cancelledAt"] != null);
            // Item 0 is skipped, so the very first fence item was refused, for lack of wood.
            Assert.Equal(("not-enough-wood", 0), ((string)Job(fence)["skipped"][0]["reason"], (int)Job(fence)["skipped"][0]["item"]));
            Assert.Empty((JArray)session.World["fenceSegments"]);
            // The pattern matches only a JArray holding exactly one entry; the ?. chain returns
            // null while the cell or its weeded list is absent, so Until keeps waiting.
            Until(() => session.World["cells"]?[Grassy]?["weeded"] is JArray { Count: 1 });
            // Starting a minute ahead keeps this job queued, so the cancel below meets a job that
            // has not run any item.
            string later = Accept(new JObject { ["type"] = "job.start", ["verb"] = "fence", ["targetsCode"] = Code(Centre, Beside),
                ["startAt"] = Now + 60000 });
            Accept(new JObject { ["type"] = "job.cancel", ["job"] = later });
            // A cancel is seen as a cancelledAt stamp on a job that is still listed.
            Assert.NotNull(Job(later)?["cancelledAt"]);
        }

        [Fact]
        public void The_pouch_takes_slots_species_and_seeds()
        {
            Open("test/pouch");
            // The upgrade takes the pouch to ten slots and the downgrade below takes it back to
            // five.
            Accept(new JObject { ["type"] = "debug.pouch.upgrade" });
            Assert.Equal(10, Pouch().Count);
            Accept(new JObject { ["type"] = "seed.pouch.assign", ["slotId"] = "slot-7", ["species"] = "pili" });
            Accept(new JObject { ["type"] = "debug.seeds.add", ["slotId"] = "slot-7", ["species"] = "pili" });
            // "slot-7" sits at index 6, so slot ids count from 1; the debug add puts five dry
            // seeds in it.
            Assert.Equal(5, (int)Pouch()[6]["dry"]);
            // Submit returns the refusal pair instead of asserting, so the reason can be compared;
            // "oak" is refused as a species the authority does not know.
            Assert.Equal((false, "unknown-species"), Submit(new JObject { ["type"] = "seed.pouch.assign", ["slotId"] = "slot-1", ["species"] = "oak" }));
            Accept(new JObject { ["type"] = "seed.pouch.clear", ["slotId"] = "slot-7" });
            // Clearing keeps the slot with a JSON null species rather than removing it, so index 6
            // still exists.
            Assert.Equal(JTokenType.Null, Pouch()[6]["species"].Type);
            Accept(new JObject { ["type"] = "debug.pouch.downgrade" });
            Assert.Equal(5, Pouch().Count);
        }

        [Fact]
        public void A_dog_is_adopted_by_a_valid_name_and_dismissed_once()
        {
            Open("test/dogs");
            // No breed without Dog Owner's tier; God Mode's opens them all but Bridge's (tier 0).
            Assert.Equal((false, "dogs-locked"), Submit(new JObject { ["type"] = "dogs.adopt", ["breed"] = Breed(), ["name"] = "Poki" }));
            Accept(new JObject { ["type"] = "progression.god", ["on"] = true });
            Assert.True(GameplayConfig.God(session.World));
            // Even with God Mode on, "bridge" is refused with its own reason.
            Assert.Equal((false, "dogs-breed"), Submit(new JObject { ["type"] = "dogs.adopt", ["breed"] = "bridge", ["name"] = "Poki" }));
            // A name of only spaces is refused, so names are judged after trimming or by
            // whitespace.
            Assert.Equal((false, "dogs-name"), Submit(new JObject { ["type"] = "dogs.adopt", ["breed"] = Breed(), ["name"] = "  " }));
            Accept(new JObject { ["type"] = "dogs.adopt", ["breed"] = Breed(), ["name"] = "Poki" });
            // The world already holds a dog named Bridge; Single throws if the adopt made anything
            // other than exactly one more dog.
            var dog = (JObject)((JArray)session.World["dogs"]).Single(d => (string)d["name"] != "Bridge");
            Assert.Equal("Poki", (string)dog["name"]);
            Assert.Contains((string)dog["sex"], new[] { "female", "male" });
            Accept(new JObject { ["type"] = "dogs.dismiss", ["dog"] = dog["id"] });
            Assert.Equal("Bridge", (string)((JArray)session.World["dogs"]).Single()["name"]);
            // A second dismiss of the same id is refused as unknown, so a dog is dismissed once.
            Assert.Equal((false, "dogs-unknown"), Submit(new JObject { ["type"] = "dogs.dismiss", ["dog"] = dog["id"] }));
        }

        [Fact]
        public void A_skill_is_learned_with_the_points_the_rules_count_and_a_reset_takes_it_back()
        {
            Open("test/progression");
            Assert.Equal((false, "points-short"), Submit(new JObject { ["type"] = "progression.unlock", ["node"] = "planting-quick-1" }));
            // 100 xp pays for planting-quick-1 but leaves too few points for planting-spreading;
            // the further 150 xp covers it.
            Accept(new JObject { ["type"] = "debug.xp.add", ["xp"] = 100 });
            Accept(new JObject { ["type"] = "progression.unlock", ["node"] = "planting-quick-1" });
            Assert.Equal((false, "points-short"), Submit(new JObject { ["type"] = "progression.unlock", ["node"] = "planting-spreading" }));
            Accept(new JObject { ["type"] = "debug.xp.add", ["xp"] = 150 });
            // The skills page reads the record's config with the config's own level table.
            using (var page = new ProgressionSkillSource())
                Assert.Equal(GameplayConfig.DefaultConfig.LevelXp, page.Tree.LevelXp);
            Accept(new JObject { ["type"] = "progression.unlock", ["node"] = "planting-spreading" });
            // Owned lists the nodes in the order they were unlocked.
            var record = ProgressionRecord.FromJson((JObject)session.World["progression"]);
            Assert.Equal(new[] { "planting-quick-1", "planting-spreading" }, record.Owned);
            // The world's rules read the skills learned (world.gameplay), not only the record.
            Assert.False(GameplayConfig.God(session.World));
            Assert.True(GameplayConfig.Learned(session.World, "planting-spreading"));
            // The reset empties both the record's Owned list and what the rules count as learned.
            Accept(new JObject { ["type"] = "progression.reset" });
            Assert.Empty(ProgressionRecord.FromJson((JObject)session.World["progression"]).Owned);
            Assert.False(GameplayConfig.Learned(session.World, "planting-spreading"));
        }

        [Fact]
        public void The_training_steps_on_pauses_and_keeps_its_bonus_lessons()
        {
            Open("test/training");
            // The debug action puts the training at step 3; only the current step's ack is
            // accepted, and it moves the step on by one, from 3 to 4.
            Accept(new JObject { ["type"] = "debug.tutorial.step", ["step"] = 3 });
            Assert.Equal((false, "invalid-action"), Submit(new JObject { ["type"] = "tutorial.ack", ["step"] = 2 }));
            Accept(new JObject { ["type"] = "tutorial.ack", ["step"] = 3 });
            // Pausing, a bonus lesson and opening the field leave the step at 4 and each leave
            // their own field in World's training object.
            Accept(new JObject { ["type"] = "tutorial.pause", ["paused"] = true });
            Accept(new JObject { ["type"] = "tutorial.bonus", ["lesson"] = "mulch" });
            Accept(new JObject { ["type"] = "tutorial.openField" });
            var training = (JObject)session.World["training"];
            Assert.Equal(4, (int)training["step"]);
            Assert.NotNull(training["pausedAt"]);
            Assert.Equal("open", (string)training["field"]);
            Assert.Equal("mulch", (string)training["bonus"][0]);
        }

        [Fact]
        public void The_dev_actions_change_the_world_and_a_reset_brings_the_seeded_world_back()
        {
            Open("test/dev");
            // A freeze shows in World as a JSON object under its key, and unfreezing removes the
            // key (null below).
            Accept(new JObject { ["type"] = "debug.animals.freeze", ["frozen"] = true });
            Accept(new JObject { ["type"] = "debug.growth.freeze", ["frozen"] = true });
            // The count is taken before the add, so the check is an increase of exactly 5 whatever
            // the seeded bank holds.
            int seeds = SiteRules.SeedCount((JObject)session.World["seedBank"], "koaia", 0, 0);
            Accept(new JObject { ["type"] = "debug.seed", ["species"] = "koaia", ["amount"] = 5 });
            Assert.IsType<JObject>(session.World["animalsFrozen"]);
            Assert.IsType<JObject>(session.World["growthFrozen"]);
            Assert.Equal(seeds + 5, SiteRules.SeedCount((JObject)session.World["seedBank"], "koaia", 0, 0));
            Accept(new JObject { ["type"] = "plant", ["cell"] = Centre, ["species"] = "pili", ["placement"] = "random" });
            // After one grow-all from a fresh planting the test expects the cover at growth stage
            // 2.
            Accept(new JObject { ["type"] = "debug.grow", ["all"] = true });
            Assert.Equal(2, (int)Covers(Centre).Single()["growth"]);
            Accept(new JObject { ["type"] = "debug.animals.freeze", ["frozen"] = false });
            Assert.Null(session.World["animalsFrozen"]);
            // The reset restores the seeded world: the growth freeze set above is gone and the
            // planted cover with it.
            Accept(new JObject { ["type"] = "reset" });
            Assert.Null(session.World["growthFrozen"]);
            Assert.Empty(Covers(Centre));
        }

        [Fact]
        public void A_planted_plant_makes_seeds_as_time_passes_and_a_collect_job_fills_the_seed_bank()
        {
            Open("test/ecology");
            Accept(new JObject { ["type"] = "plant", ["cell"] = Centre, ["species"] = "pili", ["placement"] = "random" });
            // Two stages on (Dev › Grow), to the stage that bears seeds; then the ecology fills it as time passes.
            Accept(new JObject { ["type"] = "debug.grow", ["cell"] = Centre });
            Accept(new JObject { ["type"] = "debug.grow", ["cell"] = Centre });
            // The (int?) cast yields null for a missing "seeds", and a null comparison is false,
            // so Until keeps waiting instead of throwing.
            Until(() => (int?)Covers(Centre).Single()["seeds"] >= 1, 60);
            // The bank's count before the collect lets the check below ask for any increase rather
            // than an exact total.
            int seeds = SiteRules.SeedCount((JObject)session.World["seedBank"], "pili", 0, 0);
            Accept(new JObject { ["type"] = "job.start", ["verb"] = "collect", ["targetsCode"] = Code(Centre), ["filter"] = "all",
                ["startAt"] = Now, ["itemMs"] = 100 });
            Until(() => SiteRules.SeedCount((JObject)session.World["seedBank"], "pili", 0, 0) > seeds);
        }

        [Fact]
        public void A_shoo_sends_the_cows_of_a_hex_off_the_land_and_leaves_the_rest_of_the_herd()
        {
            // This test opens a different project directly, so it assigns session itself instead
            // of calling Open.
            session = Sessions.Open(url, "ohia-lani", "test/shoo");
            var herd = ((JArray)session.World["cows"]).OfType<JObject>().ToList();
            // The cows of one hex, as H's plan finds them (Live/Herd.cs InCell: each cow's hex at server time).
            string hex = Torlavex.Live.GoatMotion.CurrentHex(herd[0], session.ServerNowMs);
            // Every cow standing in herd[0]'s hex at server time, herd[0] included, so the list is
            // never empty.
            var here = herd.Where(cow => Torlavex.Live.GoatMotion.CurrentHex(cow, session.ServerNowMs) == hex).Select(cow => (string)cow["id"]).ToList();
            // Cows elsewhere are needed, or the check that the rest of the herd stays would prove
            // nothing.
            Assert.True(herd.Count > here.Count, "the paddock holds cows in other hexes");
            Accept(new JObject { ["type"] = "shoo", ["ids"] = new JArray(here) });
            var left = ((JArray)session.World["cows"]).Select(cow => (string)cow["id"]).ToList();
            Assert.Empty(left.Intersect(here));
            // The count left is exactly the herd less the shooed cows, so no other cow went with
            // them.
            Assert.Equal(herd.Count - here.Count, left.Count);
        }

        // Job: flower supply. A pua kala in a pot has nothing to collect in its first season and gives one seed in the
        // next year's bloom (Decor.Collect on the authority's world; the catalog names its bloom season).
        [Fact]
        public void A_potted_pua_kala_gives_a_seed_in_a_later_bloom_season()
        {
            Open("test/flower-supply");
            Accept(new JObject { ["type"] = "decor.place", ["cell"] = Centre, ["item"] = "terracotta-pot", ["palette"] = 0, ["x"] = 0, ["z"] = 0, ["yaw"] = 0 });
            // The pot is placed first because the flower is hosted in it through the pot's "n" and
            // a spot index.
            long pot = (long)Decor.Items(WorldCells.Hex(session.World, Centre)).Single()["n"];
            Accept(new JObject { ["type"] = "decor.place", ["cell"] = Centre, ["item"] = "pua-kala", ["palette"] = 0, ["yaw"] = 200, ["host"] = pot, ["spot"] = 0 });
            var hex = WorldCells.Hex(session.World, Centre);
            var flower = Decor.Items(hex).Single(item => (string)item["item"] == "pua-kala");
            long planted = (long)flower["plantedAt"];
            (string, long) CollectAt(long t) => Decor.Collect(hex, Centre, flower["n"], t, () => 0, Site, Decor.Lives(session.World, Centre));
            Assert.Equal(("decor-nothing-to-collect", 0L), CollectAt(planted));
            // One life year after planting, the collect gives a null reason and one seed.
            Assert.Equal(((string)null, 1L), CollectAt(planted + Decor.LifeYearMs));
        }

        // Job 51: a gameplay config the authority lacks is refused with the reason the Dev panel words (UI/Hud.GameplayPanel.cs GameplayReason).
        [Fact]
        public void A_gameplay_config_the_authority_lacks_is_refused_as_missing()
        {
            Open("test/config-missing");
            // Only the refusal's reason is checked, the wording the Dev panel shows.
            Assert.Equal((false, "gameplay-config-missing"), Submit(new JObject { ["type"] = "progression.config", ["sha256"] = new string('0', 64) }));
        }

        // Job 38: the history carries the soil and weed metrics the trend rows ask for (UI/Hud.Trends.cs TrendIdsFor), over the project's land.
        [Fact]
        public void The_project_history_carries_soil_quality_and_weed_pressure()
        {
            Open("test/soil-trends");
            // Wait blocks on the request task; history is started for project scope before it is
            // read.
            Wait(session.Client.RequestAsync("POST", "history/start", new JObject { ["scope"] = "project" }, CancellationToken.None));
            var metrics = new System.Collections.Generic.List<string> { "soilQuality", "soilHexes", "weedPressure" };
            // The query asks for the three metrics as columns, with tiered steps and at most 500
            // points.
            var reply = Wait(session.Client.RequestAsync("GET", "history", null, CancellationToken.None,
                "scope=project&metrics=" + string.Join(",", metrics) + "&maxPoints=500&format=columns&steps=tiered"));
            // A null previous cache makes the view from this reply alone, over the whole range.
            var view = HistoryCache.Merge(null, reply, "project", "project", HistoryCache.Range.All, metrics, null);
            // The trend ids offered for "goats" with the view's available series must include all
            // three metrics.
            Assert.Subset(Hud.TrendIdsFor(new[] { "goats" }, view.Available).ToHashSet(), metrics.ToHashSet());
            double Latest(string id) => view.Series.Single(series => series.Id == id).Latest.Value;
            // soilHexes equals the site's playable hex count, with false passed to PlayableCount.
            Assert.Equal(site.PlayableCount(false), Latest("soilHexes"));
            // A quality of at most 4 per hex bounds the sum; with 100 hexes it must lie in 1 to
            // 400.
            Assert.InRange(Latest("soilQuality"), 1, 4 * Latest("soilHexes"));
            // Pacific Flight's edges take guinea grass seed (its wild fill), so its soil holds invasive seeds.
            Assert.True(Latest("weedPressure") > 0);
        }

        // Job 42: the backyard's training counts Aunty's seed gifts as her rounds come (the pouch holds them) and again from the start when
        // restarted (a bare yard, the pouch of her start gift), and a win keeps when it was on the calendar.
        [Fact]
        public void The_backyard_training_counts_its_start_gift_and_keeps_the_calendar_time_of_its_win()
        {
            session = Sessions.Open(url, "backyard", "test/training-won");
            var backyard = SiteData.LoadProject("backyard");
            // Before any round, one gift has been given: the start gift.
            Assert.Equal(1, Tutorial.Of(backyard, session.World).Gifts);
            // The pouch holds her rounds' kinds, the start's with the tutorial's starterSeeds, each later round's given with its step.
            var (gifts, seeds) = (backyard.tutorial.seedGifts, (long)backyard.tutorial.starterSeeds);
            // Dry reads the dry count of the one slot holding a kind and throws when none or
            // several hold it.
            long Dry(string kind) => (long)Pouch().Single(slot => (string)slot["species"] == kind)["dry"];
            // The pouch lists its species in the order of the gift rounds, flattened into one
            // sequence.
            Assert.Equal(gifts.InOrder.SelectMany(kinds => kinds), Pouch().Select(slot => (string)slot["species"]));
            Assert.Equal((seeds, 0L), (Dry(gifts.start[0]), Dry(gifts.area2[0])));
            // Steps count from 1, so the index of "area" plus one is the area step; reaching it
            // gives the second round, and area2's kind then holds the starter seeds.
            Accept(new JObject { ["type"] = "debug.tutorial.step", ["step"] = Array.IndexOf(Tutorial.Steps, "area") + 1 });
            Assert.Equal(((int?)2, seeds, 0L), (Tutorial.Of(backyard, session.World).Gifts, Dry(gifts.area2[0]), Dry(gifts.yard[0])));
            // The calendar's At and the wall clock are read before the win so that its stamp can
            // be bracketed.
            long calendar = Calendar.Of(session.World).Value.At, before = Now;
            Accept(new JObject { ["type"] = "debug.tutorial.step", ["step"] = Tutorial.StepsOf("backyard").Length });
            var won = Tutorial.Of(backyard, session.World);
            Assert.True(won.Won);
            // The win is kept as wall time less the calendar's At, so it must fall between the
            // times read before and after the final step.
            Assert.InRange(won.WonCalendarMs.Value, before - calendar, Now - calendar);
            Assert.Equal(((int?)3, seeds), (won.Gifts, Dry(gifts.yard[0])));
            Accept(new JObject { ["type"] = "plant", ["cell"] = backyard.tutorial.yard[0], ["species"] = gifts.start[0], ["placement"] = "random" });
            // A plant whose preExisting is missing or false counts as the player's, since (bool?)
            // != true lets null through.
            int PlayerPlants() => backyard.tutorial.yard.Sum(hex => SiteRules.Residents(WorldCells.Hex(session.World, hex)).Count(plant => (bool?)plant["preExisting"] != true));
            Assert.Equal(1, PlayerPlants());
            Accept(new JObject { ["type"] = "tutorial.restart" });
            var again = Tutorial.Of(backyard, session.World);
            // After the restart the step is back to 1, the win is cleared and its calendar time is
            // null.
            Assert.Equal((1, false, (long?)null), (again.Step, again.Won, again.WonCalendarMs));
            Assert.Equal(1, again.Gifts);
            // The restart starts the yard over as a new player's: no player plants, and the pouch of her start gift alone.
            Assert.Equal((0, seeds, 0L), (PlayerPlants(), Dry(gifts.start[0]), Dry(gifts.yard[0])));
        }

        // ---- through the session ----

        // Submits an action the authority must accept; the action's id (a job's id).
        string Accept(JObject action)
        {
            var (accepted, reason) = Submit(action);
            // A failed accept names both the action type and the authority's reason in the
            // assertion message.
            Assert.True(accepted, (string)action["type"] + ": " + reason);
            return lastId;
        }

        /// <summary>
        /// Wall-clock ms since the epoch, used for job startAt times and the win bracket.
        /// </summary>
        long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>
        /// Hexes are encoded with the code table of this test's site, the form the targetsCode
        /// field takes.
        /// </summary>
        string Code(params string[] hexes) => HexCodes.Encode(hexes, HexCodes.TableOf(site));
        JArray Pouch() => (JArray)session.World["seedBank"]["pouch"];
        /// <summary>
        /// Null when World has no jobs list or no job with that id; callers read it through ?. for
        /// this reason.
        /// </summary>
        JObject Job(string id) => (session.World["jobs"] as JArray)?.OfType<JObject>().FirstOrDefault(job => (string)job["id"] == id);
        /// <summary>
        /// An empty array when the cell, its plants or its ground covers are missing, so Length and
        /// Empty checks work on a bare hex.
        /// </summary>
        JObject[] Covers(string cell) => (session.World["cells"]?[cell]?["plants"]?["groundCovers"] as JArray)?.OfType<JObject>().ToArray() ?? Array.Empty<JObject>();
        /// <summary>
        /// Static because it reads only the adoption catalog, never the session.
        /// </summary>
        static string Breed() => DogAdoption.Load().Breeds.FirstOrDefault()?.Id ?? "poi";

    }
}
