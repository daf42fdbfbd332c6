/*
 * Helpers for the self-test, in two groups: still level-colour renders, and checks that the
 * interface fits the screen. For level colour, HoldLevelColourLight records the sky, cloud,
 * shadow, day, air and temporal settings in a LevelColourLight, then fixes them.
 * ReleaseLevelColourLight must later be given that same record to restore them. Between the two,
 * LevelColourFrame renders still frames, which LevelColourCrop, LevelColourMoved and
 * LevelColourDiffers compare and LevelColourSave writes out. For layout, States applies each
 * capture state, lets the interface rebuild, and then runs the overflow, sheet, dialog-button and
 * safe-area checks, which report through Check and Skip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torlavex.Live;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Hold the screen still for -selfTestLevelColour: turn the temporal anti-aliasing off unless it is off already, and the camera's dithering with it. The returned state puts both back.</summary>
        public static (TemporalAntialiasing.Mode taa, bool dithering) HoldLevelColourTemporal(Camera camera)
        {
            // The mode from before the change is what gets returned, so release can restore
            // exactly it; if it was already Off, nothing here changes and release leaves temporal
            // anti-aliasing alone.
            var was = TemporalAntialiasing.Current;
            if (was != TemporalAntialiasing.Mode.Off)
            {
                TemporalAntialiasing.Set(TemporalAntialiasing.Mode.Off);
                if (camera != null && camera != Camera.main)
                {
                    TemporalAntialiasing.ApplyCamera(camera); // Set reaches the main camera itself; the play camera is the one rendered
                }
            }
            // Dithering adds noise to each colour, so the same still frame rendered twice would not match.
            var dithering = false;
            if (camera != null)
            {
                // Dithering is read from the camera's URP data so the returned flag records
                // whether this call turned it off.
                var data = camera.GetUniversalAdditionalCameraData();
                dithering = data.dithering;
                // Only a camera that had dithering on is touched, and only then does release turn
                // it back on; a camera with dithering off stays off.
                if (dithering) data.dithering = false;
            }
            // The pair is the earlier state, not the current one; a caller must hand both values
            // back to ReleaseLevelColourTemporal.
            return (was, dithering);
        }

        /// <summary>Let the accumulation back once the check is done, and the dithering if it was on.</summary>
        public static void ReleaseLevelColourTemporal(Camera camera, TemporalAntialiasing.Mode taa, bool dithering)
        {
            // Off here means the hold changed nothing, or the mode was already off, so there is
            // nothing to put back.
            if (taa != TemporalAntialiasing.Mode.Off)
            {
                TemporalAntialiasing.Set(taa);
                // As in the hold, the main camera is left to Set; any other camera gets the
                // restored mode applied directly.
                if (camera != null && camera != Camera.main) TemporalAntialiasing.ApplyCamera(camera);
            }
            if (camera != null && dithering) camera.GetUniversalAdditionalCameraData().dithering = true;
        }

        /// <summary>The sky's reference: overcast, held cloud drift, no shadow history, a fixed day and no daily air variation, so every run renders the same light. What it changes is kept in <paramref name="light"/>.</summary>
        IEnumerator HoldLevelColourLight(LevelColourLight light)
        {
            // Seasons may be null; then the weather is recorded as Automatic and no weather is
            // chosen, here or on release.
            var seasons = bootstrap.Seasons;
            light.weather = seasons != null ? seasons.WeatherChoice : SiteSeasons.SkyChoice.World;
            // The weather is switched only when it is not already overcast; release uses the same
            // test, so a run that started overcast keeps its weather untouched.
            if (seasons != null && light.weather != SiteSeasons.SkyChoice.Cloudy) seasons.ChooseWeather(SiteSeasons.SkyChoice.Cloudy);
            // Each setting is read into the record before it is overwritten, so release restores
            // the run's values rather than defaults.
            light.driftHeld = global::VolumetricCloudsURP.VolumetricCloudsPass.DriftHeld;
            global::VolumetricCloudsURP.VolumetricCloudsPass.DriftHeld = true; // the clouds stop drifting between frames
            light.shadowHistory = ShadowHistory.Enabled;
            ShadowHistory.Enabled = false; // no shadows accumulated from earlier frames
            light.captureDay = SiteLighting.CaptureDay;
            // LevelColourDay is the default; a well-formed -levelColourDay argument replaces it.
            var day = LevelColourDay; // the date the probes play under
            var asked = LaunchArguments.Value("-levelColourDay");
            if (asked != null)
            {
                DateTime parsed;
                // Only a four-digit year, two-digit month and two-digit day pass; anything else
                // fails the Check and the default day is kept.
                var ok = DateTime.TryParseExact(asked, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed);
                Check(ok, "-levelColourDay is YYYY-MM-DD (" + asked + ")");
                if (ok) day = parsed;
            }
            // CaptureDay is whole days since the Unix epoch as a double; a parsed day 365 days
            // after the epoch gives 365.0.
            SiteLighting.CaptureDay = (day - new DateTime(1970, 1, 1)).TotalDays;
            Debug.Log(string.Format("SelfTest: level colour, the sky's date {0:yyyy-MM-dd} at every hour (SiteLighting.CaptureDay)", day));
            // The air's daily variation is taken out: the check's lighting is its own.
            light.dailyAir = SiteLighting.Look.dailyAir;
            SiteLighting.Look.dailyAir = 0f;
            // The play camera comes from the CameraController when there is one, else the main
            // camera; release resolves it the same way.
            var cameraObject = bootstrap.CameraController != null ? bootstrap.CameraController.GetComponent<Camera>() : Camera.main;
            // The temporal state is kept in the record so that ReleaseLevelColourLight can restore
            // it together with the lighting.
            var held = HoldLevelColourTemporal(cameraObject);
            light.taa = held.taa;
            light.dithering = held.dithering;
            while (seasons != null && seasons.ChoiceApplying) yield return null; // wait until the chosen weather is in place
        }

        /// <summary>Put back what <see cref="HoldLevelColourLight"/> took, with the weather the run had.</summary>
        void ReleaseLevelColourLight(LevelColourLight light)
        {
            // Restoring runs in the same steps as the hold, each from the value recorded there.
            var seasons = bootstrap.Seasons;
            // The weather is chosen back only when the hold could have changed it, i.e. the run's
            // weather was not already overcast.
            if (seasons != null && light.weather != SiteSeasons.SkyChoice.Cloudy) seasons.ChooseWeather(light.weather);
            global::VolumetricCloudsURP.VolumetricCloudsPass.DriftHeld = light.driftHeld;
            ShadowHistory.Enabled = light.shadowHistory;
            SiteLighting.CaptureDay = light.captureDay;
            SiteLighting.Look.dailyAir = light.dailyAir;
            ReleaseLevelColourTemporal(bootstrap.CameraController != null ? bootstrap.CameraController.GetComponent<Camera>() : Camera.main, light.taa, light.dithering);
        }







        /// <summary>The verdicts one row's frames produced: that some views were compared, and, when the row probes the leaf optics, that views without them were caught.</summary>
        void LevelColourVerdict(LevelColourRow row, LevelColourTally tally)
        {
            // A row whose frames produced no compared views fails here, whatever else it probes.
            Check(tally.compared > 0, $"some {row.family}'s {row.coarse} was compared ({tally.compared} views)");
            // Rows that do not probe the leaf optics get only the comparison verdict.
            if (!row.probeLeafOptics) return;
            // Under -leafOptics 0 or at the phone tier the optics are off, so there is nothing to catch.
            if (Shader.GetGlobalVector("_LeafOptics").x <= 0.5f)
                Skip("the check sees " + row.family + " cards without their leaf optics", "leaf optics are off (-leafOptics 0, or the phone tier)");
            else Check(tally.caught.Count > 0,
                $"the check sees {row.family} cards without their leaf optics ({tally.caught.Count} views fail without them: {string.Join("; ", tally.caught)})");
        }

        /// <summary>One frame rendered into a temporary target at the level colour size, and read back when asked (only the given box of it, when one is given).</summary>
        Color32[] LevelColourFrame(Camera camera, bool read, RectInt? only = null)
        {
            // The camera's own target is saved and put back right after rendering, so the
            // temporary target never stays attached.
            var previous = camera.targetTexture;
            // A pooled render texture at the level colour size with a 24-bit depth buffer; it is
            // released on both return paths.
            var temporary = RenderTexture.GetTemporary(levelColourWidth, levelColourHeight, 24, RenderTextureFormat.ARGB32);
            camera.targetTexture = temporary;
            // The aspect is forced to the target's shape for this render; ResetAspect returns the
            // camera to following its normal output.
            camera.aspect = (float)levelColourWidth / levelColourHeight;
            // Vegetation is queued for this camera before the manual Render call, so the frame
            // includes it.
            VegetationRenderer.QueueAll(camera);
            camera.Render();
            camera.ResetAspect();
            camera.targetTexture = previous;
            // With read false the frame is still rendered, but no pixels are copied and null is
            // returned.
            if (!read)
            {
                RenderTexture.ReleaseTemporary(temporary);
                return null;
            }
            // With no box the whole frame is read; a box must lie inside the frame.
            var box = only ?? new RectInt(0, 0, levelColourWidth, levelColourHeight);
            // The texture is at least one pixel on each side, so an empty box still reads a single
            // pixel instead of creating a zero-size texture.
            var shot = new Texture2D(Mathf.Max(1, box.width), Mathf.Max(1, box.height), TextureFormat.RGB24, false); // only the box is read
            var saved = RenderTexture.active;
            // ReadPixels copies from the active render texture, so the temporary is made active
            // and the previous one is restored straight after.
            RenderTexture.active = temporary;
            shot.ReadPixels(new Rect(box.x, box.y, shot.width, shot.height), 0, 0);
            shot.Apply();
            RenderTexture.active = saved;
            RenderTexture.ReleaseTemporary(temporary);
            // The pixels come out row by row, box.width per row; the texture is destroyed once
            // copied, because the caller needs only the array.
            var pixels = shot.GetPixels32();
            Destroy(shot);
            return pixels;
        }

        /// <summary>The frame rate the level colour checks render still frames at: LevelColourStillRate, or zero when that is off, the power budget is active, or the target frame rate is already at or under it.</summary>
        static int LevelColourStillPace()
        {
            // A still rate of zero or less turns pacing off; the power budget also returns zero.
            if (LevelColourStillRate <= 0 || PowerBudget.Active) return 0; // the power budget holds the render rate itself
            // With a still rate of 30: a target of 60 or an unlimited target (0 or less) gives 30;
            // a target of 30 or 20 gives 0, since it is already slow enough.
            return Application.targetFrameRate <= 0 || Application.targetFrameRate > LevelColourStillRate ? LevelColourStillRate : 0;
        }

        /// <summary>True when the frame is visibly not the same picture as the baseline.</summary>
        static bool LevelColourMoved(Color32[] baseline, Color32[] now)
        {
            // Missing or differently sized frames never count as moved.
            if (baseline == null || now == null || baseline.Length != now.Length) return false;
            var differing = 0;
            for (var i = 0; i < baseline.Length; i++)
                if (LevelColourDiffers(baseline[i], now[i])) differing++;
            // If GrassStreakSettle were 100 and a frame held 10000 pixels, 101 differing pixels
            // give 10100 > 10000, so the frame has moved; 100 pixels give exactly 10000, so it has
            // not.
            return differing * GrassStreakSettle > baseline.Length; // more than one pixel in GrassStreakSettle differs
        }

        /// <summary>The box's part of a level colour frame, copied row by row.</summary>
        Color32[] LevelColourCrop(Color32[] frame, RectInt box)
        {
            // A null frame or an empty box gives null, not an empty array.
            if (frame == null || box.width <= 0 || box.height <= 0) return null;
            var part = new Color32[box.width * box.height];
            for (var row = 0; row < box.height; row++)
                Array.Copy(frame, (box.y + row) * levelColourWidth + box.x, part, row * box.width, box.width);
            return part;
        }

        /// <summary>Write a level colour frame as a PNG to the captures folder when captures are on.</summary>
        void LevelColourSave(Color32[] frame, string name)
        {
            // A null CaptureDirectory means captures are off, and nothing is written.
            var directory = CaptureDirectory;
            if (frame == null || directory == null) return;
            Directory.CreateDirectory(directory);
            // The texture has the full level colour size, so only whole frames can be saved here,
            // not crops.
            var texture = new Texture2D(levelColourWidth, levelColourHeight, TextureFormat.RGB24, false);
            texture.SetPixels32(frame);
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), texture.EncodeToPNG());
            Destroy(texture);
        }

        /// <summary>Any channel off by more than three levels.</summary>
        static bool LevelColourDiffers(Color32 a, Color32 b)
        {
            // Alpha is ignored; 100 against 104 in one channel differs, 100 against 103 does not.
            return Mathf.Abs(a.r - b.r) > 3 || Mathf.Abs(a.g - b.g) > 3 || Mathf.Abs(a.b - b.b) > 3;
        }
        void CheckSheetsFit(string where)
        {
            // Three kinds of sheet are gathered: pages, the filter menu and the hold menu; hidden
            // ones are skipped.
            var root = bootstrap.Interface.InterfaceRoot;
            foreach (var sheet in root.Query<VisualElement>(null, "fr-page").ToList()
                .Concat(root.Query<VisualElement>(null, "filter-menu").ToList())
                .Concat(root.Query<VisualElement>(null, "fr-hold-menu").ToList()))
            {
                if (!Visible(sheet)) continue;
                var bounds = sheet.worldBound;
                var screen = root.worldBound;
                // Each edge has one pixel of slack, so on a 1280-wide root a sheet ending at 1281
                // passes and one ending at 1281.5 fails.
                Check(bounds.yMin >= screen.yMin - 1 && bounds.yMax <= screen.yMax + 1 && bounds.xMin >= screen.xMin - 1 && bounds.xMax <= screen.xMax + 1,
                    $"{where}: the {sheet.GetClasses().First()} fits the screen ({bounds.xMin:0}–{bounds.xMax:0} × {bounds.yMin:0}–{bounds.yMax:0} of {screen.xMax:0} × {screen.yMax:0})");
            }
        }

        /// <summary>Every visible help dialog's buttons must be on the screen, so growing text cannot push them out of reach.</summary>
        void CheckDialogButtonsReachable(string where)
        {
            // The screen is the interface root's world bound, measured in the same panel units as
            // the buttons.
            var root = bootstrap.Interface.InterfaceRoot;
            var screen = root.worldBound;
            foreach (var sheet in root.Query<VisualElement>(null, "help-dialog").ToList())
            {
                if (!Visible(sheet)) continue;
                // A button inside the sheet's own scroll view is reached by scrolling, so it may lie past the screen.
                var stranded = sheet.Query<Button>().ToList()
                    .Where(button => Visible(button) && button.GetFirstAncestorOfType<ScrollView>() == null
                        && (button.worldBound.yMax > screen.yMax + 1 || button.worldBound.yMin < screen.yMin - 1))
                    .Select(button => button.text.Length > 0 ? button.text : button.name).ToList();
                // The dialog is named in the message by its last class; buttons with no text are
                // listed by element name.
                Check(stranded.Count == 0, where + ": every button of the " + sheet.GetClasses().Last() + " is on the screen"
                    + (stranded.Count > 0 ? " (off: " + string.Join(", ", stranded) + ")" : ""));
            }
        }

        /// <summary>Safe-area checks run so far.</summary>
        int safeAreaChecks;

        /// <summary>Nothing but the allowed exceptions may sit outside the device's safe area; then the edges are checked.</summary>
        void CheckSafeArea(string where)
        {
            // SafeAreaProblems also returns the safe rectangle, which is used only in the message.
            var outside = SafeAreaProblems(out var area);
            // The counter counts every safe-area check, passed or failed.
            safeAreaChecks++;
            // At most eight offenders are listed, but the count covers all of them.
            Check(outside.Count == 0, $"safe area at {where} (inside {area.xMin:0}–{area.xMax:0} × {area.yMin:0}–{area.yMax:0}): "
                + (outside.Count == 0 ? "everything inside" : $"{outside.Count} outside — " + string.Join(" | ", outside.Take(8))));
            // The edges are checked after the safe area, whether that check passed or not.
            CheckEdges(where);
        }

        /// <summary>True for elements under the job bars, which may lie outside the safe area; not for the touch stick's.</summary>
        static bool OnTheLand(VisualElement element)
        {
            // The walk goes from the element up to the root, and the nearest matching ancestor
            // decides: an element inside job bars is on the land, unless a touch-stick lies
            // between them.
            for (var current = element; current != null; current = current.parent)
            {
                if (current.name == "touch-stick") return false; // the touch stick
                if (current.ClassListContains("job-bars")) return true; // the job bars
            }
            return false;
        }

        /// <summary>True for the new frame's elements: it or an ancestor carries an fr5- class.</summary>
        static bool OnTheFrame5(VisualElement element)
        {
            for (var current = element; current != null; current = current.parent)
                if (current.GetClasses().Any(c => c.StartsWith("fr5-"))) return true;
            return false;
        }

        /// <summary>The new frame's elements on the right half of the interface.</summary>
        bool OnTheFrame5Right(VisualElement element) => OnTheFrame5(element) && element.worldBound.center.x > bootstrap.Interface.InterfaceRoot.worldBound.center.x;

        /// <summary>What sits outside the screen's safe area, measured against the safe area itself and against versions of it with some of its cuts let go to the screen's edge, for the elements allowed to reach past those cuts.</summary>
        List<string> SafeAreaProblems(out Rect area)
        {
            var hud = bootstrap.Interface;
            var root = hud.InterfaceRoot;
            var screen = root.worldBound; // the full screen: what the devices' safe areas are measured against
            // The insets are converted with the panel's scale, so the area is in the same units as
            // the root's world bound.
            var inset = InterfaceLayout.SafeInsets(hud.Panel.scale);
            area = Rect.MinMaxRect(screen.xMin + inset.Left, screen.yMin + inset.Top, screen.xMax - inset.Right, screen.yMax - inset.Bottom);
            // cutBottom releases only the bottom inset, for elements allowed down to the screen's
            // bottom edge.
            var cutBottom = Rect.MinMaxRect(area.xMin, area.yMin, area.xMax, screen.yMax); // the safe area down to the screen's bottom edge
            // Without frame 5 there is no right-side pass, and barsRight stays empty.
            var bareRight = Hud.Frame5;
            var cutRight = Rect.MinMaxRect(cutBottom.xMin, cutBottom.yMin, screen.xMax, cutBottom.yMax); // and out to the screen's right edge
            // This pass measures frame 5's right-hand elements against cutRight and passes over
            // everything else, along with corner and land elements.
            var barsRight = bareRight ? InterfaceOverflow.OutsideSafeArea(root, cutRight, element => !OnTheFrame5Right(element)
                || Hud.StandsInCorner(element) || OnTheLand(element)) : new List<string>();
            var reachRight = Rect.MinMaxRect(screen.xMin, screen.yMin, area.xMax, area.yMax); // the safe area out to the screen's left and top edges
            // Top-band elements are measured against reachRight, which lets them reach the left
            // and top edges but not past the right inset.
            var stripRight = InterfaceOverflow.OutsideSafeArea(root, reachRight, element => !Hud.StandsOnTopBand(element) || Hud.StandsInCorner(element) || OnTheLand(element));
            // When the frame is not flush with the bottom, frame-5 elements get no bottom
            // allowance and are measured against the plain area like the rest.
            if (!hud.FrameFlushBottom)
            {
                return InterfaceOverflow.OutsideSafeArea(root, area, element => Hud.StandsInCorner(element) || (bareRight && OnTheFrame5Right(element)) || Hud.StandsOnTopBand(element) || OnTheLand(element))
                    .Concat(barsRight).Concat(stripRight).ToList();
            }
            // When flush, frame-5 elements are left out of the plain-area pass and measured
            // against cutBottom instead, so they may reach the bottom edge.
            return InterfaceOverflow.OutsideSafeArea(root, area, element => OnTheFrame5(element) || Hud.StandsInCorner(element) || Hud.StandsOnTopBand(element) || OnTheLand(element))
                .Concat(InterfaceOverflow.OutsideSafeArea(root, cutBottom, element => !OnTheFrame5(element) || Hud.StandsInCorner(element) || (bareRight && OnTheFrame5Right(element)) || OnTheLand(element)))
                .Concat(barsRight).Concat(stripRight).ToList();
        }

        /// <summary>The states the capture passes run: the phone list under touch layout, the desktop list otherwise.</summary>
        List<(string name, Action act)> Layouts(string cell)
            => InterfaceLayout.Touch ? bootstrap.Interface.PhoneCaptureStates(cell) : bootstrap.Interface.CaptureStates(cell);

        /// <summary>Go through each state: apply it, wait for the rebuild and its layout, run the overflow and layout checks, and save the named pictures on the way through.</summary>
        IEnumerator States(List<(string name, Action act)> states, string size, bool save)
        {
            foreach (var state in states)
            {
                // The state's action sets up the interface before it is refreshed and measured.
                state.act();
                // Two refresh-and-wait rounds, ten frames in all, come before any measurement, so
                // the bounds read are those of this state's layout.
                bootstrap.Interface.ForceRefresh();
                yield return Frames(6);
                bootstrap.Interface.ForceRefresh();
                yield return Frames(4);
                CheckOverflow(size + ", " + state.name);
                // Sheet fit, dialog buttons and the safe area are checked only under touch layout.
                if (InterfaceLayout.Touch) CheckSheetsFit(size + ", " + state.name);
                if (InterfaceLayout.Touch) CheckDialogButtonsReachable(size + ", " + state.name);
                if (InterfaceLayout.Touch) CheckSafeArea(size + ", " + state.name);
                // The decor bar check takes 2 for decor-place and 0 for decor-edit.
                if (Hud.Frame5 && (state.name == "decor-place" || state.name == "decor-edit"))
                    CheckFrame5DecorBar(size + ", " + state.name, state.name == "decor-place" ? 2 : 0);
                if (Hud.Frame5 && state.name == "decor-catalogue" && DecorOptionD)
                    CheckDecorLines(size + ", " + state.name, 1);
                // States starting with hud-decor or decor- are always saved; the listed HUD states
                // only when save is set; plant, species picker and seed bank only at a "longest"
                // size, whose pictures get a -longest-names suffix.
                if (state.name.StartsWith("hud-decor", StringComparison.Ordinal) || state.name.StartsWith("decor-", StringComparison.Ordinal) || (save && (state.name == "hud-plant" || state.name == "hud-inventory" || state.name == "hud-dev" || state.name == "hud-datafiles"
                    || (size.Contains("longest") && (state.name == "plant" || state.name == "species-picker" || state.name == "seedbank")))))
                    SaveSized(state.name + "-" + sizedName + (size.Contains("longest") ? "-longest-names" : ""));
            }
        }

        /// <summary>Give the species in the pouch the longest names in the catalogue, refresh the interface so the captures carry the worst case, and return an action that puts the names back.</summary>
        Action LongNames()
        {
            var catalog = bootstrap.Controller.Catalog;
            // Up to three species already in the pouch, and the three longest names in the catalogue to swap in for them.
            var held = SiteViewModel.Build(bootstrap.Controller).Pouch.Where(p => p.Species != null).Select(p => p.Species).Distinct().Take(3).ToList();
            // The three longest catalogue names, longest first; null names are skipped.
            var longest = catalog.Species.Select(s => s.name).Where(n => n != null).OrderByDescending(n => n.Length).Take(3).ToList();
            var saved = new List<(SpeciesCatalog.Entry entry, string name)>();
            // The i-th held species takes the i-th longest name; the shorter list sets how many
            // are swapped.
            for (var i = 0; i < held.Count && i < longest.Count; i++)
            {
                var entry = catalog.Get(held[i]);
                // Species with no catalogue entry are skipped, so only entries whose name really
                // changed are kept for restoring.
                if (entry != null) { saved.Add((entry, entry.name)); entry.name = longest[i]; }
            }
            Debug.Log("SelfTest: pouch names for the check: " + string.Join(", ", saved.Select(s => s.entry.name)) + ".");
            bootstrap.Interface.ForceRefresh();
            // The returned action restores every saved name and refreshes again; the caller must
            // run it once the checks are done.
            return () => { foreach (var item in saved) item.entry.name = item.name; bootstrap.Interface.ForceRefresh(); };
        }


        /// <summary>Save the Seed Bank page at several desktop sizes and in two simulated device profiles, then check the pictures were saved. Run from the windowed self-test with -selfTestCaptures.</summary>
        IEnumerator SeedBankPhotoTest()
        {
            // Five desktop sizes at scale 1; the third uses VegShadowHeight as its height.
            foreach (var size in new[] { (w: 900, h: 500), (w: 900, h: 560), (w: 1280, h: VegShadowHeight), (w: 1920, h: 1080), (w: 2560, h: 1440) })
            {
                var width = size.w;
                var height = size.h;
                yield return AtSize(width, height, 1f,
                    () => SeedBankPage(bootstrap.Interface, "desktop " + width + "×" + height, false));
            }
            foreach (var name in new[] { "ipad-pro-11-landscape", "iphone17-pro-max-landscape" })
            {
                var profile = InterfaceLayout.Find(name).Value;
                // The profile is simulated and its layout forced, then six frames pass before the
                // page is shown at the profile's size and scale.
                InterfaceLayout.Simulate(profile);
                InterfaceLayout.Force(profile.Layout);
                yield return Frames(6);
                // Profile sizes are rounded to whole pixels.
                yield return AtSize(Mathf.RoundToInt(profile.Width), Mathf.RoundToInt(profile.Height), profile.Scale,
                    () => SeedBankPage(bootstrap.Interface, name, false));
            }
            // The simulation is cleared and dialogs closed before the verdict, so later tests
            // start without a simulated device.
            InterfaceLayout.Simulate(null);
            bootstrap.Interface.CloseDialogsForTest();
            // Only the 900×560 top picture is looked for; with captures off the path is null and
            // the check fails.
            var first = CaptureDirectory == null ? null : Path.Combine(CaptureDirectory, "seedbank-desktop-900x560-top.png");
            Check(first != null && File.Exists(first), "the Seed Bank's pictures are saved (run with WINDOWED=1 and -selfTestCaptures DIR)");
        }

        /// <summary>The bottom of the lowest visible element under a container, in root pixels.</summary>
        static float LastVisibleBottom(VisualElement container)
        {
            // float.MinValue is returned when nothing under the container is visible.
            var bottom = float.MinValue;
            container.Query().ForEach(element =>
            {
                // Elements with no height are ignored, so empty placeholders don't lower the
                // bottom.
                if (element.worldBound.height <= 0) return;
                // An element is hidden if it or any ancestor below the container has display None;
                // the container's own display is not looked at.
                for (var up = element; up != null && up != container; up = up.parent)
                    if (up.resolvedStyle.display == DisplayStyle.None) return;
                bottom = Mathf.Max(bottom, element.worldBound.yMax);
            });
            return bottom;
        }


        /// <summary>When the Dev panel scrolls, the gap between its buttons and the scroll bar must match the panel's left gap, and the bar must stay inside the panel.</summary>
        void CheckDevScrollbarGap(string size)
        {
            var hud = bootstrap.Interface;
            var panel = hud.DevPanelElement;
            var scroll = hud.DevPanelScroll;
            // No scroll is needed when the content fits the viewport within one point, or when no
            // displayed button exists; UQuery's First gives null when nothing matches.
            if (scroll.contentContainer.layout.height <= scroll.contentViewport.layout.height + 1f
                || scroll.Query<Button>().Where(b => Displayed(b)).First() == null)
            {
                Check(true, size + ": the Dev panel needs no scroll bar");
                return;
            }
            var track = scroll.verticalScroller.worldBound;
            var buttons = scroll.Query<Button>().Where(b => Displayed(b)).ToList();
            // The button column spans from the leftmost button edge to the rightmost, among
            // displayed buttons only.
            var left = buttons.Min(b => b.worldBound.xMin);
            var right = buttons.Max(b => b.worldBound.xMax);
            var leftGap = left - panel.worldBound.xMin;
            var rightGap = track.xMin - right;
            var margin = panel.worldBound.xMax - track.xMax;
            // The gaps must match within 1 + 1/scale points, e.g. 1.5 at scale 2; the right gap
            // must be at least 8, the bar must not pass the panel's edge, and the panel must carry
            // dev-scrolling.
            Check(panel.ClassListContains("dev-scrolling") && Mathf.Abs(leftGap - rightGap) <= 1f + 1f / hud.Panel.scale && rightGap >= 8f && margin >= 0f,
                $"{size}: the Dev panel's scroll bar has the same gap as the left edge (left {leftGap:0}, right {rightGap:0}, bar to edge {margin:0} pt)");
        }


        /// <summary>Where a globe element's centre sits in screen pixels, for a click: the world bound is in panel units and runs down from the top, the screen runs up from the bottom.</summary>
        Vector2 GlobePanelCenter(VisualElement element)
        {
            var center = element.worldBound.center;
            var scale = bootstrap.Director.Interface.Panel.scale;
            // At scale 2 on a 1000-pixel-high screen, a centre at (100, 50) becomes (200, 900).
            return new Vector2(center.x * scale, Screen.height - center.y * scale);
        }




    }
}
