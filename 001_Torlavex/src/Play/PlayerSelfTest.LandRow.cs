/*
 * Runs on-screen checks on the Land Stewardship resource row, on phone and tablet layouts and on
 * the launch frames, saving screenshots along the way. The switch and row tests call AtSize, which
 * points the interface panel at a temporary render texture of a chosen size and keeps it in the
 * shared sizedTarget field. Inside that body LandRowAt and SaveSized read sizedTarget, so
 * SaveSized writes nothing outside an AtSize body. The loading frame is measured by MeasureLoading
 * into the static LoadingLook, and LaunchLookTest later reads that value, so the measurement must
 * come first. Overflow results pile up in overflowChecks and overflowFailures, and each sweep
 * reports only the change in them during its own run.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        string sizedName;

        /// <summary>What a captured frame shows: whether it is black, and whether the card's box
        /// holds marks (bright and dark pixels both).</summary>
        public readonly struct FrameLook
        {
            public readonly bool Black, CardShows;
            public readonly int Brightest, CardContrast;

            FrameLook(int brightest, int cardContrast)
            {
                Brightest = brightest; CardContrast = cardContrast;
                Black = brightest < 16; CardShows = cardContrast >= 64;
            }

            /// <summary>Reads the pixels (rows from the bottom); card is a box in the same pixels, or null.</summary>
            public static FrameLook Measure(Color32[] pixels, int width, int height, Rect? card)
            {
                int brightest = 0, low = 255, high = 0;
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        Color32 p = pixels[y * width + x];
                        int v = Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                        brightest = Mathf.Max(brightest, v);
                        if (card is Rect box && box.Contains(new Vector2(x, y))) { low = Mathf.Min(low, v); high = Mathf.Max(high, v); }
                    }
                return new FrameLook(brightest, Mathf.Max(0, high - low));
            }

            public override string ToString() => $"brightest {Brightest} of 255, card contrast {CardContrast}";
        }

        /// <summary>The measured look of the loading frame, written by the coroutine that
        /// looks at that frame itself.</summary>
        public static FrameLook? LoadingLook { get; private set; }

        /// <summary>
        /// True only when Requested holds and the launch arguments include -launchLookTest; both
        /// are needed.
        /// </summary>
        public static bool LaunchLookRequested
            => Requested && Torlavex.LaunchArguments.Has("-launchLookTest");

        /// <summary>
        /// Checks the row's layout, the position of each switch's mark and the switch glyphs. In
        /// the economy it also clicks each switch twice and captures the row before, between and
        /// after the clicks; in God Mode it only captures the row.
        /// </summary>
        private IEnumerator LandSwitchTaps(Hud hud, VisualElement panel, bool economy)
        {
            SiteController controller = bootstrap.Controller;
            Button chipper = hud.LandChipperForTest;
            Button bin = hud.CompostBinForTest;
            Check(chipper != null && bin != null && Displayed(chipper) && Displayed(bin),
                "the resource row shows the wood chipper's and the compost bin's switches");
            // The steps below read both buttons, so the test stops here if either is missing,
            // after the Check above has already recorded the failure.
            if (chipper == null || bin == null) { yield break; }

            VisualElement wood = panel.Q("land-wood");
            VisualElement clippings = panel.Q("land-clippings");
            VisualElement compost = panel.Q("land-fertilizer");
            VisualElement[] row = { wood, chipper, clippings, bin, compost };
            // Built before the null test below, so the message shows "none" for each element the
            // query did not find.
            string geometry = string.Join(", ",
                row.Select(e => e == null ? "none" : $"{e.name} {e.worldBound.xMin:0}-{e.worldBound.xMax:0}"));
            // row.All runs first and short-circuits, so Zip never touches a null. Neighbours may
            // overlap by at most half a unit: wood ending at 100.4 with the chipper starting at
            // 100 passes, 100.6 fails. The spread of vertical centres must be under 2 units.
            Check(row.All(e => e != null)
                  && row.Zip(row.Skip(1), (a, b) => a.worldBound.xMax <= b.worldBound.xMin + 0.5f).All(ok => ok)
                  && row.Max(e => e.worldBound.center.y) - row.Min(e => e.worldBound.center.y) < 2f,
                "wood, the chipper's switch, green waste, the compost bin's switch and fertilizer stand in that order on one line (" + geometry + ")");

            // Each switch's mark stands mid-way between the icons' top and the amounts' bottom,
            // with one pixel of slack in layout units.
            IReadOnlyList<(Rect icons, Rect numbers)> pairs = hud.LandResourceSpansForTest;
            // The span runs from the highest icon top to the lowest amount bottom across every
            // resource pair, so the mark is compared against the whole row and not against one
            // pair.
            float iconsTop = pairs.Min(span => span.icons.yMin);
            float numbersBottom = pairs.Max(span => span.numbers.yMax);
            // One physical pixel in layout units, never below 1. With 2 pixels per point this
            // gives 0.5, raised to 1; with 0.5 it gives 2. A null panel counts as 1, and the 0.01
            // floor keeps the division finite.
            float slack = Mathf.Max(1f, 1f
                / Mathf.Max(0.01f, panel.panel?.scaledPixelsPerPoint ?? 1f));
            foreach ((Button button, string named) in new[] { (chipper, "the wood chipper's switch"),
                                                              (bin, "the compost bin's switch") })
            {
                Rect mark = Hud.SwitchMarkBoundsForTest(button);
                Check(Mathf.Abs(mark.center.y - (iconsTop + numbersBottom) / 2f) <= slack,
                    $"{named}'s mark stands at the middle of the span from the icons' top"
                    + $" to the amounts' bottom (mark centre {mark.center.y:0.##}; span"
                    + $" {iconsTop:0.##} to {numbersBottom:0.##}, middle"
                    + $" {(iconsTop + numbersBottom) / 2f:0.##}, slack {slack:0.##})");
            }

            // Outside the economy both switches must be disabled and show the off glyph. The row
            // is captured at every size without any clicks, so machine state is never changed
            // here.
            if (!economy)
            {
                Check(!chipper.enabledInHierarchy && !bin.enabledInHierarchy
                      && hud.LandChipperGlyphForTest == SwitchGlyph(false)
                      && hud.LandCompostGlyphForTest == SwitchGlyph(false),
                    $"in God Mode both switches show ▷ and take no clicks (chipper {hud.LandChipperGlyphForTest ?? "no mark"}, bin {hud.LandCompostGlyphForTest ?? "no mark"})");
                yield return LandRowAtSizes(hud, "land-row");
                yield break;
            }

            (Button button, string named, System.Func<bool> on, System.Func<string> look)[] switches =
                {
                    (chipper, "the wood chipper's switch", () => controller.ChipperOn, () => hud.LandChipperGlyphForTest),
                    (bin, "the compost bin's switch", () => controller.CompostOn, () => hud.LandCompostGlyphForTest),
                };
            // Snapshots each machine's starting state before any click. Every switch is clicked
            // exactly twice below, so it ends as it began, and both later loops compare against
            // this array.
            bool[] before = switches.Select(s => s.on()).ToArray();
            for (int i = 0; i < switches.Length; i++)
            {
                var (_, named, on, look) = switches[i];
                Check(look() == SwitchGlyph(on()), $"{named} shows {(on() ? "▶" : "▷")} while its machine is {(on() ? "on" : "off")} ({look() ?? "no mark"})");
            }
            yield return LandRowAtSizes(hud, "land-row");

            for (int i = 0; i < switches.Length; i++)
            {
                var (button, named, on, look) = switches[i];
                bool was = before[i];
                Check(button.enabledInHierarchy, $"{named} takes clicks while the world plays the economy");
                yield return ClickInterface(button);
                // Waits up to five seconds for the machine and its glyph to change together. The
                // Check after it repeats the same condition, so a wait that ends without it
                // holding still shows up as a failure.
                yield return WaitFor(() => on() != was && look() == SwitchGlyph(!was), 5f);
                Check(on() != was && look() == SwitchGlyph(!was),
                    $"a click on {named} turns it {(was ? "off" : "on")} and shows {(was ? "▷" : "▶")} (on {on()}, {look() ?? "no mark"})");
                // Captures once after only the chipper has flipped, at 1280 wide by
                // VegShadowHeight, before the bin is clicked.
                if (i == 0)
                {
                    // One switch flipped and the other not yet.
                    yield return AtSize(1280, VegShadowHeight, 1f, () => LandRowAt(hud, "land-row-one-click-1280x720"));
                }
            }

            // Both flipped, then a second click on each puts it back.
            yield return LandRowAtSizes(hud, "land-row-flipped");
            for (int i = 0; i < switches.Length; i++)
            {
                var (button, named, on, look) = switches[i];
                bool was = before[i];
                yield return ClickInterface(button);
                yield return WaitFor(() => on() == was && look() == SwitchGlyph(was), 5f);
                Check(on() == was && look() == SwitchGlyph(was),
                    $"a second click on {named} puts it back (on {on()}, was {was}; {look() ?? "no mark"})");
            }
        }

        /// <summary>
        /// Captures the row once for each entry in LandRowSizes, naming each shot with the size as
        /// a suffix, e.g. land-row-1280x720.
        /// </summary>
        /// <summary>The look a machine switch draws when on or off (Hud.SwitchMarks.Look).</summary>
        private static string SwitchGlyph(bool on) => on ? "play" : "outline";

        private IEnumerator LandRowAtSizes(Hud hud, string name)
        {
            foreach ((int width, int height) in LandRowSizes)
            {
                yield return AtSize(width, height, 1f, () => LandRowAt(hud, $"{name}-{width}x{height}"));
            }
        }

        private IEnumerator LandRowAt(Hud hud, string name)
        {
            // Waits four frames after the size change before reading any bounds.
            yield return Frames(4);
            VisualElement panel = hud.InterfaceRoot.Q("land-stewardship");
            VisualElement row = panel?.Q("land-resources");
            Check(panel != null && row != null && Displayed(row),
                name + ": the Land Stewardship panel and its resource row show at this size");
            // Repeats the condition of the Check above, so CheckInside and SaveSized never run on
            // a missing or hidden row.
            if (panel == null || row == null || !Displayed(row)) { yield break; }
            CheckInside(panel, name);
            Debug.Log($"SelfTest: {name}: the Land Stewardship panel at {panel.worldBound},"
                      + $" its resource row at {row.worldBound}");
            SaveSized(name);
        }

        /// <summary>
        /// Reports every visible Label, Button or LevelRing under the panel whose box pokes more
        /// than half a unit past the panel's box.
        /// </summary>
        private void CheckInside(VisualElement panel, string when)
        {
            // Every drawn label, button and level ring, counted by where it sits.
            Rect box = panel.worldBound;
            // Elements with zero width are skipped. With the panel's right edge at 400, a label
            // ending at 400.4 passes and one ending at 400.6 is listed by name, classes and text.
            var drawn = panel.Query<VisualElement>().ToList()
                .Where(e => e != panel && Displayed(e) && e.worldBound.width > 0f
                            && (e is Label || e is Button || e is LevelRing))
                .Where(e => e.worldBound.xMin < box.xMin - 0.5f || e.worldBound.xMax > box.xMax + 0.5f
                            || e.worldBound.yMin < box.yMin - 0.5f || e.worldBound.yMax > box.yMax + 0.5f)
                .Select(e => e.name + "[" + string.Join(" ", e.GetClasses()) + "] "
                             + (e as Label)?.text)
                .ToList();
            Check(drawn.Count == 0, when + ", every part of the panel is inside it (" + string.Join("; ", drawn) + ")");
        }

        /// <summary>
        /// Wraps the card's pixel box in a delegate, so it is worked out at the end of the frame
        /// when the capture happens, and stores the result in LoadingLook.
        /// </summary>
        public static IEnumerator MeasureLoading(VisualElement card) =>
            MeasureFrame("loading", () => CardBox(card), look => LoadingLook = look);

        /// <summary>Measures the frame at the end of this frame (and the card's box in it, if
        /// given), and saves it when a capture directory is set.</summary>
        private static IEnumerator MeasureFrame(string name, System.Func<Rect?> card,
            System.Action<FrameLook> done)
        {
            // Capturing after WaitForEndOfFrame reads the finished frame, after rendering is done.
            yield return new WaitForEndOfFrame();
            var frame = ScreenCapture.CaptureScreenshotAsTexture();
            // The finally destroys the captured texture even when measuring or writing throws.
            // done is called only when everything before it succeeds.
            try
            {
                var look = FrameLook.Measure(frame.GetPixels32(), frame.width, frame.height,
                    card?.Invoke());
                Debug.Log($"Launch look: the {name} frame, {look}.");
                string directory = CaptureDirectory;
                if (directory != null)
                {
                    Directory.CreateDirectory(directory);
                    File.WriteAllBytes(Path.Combine(directory, $"launch-look-{name}.png"),
                        frame.EncodeToPNG());
                }
                done(look);
            }
            finally
            {
                Object.Destroy(frame);
            }
        }

        /// <summary>
        /// Returns the card's box in screen pixels. It returns null when the card or its panel is
        /// absent, when the window corners cannot be read, or when the box has no area.
        /// </summary>
        private static Rect? CardBox(VisualElement card)
        {
            if (card?.panel == null || !LoadingPictureCompositor.WindowCorners(card.panel,
                out Vector2 surfaceBL, out Vector2 surfaceTR)) { return default; }
            Rect box = LoadingPictureCompositor.ToPixels(card.worldBound, surfaceBL, surfaceTR,
                Screen.width, Screen.height);
            return box.width <= 0f || box.height <= 0f ? default : (Rect?)box;
        }

        /// <summary>
        /// Checks the loading frame that was measured earlier, then waits for the globe page to
        /// open and measures its frame before Finish.
        /// </summary>
        private IEnumerator LaunchLookTest()
        {
            Check(!Application.isBatchMode, "the launch look test runs in a real window (batch mode draws no window)");
            Check(FixedCanvas.Active, "the fixed canvas is on, as in a player's launch on the Mac");
            Check(LoadingLook.HasValue, "the loading screen measured its own frame once its picture faded in");
            if (LoadingLook.HasValue)
            {
                FrameLook loading = LoadingLook.Value;
                Check(!loading.Black, $"the loading screen's frame draws ({loading})");
                Check(loading.CardShows, $"the loading card shows its words and mark ({loading})");
            }

            GameDirector director = bootstrap.Director;
            // Waits up to 30 seconds for the globe page, with no cover, no travel and no
            // LoadingScreen object left in the scene.
            yield return WaitFor(() => director != null && director.Current == GameDirector.Mode.Globe
                                       && !director.Cover.Active && !director.Traveling
                                       && Object.FindFirstObjectByType<LoadingScreen>() == null, 30f);
            // After the wait, only the page and the absence of the loading screen are checked.
            Check(director != null && director.Current == GameDirector.Mode.Globe
                  && Object.FindFirstObjectByType<LoadingScreen>() == null,
                "the app opens on the planetary view, and the loading screen is gone");

            // Thirty frames pass before the globe frame is measured.
            yield return Frames(30);
            FrameLook? globe = null;
            // A null card means only the frame itself is measured; the lambda stores the result in
            // the local globe.
            yield return MeasureFrame("globe", null, look => globe = look);
            Check(globe != null && !globe.Value.Black, $"the planetary view's frame draws ({globe?.ToString() ?? "not measured"})");

            Finish();
        }

        /// <summary>Runs a body with the interface panel rendered into a target of the given
        /// logical size at a scale, then puts the panel back.</summary>
        private IEnumerator AtSize(int width, int height, float scale, System.Func<IEnumerator> body)
        {
            // The same as the full overload, with no enter or leave steps.
            return AtSize(width, height, scale, body, null, null);
        }

        private IEnumerator AtSize(int width, int height, float scale, System.Func<IEnumerator> body,
            System.Action enter, System.Action leave)
        {
            // Saves the panel's scale, target and clear colour so they can be put back after the
            // body runs.
            var panel = bootstrap.Interface.Panel;
            float oldScale = panel.scale;
            RenderTexture oldTarget = panel.targetTexture;
            Color oldClearValue = panel.colorClearValue;
            // The texture is the logical size times the scale, e.g. 390×844 at scale 3 gives
            // 1170×2532.
            sizedTarget = new RenderTexture(Mathf.RoundToInt(width * scale), Mathf.RoundToInt(height * scale),
                24, RenderTextureFormat.ARGB32);
            sizedName = $"{width}x{height}";
            panel.targetTexture = sizedTarget;
            panel.clearColor = true;
            panel.colorClearValue = Color.clear;
            panel.scale = scale;
            // enter runs after the panel is pointed at the new target and before the refresh, so
            // profile changes show up in the first laid-out frames.
            enter?.Invoke();
            bootstrap.Interface.ForceRefresh();
            yield return Frames(8);
            yield return body();
            // leave runs before the original target and scale are restored. sizedTarget is cleared
            // afterwards, so any later SaveSized call returns without writing.
            leave?.Invoke();
            panel.targetTexture = oldTarget;
            panel.clearColor = false;
            panel.colorClearValue = oldClearValue;
            panel.scale = oldScale;
            sizedTarget.Release();
            Object.Destroy(sizedTarget);
            sizedTarget = null;
            bootstrap.Interface.ForceRefresh();
            yield return Frames(6);
        }

        /// <summary>
        /// True when the point is in front of the camera, inside its pixel rect, and not under any
        /// interface element.
        /// </summary>
        private bool OnOpenField(Vector3 world)
        {
            Camera camera = bootstrap.CameraController.GetComponent<Camera>();
            Vector3 screen = camera.WorldToScreenPoint(world);
            var point = new UnityEngine.Vector2(screen.x, screen.y);
            return screen.z > 0 && camera.pixelRect.Contains(point) && !bootstrap.Interface.InterfaceAt(point);
        }

        /// <summary>Slides the site camera sideways until a subject is off every panel.</summary>
        private IEnumerator FrameClearOfInterface(Vector3 subject)
        {
            SiteCameraController cameraController = bootstrap.CameraController;
            Camera camera = cameraController.GetComponent<Camera>();
            Vector3 start = cameraController.Target;
            Vector3 right = camera.transform.right;
            // Offsets are measured from the original target, not added up: step n moves right by
            // 0.05·n·Distance, reaching 0.4·Distance at step 8. The loop tests first, so an
            // already clear subject never moves the camera.
            for (int step = 1; step <= 8 && !OnOpenField(subject); step++)
            {
                cameraController.Frame(start + right * (0.05f * cameraController.Distance * step),
                    cameraController.Distance, cameraController.Pitch, cameraController.Yaw);
                yield return Frames(20);
            }
        }

        /// <summary>
        /// Does nothing without a capture directory or a sized target. Otherwise it renders the
        /// world at the sized target's pixel size and aspect, reads back both layers, and writes
        /// the world and interface composited together as name.png.
        /// </summary>
        private void SaveSized(string name)
        {
            string directory = CaptureDirectory;
            if (directory == null || sizedTarget == null)
            {
                return;
            }
            Directory.CreateDirectory(directory);
            int width = sizedTarget.width, height = sizedTarget.height;
            // The world rendered at the sized target's size, composited under the interface.
            Camera camera = bootstrap.CameraController.GetComponent<Camera>();
            var shot = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
            float oldAspect = camera.aspect;
            camera.targetTexture = shot;
            camera.aspect = (float)width / height;
            Rect whole = BatchDeviceScreen.WholeTexture(camera);
            camera.Render();
            camera.rect = whole;
            FixedCanvas.RestoreCamera(camera);
            camera.aspect = oldAspect;
            var world = new Texture2D(width, height, TextureFormat.RGB24, false);
            var interfaceShot = new Texture2D(width, height, TextureFormat.RGBA32, false);
            RenderTexture.active = shot;
            world.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            world.Apply();
            RenderTexture.active = sizedTarget;
            interfaceShot.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            interfaceShot.Apply();
            RenderTexture.active = null;
            Texture2D composite = PlayerCapture.Composite(world, interfaceShot);
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), composite.EncodeToPNG());
            // Composite may hand back one of its inputs. The result is destroyed on its own only
            // when it is a different texture, so no texture is destroyed twice.
            if (composite != world && composite != interfaceShot)
            {
                Object.Destroy(composite);
            }
            Object.Destroy(world);
            Object.Destroy(interfaceShot);
            shot.Release();
            Object.Destroy(shot);
            Debug.Log($"SelfTest: saved {name}.png");
        }

        private void CheckOverflow(string where)
        {
            // The first check of the run also confirms that overflow styles can be read at all.
            if (overflowChecks == 0)
            {
                Check(InterfaceOverflow.CanReadOverflow,
                    "the overflow check can read each element's overflow style");
            }
            List<InterfaceOverflow.Problem> problems = InterfaceOverflow.Find(bootstrap.Interface.InterfaceRoot);
            overflowChecks++;
            if (problems.Count > 0)
            {
                overflowFailures++;
            }
            // The message lists at most eight problems.
            Check(problems.Count == 0,
                $"overflow at {where}: " + (problems.Count == 0
                    ? "none"
                    : $"{problems.Count} — " + string.Join(" | ", problems.Take(8))));
        }

        /// <summary>The cell nearest the site's centre that holds a canopy, or the nearest
        /// cell at all when none does.</summary>
        private string LayoutCell()
        {
            // Picks the canopy cell with the smallest x²+z², the one nearest x=0, z=0, and uses
            // the nearest cell of any kind when no cell holds a canopy.
            SiteData.Cell cell = bootstrap.Site.cells
                .Where(c => c.canopies.Count > 0)
                .OrderBy(c => c.x * c.x + c.z * c.z)
                .FirstOrDefault();
            if (cell == null)
            {
                cell = bootstrap.Site.cells.OrderBy(c => c.x * c.x + c.z * c.z).First();
            }
            return cell.index;
        }

        /// <summary>
        /// Runs the touch states under each phone or tablet profile and reports only the overflow
        /// checks made during this sweep.
        /// </summary>
        private IEnumerator TouchOverflowSweep(bool tablet)
        {
            Hud hud = bootstrap.Interface;
            string cell = LayoutCell();
            int checks = overflowChecks;
            int failures = overflowFailures;
            // Phone profiles whose names start with android-small are dropped unless Hud.Frame5
            // holds.
            string[] profiles = tablet ? TabletProfiles
                : Hud.Frame5 ? PhoneProfiles
                : PhoneProfiles.Where(n => !n.StartsWith("android-small")).ToArray();
            foreach (string name in profiles)
            {
                InterfaceLayout.Profile profile = InterfaceLayout.Find(name).Value;
                // Cleared for each profile, so the check after AtSize covers only the menus seen
                // under that profile.
                sheetsChecked.Clear();
                yield return AtSize(Mathf.RoundToInt(profile.Width), Mathf.RoundToInt(profile.Height), profile.Scale,
                    () => TouchStates(hud, cell, name),
                    () =>
                    {
                        InterfaceLayout.Simulate(profile);
                        InterfaceLayout.Force(profile.Layout);
                    },
                    () =>
                    {
                        InterfaceLayout.Simulate(null);
                        InterfaceLayout.Force(tablet ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
                    });
                Check(sheetsChecked.Contains("frame-hold-menu") && sheetsChecked.Contains("filter-menu"),
                    "the edge guard checked a hold menu and a filter menu at " + name + " (checked: "
                    + (sheetsChecked.Count == 0 ? "none" : string.Join(", ", sheetsChecked)) + ")");
            }
            // Repeats the leave step once the loop ends, then resets the phone capture states.
            InterfaceLayout.Simulate(null);
            InterfaceLayout.Force(tablet ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            hud.PhoneCaptureReset();
            yield return Frames(6);
            Debug.Log($"SelfTest: overflow sweep ({(tablet ? "tablets" : "phones")}): {overflowChecks - checks} states checked,"
                      + $" {overflowFailures - failures} with problems.");
        }

        /// <summary>The states that show the pouch's species names: the plant row, the species picker and the Seed Bank.</summary>
        static bool ShowsLongNames((string name, System.Action state) s) => s.name == "plant" || s.name == "species-picker" || s.name == "seedbank";

        /// <summary>
        /// Goes through the ordinary states, then the states that show long names with LongNames in
        /// force, and restores names before the last pages.
        /// </summary>
        private IEnumerator TouchStates(Hud hud, string cell, string profile)
        {
            hud.PhoneCaptureReset();
            bool ipad = profile.StartsWith("ipad");
            // Landscape profiles and every profile whose name starts with ipad pass true as the
            // second argument.
            yield return FrameArrangement(profile, profile.Contains("landscape") || ipad, ipad);
            yield return States(hud.PhoneCaptureStates(cell), profile, false);
            // LongNames returns the action that undoes it, and that action is called once the
            // long-name states are done.
            System.Action restore = LongNames();
            yield return States(hud.PhoneCaptureStates(cell).Where(ShowsLongNames).ToList(),
                profile + ", longest names", true);
            restore();
            hud.PhoneCaptureReset();
            yield return Frames(4);
            if (Hud.Frame5)
            {
                yield return Frame5DecorWidestLook(hud, profile);
            }
            yield return SeedBankPage(hud, profile, false);
        }
    }
}
