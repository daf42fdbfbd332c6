/*
 * Runs the volunteer glint check as one coroutine over bootstrap's shared objects: it waits for a
 * world, measures the armed glint while idle, plays it through the Dev panel's Gameplay pull-out,
 * has it greet a volunteer offered at a fresh planting, then photographs every look and writes out
 * the chimes. A failed check that leaves a needed object null ends the run with yield break, so
 * later stages never touch missing state. PlantGlint.Measure stays on from the idle sample through
 * the greeting, and the glint's look index is put back after the photographs.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>
    /// Drives the real interface, the way a player's own mouse does, to check the
    /// volunteer glint: it arms, costs nothing while idle, plays with its chime,
    /// greets a volunteer in view, and is photographed in every look.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Each yield return hands over a WaitFor, Frames, PlayerClick or Snapshot enumerator, so
        /// each step finishes before the next one starts.
        /// </summary>
        System.Collections.IEnumerator GlintTest()
        {
            Hud interfaceHud = bootstrap.Interface;
            VisualElement pageDocument = interfaceHud.InterfaceRoot;
            var controller = bootstrap.Controller;

            // The condition is tested again after WaitFor because the wait is bounded and can end
            // without the world having arrived.
            yield return WaitFor(() => bootstrap.View?.World != null, LevelColourPlantElevation);
            Check(bootstrap.View?.World != null, "world snapshot received");
            if (bootstrap.View?.World == null) yield break;

            PlantGlint glint = bootstrap.Glint;
            Check(glint != null, "the site has the volunteer glint");
            if (glint == null) yield break;

            yield return WaitFor(() => glint.Armed, LevelColourPlantElevation);
            Check(glint.Armed, "the glint arms once the site shows and its first world is laid out");

            // Report the site's own volunteers, then forget the ones waiting so the
            // test's own plantings start from nothing.
            yield return Frames(RibbonPerfCount);
            // Offered is read before the waiting volunteers are dropped, so the log reports what
            // the site itself offered.
            int siteVolunteers = glint.Offered;
            glint.FromWorld = false;
            glint.ForgetWaitingForTest();
            yield return Frames(2);
            Debug.Log($"SelfTest: glint: {siteVolunteers} volunteer(s) of the world waited since the site loaded; {PlantGlint.Session.Greeted} greeted.");

            // The cell to measure and photograph beside: an open plantable cell.
            SiteData.Cell cell = EmptyPlantableCells(3, LevelColourPlantElevation).LastOrDefault();
            Check(cell != null, "found an open arable hex");
            if (cell == null) yield break;
            Vector3 spot = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z);
            bootstrap.CameraController.Frame(spot, 45f, SwayCalmLevel, -2.4f);
            yield return Frames(SwayMaskLayer);

            // The cost of the idle glint, sampled every frame over 300 frames.
            PlantGlint.Measure = true;
            // Both cost accumulators go back to their zero default, and a 300-slot buffer takes
            // one sample per frame for the idle run.
            glint.Idle = default;
            glint.Busy = default;
            glint.IdleSamples = new long[300];
            yield return Frames(300);
            var (idleFrames, idleTicks, idleBytes) = glint.Idle;
            // More than 300 idle frames may be counted, so only the filled slots are taken. They
            // are sorted so the middle one is the median: with 300 samples, index 150.
            long[] samples = glint.IdleSamples.Take(Mathf.Min(idleFrames, 300)).OrderBy(t => t).ToArray();
            long idleMedian = samples.Length == 0 ? 0 : samples[samples.Length / 2];
            glint.IdleSamples = null;
            // Up to ten of the 300 frames may go uncounted, but not one byte may be allocated.
            Check(idleFrames >= 290 && idleBytes == 0, $"idle frames allocate nothing ({idleFrames} frames, {idleBytes} bytes)");
            // Ms gets the median with a count of 1 and the tick total with the frame count, which
            // gives one frame's time and the mean per frame.
            Debug.Log($"SelfTest: glint cost idle: median {Ms(idleMedian, 1):0.0000} ms, mean {Ms(idleTicks, idleFrames):0.0000} ms a frame over {idleFrames} frames, {idleBytes} bytes allocated, quality level {QualitySettings.names[QualitySettings.GetQualityLevel()]}.");

            // The Dev panel's Gameplay pull-out, then its Glint here button: the
            // player's own way to see the glint.
            if (!interfaceHud.DevPanelOpen)
                yield return PlayerClick(pageDocument.Q<Button>(null, "dev-toggle"), "Dev");
            // Each toggle is clicked only when its panel is shut, so a panel that is already open
            // is left open.
            if (!interfaceHud.PullOutOpenForTest("gameplay"))
                yield return PlayerClick(interfaceHud.PullOutToggleForTest("gameplay"), "▶ Gameplay");
            yield return Frames(4);
            // Item1 is the pull-out's element; the button is found there by its class name.
            var hereButton = interfaceHud.PullOutForTest("gameplay").Item1.Q<Button>(null, "gameplay-glint-here");
            Check(hereButton != null && hereButton.text == "Glint here", "Dev › Gameplay has Glint here");
            if (hereButton == null) { PlantGlint.Measure = false; yield break; }

            // The counters are taken just before the click so the check below expects exactly one
            // play and one chime.
            int played = glint.Played, chimed = glint.Chimed;
            yield return PlayerClick(hereButton, "Glint here");
            yield return Frames(2);
            // The glint is expected 0.35 above the camera target; the same lift is applied to the
            // planting later on.
            Vector3 viewSpot = bootstrap.CameraController.Target + Vector3.up * 0.35f;
            Check(glint.Played == played + 1 && glint.Chimed == chimed + 1,
                $"Glint here plays the glint and the chime (played {glint.Played - played}, chimed {glint.Chimed - chimed})");
            Check(glint.Particles > 0, $"the sparkle's particles show ({glint.Particles})");
            Check((glint.LastAt - viewSpot).magnitude < 0.5f,
                $"Glint here plays at the view's middle with nothing selected ({glint.LastAt} against {viewSpot})");

            // Close the panel and wait out the sparkle.
            interfaceHud.DevPanelOpen = false;
            // Waits up to 5 seconds for the sparkle's particle system to shut off.
            yield return WaitFor(() => !glint.SparkleOn, 5f);
            Check(!glint.SparkleOn, "the sparkle's particle system switches off when its particles end");

            // What one glint costs while it plays, from the frames the burst ran in.
            var (busyFrames, busyTicks, busyBytes) = glint.Busy;
            Debug.Log($"SelfTest: glint cost while playing: {Ms(busyTicks, busyFrames):0.0000} ms a frame over {busyFrames} frames, {busyBytes} bytes allocated (the first glint makes the particle system).");

            // The chime end to end.
            yield return HeardChime(controller, glint, viewSpot);

            // A native species the site's catalogue offers.
            string species = new[] { "acacia-koa", "ilima", "pili" }
                .FirstOrDefault(s => controller.Catalog?.Get(s)?.Status() == "native");
            Check(species != null, "the catalog has a native tree or ground cover to plant");
            if (species == null) { PlantGlint.Measure = false; yield break; }
            // Grants two seeds of the species so the plant order below has stock.
            controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 2 });
            yield return Settle();
            // Both orders are sent without waiting. The raze clears the cell first, and the world
            // is awaited only afterwards.
            controller.Submit(new JObject { ["type"] = "raze", ["cell"] = cell.index, ["target"] = "all" }, quiet: true);
            controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = species, ["placement"] = "centered" }, quiet: true);
            yield return Settle();
            yield return WaitFor(() => PlantVisualAt(cell) != null, 10f);

            // Eligibility: the player's own planting waits for no glint.
            string planted = PlantVisualAt(cell) != null ? PlantIdAt(cell) : null;
            Check(planted != null, $"the planting has a visual ({species})");
            if (planted == null) { PlantGlint.Measure = false; yield break; }
            // The player's planting must have been seen and marked unqualified; the message says
            // whether it was seen at all.
            Check(glint.QualifiedForTest.TryGetValue(planted, out bool qualified) && !qualified,
                $"a planting (origin player) does not qualify for a glint ({(glint.QualifiedForTest.ContainsKey(planted) ? "seen" : "not seen")}, {glint.QualifiedForTest.Count} made since)");
            Check(!glint.WaitsFor(planted), $"a planting (origin player) waits for no glint ({glint.Waiting} waiting)");
            int greetedBefore = PlantGlint.Session.Greeted;
            played = glint.Played;
            // The planting is offered as a volunteer directly, even though it did not qualify, so
            // the greeting path runs on a plant that is known to be in view.
            Check(glint.OfferForTest(planted), "a volunteer at the planting waits to come into view");
            yield return WaitFor(() => glint.Played > played, 3f);
            var nearby = bootstrap.View.PlantOf(planted);
            Check(glint.Played == played + 1 && glint.LastVolunteer == planted,
                $"the volunteer in view gets its glint (played {glint.Played - played}, last {glint.LastVolunteer})");
            Vector3 atPlanting = nearby.Position + Vector3.up * 0.35f;
            // The tolerance here is 0.05, much tighter than the 0.5 used for Glint here, because
            // the volunteer's position is exact.
            Check((glint.LastAt - atPlanting).magnitude < 0.05f,
                $"the glint plays at the volunteer ({glint.LastAt} against {nearby.Position})");
            Check(PlantGlint.Session.Greeted == greetedBefore + 1,
                $"it counts for the session ({PlantGlint.Session.Greeted} of {5})");
            // Waits until the greeted volunteer no longer waits for a glint.
            yield return WaitFor(() => !glint.WaitsFor(planted), 5f);

            PlantGlint.Measure = false;

            yield return WaitFor(() => !bootstrap.View.ShowingWorld, 10f);
            Check(!bootstrap.View.ShowingWorld,
                "3b: the view applies worlds at once before the test (no world shown over frames or waiting)");
            // Passes the planted cell and up to two other open cells.
            RecruitTakesPredictedId(glint, cell, planted,
                EmptyPlantableCells(3, LevelColourPlantElevation).Where(c => c.index != cell.index).Take(2).ToArray());
            bool TestRecruitsGone() => bootstrap.View.PlantOf(RecruitTakenId) == null && bootstrap.View.PlantOf(RecruitLateId) == null;
            yield return WaitFor(() => TestRecruitsGone(), 10f);
            Check(TestRecruitsGone(), "3b: the test's recruits go when the real world shows again");

            if (CaptureDirectory == null) yield break; // dev-instance only

            // Photographs of every look, framed beside the planting.
            int lookDuring = glint.LookIndex;
            // Frames beside the planting on the first neighbour that resolves to a cell, and on
            // the cell itself if none does.
            SiteData.Cell beside = cell.neighbors.Select(id => CellById(id)).FirstOrDefault(c => c != null) ?? cell;
            Vector3 besideSpot = SiteFrame.ToUnity(beside.x, bootstrap.GroundY(beside.x, beside.z), beside.z) + Vector3.up * 0.35f;
            bootstrap.CameraController.Frame(besideSpot, 45f, SwayCalmLevel, -2.4f);
            yield return Frames(SwayMaskLayer);
            var glintViewProfile = InterfaceLayout.Find("ipad-pro-11-landscape");
            yield return Snapshot("glint-none");

            for (int look = 0; look < PlantGlintLooks.Looks.Length; look++)
            {
                glint.LookIndex = look;
                // The look in use gets two passes, the default layout and the iPad landscape
                // profile. Every other look gets one pass with a single null profile.
                var profiles = look == lookDuring
                    ? new InterfaceLayout.Profile?[] { null, glintViewProfile }
                    : new InterfaceLayout.Profile?[1];
                foreach (var profile in profiles)
                {
                    // With the sparkle held, StepSparkle advances it by the gap since the last
                    // shot: 0.12, then 0.33, then 0.45, reaching 0.12, 0.45 and 0.9.
                    glint.Hold(true);
                    glint.Play(besideSpot, null);
                    float shown = 0f;
                    foreach (float at in new[] { 0.12f, 0.45f, 0.9f })
                    {
                        glint.StepSparkle(at - shown);
                        shown = at;
                        yield return Snapshot($"glint-{PlantGlintLooks.Looks[look].Name}-{at * ShotPanSpeed:000}{(profile.HasValue ? "-ipad" : "")}", profile);
                    }
                    glint.Hold(false);
                    // Each pass waits for the sparkle to end so the next burst starts clean.
                    yield return WaitFor(() => !glint.SparkleOn, 5f);
                }
            }
            glint.LookIndex = lookDuring;

            // Every chime, six variations each, saved beside the photographs.
            for (int chime = 0; chime < PlantGlintChime.Chimes.Length; chime++)
            {
                for (int variation = 0; variation < 6; variation++)
                {
                    // Spaces in a chime's name become hyphens, and the variations are numbered 1
                    // to 6 at a rate of 44100.
                    WriteWav(Path.Combine(CaptureDirectory, $"chime-{PlantGlintChime.Chimes[chime].Replace(' ', '-')}-{variation + 1}.wav"),
                        PlantGlintChime.Synthesize(chime, variation), 44100);
                }
            }
            // The count is the number of chimes times six variations.
            Debug.Log($"SelfTest: saved {PlantGlintChime.Chimes.Length * 6} chime files.");
        }
    
        /// <summary>The id of the player's plant on the hex, or null.</summary>
        string PlantIdAt(SiteData.Cell cell) => (string)SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World, cell.index))
            .FirstOrDefault(p => (bool?)p["preExisting"] != true)?["id"];

        /// <summary>The drawn plant of the player's on the hex, or null.</summary>
        Torlavex.Live.PlantVisual PlantVisualAt(SiteData.Cell cell) => PlantIdAt(cell) is { } id ? bootstrap.View.PlantOf(id) : null;

        SiteData.Cell CellById(string id) => bootstrap.Site.CellsByIndex.TryGetValue(id, out var found) ? found : null;
    }
}
