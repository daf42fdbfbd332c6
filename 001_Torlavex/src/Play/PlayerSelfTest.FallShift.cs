/*
 * Razes plants through the real interface and measures how their fall looks from a camera that
 * holds still. PlantForShift plants the wanted cases. For each case, AskToRaze selects the hex and
 * plant and presses Raze, and ShiftOne frames a still camera on it and answers the confirmation
 * through ClickRazeYes. While the log falls, ShiftRing films it. BandRect, Readable and BandShift
 * measure how far edges move between two captured frames, using luma buffers that Luma caches per
 * texture. Every finding goes through Check with a message naming the case, and ShiftOne restores
 * the overlay, outlines and job bars it hid for the capture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>
    /// The player's click-through, run inside the real game.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The site's mapped trees that fall, nearest the centre first, as shift cases.</summary>
        private List<ShiftCase> MappedShiftCases(int count)
        {
            var world = bootstrap.Controller.World;
            return ActionJobs.OrderByDistance(bootstrap.Site.cells.Where(c => c.canopies != null && c.canopies.Count > 0), 0, 0)
                .SelectMany(c => SiteRules.Entries(WorldCells.Hex(world, c.index))
                    .Where(e => e.Kind == "tree" && (bool?)e.Plant["preExisting"] == true && e.Plant["canopyIds"] is JArray
                        && DeadTreeView.Fells((string)e.Plant["species"], (int?)e.Plant["growth"] ?? 1))
                    .Select(e => new ShiftCase
                    {
                        name = $"mapped-{(string)e.Plant["species"]}-{c.index}", species = (string)e.Plant["species"],
                        plantId = (string)e.Plant["id"], cell = c, mapped = true,
                        canopies = e.Plant["canopyIds"].Select(id => (string)id).ToList()
                    }))
                .Take(count).ToList();
        }

        /// <summary>How a fall moves on a still camera: mapped trees, and trees planted for the test
        /// (-fallShiftPlant species or cell:species, comma-separated), razed one by one.</summary>
        private IEnumerator FallShiftTest()
        {
            var controller = bootstrap.Controller;
            mouse ??= UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Mouse>();
            var cases = MappedShiftCases(3);
            var wanted = (LaunchArguments.Value("-fallShiftPlant") ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => s.Split(':')).Select(p => p.Length == 2 ? (p[1], p[0]) : (p[0], null))
                .Where(w => controller.Catalog.Has(w.Item1)).ToList();
            yield return PlantForShift(wanted, cases, controller, bootstrap.Site, controller.Catalog);
            Check(cases.Count > 0, $"trees to fell ({string.Join(", ", cases.Select(c => c.name))})");
            var csv = new StringBuilder();
            string folder = LaunchArguments.Has("-selfTestCaptures") && !Application.isBatchMode
                ? Path.Combine(Application.temporaryCachePath, $"fall-shift-{System.Diagnostics.Process.GetCurrentProcess().Id}") : null;
            foreach (var c in cases)
                yield return ShiftOne(c, csv, folder);
            Debug.Log("SelfTest: fall shift:\n" + csv);
            if (folder != null) { Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder, "shift.csv"), csv.ToString()); }
        }

        /// <summary>The frame times around a mapped tree's fall: two seconds before the raze's Yes
        /// against the fall's first fifteen.</summary>
        private IEnumerator FallTrueTest()
        {
            mouse ??= UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Mouse>();
            var c = MappedShiftCases(1).FirstOrDefault();
            Check(c.cell != null, "a mapped tree that falls");
            if (c.cell == null) yield break;
            yield return AskToRaze(c.cell, c.plantId);
            using var fallFrames = new FallFrames();
            StartCoroutine(fallFrames.Run());
            yield return new WaitForSecondsRealtime(2.5f);
            fallFrames.Mark();
            yield return ClickRazeYes(c.name);
            yield return new WaitForSecondsRealtime(15.5f);
            fallFrames.Stop();
            FallFramesCheck(fallFrames, c.cell.index, false);
        }

        /// <summary>
        /// Plants the wanted factors in up to three rounds, each one retrying what the
        /// round before missed. Whatever still did not take is reported as not grown
        /// big enough to fall.
        /// </summary>
        private IEnumerator PlantForShift(List<(string factor, string span)> wanted,
            List<ShiftCase> cases, SiteController controller, SiteData site, SpeciesCatalog catalog)
        {
            // The same list is handed to every PlantRound call, so all three rounds see the cells
            // the earlier rounds used.
            var tried = new List<SiteData.Cell>();
            // Starts as the caller's own list, which is only read here; an empty list skips every
            // round and reports nothing.
            var pending = wanted;
            for (int round = 0; round < 3 && pending.Count > 0; round++)
            {
                var missed = new List<(string factor, string span)>();
                // Whatever PlantRound leaves in missed becomes the next round's pending list.
                yield return PlantRound(pending, round, tried, missed, cases,
                    controller, site, catalog);
                pending = missed;
            }
            // After three rounds, or sooner once nothing is left, each pair still pending fails
            // one check.
            foreach ((string factor, string span) in pending)
                Check(false, $"the planted {factor} {span} grew big enough to fall");
        }

        private IEnumerator ClickRazeYes(string what)
        {
            // Yes, Raze is looked up by the name raze-ok; when it is missing nothing is clicked,
            // and the last check fails too because the request is still pending.
            Check(bootstrap.Controller.PendingRaze != null, $"{what}: Raze asks for its confirmation");
            var yes = bootstrap.Interface.InterfaceRoot.Q<Button>("raze-ok");
            Check(yes != null, $"{what}: the confirmation has its Yes, Raze");
            if (yes != null) yield return ClickInterface(yes);
            Check(bootstrap.Controller.PendingRaze == null, $"{what}: a click on Yes, Raze answers it");
        }

        /// <summary>
        /// Selects the hex's plant and asks Raze, through the same buttons the player
        /// presses.
        /// </summary>
        private IEnumerator AskToRaze(SiteData.Cell cell, string plantId)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            // The camera is framed on the hex, and the HUD gets HudJobsStopAsksAbove frames before
            // anything is clicked.
            Frame(cell, 16f);
            yield return Frames(HudJobsStopAsksAbove);

            // Clearing first means the click below has to make the selection itself; the real-time
            // waits on both sides do not depend on the game's time scale.
            controller.ClearSelection();
            yield return new WaitForSecondsRealtime(0.45f);
            yield return Click(ScreenOf(cell));
            yield return new WaitForSecondsRealtime(0.45f);
            Check(controller.Selection.Contains(cell.index), $"a click on the land selects hex {cell.index}");

            // The plant rows are rebuilt for the new selection and given three frames before their
            // count is read.
            hud.ForceRefresh();
            yield return Frames(3);
            // The row count is read once, and rows are clicked in order until the plant is picked,
            // so a plant in the third row takes three clicks.
            for (int rows = hud.PlantRowsShown.Count(), row = 0;
                 row < rows && !controller.PlantSelection.Contains(plantId); row++)
            {
                yield return ClickInterface(hud.PlantRowElement(row));
                yield return Frames(5);
            }
            Check(controller.PlantSelection.Contains(plantId),
                $"a click on a row picks plant {plantId} ({string.Join(",", controller.PlantSelection)})");
            yield return Frames(5);
            // This raises the confirmation that ClickRazeYes answers later, after ShiftOne has
            // framed its camera.
            yield return ClickInterface(hud.VerbButton(Verb.Raze));
            yield return Frames(5);
        }

        /// <summary>A plant whose stump stands where its stem stood, and whose dead crown falls</summary>
        private bool LeavesStumpForm(string species)
        {
            // A catalog is built from the current site on every call; an unknown species gives
            // null and so false.
            SpeciesCatalog.Entry? entry = new SpeciesCatalog(bootstrap.Site).Get(species);
            return entry != null && FallenTrees.TrunkForm(entry);
        }

        /// <summary>
        /// Razes one plant on camera and reads how far the fall moves its silhouette in
        /// the frames around the fall's start. Then checks that the logs come to rest
        /// and that each stump stands where its stem stood.
        /// </summary>
        private IEnumerator ShiftOne(ShiftCase c, StringBuilder csv, string? folder)
        {
            // Handed to ReadShift for each log, then looked up by canopy shape in the stump check,
            // which measures only the shapes found in it.
            var stems = new Dictionary<string, Vector3>();
            var dead = bootstrap.View.DeadTrees;
            yield return AskToRaze(c.cell, c.plantId);

            // The default is the hex centre on the ground with 10 m of height, kept when neither
            // the map nor a standing log gives a foot and a height.
            Vector3 foot = SiteFrame.ToUnity(c.cell.x, bootstrap.GroundY(c.cell.x, c.cell.z),
                c.cell.z);
            float tall = 10f;
            if (c.mapped && dead.MapCanopies.FootprintOf(c.canopies[0]) is MappedCanopies.Footprint crown)
            {
                foot = SiteFrame.ToUnity(crown.X, bootstrap.GroundY(crown.X, crown.Z), crown.Z);
                // The map's height wins over the footprint's, and the result is raised to at least
                // 3 m.
                tall = Mathf.Max(3f, dead.MapCanopies.Height(c.canopies[0]) ?? crown.Height);
            }
            else if (bootstrap.View.PlantOf(c.plantId) is PlantVisual stem &&
                     stem.StandingLog(out int variant, out int stage, out float _, out float scale,
                         out Vector3 baseUnity, out Matrix4x4 _))
            {
                foot = baseUnity;
                // The baked height of the log's variant and stage times its scale: a 4 m stage at
                // scale 1.5 gives 6 m.
                tall = Mathf.Max(3f, stem.BakedSpecies.variants[variant].stages[stage].height * scale);
            }

            // Far enough back that its whole height fits.
            Camera cam = bootstrap.CameraController.GetComponent<Camera>() ?? Camera.main;
            // The first view stands twice the height back and aims at 42% of it, so for 10 m it is
            // 20 m back and aimed 4.2 m up.
            float distance = tall * 2f;
            float aimAt = tall * 0.42f;
            float sway = 0f;

            // Framed again before every try.
            for (int aim = 0; aim < 8; aim++)
            {
                bootstrap.CameraController.Frame(foot + Vector3.up * aimAt,
                    distance, SwayCalmLevel, c.cell.x * 0.13f);
                yield return Frames(3);

                // These are screen fractions of the foot and the top, so sway is the share of the
                // screen height that the plant spans.
                float bottom = cam.WorldToScreenPoint(foot).y / Screen.height;
                float top = cam.WorldToScreenPoint(foot + Vector3.up * tall).y / Screen.height;
                sway = Mathf.Abs(top - bottom);
                float middle = (bottom + top) / 2f;
                // The view is accepted when the plant spans 52% to 64% of the screen and its
                // middle lies within 0.03 of GrassStreakRows; after eight tries the last framing
                // stands either way.
                if (sway is > 0.52f and < 0.64f && Mathf.Abs(middle - GrassStreakRows) < 0.03f)
                    break;
                // Sway goes as the distance does, and the middle of the span is moved
                // toward the row it should sit on.
                aimAt += (middle - GrassStreakRows) / Mathf.Max(0.05f, sway) * tall;
                distance *= sway / 0.58f;
            }
            UnityEngine.Debug.Log($"SelfTest: fall shift {c.name}: {tall:0.0} m tall, " +
                                  $"the view at {distance:0.0} m, field {cam.fieldOfView:0.0}°, " +
                                  $"{sway * 100f:0} % of the frame");
            // The last framing settles over frames and real seconds before the band probe or the
            // capture begins.
            yield return Frames(5);
            yield return new WaitForSecondsRealtime(4f);

            // Only with this launch flag: zoom out until the second item of the watched map copy's
            // CopyLevel changes from where it began, then step back in.
            if (LaunchArguments.Has("-fallShiftBand") && c.mapped &&
                dead.MapCanopies.Instance(c.canopies[0]) is int watched)
            {
                int steps = 0;
                int aim = dead.CopyLevel(watched)?.Item2 ?? 0;
                // Each step adds 1% every two frames, and 240 steps at most come to about a
                // 10.9-fold distance; a null level counts as unchanged.
                while (steps++ < 240 && (dead.CopyLevel(watched)?.Item2 ?? aim) == aim)
                {
                    distance *= 1.01f;
                    bootstrap.CameraController.Frame(foot + Vector3.up * aimAt,
                        distance, SwayCalmLevel, c.cell.x * 0.13f);
                    yield return Frames(2);
                }

                yield return new WaitForSecondsRealtime(2f);
                // Pulling in by 14% undoes about the last 15 steps, since 1.01 to the 15th is
                // about 1.16 and 1/0.86 about 1.163.
                distance *= 0.86f;
                bootstrap.CameraController.Frame(foot + Vector3.up * aimAt,
                    distance, SwayCalmLevel, c.cell.x * 0.13f);
                yield return new WaitForSecondsRealtime(2f);
                UnityEngine.Debug.Log($"SelfTest: fall shift {c.name}: inside the band at " +
                                      $"{distance:0.0} m: the map began at level {aim}, " +
                                      $"draws {dead.CopyLevel(watched)}");
            }

            // This is the pose after all framing, and the camera-still check compares against it
            // exactly, so any reframing during the capture fails it.
            var look = (cam.transform.position, cam.transform.rotation);

            // The overlay is taken to exist. It, the selection, its outline renderers and the job
            // bars are hidden so they stay out of the captured frames, and all but the selection
            // come back at the end.
            var overlay = FindAnyObjectByType<SelectionOverlay>();
            overlay!.enabled = false;
            bootstrap.View.SetSelectedPlants(Array.Empty<(string, IReadOnlyList<string>)>());
            var outlines = overlay.GetComponentsInChildren<MeshRenderer>();
            foreach (var outline in outlines) outline.enabled = false;
            bootstrap.Interface.JobBarsOff = true;
            yield return Frames(4);

            // Twenty frames are captured before the click, so the ring holds pictures from before
            // the fall starts; the ring reads keep on every frame.
            var ring = new List<(int, Texture2D)>();
            bool keep = true;
            StartCoroutine(ShiftRing(ring, () => keep, 64));
            yield return Frames(20);

            // The map copy's handle is read before the click, because later it is compared with
            // the copy that falls.
            int? mapHandle = c.mapped && c.canopies.Count > 0
                ? dead.MapCanopies.Instance(c.canopies[0]) : (int?)null;
            int clickFrame = Time.frameCount;
            yield return ClickRazeYes(c.name);
            IReadOnlyList<string> ended = new List<string>();
            // A mapped case waits for every one of its canopies to start falling, and any other
            // case for one log.
            int want = c.mapped ? Mathf.Max(1, c.canopies.Count) : 1;
            float until = Time.realtimeSinceStartup + 20f;
            int start = -1;
            // The loop polls every frame for up to 20 real seconds. start becomes the latest
            // fall-start frame among the logs, and on timeout it stays -1, which fails the check
            // below.
            while (Time.realtimeSinceStartup < until)
            {
                ended = dead.FelledNow().Where(f => f.visual != null &&
                        (c.mapped ? c.canopies.Contains(f.canopy) : f.id.StartsWith(c.plantId, StringComparison.Ordinal))).Select(f => f.id).ToList();
                List<int> opened = ended.Select(dead.FallStartFrame).Where(f => f > 0).ToList();
                if (opened.Count >= want) { start = opened.Max(); break; }
                yield return null;
            }
            Check(start > 0, $"{c.name}: the fall starts");

            // The copy that falls keeps the level the map drew.
            if (mapHandle is int mapCopy &&
                dead.FelledNow().FirstOrDefault(f => f.canopy == c.canopies[0]).visual is PlantVisual fallen)
            {
                yield return Frames(2);
                var drawn = dead.CopyLevel(mapCopy);
                var got = dead.CopyLevel(fallen.PrimaryCopy);
                UnityEngine.Debug.Log($"SelfTest: fall shift {c.name}: the map drew level {drawn}, " +
                                      $"the copy that falls draws {got}");
                Check(drawn != null && got != null && drawn.Value.Item1 == got.Value.Item1,
                    $"{c.name}: the copy that falls keeps the level the map drew");
            }

            // One more frame passes after keep turns false, so the ring finishes its last
            // end-of-frame capture before its textures are read and destroyed.
            yield return Frames(HudJobsStopAsksAbove); keep = false; yield return null;
            // The logs are read again after the wait, so the ids match what is felled now.
            ended = dead.FelledNow().Where(f => f.visual != null &&
                (c.mapped ? c.canopies.Contains(f.canopy) : f.id.StartsWith(c.plantId, StringComparison.Ordinal))).Select(f => f.id).ToList();
            Check(look.position == cam.transform.position && look.rotation == cam.transform.rotation,
                $"{c.name}: the camera stood still");
            if (start > 0)
            {
                foreach (string id in ended)
                    ReadShift(c, id, dead, cam, ring, clickFrame, csv, stems);
                if (folder != null)
                {
                    Directory.CreateDirectory(folder);
                    foreach (int at in new[] { -1, 0, 1, 4 })
                        if (ring.FirstOrDefault(r => r.Item1 == start + at).Item2 is Texture2D frame)
                            File.WriteAllBytes(Path.Combine(folder,
                                $"{c.name}-{(at < 0 ? "m" : "p")}{Mathf.Abs(at)}.png"),
                                frame.EncodeToPNG());
                }
            }
            // Every captured texture is released here, whether or not the fall started.
            foreach ((int _, Texture2D frame) in ring) Destroy(frame);

            // The visuals are taken before the 7 s wait; an empty list passes the check, since All
            // over nothing is true.
            List<PlantVisual> ending = ended.Select(id =>
                dead.FelledNow().FirstOrDefault(f => f.id == id).visual).Where(v => v != null).ToList();
            yield return new WaitForSecondsRealtime(7f);
            Check(ending.All(v => v.RigSinkKept <= 0.01f),
                $"{c.name}: a log at rest has none of the standing tree's sink");

            // A stump stands on the stem that stood.
            foreach (JObject j in FallenTrees.DeadTrees(WorldCells.Hex(World, c.cell.index)))
            {
                // A dead tree on the hex belongs to this case by canopy shape when mapped, and
                // otherwise by the id prefix.
                string? shape = FallenTrees.CanopyOf(j);
                if (c.mapped ? !c.canopies.Contains(shape) : !((string)j["id"]!).StartsWith(c.plantId, StringComparison.Ordinal)) continue;
                PlantVisual? stump = dead.StumpOf((string)j["id"]!);
                // Only species that leave a stump form need a stump, and for them a missing stump
                // fails. The distance is checked only when stems holds the shape, and a null shape
                // is looked up under the empty key.
                if (LeavesStumpForm(c.species))
                {
                    Check(stump != null, $"{c.name} {shape}: its stump stands");
                    if (stump != null && stump.StumpFrame(out _, out _, out Matrix4x4 at))
                        if (stems.TryGetValue(shape ?? "", out Vector3 stood))
                        {
                            // m03 and m23 are the stump matrix's x and z translation. The
                            // horizontal gap passes at 5 cm or less, so offsets of 3 cm and 4 cm
                            // give exactly 0.050 and pass.
                            float standing = new Vector2(at.m03 - stood.x, at.m23 - stood.z).magnitude;
                            UnityEngine.Debug.Log($"SelfTest: fall shift {c.name} {shape}: its stump stands " +
                                                  $"{standing:0.000} m from the stem that stood");
                            Check(standing <= 0.05f, $"{c.name} {shape}: its stump stands where its stem " +
                                                     $"stood: {standing:0.000} m off");
                        }
                }
            }

            // The same look once the fall has lain, then the stumps in close.
            if (folder != null)
            {
                Directory.CreateDirectory(folder);
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, $"{c.name}-end.png"));
                // The screenshot is written at the end of the frame, so frames pass before the
                // camera moves in to 4.5 m at WallStartMeters above the foot.
                yield return Frames(3);
                bootstrap.CameraController.Frame(foot + Vector3.up * WallStartMeters,
                    4.5f, 0.5f, c.cell.x * 0.13f);
                yield return Frames(6);
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, $"{c.name}-stump.png"));
                yield return Frames(3);
            }

            // The null test skips outline renderers that were destroyed in the meantime.
            foreach (MeshRenderer outline in outlines)
                if (outline != null) outline.enabled = true;
            overlay.enabled = true;
            bootstrap.Interface.JobBarsOff = false;
            // The next case starts only after the session's pending queue empties or 15 s pass.
            yield return WaitFor(() => bootstrap.Controller.Session.Pending.Count == 0, 15f);
        }

        /// <summary>
        /// Reads one log's shift between the last frame before its fall started and the first one
        /// after, in a band over the trunk's lower half; notes where its stem stood for the stump check.
        /// </summary>
        private void ReadShift(ShiftCase c, string id, DeadTreeView dead, Camera cam,
            List<(int frame, Texture2D shot)> ring, int clickFrame, StringBuilder csv, Dictionary<string, Vector3> stems)
        {
            int start = dead.FallStartFrame(id);
            JObject? record = FallenTrees.DeadTrees(WorldCells.Hex(World, c.cell.index)).FirstOrDefault(j => (string?)j["id"] == id);
            if (start <= 0 || record == null) return;
            var fall = FallenLogPose.Fall.Of(bootstrap.Site, c.cell, record);
            string? shape = dead.FelledNow().FirstOrDefault(f => f.id == id).canopy;
            Vector3 stem = SiteFrame.ToUnity(fall.Base.x, bootstrap.GroundY(fall.Base.x, fall.Base.y), fall.Base.y);
            stems[shape ?? ""] = stem;
            Texture2D? before = ring.LastOrDefault(r => r.frame < start).shot, after = ring.FirstOrDefault(r => r.frame >= start).shot;
            Check(before != null && after != null, $"{c.name} {shape}: the frames around the fall's start were captured");
            if (before == null || after == null) return;
            Vector2 bottom = cam.WorldToScreenPoint(stem);
            float pixels = Mathf.Max(1f, ((Vector2)cam.WorldToScreenPoint(stem + Vector3.up * fall.Length)).y - bottom.y);
            var (across, along, changed) = BandShift(before, after, BandRect(0.2f, 0.6f, bottom, 0.25f * pixels, pixels));
            csv.AppendLine($"{c.name},{shape},{id},{start - clickFrame},{across},{along},{changed.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)}");
            UnityEngine.Debug.Log($"SelfTest: fall shift {c.name} {shape}: the fall starts {start - clickFrame} frames after the click, " +
                                  $"shifting {across} px across and {along} px along ({100f * changed:0.0} % of the band changed)");
            Check(Mathf.Abs(across) <= 2 && Mathf.Abs(along) <= 2,
                $"{c.name} {shape}: the log does not jump as its fall starts ({across} px across, {along} px along)");
        }

        /// <summary>
        /// Captures every frame as it reaches the screen, until told to stop. The wait
        /// is for the end of the frame, so each capture is the picture that was shown.
        /// Past the given size, the frame after the first twenty is dropped.
        /// </summary>
        private IEnumerator ShiftRing(List<(int frame, Texture2D shot)> ring,
            Func<bool> keep, int size)
        {
            // One WaitForEndOfFrame object is reused for every capture.
            var frame = new WaitForEndOfFrame();
            while (keep())
            {
                yield return frame;
                ring.Add((Time.frameCount, ScreenCapture.CaptureScreenshotAsTexture()));
                // Once over size, the entry at index 20 is removed, so the first twenty frames
                // stay and the rest roll; with size 64 the ring holds those twenty and the latest
                // 44.
                if (ring.Count > size)
                {
                    Destroy(ring[20].Item2);
                    ring.RemoveAt(20);
                }
            }
        }

        /// <summary>
        /// The rect is centred on bottom.x and is 2·halfWide wide, while from and to are fractions
        /// of pixels above bottom.y, with at least 6 rows. With from 0.2, to 0.5 and pixels 400, it
        /// starts 80 px above bottom and is 120 px tall.
        /// </summary>
        private static RectInt BandRect(float from, float to, Vector2 bottom,
            float halfWide, float pixels) => new RectInt(
            Mathf.RoundToInt(bottom.x - halfWide),
            Mathf.RoundToInt(bottom.y + from * pixels),
            Mathf.RoundToInt(2 * halfWide),
            Mathf.Max(6, Mathf.RoundToInt((to - from) * pixels)));

        /// <summary>
        /// Keeps the rectangle 82 pixels clear of the frame's edges, far enough that
        /// the shift search never reads past them.
        /// </summary>
        private static RectInt Readable(RectInt rect, int width, int height)
        {
            // A rect lying wholly in the margin comes out with zero or negative size, which
            // BandShift turns away.
            rect.xMin = Mathf.Max(82, rect.xMin);
            rect.yMin = Mathf.Max(82, rect.yMin);
            rect.xMax = Mathf.Min(width - 82, rect.xMax);
            rect.yMax = Mathf.Min(height - 82, rect.yMax);
            return rect;
        }

        /// <summary>
        /// The shift between two frames, read on their edges inside the given band.
        /// </summary>
        /// <returns>The shift across, the shift along, and the fraction of the band
        /// that differs at all.</returns>
        private static (int across, int along, float changed) BandShift(
            Texture2D from, Texture2D to, RectInt rect)
        {
            rect = Readable(rect, from.width, from.height);
            // Too small a band reads as no shift and no change.
            if (rect.width < 4 || rect.height < 4) return (0, 0, 0f);

            float[] a = Luma(from), b = Luma(to);
            int w = from.width;

            // The band's edge pixels that differ between the two frames, with the
            // frame they are an edge in, and the offset that lines up the most of them.
            int Search(int along)
            {
                // A pixel is an edge when the luma of its two neighbours along the axis differs by
                // more than 14, across a row for Search(1) and up a column for Search(w).
                bool Edge(float[] luma, int at) =>
                    Mathf.Abs(luma[at + along] - luma[at - along]) > 14f;

                var queried = new List<(int at, bool dark)>();
                for (int y = rect.yMin; y < rect.yMax; y++)
                    for (int x = rect.xMin; x < rect.xMax; x++)
                    {
                        // The index y·w+x follows Luma's row order, which is that of GetPixels32.
                        int at = y * w + x;
                        bool dark = Edge(a, at), bright = Edge(b, at);
                        // Only pixels that are an edge in one frame and not in the other are kept,
                        // tagged by which frame holds the edge.
                        if (dark != bright) queried.Add((at, dark));
                    }
                // Fewer than 40 such pixels reads as no shift.
                if (queried.Count < 40) return 0;

                // Offsets are tried outward from zero: 0, 1, -1, 2, -2 and so on.
                int best = 0, bestHits = -1;
                // For each offset, the kept pixels whose edge reappears in the other frame at that
                // offset are counted, forward from the first frame and back from the second.
                // Strict > keeps the offset nearest zero on ties. Offsets reach ±80, which with
                // the neighbour step is 81 pixels, inside Readable's 82 margin.
                for (int bias = 0; bias <= 80; bias = bias > 0 ? -bias : 1 - bias)
                {
                    int hits = 0;
                    foreach ((int at, bool dark) in queried)
                        if (Edge(dark ? b : a, at + (dark ? bias : -bias) * along)) hits++;
                    if (hits > bestHits) { bestHits = hits; best = bias; }
                }
                return best;
            }

            // A pixel differs when its luma changes by more than 20. Fewer than one differing
            // pixel in 500, such as under 20 in a 100 by 100 band, reads as no shift but still
            // reports the fraction.
            int different = 0;
            for (int y = rect.yMin; y < rect.yMax; y++)
                for (int x = rect.xMin; x < rect.xMax; x++)
                    if (Mathf.Abs(a[y * w + x] - b[y * w + x]) > 20f) different++;
            float changedR = different / (float)(rect.width * rect.height);
            if (different * 500 < rect.width * rect.height) return (0, 0, changedR);

            return (Search(1), Search(w), changedR);
        }

        private static float[] Luma(Texture2D shot)
        {
            // Each texture is converted once, however many bands are read on it.
            if (lumaOf.TryGetValue(shot, out float[]? cached)) return cached;
            // A buffer kept for every frame of the run would grow without end.
            if (lumaOf.Count > 40) lumaOf.Clear();
            Color32[] colors = shot.GetPixels32();
            var luma = new float[colors.Length];
            for (int i = 0; i < colors.Length; i++)
                luma[i] = 0.3f * colors[i].r + 0.59f * colors[i].g + 0.11f * colors[i].b;
            return lumaOf[shot] = luma;
        }

        /// <summary>How far a stand keeps clear of the listed canopies' footprints, in metres.</summary>
        private static float Rise(MappedCanopies map, List<string> canopies, Vector2 at) =>
            canopies.Select(map.FootprintOf).Where(f => f.HasValue)
                .Select(f => Vector2.Distance(at, new Vector2(f.Value.X, f.Value.Z)) - f.Value.Radius).DefaultIfEmpty(float.MaxValue).Min();

        /// <summary>
        /// A place to stand a given distance to one side of the crown, off the fall's
        /// bearing, and its yaw as seen from the crown.
        /// </summary>
        private static Vector2 CloseStand(MappedCanopies map, List<string> canopies, string plantId,
            MappedCanopies.Footprint crown, float meters,
            IReadOnlyList<Torlavex.CameraControl.EyeLevel.Obstacle> obstacles, out float yaw)
        {
            (long micrometresX, long micrometresZ) = FallenTrees.Direction(FallenTrees.Bearing(plantId));
            var across = new Vector2(micrometresX, micrometresZ) / 10000f;
            // aside is across turned a quarter turn counter-clockwise, and apex is the crown moved
            // by across.
            var aside = new Vector2(-across.y, across.x);
            var apex = new Vector2(crown.X, crown.Z) + across;
            // Of the two stands, one on each side of apex, the one with the greater Rise wins, and
            // the plus side wins a tie.
            Vector2 pick(Vector2 a, Vector2 b) => Rise(map, canopies, a) >= Rise(map, canopies, b) ? a : b;
            Vector2 stand = pick(apex + aside * meters, apex - aside * meters);
            // The yaw points from apex to the stand, measured from +z toward +x, so a stand due +x
            // gives π/2.
            yaw = Mathf.Atan2(stand.x - apex.x, stand.y - apex.y);
            return stand;
        }
    }
}
