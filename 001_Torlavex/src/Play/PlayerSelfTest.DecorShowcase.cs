/*
 * Runs one scripted decoration pass as a coroutine. It adds a virtual mouse, plus a touchscreen
 * and a forced layout when -touchLayout is tablet or phone, then waits against a real-time
 * deadline for the bootstrap's world, interface and controller. Once the animals are frozen, it
 * picks an open yard and two neighbours, presses every catalogue tab while tallying tiles, and
 * chooses the bench from the Seating tab. It then either hands off to DecorEveryItem or places
 * each showcase item, checking the placed counter, the hex's decor record and the view's model.
 * Photographs are taken along the way, and every exit after the freeze goes through Restore.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using Button = UnityEngine.UIElements.Button;
using Debug = UnityEngine.Debug;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The decoration test: every catalogue tab and tile is
        /// pressed, the showcase items are placed around an open yard and
        /// checked against the site's records and the drawn models, and the
        /// yard is photographed from several distances. Running with
        /// -decorAll places the catalogue's full list instead.</summary>
        private IEnumerator DecorShowcase()
        {
            string layout = LaunchArguments.Value("-touchLayout");
            // Any other layout value, including an absent one, takes the desktop path; a mouse is
            // added and made current in both cases.
            bool touch = layout == "tablet" || layout == "phone";
            mouse = InputSystem.AddDevice<Mouse>();
            mouse.MakeCurrent();
            if (touch)
            {
                touchscreen = InputSystem.AddDevice<Touchscreen>();
                touchscreen.MakeCurrent();
                // The layout is forced, so the game lands on the page for the
                // device being tested.
                InterfaceLayout.Force(layout == "tablet"
                    ? InterfaceLayout.Kind.Tablet
                    : InterfaceLayout.Kind.Phone);
            }
            // The loop polls once a frame on real time and ends when all three bootstrap parts
            // exist or OfflineStartSeconds have passed; the Check that follows tests only the
            // interface and the world.
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null
                    || bootstrap.Controller == null)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                "the site and its interface loaded");
            if (bootstrap.Interface == null || bootstrap.View?.World == null)
            {
                // Undoes the forced touch layout before giving up on this early exit.
                if (touch) InterfaceLayout.Force(null);
                yield break;
            }
            var hud = bootstrap.Interface;
            if (touch)
            {
                // The page is fitted to the window, so taps are spaced within
                // the screen it has.
                hud.Panel.scale = Screen.width / TouchPoints(layout == "tablet");
            }
            else
                yield return BatchDesktopScale();
            var controller = bootstrap.Controller;
            SiteData site = bootstrap.Site;
            var view = bootstrap.View;

            // From here on, every exit yields Restore, which the early exit above does not.
            // Restore gives back the layout and the animals.
            IEnumerator Restore()
            {
                if (touch) InterfaceLayout.Force(null);
                yield return SetAnimalsFrozen(false, "decor showcase");
            }
            void AimCamera(float x, float z, float distance, float pitch) =>
                bootstrap.CameraController.Frame(SiteFrame.ToUnity(x, bootstrap.GroundY(x, z), z), distance, pitch, bootstrap.CameraController.Yaw);
            yield return SetAnimalsFrozen(true, "decor showcase");

            Debug.Log($"SelfTest: decor showcase on {site.siteId}, "
                + $"{(touch ? layout : "desktop")}, window {Screen.width}×{Screen.height}.");

            SiteData.Cell area = OpenArea();
            Check(area != null, "found an open yard");
            if (area == null)
            {
                yield return Restore();
                yield break;
            }

            // The yard itself and two of its neighbours, one to the north and
            // one to the east, fall back to the yard where there is none.
            List<SiteData.Cell> around = HexSelection.Brush(area, 1, site)
                .Where(cell => cell.index != area.index).ToList();
            // Ordering by -z puts the largest z first, so north is that neighbour, and east is the
            // largest x among the rest, so one cell never serves as both; with an empty ring both
            // are null and the ?? fallbacks below put the yard in their place, so spots always
            // holds three cells.
            SiteData.Cell north = around.OrderBy(cell => -cell.z).FirstOrDefault();
            SiteData.Cell east = around.Where(cell => cell != north)
                .OrderByDescending(cell => cell.x).FirstOrDefault();
            List<SiteData.Cell> spots = new List<SiteData.Cell>
            {
                area,
                north ?? area,
                east ?? area,
            };
            AimCamera(area.x, area.z, 14f, GrassStreakRows);
            yield return Frames(20);

            // Decor mode is switched on and the catalogue opened with ten-frame waits between them
            // before DecorCatalogueOpen is read.
            controller.SetDecorMode(true);
            yield return Frames(10);
            hud.OpenDecorCatalogueForTest();
            yield return Frames(10);
            Check(hud.DecorCatalogueOpen, "the catalogue shows");

            // Every tab the catalogue has is pressed and its tiles counted,
            // so the catalogue can never end up with a tile nothing exercised.
            VisualElement documentRoot = bootstrap.Interface.GetComponent<UIDocument>()
                .rootVisualElement;
            // The catalogue's tile buttons, as a player sees them.
            List<Button> DecorTiles() => documentRoot.Query<VisualElement>(className: "decor-tile").ToList()
                .Select(tile => tile.Q<Button>()).Where(button => button != null).ToList();
            int catalogueTiles = 0;
            List<string> untiled = new List<string>();
            int shotN = 0;
            // The group names are copied with ToList first, so the loop runs over a fixed list
            // while each press yields frames in between.
            foreach (string group in hud.DecorCatalogueGroups.ToList())
            {
                yield return Press(InterfaceElement(v => v.name == $"decor-tab-{group}"),
                    $"the {group} tab");
                List<Button> tiles = DecorTiles();
                catalogueTiles += tiles.Count;
                // A tile is reported as untiled when it has no attached item (null becomes an
                // empty string) and its text is neither USE nor FILL; its text is what gets
                // listed. For example, a tile with no item reading Stone Arch lands in untiled,
                // while one reading USE does not.
                untiled.AddRange(tiles.Select(tile => (AttachedTileItem(tile) ?? "",
                        tile.text ?? ""))
                    .Where(t => t.Item1 == ""
                                && t.Item2 != "USE" && t.Item2 != "FILL")
                    .Select(t => t.Item2));
                yield return Photograph($"showcase-catalogue-{++shotN}");
            }
            // Passes only when the tiles seen across all tabs equal DecorTileCount and no untiled
            // tile turned up.
            Check(catalogueTiles == hud.DecorTileCount && untiled.Count == 0,
                $"every listed item has a tile with its picture ({catalogueTiles} tiles, "
                + $"{hud.DecorTileCount} listed; {string.Join(", ", untiled)})");

            yield return Press(InterfaceElement(v => v.name == "decor-tab-Seating"),
                "the Seating tab");
            yield return Press(InterfaceElement(v => v is Button tile
                                                     && AttachedTileItem(tile) == WalkInBenchId),
                "the garden bench tile");
            // On a touch page choosing a tile must close the catalogue, on desktop it must stay
            // open, so the open flag is compared with !touch; either way the controller must now
            // hold the bench id.
            Check(hud.DecorCatalogueOpen == !touch
                  && controller.DecorItem == WalkInBenchId,
                $"a tile chooses the bench, and only a touch page closes ({controller.DecorItem})");

            // With -decorAll the showcase, its checks and the yard photographs are skipped, and
            // DecorEveryItem works on the yard before Restore.
            if (LaunchArguments.Has("-decorAll"))
            {
                yield return DecorEveryItem(area);
                yield return Restore();
                yield break;
            }

            // Each showcase item is aimed at its cell, nudged around it until
            // the ghost has no problem and the placement is sent.
            List<(string, long, string)> addedRecords = new List<(string, long, string)>();
            foreach ((string id, int palette, int yaw, int spot, float offsetX, float offsetZ)
                     in ShowcaseItems)
            {
                // An entry whose spot is past the three cells is skipped, leaving addedRecords
                // shorter than ShowcaseItems for the count check further down.
                if (spot >= spots.Count)
                    continue;
                SiteData.Cell placedOn = spots[spot];
                controller.ChooseDecor(id, palette);
                controller.SetDecorYawForTest(yaw);
                string problem = null;
                // seenTile starts at the chosen cell and takes the ghost's own cell once a ghost
                // has no problem, so an aim that lands on another hex is searched there.
                string seenTile = placedOn.index;
                bool placed = false;
                (float, float)[] aims =
                {
                    (offsetX, offsetZ),
                    (offsetX + WallStartMeters, offsetZ),
                    (offsetX - WallStartMeters, offsetZ),
                    (offsetX, offsetZ + WallStartMeters),
                    (offsetX, offsetZ - WallStartMeters),
                    (offsetX + FallFrameStepLimit, offsetZ + HighlightPeriod),
                    (offsetX - FallFrameStepLimit, offsetZ - HighlightPeriod),
                };
                foreach ((float aimX, float aimZ) in aims)
                {
                    controller.AimDecorForTest(new Vector2(placedOn.x + aimX,
                        placedOn.z + aimZ));
                    // Item6 of the ghost carries its problem; a missing ghost is reported as no
                    // ghost, and a ghost whose Item6 is null counts as clear.
                    problem = controller.DecorGhost?.Item6
                        ?? (controller.DecorGhost == null ? "no ghost" : null);
                    if (problem == null)
                    {
                        seenTile = controller.DecorGhost?.Item1.index
                                   ?? placedOn.index;
                        // Success is judged by DecorPlacedForTest rising by exactly one across
                        // PlaceDecor; when it does not, LastProblem is logged and the next aim is
                        // tried.
                        int before = controller.DecorPlacedForTest;
                        controller.PlaceDecor();
                        placed = controller.DecorPlacedForTest == before + 1;
                        Debug.Log($"SelfTest: showcase {id} at {seenTile} ({aimX:0.0}, {aimZ:0.0}): "
                            + (placed ? "sent" : "not sent, "
                                + controller.LastProblem));
                        if (placed)
                            break;
                    }
                }
                // The wait runs before the hex is read, so the record search below sees the world
                // after the send.
                yield return Settle(15f);

                JToken hex = WorldCells.Hex(controller.World, seenTile);
                JToken decor = hex?["decor"]?["items"];
                // Takes the last entry in the hex's decor items whose item names this id.
                JObject placedRecord = (decor as JArray)?.OfType<JObject>()
                    .LastOrDefault(entry => (string)entry?["item"] == id);
                Check(placed && placedRecord != null,
                    $"{id} is placed in palette {palette} ({problem ?? (placed ? "sent" : "not sent")}, "
                    + $"{(placedRecord != null ? "in its hex" : "no record")})");
                // The hex, the record's n number and the id are kept together so the drawn check
                // can ask the view by hex and number and report by id.
                if (placedRecord != null)
                    addedRecords.Add((seenTile, (long)placedRecord["n"], id));
            }
            yield return Settle(15f);
            yield return Frames(SwayMaskLayer);

            List<string> drawn = addedRecords
                .Where(added => view.Decor.DrawnAt(added.Item1, added.Item2).HasValue)
                .Select(added => added.Item3)
                .ToList();
            // Passes only when every showcase item produced a record and every record has a model
            // in the view; the message names ids with a record but no model.
            Check(addedRecords.Count == ShowcaseItems.Length
                  && drawn.Count == addedRecords.Count,
                $"the ten decorations draw their models ({drawn.Count} of {addedRecords.Count} placed; "
                + $"not drawn: {string.Join(", ", addedRecords.Select(added => added.Item3).Except(drawn))})");
            hud.CloseDecorCatalogueForTest();

            AimCamera(area.x, area.z, 14f, GrassStreakRows);
            yield return Frames(SwayMaskLayer);
            yield return Photograph("showcase-yard-mode");
            controller.SetDecorMode(false);

            // Each pair is a camera distance and height; the photograph name rounds the distance
            // to whole metres, so 14 gives showcase-yard-14m.
            foreach ((float distance, float height) in new (float, float)[]
                         {
                             (14f, 0.45f),
                             (LevelColourPlantElevation, GrassStreakRows),
                             (OfflineStartSeconds, 0.6f),
                             (WatchSeconds, 0.65f),
                         })
            {
                AimCamera(area.x, area.z, distance, height);
                yield return Frames(40);
                yield return Photograph($"showcase-yard-{distance:0}m");
            }

            // The normal end also goes through Restore, like the -decorAll and no-yard exits.
            yield return Restore();
        }

        // The item a catalogue tile button chooses, from its tile's key.
        static string AttachedTileItem(Button tile) => (tile.parent?.userData as Hud.DecorTileKey?)?.Item;

        /// <summary>With -decorAll: every listed item is chosen and placed on the yard in turn,
        /// each checked by the placed count.</summary>
        private IEnumerator DecorEveryItem(SiteData.Cell yard)
        {
            var controller = bootstrap.Controller;
            foreach (Torlavex.Live.DecorLooks.Look look in Torlavex.Live.DecorLooks.Ordered.Where(Torlavex.Live.DecorLooks.Listed))
            {
                controller.ChooseDecor(look.Id, -1);
                controller.AimDecorForTest(new Vector2(yard.x, yard.z));
                int before = controller.DecorPlacedForTest;
                controller.PlaceDecor();
                Check(controller.DecorPlacedForTest == before + 1, $"{look.Id} is placed ({controller.LastProblem})");
                yield return Settle(15f);
            }
        }
    }
}
