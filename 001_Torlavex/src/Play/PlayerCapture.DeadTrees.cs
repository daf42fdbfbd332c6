/*
 * Runs a scripted dead-tree capture as a Unity coroutine. It waits for a connected world, settles
 * the species list and finds a place to plant: a row of open plantable hexes near a focus point,
 * or spaced hexes for a dying-cost run. It then seeds, plants, grows and kills the trees through
 * controller actions, photographing or filming each stage from living to gone. Each wait is capped
 * in real time or server time, so a stalled world ends in logged errors rather than a hang. The
 * method fills class fields such as trees, behind and rowMiddle before the first shot, writes its
 * notes to dead-trees.txt and always clears the shot subject and place on exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Grass;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.Vegetation.Fallen;
using Torlavex.World;
using UnityEngine;
using Torlavex;
using Torlavex.Net;
using Cell = Torlavex.World.SiteData.Cell;
namespace Torlavex.Play {
    public sealed partial class PlayerCapture : MonoBehaviour {
        UnityEngine.Vector2 behind;
        System.Collections.Generic.List<(string, Torlavex.World.SiteData.Cell, string)> trees;
        UnityEngine.Vector2 rowMiddle;
        System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JObject> dead;
        System.Collections.Generic.HashSet<string> died;
        System.Collections.Generic.List<string> species;
        System.Collections.Generic.Dictionary<string, (UnityEngine.Vector2 Aim, float GroundAt, bool Joined, float PutDown)> lastAims;

/// <summary>
        /// Plants one tree of each species in a row of plantable hexes, grows them, kills them, and shoots
        /// them as they die, stand as snags, fall and decay as logs.
        /// </summary>
        private IEnumerator CaptureDeadTrees(
            string speciesList,
            Camera camera,
            RenderTexture target,
            Texture2D readback,
            int width,
            int height,
            string output)
        {
            // All four parts and the view's DeadTrees are required; if any is missing the
            // coroutine logs one error and ends before writing anything.
            var controller = bootstrap.Controller;
            var view = bootstrap.View;
            var site = bootstrap.Site;
            var cameraControl = bootstrap.CameraController;
            if (controller == null || view?.DeadTrees == null || site == null || cameraControl == null)
            {
                Debug.LogError("Dead-tree capture: needs the site controller, the world view with its dead trees, and the camera.");
                yield break;
            }

            // Waits at most 30 s for the session to connect. realtimeSinceStartup ignores
            // Time.timeScale, so the limit holds even if game time is paused or scaled.
            var giveUpAt = Time.realtimeSinceStartup + 30f;
            while ((controller.Session == null || !controller.Session.Connected) && Time.realtimeSinceStartup < giveUpAt)
            {
                yield return null;
            }
            // The loop above also ends on time-out, so the connection is checked again here; World
            // is only checked at this point.
            if (controller.Session == null || !controller.Session.Connected || controller.World == null)
            {
                Debug.LogError("Dead-tree capture: no connected world.");
                yield break;
            }
            // A blank list, or a value starting with "-", falls back to three default species.
            // Otherwise entries are split on commas, trimmed, and empty ones dropped: "kiawe,
            // ,wiliwili" gives kiawe and wiliwili.
            species = (string.IsNullOrWhiteSpace(speciesList) || speciesList.StartsWith("-") ? "kiawe,wiliwili,acacia-koa" : speciesList)
                .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
            // ToList copies the unknown names first, so removing them from species does not change
            // the sequence being enumerated.
            foreach (var bad in species.Where(s => !controller.Catalog.Has(s)).ToList())
            {
                Debug.LogError($"Dead-tree capture: the catalog has no species {bad}.");
                species.Remove(bad);
            }
            // Every unknown name has already been logged, so this exit adds no message of its own.
            if (species.Count == 0)
            {
                yield break;
            }

            // yawSet records whether a yaw was given at all. With one, only that heading is
            // searched; without one, CapturePlace.Headings supplies candidates around the default
            // heading of π.
            var yawSet = Argument("-captureDeadTreesYaw") != null;
            var yaw = Fraction(Argument("-captureDeadTreesYaw"), Mathf.PI);
            // A bare flag with no value, so it is looked up directly in LaunchArguments.All
            // instead of through Argument.
            var closeShots = Array.IndexOf(LaunchArguments.All, "-captureDeadTreesClose") >= 0;
            var lighting = bootstrap.Lighting;
            // Stops the day clock at one hour (10.5 by default) so every shot in the run has the
            // same lighting; skipped when there is no lighting object.
            if (lighting != null)
            {
                lighting.advanceTime = false;
                lighting.hour = Fraction(Argument("-captureDeadTreesHour"), 10.5f);
                lighting.Apply();
            }

            // Focus order: CapturePlace.Focus when it has a value, otherwise the site's start
            // cell, otherwise a fixed point.
            var block = CapturePlace.Focus();
            var focus = block.HasValue ? block.Value
                : site.startCell != null && site.CellsByIndex.TryGetValue(site.startCell, out var kingAt)
                ? new Vector2(kingAt.x, kingAt.z) : new Vector2(-13.28f, 3.39f);
            string outputDir = Path.Combine(output, "dead-trees");
            Directory.CreateDirectory(outputDir);
            var notes = new List<string>();
            // Note keeps each line for the notes file and also logs it with a searchable prefix.
            void Note(string text)
            {
                notes.Add(text);
                Debug.Log($"CAPTURE DEAD-TREES {text}");
            }

            List<Cell> row = null;
            CapturePlace.Found foundPlace = null;
            // A tree whose drawn pose has reached its stage (one without a drawing counts as grown).
            bool IsGrown((string, Cell, string) t)
            {
                var plant = view.PlantOf(t.Item3);
                if (plant == null) return true;
                var growth = (int?)PlantAt(controller.World, t.Item2.index, t.Item1)?["growth"];
                return plant.CurrentPose >= (growth ?? 1) - 1.001f;
            }
            // Keeps the hex under the point when wild fill grows there and it is not a row hex.
            void RecordOwnedLine(float x, float z, SiteController owner, ref HashSet<string> into)
            {
                var under = owner.Locator.Find(x, z);
                if (under != null && (under.wildFill?.Count ?? 0) > 0 && !row.Contains(under)) into.Add(under.index);
            }
            // The shares of a comma list; an entry that is no number is logged and left out.
            List<double> ParseFractions(string text, string flag)
            {
                var shares = new List<double>();
                foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (double.TryParse(part.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var share)) shares.Add(share);
                    else Debug.LogError($"Dead-tree capture: {flag} {part}: not a number.");
                return shares;
            }
            // When the share of a snag's standing time has passed: from bare to fall.
            long SnagShareAt(FallenTrees.Times times, double share) => times.BareAt + (long)(share * (times.FallAt - times.BareAt));
            // The dying clip's subject: the tree's hex, its drawn height, the ground there and the run's heading.
            (Vector2 subject, float treeMetres, float ground, float heading) DyingClipFocus((string, Cell, string) t)
            {
                var at = new Vector2(t.Item2.x, t.Item2.z);
                return (at, view.PlantOf(t.Item3)?.DrawnHeight ?? 0f, bootstrap.GroundY(at.x, at.y), yaw);
            }

            // The finally block clears the ShotRecord subject and place on every yield break
            // inside and on normal completion.
            try
            {
            // A positive -captureDyingCost starts a cost run. It replaces the species list with
            // that many kiawe, places them on spaced hexes instead of a row, and later ends early
            // through DyingCostRun.
            int costTrees = (int)Fraction(Argument("-captureDyingCost"), 0f);
            if (costTrees > 0)
            {
                species = Enumerable.Repeat("kiawe", costTrees).ToList();
                var spare = new List<Cell>();
                // Walks at most 2000 plantable cells, nearest to the focus first, and greedily
                // keeps a cell only if its squared distance to every kept cell is at least 81,
                // that is, 9 units apart. With costTrees 3, the first three mutually spaced cells
                // win.
                foreach (Cell cell in ActionJobs.OrderByDistance(site.cells.Where(Plantable), focus.x, focus.y).Take(2000))
                {
                    if (spare.Count == costTrees)
                    {
                        break;
                    }
                    if (spare.All(other =>
                            (other.x - cell.x) * (other.x - cell.x) + (other.z - cell.z) * (other.z - cell.z) >= 81f))
                    {
                        spare.Add(cell);
                    }
                }
                if (spare.Count < costTrees)
                {
                    Debug.LogError($"Dead-tree capture: only {spare.Count} clear arable hexes near " +
                        $"{focus.x:0},{focus.y:0} for -captureDyingCost {costTrees}.");
                    yield break;
                }
                row = spare;
            }
            else
            {
            // Row mode collects up to 400 candidates from the 4000 nearest plantable cells. Each
            // candidate pairs a position with the headings along which DeadTreesRow finds a row;
            // cells with no such heading are skipped.
            var ahead = DeadTreesHeading(yaw);
            var headings = yawSet ? new List<Vector2> { ahead } : CapturePlace.Headings(ahead);
            var orders = new List<(Vector2 At, IReadOnlyList<Vector2> Headings)>();
            foreach (var cell in ActionJobs.OrderByDistance(site.cells.Where(Plantable), focus.x, focus.y).Take(4000))
            {
                var seen = new Vector2(cell.x, cell.z);
                var open = new List<Vector2>();
                foreach (var head in headings)
                {
                    if (TreeRow(seen, head) != null)
                    {
                        open.Add(head);
                    }
                }
                if (open.Count == 0)
                {
                    continue;
                }
                orders.Add((seen, open));
                if (orders.Count >= 400)
                {
                    break;
                }
            }
            if (orders.Count == 0)
            {
                Debug.LogError($"Dead-tree capture: no row of {species.Count} open plantable hexes near " +
                    $"{focus.x:0},{focus.y:0}; give another -captureFocus.");
                yield break;
            }
            // Find runs as a nested coroutine and reports through the callback. A null result
            // means no place was chosen, and the capture stops.
            yield return CapturePlace.Find(bootstrap, DeadTreesSubject(species.Count, 16f), DeadTreesViews(closeShots),
                ahead, place => foundPlace = place, orders);
            if (foundPlace == null)
            {
                yield break;
            }
            // The search kept only positions and headings, so the yaw follows the chosen heading
            // and the row is rebuilt from the chosen place.
            yaw = DeadTreesYaw(foundPlace.Heading);
            row = TreeRow(foundPlace.Place, foundPlace.Heading);
            if (row == null)
            {
                Debug.LogError($"Dead-tree capture: found place {foundPlace} lost its plantable row.");
                yield break;
            }
            Note($"place: {foundPlace}");
            }

            // Ground covers are used only if the catalog has them; with neither present, every
            // tree is planted without covers.
            var groundcover = new[] { "ilima", "pili" }.Where(controller.Catalog.Has).ToList();
            // Snap mode seeds 45 of each species instead of 3, because the snap loop below may
            // replant a tree up to 40 times.
            var several = Argument("-captureDeadTreesSnap") != null;
            foreach (var name in species.Concat(groundcover))
            {
                controller.DevAction(new JObject {
                    ["type"] = "debug.seed",
                    ["species"] = name,
                    ["amount"] = several ? 45 : 3,
                });
            }
            yield return AwaitDecisions(controller, 10f);

            // behind is the negation of the (sin yaw, cos yaw) heading; for the default yaw π it
            // is (0, 1).
            behind = new Vector2(-Mathf.Sin(yaw), -Mathf.Cos(yaw));
            trees = new List<(string, Cell, string)>();
            // Trees are paired with row cells by index, so row must hold at least species.Count
            // cells. In a cost run both counts equal costTrees.
            for (int t = 0; t < species.Count; t++)
            {
                var cell = row[t];
                // Picks the plantable neighbour whose offset points most along behind (largest dot
                // product). That neighbour is razed, and each ground cover is planted there at a
                // random spot.
                var near = cell.neighbors
                    .Select(n => site.CellsByIndex.TryGetValue(n, out var neighbourCell) ? neighbourCell : null)
                    .Where(n => n != null && Plantable(n))
                    .OrderByDescending(n => Vector2.Dot(new Vector2(n.x - cell.x, n.z - cell.z), behind))
                    .FirstOrDefault();
                // Without a neighbour or without covers, only the covers are skipped; the tree
                // itself is still planted below.
                if (near == null || groundcover.Count == 0)
                {
                    Debug.LogError($"Dead-tree capture: no hex behind {cell.index} for the ground covers; " +
                        $"{species[t]} stays at stage 3.");
                }
                else
                {
                    controller.Submit(new JObject {
                        ["type"] = "raze",
                        ["cell"] = near.index,
                        ["target"] = "all",
                    }, null, true);
                    foreach (var cover in groundcover)
                    {
                        controller.Submit(new JObject {
                            ["type"] = "plant",
                            ["cell"] = near.index,
                            ["species"] = cover,
                            ["placement"] = "random",
                        }, null, true);
                    }
                }
                // A plant that is not queued is logged with its reason, and the loop goes on with
                // the next species.
                var (queued, _, reason) = controller.Submit(new JObject {
                    ["type"] = "plant",
                    ["cell"] = row[t].index,
                    ["species"] = species[t],
                    ["placement"] = "centered",
                }, null, true);
                if (!queued)
                {
                    Debug.LogError($"Dead-tree capture: planting {species[t]} in {row[t].index} was not queued: {reason}.");
                }
            }
            yield return AwaitDecisions(controller, 10f);

            // Gives the world up to 10 s to show every planted tree. Trees still missing after
            // that are logged and left out of trees, so later steps iterate trees and never row.
            giveUpAt = Time.realtimeSinceStartup + 10f;
            while (Enumerable.Range(0, species.Count).Any(i => PlantAt(controller.World, row[i].index, species[i]) == null) &&
                   Time.realtimeSinceStartup < giveUpAt)
            {
                yield return null;
            }
            for (int t = 0; t < species.Count; t++)
            {
                var planted = PlantAt(controller.World, row[t].index, species[t]);
                if (planted != null)
                {
                    trees.Add((species[t], row[t], (string)planted["id"]));
                }
                else
                {
                    Debug.LogError($"Dead-tree capture: the world has no {species[t]} in {row[t].index} after planting.");
                }
            }

            // No tree made it into the world, so there is nothing to photograph.
            if (trees.Count == 0)
            {
                yield break;
            }

            // Snap mode applies to species with a fall rig. It keeps replanting a tree until the
            // compiled rig for its standing-log variant does not lift a root plate, trying at most
            // 40 times.
            if (Argument("-captureDeadTreesSnap") != null)
            {
                for (int t = 0; t < trees.Count; t++)
                {
                    var tree = trees[t];
                    bool rooted = false;
                    for (int attempt = 0; attempt < 40 && FallMotions.HasRig(tree.Item1); attempt++)
                    {
                        // Waits up to 10 s for the view to report this tree as a standing log
                        // before reading its variant.
                        float atStage5 = Time.realtimeSinceStartup + 10f;
                        while (!(view.PlantOf(tree.Item3) is { } standing &&
                                 standing.StandingLog(out _, out _, out _, out _, out _)) &&
                               Time.realtimeSinceStartup < atStage5)
                        {
                            yield return null;
                        }
                        if (view.PlantOf(tree.Item3) is { } atStage5View && atStage5View.StandingLog(
                            out var atStage5Variant, out _, out _, out _, out _))
                        {
                            var compiled = FallRigs.Get(tree.Item1, atStage5Variant, 4);
                            if (compiled != null && !FallSetup.LiftsPlate(compiled, tree.Item3))
                            {
                                Note($"{tree.Item1} {tree.Item3} (variant {atStage5Variant}) snaps at stage 5, after {attempt} replanting(s)");
                                rooted = true;
                                break;
                            }
                        }
                        // Otherwise the cell is razed and the same species is planted again,
                        // centred, with a wait after each step.
                        controller.Submit(new JObject {
                            ["type"] = "raze",
                            ["cell"] = tree.Item2.index,
                            ["target"] = "all",
                        }, null, true);
                        yield return AwaitDecisions(controller, 10f);
                        controller.Submit(new JObject {
                            ["type"] = "plant",
                            ["cell"] = tree.Item2.index,
                            ["species"] = tree.Item1,
                            ["placement"] = "centered",
                        }, null, true);
                        yield return AwaitDecisions(controller, 10f);
                        float replantBy = Time.realtimeSinceStartup + 10f;
                        while (PlantAt(controller.World, tree.Item2.index, tree.Item1) == null && Time.realtimeSinceStartup < replantBy)
                        {
                            yield return null;
                        }
                        // tree is a value-tuple copy, so the new id must be written both to the
                        // local and back into trees[t].
                        var replanted = PlantAt(controller.World, tree.Item2.index, tree.Item1);
                        if (replanted == null)
                        {
                            // A failed replant ends the attempts for this tree, and the warning
                            // below follows.
                            Debug.LogError($"Dead-tree capture: replanting {tree.Item1} in {tree.Item2.index} failed.");
                            break;
                        }
                        tree = (tree.Item1, tree.Item2, (string)replanted["id"]);
                        trees[t] = tree;
                    }
                    if (!rooted && FallMotions.HasRig(tree.Item1))
                    {
                        Debug.LogWarning($"Dead-tree capture: no {tree.Item1} snapped within 40 replantings, " +
                            $"so its fall lifts a root plate.");
                    }
                }
            }

            // Four grow rounds. Each round sends debug.grow for every tree's cell only, then waits
            // for the actions and adds a further 1 s of real time.
            for (int step = 0; step < 4; step++)
            {
                foreach (var tree in trees)
                {
                    controller.DevAction(new JObject
                    {
                        ["type"] = "debug.grow",
                        ["all"] = false,
                        ["cell"] = tree.Item2.index,
                    });
                }
                yield return AwaitDecisions(controller, 10f);
                yield return new WaitForSecondsRealtime(1f);
            }

            // Waits until every tree IsGrown, for at most AdoptedChasePitch seconds of real time;
            // trees still growing are only logged.
            float settleBy = Time.realtimeSinceStartup + AdoptedChasePitch;
            while (!trees.All(IsGrown) && Time.realtimeSinceStartup < settleBy)
            {
                yield return null;
            }
            foreach (var tree in trees.Where(x => !IsGrown(x)))
            {
                Debug.LogError($"Dead-tree capture: {tree.Item1} {tree.Item3} still grows after 45 s.");
            }

            foreach (var tree in trees)
            {
                // The stage comes from the world record and the pose from the view, so any
                // mismatch between the two shows up in the notes.
                Note($"{tree.Item1} {tree.Item3} in hex {tree.Item2.index} at {tree.Item2.x:0.0},{tree.Item2.z:0.0}, " +
                    $"stage {(int?)PlantAt(controller.World, tree.Item2.index, tree.Item1)?["growth"]}, pose {view.PlantOf(tree.Item3)?.CurrentPose:0.00}");
            }

            // Only in row mode, with grass rendering on and a locator present. Sample points along
            // and around each tree's future log go through RecordOwnedLine, and the hexes it
            // collects are razed afterwards.
            if (costTrees == 0 && GrassRenderer.Enabled && controller.Locator != null)
            {
                var extraRaze = new HashSet<string>(StringComparer.Ordinal);
                foreach (var tree in trees)
                {
                    var grown = PlantAt(controller.World, tree.Item2.index, tree.Item1);
                    if (grown == null)
                    {
                        continue;
                    }
                    // Samples the fall line every 200 cm from the base to the tree's length, at
                    // the centre and 3 units to each side. A length of 1000 cm gives six stations
                    // and eighteen points.
                    var (bx, bz) = FallenTrees.Base(tree.Item2, grown);
                    var (dx, dz) = FallenTrees.Direction(FallenTrees.Bearing(tree.Item3));
                    long tall = FallenTrees.LengthCm(grown, site);
                    var flat = new Vector2(dx, dz).normalized;
                    var side = new Vector2(flat.y, -flat.x); // a quarter turn from the fall line
                    for (long atCm = 0; atCm <= tall; atCm += 200)
                    {
                        var (wx, wz) = FallenTrees.PointAt((bx, bz), (dx, dz), atCm);
                        RecordOwnedLine((float)wx, (float)wz, controller, ref extraRaze);
                        foreach (float side3 in new[] { -3f, 3f })
                        {
                            RecordOwnedLine((float)wx + side.x * side3, (float)wz + side.y * side3, controller, ref extraRaze);
                        }
                    }
                    // From the log's midpoint, samples 2 to 12 units out on both sides in steps of
                    // 2, giving twelve points.
                    var (mx, mz) = FallenTrees.PointAt((bx, bz), (dx, dz), tall / 2);
                    for (float along = 2f; along <= 12f; along += 2f)
                    {
                        foreach (float sign in new[] { -1f, 1f })
                        {
                            RecordOwnedLine((float)mx + side.x * (sign * along), (float)mz + side.y * (sign * along),
                                controller, ref extraRaze);
                        }
                    }
                    // Around the base, three ranges (2, 3.5 and 5) times eight angles give 24
                    // points. Angle 0 maps to the reverse of the fall direction, so the fan
                    // spreads out from behind the base.
                    var forward = new Vector2(dx, dz).normalized;
                    for (float range = 2f; range <= 5f; range += 1.5f)
                    {
                        foreach (float angle in new[] { 0.6f, -0.6f, 2.17079635f, -2.17079635f,
                            0.87f, -0.87f, (float)(Math.PI / 2), -(float)(Math.PI / 2) })
                        {
                            var fanned = new Vector2(
                                -forward.x * Mathf.Cos(angle) + forward.y * Mathf.Sin(angle),
                                -forward.y * Mathf.Cos(angle) - forward.x * Mathf.Sin(angle));
                            RecordOwnedLine((float)bx + fanned.x * range, (float)bz + fanned.y * range,
                                controller, ref extraRaze);
                        }
                    }
                }
                // Razes each collected hex once, then waits for the actions and 0.5 s more of real
                // time before the note.
                if (extraRaze.Count > 0)
                {
                    foreach (string neighbour in extraRaze)
                    {
                        controller.Submit(new JObject { ["type"] = "raze", ["cell"] = neighbour, ["target"] = "all" }, null, true);
                    }
                    yield return AwaitDecisions(controller, 10f);
                    float quietBy = Time.realtimeSinceStartup + 0.5f;
                    while (Time.realtimeSinceStartup < quietBy)
                    {
                        yield return null;
                    }
                    Note($"razed {extraRaze.Count} extra wild-fill hexes along log fall and sight lines");
                }
            }

            // Resets the death bookkeeping fields before the first shot. rowMiddle is the mean
            // position of the trees' cells: cells at x 0, 4 and 8 give x 4.
            dead = new Dictionary<string, JObject>();
            died = new HashSet<string>();
            lastAims = new Dictionary<string, (Vector2 Aim, float GroundAt, bool Joined, float PutDown)>();
            rowMiddle = new Vector2(
                trees.Average(x => x.Item2.x),
                trees.Average(x => x.Item2.z));
            // The dead-tree closure (PlayerCapture.DeadTreeScene) keeps the records and judges the phases.
            var run = new DeadTreeRun
            {
                scene = new DeadTreeScene
                {
                    owner = this, controller = controller, site = site, view = view, camera = camera, cameraControl = cameraControl,
                    target = target, readback = readback, width = width, height = height, outputDir = outputDir, yaw = yaw, notes = notes,
                },
                trees = trees, died = died, dead = dead,
            };
            yield return Shoot("00-living");
            // Sends debug.tree.kill to every tree and waits until each IsDying.
            yield return WaitGone("debug.tree.kill", _ => true, IsDying, "dying");

            // dealtAt is the earliest death time among trees that died, or 0 if none did. Every
            // later dying wait counts from it on the server clock.
            long dealtAt = trees.Where(HasDied).Select(DiedAt).DefaultIfEmpty(0L).Min();
            // A cost run writes its notes here, because it returns before the write at the end.
            if (costTrees > 0)
            {
                yield return DyingCostRun(trees, dealtAt);
                File.WriteAllLines(Path.Combine(outputDir, "dead-trees.txt"), notes);
                yield break;
            }

            // standFor is the longest standing time among dead trees, in milliseconds (the server
            // clock is divided by 1000 to give seconds below). It defaults to 180000, that is, 180
            // s.
            long standFor = trees.Where(HasDied).Select(StandingFor).DefaultIfEmpty(180000L).Max();
            int shotNo = 1;
            // A positive -captureDyingClip gives a frame rate for a dying clip, which replaces the
            // dying stills.
            float dyingFor = Fraction(Argument("-captureDyingClip"), 0f);
            if (dyingFor > 0f)
            {
                string clip = Path.Combine(outputDir, "clip");
                Directory.CreateDirectory(clip);
                // The clip tree index is clamped into trees, so an out-of-range value picks the
                // first or last tree.
                int aboutTree = Mathf.Clamp((int)Fraction(Argument("-captureDyingClipTree"), 0f),
                    0, trees.Count - 1);
                // The default distance is the larger of 14 and 1.7 times the tree's height: a 10 m
                // tree gives 17 m.
                var (subject, treeMetres, _, heading) = DyingClipFocus(trees[aboutTree]);
                var distance = Fraction(Argument("-captureDyingClipDistance"),
                    Mathf.Max(14f, treeMetres * 1.7f));
                // Under 10 m, the camera stands on the ground that far out along the heading and
                // looks back at the subject from 3 m, with a default pitch of -0.30. Otherwise it
                // frames a point above the ground at the full distance.
                if (distance < 10f)
                {
                    var at = subject + new Vector2(Mathf.Sin(heading), Mathf.Cos(heading)) * distance;
                    var away = (subject - at).normalized;
                    cameraControl.Frame(
                        SiteFrame.ToUnity(at.x, bootstrap.GroundY(at.x, at.y), at.y), 3f,
                        Fraction(Argument("-captureDyingClipPitch"), -0.30f),
                        Mathf.Atan2(-away.x, -away.y));
                }
                else
                {
                    cameraControl.Frame(
                        SiteFrame.ToUnity(subject.x, bootstrap.GroundY(subject.x, subject.y) + Mathf.Max(1.5f, treeMetres * 0.45f), subject.y),
                        distance, Fraction(Argument("-captureDyingClipPitch"),
                            distance >= AdoptedChaseField ? 0.45f : 0.22f), heading);
                }
                // The view is settled before the subject is recorded. A close clip also gets an
                // aim point 1.5 m above the ground.
                yield return SettleView(camera);
                float groundY = bootstrap.GroundY(subject.x, subject.y);
                ShotRecord.SetSubject(
                    $"{trees[aboutTree].Item1} dying clip",
                    new[] { SiteFrame.ToUnity(subject.x, groundY, subject.y) },
                    distance,
                    null,
                    false,
                    DeadStandingHeights(treeMetres),
                    distance < 10f ? SiteFrame.ToUnity(subject.x, groundY + 1.5f, subject.y) : (Vector3?)null);
                // Frames are taken until the server clock passes dealtAt + standFor + 3 s, or
                // after 400 s of real time.
                int frame = 0;
                float clipStart = Time.realtimeSinceStartup;
                float nextFrameAt = clipStart;
                while (bootstrap.ServerNow < dealtAt + standFor + 3000L &&
                       Time.realtimeSinceStartup < clipStart + 400f)
                {
                    yield return null;
                    if (Time.realtimeSinceStartup >= nextFrameAt)
                    {
                        // The next frame time advances from the schedule, not from now, so a slow
                        // frame is followed by quicker ones. At 10 fps the step is 0.1 s.
                        nextFrameAt += 1f / dyingFor;
                        Surroundings.QueueAll();
                        VegetationRenderer.QueueAll(null);
                        camera.Render();
                        // ReadPixels reads from RenderTexture.active, so target is made active
                        // before the read.
                        RenderTexture.active = target;
                        readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                        readback.Apply();
                        File.WriteAllBytes(Path.Combine(clip, $"frame-{frame++:00000}.jpg"),
                            readback.EncodeToJPG(90));
                    }
                }
                ShotRecord.Record();
                var renderer = VegetationRenderer.Active.FirstOrDefault();
                // Leaf draw and quad counts are written as -1 when no vegetation renderer is
                // active.
                Note($"clip: {frame} frames in {Time.realtimeSinceStartup - clipStart:0} s, " +
                    $"{trees[aboutTree].Item1} at {distance:0} m " +
                    TreeState(trees[aboutTree].Item3) + "; " +
                    $"falling-leaf draws {(renderer != null ? renderer.LeafDrawsIssued : -1)}, " +
                    $"quads {(renderer != null ? renderer.LeafQuadsDrawn : -1)}");
            }
            else
            {
                // Stills are taken at shares of standFor after dealtAt. With the defaults, share
                // 0.45 of 180000 ms is 81 s, and the file is named "dying-45". Each wait is capped
                // at 200 s of real time.
                var deadAt = ParseFractions(
                    Argument("-captureDyingAt") ?? "0.2,0.45,0.7,0.9", "-captureDyingAt");
                foreach (double share in deadAt)
                {
                    giveUpAt = Time.realtimeSinceStartup + 200f;
                    while (bootstrap.ServerNow < dealtAt + share * standFor && Time.realtimeSinceStartup < giveUpAt)
                    {
                        yield return null;
                    }
                    yield return Shoot($"{shotNo++:00}-dying-{Mathf.RoundToInt((float)share * 100f)}");
                }
            }

            // Waits for the standing time plus 3 s (capped at 60 s of real time), then up to 10 s
            // for every tree to become a snag.
            giveUpAt = Time.realtimeSinceStartup + 60f;
            while (bootstrap.ServerNow < dealtAt + standFor + 3000L && Time.realtimeSinceStartup < giveUpAt)
            {
                yield return null;
            }
            giveUpAt = Time.realtimeSinceStartup + 10f;
            while (!trees.All(IsSnag) && Time.realtimeSinceStartup < giveUpAt)
            {
                yield return null;
            }
            foreach (var tree in trees.Where(x => !IsSnag(x)))
            {
                Debug.LogError($"Dead-tree capture: {tree.Item1} {tree.Item3} is not a snag: {TreeState(tree.Item3)}.");
            }

            float fallFor = Fraction(Argument("-captureFallClip"), 0f);
            if (fallFor > 0f)
            {
                yield return FallClip(Mathf.Max(1, Mathf.RoundToInt(fallFor)));
            }
            else
            {
                // Each share targets the earliest SnagShareAt among trees still standing, and
                // stops once none stand. An empty share list gives a single snag shot. All snag
                // shots share one shotNo, which is incremented once after the loop.
                string snagArg = Argument("-captureSnagAt");
                if (snagArg != null)
                {
                    var snagShares = ParseFractions(snagArg, "-captureSnagAt");
                    if (snagShares.Count == 0)
                    {
                        yield return Shoot($"{shotNo:00}-snag");
                    }
                    foreach (double share in snagShares)
                    {
                        var holding = trees.Where(IsStanding).Select(FallTimes).ToList();
                        if (holding.Count == 0)
                        {
                            break;
                        }
                        long fellAt = holding.Min(times => SnagShareAt(times, share));
                        giveUpAt = Time.realtimeSinceStartup + 200f;
                        while (bootstrap.ServerNow < fellAt && Time.realtimeSinceStartup < giveUpAt)
                        {
                            yield return null;
                        }
                        // A share the clock never reached is still shot, only with an error noting
                        // how many seconds early it is.
                        if (bootstrap.ServerNow < fellAt)
                        {
                            Debug.LogError($"Dead-tree capture: -captureSnagAt {share:0.##}: the server clock " +
                                $"is {(fellAt - bootstrap.ServerNow) / 1000.0:0.0} s short of that share after " +
                                $"200 s; the shot is early.");
                        }
                        yield return Shoot($"{shotNo:00}-snag-{Mathf.RoundToInt((float)share * 100f)}");
                    }
                    shotNo++;
                }
                else
                {
                    yield return Shoot($"{shotNo++:00}-snag");
                }
            }
            // Sends debug.tree.fell through FellTarget and waits until each tree HasFallen.
            yield return WaitGone("debug.tree.fell", FellTarget, HasFallen, "a log");

            // Only trees that FallsAsLog are watched; their falls get up to 60 s to start.
            var falling = trees.Where(FallsAsLog).ToList();
            if (falling.Count > 0)
            {
                giveUpAt = Time.realtimeSinceStartup + 60f;
                while (falling.Any(FallNotStarted) && Time.realtimeSinceStartup < giveUpAt)
                {
                    yield return null;
                }
                foreach (var tree in falling.Where(FallNotStarted))
                {
                    Debug.LogError($"Dead-tree capture: the fall of {tree.Item1} {tree.Item3} did not " +
                        $"start within 60 s.");
                }
                // Fall marks default to 0.6 and 1.6, with 1 as ParseFloat's fallback for an entry
                // it cannot parse.
                var fallMarks = (Argument("-captureFallTimes") ?? "0.6,1.6")
                    .Split(',').Select(m => Fraction(m, 1f)).ToList();
                for (int p = 0; p < fallMarks.Count; p++)
                {
                    float at = fallMarks[p];
                    giveUpAt = Time.realtimeSinceStartup + 30f;
                    while (falling.Any(x => FallShort(x, at)) && Time.realtimeSinceStartup < giveUpAt)
                    {
                        yield return null;
                    }
                    // HoldFalls is on only while the notes and shot for a mark are taken, and is
                    // switched back off afterwards.
                    view.DeadTrees.HoldFalls = true;
                    foreach (var tree in falling)
                    {
                        Note($"fall {p}: {tree.Item1} {tree.Item3} {view.DeadTrees.FallOf(tree.Item3)}");
                    }
                    // The first mark is named "start" and the last "mid"; any mark between them
                    // uses its time, so the defaults give fall-start and fall-mid.
                    yield return Shoot($"{shotNo++:00}-fall-{(p == 0 ? "start" : p == fallMarks.Count - 1 ? "mid" : $"t{at:0.0}")}");
                    view.DeadTrees.HoldFalls = false;
                }
                // Waits up to 30 s for the falls to stop. Any fall that is not Still afterwards is
                // logged.
                giveUpAt = Time.realtimeSinceStartup + 30f;
                while (falling.Any(FallMoving) && Time.realtimeSinceStartup < giveUpAt)
                {
                    yield return null;
                }
                foreach (var tree in falling)
                {
                    var fall = view.DeadTrees.FallOf(tree.Item3);
                    Note($"fall rest: {tree.Item1} {tree.Item3} {fall}");
                    if (!fall.HasValue || fall.Value.Item1 != DeadTreeView.Fall.Still)
                    {
                        Debug.LogError($"Dead-tree capture: the fall of {tree.Item1} {tree.Item3} did not come " +
                            $"to rest: {fall}.");
                    }
                }
            }

            yield return Shoot($"{shotNo++:00}-log-1");
            for (int want = 2; want <= 5; want++)
            {
                // The lambdas capture the loop variable want itself. This is sound only because
                // each WaitGone is waited on before want changes.
                yield return WaitGone("debug.tree.decay", x => LogBelow(x, want), x => LogReached(x, want),
                    $"a class {want} log");
                yield return Shoot($"{shotNo++:00}-log-{want}");
            }
            // The trunk stage is shot only if at least one tree HasTrunk.
            if (trees.Any(HasTrunk))
            {
                yield return WaitGone("debug.tree.decay", TrunkTarget, IsTrunk, "a trunk");
                yield return Shoot($"{shotNo++:00}-trunk");
            }
            // The last shot keeps the current shotNo without incrementing it, and the notes are
            // written only after it.
            yield return WaitGone("debug.tree.decay", GoneTarget, IsGone, "gone");
            yield return Shoot($"{shotNo:00}-gone");
            File.WriteAllLines(Path.Combine(outputDir, "dead-trees.txt"), notes);

            // The row from the play view and from afar, each a still of the phase, its triangles noted.
            IEnumerator Shoot(string phase)
            {
                var triangles = new List<string>();
                foreach (var (name, distance, pitch) in new[] { ("play", 32f, 0.6f), ("far", 90f, 0.45f) })
                {
                    cameraControl.Frame(SiteFrame.ToUnity(rowMiddle.x, bootstrap.GroundY(rowMiddle.x, rowMiddle.y) + 2f, rowMiddle.y), distance, pitch, yaw);
                    yield return SettleView(camera);
                    run.SaveStill(name, phase, triangles);
                }
                Note(phase + " triangles (living/dead): " + string.Join(", ", triangles));
            }
            IEnumerator WaitGone(string type, Func<(string, Cell, string), bool> need, Func<(string, Cell, string), bool> done, string what) =>
                run.ActAndWait(type, need, done, what);
            IEnumerator DyingCostRun(List<(string, Cell, string)> cluster, long killedAt) => run.MeasureDyingCost(cluster, killedAt);
            IEnumerator FallClip(int fps) => run.FilmFallClip(fps);
            string TreeState(string id) => run.StateText(id);
            bool IsDying((string, Cell, string) t) => run.ShownAsDying(t);
            bool HasDied((string, Cell, string) t) => run.HasRecord(t);
            long DiedAt((string, Cell, string) t) => run.RecordDiedAt(t);
            long StandingFor((string, Cell, string) t) => run.DyingSpan(t);
            bool IsSnag((string, Cell, string) t) => run.ShownAsSnag(t);
            bool IsStanding((string, Cell, string) t) => run.ShownAsSnag(t);
            FallenTrees.Times FallTimes((string, Cell, string) t) => run.RecordTimes(t);
            bool FellTarget((string, Cell, string) t) => run.NotShownAsLog(t);
            bool HasFallen((string, Cell, string) t) => run.ShownAsLog(t);
            bool HasTrunk((string, Cell, string) t) => run.TreeLeavesTrunk(t);
            bool FallsAsLog((string, Cell, string) t) => FallMotions.HasRig(t.Item1);
            bool FallNotStarted((string, Cell, string) t) => view.DeadTrees.FallOf(t.Item3) is not { } fall || fall.Item1 is DeadTreeView.Fall.None or DeadTreeView.Fall.Wait;
            bool FallShort((string, Cell, string) t, float at) => view.DeadTrees.FallOf(t.Item3) is { } fall && fall.Item1 == DeadTreeView.Fall.Play && fall.Item2 < at;
            bool FallMoving((string, Cell, string) t) => view.DeadTrees.FallOf(t.Item3) is { } fall && fall.Item1 != DeadTreeView.Fall.Still;
            bool LogBelow((string, Cell, string) t, int logClass) => run.ShownAs(t, FallenTrees.Phase.Log) && run.LogClassNow(t.Item3) < logClass;
            bool LogReached((string, Cell, string) t, int logClass) => !run.ShownAs(t, FallenTrees.Phase.Log) || run.LogClassNow(t.Item3) >= logClass;
            bool IsTrunk((string, Cell, string) t) => !run.TreeLeavesTrunk(t) || run.ShownAs(t, FallenTrees.Phase.Trunk);
            bool TrunkTarget((string, Cell, string) t) => !IsTrunk(t);
            bool GoneTarget((string, Cell, string) t) => run.StillHasRecord(t);
            bool IsGone((string, Cell, string) t) => !run.StillHasRecord(t);
            }
            finally
            {
                // Runs on every exit, so a later capture never sees this run's subject or place.
                ShotRecord.ClearSubject();
                ShotRecord.SetPlace(null);
            }
        }
    }
}
