/*
 * Runs one coroutine step of the player self-test that checks potted plants against both the
 * game's authority state and what the view draws. It places pots on a ring of open hexes, plants a
 * tree or a flower in each with the pot as host, and checks seed spending, drawn placement and
 * starting size. It then waits past one stage time by rule time and compares each tree's stage as
 * computed from the authority's hex with the size the view draws. Finally it moves a terracotta
 * pot holding a koaia and checks that one action carries both, keeping the planting time, stage
 * and seed counts. The animals stay frozen from after the bootstrap until the end, so hexes change
 * only through the test's own orders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        // --- Potted plants ----------------------------------------------
        //
        // Places the catalog's pots near the player, puts a tree or a flower in each
        // (the plant takes the pot as its host), checks the seed it spends and where
        // the view draws it, opens time by one stage beat and reads the stage back
        // through the authority and the view, then moves a potted koaia to another
        // hex and checks that it keeps its planting time, its size and its seeds.
        private IEnumerator PottedPlantsTest()
        {
            // These start as null because the local functions below capture them, and C# needs a
            // captured local definitely assigned wherever such a function is called; each must
            // hold its real value before any helper that reads it runs.
            string[] pots = null;
            string[] trees = null;
            string[] catalogPots = null;
            string[] capTwo = null;
            string[] surveyed = null;
            string[] plants = null;
            long growBy = 0;
            SiteController controller = null;
            WorldView view = null;
            (string pot, string plant, SiteData.Cell cell, long potN, long plantN) moving;

            // Reads the seeds of the species the bank holds to plant; an unknown species simply
            // reads as empty.
            int Seeds(string species)
            {
                return (int)JobSchedule.PlantableSeeds(controller.SeedBank, species, 0, 0);
            }

            // Snapshots the decorations of a hex from the authority's world into an array, so
            // later filters do not see changes made while the test yields.
            JObject[] ItemsIn(SiteData.Cell hex)
            {
                return Decor.Items(Net.WorldCells.Hex(controller.World, hex.index)).ToArray();
            }

            long RuleNow() { return FallenTrees.RuleTime(controller.World); }

            // The decoration actions are applied once the session has nothing pending.
            IEnumerator WaitApplied() { return WaitFor(() => controller.Session.Pending.Count == 0, 10f); }

            // The drawn height of item n, 0 while it is not drawn.
            float DrawnHeight(string index, long n) { return view.Decor.DrawnBounds(index, n) is { } drawn ? drawn.size.y : 0f; }

            // True only for a catalog entry whose kind is "pot" and whose specimen matches
            // exactly.
            bool InCatalog(string specimen)
            {
                return Decor.Entries.Any(entry => entry.Kind == "pot" && entry.Id == specimen);
            }

            bool IsSpecies(string species)
            {
                return controller.Catalog.Get(species) != null;
            }

            // Waits on every tree and every surveyed species reaching at least 2 seeds; trees are
            // seeded 8 and surveyed species 2, so the threshold holds for both once the debug
            // grants land.
            bool SeedsArrived()
            {
                return trees.All(species => Seeds(species) >= 2)
                    && surveyed.All(species => Seeds(species) >= 2);
            }

            bool HasSeeds(string species) { return Seeds(species) >= 2; }

            string SeedsText(string species) { return species + " " + Seeds(species); }

            // Pairs one pot with every plant, so three pots and three plants give nine (pot,
            // plant) pairs.
            IEnumerable<(string pot, string plant)> PairsFor(string pot)
            {
                return plants.Select(plant => (pot: pot, plant: plant));
            }

            // Finds the placed plant by its "n" in the hex's current items and returns its
            // "plantedAt" token, or null if the item is gone.
            JToken PlantedAt((string pot, string plant, SiteData.Cell cell, long potN, long plantN) placement)
            {
                return ItemsIn(placement.cell)
                    .FirstOrDefault(item => (long?)item["n"] == placement.plantN)?["plantedAt"];
            }

            long ToLong(JToken token) { return (long)token; }

            // Rule time counts in the same units as plantedAt, so this turns true once the
            // authority's clock reaches the planting time plus one stage and its margin.
            bool StageDue() { return RuleNow() >= growBy; }

            // A cap-2 tree counts only outside the small pot, matching the rule below that small
            // pots keep every tree at size 1.
            bool CapTwoTree((string pot, string plant, SiteData.Cell cell, long potN, long plantN) placement)
            {
                return capTwo.Contains(placement.plant) && placement.pot != "small-pot";
            }

            float HeightOf((string pot, string plant, SiteData.Cell cell, long potN, long plantN) placement)
            {
                return DrawnHeight(placement.cell.index, placement.plantN);
            }

            // The null-conditional reads make a null item return false instead of throwing.
            bool IsPottedKoaia(JObject item)
            {
                return (string)item?["item"] == "potted-plant" && (string)item?["species"] == "koaia";
            }

            bool IsPotOrKoaia(JObject item)
            {
                return (string)item?["item"] == "terracotta-pot" || IsPottedKoaia(item);
            }

            // A live start can take longer than one scene watch; this is only the
            // bootstrap, every later wait keeps the ordinary watch.
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            // Polls each frame until the view's world, the interface and the controller exist, or
            // until the longer offline-start deadline passes, whichever comes first.
            while ((bootstrap.View?.World == null || bootstrap.Interface == null
                || bootstrap.Controller == null) && Time.realtimeSinceStartup < deadline)
                yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                "the site and its interface loaded");
            // Exits before the animals are frozen, so nothing needs undoing on this path.
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;
            Hud hud = bootstrap.Interface;
            controller = bootstrap.Controller;
            SiteData site = bootstrap.Site;
            view = bootstrap.View;

            // Freeze the animals so no hex changes while the pots are checked.
            yield return SetAnimalsFrozen(true, "potted plants");
            yield return Frames(SwayMaskLayer);

            pots = new[] { "terracotta-pot", "low-bowl-pot", "small-pot" };
            trees = new[] { "koaia", "acacia-koa" };
            // Collected only to show the catalog's actual pot names in the check message when one
            // of the three expected pots is missing.
            catalogPots = Decor.Entries
                .Where(entry => entry.Kind == "pot").Select(entry => entry.Id).ToArray();
            Check(pots.All(InCatalog), "the catalog has the three pots ("
                + string.Join(", ", catalogPots) + ")");
            Check(Decor.Entries.Any(entry => entry.Kind == "flower")
                && !DecorLooks.LookOf("anthurium").Trails, "anthurium is an upright flower of the catalog");

            // The species whose pot cap is 2; those that are not among the trees are
            // surveyed too.
            capTwo = Decor.Entries.FirstOrDefault(entry => entry.Id == "potted-plant")?.StageCaps
                ?.Where(cap => cap.Value == 2)
                .Select(cap => cap.Key).OrderBy(species => species, StringComparer.Ordinal).ToArray()
                ?? new string[0];
            // Surveyed species are the cap-2 species other than koaia and acacia-koa; each gets
            // one terracotta pot of its own so every cap-2 tree is checked for its size-2 height.
            surveyed = capTwo.Except(trees).ToArray();
            Check(capTwo.Contains("koaia") && !capTwo.Contains("acacia-koa"),
                "the koaia's pot cap is 2 and the koa's is not (cap 2: "
                + string.Join(", ", capTwo) + ")");
            Check(trees.Concat(surveyed).All(IsSpecies),
                "the potted trees are species of the catalog ("
                + string.Join(", ", trees.Concat(surveyed)) + ")");
            // Each tree is planted once per pot, three times in all, so 8 seeds leave 5; surveyed
            // species are planted once, so 2 leave 1.
            foreach (string species in trees)
                controller.DevAction(new JObject
                    { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 8 });
            foreach (string species in surveyed)
                controller.DevAction(new JObject
                    { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 2 });
            // The debug grants apply asynchronously, so this waits up to 10 seconds for the counts
            // before the checks read them.
            yield return WaitFor(SeedsArrived, 10f);
            Check(trees.All(HasSeeds), string.Format(
                "the pouch holds seeds of the koaia and koa (koaia {0}, koa {1})",
                Seeds("koaia"), Seeds("acacia-koa")));
            Check(surveyed.All(HasSeeds),
                "the pouch holds seeds of each other tree whose cap is 2 ("
                + string.Join(", ", surveyed.Select(SeedsText)) + ")");

            // The open area's center later serves as the empty target hex for the move, so the
            // pots are kept off it.
            SiteData.Cell center = OpenArea();
            Check(center != null, "found an open area");
            // The animals are already frozen here, so they must be released before leaving.
            if (center == null)
            {
                yield return SetAnimalsFrozen(false, "potted plants");
                yield break;
            }
            // Anthurium is the only flower; every other plant is treated as a tree that takes a
            // species and spends a seed.
            plants = trees.Append("anthurium").ToArray();
            // For example, with one surveyed species this gives nine catalog pairs plus one
            // terracotta pair, ten in all, each needing its own hex.
            List<(string pot, string plant)> pairs = pots
                .SelectMany(PairsFor).Concat(surveyed.Select(species => (pot: "terracotta-pot", plant: species))).ToList();
            // Takes the hexes within 3 of the center minus those within 1, so the center and its
            // neighbours stay free, and sorts them by x then z so each pair lands on the same hex
            // from run to run.
            List<SiteData.Cell> hexes = HexSelection.Brush(center, 3, site)
                .Except(HexSelection.Brush(center, 1, site)).OrderBy(hex => hex.x)
                .ThenBy(hex => hex.z).ToList();
            Check(hexes.Count >= pairs.Count, string.Format("open hexes for the pots ({0} wanted, {1} found)",
                pairs.Count, hexes.Count));
            List<(string pot, string plant, SiteData.Cell cell, long potN, long plantN)> placed =
                new List<(string pot, string plant, SiteData.Cell cell, long potN, long plantN)>();
            int next = 0;
            foreach ((string pot, string plant) pair in pairs)
            {
                // If the ring holds fewer hexes than pairs, the remaining pairs are skipped after
                // the failed count check above.
                if (next >= hexes.Count) break;
                SiteData.Cell cell = hexes[next++];
                // The pot goes to the hex's local origin with no turn; the submit waits on the
                // authority before the item is looked up.
                controller.Submit(new JObject { ["type"] = "decor.place",
                    ["cell"] = cell.index, ["item"] = pair.pot, ["palette"] = 0,
                    ["x"] = 0, ["z"] = 0, ["yaw"] = 0 }, null, true);
                yield return WaitApplied();

                JObject potItem = ItemsIn(cell).FirstOrDefault(item => (string)item["item"] == pair.pot);
                // Without a pot whose "n" reads as an integer there is no host to plant into, so
                // the pair is reported and skipped.
                if (potItem == null || !Decor.IsInt(potItem["n"], out long potN))
                {
                    Check(false, "the " + pair.pot + " stands in its hex (hex " + cell.index + ", "
                        + controller.LastProblem + ")");
                    continue;
                }

                // A hex holds a single placement, so the plant takes the pot as its host.
                bool tree = pair.plant != "anthurium";
                // The plant names the pot's "n" as host and spot 0, which is the spot whose height
                // is checked against the drawn foot below; trees go in as "potted-plant" with
                // their species, the flower under its own name.
                JObject order = new JObject { ["type"] = "decor.place", ["cell"] = cell.index,
                    ["item"] = tree ? "potted-plant" : pair.plant, ["palette"] = 0,
                    ["yaw"] = 200, ["host"] = potN, ["spot"] = 0 };
                if (tree) order["species"] = pair.plant;
                int seedsBefore = tree ? Seeds(pair.plant) : 0;
                // Snapshots the problem counter so any refusal raised by this one order shows as a
                // changed sequence number.
                int problems = controller.ProblemSequence;
                controller.Submit(order, null, true);
                yield return WaitApplied();

                JObject plantItem = ItemsIn(cell).FirstOrDefault(item =>
                    (string)item["item"] == (tree ? "potted-plant" : pair.plant) && (long?)item["host"] == potN);
                Check(plantItem != null && controller.ProblemSequence == problems,
                    "the authority holds " + pair.plant + " in the " + pair.pot + " ("
                    + (controller.ProblemSequence != problems ? controller.LastProblem : "no refusal") + ")");
                // Only plants the authority accepted and that carry an integer "n" are kept for
                // the time and move checks.
                if (plantItem == null || !Decor.IsInt(plantItem["n"], out long plantN)) continue;
                placed.Add((pair.pot, pair.plant, cell, potN, plantN));
                // Gives the view frames to build the plant before its drawn state is read.
                yield return Frames(20);

                if (tree)
                {
                    // Planting spends exactly one seed, so the count must drop by one from the
                    // snapshot taken before the order.
                    Check(Seeds(pair.plant) == seedsBefore - 1, string.Format(
                        "the {0} in the {1} spends one seed ({2} before, {3} after)",
                        pair.plant, pair.pot, seedsBefore, Seeds(pair.plant)));
                    GameObject prefab = view.Decor.Models?.SpeciesPrefab(pair.plant);
                    bool canDraw = PlantVisual.CanDraw(pair.plant, prefab, view.Decor.PlantCopies);
                    Check(view.Decor.DrawsPlant(cell.index, plantN) == canDraw, string.Format(
                        "the view draws the {0} in the {1} when this device can draw it (can: {2}, draws: {3})",
                        pair.plant, pair.pot, canDraw, view.Decor.DrawsPlant(cell.index, plantN)));
                    Check(view.Decor.PlantSizeOf(cell.index, plantN) == 1, string.Format(
                        "the {0} in the {1} starts at size 1 ({2})",
                        pair.plant, pair.pot, view.Decor.PlantSizeOf(cell.index, plantN)));
                }

                Transform potRoot = view.Decor.RootOf(cell.index, potN);
                Transform plantRoot = view.Decor.RootOf(cell.index, plantN);
                // Without both roots and the pot's drawn bounds there is nothing to measure, so
                // the drawing checks for this pair are skipped.
                if (potRoot == null || plantRoot == null
                    || !(view.Decor.DrawnBounds(cell.index, potN, potRoot) is Bounds potBounds))
                {
                    Check(false, "the " + pair.pot + " and its " + pair.plant + " are drawn");
                    continue;
                }

                // The plant's expected foot height is the pot's first spot height above the pot's
                // lowest drawn point; the check allows 2 cm either way.
                DecorLooks.SpotPlace spot = DecorLooks.LookOf(pair.pot).Spots[0];
                float potFoot = potBounds.min.y;
                // The plant's foot rests on the soil's plane, measured along the pot's upright.
                float plantFoot = Vector3.Dot(plantRoot.position - potRoot.position, potRoot.up);

                Check(Mathf.Abs(plantFoot - (potFoot + spot.At.y)) < 0.02f, string.Format(
                    "the {0}'s foot stands on the {1}'s soil (its foot {2:F2} m, the soil {3:F2} m over the pot's foot)",
                    pair.plant, pair.pot, plantFoot - potFoot, spot.At.y));

                // The vertical offset between the drawn extent and the plant's root must stay
                // under 5 cm; the across distance and the tilts appear only in the message to help
                // read a failure.
                if (tree && view.Decor.PlantExtentOf(cell.index, plantN,
                    out Vector3 plantAt, out float plantHeight))
                {
                    Vector3 offset = plantAt - plantRoot.position;

                    Check(Mathf.Abs(offset.y) < 0.05f, string.Format(
                        "the drawn {0} stands at its place in the {1} ({2:F2} m from it; across {3:F2} m, the pot tilts {4:F1}°, the plant {5:F1}°)",
                        pair.plant, pair.pot, offset.y, new Vector2(offset.x, offset.z).magnitude,
                        Vector3.Angle(potRoot.up, Vector3.up), Vector3.Angle(plantRoot.up, Vector3.up)));
                    Check(plantHeight > 0.05f, string.Format("the drawn {0} in the {1} has a height ({2:F2} m)",
                        pair.plant, pair.pot, plantHeight));
                }
            }

            // ------ Time: one stage beat after the last planting -----------------------
            long lastPlanted = placed.Where(placement => placement.plant != "anthurium")
                .Select(PlantedAt).Select(ToLong).DefaultIfEmpty(RuleNow()).Max();
            // The stage time is 65 seconds of rule time, so growBy lies 67 seconds after the
            // latest planting; for example, a latest plantedAt of 10000 gives 77000. With no trees
            // placed, the current rule time stands in for the planting.
            growBy = lastPlanted + 65000L + 2000L;
            // Waits on the authority's rule clock rather than wall time, bounded by the ordinary
            // watch.
            yield return WaitFor(StageDue, WatchSeconds);
            Check(RuleNow() >= growBy, string.Format(
                "rule time passes one stage time after the last planting ({0:F0} s of {1} s)",
                (RuleNow() - lastPlanted) / 1000f, 65L));
            yield return Frames(10);

            // The stage each tree reached, read through the authority and the view.
            foreach (var (pot, plant, cell, _, plantN) in placed.Where(placement => placement.plant != "anthurium"))
            {
                // Trees in the small pot and the koa stay at size 1; every other tree should reach
                // 2 after one stage time.
                int wanted = pot == "small-pot" || plant == "acacia-koa" ? 1 : 2;
                JObject item = ItemsIn(cell).FirstOrDefault(entry => (long?)entry["n"] == plantN);
                // The stage is computed from the authority's current hex and item at the current
                // rule time, and -1 marks a plant no longer found, which always fails the check.
                int stage = item == null
                    ? -1
                    : Decor.PlantStage(
                        Net.WorldCells.Hex(controller.World, cell.index) as JObject,
                        item, RuleNow());

                Check(stage == wanted && view.Decor.PlantSizeOf(cell.index, plantN) == wanted, string.Format(
                    "the {0} in the {1} is at size {2} after one stage time (the rules: {3}, the view: {4})",
                    plant, pot, wanted, stage, view.Decor.PlantSizeOf(cell.index, plantN)));
            }

            // Each cap-2 tree drawn at size 2 must have a real height that stays within the
            // HighlightPeriod bound.
            foreach (var (_, plant, cell, _, plantN) in placed.Where(CapTwoTree))
            {
                Check(view.Decor.PlantSizeOf(cell.index, plantN) == 2
                    && DrawnHeight(cell.index, plantN) > 0.05f && DrawnHeight(cell.index, plantN) <= HighlightPeriod,
                    string.Format("a tree whose pot cap is 2 draws at most {0:F1} m tall at size 2 ({1}: size {2}, {3:F2} m)",
                        HighlightPeriod, plant, view.Decor.PlantSizeOf(cell.index, plantN),
                        DrawnHeight(cell.index, plantN)));
            }

            // The koaia's drawn height per pot.
            Dictionary<string, float> heights = placed.Where(placement => placement.plant == "koaia")
                .ToDictionary(placement => placement.pot, HeightOf);

            // Koaia appears in each pot once, so the pot keys are unique; the comparison runs only
            // when both pots hold a koaia and at least one has a drawn height, and the small pot's
            // koaia must then be at least 2 cm lower.
            if (heights.TryGetValue("small-pot", out float small) && heights.TryGetValue("terracotta-pot",
                out float large) && (small > 0f || large > 0f))
                Check(small > 0f && small < large - 0.02f, string.Format(
                    "the koaia in the small pot draws lower than the one in the terracotta pot ({0:F2} m and {1:F2} m)",
                    small, large));

            // Preview: each pot and its plant from one or two distances.
            if (CaptureDirectory != null && !Application.isBatchMode)
            {
                // Previews are saved only with a capture directory and outside batch mode; the
                // interface is hidden per pot so it stays out of each saved image.
                foreach (var (pot, plant, cell, potN, _) in placed)
                {
                    if (!(view.Decor.DrawnBounds(cell.index, potN, null) is Bounds bounds)) continue;
                    hud.SetInterfaceHiddenForTest(true);
                    Vector3 focus = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
                    Vector3 facing = Quaternion.Euler(0f, 35f, 0f) * Vector3.back;
                    // Surveyed species get only the distant shot, the catalog pairs both a close
                    // and a distant one.
                    float[] distances = surveyed.Contains(plant) ? new[] { 3f } : new[] { 1f, 3f };
                    foreach (float distance in distances)
                    {
                        // The camera looks at the top-centre of the pot's bounds from 35 degrees
                        // around the back direction, at the set distance.
                        AtEye(focus, facing, distance, bootstrap.GroundY(cell.x, cell.z));
                        yield return Frames(RibbonPerfCount);
                        yield return SaveWindow(string.Format("potted-plants-{0}-{1}-{2:F0}m", pot, plant, distance));
                    }
                    hud.SetInterfaceHiddenForTest(false);
                    yield return Frames(3);
                }
            }

            // ------ Move: the pot takes its koaia along -----------------------------
            moving = placed.FirstOrDefault(placement => placement.pot == "terracotta-pot" && placement.plant == "koaia");
            // When no terracotta koaia was placed, the default tuple has a null cell and the whole
            // move section is skipped.
            SiteData.Cell from = moving.cell;
            if (from != null)
            {
                bool zero = false;
                SiteData.Cell target = center;
                // The deep clone keeps the old hex as it stood before the move, so its koaia's
                // stage can later be recomputed as if the move had not happened.
                JObject hexBefore = Net.WorldCells.Hex(controller.World, from.index)?.DeepClone() as JObject;
                JObject koaiaBefore = Decor.Items(hexBefore).FirstOrDefault(IsPottedKoaia);
                Check(koaiaBefore != null && !ItemsIn(target).Any(),
                    "the koaia stands in the terracotta pot, and the target hex holds no decoration (pot in hex "
                    + from.index + ", target hex " + target.index + ")");
                // With the pouch at zero, any seed the move drew would show as a changed count or
                // a refused order instead of passing unnoticed.
                yield return SetPouchSeeds("koaia", 0, done => zero = done);

                int koaiaSeeds = Seeds("koaia");
                // Records the plantable count from the seed bank so the move can be shown to leave
                // it unchanged as well as the pouch count.
                long plantable = JobSchedule.PlantableSeeds(controller.SeedBank, "koaia", 0L, 0L);
                Check(zero, string.Format("the pouch holds no koaia seeds before the move (plantable {0}, in all {1})",
                    plantable, koaiaSeeds));
                controller.SetDecorMode(true);
                controller.SetDecorTool(DecorTool.Edit);
                yield return Frames(4);

                // The pot is selected, not the koaia; the move must carry the hosted plant along
                // with its host.
                controller.SelectDecorForTest(from.index, moving.potN);
                int actionsBefore = controller.DecorActionsSentForTest;
                int moveProblems = controller.ProblemSequence;
                // The move offset is the hex coordinate difference from the pot's hex to the
                // center; a false return means the plan was refused, with the reason in the check
                // message.
                bool planned = controller.MoveDecorForTest(new Vector2(target.x - from.x, target.z - from.z));
                Check(planned, "the move's plan takes the pot with its koaia to the target hex (hex "
                    + target.index + ", refusal " + controller.DecorMoveRefusal + ")");
                yield return WaitApplied();
                yield return Frames(10);

                // Pot and plant must travel as one action, so exactly one more decor action must
                // have been sent.
                Check(controller.DecorActionsSentForTest - actionsBefore == 1, string.Format("the move is one action ({0} sent)",
                    controller.DecorActionsSentForTest - actionsBefore));
                JObject movedPot = ItemsIn(target).FirstOrDefault(item => (string)item["item"] == "terracotta-pot");
                JObject movedKoaia = ItemsIn(target).FirstOrDefault(item =>
                    (string)item["item"] == "potted-plant" && (string)item["species"] == "koaia");
                Check(movedPot != null && movedKoaia != null
                    && (long?)movedKoaia["host"] == (long?)movedPot["n"]
                    && controller.ProblemSequence == moveProblems, string.Format(
                        "the authority holds the pot and its koaia in the target hex (hex {0}; {1}, {2}; {3})",
                        target.index, movedPot, movedKoaia,
                        controller.ProblemSequence != moveProblems ? controller.LastProblem : "no refusal"));

                // DeepEquals compares the tokens by value, so a rewritten plantedAt of the same
                // value still passes.
                Check(koaiaBefore != null && movedKoaia != null
                    && JToken.DeepEquals(movedKoaia["plantedAt"], koaiaBefore["plantedAt"]),
                    string.Format("the koaia keeps its plantedAt ({0} before, {1} after)",
                        koaiaBefore?["plantedAt"], movedKoaia?["plantedAt"]));

                long now = RuleNow();
                int stageAfter = movedKoaia != null
                    ? Decor.PlantStage(Net.WorldCells.Hex(controller.World, target.index) as JObject, movedKoaia, now)
                    : -1;
                // Both stages use the same rule time, so any difference comes only from the move
                // and not from time passing between the reads.
                int stageStayed = koaiaBefore != null ? Decor.PlantStage(hexBefore, koaiaBefore, now) : -1;
                // A missing or non-integer "n" gives -1, which cannot equal a stage of 2 or more.
                int? drawnSize = movedKoaia == null || !Decor.IsInt(movedKoaia["n"], out long movedN)
                    ? (int?)-1
                    : view.Decor.PlantSizeOf(target.index, movedN);
                Check(stageAfter >= 2 && stageAfter == stageStayed && drawnSize == stageAfter, string.Format(
                    "the koaia keeps the size it grew to before the move (2 or more; {0} in its new hex, {1} had it stayed, the view draws {2})",
                    stageAfter, stageStayed, drawnSize));

                // Both the pouch count and the seed bank's plantable count must be unchanged after
                // the move.
                Check(Seeds("koaia") == koaiaSeeds
                    && JobSchedule.PlantableSeeds(controller.SeedBank, "koaia", 0L, 0L) == plantable,
                    string.Format("the move spends no seed (koaia {0} before, {1} after; plantable {2}, {3})",
                        koaiaSeeds, Seeds("koaia"), plantable,
                        JobSchedule.PlantableSeeds(controller.SeedBank, "koaia", 0L, 0L)));
                // Both items must have left the source hex, not been copied into the target.
                Check(!ItemsIn(from).Any(IsPotOrKoaia),
                    "the old hex holds neither the pot nor its koaia (hex " + from.index + ")");

                controller.SetDecorMode(false);
                yield return Frames(4);
            }

            // Releases the animals frozen at the start; every path that reached the freeze ends
            // here or at the early exit above.
            yield return SetAnimalsFrozen(false, "potted plants");
        }
    }
}
