/*
 * Checks, from inside the running player, that the frame-5 touch interface resolves as its layout
 * plan says, and reports every outcome through Check. CheckFrame5Boxes asks Frame5Layout.Rest for
 * the planned rectangles at the simulated device size, or at the live root size when no device is
 * simulated. It then walks the interface's named elements and compares each root-relative box with
 * its plan entry, within a slack derived from the panel's pixels. CheckFrame5SwitchPills measures
 * the wood and compost switches against the stock icons beside them, the strip and their own
 * slots. Both read the interface through bootstrap.Interface and its ForTest accessors, so the
 * interface must already be built and laid out.
 */
using System;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// state serves only as a label in logs and failure messages. Elements without a plan entry
        /// are skipped, so the plan's keys decide what gets measured.
        /// </summary>
        private void CheckFrame5Boxes(string state)
        {
            var hud = bootstrap.Interface;
            var safe = InterfaceLayout.SafeInsets(hud.Panel.scale);
            var rootBounds = hud.InterfaceRoot.worldBound;
            // A simulated device's size overrides the root's measured size, so the plan is
            // computed for the device being imitated.
            float sw = InterfaceLayout.Simulated?.Width ?? rootBounds.width;
            float sh = InterfaceLayout.Simulated?.Height ?? rootBounds.height;
            var places = Frame5Layout.Rest(
                sw, sh,
                safe, InterfaceLayout.CornerRadius(hud.Panel.scale), InterfaceLayout.Tablet, null, null, null, null,
                hud.Frame5DogsShownForTest, hud.Frame5MapShownForTest);
            // snap is one physical pixel in points: at scaledPixelsPerPoint 2, snap is 0.5 and
            // roundingSlack is 1.0. The 0.01 floor keeps a zero scale from dividing by zero, and a
            // missing panel counts as scale 1.
            float snap = 1f / Mathf.Max(0.01f, hud.InterfaceRoot.panel?.scaledPixelsPerPoint ?? 1f);
            // The panel's own absorbing fractions leave up to one physical pixel of float slack
            // between a place the frame puts its own edge at and the resolved box's; the bar below
            // measures against the half pixel the frame's own words allow.
            float roundingSlack = snap + 0.5f;
            Debug.Log($"Frame5Device {InterfaceLayout.Simulated?.Name ?? "device"} {sw} {sh} slack {roundingSlack:0.##}");
            var deck = hud.Frame5ElementsForTest();
            foreach ((string name, VisualElement element) in deck)
            {
                if (!places.TryGetValue(name, out var place)) continue;
                // A disabled compost arrow is not measured against its place.
                if (name == "compost arrow" && element != null && !element.enabledSelf) continue;
                // Frame5Draws picks the element that actually renders. A null result fails the
                // "shows" check, and a null element then stops any further measuring.
                var drawn = Frame5Draws(hud, element);
                Check(drawn != null, $"{state}: {name} shows");
                if (element == null) continue;
                Rect field = element.worldBound;
                // World boxes are shifted by the root's origin so that they share the plan's
                // root-relative coordinates.
                field.position -= rootBounds.position;
                // When another element draws for this one, that element's centre must match the
                // plan's centre and its box must be square, both within the slack.
                if (drawn != null && drawn != element)
                {
                    var drawnBox = drawn.worldBound;
                    var drawnCenter = drawnBox.center - rootBounds.position;
                    Check(Mathf.Abs(drawnCenter.x - place.center.x) <= roundingSlack &&
                          Mathf.Abs(drawnCenter.y - place.center.y) <= roundingSlack &&
                          Mathf.Abs(drawnBox.width - drawnBox.height) <= roundingSlack,
                        $"{state}: {name}'s clear glyph is a square centred on its place " +
                        $"({drawnCenter}, {drawnBox.width:0.#} by {drawnBox.height:0.#}; " +
                        $"the plan's centre {place.center})");
                }
                if (!name.EndsWith(" touch"))
                {
                    // The resolved box's own edges, in design points, per element name; the touch
                    // enlargements are left out of the dump.
                    Debug.Log($"Frame5Box {state} {name.Replace(' ', '_')} {field.x:0.##} {field.y:0.##} {field.width:0.##} {field.height:0.##}");
                }
                // Slots get one extra pixel on x only. At scale 2 this widens the x bar from 1.0
                // to 1.5, while y, width and height stay at 1.0.
                float placement = name.StartsWith("slot")
                    ? roundingSlack + snap
                    : roundingSlack;
                if (name.StartsWith("slot") || Array.IndexOf(Frame5PrimaryDiscs, name) >= 0)
                {
                    // The mouse press grows to the touch target: every slot and primary control measures
                    // at least the device's smallest button — the button's own diameter where it is
                    // round and the smaller of its width and height otherwise.
                    float device = Frame5Layout.LeastButton(InterfaceLayout.Tablet);
                    // A RoundButton is measured by its Diameter rather than its box. The minimum
                    // is relaxed by the placement bar, so a slot at scale 2 passes at the device
                    // minimum less 1.5.
                    float width = element is RoundButton round ? round.Diameter : Mathf.Min(field.width, field.height);
                    Check(width >= device - placement,
                        $"{state}: {name} shows at least the home screen icon's size, {device} pt ({width:0.#})");
                }
                // All four edges must match the plan, and only x uses the widened bar.
                Check(Mathf.Abs(field.x - place.x) <= placement && Mathf.Abs(field.y - place.y) <= roundingSlack &&
                      Mathf.Abs(field.width - place.width) <= roundingSlack && Mathf.Abs(field.height - place.height) <= roundingSlack,
                    $"{state}: {name} stands at its place ({field}, the plan {place})");
            }
        }

        private void CheckFrame5SwitchPills()
        {
            var hud = bootstrap.Interface;
            var spans = hud.Frame5StockForTest;
            var rows = hud.Frame5StockItemsForTest;
            // Icon looks up the f-th row's icon by the kind at the same index in StockKinds, so
            // the rows must come in StockKinds order.
            VisualElement Icon(int f) => rows[f].Item1.Q($"frame-stock-{Frame5Layout.StockKinds[f]}-icon");
            // Returns after a single failure when the span or the stock rows are missing, because
            // the pairs below index rows 0 to 2.
            if (spans == null || rows.Count < Frame5Layout.StockKinds.Length)
            {
                Check(false, $"the strip shows its {Frame5Layout.StockKinds.Length} stocks ({rows.Count})");
                return;
            }
            float touch = Frame5Layout.TiersOf(InterfaceLayout.Tablet).Touch;
            var strip = spans.worldBound;
            // Each switch sits between stock c and stock c + 1: wood between stocks 0 and 1,
            // compost between stocks 1 and 2.
            foreach ((string label, Button button, VisualElement pill, VisualElement upper, VisualElement lower, int c) in new[]
            {
                ("wood switch", hud.Frame5WoodSwitchForTest, hud.Frame5WoodPillForTest, Icon(0), Icon(1), 0),
                ("compost switch", hud.Frame5CompostSwitchForTest, hud.Frame5CompostPillForTest, Icon(1), Icon(2), 1),
            })
            {
                if (button == null || pill == null || upper == null || lower == null)
                {
                    Check(false, $"the {label}'s slot and pill and the icons beside it show");
                    continue;
                }
                var plate = pill.worldBound;
                var slot = button.worldBound;
                var above = upper.worldBound;
                var below = lower.worldBound;
                // The shorter of the two icons sets the height the pill must stay under.
                float row = Mathf.Min(above.height, below.height);
                // The pill's felt picture, whose band is measured in the 132-point design height.
                var caption = pill.Q("frame-switch-felt");
                var lead = caption?.resolvedStyle.backgroundImage.texture;
                // reach is the pill's length beyond a circle of its own height. band scales the
                // texture's excess of width over height from the 132-point design height to the
                // pill's height; for example, a 400 by 132 texture in a 30-point pill gives 268 ×
                // 30 / 132 ≈ 60.9. band must lie between reach times WallStartMeters and reach
                // times FallFrameMedianLimit, and a missing texture fails.
                float reach = plate.width - plate.height;
                float band = lead == null
                    ? 0f
                    : (lead.width - lead.height) * plate.height / 132f;
                Check(lead != null && band >= reach * WallStartMeters && band <= reach * FallFrameMedianLimit,
                    $"the {label}'s felt draws its band near the picture's own length " +
                    $"(the picture's band at this height {band:0.#}, drawn {reach:0.#})");
                // Each comparison keeps a half-point margin, so a pill as tall as the icons, or
                // icons as tall as the strip, fails.
                Check(plate.width > plate.height && plate.height < row - 0.5f && row < strip.height - 0.5f,
                    $"the {label} is a pill, wider than tall and shorter than the icons, which are " +
                    $"shorter than the strip (pill {plate.width:0.#} by {plate.height:0.#}, icons {row:0.#}, strip {strip.height:0.#})");
                float spanTop = Mathf.Min(above.yMin, below.yMin);
                // The span runs from the higher icon top down to the lower bottom of both rows'
                // amount elements (Item2). The pill's vertical centre must fall within 1 point of
                // the span's middle.
                float spanBottom = Mathf.Max(rows[c].Item2.worldBound.yMax, rows[c + 1].Item2.worldBound.yMax);
                Check(Mathf.Abs(plate.center.y - (spanTop + spanBottom) / 2f) <= 1f &&
                    plate.xMin > above.xMax && plate.xMax < below.xMin,
                    $"the {label} stands between its icons, its centre at the middle of the " +
                    $"span from the icons' top to the amounts' bottom (pill {plate.xMin:0.#} to " +
                    $"{plate.xMax:0.#}, centre {plate.center.y:0.##}; span {spanTop:0.##} to " +
                    $"{spanBottom:0.##}, middle {(spanTop + spanBottom) / 2f:0.##}; the icons " +
                    $"alone centre at {above.center.y:0.##}; icons end {above.xMax:0.#}, start {below.xMin:0.#})");
                // Each press grows to the touch target yet stays inside its own slot (and hence inside
                // the strip): the pill's own square box, and the slot itself as the panel laid it out.
                float tolerance = touch - Mathf.Max(0.5f, 1f / Mathf.Max(0.01f, button.panel?.scaledPixelsPerPoint ?? 1f));
                // tolerance is the touch target less one physical pixel, but the deduction is
                // never less than half a point: at scale 1 a 44-point target needs 43, and at
                // scale 4 it needs 43.5. The pill must also lie inside its slot to within half a
                // point on every edge.
                Check(slot.width >= tolerance && slot.height >= tolerance &&
                    plate.xMin >= slot.xMin - 0.5f && plate.xMax <= slot.xMax + 0.5f &&
                    plate.yMin >= slot.yMin - 0.5f && plate.yMax <= slot.yMax + 0.5f,
                    $"the {label}'s slot takes touches at least the touch target each way round its " +
                    $"pill, less a panel pixel (target {touch}, slot {slot.width:0.#} by {slot.height:0.#})");
            }
        }
    }
}
