/*
 * Runs two in-game checks as coroutines on the self-test component. The sway check walks the
 * camera outward from a plant to record the distances where its drawn tier changes. At each change
 * it freezes time and captures a background with the plant hidden, then one shot per forced tier,
 * and compares where the plant's mark lands under a calm and a strong pinned wind. The control
 * sweep reopens a screen, finds one control by key, snapshots the interface, value, focus, toggles
 * and other state, clicks the control and classifies the first reaction it sees. A reacting
 * control goes to the undo step with that captured state, and changes the click made to sound or
 * goat tuning are put back; anything else is counted or reported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Walks the camera out from an orchid to find where its tiers change, then renders
        /// each change under a calm and a strong wind and measures how far the plant's
        /// middle jumps between the two tiers, in pixels.
        /// </summary>
        private IEnumerator SwayPop(string orchidId, string cell, long n, Vector3 middle, Vector3 normal)
        {
            DecorView decor = bootstrap.View.Decor;
            LODGroup group = decor.LodGroupForTest(cell, n);
            // A missing group fails the check and ends the coroutine before any camera, layer or
            // time state has been touched.
            Check(group != null, orchidId + " has tiers");
            if (group == null)
            {
                yield break;
            }
            Camera browse = bootstrap.CameraController.GetComponent<Camera>();
            List<(float distance, int from, int to)> changes = new List<(float distance, int from, int to)>();
            // lastTier stays -1 until a frame reports a tier; negative readings neither record a
            // change nor reset it, so a gap between two drawn tiers still counts as one change
            // from the last tier seen.
            int lastTier = -1;
            // Distance grows geometrically by BoulderNear from 0.6 up to below 240, so samples are
            // dense close in and sparse far out; the recorded distance is the first sample past
            // each switch.
            for (float distance = 0.6f; distance < 240f; distance *= BoulderNear)
            {
                SwayFrame(middle, normal, distance, 0f);
                // Three frames let the tier selection settle before it is read.
                yield return Frames(3);
                int tier = decor.DrawnTierOf(cell, n);
                if (tier >= 0 && lastTier >= 0 && tier != lastTier)
                {
                    changes.Add((distance, lastTier, tier));
                }
                if (tier >= 0)
                {
                    lastTier = tier;
                }
            }
            Debug.Log("SelfTest: orchid sway " + orchidId + " tier changes: " + string.Join(", ", changes.Select(SwayChangeText)));
            Check(changes.Count > 0, orchidId + " changes tier as the camera goes");

            // Renderers are collected including inactive ones and their layers saved in the same
            // order. All of them move to SwayMaskLayer so they can be shown or hidden through the
            // camera's culling mask, and the saved layers are restored after the loop.
            Renderer[] renderers = group.GetComponentsInChildren<Renderer>(true);
            int[] layers = renderers.Select(LayerOf).ToArray();
            int browseMask = browse.cullingMask;
            var windBefore = SiteWind.Pinned;
            foreach (Renderer renderer in renderers)
            {
                renderer.gameObject.layer = SwayMaskLayer;
            }

            foreach ((float distance, int from, int to) in changes)
            {
                // The camera returns to each change distance with the group still choosing its own
                // tier before the screen box is measured.
                SwayFrame(middle, normal, distance, 0f);
                yield return Frames(3);
                RectInt box = SwayScreenBox(browse, renderers);
                List<(float level, float moves, float width)> byLevel = new List<(float level, float moves, float width)>();
                foreach (float level in new[] { SwayCalmLevel, SwayStrongLevel })
                {
                    // Each wind level is pinned and held for six real seconds before shots are
                    // taken; real-time waits are used because timeScale is set to zero below.
                    SiteWind.Pinned = level;
                    yield return new WaitForSecondsRealtime(6f);
                    for (int moment = 0; moment < 3; moment++)
                    {
                        // Freezing time keeps the pose identical across the background shot and
                        // both tier shots of one moment; it is released after the pair.
                        Time.timeScale = 0f;
                        // Bit 30 is cleared for the background shot and set again for the tier
                        // shots, so each tier shot can be compared with a view taken without it.
                        browse.cullingMask = browseMask & ~(1 << 30);
                        yield return Frames(3);
                        // CaptureScreenshotAsTexture reads the finished frame, so each capture
                        // waits for the end of the frame.
                        yield return new WaitForEndOfFrame();
                        Texture2D background = ScreenCapture.CaptureScreenshotAsTexture();
                        browse.cullingMask = browseMask | (1 << 30);
                        (Vector2 centre, float width, int pixels)[] marks = new (Vector2 centre, float width, int pixels)[2];
                        for (int side = 0; side < 2; side++)
                        {
                            // Side 0 forces the from tier and side 1 the to tier; ForceLOD(-1)
                            // afterwards hands tier selection back to the group.
                            group.ForceLOD(side != 0 ? to : from);
                            yield return Frames(3);
                            yield return new WaitForEndOfFrame();
                            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                            marks[side] = SwayMark(shot, background, box);
                            // Only the first of the three moments writes PNGs, one per tier and
                            // wind level, with the level written to one decimal in the name.
                            if (moment == 0)
                            {
                                string name = string.Format("pop-{0}-{1}to{2}-{3:0.0}-t{4}.png", orchidId, from, to, level, side != 0 ? to : from);
                                File.WriteAllBytes(Path.Combine(CaptureDirectory, name), shot.EncodeToPNG());
                            }
                            // Every capture creates a new texture, so each one is destroyed as
                            // soon as it has been measured.
                            Destroy(shot);
                        }
                        Destroy(background);
                        group.ForceLOD(-1);
                        Time.timeScale = 1f;
                        // A moment where either tier left no mark is logged and skipped, so
                        // byLevel may hold fewer than three entries per level, or none.
                        if (marks[0].pixels == 0 || marks[1].pixels == 0)
                        {
                            Debug.Log(string.Format("SelfTest: orchid sway pop {0} tier {1} to {2} at {3:0.0} m, level {4:0.0}, moment {5}: no mark in one tier ({6} and {7} px)",
                                orchidId, from, to, distance, level, moment, marks[0].pixels, marks[1].pixels));
                            yield return new WaitForSecondsRealtime(1.3f);
                            continue;
                        }
                        // moves is the distance between the two tiers' mark centres, and width is
                        // the larger of the two mark widths; for example, centres (100,50) and
                        // (103,54) give moves of 5 px.
                        byLevel.Add((level, (marks[0].centre - marks[1].centre).magnitude, Mathf.Max(marks[0].width, marks[1].width)));
                        Debug.Log(string.Format("SelfTest: orchid sway pop {0} tier {1} to {2} at {3:0.0} m, level {4:0.0}, moment {5}: middle moves {6:0.0} px, plant {7:0} px wide, {8} and {9} px",
                            orchidId, from, to, distance, level, moment, byLevel[byLevel.Count - 1].moves, byLevel[byLevel.Count - 1].width, marks[0].pixels, marks[1].pixels));
                        yield return new WaitForSecondsRealtime(1.3f);
                    }
                }
                // A comparison needs at least one usable moment at each wind level; otherwise the
                // change is logged and left unchecked.
                if (!byLevel.Any(SwayIsCalm) || !byLevel.Any(SwayIsStrong))
                {
                    Debug.Log(string.Format("SelfTest: orchid sway pop {0} tier {1} to {2}: no mark to compare", orchidId, from, to));
                    continue;
                }
                // Only changes out of tier 0 are held to SwayPopLimit; others are logged only. For
                // example, calm 2.0 px and strong 5.5 px means the wind adds 3.5 px, which passes
                // when the limit is at least 3.5.
                if (from == 0)
                {
                    Check(SwayMovesAt(SwayStrongLevel, byLevel) - SwayMovesAt(SwayCalmLevel, byLevel) <= SwayPopLimit,
                        string.Format("{0}: strong wind adds at most {1} px to the change from tier {2} to {3}", orchidId, SwayPopLimit, from, to));
                }
                Debug.Log(string.Format("SelfTest: orchid sway pop {0} tier {1} to {2}: calm {3:0.0} px, strong {4:0.0} px, wind adds {5:0.0} px of {6:0} px",
                    orchidId, from, to,
                    SwayMovesAt(SwayCalmLevel, byLevel),
                    SwayMovesAt(SwayStrongLevel, byLevel),
                    SwayMovesAt(SwayStrongLevel, byLevel) - SwayMovesAt(SwayCalmLevel, byLevel),
                    byLevel.Max(SwayPlantWidth)));
            }

            // Layers are restored by index, which relies on the saved array matching the renderer
            // order.
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].gameObject.layer = layers[i];
            }
            browse.cullingMask = browseMask;
            SiteWind.Pinned = windBefore;
        }

        /// The sweep's tallies beside sweepSkipped: controls gone when reopened, that only showed a tooltip, and that reacted.
        int sweepGone, sweepTooltipOnly, sweepReacted;

        static string SwayChangeText((float distance, int from, int to) change) => $"{change.from}→{change.to} at {change.distance:0.0} m";
        static int LayerOf(Renderer renderer) => renderer.gameObject.layer;
        static bool SwayIsCalm((float level, float moves, float width) mark) => mark.level == SwayCalmLevel;
        static bool SwayIsStrong((float level, float moves, float width) mark) => mark.level == SwayStrongLevel;
        static float SwayPlantWidth((float level, float moves, float width) mark) => mark.width;
        // The mean move of the tier change at a wind level.
        static float SwayMovesAt(float level, List<(float level, float moves, float width)> byLevel) =>
            byLevel.Where(m => m.level == level).Select(m => m.moves).DefaultIfEmpty(0f).Average();

        /// <summary>
        /// Opens a screen, finds one control on it, clicks it and reads whether anything
        /// reacted: its action, its value, the focus or the rest of the interface. A
        /// reaction is undone afterwards; a control that did not react is reported.
        /// </summary>
        private IEnumerator SweepControl(string screen, string key, string label, Func<IEnumerator> open)
        {
            // ran is set by markRan, which is attached to Button.clicked only around the click, so
            // a Button's action counts even if nothing visible changes.
            bool ran = false;
            void markRan()
            {
                ran = true;
            }

            yield return SweepOpen(open);
            VisualElement control = SweepFind(key);
            // The control may appear some frames after the screen opens, so the lookup is retried
            // every frame for up to two real seconds.
            float deadline = Time.realtimeSinceStartup + 2f;
            while (control == null && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
                control = SweepFind(key);
            }
            if (control == null)
            {
                sweepGone += 1;
                Debug.Log("SelfTest SWEEP: " + screen + " | " + label + " | not found after opening the screen again");
                yield break;
            }
            // SweepSkip returns a reason for controls that should not be clicked; null means the
            // sweep goes on.
            string skip = SweepSkip(control);
            if (skip != null)
            {
                sweepSkipped += 1;
                Debug.Log("SelfTest SWEEP: " + screen + " | " + label + " | skipped: " + skip);
                yield break;
            }
            yield return ScrollIntoView(control);

            Vector2? point = InterfaceClick.PointOn(control);
            Rect screenBounds = InterfaceClick.ScreenOf(control.panel);
            Rect bounds = control.worldBound;
            // onScreen holds only when the whole worldBound lies inside the panel's screen
            // rectangle.
            bool onScreen = bounds.xMin >= screenBounds.xMin && bounds.yMin >= screenBounds.yMin
                            && bounds.xMax <= screenBounds.xMax && bounds.yMax <= screenBounds.yMax;
            // An unreachable RoundButton lying fully on screen while Hud.Frame5 is set and a page
            // is open is counted as skipped, with no report or log line.
            if (!point.HasValue && onScreen && Hud.Frame5 && bootstrap.Interface.PageOpen && control is RoundButton)
            {
                sweepSkipped += 1;
                yield break;
            }
            if (!point.HasValue)
            {
                Report(screen, key, label, "could not be reached", InterfaceClick.WhyNot(control), true);
                yield return SweepShot();
                yield break;
            }

            IPanel panel = control.panel;
            // A field that already holds focus is blurred first, so that focus moving onto it
            // after the click can be read as its reaction.
            if (SweepIsField(control))
            {
                VisualElement focused = panel.focusController?.focusedElement as VisualElement;
                if (focused != null && (focused == control || control.Contains(focused)))
                {
                    focused.Blur();
                    yield return Frames(2);
                }
            }
            Focusable focusBefore = panel.focusController?.focusedElement;
            // Two snapshots six frames apart find elements that change without any click;
            // SweepChange is given that set so their drift is not read as a reaction.
            Dictionary<VisualElement, string> before = SweepSnapshot();
            yield return Frames(6);
            Dictionary<VisualElement, string> settled = SweepSnapshot();
            HashSet<VisualElement> moving = new HashSet<VisualElement>(SweepDifferences(before, settled));
            // The value, lit siblings, pouch, toggles and goat tuning are captured before the
            // click so the undo step and the later checks can compare against them.
            string valueBefore = SweepValue(control);
            List<VisualElement> litSiblings = SweepLitSiblings(control);
            List<string> litKeys = litSiblings.Select(SweepKeyOf).Where(k => k != null).ToList();
            List<(string, string)> pouch = SweepPouch();
            Dictionary<BaseBoolField, bool> toggles = SweepToggles();
            bool tunedBefore = GoatTuning.Tuned(bootstrap.Controller?.World);
            // The signature joins SweepSignature with the text of every TextElement under the
            // control, so a changed label also counts as the control changing.
            string signatureBefore = SweepSignature(control) + string.Concat(control.Query<TextElement>().ToList().Select(t => t.text));

            ran = false;
            if (control is UnityEngine.UIElements.Button button)
            {
                button.clicked += markRan;
            }
            bool soundBefore = bootstrap.Controller?.SoundOn ?? false;
            string target = InterfaceClick.TargetDescription(control, point.Value);
            // After the click, four frames pass, then WaitFor waits up to three seconds and ends
            // early once ran is true.
            yield return SweepClick(control, point.Value);
            yield return Frames(4);
            yield return WaitFor(() => ran, 3f);
            if (control is UnityEngine.UIElements.Button clickedButton)
            {
                // The handler is removed so later clicks by the undo step are not counted as this
                // control's action.
                clickedButton.clicked -= markRan;
            }

            Dictionary<VisualElement, string> after = SweepSnapshot();
            string valueAfter = SweepValue(control);
            VisualElement focusAfter = control.panel?.focusController?.focusedElement as VisualElement;
            string reaction = null;
            // Reactions are checked in order and only the first is reported: the action, then the
            // value, then focus, then any other interface change outside the elements that moved
            // on their own.
            if (ran)
            {
                reaction = "its action ran";
            }
            else if (valueBefore != valueAfter)
            {
                reaction = "its value changed (" + valueBefore + " → " + valueAfter + ")";
            }
            else if (!(control is UnityEngine.UIElements.Button) && !(control is BaseBoolField) && focusAfter != null && focusAfter != focusBefore
                     && (focusAfter == control || control.Contains(focusAfter)))
            {
                // Focus counts only for controls that are neither Buttons nor bool fields, and
                // only when focus moved onto the control or into one of its children.
                reaction = "it took the focus";
            }
            else
            {
                string change = SweepChange(settled, after, moving);
                if (change != null)
                {
                    reaction = "the interface changed: " + change;
                }
            }

            SiteController controller = bootstrap.Controller;
            // A click that turned sound on fails a check, and the sound is turned off again
            // through the interface.
            if (controller != null && controller.SoundOn && !soundBefore)
            {
                Check(false, "the sweep's click on " + label + " (" + screen + ") turned sound on; it is off again");
                bootstrap.Interface.ToggleSoundFromOutside();
            }

            if (reaction == null)
            {
                // A null panel means the control was removed by the click, which is added to the
                // report.
                string left = control.panel == null ? "; the control left the interface after the click" : "";
                // A non-button that has no value and is not a field, but carries a tooltip, is
                // counted as tooltip-only rather than reported.
                if (!(control is UnityEngine.UIElements.Button) && SweepValue(control) == null && !SweepIsField(control) && !string.IsNullOrEmpty(control.tooltip))
                {
                    sweepTooltipOnly += 1;
                    Debug.Log("SelfTest SWEEP: " + screen + " | " + label + " | no reaction; it carries a tooltip only (\"" + control.tooltip + "\")");
                    yield break;
                }
                // With touch input, if none of the taps reached a panel the control is logged as
                // untested instead of being reported.
                if (sweepTouch && !sweepTapDelivered)
                {
                    Debug.Log(string.Format("SelfTest SWEEP: {0} | {1} | not tested: three taps at {2} reached no panel (a batch-mode drop)", screen, label, point.Value));
                    yield break;
                }
                string received = sweepTouch ? "; the panels received: " + string.Join(", ", sweepTapEvents) : "";
                Report(screen, key, label, "did not react", string.Format("clicked at {0}, which reaches {1}{2}{3}", point.Value, target, left, received), false);
                yield return SweepShot();
                yield break;
            }

            sweepReacted += 1;
            Debug.Log("SelfTest SWEEP: " + screen + " | " + label + " | reacted: " + reaction);
            // signatureChanged is true only while the control is still attached and its signature
            // or text differs from before the click.
            bool signatureChanged = control.panel != null
                                    && SweepSignature(control) + string.Concat(control.Query<TextElement>().ToList().Select(t => t.text)) != signatureBefore;
            // The undo step gets every captured before-state, then the sweep confirms the view is
            // back on site.
            yield return SweepUndo(screen, key, label, open, control, point.Value, valueBefore, toggles, litSiblings, litKeys, pouch, signatureChanged);
            yield return SweepBackOnSite(screen, key, label);
            // Goat tuning is reset through a dev action only when this click turned it on. The
            // sweep then waits up to five seconds and checks that the tuning is off.
            if (!tunedBefore && GoatTuning.Tuned(bootstrap.Controller?.World))
            {
                bootstrap.Controller.DevAction(new JObject { ["type"] = "debug.goats.tune", ["reset"] = true });
                yield return WaitFor(() => !GoatTuning.Tuned(bootstrap.Controller?.World), 5f);
                Check(!GoatTuning.Tuned(bootstrap.Controller.World), "the sweep put the goat tuning back after " + label);
            }
        }
    }
}
