/*
 * Helpers for a capture run that work through several small state holders whose fields the caller
 * fills before it uses their methods. They test cells for being bare and plantable, and find
 * camera headings whose sight lines stay clear of other trees. One grows a plant through Dev ›
 * Grow and records its "+N XP" pop-ups and a screenshot. Others poll until the site, goats and
 * birds are loaded, note the first crash of one tree, filter dog and log lines, and write JPEG
 * frames. Mismatches go to Fail or come back as message strings, and progress goes to the log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Stopwatch = System.Diagnostics.Stopwatch;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.CameraControl;   // SiteCameraController
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        /// <summary>
        /// Shares one capture step's state across its callbacks: cell distance from a middle point,
        /// job-item logging with elapsed time, a completion counter and a tally-line test for one
        /// kind.
        /// </summary>
        private sealed class CaptureStepState
        {
            public UnityEngine.Vector2 middle;
            public string name;
            /// <summary>
            /// Time.realtimeSinceStartup baseline, so LogJobItem logs seconds since the step began.
            /// </summary>
            public float start;
            public int completions;
            public string kind;
            public TastyRun run;
            /// <summary>
            /// Caches the IsTallyOfKind delegate, so EndsWithKindLabel builds it once and reuses it on
            /// later calls.
            /// </summary>
            public Func<ValueTuple<string, string>, bool> kindMatch;

            /// <summary>
            /// Planar distance from the cell's x,z to middle; for example, a cell at (3,4) with
            /// middle (0,0) gives 5.
            /// </summary>
            public float DistanceFromMiddle(Torlavex.World.SiteData.Cell c)
            {
                return (new Vector2(c.x, c.z) - middle).magnitude;
            }

            public void LogJobItem(Torlavex.Play.JobHandle handle, int index)
            {
                run.Log(string.Format("{0}: item of job {1} (place {2}) at {3:0.00} s", name, handle.Id, index, Time.realtimeSinceStartup - start));
            }

            public void CountCompletion(Torlavex.Play.JobHandle handle, int index)
            {
                completions++;
            }

            /// <summary>
            /// Looks up the label of the first Hud.TallyKinds entry whose first item equals kind,
            /// and tests whether the line ends with a space and that label; First throws when no
            /// entry matches kind.
            /// </summary>
            public bool EndsWithKindLabel(string line)
            {
                return line.EndsWith(" " + Torlavex.UI.Hud.TallyKinds.First(kindMatch ??= IsTallyOfKind).Item2);
            }

            public bool IsTallyOfKind(ValueTuple<string, string> tally)
            {
                return tally.Item1 == kind;
            }
        }

        /// <summary>
        /// Carries one plant's species, cell, output folder and the JSON part that GrowAndWatchXp fills with
        /// one entry per frame.
        /// </summary>
        private sealed class PlantGrowthShots
        {
            public string species;
            public SiteData.Cell cell;
            public string dir;
            public JObject part;
            public TastyRun run;

            /// <summary> The cell's growing plant of the species, if any. </summary>
            public JObject GrowingPlant(string hex)
            {
                return run.Entries(hex).Select(e => e.Item2)
                    .FirstOrDefault(p => (string)p["species"] == species && Progression.GrowthXpPlant(p, "native"));
            }

            /// <summary>
            /// Grows the plant to the wanted stage with up to four Dev › Grow actions. It then
            /// watches the HUD's XP floats, saves one PNG, stores the counts in part[frame] and
            /// reports any mismatch through Fail.
            /// </summary>
            public IEnumerator GrowAndWatchXp(int stage, string frame, long xp)
            {
                // Stops early once Growth of the plant reaches the stage; a null plant from GrowingPlant
                // still goes through Growth on every check.
                for (int grow = 0; grow < 4 && Growth(GrowingPlant(cell.index)) < stage; grow++)
                {
                    int before = Growth(GrowingPlant(cell.index));
                    run.controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = cell.index });
                    yield return run.Settle(10f);
                    // After Settle, polls for up to three seconds until Growth's value moves off its
                    // value before this grow, so the next grow starts from an updated world.
                    float until = Time.realtimeSinceStartup + 3f;
                    while (Growth(GrowingPlant(cell.index)) == before && Time.realtimeSinceStartup < until)
                        yield return null;
                }

                int reached = Growth(GrowingPlant(cell.index));
                int white = 0, gold = 0, whiteBefore = 0, goldBefore = 0;
                string riseText = null;
                float? firstAt = null;
                bool saved = false;
                float start = Time.realtimeSinceStartup;
                // Watches for four seconds if no float appears; once one does, the window ends
                // three seconds after the first one was seen.
                while (Time.realtimeSinceStartup - start < (firstAt.HasValue ? firstAt.Value - start + 3f : 4f))
                {
                    // Reads the HUD after rendering, so floats that were added this frame are
                    // counted.
                    yield return new WaitForEndOfFrame();
                    int whiteNow = 0, goldNow = 0;
                    // Walks only the indices present in both lists, so a length mismatch between
                    // them can't index past either one.
                    for (int h = 0; h < run.hud.XpFloatsShown.Count && h < run.hud.XpFloatsGoldShown.Count; h++)
                    {
                        if (run.hud.XpFloatsGoldShown[h])
                            goldNow++;
                        else
                            whiteNow++;
                        // Keeps the text of the first float ever seen, which is then checked
                        // against the expected "+N XP".
                        if (riseText == null)
                            riseText = run.hud.XpFloatsShown[h].Item1;
                    }
                    // Counts only increases in visible floats as new ones, so a float that stays
                    // on screen is counted once. For example, white counts 0, 1, 1, 0, 1 across
                    // frames add up to 2.
                    if (whiteNow > whiteBefore)
                        white += whiteNow - whiteBefore;
                    if (goldNow > goldBefore)
                        gold += goldNow - goldBefore;
                    whiteBefore = whiteNow;
                    goldBefore = goldNow;
                    if (!firstAt.HasValue && whiteNow + goldNow > 0)
                        firstAt = Time.realtimeSinceStartup;
                    // Saves a single screenshot half a second after the first float appears,
                    // giving the pop-up time to rise into view.
                    if (!saved && firstAt.HasValue && Time.realtimeSinceStartup - firstAt.Value >= 0.5f)
                    {
                        saved = true;
                        var shot = WindowScreenshot.CanvasShot();
                        File.WriteAllBytes(Path.Combine(dir, frame + ".png"), shot.EncodeToPNG());
                        // The log lists each shown float's text, a " gold" mark when its flag is
                        // set, and its position rounded to whole units.
                        run.Log(string.Format("growth: {0} ({1}x{2}), \"+N XP\" shown: ", frame, shot.width, shot.height)
                            + string.Join("; ", run.hud.XpFloatsShown.Select((f, k) => string.Format("{0}{1} at {2:0},{3:0}",
                                f.Item1, k < run.hud.XpFloatsGoldShown.Count && run.hud.XpFloatsGoldShown[k] ? " gold" : "", f.Item2.x, f.Item2.y))));
                        // The captured texture is destroyed right after encoding, so one texture
                        // per saved frame is not left behind.
                        UnityEngine.Object.Destroy(shot);
                    }
                }

                // Stage 5 expects one gold float and no white one; every other stage expects one
                // white float and no gold one.
                bool last = stage == 5;
                part[frame] = new JObject
                {
                    ["stage"] = reached,
                    ["white"] = white,
                    ["gold"] = gold,
                    ["text"] = riseText,
                    ["saved"] = saved,
                    ["seconds"] = firstAt.HasValue ? Math.Round((double)(firstAt.Value - start), 2) : -1d,
                };
                run.Log("growth: " + frame + ": " + part[frame].ToString(Formatting.None));
                if (reached < stage)
                    run.Fail(string.Format("growth: Dev › Grow raised {0} in {1} to stage {2}, {3} wanted", species, cell.index, reached, stage));
                if (white != (last ? 0 : 1) || gold != (last ? 1 : 0))
                    run.Fail(string.Format("growth: stage {0} showed {1} white and {2} gold \"+N XP\", {3} wanted",
                        stage, white, gold, last ? "0 white and 1 gold" : "1 white and 0 gold"));
                // Compares the first float's text with the xp given; for example, xp 25 expects
                // "+25 XP". A stage with no float skips this check and is reported through the
                // missing-capture message.
                if (riseText != null && riseText != string.Format("+{0} XP", xp))
                    run.Fail(string.Format("growth: stage {0} showed \"{1}\", \"+{2} XP\" wanted", stage, riseText, xp));
                if (!saved)
                    run.Fail("growth: no " + frame + " capture: no \"+N XP\" showed");
            }
        }

        /// <summary>
        /// Holds one graphics test's wait and crash state: wanted goat and bird counts, the dog and
        /// tree ids to follow, and the crash time and point.
        /// </summary>
        private sealed class GraphicsTestWait
        {
            public SiteController controller;
            public SiteBootstrap bootstrap;
            public string name;
            public int wantGoats;
            public int wantBirds;
            public string dogId;
            public string treeId;
            public float crashAt;
            public Vector3 strike;

            /// <summary> Whether the site is connected and its world and dead trees are loaded. </summary>
            public bool SiteLoaded()
            {
                // Refetches controller from bootstrap on each call, so a controller added after
                // start is picked up and a missing bootstrap yields false.
                controller = bootstrap != null ? bootstrap.GetComponent<SiteController>() : null;
                return controller?.Session is { Connected: true }
                    && controller.World?["seedBank"] is JObject
                    && bootstrap.View?.DeadTrees != null;
            }

            public bool IsNamedTest(GraphicsTest t)
            {
                return t.id == name;
            }

            public bool SiteAndAnimalsReady()
            {
                // Ready only when the site is loaded and at least wantGoats review goats exist.
                // With wantBirds at zero, animals are not required.
                if (!SiteLoaded() || bootstrap.View.ReviewGoats.Count() < wantGoats)
                    return false;
                if (wantBirds == 0)
                    return true;
                return SiteAnimals.Active is { } animals && animals.Scene != null && animals.Chickens.Count >= wantBirds;
            }

            public bool IsFollowedDog((string, GameObject, DogState) d)
            {
                return d.Item1 == dogId;
            }

            /// <summary>
            /// Records only the first crash of treeId. crashAt must start below zero, since any
            /// value of zero or more makes later calls return at once.
            /// </summary>
            public void NoteFirstCrash(string id, Vector3 where, Vector3 middle, float size)
            {
                if (id != treeId || crashAt >= 0f)
                    return;
                crashAt = Time.realtimeSinceStartup;
                strike = where;
                LongFrameLog.Note("the crash");
            }

            /// <summary>
            /// Expects comma-separated lines with at least four fields, and matches the dog id in
            /// the fourth one.
            /// </summary>
            public bool IsDogLine(string line)
            {
                return line.Split(',')[3] == dogId;
            }

            public bool IsDogBarkLine(string line)
            {
                // Also needs the second field to end in "-bark", picking this dog's bark lines out
                // of the same log.
                return line.Split(',')[3] == dogId && line.Split(',')[1].EndsWith("-bark");
            }
        }

        private sealed class NewDogPin
        {
            public HashSet<string> known;
            public Vector2 dogPlace;

            /// <summary>
            /// Matches a dog whose id is not yet in known and whose object exists and is active in
            /// the hierarchy.
            /// </summary>
            public bool IsNewActiveDog((string, GameObject, DogState) d)
            {
                return !known.Contains(d.Item1) && d.Item2 != null && d.Item2.activeInHierarchy;
            }

            /// <summary>
            /// Ignores t and always places the dog at dogPlace facing +x, which pins her still for
            /// every sampled time.
            /// </summary>
            public DogState StandAtPlace(double t)
            {
                return new DogState { position = dogPlace, forward = Vector2.right };
            }
        }

        private sealed class PendingJpeg
        {
            public string path;
            public byte[] pixels;
            public GraphicsFormat format;
            public uint width;
            public uint height;

            public void Save()
            {
                // Encodes the raw pixels as a JPEG at quality 92; a row stride of 0 lets the
                // encoder work it out from width and format.
                File.WriteAllBytes(path, ImageConversion.EncodeArrayToJPG(pixels, format, width, height, 0u, 92));
            }
        }

        private sealed partial class TimberRun
        {
            /// <summary> Whether the script has her lying down at a time. </summary>
            internal bool IsFlatAt(double t)
            {
                var d = herDay.Sample(t);
                // Lying down requires the LieSide pose at a weight above 0.9, so a pose only
                // partly blended in does not count.
                return d.pose == DogPose.LieSide && d.poseWeight > 0.9f;
            }

            internal bool IsOpenHex(SiteData.Cell cell)
            {
                // A cell qualifies only when it is bare plantable soil, not excluded,
                // pasture-free, with no infrastructure or canopy, no hex entry in the world, and
                // its paved form is outside crown exclusion.
                return SoilValue.BarePlantable(cell)
                    && !cell.excluded && cell.pasture == null
                    && (cell.infrastructure == null || cell.infrastructure.Count <= 0)
                    && (cell.canopies == null || cell.canopies.Count <= 0)
                    && Net.WorldCells.Hex(controller.World, cell.index) is not JObject
                    && !CrownSpace.InsideExclusion(Decor.PavedCell(controller.World, site, cell, null), 0, 0);
            }

            internal bool IsOpenNeighbor(string n)
            {
                return site.CellsByIndex.TryGetValue(n, out var cell) && IsOpenHex(cell);
            }

            internal bool CanHoldHelper(SiteData.Cell c)
            {
                // Adds to IsOpenHex the rules that the cell exists and is not already in used.
                return c != null && IsOpenHex(c) && !used.Contains(c.index);
            }

            /// <summary> The world's one tree at a cell, as the half of its entry the system keeps. </summary>
            internal JObject TreeAt(string hex)
            {
                // Takes the first "tree" entry of the cell's hex, or null when there is none.
                return SiteRules.Entries(Net.WorldCells.Hex(controller.World, hex))
                    .Where(e => e.Item1 == "tree").Select(e => e.Item2).FirstOrDefault();
            }

            internal bool IsTreeless(SiteData.Cell c)
            {
                return TreeAt(c.index) == null;
            }

            internal string TreeIdAt(SiteData.Cell c)
            {
                return (string)TreeAt(c.index)?["id"];
            }

            internal int TreeGrowth(int i)
            {
                // Reads the tree's growth at plant i's cell, and falls back to 1 when there is no
                // tree or no growth value.
                return (int?)TreeAt(chosen[i].index)?["growth"] ?? 1;
            }

            internal bool HasSettled(int i)
            {
                // Settled once the view's plant pose reaches growth minus one, within a small
                // tolerance, and has stopped moving; for example, growth 4 needs a pose of at
                // least 2.999.
                return ids[i] != null && view.PlantOf(ids[i]) is { } v && v.CurrentPose >= TreeGrowth(i) - 1.001f && !v.Moving;
            }

            internal bool IsGrownRole(int i)
            {
                return roles[i].Item2 && TreeGrowth(i) >= 4;
            }

            internal JObject PlotAt(string hex)
            {
                // Picks the first pre-existing kiawe tree of growth 4 or more at the hex.
                return SiteRules.Entries(Net.WorldCells.Hex(controller.World, hex))
                    .Where(e => e.Item1 == "tree" && (string)e.Item2["species"] == "kiawe"
                        && (bool?)e.Item2["preExisting"] == true && (int?)e.Item2["growth"] >= 4)
                    .Select(e => e.Item2).FirstOrDefault();
            }

            internal bool IsMapCell(SiteData.Cell c)
            {
                return c.canopies?.Count > 0 && !used.Contains(c.index);
            }

            internal bool IsBigMapKiawe(SiteData.Cell c)
            {
                return PlotAt(c.index) != null;
            }

            internal bool CanTake(int i)
            {
                return ids[i] != null && roles[i].Item1 != "kiawe";
            }

            internal SiteData.Cell ChosenCell(int i)
            {
                return chosen[i];
            }

            /// <summary>
            /// Tries 32 headings around target, with the eye reach metres out, and keeps the one
            /// whose sight line passes farthest from any other crown. Crowns of chosen plants other
            /// than self and of canopy cells only count within reach plus 10 m.
            /// </summary>
            internal float Yaw(Vector2 target, float reach, int self)
            {
                var crowns = chosen.Where((c, k) => k != self)
                    .Select(c => new Vector2(c.x, c.z))
                    .Concat(site.cells.Where(c => c.canopies?.Count > 0).Select(c => new Vector2(c.x, c.z)))
                    .Where(p => (p - target).sqrMagnitude < (reach + 10) * (reach + 10)).ToList();
                // The first heading always replaces best, because its depth is zero or more and so
                // beats bestDepth of -1.
                float best = -1.2f, bestDepth = -1;
                const int headings = 32;
                for (int f = 0; f < headings; f++)
                {
                    float yaw = -Mathf.PI + f * Mathf.PI * 2 / headings;
                    // Yaw 0 puts the eye on +z of the target, and yaw ±π puts it on -z.
                    var eye = target + new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw)) * reach;
                    float depth = float.MaxValue;
                    foreach (var crown in crowns)
                    {
                        // Projects the crown onto the eye-to-target segment, clamped to its ends.
                        // Crowns projecting within the last 4 m before the target are skipped; for
                        // example, with reach 20, projections past t = 0.8 are ignored.
                        float t = Mathf.Clamp01(Vector2.Dot(crown - eye, target - eye) / (target - eye).sqrMagnitude);
                        if (t * reach > reach - 4)
                            continue;
                        depth = Mathf.Min(depth, ((eye + (target - eye) * t) - crown).magnitude);
                    }
                    // A later heading must beat the best depth by more than 0.01 m, so near ties
                    // keep the earlier heading. With no crowns every depth stays at MaxValue and
                    // the first heading, -π, wins.
                    if (depth > bestDepth + 0.01f) { bestDepth = depth; best = yaw; }
                }
                Log(bestDepth == float.MaxValue
                    ? string.Format("single: camera heading {0:0.00} rad, no tree in the line of sight", best)
                    : string.Format("single: camera heading {0:0.00} rad, nearest tree {1:0.0} m from the line of sight", best, bestDepth));
                return best;
            }

            /// <summary>
            /// Finds a heading and distance that frame all the given cells with the largest depth
            /// gap between neighbouring plants. Trees are the chosen cells not in the list, plus
            /// canopy cells.
            /// </summary>
            internal (float yaw, float distance) Useful(List<SiteData.Cell> cells, Vector2 middle, float most, float pitch)
            {
                const int steps = 32;
                // The eye's horizontal distance from middle at the given pitch; for example, most
                // 30 at pitch 0 gives 30.
                float flat = most * Mathf.Cos(pitch);
                var crowns = chosen.Except(cells).Select(c => new Vector2(c.x, c.z))
                    .Concat(site.cells.Where(c => c.canopies?.Count > 0).Select(c => new Vector2(c.x, c.z))).ToList();
                float best = -1.2f, bestGap = -1;
                float atDistance = most * 1.33f;
                for (int f = 0; f < steps; f++)
                {
                    float yaw = -Mathf.PI + f * Mathf.PI * 2 / steps;
                    var eye = middle + new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw)) * flat;
                    // Skips a heading when another crown stands within 3 m of the sight line to
                    // any of the cells, short of its last 4 m (as in Yaw).
                    if (cells.Any(c => Blocked(eye, new Vector2(c.x, c.z))))
                        continue;
                    // A cell's depth is how far it lies from the eye along the view to middle.
                    var depths = cells.Select(c => Vector2.Dot(new Vector2(c.x, c.z) - eye, (middle - eye).normalized)).OrderBy(x => x).ToList();
                    // Takes the smallest gap between depths in sorted order; for example, depths
                    // 5, 12 and 20 give gaps 7 and 8, so the gap is 7. A single cell gives 0.
                    float gap = depths.Zip(depths.Skip(1), (a, b) => b - a).DefaultIfEmpty(0).Min();
                    // Distance is sized to the depth spread plus 10 m; in the example, 15 + 10 =
                    // 25.
                    if (gap > bestGap + 0.01f) { bestGap = gap; best = yaw; atDistance = depths[depths.Count - 1] - depths[0] + 10; }
                }

                bool Blocked(Vector2 eye, Vector2 at) => crowns.Any(crown =>
                {
                    float t = Mathf.Clamp01(Vector2.Dot(crown - eye, at - eye) / (at - eye).sqrMagnitude);
                    return t * (at - eye).magnitude <= (at - eye).magnitude - 4 && ((eye + (at - eye) * t) - crown).magnitude < 3f;
                });
                // Scales back by 1.33 and keeps the result between 14 and most; 25 gives about
                // 18.8 m. If every heading was skipped, this starts from most × 1.33 and yaw stays
                // at -1.2.
                float distance = Mathf.Clamp(atDistance / 1.33f, 14, most);
                Log($"beside: camera heading {best:0.00} rad at {distance:0} m, {bestGap:0.0} m between plants across the frame");
                return (best, distance);
            }

            /// <summary> Framed on the dog, if she is being scripted. </summary>
            internal Vector2 BridgeAt()
            {
                // Falls back to focus whenever there is no active animal scene.
                return SiteAnimals.Active?.Scene?.Dog.position ?? focus;
            }

            internal bool IsBigMass(int i)
            {
                return roles[i].Item3 == "mass" && TreeGrowth(i) >= 4;
            }

            /// <summary>
            /// Returns null when the part's barks equal barks and its thuds are not below
            /// atLeastThuds. A missing thud count passes that test, while a missing bark count
            /// fails it; otherwise it returns a message with both counts.
            /// </summary>
            internal string BarkFailure(string part, int barks, int atLeastThuds)
            {
                var p = summary[part] as JObject;
                return !((int?)p?["bridgeThuds"] < atLeastThuds) && (int?)p?["bridgeBarks"] == barks
                    ? null : $"{part}: {p?["bridgeThuds"]} thuds and {p?["bridgeBarks"]} barks, {atLeastThuds} and {barks} wanted";
            }

            internal bool IsPlantedBeside(int i)
            {
                return roles[i].Item3 == "beside" && ids[i] != null;
            }

            /// <summary>
            /// Selects "mass" plants other than the one numbered single.
            /// </summary>
            internal bool IsMassButSingle(int i)
            {
                return i != single && roles[i].Item3 == "mass";
            }
        }
    }
}
