/*
 * Small state holders whose fields the test's coroutines fill in and whose methods those
 * coroutines call as waits, checks and actions. They locate HUD elements in the panel tree and
 * find the rightmost visible element. They clear stray decor from one hex by submitting removal
 * commands and waiting until those items are no longer drawn. They capture plant colour frames at
 * a forced vegetation level until the picture stops changing, and aim a camera at a placed copy.
 * Most "settled" predicates treat an empty pending list on the controller's session as the signal
 * that submitted commands have landed. Shoot and Isolate change static VegetationRenderer state;
 * Shoot puts its settings back only if it runs to its end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.Grass;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.Presentation;
namespace Torlavex.Play;

public sealed partial class PlayerSelfTest : MonoBehaviour
{
    private sealed partial class PageScope
    {
        public Torlavex.UI.Hud hud;
        // The interface root, and the page the scan measures in.
        public VisualElement root;
        public VisualElement page;

        /// <summary>
        /// Searches the panel's whole visual tree, not just root's subtree, so elements outside
        /// root are found; returns null while root is not attached to a panel.
        /// </summary>
        internal VisualElement PlantInfo()
        {
            var tree = root.panel?.visualTree;
            return tree?.Q("plant-info");
        }

        /// <summary>
        /// Matches by class rather than by name and returns the first hit.
        /// </summary>
        internal VisualElement InventoryDialog()
        {
            var tree = root.panel?.visualTree;
            return tree?.Q(null, "inventory-dialog");
        }
    }

    private sealed class WidestScan
    {
        public float widest;
        public string widestName;
        public PlayerSelfTest.PageScope scope;
        internal void Measure(VisualElement e)
        {
            // Zero-width elements are skipped, and so are elements whose right edge is not past
            // the best so far; with widest 300, an element ending at 280 is ignored.
            if (e.worldBound.width <= 0 || e.worldBound.xMax <= widest) return;
            // Walks from the element up to, but not including, scope.page; any ancestor with
            // display None or visibility Hidden disqualifies it.
            for (var p = e; p != null && p != scope.page; p = p.parent)
                if (p.resolvedStyle.display == DisplayStyle.None ||
                    p.resolvedStyle.visibility == Visibility.Hidden) return;
            widest = e.worldBound.xMax;
            // Unnamed elements are reported by their classes joined with dots, so classes "a" and
            // "b" give "a.b".
            widestName = string.IsNullOrEmpty(e.name)
                ? string.Join(".", e.GetClasses()) : e.name;
        }
    }

    private sealed class PlantInfoOpen
    {
        public string species;
        public PlayerSelfTest.PageScope scope;
        public Action open;
        internal void Open()
        {
            scope.hud.OpenPlantInfoForTest(species);
        }
    }

    private sealed class SiteWait
    {
        public PlayerSelfTest test;
        public GameDirector director;
        /// <summary>
        /// All three must hold: the director is in Site mode, no travel is under way, and the
        /// bootstrap view has a world.
        /// </summary>
        internal bool Ready() =>
            director.Current == GameDirector.Mode.Site
            && !director.Traveling
            && test.bootstrap.View?.World != null;
    }

    private sealed class MouseHold
    {
        public Vector2 point;
        public PlayerSelfTest.SiteWait site;
        /// <summary>
        /// Queues one state event per frame for count frames, so the mouse state is held across
        /// that many frames rather than sent in a single burst.
        /// </summary>
        internal IEnumerator Hold(int count)
        {
            for (var i = 0; i < count; i++)
            {
                InputSystem.QueueStateEvent(site.test.mouse, MouseStateAt(point));
                yield return null;
            }
        }
    }

    private sealed class SoilHex
    {
        public SiteController controller;
        public SiteData.Cell soil4;
        public Func<IEnumerator> settled;
        public WorldView view;
        public LevelColourRow row;
        public Func<Newtonsoft.Json.Linq.JObject, bool> undrawn;
        public Func<bool> sized;
        /// <summary>
        /// Reads the decor items of the soil-4 hex from the world JSON; a missing hex, decor or
        /// items entry gives an empty array, and entries that are not objects are dropped.
        /// </summary>
        internal Newtonsoft.Json.Linq.JObject[] Items()
        {
            var here = Net.WorldCells.Hex(controller.World, soil4.index)?["decor"]?["items"] as Newtonsoft.Json.Linq.JArray
                                ?? new Newtonsoft.Json.Linq.JArray();
            return here.OfType<Newtonsoft.Json.Linq.JObject>().ToArray();
        }

        internal List<Newtonsoft.Json.Linq.JObject> Others(long keep)
        {
            // Items whose "n" differs from keep; the log in ClearOthers treats a negative keep as
            // keeping nothing.
            return Items().Where(item => (long)item["n"] != keep).ToList();
        }

        internal IEnumerator ClearOthers(long keep)
        {
            // At most three rounds; each round reads the hex again, so items that survive a
            // removal or turn up later are caught. It leaves early once nothing else remains, and
            // after the third round it returns without checking again.
            for (var round = 0; round < 3; round++)
            {
                var gone = Others(keep);
                if (gone.Count == 0)
                    yield break;
                Debug.Log($"SelfTest: level colour, the soil-4 hex holds {ItemListText(gone)}"
                               + (keep < 0 ? "" : $" beside n {keep}") + ": they go");
                // Submits one decor.remove command per stray item, addressed by the hex index and
                // the item's n.
                foreach (var b in gone) controller.Submit(new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "decor.remove",
                    ["cell"] = soil4.index,
                    ["n"]    = (long)b["n"],
                });
                // Waits for pending commands to clear, then until none of the removed items is
                // drawn (LevelColourPlantElevation is passed to WaitFor with that predicate), then
                // waits further frames before the next round.
                yield return settled();
                yield return WaitFor(
                    () => gone.All(item => !view.Decor.DrawnAt(soil4.index, (long)item["n"]).HasValue),
                    LevelColourPlantElevation);
                yield return Frames(HudJobsStopAsksAbove);
            }
        }

        /// <summary>
        /// Takes the first loaded species whose source is "flower-copies" and whose switchSizes
        /// array reaches row.switchIndex. FindObjectsOfTypeAll also returns assets not in the
        /// scene. The result is 0 when no species qualifies.
        /// </summary>
        internal float SwitchSize() => UnityEngine.Resources.FindObjectsOfTypeAll<VegetationSpecies>()
            .Where(s => s.source == "flower-copies" && s.switchSizes != null
                        && s.switchSizes.Length > row.switchIndex)
            .Select(s => s.switchSizes[row.switchIndex]).DefaultIfEmpty(0f).First();

        /// <summary>
        /// A stored size of 0 counts the same as having none.
        /// </summary>
        internal bool HasSwitchSize() => SwitchSize() > 0f;
    }

    private sealed class PlantedItem
    {
        public string id;
        public PlayerSelfTest.SoilHex hex;
        /// <summary>
        /// True when the item's "item" string equals id and IsSown returns false for the item.
        /// </summary>
        internal bool Matches(Newtonsoft.Json.Linq.JObject item) => (string)item["item"] == id && !IsSown(item);
    }

    private sealed class PlantedCopy
    {
        public long n;
        public PlayerSelfTest.PlantedItem item;
        internal IEnumerator ClearBeside() => item.hex.ClearOthers(n);

        internal string Intruders()
        {
            var took = item.hex.Others(n);
            // Returns null when the hex holds nothing besides this copy, so callers can treat null
            // as no problem.
            return took is { Count: > 0 } ? "the soil-4 hex took " + ItemListText(took) : null;
        }

        internal bool Drawn()
        {
            // Drawn needs both a drawn entry for this n and non-null drawn bounds; Undrawn only
            // looks at the first.
            if (!item.hex.view.Decor.DrawnAt(item.hex.soil4.index, n).HasValue)
                return false;
            return item.hex.view.Decor.DrawnBounds(item.hex.soil4.index, n) != null;
        }

        internal bool Undrawn() => !item.hex.view.Decor.DrawnAt(item.hex.soil4.index, n).HasValue;
    }

    private sealed class LevelColourShot
    {
        public string keepGroup;
        public PlayerSelfTest test;
        public bool frameLog;
        public RectInt traceBox;
        public LevelColourRow row;
        public Camera camera;
        public Color32[] drawn;
        public bool saving;
        internal void Isolate(bool on)
        {
            // HiddenSpecies is cleared on every call, so Isolate(false) shows every group again.
            // Isolate(true) hides every drawn group except keepGroup. Grass renderers are hidden
            // or shown to match on.
            VegetationRenderer.HiddenSpecies.Clear();
            if (on)
                foreach (var group in VegetationRenderer.DrawnSpeciesGroups())
                    if (group != keepGroup) VegetationRenderer.HiddenSpecies.Add(group);
            foreach (var g in UnityEngine.Object.FindObjectsByType<GrassRenderer>(FindObjectsSortMode.None))
                g.Hidden = on;
        }

        internal void SetHour(float hour)
        {
            // Without a lighting object the hour is not applied at all.
            if (test.bootstrap.Lighting == null) return;
            test.bootstrap.Lighting.SetHour(hour);
            test.bootstrap.Lighting.Apply();
        }

        internal IEnumerator Shoot(int level, bool shown, float hour, string save,
                                           string traceName = null, int settleFrames = 0)
        {
            // Forces a vegetation level, and turns the plants' main draws off when shown is false;
            // both are restored at the end of Shoot.
            VegetationRenderer.SetForcedLevel(level);
            VegetationRenderer.SkipMainDraws = !shown;
            var trace = frameLog ? new LevelColourTrace(traceBox, test.levelColourWidth, Time.frameCount) : null;
            Color32[] firstBox = null;
            // A settleFrames value of 0 or less falls back to row.settle. If that is also 0 the
            // loop does not run, and firstBox reaches the comparison below as null.
            var length = settleFrames > 0 ? settleFrames : row.settle;
            for (var attempt = 0; attempt < length; attempt++)
            {
                SetHour(hour);
                // The hour is applied before every capture. The second argument is true only when
                // tracing or on the last settle frame.
                firstBox = test.LevelColourFrame(camera, trace != null || attempt == length - 1, traceBox);
                trace?.Add(firstBox);
                yield return null;
            }
            SetHour(hour);
            drawn = test.LevelColourFrame(camera, true);
            // Compares the trace box of the newest full frame with the previous box. Each retry
            // moves the new crop into firstBox, so consecutive frames are compared. After
            // LevelColourSettleMost retries the latest frame is kept even if it still moves.
            for (var tries = 0;
                 LevelColourMoved(test.LevelColourCrop(drawn, traceBox), firstBox) && tries < LevelColourSettleMost;
                 tries++)
            {
                trace?.Add(drawn, settled: true);
                firstBox = test.LevelColourCrop(drawn, traceBox);
                yield return null;
                SetHour(hour);
                drawn = test.LevelColourFrame(camera, true);
            }
            // A frame is saved only when saving is on and a save name was given.
            if (saving && save != null) test.LevelColourSave(drawn, save);
            if (trace != null)
            {
                trace.Add(drawn, settled: true);
                var settings = test.bootstrap.Lighting;
                Debug.Log($"SelfTest: level colour frames {traceName}: level {level}"
                               + (shown ? "" : " without the plants' colour draws")
                               + $", frames {trace.firstFrame}-{Time.frameCount},"
                               + $" box {traceBox.width}x{traceBox.height} at ({traceBox.x}, {traceBox.y});"
                               + $" exposure {(settings != null ? settings.Exposure : 0f):0.0000},"
                               + $" sun {(RenderSettings.sun != null ? RenderSettings.sun.intensity : 0f):0.0000};"
                               + $" {trace}");
                if (save != null)
                {
                    var dir = PlayerSelfTest.CaptureDirectory;
                    // The box trace goes next to the captures as the save name plus "-box.png",
                    // and only when a capture directory exists.
                    if (dir != null) trace.Save(Path.Combine(dir, save + "-box.png"));
                }
            }
            // Renderer static state is put back here only; a coroutine stopped earlier leaves the
            // forced level and the skipped draws in place.
            VegetationRenderer.SkipMainDraws = false;
            VegetationRenderer.SetForcedLevel(null);
        }
    }

    private sealed class LodLens
    {
        public Camera camera;
        public float fov;
        public float nearClip;
    }

    private sealed class LodAim
    {
        public LodCheckCapture.Placed copy;
        public PlayerSelfTest.LodLens lens;
        internal void Aim(float metres, Vector3 along)
        {
            // The camera sits metres away from copy.center in a direction raised 30° above along.
            // For a horizontal unit along and 10 metres, that is 8.66 out and 5 up, exactly 10
            // from the centre.
            var angle = 30f * Mathf.Deg2Rad;
            var pos = copy.center + (along * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle)) * metres;
            lens.camera.fieldOfView = lens.fov;
            // Near clip is 5% of the distance, kept between 0.02 and the lens's own near clip; at
            // 10 metres that gives 0.5 unless lens.nearClip is smaller.
            lens.camera.nearClipPlane = Mathf.Clamp(metres * 0.05f, 0.02f, lens.nearClip);
            lens.camera.transform.SetPositionAndRotation(pos,
                Quaternion.LookRotation(copy.center - pos, Vector3.up));
        }
    }

    private sealed class SeedCount
    {
        public SiteController controller;
        public string species;
        public int count;
        internal long Plantable() => JobSchedule.PlantableSeeds(controller.SeedBank, species);
        /// <summary>
        /// Reached needs at least count plantable seeds and an empty pending list; Exact ignores
        /// pending commands.
        /// </summary>
        internal bool Reached() => Plantable() >= count && controller.Session.Pending.Count == 0;
        internal bool Exact() => Plantable() == count;
    }

    private sealed class BankEntry
    {
        public Newtonsoft.Json.Linq.JObject bank;
        public string species;
        public SiteController controller;
        /// <summary>
        /// Looks up the named list in the bank JSON and returns the first entry for this species.
        /// It returns null when bank is null, the list is not an array, or no entry matches.
        /// </summary>
        internal Newtonsoft.Json.Linq.JObject Find(string list) => bank?[list] is Newtonsoft.Json.Linq.JArray seeds
            ? seeds.OfType<Newtonsoft.Json.Linq.JObject>().FirstOrDefault(s => (string)s["species"] == species)
            : null;

        internal bool Settled() => controller.Session.Pending.Count == 0;
    }

    private sealed class OpenCells
    {
        public PlayerSelfTest test;
        public HashSet<string> animals;
        public ICollection<string> avoid;
        public SiteData site;
        public List<string> path;
        public Func<string, SiteData.Cell> cellById;
        public Func<SiteData.Cell, bool> open;
        /// <summary>
        /// A cell is open only when every condition holds: bare and plantable, no pasture,
        /// infrastructure or canopy, test.Empty is true, and it is neither an animal cell nor in
        /// avoid.
        /// </summary>
        internal bool IsOpen(SiteData.Cell c) => SoilValue.BarePlantable(c) && c.pasture == null
            && c.infrastructure.Count == 0 && c.canopies.Count == 0
            && test.Empty(c) && !animals.Contains(c.index) && !avoid.Contains(c.index);

        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        internal SiteData.Cell CellById(string id) =>
            site.CellsByIndex.GetValueOrDefault(id);
    }

    private sealed class RunCells
    {
        public HashSet<string> avoid;
        public PlayerSelfTest test;
        public SiteController controller;
        public List<string> run;
        public List<string> other;
        public HashSet<JobHandle> before;
        public Func<SiteData.Cell, bool> free;
        public Func<SiteData.Cell, List<string>> pathFrom;
        public Func<string, bool> notPost;
        internal bool IsFree(SiteData.Cell c) => !avoid.Contains(c.index);
        /// <summary>
        /// Passes 2 and the avoid set through to OpenPath.
        /// </summary>
        internal List<string> PathFrom(SiteData.Cell c) => test.OpenPath(c, 2, avoid);
        /// <summary>
        /// Compares counts only, not which cells are selected.
        /// </summary>
        internal bool AllSelected() => controller.Selection.Count == run.Count;
        internal bool IsNew(JobHandle h) => !before.Contains(h);
        /// <summary>
        /// The post check is built on first use and cached in notPost. The run is cleared once no
        /// run cell is a post and nothing is pending.
        /// </summary>
        internal bool RunCleared() =>
            run.All(notPost ??= id => !controller.IsPost(id)) && controller.Session.Pending.Count == 0;
        internal bool NotPost(string id) => !controller.IsPost(id);
        internal bool OtherNotPost(string id) => !controller.IsPost(id);
    }

    private sealed class StartDistance
    {
        public SiteData.Cell start;
        /// <summary>
        /// Squared distance on x and z only, with no square root; ordering by it matches ordering
        /// by true distance. From (0,0), a cell at (3,4) gives 25.
        /// </summary>
        internal float SquaredDistance(SiteData.Cell c) =>
                (c.x - start.x) * (c.x - start.x) + (c.z - start.z) * (c.z - start.z);
    }

    private sealed class ReportWait
    {
        public Hud hud;
        public Func<bool> open;
        internal bool ReportOpen() => hud.ReportDialogOpen;
    }

    private sealed class DialogPresses
    {
        public VisualElement dialog;
        public int presses;
        internal bool InDialog(VisualElement e)
        {
            // Walks hierarchy parents and includes the element itself, so the dialog counts as
            // inside itself.
            for (var a = e; a != null; a = a.hierarchy.parent)
                if (ReferenceEquals(a, dialog)) return true;
            return false;
        }

        internal bool OutsideDialog(Button b) => OnScreen(b) && !InDialog(b);
        internal bool StillOutsideDialog(Button b) => OnScreen(b) && !InDialog(b);
        internal void Count() => presses++;
    }

    private sealed class SelectionWait
    {
        public SiteController controller;
        internal bool HasSelection() => controller.SelectedCell != null;
    }

    private sealed class SeedBankStore
    {
        public SiteController controller;
        public PouchSlotView slot;
        public int storedBefore;
        public Hud hud;
        public PlayerSelfTest test;
        public VisualElement bank;
        public VisualElement station;
        public ScrollView scroll;
        public Vector2 offset;
        public int stored;
        public Func<Label, bool> namesSlot;

        internal IEnumerator CheckPlace(string when)
        {
            yield return Frames(3);
            // Waits three frames before checking that the bank is visible with no page open, that
            // the Storage station still shows, and that the scroll offset is within 1 of the
            // recorded one.
            test.Check(OnScreen(bank) && hud.SeedBankShown && !hud.PageOpen,
                        $"{when}: the Seed Bank is on screen (bank {hud.SeedBankShown}, on screen {OnScreen(bank)},"
                        + $" page {hud.PageName})");
            test.Check(OnScreen(station), when + ": the Seed Bank still shows the Storage station");
            test.Check(Vector2.Distance(scroll.scrollOffset, offset) < 1f,
                        $"{when}: the Seed Bank keeps its place (scrolled {offset.y:0} → {scroll.scrollOffset.y:0})");
        }

        /// <summary>
        /// Returns 0 when the species has no stored entry.
        /// </summary>
        internal int Stored() => (int)SeedBench.Stored(controller.SeedBank, slot.Species, controller.ServerNowMs);
        internal bool Settled() => controller.Session.Pending.Count == 0;
        /// <summary>
        /// Needs at least eight more stored than before and an empty pending list.
        /// </summary>
        internal bool StoredEight() => Stored() >= storedBefore + 8 && controller.Session.Pending.Count == 0;
        internal bool BankShown() => hud.SeedBankShown;

        internal bool ShowsSlot(VisualElement r)
        {
            // The label test is built on first use and cached in namesSlot; the row must be on
            // screen and hold a label equal to the slot's name.
            return OnScreen(r) && r.Query<Label>().ToList().Any(namesSlot ??= l => l.text == slot.Name);
        }

        internal bool NamesSlot(Label l) => l.text == slot.Name;

        /// <summary>
        /// True once fewer are stored than the recorded count and nothing is pending.
        /// </summary>
        internal bool Withdrawn() => Stored() < stored && controller.Session.Pending.Count == 0;
    }

    private sealed partial class QuestionDialog
    {
        public PlayerSelfTest test;
        public Hud hud;
        public VisualElement root;
        public SiteController controller;
        /// <summary>
        /// Gathers the visible dialog titles, and returns the visible dialog text joined with
        /// spaces through text. It takes the first visible, enabled confirm button, checks the
        /// title was asked, and checks the button receives a press at its point. The button
        /// returned may be null.
        /// </summary>
        internal Button Question(string title, out string text)
        {
            var dialogs = hud.DialogLayerForTest;
            var asked = dialogs.Query<Label>(null, "dialog-title").ToList().Where(OnScreen).Select(l => l.text).ToList();
            text = string.Join(" ", dialogs.Query<Label>(null, "clear-dialog-text").ToList()
                .Where(OnScreen).Select(l => l.text));
            var confirm = dialogs.Query<Button>(null, "clear-dialog-confirm").ToList()
                .FirstOrDefault(b => OnScreen(b) && b.enabledInHierarchy);
            test.Check(asked.Contains(title), $"the question reads \"{title}\" ({string.Join(" | ", asked)})");
            if (confirm != null)
                Debug.Log($"SelfTest: question geometry, screen {Screen.width}×{Screen.height}, scale {hud.Panel.scale:0.000},"
                               + $" root {root.layout}: " + string.Join(" < ", Enumerable.Range(0, 6).Select(i =>
                               {
                                   // For i from 0 to 5, climbs i parents from the confirm button,
                                   // so the log shows the button and its five nearest ancestors
                                   // joined by " < "; an empty string stands for a chain that ends
                                   // early.
                                   VisualElement e = confirm; for (var k = 0; k < i && e != null; e = e.parent, k++) { }
                                   return e != null ? $"{e.GetClasses().FirstOrDefault()}:{e.worldBound}" : "";
                               })));
            test.Check(confirm != null && InterfaceClick.PointOn(confirm) != null,
                        $"\"{title}\" shows on top, and its confirm button takes the press");
            return confirm;
        }

        internal bool Settled() => controller.Session.Pending.Count == 0;
    }
}
