/*
 * Runs one layout pass of the decorate tray at a single screen size, for either the touch
 * (frame-decor-*) or the pointer (decor-*) set of controls. It looks up every named control, then
 * drives the controller through Place, Edit, Height, moving and light-test states. After each
 * state it refreshes the interface, waits two frames and records each shown control's world box.
 * The first box seen for each control is the reference that later states must match, and the
 * window, tray and main-button checks at the end read it. Colour swatch rows, the colour-page
 * button and the twelve light boxes are measured afterwards in their own states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

#pragma warning disable CS0618

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine because it yields frames between steps. The placed map is keyed by
        /// item id and must hold "solar-spotlight", "solar-bollard" and WalkInBenchId, because
        /// those keys are read with the dictionary indexer, which throws when a key is absent. The
        /// first name in each list is the tray itself on touch, and a child whose parent is the
        /// tray on pointer.
        /// </summary>
        private IEnumerator DecorTrayAtSize(string size, bool touch, Dictionary<string, (string name, long serial)> placed)
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            var names = touch
                ? new[] { "frame-decor", "frame-decor-tool-place", "frame-decor-tool-edit",
                          "frame-decor-catalogue", "frame-decor-collect", "frame-decor-done", "frame-decor-status",
                          "frame-decor-light-strip", "frame-decor-turn-left", "frame-decor-turn-right", "frame-decor-height" }
                : new[] { "decor-bar", "decor-tool-place", "decor-tool-edit", "decor-catalogue",
                          "decor-turn-left", "decor-turn-right", "decor-height", "decor-move", "decor-remove", "decor-collect", "decor-button" };
            // Option D applies only to the touch layout. Done is dropped and Set
            // (frame-decor-place) and Cancel (frame-decor-let-go) are added, which the Height and
            // main-button checks below rely on.
            var optionD = touch && DecorOptionD;
            if (optionD)
            {
                names = names.Where(n => n != "frame-decor-done")
                    .Append("frame-decor-place").Append("frame-decor-let-go").ToArray();
            }
            // Each name is paired with its element, which may be null, and the list keeps names in
            // order so parts[0] stays the tray's own entry.
            var parts = names.Select(n => (n, InterfaceElement(line => line.name == n))).ToList();
            foreach (var (name, element) in parts)
            {
                Check(element != null, $"{size}: {name} is there");
            }
            // The presence checks above are still reported, but nothing is measured, because every
            // later step dereferences these elements.
            if (parts.Any(part => part.Item2 == null))
            {
                yield break;
            }
            var tray = touch ? parts[0].Item2 : parts[0].Item2.parent;
            // The root visual tree's box stands for the window in the bounds checks at the end.
            var screen = tray.panel.visualTree.worldBound;
            Dictionary<string, Rect> first = null;
            string firstName = null;
            int measured = 0;
            var moved = new List<string>();
            var crowded = new List<string>();
            var seen = new HashSet<string>();
            var lineFaults = new List<string>();
            var lineMeasures = new List<string>();
            var lineSeen = new HashSet<string>();
            // Counts the state and records the shown controls plus the tray. A hidden control is
            // skipped, so a control first shown in a later state takes that state's box as its
            // reference. The seen set reports each control once, on its first change only: if Edit
            // goes from x 10 to x 12 in one state and back later, only that one change is listed.
            void Measure(string state)
            {
                measured++;
                firstName ??= state;
                first ??= new Dictionary<string, Rect>();
                foreach (var (name, element) in parts.Append(("tray", tray)))
                {
                    if (!Displayed(element))
                    {
                        continue;
                    }
                    if (!first.TryGetValue(name, out var was))
                    {
                        first[name] = element.worldBound;
                    }
                    else if (element.worldBound != was && seen.Add(name))
                    {
                        moved.Add($"{name}: {was} → {element.worldBound} (now {state})");
                    }
                }
                // On touch without option D, six shown children in the catalogue row would add "6
                // buttons, <state>", and the crowding check near the end then fails.
                if (touch && !optionD)
                {
                    var selectionRow = parts.First(part => part.Item1 == "frame-decor-catalogue").Item2;
                    var shown = selectionRow.Children().Count(child => Displayed(child));
                    if (shown > 5)
                    {
                        crowded.Add($"{shown} buttons, {state}");
                    }
                }
            }
            // Only option D measures dividers, and each state label only once. A divider is any
            // shown child of the bar no wider than 2. The first and last children are skipped
            // because each divider needs a neighbour on both sides. For example, if the neighbours
            // end at x 100 and start at 110, the middle is 105, so a divider centred at 106.5 is
            // listed.
            void MeasureLines(string state)
            {
                if (!optionD || !lineSeen.Add(state))
                {
                    return;
                }
                // When the bar cannot be found inside the tray, the tray's own children are
                // scanned instead.
                var bar = tray.Q("frame-decor-bar") ?? tray;
                var children = bar.Children().Where(child => Displayed(child)).ToList();
                for (var index = 1; index < children.Count - 1; index++)
                {
                    var line = children[index].worldBound;
                    if (line.width > 2f)
                    {
                        continue;
                    }
                    var before = children[index - 1].worldBound;
                    var after = children[index + 1].worldBound;
                    var top = Mathf.Min(before.yMin, after.yMin);
                    var foot = Mathf.Max(before.yMax, after.yMax);
                    var middle = (before.xMax + after.xMin) / 2f;
                    lineMeasures.Add($"{state} {children[index].name}: {line}");
                    if (Mathf.Abs(line.yMin - top) > 1f || Mathf.Abs(line.yMax - foot) > 1f || Mathf.Abs(line.center.x - middle) > 1f)
                    {
                        lineFaults.Add($"{children[index].name} in {state}: {line}, between {before} and {after}");
                    }
                }
            }
            // Every measured state goes through here, so measured counts these shots. The
            // two-frame wait comes before the boxes are read.
            IEnumerator Shot(string state)
            {
                hud.ForceRefresh();
                yield return Frames(2);
                Measure(state);
            }
            // Every pass starts in Place. The pointer layout also opens its catalogue before the
            // four-frame wait and the photo button check.
            controller.SetDecorTool(DecorTool.Place);
            if (!touch)
            {
                hud.OpenDecorCatalogueForTest();
            }
            yield return Frames(4);
            if (!touch)
            {
                CheckDecorPhotoButton(size);
            }
            // One shot per look that is BelowNight and not explicitly placed, labelled with its
            // id.
            var decorLights = from look in DecorLooks.Ordered
                              where DecorLooks.Listed(look)
                              select look;
            foreach (var look in decorLights)
            {
                controller.ChooseDecor(look.Id, -1);
                yield return Shot($"Place, {look.Id}");
            }
            // At this point measured equals the number of looks swept, so at least ListedCount of
            // them must have been shown.
            Check(measured >= DecorLooks.ListedCount, $"{size}: the sweep went through every item ({measured} of {DecorLooks.ListedCount})");
            // The pointer layout is also measured with the catalogue closed, then reopened so the
            // later states match the earlier ones.
            if (!touch)
            {
                hud.CloseDecorCatalogueForTest();
                controller.ChooseDecor("solar-spotlight", -1);
                yield return Shot("Place, catalogue closed, a light");
                controller.ChooseDecor(WalkInBenchId, -1);
                yield return Shot("Place, catalogue closed, four colours");
                hud.OpenDecorCatalogueForTest();
            }
            controller.ChooseDecor(WalkInBenchId, -1);
            yield return Shot("Place, four colours");
            MeasureLines("place-bench");
            controller.ChooseDecor("solar-spotlight", -1);
            yield return Shot("Place, a light");
            MeasureLines("place-light");
            // Light test is switched on for a single shot and switched off again before F is
            // pressed, so Edit starts without it.
            controller.ToggleDecorLightTest();
            yield return Shot("Place, a light under Test");
            MeasureLines("place-light-test");
            controller.ToggleDecorLightTest();
            yield return Press(Key.F);
            Check(controller.DecorEditing, $"{size}: F goes to Edit");
            yield return Shot("Edit, nothing selected");
            MeasureLines("edit-nothing");
            // Each placed item is selected alone. Because the key is the item id, it also finds
            // the catalogue entry. With option D, a flower must show Collect in the bar.
            foreach (var (key, (name, serial)) in placed)
            {
                controller.SelectDecorForTest(name, serial);
                yield return Shot($"Edit, {key}");
                MeasureLines($"edit-{key}");
                if (touch && optionD && Decor.Catalog.TryGetValue(key, out var entry) && entry.IsFlower)
                {
                    var collect = hud.InterfaceRoot.Q("frame-decor-collect");
                    Check(collect != null && Displayed(collect),
                        $"{size}: Collect shows in the bar for a picked flower ({key})");
                }
            }
            controller.SelectDecorManyForTest(new[] { placed["solar-spotlight"], placed["solar-bollard"] });
            yield return Shot("Edit, two lights");
            controller.SelectDecorManyForTest(new[] { placed["solar-spotlight"], placed[WalkInBenchId] });
            yield return Shot("Edit, a light and a bench");
            controller.SelectDecorForTest(placed[WalkInBenchId].name, placed[WalkInBenchId].serial);
            hud.ForceRefresh();
            yield return Frames(2);
            // Move and Remove are read before Height starts, because both must be gone while
            // Height is on. Without option D, Set and Cancel must take exactly these boxes.
            Rect? heightLight = touch ? InterfaceElement(line => line.name == "frame-decor-lift")?.worldBound : null;
            Rect? heightLightRemove = touch ? InterfaceElement(line => line.name == "frame-decor-remove-pick")?.worldBound : null;
            controller.StartDecorHeight();
            Check(controller.DecorHeightOn, $"{size}: Height comes on for a bench");
            yield return Shot("Edit, Height on a bench");
            MeasureLines("edit-height-bench");
            if (touch)
            {
                var confirm = InterfaceElement(line => line.name == "frame-decor-place")?.worldBound;
                var cancel = InterfaceElement(line => line.name == "frame-decor-let-go")?.worldBound;
                if (optionD)
                {
                    Check(confirm != null && cancel != null, $"{size}: Set and Cancel show while Height is on ({confirm}, {cancel})");
                }
                else
                {
                    Check(SameRect(confirm, heightLight) && SameRect(cancel, heightLightRemove), $"{size}: Set stands in Move's place and Cancel in Remove's (Set {confirm}, Move {heightLight}; Cancel {cancel}, Remove {heightLightRemove})");
                }
                Check(InterfaceElement(line => line.name == "frame-decor-lift") == null && InterfaceElement(line => line.name == "frame-decor-remove-pick") == null, $"{size}: Move and Remove give way while Height is on");
            }
            // Height is cancelled before the selection changes, then started again for the
            // spotlight.
            controller.CancelDecorHeight();
            controller.SelectDecorForTest(placed["solar-spotlight"].name, placed["solar-spotlight"].serial);
            controller.StartDecorHeight();
            Check(controller.DecorHeightOn, $"{size}: Height comes on for a spotlight");
            yield return Shot("Edit, Height on a spotlight");
            MeasureLines("edit-height-spotlight");
            controller.CancelDecorHeight();
            controller.StartDecorMove();
            yield return Shot("Edit, moving");
            controller.CancelDecorMove();
            controller.ToggleDecorLightTest();
            yield return Shot("Edit, a light under Test");
            controller.ToggleDecorLightTest();
            // Clearing the selection and pressing F returns to Place for one last shot, so the
            // tray is also compared after a full round trip.
            controller.SelectDecorForTest(null, 0L);
            yield return Press(Key.F);
            yield return Shot("Place again");
            Check(moved.Count == 0, $"{size}: the tray keeps its box in {measured} states, from {firstName} ({string.Join("; ", moved)})");
            if (optionD)
            {
                Debug.Log($"SelfTest: Decorate's lines at {size}: {string.Join("; ", lineMeasures)}");
                Check(lineMeasures.Count > 0 && lineFaults.Count == 0, $"{size}: each line in the bar runs from the top to the foot of the controls beside it, in the middle of the gap, within 1 pt or a pixel, in every state ({measured} states, {lineMeasures.Count} measures; {string.Join("; ", lineFaults)})");
            }
            // Uses the boxes from the first measured state. The slack is ClickRiseRatio in batch
            // mode and half a point otherwise. Place's right edge must meet Edit's left edge, both
            // must share a top and Turn left's height, and each must be at least 44 minus the
            // slack wide.
            if (optionD)
            {
                var place = first["frame-decor-tool-place"];
                var edit = first["frame-decor-tool-edit"];
                var left = first["frame-decor-turn-left"];
                var margin = Application.isBatchMode ? ClickRiseRatio : 0.5f;
                // Decorate's two switches: one strip, each the bar's full height.
                Check(Mathf.Abs(place.xMax - edit.xMin) <= margin && Mathf.Abs(place.yMin - edit.yMin) <= margin && Mathf.Abs(place.height - left.height) <= margin && Mathf.Abs(edit.height - left.height) <= margin && Mathf.Min(place.width, edit.width) >= 44f - margin, $"{size}: Place and Edit stand side by side as one switch, each the bar's full height and at least 44 pt wide (Place {place}, Edit {edit}, Turn left {left})");
            }
            // Collect's parent depends on the layout: the bar with option D, the catalogue row
            // without it.
            if (touch)
            {
                Check(crowded.Count == 0, $"{size}: the cells' row shows at most five buttons in every state ({string.Join("; ", crowded)})");
                var row = parts.First(part => part.Item1 == "frame-decor-catalogue").Item2;
                var open = parts.First(part => part.Item1 == "frame-decor-collect").Item2;
                if (optionD)
                {
                    Check(open.parent?.name == "frame-decor-bar", $"{size}: Collect stands in the bar (in {open.parent?.name})");
                }
                else
                {
                    Check(row.Contains(open), $"{size}: Collect stands in the item's panel (in {open.parent?.name})");
                }
            }
            // The tray's reference box must fit the window's sides and bottom within half a point.
            // Its top is not compared.
            var trayBox = first["tray"];
            Debug.Log($"SelfTest: decor tray at {size}: {trayBox.width:0.0} x {trayBox.height:0.0}, {measured} states, scale cap {hud.TrayCapForTest:0.00}");
            Check(trayBox.xMin >= screen.xMin - 0.5f && trayBox.xMax <= screen.xMax + 0.5f && trayBox.yMax <= screen.yMax + 0.5f, $"{size}: the tray stays in the window ({trayBox} of {screen})");
            // Lists every control whose reference box pokes more than half a point past the tray
            // on any side.
            var escaped = first.Where(pair => pair.Key != "tray" &&
                                              (pair.Value.xMin < trayBox.xMin - 0.5f || pair.Value.xMax > trayBox.xMax + 0.5f ||
                                               pair.Value.yMin < trayBox.yMin - 0.5f || pair.Value.yMax > trayBox.yMax + 0.5f)).Select(pair => pair.Key).ToList();
            Check(escaped.Count == 0, $"{size}: every control stands in the tray ({string.Join(", ", escaped)}{(escaped.Count != 0 ? $"; the tray {trayBox}" : "")})");
            // The main button is decor-button on pointer, Done on touch, and Set with option D.
            // first has an entry only for controls shown at least once, so the lookup needs that
            // button to have been shown.
            var doneName = !optionD ? (touch ? "frame-decor-done" : "decor-button") : "frame-decor-place";
            var doneBox = first[doneName];
            // The tray and parts[0] are left out, since parts[0] is the tray itself or sits over
            // every control, and so always overlaps.
            var crossed = first.Where(pair => pair.Key != doneName && pair.Key != "tray" && pair.Key != parts[0].Item1 && pair.Value.Overlaps(doneBox)).Select(pair => pair.Key).ToList();
            Check(crossed.Count == 0, $"{size}: no control runs under {doneName} ({string.Join(", ", crossed)}{(crossed.Count != 0 ? $"; {doneName} {doneBox}" : "")})");
            // Looks with more than four palettes, most palettes first. Distinct keeps a look from
            // being measured twice when both picks are the same.
            var limit = 4;
            var byColours = (from look in DecorLooks.Ordered where look.Palettes.Count > 4 orderby look.Palettes.Count descending select look).ToList();
            var timberLook = DecorLooks.Ordered.FirstOrDefault(look => look.Palettes.Count <= limit);
            Check(timberLook != null, $"{size}: an item has a row of at most {limit} colours to measure");
            foreach (var look in new[] { timberLook, byColours.FirstOrDefault() }.Where(look => look != null).Distinct())
            {
                controller.ChooseDecor(look.Id, -1);
                hud.ForceRefresh();
                yield return Frames(2);
                var swatches = InterfaceElementAny(line => line.name == "decor-swatch-row");
                var rowBoxes = swatches?.Children().Select(child => child.worldBound).ToList();
                // Option D and pointer rows show one row of swatches, and touch without option D
                // shows four. For example, a look offering 6 colours on that touch layout exceeds
                // 4, so the row must hold exactly one child, the colour-page button. Otherwise it
                // must hold one child per offered colour, with no page button. In every case each
                // child's centre lies inside the row.
                var measureBesideOn = DecorOptionD || !touch;
                var measurePageRows = measureBesideOn ? 1 : limit;
                var pageOn = look.OfferedCount > measurePageRows;
                var open = swatches?.Q<Button>(className: "decor-colour-open");
                Check(rowBoxes?.Count == (pageOn ? 1 : look.OfferedCount) && open != null == pageOn && (!pageOn || !measureBesideOn || open.name == "decor-swatch-open")
                      && rowBoxes.All(box => swatches.worldBound.Contains(box.center)),
                    $"{size}: {look.Id}'s {look.OfferedCount} colours stand whole in their place ({(pageOn ? "the colour page's button wanted: " : "")}{string.Join(", ", rowBoxes ?? new List<Rect>())}, in {swatches?.worldBound})");
                // The button's wording is measured only on pointer, and only when a page button
                // exists.
                if (!pageOn || touch || open == null)
                {
                    continue;
                }
                // Picks the palette with the longest non-null name. With "Oak" and "Weathered
                // Grey", the second is chosen, and both of the button's two labels must then have
                // their centres inside it.
                var reached = (from page in Enumerable.Range(0, look.Palettes.Count)
                               where look.Palettes[page].Item1 != null
                               orderby look.Palettes[page].Item1.Length descending
                               select page).First();
                controller.ChooseDecorPalette(reached);
                hud.ForceRefresh();
                yield return Frames(2);
                // The button is looked up again after the refresh rather than reusing the
                // reference found before it.
                open = swatches.Q<Button>(className: "decor-colour-open");
                var buttonWords = open?.Query<Label>().ToList() ?? new List<Label>();
                var button = open?.worldBound ?? default;
                var over = buttonWords.Where(word => !button.Contains(word.worldBound.center)).Select(word => word.text).ToList();
                Check(buttonWords.Count == 2 && over.Count == 0,
                    $"{size}: {look.Id}'s longest colour name, \"{look.Palettes[reached].Item1}\", and \"Colors…\" stand inside the button ({buttonWords.Count} words; over: {string.Join(", ", over)}; button {button})");
            }
            controller.ChooseDecor("solar-spotlight", -1);
            hud.ForceRefresh();
            yield return Frames(2);
            // The spotlight is chosen and its light colours opened, so twelve named boxes are
            // expected.
            yield return OpenDecorLights();
            // Twelve boxes, side by side and touching, one height.
            var lightRects = Enumerable.Range(0, 12).Select(light => InterfaceElement(line => line.name == $"decor-light-{light}").worldBound).ToList();
            // The largest space between neighbouring boxes must stay under 0.1. Overlapping boxes
            // give negative gaps and pass.
            var gap = lightRects.Zip(lightRects.Skip(1), (left, right) => right.xMin - left.xMax).Max();
            Check(gap < 0.1f, $"{size}: the boxes touch ({gap:0.00} at most between two)");
            Check(lightRects.Max(r => r.height) - lightRects.Min(r => r.height) < ClickRiseRatio, $"{size}: the boxes are one width ({lightRects.Min(r => r.height):0.0} to {lightRects.Max(r => r.height):0.0})");
            Check(InterfaceElementAny(line => line.name == "decor-colour") == null, $"{size}: twelve boxes");
            if (optionD)
            {
                // Its own strip, above the bar, each box big enough for a finger.
                var slack = Application.isBatchMode ? ClickRiseRatio : 0.5f;
                // The width floor is 48 on Android and 44 elsewhere. The height floor is 40, and
                // both floors allow the same slack as the switch check.
                var floor = SizeRules.AndroidNow ? 48f : 44f;
                var lightTray = InterfaceElementAny(line => line.name == "light-dock");
                var lightTrayBox = lightTray?.worldBound ?? default;
                // The boxes must start inside the window and end above the tray's top. The dock's
                // right edge must also stay in the window.
                Check(lightRects[0].xMin >= screen.xMin - 0.5f && lightTrayBox.xMax <= screen.xMax + 0.5f && lightTrayBox.width > 1f && lightRects[0].yMin >= screen.yMin - 0.5f && lightRects[0].yMax <= tray.worldBound.yMin + 0.5f,
                    $"{size}: the light's bar stands in the window, above the bar (boxes from {lightRects[0]}, Test {lightTrayBox}, the bar {tray.worldBound})");
                Check(lightRects.Min(r => r.height) >= 40f - slack && lightRects.Min(r => r.width) >= floor - slack,
                    $"{size}: a light's box takes a finger ({lightRects.Min(r => r.height):0.0} x {lightRects.Min(r => r.width):0.0} of 40 x {floor})");
            }
            else if (!touch)
            {
                // Test and the strip are read before the two-frame wait and the line check that
                // follows.
                var testBox = InterfaceElementAny(line => line.name == "decor-light-test")?.worldBound ?? default;
                var stripBox = InterfaceElementAny(line => line.name == "decor-colour-strip")?.worldBound ?? default;
                yield return Frames(2);
                CheckDecorLines($"{size}: a light's colour strip", 1);
                // Each name yields a message when it is missing, hidden or ends below the tray's
                // top, and null when it passes. Only the messages are kept.
                var uncounted = new[] { "decor-colour-strip", "decor-status" }.Select(name =>
                {
                    var element = hud.InterfaceRoot.Q(name);
                    if (element == null || !Displayed(element))
                    {
                        return $"{name} missing";
                    }
                    return element.worldBound.yMax <= tray.worldBound.yMin + 0.5f ? null : $"{name} at {element.worldBound}, the bar {tray.worldBound}";
                }).Where(fault => fault != null).ToList();
                Check(uncounted.Count == 0, $"{size}: the dock's top counts the colour strip and the status line over it ({(uncounted.Count != 0 ? string.Join("; ", uncounted) : "both")})");
                Check(stripBox.width > 1f && lightRects[0].xMin >= stripBox.xMin - 0.5f && testBox.xMax <= stripBox.xMax + 0.5f && testBox.width > 1f && stripBox.yMin >= screen.yMin - 0.5f && stripBox.yMax <= tray.worldBound.yMin + 0.5f,
                    $"{size}: the light's boxes and Test stand in the colour strip, in the window, above the bar (boxes from {lightRects[0]}, Test {testBox}, strip {stripBox}, the bar {tray.worldBound})");
                // The X counts as shown only when its display is not None and it is wider than one
                // point. Only then is it passed to ClickInterface.
                var x = InterfaceElementAny(line => line.name == "decor-colour-adjust");
                var xShown = x != null && x.resolvedStyle.display != DisplayStyle.None && x.worldBound.width > 1f;
                Check(xShown, $"{size}: the colour strip shows its X ({x?.worldBound})");
                if (xShown)
                {
                    yield return ClickInterface(x, null, 1);
                }
            }
        }
    }
}
