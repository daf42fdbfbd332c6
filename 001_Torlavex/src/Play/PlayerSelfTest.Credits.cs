/*
 * Holds the helpers and checks behind the visible self-test. A change sweep snapshots every
 * element's visible state (classes, display, visibility, text, value), keyed by the element object
 * itself, so two snapshots can be compared and the first unexpected change reported by a stable
 * path. CornerTurnPictures drives the camera's third-by-third turn and photographs it at each
 * device size. CreditsOnlyTest waits for the site and interface, runs CreditsTest at desktop size
 * (or sets up the touch variant), then CreditsDescent, then Finish. CreditsTest opens Settings and
 * then Credits, checks the panel and its scrolling, and closes both with Escape in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Torlavex;
using Torlavex.CameraControl;
using Torlavex.UI;
using Torlavex.World;
using InputKey = UnityEngine.InputSystem.Key;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Names on an element so the two can be matched: its name if it has one, its first class, then its
        /// content words, since two elements of one kind differ in none of those but what they point at.
        /// </summary>
        static string SweepKey(VisualElement e)
        {
            // All whitespace is removed, not just collapsed, and the result is cut to 40
            // characters, so "Turn right" becomes "Turnright".
            string words = new string(SweepText(e).Replace('\n', ' ').Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (words.Length > 40) words = words.Substring(0, 40);
            // The conditional binds before the ??, so a named element uses its name, and an
            // unnamed one uses its first non-"unity-" class or an empty string.
            string cls = string.IsNullOrEmpty(e.name) ? e.GetClasses().FirstOrDefault(c => !c.StartsWith("unity-")) ?? "" : e.name;
            var path = new List<string>();
            // The loop runs until two usable names are collected or the root is reached. Ancestors
            // that yield no name are skipped, so it can climb more than two levels.
            for (VisualElement p = e.parent; p != null && path.Count < 2; p = p.parent)
            {
                // An ancestor whose name is empty or starts with "unity-" falls back to its first
                // non-"unity-" class. When none exists the result is null and that ancestor adds
                // nothing.
                string n = string.IsNullOrEmpty(p.name) || p.name.StartsWith("unity-") ? p.GetClasses().FirstOrDefault(c => !c.StartsWith("unity-")) : p.name;
                if (n != null) path.Add(n);
            }
            // Ancestors are joined innermost first with "<", giving a key shaped like
            // Button:close:"Close" in dialog<layer.
            return $"{e.GetType().Name}:{cls}:\"{words}\" in {string.Join("<", path)}";
        }
        /// <summary>One line of a report: what the element is and what it shows, in the way a reader meets it.</summary>
        static string SweepLabel(VisualElement e)
        {
            // Unlike SweepKey, spaces are kept and only newlines are turned into spaces, so the
            // label reads as the text does.
            string words = SweepText(e).Replace('\n', ' ');
            // Text longer than GrassStreakSettle characters is cut to that length and ends with an
            // ellipsis.
            if (words.Length > GrassStreakSettle) words = words.Substring(0, GrassStreakSettle) + "…";
            string cls = string.Join(".", e.GetClasses().Where(c => !c.StartsWith("unity-")).Take(3));
            // The name and class parts are left out when empty, so a plain label reads as Label
            // "words" with nothing after it.
            return e.GetType().Name
                 + " \"" + words + "\""
                 + (e.name != null && e.name.Length > 0 ? " #" + e.name : "")
                 + (cls.Length > 0 ? " ." + cls : "");
        }
        /// <summary>Why an element is not part of the change sweep, or null if it is one.</summary>
        static string SweepSkip(VisualElement e)
        {
            // Text skips compare the trimmed text exactly, so a partial or differently spaced text
            // does not match.
            string words = SweepText(e).Trim();
            // SweepSkips is consulted before SweepSkipNames, and the first matching entry's reason
            // is returned. A skip can match by class or by exact text.
            foreach (var s in SweepSkips)
                if ((s.tag != null && e.ClassListContains(s.tag)) || (s.open != null && words == s.open)) return s.reason;
            foreach (var s in SweepSkipNames)
                if (e.name == s.name || e.parent?.name == s.name) return s.reason;
            return null;
        }
        /// <summary>
        /// What an element holds of itself as a value: its number, its choice or its text, whichever a field
        /// of that kind has; null for anything else.
        /// </summary>
        static string SweepValue(VisualElement e)
        {
            // Each field kind reports its own value. Non-field elements give null, which shows as
            // an empty slot in the signature.
            switch (e)
            {
                case BaseBoolField f: return f.value.ToString();
                // Float values use round-trip format in the invariant culture, so two snapshots
                // compare equal only when the value is bit-for-bit the same and the locale cannot
                // change the text.
                case BaseSlider<float> f: return f.value.ToString("R", CultureInfo.InvariantCulture);
                case BaseSlider<int> f: return f.value.ToString();
                case MinMaxSlider f: return f.value.ToString();
                case BaseField<string> f: return f.value;
                default: return null;
            }
        }
        /// <summary>
        /// Maps every element under SweepTrees to its current signature. Because the keys are
        /// element references, a rebuilt element counts as one that went away plus one that
        /// appeared.
        /// </summary>
        Dictionary<VisualElement, string> SweepSnapshot()
        {
            var map = new Dictionary<VisualElement, string>();
            void Walk(VisualElement e)
            {
                foreach (var ignored in SweepIgnoredClasses)
                    if (e.ClassListContains(ignored)) return;
                // The parent is recorded before its children, so the map is filled in depth-first
                // order.
                map[e] = SweepSignature(e);
                foreach (var child in e.Children()) Walk(child);
            }
            foreach (var root in SweepTrees()) Walk(root);
            return map;
        }
        /// <summary>
        /// What an element shows of itself right now, which is what the sweep watches: its classes, whether it
        /// is laid out or shown, its words and its value.
        /// </summary>
        static string SweepSignature(VisualElement e) => string.Format("{0}|{1}|{2}|{3}|{4}",
            string.Join(".", e.GetClasses()), e.resolvedStyle.display, e.resolvedStyle.visibility,
            e is TextElement t ? t.text : null, SweepValue(e));
        /// <summary>
        /// First yields elements that are new or whose signature changed, then elements present
        /// only in the earlier snapshot. Elements unchanged in both are never yielded.
        /// </summary>
        static IEnumerable<VisualElement> SweepDifferences(Dictionary<VisualElement, string> before, Dictionary<VisualElement, string> after)
        {
            foreach (var (e, sig) in after)
                if (!before.TryGetValue(e, out var old) || old != sig) yield return e;
            foreach (var e in before.Keys)
                if (!after.ContainsKey(e)) yield return e;
        }
        /// <summary>
        /// Returns only the first difference that is neither in the caller's noisy set nor at a
        /// path listed in sweepNoisyPaths. Null means nothing else changed. The result reads "path
        /// appeared", "path went away" or "old → new".
        /// </summary>
        string SweepChange(Dictionary<VisualElement, string> before, Dictionary<VisualElement, string> after, HashSet<VisualElement> noisy)
        {
            foreach (var e in SweepDifferences(before, after))
                if (!noisy.Contains(e) && !sweepNoisyPaths.Contains(SweepPath(e)))
                    return SweepPath(e) + " " + (!before.ContainsKey(e) ? "appeared"
                        : !after.ContainsKey(e) ? "went away" : $"{before[e]} → {after[e]}");
            return null;
        }
        /// <summary>
        /// Builds a root-first path of at most six levels, the element itself included.
        /// </summary>
        static string SweepPath(VisualElement e)
        {
            var path = new List<string>();
            for (VisualElement p = e; p != null && path.Count < 6; p = p.parent)
                path.Add(string.IsNullOrEmpty(p.name) || p.name.StartsWith("unity-")
                    ? p.GetClasses().FirstOrDefault(c => c != "hidden" && !SweepLitClasses.Contains(c)) ?? p.GetType().Name : p.name);
            path.Reverse();
            return string.Join("/", path);
        }
        /// <summary>Whether an element carries one of the classes that mean it shows itself as some choice.</summary>
        static bool SweepIsLit(VisualElement e) => SweepLitClasses.Any(e.ClassListContains);
        /// <summary>
        /// The other lit buttons in the same tray as one: the other choices of that kind.
        /// </summary>
        static List<VisualElement> SweepLitSiblings(VisualElement e)
        {
            // Only a button with a parent has siblings of its kind. Anything else gets an empty
            // list, never null.
            if (!(e is Button) || e.parent == null) return new List<VisualElement>();
            // Only lit buttons under the same parent count, and the element itself is excluded.
            return e.parent.Children().Where(s => s != e && s is Button && SweepIsLit(s)).ToList();
        }
        /// <summary>
        /// Whether one place on the site shows in the window at all: in front of the camera, inside the frame.
        /// </summary>
        bool ScreenOnView(Torlavex.World.SiteData.Cell cell)
        {
            var camera = bootstrap.CameraController.GetComponent<Camera>();
            // The cell is placed on the ground height at its x and z, moved into Unity space, then
            // into viewport coordinates where 0 to 1 spans the window.
            var screen = camera.WorldToViewportPoint(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z));
            // z above zero means in front of the camera. The bottom margin is 15% against 5% on
            // the sides, so a point at viewport (0.5, 0.1) in front of the camera still counts as
            // off view.
            return screen.z > 0f && screen.x >= 0.05f && screen.x <= 0.95f && screen.y >= 0.15f && screen.y <= 0.95f;
        }
        /// <summary>
        /// Pictures of a turn from the Turn right button at each phone or tablet size laid sideways: before the
        /// tap, at a third and two thirds of the way and after it, with the turn checked to be 120°.
        /// </summary>
        IEnumerator CornerTurnPictures(Torlavex.World.SiteData.Cell start, System.Action<Torlavex.World.SiteData.Cell> frameOn, bool tablet, VisualElement right)
        {
            var camera = bootstrap.CameraController;
            var controller = bootstrap.Controller;
            string[] devices = tablet
                ? new[] { "ipad-air-landscape", "ipad-pro-13-landscape" }
                : new[] { "iphone-xs-landscape", "iphone17-pro-max-landscape", "android-small-landscape" };
            foreach (string name in devices)
            {
                var device = InterfaceLayout.Find(name);
                // An unknown device size fails its check and moves on to the next device instead
                // of ending the pictures.
                if (device == null) { Check(false, "the device size " + name + " is known"); continue; }
                frameOn(start);
                // Each device starts from the same framed view with only the start cell selected,
                // so its pictures compare with the other devices'.
                controller.ApplySelection(new[] { start.index }, SiteController.SelectOp.Replace);
                yield return Frames(3);
                // Waits for the camera to report Settled, with 3 seconds passed to WaitFor as the
                // limit, before the first picture.
                yield return WaitFor(() => ((ISiteCamera)camera).Settled, 3f);
                yield return Snapshot("cornerturn-" + name + "-t1", device);
                yield return Frames(5);
                // Yaw is read in radians and converted to degrees only for the final comparison.
                float before = camera.Yaw;
                // The turn is held before the tap so it cannot move before the first share is
                // measured.
                camera.ThirdsHeldForTest = true;
                yield return TapInterface(right, "Turn right, for the pictures");
                Check(camera.TurningThirds, name + ": the tap on Turn right starts a turn for the pictures");
                // The in-between pictures are taken while the turn is still in motion, held at each share.
                int picture = 2;
                foreach (float share in new[] { 1f / 3f, 2f / 3f })
                {
                    camera.ThirdsHeldForTest = false;
                    float until = Time.realtimeSinceStartup + 3f;
                    // Waits until the remaining angle drops to 120° times the share still to go:
                    // 2π/3 × 2/3 ≈ 1.40 rad (80°) for the first picture and ≈ 0.70 rad (40°) for
                    // the second. The wait also ends when the turn stops or after 3 seconds.
                    while (camera.TurningThirds && Mathf.Abs(camera.ThirdsLeftForTest) > 2f * Mathf.PI / 3f * (1f - share)
                        && Time.realtimeSinceStartup < until) yield return null;
                    // The turn is held again so the camera stands still while the picture is
                    // taken.
                    camera.ThirdsHeldForTest = true;
                    yield return Snapshot($"cornerturn-{name}-t{picture++}", device);
                }
                camera.ThirdsHeldForTest = false;
                yield return WaitFor(() => !camera.TurningThirds, 3f);
                yield return Frames(2);
                yield return Snapshot("cornerturn-" + name + "-t4", device);
                // DeltaAngle gives the signed shortest difference. A yaw going from 10° to 250°
                // gives −120°, which is what a turn to the right must produce to pass.
                float gained = Mathf.DeltaAngle(before * Mathf.Rad2Deg, camera.Yaw * Mathf.Rad2Deg);
                Check(Mathf.Abs(gained + 120f) < 0.5f, $"{name}: the pictures' turn is 120° (yaw {gained:0.0}°)");
                // Deselecting leaves the next device to start from its own framing and selection.
                controller.Deselect();
                yield return Frames(3);
            }
        }
        /// <summary>
        /// Only the Credits checks: waits for the site and its interface, runs the Credits test at desktop size
        /// or sets up the touch one, then the descent.
        /// </summary>
        IEnumerator CreditsOnlyTest()
        {
            // The touch checks run on a touch screen. On a phone the build is touch already; in the editor a
            // touch layout is asked with -touchLayout, and otherwise a Mouse and a Keyboard are added.
            playTouch = LaunchArguments.Value("-touchLayout") != null || Application.isMobilePlatform;
            // Virtual mouse and keyboard devices are added only for the desktop path, so clicks
            // and key presses have devices to come from.
            if (!playTouch)
            {
                mouse = InputSystem.AddDevice<Mouse>();
                keyboard = InputSystem.AddDevice<Keyboard>();
            }
            // The deadline uses real time, so a paused or scaled game clock does not stretch or
            // shorten the wait.
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null) && Time.realtimeSinceStartup < deadline) yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            // Only a missing interface ends the run here, after the failed check has been
            // recorded.
            if (bootstrap.Interface == null) { Finish(); yield break; }
            if (playTouch)
            {
                // The touch path only prepares its checks here. CreditsTest itself runs only on
                // the desktop path.
                CreditsTouchSetup();
            }
            else
            {
                // Scaling the panel by the screen width over BatchDesktopPoints lays the interface
                // out as it would at that desktop width in points.
                bootstrap.Interface.Panel.scale = Screen.width / BatchDesktopPoints;
                yield return Frames(10);
                yield return CreditsTest();
            }
            // The descent runs on both paths, and Finish only after it.
            yield return CreditsDescent();
            Finish();
        }
        /// <summary>
        /// The Credits panel and its path: Settings has a button for it, the panel has its sections and groups
        /// and lists every entry of the build's credits, the cow model's entry names its author and its CC BY 4.0
        /// licence, each link carries an https address, the list scrolls to its last entry, and Escape closes
        /// it, then Settings, with no team member or `People` section anywhere in it.
        /// </summary>
        IEnumerator CreditsTest()
        {
            var hud = bootstrap.Interface;
            // Closing any open dialogs first gives Settings and Credits a known starting state.
            hud.CloseDialogsForTest();
            yield return Frames(3);
            // No credit text may show before the panel opens. The same check serves as the
            // baseline for later steps.
            CheckNoCreditText("the site, before Credits opens", null);
            var credits = Credits.Load();
            Check(credits != null && credits.EntryCount > 0, $"the build has the credits list ({credits?.EntryCount ?? 0} entries)");
            var settings = InterfaceElement(e => e is Button && e.ClassListContains("settings-button"));
            Check(settings != null, "the Settings button is in the top bar");
            if (settings != null) yield return ClickInterface(settings);
            yield return Frames(4);
            // The Settings checks run while Settings is open, before Credits is stacked on top of
            // it.
            yield return CheckSettingsQuitAndWheel(hud);
            var opened = InterfaceElement(e => e is Button && e.name == "settings-open-credits");
            Check(opened != null, "Settings has a Credits and thanks button");
            // The Credits button can sit below the visible part of the scrolling Settings body, so
            // it is scrolled into view before the click.
            if (opened != null) { yield return ScrollIntoView(opened); yield return ClickInterface(opened); }
            yield return Frames(10);
            var list = hud.CreditsList;
            Check(list != null, "Credits and thanks opens the Credits panel");
            // Without the panel or the build's credits, nothing below can be checked, so the
            // dialogs are closed to leave the site clean.
            if (list == null || credits == null) { hud.CloseDialogsForTest(); yield break; }
            var sections = list.Query<Label>(className: "credits-section-title").ToList().Select(l => l.text).ToList();
            // The two sections must appear in exactly this order, with nothing else.
            Check(sections.SequenceEqual(new[] { "Assets and data", "Software" }), "the sections are Assets and data, Software (" + string.Join(", ", sections) + ")");
            var objects = list.Query<VisualElement>(className: "credits-entry").ToList();
            Check(objects.Count == credits.EntryCount && objects.Count > 0, $"the panel lists every entry ({objects.Count} of {credits.EntryCount})");
            var groups = list.Query<Label>(className: "credits-group-title").ToList().Select(l => l.text).ToList();
            foreach (var group in new[] { "3D models", "Textures and scans", "Sounds", "Imagery and data" })
                Check(groups.Contains(group), "the panel has the group " + group);
            var team = new Regex(@"\b(Eltara|Brarerix|SOLLAZO|Jalrano)\b");
            // A text counts if it contains one of the team names as a whole word or is exactly
            // "People".
            var forbidden = list.Query<TextElement>().ToList().Select(t => t.text).Where(t => t != null && (team.IsMatch(t) || t == "People")).ToList();
            Check(forbidden.Count == 0, "the panel has no People section and names no team member (" + string.Join(" | ", forbidden) + ")");
            var links = list.Query<Button>(className: "credits-link").ToList();
            var badLinks = links.Where(l => !(l.userData is string u) || !u.StartsWith("https://")).Select(l => l.text).ToList();
            // At least one link per entry is required, and none may be bad.
            Check(links.Count >= objects.Count && badLinks.Count == 0, $"each link opens an https address ({links.Count} links; {badLinks.Count} without one)");
            var cow = objects.FirstOrDefault(e => e.Q<Label>(className: "credits-title")?.text == "Realistic Holstein Cow - Game Ready Asset");
            Check(cow != null && cow.Query<Label>().ToList().Any(l => l.text == "by 3Dima") && cow.Query<Button>().ToList().Any(b => b.text.Contains("CC BY 4.0")),
                "the cow model's entry names its author and its CC BY 4.0 licence");
            yield return CreditsScrolls(list, "desktop 1600×1200");
            CheckOverflow("Credits panel, desktop");
            // The same panel at a landscape phone's window size.
            yield return AtSize(900, 560, 1f, () => SmallWindowCredits(hud));
            // Escape peels one dialog away, not both.
            yield return Press(InputKey.Escape);
            Check(hud.CreditsList == null, "Escape closes the Credits panel");
            yield return Press(InputKey.Escape);
            Check(!hud.DialogOpen, "a second Escape closes Settings");
            yield return CheckWindowQuit(hud);
        }
        /// <summary>
        /// The Credits panel at a 900×560 window: pictures at the top and scrolled to the end, nothing
        /// overflowing, also with a large debug message count, and the list scrolling to its last entry.
        /// </summary>
        IEnumerator SmallWindowCredits(Hud hud)
        {
            yield return Frames(4);
            var list = hud.CreditsList;
            // The panel must survive the resize. If it closed, the check fails and the
            // small-window steps stop.
            if (list == null) { Check(false, "the Credits panel stays open at 900×560"); yield break; }
            // Starts from the top so the first picture and overflow check see the head of the
            // list.
            list.scrollOffset = Vector2.zero;
            yield return Frames(4);
            SaveSized("credits-900x560-top");
            CheckOverflow("Credits panel, 900×560");
            // A large debug message count must not push anything out of the panel either.
            hud.DebugCountForTest = 8888;
            hud.ForceRefresh();
            yield return Frames(4);
            CheckOverflow("Credits panel, 900×560, 8888 debug messages");
            hud.DebugCountForTest = null;
            hud.ForceRefresh();
            yield return CreditsScrolls(list, "900×560");
            SaveSized("credits-900x560-scrolled");
            // Leaves the list at the top for the Escape steps that follow.
            list.scrollOffset = Vector2.zero;
        }
        /// <summary>
        /// Settings scrolls at 900×560: its dialog body is longer than the part of it the window shows, and a
        /// wheel turn over it scrolls it.
        /// </summary>
        IEnumerator SettingsWheelCheck(Hud hud)
        {
            yield return Frames(4);
            // Settings is found by the MenusClearKnownDialog class within the dialog layer, and
            // its body by the dialog-body ScrollView inside it.
            var dialog = hud.DialogLayerForTest?.Q(className: MenusClearKnownDialog);
            var body = dialog != null ? dialog.Q<ScrollView>(className: "dialog-body") : null;
            if (body == null) { Check(false, "Settings has a scrolling dialog body at 900×560"); yield break; }
            // A 1-point margin keeps rounding in the layout heights from counting as overflow.
            float content = body.contentContainer.layout.height, view = body.contentViewport.layout.height;
            Check(content > view + 1f, $"Settings overflows at 900×560 so it scrolls ({content:0} of {view:0} pt)");
            if (content <= view + 1f) yield break;
            body.scrollOffset = Vector2.zero;
            yield return Frames(2);
            var first = body.contentContainer.Children().FirstOrDefault() ?? body.contentContainer;
            // An IMGUI scroll-wheel Event is turned into a pooled WheelEvent at the first child's
            // centre. The using block returns it to the pool after sending.
            using (var wheel = WheelEvent.GetPooled(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, 3), mousePosition = first.worldBound.center }))
            {
                // Targeting a child rather than the ScrollView itself makes the wheel travel up to
                // the ScrollView as a real turn over its content would.
                wheel.target = first;
                first.SendEvent(wheel);
            }
            yield return Frames(3);
            // A positive offset shows the wheel reached the ScrollView and moved it.
            Check(body.scrollOffset.y > 0f, $"Settings scrolls on a wheel event at 900×560 ({body.scrollOffset.y:0.0} pt)");
            body.scrollOffset = Vector2.zero;
            yield return Frames(2);
        }
        /// <summary>
        /// What a scrolled ScrollView must satisfy at this size: the panel fits the window, the list is longer
        /// than the panel, a wheel turn scrolls it, and the last entry can be brought fully into the part of the
        /// list the player can see.
        /// </summary>
        IEnumerator CreditsScrolls(ScrollView list, string where)
        {
            yield return Frames(4);
            var window = bootstrap.Interface.InterfaceRoot.worldBound;
            // The panel is the list's parent, and its bounds are compared with the interface
            // root's on all four sides.
            var panel = list.parent.worldBound;
            Check(panel.yMin >= window.yMin - 1f && panel.yMax <= window.yMax + 1f
                && panel.xMin >= window.xMin - 1f && panel.xMax <= window.xMax + 1f,
                $"{where}: the Credits panel fits the window (panel {panel}, window {window})");
            // The scroll checks go on only when the content is taller than the viewport by more
            // than a point.
            float content = list.contentContainer.layout.height, view = list.contentViewport.layout.height;
            Check(content > view + 1f, $"{where}: the list is longer than the panel, so it scrolls ({content:0} of {view:0} pt)");
            if (content <= view + 1f) yield break;
            list.scrollOffset = Vector2.zero;
            yield return Frames(2);
            var first = list.contentContainer.Children().FirstOrDefault() ?? list.contentContainer;
            using (var wheel = WheelEvent.GetPooled(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, 3), mousePosition = first.worldBound.center }))
            {
                wheel.target = first;
                first.SendEvent(wheel);
            }
            yield return Frames(3);
            Check(list.scrollOffset.y > 0f, $"{where}: a wheel turn scrolls the list ({list.scrollOffset.y:0} pt)");
            // Asks for an offset as large as the whole content so the view goes as far down as it
            // can. The message reports content minus view as the full range.
            list.scrollOffset = new Vector2(0f, content);
            yield return Frames(4);
            // The bottom of the last shown entry must reach the viewport's bottom edge, with a
            // point of slack.
            float bottom = LastVisibleBottom(list.contentContainer);
            Check(list.scrollOffset.y > 0f && bottom <= list.contentViewport.worldBound.yMax + 1f,
                $"{where}: the list scrolls to its last entry (offset {list.scrollOffset.y:0} of {content - view:0}; content ends at {bottom:0}, view at {list.contentViewport.worldBound.yMax:0})");
            CheckOverflow("Credits panel scrolled to the end, " + where);
            list.scrollOffset = Vector2.zero;
        }
        /// <summary>
        /// Every shown piece of text on screen, outside the build's identity, that names a credited author,
        /// asset, licence or credits element: none is the expected reading.
        /// </summary>
        List<string> CreditTextOnScreen()
        {
            var found = new List<string>();
            // Looks through every UIDocument in the scene, in no particular order.
            foreach (var doc in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                var root = doc.rootVisualElement;
                // Documents not attached to a panel have nothing on screen, so they are skipped.
                if (root?.panel == null) continue;
                foreach (var part in root.Query<TextElement>().ToList())
                {
                    string words = part.text;
                    // Text is counted only if it matches CreditWords, lies outside the build's
                    // identity and is actually shown.
                    if (string.IsNullOrEmpty(words) || !CreditWords.IsMatch(words) || InBuildIdentity(part) || !SurfaceShown(part)) continue;
                    // Only text whose bounds overlap its document's root bounds is counted as on
                    // screen.
                    if (part.worldBound.Overlaps(root.worldBound))
                        found.Add($"\"{words}\" ({SurfaceName(part)} at {part.worldBound})");
                }
            }
            return found;
        }
    }
}
