/*
 * Two coroutines of the player self-test drive the running game through its interface and check
 * the results against the authority's world data. ReopenPlant finds the active tree species in the
 * seed pouch and adds seeds through a developer action if its card is empty. It then selects an
 * empty plantable hex, clicks the card, waits for the plant to appear on that hex's site, and
 * writes a JSON plan to the given path. RepairTest loads a timestamped copy of a damaged datafile
 * through the datafiles panel and answers the repair question. Each step records a Check and ends
 * the coroutine early when something it needs is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        IEnumerator ReopenPlant(string plan)
        {
            var controller = bootstrap.Controller;
            yield return SetAnimalsFrozen(true, "reopen plant");
            JArray pouch = World?["seedBank"]?["pouch"] as JArray;
            // Species names are kept in pouch order, so the index found next is also the card's
            // position. A missing world or pouch gives an empty list, so the check fails and the
            // test stops.
            List<string> cards = pouch?.OfType<JObject>().Select(s => (string)s["species"]).ToList() ?? new List<string>();
            int card = cards.FindIndex(s => controller.Catalog.Get(s) is { } entry && (entry.form == "tree" || entry.form == "palm"));
            Check(card >= 0, "the pouch holds a tree (" + string.Join(", ", cards) + ")");
            if (card < 0) yield break;
            string species = cards[card];
            string name = controller.Catalog.Name(species);
            // Seeds for an empty card can come only from a developer action, so without developer
            // tools the test stops here.
            if (SeedsOn(card) < 1)
            {
                Check(controller.DeveloperToolsEnabled, "the " + name + " card has no seed, and the authority allows developer actions to add some");
                if (!controller.DeveloperToolsEnabled) yield break;
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 3 });
                yield return WaitFor(() => SeedsOn(card) >= 1, 10f);
            }
            // Only an empty hex can be planted on.
            SiteData.Cell cell = EmptyPlantableCells(1, LevelColourPlantElevation).FirstOrDefault();
            Check(cell != null, "found an empty plantable hex");
            if (cell == null) yield break;
            yield return ClickHex(cell, "the empty hex " + cell.index); // select the empty hex the card plants in
            // The card plants into the current selection, so the test stops quietly if the click
            // did not select the hex.
            if (!controller.Selection.Contains(cell.index)) yield break;
            // The label is 1-based: card index 0 reads "pouch card 1".
            yield return Act(Pouch(card), string.Format("pouch card {0} ({1})", card + 1, name), false);
            // Planting counts as confirmed only when the site on that hex gains a loose.plant
            // entry. The next line reads it once more, so a 20-second timeout leaves planted null.
            JObject PlantedNow() => SiteRules.Entries(HexOf(World, cell)).Select(e => e.Plant).FirstOrDefault(p => (string)p["species"] == species);
            yield return WaitFor(() => PlantedNow() != null, 20f);
            JToken planted = PlantedNow();
            Check(planted != null, "a click on the " + name + " card plants it in hex " + cell.index + ", and the authority confirms it");
            if (planted == null) yield break;
            yield return Snapshot("reopen-1-planted");
            JObject record = new JObject
            {
                ["site"] = bootstrap.Site.siteId,
                ["hex"] = cell.index,
                ["species"] = species,
                ["plant"] = (string)planted["id"],
            };
            File.WriteAllText(plan, record.ToString());
            Check(File.Exists(plan), "the plan for the next launch is written: " + record.ToString(Formatting.None));
        }
        IEnumerator RepairTest(string source)
        {
            var hud = bootstrap.Interface;
            hud.CloseDialogsForTest();
            // The time is formatted from UTC, so a copy made at 14:03:07 is named "Repair test
            // 140307". File.Copy does not overwrite, so this name must not already exist.
            string path = Path.Combine(DatafileLibrary.Folder, DatafileLibrary.FileNameFor(string.Format("Repair test {0:HHmmss}", DateTime.UtcNow)));
            Directory.CreateDirectory(DatafileLibrary.Folder);
            File.Copy(source, path);
            // These contents are taken before any load and compared after the repaired load.
            static string BytesOf(string file) => Convert.ToBase64String(File.ReadAllBytes(file));
            string bytes = BytesOf(path);
            hud.OpenDatafilesForTest();
            yield return Frames(10);
            VisualElement row = Find(e => e is Button && e.ClassListContains("datafiles-load-button"));
            Check(row != null, "the damaged datafile is in the list");
            if (row == null) yield break;
            Submit(row);
            yield return Frames(3);
            // The load button is looked up again after three frames instead of reusing row.
            yield return Activate(Find(e => e is Button && e.ClassListContains("datafiles-load-button")), "Load (damaged datafile)");
            yield return Activate(Find(e => e is Button && e.ClassListContains("datafile-confirm-load")), "the Load confirmation (damaged datafile)");
            yield return WaitFor(() => hud.RepairQuestionOpen, 90f);
            Check(hud.RepairQuestionOpen, "a load that needs repairs asks first (" + hud.DatafileStatus + ")");
            if (!hud.RepairQuestionOpen) yield break;
            System.Collections.Generic.List<Label> lines = hud.InterfaceRoot.Query<Label>(null, "datafile-repair-line").ToList();
            Check(lines.Count > 0, "the question lists the problems (" + lines.Count + " lines): " + string.Join(" / ", lines.Select(l => l.text)));
            VisualElement repair = Find(e => e is Button && e.ClassListContains("datafile-confirm-repair"));
            VisualElement cancel = Find(e => e is Button && e.ClassListContains("datafile-cancel-repair"));
            // Only the repair button's centre is tested against the root's screen bounds, while
            // Cancel only has to exist.
            Check(repair != null && cancel != null && hud.InterfaceRoot.worldBound.Contains(repair.worldBound.center), "Load with repairs and Cancel are on the screen");
            yield return Frames(20);
            yield return WindowShot("datafiles-repair-question");
            yield return Activate(repair, "Load with repairs");
            // Success is read from the status text prefix, and the wait lasts up to WatchSeconds.
            yield return WaitFor(() => hud.DatafileStatus?.StartsWith("Datafile loaded with repairs") == true, WatchSeconds);
            Check(hud.DatafileStatus?.StartsWith("Datafile loaded with repairs") == true, "the authority loads the world with repairs (" + hud.DatafileStatus + ")");
            yield return Frames(SwayMaskLayer);
            yield return WindowShot("datafiles-repair-loaded");
            Check(BytesOf(path) == bytes, "loading with repairs leaves the datafile unchanged");
            // The copy is deleted only when the coroutine reaches this line, so an early exit
            // leaves it in the folder.
            File.Delete(path);
        }
    }
}
