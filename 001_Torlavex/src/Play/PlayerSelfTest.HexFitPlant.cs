/*
 * Runs one coroutine of the self-test that plays the map through simulated mouse and keyboard
 * devices. It first waits for the world snapshot and the graphics test map, then works on two
 * hexes named by catalog entries and a third hex it picks itself. In the close-pair hex it grows a
 * koaiʻa and plants ʻaʻaliʻi beside it until one reports a shade stop. Much later it waits for
 * that plant to leave the living trees and appear under deadTrees. The crowded hex gets six trees
 * and the look hex five, with close-up snapshots. The fields plantedId, grewByClick, sightCamera
 * and ownPost are shared with the helpers, so they are reset before the first planting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        string plantedId;
        ScalePost ownPost;

        bool grewByClick;
        Torlavex.CameraControl.SiteCameraController sightCamera;

        private IEnumerator HexFitPlantTest()
        {
            Torlavex.UI.Hud hud = bootstrap.Interface;
            SiteController controller = bootstrap.Controller;

            // The devices the player's hand needs.
            if (mouse == null)
            {
                // A mouse is added only when none exists yet; the keyboard gets the same treatment
                // through ??=.
                mouse = InputSystem.AddDevice<Mouse>();
                mouse.MakeCurrent();
            }
            keyboard ??= InputSystem.AddDevice<Keyboard>();
            // Both devices are made current on every run, so the simulated clicks and keys reach
            // these devices even if other devices were added since.
            keyboard.MakeCurrent();
            mouse.MakeCurrent();
            // map is only another name for bootstrap, used where the map's state is read.
            IGraphicsMap map = bootstrap;

            // --- Wait for the world, and the map.
            yield return WaitFor(() => bootstrap.View != null, LevelColourPlantElevation);
            // The check and the early exit after the wait end the run when no snapshot arrived
            // before the timeout.
            Check(bootstrap.View?.World != null, "world snapshot received");
            if (bootstrap.View?.World == null) yield break;

            yield return Frames(30);
            Debug.Log($"SelfTest: hex-fit planting on {bootstrap.siteId}, window {Screen.width}×{Screen.height}, clicks.");

            yield return OpenGraphicsMapFromDev(false);
            yield return WaitFor(() => map.OnMap && hud.GraphicsMapPanelShown, 90f);
            yield return Frames(10);
            Check(map.OnMap && hud.GraphicsMapPanelShown,
                $"the graphics test map is open ({map.Problem ?? "no problem"})");
            // Only OnMap gates the exit; a hidden panel is logged as a failed check while the test
            // goes on.
            if (!map.OnMap) yield break;

            Torlavex.World.SiteData site = bootstrap.Site;
            // Entries are matched by id; if either is missing, nothing further is planted.
            GraphicsTest hexFitClose = map.Tests.FirstOrDefault(t => t.id == "hex-fit-close-pair");
            GraphicsTest hexFitCrowded = map.Tests.FirstOrDefault(t => t.id == "hex-fit-crowded-hex");
            Check(hexFitClose != null && hexFitCrowded != null, "the map lists hex-fit-close-pair and hex-fit-crowded-hex");
            if (hexFitClose == null || hexFitCrowded == null) yield break;
            // The handler logs hexes skipped by walk beats and shortens the job id to at most six
            // characters; Math.Min keeps shorter ids from throwing.
            controller.Jobs.WalkSkipped += (handle, hex) => Debug.Log(
                $"SelfTest: hex-fit: a walk beat skipped hex {hex} (job {handle.Id[..Math.Min(6, handle.Id.Length)]}).");

            // --- The two-plant hex: an ʻaʻaliʻi planted beside a grown koaiʻa stops in
            //     its shade; twelve game minutes later it has died and stands as a dead
            //     tree while the koaiʻa lives.
            plantedId = null;
            // grewByClick starts true; the final Grow selected check reports whether it stayed
            // true through every GrownChosen call.
            grewByClick = true;
            sightCamera = bootstrap.CameraController;
            ownPost = null;
            SiteData.Cell pairCell = CatalogCell(hexFitClose);
            yield return PlainPanels(hexFitClose);
            Debug.Log($"SelfTest: hex-fit: close pair in hex {pairCell.index} ({pairCell.x:0.00}, {pairCell.z:0.00}); before: {Plants(pairCell).Count} plant(s), {Planted(pairCell)}.");
            yield return WindowShot("hex-fit-close-pair-0-before");

            Check(hexFitClose.post != null && hexFitCrowded.post != null, "both entries stand a 1 m post");
            if (hexFitClose.post == null || hexFitCrowded.post == null) yield break;
            ((float x, float z) eye, (float x, float z) look, (float x, float z) right) cp = CameraPose(hexFitClose, pairCell, 1f, 10f);
            yield return Snap("hex-fit-close-pair-0-before-10m", cp.eye, cp.look, 2f, null);

            yield return PlantChosen(pairCell, "koaia", "close pair");
            // plantedId is read right after each PlantChosen, because the next planting overwrites
            // it.
            string koai = plantedId;
            yield return PlantChosen(pairCell, "ilima", "close pair");
            yield return GrownChosen(pairCell, 2, "the koaiʻa grown twice");
            string shaded = null;
            // Up to three ʻaʻaliʻi are tried. A click that shows no plant leaves plantedId null
            // and moves on without growing. The first attempt grows the hex twice and later ones
            // once, then WeatherHoldSeconds of real time pass before the shade state is read.
            for (int tries = 0; tries < 3 && shaded == null; tries++)
            {
                yield return PlantChosen(pairCell, "aalii", $"close pair, ʻaʻaliʻi {tries + 1}");
                string ili = plantedId;
                if (ili == null) { Debug.Log($"SelfTest: hex-fit: the ʻaʻaliʻi click {tries + 1} showed no plant; the player clicks the card again."); continue; }
                yield return GrownChosen(pairCell, tries == 0 ? 2 : 1, $"after ʻaʻaliʻi {tries + 1}");
                yield return new WaitForSecondsRealtime(WeatherHoldSeconds);
                if (IsShadeStopped(pairCell, TreeInHex(pairCell, ili))) shaded = ili;
                else Debug.Log($"SelfTest: hex-fit: ʻaʻaliʻi {ili} stands clear of the koaiʻa's shade; the player plants another.");
            }
            // Stage 5 is taken as full grown.
            Check(Stage(TreeInHex(pairCell, koai)) == 5, $"the koaiʻa is full grown (stage {Stage(TreeInHex(pairCell, koai))})");
            Check(shaded != null, $"an ʻaʻaliʻi planted beside the koaiʻa stops in its shade ({Planted(pairCell)})");
            if (shaded == null) yield break;
            // A further wait of up to 15 s lets the stop show on the tree's own record before
            // suppressedAt is read.
            yield return WaitFor(() => IsShadeStopped(pairCell, TreeInHex(pairCell, shaded)), 15f);

            // suppressedAt is the game-clock time in ms at which the plant stopped; the death
            // check subtracts it from diedAt.
            long? suppressedAt = (long?)TreeInHex(pairCell, shaded)?["suppressedAt"];
            Check(suppressedAt.HasValue, $"the world records when it stopped (suppressedAt {suppressedAt}; step time {WorldAnchors.StepTime(controller.World)})");
            // stoppedAt starts the real-time budget for waiting on the death.
            float stoppedAt = Time.realtimeSinceStartup;
            // A click is sent only when the selection is not already exactly this hex.
            if (controller.Selection.Count != 1 || !controller.Selection.Contains(pairCell.index))
            {
                yield return ClickHex(pairCell, "the pair's hex");
            }

            // The selected hex's panel shows the stopped ʻaʻaliʻi and its time left.
            SelectionView selection = SiteViewModel.Build(controller).Selection;
            // The row is found by id across all resident groups; a null selection leaves panel
            // null and fails the check.
            ResidentView panel = selection?.Groups.SelectMany(g => g.Residents).FirstOrDefault(x => x.Id == shaded);
            // A stopped plant shows a shade speed of zero or less and a positive time left in ms,
            // which the message turns into seconds.
            Check(panel != null && panel.ShadeSpeed <= 0 && panel.ShadeDiesInMs > 0, $"the panel shows the stopped ʻaʻaliʻi and its time left (shade speed {panel?.ShadeSpeed}, dies in {panel?.ShadeDiesInMs / 1000} s)");

            yield return PlainPanels(hexFitClose);
            yield return WindowShot("hex-fit-close-pair-1-stalled");
            (float x, float z) stalledAt = StemAt(pairCell, TreeInHex(pairCell, shaded));
            (float x, float z) koaiAt = StemAt(pairCell, TreeInHex(pairCell, koai));
            // A negative dot product of the view direction and the koaiʻa-to-ʻaʻaliʻi vector puts
            // the ʻaʻaliʻi on the camera's side of the koaiʻa, and the pose is rebuilt from the
            // other side. Example: a view direction of (0, 10) and an ʻaʻaliʻi 1 m toward -z give
            // 10 × -1 = -10, so the pose changes.
            if ((cp.look.x - cp.eye.x) * (stalledAt.x - koaiAt.x) + (cp.look.z - cp.eye.z) * (stalledAt.z - koaiAt.z) < 0f)
            {
                cp = CameraPose(hexFitClose, pairCell, -1f, 10f);
            }
            (float x, float z) stalledNear = (stalledAt.x + (cp.look.x - cp.eye.x) * 0.5f, stalledAt.z + (cp.look.z - cp.eye.z) * 0.5f);
            (float x, float z) stalledSide = (stalledAt.x + cp.right.x * HighlightPeriod, stalledAt.z + cp.right.z * HighlightPeriod);
            (float x, float z) stalledClose = (stalledAt.x + (cp.look.x - cp.eye.x) * 0.2f, stalledAt.z + (cp.look.z - cp.eye.z) * 0.2f);
            Debug.Log($"SelfTest: hex-fit: the stopped ʻaʻaliʻi stands at ({stalledAt.x:0.00}, {stalledAt.z:0.00}), the koaiʻa at ({koaiAt.x:0.00}, {koaiAt.z:0.00}), the entry's post at ({hexFitClose.post.x:0.00}, {hexFitClose.post.z:0.00}).");
            yield return Snap("hex-fit-close-pair-1-stalled-10m", cp.eye, cp.look, 2f, null);
            // The closer shots stand at the stopped stem and look half, then a fifth, of the view
            // vector ahead, with a side point offset along the right vector.
            yield return Snap("hex-fit-close-pair-1-stalled-5m", stalledAt, stalledNear, HighlightPeriod, stalledSide);
            yield return Snap("hex-fit-close-pair-1-stalled-2m", stalledAt, stalledClose, SwayCalmLevel, stalledSide);

            // --- The crowded hex: six trees planted by hand into one hex, one by one.
            SiteData.Cell crowdCell = CatalogCell(hexFitCrowded);
            yield return PlainPanels(hexFitCrowded);
            // The count before planting makes the check measure only the trees added here.
            int beforeTrees = Trees(crowdCell).Count;
            Debug.Log($"SelfTest: hex-fit: crowded hex {crowdCell.index} ({crowdCell.x:0.00}, {crowdCell.z:0.00}); before: {Plants(crowdCell).Count} plant(s), {beforeTrees} tree(s).");
            ((float x, float z) eye, (float x, float z) look, (float x, float z) right) hp = CameraPose(hexFitCrowded, crowdCell, 1f, 10f);
            (float x, float z) hexAt = (crowdCell.x, crowdCell.z);
            (float x, float z) hexBeyond = (hexAt.x + (hp.look.x - hp.eye.x) * 0.7f, hexAt.z + (hp.look.z - hp.eye.z) * 0.7f);
            (float x, float z) hexBehind = (hexAt.x + hp.right.x * TopApproachMeters, hexAt.z + hp.right.z * TopApproachMeters);
            yield return Snap("hex-fit-crowded-hex-0-before-10m", hp.eye, hp.look, ClickRiseRatio, null);
            string[] crewd = { "koaia", "aalii", "wiliwili", "koaia", "aalii", "wiliwili" };
            for (int i = 0; i < crewd.Length; i++)
            {
                yield return PlantChosen(crowdCell, crewd[i], $"crowded hex, tree {i + 1}");
            }
            int crowdTrees = Trees(crowdCell).Count;
            // The hex must gain exactly six trees and end with more than three.
            Check(crowdTrees - beforeTrees == crewd.Length && crowdTrees > 3,
                $"one hex holds six trees planted by hand ({beforeTrees} → {crowdTrees}: {Planted(crowdCell)})");
            yield return Snap("hex-fit-crowded-hex-1-planted-7m", hexAt, hexBeyond, WallStartMeters, hexBehind);
            yield return GrownChosen(crowdCell, 2, "the six trees grown twice");
            if (controller.Selection.Count != 1 || !controller.Selection.Contains(crowdCell.index))
            {
                yield return ClickHex(crowdCell, "the crowded hex");
            }
            yield return PlainPanels(hexFitCrowded);
            yield return WindowShot("hex-fit-crowded-hex-six-trees");
            yield return Snap("hex-fit-crowded-hex-2-grown-10m", hp.eye, hp.look, ClickRiseRatio, null);
            yield return Snap("hex-fit-crowded-hex-2-grown-7m", hexAt, hexBeyond, HighlightPeriod, hexBehind);
            Check(grewByClick, $"Grow selected {(grewByClick ? "took every click" : "needed the test's own debug.grow at least once")}");

            // --- The look hex: five trees planted by hand, photographed close up
            //     between the nearest two stems.
            SiteData.Cell lookCell = site.CellsByIndex.Values
                .Where(IsLookCandidate)
                .OrderBy(LookRank)
                .FirstOrDefault(IsOpenForLook);
            // The look hex is the first open candidate in LookRank order. The block runs only when
            // a capture directory is set, since its results are only snapshots.
            if (lookCell != null && CaptureDirectory != null)
            {
                // The camera frames the look hex before the click, and twenty frames pass so the
                // view has settled when the hex is clicked.
                sightCamera.Frame(GroundPoint(lookCell.x, lookCell.z) + Vector3.up * 4f, 16f, 0.41887903f, 0f);
                yield return Frames(20);
                yield return ClickHex(lookCell, "the look hex");
                string[] lookTrees = { "wiliwili", "koaia", "wiliwili", "koaia", "wiliwili" };
                for (int i = 0; i < lookTrees.Length; i++)
                {
                    yield return PlantChosen(lookCell, lookTrees[i], $"look hex, tree {i + 1}");
                }
                yield return GrownChosen(lookCell, 2, "the look hex grown twice");
                List<(float x, float z)> stems = Trees(lookCell).Select(t => StemAt(lookCell, t)).ToList();
                // The query pairs every a with each later b and sorts the pairs by squared stem
                // distance; five stems give ten pairs. It runs lazily, only when First is called.
                IEnumerable<(int, int)> nearest =
                    from a in Enumerable.Range(0, stems.Count)
                    from b in Enumerable.Range(a + 1, stems.Count - a - 1)
                    orderby new Vector2(stems[b].x - stems[a].x, stems[b].z - stems[a].z).sqrMagnitude
                    select (a, b);
                // First would throw on an empty sequence, which fewer than two stems would
                // produce.
                if (stems.Count >= 2)
                {
                    (int first, int second) = nearest.First();
                    float dx = stems[second].x - stems[first].x;
                    float dz = stems[second].z - stems[first].z;
                    // The gap is floored at 0.01 m so the unit vector below never divides by zero.
                    float gap = Mathf.Max(Mathf.Sqrt(dx * dx + dz * dz), 0.01f);
                    (float x, float z) middle = ((stems[first].x + stems[second].x) / 2f, (stems[first].z + stems[second].z) / 2f);
                    float ux = dx / gap;
                    float uz = dz / gap;
                    // (nx, nz) is the unit direction turned a quarter turn; for u = (1, 0) it
                    // gives n = (0, 1).
                    float nx = -uz;
                    float nz = ux;
                    // A positive sum of the stems' offsets along n means most stems lie on that
                    // side. The normal is then flipped so the front point at 3 m falls on the
                    // emptier side.
                    if (stems.Sum(s => (s.x - middle.x) * nx + (s.z - middle.z) * nz) > 0f)
                    {
                        nx = -nx;
                        nz = -nz;
                    }
                    (float x, float z) along = (middle.x + ux * (gap / 2f + 0.6f), middle.z + uz * (gap / 2f + 0.6f));
                    (float x, float z) front = (middle.x + nx * 3f, middle.z + nz * 3f);
                    (float x, float z) far = (lookCell.x + nx * 8f, lookCell.z + nz * 8f);
                    Debug.Log($"SelfTest: hex-fit: look hex {lookCell.index}: {Planted(lookCell)}; the nearest two stems stand {gap:0.00} m apart.");
                    yield return Snap("hex-fit-look-1-near-3m", middle, front, 1f, along);
                    yield return GrownChosen(lookCell, 2, "the look hex grown twice more");
                    Debug.Log($"SelfTest: hex-fit: look hex grown: {Planted(lookCell)}.");
                    yield return Snap("hex-fit-look-2-grown-3m", middle, front, HighlightPeriod, along);
                    yield return Snap("hex-fit-look-3-grown-8m", (lookCell.x, lookCell.z), far, 2f, along);
                }
            }

            // --- Back to the close pair: the stopped ʻaʻaliʻi dies twelve game
            //     minutes after it stopped and stands as a dead tree.
            yield return PlainPanels(hexFitClose);
            if (controller.Selection.Count != 1 || !controller.Selection.Contains(pairCell.index))
            {
                yield return ClickHex(pairCell, "the pair's hex");
            }
            yield return PlainPanels(hexFitClose);
            // The dead-tree count and ids are taken before the wait, so only a dead entry that
            // appears afterwards counts.
            int deadBefore = DeadTreeCount(pairCell);
            HashSet<string> deadIds = (WorldCells.Hex(controller.World, pairCell.index)?["deadTrees"] as JArray)?
                .OfType<JObject>().Select(d => (string)d["id"]).ToHashSet() ?? new HashSet<string>();
            Check(TreeInHex(pairCell, shaded) != null, $"the stopped ʻaʻaliʻi still lives {Time.realtimeSinceStartup - stoppedAt:0} s after it stopped");
            // The wait gets whatever is left of 900 real seconds since the stop, but never less
            // than LevelColourPlantElevation.
            float remaining = 900f - (Time.realtimeSinceStartup - stoppedAt);
            yield return WaitFor(() => TreeInHex(pairCell, shaded) == null, Mathf.Max(remaining, LevelColourPlantElevation));
            // Leaving the living trees and appearing under deadTrees may not happen in the same
            // update, so a further 10 s is allowed.
            yield return WaitFor(() => (WorldCells.Hex(controller.World, pairCell.index)?["deadTrees"] as JArray)?
                .OfType<JObject>().Any(d => (string)d["id"] == shaded) == true, 10f);

            float elapsed = Time.realtimeSinceStartup - stoppedAt;
            JObject dead = (WorldCells.Hex(controller.World, pairCell.index)?["deadTrees"] as JArray)?
                .OfType<JObject>().FirstOrDefault(d => (string)d["id"] == shaded);
            Check(TreeInHex(pairCell, shaded) == null && dead != null && !deadIds.Contains(shaded) && TreeInHex(pairCell, koai) != null,
                $"the stopped ʻaʻaliʻi died and stands dead; the koaiʻa lives (after {elapsed:0} s; dead trees {deadBefore} → {DeadTreeCount(pairCell)}, "
                + (dead != null ? shaded + " among them" : "none of them " + shaded) + $"; {Planted(pairCell)})");
            // Without a dead record the server's current time stands in for diedAt, and a missing
            // suppressedAt counts as 0. The accepted window, 720000 to 780000 ms, is 12 to 13 game
            // minutes.
            long gameMs = ((long?)dead?["diedAt"] ?? controller.ServerNowMs) - suppressedAt.GetValueOrDefault();
            Check(gameMs >= 720000L && gameMs <= 780000L, "it died 12 game minutes after it stopped, on the world's clock "
                + $"({gameMs / 1000d:0.0} game seconds from suppressedAt {suppressedAt} to {(dead?["diedAt"] != null ? $"diedAt {dead["diedAt"]}" : $"the game clock {controller.ServerNowMs}")}; {elapsed:0} real seconds)");
            // Two real seconds pass before the final screenshots.
            yield return new WaitForSecondsRealtime(2f);
            yield return WindowShot("hex-fit-close-pair-2-dead");
            yield return Snap("hex-fit-close-pair-2-dead-10m", cp.eye, cp.look, 2f, null);
            yield return Snap("hex-fit-close-pair-2-dead-5m", stalledAt, stalledNear, HighlightPeriod, stalledSide);
            yield return Snap("hex-fit-close-pair-2-dead-2m", stalledAt, stalledClose, SwayCalmLevel, stalledSide);

            // The look hex: bare, plantable ground away from the two entries' hexes, nearest the pair first.
            bool IsLookCandidate(SiteData.Cell c) => c != pairCell && c != crowdCell && SoilValue.BarePlantable(c) && !c.excluded
                && c.pasture == null && (c.infrastructure == null || c.infrastructure.Count == 0);
            float LookRank(SiteData.Cell c) => new Vector2(c.x - pairCell.x, c.z - pairCell.z).sqrMagnitude;
            bool IsOpenForLook(SiteData.Cell c) => Plants(c).Count == 0 && DeadTreeCount(c) == 0;
        }

        /// <summary>The hex under a catalog entry's camera centre.</summary>
        SiteData.Cell CatalogCell(GraphicsTest test) => new CellLocator(bootstrap.Site).Find(test.camera.x, test.camera.z);

        /// <summary>Moves the map to the entry at once and waits until it is no longer busy.</summary>
        IEnumerator PlainPanels(GraphicsTest test)
        {
            IGraphicsMap map = bootstrap;
            map.Show(test, false);
            yield return WaitFor(() => !map.Busy, 30f);
            bootstrap.Interface.ForceRefresh();
            yield return Frames(10);
        }

        List<JObject> Plants(SiteData.Cell cell) => SiteRules.Residents(WorldCells.Hex(bootstrap.Controller.World, cell.index)).ToList();

        List<JObject> Trees(SiteData.Cell cell) => SiteRules.Entries(WorldCells.Hex(bootstrap.Controller.World, cell.index))
            .Where(e => e.Kind == "tree").Select(e => e.Plant).ToList();

        /// <summary>A living tree of the hex by id, or null.</summary>
        JObject TreeInHex(SiteData.Cell cell, string id) => Trees(cell).FirstOrDefault(t => (string)t["id"] == id);

        static bool IsShadeStopped(SiteData.Cell cell, JObject tree) => tree?["suppressedAt"] != null;

        static int Stage(JObject tree) => (int?)tree?["growth"] ?? 0;

        int DeadTreeCount(SiteData.Cell cell) => (WorldCells.Hex(bootstrap.Controller.World, cell.index)?["deadTrees"] as JArray)?.Count ?? 0;

        static (float x, float z) StemAt(SiteData.Cell cell, JObject tree)
        {
            var (x, z) = FallenTrees.Base(cell, tree);
            return ((float)x, (float)z);
        }

        /// <summary>The hex's plants, species, stage and id, for the log.</summary>
        string Planted(SiteData.Cell cell) =>
            string.Join(", ", Plants(cell).Select(p => $"{p["species"]} {p["growth"]} {p["id"]}"));

        /// <summary>
        /// Looking at the hex along the entry's camera heading: the aim (eye), a stand metres back
        /// on that side (look; side -1 stands opposite), and the unit right of that view.
        /// </summary>
        static ((float x, float z) eye, (float x, float z) look, (float x, float z) right) CameraPose(
            GraphicsTest test, SiteData.Cell cell, float side, float metres)
        {
            float yaw = test.camera.yawDegrees * Mathf.Deg2Rad;
            float fx = Mathf.Sin(yaw) * side, fz = Mathf.Cos(yaw) * side;
            return ((cell.x, cell.z), (cell.x - fx * metres, cell.z - fz * metres), (fz, -fx));
        }

        /// <summary>A player's planting through the pouch card; plantedId gets the new plant, or null.</summary>
        IEnumerator PlantChosen(SiteData.Cell cell, string species, string what)
        {
            var scope = new GardenScope { owner = this, controller = bootstrap.Controller, sightCamera = sightCamera, ownPost = ownPost };
            yield return scope.PlantThrough(cell, species, what);
            plantedId = scope.plantedId;
        }

        /// <summary>A viewport shot standing at stand, looking at aim, with the scale post at post.</summary>
        IEnumerator Snap(string name, (float x, float z) aim, (float x, float z) stand, float aimHeight, (float x, float z)? post)
        {
            var scope = new GardenScope { owner = this, controller = bootstrap.Controller, sightCamera = sightCamera, ownPost = ownPost };
            yield return scope.HexFitShot(name, aim, stand, aimHeight, post);
            ownPost = scope.ownPost;
        }

        /// <summary>
        /// Grows the hex the given number of stages with Dev's Grow selected; a click that grows
        /// nothing in 10 s is followed by the test's own debug.grow, and grewByClick turns false.
        /// </summary>
        IEnumerator GrownChosen(SiteData.Cell cell, int times, string what)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            for (int i = 0; i < times; i++)
            {
                if (controller.Selection.Count != 1 || !controller.Selection.Contains(cell.index))
                    yield return ClickHex(cell, "hex " + cell.index);
                int before = Trees(cell).Sum(Stage);
                if (!hud.DevPanelOpen) yield return ClickInterface(hud.DevToggleForTest);
                yield return Frames(3);
                var grow = InterfaceElement(e => e is Button b && b.text == "Grow selected · next stage");
                if (grow != null) yield return ClickInterface(grow);
                yield return WaitFor(() => Trees(cell).Sum(Stage) > before, 10f);
                if (Trees(cell).Sum(Stage) <= before)
                {
                    grewByClick = false;
                    Debug.Log($"SelfTest: hex-fit: {what}: Grow selected grew nothing; the test sends debug.grow.");
                    controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = cell.index });
                    yield return WaitFor(() => Trees(cell).Sum(Stage) > before, 10f);
                }
            }
            if (hud.DevPanelOpen) yield return ClickInterface(hud.DevToggleForTest);
            yield return Frames(3);
        }
    }
}
