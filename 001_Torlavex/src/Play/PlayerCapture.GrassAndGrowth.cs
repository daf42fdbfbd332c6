/*
 * Stages two developer captures as coroutines on the capture component, each posing the camera and
 * saving stills through the given callbacks or its own render-target readback. The grass push
 * picks an open wild-grass hex, adds a walking goat with a departure time on the server clock, and
 * times every shot against that clock. The growth looks wait for a connected world, find a row of
 * four hexes, and grant god while they send dev actions that seed, raze, fertilize, plant and
 * grow. They then write notes and PNG frames. Both stop early with a log line when a step finds
 * nothing usable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.Grass;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.World;
using static Torlavex.World.SiteData;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>A hex the site lists wild cover on.</summary>
        static bool WildGrass(Cell cell) => cell.wild != null && cell.wild.Count > 0;

        /// <summary>Grass push check: a goat walks across an open wild-grass hex on the server clock.
        /// While it walks, a still eye view is held and saved fifty times as the tiny JPEG. Four frames
        /// that follow the goat come next, then a ground-level view and a near view behind it.
        /// <c>-captureGrassPushAt x,z</c> names where to look (default 40, 70).</summary>
        private IEnumerator CaptureGrassPush(WorldView view, Camera camera, Action<string> save, Action<string> saveJpeg)
        {
            // The cover table is used only once its task has finished without fault; otherwise it
            // stays null and the cover test below is skipped. It is indexed by the cell's position
            // in site.cells, so it is read as parallel to that list.
            Vector4[] wildCover = bootstrap.WildCover is Task<Vector4[]> task && task.IsCompleted && !task.IsFaulted ? task.Result : null;
            Vector2 geographic = new Vector2(40f, 70f);
            string aim = Argument("-captureGrassPushAt");
            if (aim != null)
            {
                string[] parts = aim.Split(',');
                // Anything but exactly two invariant-culture numbers keeps the default point, so
                // "12.5,-3" is used but "12,5,3" is ignored.
                if (parts != null && parts.Length == 2
                    && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float ax)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float az))
                {
                    geographic = new Vector2(ax, az);
                }
            }

            // A hex whose neighbours all carry wild grass too, so the goat's trail crosses open grass.
            SiteData site = bootstrap.Site;
            Cell cell = null;
            float bestDistance = float.MaxValue;
            for (int index = 0; index < site.cells.Count; index++)
            {
                Cell candidate = site.cells[index];
                // The small epsilon keeps a w component stored as 2.99995 from flooring to 2,
                // because floor(3.00005) is 3. A neighbour id that resolves to no Cell counts as
                // not grassy and rules the candidate out.
                if (!WildGrass(candidate)
                    || (wildCover != null && Mathf.Floor(wildCover[index].w + 0.0001f) < 3f)
                    || candidate.neighbors.Exists(id => !(site.CellsByIndex.TryGetValue(id, out Cell neighbor) && WildGrass(neighbor))))
                {
                    continue;
                }

                // The strict comparison keeps the first of equally near candidates in list order.
                float distance = Vector2.Distance(new Vector2(candidate.x, candidate.z), geographic);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    cell = candidate;
                }
            }

            if (cell == null)
            {
                Debug.Log("Capture: grass push: no open hex with wild grass.");
                yield break;
            }
            Vector2 middle = new Vector2(cell.x, cell.z);
            // The walk direction has length one (0.96² + 0.28² = 1), so the goat's path runs 14
            // units, from seven before the hex middle to seven past it.
            Vector2 along = new Vector2(0.96f, 0.28f);
            // ServerNow counts milliseconds, as WalkClock's seconds × 1000 shows. The goat departs
            // 1.5 s after now, which leaves time to pose the camera before it moves.
            double departAt = bootstrap.ServerNow + 1500.0;
            GameObject walker = view.AddWalkingReviewGoat(
                cell.index, middle - along * 7f, middle + along * 7f, departAt, 0.7f, "walk");
            if (walker == null)
            {
                Debug.Log("Capture: grass push: no goat model.");
                yield break;
            }
            Debug.Log($"Capture: grass push, a goat walks across hex {cell.index} ({cell.x:0.0}, {cell.z:0.0}).");

            // Perpendicular to the walk: (-0.28, 0.96), so the eye view looks straight across the
            // path.
            Vector2 side = new Vector2(-along.y, along.x);

            // Holds a view every frame until the walk is the given number of seconds past its departure.
            IEnumerator WalkClock(double seconds, Action hold)
            {
                // If the target time has already passed, nothing is held and the caller proceeds
                // at once. A slow save therefore shortens the following waits rather than shifting
                // the later shots.
                while (bootstrap.ServerNow < departAt + seconds * 1000.0)
                {
                    hold();
                    yield return null;
                }
            }

            // The still eye view: across the walk from the side, aimed at the hex middle.
            void EyeView()
            {
                // Only the height follows the goat; the aim point stays on the hex middle, so
                // every clip frame shares one fixed viewpoint.
                Vector3 at = new Vector3(middle.x, walker.transform.position.y, middle.y);
                Vector3 from = at + new Vector3(side.x, 0f, side.y) * 14f + Vector3.up * 6f;
                camera.transform.SetPositionAndRotation(from, Quaternion.LookRotation(at - from));
            }

            // A view dropped to the ground behind the goat, looking along its walk.
            void GroundView(float back, float rise)
            {
                Vector3 at = walker.transform.position;
                // The target is raised by the same rise as the eye, so the view looks level along
                // the walk rather than down at the goat.
                Vector3 from = at - new Vector3(along.x, 0f, along.y) * back + Vector3.up * rise;
                camera.transform.SetPositionAndRotation(from, Quaternion.LookRotation(at + Vector3.up * rise - from));
            }

            // Holds the eye view until 6.5 s into the walk, when the first clip is taken.
            yield return WalkClock(6.5, EyeView);

            // Fifty tiny JPEGs of the still eye view, fifteen hundredths of a second of walk apart.
            for (int look = 0; look < 50; look++)
            {
                // Clip n is due at 6.5 + 0.15·n seconds, so the last one, n = 49, falls at 13.85
                // s.
                yield return WalkClock(6.5 + look * 0.15, EyeView);

                // Posed again because WalkClock may return without running hold() when its time
                // has already passed.
                EyeView();
                saveJpeg($"eye-push-clip-{look:000}");
                // One frame between clips, so two saves never fall in the same frame.
                yield return null;
            }

            // Four frames that follow the goat.
            for (int look = 0; look < 4; look++)
            {
                // The walk frames fall at 14.2, 14.5, 14.8 and 15.1 s, after the clip series ends.
                yield return WalkClock(14.2 + look * 0.3, () => FrameGoat(walker, 2f, 1.7f));

                FrameGoat(walker, 2f, 1.7f);
                save($"eye-push-walk-{look}");
            }

            yield return WalkClock(16.0, () => GroundView(60f, 0.22f));

            // Sixty units back and 0.22 up, a grass-level view along the walk at 16.0 s. The near
            // view follows at 16.8 s from 25 units back and 0.55 up.
            GroundView(60f, 0.22f);
            save("ground-push");

            yield return WalkClock(16.8, () => GroundView(25f, 0.55f));

            GroundView(25f, 0.55f);
            save("near-push");
            Debug.Log($"Capture: grass push done ({walker.transform.position}, {GrassPush.TestBodies} test bodies).");
        }

        /// <summary>Growth looks: a row of four grassy, plantable bare hexes is found near
        /// <c>-captureFocus</c>. The ground covers are seeded, and each hex is treated differently (plain
        /// grass, razed, razed and fertilized, grass and fertilized) before the species is planted in its
        /// centre. The row is grown to <c>-captureGrowthStage</c>. Past stage 3, the hex behind each tree
        /// is razed and replanted with the ground covers. Frames of the whole row, the first pair and each
        /// tree are saved under <paramref name="output"/>/growth-looks/, with a line per tree in
        /// growth-notes.txt.</summary>
        private IEnumerator CaptureGrowthLooks(string speciesArgument, Camera camera, RenderTexture target,
            Texture2D readback, int width, int height, string output)
        {
            const int rowLength = 4;
            SiteController controller = bootstrap.Controller;
            WorldView view = bootstrap.View;
            SiteData site = bootstrap.Site;
            CameraControl.SiteCameraController cameraControl = bootstrap.CameraController;
            if (controller == null || view == null || site == null || cameraControl == null)
            {
                Debug.LogError("Growth-look capture: needs the site controller, the world view and the camera.");
                yield break;
            }

            // Connection first: the catalog decides which plants there are.
            float deadline = Time.realtimeSinceStartup + 30f;
            // Waits up to 30 s of real time. A null session counts as not connected.
            while (controller.Session?.Connected != true && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            if (controller.Session?.Connected != true || controller.World == null)
            {
                Debug.LogError("Growth-look capture: no connected world.");
                yield break;
            }

            // An argument that begins with "-" is the next command-line flag rather than a
            // species, so it falls back to the default.
            string species = string.IsNullOrWhiteSpace(speciesArgument) || speciesArgument.StartsWith("-")
                ? "acacia-koa" : speciesArgument.Trim();
            SpeciesCatalog.Entry entry = controller.Catalog?.Get(species);
            // Ground covers are rejected, since they are seeded beside the tree and planted behind
            // it, not grown as the subject.
            if (entry == null || entry.isGroundCover)
            {
                Debug.LogError($"Growth-look capture: {species} is not a tree or shrub of the catalog.");
                yield break;
            }

            // Settable so a look can be walked round without rebuilding the capture.
            float yaw = Fraction(Argument("-captureGrowthYaw"), Mathf.PI);
            SiteLighting lighting = bootstrap.Lighting;
            if (lighting != null)
            {
                // Time of day is frozen so that every frame of the run shares one light.
                lighting.advanceTime = false;
                lighting.hour = Fraction(Argument("-captureGrowthHour"), 10.5f);
                lighting.Apply();
            }

            string focusArgument = Argument("-captureFocus");
            string[] focusParts = focusArgument?.Split(',');
            // With two parts, each coordinate goes through FloatDefault on its own; any other
            // count uses the default point whole.
            Vector2 geographic = focusParts != null && focusParts.Length == 2
                ? new Vector2(Fraction(focusParts[0], -13.28f), Fraction(focusParts[1], 3.39f))
                : new Vector2(-13.28f, 3.39f);
            string outputDir = Path.Combine(output, "growth-looks");
            Directory.CreateDirectory(outputDir);
            List<string> notes = new List<string>();

            // A grassy hex that can still be planted and stands bare.
            bool GrassyBare(Cell cell) => WildGrass(cell) && CanPlant(cell);

            // The grassy bare hex nearest to a point, within the given radius.
            Cell NearestGrassyBareHex(float x, float z, float radius)
            {
                Cell nearest = null;
                // Starting at the radius limits the search to it. The inclusive test lets an
                // equally near later cell replace an earlier one.
                float best = radius;
                foreach (Cell cell in site.cells)
                {
                    float distance = Vector2.Distance(new Vector2(cell.x, cell.z), new Vector2(x, z));
                    if (distance <= best && GrassyBare(cell))
                    {
                        best = distance;
                        nearest = cell;
                    }
                }

                return nearest;
            }

            // Gives the world the given seconds to answer, as long as the session holds.
            IEnumerator Settle(float seconds)
            {
                float until = Time.realtimeSinceStartup + seconds;
                // Returns early if the session drops, so a lost connection never holds the full
                // wait.
                while (Time.realtimeSinceStartup < until && controller.Session?.Connected == true)
                {
                    yield return null;
                }
            }

            void Act(JObject action, string what)
            {
                Debug.Log($"Growth-look capture: {what}.");
                controller.DevAction(action);
            }

            // The species' plant in a hex, as the world reports it.
            JToken PlantIn(string cellIndex) => WorldCells.Hex(controller.World, cellIndex)?["plants"]?
                .FirstOrDefault(planted => (string)planted["species"] == species);

            void Note(string line)
            {
                notes.Add(line);
                Debug.Log($"Growth-look capture: {line}");
            }

            void Shot(string name)
            {
                // The camera's own target is restored afterwards, so the live view keeps rendering
                // as before. readback must be at least width × height, because that rectangle is
                // read from the active target.
                RenderTexture previous = camera.targetTexture;
                camera.targetTexture = target;
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                RenderTexture.active = null;
                camera.targetTexture = previous;
                File.WriteAllBytes(Path.Combine(outputDir, $"{species}-{name}.png"), readback.EncodeToPNG());
            }

            IEnumerator Frame(Vector2 at, float aim, float distance, float pitch)
            {
                // Two frames pass before the caller's Shot, so the framed look is in place when
                // the camera renders.
                cameraControl.Frame(SiteFrame.ToUnity(at.x, bootstrap.GroundY(at.x, at.y) + aim, at.y), distance, pitch, yaw);
                yield return null;
                yield return null;
            }

            // Where to aim and how far to stand for a near view of a plant as drawn.
            (float Aim, float Distance) NearView(string id, float nearest)
            {
                PlantVisual visual = view.PlantOf(id);
                if (visual != null && visual.Extent(out Vector3 _, out float tall, out float radius))
                {
                    // Aims at half the drawn height and stands at least tall + 2 × radius away. A
                    // tree 8 m tall with a 3 m crown radius gives aim 4 and distance max(10, 14) =
                    // 14.
                    return (tall * 0.5f, Mathf.Max(nearest, tall + radius * 2f));
                }

                return (1f, nearest);
            }

            // Four hexes in a line across the view, a spacing apart.
            Vector2 across = new Vector2(Mathf.Cos(yaw), Mathf.Sin(yaw));
            float spacing = Mathf.Clamp(Fraction(Argument("-captureGrowthSpacing"), 12f), 6f, 40f);
            // Stage is truncated to an integer before clamping, so 3.9 becomes 3 and anything past
            // 5 becomes 5.
            int stage = Mathf.Clamp((int)Fraction(Argument("-captureGrowthStage"), 3f), 1, 5);
            float near = Mathf.Clamp(Fraction(Argument("-captureGrowthNear"), 10f), 4f, 60f);
            List<Cell> row = null;
            // At most the 400 grassy bare hexes nearest the focus are tried as row starts, nearest
            // first.
            foreach (Cell start in ActionJobs.OrderByDistance(
                site.cells.Where(GrassyBare), geographic.x, geographic.y).Take(400))
            {
                var span = new List<Cell> { start };
                // The loop stops at the first step that finds no new hex. With spacing 12, yaw π
                // and a start at (0, 0), the targets are (-12, 0), (-24, 0) and (-36, 0), each
                // matched within 5 units.
                for (int step = 1; step < rowLength && span.Count == step; step++)
                {
                    Cell next = NearestGrassyBareHex(start.x + (across.x * spacing * step),
                        start.z + (across.y * spacing * step), 5f);
                    // A small spacing could match the same hex twice within the 5-unit radius. The
                    // contains test blocks that, and the row then falls short.
                    if (next != null && !span.Contains(next))
                    {
                        span.Add(next);
                    }
                }

                if (span.Count == rowLength)
                {
                    row = span;
                    break;
                }
            }

            if (row == null)
            {
                Debug.LogError($"Growth-look capture: no row of {rowLength} grassy plantable bare hexes near {geographic.x:0},{geographic.y:0}; give another -captureFocus.");
                yield break;
            }

            // God lets the planting and growing actions through; it is put back as found.
            bool wasGod = ProgressionState.Current.God;
            // Only granted when missing, so a run that began with god never clears it.
            if (!wasGod)
            {
                ProgressionState.SetGod(true);
            }

            deadline = Time.realtimeSinceStartup + 15f;
            // Waits up to 15 s until the world itself reports god.
            while (!wasGod && !GameplayConfig.God(controller.World) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            // The ground covers the catalog knows, seeded together with the species.
            List<string> others = new[] { "ilima", "pili" }.Where(id => controller.Catalog?.Get(id) != null).ToList();
            foreach (string id in others.Append(species))
            {
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = id, ["amount"] = 8 });
            }

            yield return Settle(10f);

            // Perpendicular to the row direction: (0, -1) at yaw π.
            Vector2 behind = new Vector2(-Mathf.Sin(yaw), Mathf.Cos(yaw));
            string[] labels = { "A-grass", "B-healthy", "C-fertilized", "D-grass-fertilized" };
            for (int position = 0; position < rowLength; position++)
            {
                Cell cell = row[position];
                // The neighbour outside the row whose offset points furthest along the behind
                // direction.
                Cell back = cell.neighbors.Select(id => site.CellsByIndex.TryGetValue(id, out Cell found) ? found : null)
                    .Where(neighbor => neighbor != null && !row.Contains(neighbor))
                    .OrderByDescending(neighbor => Vector2.Dot(new Vector2(neighbor.x - cell.x, neighbor.z - cell.z), behind))
                    .FirstOrDefault();
                // Beyond stage 3 the hex behind each tree is razed and sown with the ground covers
                // at random placements.
                if (stage > 3)
                {
                    if (back == null)
                    {
                        Debug.LogError("Growth-look capture: no hex behind " + cell.index + " for the ground covers; its tree stays at stage 3.");
                    }
                    else
                    {
                        Act(new JObject { ["type"] = "raze", ["cell"] = back.index, ["target"] = "all" }, "razing " + back.index);
                        foreach (string cover in others)
                        {
                            Act(new JObject
                            {
                                ["type"] = "plant",
                                ["cell"] = back.index,
                                ["species"] = cover,
                                ["placement"] = "random",
                            }, "planting " + cover);
                        }
                    }
                }

                // A-grass is left as found, B-healthy is razed, C-fertilized is razed and
                // fertilized, and D-grass-fertilized is only fertilized.
                if (position == 1 || position == 2)
                {
                    Act(new JObject { ["type"] = "raze", ["cell"] = cell.index, ["target"] = "all" }, "razing " + cell.index);
                }

                if (position >= 2)
                {
                    Act(new JObject { ["type"] = "fertilize", ["cell"] = cell.index }, "fertilizing " + cell.index);
                }

                Act(new JObject
                {
                    ["type"] = "plant",
                    ["cell"] = cell.index,
                    ["species"] = species,
                    ["placement"] = "centered",
                }, "planting " + species + " in " + cell.index);
            }

            yield return Settle(10f);

            deadline = Time.realtimeSinceStartup + 10f;
            // Waits a further 10 s at most for the world to report a plant of the species in every
            // row hex.
            while (row.Any(cell => PlantIn(cell.index) == null) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            List<(Cell Hex, string Id)> poses = row.Select(cell => (Hex: cell, Id: (string)PlantIn(cell.index)?["id"])).ToList();
            foreach ((Cell Hex, string Id) pose in poses.Where(pose => pose.Id == null))
            {
                Debug.LogError($"Growth-look capture: the world has no {species} in {pose.Hex.index} after planting.");
            }

            // God is handed back on this early exit too. No notes or frames are written.
            if (poses.Any(pose => pose.Id == null))
            {
                if (!wasGod)
                {
                    ProgressionState.SetGod(false);
                }

                yield break;
            }

            // One debug.grow round per stage above the first, each sent to the four row hexes and
            // given 10 s; stage 3 takes two rounds.
            for (int grown = 0; grown < stage - 1; grown++)
            {
                foreach ((Cell Hex, string Id) pose in poses)
                {
                    controller.DevAction(new JObject
                    {
                        ["type"] = "debug.grow",
                        ["all"] = false,
                        ["cell"] = pose.Hex.index,
                    });
                }

                yield return Settle(10f);
            }

            // No frame before every plant is drawn.
            deadline = Time.realtimeSinceStartup + AdoptedChasePitch;
            // Frames wait until every tree has a drawn visual, or until the deadline passes.
            while (!poses.All(pose => view.PlantOf(pose.Id) != null) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            if (!wasGod)
            {
                ProgressionState.SetGod(false);
            }

            // Null without an ecology; each look then reads "not in the index".
            PlantIndex index = controller.Ecology?.Index(WorldCells.Of(controller.World));
            for (int position = 0; position < rowLength; position++)
            {
                (Cell hex, string id) = poses[position];
                JToken hexState = WorldCells.Hex(controller.World, hex.index);
                double factor = GrassSlowing.Factor(species, hex, hexState, controller.Catalog,
                    site.Region, WorldAnchors.StepTime(controller.World));
                PlantIndex.Plant plant = default;
                // The look comes from the ecology index; the stage printed in the note comes from
                // the world's growth field.
                string look = index?.ById.TryGetValue(id, out plant) == true ? plant.Look.ToString() : "not in the index";
                bool fertilized = (bool?)hexState?["fertilized"] == true;
                Note($"{labels[position]}: {species} {id} in hex {hex.index} at {hex.x:0.0},{hex.z:0.0}, stage "
                    + $"{(int?)PlantIn(hex.index)?["growth"]}, grass factor {factor:0.###}, fertilized {fertilized}, look {look}");
            }

            // The whole row from afar and closer, then the first pair, then each tree near.
            Vector2 centre = new Vector2(poses.Average(pose => pose.Hex.x), poses.Average(pose => pose.Hex.z));
            // First the whole row from 40 at pitch 0.62, then from 25 at pitch 0.45, both aimed at
            // the average of the four hex positions.
            yield return Frame(centre, 1f, 40f, 0.62f);

            Shot("play");
            yield return Frame(centre, 1f, 25f, 0.45f);

            Shot("25m");
            Vector2 pair = new Vector2((poses[0].Hex.x + poses[1].Hex.x) / 2f, (poses[0].Hex.z + poses[1].Hex.z) / 2f);
            (float pairAim, float pairDistance) = NearView(poses[0].Id, near);
            // Stands back by an extra 0.6 × spacing so both trees fit; spacing 12 adds 7.2.
            yield return Frame(pair, pairAim, pairDistance + spacing * 0.6f, 0.2f);

            Shot("pair-AB");
            for (int position = 0; position < rowLength; position++)
            {
                (float aimAt, float distance) = NearView(poses[position].Id, near);
                yield return Frame(new Vector2(poses[position].Hex.x, poses[position].Hex.z), aimAt, distance, 0.2f);

                Shot("near-" + labels[position]);
                PlantVisual visual = view.PlantOf(poses[position].Id);
                if (visual != null && visual.Extent(out Vector3 _, out float drawnHeight, out float crownRadius))
                {
                    // These size lines follow the four state lines, so the notes hold up to eight
                    // lines, one of each kind per tree.
                    Note($"{labels[position]}: drawn {drawnHeight:0.0} m tall, crown radius {crownRadius:0.0} m; near view from {distance:0.0} m");
                }
            }

            // Written only after every frame; any early exit leaves no notes file.
            File.WriteAllLines(Path.Combine(outputDir, "growth-notes.txt"), notes);
        }
    }
}
