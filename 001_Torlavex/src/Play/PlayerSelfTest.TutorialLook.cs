/*
 * Drives a coroutine self-test of the first tutorial's look over several forced hours. It waits
 * for the tutorial, frames the camera on the marked hexes and checks their pulsing count in two
 * passes per hour. It then selects a small yard ring and clears it again, and finally drives the
 * sun-shower sky with a pinned day's weather. Each stage overrides test hooks on the overlay,
 * lighting and climate, and restores them before the next stage reads them. Every stage yields
 * nested coroutines and records screenshots named by profile, hour label and pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator TutorialLookTest()
        {
            var controller = this.bootstrap.Controller;
            var overlay = this.bootstrap.SelectionMarks;
            var camera = this.bootstrap.CameraController;
            var lighting = this.bootstrap.Lighting;
            var site = this.bootstrap.Site;
            // The profile tags every screenshot name; without the launch argument a 1920x1080
            // window gives "desktop-1920x1080".
            var profile = LaunchArguments.Value("-phoneProfile") ?? $"desktop-{Screen.width}x{Screen.height}";
            var touch = InterfaceLayout.PhoneOrTablet;
            // Wait for the tutorial to start.
            var arriving = Time.realtimeSinceStartup + LevelColourPlantElevation;
            while (controller.Tutorial == null && Time.realtimeSinceStartup < arriving)
            {
                yield return null;
            }
            var firstTutorial = controller.Tutorial;
            Check(firstTutorial != null && !firstTutorial.IsSoldera, "tutorial 1 runs on this site");
            // Later steps dereference the tutorial and the lighting, so the test stops here if
            // either is missing; the check above has already recorded the failure.
            if (controller.Tutorial == null || lighting == null)
            {
                yield break;
            }
            Debug.Log($"SelfTest: tutorial look, {profile}, window {Screen.width}x{Screen.height}, touch {touch}, " +
                      $"tier {QualityTier.Current}");
            // The same hour list drives the marks pass and the selection pass.
            var hours = new float[] { 7.5f, FootstepsWalkSeconds, 16.5f, 19.5f };
            yield return SettleFrames(6);
            yield return Frames(10);
            // Ids that the site cannot resolve are dropped, so the count checked below only covers
            // real cells.
            var marked = overlay.TutorialGuideHexes
                .Select(id => site.CellsByIndex.TryGetValue(id, out var c) ? c : null).Where(c => c != null).ToList();
            Check(marked.Count > 0, $"step 6 marks hexes to raze ({marked.Count})");
            if (marked.Count > 0)
            {
                // The camera aims at the centroid of the marked cells; cells at x 10 and 14 give x
                // 12.
                var x = marked.Average(c => c.x);
                var z = marked.Average(c => c.z);
                var at = Torlavex.World.SiteFrame.ToUnity(x, bootstrap.GroundY(x, z), z);
                // The yaw is captured once, so every hour is framed from the same heading.
                var yaw = camera.Yaw;
                foreach (var hour in hours)
                {
                    ForceLook(hour);
                    camera.Frame(at, touch ? 34f : LevelColourPlantElevation, WallStartMeters, yaw);
                    // Each hour gets two passes: the count is checked only on the second, and the
                    // shots are named "before" and "after".
                    foreach (var firstLook in new bool[] { true, false })
                    {
                        yield return AwaitPulsingCount(firstLook);
                        if (!firstLook)
                        {
                            // Every marked hex must be pulsing; one fewer pulsing hex fails the
                            // check.
                            Check(overlay.TutorialPulsingHexes == marked.Count,
                                $"marks at {HourLabel(hour)}: {overlay.TutorialPulsingHexes} hexes");
                        }
                        yield return Shot($"tlook-{profile}-marks-{HourLabel(hour)}-{(firstLook ? "before" : "after")}");
                    }
                }
                // Diagnostics run only with this launch flag, and they add hour 23 to the list.
                if (LaunchArguments.Has("-tutorialLookDiag"))
                {
                    var ringStyle = overlay.GuideRingMaterialForTest;
                    foreach (var hour in new float[] { 7.5f, FootstepsWalkSeconds, 16.5f, 19.5f, 23f })
                    {
                        ForceLook(hour);
                        camera.Frame(at, touch ? 34f : LevelColourPlantElevation, WallStartMeters, yaw);
                        foreach (var breath in new float[] { 0f, 1f })
                        {
                            // The breath is pinned at 0 and then at 1, so both extremes of the
                            // pulse are logged and shot at each hour.
                            SelectionOverlay.GuideBreathForTest = breath;
                            yield return AwaitPulsingCount(false);
                            // Invariant formatting keeps dots as decimal separators in any locale;
                            // a missing ring material logs -1 in place of its values.
                            Debug.Log(FormattableString.Invariant($"SelfTest: tutorial look diag {HourLabel(hour)} breath {breath:0}: ") + FormattableString.Invariant(
                                $"sun {lighting.SunElevation:0.0} deg, exposure {lighting.Exposure:0.000} (shader {Shader.GetGlobalFloat("_TorlavexExposure"):0.000}), ") + FormattableString.Invariant(
                                $"display scale {overlay.DisplayScale:0.000}, day curve {Shader.GetGlobalVector("_TorlavexDayCurve")}, ") + FormattableString.Invariant(
                                $"night {Shader.GetGlobalFloat("_TorlavexNight"):0.00}, morning {Shader.GetGlobalFloat("_TorlavexMorning"):0.00}, ") + FormattableString.Invariant(
                                $"twilight {Shader.GetGlobalFloat("_TorlavexTwilight"):0.00}, ring base {(ringStyle != null ? ringStyle.GetVector("_BaseColor").x : -1f):0.000}, ") + FormattableString.Invariant(
                                $"opacity {(ringStyle != null ? ringStyle.GetFloat("_Opacity") : -1f):0.00}, hidden {(ringStyle != null ? ringStyle.GetFloat("_Hidden") : -1f):0.00}"));
                            yield return Shot($"tlook-{profile}-diag-{HourLabel(hour)}-b{breath:0}");
                        }
                        if (ringStyle != null)
                        {
                            // The ring's debug passes, then the same ring unhidden.
                            ringStyle.SetFloat("_Debug", 1f);
                            yield return Frames(5);
                            yield return Shot($"tlook-{profile}-diag-{HourLabel(hour)}-passes");
                            ringStyle.SetFloat("_Debug", 0f);
                            // The hidden values are saved before they are overridden and restored
                            // after the shot, so later hours start from the material's own
                            // settings.
                            var hiddenWas = ringStyle.GetFloat("_Hidden");
                            var hiddenTintWas = ringStyle.GetFloat("_HiddenTint");
                            ringStyle.SetFloat("_Hidden", 1f);
                            ringStyle.SetFloat("_HiddenTint", 0f);
                            yield return Frames(5);
                            yield return Shot($"tlook-{profile}-diag-{HourLabel(hour)}-b1-unhidden");
                            ringStyle.SetFloat("_Hidden", hiddenWas);
                            ringStyle.SetFloat("_HiddenTint", hiddenTintWas);
                        }
                        // The same marks with full day gain.
                        var dayGainWas = SiteLighting.Look.dayGain;
                        SiteLighting.Look.dayGain = 1f;
                        lighting.Apply();
                        yield return AwaitPulsingCount(false);
                        yield return Shot($"tlook-{profile}-diag-{HourLabel(hour)}-b1-flat");
                        SiteLighting.Look.dayGain = dayGainWas;
                        lighting.Apply();
                    }
                    // Null hands the breath back from the pinned value.
                    SelectionOverlay.GuideBreathForTest = null;
                    yield return AwaitPulsingCount(false);
                }
            }
            yield return SettleFrames(8);
            // The yard's hex nearest the fair's.
            var yard = (controller.Tutorial.Site.yard ?? new List<string>())
                .Select(id => site.CellsByIndex.TryGetValue(id, out var c) ? c : null).Where(c => c != null).ToList();
            // Distance is measured in site x/z from (50, 92); a hex at (53, 96) is 5 away. An
            // empty yard gives null, which the check reports.
            var hex = yard.OrderBy(c => new Vector2(c.x - 50f, c.z - 92f).magnitude).FirstOrDefault();
            Check(hex != null, "a yard hex to select");
            if (hex != null)
            {
                // Radius-1 brush around the hex, trimmed to yard cells so the selection never
                // leaves the yard.
                var ringCells = HexSelection.Brush(hex, 1, site).Where(c => yard.Contains(c)).ToList();
                var at = Torlavex.World.SiteFrame.ToUnity(hex.x, bootstrap.GroundY(hex.x, hex.z), hex.z);
                var yaw = camera.Yaw;
                foreach (var hour in hours)
                {
                    ForceLook(hour);
                    camera.Frame(at, SwayPopLimit, 0.75f, yaw);
                    // Replacing with the ring selects it; the call below replaces it with an empty
                    // set, which clears it before the ground shot.
                    controller.ApplySelection(ringCells.Select(c => c.index), SiteController.SelectOp.Toggle, true);
                    foreach (var firstLook in new bool[] { true, false })
                    {
                        yield return AwaitPulsingCount(firstLook);
                        yield return Shot($"tlook-{profile}-select-{HourLabel(hour)}-{(firstLook ? "before" : "after")}");
                    }
                    controller.ApplySelection(new string[0], SiteController.SelectOp.Toggle, true);
                    yield return Frames(20);
                    yield return Shot($"tlook-{profile}-select-{HourLabel(hour)}-ground");
                }
            }
            // The sun-shower sky: the shower falls under light cover, then the rainbow stands.
            GroundMarks.PreviousColoursForTest = false;
            overlay.ForceLook(null);
            overlay.RebuildMarksForTest();
            var climate = lighting.Seasons;
            Check(climate != null && climate.Live, "the site has a calendar and a climate");
            if (climate != null && climate.Live)
            {
                Check(climate.SunShowers, "tutorial 1 asks for the sun-shower sky");
                // The day's weather is pinned so every hour of the sky stage sees the same day.
                climate.TodayForTest = new Rain.Weather(true, 900, true);
                // Without a yard hex, the first project cell anchors the framing.
                var hexAt = hex ?? site.ProjectCells.First();
                var at = Torlavex.World.SiteFrame.ToUnity(hexAt.x, bootstrap.GroundY(hexAt.x, hexAt.z), hexAt.z);
                foreach (var hour in new float[] { FootstepsWalkSeconds, 15.5f, 16.5f })
                {
                    ForceLook(hour);
                    foreach (var shower in new bool[] { true, false })
                    {
                        // The first pass turns sun showers off ("before") and the second turns
                        // them on ("after").
                        climate.SunShowersForTest = !shower;
                        lighting.Apply();
                        yield return new WaitForSecondsRealtime(2f);
                        // Apply runs again after the two real seconds so the lighting reflects the
                        // climate as it stands after the wait.
                        lighting.Apply();
                        // Look away from the sun, where the rainbow stands.
                        var sunForward = RenderSettings.sun != null ? RenderSettings.sun.transform.forward : Vector3.forward;
                        // The heading of the reversed sun forward vector in the x/z plane, in
                        // radians from +z toward +x; with no sun it comes from -z.
                        var sunYaw = Mathf.Atan2(-sunForward.x, -sunForward.z);
                        camera.Frame(at, OfflineStartSeconds, 0.12f, sunYaw);
                        yield return Frames(SwayMaskLayer);
                        yield return new WaitForSecondsRealtime(0.5f);
                        Debug.Log(FormattableString.Invariant(
                            $"SelfTest: tutorial look sky {HourLabel(hour)} {(shower ? "before" : "after")}: ") + FormattableString.Invariant(
                            $"shower {climate.Shower01:0.00}, cover {climate.Cover01:0.00}, shower cover {climate.ShowerCover01:0.00}, ") + FormattableString.Invariant(
                            $"rainbow {climate.Rainbow01:0.00}, sun shower {climate.SunShowerSky}"));
                        // Exact float comparison holds because the loop array holds the same
                        // literal.
                        if (!shower && hour == 15.5f)
                        {
                            Check(climate.Shower01 > 0.9f && climate.ShowerCover01 < SwayCalmLevel && climate.Cover01 <= 0.26f,
                                "the shower falls with light cover only");
                        }
                        if (!shower && hour == 16.5f)
                        {
                            Check(climate.Rainbow01 > 0.5f, $"the rainbow stands after the shower ({climate.Rainbow01:0.00})");
                        }
                        yield return Shot($"tlook-{profile}-sky-{HourLabel(hour)}-{(shower ? "before" : "after")}");
                    }
                }
                // Both climate overrides are cleared so the live calendar takes over again.
                climate.SunShowersForTest = null;
                climate.TodayForTest = null;
            }

            // The test's own helpers.
            IEnumerator SettleFrames(int count)
            {
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                yield return Frames(count);
            }
            // Holds the site at that hour, and has the marks rebuilt for its light.
            void ForceLook(float hour)
            {
                lighting.advanceTime = false;
                lighting.hour = hour;
                lighting.Apply();
                overlay.RebuildMarksForTest();
            }
            // Lets the marks rebuild and pulse; the first look waits longer, for the light to settle.
            IEnumerator AwaitPulsingCount(bool firstLook)
            {
                yield return Frames(3);
                yield return WaitFor(() => overlay.TutorialPulsingHexes > 0, firstLook ? 5f : 2f);
                yield return Frames(firstLook ? 30 : 10);
            }
        }

        /// <summary>The hour as hhmm for logs and file names: 7.5 reads 0730, 16.5 reads 1630.</summary>
        private static string HourLabel(float hour)
        {
            int minutes = Mathf.RoundToInt(hour * 60f);
            return $"{minutes / 60:00}{minutes % 60:00}";
        }

        /// <summary>Lets the look draw for two frames, then saves the window under the name.</summary>
        private IEnumerator Shot(string name)
        {
            yield return Frames(2);
            yield return SaveWindow(name);
        }
    }
}
