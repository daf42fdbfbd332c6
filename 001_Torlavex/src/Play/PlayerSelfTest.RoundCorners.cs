/*
 * Runs self-test checks against the live interface and posts each result through Check.
 * CheckRoundSheetBoxes reads the round button sheet's layout, pictures and styles in one pass.
 * FieldTap and CheckRoundCorners are coroutines: FieldTap repeats a tap that ran long, and
 * CheckRoundCorners points the interface panel at an off-screen texture, steps the Add hexes disc
 * through off, on and locked, and has RoundCornerState and RoundCornerControl measure each state.
 * CheckRoundCorners saves the panel target, clear settings, leaf displays and disc state first,
 * and its finally block puts them all back even when a step fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Touch;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The round buttons' layout: each disc in the middle of its touch area, the
        /// buttons a pitch apart, the leaves drawn between disc and icon and taking no
        /// touch, every plant picture clamped at its edges, a dim disc fading while its
        /// leaves stay, a closed disc hidden, and the whole sheet inside the safe area.
        /// </summary>
        private void CheckRoundSheetBoxes()
        {
            Hud hud = bootstrap.Interface;
            List<PlantRow> rows = hud.RoundSheetRowsForTest;
            // Null is false. Otherwise the face must show below half opacity, the button must hold
            // exactly two round-leaf children, and both must be above 0.99, so a fade that reached
            // the leaves fails.
            bool FacesFadeLeavesStay(RoundButton disc) => disc != null &&
                ShownOpacity(disc.Face) < 0.5f && disc.Query(className: "round-leaf").ToList() is { Count: 2 } faded &&
                faded.All(leaf => ShownOpacity(leaf) > 0.99f);
            // At least three rows must exist, or the per-row checks below would pass with little
            // to test.
            Check(rows.Count >= 3, $"the sheet has its rows ({rows.Count})");
            // Each gap adds three names (for a gap g: gap-g, front-g-l, front-g-r), then six fixed
            // names follow; every name is loaded from UI/PlantArt.
            foreach (string picture in PlantRow.Gaps.SelectMany(gap => new[] { "gap-" + gap, "front-" + gap + "-l", "front-" + gap + "-r" })
                .Concat(new[] { "end-left", "end-right", "front-end-l", "front-end-r", "disc", "ring" }))
            {
                Texture2D art = Resources.Load<Texture2D>("UI/PlantArt/" + picture);
                Check(art != null, $"the picture {picture} loads");
                // A missing picture passes here through the null test, so it fails only once, at
                // the load check above.
                Check(art == null || art.wrapMode == TextureWrapMode.Clamp, $"the picture {picture} clamps at its edges ({art?.wrapMode})");
            }
            // The pitch between neighbouring button centres, wider on a tablet.
            float step = InterfaceLayout.Tablet ? 54f : 50f;
            // One tolerance, taken from the hud, used for every position and size comparison in
            // this method.
            float slack = RoundSheetSlack(hud);
            foreach (PlantRow row in rows)
            {
                // Buttons with tutorial-locked are left out, so the first-position and pitch
                // checks run over the buttons actually shown.
                List<RoundButton> shown = row.Buttons.Where(b => !b.ClassListContains("tutorial-locked")).ToList();
                for (int i = 0; i < shown.Count; i++)
                {
                    RoundButton b = shown[i];
                    if (i == 0)
                    {
                        // Only the first shown button is tied to the row's left edge; the rest
                        // follow from the pitch check.
                        Check(Mathf.Abs(b.worldBound.xMin - row.worldBound.xMin) <= slack,
                            $"{row.name}: its first button stands at the row's left ({b.worldBound.xMin}, the row {row.worldBound.xMin})");
                    }
                    // Touch area must be at least 44 pt each way, less the slack.
                    Check(b.layout.width >= 44f - slack && b.layout.height >= 44f - slack, $"{b.name}: the touch area is at least 44 pt ({b.layout.width} × {b.layout.height})");
                    // The rim: a finger on a leaf, on either side, presses the button.
                    List<VisualElement> leaves = b.Query(className: "round-leaf").ToList();
                    // Leaves must ignore picking so a touch on them falls through to the button.
                    Check(leaves.Count == 2 && leaves.All(l => l.pickingMode == PickingMode.Ignore), $"{b.name}: two leaf pieces that take no touch ({leaves.Count})");
                    VisualElement icon = b.Q(className: "round-icon");
                    // UI Toolkit draws later children over earlier ones, so a child index between
                    // the face and the icon puts each leaf above the disc and below the icon.
                    Check(icon != null && leaves.All(l => b.IndexOf(l) < b.IndexOf(icon) && b.IndexOf(l) > b.IndexOf(b.Face)), $"{b.name}: its leaves draw above the disc and below the icon");
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // Picks 2 px inside the rim on each side: with a Diameter of 44 the points
                        // lie 20 px left and right of centre, where the leaves draw. The hit must
                        // be the button itself, not any child there.
                        VisualElement hit = b.panel.Pick(b.worldBound.center + new Vector2(side * (b.Diameter / 2f - 2f), 0f));
                        Check(hit == b, $"{b.name}: a finger on the leaves at its rim presses it ({hit?.name})");
                    }
                    // Distance from touch area centre to face centre; it must stay under slack.
                    Vector2 off = b.Face.worldBound.center - b.worldBound.center;
                    Check(off.magnitude < slack, $"{b.name}: the disc stands in the middle of its touch area (off by {off})");
                    if (i > 0)
                    {
                        // Centres come from layout, relative to the shared row. On a tablet,
                        // centres at 25 and 79 give 54, which passes while within slack of the
                        // step.
                        float width = b.layout.center.x - shown[i - 1].layout.center.x;
                        Check(Mathf.Abs(width - step) < slack, $"{b.name}: {step} pt from its neighbour ({width})");
                    }
                }
            }
            // The dim button is found by its name, built from the hud's dim icon.
            RoundButton dimmed = hud.InterfaceRoot.Q<RoundButton>("round-sheet-state-" + hud.RoundSheetDimIconForTest);
            Check(FacesFadeLeavesStay(dimmed), $"a dim disc fades and its leaves do not ({dimmed?.Face.resolvedStyle.opacity})");
            RoundButton empty = hud.RoundSheetLockedForTest;
            // A closed disc must be display None and disabled in itself; a null one fails.
            Check(empty != null && empty.resolvedStyle.display == DisplayStyle.None && !empty.enabledSelf,
                $"a closed disc hides and takes no touch (display {empty?.resolvedStyle.display}, enabled {empty?.enabledSelf})");
            // The whole sheet inside the device safe area.
            InterfaceLayout.Insets safe = InterfaceLayout.SafeInsets(InterfaceLayout.Scale());
            Rect screen = hud.InterfaceRoot.worldBound;
            // The safe rectangle starts at the root's corner and spans the simulated device size
            // when one is set, else the root's own size. With xMin 0, width 1024, Left 44 and
            // Right 20, x runs 44 to 1004.
            Rect inside = Rect.MinMaxRect(screen.xMin + safe.Left, screen.yMin + safe.Top, screen.xMin + (InterfaceLayout.Simulated is { } p ? p.Width : screen.width) - safe.Right, screen.yMin + (InterfaceLayout.Simulated is { } q ? q.Height : screen.height) - safe.Bottom);
            VisualElement sheet = hud.InterfaceRoot.Q("round-sheet");
            // Buttons, plant names and row ends are all checked against the same safe rectangle.
            IEnumerable<VisualElement> marks = sheet.Query<RoundButton>().ToList().Concat(sheet.Query(className: "round-word").ToList()).Concat(sheet.Query(className: "plant-end").ToList());
            foreach (VisualElement mark in marks)
            {
                Rect b = mark.worldBound;
                // Each edge may stray past the safe area by up to slack.
                Check(b.xMin >= inside.xMin - slack && b.xMax <= inside.xMax + slack && b.yMin >= inside.yMin - slack && b.yMax <= inside.yMax + slack,
                    $"{mark.parent?.name}/{mark.name}: {mark.GetClasses().FirstOrDefault()} stands in the safe area ({b}, the area {inside})");
            }
            // Every shown plant's name fits its plate at its full advance.
            foreach (Label words in sheet.Query<Label>(className: "round-word").ToList()
                .Where(label => label.parent?.ClassListContains("tutorial-locked") != true))
            {
                // The text is measured with no width or height limit, so its full width is
                // compared with the plate's laid-out width.
                float advance = words.MeasureTextSize(words.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                Check(advance <= words.layout.width + slack,
                    $"\"{words.text}\" fits its plate ({advance} in {words.layout.width})");
            }
        }

        /// <summary>
        /// One tap's frames, and the long-press fallback: a frame that ran long makes
        /// the tap a press, so a hold menu it opened is closed with a tap away and the
        /// tap is taken again.
        /// </summary>
        private IEnumerator FieldTap(Vector2 at)
        {
            // Each try taps once and then reads how long that tap was held. A hold within
            // TapSeconds ends the coroutine; otherwise it clears any hold menu and tries again, up
            // to three times.
            TouchGestures touches = bootstrap.CameraController.Touches;
            for (int tries = 0; tries < 3; tries++)
            {
                // Reset before every try, so the test at 112 reads this tap's hold and not an
                // earlier one.
                lastTapHeld = 0f;
                yield return Tap(NextInterfaceTouch(), at);
                yield return Frames(6);
                // A hold at or under the tap limit counts as a tap.
                if (lastTapHeld <= touches.TapSeconds) yield break;
                Debug.Log($"SelfTest: the frames were long: the tap at {at} held {lastTapHeld:0.00} s (a tap: {touches.TapSeconds:0.00} s).");
                // Waits longer than the double-tap time before any further tap.
                yield return new WaitForSecondsRealtime(touches.DoubleTapSeconds + 0.1f);
                if (bootstrap.Interface.HoldMenuShown)
                {
                    // Taps in the half of the screen away from the first tap: with a height of
                    // 1000 and at.y 800, the tap lands at y 350.
                    yield return Tap(NextInterfaceTouch(), new Vector2(at.x, at.y > Screen.height / 2f ? Screen.height * 0.35f : Screen.height * 0.65f));
                    // Waits up to two seconds for the menu to close before checking.
                    yield return WaitFor(() => !bootstrap.Interface.HoldMenuShown, 2f);
                    Check(!bootstrap.Interface.HoldMenuShown, $"a tap away closes the hold menu that the long tap at {at} opened");
                    yield return new WaitForSecondsRealtime(touches.DoubleTapSeconds + 0.1f);
                }
            }
            // No check fails here; after three long presses the caller's next check sees the
            // result of the last one.
            Debug.Log($"SelfTest: three taps at {at} in a row became long presses; the next check reads the last one.");
        }

        /// <summary>
        /// The tutorial frame's Add hexes disc, off, on and locked, keeps no box behind
        /// its circle: the interface is drawn into a capture, every round button shown
        /// is swept at its four corners, and a proof with the old cell's class shows the
        /// sweep finds a box where there is one and none where there is not.
        /// </summary>
        private IEnumerator CheckRoundCorners(string where)
        {
            Hud hud = bootstrap.Interface;
            SiteController controller = bootstrap.Controller;
            // Without Frame5 there is no Add hexes disc to capture, so the check logs and stops.
            if (!Hud.Frame5)
            {
                Debug.Log($"SelfTest: {where}: no round corners check: the older frame (-touchFrame v4) has no Add hexes disc.");
                yield break;
            }
            Check(SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null,
                $"{where}: the round corners check has a graphics device to draw the interface with");
            // The check above already posted the failure; no capture is tried without a device.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) yield break;
            VisualElement frame = hud.InterfaceRoot.panel?.visualTree;
            RoundButton disc = frame?.Q<RoundButton>("frame-brush", "fr5-hex-plus");
            // The disc is searched for by both its name and class, starting from the whole panel
            // tree.
            Check(disc != null && RoundCornerShown(disc), $"{where}: the frame shows the Add hexes disc for the round corners check");
            if (disc == null) yield break;
            // Stops before anything is changed, so the finally block below never runs on a disc
            // that is not shown.
            if (!RoundCornerShown(disc)) yield break;   // not shown: a check failure posted above
            // No tutorial halo rings a disc during the capture.
            List<string> ringed = frame.Query<TutorialHalo>().ToList()
                .Where(h => RoundCornerShown(h)).Select(h => h.Target?.name ?? "no target").ToList();
            // Only halos that are shown count; each is listed by its target's name.
            Check(ringed.Count == 0, $"{where}: no tutorial halo shows during the round corners check ({string.Join(", ", ringed)})");
            PanelSettings panel = hud.Panel;
            // Target, clear flag and clear colour are kept here and restored in the finally block.
            RenderTexture ownTarget = panel.targetTexture;
            bool ownClear = panel.clearColor;
            Color ownClearValue = panel.colorClearValue;
            // The same size as the panel's own target, or the screen: a capture at a
            // different size lays the frame out differently. The capture is released
            // and destroyed below, and the panel set back as it was.
            int captureWidth = ownTarget != null ? ownTarget.width : Screen.width;
            int captureHeight = ownTarget != null ? ownTarget.height : Screen.height;
            RoundCornerCapture capture = new()
            {
                Target = new RenderTexture(captureWidth, captureHeight, 24, RenderTextureFormat.ARGB32),
                Read = new Texture2D(captureWidth, captureHeight, TextureFormat.RGBA32, false)
            };
            // Every round leaf is hidden during the captures and set back after.
            List<VisualElement> leaves = frame.Query(className: "round-leaf").ToList();
            // Inline display values are saved in the same order as leaves, so they are restored
            // index by index.
            List<StyleEnum<DisplayStyle>> leafDisplays = leaves.Select(leaf => leaf.style.display).ToList();
            // Disc and brush state saved here is restored in the finally block, whatever the
            // captures did.
            bool wasOn = controller.BrushSelect, wasLocked = disc.ClassListContains("tutorial-locked"),
                wasEnabled = disc.enabledSelf, hadOldBrush = disc.ClassListContains(RoundCornerOldBrushClass);
            try
            {
                // The panel now draws into the capture, cleared to transparent, so corner pixels
                // show only what the interface paints.
                panel.targetTexture = capture.Target;
                panel.clearColor = true;
                panel.colorClearValue = Color.clear;
                foreach (VisualElement leaf in leaves) leaf.style.display = DisplayStyle.None;
                // (a) the disc off: the home state.
                if (controller.BrushSelect) controller.ToggleAddHexes();
                yield return WaitFor(() => !disc.ClassListContains("round-on"), 2f);
                yield return RoundCornerState(capture, $"{where}, Add hexes off");
                // (b) the disc on, with its ring; then the proof at its corners.
                controller.ToggleAddHexes();
                yield return WaitFor(() => disc.ClassListContains("round-on"), 2f);
                // WaitFor returns after two seconds even if the class never came, so the state is
                // checked here.
                Check(disc.ClassListContains("round-on"), $"{where}: Add hexes comes on for the round corners check, and its disc wears its ring");
                yield return RoundCornerState(capture, $"{where}, Add hexes on");
                // The proof runs only in the on state, while the ring is shown.
                yield return RoundCornerControl(capture, disc, $"{where}, Add hexes on");
                // (c) the disc off again and locked, as the tutorial locks it.
                controller.ToggleAddHexes();
                yield return WaitFor(() => !disc.ClassListContains("round-on"), 2f);
                // Locks the disc the same way as the tutorial-locked class and disabled state used
                // above.
                disc.AddToClassList("tutorial-locked");
                disc.SetEnabled(false);
                yield return RoundCornerState(capture, $"{where}, Add hexes locked");
                Check(disc.ClassListContains("tutorial-locked") && !disc.enabledSelf, $"{where}: the Add hexes disc stays locked through its captures");
            }
            finally
            {
                // The lock class and the proof class are removed only if the disc did not already
                // carry them.
                if (!wasLocked) disc.RemoveFromClassList("tutorial-locked");
                disc.SetEnabled(wasEnabled);
                if (!hadOldBrush) disc.RemoveFromClassList(RoundCornerOldBrushClass);
                for (int i = 0; i < leaves.Count; i++) leaves[i].style.display = leafDisplays[i];  // the leaves, as they were
                // Toggles once more only if the brush ended in a different state from the start.
                if (controller.BrushSelect != wasOn) controller.ToggleAddHexes();
                panel.targetTexture = ownTarget;
                panel.clearColor = ownClear;
                panel.colorClearValue = ownClearValue;
                // The texture is released before it is destroyed; Read is a plain texture and only
                // needs destroying.
                capture.Target.Release();
                Destroy(capture.Target);
                Destroy(capture.Read);
            }
            // Two frames let the panel draw again to its own target before the caller goes on.
            yield return Frames(2);
        }

        /// <summary>
        /// The sweep for one state of the Add hexes disc: every round button shown on
        /// screen is checked for a box in its own style and measured at its four
        /// corners; a corner that changes past the threshold fails the check, and the
        /// capture is then saved.
        /// </summary>
        private IEnumerator RoundCornerState(RoundCornerCapture capture, string state)
        {
            // Two frames let the new state lay out and draw into the capture before it is read.
            yield return Frames(2);
            VisualElement interfaceTree = bootstrap.Interface.InterfaceRoot.panel.visualTree;
            Rect screen = interfaceTree.worldBound;
            // Only buttons shown and overlapping the panel's tree bounds are swept.
            List<RoundButton> buttons = interfaceTree.Query<RoundButton>()
                .Where(b => RoundCornerShown(b) && b.worldBound.Overlaps(screen)).ToList();
            // The rules first, off the styles: no round button's own box draws a fill,
            // a picture or a border.
            List<string> boxes = buttons.Select(b => (b, RoundCornerBoxStyle(b)))
                .Where(p => p.Item2.Length > 0).Select(p => $"{RoundCornerName(p.b)}: {p.Item2}").ToList();
            Check(boxes.Count == 0, $"{state}: no round button's own box has a fill, a picture or a border ({buttons.Count} checked{(boxes.Count > 0 ? "; " + string.Join("; ", boxes) : "")})");
            List<RoundCornerResult> results = new();
            yield return RoundCornerMeasure(capture, buttons, results);
            List<RoundCornerResult> seen = results.Where(r => r.Seen).ToList();
            List<string> missed = results.Where(r => !r.Seen).Select(r => RoundCornerName(r.Button)).ToList();
            // More than half must be seen: 5 of 8 gives 10 > 8 and passes; 4 of 8 gives 8 > 8 and
            // fails.
            Check(seen.Count > 0 && seen.Count * 2 > results.Count,
                $"{state}: the captures line up with the panel, most round buttons showing at their centres or marks ({seen.Count} of {results.Count}{(missed.Count > 0 ? "; not " + string.Join(", ", missed) : "")})");
            // A box in any compared corner fails, and the capture is saved for the record.
            bool saved = false;
            foreach (RoundCornerResult r in seen)
                foreach ((string corner, float difference, string failure) in r.Corners)
                    if (failure == null && difference > 0.03f)
                    {
                        // Marks the capture for saving once, however many corners fail.
                        saved = true;
                        Check(false, $"{state}: a box shows in a round button's corner ({RoundCornerName(r.Button)}, {corner} corner, diff {difference:0.000})");
                    }
            List<(string Name, float Difference, string Failure)> corners = seen.SelectMany(r => r.Corners).Where(c => c.Item3 == null).ToList();
            // Skipped corners go into the message with their reasons but neither pass nor fail the
            // check.
            List<string> skipped = seen.SelectMany(r => r.Corners.Where(c => c.Item3 != null).Select(c => $"{RoundCornerName(r.Button)} {c.Item1}: {c.Item3}")).ToList();
            // At least one corner must be compared, or the sweep proved nothing for this state.
            Check(corners.Count > 0, $"{state}: round buttons checked for a box at their corners ({seen.Count} buttons, {corners.Count} corners compared, the largest change {(corners.Count > 0 ? corners.Max(c => c.Difference) : 0f):0.000}, a box over {0.03f}{(skipped.Count > 0 ? $"; {skipped.Count} skipped: {string.Join("; ", skipped)}" : "")})");
            if (saved) RoundCornerSave(capture, state);
        }

        /// <summary>
        /// The proof for the sweep: with the old cell's class put back on the Add hexes
        /// disc, its style draws a box and the sweep must find it at the disc's
        /// corners; with the class gone again, neither the style nor the sweep finds
        /// one. A proof that finds no box saves its capture for the record.
        /// </summary>
        /// <summary>The older Add hexes cell's class, whose style draws a box round its cell.</summary>
        const string RoundCornerOldBrushClass = "fr-brush";

        private IEnumerator RoundCornerControl(RoundCornerCapture capture, RoundButton disc, string state)
        {
            List<RoundCornerResult> results = new();
            // With the class on, the style should draw a box that the sweep must detect.
            disc.AddToClassList(RoundCornerOldBrushClass);
            yield return Frames(2);
            // Read after the two frames, so the style reflects the added class.
            string style = RoundCornerBoxStyle(disc);
            yield return RoundCornerMeasure(capture, new List<RoundButton> { disc }, results);
            float painted = RoundCornerLargest(results);
            // An empty style means this class no longer draws a box, so the proof itself fails
            // rather than passing with nothing to find.
            if (style.Length == 0)
                Check(false, $"{state}, the proof: with the older cell's class {RoundCornerOldBrushClass}, Phone.uss paints no box round the Add hexes disc any more, so the proof cannot make one; give the proof a box of its own (the largest change {painted:0.000})");
            else
            {
                // results[0] is the disc's result, the only button measured. It must be seen and
                // change past 0.03.
                Check(results[0].Seen && painted > 0.03f, $"{state}, the proof: with the older cell's class {RoundCornerOldBrushClass}, the check finds the box at the Add hexes disc's corners ({style}; the largest change {painted:0.000}, a box over {0.03f})");
                // The negated test also saves when painted is NaN.
                if (!(painted > 0.03f)) RoundCornerSave(capture, state + ", the proof");
            }
            disc.RemoveFromClassList(RoundCornerOldBrushClass);
            // The list is reused, so the second measurement's results[0] is the disc again.
            results.Clear();
            yield return RoundCornerMeasure(capture, new List<RoundButton> { disc }, results);
            float left = RoundCornerLargest(results);
            // Both the style and the capture must show no box once the class is removed.
            Check(RoundCornerBoxStyle(disc).Length == 0 && results[0].Seen && left <= 0.03f,
                $"{state}, the proof: without {RoundCornerOldBrushClass} the box goes again (the largest change {left:0.000})");
        }
    }
}
