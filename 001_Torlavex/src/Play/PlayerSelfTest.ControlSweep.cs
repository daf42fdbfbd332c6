/*
 * Sweeps every reachable UI Toolkit control, taps it through touch, device or synthetic clicks,
 * undoes what the tap changed and logs each control that failed to react. Controls are collected
 * from the main interface, the globe HUD and the server picker, and are filtered to those shown,
 * enabled, not nested and not under a dialog. Each control gets a key that stays the same between
 * passes, with duplicates numbered in walk order. A pass snapshots toggles, pouch and keys before
 * a click, then SweepUndo compares against those snapshots and against sweepScreenKeys.
 * SweepBackOnSite then checks that the player is still on sweepSite. Findings go through Report,
 * which feeds sweepFailures and the counters shared with the rest of the class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The sweep's tally: known findings, unreachable controls, presses with no reaction, taps sent, retried and dropped.</summary>
        int sweepKnownCount, sweepUnreachable, sweepNoReaction, sweepTaps, sweepTapRetries, sweepTapsDropped;

        /// <summary>The site the sweep comes back to after each screen, or null.</summary>
        string sweepSite;

        /// <summary>
        /// Puts a swept control back the way it was: clicks toggles back, restores slider values,
        /// relights selections and the pouch, and for a button reopens the screen and checks that
        /// it shows the same controls as before.
        /// </summary>
        private IEnumerator SweepUndo(string screen, string key, string label, Func<IEnumerator> open, VisualElement element, Vector2 point,
            string valueBefore, Dictionary<BaseBoolField, bool> togglesBefore, List<VisualElement> lit, List<string> litKeys,
            List<(string, string)> pouchBefore, bool showsState)
        {
            // Only toggles that are still attached to a panel and now differ from the snapshot
            // count as flipped by this control.
            var toggled = togglesBefore.Where(t => t.Key.panel != null && t.Key.value != t.Value).Select(t => t.Key).ToList();
            var slider = element is BaseSlider<float> || element is BaseSlider<int>;
            // Reads as "a toggle, or any control that is neither a button nor a slider but flipped
            // some toggle". Such a control is undone by clicking it a second time, while buttons
            // and sliders are put back by setting values directly below.
            if (element is BaseBoolField || !(element is Button) && !slider && toggled.Count > 0)
            {
                // PointOn can give no point, for example when the control has moved or gone, so
                // the original tap point is reused.
                yield return SweepClick(element, InterfaceClick.PointOn(element) ?? point);
                yield return Frames(3);
                // Waits up to 3 seconds until the session has no pending requests, so a toggle
                // that changes only after the server answers is not reported too early.
                yield return WaitFor(() => bootstrap.Controller?.Session == null || bootstrap.Controller.Session.Pending.Count == 0, 3f);
                yield return Frames(3);
                foreach (var field in toggled.Where(t => t.panel != null && t.value != togglesBefore[t]))
                {
                    Report(screen, key, label, "did not change back on a second click", $"{SweepLabel(field)} stays {field.value}");
                }
            }
            // valueBefore holds the slider value as text; if it does not parse, the slider is left
            // where the click put it.
            if (element is BaseSlider<float> floatSlider
                && float.TryParse(valueBefore, NumberStyles.Float, CultureInfo.InvariantCulture, out var floatBefore))
            {
                floatSlider.value = floatBefore;
            }
            if (element is BaseSlider<int> intSlider && int.TryParse(valueBefore, out var intBefore))
            {
                intSlider.value = intBefore;
            }
            // Toggles flipped by a button or slider are set straight back to their snapshot values
            // instead of being clicked.
            if (element is Button || slider)
            {
                foreach (var field in toggled.Where(t => t.panel != null && t.value != togglesBefore[t]))
                {
                    field.value = togglesBefore[field];
                }
            }
            // A selection that was lit before the click and has since gone dark is clicked again,
            // with three frames after each so it can redraw.
            foreach (var selection in lit.Where(s => s.panel != null && !SweepIsLit(s)))
            {
                InterfaceClick.Click(selection, EventModifiers.None, 1);
                yield return Frames(3);
            }
            yield return SweepRestorePouch(pouchBefore);
            // Only buttons go on to the reopen check, because only they are expected to switch
            // screens.
            if (!(element is Button))
            {
                yield break;
            }
            yield return SweepOpen(open);
            // If the reopened screen shows exactly the recorded key set, the button left no
            // lasting change.
            if (SweepKeySet().SetEquals(sweepScreenKeys))
            {
                yield break;
            }
            // Prefers the first earlier-lit selection that can still be found. Failing that, and
            // only when showsState is set, it uses the control itself if it is still in a panel,
            // or else the control found again by its key.
            var relight = litKeys.Select(SweepFind).FirstOrDefault(s => s != null)
                ?? (showsState ? element.panel != null ? element : SweepFind(key) : null);
            // Nothing is re-clicked when no candidate exists or no on-screen point can be found
            // for it.
            if (relight != null && InterfaceClick.PointOn(relight) is Vector2 at)
            {
                yield return SweepClick(relight, at);
                yield return Frames(4);
                yield return SweepOpen(open);
            }
            var keys = SweepKeySet();
            if (!keys.SetEquals(sweepScreenKeys))
            {
                // Lists at most three keys from the symmetric difference, for example a key that
                // appeared and a key that vanished.
                var changed = keys.Except(sweepScreenKeys).Concat(sweepScreenKeys.Except(keys)).Take(3);
                Debug.Log($"SelfTest SWEEP: {screen} | {label} | note: the screen opens with other controls after this click ({string.Join(", ", changed)})");
                // This is only a note, not a failure, and the baseline is replaced so later
                // controls on this screen are compared with the new layout.
                sweepScreenKeys = keys;
            }
        }

        /// <summary>
        /// Snapshots every bool field in every distinct panel tree. Distinct keeps ToDictionary
        /// from throwing on a field that is seen twice.
        /// </summary>
        private Dictionary<BaseBoolField, bool> SweepToggles() =>
            SweepTrees().SelectMany(t => t.Query<BaseBoolField>().ToList()).Distinct().ToDictionary(t => t, t => t.value);

        /// <summary>
        /// Because duplicates carry " #n" suffixes, the set holds one entry per reachable control.
        /// </summary>
        private HashSet<string> SweepKeySet() => new HashSet<string>(SweepKeyed().Select(k => k.Key));

        /// <summary>
        /// Reads the seed bank's "pouch" array as (id, species) pairs and skips non-object entries.
        /// A missing controller, bank or array gives an empty list.
        /// </summary>
        private List<(string, string)> SweepPouch() =>
            (bootstrap.Controller?.SeedBank?["pouch"] as JArray)?.OfType<JObject>()
                .Select(slot => ((string)slot["id"], (string)slot["species"])).ToList()
            ?? new List<(string, string)>();

        /// <summary>
        /// Logs a sweep finding. A known finding is only logged; any other counts as unreachable or
        /// as no reaction and is added to the run's failures.
        /// </summary>
        private void Report(string screen, string key, string label, string outcome, string detail, bool unreachable = false)
        {
            // An exact key in SweepKnown wins. In touch mode, the first SweepKnownTouch entry
            // whose first item appears anywhere in the key is used instead.
            var known = SweepKnown.TryGetValue(key, out var finding) ? finding
                : (sweepTouch ? SweepKnownTouch.Where(k => key.Contains(k.Item1)).Select(k => k.Item2).FirstOrDefault() : null);
            if (known != null)
            {
                sweepKnownCount++;
                Debug.Log($"SelfTest SWEEP: {screen} | {label} | {outcome} (known, {known}): {detail}");
                return;
            }
            if (unreachable)
            {
                sweepUnreachable++;
            }
            else
            {
                sweepNoReaction++;
            }
            // The log line carries the key for lookup, while the stored failure keeps only screen,
            // label and outcome.
            Debug.Log($"SelfTest SWEEP: {screen} | {label} | {outcome.ToUpperInvariant()}: {detail} | key {key}");
            sweepFailures.Add($"{screen} | {label} {outcome}: {detail}");
        }

        /// <summary>
        /// Saves a window capture named after the current failure count; skipped in batch mode or
        /// when there is no capture folder.
        /// </summary>
        private IEnumerator SweepShot()
        {
            if (Application.isBatchMode || CaptureDirectory == null)
            {
                yield break;
            }
            // The "00" format pads the count, so a capture taken with four failures recorded is
            // named sweep-04.
            yield return SaveWindow($"sweep-{sweepFailures.Count:00}");
        }

        /// <summary>
        /// Touch mode taps through the touch path. Batch mode sends a position-free synthetic click
        /// straight to the element, and otherwise a device click is sent at the panel point.
        /// </summary>
        private IEnumerator SweepClick(VisualElement element, Vector2 point)
        {
            if (sweepTouch)
            {
                yield return SweepTap(element, point);
                yield break;
            }
            if (Application.isBatchMode)
            {
                InterfaceClick.Click(element, EventModifiers.None, 1);
                yield return Frames(2);
                yield break;
            }
            yield return DeviceClick(element.panel, point);
        }

        private IEnumerator SweepBackOnSite(string screen, string key, string label)
        {
            var director = bootstrap.Director;
            // With no site recorded for the sweep, or no director, there is nothing to check.
            if (sweepSite == null || director == null)
            {
                yield break;
            }
            // Waits HudJobsStopAsksAbove frames first, so a travel started by the click has time
            // to show in the director's state.
            yield return Frames(HudJobsStopAsksAbove);
            if (director.Current == GameDirector.Mode.Site && !director.Traveling && bootstrap.siteId == sweepSite)
            {
                yield break;
            }
            // Leaving the site counts as a failure even when the recovery below succeeds.
            Report(screen, key, label, "left the site", $"travel {director.TravelPhase}, view {director.Current}, site {bootstrap.siteId}");
            yield return WaitFor(() => !director.Traveling && !director.Cover.Active, OfflineStartSeconds);
            if (director.Current != GameDirector.Mode.Site || bootstrap.siteId != sweepSite)
            {
                // If the game is on the wrong site, it goes to the globe first; if it is already
                // on the globe, it enters the site directly.
                if (director.Current == GameDirector.Mode.Site)
                {
                    director.ReturnToGlobe();
                    yield return WaitFor(() => director.Current == GameDirector.Mode.Globe && !director.Traveling, OfflineStartSeconds);
                }
                director.Enter(sweepSite);
                // Loading is complete only once the site view's world exists, not just when the
                // mode says Site.
                yield return WaitForLoad(() => director.Current == GameDirector.Mode.Site && !director.Traveling
                    && bootstrap.siteId == sweepSite && bootstrap.View?.World != null);
            }
            Check(director.Current == GameDirector.Mode.Site && bootstrap.siteId == sweepSite, $"the sweep is back on {sweepSite} after {label}");
            yield return SweepLayout();
        }

        /// <summary>
        /// Taps through the device's touch path, recording what the press and the release landed on;
        /// a tap that reaches no panel is tried again, up to three times.
        /// </summary>
        private IEnumerator SweepTap(VisualElement element, Vector2 point)
        {
            // The window point is worked out once and reused by every attempt.
            var window = PanelToWindow(element.panel, point);
            // The tree list is captured once so the same trees that get the callbacks also have
            // them removed.
            var trees = SweepTrees().ToList();
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                sweepTaps++;
                sweepTapEvents.Clear();
                var pressed = false;
                // pressed is captured by the closure and becomes true only if a pointer-down
                // reaches any tree during this attempt.
                EventCallback<PointerDownEvent> down = e =>
                {
                    pressed = true;
                    sweepTapEvents.Add($"press on {SweepEventTarget(e.target)} ({e.pointerType})");
                };
                EventCallback<PointerUpEvent> up = e => sweepTapEvents.Add($"release on {SweepEventTarget(e.target)} ({e.pointerType})");
                EventCallback<PointerCancelEvent> cancel = e => sweepTapEvents.Add($"cancel on {SweepEventTarget(e.target)}");
                foreach (var tree in trees)
                {
                    // Trickle-down registration sees the event on its way down, before a target's
                    // own handler can stop it.
                    tree.RegisterCallback(down, TrickleDown.TrickleDown);
                    tree.RegisterCallback(up, TrickleDown.TrickleDown);
                    tree.RegisterCallback(cancel, TrickleDown.TrickleDown);
                }
                // The touch id cycles through 1 to 200 and is never zero: 200 becomes 200 % 200 +
                // 1 = 1, and 5 becomes 6.
                sweepTouchId = sweepTouchId % 200 + 1;
                var id = sweepTouchId;
                var began = Time.realtimeSinceStartup;
                yield return TouchEvent(id, window, UnityEngine.InputSystem.TouchPhase.Began);
                yield return Frames(2);
                // Measures real time across the two frames between Began and Ended, so the log
                // shows how long the finger stayed down.
                var held = Time.realtimeSinceStartup - began;
                yield return TouchEvent(id, window, UnityEngine.InputSystem.TouchPhase.Ended);
                yield return Frames(2);
                // Callbacks are removed before the next attempt, so each attempt's event list
                // holds only its own events.
                foreach (var tree in trees)
                {
                    tree.UnregisterCallback(down, TrickleDown.TrickleDown);
                    tree.UnregisterCallback(up, TrickleDown.TrickleDown);
                    tree.UnregisterCallback(cancel, TrickleDown.TrickleDown);
                }
                sweepTapEvents.Add($"finger down {held * 1000f:0} ms");
                // Records whether the last attempt landed so the caller can tell a missed tap from
                // a control that did not react.
                sweepTapDelivered = pressed;
                if (pressed)
                {
                    yield break;
                }
                sweepTapRetries++;
                Debug.Log($"SelfTest: sweep tap {attempt} at {window} reached no panel; tapping again.");
            }
            // Reached only when all three attempts reached no panel.
            sweepTapsDropped++;
        }

        /// <summary>
        /// Formats a target as type, "#name" and up to three classes, such as "Button #close
        /// .a.b.c". Targets that are not visual elements read "nothing".
        /// </summary>
        private static string SweepEventTarget(IEventHandler target)
        {
            if (!(target is VisualElement element))
            {
                return "nothing";
            }
            var name = element.name;
            return element.GetType().Name + (!string.IsNullOrEmpty(name) ? " #" + name : "") + " ." + string.Join(".", element.GetClasses().Take(3));
        }

        /// <summary>
        /// Roots can come back null, so callers filter them out.
        /// </summary>
        private IEnumerable<VisualElement> SweepRoots()
        {
            if (bootstrap.Interface != null)
            {
                yield return bootstrap.Interface.GetComponent<UIDocument>().rootVisualElement;
            }
            if (bootstrap.Director?.Interface is GlobeHud hud)
            {
                foreach (var root in hud.RootsForTest)
                {
                    yield return root;
                }
            }
            if (ServerPicker.Current != null)
            {
                var picker = ServerPicker.Current.GetComponent<UIDocument>()?.rootVisualElement;
                if (picker != null)
                {
                    yield return picker;
                }
            }
        }

        /// <summary>
        /// Several roots can share one panel; Distinct yields each visual tree once.
        /// </summary>
        private IEnumerable<VisualElement> SweepTrees() =>
            SweepRoots().Where(r => r != null).Select(r => r.panel?.visualTree).Where(t => t != null).Distinct();

        /// <summary>
        /// The first control with a base key keeps it plain, and later ones get " #2", " #3" and so
        /// on. Three controls keyed "Plant" become "Plant", "Plant #2" and "Plant #3", so a key
        /// names the same control only while the walk order holds.
        /// </summary>
        private IEnumerable<(string Key, VisualElement Element)> SweepKeyed()
        {
            var counts = new Dictionary<string, int>();
            foreach (var control in SweepControls())
            {
                var key = SweepKey(control);
                counts.TryGetValue(key, out var seen);
                counts[key] = seen + 1;
                if (seen > 0)
                {
                    key += $" #{seen + 1}";
                }
                yield return (key, control);
            }
        }

        /// <summary>
        /// Uses the same numbering as SweepKeyed to find one element's key, and gives null when the
        /// element is not currently reachable.
        /// </summary>
        private string SweepKeyOf(VisualElement element)
        {
            var counts = new Dictionary<string, int>();
            foreach (var control in SweepControls())
            {
                var key = SweepKey(control);
                counts.TryGetValue(key, out var seen);
                counts[key] = seen + 1;
                if (control == element)
                {
                    return seen > 0 ? key + $" #{seen + 1}" : key;
                }
            }
            return null;
        }

        /// <summary>
        /// The reverse of SweepKeyOf: it renumbers in the same order and returns the control with
        /// that key, or null.
        /// </summary>
        private VisualElement SweepFind(string key)
        {
            var counts = new Dictionary<string, int>();
            foreach (var control in SweepControls())
            {
                var controlKey = SweepKey(control);
                counts.TryGetValue(controlKey, out var seen);
                counts[controlKey] = seen + 1;
                if (seen > 0)
                {
                    controlKey += $" #{seen + 1}";
                }
                if (controlKey == key)
                {
                    return control;
                }
            }
            return null;
        }

        /// <summary>
        /// The controls a player can reach right now: only the server picker while it is up,
        /// otherwise every root's shown, enabled controls that are neither nested in another
        /// control nor covered by a dialog.
        /// </summary>
        private IEnumerable<VisualElement> SweepControls()
        {
            // While the picker is up, only its tree is walked, so screens behind it never count as
            // reachable.
            var picker = ServerPicker.Current != null ? ServerPicker.Current.GetComponent<UIDocument>()?.rootVisualElement : null;
            IEnumerable<VisualElement> roots = picker != null ? new[] { picker } : SweepRoots();
            foreach (var root in roots)
            {
                // The query is copied to a list first, so the walk is not affected if elements
                // change while the iterator is paused.
                foreach (var element in root.Query<VisualElement>().ToList())
                {
                    if (SweepInteractive(element) && element.enabledInHierarchy && SweepShown(element)
                        && !SweepInsideOther(element) && !SweepBehindDialog(element))
                    {
                        yield return element;
                    }
                }
            }
        }

        private static bool SweepIsField(VisualElement e) => e is TextField || e is IntegerField || e is FloatField;

        /// <summary>
        /// Any element with the "pickable" class counts, whatever its type.
        /// </summary>
        private static bool SweepInteractive(VisualElement e) =>
            e is Button || e is BaseBoolField || e is BaseSlider<float> || e is BaseSlider<int> || e is MinMaxSlider
            || e is BasePopupField<string, string> || e is TextField || e is IntegerField || e is FloatField
            || e.ClassListContains("pickable");

        private static bool SweepInsideOther(VisualElement e)
        {
            for (var parent = e.parent; parent != null; parent = parent.parent)
            {
                // Anything inside a Scroller is treated as part of the scroller, not a control of
                // its own.
                if (parent is Scroller)
                {
                    return true;
                }
                // An interactive ancestor hides the element. The exception is an ancestor that is
                // a Button while the element carries a class from SweepOwnParts; such an element
                // stays its own control.
                if ((!(parent is Button) || !SweepOwnParts.Any(e.ClassListContains)) && SweepInteractive(parent))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool SweepBehindDialog(VisualElement e)
        {
            // Picks the topmost element at the control's centre. Nothing picked, the control
            // itself or one of its children means it is not covered.
            var picked = e.panel?.Pick(e.worldBound.center);
            if (picked == null || picked == e || e.Contains(picked))
            {
                return false;
            }
            for (var layer = picked; layer != null; layer = layer.parent)
            {
                // Reaching an ancestor of the control before any dialog layer means the cover
                // shares its parent, so it is not a dialog.
                if (layer == e || layer.Contains(e))
                {
                    return false;
                }
                if (layer.ClassListContains("dialog-layer") || layer.GetClasses().Any(c => c.StartsWith("backdrop")))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool SweepShown(VisualElement e)
        {
            for (var node = e; node != null; node = node.parent)
            {
                var style = node.resolvedStyle;
                // Any ancestor that is undisplayed, hidden or under 5% opacity hides the element.
                if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden || style.opacity < 0.05f)
                {
                    return false;
                }
            }
            var bound = e.worldBound;
            // It must also have a laid-out box of at least 1x1; a NaN x means layout has not run
            // yet.
            return bound.width >= 1f && bound.height >= 1f && !float.IsNaN(bound.x);
        }

        private static string SweepText(VisualElement e)
        {
            // Cases are tried in order, so a Toggle's label or text is used before the generic
            // field cases. The default falls back to the first descendant text element, or nothing
            // when there is none.
            switch (e)
            {
                case Button button when !string.IsNullOrWhiteSpace(button.text):
                    return button.text;
                case Toggle toggle when !string.IsNullOrWhiteSpace(toggle.label) || !string.IsNullOrWhiteSpace(toggle.text):
                    return !string.IsNullOrWhiteSpace(toggle.label) ? toggle.label : toggle.text;
                case BaseField<float> floatField when !string.IsNullOrWhiteSpace(floatField.label):
                    return floatField.label;
                case BaseField<int> intField when !string.IsNullOrWhiteSpace(intField.label):
                    return intField.label;
                case BaseField<string> stringField when !string.IsNullOrWhiteSpace(stringField.label):
                    return stringField.label;
                case TextElement text when !string.IsNullOrWhiteSpace(text.text):
                    return text.text;
                default:
                    return e.Q<TextElement>()?.text ?? "";
            }
        }
    }
}
