/*
 * Runs two self-test coroutines that report through Check and the log. The lesson check moves the
 * camera over a hex at the same height above ground. It waits for the tutorial card to record a
 * move for the seeds page, then checks the gold link lines and saves a capture. The colour check
 * plants one species copy at a time at a single spot and aims a camera it has taken over at
 * distances set by each detail switch. It passes every switch to LevelColourViews with colour
 * limits and a shared tally, and restores the camera, light, frame pacing and animals at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Guides the camera to the hex at the lift its target already has, waits for the lesson
        /// paper to move for the seeds page and checks that move, or logs that the paper stood aside
        /// with no move. Then checks that a gold line runs from the paper to a hex clear of it and
        /// saves a capture.
        /// </summary>
        IEnumerator LessonSlideChecks(string when, SiteData.Cell hex)
        {
            Hud hud = bootstrap.Interface;
            var camera = bootstrap.CameraController;
            string page = "seeds:0";
            // If a move for this page is already recorded, the coroutine ends here, with no checks
            // and no capture.
            if (hud.LessonViewMoveForTest is { } first && first.Item1 == page)
            {
                yield break;
            }
            // the lift the camera's target has over the ground here
            (float fx, float fz) = SiteFrame.FromUnity(camera.Target);
            // The camera target's height above the ground, clamped to 0–6, is kept at the new hex.
            // A target 2 m above ground stays 2 m above the ground at the hex, even if the ground
            // there is higher.
            float lift = Mathf.Clamp(camera.Target.y - bootstrap.GroundY(fx, fz), 0f, 6f);
            camera.GuideTo(SiteFrame.ToUnity(hex.x, bootstrap.GroundY(hex.x, hex.z) + lift, hex.z), 26f, camera.Pitch, camera.Yaw, 0.2f);
            yield return WaitFor(() => hud.LessonViewMoveForTest is { } ready && ready.Item1 == page, 5f);
            // The result of WaitFor is not used, so the move is read again to find out whether it
            // arrived or the wait ran out.
            if (hud.LessonViewMoveForTest is { } due && due.Item1 == page)
            {
                LessonMoveChecks(when, page);
            }
            else
            {
                Debug.Log($"SelfTest: {when}: with the hex in the middle of a close view, the paper stood aside with no move ({hud.TeachHexGapForTest?.ToString() ?? "no box"}; the paper {hud.TeachCardForTest?.worldBound}).");
            }
            yield return WaitFor(() => hud.TeachCardForTest != null, 2f);
            // With no card, this is a zero Rect, which only appears in the message.
            Rect paperAfter = hud.TeachCardForTest?.worldBound ?? default;
            int reaching = hud.TeachGapsForTest.Count(gap => !gap.Overlaps(paperAfter));
            // Both are needed: at least one line drawn, and at least one gap that lies clear of
            // the card.
            Check(
                hud.TeachLinesForTest >= 1 && reaching >= 1,
                $"{when}: after the slide a gold line runs from the paper to the hex beside it ({hud.TeachLinesForTest} lines, {reaching} of {hud.TeachGapsForTest.Count} gaps clear of the paper {paperAfter})");
            yield return SaveTutorialCapture("teach-7-seeds-slide");
        }

        /// <summary>
        /// Plants each baked species of the level colour families (or those listed with
        /// <c>-levelColourSpecies</c>) at one spot, lets the view settle and compares the pictures on
        /// either side of each of its level switches. Then it checks that every family and level was
        /// compared, and gives back the camera, the frame pacing and the animals.
        /// </summary>
        IEnumerator LevelColourPlantsTest()
        {
            float offlineUntil = Time.realtimeSinceStartup + OfflineStartSeconds;
            // Polls each frame until the world, plants and camera controller exist, or the offline
            // deadline passes.
            while ((bootstrap.View?.World == null || bootstrap.Vegetation == null || bootstrap.CameraController == null)
                && Time.realtimeSinceStartup < offlineUntil) yield return null;
            bool csv = bootstrap.View?.World != null && bootstrap.Vegetation != null && bootstrap.CameraController != null;
            Check(csv, "the site and its plants loaded");
            // A failed load stops here, before the animals, light or pacing are changed, so
            // nothing needs restoring.
            if (!csv) { yield break; }
            yield return SetAnimalsFrozen(true, "level colour");
            LevelColourLight light = new LevelColourLight();
            yield return HoldLevelColourLight(light);

            int savedRate = Application.targetFrameRate;
            int savedVsync = QualitySettings.vSyncCount;
            int pacedAt = LevelColourPlantsTarget(LaunchArguments.Value("-targetFps"), LevelColourPlantsRate);
            Application.targetFrameRate = pacedAt;
            // Unity ignores targetFrameRate while vSync is on, so vSync is turned off for the run.
            // Both values are put back near the end.
            QualitySettings.vSyncCount = 0;
            Debug.Log(PowerBudget.Active
                ? $"SelfTest: level colour, the power budget keeps pacing the frames of this run (the frame-rate target was {savedRate})"
                : pacedAt > 0
                    ? $"SelfTest: level colour, frames at {pacedAt} a second (the frame-rate target was {savedRate}, vSyncCount {savedVsync})"
                    : $"SelfTest: level colour, frames uncapped (the frame-rate target was {savedRate}, vSyncCount {savedVsync})");
            // Resets the still-view counters so that the closing log counts only this run.
            levelColourStillWaits = default;
            int frame = Time.frameCount;
            float seconds = Time.realtimeSinceStartup;

            Camera camera = bootstrap.CameraController.GetComponent<Camera>();
            float fov = camera.fieldOfView, nearClip = camera.nearClipPlane;
            bool camerasWere = bootstrap.CameraController.enabled;
            // A disabled controller gets no updates, so only Aim places the camera. The earlier
            // enabled state comes back afterwards.
            bootstrap.CameraController.enabled = false;
            Vector2 place = new Vector2(150f, -150f);
            string placeArgument = LaunchArguments.Value("-captureTreesAt");
            if (placeArgument != null)
            {
                string[] parts = placeArgument.Split(',');
                // The non-short-circuit & always runs both parses, so x and z are always assigned.
                // Split gives at least one part, so both indexes are valid. With "150", both
                // parses read "150", but the length test makes parsed false. With "12.5,-40",
                // place becomes (12.5, -40).
                bool parsed = parts.Length == 2
                    & float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    & float.TryParse(parts[parts.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z);
                Check(parsed, $"-captureTreesAt is x,z ({placeArgument})");
                if (parsed)
                {
                    place = new Vector2(x, z);
                }
            }

            (string family, string[] ids)[] families = LevelColourPlantFamilies;
            string listed = LaunchArguments.Value("-levelColourSpecies");
            if (listed != null && listed.Length > 0)
            {
                // A listed set replaces every family with one family named "listed", and empty
                // entries are dropped: "oak,,pine" gives oak and pine.
                families = new[] { ("listed", listed.Split(',').Where(id => id.Length > 0).ToArray()) };
            }
            bool young = LaunchArguments.Has("-levelColourYoung");
            bool farOnly = LaunchArguments.Has("-levelColourFarOnly");
            Dictionary<string, LevelColourTally> tallies = new Dictionary<string, LevelColourTally>();

            foreach ((string family, string[] ids) in families)
            {
                foreach (string id in ids)
                {
                    VegetationSpecies plant = VegetationSpecies.Load(VegetationSpecies.PlantKey(id));
                    bool baked = plant != null && plant.variants.Count > 0;
                    Check(baked, $"{family} {id} is baked");
                    // A species that fails to load or has no variants fails its check and is
                    // skipped; the run goes on.
                    if (!baked) continue;
                    int stageCount = plant.variants[LodCheckCapture.Variant(plant)].stages.Count;
                    // With -levelColourYoung, up to three early stages are run: 5 stages give 0, 1
                    // and 2. Otherwise a single null age leaves the choice of stage to
                    // LodCheckCapture.Add.
                    int?[] ages = young
                        ? Enumerable.Range(0, Mathf.Min(3, stageCount - 1)).Select(stage => (int?)stage).ToArray()
                        : new int?[1];
                    foreach (int? age in ages)
                    {
                        var copy = LodCheckCapture.Add(bootstrap, plant, place, age);
                        // This local function captures this copy, along with the saved field of
                        // view and near clip, for use by LevelColourViews.
                        void Aim(float distance, Vector3 from) => new LodAim { copy = copy, lens = new LodLens { camera = camera, fov = fov, nearClip = nearClip } }.Aim(distance, from);

                        int levels = plant.variants[copy.variant].stages[copy.stage].lods.Count;
                        // Only stages before the last get a suffix. With 4 stages, index 1 becomes
                        // " stage 2", and the last stage has none. The same text forms the keys of
                        // the known-limits table.
                        string stageName = copy.stage < copy.stages - 1 ? $" stage {copy.stage + 1}" : "";
                        // The box starts at the first corner with zero size. Starting from a
                        // default Bounds would pull the origin into the box.
                        Bounds bounds = new Bounds(copy.corners[0], Vector3.zero);
                        foreach (Vector3 corner in copy.corners)
                        {
                            bounds.Encapsulate(corner);
                        }
                        Debug.Log($"SelfTest: level colour, {family} {id}: variant {copy.variant}, stage {copy.stage + 1} of {copy.stages}, {levels} mesh levels, radius {copy.radius:0.00} m,"
                            + " switches " + string.Join(", ", copy.switches.Select(s => s.ToString("0.####", CultureInfo.InvariantCulture))));
                        yield return Frames(4);

                        if (copy.switches.Length != 0)
                        {
                            // This distance makes radius / (distance × tan(fov/2)) equal the first
                            // switch value. For example, with a 60° field of view, radius 2 and
                            // switch 0.5, the distance is 2 / (0.577 × 0.5) ≈ 6.93 m.
                            Aim(copy.radius / (Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * copy.switches[0]), Vector3.back);
                            for (int wait = 0; wait < 120; wait++)
                            {
                                LevelColourFrame(camera, false, null);
                                yield return null;
                            }
                        }

                        int from, to;
                        // A full run compares every switch. The young and far-only runs compare
                        // only the last level's switch, against the impostor.
                        if (!(young | farOnly))
                        {
                            from = 0;
                            to = copy.switches.Length;
                        }
                        else
                        {
                            from = levels - 1;
                            // With 3 levels and 3 switches, only level 2 is compared. With 2
                            // switches, from and to are both 2, so the loop is skipped and the
                            // next line logs why.
                            to = Mathf.Min(levels, copy.switches.Length);
                        }
                        if ((young | farOnly) && copy.switches.Length < levels)
                        {
                            Debug.Log($"SelfTest: level colour, {id}{stageName}: no far picture at this stage");
                        }

                        for (int level = from; level < to; level++)
                        {
                            // With 3 levels, the coarse side of levels 0, 1 and 2 is named "level
                            // 1", "level 2" and "impostor".
                            string coarse = level + 1 >= levels ? "impostor" : $"level {level + 1}";
                            LevelColourRow row = new LevelColourRow
                            {
                                family = family,
                                coarse = coarse,
                                finer = level,
                                coarser = level + 1,
                                switchIndex = level,
                                margin = 1f,
                                settle = 12,
                                warmUp = true,
                                mustDiffer = true,
                                hours = LevelColourPlantHours,
                                mostBrighter = 0.1f,
                                mostDarker = 0.1f,
                                mostTint = 0.02f,
                            };
                            string tier = QualityTier.Current == QualityTier.Tier.Mobile ? "mobile" : "desktop";
                            // Known limits can only raise the default limits through Max, never
                            // lower them. A key looks like "desktop oak stage 2 s1".
                            if (LevelColourPlantKnown.TryGetValue($"{tier} {id}{stageName} s{level}", out (float brighter, float darker, float tint) known))
                            {
                                row.mostBrighter = Mathf.Max(row.mostBrighter, known.brighter);
                                row.mostDarker = Mathf.Max(row.mostDarker, known.darker);
                                row.mostTint = Mathf.Max(row.mostTint, known.tint);
                                Debug.Log($"SelfTest: level colour, {tier} {id}{stageName} s{level} jumps more than the target today: its limits are +{ShotPanSpeed * row.mostBrighter:0} %, -{ShotPanSpeed * row.mostDarker:0} %, {row.mostTint:0.000}");
                            }
                            // Tallies are keyed by family and coarse level and shared across
                            // species and ages. The final checks therefore need only one
                            // comparison per pair.
                            string tallyKey = $"{family} {coarse}";
                            if (!tallies.TryGetValue(tallyKey, out LevelColourTally tally))
                            {
                                tallies[tallyKey] = tally = new LevelColourTally();
                            }
                            yield return LevelColourViews(row, $"{id}{stageName} s{level}", bounds, copy.switches[level], copy.group, tally, copy.radius, Aim, null);
                        }

                        // Each copy is removed before the next age or species, so only one copy
                        // stands at the spot at a time.
                        bootstrap.Vegetation.Remove(copy.handle);
                        yield return Frames(4);
                    }
                }
            }

            if (farOnly)
            {
                // A far-only run fails if no switch at all reached a far picture.
                Check(tallies.Count > 0, $"-levelColourFarOnly compared a far picture ({tallies.Count} switches)");
            }
            // Each family and coarse level that was tallied must have compared at least one view.
            foreach ((string name, LevelColourTally tally) in tallies)
            {
                Check(tally.compared > 0, $"some {name} was compared ({tally.compared} views)");
            }

            camera.fieldOfView = fov;
            camera.nearClipPlane = nearClip;
            bootstrap.CameraController.enabled = camerasWere;
            ReleaseLevelColourLight(light);
            // The light is handed back before the pacing is read and restored, and the animals are
            // unfrozen last.
            int paced = LevelColourStillPace();
            (int stillViews, int stillFrames, float stillSeconds) = levelColourStillWaits;
            Debug.Log($"SelfTest: level colour, the run drew {Time.frameCount - frame} frames in {Time.realtimeSinceStartup - seconds:0.0} s; "
                + $"its still-view waits {stillFrames} frames in {stillSeconds:0.0} s over {stillViews} views, "
                + (paced > 0 ? $"paced at {paced} a second" : Application.targetFrameRate > 0 ? $"at the run's {Application.targetFrameRate} a second" : "not paced"));
            Application.targetFrameRate = savedRate;
            QualitySettings.vSyncCount = savedVsync;
            yield return SetAnimalsFrozen(false, "level colour");
        }

    }
}
