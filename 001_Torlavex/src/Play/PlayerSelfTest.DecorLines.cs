/*
 * Checks the running player's interface against layout rules and reports each outcome through
 * Check and the log. Decorate's divider lines are measured against the boxes either side of them,
 * the wall bar's labels and buttons against their containers, and the update notice against the
 * planet card while every panel renders into a texture of one fixed size. Each coroutine changes
 * shared state (panel targets, hidden documents, camera pitch, stored hints) and puts it back once
 * its readings are taken, so the coroutines can run one after another. Screenshots go to
 * CaptureDirectory and are skipped when it is null or there is no window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.Globe;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // Every line of the Decorate guide is pencilled where what it divides
        // is: top on the top, foot on the foot, midway in the gap between
        // them. Returned with a measure of each line shown, for a capture to
        // display.
        List<string> DecorLineProblems(List<string> measures)
        {
            var hud = bootstrap.Interface;
            var root = hud.InterfaceRoot;
            // Labels an element for messages: its name, else its first class, else its type name,
            // and "nothing" for a null neighbour at the end of a row.
            string Named(VisualElement e) => string.IsNullOrEmpty(e?.name)
                ? (e?.GetClasses().FirstOrDefault() ?? e?.GetType().Name ?? "nothing") : e.name;
            // The blank ruled to balance a lone thing beside a line is not
            // what a line sits between: the line is between the things either
            // side of it, and where they are polices itself.
            bool Divides(VisualElement e) => e != null
                && !e.ClassListContains("fr5-decor-spacer") && !e.ClassListContains("fr5-decor-sep");
            // Bounding box of all the given rects; Min and Max throw on an empty sequence, so
            // callers only pass non-empty sets.
            Rect Around(IEnumerable<Rect> boxes) => Rect.MinMaxRect(boxes.Min(b => b.xMin),
                boxes.Min(b => b.yMin), boxes.Max(b => b.xMax), boxes.Max(b => b.yMax));

            var problems = new List<string>();
            // Tolerance in points: at least 1 pt, or one pixel when the panel scale is below 1.
            // Scale 2 gives 1.01; scale 0.5 gives 1/0.5 + 0.01 = 2.01.
            var within = Mathf.Max(1f, 1f / Mathf.Max(0.1f, hud.Panel.scale)) + 0.01f;
            void Measure(string name, Rect line, Rect left, Rect right)
            {
                // The line must span the same height as both neighbours together, so top and foot
                // are signed differences from their joint box; a positive top means the line
                // starts lower.
                var around = Around(new[] { left, right });
                var above = line.yMin - around.yMin;
                var below = line.yMax - around.yMax;
                // Offset of the line's centre from the middle of the gap. With left.xMax 100 and
                // right.xMin 120 the gap's middle is 110, so a line centred at 111 reads +1.0 and
                // still passes within 1.01.
                var middle = line.center.x - (left.xMax + right.xMin) / 2f;
                var leftGap = line.xMin - left.xMax;
                var rightGap = right.xMin - line.xMax;
                // Every line is logged whether or not it fails; a null list skips this and only
                // problems are kept.
                measures?.Add($"{name}: top {above:+0.0;-0.0;0.0}, foot {below:+0.0;-0.0;0.0}, " +
                    $"gaps {leftGap:0.0} and {rightGap:0.0} pt");
                if (Mathf.Abs(above) > within || Mathf.Abs(below) > within || Mathf.Abs(middle) > within)
                    problems.Add($"{name}: top {above:+0.0;-0.0;0.0} pt and foot {below:+0.0;-0.0;0.0} pt " +
                        $"from its neighbours' ({around.yMin:0.0} to {around.yMax:0.0}), middle " +
                        $"{middle:+0.0;-0.0;0.0} pt from the gap's (gaps {leftGap:0.0} and {rightGap:0.0})");
            }

            var bar = root.Q("frame-decor-bar");
            if (bar != null && Displayed(bar))
            {
                // Hidden children are dropped first, so a line's neighbours are the things
                // actually shown beside it.
                var parts = bar.Children().Where(c => c.resolvedStyle.display != DisplayStyle.None).ToList();
                for (var i = 0; i < parts.Count; i++)
                {
                    if (!parts[i].ClassListContains("fr5-decor-sep")) continue;
                    // At either end of the row the missing neighbour is null, and Divides(null) is
                    // false, so such a line is reported as dividing nothing rather than measured.
                    var left = i > 0 ? parts[i - 1] : null;
                    var right = i + 1 < parts.Count ? parts[i + 1] : null;
                    var name = $"the bar's line between {Named(left)} and {Named(right)}";
                    if (!Divides(left) || !Divides(right)) problems.Add($"{name} divides nothing");
                    else Measure(name, parts[i].worldBound, left.worldBound, right.worldBound);
                }
            }

            var sheet = root.Q("frame-decor-sheet");
            if (sheet != null && Displayed(sheet))
            {
                // Query searches all descendants, so lines nested anywhere in the sheet are found;
                // none at all is a failure in its own right.
                var lines = sheet.Query(className: "fr5-decor-block-line").ToList();
                if (lines.Count == 0) problems.Add("the catalogue shows no line between its sections");
                foreach (var line in lines)
                {
                    // Neighbours are the line's siblings in its own parent, which need not be the
                    // sheet itself.
                    var i = line.parent.IndexOf(line);
                    var above = i > 0 ? line.parent[i - 1] : null;
                    var below = i + 1 < line.parent.childCount ? line.parent[i + 1] : null;
                    // The line is judged against the tiles of the last column of the section above
                    // and the first column of the section below, not against the sections' whole
                    // boxes.
                    var topTiles = above?.Query(className: "fr5-decor-column").ToList().LastOrDefault()
                        ?.Query(className: "fr5-decor-tile").ToList();
                    var footTiles = below?.Query(className: "fr5-decor-column").ToList().FirstOrDefault()
                        ?.Query(className: "fr5-decor-tile").ToList();
                    var name = $"the catalogue's line between {Named(above)} and {Named(below)}";
                    // A section with no tiles next to the line leaves nothing to measure, so it is
                    // reported instead.
                    if (topTiles == null || topTiles.Count == 0 || footTiles == null || footTiles.Count == 0)
                        problems.Add($"{name} has no tiles beside it");
                    else Measure(name, line.worldBound,
                        Around(topTiles.Select(t => t.worldBound)), Around(footTiles.Select(t => t.worldBound)));
                }
            }

            // Only the strip variant carrying the lights class is checked.
            var strip = InterfaceElementAny(e => e.name == "decor-colour-strip" && e.ClassListContains("decor-colour-strip-lights"));
            if (strip != null && Displayed(strip))
            {
                var line = strip.Q(className: "decor-colour-strip-line");
                if (line != null && Displayed(line))
                {
                    var parts = strip.Children().Where(c => c.resolvedStyle.display != DisplayStyle.None).ToList();
                    var i = parts.IndexOf(line);
                    var above = i > 0 ? parts[i - 1] : null;
                    var below = i + 1 < parts.Count ? parts[i + 1] : null;
                    // When the element above is a scroll view, its last swatch is what the line
                    // follows; otherwise the element itself is.
                    var topSwatch = above is ScrollView ? above.Query(className: "decor-colour-swatch").ToList().LastOrDefault() : above;
                    // Below the line, the light boxes inside the next element are measured if it
                    // has them, else the element as a whole.
                    var footBox = below?.Q(className: "decor-light-boxes") ?? below;
                    var name = $"the colour strip's line between {Named(topSwatch)} and {Named(footBox)}";
                    if (topSwatch == null || footBox == null) problems.Add($"{name} divides nothing");
                    else Measure(name, line.worldBound, topSwatch.worldBound, footBox.worldBound);
                }
            }

            return problems;
        }

        void CheckDecorLines(string where, int atLeast = 0)
        {
            var measures = new List<string>();
            // Fills measures as a side effect, so the log and the count check below both read from
            // the same pass.
            var problems = DecorLineProblems(measures);
            // Each line's top, foot and gaps go to the log:
            // the readings to hand, not only the failure.
            Debug.Log("SelfTest: Decorate's lines, " + where + ": "
                + (measures.Count == 0 ? "none shown" : string.Join("; ", measures)));
            // Fails on any problem, and also when fewer lines were measured than atLeast wants,
            // e.g. atLeast 3 with 2 measured fails even though both are aligned.
            Check(problems.Count == 0 && !(measures.Count < atLeast),
                $"{where}: each line of Decorate runs from the top to the foot of the things beside it, in the middle of the gap, within 1 pt or a pixel " +
                $"({measures.Count} measured, {atLeast} wanted; {string.Join("; ", problems)})");
        }

        // The heading that looks against `looking`, across the data's edge
        // for the wall it is standing beside.
        static float WalkInYaw(Vector2 looking) => Mathf.Atan2(-looking.x, -looking.y);

        // How far a point lies from the nearest edge of a ring of points in
        // XZ, whichever way the ring winds.
        static float WalkInGap(Vector2[] ring, Vector2 p)
        {
            var gap = float.MaxValue;
            // j trails i by one and starts at the last point, so the edge that closes the ring
            // from the last point back to the first is included.
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                var a = ring[j];
                var segment = ring[i] - a;
                // A zero-length edge would divide by zero, so t is 0 and the distance is taken to
                // its point. An empty ring returns float.MaxValue. Example: square
                // (0,0),(1,0),(1,1),(0,1) with p (0.5,0.2) gives 0.2.
                var t = segment.sqrMagnitude > 1e-9f
                    ? Mathf.Clamp01(Vector2.Dot(p - a, segment) / segment.sqrMagnitude) : 0f;
                gap = Mathf.Min(gap, Vector2.Distance(p, a + segment * t));
            }
            return gap;
        }

        // Frames the wall a walk-in item is standing beside with nothing of
        // the interface over it, as a screenshot; `pitch` trades the low look
        // (little shown, easy to judge) against level (every placement a wall
        // among its neighbours offers). Logs the reason where it is unsaved
        // (batch).
        IEnumerator WalkInPicture(string name, float pitch)
        {
            // Nothing is hidden or moved when there is nowhere to save.
            if (CaptureDirectory == null) yield break;
            if (Application.isBatchMode)
            {
                Debug.Log($"SelfTest: walk-in: a batch player has no screen, so it saves no {name}.png (run with WINDOWED=1).");
                yield break;
            }
            var camera = bootstrap.CameraController;
            var before = camera.Pitch;
            // The hover display is turned off along with every document's root so the wall is
            // unobscured.
            SiteController.HideHover = true;
            foreach (var document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                var root = document.rootVisualElement;
                // Only roots shown now are hidden and recorded in walkInHidden, so the restore
                // below leaves roots that were already hidden as they were.
                if (root != null && root.resolvedStyle.display != DisplayStyle.None)
                {
                    root.style.display = DisplayStyle.None;
                    walkInHidden.Add(document);
                }
            }
            camera.Pitch = pitch;
            // Waits 20 frames after the pitch change and hiding before saving.
            yield return Frames(20);
            yield return SaveWindow(name);
            SiteController.HideHover = false;
            foreach (var document in walkInHidden)
            {
                var root = document != null ? document.rootVisualElement : null;
                // Clearing the inline display returns each root to its stylesheet's value;
                // documents destroyed meanwhile are skipped.
                if (root != null) root.style.display = StyleKeyword.Null;
            }
            // walkInHidden is a shared field and is emptied so the next picture starts fresh.
            walkInHidden.Clear();
            camera.Pitch = before;
            yield return Frames(10);
        }

        // Every word the lining wall's bar now carries — the wall's name, the
        // colour-strip's reading, Remove's command — fits the button it is
        // read from, and every button sits inside the bar.
        void CheckWallBarWords(string when)
        {
            var controller = bootstrap.Controller;
            var bar = bootstrap.Interface.InterfaceRoot.Q("frame-decor-bar");
            Check(bar != null && Displayed(bar), $"{when}: the wall's bar shows");
            if (bar == null) return;
            // Only displayed fr-cell buttons count, excluding the decor item buttons.
            var buttons = bar.Children().OfType<Button>()
                .Where(b => b.ClassListContains("fr-cell") && !b.ClassListContains("fr-decor-item") && Displayed(b)).ToList();
            // A label spills when its content is wider than the button's content box or its box
            // pokes past either edge of the button, with 0.5 pt of slack.
            var spilling = buttons.SelectMany(b => b.Query<Label>().ToList()
                    .Where(l => Displayed(l) && l.text.Length > 0
                        && (Fit(l) > b.contentRect.width + 0.5f
                            || l.worldBound.xMin < b.worldBound.xMin - 0.5f
                            || l.worldBound.xMax > b.worldBound.xMax + 0.5f))
                    .Select(l => $"\"{l.text}\" {Fit(l):0.#} pt in {b.name}'s {b.contentRect.width:0.#} pt"))
                .ToList();
            var overflowing = buttons.Where(b => b.worldBound.xMin < bar.worldBound.xMin - 0.5f
                    || b.worldBound.xMax > bar.worldBound.xMax + 0.5f)
                .Select(b => b.name).ToList();
            var remove = bar.Q<Button>("frame-decor-remove");
            // Remove must show exactly the controller's DecorWallRemoveLabel; the point and
            // stretch selected on the wall go into the message to explain which label was
            // expected.
            var removes = remove != null ? remove.Q<Label>(className: "fr-label") : null;
            Check(remove != null && Displayed(remove) && removes?.text == controller.DecorWallRemoveLabel
                && spilling.Count == 0 && overflowing.Count == 0,
                $"{when}: each word on the wall's bar fits its button (Remove reads \"{removes?.text}\" for the wall's " +
                $"\"{controller.DecorWallRemoveLabel}\" (point {controller.DecorWallSelectedPoint}, stretch " +
                $"{controller.DecorWallSelectedStretch}), {remove?.worldBound.width:0.#} pt wide; {buttons.Count} buttons; " +
                $"over: {string.Join(", ", spilling)}; outside the bar: {string.Join(", ", overflowing)})");
        }

        /// <summary>The update notice is whole on the screen and leaves the
        /// planet's card free.</summary>
        void DesktopUpdateCheckBox(GlobeHud globe, string shape)
        {
            var box = globe.UpdateNoticeElement.worldBound;
            var (card, screen) = globe.CardBoxForTest;
            // The notice must have width and lie wholly within the texture's size as reported with
            // the card box.
            Check(box.width > 0 && box.xMin >= 0 && box.yMin >= 0
                  && box.xMax <= screen.x && box.yMax <= screen.y,
                $"{shape}: the notice is whole on the screen ({box} of {screen})");
            Check(!box.Overlaps(card), $"{shape}: the notice leaves the card free ({box}; card {card})");
        }

        /// <summary>Points every panel at a render target of one shape until
        /// the planet has laid out for it and the notice has been inspected;
        /// finally restores what was being shown.</summary>
        IEnumerator DesktopUpdateAtShape(GameDirector director, int width, int height)
        {
            var hud = bootstrap.Interface;
            var globe = director.Interface;
            // The card's current screen size is kept so the restore can wait until the layout
            // returns to it.
            var card0 = globe.CardBoxForTest.panelSize;
            var panels = new List<PanelSettings> { globe.Panel, hud.Panel };
            panels.AddRange(globe.OverlayPanels);
            // Each panel's target, scale, clear flag and clear colour are saved as a tuple before
            // any of them is changed.
            var saved = panels.Select(p => (panel: p, target: p.targetTexture, scale: p.scale, clearColor: p.clearColor, clearValue: p.colorClearValue)).ToList();
            // One shared 24-bit-depth target of the requested size stands in for the window for
            // every panel.
            var target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            foreach (var p in panels)
            {
                p.targetTexture = target;
                p.scale = 1f;
                // Only the globe's panel clears the shared texture, to transparent; the others
                // keep clearColor off.
                p.clearColor = p == globe.Panel;
                p.colorClearValue = Color.clear;
            }
            hud.ForceRefresh();
            var shape = $"desktop {width} × {height}";
            var screen = new Vector2(width, height);
            yield return Frames(10);
            // Readings are taken only once the globe reports the new size, within a wait of 5,
            // then three more frames let the layout settle.
            yield return WaitFor(() => (globe.CardBoxForTest.panelSize - screen).magnitude < 1f, 5);
            yield return Frames(3);
            // Checked again because WaitFor can end without the condition holding.
            Check((globe.CardBoxForTest.panelSize - screen).magnitude < 1f,
                $"{shape}: the planet lays out {width} × {height} pt ({globe.CardBoxForTest.panelSize})");
            DesktopUpdateCheckBox(globe, shape);
            // Settings are restored before the texture is released, so no panel is left pointing
            // at a destroyed target.
            foreach (var (panel, texture, scale, clearColor, clearValue) in saved)
            {
                panel.targetTexture = texture;
                panel.scale = scale;
                panel.clearColor = clearColor;
                panel.colorClearValue = clearValue;
            }
            target.Release();
            Destroy(target);
            hud.ForceRefresh();
            // Waits until the card is back to its original size before the next test runs.
            yield return WaitFor(() => (globe.CardBoxForTest.panelSize - card0).magnitude < 1f, 5);
            yield return Frames(6);
        }

        IEnumerator NewPlayerResetTest()
        {
            var hud = bootstrap.Interface;
            hud.CloseDialogsForTest();
            // Virtual mouse and keyboard are added once and kept in shared fields for
            // ClickInterface.
            mouse ??= InputSystem.AddDevice<Mouse>();
            keyboard ??= InputSystem.AddDevice<Keyboard>();
            var introId = ArrivalCamera.IntroId(bootstrap, bootstrap.siteId);
            // Whether the intro was wanted is read before the test changes it, so the finally
            // block can restore it.
            var introWanted = !ArrivalCamera.IntroSeen(introId);
            try
            {
                // The hints and the intro are first marked as done so the reset has stored state
                // to forget.
                DevicePrefs.SetInt("Torlavex.Hint.focus", 1);
                DevicePrefs.SetInt("Torlavex.Hint.camera", 1);
                ArrivalCamera.SetIntroWanted(introId, false);
                hud.DevPanelOpen = true;
                hud.ResetPanelOpen = true;
                hud.ForceRefresh();
                yield return Frames(5);
                yield return ClickInterface(Find(e => e is Button && e.ClassListContains("reset-new-player")));
                yield return Frames(3);
                // The first click must open a confirmation dialog rather than reset straight away.
                Check(Find(e => e.ClassListContains("new-player-dialog")) != null, "Reset new-player state asks first");
                yield return ClickInterface(Find(e => e is Button && e.ClassListContains("reset-new-player-confirm")));
                // Right after confirming, the director may still be travelling, so either
                // travelling or already in Globe mode passes.
                var director = bootstrap.Director;
                if (director != null)
                    Check(director.Traveling || director.Current == GameDirector.Mode.Globe,
                        $"Reset new-player state leaves for the planetary view ({director.Current}, traveling {director.Traveling})");
                yield return Frames(3);
                // Both hint keys must be deleted, not merely set to another value.
                Check(!DevicePrefs.HasKey("Torlavex.Hint.focus") && !DevicePrefs.HasKey("Torlavex.Hint.camera"),
                    "the first-time hints are forgotten");
                Check(!ArrivalCamera.IntroSeen(introId), $"this player's intro at the site is forgotten ({introId})");
                // The result text must start with the confirmation and hold no line break.
                Check((hud.DevResultText?.StartsWith("New-player state reset") ?? false)
                    && !hud.DevResultText.Contains("\n"),
                    $"the Dev panel confirms it in one line ({hud.DevResultText})");
                yield return Snapshot("dev-reset-new-player");
                Check(Find(e => e.ClassListContains("move-around-card")) == null,
                    "no first-run card shows after the reset");
            }
            finally
            {
                // Runs when the coroutine finishes or is stopped and disposed, putting the intro
                // setting back even after a failed step.
                ArrivalCamera.SetIntroWanted(introId, introWanted);
                hud.ResetPanelOpen = false;
            }
        }

        IEnumerator WindowShot(string name)
        {
            var directory = CaptureDirectory;
            if (directory == null) yield break;
            // CaptureScreenshotAsTexture needs the frame fully rendered, hence waiting for its
            // end.
            yield return new WaitForEndOfFrame();
            // The window's framebuffer; batch mode has none, and runs log it.
            var image = ScreenCapture.CaptureScreenshotAsTexture();
            // A null texture means there was no window framebuffer, as in batch mode, and nothing
            // is written.
            if (image == null) { Debug.Log("SelfTest: no window to capture for " + name + ".png (batch mode)."); yield break; }
            // Creating an existing directory does nothing, so each capture may call this.
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), image.EncodeToPNG());
            Debug.Log($"SelfTest: saved {name}.png ({image.width}×{image.height})");
            // The captured texture is destroyed once encoded so repeated captures don't keep
            // textures in memory.
            Destroy(image);
        }
    }
}
