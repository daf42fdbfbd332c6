/*
 * Runs a scripted growth capture. It picks a native species, tops up seed stock, and tries the
 * free hexes nearest the focus until one holds a plant. It then fills that hex's free neighbours
 * until two non-invasive plants surround it, frames it with the camera and plays the two XP
 * toasts. Free, Contributors and NonInvasive judge hexes from the entries that Entries reads,
 * while PlantAt razes, plants and marks each hex used so Free rejects it afterwards. ActingCells
 * separately chooses and orders cells for a verb, and every failure or note lands in the summary's
 * growth section.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        sealed partial class TastyRun
        {
            // Picks up to count cells the verb can act on, preferred ones first, then the tightest group
            // from the pool, and orders them as a walk starting from the cell farthest from their centre.
            internal List<Torlavex.World.SiteData.Cell> ActingCells(Verb verb, IReadOnlyList<Torlavex.World.SiteData.Cell> preferred, IEnumerable<Torlavex.World.SiteData.Cell> pool)
            {
                // A seed slot is looked up only for planting; a negative slot skips all selection, so
                // planting then returns an empty list.
                int slot = verb == Verb.Plant ? FirstSeedSlot() : -1;
                List<Torlavex.World.SiteData.Cell> acting = new List<Torlavex.World.SiteData.Cell>();
                if (verb != Verb.Plant || slot >= 0)
                {
                    foreach (Torlavex.World.SiteData.Cell d in preferred ?? new List<Torlavex.World.SiteData.Cell>())
                    {
                        // Preferred cells keep their given order and are taken only until count is
                        // reached.
                        if (acting.Count < count && CanApply(verb, d, slot))
                            acting.Add(d);
                    }
                    if (acting.Count < count)
                    {
                        List<Torlavex.World.SiteData.Cell> more = new List<Torlavex.World.SiteData.Cell>();
                        // At most 120 unused pool cells are checked and at most count*4 candidates
                        // kept, which bounds the nested distance scoring below.
                        foreach (Torlavex.World.SiteData.Cell h in pool.Where(c => !acting.Contains(c)).Take(120))
                        {
                            if (more.Count >= count * 4) break;
                            if (CanApply(verb, h, slot))
                                more.Add(h);
                        }
                        int need = count - acting.Count;
                        // Each candidate seeds a group of its need nearest candidates, itself included
                        // at distance 0, and the group whose union with the already acting cells has
                        // the smallest largest pairwise distance wins. For example, with count 4 and
                        // one preferred cell, need is 3 and every three-cell group is scored together
                        // with that cell. With no candidates, FirstOrDefault gives null, which becomes
                        // an empty list.
                        List<Torlavex.World.SiteData.Cell> group = more
                            .Select(seed => more.OrderBy(o => CellDistance(seed, o)).Take(need).ToList())
                            .OrderBy(g => g.Concat(acting).Max(c => g.Concat(acting).Max(o => CellDistance(c, o))))
                            .FirstOrDefault() ?? new List<Torlavex.World.SiteData.Cell>();
                        acting.AddRange(group);
                    }
                }
                // Deselect runs on every path, including when no seed slot was found.
                controller.Deselect();
                if (acting.Count < 2)
                    return acting;
                // The centre is the mean x and z of the chosen cells.
                Vector2 centre = new Vector2(acting.Average(c => c.x), acting.Average(c => c.z));
                List<Torlavex.World.SiteData.Cell> walk = new List<Torlavex.World.SiteData.Cell>
                {
                    acting.OrderByDescending(c => (new Vector2(c.x, c.z) - centre).sqrMagnitude).First()
                };
                // Greedy nearest-neighbour walk: each step appends the unwalked cell closest to the
                // last one added.
                while (walk.Count < acting.Count)
                    walk.Add(acting.Except(walk).OrderBy(c => CellDistance(c, walk[walk.Count - 1])).First());
                return walk;
            }

            internal List<(string, JObject)> Entries(string hex)
            {
                return SiteRules.Entries(WorldCells.Hex(controller.World, hex));
            }

            private JObject Plant(string hex) => SiteRules.Residents(WorldCells.Hex(controller.World, hex)).FirstOrDefault();

            private bool Free(Torlavex.World.SiteData.Cell c)
            {
                // A hex is free only if it is plantable, not excluded, has no pasture or
                // infrastructure, and was not already used in this run.
                return c.plantable && !c.excluded && c.pasture == null
                    && (c.infrastructure == null || c.infrastructure.Count <= 0)
                    && !usedHexes.Contains(c.index);
            }

            private int Contributors(Torlavex.World.SiteData.Cell c)
            {
                // Sums over every neighbour hex, so one neighbour holding two non-invasive plants adds
                // 2.
                return c.neighbors.Sum(NonInvasive);
            }

            private int NonInvasive(string hex)
            {
                // Any entry whose status is not exactly "invasive" counts, including species with no
                // known status.
                return Entries(hex).Count(e => SoilValue.StatusOf(controller.Catalog, (string)e.Item2["species"], site.Region) != "invasive");
            }

            private IEnumerator PlantAt(Torlavex.World.SiteData.Cell target, string id, string placement)
            {
                // The raze is sent only when the hex has entries or wild cover, and its result is not
                // checked before planting.
                if (Entries(target.index).Count > 0 || GroundCoverSlots.WildCover(target, WorldCells.Hex(controller.World, target.index)).Count > 0)
                    controller.Submit(new JObject
                    {
                        ["type"] = "raze",
                        ["cell"] = target.index,
                        ["target"] = "all",
                    }, null, true);
                var (ok, _, error) = controller.Submit(new JObject
                {
                    ["type"] = "plant",
                    ["cell"] = target.index,
                    ["species"] = id,
                    ["placement"] = placement,
                }, null, true);
                if (!ok)
                    Log("growth: planting " + id + " in " + target.index + " was not queued: " + error);
                // The hex is marked used even when the plant was not queued, so later Free checks skip
                // it either way.
                usedHexes.Add(target.index);
                yield return Settle(10f);
            }

            private long Reward(string kind)
            {
                // A missing values table or key yields 0, which RunGrowth reads as no reward.
                return values != null && values.TryGetValue("xp." + kind, out long xp) ? xp : 0L;
            }

            // Plants a native species in a free hex, surrounds it with non-invasive neighbours, frames
            // that hex close, then shows a "+N XP" toast each for growth stage 3 and stage 5.
            internal System.Collections.IEnumerator RunGrowth()
            {
                string dir = Path.Combine(output, "growth");
                Directory.CreateDirectory(dir);
                JObject part = new JObject();
                summary["growth"] = part;
                // Rank 0 means a stage is instant, 1 means it takes at most ten minutes (600000 ms;
                // Decor.StageMs times the species' stageTimeMultiplier), and 2 covers slower species; ties are broken by
                // ordinal id. A null catalog also leaves native null.
                SpeciesCatalog.Entry native = controller.Catalog?.Species.Where(e => e.Status(site.Region) == "native")
                     .OrderBy(e => (long)(Decor.StageMs * (e.stageTimeMultiplier ?? 1)) is long stageMs && stageMs == 0 ? 0 : stageMs <= 10 * 60_000L ? 1 : 2)
                     .ThenBy(e => e.id, StringComparer.Ordinal)
                     .FirstOrDefault();
                if (native == null)
                {
                    Fail("growth: no native species in the region " + site.Region);
                    yield break;
                }
                string best = native.id;
                // Takes the first species that is neither native nor invasive and falls back to the
                // chosen native species when there is none.
                string neighbour = controller.Catalog.Species.FirstOrDefault(e =>
                {
                    string status = e.Status(site.Region);
                    return status != "native" && status != "invasive";
                })?.id ?? best;
                part["species"] = best;
                part["neighbourSpecies"] = neighbour;
                // Planting draws on seed reserves; each species is topped up when fewer than 3 are free.
                foreach (string seed in new[] { best, neighbour }.Distinct())
                    if (controller.Jobs.UnreservedSeeds(controller.World, seed, controller.ServerNowMs) < 3L)
                        controller.DevAction(new JObject
                        {
                            ["type"] = "debug.seed",
                            ["species"] = seed,
                            ["amount"] = 3,
                        });
                yield return Settle(10f);

                Torlavex.World.SiteData.Cell pick = null;
                // Known yard cells are ordered nearest the focus first; without them, Near(50f)
                // supplies the candidates.
                List<Torlavex.World.SiteData.Cell> yard = this.yard.Count > 0
                    ? this.yard.OrderBy(c => (new Vector2(c.x, c.z) - focus).sqrMagnitude).ToList()
                    : Near(50f);
                // Only the 12 nearest free hexes are ranked. Contributors is capped at 2, so hexes
                // already surrounded come first without more neighbours ranking higher, and the stable
                // sort keeps nearer hexes first within a rank. At most six are tried.
                foreach (Torlavex.World.SiteData.Cell target in yard.Where(Free)
                    .Take(12)
                    .OrderByDescending(c => Math.Min(2, Contributors(c)))
                    .Take(6).ToList())
                {
                    yield return PlantAt(target, best, "centered");
                    float until = Time.realtimeSinceStartup + 5f;
                    // Polls each frame for up to 5 real seconds until the planted entry shows up.
                    while (Plant(target.index) == null && Time.realtimeSinceStartup < until)
                        yield return null;
                    if (Plant(target.index) != null) { pick = target; break; }
                    Log("growth: no " + best + " planted in " + target.index + " (" + (controller.LastResult ?? "no result") + ")");
                }
                if (pick == null)
                {
                    Fail("growth: " + best + " could not be planted in any free hex");
                    yield break;
                }
                // Free neighbours of the hex get the neighbour species until two non-invasive plants
                // surround it.
                foreach (Torlavex.World.SiteData.Cell n in pick.neighbors
                    .Select(n => site.CellsByIndex.TryGetValue(n, out Torlavex.World.SiteData.Cell c) ? c : null)
                    .Where(c => c != null && Free(c)).ToList())
                {
                    // Checked before each planting, so neighbours stop being planted as soon as two
                    // contributors exist.
                    if (Contributors(pick) >= 2) break;
                    yield return PlantAt(n, neighbour, "random");
                }
                // Neighbour plants may appear later, so this waits up to 5 seconds for the count and
                // then continues even if it stays below two.
                float settle = Time.realtimeSinceStartup + 5f;
                while (Contributors(pick) < 2 && Time.realtimeSinceStartup < settle)
                    yield return null;
                part["hex"] = pick.index;
                part["contributors"] = Contributors(pick);
                Log(string.Format("growth: {0} planted in {1} at stage {2}, {3} non-invasive plants around it", best, pick.index, Growth(Plant(pick.index)), Contributors(pick)));
                // The camera target uses the cell's x and z with the ground height sampled at that
                // point.
                camera.Frame(SiteFrame.ToUnity(pick.x, bootstrap.GroundY(pick.x, pick.z), pick.z), 14f, 0.62f, landingYaw);
                yield return new WaitForSecondsRealtime(2.5f);

                // Both toasts need the world's profile to give XP for stage 3 and stage 5 growth.
                if (Reward("grow3") <= 0L || Reward("grow5") <= 0L)
                    Fail("growth: this world's profile gives xp.grow3 or xp.grow5 no XP, so no \"+N XP\" shows");
                // The toasts still run after that Fail, passing whatever reward was read, possibly 0.
                var grow = new PlantGrowthShots { species = best, cell = pick, dir = dir, part = part, run = this };
                yield return grow.GrowAndWatchXp(3, "growth-xp-size3", Reward("grow3"));
                yield return grow.GrowAndWatchXp(5, "growth-xp-size5", Reward("grow5"));
            }
        }
    }
}
