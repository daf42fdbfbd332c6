/*
 * Checks each plant view by drawing it at the finer and coarser detail levels and comparing the
 * images over the pixels the plant covers, and also measures what the interface ring elements cost
 * to draw. LevelColourViews walks every hour in the row, with the sun turned to two sides. For
 * each of these views it optionally warms up, then draws four passes and up to two extra probe
 * passes, and draws them all again if the scene reports a change. It then builds a pixel mask
 * against the ground pass and logs brightness, tint, spread and detail before checking them
 * against the row's limits. The method shares the level-size fields, the warm-up totals and the
 * tally with the rest of the class. LogRoundArtCost keeps two render recorders open while it runs
 * the same pass with the ring parts shown and then hidden.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Vegetation;
using Torlavex.Live;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator LevelColourViews(LevelColourRow row, string subject, Bounds bounds, float switchSize, string keepGroup, LevelColourTally tally, float radius = 0f, System.Action<float, Vector3> aim = null, LevelColourScene scene = null)
        {
            var camera = bootstrap.CameraController.GetComponent<Camera>();

            // `-levelColourSize WIDTHxHEIGHT` renders at another size.
            string sizeArg = LaunchArguments.Value("-levelColourSize");
            if (sizeArg != null)
            {
                var dims = sizeArg.Split('x');
                // The non-short-circuit & evaluates every operand, so the last part is read with
                // dims.Length - 1 rather than 1: a value without an x, such as "1280", parses the
                // same part twice and fails on Length without throwing. "1280x720" gives 1280 by
                // 720, and an empty value fails because it does not parse as a number.
                bool valid = dims.Length == 2 & int.TryParse(dims[0], out int width) & int.TryParse(dims[dims.Length - 1], out int height) && width > 0 && height > 0;
                Check(valid, $"-levelColourSize is WIDTHxHEIGHT ({sizeArg})");
                if (valid)
                {
                    levelColourWidth = width; levelColourHeight = height;
                }
            }

            bool frameLog = LaunchArguments.Has("-levelColourFrames"), saving = LaunchArguments.Has("-selfTestCaptures") && !frameLog;
            // The hour, the isolation of the subject's group and the settled drawings, with the traced box and the last drawing.
            var shot = new LevelColourShot { keepGroup = keepGroup, test = this, frameLog = frameLog, row = row, camera = camera, saving = saving };
            var span = radius > 0f ? radius : bounds.extents.magnitude;
            // Sets the distance at which the subject's span fills switchSize / margin of the half
            // view. With a span of 2 m, a 60° field of view (tan 30° ≈ 0.577), switchSize 0.1 and
            // margin 1, the distance is 2 / 0.0577 ≈ 34.6 m.
            float distance = span / (Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * switchSize / row.margin);
            shot.Isolate(true);
            var hours = row.hours ?? LevelColourHours;
            for (int i = 0; i < hours.Length; i++)
            {
                var hour = hours[i];
                shot.SetHour(hour);
                // Negating the sun's forward gives the direction toward the sun, and flatSun is
                // its horizontal part. With the sun straight overhead it normalizes to zero.
                var worldDown = -RenderSettings.sun.transform.forward;
                var flatSun = new Vector3(worldDown.x, 0f, worldDown.z).normalized;
                // Each hour is viewed twice, with the flat sun direction turned about the vertical
                // axis by LevelColourPlantElevation and then by 210°.
                foreach (var (sunSide, elevation) in new[] { ("sun-behind", LevelColourPlantElevation), ("sun-ahead", 210f) })
                {
                    var flatToSun = Quaternion.Euler(0f, elevation, 0f) * flatSun;
                    string view = $"{subject} {hour:0.0} h {sunSide}";
                    if (aim != null)
                    {
                        aim(distance, flatToSun);
                    }
                    else
                    {
                        // The yaw PI - atan2(x, z) turns the camera toward the rotated sun
                        // direction, so each sun side sees a different lit face of the bounds.
                        AimAt(bounds.center, distance, Mathf.PI - Mathf.Atan2(flatToSun.x, flatToSun.z));
                    }
                    string tag = $"levelcolour-{subject}-{hour:0.0}-{sunSide}";
                    const int SceneTries = 3;
                    Color32[] finer = null, coarser = null, again = null, ground = null, probe = null, oneSurface = null;
                    // This loop draws all the passes again, up to SceneTries times, while the
                    // scene reports a change. A null scene makes changed() null, so the loop ends
                    // after the first try.
                    for (int sceneTry = 1; ; sceneTry++)
                    {
                        if (scene != null)
                        {
                            yield return scene.clear();
                        }
                        yield return Frames(4);
                        yield return ExposureSettle.Until(camera, bootstrap.Lighting);
                        // The trace box is taken after the exposure settles, so the warm-up reads
                        // only this region of the settled view.
                        shot.traceBox = LevelColourBox(camera, bounds);
                        // The warm-up forces the finer level and runs frames until the image stops
                        // moving, so later passes do not measure a view that is still streaming in
                        // or fading.
                        if (row.warmUp)
                        {
                            VegetationRenderer.SetForcedLevel(row.finer);
                            int warmUpPace = LevelColourStillPace();
                            int warmUpTargetFrameRate = Application.targetFrameRate;
                            float warmUpTime = Time.unscaledTime;
                            if (warmUpPace > 0)
                            {
                                Application.targetFrameRate = warmUpPace;
                            }

                            int at = 0, stillFor = 0;
                            Color32[] still = null;
                            float stillSince = Time.unscaledTime;
                            bool held = false;
                            // A frame is read every LevelColourStillEvery frames, or every frame
                            // when frames are logged. A read that moves resets the stillness count
                            // and clock, and any other frame adds one. The view holds only on a
                            // read frame, after LevelColourStillFrames frames and
                            // LevelColourStillSeconds seconds without movement.
                            for (; at < LevelColourSettleMost && !held; at++)
                            {
                                shot.SetHour(hour);
                                bool read = frameLog || at % LevelColourStillEvery == 0;
                                var image = LevelColourFrame(camera, read, shot.traceBox);
                                if (read && (still == null || LevelColourMoved(image, still)))
                                {
                                    still = image;
                                    stillFor = 0;
                                    stillSince = Time.unscaledTime;
                                }
                                else
                                {
                                    stillFor++;
                                }
                                held = read && stillFor >= LevelColourStillFrames && Time.unscaledTime - stillSince >= LevelColourStillSeconds;
                                yield return null;
                            }

                            // The frame rate is restored before the forced level is cleared,
                            // whether or not the view held.
                            if (warmUpPace > 0)
                            {
                                Application.targetFrameRate = warmUpTargetFrameRate;
                            }
                            var waits = levelColourStillWaits;
                            // Adds to the running totals of warm-ups, frames waited and seconds
                            // spent.
                            levelColourStillWaits = (waits.Item1 + 1, waits.Item2 + at, waits.Item3 + Time.unscaledTime - warmUpTime);
                            VegetationRenderer.SetForcedLevel(null);
                            if (!held)
                            {
                                Debug.Log($"SelfTest: level colour {view}: the view did not hold still in {at} frames (LevelColourSettleMost)");
                            }
                            else if (frameLog)
                            {
                                Debug.Log($"SelfTest: level colour {view}: the view held still after {at - stillFor} frames");
                            }
                        }

                        // Passes run in a fixed order: finer, coarser, finer again, then finer
                        // with false, which serves as the ground for the mask and for every mean.
                        // The repeat pass is tagged only when frames are logged.
                        yield return shot.Shoot(row.finer, true, hour, tag + "-finer", view + " finer", row.warmUp ? 1 : 0);
                        finer = shot.drawn;
                        yield return shot.Shoot(row.coarser, true, hour, tag + "-coarser", view + " coarser", 0);
                        coarser = shot.drawn;
                        yield return shot.Shoot(row.finer, true, hour, frameLog ? tag + "-again" : null, view + " again", 0);
                        again = shot.drawn;
                        yield return shot.Shoot(row.finer, false, hour, tag + "-ground", view + " ground", 0);
                        ground = shot.drawn;

                        probe = null;
                        // Leaf cards are collected only when the row asks for the leaf-optics
                        // probe. Each material is stored with its _LeafPart value so that value
                        // can be put back afterwards.
                        var leafCards = row.probeLeafOptics
                            ? Resources.FindObjectsOfTypeAll<Material>()
                                .Where(m => m != null && m.shader != null && m.shader.name == "Torlavex/FlowerCard" && m.HasFloat("_LeafPart"))
                                .Select(m => (material: m, leafPart: m.GetFloat("_LeafPart")))
                                .ToList()
                            : new List<(Material material, float leafPart)>();
                        // The probe runs only when leaf optics are on globally and at least one
                        // card uses them. It draws the coarser level with _LeafPart zeroed on
                        // every card, then restores each saved value.
                        if (Shader.GetGlobalVector("_LeafOptics").x > 0.5f && leafCards.Any(c => c.leafPart > 0.5f))
                        {
                            foreach (var card in leafCards)
                            {
                                card.material.SetFloat("_LeafPart", 0f);
                            }
                            yield return shot.Shoot(row.coarser, true, hour, tag + "-probe", null, 0);
                            probe = shot.drawn;
                            foreach (var (material, leafPart) in leafCards)
                            {
                                material.SetFloat("_LeafPart", leafPart);
                            }
                        }

                        oneSurface = null;
                        // The one-surface pass runs only for card rows while spreading is on. It
                        // switches the global flag on for a single coarser draw and then sets it
                        // back to 0.
                        if (row.coarse == "card" && Shader.GetGlobalFloat(FlowerCopies.CardSpreadOffId) < 0.5f)
                        {
                            Shader.SetGlobalFloat(FlowerCopies.CardSpreadOffId, 1f);
                            yield return shot.Shoot(row.coarser, true, hour, tag + "-onesurface", null, 0);
                            oneSurface = shot.drawn;
                            Shader.SetGlobalFloat(FlowerCopies.CardSpreadOffId, 0f);
                        }

                        string changed = scene?.changed();
                        if (changed == null)
                        {
                            break;
                        }
                        if (sceneTry >= SceneTries)
                        {
                            Debug.Log($"SelfTest: level colour {view}: {changed} during the drawings in each of {sceneTry} tries: measured as drawn (LevelColourSceneTries)");
                            break;
                        }
                        Debug.Log($"SelfTest: level colour {view}: {changed} during the drawings, so they are drawn again (try {sceneTry + 1} of {SceneTries})");
                    }

                    // The mask is built against the ground pass over a freshly taken box. The
                    // probe image may be null when no probe pass ran.
                    var mask = LevelColourMask(ground, LevelColourBox(camera, bounds), new[] { finer, coarser, probe });
                    int pixels = mask.Count(m => m);
                    // The key joins the quality tier and the view name, and it selects the
                    // per-view exceptions below.
                    string key = (QualityTier.Current == QualityTier.Tier.Mobile ? "mobile" : "desktop") + " " + view;
                    // Views listed in LevelColourOwnFloor use their own minimum pixel count, and
                    // every other view uses 50.
                    int floor = LevelColourOwnFloor.TryGetValue(key, out int ownFloor) ? ownFloor : 50;
                    // Views listed in LevelColourYoungSmall only need to draw at least one pixel
                    // below 50. At 50 or more, the log says the row is no longer needed.
                    if (LevelColourYoungSmall.TryGetValue(key, out int oldMain))
                    {
                        if (pixels < 50)
                        {
                            Check(pixels > 0, $"{view}: the {row.family} still draws under the floor ({pixels} pixels, {distance:0.0} m; LevelColourYoungSmall)");
                            Debug.Log($"SelfTest: level colour {view}: the {row.family} shows ({pixels} pixels, {distance:0.0} m), allowed under the floor of 50 (old main {oldMain} pixels; LevelColourYoungSmall)");
                        }
                        else
                        {
                            Debug.Log($"SelfTest: level colour {view}: the {row.family} draws {pixels} pixels, at or over the floor of 50: its LevelColourYoungSmall row can go");
                        }
                    }
                    else
                    {
                        Check(pixels >= floor, $"{view}: the {row.family} shows ({pixels} pixels, {distance:0.0} m)" + (floor < 50 ? $", at or over its own floor of {floor} (LevelColourOwnFloor)" : ""));
                    }

                    // Measuring is skipped when the mask is under the floor, so a young-small view
                    // under 50 pixels is only checked for showing.
                    if (pixels >= floor)
                    {
                        var (finerColour, finerCovers) = LevelColourMean(finer, mask, ground);
                        var (coarserColour, coarserCovers) = LevelColourMean(coarser, mask, ground);
                        var againColour = LevelColourMean(again, mask, ground).Item1;
                        // Brightness is relative, so +0.05 is logged as +5.0 %. The repeat of the
                        // finer level sets the noise level the coarser comparison is read against.
                        float brighter = LevelColourBrighter(coarserColour, finerColour);
                        float againBrighter = LevelColourBrighter(againColour, finerColour);
                        float tint = LevelColourTint(coarserColour, finerColour);
                        // The both mask keeps pixels where the finer and coarser images each
                        // differ from the ground. This compares brightness only where the two
                        // levels overlap.
                        var both = new bool[mask.Length];
                        for (int p = 0; p < mask.Length; p++)
                        {
                            both[p] = mask[p] && LevelColourDiffers(finer[p], ground[p]) && LevelColourDiffers(coarser[p], ground[p]);
                        }
                        int bothPixels = both.Count(m => m);
                        float bothBrighter = bothPixels == 0 ? 0f : LevelColourBrighter(LevelColourMean(coarser, both, ground).Item1, LevelColourMean(finer, both, ground).Item1);
                        var (finerSpread, finerDetail) = LevelColourTexture(finer, mask, ground);
                        var (coarserSpread, coarserDetail) = LevelColourTexture(coarser, mask, ground);
                        var position = camera.transform.position;
                        Debug.Log($"SelfTest: level colour {view}: camera ({position.x:0.0}, {position.y:0.0}, {position.z:0.0}), {distance:0.0} m; {pixels} pixels, level {row.finer} covers {finerCovers}, level {row.coarser} {coarserCovers};"
                            + $" linear colour {row.finer} ({finerColour.r:0.0000}, {finerColour.g:0.0000}, {finerColour.b:0.0000}), {row.coarser} ({coarserColour.r:0.0000}, {coarserColour.g:0.0000}, {coarserColour.b:0.0000});"
                            + $" {row.coarse} brightness {100f * brighter:+0.0;-0.0} %, tint {tint:0.000}; level {row.finer} drawn again {100f * againBrighter:+0.0;-0.0} %;"
                            + $" on the {bothPixels} pixels both cover {100f * bothBrighter:+0.0;-0.0} %;"
                            + $" spread {Ratio(coarserSpread, finerSpread):0.00}, detail {Ratio(coarserDetail, finerDetail):0.00}");

                        bool measurable = true;
                        // Views in LevelColourYoungNotMeasurable are judged on brightness and tint
                        // only when the finer level covers 20 or more pixels.
                        if (LevelColourYoungNotMeasurable.Contains(key))
                        {
                            measurable = finerCovers >= 20;
                            Debug.Log(measurable
                                ? $"SelfTest: level colour {view}: level {row.finer} covers {finerCovers} pixels, at or over 20: its LevelColourYoungNotMeasurable row can go"
                                : $"SelfTest: level colour {view}: not measurable, level {row.finer} covers {finerCovers} of the view's {pixels} pixels (under 20; LevelColourYoungNotMeasurable), so its brightness and tint are not judged");
                        }

                        // The finer level must agree with itself within 3 % whether or not the
                        // view is measurable.
                        Check(Mathf.Abs(againBrighter) <= 0.03f, $"{view}: level {row.finer} drawn twice agrees ({100f * againBrighter:+0.0;-0.0} %, limit 3 %)");
                        if (measurable)
                        {
                            Check(brighter <= row.mostBrighter && brighter >= -row.mostDarker, $"{view}: the {row.coarse} is as bright as level {row.finer} ({100f * brighter:+0.0;-0.0} %, limits +{100f * row.mostBrighter:0} % and -{100f * row.mostDarker:0} %)");
                            Check(tint <= row.mostTint, $"{view}: the {row.coarse} has level {row.finer}'s colour (chromaticity moved {tint:0.000}, limit {row.mostTint:0.000})");
                        }
                        if (row.mustDiffer)
                        {
                            // The coarser level must change at least 1 % of the masked pixels.
                            // With 400 pixels, that means 4 of them.
                            int changedPixels = 0;
                            for (int p = 0; p < mask.Length; p++)
                            {
                                if (mask[p] && LevelColourDiffers(finer[p], coarser[p]))
                                {
                                    changedPixels++;
                                }
                            }
                            Check(changedPixels * 100 >= pixels, $"{view}: the {row.coarse} draws, not level {row.finer} again ({changedPixels} of {pixels} pixels change)");
                        }
                        // Counts the view as compared even when only the repeat check ran.
                        tally.compared++;

                        if (oneSurface != null)
                        {
                            var oneColour = LevelColourMean(oneSurface, mask, ground).Item1;
                            float oneBoth = bothPixels == 0 ? 0f : LevelColourBrighter(LevelColourMean(oneSurface, both, ground).Item1, LevelColourMean(finer, both, ground).Item1);
                            Debug.Log($"SelfTest: level colour {view}, cards lit as one surface (-cardSpread off): brightness {100f * LevelColourBrighter(oneColour, finerColour):+0.0;-0.0} %,"
                                + $" tint {LevelColourTint(oneColour, finerColour):0.000}; on the pixels both cover {100f * oneBoth:+0.0;-0.0} %");
                        }
                        if (probe != null)
                        {
                            var probeColour = LevelColourMean(probe, mask, ground).Item1;
                            float probeBrighter = LevelColourBrighter(probeColour, finerColour);
                            float probeTint = LevelColourTint(probeColour, finerColour);
                            Debug.Log($"SelfTest: level colour {view}, cards without leaf optics: brightness {100f * probeBrighter:+0.0;-0.0} %, tint {probeTint:0.000}");
                            // A probe outside the row's limits does not fail a check. It adds the
                            // view to the tally's caught list instead.
                            if (probeBrighter > row.mostBrighter || probeBrighter < -row.mostDarker || probeTint > row.mostTint)
                            {
                                tally.caught.Add(view);
                            }
                        }
                    }
                }
            }

            // Ends the forced-hour mode and hands lighting back to the world hour.
            shot.Isolate(false);
            bootstrap.Lighting?.FollowWorldHour();
        }

        private IEnumerator LogRoundArtCost()
        {
            // Both recorders keep one sample, summed over each frame, and they stay open across
            // both passes. The nested finally blocks dispose them in reverse order of start.
            var drawCalls = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "Draw Calls Count", 1, Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame | Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached);
            try
            {
                var setPass = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "SetPass Calls Count", 1, Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame | Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached);
                // Logs the mean draw and set-pass calls of thirty frames.
                IEnumerator ShadowPass(string what)
                {
                    long calls = 0, passes = 0;
                    for (int frame = 0; frame < 30; frame++)
                    {
                        yield return null;
                        calls += drawCalls.LastValue;
                        passes += setPass.LastValue;
                    }
                    Debug.Log($"SelfTest: round art {what}: {calls / 30} draw calls, {passes / 30} set-pass calls a frame");
                }
                try
                {
                    var root = bootstrap.Interface.InterfaceRoot;
                    // An element with both classes appears twice in the list, but its saved
                    // display is the same in both places, so restoring it twice gives the same
                    // result.
                    var parts = root.Query(className: "round-leaf").ToList().Concat(root.Query(className: "round-paint").ToList()).ToList();
                    // The saved displays are indexed like parts, so the finally block can put each
                    // element's display back exactly as it was.
                    var saved = parts.Select(part => part.style.display).ToList();
                    try
                    {
                        // The two passes differ only in whether the ring parts are displayed.
                        yield return ShadowPass("with leaves and rings");
                        foreach (var part in parts) part.style.display = DisplayStyle.None;
                        yield return ShadowPass("without them");
                    }
                    finally
                    {
                        for (int i = 0; i < parts.Count; i++) parts[i].style.display = saved[i];
                    }
                    // Waits three frames after the displays are restored, before the recorders are
                    // disposed.
                    yield return Frames(3);
                }
                finally
                {
                    setPass.Dispose();
                }
            }
            finally
            {
                drawCalls.Dispose();
            }
        }
    }
}
