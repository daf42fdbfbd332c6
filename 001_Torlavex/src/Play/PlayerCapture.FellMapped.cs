/*
 * A coroutine that waits for a connected world, then picks kiawe trees from the site map that are
 * allowed to die, choosing some from the flattest ground and some from the steepest. It
 * photographs each tree standing, asks the server to fell them all, and checks that each one
 * leaves a dead record. It records the first tree's fall as a numbered clip, holding the fall
 * still for each frame. Once every fall has settled, it shoots each log from several angles, razes
 * it, compares the wood total before and after, and writes the notes lines to fell-mapped.txt. It
 * sets the outputDir and notes fields before any shot or line is made.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        string outputDir;
        System.Collections.Generic.List<string> notes;

        private IEnumerator CaptureFellMapped(string countText, Camera camera, RenderTexture target, Texture2D readback, int width, int height, string output)
        {
            var controller = bootstrap.Controller;
            var view = bootstrap.View;
            var site = bootstrap.Site;
            var cameraControl = bootstrap.CameraController;
            if (controller == null || view?.DeadTrees == null || site == null || cameraControl == null)
            {
                Debug.LogError("Fell capture: needs the site controller, the world view with its dead trees, and the camera.");
                yield break;
            }

            // The wait uses real time, so a paused or slowed timeScale does not stretch it; after
            // 30 s the check below decides whether to go on.
            var deadline = Time.realtimeSinceStartup + 30f;
            while ((controller.Session == null || !controller.Session.Connected) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            if (controller.Session == null || !controller.Session.Connected || controller.World == null)
            {
                Debug.LogError("Fell capture: no connected world.");
                yield break;
            }
            // A countText starting with "-" is read as the next flag rather than a count, so it is
            // passed as null. Math.Max keeps at least one tree, which also guarantees selected[0]
            // exists further down.
            var count = Math.Max(1, (int)Fraction(countText != null && !countText.StartsWith("-") ? countText : null, 4f));
            var fps = Mathf.Clamp(Fraction(Argument("-captureFellFps"), 12f), 1f, 60f);
            var lighting = bootstrap.Lighting;
            if (lighting != null)
            {
                lighting.advanceTime = false;
                lighting.hour = Fraction(Argument("-captureDeadTreesHour"), 10.5f);
                lighting.Apply();
            }
            outputDir = Path.Combine(output, "dead-trees");
            Directory.CreateDirectory(Path.Combine(outputDir, "fell-clip"));
            notes = new List<string>();
            // The fell capture's closure (PlayerCapture.ScenarioStates) shoots, frames and reads the dead records.
            var scene = new FellCapture { owner = this, camera = camera, controller = controller, view = view, target = target, readback = readback,
                width = width, height = height, outputDir = outputDir, cameraControl = cameraControl };

            // Canopies with a null id are dropped because ToDictionary cannot take a null key. A
            // duplicate id would make it throw.
            var canopies = site.mappedCanopies.Where(c => c.id != null).ToDictionary(c => c.id, StringComparer.Ordinal);
            var mapped = new List<(SiteData.Cell cell, string plantId, string canopyId, float x, float z, float slope)>();
            foreach (var cell in site.cells)
            {
                foreach (var entry in SiteRules.Entries(WorldCells.Hex(controller.World, cell.index)).Where(e => e.Item1 == "tree").Select(e => e.Item2))
                {
                    var status = SoilValue.StatusOf(controller.Catalog, (string)entry["species"], site.Region);
                    if ((string)entry["species"] != "kiawe" || !FallenTrees.MappedCanDie(entry, status))
                    {
                        continue;
                    }
                    // Only the entry's first canopy id is used. A tree whose canopy is not in the
                    // mapped set is silently skipped.
                    var canopyId = (string)entry["canopyIds"][0];
                    if (canopies.TryGetValue(canopyId, out var canopy))
                    {
                        mapped.Add((cell, (string)entry["id"], canopyId, canopy.x, canopy.z, SlopeAt(canopy.x, canopy.z)));
                    }
                }
            }
            if (mapped.Count == 0)
            {
                Debug.LogError("Fell capture: no map kiawe that may die in this world (Pacific Flight only).");
                yield break;
            }
            // Sorting by slope and then by plantId with ordinal comparison makes the choice
            // repeatable between runs on the same world.
            var even = mapped.OrderBy(t => t.slope).ThenBy(t => t.plantId, StringComparer.Ordinal).ToList();
            // Takes half the count, rounded up, from the flattest trees and the rest from the
            // steepest. Count 5 gives the 3 flattest and the 2 steepest. With only 3 candidates
            // and count 4, the lists [a,b] and [c,b] overlap, Distinct leaves [a,b,c], and fewer
            // trees than asked are captured.
            var selected = even.Take((count + 1) / 2).Concat(even.AsEnumerable().Reverse().Take(count / 2)).Distinct().Take(count).ToList();
            foreach (var t in selected)
            {
                Line($"{t.plantId} ({t.canopyId}) in hex {t.cell.index} at {t.x:0.0},{t.z:0.0}, slope {100f * t.slope:0} %");
            }

            // All standing shots are taken before any fell request is sent.
            for (var index = 0; index < selected.Count; index++)
            {
                yield return scene.Frame(new Vector2(selected[index].x, selected[index].z), 3f, 24f, 0.3f, HeadingOf(selected[index].plantId));
                scene.Capture($"fell-{index}-standing");
            }
            foreach (var t in selected)
            {
                // The fell requests go out together. The code then waits a fixed 10 s and polls up
                // to 15 s more until every tree has a dead record.
                controller.DevAction(new JObject { ["type"] = "debug.tree.fell", ["cell"] = t.cell.index, ["plantId"] = t.plantId });
            }
            yield return WaitSeconds(10f);
            deadline = Time.realtimeSinceStartup + 15f;
            while (selected.Any(scene.IsGone) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            foreach (var t in selected)
            {
                var record = scene.DeadTree(t.cell.index, t.plantId);
                if (record != null)
                {
                    Line(t.plantId + " dead record: " + record.ToString(Formatting.None));
                }
                else
                {
                    // A missing record is only logged. Such a tree stays in selected but is
                    // skipped at the rest stage.
                    Debug.LogError("Fell capture: Fell now on map kiawe " + t.plantId + " in " + t.cell.index + " made no dead tree.");
                }
            }

            var first = selected[0];
            var firstRecord = scene.DeadTree(first.cell.index, first.plantId);
            if (firstRecord != null)
            {
                var basePoint = FallenTrees.Base(first.cell, firstRecord);
                var length = FallenTrees.LengthCm(firstRecord, site) / 100f;
                var direction = FallenTrees.Direction(FallenTrees.Bearing(first.plantId));
                // LengthCm over 100 gives metres, and times 50 gives half the length in
                // centimetres. An 800 cm log gives 8 m and a point 400 along, the middle of the
                // log.
                var middle = FallenTrees.PointAt(basePoint, direction, (long)(length * 50f));
                // The camera distance is at least 16 m, or 1.6 times the log length for longer
                // logs; an 8 m log stays at 16 and a 15 m log gets 24. The target is raised 2 m
                // above the ground at the midpoint.
                cameraControl.Frame(SiteFrame.ToUnity((float)middle.Item1, bootstrap.GroundY((float)middle.Item1, (float)middle.Item2) + 2f, (float)middle.Item2), Mathf.Max(16f, length * 1.6f), 0.25f, HeadingOf(first.plantId));
                yield return SettleView(camera);
                deadline = Time.realtimeSinceStartup + 60f;
                // The code waits up to 60 s while the fall is still in Wait. A fall that never
                // leaves Wait is reported just below, but the clip loop still runs.
                while (view.DeadTrees.FallOf(first.plantId) is { } waiting && waiting.Item1 == DeadTreeView.Fall.Wait && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                }
                var fall = view.DeadTrees.FallOf(first.plantId)?.Item1;
                if (fall != DeadTreeView.Fall.Play && fall != DeadTreeView.Fall.Still)
                {
                    Debug.LogError($"Fell capture: the fall of {first.plantId} does not play: {view.DeadTrees.FallOf(first.plantId)}.");
                }

                var frame = 0;
                var leans = new List<string>();
                deadline = Time.realtimeSinceStartup + 60f;
                // The cap of 30 × fps frames covers 30 s of fall, for example 360 frames at 12 per
                // second.
                while (Time.realtimeSinceStartup < deadline && frame < 30f * fps)
                {
                    // Frame 6 at 12 per second targets 0.5 s. The inner loop waits until the
                    // fall's play time reaches it, or until the fall leaves Play.
                    var at = frame / fps;
                    while (view.DeadTrees.FallOf(first.plantId) is { } playing && playing.Item1 == DeadTreeView.Fall.Play && playing.Item2 < at && Time.realtimeSinceStartup < deadline)
                    {
                        yield return null;
                    }
                    // HoldFalls is on only for the four render passes and the shot, and is
                    // switched off before the break check, so no path leaves it set.
                    view.DeadTrees.HoldFalls = true;
                    for (var pass = 0; pass < 4; pass++)
                    {
                        Surroundings.QueueAll();
                        VegetationRenderer.QueueAll(null);
                        camera.Render();
                        yield return null;
                    }
                    // A null lean is written as -1.0, using the invariant culture so the decimal
                    // point does not depend on the machine locale.
                    leans.Add((view.DeadTrees.LeanOf(first.plantId) ?? -1f).ToString("0.0", CultureInfo.InvariantCulture));
                    scene.Capture($"fell-clip/frame-{frame:000}");
                    view.DeadTrees.HoldFalls = false;
                    // On leaving Play, the last saved frame shows the fall's new state and frame
                    // is not advanced; the count below uses one lean per saved frame.
                    if (view.DeadTrees.FallOf(first.plantId)?.Item1 != DeadTreeView.Fall.Play)
                    {
                        break;
                    }
                    frame++;
                }
                Line($"clip: {leans.Count} frames of {first.plantId}'s fall at {fps:0} per second; {view.DeadTrees.FallOf(first.plantId)}");
                Line($"clip lean per frame (degrees from upright, {fps:0} per second): {string.Join(" ", leans)}");
            }

            deadline = Time.realtimeSinceStartup + 60f;
            // All logs get up to 60 s to settle before the rest shots start. A log still moving is
            // reported but shot anyway.
            while (selected.Any(scene.IsFalling) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            for (var index = 0; index < selected.Count; index++)
            {
                var tree = selected[index];
                var record = scene.DeadTree(tree.cell.index, tree.plantId);
                var rest = view.DeadTrees.FallOf(tree.plantId);
                Line($"{tree.plantId} rest: {rest}");
                if (rest?.Item1 != DeadTreeView.Fall.Still)
                {
                    Debug.LogError($"Fell capture: the fall of {tree.plantId} did not come to rest: {rest}.");
                }
                if (record == null)
                {
                    continue;
                }
                var basePoint = FallenTrees.Base(tree.cell, record);
                var length = FallenTrees.LengthCm(record, site) / 100f;
                var direction = FallenTrees.Direction(FallenTrees.Bearing(tree.plantId));
                var middle = FallenTrees.PointAt(basePoint, direction, (long)(length * 50f));
                yield return scene.Frame(new Vector2((float)middle.Item1, (float)middle.Item2), 0.6f, Mathf.Max(12f, length * 1.3f), 0.35f, HeadingOf(tree.plantId));
                scene.Capture($"fell-{index}-rest-near");
                var root = new Vector2((float)basePoint.Item1, (float)basePoint.Item2);
                var along = new Vector2(direction.Item1, direction.Item2).normalized;
                // The "side" turn is the "base" turn plus a quarter turn (0.6 + π/2), so the two
                // views sit 90° apart around the root.
                foreach (var (side, turn) in new[] { ("base", 0.6f), ("side", 2.1707964f) })
                {
                    // This is the reverse of the fall direction rotated counterclockwise by turn.
                    // At turn 0 the camera would stand straight behind the root, opposite the way
                    // the tree fell.
                    var toward = new Vector2(-along.x * Mathf.Cos(turn) + along.y * Mathf.Sin(turn), -along.y * Mathf.Cos(turn) - along.x * Mathf.Sin(turn));
                    // The camera stands 4 m out and looks back at the root, pitched down by
                    // atan2(1.1, 4), about 15°.
                    yield return scene.Stand(root + 4f * toward, -toward, Mathf.Atan2(1.1f, 4f));
                    scene.Capture($"fell-{index}-rest-{side}");
                }
                yield return scene.Frame(root, 0.3f, 6f, 0.85f, Mathf.Atan2(-along.x, -along.y));
                scene.Capture($"fell-{index}-rest-top");
                var (parts, pieces) = view.DeadTrees.PartsOf(tree.plantId);
                if (parts != null)
                {
                    // The plate sizes are stored as halves, so they are doubled to report full
                    // width and length.
                    var art = parts.Snapped
                        ? "snap"
                        : string.Format("plate {0:0.00} x {1:0.00} m, {2:0.00} m thick, turned {3:0} deg, risen {4:0.00} m, tilted {5:0} deg to the ground, {6:0} % of its top over the hole in the ground, pit {7}{8}",
                            2f * parts.Plate.halfWidth, 2f * parts.Plate.halfLength, parts.Plate.thickness, parts.PlateTurn, parts.PlateRise, parts.PlateTilt, 100f * parts.PlateBuried,
                            parts.PitShown ? "shown" : "hidden", FallenLogParts.Fit ? "" : " (-rootPlateFit off)");
                    Line($"{tree.plantId} fall art: {art}, {parts.Triangles} triangles, {pieces} pieces");
                }
                else
                {
                    Line(tree.plantId + " fall art: none");
                }
                // Wood is read before the raze and defaults to 0 when the world or its materials
                // entry is missing.
                var wood = ((double?)controller.World?["materials"]?["wood"]).GetValueOrDefault();
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = tree.cell.index, ["plantId"] = tree.plantId }, null, true);
                // After a fixed 10 s wait, the code polls up to 10 s more for the dead record to
                // disappear.
                yield return WaitSeconds(10f);
                var razeDeadline = Time.realtimeSinceStartup + 10f;
                while (scene.DeadTree(tree.cell.index, tree.plantId) != null && Time.realtimeSinceStartup < razeDeadline)
                {
                    yield return null;
                }
                if (scene.DeadTree(tree.cell.index, tree.plantId) != null)
                {
                    Debug.LogError("Fell capture: the raze of " + tree.plantId + "'s log in " + tree.cell.index + " left it.");
                }
                Line($"{tree.plantId} razed: wood {wood:0} to {((double?)controller.World?["materials"]?["wood"]).GetValueOrDefault():0} tenths");
                // The razed shot reuses the rest-near framing, so the two pictures of the spot can
                // be compared.
                yield return scene.Frame(new Vector2((float)middle.Item1, (float)middle.Item2), 0.6f, Mathf.Max(12f, length * 1.3f), 0.35f, HeadingOf(tree.plantId));
                scene.Capture($"fell-{index}-razed");
            }
            // The notes file is written only when the routine reaches its end; any early exit
            // above leaves no file.
            File.WriteAllLines(Path.Combine(outputDir, "fell-mapped.txt"), notes);

            void Line(string line)
            {
                notes.Add(line);
                Debug.Log("Fell capture: " + line);
            }
            // Rise per metre of the ground, by central differences over 8 m.
            float SlopeAt(float x, float z)
            {
                float ex = (bootstrap.GroundY(x + 4f, z) - bootstrap.GroundY(x - 4f, z)) / 8f;
                float ez = (bootstrap.GroundY(x, z + 4f) - bootstrap.GroundY(x, z - 4f)) / 8f;
                return Mathf.Sqrt(ex * ex + ez * ez);
            }
            // A yaw that looks across the tree's fall line, so the fall is seen side on.
            float HeadingOf(string plantId)
            {
                var (dx, dz) = FallenTrees.Direction(FallenTrees.Bearing(plantId));
                return Mathf.Atan2(-(float)dz, dx);
            }
            IEnumerator WaitSeconds(float seconds)
            {
                yield return new WaitForSecondsRealtime(seconds);
            }
        }
    }
}
