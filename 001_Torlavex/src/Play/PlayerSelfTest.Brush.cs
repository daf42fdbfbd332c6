/*
 * Drives the controller and interface through a fixed script of key presses and clicks, recording
 * each expectation through Check and reading layout from the buttons' world bounds. It starts from
 * a cleared selection, then checks where the Brush, Fence, Delete and Deselect buttons sit beside
 * the Drain and Fertilize buttons. It then toggles Add hexes and a kept Fertilize brush while
 * tracking their sizes modulo 3, and ends by measuring label fit at full width and at 960 points.
 * Each check reads the state left by the inputs before it, so steps cannot be reordered freely.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// A brush is the action held over hexes. Its buttons and every way to
        /// reach them must hold on any window: the action box has no brush of
        /// its own, so it sits among the verbs and its size shows under its
        /// name.
        /// </summary>
        private IEnumerator BrushTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            Rect Bounds(VisualElement e) => e.worldBound;
            // The brush's state and which size labels are lit, for the messages.
            string DisplaySlice(Hud h) => $"brush {(controller.BrushSelect ? "on" : "off")} at size {controller.BrushSize}, button {(h.VerbButton(Verb.Brush)?.ClassListContains("active") == true ? "lit" : "dark")}, sizes lit "
                + string.Join(" ", h.BrushSizeLabels.Select((l, i) => l.ClassListContains("active") ? i.ToString() : "-"));
            // Clears the selection and refreshes before any bounds are read, so that no earlier
            // tool is lit and the wait lets the panel lay out.
            controller.ClearSelection();
            hud.ForceRefresh();
            yield return Frames(5);

            var brushButton = hud.VerbButton(Verb.Brush);
            var fenceButton = hud.VerbButton(Verb.Fence);
            var razeButton = hud.VerbButton(Verb.Delete);
            var deselectButton = hud.InterfaceRoot.Q<Button>(null, "verb-deselect");
            Check(brushButton != null && fenceButton != null && razeButton != null && deselectButton != null,
                "the Brush, Fence, Delete and Deselect buttons exist");
            // Ends the test when any button is missing, because every later step uses all four;
            // the failed Check above has already recorded this.
            if (brushButton == null || fenceButton == null || razeButton == null || deselectButton == null)
            {
                yield break;
            }
            Button markingDrain = hud.VerbButton(Verb.Raze);
            Button markingFertilize = hud.VerbButton(Verb.Fertilize);
            // The minus one point lets neighbouring edges touch or overlap slightly: Fence at xMin
            // 200 against Fertilize at xMax 200.5 still passes, since 200 > 199.5.
            Check(markingDrain != null && markingFertilize != null
                  && Near(Bounds(fenceButton).center.y, Bounds(markingDrain).center.y)
                  && Bounds(fenceButton).xMin > Bounds(markingFertilize).xMax - 1f
                  && Bounds(markingDrain).xMin > Bounds(fenceButton).xMax - 1f,
                $"Fence is third and Raze fourth in row one ({Bounds(fenceButton)}, {Bounds(markingDrain)})");
            // Delete must share the Drain button's column and start below its bottom edge, with
            // the same one-point allowance.
            Check(Near(Bounds(razeButton).center.x, Bounds(markingDrain).center.x)
                  && Bounds(razeButton).yMin > Bounds(markingDrain).yMax - 1f,
                $"Delete is in row two under the fourth button ({Bounds(markingDrain)}, {Bounds(razeButton)})");
            Check(Near(Bounds(deselectButton).center.y, Bounds(markingDrain).center.y)
                  && Bounds(deselectButton).xMin > Bounds(markingDrain).xMax - 1f,
                $"Deselect ends row one, beside Raze ({Bounds(deselectButton)})");
            Check(Near(Bounds(brushButton).center.x, Bounds(deselectButton).center.x)
                  && Bounds(brushButton).yMin > Bounds(deselectButton).yMax - 1f,
                $"Brush is under Deselect, where Deselect was ({Bounds(brushButton)})");
            // The null-conditional reads give null for a missing label, so the check fails instead
            // of throwing.
            string key = brushButton.Q<Label>(null, "verb-key")?.text;
            string caption = brushButton.Q<Label>(null, "verb-label")?.text;
            // Three size labels match the modulo-3 size steps used below, and they are indexed
            // directly by the brush size.
            Check(caption == "Add hexes" && key == "B"
                  && brushButton.Q<ActionIcon>()?.Icon == "brush"
                  && hud.BrushSizeLabels.Count == 3,
                $"the button reads \"{caption}\" with key {key}, the brush icon and the sizes under its label ({DisplaySlice(hud)})");

            VisualElement brushOptions = hud.InterfaceRoot.Q(null, "action-options");
            // A missing action box fails this check through the first condition rather than
            // passing all the null tests.
            Check(brushOptions != null && brushOptions.Q(null, "brush-row") == null
                  && brushOptions.Q(null, "brush-toggle") == null
                  && brushOptions.Q(null, "mode-size") == null,
                "the action box has no brush row: no Brush button, sizes or Stop in it");

            // Baseline size: every expected size below is derived from it, and it is restored
            // before the layout pass.
            int size = controller.BrushSize;
            yield return Press(Key.B);
            Check(controller.BrushSelect && controller.BrushSize == size && brushButton.ClassListContains("active"),
                $"B turns Add hexes on at the last size, and its button lights ({DisplaySlice(hud)})");
            // Exactly one size label may be lit, and it must be the one at the current size's
            // index.
            Check(hud.BrushSizeLabels[controller.BrushSize].ClassListContains("active")
                  && hud.BrushSizeLabels.Count(l => l.ClassListContains("active")) == 1,
                $"the current size is lit under the label ({DisplaySlice(hud)})");
            yield return Press(Key.B);
            // Refreshes and waits before the button's "active" class is read after turning the
            // brush off.
            hud.ForceRefresh();
            yield return Frames(2);
            Check(!controller.BrushSelect && controller.BrushSize == size && !brushButton.ClassListContains("active"),
                $"B again turns Add hexes off, keeps the size, and its button goes dark ({DisplaySlice(hud)})");
            yield return WithKey(Key.LeftShift, Press(Key.B));
            // Worked example: starting at size 2, one step gives (2 + 1) % 3 = 0, so the size
            // wraps.
            Check(controller.BrushSelect && controller.BrushSize == (size + 1) % 3,
                $"Shift + B steps the size and turns Add hexes on ({DisplaySlice(hud)})");
            // Waits six seconds of unscaled time, unaffected by Time.timeScale, before the second
            // Shift + B.
            yield return new WaitForSecondsRealtime(6f);
            yield return WithKey(Key.LeftShift, Press(Key.B));
            Check(controller.BrushSelect && controller.BrushSize == (size + 2) % 3,
                $"after 6 s, Shift + B still steps the size ({DisplaySlice(hud)})");

            // Click checks compare against the size left by the two Shift steps, not the baseline.
            int stepped = controller.BrushSize;
            yield return ClickInterface(brushButton);
            Check(!controller.BrushSelect && controller.BrushSize == stepped,
                $"a click on Add hexes turns it off, as B does ({DisplaySlice(hud)})");
            yield return ClickInterface(brushButton);
            Check(controller.BrushSelect && controller.BrushSize == stepped,
                $"a click turns it on again at the same size ({DisplaySlice(hud)})");
            // Shift is sent both as a held key and as the click event's modifier.
            yield return WithKey(Key.LeftShift, ClickInterface(brushButton, EventModifiers.Shift));
            Check(controller.BrushSelect && controller.BrushSize == (stepped + 1) % 3,
                $"a Shift-click on Add hexes steps the size, as Shift + B does ({DisplaySlice(hud)})");
            // Recorded before Esc so the following click can show that Esc left the size
            // unchanged.
            int stoppedAt = controller.BrushSize;
            yield return Press(Key.Escape);
            hud.ForceRefresh();
            yield return Frames(2);
            Check(!controller.BrushSelect && !brushButton.ClassListContains("active"),
                "Esc leaves Add hexes and its button goes dark");
            yield return ClickInterface(brushButton);
            Check(controller.BrushSelect && controller.BrushSize == stoppedAt,
                $"a click on Add hexes while it is off turns it on at the last size ({DisplaySlice(hud)})");
            yield return ClickInterface(deselectButton);
            Check(!controller.BrushSelect, "Deselect leaves Add hexes");

            yield return WithKey(Key.LeftShift, Press(Key.G));
            Check(controller.ActiveBrush == Verb.Fertilize,
                $"Shift + G keeps Fertilize on as a brush ({controller.ActiveBrush})");
            // The kept brush's size is read from VerbBrushSize, separate from BrushSize, and
            // stepped from this value.
            int modeSized = controller.VerbBrushSize;
            yield return WithKey(Key.LeftShift, Press(Key.B));
            hud.ForceRefresh();
            yield return Frames(2);
            Check(controller.ActiveBrush == Verb.Fertilize && controller.VerbBrushSize == (modeSized + 1) % 3
                  && hud.BrushSizeLabels[controller.VerbBrushSize].ClassListContains("active"),
                $"Shift + B steps the kept brush's size at once, and the sizes show it ({DisplaySlice(hud)})");
            VisualElement modeButton = hud.VerbButton(Verb.Fertilize);
            // The `!= false` test passes when the mode row is absent (null) or has the "hidden"
            // class; only a present, visible row fails.
            Check(modeButton != null && modeButton.ClassListContains("active")
                  && hud.InterfaceRoot.Q(null, "mode-cancel") == null
                  && hud.InterfaceRoot.Q(null, "mode-row")?.ClassListContains("hidden") != false,
                "the kept brush shows as its lit button, with no row and no Stop in the action box");

            // Presses Esc up to three times, stopping as soon as no brush is kept, so the check
            // passes however many presses are needed.
            for (int attempt = 0; attempt < 3 && controller.ActiveBrush.HasValue; ++attempt)
            {
                yield return Press(Key.Escape);
            }
            Check(!controller.ActiveBrush.HasValue, "Esc puts the kept brush away");
            yield return WithKey(Key.LeftShift, Press(Key.G));
            Check(controller.ActiveBrush == Verb.Fertilize, "Shift + G keeps it on again");
            yield return ClickInterface(deselectButton);
            Check(!controller.ActiveBrush.HasValue && !hud.VerbButton(Verb.Fertilize).ClassListContains("active"),
                "Deselect puts the kept brush away too");
            // Keeps Fertilize again, then plain B must end it and switch Add hexes on.
            yield return WithKey(Key.LeftShift, Press(Key.G));
            yield return Press(Key.B);
            Check(!controller.ActiveBrush.HasValue && controller.BrushSelect,
                $"B ends the kept brush and turns Add hexes on (tool {controller.ActiveBrush}, Add hexes {controller.BrushSelect})");
            // Leaves Add hexes off before the layout pass.
            yield return Press(Key.Escape);

            controller.SetBrushSize(size);
            // Saved so the panel can be returned to its own scale after the narrow-window pass.
            float scale = hud.Panel.scale;
            // Width 0 keeps the current scale; 960 sets scale to Screen.width / 960, so a
            // 1920-pixel screen gives scale 2 and a 960-point layout.
            foreach (float width in new[] { 0f, 960f })
            {
                if (width > 0f)
                {
                    hud.Panel.scale = Screen.width / width;
                }
                hud.ForceRefresh();
                yield return Frames(10);
                // A label counts as cut when its text measured without width limits exceeds its
                // content width by over half a point, or its bounds reach more than half a point
                // past either side of its enclosing button.
                List<string> cutLabels = new[] { brushButton, fenceButton, razeButton, deselectButton }
                    .SelectMany(b => b.Query<Label>().ToList())
                    .Where(l => !string.IsNullOrEmpty(l.text)
                                && (l.MeasureTextSize(l.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x > l.contentRect.width + 0.5f
                                    || l.worldBound.xMin < l.GetFirstAncestorOfType<Button>().worldBound.xMin - 0.5f
                                    || l.worldBound.xMax > l.GetFirstAncestorOfType<Button>().worldBound.xMax + 0.5f))
                    .Select(l => l.text)
                    .ToList();
                // Both corners of the Brush button must lie inside the interface root's world
                // bounds.
                Rect root = hud.InterfaceRoot.worldBound;
                Check(cutLabels.Count == 0
                      && root.Contains(Bounds(brushButton).min)
                      && root.Contains(Bounds(brushButton).max),
                    $"{(width > 0f ? $"a narrow window ({width:0} points)" : "the full window")}: Brush {Bounds(brushButton)} shows inside the window, and no label is cut ({string.Join(", ", cutLabels)})");
            }
            // Restores the saved scale and waits for a refreshed layout so later tests see the
            // original layout.
            hud.Panel.scale = scale;
            hud.ForceRefresh();
            yield return Frames(5);
        }
    }
}
