using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using Xunit;
using static Torlavex.Tests.Sessions;

namespace Torlavex.Tests
{
    // The site's features as a player meets them: Player (the scene's camera and SiteBootstrap, the frame loop)
    // against the authority stand-in, driven by the game's own self-test harness from where a player starts
    // each job (its key, its button's handler, the landing). Each test asserts the job's result: the world the
    // authority sent back, the file written, the screen that opened. Each run keeps a per-user folder of its own.
    public sealed class SiteFeatureJobTests : IClassFixture<AuthorityTests.Server>
    {
        readonly AuthorityTests.Server server;

        public SiteFeatureJobTests(AuthorityTests.Server server) => this.server = server;

        // One run of the game on a site with one self-test flag, until a line that starts with `until` is printed.
        Game Play(string until, string home, params string[] arguments) =>
            Game.SelfTest(until, new[] { "-authority", server.Url }.Concat(arguments).ToArray(), home: home);


        [Fact]
        public void Decorate_places_a_picnic_table_that_the_authority_keeps_in_its_hex()
        {
            // Decorate mode (what O turns on), the catalogue's picnic table in hand, a click in the field
            // (a world of its own: the other decor runs take the same open area).
            var run = Play("decor stack: the picnic table is drawn", null, "-world", "test/decorStack", "-site", "pacific-flight", "-selfTest", "-decorStackTest");
            run.AssertPassed("decor stack: the picnic table is placed in hex", "decor stack: the picnic table is drawn");
        }

        // A plinth stands on its foundation from the model library, and a hale's ghost on a slope shows its own.
        [Fact]
        public void Decorate_stands_a_plinth_and_a_hales_ghost_on_their_foundations()
        {
            var run = Play("the ghost of hale on a slope shows its foundation", null, "-world", "test/decorFoundation", "-site", "pacific-flight", "-selfTest", "-decorFoundationTest");
            run.AssertPassed("plinth on flat has its foundation", "the ghost of hale on a slope shows its foundation");
        }

        [Fact]
        public void K_opens_the_Skills_page_on_the_default_skill_tree_with_the_points_its_levels_give()
        {
            var run = Play("the page shows one branch, Fencing", null, "-site", "pacific-flight", "-selfTest", "-skillsTest");
            run.AssertPassed("K opens the Skills page at the start's window", "the local skill tree loads from the default config",
                "250 XP is level 3 with 2 points", "the level-up toast", "K opens the Skills page", "the page shows one branch, Fencing");
        }

        [Fact]
        public void The_mission_card_shows_the_worlds_current_mission_of_the_six()
        {
            // A run with nothing to do but its closing checks, which read the mission card.
            var run = Game.Play(new[] { "-authority", server.Url, "-site", "pacific-flight", "-selfTest", "-decorTest" });
            run.AssertPassed("the mission card holds only the mission, no status line (2 texts: Mission | Plant a native species)",
                "the mission card's bar shows the missions done and the current one (0 done, 0 now, of 6; step 0;");
        }

        [Fact]
        public void The_statistics_start_the_projects_history_and_draw_its_charts()
        {
            var run = Play("the Overview draws both charts", null, "-site", "pacific-flight", "-selfTest", "-graphsTest");
            run.AssertPassed("project history starts (ok)", "the Overview draws both charts after the first open");
        }

        [Fact]
        public void A_time_lapse_camera_placed_from_Photo_Mode_is_kept_by_the_authority_and_saves_its_first_frame()
        {
            var run = Play("desktop: scaled time runs again after Esc", null, "-site", "pacific-flight", "-selfTest", "-photoModeTest", "-photoMode");
            run.AssertPassed("desktop: Time-lapse asks for a position (placing)", "desktop: Confirm says \"Camera is set.\"");
            // The camera is a decoration the authority keeps.
            Assert.DoesNotContain(run.Lines, l => l.line.StartsWith("SiteController: the authority refused decor.place"));
            const string saved = "TimelapseRecorder: saved first frame ";
            var frame = run.Lines.Select(l => l.line).LastOrDefault(l => l.StartsWith(saved));
            Assert.NotNull(frame);
            Assert.True(File.Exists(frame.Substring(frame.IndexOf(" -> ", StringComparison.Ordinal) + 4)), frame);
        }

        [Fact]
        public void Then_and_now_keeps_the_first_arrivals_photo_and_opens_on_a_later_one()
        {
            var home = Game.NewFolder("home");
            var run = Play("the view opens on \"then\"", home, "-selfTest", "-thenNowTest", "-thenNow", "on");
            run.AssertPassed("the first arrival saved first.jpg and photo.json", "no view opens at the first arrival",
                "the view opens after a later arrival's landing", "the view opens on \"then\"");
            Assert.True(File.Exists(Path.Combine(home, "unity3d", "Torlavex", "Torlavex", "then-now", "pacific-flight", "first.jpg")));
        }

        [Fact]
        public void The_backyard_tutorial_restarts_at_step_one_and_a_selected_start_hex_ends_the_step()
        {
            var run = Play("selecting the start hex ends step 1", null, "-site", "backyard", "-selfTest", "-tutorialPlayTest");
            run.AssertPassed("Restart gives step 1", "Aunty's card shows in the tutorial world", "selecting the start hex ends step 1");
        }

        // Pots (Decorate): a catalogue pot placed in a hex, then a flower hosted on the pot's first spot, both kept by the authority,
        // the flower's foot drawn on the soil over the pot's drawn foot (the pot's placeholder model, pots.gltf).
        [Fact]
        public void Decorate_sets_a_flower_in_a_pot_that_the_authority_keeps()
        {
            var run = Play("pua-kala's foot stands on the terracotta-pot's soil", null, "-site", "pacific-flight", "-selfTest", "-flowerPotsTest");
            run.AssertPassed("the catalog's pots (terracotta-pot, low-bowl-pot, small-pot)", "the authority holds pua-kala in the terracotta-pot (no refusal)",
                "pua-kala's foot stands on the terracotta-pot's soil");
        }

        // Rest (Decorate): a bench placed by click on a gentle slope rests on its underside (stand.restCm), tilted as the ground asks.
        [Fact]
        public void Decorate_rests_a_bench_on_a_gentle_slope_tilted_as_its_ground_asks()
        {
            var run = Play("the bench on the gentle slope: it tilts as its ground asks", null, "-site", "pacific-flight", "-selfTest", "-decorRestTest");
            run.AssertPassed("the bench on the gentle slope: one click places it", "the bench on the gentle slope: it touches the surface",
                "the bench on the gentle slope: it tilts as its ground asks");
        }

        // Ribbons: the site's mapped kiawe draws from the library's close kiawe and its bake, so the ribbon
        // test finds a tree to tie on (the tie itself is a press on the tree's line, by pointer).
        [Fact]
        public void Ribbons_find_a_drawn_tree_on_the_site_to_tie_a_ribbon_on()
        {
            var run = Play("the world has a tree that draws", null, "-site", "pacific-flight", "-selfTest", "-ribbonTest");
            run.AssertPassed("the site draws ribbons (RibbonView)", "the world has a tree that draws, to tie a ribbon on");
        }

        // Orchids: the mapped kiawe's bark (the placeholder bake's shell) takes an orchid where it is clicked, within
        // the tree's band, and the authority keeps it (a world of its own: the other decor runs take the same trees).
        [Fact]
        public void Decorate_sets_orchids_on_a_mapped_kiawes_bark_at_the_heights_clicked()
        {
            const string last = "a click on the kiawe's bark at 275 degrees, 0.9 m up places the orchid";
            var run = Play(last, null, "-world", "test/orchids", "-site", "pacific-flight", "-selfTest", "-orchidPlaceTest");
            run.AssertPassed("orchid place: the map holds a kiawe with bark", "the orchid goes at the height clicked on the kiawe's bark at 35 degrees", last);
        }

        // Stumps: a kiawe grown and razed leaves its trunk, drawn as the blank stump bake with the seat its
        // StumpSurfaces entry cuts, which a plant on the trunk takes (the planting itself is pressed by pointer).
        [Fact]
        public void A_razed_kiawes_trunk_is_drawn_as_a_stump_with_a_seat_to_plant_on()
        {
            var run = Play("trunk ", null, "-world", "test/trunkPlant", "-site", "pacific-flight", "-selfTest", "-trunkPlantTest");
            run.AssertPassed("the kiawe reached stage 4");
            Assert.Contains(run.Lines, l => l.line.StartsWith("SelfTest PASS: trunk ") && l.line.EndsWith(" is drawn with a seat"));
        }

        // Rest: a bench's seats face its front (Decor/looks.json seat turn), and a picnic table's two benches face the table;
        // the Sit Down chip shows only near a seat, never in decoration mode nor well outside its reach.
        [Fact]
        public void A_bench_seats_its_sitter_facing_its_front_and_a_picnic_tables_benches_face_the_table()
        {
            var run = Play("each bench faces the table", null, "-site", "pacific-flight", "-selfTest", "-restTest");
            run.AssertPassed("a bench's sitter faces its front (120)", "a picnic table has a bench on each side (2)", "each bench faces the table (east 270, west 90)",
                "decoration mode has no Sit Down", "no Sit Down well outside the seat's reach");
        }

        // The backyard's open field: the camera pans within the stewardship outline, both gates stand open and the walk
        // passes through the back gate (site.json stewardshipBoundary and animalObstacles, SiteOverrides/backyard.json gates).
        [Fact]
        public void The_backyards_open_field_keeps_the_camera_in_its_outline_and_opens_both_gates_to_walk_through()
        {
            var run = Play("after the travel: the walk passes through the open back gate", null, "-site", "backyard", "-selfTest", "-fieldOpenTest");
            run.AssertPassed("after the travel: the camera keeps within the stewardship outline (4 of 4 points)",
                "after the travel: both gates stand open (4 leaves at 1.00)", "after the travel: the walk passes through the open back gate");
        }
    }

    // The site's wildlife as a player watches it (the first arrivals whose photo Then/Now keeps, the owl over the
    // site), through the game's own flight schedules: pure functions of the time, the perches and the camera.
    [Collection(Game.InProcess)]
    public sealed class SiteWildlifeTests
    {
        [Fact]
        public void The_owl_flies_to_another_perch_every_leg()
        {
            var perches = new[] { new Vector3(-20, 0, 0), new Vector3(20, 0, 0), new Vector3(0, 0, 25) }
                .Select(p => new Torlavex.Live.OwlFlight.Perch(p, Torlavex.Live.OwlFlight.PerchKind.Tree)).ToList();
            Vector3? before = null;
            for (int leg = 0; leg < 100; leg++)
            {
                // Near a leg's end the owl sits on that leg's perch (its flight and any sortie are over).
                var at = Torlavex.Live.OwlFlight.Pose((leg + 1) * Torlavex.Live.OwlFlight.Leg - 1.5f, perches, Vector3.zero, (x, z) => 0f, 1f / 60f).position;
                Assert.Contains(perches, p => p.position == at);
                Assert.False(before == at, $"leg {leg} keeps the owl on the perch of leg {leg - 1}");
                before = at;
            }
        }

        [Fact]
        public void A_first_arrival_flies_in_from_one_side_of_the_view_and_away_to_the_other()
        {
            var camera = new GameObject("Camera").AddComponent<Camera>();
            try
            {
                camera.transform.position = new Vector3(0, 2, -10);
                var perch = new Vector3(0, 0, 10);
                foreach (uint seed in new uint[] { 2, 3 })
                {
                    // Species 0 is a bird; the seed's lowest bit picks the side it comes from.
                    var plan = Torlavex.Live.FirstArrivals.Plan(0, seed, perch, camera);
                    Assert.NotNull(plan);
                    float from = Vector3.Dot(plan.Value.from - perch, camera.transform.right);
                    float away = Vector3.Dot(plan.Value.away - perch, camera.transform.right);
                    Assert.True(from * away < 0, $"seed {seed}: in from {from:0.0} m and away to {away:0.0} m on the same side");
                }
            }
            finally { UnityEngine.Object.DestroyImmediate(camera.gameObject); }
        }
    }

    // The rules under the site's features that a player run does not reach under the engine stand-in (their
    // dialogs are pressed by pointer, their trees are not drawn): the plan map's flags, the starting map's offer,
    // the mission steps and the ribbons, judged by the authority stand-in with the game's rules, through the
    // game's own WorldSession; each test has a world of its own (its namespace) on the shared stand-in.
    [Collection(Game.InProcess)]
    public sealed class SiteFeatureRuleTests : SessionTests, IClassFixture<AuthorityTests.Server>
    {
        public SiteFeatureRuleTests(AuthorityTests.Server server) : base(server.Url) { }

        [Fact]
        public void Plan_map_flags_are_placed_moved_refused_on_a_taken_or_unknown_hex_and_taken_down()
        {
            Open("t4/flags");
            Assert.Equal((true, null), Submit(PlanFlags.Place(1, Centre)));
            Assert.Equal((true, null), Submit(PlanFlags.Place(2, Beside)));
            Assert.Equal((false, "hex-flagged"), Submit(PlanFlags.Place(2, Centre)));
            Assert.Equal((false, "no-hex"), Submit(PlanFlags.Place(3, "8d5d1000bc739bf")));
            Assert.Equal((false, "flag-number"), Submit(PlanFlags.Place(PlanFlags.Max + 1, Grassy)));
            // A press on another hex with flag 1 moves it there.
            Assert.Equal((true, null), Submit(PlanFlags.Place(1, Grassy)));
            Assert.Equal((true, null), Submit(PlanFlags.Remove(2)));
            Assert.Equal((false, "no-flag"), Submit(PlanFlags.Remove(2)));
            Assert.Equal(new[] { new PlanFlags.Flag(1, Grassy) }, PlanFlags.Of(session.World));
        }

        [Fact]
        public void A_new_world_offers_its_starting_maps_until_one_is_chosen_or_the_first_edit()
        {
            Open("t4/start-map-chosen");
            Assert.True(Offered(), "a new world of a site with starting maps offers them");
            Assert.Equal((true, null), Submit(new JObject { ["type"] = "start-map.choose", ["map"] = site.startMaps[1].id }));
            Assert.Equal(site.startMaps[1].id, (string)session.World["startMap"]);
            Assert.False(Offered(), "a chosen map closes the offer");
            session.Dispose();

            Open("t4/start-map-edited");
            Assert.True(Offered());
            Assert.Equal((true, null), Submit(new JObject { ["type"] = "plant", ["cell"] = Centre, ["species"] = "pili", ["placement"] = "random" }));
            Assert.False(Offered(), "the first edit closes the offer");
            Assert.Null(session.World["startMap"]);
        }

        [Fact]
        public void A_ribbon_is_tied_on_a_tree_kept_by_the_authority_refused_off_a_tree_and_untied()
        {
            Open("t4/ribbons");
            var (cell, tree) = WorldCells.Of(session.World).SelectMany(pair => ((pair.Value?["plants"]?["trees"] as JArray)?.OfType<JObject>()
                ?? Enumerable.Empty<JObject>()).Select(plant => (cell: pair.Key, id: (string)plant["id"]))).First();
            var ribbon = new Ribbons.Ribbon("blue", "lei", "Makana");
            Assert.Equal((true, null), Submit(Ribbons.Action(cell, tree, ribbon)));
            Assert.Equal(ribbon, Ribbons.Of(session.World, tree));
            Assert.Equal((false, "ribbon-no-plant"), Submit(Ribbons.Action(cell, "no-such-plant", ribbon)));
            Assert.Equal((true, null), Submit(Ribbons.Action(cell, tree, null)));
            Assert.Null(Ribbons.Of(session.World, tree));
        }

        // RibbonMesh's cloth ribbon under a back-face-culling material: each triangle's front (clockwise, Unity's
        // rule) must face the way its normals point, the ring's and both wrappers' as the knot's and the tails'.
        [Fact]
        public void A_cloth_ribbons_triangles_face_the_way_their_normals_point()
        {
            var mesh = new Mesh();
            Torlavex.Live.RibbonMesh.Build(mesh, "cloth", "blue", 0.15f, 1f, 0f);
            var (v, n, t) = (mesh.vertices, mesh.normals, mesh.triangles);
            for (int i = 0; i < t.Length; i += 3)
                Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), n[t[i]] + n[t[i + 1]] + n[t[i + 2]]) > 0,
                    $"triangle {i / 3} of {t.Length / 3} faces against its normals");
        }

        // The mission step (Hud.Tooltips's card and dialog) as the game's rule reads it off the authority's world.
        [Fact]
        public void The_missions_skip_to_the_fence_step_once_a_fence_closes_and_on_to_the_planting_in_it()
        {
            Open("t4/missions");
            Assert.Equal(0, SiteRules.MissionStep(session.World, site));
            // The wood for three fence lines, from razing three of the site's mapped trees.
            foreach (var cell in WorldCells.Of(session.World).Where(pair => (pair.Value?["plants"]?["trees"] as JArray)?.Count > 0).Select(pair => pair.Key).Take(3).ToList())
                Assert.Equal((true, null), Submit(new JObject { ["type"] = "raze", ["cell"] = cell, ["filter"] = "all" }));
            // A third hex beside both: the three fence lines close a loop.
            var (centre, beside) = (site.CellsByIndex[Centre], site.CellsByIndex[Beside]);
            float Apart(SiteData.Cell a, SiteData.Cell b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
            float step = Apart(centre, beside);
            var third = site.CellsByIndex.Values.First(c => c != beside && Math.Abs(Apart(c, centre) - step) < 0.1f * step && Math.Abs(Apart(c, beside) - step) < 0.1f * step).index;
            foreach (var (from, to) in new[] { (Centre, Beside), (Beside, third), (third, Centre) })
                Assert.Equal((true, null), Submit(new JObject { ["type"] = "fence.connect", ["from"] = from, ["to"] = to }));
            Assert.Equal(3, SiteRules.MissionStep(session.World, site));
            Assert.Equal((true, null), Submit(new JObject { ["type"] = "plant", ["cell"] = Grassy, ["species"] = "pili", ["placement"] = "random" }));
            Assert.Equal(4, SiteRules.MissionStep(session.World, site));
        }


        // The dialog's own rule (Hud.TickStartMapChoice) over what the session holds.
        bool Offered() => Hud.StartMapChoiceOpen(session.StartMapOpen, session.Generation, session.EditRevision, session.World["startMap"] != null);
    }
}
