/*
 * Drives the fifth frame's verb buttons through rest, selection and deselection, and checks each
 * state against the plan that Frame5Layout computes for the same screen size, insets and corner
 * radius. Before selecting a hex it confirms that no verb shows. After selecting, it measures
 * every button, gear and tab in root-relative points and compares them with the plan within a
 * pixel-based slack. It also checks hit shapes, stacking order and which element a tap lands on
 * where parts overlap. Each change to selection or to SiteController.FenceAroundOpenForTest is
 * followed by ForceRefresh and a wait, so measurements are taken only after the HUD has rebuilt.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator CheckFrame5Verbs()
        {
            Hud hud = bootstrap.Interface;
            VisualElement ui = hud.InterfaceRoot;
            Rect screen = ui.worldBound;
            // A simulated device size wins over the root's measured size, so the plan and the
            // laid-out frame are computed for the same dimensions.
            float width = (float)(InterfaceLayout.Simulated?.Width ?? screen.width);
            float height = (float)(InterfaceLayout.Simulated?.Height ?? screen.height);
            float slack;
            // The plan is keyed by verb name and also holds "<rim> touch" entries for the gears.
            // It must hold every name in VerbNames, or the lookup below throws.
            Dictionary<string, Rect> verbs = Frame5Layout.Verbs(width, height, InterfaceLayout.SafeInsets(hud.Panel.scale),
                InterfaceLayout.CornerRadius(hud.Panel.scale), InterfaceLayout.Tablet);
            // A verb's disc on the ring.
            RoundButton VerbControl(string verb) => ui.Q<RoundButton>("frame-" + verb.ToLowerInvariant());
            foreach (string verb in Frame5Layout.VerbNames)
            {
                // At rest, before any selection, neither the verbs nor their backing row may show.
                Check(!Frame5Shows(VerbControl(verb)), $"rest: {verb} does not show");
            }
            Check(!Frame5Shows(ui.Q("frame-verb-row")), "rest: the verbs' art does not show");

            // The verbs are where the plan says, and touchable in their whole circle.
            yield return Frame5SelectHex();
            // The slack is one physical pixel expressed in points plus half a point. At 2 pixels
            // per point that is 0.5 + 0.5 = 1 pt; without a panel it is 1.5 pt. Max keeps a zero
            // scale from dividing by zero.
            slack = 1f / Mathf.Max(0.01f, ui.panel?.scaledPixelsPerPoint ?? 1f) + 0.5f;
            Debug.Log(string.Format("Frame5Device {0} {1} {2} slack {3:0.##}", InterfaceLayout.Simulated?.Name ?? "device", width, height, slack));
            Check(!Frame5Shows(ui.Q("frame-verb-row")), "selected: the verbs have no plant art behind them");
            foreach (string verb in Frame5Layout.VerbNames)
            {
                RoundButton control = ui.Q<RoundButton>("frame-" + verb.ToLowerInvariant());
                Check(Frame5Shows(control), $"selected: {verb} shows");
                if (control == null) continue;
                Rect box = control.worldBound;
                // Shifting by the root's position puts the box in the same origin as the plan.
                box.position -= screen.position;
                Debug.Log(string.Format("Frame5Box selected {0} {1:0.##} {2:0.##} {3:0.##} {4:0.##}", verb, box.x, box.y, box.width, box.height));
                Rect plan = verbs[verb];
                float least = Frame5Layout.LeastButton(InterfaceLayout.Tablet);
                // The 0.01 allowance absorbs float rounding when the diameter equals the minimum
                // exactly.
                Check(control.Diameter >= least - 0.01f,
                    $"selected: {verb} shows at least the home screen icon's size, {least} pt ({control.Diameter})");
                Check(Mathf.Abs(box.x - plan.x) <= slack && Mathf.Abs(box.y - plan.y) <= slack
                    && Mathf.Abs(box.width - plan.width) <= slack && Mathf.Abs(box.height - plan.height) <= slack,
                    $"selected: {verb} stands at its place ({box}, the plan {plan})");
                // This holds only when TouchHidden.VerbInfo is set. A button with no word label
                // passes.
                Check(!TouchHidden.VerbInfo || control.WordLabel == null || !Frame5Shows(control.WordLabel),
                    $"selected: {verb} shows no word");
                // A point 2 pt inside the box's top-left corner lies outside a circle inscribed in
                // the box, so a round hit shape must reject it while still accepting the centre.
                Vector2 corner = new Vector2(control.worldBound.xMin + 2f, control.worldBound.yMin + 2f);
                Check(!control.ContainsPoint(control.WorldToLocal(corner))
                    && control.ContainsPoint(control.WorldToLocal(control.worldBound.center)),
                    $"selected: {verb} takes touches in its circle, not its box's corner");
            }
            {
                // This gathers the measured discs in root space. The pile check runs only when
                // every verb was found; a missing control has already failed above.
                Dictionary<string, Rect> discs = new Dictionary<string, Rect>();
                foreach (string verb in Frame5Layout.VerbNames)
                {
                    RoundButton control = ui.Q<RoundButton>("frame-" + verb.ToLowerInvariant());
                    if (control == null) continue;
                    Rect btn = control.worldBound;
                    btn.position -= screen.position;
                    discs[verb] = btn;
                }
                if (discs.Count == Frame5Layout.VerbNames.Length)
                {
                    InterfaceLayout.Insets safe = InterfaceLayout.SafeInsets(hud.Panel.scale);
                    Dictionary<string, Rect> restPlan = Frame5Layout.Rest(width, height, safe,
                        InterfaceLayout.CornerRadius(hud.Panel.scale), InterfaceLayout.Tablet,
                        dogs: hud.Frame5DogsShownForTest, map: hud.Frame5MapShownForTest);
                    // The rest plan's Turn right place serves as the pile's reference, and twice
                    // the slack is the tolerance, since two measured edges may each be off by one
                    // slack.
                    List<string> faults = Frame5Layout.PileFaults(discs, restPlan["Turn right"], width, 2f * slack);
                    Check(faults.Count == 0, "selected: the pile keeps the operator's order" + (faults.Count == 0 ? "" : ": " + string.Join("; ", faults)));
                    Rect? turnRight = ui.Q("frame-turn-right")?.worldBound;
                    if (turnRight is Rect r)
                    {
                        r.position -= screen.position;
                        // The measured Turn right disc is appended so that the reading covers the
                        // verbs and Turn right together.
                        string reading = Frame5Layout.PileReading(discs.Select(pair => (pair.Key, pair.Value)).Append(("Turn right", r)));
                        Debug.Log("Frame5Pile reads " + reading);
                        Check(reading == "Raze, Fence, Delete over Collect, Fertilize, Turn right", "selected: the pile reads Raze, Fence, Delete over Collect, Fertilize, Turn right (r1440): " + reading);
                    }
                    else Check(false, "selected: Turn right's disc shows, to read the pile's rows");
                }
            }
            // The rest plan's Turn right box is used below to tell whether a gear's touch circle
            // reaches it.
            Rect restBtn = Frame5Layout.Rest(width, height, InterfaceLayout.SafeInsets(hud.Panel.scale),
                InterfaceLayout.CornerRadius(hud.Panel.scale), InterfaceLayout.Tablet,
                dogs: hud.Frame5DogsShownForTest, map: hud.Frame5MapShownForTest)["Turn right"];
            // With Fence Around locked, Fence's line mark hides; it is checked unlocked below.
            if (!FenceLineMark.On)
            {
                Debug.Log("SelfTest: the Dev switch \"Fence line mark\" is off on this device, so Fence's line mark is not checked.");
            }
            else
            {
                // Locking Fence Around and waiting for the HUD jobs lets the line mark's hidden
                // state be measured after the rebuild.
                SiteController.FenceAroundOpenForTest = false;
                hud.ForceRefresh();
                yield return Frames(HudJobsStopAsksAbove);
                RoundButton fence = ui.Q<RoundButton>("frame-fence");
                VisualElement fenceGear = fence?.Q(null, "verb-line-mark");
                Check(fenceGear == null || !Frame5Shows(fenceGear), "selected: with Fence Around locked, Fence's line mark hides (tf-lkz5rh)");

                // Unlocking again is needed before the gear loop, which expects Fence's line mark
                // to show.
                SiteController.FenceAroundOpenForTest = true;
                hud.ForceRefresh();
                yield return Frames(HudJobsStopAsksAbove);
            }
            // Each gear stands at its place, at 315 degrees on its disc, and takes the taps where it
            // lies on another disc, while that disc keeps its middle.
            foreach (string name in FenceLineMark.On ? new[] { "Collect", "Raze", "Fence" } : new[] { "Collect", "Raze" })
            {
                // The gear's plan entry is keyed by the rim part's name followed by " touch".
                string rim = Frame5Layout.RimPart(name);
                RoundButton verb = ui.Q<RoundButton>("frame-" + name.ToLowerInvariant());
                VisualElement gear = verb?.Q(null, name == "Fence" ? "verb-line-mark" : "verb-gear");
                // Every later step needs both the gear and its plan place, so a missing one fails
                // the check and skips this gear.
                if (gear == null || !verbs.TryGetValue(rim + " touch", out Rect place))
                {
                    Check(false, $"selected: {name} has its {(name == "Fence" ? "line mark" : "filter gear")}, in the frame ({gear != null}) and in the plan ({verbs.ContainsKey(rim + " touch")})");
                    continue;
                }
                Rect at = gear.worldBound;
                at.position -= screen.position;
                Debug.Log(string.Format("Frame5Box selected {0}_touch {1:0.##} {2:0.##} {3:0.##} {4:0.##}", rim.Replace(' ', '_'), at.x, at.y, at.width, at.height));
                Check(Frame5Shows(gear) && Mathf.Abs(at.x - place.x) <= slack && Mathf.Abs(at.y - place.y) <= slack
                    && Mathf.Abs(at.width - place.width) <= slack && Mathf.Abs(at.height - place.height) <= slack,
                    $"selected: {name}'s {(name == "Fence" ? "line mark" : "filter gear")} shows at its place ({at}, the plan {place})");
                RoundButton owner = ui.Q<RoundButton>("frame-" + name.ToLowerInvariant());
                Rect disc = owner.worldBound;
                Vector2 offset = gear.worldBound.center - disc.center;
                // Atan2(x, -y) measures clockwise from straight up, because UI y grows downward.
                // Repeat folds the result into 0–360. A gear up and to the left, with offset (-10,
                // -10), gives Atan2(-10, 10) = -45°, which becomes 315°.
                float angle = Mathf.Repeat(Mathf.Atan2(offset.x, -offset.y) * Mathf.Rad2Deg, 360f);
                Debug.Log(string.Format("Frame5Gear {0} at {1:0.#} degrees, {2:0.#} pt from the disc's centre (disc {3:0.#} pt, gear touch {4:0.#} pt)", name, angle, offset.magnitude, disc.width, at.width));
                Check(Mathf.Abs(angle - 315f) <= 3f, $"selected: {name}'s gear stands at 315 degrees on its disc ({angle:0.#})");
                float gearRadius = place.width / 2f;
                // The gear's circle overlaps a verb's disc deeper than the slack.
                bool GearMeets(string verb) => Vector2.Distance(verbs[verb].center, place.center) < verbs[verb].width / 2f + gearRadius - slack;
                // Candidates are the verbs that GearMeets picks, plus Turn right when the gear's
                // circle overlaps its rest disc by more than the slack.
                List<string> candidates = Frame5Layout.VerbNames.Where(GearMeets).ToList();
                // The circles overlap deeper than the slack when the distance between centres is
                // less than the sum of the radii minus the slack.
                if (Vector2.Distance(restBtn.center, place.center) < restBtn.width / 2f + gearRadius - slack)
                    candidates.Add("Turn right");
                // The product's rule for the discs this gear may lie on.
                bool GearMayLieOn(string other) => Frame5Layout.GearMayMeet(name, other, place.center, other == "Turn right" ? restBtn : verbs[other]);
                List<string> onto = candidates.Where(GearMayLieOn).ToList();
                // Any met disc that GearMayLieOn does not allow is a fault.
                List<string> missed = candidates.Except(onto).ToList();
                Check(missed.Count == 0, $"selected: {name}'s gear's touch circle meets no disc but those it may lie on ({string.Join(", ", missed)})");
                // Pick works in panel coordinates, so the root's position is added back to the
                // root-relative plan point.
                VisualElement picked = ui.panel.Pick(place.center + screen.position);
                Debug.Log("Frame5GearCentre " + name + "'s gear's centre picks " + picked?.name);
                Check(picked == gear || gear.Contains(picked), $"selected: a finger at the centre of {name}'s gear picks the gear ({picked?.name})");
                foreach (string name2 in onto)
                {
                    Rect mine = verbs[name2];
                    Vector2 away = (place.center - mine.center).normalized;
                    float between = Vector2.Distance(place.center, mine.center);
                    // This aims at the middle of the overlap along the line between centres. With
                    // a disc radius of 30, a gear radius of 10 and centres 35 apart, the gear's
                    // near edge is 25 from the disc's centre and the disc's edge is 30, so the tap
                    // lands at (35 − 10 + 30) / 2 = 27.5.
                    Vector2 on = mine.center + away * ((between - gearRadius + mine.width / 2f) / 2f) + screen.position;
                    Vector2 middle = mine.center + screen.position;
                    VisualElement onGear = ui.panel.Pick(on);
                    VisualElement onTheDisc = ui.panel.Pick(middle);
                    RoundButton owner2 = ui.Q<RoundButton>("frame-" + name2.ToLowerInvariant());
                    Debug.Log($"Frame5GearMeets {name}'s gear's circle meets {name2} by {mine.width / 2f + gearRadius - between:0.#} pt: allowed; the shared part picks {onGear?.name}, {name2}'s middle {onTheDisc?.name}");
                    // The gear must win the shared part, while the disc's centre must still pick
                    // the disc or one of its children.
                    Check(onGear == gear && owner2 != null && (onTheDisc == owner2 || owner2.Contains(onTheDisc)), $"selected: where {name}'s gear lies on {name2}, the gear takes the tap and {name2} keeps its middle ({onGear?.name}, {onTheDisc?.name})");
                }
                // The inset is 1 pt rather than 2 because the gear is smaller than a verb disc.
                Vector2 gearCorner = new Vector2(gear.worldBound.xMin + 1f, gear.worldBound.yMin + 1f);
                Check(!gear.ContainsPoint(gear.WorldToLocal(gearCorner))
                    && gear.ContainsPoint(gear.WorldToLocal(gear.worldBound.center)),
                    $"selected: {name}'s gear takes touches in its circle, not its box's corner");
            }
            if (FenceLineMark.On)
            {
                // Setting null clears the forced state once both the locked and the unlocked cases
                // have been checked.
                SiteController.FenceAroundOpenForTest = null;
                hud.ForceRefresh();
                yield return Frames(HudJobsStopAsksAbove);
            }
            // tf-0186c8 (14.4): Assign's tab stands over the seeds; the Decorations tab stands behind
            // Assign's right side. A tap left of where the tabs cross goes to Assign, right of it to Decorations.
            VisualElement assignTab = ui.Q("frame-assign-tab");
            VisualElement strip = ui.Q("frame5-pouch-strip");
            RoundButton assign = ui.Q<RoundButton>("frame-assign");
            if (assignTab != null && strip != null && assign != null)
            {
                // The tab and the strip are compared in world coordinates directly, so they need
                // no shift.
                Rect stripAt = strip.worldBound, tabAt = assignTab.worldBound;
                Debug.Log(string.Format("Frame5Tabs Assign to {0:0.#}, the strip to {1:0.#}", tabAt.xMax - screen.x, stripAt.xMax - screen.x));
                Check(Frame5Shows(assignTab) && tabAt.xMax <= stripAt.xMax + slack,
                    $"selected: Assign's tab stands over the seeds (its right edge {tabAt.xMax:0.#}, the strip's {stripAt.xMax:0.#})");
                CheckFrame5TabWord("Assign", assignTab, assignTab.Q(null, "fr5-assign-word"), null);
                VisualElement decorationsTab = ui.Q("frame-decorations-tab");
                // The Decorations checks run only when its tab shows.
                RoundButton decorations = decorationsTab != null && Frame5Shows(decorationsTab) ? ui.Q<RoundButton>("frame-decorations") : null;
                if (decorations != null)
                {
                    Rect decorationsAt = decorationsTab.worldBound;
                    // The crossing's x is Assign's right edge minus the tab height times
                    // GrassStreakRows, halved, taken at the tab's vertical centre. Picks are made
                    // 4 pt to either side of it.
                    Vector2 crossing = new Vector2(tabAt.xMax - tabAt.height * GrassStreakRows / 2f, tabAt.center.y);
                    VisualElement left = ui.panel.Pick(crossing - new Vector2(4f, 0f));
                    VisualElement right = ui.panel.Pick(crossing + new Vector2(4f, 0f));
                    Debug.Log(string.Format("Frame5Tabs Decorations from {0:0.#} to {1:0.#}; left of the crossing picks {2}, right of it {3}", decorationsAt.xMin - screen.x, decorationsAt.xMax - screen.x, left?.name, right?.name));
                    // Assign must share Decorations' parent and come later among its children, so
                    // it is drawn over Decorations where the two tabs overlap.
                    Check(decorationsAt.xMax <= stripAt.xMax + slack && decorationsAt.xMin < tabAt.xMax - slack
                        && decorations.parent == assign.parent && assign.parent.IndexOf(assign) > assign.parent.IndexOf(decorations),
                        $"selected: the Decorations tab stands behind Assign's right side and over the seeds, Assign drawn after it ({decorationsAt}, Assign {tabAt}, the strip {stripAt})");
                    Check((left == assign || assign.Contains(left)) && (right == decorations || decorations.Contains(right)),
                        $"selected: a tap left of where the tabs cross goes to Assign, right of it to Decorations ({left?.name}, {right?.name})");
                    CheckFrame5TabWord("Decorations", decorationsTab, decorationsTab.Q(null, "fr5-decorations-row"), tabAt);
                }
            }
            else Check(false, "selected: Assign's tab and the pouch strip are in the frame");
            // The plan must contain no key ending in " stop"; any that do are listed in the
            // message.
            Check(!verbs.Keys.Any(key => key.EndsWith(" stop")), "selected: the plan has no Stop × on a verb ("
                + string.Join(", ", verbs.Keys.Where(key => key.EndsWith(" stop"))) + ")");
            CheckEdges("the new frame with a selection");
            CheckFrame5RazeLine();
            yield return Frame5Snapshot("frame5-selected", true);
            yield return LogRoundArtCost();
            // The slack is passed on so that the folded-state checks use the same tolerance.
            yield return CheckFrame5BothFolded(slack);

            // Deselecting puts the rest frame back and shows no verb.
            bootstrap.Controller.Deselect();
            // The refresh and the wait let the HUD rebuild the rest frame before it is measured.
            hud.ForceRefresh();
            yield return Frames(HudJobsStopAsksAbove);
            // The Mission check applies only when the tracker shows.
            if (hud.Frame5TrackerShown) Check(!hud.Frame5MissionFoldedForTest, "after the selection, the Mission section is open again, as it stood before the selection");
            foreach (string verb in Frame5Layout.VerbNames)
            {
                Check(!Frame5Shows(VerbControl(verb)), $"after a selection: {verb} does not show");
            }
            // The checks that follow run on the rest frame left by the deselection.
            yield return CheckFrame5Menus();
            yield return CheckFrame5TenSlots();
            yield return CheckFrame5Block();
        }

        /// <summary>On the rest frame, with nothing selected, neither the plant block nor the animal block shows.</summary>
        private IEnumerator CheckFrame5Block()
        {
            var ui = bootstrap.Interface.InterfaceRoot;
            bootstrap.Interface.ForceRefresh();
            yield return Frames(3);
            Check(!Frame5Shows(ui.Q("frame-plant-display")) && !Frame5Shows(ui.Q("frame-animal-box")),
                "at rest, with nothing selected, no plant or animal block shows");
        }
    }
}
