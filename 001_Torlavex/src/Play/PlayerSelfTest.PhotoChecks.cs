/*
 * Provides the nested check helpers of the self-test: JobChecks counts misses over rows, and
 * CenterChecks, VerbChecks and HandleChecks wrap each other so that a job handle reaches job
 * queries through verbs.around.jobs. VerbChecks decides which cells a job verb can act on, and
 * HandleChecks follows one job until it reports done. PhotoChecks holds the photo-mode state that
 * the run saved up front and walks the photo box through its layout, grid, save-to and collapse
 * checks. Hold paces every wait in real time and saves film frames when filming is on. Restore
 * puts the saved settings back afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Photo;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.UIElements;
using TextureFilterMode = UnityEngine.FilterMode;
using static Torlavex.World.SiteLighting;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class JobChecks
        {
            public SiteController controller;

            // A hex as the shown world holds it, the seeds a collect there would take, and the server's time.
            internal Newtonsoft.Json.Linq.JToken SiteOf(Cell c) => Torlavex.Net.WorldCells.Hex(controller.World, c.index);
            internal int CountAt(Cell c) => SiteRules.CollectByFilter(controller.World, c, "all", controller.Catalog).Seeds;
            internal long Now() => controller.ServerNowMs;
            /// <summary>
            /// Adds Misses over every row, so an empty array gives 0.
            /// </summary>
            internal int Bite(Cell[] rows) => rows.Sum(Misses);
            /// <summary>1 for a row where a collect would take no seeds.</summary>
            internal int Misses(Cell c) => CountAt(c) == 0 ? 1 : 0;
        }

        /// <summary>
        /// Carries jobs alongside the center so that VerbChecks can reach the job queries through
        /// around.jobs.
        /// </summary>
        private sealed class CenterChecks
        {
            public Cell center;
            public JobChecks jobs;

            /// <summary>
            /// Passes the cell to MetresApart with center as the second argument.
            /// </summary>
            internal float DistanceFromCenter(Cell c) => MetresApart(c, center);
        }

        private sealed class VerbChecks
        {
            public JobVerb jobVerb;
            public CenterChecks around;

            /// <summary>
            /// Collect needs at least one at CountAt, and Raze needs at least one resident or wild
            /// cover. Fertilize applies unless the site says fertilized is true, and any other verb
            /// always applies.
            /// </summary>
            internal bool Applies(Cell c)
            {
                switch (jobVerb)
                {
                    case JobVerb.Collect:
                        return around.jobs.CountAt(c) >= 1;
                    case JobVerb.Raze:
                        // SiteOf is called once for each count; for example, zero residents and
                        // two wild covers give 2 > 0, so the cell applies.
                        return SiteRules.Residents(around.jobs.SiteOf(c)).Count +
                               GroundCoverSlots.WildCover(c, around.jobs.SiteOf(c)).Count > 0;
                    case JobVerb.Fertilize:
                        // If SiteOf gives null, the ?. makes the whole value null, and null !=
                        // true holds, so a cell without a site still counts as fertilizable.
                        return (bool?)around.jobs.SiteOf(c)?["fertilized"] != true;
                    default:
                        return true;
                }
            }

            /// <summary>
            /// Matches the button by the USS class that ActionPalette maps to this verb, not by its
            /// text.
            /// </summary>
            internal bool HasVerbClass(VisualElement button) =>
                button.ClassListContains(ActionPalette.ClassOf(jobVerb));
        }

        private sealed class HandleChecks
        {
            public JobHandle job;
            public VerbChecks verbs;

            /// <summary>
            /// Asks DoneAt at the current time, read through the verbs.around.jobs chain; the job
            /// counts as done once that value reaches 1 or more.
            /// </summary>
            internal bool JobDone() => job.DoneAt(verbs.around.jobs.Now()) >= 1;

            /// <summary>
            /// Matches on the tuple's first item only; with a null job, job?.Id is null, so only a
            /// row whose first item is null matches.
            /// </summary>
            internal bool IsJobRow((string, int, float, Vector2) row) => row.Item1 == job?.Id;
        }

        private sealed partial class PhotoChecks
        {
            /// <summary>
            /// Hold writes to filmTimes whenever filming is true, so filmTimes must be open before
            /// filming is set.
            /// </summary>
            public bool filming;
            public StreamWriter filmTimes;
            public int filmFrame;
            public float filmStart;
            public string step;
            public PlayerSelfTest test;
            public bool touch;
            public Hud hud;
            public SiteCameraController orbit;
            public string timelapseCell;
            public VisualElement root;
            public string device;
            public string scratch;
            public UnityEngine.Camera lens;
            public float fovBefore;
            public float timeScaleBefore;
            public SiteLighting skyLighting;
            public bool calendarLiveBefore;
            public float sunLonBefore;
            public string prevTimelapseFolder;
            public string prevTimelapseFilmFolder;
            /// <summary>
            /// Restore puts back the two folder overrides, this interval and the panel scales;
            /// scalesBefore must be non-null because Restore loops over it.
            /// </summary>
            public int? prevTimelapseInterval;
            public List<(PanelSettings, float)> scalesBefore;

            internal bool PhotoCardOpen() => hud.ToolCardForTest == "photo";

            internal bool NoToolCard() => hud.ToolCardForTest == null;

            internal float SlopeAt(Cell c)
            {
                // Central differences over a 4-unit span give the height change along x and along
                // z, and each is scaled by DecorFarMostInOneBin.
                float dx = (orbit.GroundY(c.x + 2f, c.z) - orbit.GroundY(c.x - 2f, c.z)) * DecorFarMostInOneBin;
                float dz = (orbit.GroundY(c.x, c.z + 2f) - orbit.GroundY(c.x, c.z - 2f)) * DecorFarMostInOneBin;
                // Turns the gradient size into an angle in degrees; for example, dx = 1 and dz = 0
                // give atan(1) = 45°.
                return Mathf.Atan(Mathf.Sqrt(dx * dx + dz * dz)) * Mathf.Rad2Deg;
            }

            /// <summary>
            /// A cell counts when its canopy list is null or empty and its slope is under 6°.
            /// </summary>
            internal bool FlatOpenCell(Cell c) =>
                (c.canopies == null || c.canopies.Count == 0) && SlopeAt(c) < 6f;

            /// <summary>
            /// Each degree of slope weighs 10 and each unit of distance from the origin weighs 0.1,
            /// so slope dominates. A 2° cell at (30, 40) scores 20 + 5 = 25.
            /// </summary>
            internal float SiteScore(Cell c) =>
                SlopeAt(c) * 10f + Mathf.Sqrt(c.x * c.x + c.z * c.z) * .1f;

            internal void SetStep(string name) => step = name;

            internal void SetTimelapseCell(string cell) => timelapseCell = cell;

            /// <summary>
            /// Looks up the cell last given to SetTimelapseCell, so that call must come first.
            /// </summary>
            internal bool HasTimelapseRecord() => test.TimelapseRecord(timelapseCell) != null;

            internal bool PhotoExitSettled() => !orbit.PhotoExitGliding;

            /// <summary>Names the step and saves the window under it.</summary>
            internal IEnumerator Snap(string name) { SetStep(name); yield return test.SaveWindow($"photo-{device}-{name}"); }

            /// <summary>Picks the run's folder again in Save to.</summary>
            internal IEnumerator ResetSaveTo() { hud.ChoosePhotoSaveToForTest(Path.GetFileName(scratch)); yield return Frames(3); }

            internal void Restore()
            {
                // Waits for the film builder to go idle before the folder overrides are reset.
                TimelapseFilmBuilder.WaitForIdle(5000);
                PhotoMode.RunPlace = null;
                TimelapseStore.FolderOverride = prevTimelapseFolder;
                TimelapseFilm.FolderOverride = prevTimelapseFilmFolder;
                TimelapseCamera.RunIntervalHours = prevTimelapseInterval;
                foreach (var (panel, scale) in scalesBefore)
                    panel.scale = scale;
                // Nulling the writer after Dispose lets Restore run a second time without
                // disposing it again.
                filmTimes?.Dispose();
                filmTimes = null;
                if (filming)
                    Debug.Log($"SelfTest: photo film: {filmFrame} pictures in {Time.realtimeSinceStartup - filmStart:0.0} s in {Path.Combine(CaptureDirectory, "photo-film")}");
            }

            /// <summary>
            /// Runs in this order: layout, grid switch, entry-line width, Save to, collapse to the
            /// strip, then reopen. The box ends expanded, as it began, with the grid switched off.
            /// </summary>
            internal IEnumerator CheckPhotoBox()
            {
                var box = root.Q("photo-box");
                Rect screen = root.worldBound;
                test.Check(ShownToPlayer(box), $"{device}: the Photo Mode box is shown ({box?.worldBound})");
                // The Check above has already recorded the failure, and every later step needs the
                // box.
                if (box == null)
                    yield break;
                Rect opened = box.worldBound;
                Debug.Log($"SelfTest: {device}: Photo Mode box {opened} on a screen {screen}");
                // The box must lie wholly inside the root's worldBound.
                test.Check(opened.xMin >= screen.xMin && opened.yMin >= screen.yMin && opened.xMax <= screen.xMax && opened.yMax <= screen.yMax,
                    $"{device}: the box is on the screen ({opened} in {screen})");
                // UI Toolkit y grows downward, so a center below and right of the screen's center
                // together with gaps under 80 means lower right. For example, on a 1920×1080
                // screen a box ending at 1900, 1060 leaves gaps of 20 and 20.
                test.Check(opened.center.x > screen.center.x && opened.center.y > screen.center.y &&
                           screen.xMax - opened.xMax < 80f && screen.yMax - opened.yMax < 80f,
                    $"{device}: the box is in the lower right ({opened} in {screen})");
                test.Check(!hud.PhotoBoxMinimizedForTest, $"{device}: the box opens with every setting shown");
                // Each part must be shown and its center must fall inside the box.
                foreach (var name in new[] { "photo-lens", "photo-exposure", "photo-grid-toggle", "photo-h-sep", "photo-v-sep", "photo-take", "photo-options", "photo-exit" })
                {
                    var part = box.Q(name);
                    test.Check(ShownToPlayer(part) && opened.Contains(part.worldBound.center),
                        $"{device}: the box holds {name} ({part?.worldBound})");
                }
                test.Check(root.Q("photo-gear-button") == null, $"{device}: no gear button: the settings are in the box");
                test.Check(box.Q("photo-box-min") == null, $"{device}: no X close button: Close Options collapses the card");
                test.Check(box.Q("photo-focus") == null && box.Q("photo-focus-off") == null, $"{device}: Focus is removed for now");

                var options = box.Q<Button>("photo-options");
                var exit = box.Q<Button>("photo-exit");
                var take = box.Q("photo-take");
                test.Check(options?.text == "Close Options", $"{device}: expanded options button says Close Options (\"{options?.text}\")");
                test.Check(exit?.text == "Exit", $"{device}: the exit button says Exit (\"{exit?.text}\")");
                // Max(1f, …) keeps a zero-height take button from dividing by zero. For example,
                // take at 60 and options at 48 gives 0.8, which is inside .72–.9.
                float optionsShare = options.worldBound.height / Mathf.Max(1f, take.worldBound.height);
                float exitShare = exit.worldBound.height / Mathf.Max(1f, take.worldBound.height);
                test.Check(optionsShare >= .72f && optionsShare <= .9f && exitShare >= .72f && exitShare <= .9f,
                    $"{device}: Options and Exit are ~80 % of camera button height ({optionsShare:P0}, {exitShare:P0})");
                // On desktop the hint exists but is hidden while the box is expanded; on touch it
                // must not exist.
                if (!touch)
                    test.Check(!ShownToPlayer(box.Q("photo-hint")), $"{device}: desktop movement hint hides while Options is open");
                else
                    test.Check(box.Q("photo-hint") == null, $"{device}: touch layout has no keyboard movement hint");

                var grid = box.Q<Toggle>("photo-grid-toggle");
                var overlay = root.Q("photo-grid");
                // Skips the grid test when either element is missing. The switch is toggled twice
                // so that the grid ends off.
                if (grid != null && overlay != null)
                {
                    if (touch)
                        yield return test.TapInterface(grid, $"{device}: Grid switch on");
                    else
                        yield return test.ClickInterface(grid);
                    yield return Frames(2);
                    test.Check(grid.value && ShownToPlayer(overlay), $"{device}: Grid switch turns the rule-of-thirds overlay on");
                    if (touch)
                        yield return test.TapInterface(grid, $"{device}: Grid switch off");
                    else
                        yield return test.ClickInterface(grid);
                    yield return Frames(2);
                    test.Check(!grid.value && !ShownToPlayer(overlay), $"{device}: Grid switch turns the rule-of-thirds overlay off");
                }

                // The check accepts a share strictly between 0.75 and 0.85.
                float wordsShare = hud.PhotoWordsShareForTest;
                Debug.Log($"SelfTest: {device}: \"Freezing time for a photo…\" spans {wordsShare:P1} of the screen's width");
                test.Check(wordsShare > .75f && wordsShare < .85f, $"{device}: the entry line spans 80 % of the screen's width ({wordsShare:P1})");
                if (touch)
                {
                    var words = root.Q("photo-words");
                    if (words != null)
                        test.Check(!words.worldBound.Overlaps(opened),
                            $"{device}: the entry line does not overlap the Photo Mode box (words {words.worldBound}, box {opened})");
                }

                var saveTo = hud.PhotoSaveToChoicesForTest;
                if (touch)
                {
                    test.Check(saveTo == null && box.Q("photo-save-to") == null, $"{device}: no Save to on touch: photos go to the Album");
                }
                else
                {
                    string offered = saveTo == null ? "none" : string.Join(", ", saveTo);
                    Debug.Log($"SelfTest: {device}: Save to offers {offered}; it shows {hud.PhotoSaveToValueForTest}");
                    // Only entries 0, 1 and 3 are named; entry 2 is the chosen folder and may
                    // vary.
                    test.Check(saveTo != null && saveTo.Count == 4 && saveTo[0] == "Downloads" && saveTo[1] == "Desktop" && saveTo[3] == "Select Folder…",
                        $"{device}: Save to offers Downloads, Desktop, the chosen folder and Select Folder… ({offered})");
                    test.Check(hud.PhotoSaveToValueForTest == Path.GetFileName(scratch),
                        $"{device}: Save to shows the run's folder ({hud.PhotoSaveToValueForTest})");
                    // After Select Folder…, both the shown value and PhotoMode.Place must still be
                    // the scratch folder; ResetSaveTo then runs before the next step.
                    hud.ChoosePhotoSaveToForTest("Select Folder…");
                    yield return Frames(3);
                    test.Check(hud.PhotoSaveToValueForTest == Path.GetFileName(scratch) && PhotoMode.Place == scratch,
                        $"{device}: a cancelled Select Folder… keeps the place ({hud.PhotoSaveToValueForTest}, {PhotoMode.Place})");
                    yield return ResetSaveTo();
                }
                yield return Snap("2b-box");
                yield return Hold(SwayCalmLevel);

                // These rects are taken before the collapse so the bottom row can be compared
                // afterwards.
                Rect takeBefore = box.Q("photo-take").worldBound;
                Rect optionsBefore = box.Q("photo-options").worldBound;
                Rect exitBefore = box.Q("photo-exit").worldBound;
                var optionsButton = box.Q<Button>("photo-options");
                if (touch)
                    yield return test.TapInterface(optionsButton, $"{device}: Close Options");
                else
                    yield return test.ClickInterface(optionsButton);
                yield return Frames(3);
                test.Check(hud.PhotoBoxMinimizedForTest, $"{device}: Close Options shrinks the box to the strip");
                test.Check(optionsButton.text == "Options…", $"{device}: collapsed options button says Options… (\"{optionsButton.text}\")");
                Rect strip = box.worldBound;
                Debug.Log($"SelfTest: {device}: the strip {strip}, the box was {opened}");
                // The strip must hide the settings, stay under 60 % of the opened height and be no
                // wider than the box plus 0.5. An opened height of 400 allows a strip under 240.
                test.Check(!ShownToPlayer(box.Q("photo-lens")) && !ShownToPlayer(box.Q("photo-timelapse")) &&
                           strip.height < opened.height * .6f && strip.width <= opened.width + .5f,
                    $"{device}: the strip collapses the settings ({strip}, the box was {opened})");
                foreach (var name in new[] { "photo-take", "photo-v-sep", "photo-options", "photo-exit" })
                    test.Check(ShownToPlayer(box.Q(name)), $"{device}: the strip holds {name}");
                if (!touch)
                {
                    var hint = box.Q("photo-hint");
                    var move = box.Q<Label>("photo-hint-move");
                    var hintSep = box.Q("photo-hint-sep");
                    var elevation = box.Q<Label>("photo-hint-elev");
                    test.Check(ShownToPlayer(hint) && ShownToPlayer(box.Q("photo-h-sep")) && ShownToPlayer(hintSep) &&
                               move?.text == "WASD to move + mouselook" && elevation?.text == "Z/X to lower/raise",
                        $"{device}: desktop strip shows movement and Z/X hints above horizontal separator (\"{move?.text}\" | \"{elevation?.text}\")");
                    // The controls line must stay within the strip's left and right edges, with 1
                    // unit of slack on each side.
                    if (move != null && elevation != null)
                        test.Check(elevation.worldBound.xMax <= strip.xMax + 1f && move.worldBound.xMin >= strip.xMin - 1f,
                            $"{device}: desktop controls line fits inside the strip box (hint {move.worldBound.xMin:0}..{elevation.worldBound.xMax:0}, box {strip.xMin:0}..{strip.xMax:0})");
                }
                else
                {
                    test.Check(!ShownToPlayer(box.Q("photo-h-sep")), $"{device}: touch strip hides the horizontal separator");
                }
                Rect takeAfter = box.Q("photo-take").worldBound;
                Rect optionsAfter = box.Q("photo-options").worldBound;
                Rect exitAfter = box.Q("photo-exit").worldBound;
                // Each button center may move less than 1 unit, and the Options width may change
                // by less than 1 unit.
                test.Check(Vector2.Distance(takeAfter.center, takeBefore.center) < 1f &&
                           Vector2.Distance(optionsAfter.center, optionsBefore.center) < 1f &&
                           Mathf.Abs(optionsAfter.width - optionsBefore.width) < 1f &&
                           Vector2.Distance(exitAfter.center, exitBefore.center) < 1f,
                    $"{device}: bottom row stays in place across toggle (Take {takeBefore} -> {takeAfter}, Options {optionsBefore} -> {optionsAfter}, Exit {exitBefore} -> {exitAfter})");
                yield return Snap("2c-strip");
                yield return Hold(SwayCalmLevel);

                // Pressing the same button again reopens the box, and the Check below confirms the
                // label is back to Close Options.
                if (touch)
                    yield return test.TapInterface(optionsButton, $"{device}: Options…");
                else
                    yield return test.ClickInterface(optionsButton);
                yield return Frames(3);
                test.Check(!hud.PhotoBoxMinimizedForTest && ShownToPlayer(box.Q("photo-lens")) && optionsButton.text == "Close Options",
                    $"{device}: Options… opens the box again (\"{optionsButton.text}\")");
            }

            /// <summary>
            /// Measures the wait in real time, so it is not affected by timeScale.
            /// </summary>
            internal IEnumerator Hold(float seconds)
            {
                float until = Time.realtimeSinceStartup + seconds;
                // The do-while always yields at least once, even when seconds is zero or negative.
                do
                {
                    if (filming)
                    {
                        // Writes one tab-separated line per frame (frame number, elapsed seconds
                        // and step), for example 12, 3.456, 2b-box.
                        filmTimes.WriteLine($"{filmFrame}\t{Time.realtimeSinceStartup - filmStart:0.000}\t{step}");
                        // filmFrame is increased after its use, so the names run f0000, f0001 and
                        // onward, matching the numbers in filmTimes.
                        yield return test.SaveWindow($"photo-film/f{filmFrame++:0000}");
                    }
                    else
                    {
                        yield return null;
                    }
                } while (Time.realtimeSinceStartup < until);
            }
        }
    }
}
