/*
 * Drives an unattended capture run as one coroutine. It waits up to 90 seconds for a connected
 * site, seeds every native, non-invasive species from the seed pouch, and picks a well-surrounded
 * open hex near a focus point. It razes invasive plants on open hexes within three rings of that
 * hex, plants the inner two rings before the outer one, then shoots five camera framings at each
 * requested hour and in each alternate art style. The nested FramedShot shares the target, output
 * folder and log with the main body. SubmitReport ends every run after the site check: 3 when no
 * tree or centre is found, 0 when the run completes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        /// <summary>
        /// The folder is created here and again before each shot, so a deleted output directory
        /// during the run is recreated.
        /// </summary>
        private IEnumerator ForestFloorCapture(string folder)
        {
            var output = Path.Combine(folder, "forest-floor");
            Directory.CreateDirectory(output);
            var bootstrap = GetComponent<SiteBootstrap>();
            float deadline = Time.realtimeSinceStartup + 90f;
            SiteController controller = null;
            // The controller is fetched again each frame because it may not exist yet. The loop
            // exits once the session is connected, the world holds a seedBank object and the
            // interface exists; otherwise it stops at the deadline.
            while (Time.realtimeSinceStartup < deadline)
            {
                controller = bootstrap != null
                    ? bootstrap.GetComponent<SiteController>()
                    : null;
                if (controller?.Session != null && controller.Session.Connected
                    && controller.World?["seedBank"] is JObject
                    && bootstrap.Interface != null)
                    break;
                yield return null;
            }
            // This check still runs after a timeout. A missing bootstrap leaves the controller
            // null, and the run quits with code 2.
            if (controller?.World == null || controller.Session is not { Connected: true } || bootstrap.CameraController == null
                || controller.Catalog == null || bootstrap.Lighting == null)
            {
                Debug.LogError("Forest floor capture: no connected site.");
                Application.Quit(2);
                yield break;
            }
            var site = bootstrap.Site;
            var lighting = bootstrap.Lighting;
            var log = new List<string>
            {
                $"site {site.siteId}, tier {QualityTier.Current}, litter detail "
                    + $"{(ForestFloor.DetailOn ? "on" : "off")}, "
                    + $"style {ArtStyle.Current.Id}, {Screen.width}x{Screen.height}",
            };
            var shots = new ForestFloorShots { output = output, log = log, controller = controller, site = site, bootstrap = bootstrap };
            // Hover highlights and every UI Toolkit root are hidden, so the screenshots show only
            // the scene.
            SiteController.HideHover = true;
            foreach (var document in FindObjectsByType<UIDocument>(
                FindObjectsSortMode.None))
            {
                if (document.rootVisualElement != null)
                    document.rootVisualElement.style.display = DisplayStyle.None;
            }
            // Hold still after the loop's own updates: a frame advances the diurnal
            // clock, and a moving sun would put some hexes in shadow another frame.
            lighting.advanceTime = false;
            Vector2 focus = new(-13.28f, 3.39f);
            // The focus is overridden by "-captureFocus x,z", parsed with invariant culture, so
            // "-5.5,12" means (-5.5, 12). Anything malformed keeps the default point.
            var focusArg = Argument("-captureFocus")?.Split(',');
            if (focusArg != null && focusArg.Length == 2
                && float.TryParse(focusArg[0],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float focusX)
                && float.TryParse(focusArg[1],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float focusZ))
                focus = new(focusX, focusZ);
            // Only pouch species that exist in the catalog, are native and are not invasive are
            // kept, each once. A missing pouch gives an empty list, which ends the run.
            var trees = ((controller.World["seedBank"] as JObject)?["pouch"] as JArray)
                ?.OfType<JObject>()
                .Select(stock => stock["species"]?.ToString())
                .Where(shots.IsNativeTree)
                .Distinct()
                .ToList() ?? new();
            shots.trees = trees;
            if (trees.Count == 0)
            {
                log.Add("the pouch has no native tree");
                shots.Finish(3);
                yield break;
            }
            foreach (var species in trees)
                controller.DevAction(new JObject
                {
                    ["type"] = "debug.seed",
                    ["species"] = species,
                    ["amount"] = 40,
                });
            yield return shots.Settle(15f);
            // Open hexes are scanned nearest to the focus first. The first one with at least 30
            // open hexes in the radius-3 brush (HasBarePatch) becomes the centre.
            var centre = ActionJobs.OrderByDistance(site.cells.Where(shots.IsBare), focus.x, focus.y)
                .FirstOrDefault(shots.HasBarePatch);
            if (centre == null)
            {
                log.Add("no open hex with 30 open hexes within 3 rings");
                shots.Finish(3);
                yield break;
            }
            // Inner holds the open hexes in brush radius 2. Outer holds the radius-3 brush minus
            // inner, so no hex is planted twice.
            var inner = HexSelection.Brush(centre, 2, site).Where(shots.IsBare).ToList();
            var outer = HexSelection.Brush(centre, 3, site).Where(shots.IsBare)
                .Except(inner).ToList();
            int next = 0;
            // Invasive plants are cleared on both sets before any planting.
            foreach (var cell in inner.Concat(outer))
                controller.Submit(new JObject
                {
                    ["type"] = "raze",
                    ["cell"] = cell.index,
                    ["target"] = "filter",
                    ["filter"] = "invasive",
                }, null, true);
            yield return shots.Settle(15f);
            foreach (var cell in inner)
                shots.Plant(cell);
            yield return shots.Settle(15f);
            yield return WaitForTick();
            yield return WaitForTick();
            // Outer hexes are planted only after the inner ones have had two ticks.
            foreach (var cell in outer)
                shots.Plant(cell);
            yield return shots.Settle(15f);
            yield return WaitForTick();
            yield return WaitForTick();
            yield return new WaitForSecondsRealtime(25f); // whole birth intervals
            log.Add($"centre {centre.index} at ({centre.x:0.#}, {centre.z:0.#}); "
                + $"species {string.Join(", ", trees)}");
            log.Add($"inner {inner.Count} hexes: {Indices(inner)}");
            log.Add($"outer {outer.Count} hexes: {Indices(outer)}");
            Vector3 target = shots.target = SiteFrame.ToUnity(centre.x,
                bootstrap.GroundY(centre.x, centre.z), centre.z);
            // Each framing's altitude is reduced by RigGeometry.CameraBackEdge before it is passed
            // to Focus.
            var framings = new (string Name, float Altitude, float Zoom, float Yaw)[]
            {
                ("close", PadClearance, 0.55f, -2f),
                ("play", 45f, 0.3f, -2.4f),
                ("25m", 25f, 0.45f, -2.2f),
                ("top", 70f, 1.3f, -2f),
                ("overview", 1080f, 0.36f, -1.5707964f),
            };
            // Hours come from a comma list and default to 10.5. An entry that does not parse is
            // skipped, and each valid one gets all five framings.
            var hours = (Argument("-windowHours") ?? "10.5").Split(',');
            foreach (var hourArg in hours)
            {
                if (!float.TryParse(hourArg,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out float hour))
                    continue;
                lighting.hour = hour;
                lighting.Apply();
                // The hour tag drops a zero fraction: 10.5 gives "10.5h-close" and 8 gives
                // "8h-close".
                string hourTag = hour.ToString("0.#", CultureInfo.InvariantCulture);
                foreach (var framing in framings)
                    yield return shots.FrameAndCapture(framing,
                        $"{hourTag}h-{framing.Name}");
            }
            // Style shots use the first hour again when it parses. The starting style is skipped
            // because it was already shot, and so are Cel and Real styles. The starting style is
            // restored before the report.
            int startStyle = ArtStyle.Index;
            if (float.TryParse(hours[0],
                NumberStyles.Float, CultureInfo.InvariantCulture, out float firstHour))
            {
                lighting.hour = firstHour;
                lighting.Apply();
            }
            for (int styleIndex = 0; styleIndex < ArtStyle.All.Length; styleIndex++)
            {
                if (styleIndex == startStyle || ArtStyle.All[styleIndex].Cel
                    || ArtStyle.All[styleIndex].Real)
                    continue;
                ArtStyle.Set(styleIndex);
                yield return new WaitForSecondsRealtime(2f); // bundles load off disk
                foreach (var framing in framings)
                    yield return shots.FrameAndCapture(framing,
                        $"style-{ArtStyle.Current.Id}-{framing.Name}");
            }
            ArtStyle.Set(startStyle);
            shots.Finish(0);

            // One world tick of the job schedule.
            IEnumerator WaitForTick()
            {
                long at = controller.ServerNowMs + JobSchedule.TickMs;
                while (controller.ServerNowMs < at)
                    yield return null;
            }

            string Indices(List<SiteData.Cell> cells) => string.Join(" ", cells.Select(c => c.index));
        }
    }
}
