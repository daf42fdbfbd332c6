using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;
using static Torlavex.Tests.Sessions;

namespace Torlavex.Tests
{
    // The site's gameplay jobs (jobs.md C, 19-31) as a player plays them: Player against the authority stand-in
    // with the game's own self-test harness (-selfTest -<flag>), which presses the job's keys and buttons; each test
    // asserts the checks that state the job's result in the world the authority sent back. A run stops at the
    // job's last result check; each flag gets a world of its own (-world), and a run two jobs share is played once.
    [Collection(Game.InProcess)]
    public sealed class SitePlayJobTests : IClassFixture<SitePlayJobTests.Runs>
    {
        readonly Runs runs;

        public SitePlayJobTests(Runs runs) => this.runs = runs;

        // One selectTest run (in a world with wood) plays select, plant, the job queue and fencing.
        Game Select() => runs.Play("selectTest", "F again builds nothing: the fence stands", wood: true);

        [Fact]
        public void Select_hexes_box_drag_shift_click_brush_and_esc()
        {
            Passed(Select(), "a left drag box-selects hexes", "Shift + click selects one more hex", "Option + click removes it",
                "Shift + B steps the size to 7 hexes", "a stroke paints hexes into the selection", "Esc again clears the selection",
                "a double-click selects connected similar hexes");
        }

        [Fact]
        public void Plant_key_1_plants_the_selection_as_a_job_the_authority_carries_out()
        {
            Passed(Select(), "1 starts a planting job on every eligible hex", "the authority planted them all, one each second");
        }

        [Fact]
        public void Job_queue_a_planting_job_runs_an_item_a_second_and_a_stop_cancels_it()
        {
            Passed(Select(), "hexes starts at once, as a job of one hex each second", "the pouch card's progress loop shows the planting",
                "a stop ends it");
        }

        [Fact]
        public void Fencing_F_builds_a_closed_fence_around_the_selected_hex()
        {
            Passed(Select(), "F builds the closed fence around one hex", "the fence is a closed loop", "F again builds nothing: the fence stands");
        }

        [Fact]
        public void Raze_R_on_a_selected_kiawe_takes_it_out_of_the_authoritys_world()
        {
            var run = runs.Play("razeKindsTest", "a kiawe by selection: the raze sounded (");
            Passed(run, "a kiawe by selection: every razed plant left the view (1 razed");
            Assert.Contains(run.Lines, l => l.line.StartsWith("SelfTest PASS: a kiawe by selection: the raze sound at")
                && l.line.Contains("came with a change in the authority's world"));
        }

        [Fact]
        public void Move_M_then_M_moves_a_planted_tree_in_the_authoritys_world()
        {
            var run = runs.Play("moveTest", "the authority moved the tree with the pointer elsewhere");
            Passed(run, "a click planted koaia", "M starts a move after a click on its hex", "the authority moved the tree after a click on its hex",
                "the authority moved the tree with the pointer elsewhere");
        }

        // Job 33: the Dogs button shows only with Dog Owner's tier (God Mode), two dogs are adopted (a tier-2 German
        // Shepherd among them) beside Bridge, the button says the roster, and both are drawn from the placeholder model;
        // the roster's follow and dismiss are pointer clicks on the Dogs button (the stand-in lays nothing out).
        [Fact]
        public void Dogs_God_Mode_opens_the_Dogs_button_and_adopted_dogs_join_the_roster_and_are_drawn()
        {
            var run = runs.Play("dogListTest", "both dogs are drawn");
            Passed(run, "without Dog Owner the Dogs button is hidden", "with Dog Owner (God Mode) the Dogs button shows",
                "Koa the beagle can be adopted (accepted)", "Lani the german-shepherd can be adopted (accepted)",
                "after Lani's adoption the button says \"3/6\"", "the world holds Koa (dog-2) and Lani (dog-3)", "both dogs are drawn");
        }

        // Job 27: a fence run built with F across four hexes, boxed with a drag and deleted with Del in one delete job.
        [Fact]
        public void Delete_Del_on_a_boxed_fence_run_takes_every_post_out_of_the_authoritys_world()
        {
            var run = runs.Play("fenceDeleteTest", "mass delete: the run's posts are gone", wood: true);
            Passed(run, "mass delete: the fence run stands", "mass delete: one delete job takes the run's", "mass delete: the run's posts are gone");
        }

        // Job 30: Bridge, Pacific Flight's dog, drawn from the placeholder model: a click selects her, F follows her (the
        // chip, her outline) and the camera keeps her in the middle while she trots and the view turns, tilts and zooms.
        [Fact]
        public void Follow_a_click_and_F_follow_Bridge_and_the_camera_keeps_her_in_the_middle()
        {
            var run = runs.Play("followTest", "zooming keeps following");
            Passed(run, "Bridge is on this site as an adopted dog", "a click on Bridge selects her", "the action bar names her",
                "F follows her and shows the chip", "following her draws her green outline", "while she trots her body stays in the middle",
                "the portrait draws her own renderers", "turning the view keeps her in the middle", "tilting toward the horizon keeps her in the middle",
                "zooming keeps following");
        }

        // Bridge, standing still, barks at a goat close by that faces him, and not at one that faces away
        // (the site scene's own reaction, AmbientScene).
        [Fact]
        public void Bridge_barks_at_a_goat_close_by_that_faces_him_and_not_at_one_facing_away()
        {
            float Bark(Vector2 goatForward)
            {
                var scene = new Torlavex.Live.AmbientScene(_ => new Torlavex.Live.DogState { forward = Vector2.up }, null, null, null, 1);
                scene.Sample(10, new[] { new Torlavex.Live.AmbientBody { position = new Vector2(2f, 0f), forward = goatForward, halfLength = 0.4f, radius = 0.3f } }, false);
                return scene.Dog.bark;
            }
            Assert.True(Bark(Vector2.left) > 0.3f);
            Assert.Equal(0f, Bark(Vector2.right));
        }

        // Bridge's rests on Pacific Flight: she gets up with a stretch or shake only after a long lie, lying time counted
        // from when she last stood (DogSchedule).
        [Fact]
        public void Bridge_gets_up_with_an_action_only_after_lying_long_since_she_last_stood()
        {
            var site = JObject.Parse(@"{ ""siteId"": ""yard"", ""ambientAnimals"": { ""dog"": {
                ""spots"": [ { ""id"": ""porch"", ""x"": 0, ""z"": 0, ""kind"": ""rest"" }, { ""id"": ""path"", ""x"": 6, ""z"": 4 },
                    { ""id"": ""gate"", ""x"": 12, ""z"": 0, ""kind"": ""watch"" } ],
                ""links"": [ [ ""porch"", ""path"" ], [ ""path"", ""gate"" ] ], ""home"": ""porch"", ""chaseFrom"": ""gate"",
                ""field"": { ""x"": 6, ""z"": 0 } } } }");
            var schedule = new Torlavex.Live.DogSchedule(Torlavex.Live.AmbientAnimalsConfig.FromJson(site, "yard.json"), null, null);
            int getUps = 0;
            for (long block = 0; block < 400; block++)
                foreach (var rest in schedule.Block(block).OfType<Torlavex.Live.DogSchedule.Rest>())
                {
                    double lying = 0;
                    foreach (var bout in rest.bouts)
                        if (bout.pose is Torlavex.Live.DogPose.Lie or Torlavex.Live.DogPose.LieSide) lying += bout.end - bout.start;
                        else if (bout.pose == Torlavex.Live.DogPose.Stand)
                        {
                            if (bout.action != Torlavex.Live.DogAction.None)
                            {
                                getUps++;
                                Assert.True(lying > Torlavex.Live.DogSchedule.LongLieSeconds, $"block {block}: a get-up after {lying:0} s lying");
                            }
                            lying = 0;
                        }
                }
            Assert.True(getUps > 0);
        }

        static void Passed(Game run, params string[] checks)
        {
            foreach (var check in checks)
                Assert.True(run.Lines.Any(l => l.line.StartsWith("SelfTest PASS: ") && l.line.Contains(check)), "no PASS of \"" + check + "\"; the run's failures:\n" +
                    string.Join("\n", run.Lines.Select(l => l.line).Where(l => l.StartsWith("Error report:") && l.Contains("SelfTest FAIL"))
                        .Select(l => l.Substring(l.IndexOf("SelfTest FAIL")).Split("\",")[0]).Take(20)));
        }

        // The authority stand-in and the runs played against it, each flag once, in a world of its own.
        public sealed class Runs : IDisposable
        {
            readonly AuthorityTests.Server server = new();
            readonly ConcurrentDictionary<string, Lazy<Game>> played = new();

            /// <summary>Plays -selfTest -flag until the check `last` has passed or failed; with `wood`, in a God Mode world whose
            /// mapped trees were razed first (a new world has no wood, and fences take it).</summary>
            public Game Play(string flag, string last, bool wood = false) =>
                played.GetOrAdd(flag, _ => new Lazy<Game>(() =>
                {
                    if (wood) SitePlayRuleTests.RazeMappedTrees(server.Url, "test/" + flag);
                    return Game.Play(new[] { "-authority", server.Url, "-world", "test/" + flag, "-site", "pacific-flight", "-selfTest", "-" + flag },
                        line => line.StartsWith("SelfTest PASS: " + last) || line.Contains("\"message\":\"SelfTest FAIL: " + last), 300);
                })).Value;

            public void Dispose() => server.Dispose();
        }
    }
}

namespace Torlavex.Tests
{
    // Job 25, shoo, with the game started in this process on Player's scene (PlayerScene.Load),
    // TORLAVEX_AUTHORITY pointing it at the authority stand-in: H with a goat selected (as its chip selects it) shoos
    // that goat, and the authority takes it off; H with nothing selected arms the shoo brush.
    [Collection(Game.InProcess)]
    public sealed class ShooJobTests : IClassFixture<AuthorityTests.Server>
    {
        readonly AuthorityTests.Server server;

        public ShooJobTests(AuthorityTests.Server server) => this.server = server;

        [Fact]
        public void H_shoos_the_selected_goat_and_with_nothing_selected_arms_the_shoo_brush()
        {
            Environment.SetEnvironmentVariable("TORLAVEX_AUTHORITY", server.Url);
            var keyboard = InputSystem.AddDevice<Keyboard>();
            EngineLoop.Boot(PlayerScene.Load, typeof(SiteBootstrap).Assembly);
            var bootstrap = UnityEngine.Object.FindFirstObjectByType<SiteBootstrap>();
            try
            {
                void Press(Key key)
                {
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
                    EngineLoop.Step();
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    EngineLoop.Step();
                }
                // The game opens on the globe; its pin enters the site (the director's Enter). A new player's first
                // landing asks for a starting map and welcomes them: Esc puts each off.
                Until(() => bootstrap.Director?.Current == Torlavex.Globe.GameDirector.Mode.Globe, 120);
                bootstrap.Director.Enter("pacific-flight");
                var controller = bootstrap.Controller;
                Until(() => controller.SiteActive && !bootstrap.Director.Traveling && controller.ConfirmedWorld?["goats"] is JArray { Count: > 0 }, 120);
                for (int frame = 0; frame < 600; frame++)
                    if (controller.ShortcutContextNow == ShortcutContext.Dialog) Press(Key.Escape);
                    else EngineLoop.Step();
                string goat = (string)controller.ConfirmedWorld["goats"][0]["id"];
                controller.SelectAnimal(goat);
                Press(Key.H);
                Until(() => ((JArray)controller.ConfirmedWorld["goats"]).All(g => (string)g["id"] != goat));
                Assert.Null(controller.ActiveBrush);
                Press(Key.H);
                Assert.Equal(Verb.Shoo, controller.ActiveBrush);
            }
            finally
            {
                EngineLoop.Reset();
                InputSystem.RemoveDevice(keyboard);
                Environment.SetEnvironmentVariable("TORLAVEX_AUTHORITY", null);
            }
        }
    }

    // The rules the site jobs rest on, as the game's own WorldSession sends the jobs' actions to the authority
    // stand-in (which judges them with the game's Prediction): what a raze gives, what a fence, a move and the tend
    // tools take, and the reason a refusal brings back. Each test has a world of its own on one shared stand-in.
    [Collection(Game.InProcess)]
    public sealed class SitePlayRuleTests : SessionTests, IClassFixture<AuthorityTests.Server>
    {
        public SitePlayRuleTests(AuthorityTests.Server server) : base(server.Url) { }

        [Fact]
        public void A_fence_line_waits_for_wood_and_a_razed_mapped_tree_gives_the_wood_it_costs()
        {
            Open("rules/wood");
            var fence = new JObject { ["type"] = "fence.connect", ["from"] = Centre, ["to"] = Beside };
            Assert.Equal((false, "not-enough-wood"), Submit((JObject)fence.DeepClone()));
            var (cell, tree) = MappedTree();
            Assert.Equal((true, null), Submit(new JObject { ["type"] = "raze", ["cell"] = cell, ["plantId"] = tree }));
            Assert.DoesNotContain(Trees(cell), plant => (string)plant["id"] == tree);
            Assert.True(Wood() > 0, "a razed tree gives wood");
            long before = Wood();
            Assert.Equal((true, null), Submit((JObject)fence.DeepClone()));
            Assert.NotEmpty((JArray)session.World["fenceSegments"]);
            Assert.True(Wood() < before, "the fence line took its wood (" + before + " → " + Wood() + ")");
            Assert.Equal((false, "fence-exists"), Submit((JObject)fence.DeepClone()));
        }

        [Fact]
        public void Only_a_planted_tree_moves_and_only_inside_its_hex()
        {
            Open("rules/move");
            var (mappedCell, mapped) = MappedTree();
            var (x, z) = (site.cells.First(c => c.index == mappedCell).x, site.cells.First(c => c.index == mappedCell).z);
            Assert.Equal((false, "mapped-tree-immovable"), Submit(Move(mappedCell, mapped, x, z)));
            Assert.Equal((true, null), Submit(new JObject { ["type"] = "plant", ["cell"] = Centre, ["species"] = "pili", ["placement"] = "random" }));
            string cover = (string)Covers(Centre).Single()["id"];
            var centre = site.cells.First(c => c.index == Centre);
            Assert.Equal((false, "tree-required"), Submit(Move(Centre, cover, centre.x, centre.z)));
            Assert.Equal((false, "outside-play-area"), Submit(Move("8d5d1018500000f", cover, 0, 0)));
        }

        [Fact]
        public void The_tend_tools_guard_a_tree_only_and_mulch_and_fertilize_take_their_materials()
        {
            Open("rules/tend");
            Assert.Equal((true, null), Submit(new JObject { ["type"] = "plant", ["cell"] = Centre, ["species"] = "pili", ["placement"] = "random" }));
            string cover = (string)Covers(Centre).Single()["id"];
            Assert.Equal("guard-tree-only", Skipped(new JObject { ["verb"] = "guard", ["targets"] = new JArray(Centre), ["plant"] = cover }));
            Assert.Equal("not-enough-clippings", Skipped(new JObject { ["verb"] = "mulch", ["targets"] = new JArray(Grassy) }));
            Assert.Equal((false, "plant-required"), Submit(new JObject { ["type"] = "fertilize", ["cell"] = Beside }));
            Assert.Equal((false, "not-enough-fertilizer"), Submit(new JObject { ["type"] = "fertilize", ["cell"] = Centre }));
            Assert.NotEqual(true, (bool?)session.World["cells"][Centre]["fertilized"]);
        }

        [Fact]
        public void A_goat_keeps_a_fence_post_off_its_hex_until_it_is_shooed()
        {
            Open("rules/goats");
            // A post alone is refused outside God Mode (lone-post) before a goat is looked for.
            Assert.Equal((true, null), Submit(new JObject { ["type"] = "progression.god", ["on"] = true }));
            foreach (var (cell, id) in MappedTrees().ToList())
                Assert.Equal((true, null), Submit(new JObject { ["type"] = "raze", ["cell"] = cell, ["plantId"] = id }));
            var goat = ((JArray)session.World["goats"]).OfType<JObject>().First();
            string at = (string)goat["currentIndex"];
            var post = new JObject { ["type"] = "fence.connect", ["from"] = at, ["to"] = at };
            Assert.Equal((false, "goat-occupies-hex"), Submit((JObject)post.DeepClone()));
            Assert.Equal((false, "invalid-goats"), Submit(new JObject { ["type"] = "shoo", ["ids"] = goat["id"] }));
            Assert.Equal((true, null), Submit(new JObject { ["type"] = "shoo", ["ids"] = new JArray(goat["id"]) }));
            Assert.DoesNotContain(((JArray)session.World["goats"]).OfType<JObject>(), other => (string)other["id"] == (string)goat["id"]);
            Assert.Equal((true, null), Submit((JObject)post.DeepClone()));
            Assert.Contains(at, ((JArray)session.World["fencePosts"]).Select(id => (string)id));
        }

        [Fact]
        public void The_chipper_turns_wood_into_clippings_and_the_compost_bin_those_into_fertilizer()
        {
            Open("rules/materials");
            foreach (var (cell, id) in MappedTrees().ToList())
                Assert.Equal((true, null), Submit(new JObject { ["type"] = "raze", ["cell"] = cell, ["plantId"] = id }));
            long wood = Wood();
            Assert.Equal((false, "invalid-chipper"), Submit(new JObject { ["type"] = "chipper.set", ["on"] = "yes" }));
            Assert.Equal((true, null), Submit(new JObject { ["type"] = "chipper.set", ["on"] = true }));
            Assert.Equal((true, null), Submit(new JObject { ["type"] = "compost.set", ["on"] = true }));
            // The world as the authority sent it back, read ten minutes on with the game's own Materials.
            var later = Torlavex.Play.Materials.Now(session.World, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 600_000,
                Torlavex.Play.GameplayConfig.WorldValues(session.World));
            Assert.True(later.wood < wood && later.chips > 0, $"the chipper takes wood ({wood} → {later.wood}, {later.chips} chips)");
            Assert.True(later.fertilizer > 0 && later.makes > 0, $"the bin makes fertilizer ({later.fertilizer}, {later.makes} makes)");
            Assert.Equal((true, null), Submit(new JObject { ["type"] = "chipper.set", ["on"] = false }));
            Assert.Equal(Wood(), Torlavex.Play.Materials.Now(session.World, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 600_000,
                Torlavex.Play.GameplayConfig.WorldValues(session.World)).wood);
        }

        [Fact]
        public void Seeds_are_collected_only_from_a_plant_that_has_them()
        {
            Open("rules/seeds");
            Assert.Equal((true, null), Submit(new JObject { ["type"] = "plant", ["cell"] = Centre, ["species"] = "pili", ["placement"] = "random" }));
            string cover = (string)Covers(Centre).Single()["id"];
            Assert.Equal((false, "no-seeds-to-collect"), Submit(new JObject { ["type"] = "seed.collect", ["cell"] = Centre, ["plantId"] = cover }));
        }

        // ---- through the session ----




        // A tend tool runs only as a job: starts one on a single hex and gives the reason the job (as the
        // client's ActionJobs starts it) or its item was refused.
        string Skipped(JObject job)
        {
            job["type"] = "job.start";
            job["startAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            job["itemMs"] = 100;
            var (accepted, reason) = Submit(job);
            if (!accepted) return reason;
            JObject Record() => (session.World["jobs"] as JArray)?.OfType<JObject>().LastOrDefault(record => (string)record["verb"] == (string)job["verb"]);
            Until(() => Record()?["skipped"] is JArray { Count: > 0 });
            return (string)Record()["skipped"][0]["reason"];
        }

        static JObject Move(string cell, string plant, double x, double z) =>
            new JObject { ["type"] = "plant.move", ["cell"] = cell, ["plantId"] = plant, ["position"] = new JObject { ["x"] = x, ["z"] = z } };

        long Wood() => Torlavex.Play.Materials.WoodNow(session.World, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Torlavex.Play.GameplayConfig.WorldValues(session.World));

        /// <summary>Gives a world the wood its fences take, as a player gets it: every tree the site maps, razed.</summary>
        public static void RazeMappedTrees(string url, string worldNamespace)
        {
            var rules = new SitePlayRuleTests(url);
            try
            {
                rules.Open(worldNamespace);
                // The harness selects and fences many hexes at once: God Mode, as the Dev panel turns it on.
                Assert.Equal((true, null), rules.Submit(new JObject { ["type"] = "progression.god", ["on"] = true }));
                foreach (var (cell, id) in rules.MappedTrees().ToList())
                    Assert.Equal((true, null), rules.Submit(new JObject { ["type"] = "raze", ["cell"] = cell, ["plantId"] = id }));
                Assert.True(rules.Wood() > 0);
            }
            finally { rules.Dispose(); }
        }

        SitePlayRuleTests(string url) : base(url) { }

        // A tree the site maps, standing in the seeded world: its hex and id.
        (string cell, string id) MappedTree() => MappedTrees().First();

        IEnumerable<(string cell, string id)> MappedTrees() => ((JObject)session.World["cells"]).Properties()
            .SelectMany(cell => Trees(cell.Name).Where(tree => (bool?)tree["preExisting"] == true).Select(tree => (cell.Name, (string)tree["id"])));

        JObject[] Trees(string cell) => Plants(cell, "trees");
        JObject[] Covers(string cell) => Plants(cell, "groundCovers");
        JObject[] Plants(string cell, string list) =>
            (session.World["cells"]?[cell]?["plants"]?[list] as JArray)?.OfType<JObject>().ToArray() ?? Array.Empty<JObject>();
    }
}

namespace Torlavex.Tests
{
    // Job 19: the selected hexes are drawn by the game's MarkMesh, a fill with an edge line round it; both face the same
    // way, so back-face culling keeps the line and the fill of the same hex.
    [Collection(Game.InProcess)]
    public sealed class SelectionMarkTests
    {
        [Fact]
        public void A_selected_hexs_edge_line_faces_the_same_way_as_its_fill()
        {
            var cell = new Torlavex.World.SiteData.Cell { index = "c", boundary = new List<Torlavex.World.SiteData.Point>() };
            for (var k = 0; k < 6; k++)
                cell.boundary.Add(new Torlavex.World.SiteData.Point { x = 10f * Mathf.Cos(k * Mathf.PI / 3f), z = 10f * Mathf.Sin(k * Mathf.PI / 3f) });
            var marks = new MarkMesh();
            marks.Hex(cell, p => new Vector3(p.x, 0f, p.y), Color.white, Color.black, 0.5f);
            var mesh = marks.Finish("hex");
            var v = mesh.vertices;
            var t = mesh.triangles;
            // The up component of each triangle's winding normal: all fill and edge triangles share its sign.
            var ups = Enumerable.Range(0, t.Length / 3).Select(i =>
            {
                Vector3 a = v[t[3 * i]], b = v[t[3 * i + 1]], c = v[t[3 * i + 2]];
                return Math.Sign((b.z - a.z) * (c.x - a.x) - (b.x - a.x) * (c.z - a.z));
            }).ToArray();
            Assert.Equal(18 * 3 + 18 * 2, ups.Length);
            Assert.Single(ups.Distinct());
        }
    }

    // The shade view of the selected and hovered trees (SelectionOverlay.UpdateShadeView): with every slot taken, a
    // new crown listed first takes a slot no longer wanted, and the crowns still wanted keep their fade.
    [Collection(Game.InProcess)]
    public sealed class ShadeViewTests
    {
        [Fact]
        public void A_crown_still_wanted_keeps_its_fade_when_a_new_crown_joins_a_full_shade_view()
        {
            var shade = new Torlavex.Vegetation.ShadeView();
            var crowns = Enumerable.Range(0, Torlavex.Vegetation.ShadeView.MaxTargets)
                .Select(i => new Torlavex.Vegetation.ShadeView.Target("tree-" + i, Vector3.zero, 2f, 1f, 1f)).ToList();
            shade.SetWanted(crowns);
            shade.Settle();
            float full = shade.FadeOf("tree-0");
            Assert.True(full > 0f);
            var kept = crowns.Take(crowns.Count - 1).ToList();
            shade.SetWanted(kept.Prepend(new Torlavex.Vegetation.ShadeView.Target("new", Vector3.zero, 2f, 1f, 1f)).ToList());
            Assert.All(kept, crown => Assert.Equal(full, shade.FadeOf(crown.Key)));
        }
    }

    // Job 25's cows: an imported cow mesh is skinned by CowModel.Weight, where the tail below its middle joint
    // follows the lower tail bone, so the tail bends at that joint.
    [Collection(Game.InProcess)]
    public sealed class CowSkinTests
    {
        [Fact]
        public void A_vertex_of_the_lower_tail_is_bound_to_the_lower_tail_bone()
        {
            var layout = Torlavex.Live.CowLayout.Model;
            var below = layout.TailRoot + layout.TailMidOffset + new Vector3(0f, -0.18f, 0f);
            var weight = Torlavex.Live.CowModel.Weight(below, layout);
            Assert.Equal(Torlavex.Live.CowLayout.TailMid, weight.boneIndex0);
        }
    }
}
