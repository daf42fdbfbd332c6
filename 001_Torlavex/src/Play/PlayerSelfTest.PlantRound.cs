/*
 * Runs one round of planting trees and checking that they grow big enough to fall. Each requested
 * tree either uses its fixed cell or takes the first open cell from a distance-ordered candidate
 * list. Chosen cells are added to the shared tried list, so later rounds skip them. The controller
 * then seeds, plants and grows the trees, with filler plants around each. Trees that pass
 * DeadTreeView.Fells become ShiftCase entries, failures at fixed cells are reported, and other
 * failures go to missed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator PlantRound(List<(string species, string at)> wanted, int round, List<SiteData.Cell> tried, List<(string, string)> missed, List<ShiftCase> cases, SiteController controller, SiteData site, SpeciesCatalog catalog)
        {
            var picked = new List<(string species, SiteData.Cell cell)>();
            // Finds the plant of this species in this cell in the current World JSON, or returns
            // null when World, its plants array or a match is absent.
            JObject PlantAt(string index, string species) =>
                World?["plants"]?.Children<JObject>().FirstOrDefault(p => (string)p["cell"] == index && (string)p["species"] == species);

            // True for a cell with no planted cell within `apart` metres of it.
            System.Func<string, bool> NoPlantNear(float apart) => index => !(World?["plants"]?.Children<JObject>().Any(p =>
                site.CellsByIndex.TryGetValue((string)p["cell"] ?? "", out var at) && site.CellsByIndex[index] is var c
                && (at.x - c.x) * (at.x - c.x) + (at.z - c.z) * (at.z - c.z) < apart * apart) ?? false);

            // Candidates leave out cells tried in earlier rounds and are capped at 4000.
            var land = ActionJobs.OrderByDistance(site.cells.Where(c => !tried.Contains(c)), 0, 0)
                .Take(4000)
                .ToList();
            foreach (var (species, at) in wanted)
            {
                if (at != null)
                {
                    picked.Add((species, site.CellsByIndex[at]));
                }
                else
                {
                    // The spacing widens each round: round 0 gives 22, and round 2 gives 22 + 28 =
                    // 50.
                    var apart = 22f + 14f * round;
                    // Takes the first candidate with no plant within the spacing, a height of at
                    // most 8, and a position off the outermost ring of rows and columns.
                    var open = land.FirstOrDefault(c => NoPlantNear(apart)(c.index) && bootstrap.GroundY(c.x, c.z) <= 8f && (c.neighbors?.Count(site.CellsByIndex.ContainsKey) ?? 0) >= 6);
                    if (open == null)
                    {
                        Check(false, $"open land for a planted {species}");
                    }
                    else
                    {
                        tried.Add(open);
                        land.Remove(open);
                        picked.Add((species, open));
                    }
                }
            }

            // Only filler species that the catalog has are used.
            var fillers = new[] { "ilima", "pili" }.Where(s => catalog.Has(s)).ToList();
            // Every tree species and filler gets the same seed amount: with 3 picked trees, that
            // is 3 * 3 + 6 = 15.
            foreach (var seed in picked.Select(p => p.species).Distinct().Concat(fillers))
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = seed, ["amount"] = 3 * picked.Count + 6 });
            yield return new WaitForSecondsRealtime(2f);
            yield return WaitFor(() => controller.Session.Pending.Count == 0, 15f);

            // Tree cells start in the used set, so filler plants never land on a tree's cell, and
            // no neighbor is filled twice.
            var used = new HashSet<string>(picked.Select(p => p.cell.index));
            foreach (var (species, cell) in picked)
            {
                // Up to four free neighbors per tree get one of every filler species.
                foreach (var near in cell.neighbors.Select(n => site.CellsByIndex[n]).Where(n => !used.Contains(n.index)).Take(4).ToList())
                {
                    used.Add(near.index);
                    foreach (var filler in fillers)
                        controller.Submit(new JObject { ["type"] = "plant", ["cell"] = near.index, ["species"] = filler, ["placement"] = "random" }, null, true);
                }
                controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = species, ["placement"] = "centered" }, null, true);
            }
            // Waits until every tree appears in World before growing starts.
            yield return WaitFor(() => picked.All(p => PlantAt(p.cell.index, p.species) != null), 20f);
            yield return new WaitForSecondsRealtime(1f);

            // Six grow steps, each aimed only at the tree cells and each waiting for the
            // controller to become playable again.
            for (var step = 0; step < 6; step++)
            {
                foreach (var (_, cell) in picked)
                    controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = cell.index });
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 20f);
                yield return new WaitForSecondsRealtime(1f);
            }
            // A plant missing from World counts as growth 0.
            yield return WaitFor(() => picked.All(p => DeadTreeView.Fells(p.species, (int?)PlantAt(p.cell.index, p.species)?["growth"] ?? 0)), OfflineStartSeconds);

            foreach (var (species, cell) in picked)
            {
                var plant = PlantAt(cell.index, species);
                var death = (int?)plant?["growth"] ?? 0;
                Debug.Log($"SelfTest: fall shift: planted {species} in {cell.index}: growth {death}");
                if (plant == null || !DeadTreeView.Fells(species, death))
                {
                    // A tree at a fixed cell that fails is reported, while a tree on searched land
                    // is added to missed with a null position.
                    if (wanted.Any(w => w.species == species && w.at == cell.index))
                        Check(false, $"the planted {species} at {cell.index} grew big enough to fall (growth {death})");
                    else missed.Add((species, null));
                    continue;
                }
                cases.Add(new ShiftCase
                {
                    name = $"planted-{species}",
                    species = species,
                    plantId = (string)plant["id"],
                    cell = cell,
                    canopies = new List<string>()
                });
            }
        }
    }
}
