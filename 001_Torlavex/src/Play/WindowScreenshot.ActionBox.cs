/*
 * Runs one scripted capture pass against a live site, from connection to exit. It waits for a
 * connected session, seeds and grows plants on a hex near a focus point and on the ring of cells
 * around it, then walks the selection, pick, brush, raze and settings states. After each state
 * settles it saves a captioned frame through Frame. Timings and notes build up in one list, which
 * becomes log.txt only after a complete run. The run ends the application with exit code 0 on
 * success, 2 when no site is found and 3 when there is no usable hex or no tree species.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        // The action box capture: the plant lists, the picked plants, the brush, the raze questions,
        // an animal row and the settings windows on the living lot, plus the page turn timings;
        // the frames and log.txt are written to the actionbox folder.
        private IEnumerator ActionBoxCapture(string folder)
        {
            string output = Path.Combine(folder, "actionbox");
            // CreateDirectory succeeds when the folder already exists, so repeated runs reuse the
            // same output folder.
            Directory.CreateDirectory(output);
            SiteBootstrap bootstrap = GetComponent<SiteBootstrap>();
            // The deadline uses real time, so it still runs out if the game's time scale is paused
            // or changed.
            float timeout = Time.realtimeSinceStartup + 90f;
            SiteController controller = null;
            while (Time.realtimeSinceStartup < timeout)
            {
                // The controller is looked up again on every pass, so one that is attached while
                // the loop is waiting is still found.
                controller = bootstrap != null ? bootstrap.GetComponent<SiteController>() : null;
                Torlavex.Net.WorldSession session = controller?.Session;
                if (session != null && session.Connected
                    && controller.World?["seedBank"] is JObject && bootstrap.Interface != null)
                {
                    break;
                }
                yield return null;
            }
            // The loop can run out without breaking; a missing world, connection, interface or
            // camera controller stops the run at this point.
            if (controller?.World == null || controller.Session is not { Connected: true } || bootstrap.Interface == null || bootstrap.CameraController == null)
            {
                Debug.LogError("Action box capture: no connected site.");
                Application.Quit(2);
                yield break;
            }
            Hud hud = bootstrap.Interface;
            List<string> log = new List<string>();
            CameraControl.SiteCameraController camera = bootstrap.CameraController;
            SiteData site = bootstrap.Site;
            // The lighting is frozen at ten thirty, so the screenshot does not move while the
            // capture waits.
            Torlavex.World.SiteLighting lighting = bootstrap.Lighting;
            if (lighting != null)
            {
                lighting.advanceTime = false;
                lighting.hour = 10.5f;
                lighting.Apply();
            }

            // The argument is expected as "x,z" in invariant culture, so "-4.5,2" gives (-4.5, 2).
            // A missing value, a different number of parts or a number that does not parse falls
            // back to the fixed point below. The y of the vector holds the world z.
            string focusValue = Argument("-captureFocus");
            string[] focus = focusValue?.Split(',');
            Vector2 focusWorld = focus != null && focus.Length == 2
                && float.TryParse(focus[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(focus[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                ? new Vector2(x, z) : new Vector2(-13.28f, 3.39f);

            // A missing pouch gives an empty list, and slots without a species are dropped. A
            // species that appears in two slots is seeded twice.
            JArray pouch = (controller.World["seedBank"] as JObject)?["pouch"] as JArray;
            List<string> seeds = (pouch == null ? null : pouch
                .OfType<JObject>().Select(slot => (string)slot["species"]).Where(s => s != null).ToList())
                ?? new List<string>();
            List<string> trees = seeds.Where(TreeIds.Contains).ToList();
            List<string> covers = seeds.Where(c => !TreeIds.Contains(c)).ToList();
            foreach (string species in seeds)
            {
                // Every pouch species gets 60 seeds. This happens before any Plant call, which
                // needs seeds on hand.
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 60 });
            }
            yield return new WaitForSecondsRealtime(2f);
            // Wilderness (unplantable) cells are left out. The first cell with wild fill wins; otherwise the
            // nearest cell with an index is used. Here nearest is non-empty whenever hex is found,
            // which later code depends on.
            List<Cell> nearest = ActionJobs.OrderByDistance(
                site.cells.Where(c => (bool?)!c.plantable != true), focusWorld.x, focusWorld.y).ToList();
            Cell hex = nearest.FirstOrDefault(c => (c.wildFill?.Count ?? 0) > 0)
                ?? nearest.FirstOrDefault(c => c.index != null);
            if (hex == null || trees.Count == 0)
            {
                Debug.LogError("Action box capture: no open grassy hex or no tree species.");
                Application.Quit(3);
                yield break;
            }
            log.Add($"hex {hex.index} at {hex.x:0.0},{hex.z:0.0}; trees {string.Join(",", trees)}; " +
                $"covers {string.Join(",", covers)}");
            foreach (string tree in trees)
            {
                Plant(hex, tree);
            }
            // Planting the first tree a second time leaves at least two of that species on the
            // hex, so picking one plant and picking the whole species give different frames.
            Plant(hex, trees[0]);
            // At most two ground covers go on the focus hex.
            foreach (string cover in covers.Take(2))
            {
                Plant(hex, cover);
            }
            List<Cell> brushCells = HexSelection.Brush(hex, 2, site)
                .Where(c => c != hex && (bool?)!c.plantable != true).ToList();
            // Trees go to the cells in turn. With three trees, cells 0 to 3 get trees 0, 1, 2 and
            // 0. Every third cell (i = 0, 3, 6) also gets a cover; with two covers those are
            // covers 0, 1 and 0.
            for (int i = 0; i < brushCells.Count; i++)
            {
                Plant(brushCells[i], trees[i % trees.Count]);
                if (i % 3 == 0 && covers.Count > 0)
                {
                    Plant(brushCells[i], covers[i % covers.Count]);
                }
            }
            // Growing waits until the planted residents show on the hex, or until the 15 s wait
            // runs out.
            yield return WaitFor(() => SiteRules.Residents(Torlavex.Net.WorldCells.Hex(controller.World, hex.index)).Any(), 15f);
            // Three grow rounds are run, each over the focus hex and every brush cell. After each
            // round the script waits for a grass entry under the hex index in the world.
            for (int i = 0; i < 3; i++)
            {
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = hex.index });
                foreach (Cell brushCell in brushCells)
                {
                    controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = brushCell.index });
                }
                yield return WaitFor(() => controller.World?["grass"]?[hex.index] != null, 15f);
            }
            yield return new WaitForSecondsRealtime(3f);
            controller.ApplySelection(new[] { hex.index }, SiteController.SelectOp.Replace);
            FrameFocus(hex, 16f, 0.62f, -1.2f);
            yield return new WaitForSecondsRealtime(2f);
            yield return Frame("01-plant-list", "one hex: rows read \"Name - Size N - M/K seeds\" (debug " +
                "info on); no instruction line; the Brush button reads \"Brush B\"");
            // The paging frames are taken only when the plant list has more than one page;
            // otherwise the log records that.
            if (hud.PlantListPage.Item2 > 1)
            {
                List<double> pageMs = new List<double>();
                for (int i = 0; i < 6; i++)
                {
                    // The steps go +1, -1, +1, -1, +1, -1, which ends on the first page. Each step
                    // adds the last turn time, giving six samples.
                    controller.PlantPageStep?.Invoke(i % 2 == 0 ? 1 : -1);
                    pageMs.Add(hud.LastPageTurnMs);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                // The samples use invariant culture with two decimals, so the log reads the same
                // on any locale.
                log.Add($"page turns {string.Join(", ", pageMs.Select(t => t.ToString("0.00", CultureInfo.InvariantCulture)))} " +
                    $"ms; a full interface refresh {hud.LastRefreshMs:0.00} ms");
                controller.PlantPageStep?.Invoke(1);
                yield return new WaitForSecondsRealtime(0.6f);
                yield return Frame("02-plant-list-page-2", $"] shows the next page; the page turn " +
                    $"redraws only the rows ({hud.LastPageTurnMs:0.00} ms)");
                // Back to the first page for the later frames.
                controller.PlantPageStep?.Invoke(-1);
            }
            else
            {
                log.Add("02-plant-list-page-2: one page only");
            }
            FrameFocus(hex, 9f, 0.45f, -1.2f);
            yield return new WaitForSecondsRealtime(CarryToleranceDb);
            yield return Frame("03a-nothing-picked", "close view, nothing picked: every plant draws as usual");
            // A resident whose id equals the first tree's species is picked as a single plant.
            // When none matches, nothing is picked and the frame is still taken.
            JObject picked = SiteRules.Residents(Torlavex.Net.WorldCells.Hex(controller.World, hex.index))
                .FirstOrDefault(p => (string)p["id"] == trees[0]);
            if (picked != null)
            {
                controller.PickPlant((string)picked["id"], PlantPick.Only);
            }
            yield return new WaitForSecondsRealtime(OwlLean);
            yield return Frame("03b-plant-picked", $"the same view, one {controller.Catalog.Name(trees[0])} picked: " +
                "its row lights and the plant itself is tinted green with a rim; the other plants are not");
            List<string> picks = SiteRules.Residents(Torlavex.Net.WorldCells.Hex(controller.World, hex.index))
                .Where(p => GroundCoverSlots.IsWildId((string)p["id"]))
                .Select(p => (string)p["id"]).ToList();
            // The selection is every wild-grass resident plus a "wild:" entry built from the hex's
            // first wild-fill value.
            controller.SetPlantSelection(picks.Concat(new[] { "wild:" + hex.wildFill?.FirstOrDefault() }));
            yield return new WaitForSecondsRealtime(OwlLean);
            yield return Frame("04-plants-picked",
                $"the whole species and the wild grass picked: both plants tinted, " +
                "the wild grass hex filled green");
            FrameFocus(hex, 16f, 0.62f, -1.2f);
            // Debug info is switched off only for frame 05 and back on right after, because the
            // other plant-list captions expect the debug row format.
            DebugInfo.Preference = false;
            yield return new WaitForSecondsRealtime(OwlLean);
            yield return Frame("05-debug-info-off", "Show debug info off: rows read \"Name - Size N - M seeds\"");
            DebugInfo.Preference = true;
            yield return new WaitForSecondsRealtime(0.5f);
            // The pinned tooltip stays open until PinTooltip(null) releases it. Each pin is paired
            // with a release before the selection changes.
            hud.PinTooltip(hud.VerbButton(Verb.Collect));
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Frame("06-collect-picked", "Collect counts what it takes from the picked " +
                "plants; its hover lists them per species");
            hud.PinTooltip(null);
            // Clearing the picks makes Collect count from the collect filter instead of the picked
            // plants.
            controller.SetPlantSelection(null);
            yield return new WaitForSecondsRealtime(0.5f);
            hud.PinTooltip(hud.VerbButton(Verb.Collect));
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Frame("07-collect-filter", "nothing picked: Collect counts what the collect " +
                "filter takes in the hex (wild grass is invasive: skipped by default)");
            hud.PinTooltip(null);
            controller.ToggleAddHexes();
            yield return new WaitForSecondsRealtime(0.6f);
            // The caption reads the hex count for the current brush size, so it matches whatever
            // size the brush resumes at.
            yield return Frame("08-brush-on", $"B: Add hexes on at the last size " +
                $"({HexSelection.BrushHexes[controller.BrushSize]} at a time); its button and its size light");
            controller.StepBrushSize();
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Frame("09-brush-next", $"Shift + B: {HexSelection.BrushHexes[controller.BrushSize]} hexes");
            controller.StopBrush();
            yield return new WaitForSecondsRealtime(0.4f);
            // With confirm set, Fertilize starts as a kept brush instead of asking. StopBrush is
            // called before the next verb so the two brushes do not overlap.
            controller.RunVerb(Verb.Fertilize, -1, keepOn: true);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Frame("09b-kept-brush", $"Shift + G: Fertilize kept on as a brush " +
                $"({controller.ActiveBrush}); its button lit, no row or Stop in the box");
            controller.StopBrush();
            yield return new WaitForSecondsRealtime(0.4f);
            // Without confirm, Raze opens its question. CancelRazeConfirmation closes it before
            // the selection and filter change.
            controller.RunVerb(Verb.Raze, -1, keepOn: false);
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Frame("10-raze-confirm", "R: Raze this hex? Razes (the invasive wild grass) and " +
                "Keeps (the rest); Cancel, Yes, Raze, All the size of the Brush button");
            controller.CancelRazeConfirmation();
            // Selecting the focus hex with every brush cell under the filter All makes the Razes
            // line long enough to scroll. The 4.5 s wait between frames 11 and 12 gives it time to
            // move.
            controller.ApplySelection(new[] { hex.index }.Concat(brushCells.Select(c => c.index)), SiteController.SelectOp.Replace);
            controller.SetRazeFilter("all");
            yield return new WaitForSecondsRealtime(OwlLean);
            controller.RunVerb(Verb.Raze, -1, keepOn: false);
            FrameFocus(hex, 42f, OwlLean, -1.2f);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Frame("11-raze-marquee-start", $"R over {controller.Selection.Count} hexes with the " +
                $"filter All: the Razes line is too long, so it waits at its start");
            yield return new WaitForSecondsRealtime(4.5f);
            yield return Frame("12-raze-marquee-scrolled", "a few seconds later the long line has " +
                "scrolled left, so its end shows");
            controller.CancelRazeConfirmation();
            controller.SetRazeFilter("native");
            yield return new WaitForSecondsRealtime(OwlLean);
            // If no brush cell qualifies, the open cell farthest from the focus point is selected
            // instead.
            controller.ApplySelection(
                brushCells.Where(c => (bool?)!c.plantable == true).Take(1)
                    .Select(c => c.index).DefaultIfEmpty(nearest.Last().index), SiteController.SelectOp.Replace);
            controller.RunVerb(Verb.Raze, -1, keepOn: false);
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Frame("13-raze-nothing", "the filter Only native on a hex without natives: Razes " +
                "nothing, Yes, Raze is off, All still works");
            controller.CancelRazeConfirmation();
            controller.SetRazeFilter("invasive");
            // The lot's first invasive hex; when the lot holds none the focus hex is used.
            Cell invasiveHex = brushCells.FirstOrDefault(c => (c.wildFill?.Count ?? 0) > 0) ?? hex;
            controller.ApplySelection(new[] { invasiveHex.index }, SiteController.SelectOp.Replace);
            FrameFocus(invasiveHex, 16f, 0.62f, -1.2f);
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Frame("14-shift-r-before", "before Shift + R: a hex with invasive wild grass");
            // With confirm set, the invasive filter razes at once, so frame 15 shows the result
            // with no question in between.
            controller.RunVerb(Verb.Raze, -1, keepOn: true);
            yield return new WaitForSecondsRealtime(CarryToleranceDb);
            yield return Frame("15-shift-r-after", "Shift + R razed the invasive wild grass at once, " +
                "with no confirmation");
            controller.ApplySelection(new[] { hex.index }.Concat(brushCells.Select(c => c.index)), SiteController.SelectOp.Replace);
            FrameFocus(hex, 42f, OwlLean, -1.2f);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return Frame("20-several-hexes", $"{controller.Selection.Count} " +
                "hexes: one row per species with its count and seeds");
            // Passing the species id instead of a plant id picks that species across every
            // selected hex.
            controller.PickPlant(trees[0], PlantPick.Only);
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Frame("21-species-picked", "a click on a species row picks that species in " +
                "every selected hex: green outlines on each plant");
            hud.PinTooltip(hud.VerbButton(Verb.Collect));
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Frame("22-species-collect", "Collect counts the picked species' seeds over the hexes");
            hud.PinTooltip(null);
            // A goat is used only if its current index names a known, non-wilderness cell. With no
            // such goat, a log line takes the place of frame 30.
            string goatHex = ((controller.World["goats"] as JArray)?.OfType<JObject>()
                .Select(g => (string)g["currentIndex"]).FirstOrDefault(h => h != null
                    && site.CellsByIndex.TryGetValue(h, out Cell c) && (bool?)!c.plantable != true));
            if (goatHex == null)
            {
                log.Add("30-animal-row: no goat on the site");
            }
            else
            {
                Cell goatCell = site.CellsByIndex[goatHex];
                controller.ApplySelection(new[] { goatCell.index }, SiteController.SelectOp.Replace);
                FrameFocus(goatCell, 20f, 0.62f, -1.2f);
                yield return new WaitForSecondsRealtime(CarryToleranceDb);
                yield return Frame("30-animal-row", "a hex with a goat: the goat is a row; F follows it " +
                    "(the Follow button shows F)");
            }
            // The selection is emptied so the settings windows are captured over a bare panel.
            controller.ApplySelection(Array.Empty<string>(), SiteController.SelectOp.Replace);
            hud.OpenSettingsForTest();
            yield return new WaitForSecondsRealtime(OwlLean);
            yield return Frame("40-settings", "Settings: each explanation is one short line");
            hud.OpenStatusColorsForTest();
            yield return new WaitForSecondsRealtime(OwlLean);
            yield return Frame("41-status-colours", "Plant status colours: per status the dot, its name and the " +
                "colours; Use shapes; Reset to defaults");
            hud.CloseDialogsForTest();
            // The log is written only here, so the early exits at codes 2 and 3 leave no log.txt.
            File.WriteAllLines(Path.Combine(output, "log.txt"), log);
            Application.Quit(0);

            // Queues a planting of the species, at a random spot of the hex.
            void Plant(Cell cell, string species) =>
                controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = species, ["placement"] = "random" });

            // Aims the camera at the hex's ground from the distance, pitch and yaw.
            void FrameFocus(Cell cell, float distance, float pitch, float yaw) =>
                camera.Frame(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z), distance, pitch, yaw);

            // Lets the HUD and the frame settle, saves the window as name.png and logs its caption.
            IEnumerator Frame(string name, string caption)
            {
                hud.ForceRefresh();
                for (int i = 0; i < 3; i++) yield return null;
                yield return new WaitForEndOfFrame();
                File.WriteAllBytes(Path.Combine(output, name + ".png"), CanvasShot().EncodeToPNG());
                log.Add($"{name}: {caption}");
            }
        }
    }
}
