/*
 * A single coroutine runs the capture as a script of server actions and waits. Each step submits
 * an action through the controller, yields until a world or view check holds or a time limit runs
 * out, and then records a note and often a frame. The capture settings and every object it reuses
 * (row, trees, mapCell, mapId, mapFoot, helpers, notes) live in fields of the partial class rather
 * than in locals. Command-line flags choose the path: -captureTrunksLog and -captureTrunksMapOnly
 * skip the planted row, -captureTrunksLog and -captureTrunksRoots end the run early, and
 * -captureTrunksPops adds clips. A Fail stops the run only where later steps would have nothing to
 * act on, and from the trunk check onwards each stopping point writes trunks.txt before it
 * returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        System.Collections.Generic.List<string> helpers;

        UnityEngine.Camera captureCamera;
        UnityEngine.RenderTexture captureTarget;
        UnityEngine.Texture2D captureReadback;
        int captureWidth;
        int captureHeight;
        Torlavex.Play.SiteController controller;
        Torlavex.Live.WorldView view;
        Torlavex.World.SiteData site;
        Torlavex.CameraControl.SiteCameraController cameraControl;
        System.Collections.Generic.List<Torlavex.World.SiteData.Cell> row;
        string[] seeds;
        string watching;
        Torlavex.World.SiteData.Cell mapCell;
        string mapId;
        UnityEngine.Vector3 mapFoot;
        UnityEngine.Vector3 toCameraFlat;
        int clipFrame;
        float clipNext;
        string wiliwiliId;
        /// <summary>The row's kiawe, each with its hex and plant id (CaptureTrunks; the dead-tree capture's trees are another list).</summary>
        List<(SiteData.Cell cell, string plantId)> rowTrees;
        /// <summary>The capture's heading (-captureDeadTreesYaw) and the folder of the clip being recorded.</summary>
        float yaw;
        string clipFolder;

        /// <summary>
        /// The trunk capture. It plants two kiawe in a row of bare hexes and puts ground covers behind them. It grows
        /// the kiawe, then kills, fells and decays them through every log class into trunks. It plants koaia and
        /// ginger on the trunks and grows them. It then works on a map kiawe: its log or stump, seedlings on the
        /// stump, and a wiliwili that supersedes the trunk. Optional pop bursts, root captures and a stump gallery
        /// follow. The notes go to trunks.txt beside the frames.
        /// </summary>
        private IEnumerator CaptureTrunks(Camera camera, RenderTexture target, Texture2D readback, int width, int height, string output)
        {
            // The camera, render target, readback texture and frame size go into fields instead of
            // being passed on, so CaptureRow, CaptureMap and ClipFrames are later called with only
            // a label and frame numbers.
            captureCamera = camera;
            captureTarget = target;
            captureReadback = readback;
            captureWidth = width;
            captureHeight = height;
            // All four bootstrap objects are checked together, so a missing one stops the capture
            // before any output folder is made or any world action is sent.
            controller = this.bootstrap.Controller;
            view = this.bootstrap.View;
            site = this.bootstrap.Site;
            cameraControl = this.bootstrap.CameraController;
            if (controller == null || view?.DeadTrees == null || site == null || cameraControl == null)
            {
                Debug.LogError("Trunk capture: needs the site controller, the world view with its dead trees, and the camera.");
                yield break;
            }

            // This polls once a frame for up to 30 real seconds, and that clock keeps running even
            // when game time is paused. If the session is still down or has no world at the end,
            // the capture ends.
            var waiting = Time.realtimeSinceStartup + 30f;
            while (controller.Session?.Connected != true && Time.realtimeSinceStartup < waiting) yield return null;
            if (controller.Session?.Connected != true || controller.World == null)
            {
                Debug.LogError("Trunk capture: no connected world.");
                yield break;
            }
            // Each of the three core species must be in the catalog, and any missing one ends the
            // run before anything is seeded.
            foreach (var part in new[] { "kiawe", "koaia", "hedychium-gardnerianum" })
            {
                if (controller.Catalog?.Get(part) == null)
                {
                    Debug.LogError("Trunk capture: the catalog has no species " + part + ".");
                    yield break;
                }
            }

            // The yaw and the lighting hour come from flags, with pi and 10.5 passed to Fraction
            // alongside them. Lighting stops advancing first, so every frame shares one hour.
            yaw = Fraction(Argument("-captureDeadTreesYaw"), Mathf.PI);
            var lighting = this.bootstrap.Lighting;
            if (lighting != null)
            {
                lighting.advanceTime = false;
                lighting.hour = Fraction(Argument("-captureDeadTreesHour"), 10.5f);
                lighting.Apply();
            }
            var focusArg = Argument("-captureFocus");
            // A -captureFocus such as "5,7" splits into two parts. A missing flag, or one without
            // exactly two comma-separated parts, uses -13.28, 3.39, which are the same values each
            // part is given.
            Vector2 focus = focusArg != null ? focusArg.Split(',') is var parts && parts.Length == 2
                ? new Vector2(Fraction(parts[0], -13.28f), Fraction(parts[1], 3.39f)) : new Vector2(-13.28f, 3.39f) : new Vector2(-13.28f, 3.39f);
            outputDir = Path.Combine(output, "trunks");
            Directory.CreateDirectory(outputDir);
            // notes starts empty on each run and reaches disk only through the File.WriteAllLines
            // calls below.
            notes = new List<string>();

            // A row of two hexes, one hop apart along the camera's heading.
            var ahead = new Vector2(Mathf.Cos(yaw), Mathf.Sin(yaw));
            row = null;
            // Candidates are ordered by distance from the focus and capped at 400. The first
            // plantable anchor that has a distinct cell within 5 units of the point 16 units along
            // the heading forms the row. With yaw pi, ahead is (-1, 0), so an anchor at 10,4 looks
            // for its partner near -6,4.
            foreach (var anchor in ActionJobs.OrderByDistance(site.cells.Where(RowCandidate), focus.x, focus.y).Take(400))
            {
                if (!Plantable(anchor)) continue;
                var next = NearestCell(anchor.x + ahead.x * 16f, anchor.z + ahead.y * 16f, 5f);
                if (next != null && next != anchor) { row = new List<SiteData.Cell> { anchor, next }; break; }
            }
            if (row == null)
            {
                Fail(string.Format("no two plantable bare hexes near {0:0},{1:0}; give another -captureFocus.", focus.x, focus.y));
                yield break;
            }
            // helpers keeps only the ground covers the catalog has, so it may be empty; both the
            // row and the map stages plant from it.
            helpers = new[] { "ilima", "pili" }.Where(name => controller.Catalog?.Get(name) != null).ToList();
            // Every species in the run, helpers included, gets 4 seeds before any plant is
            // submitted. This runs on every path, and the later helper plantings on the map trunk
            // seed nothing more.
            foreach (var part in new[] { "kiawe", "koaia", "hedychium-gardnerianum" }.Concat(helpers))
            {
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = part, ["amount"] = 4 });
            }
            yield return Wait(10f);

            // behind is ahead turned a quarter turn: with yaw pi, ahead (-1, 0) gives behind (0,
            // -1).
            behind = new Vector2(-Mathf.Sin(yaw), Mathf.Cos(yaw));
            // Either -captureTrunksMapOnly or -captureTrunksLog skips the whole planted row and
            // goes straight to the map kiawe.
            if (Argument("-captureTrunksMapOnly") == null && Argument("-captureTrunksLog") == null)
            {
                // Ground covers go on a hex behind each kiawe, then the kiawe itself.
                foreach (var rowCell in row)
                {
                    // Only neighbours that resolve to a cell and pass GroundCoverHex are ranked,
                    // and the one with the highest BehindOf score relative to the kiawe's hex
                    // wins.
                    var cover = rowCell.neighbors.Select(CellAt).Where(GroundCoverHex).OrderByDescending(c => BehindOf(rowCell, c)).FirstOrDefault();
                    // A missing cover hex or an empty helper list is reported, but the kiawe is
                    // still planted in its hex.
                    if (cover == null || helpers.Count == 0)
                    {
                        Fail(string.Concat("no hex behind ", rowCell.index, " for the ground covers; the kiawe stays at stage 3 and leaves no trunk."));
                    }
                    else
                    {
                        // The cover hex is razed of everything first, and then each helper goes in
                        // with random placement.
                        controller.Submit(new JObject { ["type"] = "raze", ["cell"] = cover.index, ["target"] = "all" }, null, true);
                        foreach (var helper in helpers)
                        {
                            controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cover.index, ["species"] = helper, ["placement"] = "random" }, null, true);
                        }
                    }
                    // Submit returns whether the action was queued plus a reason; only the flag
                    // and the reason are read here.
                    var (queued, _, reason) = controller.Submit(new JObject { ["type"] = "plant", ["cell"] = rowCell.index, ["species"] = "kiawe", ["placement"] = "centered" }, null, true);
                    if (!queued)
                    {
                        Fail(string.Concat("planting kiawe in ", rowCell.index, " was not queued: ", reason, "."));
                    }
                }
                yield return Wait(10f);
                // Both kiawe must report growth 4 or more within 10 seconds. A plant with no
                // growth field counts as 5 and passes, while a missing plant keeps the wait going.
                yield return WaitUntil(() =>
                {
                    foreach (var anchor in row)
                    {
                        var kiawe = PlantOn(anchor, "kiawe");
                        if (kiawe == null || (int)(kiawe["growth"] ?? 5) < 4) return false;
                    }
                    return true;
                }, 10f, "both kiawe planted");
                // trees pairs each row hex with its kiawe's id, and a hex whose kiawe is missing
                // drops out. Fewer than two ends the run, because every later step indexes
                // trees[0] and trees[1].
                rowTrees = row.Select(anchor => (cell: anchor, plantId: (string)PlantOn(anchor, "kiawe")?["id"])).Where(t => t.plantId != null).ToList();
                if (rowTrees.Count < 2)
                {
                    Fail("fewer than two kiawe planted.");
                    yield break;
                }
                // Four rounds of debug.grow run on each tree's hex. Each round is followed by a
                // 10-second Wait and one real second.
                for (var i = 0; i < 4; i++)
                {
                    foreach (var tree in rowTrees)
                    {
                        controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = tree.cell.index });
                    }
                    yield return Wait(10f);
                    yield return new WaitForSecondsRealtime(1f);
                }
                // A tree whose view is missing compares null against 5.4, which is false, so the
                // wait holds until both trees are drawn at 5.4 or taller.
                yield return WaitUntil(() => rowTrees.All(t => view.PlantOf(t.plantId)?.DrawnHeight >= 5.4f), AdoptedChasePitch, "the kiawe eased to their grown size");
                foreach (var tree in rowTrees)
                {
                    Note(string.Format("kiawe {0} in hex {1}, stage {2}", tree.plantId, tree.cell.index, (int?)PlantOn(tree.cell, "kiawe")?["growth"]));
                }

                // Kill both, fell both, then decay each log class by class down to a trunk.
                rowMiddle = new Vector2(row.Average(c => c.x), row.Average(c => c.z));
                // rowMiddle, the mean of the two hex centres, is set before the first action; with
                // hexes at x 10 and 26 it lies at x 18. Killing comes first because the fell step
                // is given DeadStanding as its tree filter.
                yield return ActOnTrees("debug.tree.kill", _ => true, IsDying, "dying");
                yield return ActOnTrees("debug.tree.fell", DeadStanding, IsLog, "a log");
                // Decay waits up to 30 seconds for both falls to finish playing.
                yield return WaitUntil(FallsPlayedOut, 30f, "the falls played out");
                // Classes 2 to 5 are reached one at a time. Each round passes BelowClass as the
                // tree filter and ReachedClass as the goal for that class.
                for (var logClass = 2; logClass <= 5; logClass++)
                {
                    // The loop counter is copied because a C# for loop shares one variable across
                    // iterations; without the copy the lambdas could see a later class than this
                    // round's.
                    var decayClass = logClass;
                    yield return ActOnTrees("debug.tree.decay", t => BelowClass(t, decayClass), t => ReachedClass(t, decayClass), string.Format("a class {0} log", decayClass));
                }
                // The class 5 log is captured before one more decay, filtered by Decayable, turns
                // it into a trunk.
                yield return CaptureRow("log-5");
                yield return ActOnTrees("debug.tree.decay", Decayable, IsTrunk, "a trunk");
                yield return new WaitForSecondsRealtime(1f);
                foreach (var tree in rowTrees)
                {
                    // A missing trunk record goes to TrunkRadiusCm as an empty object so the note
                    // still prints, and a null record prints as empty text.
                    Note(string.Concat(string.Format("trunk {0}: phase {1}, view {2}, trunk radius {3} cm, ", tree.plantId, PhaseOf(tree), view.DeadTrees.PhaseOf(tree.plantId),
                        FallenTrees.TrunkRadiusCm(TrunkRecord(tree.cell, tree.plantId) ?? new JObject(), site)), "record ", TrunkRecord(tree.cell, tree.plantId)?.ToString(Formatting.None)));
                }
                yield return CaptureRow("trunk");
                // Without two trunks the plantings have no host, so the notes gathered so far are
                // written and the run stops.
                if (rowTrees.Any(NotTrunk))
                {
                    Fail("not every kiawe became a trunk; the plantings need one.");
                    File.WriteAllLines(Path.Combine(outputDir, "trunks.txt"), notes);
                    yield break;
                }

                // The koaia and the ginger go on the two trunks.
                seeds = new[] { "koaia", "hedychium-gardnerianum" };
                for (var i = 0; i < 2; i++)
                {
                    var (seedQueued, _, seedReason) = controller.Submit(new JObject { ["type"] = "plant", ["cell"] = rowTrees[i].cell.index, ["species"] = seeds[i], ["placement"] = "trunk", ["host"] = rowTrees[i].plantId }, null, true);
                    if (!seedQueued)
                    {
                        Fail(string.Concat("planting ", seeds[i], " on trunk ", rowTrees[i].plantId, " was not queued: ", seedReason, "."));
                    }
                }
                yield return Wait(10f);
                // SeedsPlanted gets 10 seconds, and then 2 real seconds pass before the seedlings
                // are read back.
                yield return WaitUntil(SeedsPlanted, 10f, "both seeds planted on their trunks");
                yield return new WaitForSecondsRealtime(2f);
                // Each seedling is checked three ways: it exists in the host's hex, its hostTrunk
                // names that trunk, and its x and z offsets match the trunk record's within 1e-6.
                // A missing seedling skips the rest of its checks.
                for (var i = 0; i < 2; i++)
                {
                    var seedling = PlantOn(rowTrees[i].cell, seeds[i]);
                    if (seedling == null)
                    {
                        Fail(string.Concat("the world has no ", seeds[i], " in ", rowTrees[i].cell.index, " after the trunk planting."));
                        continue;
                    }
                    if ((string)seedling["hostTrunk"] != rowTrees[i].plantId)
                    {
                        Fail(string.Format("{0} {1} does not name its trunk: hostTrunk {2}.", seeds[i], seedling["id"], seedling["hostTrunk"]));
                    }
                    var trunk = TrunkRecord(rowTrees[i].cell, rowTrees[i].plantId);
                    var seedlingPos = seedling["position"] as JObject;
                    var trunkPos = trunk?["position"] as JObject;
                    if (trunkPos != null && seedlingPos != null
                        && (Math.Abs((double)trunkPos["x"] - (double)seedlingPos["x"]) > 1e-06 || Math.Abs((double)trunkPos["z"] - (double)seedlingPos["z"]) > 1e-06))
                    {
                        Fail(string.Format("{0} stands at {1},{2}, not at its trunk {3},{4}.", seeds[i], seedlingPos["x"], seedlingPos["z"], trunkPos["x"], trunkPos["z"]));
                    }
                    var seedlingView = view.PlantOf((string)seedling["id"]);
                    // The seedling's foot is the hex centre plus its recorded offset, or the
                    // centre alone when the offset is missing. The noted height is the drawn
                    // height above the ground there, less 0.02, or NaN without a view.
                    var footX = rowTrees[i].cell.x + ((float?)seedlingPos?["x"] ?? 0f);
                    var footZ = rowTrees[i].cell.z + ((float?)seedlingPos?["z"] ?? 0f);
                    var above = seedlingView != null ? seedlingView.Position.y - this.bootstrap.GroundY(footX, footZ) - 0.02f : float.NaN;
                    Note(string.Concat(string.Format("{0} {1} on trunk {2}: hostTrunk {3}, birthStageCap {4}, drawn {5:0.000} m above the ground ",
                        seeds[i], seedling["id"], rowTrees[i].plantId, seedling["hostTrunk"], seedling["birthStageCap"], above),
                        string.Format("(trunk radius {0} cm; a plant stands on the cut, Stumps.Top); record {1}",
                        FallenTrees.TrunkRadiusCm(trunk ?? new JObject(), site), seedling.ToString(Formatting.None))));
                }
                yield return CaptureRow("planted");

                // The koaia grows until it replaces its trunk.
                watching = null;
                // replacedAt stays -1 unless a grow finds the koaia replacing its trunk. The koaia
                // id is passed to WatchGrowth, a separate coroutine that runs alongside this loop,
                // and watching is cleared after the loop before one frame is yielded.
                var replacedAt = -1;
                watching = (string)PlantOn(rowTrees[0].cell, "koaia")?["id"];
                if (watching == null)
                {
                    Fail("no koaia to watch as it grows.");
                }
                else
                {
                    StartCoroutine(WatchGrowth(watching, "the koaia"));
                }
                // Each of up to 4 grows reads the koaia and checks whether its trunk record
                // remains. It then waits for the drawn size to ease to the new stage, notes the
                // result and captures a frame.
                for (var grow = 1; grow <= 4; grow++)
                {
                    controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = rowTrees[0].cell.index });
                    yield return Wait(10f);
                    yield return new WaitForSecondsRealtime(1.5f);
                    var koaia = PlantOn(rowTrees[0].cell, "koaia");
                    var trunkStands = TrunkRecord(rowTrees[0].cell, rowTrees[0].plantId) != null;
                    // A missing koaia reads as stage 0, and its stem radius is noted as 0.
                    var koaiaStage = (int?)koaia?["growth"] ?? 0;
                    yield return WaitUntil(() => GrownTo((string)koaia?["id"], koaiaStage), 30f, "the koaia eased to its new size");
                    var koaiaView = koaia != null ? view.PlantOf((string)koaia["id"]) : null;
                    // The foot height converts the drawn position back to site coordinates to
                    // sample the ground under it, then subtracts the same 0.02 as the seedling
                    // check.
                    var koaiaFoot = koaiaView != null
                        ? koaiaView.Position.y - this.bootstrap.GroundY(SiteFrame.FromUnity(koaiaView.Position).Item1, SiteFrame.FromUnity(koaiaView.Position).Item2) - 0.02f
                        : float.NaN;
                    Note(string.Format("grow {0}: koaia stage {1}, stem {2} cm, drawn {3:0.00} m tall, its foot {4:0.000} m above the ground, hostTrunk {5}, trunk {6}, view phase {7}",
                        grow, koaiaStage, koaia != null ? FallenTrees.StemRadiusCm(koaia, koaiaStage, site) : 0L, koaiaView?.DrawnHeight ?? 0f, koaiaFoot,
                        koaia?["hostTrunk"], trunkStands ? "stands" : "gone", view.DeadTrees.PhaseOf(rowTrees[0].plantId)));
                    yield return CaptureRow(string.Format("grow-{0}", grow));
                    // Replacement needs both signs at once: the trunk record gone and hostTrunk
                    // cleared. One without the other, such as the trunk gone while hostTrunk still
                    // names it, is reported as a disagreement and the grows go on.
                    if (!trunkStands && koaia?["hostTrunk"] == null)
                    {
                        replacedAt = koaiaStage;
                        break;
                    }
                    if (!trunkStands != (koaia?["hostTrunk"] == null))
                    {
                        Fail(string.Format("grow {0}: the trunk and the koaia's hostTrunk disagree.", grow));
                    }
                }
                watching = null;
                yield return null;
                if (replacedAt < 0)
                {
                    Fail("the koaia never replaced its trunk within 4 grows.");
                }
                else
                {
                    Note(string.Format("the koaia replaced the trunk at stage {0}", replacedAt));
                }

                // The ginger grows twice and stays on its trunk.
                for (var grow = 1; grow <= 2; grow++)
                {
                    controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = rowTrees[1].cell.index });
                    yield return Wait(10f);
                    yield return new WaitForSecondsRealtime(1.5f);
                    // The ginger is read after each grow as the koaia is, but its stage only feeds
                    // the ease wait and the note, and nothing ends this loop early.
                    var ginger = PlantOn(rowTrees[1].cell, "hedychium-gardnerianum");
                    var gingerStage = (int?)ginger?["growth"] ?? 0;
                    yield return WaitUntil(() => GrownTo((string)ginger?["id"], gingerStage), 30f, "the ginger eased to its new size");
                    var gingerView = ginger != null ? view.PlantOf((string)ginger["id"]) : null;
                    var gingerFoot = gingerView != null
                        ? gingerView.Position.y - this.bootstrap.GroundY(SiteFrame.FromUnity(gingerView.Position).Item1, SiteFrame.FromUnity(gingerView.Position).Item2) - 0.02f
                        : float.NaN;
                    Note(string.Format("ginger grow {0}: stage {1}, drawn {2:0.00} m tall, its foot {3:0.000} m above the ground, hostTrunk {4}, trunk {5}",
                        grow, gingerStage, gingerView?.DrawnHeight ?? 0f, gingerFoot, ginger?["hostTrunk"],
                        TrunkRecord(rowTrees[1].cell, rowTrees[1].plantId) != null ? "stands" : "gone"));
                }
                yield return CaptureRow("ginger-3");
                // The ginger passes only if it still exists, still names the second trunk, and
                // that trunk's record is still there after both grows.
                var keptGinger = PlantOn(rowTrees[1].cell, "hedychium-gardnerianum");
                if (keptGinger == null || (string)keptGinger["hostTrunk"] != rowTrees[1].plantId || TrunkRecord(rowTrees[1].cell, rowTrees[1].plantId) == null)
                {
                    Fail("the ginger did not stay on its trunk.");
                }
                else
                {
                    Note(string.Concat("the ginger stays on trunk ", rowTrees[1].plantId));
                }
            }

            // The map kiawe nearest the focus.
            mapCell = ActionJobs.OrderByDistance(site.cells.Where(MapKiawe), focus.x, focus.y).FirstOrDefault();
            // Every path reaches this search, including map-only and log modes. With no map kiawe,
            // the notes are written and the run stops.
            if (mapCell == null)
            {
                Fail("no map kiawe near the focus.");
                File.WriteAllLines(Path.Combine(outputDir, "trunks.txt"), notes);
                yield break;
            }
            // The map kiawe's id and offset come from the hex MapKiawe picked. mapFoot starts as
            // the ground point under its recorded position, converted to Unity space.
            mapId = (string)PlantOn(mapCell, "kiawe")["id"];
            var mapPos = PlantOn(mapCell, "kiawe")["position"] as JObject;
            var mapFlat = new Vector2(mapCell.x + ((float?)mapPos?["x"] ?? 0f), mapCell.z + ((float?)mapPos?["z"] ?? 0f));
            mapFoot = SiteFrame.ToUnity(mapFlat.x, this.bootstrap.GroundY(mapFlat.x, mapFlat.y), mapFlat.y);
            // toCameraFlat negates behind's x and keeps it level, so behind (0, -1) gives (0, 0,
            // -1).
            toCameraFlat = new Vector3(-behind.x, 0f, behind.y);
            // The clip folder, frame count and next time are cleared before any burst records
            // frames.
            clipFolder = null;
            clipFrame = 0;
            clipNext = 0f;

            // Log mode ends the run here with the notes written, so the raze, pop, root and
            // gallery stages never run under -captureTrunksLog.
            if (Argument("-captureTrunksLog") != null)
            {
                // Kill and fell the map kiawe and plant the koaia on its stump while the log lies.
                controller.DevAction(new JObject { ["type"] = "debug.tree.kill", ["cell"] = mapCell.index, ["plantId"] = mapId });
                yield return Wait(10f);
                controller.DevAction(new JObject { ["type"] = "debug.tree.fell", ["cell"] = mapCell.index, ["plantId"] = mapId });
                yield return Wait(10f);
                yield return WaitUntil(MapIsLog, AdoptedChaseField, "the map kiawe a log");
                yield return WaitUntil(MapFallPlayedOut, 30f, "the fall played out");
                yield return new WaitForSecondsRealtime(2f);
                // While the log lies, the stump copy's drawn position replaces the computed
                // mapFoot.
                var felledStump = view.DeadTrees.StumpOf(mapId);
                if (felledStump != null)
                {
                    mapFoot = felledStump.Position;
                }
                else
                {
                    Fail("the felled map kiawe has no stump copy while its log lies.");
                }
                Note(string.Format("map kiawe {0} in hex {1}: felled, phase {2}; free trunks (the panel's stump rows) {3}", mapId, mapCell.index, MapPhase(), FreeTrunks()));
                // A lying log must still leave a free trunk for planting, so an empty FreeTrunks
                // result is reported.
                if (FreeTrunks().Length == 0)
                {
                    Fail("the felled map kiawe's stump is no free trunk while its log lies.");
                }
                yield return CaptureMap("log");
                yield return PlantOnStump("koaia");
                var stumpKoaia = PlantOn(mapCell, "koaia");
                Note(string.Format("{0} {1} on the stump: hostTrunk {2}, the host's phase {3}, free trunks {4}", "koaia", stumpKoaia?["id"], stumpKoaia?["hostTrunk"], MapPhase(), FreeTrunks()));
                // The stump koaia passes only when it names the map kiawe as host and that host is
                // still in the Log phase.
                if ((string)stumpKoaia?["hostTrunk"] != mapId || MapPhase() != FallenTrees.Phase.Log)
                {
                    Fail("no koaia on the stump while the log lies.");
                }
                yield return CaptureMap("log-planted");
                File.WriteAllLines(Path.Combine(outputDir, "trunks.txt"), notes);
                yield break;
            }

            // Raze the map kiawe to its trunk.
            controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = "wiliwili", ["amount"] = 4 });
            yield return Wait(10f);
            // The kiawe is razed by plant id. After its trunk stands, 8 real seconds pass
            // before the stump copy is read.
            controller.Submit(new JObject { ["type"] = "raze", ["cell"] = mapCell.index, ["plantId"] = mapId }, null, true);
            yield return Wait(10f);
            yield return WaitUntil(() => IsTrunk((mapCell, mapId)), 15f, "the razed map kiawe's trunk");
            yield return new WaitForSecondsRealtime(8f);
            Note(string.Format("map kiawe {0} in hex {1}: razed; free trunks {2}; trunk radius {3} cm", mapId, mapCell.index, FreeTrunks(),
                FallenTrees.TrunkRadiusCm(TrunkRecord(mapCell, mapId) ?? new JObject(), site)));
            var razedStump = view.DeadTrees.StumpOf(mapId);
            if (razedStump != null)
            {
                // The gap between the stump copy and the computed foot is noted as a horizontal
                // distance and a height before mapFoot moves onto the stump; a stump 0.3 m across
                // and 0.1 m up notes 0.30 and 0.10.
                var offset = new Vector2(razedStump.Position.x - mapFoot.x, razedStump.Position.z - mapFoot.z);
                Note(string.Format("the stump stands {0:0.00} m from the record's point, {1:0.00} m above its ground", offset.magnitude, razedStump.Position.y - mapFoot.y));
                mapFoot = razedStump.Position;
            }
            else
            {
                Fail("the razed map kiawe has no stump copy.");
            }
            yield return CaptureMap("trunk");

            if (Argument("-captureTrunksPops") != null)
            {
                // A raze burst on the next map kiawe.
                var razeCell = ActionJobs.OrderByDistance(site.cells.Where(MapKiawe), focus.x, focus.y).FirstOrDefault();
                if (razeCell == null)
                {
                    Fail("no map kiawe for the raze burst.");
                }
                else
                {
                    var razeId = (string)PlantOn(razeCell, "kiawe")["id"];
                    // Frames run one before the action, sixteen during it and one after, numbered
                    // 0, 1 to 16 and 17, so the raze clip is one continuous sequence.
                    yield return MoveCamera(PopView(razeCell));
                    yield return ClipFrames("raze", 0, 1, 0f);
                    controller.Submit(new JObject { ["type"] = "raze", ["cell"] = razeCell.index, ["plantId"] = razeId }, null, true);
                    yield return ClipFrames("raze", 1, 16, 0.25f);
                    yield return new WaitForSecondsRealtime(8f);
                    yield return ClipFrames("raze", 17, 1, 0f);
                    var popStump = view.DeadTrees.StumpOf(razeId);
                    string stumpText;
                    // A missing stump, or a StumpFrame that returns false, is noted as none.
                    if (popStump == null || !popStump.StumpFrame(out var variant, out var style, out var frame))
                    {
                        stumpText = "none";
                    }
                    else
                    {
                        // The matrix's fourth column is its translation. The yaw is the rotation's
                        // y angle in degrees, and the scale is read from x alone.
                        stumpText = string.Format("v{0} s{1} at {2:0.00} yaw {3:0.0} scale {4:0.00}", variant, style, (Vector3)frame.GetColumn(3), frame.rotation.eulerAngles.y, frame.lossyScale.x);
                    }
                    Note(string.Concat("pop raze: stump ", stumpText, "; record ", TrunkRecord(razeCell, razeId)?.ToString(Formatting.None)));
                }

                // A fell burst, then the log's decay down to a trunk.
                var fellCell = ActionJobs.OrderByDistance(site.cells.Where(MapKiawe), focus.x, focus.y).FirstOrDefault();
                if (fellCell == null)
                {
                    Fail("no map kiawe for the fell burst.");
                }
                else
                {
                    var fellId = (string)PlantOn(fellCell, "kiawe")["id"];
                    // The first fell frame comes before the kill, so the clip opens on the
                    // standing tree.
                    yield return MoveCamera(PopView(fellCell));
                    yield return ClipFrames("fell", 0, 1, 0f);
                    controller.DevAction(new JObject { ["type"] = "debug.tree.kill", ["cell"] = fellCell.index, ["plantId"] = fellId });
                    yield return Wait(10f);
                    controller.DevAction(new JObject { ["type"] = "debug.tree.fell", ["cell"] = fellCell.index, ["plantId"] = fellId });
                    yield return ClipFrames("fell", 1, 16, 0.25f);
                    yield return WaitUntil(() => FallPlayedOut(fellId), 30f, "the fall played out");
                    yield return ClipFrames("fell", 17, 1, 0f);
                    Note(string.Concat("pop fell: map crown ", view.DeadTrees.CrownAt(fellId, fellCell.index), "; record ", TrunkRecord(fellCell, fellId)?.ToString(Formatting.None)));
                    Note(string.Concat("pop fell: copy ", Describe(view.DeadTrees.CopyOf(fellId)), "; stump ", Describe(view.DeadTrees.StumpOf(fellId))));
                    // Classes 2 to 5 decay without frames, each waiting for its class. Only the
                    // last decay, into a trunk, is clipped, as frames 0, 1 to 12 and 13.
                    for (var logClass = 2; logClass <= 5; logClass++)
                    {
                        var popClass = logClass;
                        controller.DevAction(new JObject { ["type"] = "debug.tree.decay", ["cell"] = fellCell.index, ["plantId"] = fellId });
                        yield return WaitUntil(() => ReachedClass((fellCell, fellId), popClass), AdoptedChaseField, string.Format("a class {0} log", popClass));
                    }
                    yield return new WaitForSecondsRealtime(2f);
                    yield return ClipFrames("decay", 0, 1, 0f);
                    controller.DevAction(new JObject { ["type"] = "debug.tree.decay", ["cell"] = fellCell.index, ["plantId"] = fellId });
                    yield return ClipFrames("decay", 1, 12, 0.25f);
                    yield return WaitUntil(() => IsTrunk((fellCell, fellId)), AdoptedChaseField, "the log gone to a trunk");
                    yield return new WaitForSecondsRealtime(3f);
                    yield return ClipFrames("decay", 13, 1, 0f);
                }
                // Camera control is turned back on after the bursts, whichever of them ran.
                cameraControl.enabled = true;
            }

            var rootsArg = Argument("-captureTrunksRoots");
            if (rootsArg != null)
            {
                // One map kiawe's trunk per root capture; the first uses the trunk already razed.
                var first = true;
                // Each comma-separated root name gets one capture. The first reuses the razed map
                // trunk, every later one razes the next map kiawe found, and the loop stops when
                // none is left. The run then ends, so the koaia, wiliwili and gallery stages are
                // skipped.
                foreach (var root in rootsArg.Split(','))
                {
                    if (!first)
                    {
                        mapCell = ActionJobs.OrderByDistance(site.cells.Where(MapKiawe), focus.x, focus.y).FirstOrDefault();
                        if (mapCell == null)
                        {
                            Fail(string.Concat("no map kiawe left for ", root, "."));
                            break;
                        }
                        mapId = (string)PlantOn(mapCell, "kiawe")["id"];
                        controller.Submit(new JObject { ["type"] = "raze", ["cell"] = mapCell.index, ["plantId"] = mapId }, null, true);
                        yield return Wait(10f);
                        yield return WaitUntil(() => IsTrunk((mapCell, mapId)), 15f, "the next map kiawe's trunk");
                        yield return new WaitForSecondsRealtime(8f);
                        // A later trunk's stump copy moves mapFoot; when that copy is missing, the
                        // previous point is kept.
                        var nextStump = view.DeadTrees.StumpOf(mapId);
                        if (nextStump != null)
                        {
                            mapFoot = nextStump.Position;
                        }
                    }
                    first = false;
                    yield return MapScene().ShootRoots(root);
                }
                File.WriteAllLines(Path.Combine(outputDir, "trunks.txt"), notes);
                yield break;
            }

            // A koaia on the trunk, razed again: the trunk stays.
            yield return PlantOnStump("koaia");
            if (PlantOn(mapCell, "koaia") == null)
            {
                Fail("the server did not plant the koaia on the map kiawe's trunk.");
                File.WriteAllLines(Path.Combine(outputDir, "trunks.txt"), notes);
                yield break;
            }
            Note(string.Format("koaia on it: birthStageCap {0}, free trunks now [{1}]", PlantOn(mapCell, "koaia")?["birthStageCap"], FreeTrunks()));
            yield return CaptureMap("koaia-seedling");
            // The koaia is razed by its own id, and the trunk record under mapId must outlive it.
            controller.Submit(new JObject { ["type"] = "raze", ["cell"] = mapCell.index, ["plantId"] = (string)PlantOn(mapCell, "koaia")["id"] }, null, true);
            yield return Wait(10f);
            yield return WaitUntil(() => PlantOn(mapCell, "koaia") == null, 10f, "the koaia razed");
            yield return new WaitForSecondsRealtime(4f);
            Note(string.Concat("koaia razed: the trunk ", TrunkRecord(mapCell, mapId) != null ? "stays" : "WENT", ", free trunks [", FreeTrunks(), "]"));
            if (TrunkRecord(mapCell, mapId) == null)
            {
                Fail("a raze of the plant on a trunk took the trunk.");
            }

            // A wiliwili on the trunk, with ground covers on two open neighbours.
            yield return PlantOnStump("wiliwili");
            Note(string.Format("wiliwili on it: birthStageCap {0}", PlantOn(mapCell, "wiliwili")?["birthStageCap"]));
            // Up to two neighbours that resolve to a cell, are bare and plantable, and are not
            // excluded, pastured or built on are razed and given the helpers seeded at the start.
            foreach (var cover in mapCell.neighbors.Select(CellAt).Where(c => c != null && SoilValue.BarePlantable(c) && !c.excluded && c.pasture == null
                && (c.infrastructure == null || c.infrastructure.Count == 0)).Take(2))
            {
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = cover.index, ["target"] = "all" }, null, true);
                foreach (var helper in helpers)
                {
                    controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cover.index, ["species"] = helper, ["placement"] = "random" }, null, true);
                }
            }
            yield return Wait(10f);
            yield return CaptureMap("size-1");

            // Up to 4 grows run until the wiliwili no longer names a host trunk. Its id feeds both
            // WatchGrowth and the ease wait, and a null id is reported while the grows still run.
            wiliwiliId = (string)PlantOn(mapCell, "wiliwili")?["id"];
            var superseded = false;
            watching = wiliwiliId;
            if (watching == null)
            {
                Fail("no wiliwili to watch as it grows.");
            }
            else
            {
                StartCoroutine(WatchGrowth(watching, "the wiliwili"));
            }
            for (var grow = 1; grow <= 4 && !superseded; grow++)
            {
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = mapCell.index });
                yield return Wait(10f);
                yield return new WaitForSecondsRealtime(1.5f);
                var wiliwili = PlantOn(mapCell, "wiliwili");
                var wiliwiliStage = (int?)wiliwili?["growth"] ?? 0;
                yield return WaitUntil(() => GrownTo(wiliwiliId, wiliwiliStage), 30f, "the wiliwili eased to its new size");
                var wiliwiliView = view.PlantOf(wiliwiliId);
                // Here the foot is measured from the stump's height rather than from sampled
                // ground, and any horizontal drift over 0.01 m from the stump is reported.
                var wiliwiliFoot = wiliwiliView != null ? wiliwiliView.Position.y - mapFoot.y : float.NaN;
                if (wiliwiliView != null)
                {
                    var drift = new Vector2(wiliwiliView.Position.x - mapFoot.x, wiliwiliView.Position.z - mapFoot.z);
                    if (drift.magnitude > 0.01f)
                    {
                        Fail(string.Format("the wiliwili stands {0:0.00} m from the stump.", drift.magnitude));
                    }
                }
                // Supersession is read as hostTrunk being null, so a missing wiliwili also reads
                // as superseded and ends the loop.
                superseded = wiliwili?["hostTrunk"] == null;
                Note(string.Format("grow {0}: wiliwili stage {1}, stem {2} cm, drawn {3:0.00} m tall, foot {4:0.000} m, top {5:0.00} m, hostTrunk {6}, supersededTrunk {7}, trunk {8}",
                    grow, wiliwiliStage, wiliwili != null ? FallenTrees.StemRadiusCm(wiliwili, wiliwiliStage, site) : 0L, wiliwiliView?.DrawnHeight ?? 0f, wiliwiliFoot,
                    wiliwiliFoot + (wiliwiliView?.DrawnHeight ?? 0f), wiliwili?["hostTrunk"], wiliwili?["supersededTrunk"],
                    TrunkRecord(mapCell, mapId) != null ? "stands" : "gone"));
                // Frames are named by stage, so a grow that lands on stage 3 saves as size-3.
                yield return CaptureMap(string.Format("size-{0}", wiliwiliStage));
            }
            watching = null;
            yield return null;
            if (!superseded)
            {
                Fail("the wiliwili never superseded the trunk within 4 grows.");
            }
            // Razing the wiliwili that took over the trunk must leave a trunk record under the
            // wiliwili's own id, with the wiliwili species.
            controller.Submit(new JObject { ["type"] = "raze", ["cell"] = mapCell.index, ["plantId"] = wiliwiliId }, null, true);
            yield return Wait(10f);
            yield return WaitUntil(WiliwiliRazed, 10f, "the wiliwili razed");
            yield return new WaitForSecondsRealtime(8f);
            var newTrunk = TrunkRecord(mapCell, wiliwiliId);
            Note(string.Format("wiliwili razed: the record {0} {1}, free trunks [{2}]", newTrunk?["species"], newTrunk?["id"], FreeTrunks()));
            if ((string)newTrunk?["species"] != "wiliwili")
            {
                Fail("a raze of the tree that superseded the trunk left no trunk of its species.");
            }
            yield return CaptureMap("new-trunk");

            // A stump gallery: each species grown on an open hex, razed, and its stump captured.
            foreach (var gallery in new[] { "acacia-koa", "koaia" })
            {
                // A gallery species missing from the catalog, a missing hex, or a plant that stops
                // short is noted and skipped rather than failed.
                if (controller.Catalog?.Get(gallery) == null)
                {
                    Note(string.Concat("the catalog has no ", gallery, "."));
                    continue;
                }
                // The gallery hex is the nearest plantable hex to the focus that OpenForStump
                // accepts. The first neighbour OpenNeighbour accepts, if any, gets the helpers,
                // which are seeded again here with 2 each.
                var galleryCell = ActionJobs.OrderByDistance(site.cells.Where(Plantable), focus.x, focus.y).FirstOrDefault(OpenForStump);
                if (galleryCell == null)
                {
                    Note(string.Concat("no open hex for a ", gallery, " stump."));
                    continue;
                }
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = gallery, ["amount"] = 2 });
                yield return Wait(10f);
                var coverCell = galleryCell.neighbors.Select(CellAt).FirstOrDefault(OpenNeighbour);
                if (coverCell != null)
                {
                    foreach (var helper in helpers)
                    {
                        controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = helper, ["amount"] = 2 });
                    }
                    yield return Wait(10f);
                    controller.Submit(new JObject { ["type"] = "raze", ["cell"] = coverCell.index, ["target"] = "all" }, null, true);
                    foreach (var helper in helpers)
                    {
                        controller.Submit(new JObject { ["type"] = "plant", ["cell"] = coverCell.index, ["species"] = helper, ["placement"] = "random" }, null, true);
                    }
                }
                controller.Submit(new JObject { ["type"] = "plant", ["cell"] = galleryCell.index, ["species"] = gallery, ["placement"] = "centered" }, null, true);
                yield return Wait(10f);
                yield return WaitUntil(() => PlantOn(galleryCell, gallery) != null, 10f, string.Concat(gallery, " planted"));
                // Grows stop after 5 rounds or once the plant reports stage 5. A missing plant or
                // growth field counts as 5, so no grow is sent.
                for (var grow = 0; grow < 5 && ((int?)PlantOn(galleryCell, gallery)?["growth"] ?? 5) < 5; grow++)
                {
                    controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = galleryCell.index });
                    yield return Wait(10f);
                    yield return new WaitForSecondsRealtime(1f);
                }
                var galleryId = (string)PlantOn(galleryCell, gallery)?["id"];
                Note(string.Format("{0} {1} grown to stage {2}", gallery, galleryId, (int?)PlantOn(galleryCell, gallery)?["growth"]));
                if (galleryId == null)
                {
                    continue;
                }
                var galleryStage = (int?)PlantOn(galleryCell, gallery)?["growth"] ?? 0;
                // Stage 4 is the cut-off here, so a plant that reached only stage 3 is noted and
                // left unrazed.
                if (galleryStage < 4)
                {
                    Note(string.Format("the {0} stopped at stage {1}, under {2}: a raze leaves it no stump.", gallery, galleryStage, 4));
                    continue;
                }
                // The raze waits for GrownTo, then IsTrunk, then 8 real seconds. The stump
                // copy's position becomes mapFoot, and the frame is named stump- plus the species.
                yield return WaitUntil(() => GrownTo(galleryId, galleryStage), 30f, string.Concat("the ", gallery, " eased to its size"));
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = galleryCell.index, ["plantId"] = galleryId }, null, true);
                yield return Wait(10f);
                yield return WaitUntil(() => IsTrunk((galleryCell, galleryId)), 15f, string.Concat("the razed ", gallery, "'s trunk"));
                yield return new WaitForSecondsRealtime(8f);
                var galleryStump = view.DeadTrees.StumpOf(galleryId);
                if (galleryStump == null)
                {
                    Note(string.Concat("the razed ", gallery, " has no stump copy."));
                    continue;
                }
                mapFoot = galleryStump.Position;
                yield return CaptureMap(string.Concat("stump-", gallery));
            }
            // The normal end of the run writes every note gathered along the way.
            File.WriteAllLines(Path.Combine(outputDir, "trunks.txt"), notes);
        }

        /// <summary>Keeps the line for trunks.txt and logs it.</summary>
        void Note(string line)
        {
            notes.Add(line);
            Debug.Log("Trunk capture: " + line);
        }

        /// <summary>Keeps the failure for trunks.txt, marked, and logs it as an error.</summary>
        void Fail(string line)
        {
            notes.Add("FAILED: " + line);
            Debug.LogError("Trunk capture: " + line);
        }

        /// <summary>Waits until the session has no pending action, or the real seconds pass.</summary>
        IEnumerator Wait(float seconds)
        {
            float until = Time.realtimeSinceStartup + seconds;
            while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                yield return null;
        }

        /// <summary>Polls once a frame until done or the real seconds pass; a wait that runs out is noted.</summary>
        IEnumerator WaitUntil(Func<bool> done, float seconds, string what)
        {
            float until = Time.realtimeSinceStartup + seconds;
            while (!done() && Time.realtimeSinceStartup < until)
                yield return null;
            if (!done()) Note(string.Format("waited {0:0} s for {1}, in vain.", seconds, what));
        }

        /// <summary>The dead-tree record with that id in the hex (a log, a stump or a trunk), or null.</summary>
        JObject TrunkRecord(SiteData.Cell cell, string id) =>
            FallenTrees.DeadTrees(WorldCells.Hex(controller.World, cell.index)).FirstOrDefault(p => (string)p["id"] == id);

        /// <summary>The map hex's free trunks as species:id pairs, at the world's rule time (the panel's stump rows).</summary>
        string FreeTrunks() =>
            string.Join(",", FallenTrees.FreeTrunks(WorldCells.Hex(controller.World, mapCell.index), site.siteId, FallenTrees.RuleTime(controller.World))
                .Select(p => $"{p["species"]}:{p["id"]}"));

        /// <summary>The phase of a row tree's dead-tree record at the world's rule time; null while it lives.</summary>
        FallenTrees.Phase? PhaseOf((SiteData.Cell cell, string plantId) tree)
        {
            var dead = TrunkRecord(tree.cell, tree.plantId);
            return dead == null ? null : FallenTrees.PhaseAt(FallenTrees.TimesOf(dead, site.siteId), FallenTrees.RuleTime(controller.World));
        }

        /// <summary>
        /// Sends the dev action to each row tree that needs it (chosen before any is sent), lets the
        /// session answer, then waits until every tree is done.
        /// </summary>
        IEnumerator ActOnTrees(string type, Func<(SiteData.Cell cell, string plantId), bool> need,
            Func<(SiteData.Cell cell, string plantId), bool> done, string what)
        {
            foreach (var (cell, plantId) in rowTrees.Where(need).ToList())
                controller.DevAction(new JObject { ["type"] = type, ["cell"] = cell.index, ["plantId"] = plantId });
            yield return Wait(10f);
            yield return WaitUntil(() => rowTrees.All(done), AdoptedChaseField, "after " + type + ", every kiawe " + what);
        }

        /// <summary>The row tree's decay class at the world's rule time; 0 without a record.</summary>
        int ClassOf((SiteData.Cell cell, string plantId) tree)
        {
            var dead = TrunkRecord(tree.cell, tree.plantId);
            return dead == null ? 0 : FallenTrees.ClassAt(FallenTrees.TimesOf(dead, site.siteId), FallenTrees.RuleTime(controller.World));
        }

        bool IsDying((SiteData.Cell cell, string plantId) tree) => PhaseOf(tree) == FallenTrees.Phase.Dying;
        bool DeadStanding((SiteData.Cell cell, string plantId) tree) => PhaseOf(tree) is FallenTrees.Phase.Dying or FallenTrees.Phase.Snag;
        bool IsLog((SiteData.Cell cell, string plantId) tree) => PhaseOf(tree) == FallenTrees.Phase.Log;
        bool BelowClass((SiteData.Cell cell, string plantId) tree, int logClass) => IsLog(tree) && ClassOf(tree) < logClass;
        bool ReachedClass((SiteData.Cell cell, string plantId) tree, int logClass) => !IsLog(tree) || ClassOf(tree) >= logClass;
        bool Decayable((SiteData.Cell cell, string plantId) tree) => IsLog(tree);
        bool IsTrunk((SiteData.Cell cell, string plantId) tree) => PhaseOf(tree) == FallenTrees.Phase.Trunk;

        /// <summary>No row tree's fall is still playing in the view.</summary>
        bool FallsPlayedOut() => rowTrees.All(t => !(view.DeadTrees.FallOf(t.plantId) is var fall && fall.HasValue && fall.Value.Item1 != DeadTreeView.Fall.Still));

        /// <summary>Both seeds stand in their trees' hexes.</summary>
        bool SeedsPlanted() => Enumerable.Range(0, 2).All(i => PlantOn(rowTrees[i].cell, seeds[i]) != null);

        bool NotTrunk((SiteData.Cell cell, string plantId) tree) => !IsTrunk(tree);
        bool MapIsLog() => MapPhase() == FallenTrees.Phase.Log;
        bool MapFallPlayedOut() => FallPlayedOut(mapId);
        bool FallPlayedOut(string id) => !(view.DeadTrees.FallOf(id) is var fall && fall.HasValue && fall.Value.Item1 != DeadTreeView.Fall.Still);
        /// <summary>Where a drawn copy stands, or none.</summary>
        static string Describe(PlantVisual copy) => copy == null ? "none" : copy.Position.ToString();
        bool WiliwiliRazed() => PlantOn(mapCell, "wiliwili") == null;

        /// <summary>The plant is drawn and its pose has eased to the stage.</summary>
        bool GrownTo(string id, int stage)
        {
            var plant = id == null ? null : view.PlantOf(id);
            return plant != null && plant.CurrentPose >= stage - 1.001f;
        }

        /// <summary>A hex whose soil takes plants, to search the row in.</summary>
        bool RowCandidate(SiteData.Cell c) => SoilValue.BarePlantable(c) && !c.excluded && c.pasture == null;

        /// <summary>A bare plantable hex that is free now: nothing built and nothing growing in the world.</summary>
        bool Plantable(SiteData.Cell c) =>
            c != null && RowCandidate(c) && (c.infrastructure == null || c.infrastructure.Count == 0)
            && SiteRules.Residents(WorldCells.Hex(controller.World, c.index)).Count == 0;

        /// <summary>The plantable hex nearest the point, within the distance, or null.</summary>
        SiteData.Cell NearestCell(float x, float z, float within) =>
            site.cells.Where(c => Plantable(c) && Vector2.Distance(new Vector2(c.x, c.z), new Vector2(x, z)) <= within)
                .OrderBy(c => Vector2.Distance(new Vector2(c.x, c.z), new Vector2(x, z))).FirstOrDefault();

        /// <summary>A free hex off the row, for the ground covers.</summary>
        bool GroundCoverHex(SiteData.Cell c) => Plantable(c) && !row.Contains(c);

        /// <summary>How far the hex lies behind the kiawe's, along behind.</summary>
        float BehindOf(SiteData.Cell from, SiteData.Cell c) => Vector2.Dot(new Vector2(c.x - from.x, c.z - from.z), behind);

        /// <summary>A map hex with canopy, not pastured or excluded, whose kiawe is a map tree.</summary>
        bool MapKiawe(SiteData.Cell c) =>
            c.canopies != null && c.canopies.Count > 0 && c.pasture == null && !c.excluded
            && (bool?)PlantOn(c, "kiawe")?["preExisting"] == true;

        /// <summary>A free hex off the row and off the map kiawe's, for a gallery stump.</summary>
        bool OpenForStump(SiteData.Cell c) => !row.Contains(c) && c != mapCell;

        /// <summary>A free neighbour off the row, for the gallery's ground covers.</summary>
        bool OpenNeighbour(SiteData.Cell c) => GroundCoverHex(c) && c != mapCell;

        /// <summary>Renders the capture camera into the readback and writes it as a PNG in the output folder.</summary>
        void RenderTo(string file)
        {
            Surroundings.QueueAll();
            VegetationRenderer.QueueAll(null);
            captureCamera.Render();
            RenderTexture.active = captureTarget;
            captureReadback.ReadPixels(new Rect(0, 0, captureWidth, captureHeight), 0, 0);
            captureReadback.Apply();
            File.WriteAllBytes(Path.Combine(outputDir, file), captureReadback.EncodeToPNG());
        }

        /// <summary>
        /// The map foot's camera scene (PlayerCapture.TrunksScene) over this capture's fields: ShootMap shoots
        /// the eight views in two lightings (map-phase[-backlit]-view.png), ShootRoots the roots views.
        /// </summary>
        TrunksScene MapScene() => new TrunksScene
        {
            owner = this, controller = controller, view = view, site = site, camera = captureCamera, cameraControl = cameraControl,
            target = captureTarget, readback = captureReadback, width = captureWidth, height = captureHeight, outputDir = outputDir,
            toCameraFlat = toCameraFlat, mapCell = mapCell, mapId = mapId, mapFoot = mapFoot,
        };

        IEnumerator CaptureMap(string phase) => MapScene().ShootMap(phase);

        /// <summary>Where a pop clip looks: the foot of the hex's kiawe, on the ground.</summary>
        Vector3 PopView(SiteData.Cell c)
        {
            var position = PlantOn(c, "kiawe")?["position"] as JObject;
            var at = new Vector2(c.x + ((float?)position?["x"] ?? 0f), c.z + ((float?)position?["z"] ?? 0f));
            return SiteFrame.ToUnity(at.x, bootstrap.GroundY(at.x, at.y), at.y);
        }

        /// <summary>Places the capture camera 5 m back from the foot along a 0.35 rad tilt (the TrunksScene's FlyToFoot).</summary>
        IEnumerator MoveCamera(Vector3 foot) => MapScene().FlyToFoot(foot);

        /// <summary>Shoots count frames from the camera's pose, gap real seconds apart, as pop-name-NN.png (the TrunksScene's ShootPops).</summary>
        IEnumerator ClipFrames(string name, int from, int count, float gap) => MapScene().ShootPops(name, from, count, gap);

        /// <summary>Plants the seed on the map kiawe's trunk, then waits for it to stand there.</summary>
        IEnumerator PlantOnStump(string seed)
        {
            controller.Submit(new JObject { ["type"] = "plant", ["cell"] = mapCell.index, ["species"] = seed, ["placement"] = "trunk", ["host"] = mapId }, null, true);
            yield return Wait(10f);
            yield return WaitUntil(() => (string)PlantOn(mapCell, seed)?["hostTrunk"] == mapId, 10f, seed + " planted on the map kiawe's trunk");
            yield return new WaitForSecondsRealtime(2f);
        }

        /// <summary>
        /// Shoots the row from the side away from its covers (the same flat direction toCameraFlat
        /// takes from behind), near and wide, as trunks-label-view.png.
        /// </summary>
        IEnumerator CaptureRow(string label)
        {
            cameraControl.enabled = false;
            var flat = new Vector3(-behind.x, 0f, behind.y);
            var aim = SiteFrame.ToUnity(rowMiddle.x, bootstrap.GroundY(rowMiddle.x, rowMiddle.y), rowMiddle.y) + Vector3.up * 1.5f;
            foreach (var (name, distance, pitch) in new[] { ("near", 14f, 0.3f), ("wide", 26f, 0.5f) })
            {
                var back = flat * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);
                captureCamera.transform.SetPositionAndRotation(aim + back * distance, Quaternion.LookRotation(-back));
                yield return SettleView(captureCamera);
                RenderTo("trunks-" + label + "-" + name + ".png");
            }
            cameraControl.enabled = true;
        }

        /// <summary>
        /// Runs beside the grow loop while watching names the plant: each frame it measures how
        /// fast the drawn foot moves and whether the top drops, then notes the worst and fails a
        /// foot jump over 0.15 m, a top drop over 0.02 m, or no watched frame.
        /// </summary>
        IEnumerator WatchGrowth(string id, string label)
        {
            float foot = float.NaN, top = float.NaN;
            float speed = 0f, fall = 0f, drop = 0f;
            var frames = 0;
            while (watching == id)
            {
                var plant = view.PlantOf(id);
                if (plant != null)
                {
                    var (x, z) = SiteFrame.FromUnity(plant.Position);
                    var floor = plant.Position.y - bootstrap.GroundY(x, z) - 0.02f;
                    var crown = floor + plant.EasedHeight;
                    if (!float.IsNaN(foot))
                    {
                        var step = Mathf.Abs(floor - foot) / Mathf.Max(Time.unscaledDeltaTime, 1f / 60f);
                        speed = Mathf.Max(speed, step);
                        if (step > 3f) drop = Mathf.Max(drop, Mathf.Abs(floor - foot));
                        fall = Mathf.Max(fall, top - crown);
                        frames++;
                    }
                    (foot, top) = (floor, crown);
                }
                yield return null;
            }
            Note($"{label} over {frames} frames of growth: its foot moved at most {speed:0.000} m/s, its top fell at most {fall:0.000} m in a frame");
            if (frames == 0) Fail(label + ": no frame of its growth was watched.");
            if (drop > 0.15f) Fail($"{label}: its foot moved {drop:0.000} m in one frame, at {speed:0.000} m/s: a drop.");
            if (fall > 0.02f) Fail($"{label}: its top fell {fall:0.000} m in one frame.");
        }

        /// <summary>The map kiawe's phase, like PhaseOf.</summary>
        FallenTrees.Phase? MapPhase() => PhaseOf((mapCell, mapId));

        /// <summary>The site's cell with that index, or null.</summary>
        SiteData.Cell CellAt(string index) => site.CellsByIndex.TryGetValue(index, out var c) ? c : null;

        /// <summary>The world's plant of that species on the hex, or null.</summary>
        JObject PlantOn(SiteData.Cell cell, string species) =>
            SiteRules.Residents(WorldCells.Hex(controller.World, cell.index)).FirstOrDefault(p => (string)p["species"] == species);
    }
}
