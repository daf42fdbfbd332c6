/*
 * Runs two coroutine checks on the touch HUD's frame 5 and records each finding through Check,
 * with snapshots along the way. The first works out where the stock strip and its handle should
 * stand from Frame5Layout, then compares the drawn elements while the strip is open, folded and
 * open again. It also switches the chipper and compost pipelines, checks the handle's look and
 * palette colour, and checks the saved fold state. The second raises the pouch to ten slots
 * through a dev action and compares the slots, raised controls and pouch strip with the TenSlots
 * plan. Each check puts back the pipelines, palette preference, pouch tier and god mode it
 * changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Folds the stock strip into its pill with its handle, checks both looks, and opens it again.</summary>
        private IEnumerator CheckFrame5StockFold()
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            var handle = hud.Frame5StockHandleForTest;
            var tab = hud.Frame5StockHandleTabForTest;
            var kit = hud.Frame5StockForTest;
            // The handle's tab and its touch area stand where a plan puts them; and the two, drawn and planned, in words.
            bool HandleStandsAt(Dictionary<string, Rect> plan) => Near(Rect_(tab), plan["stock handle"]) && Near(Rect_(handle), plan["stock handle touch"]);
            string Frame5Describe(Dictionary<string, Rect> plan) =>
                $"the handle {Rect_(tab)}, its touch {Rect_(handle)}; the plan {plan["stock handle"]}, {plan["stock handle touch"]}";
            // The handle and its tab are checked before the early exit so a missing element is
            // reported as a failure rather than silently skipped.
            Check(handle != null && tab != null && Frame5Shows(tab), "the strip's handle shows on its right end (r836)");
            if (handle == null || tab == null || kit == null) yield break;
            // A gate may start over a strip the player left folded; start this run on the open one.
            if (hud.Frame5StockFoldedForTest)
            {
                yield return TapInterface(handle, "the folded strip's handle, first", false, true, null, () => !hud.Frame5StockFoldedForTest);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Check(!hud.Frame5StockFoldedForTest, "the strip stands open");
            var root = hud.InterfaceRoot.worldBound;
            // A simulated screen size, when set, wins over the root's measured size, so the plan
            // matches the size the HUD was laid out for.
            var open = Frame5Layout.Rest(InterfaceLayout.Simulated?.Width ?? root.width, InterfaceLayout.Simulated?.Height ?? root.height,
                InterfaceLayout.SafeInsets(hud.Panel.scale), InterfaceLayout.CornerRadius(hud.Panel.scale),
                InterfaceLayout.Tablet, dogs: hud.Frame5DogsShownForTest, map: hud.Frame5MapShownForTest);
            // The folded plan is derived from the open plan, so both share the same screen, insets
            // and shown panels.
            var closed = Frame5Layout.StockFolded(open);
            // The tolerance is one device pixel in points plus half a point: at 2 scaled pixels
            // per point it is 0.5 + 0.5 = 1 pt, and with no panel it falls back to 1 + 0.5 = 1.5
            // pt; the 0.01 floor keeps a zero scale from dividing by zero.
            var slack = 1f / Mathf.Max(0.01f, hud.InterfaceRoot.panel?.scaledPixelsPerPoint ?? 1f) + 0.5f;
            // The elements that must hide when folded and show when open are every stock item plus
            // the wood and compost switches.
            var items = hud.Frame5StockItemsForTest.Select(i => i.Item1).Concat(new VisualElement[]
                { hud.Frame5WoodSwitchForTest, hud.Frame5CompostSwitchForTest }).ToList();
            var touch = Frame5Layout.TiersOf(InterfaceLayout.Tablet).Touch;
            // Outside god mode the economy runs, and only then can the pipelines change the
            // handle's look; in god mode the expected look is always the outline.
            var economy = !GameplayConfig.God(World);
            // The starting pipeline states are kept so the final block can restore them.
            var chipperWas = controller.ChipperOn;
            var compostWas = controller.CompostOn;
            // The open look is judged with a pipeline on wherever the economy runs.
            if (economy && !controller.ChipperOn && !controller.CompostOn)
                controller.SetCompost(true);
            // The wait gives the HUD up to 5 s to settle the look before the Check below reads it.
            yield return WaitFor(() => hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(false, economy), 5f);
            if (economy)
            {
                Check(hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(false, true),
                    "open, with a pipeline on, the handle points left, solid (" + hud.Frame5StockHandleLookForTest + ")");
            }
            else
            {
                Check(hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(false, false),
                    "open, without the economy, the handle points left, an outline (" + hud.Frame5StockHandleLookForTest + ")");
            }
            // The strip must match the plan's "stock" rectangle and the handle its open place
            // before the finer tab and touch checks run.
            Check(Near(Rect_(kit), open["stock"]) && HandleStandsAt(open),
                string.Format("open, the strip and its handle stand at their places (strip {0}, the plan {1}; {2})",
                    Rect_(kit), open["stock"], Frame5Describe(open)));

            var stripRect = Rect_(kit);
            // The narrowest stock item is used as the item diameter, so the tab must be shorter
            // than every item.
            var itemDiameter = hud.Frame5StockItemsForTest.Min(i => Rect_(i.Item1).width);
            Check(Rect_(tab).xMin >= stripRect.xMax - slack && Rect_(tab).height < itemDiameter &&
                  Near(Rect_(tab).center.y, stripRect.center.y),
                string.Format("open, the handle's tab stands outside the strip, on its right end, centred on it and shorter than its items ({0}; the strip {1}; the items {2:0.#} pt)",
                    Rect_(tab), stripRect, itemDiameter));
            // The last stock item is the one nearest the handle, so the handle's left edge must
            // not reach into it.
            var itemRect = Rect_(hud.Frame5StockItemsForTest[hud.Frame5StockItemsForTest.Count - 1].Item1);
            Check(Rect_(handle).width >= touch - slack && Rect_(handle).height >= touch - slack &&
                  Rect_(handle).xMin >= itemRect.xMax - slack,
                string.Format("the handle takes at least the touch target and none of the fertilizer's item ({0} pt; {1:0.#} by {2:0.#} from {3:0.#}; the item ends at {4:0.#})",
                    touch, Rect_(handle).width, Rect_(handle).height, Rect_(handle).xMin, itemRect.xMax));
            yield return Frame5Snapshot("frame5-fold-open-on");

            if (economy)
            {
                // With both pipelines off the handle is an outline; then the compost bin is started again.
                controller.SetChipper(false);
                controller.SetCompost(false);
                yield return WaitFor(() => hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(false, false), 5f);
                Check(hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(false, false),
                    "open, with both pipelines off, the handle is an outline (" + hud.Frame5StockHandleLookForTest + ")");
                yield return Frames(4);
                yield return Frame5Snapshot("frame5-fold-open-off");
                controller.SetCompost(true);
                yield return WaitFor(() => hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(false, true), 5f);
            }

            // The tap's final argument is the condition it waits for, here the strip reporting
            // itself folded.
            yield return TapInterface(handle, "the strip's handle", false, true, null, () => hud.Frame5StockFoldedForTest);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Frames(4);
            // The default of 0 makes a missing saved key fail the check, so it proves the fold was
            // written to the device.
            Check(hud.Frame5StockFoldedForTest && DevicePrefs.GetInt("frame5-stock-folded", 0) == 1,
                "a tap on the handle folds the strip into the pill, and the device keeps it");
            if (economy)
            {
                Check(hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(true, true),
                    "folded, with a pipeline on, the handle points right, solid (" + hud.Frame5StockHandleLookForTest + ")");
            }
            else
            {
                Check(hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(true, false),
                    "folded, without the economy, the handle points right, an outline (" + hud.Frame5StockHandleLookForTest + ")");
            }
            var pillSeen = Rect_(hud.Frame5PillForTest);
            Check(HandleStandsAt(closed) && Near(Rect_(tab).xMin, pillSeen.xMax) &&
                  Rect_(handle).xMin >= pillSeen.xMax - slack,
                string.Format("folded, the handle stands on the pill's round end and its touch area right of the pill ({0}; the pill {1})",
                    Frame5Describe(closed), pillSeen));
            Check(Rect_(handle).width >= touch - slack,
                string.Format("folded, the handle takes at least the touch target ({0:0.#} pt)", Rect_(handle).width));
            // Anything still shown, more than 0.01 opaque, or a button still taking touches is
            // listed by name so the message says what failed to fold.
            var folded = items.Where(e => Frame5Shows(e) || e.resolvedStyle.opacity > 0.01f ||
                (e is Button && e.pickingMode == PickingMode.Position))
                .Select(e => e.name).ToList();
            if (Frame5Shows(kit) || kit.resolvedStyle.opacity > 0.01f) folded.Add(kit.name);
            Check(folded.Count == 0, "folded, the strip, its stocks and its switches do not show and take no touches (" +
                (folded.Count == 0 ? "none" : string.Join(", ", folded)) + ")");
            yield return Frame5Snapshot("frame5-fold-closed-on");

            if (economy)
            {
                controller.SetChipper(false);
                controller.SetCompost(false);
                yield return WaitFor(() => hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(true, false), 5f);
                Check(hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(true, false),
                    "folded, with both pipelines off, the handle is an outline (" + hud.Frame5StockHandleLookForTest + ")");
                controller.SetCompost(true);
                yield return WaitFor(() => hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(true, true), 5f);
                Check(hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(true, true),
                    "folded, the handle turns solid when the compost bin starts (" + hud.Frame5StockHandleLookForTest + ")");
                // Compost is turned off again before the closed snapshot, so the strip is opened
                // below with both pipelines off whether or not the economy runs.
                controller.SetCompost(false);
                yield return WaitFor(() => hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(true, false), 5f);
                yield return Frames(4);
                yield return Frame5Snapshot("frame5-fold-closed-off");
            }

            // And back out.
            yield return TapInterface(handle, "the folded strip's handle", false, true, null, () => !hud.Frame5StockFoldedForTest);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Frames(4);
            // Here the default is 1, so a missing key fails again and only a stored 0 passes.
            Check(!hud.Frame5StockFoldedForTest && DevicePrefs.GetInt("frame5-stock-folded", 1) == 0,
                "a second tap brings the strip out of the pill, and the device keeps it");
            Check(hud.Frame5StockHandleLookForTest == Hud.StockHandleLookForTest(false, false),
                "open, with both pipelines off, the handle points left, an outline (" + hud.Frame5StockHandleLookForTest + ")");
            // The open test is the mirror of the folded one with a stricter 0.99 opacity floor, so
            // a strip still fading in counts as not returned.
            var bodyReturned = items.Where(e => !Frame5Shows(e) || e.resolvedStyle.opacity < 0.99f ||
                (e is Button && e.pickingMode == PickingMode.Ignore)).Select(e => e.name).ToList();
            if (!Frame5Shows(kit) || kit.resolvedStyle.opacity < 0.99f) bodyReturned.Add(kit.name);
            Check(Near(Rect_(kit), open["stock"]) && HandleStandsAt(open) && bodyReturned.Count == 0,
                string.Format("open again, the strip and its handle stand at their places and the strip, every stock and every switch show ({0}; strip {1}; {2})",
                    bodyReturned.Count == 0 ? "all" : "not " + string.Join(", ", bodyReturned), Rect_(kit), Frame5Describe(open)));
            // The handle's tab takes the strip's frame colour of the palette in use.
            var handleTab = hud.Frame5StockHandleTabForTest;
            // The current palette and the stored preference are captured first; a null stored
            // value means the key did not exist, and the restore then deletes it.
            var paletteWas = UiPalette.Current;
            string paletteOnDevice = null;
            try { paletteOnDevice = DevicePrefs.HasKey("ui-palette") ? DevicePrefs.GetString("ui-palette", "") : null; } catch (Exception) { }
            Check(Close(handleTab.resolvedStyle.backgroundColor, Hud.StockHandleColorForTest(paletteWas)),
                string.Format("the handle's tab is the strip's frame colour in the palette in use ({0}: {1}, want {2})",
                    paletteWas, handleTab.resolvedStyle.backgroundColor, Hud.StockHandleColorForTest(paletteWas)));
            // The first palette other than the current one is used; with a single palette this is
            // null and the change-of-palette check is skipped.
            var paletteToShowIt = UiPalette.Palettes.Select(p => p.Item1).FirstOrDefault(n => n != paletteWas);
            if (paletteToShowIt != null)
            {
                // And it follows a change of palette.
                UiPalette.Set(paletteToShowIt);
                yield return Frames(3);
                Check(Close(handleTab.resolvedStyle.backgroundColor, Hud.StockHandleColorForTest(paletteToShowIt)),
                    string.Format("after a change of palette, the handle's tab takes the new palette's frame colour ({0}: {1}, want {2})",
                        paletteToShowIt, handleTab.resolvedStyle.backgroundColor, Hud.StockHandleColorForTest(paletteToShowIt)));
                // The original palette is set back and given three frames before the stored
                // preference is rewritten, so the device prefs end as they were before the run,
                // whatever the palette changes stored.
                UiPalette.Set(paletteWas);
                yield return Frames(3);
                // The palette choice the device held before the run is put back.
                try
                {
                    if (paletteOnDevice == null) DevicePrefs.DeleteKey("ui-palette"); else DevicePrefs.SetString("ui-palette", paletteOnDevice);
                    DevicePrefs.Save();
                }
                catch (Exception) { }
            }
            // The chipper and the compost bin are left as the run found them.
            if (economy)
            {
                // Both pipelines are set to their starting states and given up to 5 s to match
                // before the Check confirms it.
                controller.SetChipper(chipperWas);
                controller.SetCompost(compostWas);
                yield return WaitFor(() => controller.ChipperOn == chipperWas && controller.CompostOn == compostWas, 5f);
                Check(controller.ChipperOn == chipperWas && controller.CompostOn == compostWas,
                    string.Format("the handle's check leaves the chipper and the compost bin as it found them " +
                    "(chipper {0}, was {1}; bin {2}, was {3})", controller.ChipperOn, chipperWas, controller.CompostOn, compostWas));
            }
        }

        /// <summary>Raises the pouch to ten slots and checks that the first row, the raised controls and the pouch strip keep their places.</summary>
        private IEnumerator CheckFrame5TenSlots()
        {
            var hud = bootstrap.Interface;
            var ui = hud.InterfaceRoot;
            var controller = bootstrap.Controller;
            // The pouch slots that stand, in order, as drawn.
            List<Rect> Frame5Slots71() => Enumerable.Range(0, 10).Select(i => ui.Q($"frame-slot-{i}")).Where(e => e != null).Select(e => e.worldBound).ToList();
            // The first five slot rectangles are captured before the upgrade so they can be
            // compared afterwards.
            var firstFive = Frame5Slots71();
            // Whether god mode was on is kept so it is only turned off again at the end if this
            // check turned it on.
            var wasGod = GameplayConfig.God(controller.ConfirmedWorld);
            yield return GodModeForPouch(true);
            // The dev action raises the pouch one tier; the wait allows up to 10 s for tier 1,
            // then a forced refresh and six frames let the layout settle.
            controller.DevAction(new JObject { ["type"] = "debug.pouch.upgrade" });
            yield return WaitFor(() => hud.Frame5PouchTierForTest == 1, 10f);
            hud.ForceRefresh();
            yield return Frames(6);
            var slots = Frame5Slots71();
            // Slot names count from zero, so "frame-slot-9" is the tenth slot.
            Check(ui.Q("frame-slot-9") != null, "the pouch holds ten slots");
            // Without ten slots the rest cannot be measured, so the check lowers the pouch back
            // to tier 0, restores god mode and stops.
            if (ui.Q("frame-slot-9") == null)
            {
                controller.DevAction(new JObject { ["type"] = "debug.pouch.downgrade" });
                yield return WaitFor(() => hud.Frame5PouchTierForTest == 0, 10f);
                if (!wasGod) yield return GodModeForPouch(false);
                yield break;
            }
            // The tolerance is the larger of ClickRiseRatio and the pixel tolerance used in the
            // fold check.
            var slack = Mathf.Max(ClickRiseRatio, 1f / Mathf.Max(0.01f, ui.panel?.scaledPixelsPerPoint ?? 1f) + 0.5f);
            for (var i = 0; i < 5; i++)
                Check(Vector2.Distance(slots[i].position, firstFive[i].position) <= slack,
                    string.Format("slot {0} stays at its place ({1} to {2})", i + 1, firstFive[i], slots[i]));
            var root = ui.worldBound;
            var plan = Frame5Layout.Rest(InterfaceLayout.Simulated?.Width ?? root.width, InterfaceLayout.Simulated?.Height ?? root.height,
                InterfaceLayout.SafeInsets(hud.Panel.scale), InterfaceLayout.CornerRadius(hud.Panel.scale), InterfaceLayout.Tablet,
                dogs: hud.Frame5DogsShownForTest, map: hud.Frame5MapShownForTest);
            // The ten-slot plan is built from the resting plan, so it shares its screen size,
            // insets and shown panels.
            var ten = Frame5Layout.TenSlots(plan, InterfaceLayout.Tablet);
            // Hidden or missing controls are skipped; each shown one must sit within 1 pt of its
            // planned place and clear of slot 6, the first slot of the second row.
            foreach (var (name, element) in new[] { ("Brush", ui.Q("frame-brush")), ("Assign", ui.Q("frame-assign-tab")) })
            {
                if (element == null || !Frame5Shows(element)) continue;
                var seen = element.worldBound;
                // Bounds are shifted by the root's position so they are in the same root-relative
                // coordinates as the plan.
                seen.position -= root.position;
                Check(Mathf.Abs(seen.x - ten[name].x) <= 1f && Mathf.Abs(seen.y - ten[name].y) <= 1f,
                    string.Format("ten slots: {0} stands at its raised place ({1}, the plan {2})", name, seen, ten[name]));
                Check(!element.worldBound.Overlaps(slots[5]),
                    string.Format("ten slots: {0} stands clear of the second row ({1}, slot 6 {2})", name, element.worldBound, slots[5]));
            }
            var strip = hud.Frame5PouchStripForTest;
            if (strip != null && Frame5Shows(strip))
            {
                var stripSeen = strip.worldBound;
                stripSeen.position -= root.position;
                var stripPlan = ten["pouch strip"];
                // All four edges of the pouch strip are compared, so both its place and its size
                // must match the plan within the tolerance.
                Check(Mathf.Abs(stripSeen.x - stripPlan.x) <= slack && Mathf.Abs(stripSeen.y - stripPlan.y) <= slack &&
                      Mathf.Abs(stripSeen.xMax - stripPlan.xMax) <= slack && Mathf.Abs(stripSeen.yMax - stripPlan.yMax) <= slack,
                    string.Format("ten slots: the pouch strip stands at its place behind both rows ({0}, the plan {1})", stripSeen, stripPlan));
            }
            CheckFrame5PouchStrip("ten slots", HudJobsStopAsksAbove);
            CheckEdges("ten slots");
            var brush = ui.Q("frame-brush");
            // The brush is held only if its centre lies inside the root's bounds; otherwise the
            // menu check is skipped and the log says why.
            if (brush != null && ui.worldBound.Contains(brush.worldBound.center))
            {
                yield return HoldInterface(brush, "Add hexes", () => hud.HoldMenuShown);
                yield return Frames(4);
                CheckHexPlusMenu("ten slots");
                yield return Frame5Snapshot("frame5-ten-slots-brush-menu");
                // Menus are closed before the next snapshot so the brush menu does not show in it.
                hud.CloseMenusForTest();
                yield return Frames(4);
            }
            else
            {
                Debug.Log("SelfTest: ten slots: Add hexes stands off this batch panel, so this run does not hold it. WINDOWED=1 does.");
            }
            yield return Frame5Snapshot("frame5-ten-slots");
            // The planned Swap rectangle is root-relative, so the root's position is added to give
            // the world coordinates PouchRowsSteps receives.
            var swap = ten["Swap"];
            swap.position += root.position;
            yield return PouchRowsSteps(swap);
            // The pouch is lowered back to tier 0 before god mode is restored, so the next check
            // starts with the layout this one found.
            controller.DevAction(new JObject { ["type"] = "debug.pouch.downgrade" });
            yield return WaitFor(() => hud.Frame5PouchTierForTest == 0, 10f);
            if (!wasGod) yield return GodModeForPouch(false);
        }

        // Two rects in points that agree on every edge within a point and a half.
        static bool Near(Rect drawn, Rect planned) => Mathf.Abs(drawn.xMin - planned.xMin) < 1.5f && Mathf.Abs(drawn.xMax - planned.xMax) < 1.5f
            && Mathf.Abs(drawn.yMin - planned.yMin) < 1.5f && Mathf.Abs(drawn.yMax - planned.yMax) < 1.5f;

        /// <summary>The element's drawn rect from the interface root's corner, in the points Frame5Layout plans in.</summary>
        private Rect Rect_(VisualElement element)
        {
            Rect root = bootstrap.Interface.InterfaceRoot.worldBound;
            return new Rect(element.worldBound.position - root.position, element.worldBound.size);
        }
    }
}
