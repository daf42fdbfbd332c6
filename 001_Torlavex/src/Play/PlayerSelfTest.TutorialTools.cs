/*
 * Checks, during a tutorial run, that each player tool the HUD exposes shows, hides, holds its
 * place and stays clear of the others, and sets up the window and panel scale those checks run at.
 * TouchLayoutForTutorials picks touch or desktop from launch arguments, may fit the window to a
 * declared device profile, then sizes every panel to a point width through TutorialsPanelScale. At
 * each tutorial point CheckToolsInPlace gathers the tools from TutorialTools, sorts them into
 * missing, closed, open and moving, and tests visibility, overlap and stability. Placements carry
 * across calls in trayPlaces, keyed by window shape, and in actionPlacesBeforeWin, which the check
 * at WonPoint compares against, so a check before the win must run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Presentation;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        Torlavex.Play.PlayerSelfTest.TutorialClock tutorialClock;
        System.Collections.Generic.Dictionary<string, UnityEngine.Rect> actionPlacesBeforeWin;
        bool tutorialsScaled;
        string windowFittedTo;

        /// <summary>
        /// Runs the tutorial play test with a fresh TutorialClock, logs the clock's table, then
        /// drops the clock so TutorialPart records nothing outside a timed run.
        /// </summary>
        private IEnumerator TimedTutorialPlay()
        {
            tutorialClock = new TutorialClock();
            yield return TutorialPlayTest();
            Debug.Log(tutorialClock.Table());
            tutorialClock = null;
        }

        // The time up to here, named.
        private float TutorialPart(string name, float from)
        {
            // Returns the current time so callers can chain parts: each call's result becomes the
            // next call's from, so parts neither overlap nor leave gaps. With no clock the time is
            // still returned and nothing is recorded.
            float now = Time.realtimeSinceStartup;
            tutorialClock?.Part(name, now - from);
            return now;
        }

        // Whether a checked tool is one of the action buttons that must not move at the win.
        private static bool ActionButton(string name) =>
            name.StartsWith("verb-")
            || name == "frame-collect" || name == "frame-fertilize" || name == "frame-fence"
            || name == "frame-raze" || name == "frame-delete" || name == "frame-brush";

        // How far a measured place may drift before it counts as moved: half a point past
        // one physical pixel in the element's own panel, never less than one point. An
        // element without a panel counts one pixel per point.
        private static float PixelSlack(VisualElement element)
        {
            float designPixel = 1f;
            float designSeam = 1f;
            float pointSeam = 0.01f;
            // Example: at 2 pixels per point one pixel is 0.5 point, so 0.5 + 0.5 gives 1 point;
            // at 0.5 pixels per point one pixel is 2 points, giving 2.5. The 0.01 floor keeps a
            // zero scale from dividing by zero, capping the slack at 100.5 points.
            float seam   = designSeam / Mathf.Max(pointSeam, element?.panel?.scaledPixelsPerPoint ?? 1f);
            return Mathf.Max(designPixel, seam + 0.5f);
        }

        // Whether `element`, or anything it sits in, is moving on its own: a bloom, or a
        // pile's glide whose resolved `left` or `top` has not yet reached the one it was set to.
        private static bool Moving(VisualElement element)
        {
            // The slack is computed once from the starting element's panel and used for every
            // ancestor.
            float slack = PixelSlack(element);
            for (var e = element; e != null; e = e.parent)
            {
                // A bloom counts as moving at once, whatever its measured position.
                if (e.ClassListContains("tool-bloom")) return true;
                if (e.ClassListContains("fr5-pile-glide"))
                {
                    // A glide is still moving when its laid-out left or top differs from the
                    // inline value it was given by more than the slack; when both are within slack
                    // the walk goes on to the parent rather than returning false, since an outer
                    // pile may still be gliding.
                    if (!(Mathf.Abs(e.resolvedStyle.left - e.style.left.value.value) > slack)
                        && !(Mathf.Abs(e.resolvedStyle.top - e.style.top.value.value) > slack))
                        continue;
                    return true;
                }
            }
            return false;
        }

        // The tools to check, each by the name it is reported under: the touch buttons or the
        // desktop verbs, a button per pouch card, and the decorate button and land chipper
        // where they are open.
        private List<(string name, VisualElement element)> TutorialTools(bool touch)
        {
            // The HUD's root is the only tree searched for named buttons.
            var hud = bootstrap.Interface;
            var root = hud.InterfaceRoot;
            Button Named(string name)
            {
                // Only buttons still attached to a panel count; First throws when none match, so
                // every named touch tool must exist.
                var matches = root.Query<Button>(name).Where(p => p.panel != null);
                return matches.First();
            }
            var found = new List<(string, VisualElement)>();
            var pouchSlots = ViewModelNow().Pouch;
            int cards = pouchSlots.Count;
            // Touch layouts return here with only named frame buttons; the desktop verbs, decorate
            // button and land chipper are never part of a touch set.
            if (touch)
            {
                // The quick buttons, the road tools of the layout in use, and a button per
                // pouch card, by the names the views give them.
                string[] roadTools = Hud.Frame5
                    ? new[] { "frame-menu", "frame-skills", "frame-assign", "frame-wood-switch" }
                    : new[] { "frame-bank", "frame-all-seeds" };
                // The six action tools come first, then the layout's road tools; a frame-slot per
                // pouch card follows, numbered by position.
                foreach (string named in new[] { "frame-collect", "frame-fertilize", "frame-fence", "frame-raze", "frame-delete", "frame-brush" }.Concat(roadTools))
                    found.Add((named, Named(named)));
                for (int index = 0; index < cards; index++)
                    found.Add(($"frame-slot-{index}", Named($"frame-slot-{index}")));
                return found;
            }
            // Each verb is reported as "verb-" plus its lower-cased enum name, so
            // Verb.Shoo becomes "verb-shoo".
            foreach (Verb verb in new[] { Verb.Fence, Verb.Raze, Verb.Delete, Verb.Collect, Verb.Fertilize, Verb.Brush, Verb.Shoo, Verb.Move, Verb.Follow })
                found.Add(("verb-" + verb.ToString().ToLowerInvariant(), hud.VerbButton(verb)));
            // Found by class name in the HUD root rather than through VerbButton.
            found.Add(("verb-deselect", root.Q(null, "verb-deselect")));
            for (int index = 0; index < cards; index++)
                // A pouch card by its slot's own index, not its position.
                found.Add(($"pouch-card-{pouchSlots[index].Index}", hud.PouchCardForTest(index)));
            found.Add(("all-seeds", hud.AllSeedsForTest));
            found.Add(("seed-bank", root.Q(null, "seed-bank-button")));
            // The decorate button is only checked while decorating is open.
            if (bootstrap.Controller.DecorateOpen)
                found.Add(("decor-button", root.Q("decor-button")));
            // The land chipper is checked below as the wood switch, so it has to be part of
            // the checked set.
            var chip = hud.LandChipperForTest;
            // Only added when attached and showing, so a hidden chipper is simply absent and the
            // wood-switch check below skips it.
            if (chip?.panel != null && ToolShows(chip))
                found.Add(("land-chipper", chip));
            return found;
        }

        // The element, or what it sits in, that the tutorial has locked; null when none is.
        private static VisualElement LockHolder(VisualElement element)
        {
            // Returns the nearest locked element, counting the element itself, so a locked
            // container closes everything inside it.
            for (var e = element; e != null; e = e.parent)
                if (e.ClassListContains("tutorial-locked")) return e;
            return null;
        }

        // Whether a tool shows: no display:none and no visibility:hidden anywhere above it.
        private static bool ToolShows(VisualElement element)
        {
            // Checks resolved styles on the element and every parent; a single undisplayed or
            // hidden ancestor hides the tool.
            for (var e = element; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None
                    || e.resolvedStyle.visibility == Visibility.Hidden) return false;
            return true;
        }

        // How much of the element's opacity survives into what the player sees: the product
        // of the resolved opacities from the element itself up to the root.
        private static float ShownOpacity(VisualElement element)
        {
            // Example: an element at 0.8 inside a parent at 0.5 shows at 0.4.
            float shown = 1f;
            for (var e = element; e != null; e = e.parent)
                shown *= e.resolvedStyle.opacity;
            return shown;
        }

        /// <summary>
        /// Sorts each tool into missing, closed, open or moving, checks that closed tools hide and
        /// ignore input and that open ones show, then tests the settled open ones for overlap, for
        /// stability across checks and against the tutorial's wood-switch state, and reports every
        /// problem in one Check. point names the tutorial moment; WonPoint triggers the after-win
        /// comparison.
        /// </summary>
        private void CheckToolsInPlace(string point, bool touch)
        {
            var problems = new List<string>();
            var closed = new List<string>();
            var placed = new List<(string name, Rect bounds)>();
            var tools = TutorialTools(touch);
            foreach (var (name, element) in tools)
            {
                // A missing or detached tool is reported and skipped; it takes no part in the
                // later checks.
                if (element == null || element.panel == null) { problems.Add($"{name} is missing"); continue; }
                // The brush only has to hide while Add hexes is closed; it is then neither closed
                // nor placed, so it never enters the overlap or stability checks.
                if ((name == "verb-brush" || name == "frame-brush") && !bootstrap.Controller.AddHexesOpen)
                {
                    if (ToolShows(element))
                        problems.Add($"{name} shows at a queue of {bootstrap.Controller.QueueLimit} hex, where Add hexes hides ({element.worldBound})");
                    continue;
                }
                // A locked tool must hide and refuse input; on desktop it must still keep more
                // than one point of width and height so the tray does not close up around it. The
                // land chipper is exempt from that size rule.
                if (LockHolder(element) is { } hideBox)
                {
                    closed.Add(name);
                    if (ToolShows(element)) problems.Add($"{name} is closed but shows ({element.worldBound})");
                    if (element.enabledInHierarchy) problems.Add($"{name} is closed but takes input");
                    if (!touch && name != "land-chipper"
                        && (element.worldBound.width <= 1f || element.worldBound.height <= 1f))
                        problems.Add($"{name} is closed but gives up its place in the tray ({element.worldBound})");
                    continue;
                }
                var bounds = element.worldBound;
                // An open tool must be more than one point wide and tall and be shown all the way
                // up.
                if (bounds.width <= 1f || bounds.height <= 1f || !ToolShows(element))
                {
                    problems.Add($"{name} is open but does not show ({bounds})"); continue;
                }
                // A tool mid-bloom or mid-glide is left out of placed, so it is neither tested for
                // overlap nor remembered as a position; a moving action button at the win is
                // therefore reported as not standing still.
                if (Moving(element)) continue;
                // An open tool dimmer than SwayCalmLevel through its ancestors is reported but
                // still placed.
                if (ShownOpacity(element) < SwayCalmLevel)
                    problems.Add($"{name} is open but nearly invisible ({ShownOpacity(element):0.00})");
                placed.Add((name, bounds));
            }
            Debug.Log($"Tool places at {point} ({(touch ? "touch" : "desktop")}, {Screen.width}x{Screen.height}): " +
                string.Join("; ", placed.Select(t => $"{t.name} {t.bounds.x:0},{t.bounds.y:0} {t.bounds.width:0}x{t.bounds.height:0}")));
            // The slack comes from the first attached tool's panel; with none it falls back to one
            // pixel per point, giving 1.5.
            float slack = PixelSlack(tools.Select(t => t.element).FirstOrDefault(e => e?.panel != null));
            // Any point other than WonPoint overwrites the baseline with the action buttons placed
            // now, so the win is compared with the latest check before it.
            if (point == WonPoint) CheckToolsStay(placed, slack);
            else actionPlacesBeforeWin = placed.Where(t => ActionButton(t.name)).ToDictionary(t => t.name, t => t.bounds);
            // Touch runs skip the tray memory and report zero compared.
            int remembered = touch ? 0 : CheckTrayStays(point, placed, slack, problems);
            // Each unordered pair is tested once: ten placed tools give 45 tests.
            for (int i = 0; i < placed.Count; i++)
                for (int j = i + 1; j < placed.Count; j++)
                    if (OverlayStack.Meet(placed[i].bounds, placed[j].bounds, 3f))
                        problems.Add($"{placed[i].name} {placed[i].bounds} overlaps {placed[j].name} {placed[j].bounds}");
            // Aunty's chip must stand clear of every tool that shows.
            if (touch && Hud.Frame5)
            {
                var chip = bootstrap.Interface.Frame5CoachForTest;
                // The coach chip counts only when attached, shown and more than one point tall;
                // every showing tool wider than a point is tested against it, moving ones
                // included.
                if (chip?.panel != null && ToolShows(chip) && chip.worldBound.height > 1f)
                {
                    var walked = tools
                        .Where(t => t.element?.panel != null && ToolShows(t.element)
                            && t.element.worldBound.width > 1f && OverlayStack.Meet(chip.worldBound, t.element.worldBound, ClickRiseRatio))
                        .Select(t => $"{t.name} {t.element.worldBound}").ToList();
                    Check(walked.Count == 0,
                        $"{point}: Aunty's chip stands clear of every tool that shows ({chip.worldBound}{(walked.Count > 0 ? ": " + string.Join("; ", walked) : "")})");
                }
            }
            // Aunty's line measures as tall as it shows, within a pixel, at every point.
            if (touch && Hud.Frame5)
            {
                (float, float)? fit = bootstrap.Interface.CoachLineFitForTest();
                // Runs only when the HUD returns a measurement; a null result skips it. Example:
                // 40.6 measured against 40 shown passes, 41.2 fails.
                if (fit is (float measured, float wanted))
                    Check(Mathf.Abs(measured - wanted) <= 1f,
                        $"{point}: Aunty's line measures as tall as it shows ({measured:0.#} pt measured, {wanted:0.#} shown)");
            }
            // Desktop checks the land chipper and touch checks the Frame5 layout's wood switch;
            // other touch layouts have none.
            string woodSwitch = touch ? (Hud.Frame5 ? "frame-wood-switch" : null) : "land-chipper";
            // Skipped when the switch was not gathered, such as a hidden land chipper.
            if (woodSwitch != null && tools.Any(t => t.name == woodSwitch))
            {
                var tutorial = bootstrap.Controller.Tutorial;
                if (tutorial != null)
                {
                    bool locked = closed.Contains(woodSwitch);
                    // The switch must be closed exactly while the chipper is still locked: closed
                    // yet unlocked, or open yet locked, are both problems.
                    if (locked == tutorial.ChipperUnlocked)
                        problems.Add($"the wood switch is {(locked ? "closed" : "open")} at step {tutorial.Step} of {tutorial.StepCount}: it opens at the win");
                }
            }
            // One Check per point carries every problem found, plus the closed tools and, on
            // desktop, how many tray tools were compared.
            Check(problems.Count == 0,
                point + ": the open tools show without overlapping, and the closed ones hide (" +
                (closed.Count == 0 ? "none closed" : "closed: " + string.Join(", ", closed)) +
                (touch ? ")" : $"; in their places, and {remembered} of the tray's tools that showed before stand where they first stood)") +
                (problems.Count > 0 ? ": " + string.Join("; ", problems) : ""));
        }

        // Remembers where each tray tool first stood, per window size and mode, and reports
        // any that stand elsewhere later; returns how many were compared.
        private int CheckTrayStays(string point, List<(string name, Rect bounds)> settled, float slack, List<string> problems)
        {
            // Positions are remembered per window size and decorating mode, such as "1920x1080,
            // decorating", since the tray may lay out differently in each.
            var shape = $"{Screen.width}x{Screen.height}{(bootstrap.Controller.DecorMode ? ", decorating" : "")}";
            Dictionary<string, (Rect bounds, string point)> remembered;
            if (!trayPlaces.TryGetValue(shape, out remembered))
                trayPlaces[shape] = remembered = new Dictionary<string, (Rect, string)>();
            int compared = 0;
            foreach (var (name, bounds) in settled)
            {
                if (name == "land-chipper") continue;
                // The first sighting of a tool under a shape becomes its reference, with the point
                // it was seen at; later sightings compare against it and never replace it.
                if (!remembered.TryGetValue(name, out var first)) { remembered[name] = (bounds, point); continue; }
                compared++;
                // Example with slack 1: a tool first centred at 100,40 and now at 101.5,40 is 1.5
                // away and reported; a width change of 0.8 is not.
                if (Vector2.Distance(first.bounds.center, bounds.center) > slack ||
                    Mathf.Abs(first.bounds.width - bounds.width) > slack ||
                    Mathf.Abs(first.bounds.height - bounds.height) > slack)
                    problems.Add($"{name} stood at {first.bounds} at {first.point} and stands at {bounds} ({shape})");
            }
            return compared;
        }

        // The action buttons that showed at the last check before the win must still stand
        // where they stood.
        private void CheckToolsStay(List<(string name, Rect bounds)> settled, float slack)
        {
            // Without a baseline the win check fails outright rather than passing with nothing
            // compared.
            if (actionPlacesBeforeWin == null)
            {
                Check(false, "the win's action buttons: no check before the win to compare with");
                return;
            }
            var after = settled.Where(t => ActionButton(t.name)).ToDictionary(t => t.name, t => t.bounds);
            var moved = new List<string>();
            foreach (var (name, before) in actionPlacesBeforeWin)
            {
                // A button placed before the win but missing, moving or hidden now is reported as
                // not standing still; only centre distance and width are compared, not height.
                if (!after.TryGetValue(name, out var now))
                    moved.Add($"{name} stood at {before} and does not stand still after the win");
                else if (Vector2.Distance(before.center, now.center) > slack || Mathf.Abs(before.width - now.width) > slack)
                    moved.Add($"{name} moved from {before} to {now}");
            }
            Check(moved.Count == 0,
                $"{WonPoint}: the {actionPlacesBeforeWin.Count} action buttons that showed before the win stand where they stood" +
                (moved.Count > 0 ? ": " + string.Join("; ", moved) : " (" + string.Join(", ", actionPlacesBeforeWin.Keys) + ")"));
        }

        // A -touchLayout launch runs the tutorials on a touchscreen at the phone's or the
        // tablet's width, or a declared phone profile's; any other batch launch at the
        // desktop's design width.
        private IEnumerator TouchLayoutForTutorials(string fallback = null)
        {
            // Without -touchLayout (or a fallback layout) the run stays on desktop, and
            // BatchDesktopScale decides whether to rescale.
            string explicitLayout = LaunchArguments.Value("-touchLayout") ?? fallback;
            if (explicitLayout == null) { yield return BatchDesktopScale(); yield break; }
            // Both flags are set before any waiting, so TutorialsPanelScale at the end applies the
            // scale.
            tutorialsTouch = tutorialsScaled = true;
            // A simulated touchscreen device is added for the touch run.
            touchscreen = InputSystem.AddDevice<Touchscreen>();
            touchscreen.MakeCurrent();              // the takeover and the taps all ask .current
            // Only the value "tablet" selects the tablet layout and its 1180-point width; any
            // other value gives the phone layout at 852.
            InterfaceLayout.Force(explicitLayout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            tutorialsPoints = explicitLayout == "tablet" ? 1180f : 852f;
            string phone = LaunchArguments.Value("-phoneProfile");
            if (phone != null)
            {
                var profile = InterfaceLayout.Find(phone);
                // An unknown profile fails this check and the run goes on at the stock width.
                Check(profile.HasValue, $"-phoneProfile {phone} is a known profile (UI/InterfaceLayout.cs)");
                if (profile is { } device)
                {
                    tutorialsPoints = device.Width;   // panel first, then the window
                    yield return WindowOfDevice(device);
                }
            }
            // With null no earlier scale is logged; the panels are simply set.
            yield return TutorialsPanelScale(null);
        }

        private IEnumerator BatchDesktopScale()
        {
            // Only batch runs without a hand-set -uiScale are rescaled; otherwise the panels are
            // left as they are.
            if (!Application.isBatchMode || LaunchArguments.Has("-uiScale")) yield break;
            tutorialsScaled = true;
            tutorialsPoints = BatchDesktopPoints;   // the panel is the design width, whatever the pixels
            yield return TutorialsPanelScale(null);
        }

        // Fits the window to a phone's shape, outside batch mode, and checks that it took.
        private IEnumerator WindowOfDevice(InterfaceLayout.Profile device)
        {
            // A batch run keeps its screen size, so the profile only affects the panel width and
            // safe area.
            if (Application.isBatchMode)
            {
                Debug.Log($"SelfTest: batch mode keeps its {Screen.width}×{Screen.height} screen; {device.Name} sets the panel width and the safe area only.");
                yield break;
            }
            // Skips refitting when this device was already fitted and the window still has its
            // shape.
            if (windowFittedTo == device.Name && HasDeviceShape(Screen.width, Screen.height, device))
                yield break;
            yield return FitWindowToDevice(device, line => Debug.Log("SelfTest: " + line));
            // The name is recorded even when the fit fails; the guard above still refits on the
            // next call, because the shape test then fails.
            windowFittedTo = device.Name;
            Check(HasDeviceShape(Screen.width, Screen.height, device),
                $"the {Screen.width}×{Screen.height} window has the shape of {device.Name}, {device.Width}×{device.Height}");
            // The scale step runs whether or not the shape check passed.
            yield return ProfileScaleAfterFit(device);
        }

        // Once the window has a device's shape, the profile the launch declared sets the
        // interface scale. Where -uiScale set it by hand, the hand value is only reported,
        // with a warning where it does not fit the device.
        private IEnumerator ProfileScaleAfterFit(InterfaceLayout.Profile device)
        {
            // Does nothing unless the launch declared this same device and no fixed canvas is
            // active.
            var declared = InterfaceLayout.LaunchProfile;
            if (declared is not { } profile || profile.Name != device.Name || FixedCanvas.Active)
                yield break;
            var hud = bootstrap.Interface;
            if (!InterfaceLayout.ProfileSetsScale)
            {
                // The hand-set scale is read from the HUD panel when there is one, else from
                // InterfaceLayout.
                float manual = hud != null ? hud.Panel.scale : InterfaceLayout.Scale();
                // Example: at scale 2 a 1170×2532 window lays out 585×1266 points.
                string note = $"SelfTest: interface scale {manual:0.###} px per pt (-uiScale): the {Screen.width}×{Screen.height} window lays out " +
                    $"{Screen.width / manual:0}×{Screen.height / manual:0} pt, and {device.Name} is {device.Width}×{device.Height} pt.";
                // The warning appears only when the hand-set scale does not fit and
                // InterfaceLayout.ScaleWarned is not set; otherwise the note is logged plainly.
                if (!InterfaceLayout.ScaleFits(manual, Screen.width, device) && !InterfaceLayout.ScaleWarned)
                    Debug.LogWarning($"{note} -uiScale contradicts -phoneProfile {device.Name}, which sets {InterfaceLayout.WindowScale(Screen.width, device):0.###} here.");
                else Debug.Log(note);
                yield break;
            }
            // The profile's scale goes to the HUD panel and to every overlay and main panel of the
            // director's interface, so all of them lay out at the same point size.
            float scale = InterfaceLayout.Scale();
            if (hud != null) hud.Panel.scale = scale;
            var director = bootstrap.Director;
            if (director?.Interface != null)
                foreach (var panel in director.Interface.OverlayPanels.Append(director.Interface.Panel))
                    panel.scale = scale;
            Debug.Log($"SelfTest: interface scale {scale:0.###} px per pt, set by -phoneProfile {device.Name}: the {Screen.width}×{Screen.height} window lays out {Screen.width / scale:0}×{Screen.height / scale:0} pt.");
            yield return Frames(5);   // property changes apply on a panel's own update
        }

        // The panel's point width a touch run targets: the simulated device's when there is
        // one, else the stock phone or tablet width.
        private static float TouchPoints(bool tablet) =>
            InterfaceLayout.Simulated is { } profile
                ? profile.Width
                : (tablet ? 1180f : 852f);

        // Whether a window has one device's shape, within rounding.
        internal static bool HasDeviceShape(int width, int height, InterfaceLayout.Profile device) =>
            Mathf.Abs(width * device.Height - height * device.Width) <= (device.Height + device.Width) / 2f + 1f;

        // Asks for the largest window of the device's shape the desk holds, and asks again,
        // smaller, when the window it got has another shape.
        internal static IEnumerator FitWindowToDevice(InterfaceLayout.Profile device, Action<string> log)
        {
            // The starting ratio of window pixels per device point comes from
            // InterfaceLayout.DeviceWindowFit, given the desktop's system size.
            float ratio = InterfaceLayout.DeviceWindowFit(device,
                Display.main.systemWidth, Display.main.systemHeight);
            // At most three sizes are asked for; after the last one the coroutine ends without a
            // further test, leaving the caller's shape check to report.
            for (int ask = 0; ask < 3; ask++)   // retried: the desk may not give the first size asked
            {
                // Example: a 390×844 device at ratio 2 asks for 780×1688.
                int width = Mathf.RoundToInt(device.Width * ratio), height = Mathf.RoundToInt(device.Height * ratio);
                Screen.SetResolution(width, height, FullScreenMode.Windowed);
                // Waits up to four seconds of real time for the window to report the asked size,
                // then twenty more frames whether or not it did.
                float until = Time.realtimeSinceStartup + 4f;
                while ((Screen.width != width || Screen.height != height) && Time.realtimeSinceStartup < until) yield return null;
                for (int frame = 0; frame < 20; frame++) yield return null;
                log($"asked for {width}×{height} for {device.Name}, the window is {Screen.width}×{Screen.height} ({Screen.fullScreenMode}).");
                // The shape test cross-multiplies: 780×844 and 1688×390 differ by 0, within the
                // (844+390)/2+1 = 618 allowed.
                if (HasDeviceShape(Screen.width, Screen.height, device)) yield break;
                // shrink what is asked to what the window actually gave.
                ratio = Mathf.Min(Screen.width / device.Width, Screen.height / device.Height);
            }
        }

        // Sizes the HUD's panel and every panel of the planetary view to the test's point
        // width, then lets them lay out.
        private IEnumerator TutorialsPanelScale(string after)
        {
            // Runs only when the touch or batch-desktop setup set tutorialsScaled.
            if (!tutorialsScaled) yield break;
            var director = bootstrap.Director;
            // Pixels per point: a panel 1704 pixels wide at 852 points gives scale 2.
            float scale = UI.BatchDeviceScreen.PanelPixelsWide / tutorialsPoints;
            // A non-null after names what may have reset the scale; the HUD's old value and the
            // planetary view's are logged before being overwritten.
            if (after != null)
                Debug.Log($"SelfTest: {after} has panel scale {bootstrap.Interface.Panel.scale:0.###}; the test sets {scale:0.###} again " +
                    $"(the planetary view's is {director.Interface.Panel.scale:0.###}).");
            bootstrap.Interface.Panel.scale = scale;
            foreach (var panel in director.Interface.OverlayPanels.Append(director.Interface.Panel))
                panel.scale = scale;
            // Waits SwayMaskLayer frames before returning, so layout settles before anything
            // measures.
            yield return Frames(SwayMaskLayer);
        }

        /// <summary>
        /// Returns the element a finger at a screen position would hit: documents are tried from
        /// the highest sorting order down, and the first panel whose pick finds something wins;
        /// null when none does.
        /// </summary>
        private static UnityEngine.UIElements.VisualElement FingerTarget(Vector2 screen)
        {
            // the topmost panel that picks something is the one the finger is on.
            foreach (var document in UnityEngine.Object.FindObjectsByType<UnityEngine.UIElements.UIDocument>(UnityEngine.FindObjectsSortMode.None)
                .Where(d => d.isActiveAndEnabled && d.panelSettings != null && d.rootVisualElement?.panel != null)
                .OrderByDescending(d => d.panelSettings.sortingOrder))
            {
                var panel = document.rootVisualElement.panel;
                // the screen counts from the bottom, the panel from the top
                var target = panel.Pick(UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y)));
                // A panel that picks nothing lets the finger fall through to the next one below.
                if (target != null) return target;
            }
            return null;
        }

        // What a pick hit, with up to five of the elements it sits in.
        private static string PickChain(VisualElement element)
        {
            // Each entry reads as type name, quoted element name and bracketed classes, joined
            // innermost first with " < ".
            if (element == null) return "nothing";
            var chain = new List<string>();
            // At most six entries: the element and five of its ancestors, fewer when the root
            // comes sooner.
            for (var e = element; e != null && chain.Count < 6; e = e.parent)
                chain.Add($"{e.GetType().Name}'{e.name}'[{string.Join(" ", e.GetClasses())}]");
            return string.Join(" < ", chain);
        }
    }
}
