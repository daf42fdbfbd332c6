/*
 * Runs the decor tray test as a coroutine: it adds virtual mouse, keyboard and, for tablet or
 * phone layouts, touchscreen devices, then waits for the site to load. It places five kinds of
 * decor on cells around an open area and reads the world data back to confirm each one was
 * recorded. It then presses F and Tab to toggle between Place and Edit, and steps through screen
 * sizes. Every exit path first undoes the forced touch layout and unfreezes animals, so later
 * tests start from a normal state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // <summary>Decor tray: place each kind of decor on open ground and
        // confirm the site records it, check that F and Tab switch between
        // Place and Edit, then show the tray at every screen size the layout
        // runs at.</summary>
        IEnumerator DecorTrayTest()
        {
            string layout = LaunchArguments.Value("-touchLayout");
            // Only "tablet" and "phone" count as touch; any other value runs the desktop path.
            bool touch = layout == "tablet" || layout == "phone";
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            mouse.MakeCurrent();
            keyboard.MakeCurrent();
            if (touch)
            {
                touchscreen = InputSystem.AddDevice<Touchscreen>();
                touchscreen.MakeCurrent();
                InterfaceLayout.Force(layout == "tablet" ?
                    InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            }
            // Polls once per frame until the world, interface and controller exist or
            // OfflineStartSeconds of real time pass, whichever comes first.
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null ||
                    bootstrap.Controller == null) &&
                    Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                "the site and its interface loaded");
            // A timed-out load ends the test here, after the Check above has recorded the failure.
            if (bootstrap.Interface == null || bootstrap.View?.World == null)
            {
                if (touch) InterfaceLayout.Force(null);
                yield break;
            }
            if (!touch) yield return BatchDesktopScale();
            Hud hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            SiteData site = bootstrap.Site;
            // Animals stay frozen until one of the matching unfreeze calls on each exit path.
            yield return SetAnimalsFrozen(true, "decor tray");
            controller.SetDecorMode(true);
            yield return Frames(4);
            var area = OpenArea();
            Check(area != null, "found an open yard");
            if (area == null)
            {
                if (touch) InterfaceLayout.Force(null);
                yield return SetAnimalsFrozen(false, "decor tray");
                yield break;
            }
            // Sorts the brush cells in ascending order of z minus half of x. For equal z, a larger
            // x therefore comes first.
            List<SiteData.Cell> cells = HexSelection.Brush(area, 3, site).OrderBy(sample => sample.z -
                sample.x * 0.5f).ToList();
            string stone = Live.DecorLooks.Ordered.First(entry => entry.Seats.Count > 0 && Live.DecorLooks.Listed(entry)).Id;
            // OrderBy is stable, so ties on name length keep catalog order. If this picks the same
            // entry as stone, placed ends with fewer than five keys and the test stops at the
            // count check.
            string seatLike = Live.DecorLooks.Ordered.Where(entry => entry.Seats.Count > 0 && Live.DecorLooks.Listed(entry))
                .OrderBy(entry => entry.Name.Length).First().Id;
            yield return StockFlowers(controller, 5);
            Dictionary<string, (string cell, long n)> placed = new Dictionary<string, (string, long)>();
            controller.SetDecorTool(DecorTool.Place);
            foreach (string id in new[] { "solar-spotlight", "solar-bollard", WalkInBenchId, stone, seatLike })
            {
                // For each id, tries the sorted cells in turn and stops at the first cell where
                // the placed counter rises by exactly one.
                controller.ChooseDecor(id, -1);
                foreach (SiteData.Cell cell in cells)
                {
                    controller.AimDecorForTest(new Vector2(cell.x, cell.z));
                    var ghost = controller.DecorGhost;
                    // Placement is attempted only when a ghost exists and its sixth element is
                    // null.
                    if (ghost.HasValue && ghost.Value.Item6 == null)
                    {
                        int before = controller.DecorPlacedForTest;
                        controller.PlaceDecor();
                        if (controller.DecorPlacedForTest == before + 1) break;
                    }
                }
                yield return Frames(2);
                // Scans every cell's decor items and keeps the last record with this id. A later
                // cell overwrites an earlier one, so placed holds one cell and its n per id.
                foreach (SiteData.Cell cell in cells)
                {
                    JToken envelope = Net.WorldCells.Hex(controller.World, cell.index);
                    JArray items = ((envelope?["decor"])?["items"]) as JArray;
                    JObject record = items?.OfType<JObject>().LastOrDefault(value => (string)value["item"] == id);
                    if (record != null) placed[id] = (cell.index, (long)record["n"]);
                }
                Check(placed.ContainsKey(id), id + " is placed (" + controller.LastProblem + ")");
            }
            if (placed.Count < 5)
            {
                if (touch) InterfaceLayout.Force(null);
                yield return SetAnimalsFrozen(false, "decor tray");
                yield break;
            }
            // Reselects Place so the key checks below always start from Place.
            controller.SetDecorTool(DecorTool.Place);
            yield return Frames(3);
            // F toggles in both directions, while Tab is checked both entering and leaving Edit.
            yield return Press(Key.F);
            Check(controller.DecorEditing, "F goes from Place to Edit");
            yield return Press(Key.F);
            Check(!controller.DecorEditing, "F goes back to Place");
            yield return Press(Key.Tab);
            Check(controller.DecorEditing, "Tab still goes to Edit");
            if (!touch)
            {
                hud.ForceRefresh();
                yield return Frames(2);
                // The hud is refreshed first so its visibility reflects Edit: the Place button
                // shows and the Edit button is hidden.
                Check(InterfaceElement(e => e.name == "decor-tool-place") != null && InterfaceElement(e => e.name == "decor-tool-edit") == null, "in Edit, F shows on Place");
            }
            yield return Press(Key.Tab);
            Check(!controller.DecorEditing, "Tab goes back to Place");
            if (InterfaceLayout.LaunchProfile.HasValue)
            {
                InterfaceLayout.Kind trayKind = layout == "tablet" ?
                    InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone;
                // Phone runs add two landscape profiles to PhoneProfiles, and each profile's width
                // and height are rounded to whole pixels.
                foreach (string trayName in layout == "tablet" ? TabletProfiles :
                    PhoneProfiles.Append("iphone17-landscape").Append("android-fold-landscape"))
                {
                    InterfaceLayout.Profile trayProfile = InterfaceLayout.Find(trayName).Value;
                    yield return AtSize(Mathf.RoundToInt(trayProfile.Width), Mathf.RoundToInt(trayProfile.Height), trayProfile.Scale,
                        () => DecorTrayAtSize(trayName, touch, placed), () => controller.SetDecorMode(false), () => InterfaceLayout.Force(trayKind));
                }
            }
            (int width, int height)[] sizes = InterfaceLayout.LaunchProfile.HasValue ? new (int, int)[0]
                : !touch ? new[] {
                    (800, 480), (1024, 640), (1280, 720), (1440, 900), (1920, 1080), (2560, 1440), (3840, 2160) }
                : layout != "tablet" ? new[] { (667, 375), (852, 393), (932, 430), (800, 360) }
                : new[] { (1024, 768), (1180, 820), (1133, 744), (1366, 1024) };
            foreach ((int width, int height) in sizes)
                yield return AtSize(width, height, 1f, () => DecorTrayAtSize($"{width}x{height}", touch, placed));
            controller.SetDecorMode(false);
            yield return Frames(2);
            if (touch) InterfaceLayout.Force(null);
            yield return SetAnimalsFrozen(false, "decor tray");
        }
    }
}
