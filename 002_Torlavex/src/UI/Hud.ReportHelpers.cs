/*
 * Nested helpers that hold the state and event handlers for parts of the heads-up display. The
 * seed bank manage dialog builds its pouch packets and carried-species rows from the site view
 * model, and rebuilds only when a composite key changes. The report capture runs one grab with the
 * interface, then a second without it, and hands both images to the report dialog.
 * ReportStageGestures and ReportStep2Swipe share one MobileReportView: its Step, SlideProgress,
 * pointer and tap fields decide whether a touch pans, pinches, swipes between the picture and the
 * note, or double-taps to zoom. SettingsState subscribes to setting change events, and those
 * handlers must be removed through Unsubscribe.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // A press that steps once on click unless holding has already
        // repeated the step.
        sealed partial class HoldRepeat
        {
            internal void OnPointerUp(PointerUpEvent _)
            {
                // Lifting, cancelling and sliding off all end the press the same way, so a
                // repeating hold always stops however the finger leaves.
                Stop();
            }

            internal void OnPointerCancel(PointerCancelEvent _)
            {
                Stop();
            }

            internal void OnPointerLeave(PointerLeaveEvent _)
            {
                Stop();
            }

            internal void OnClick()
            {
                // The click runs a single step only when no repeat has happened during the press.
                if (!repeated)
                {
                    step(false);
                }
                // The flag is cleared on every click, so the next press starts fresh whether or
                // not this one repeated.
                repeated = false;
            }
        }

        // The seed bank's manage dialog: pouch slots on top, carried species
        // below, rebuilt only when its key changes.
        sealed class SeedBankManage
        {
            /// <summary>
            /// Pick buttons registered with hud.OnHold during the last rebuild, kept so their hold
            /// actions can be removed before the rows are rebuilt.
            /// </summary>
            public List<VisualElement> held;
            public Hud hud;
            /// <summary>
            /// Index into SbManageSorts: 1 sorts by name, 2 by seed count, and any other value by
            /// pouch slot.
            /// </summary>
            public int sortIndex;
            /// <summary>
            /// The last key built by Refresh; setting it to null makes the next Refresh rebuild
            /// everything.
            /// </summary>
            public string key;
            public Dialog dialog;
            /// <summary>
            /// The slot id of the chosen pouch packet, or null when no packet is chosen.
            /// </summary>
            public string selected;
            public Label sortWords;
            public Button clear;
            public Button depositAll;
            public VisualElement packets;
            public ScrollView rows;
            public VisualElement box;

            // The lambdas the rebuild sorts and keys carried entries by: an entry's key holds
            // every field shown; only dry seeds can be deposited.
            static string CarriedKey(CarriedView c) => $"{c.Species}:{c.Name}:{c.Fresh}:{c.Dry}";
            static bool CarriedDepositable(CarriedView c) => c.Dry > 0;
            static string CarriedNameOrder(CarriedView c) => c.Name;
            static int CarriedCountOrder(CarriedView c) => c.Fresh + c.Dry;
            static string CarriedCountTieOrder(CarriedView c) => c.Name;
            static string CarriedSlotTieOrder(CarriedView c) => c.Name;

            internal void ReleaseHeld()
            {
                // Removes each stale row element from the hud's hold table, so old rows don't keep
                // hold actions after being cleared.
                foreach (VisualElement element in held)
                {
                    hud.holdActions.Remove(element);
                }
                held.Clear();
            }

            internal void CycleSort()
            {
                Feedback.Raise(Feedback.Kind.Selection);
                // Wraps around, so with three sorts index 2 goes back to 0.
                sortIndex = (sortIndex + 1) % SbManageSorts.Length;
                key = null;
                dialog.Refresh();
            }

            internal void ClearSelected()
            {
                // With no packet chosen there is nothing to clear, so no feedback is raised and
                // nothing is sent.
                if (selected == null)
                {
                    return;
                }
                Feedback.Raise(Feedback.Kind.ActionSent);
                hud.controller.ClearPouch(selected);
            }

            internal void Close()
            {
                hud.CloseDialog(dialog);
            }

            internal void DepositAll()
            {
                // Uses the current view model when there is one and builds a fresh one otherwise,
                // then deposits every carried species with its dry count.
                hud.DepositDry((hud.current ?? hud.ViewModel()).Carried.Select(c => (c.Species, c.Dry)));
            }

            internal void Refresh()
            {
                SiteViewModel site = hud.current ?? hud.ViewModel();
                bool usable = hud.SeedControlsEnabled;
                // The key covers everything the dialog shows: the selection, the sort, whether
                // controls are usable, the pouch state and each carried entry. If any of these
                // changes, the dialog is rebuilt.
                string next = string.Format("{0}|{1}|{2}|{3}|{4}", selected, sortIndex, usable, site.PouchKey,
                    string.Join(";", site.Carried.Select(CarriedKey)));
                if (next == key)
                {
                    // Leaving early keeps the elements, and any pointer state on them, untouched
                    // while nothing shown has changed.
                    return;
                }
                key = next;
                sortWords.text = "Sort: " + SbManageSorts[sortIndex];

                // The species in the chosen slot. It is null when no slot is chosen or the chosen
                // slot is empty, and then Clear is hidden.
                string target = site.Pouch.FirstOrDefault(p => p.SlotId == selected)?.Species;
                Show(clear, target != null);
                clear.SetEnabled(usable);
                // Deposit All needs usable controls and at least one carried entry that passes
                // CarriedDepositable.
                depositAll.SetEnabled(usable && site.Carried.Any(CarriedDepositable));

                packets.Clear();
                // The sb-ten class is applied when there are more than five slots, for example a
                // ten-slot pouch.
                packets.EnableInClassList("sb-ten", site.Pouch.Count > 5);
                foreach (PouchSlotView slot in site.Pouch)
                {
                    // The slot id is copied into a local so each packet's click handler selects
                    // its own slot, not the loop's last one.
                    string id = slot.SlotId;
                    Button packet = Btn(packets, "", () =>
                    {
                        Feedback.Raise(Feedback.Kind.Selection);
                        selected = id;
                        key = null;
                        dialog.Refresh();
                    }, new[] { "sb-slot" });
                    packet.name = string.Format("seed-bank-manage-slot-{0}", slot.Index);
                    // Marks the fifth packet of each group of five, so indices 4 and 9 get
                    // sb-last.
                    if (slot.Index % 5 == 4)
                    {
                        packet.AddToClassList("sb-last");
                    }
                    packet.EnableInClassList("sb-selected", id == selected);
                    MarkSeedOut(packet, slot.Species, slot.SlotSeeds);
                    packet.SetEnabled(usable);
                    VisualElement portrait = Box(packet, new[] { "pouch-portrait" });
                    if (slot.Species != null)
                    {
                        portrait.style.backgroundImage = hud.PouchPicture(slot.Species);
                    }
                    TextFit.Shrink(Text(packet, slot.Species == null ? "Empty" : slot.Name, new[] { "pouch-name" }), FrameRadius);
                    Text(packet, slot.SlotSeeds.ToString(CultureInfo.InvariantCulture), new[] { "seed-quantity", "tabular" });
                }

                // Maps each species to the first slot index holding it. TryAdd keeps the earlier
                // slot when a species sits in two slots.
                var slotOf = new Dictionary<string, int>();
                foreach (PouchSlotView slot in site.Pouch)
                {
                    if (slot.Species != null)
                    {
                        slotOf.TryAdd(slot.Species, slot.Index);
                    }
                }

                IOrderedEnumerable<CarriedView> ordered;
                switch (sortIndex)
                {
                    case 1:
                        ordered = site.Carried.OrderBy(CarriedNameOrder, StringComparer.CurrentCulture);
                        break;
                    case 2:
                        ordered = site.Carried.OrderByDescending(CarriedCountOrder)
                            .ThenBy(CarriedCountTieOrder, StringComparer.CurrentCulture);
                        break;
                    default:
                        // In slot order, species not in the pouch get int.MaxValue and so come
                        // after every slotted species, ordered by CarriedSlotTieOrder among
                        // themselves.
                        ordered = site.Carried.OrderBy(c => slotOf.TryGetValue(c.Species, out int index) ? index : int.MaxValue)
                            .ThenBy(CarriedSlotTieOrder, StringComparer.CurrentCulture);
                        break;
                }

                // Hold registrations are dropped before the rows are cleared, so the hold table
                // never points at removed buttons.
                ReleaseHeld();
                rows.Clear();
                if (site.Carried.Count == 0)
                {
                    // The loop below then adds nothing, so this message is the only content.
                    Text(rows, "No seeds.", new[] { "sb-manage-empty" });
                }
                foreach (CarriedView carried in ordered)
                {
                    string id = carried.Species;
                    VisualElement row = Box(rows, new[] { "sb-manage-row" });
                    // The button is declared before the call so its own click handler can refer to
                    // it.
                    Button pick = null;
                    pick = Btn(row, "", () =>
                    {
                        // The click does nothing when hud.TakeHeld(pick) returns true, when no
                        // packet is chosen, or when the species is already in the chosen slot;
                        // otherwise it asks the controller to assign it.
                        if (hud.TakeHeld(pick) || selected == null || id == target)
                        {
                            return;
                        }
                        Feedback.Raise(Feedback.Kind.ActionSent);
                        hud.controller.AssignPouch(selected, id);
                    }, new[] { "fr5-row", "sb-manage-pick" });
                    pick.name = "seed-bank-manage-" + id;
                    pick.EnableInClassList("fr5-row-target", id == target);
                    pick.SetEnabled(usable && selected != null);
                    // Holding a row opens plant info for its species, separate from the tap that
                    // assigns.
                    hud.OnHold(pick, () => hud.OpenPlantInfo(id));
                    held.Add(pick);
                    if (id == target)
                    {
                        Box(pick, new[] { "fr5-row-ring" });
                    }
                    Box(Box(pick, new[] { "fr5-row-portrait" }), new[] { "fr5-row-picture" }).style.backgroundImage = hud.PouchPicture(id);
                    VisualElement words = Box(pick, new[] { "fr5-row-words" });
                    TextFit.Shrink(Text(words, carried.Name, new[] { "fr5-row-name", "w7" }), FrameRadius);
                    // The shown count is fresh plus dry seeds, while Deposit below uses only the
                    // dry count.
                    Text(words, SeedsWord(carried.Fresh + carried.Dry), new[] { "fr5-row-seeds", "w6", "tabular" });
                    VisualElement mark = Box(pick, new[] { "fr5-row-mark" });
                    if (id == target)
                    {
                        VectorIcon check = VectorIcon.Check(16f);
                        check.StrokeToken = "text";
                        mark.AddToClassList("fr5-row-check");
                        mark.Add(check);
                    }
                    else if (slotOf.TryGetValue(id, out int slotIndex))
                    {
                        mark.AddToClassList("fr5-row-slot");
                        Text(mark, (slotIndex + 1).ToString(CultureInfo.InvariantCulture), new[] { "fr5-row-slot-number", "w7", "tabular" });
                    }
                    // The dry count is captured when the row is built. A press deposits that
                    // amount, and a count change rebuilds the row through the key.
                    int dry = carried.Dry;
                    Button deposit = Btn(row, "Deposit", () => hud.DepositDry(new[] { (id, dry) }), new[] { "sb-manage-deposit", "w6" });
                    deposit.name = "seed-bank-deposit-" + id;
                    deposit.SetEnabled(usable && dry > 0);
                }

                // Picking is set across the rebuilt tree first, then the box itself is set to
                // respond to the pointer by position.
                SetPicking(box);
                box.pickingMode = PickingMode.Position;
                UiFonts.Apply(box);
            }
        }

        // Points a verb while select-then-act is active, and lets go of it
        // when the pointer leaves.
        sealed class VerbPointer
        {
            public Hud hud;
            public Verb verb;

            internal void OnPointerDown(PointerDownEvent e)
            {
                SiteViewModel site = hud.current;
                // A press points this verb only while select-then-act is active and the press is
                // not on an element with the line-mark class.
                if (site != null && site.SelectThenAct?.Active == true
                    && (e.target as VisualElement)?.ClassListContains(LineMarkClass) != true)
                {
                    hud.controller.PointVerb(verb, -1);
                }
            }

            /// <summary>
            /// The string parameter is ignored, so this can be called with null from the pointer
            /// handlers.
            /// </summary>
            internal void Unpoint(string _)
            {
                // The pointer is only cleared when this verb is the pointed one, so releasing one
                // verb never unpoints a different verb.
                if (hud.controller.PointedVerb == verb)
                {
                    hud.controller.PointVerb(null, -1);
                }
            }

            internal void OnPointerUp(PointerUpEvent _)
            {
                Unpoint(null);
            }

            internal void OnPointerCancel(PointerCancelEvent _)
            {
                Unpoint(null);
            }

            internal void OnPointerLeave(PointerLeaveEvent _)
            {
                Unpoint(null);
            }
        }

        // A report screenshot: one grab with the interface, then one without.
        sealed class ReportGrab
        {
            public Hud hud;
            public RectInt area;

            internal void ShowCaptureControls(bool shown)
            {
                // The capture menu is only toggled when it exists.
                if (hud.captureMenu != null)
                {
                    hud.SetCaptureMenuVisible(shown);
                }
                // Hiding always hides the touch capture control, but showing it is skipped while
                // the interface is hidden.
                if (!shown || !hud.uiHidden)
                {
                    hud.SetTouchCaptureVisible(shown);
                }
            }

            internal void HideCaptureControls()
            {
                ShowCaptureControls(false);
            }

            internal void OnGrabbed(byte[] withInterface, RectInt read, string problem)
            {
                // The hud may already be destroyed when the grab completes, so the callback stops
                // before touching it.
                if (hud == null)
                {
                    return;
                }
                // A null first image means the grab with the interface failed. Grabbing ends, the
                // controls come back, and the problem text is reported.
                if (withInterface == null)
                {
                    hud.reportGrabbing = false;
                    ShowCaptureControls(true);
                    hud.ReportProblem(problem, CaptureReportCaptureNoticeKey, null);
                    return;
                }
                // Metadata is taken before the second grab, so it records whether the interface
                // was hidden at the time of the report.
                JObject metadata = CaptureReports.Metadata(hud.bootstrap, hud.controller, hud.SiteMode, "screenshot", hud.uiHidden);
                // The second grab hides the interface first and shows it again afterwards. Its
                // callback gets the game-only image, or null together with the problem text in its
                // third argument.
                Captures.Grab(area, hud.HideInterfaceForShot, hud.ShowInterfaceAfterShot, (gameOnly, _, second) =>
                {
                    if (hud == null)
                    {
                        return;
                    }
                    hud.reportGrabbing = false;
                    ShowCaptureControls(true);
                    if (gameOnly == null)
                    {
                        hud.ReportProblem(second, CaptureReportCaptureNoticeKey, null);
                        return;
                    }
                    // Area is the rectangle actually read by the first grab, not the requested
                    // one.
                    hud.OpenReportDialog(new PendingCapture
                    {
                        Kind = "screenshot",
                        WithInterface = withInterface,
                        GameOnly = gameOnly,
                        Area = read,
                        Metadata = metadata
                    });
                });
            }
        }

        // Touch on the report picture: drag to pan or swipe on, pinch and
        // wheel to zoom, double tap to toggle zoom.
        sealed class ReportStageGestures
        {
            public MobileReportView view;
            public VisualElement stage;
            public Hud hud;

            internal void OnPointerDown(PointerDownEvent e)
            {
                // Gestures on the picture only apply while the report is on step 0.
                if (view.Step != 0)
                {
                    return;
                }
                view.Pointers[e.pointerId] = e.localPosition;
                // Capturing the pointer keeps moves and the release coming to the stage even if
                // the finger slides off it.
                stage.CapturePointer(e.pointerId);
                // A second finger turns the gesture into a pinch instead of a drag.
                if (view.Pointers.Count >= 2)
                {
                    StartMobilePinch(view);
                    return;
                }
                view.DragPointer = e.pointerId;
                view.DragStart = view.DragLast = e.localPosition;
                view.DragMoved = false;
                view.Swiping = false;
            }

            internal void OnPointerMove(PointerMoveEvent e)
            {
                // Ignores pointers that went down while the report was not on step 0, or that have
                // already ended.
                if (!view.Pointers.ContainsKey(e.pointerId))
                {
                    return;
                }
                view.Pointers[e.pointerId] = e.localPosition;
                if (view.Pointers.Count >= 2)
                {
                    if (!view.Pinching)
                    {
                        StartMobilePinch(view);
                    }
                    hud.UpdateMobilePinch(view);
                    return;
                }
                // With one finger left, only the pointer that started the drag moves the picture.
                if (e.pointerId != view.DragPointer)
                {
                    return;
                }
                Vector2 position = e.localPosition;
                Vector2 delta = position - view.DragLast;
                Vector2 travel = position - view.DragStart;
                // Travel over 8 units from the start marks the touch as a drag, so its release no
                // longer counts as a tap.
                if (travel.magnitude > 8f)
                {
                    view.DragMoved = true;
                }
                // A zoomed picture pans with each move. At about 1x zoom, a drag can instead slide
                // toward the next step.
                if (view.Zoom > 1.01f)
                {
                    view.Pan += delta;
                    hud.PlaceMobileReportPicture();
                }
                else
                {
                    // A swipe starts only after the touch has moved, gone more than 10 units left,
                    // and travelled more horizontally than vertically.
                    if (!view.Swiping && view.DragMoved && travel.x < -10f && Mathf.Abs(travel.x) > Mathf.Abs(travel.y))
                    {
                        view.Swiping = true;
                    }
                    if (view.Swiping)
                    {
                        // The width is at least 1 so the division stays finite. For example, width
                        // 400 and travel.x of -100 give progress 0.25.
                        float width = Mathf.Max(1f, view.ViewportWidth);
                        view.SlideProgress = Mathf.Clamp01(-travel.x / width);
                        hud.ApplyMobileReportTrack();
                    }
                }
                // DragLast is updated after use, so each move pans by the change since the
                // previous move.
                view.DragLast = position;
            }

            internal void EndPointer(int pointerId, Vector2 pos, bool isUp)
            {
                if (stage.HasPointerCapture(pointerId))
                {
                    stage.ReleasePointer(pointerId);
                }
                // The pinch state is read before this pointer is removed, because removal may end
                // the pinch below.
                bool wasPinching = view.Pinching;
                view.Pointers.Remove(pointerId);
                if (view.Pointers.Count < 2)
                {
                    view.Pinching = false;
                }
                // When a pinch drops to one finger, the remaining finger becomes the drag pointer.
                // It is marked as moved so lifting it is never taken as a tap.
                if (wasPinching && view.Pointers.Count == 1)
                {
                    foreach (KeyValuePair<int, Vector2> remaining in view.Pointers)
                    {
                        view.DragPointer = remaining.Key;
                        view.DragStart = view.DragLast = remaining.Value;
                        view.DragMoved = true;
                        break;
                    }
                    return;
                }
                if (pointerId != view.DragPointer)
                {
                    return;
                }
                if (view.Swiping)
                {
                    view.Swiping = false;
                    float travel = pos.x - view.DragStart.x;
                    // The swipe commits to step 1 when it passed 0.16 of the width or travelled
                    // more than 56 units left. For example, width 400 and travel -60 give progress
                    // 0.15 but still commit.
                    hud.SetMobileReportStep(view.SlideProgress > 0.16f || travel < -56f ? 1 : 0, false);
                }
                else if (isUp && !view.DragMoved)
                {
                    float now = Time.unscaledTime;
                    // A second tap within 0.32 seconds and 36 units of the first toggles zoom at
                    // that point.
                    if (now - view.LastTapTime <= 0.32f && Vector2.Distance(pos, view.LastTapPos) <= 36f)
                    {
                        // Pushing the last tap time back keeps a third quick tap from toggling
                        // again.
                        view.LastTapTime = -10f;
                        hud.ToggleMobileReportDoubleTapZoom(pos);
                    }
                    else
                    {
                        view.LastTapTime = now;
                        view.LastTapPos = pos;
                    }
                }
                view.DragPointer = -1;
            }

            internal void OnPointerUp(PointerUpEvent e)
            {
                EndPointer(e.pointerId, e.localPosition, true);
            }

            internal void OnPointerCancel(PointerCancelEvent e)
            {
                // A cancel passes isUp false, so a cancelled touch can end a swipe but is never
                // counted as a tap.
                EndPointer(e.pointerId, e.localPosition, false);
            }

            internal void OnWheel(WheelEvent e)
            {
                if (view.Step != 0)
                {
                    return;
                }
                // Wheel up, with a negative y delta, zooms in by 0.5 and wheel down zooms out.
                // Stopping propagation keeps the wheel from also reaching ancestors.
                hud.StepMobileReportZoom(e.delta.y < 0f ? 0.5f : -0.5f);
                e.StopPropagation();
            }
        }

        // Swiping right on the report's second step goes back to the picture.
        sealed class ReportStep2Swipe
        {
            public Hud hud;
            public VisualElement step2;
            public MobileReportView view;

            internal bool IsControl(VisualElement target)
            {
                // Walks up from the pressed element to step2, treating the note or any button
                // along the way as a control.
                for (VisualElement node = target; node != null && node != step2; node = node.parent)
                {
                    if (node == hud.reportNote || node is Button)
                    {
                        return true;
                    }
                }
                return false;
            }

            internal void OnPointerDown(PointerDownEvent e)
            {
                // Swipes back are only tracked on step 1, and never start on the note or a button,
                // so those keep their own input.
                if (view.Step != 1 || IsControl(e.target as VisualElement))
                {
                    return;
                }
                view.Step2SwipePointer = e.pointerId;
                view.Step2SwipeStart = e.localPosition;
                view.Step2Swiping = false;
                step2.CapturePointer(e.pointerId);
            }

            internal void OnPointerMove(PointerMoveEvent e)
            {
                // Only the pointer that started on step2 drives the swipe.
                if (e.pointerId != view.Step2SwipePointer)
                {
                    return;
                }
                Vector2 travel = (Vector2)e.localPosition - view.Step2SwipeStart;
                // The swipe back starts once travel is more than 14 units right and mostly
                // horizontal.
                if (!view.Step2Swiping && travel.x > 14f && Mathf.Abs(travel.x) > Mathf.Abs(travel.y))
                {
                    view.Step2Swiping = true;
                }
                if (!view.Step2Swiping)
                {
                    return;
                }
                float width = Mathf.Max(1f, view.ViewportWidth);
                // Progress falls from 1 as the finger moves right. For example, width 400 and
                // travel 100 give 0.75.
                view.SlideProgress = Mathf.Clamp01(1f - Mathf.Max(0f, travel.x) / width);
                hud.ApplyMobileReportTrack();
            }

            internal void EndPointer(int pointerId, Vector2 pos)
            {
                if (step2.HasPointerCapture(pointerId))
                {
                    step2.ReleasePointer(pointerId);
                }
                if (pointerId != view.Step2SwipePointer)
                {
                    return;
                }
                if (view.Step2Swiping)
                {
                    view.Step2Swiping = false;
                    float travel = pos.x - view.Step2SwipeStart.x;
                    // The swipe returns to step 0 when progress dropped below 0.84 or the finger
                    // travelled more than 56 units right; otherwise it stays on step 1.
                    hud.SetMobileReportStep(view.SlideProgress < 0.84f || travel > 56f ? 0 : 1, false);
                }
                // Resetting to -1 stops later moves from any pointer driving the swipe until a new
                // press.
                view.Step2SwipePointer = -1;
            }

            internal void OnPointerUp(PointerUpEvent e)
            {
                EndPointer(e.pointerId, e.localPosition);
            }

            internal void OnPointerCancel(PointerCancelEvent e)
            {
                EndPointer(e.pointerId, e.localPosition);
            }
        }

        // Writes the capture (a new screenshot, or the recorded clip) and
        // packs it with the note and metadata into a pending report.
        sealed class ReportPack
        {
            public bool clip;
            public PendingCapture capture;
            public string filesFolder;
            public byte[] pixels;
            public RectInt area;
            public string note;
            public JObject metadata;
            public string log;
            public string server;
            public string world;
            public string pendingFolder;
            /// <summary>
            /// Set by Pack to the out value returned from CaptureReports.Pack.
            /// </summary>
            public int dropped;

            internal string Pack()
            {
                // A clip reuses the file it was recorded to. A screenshot gets a new path and is
                // written as a PNG from the raw pixels and area size.
                string path = clip ? capture.Clip.Path : Captures.NewPath(filesFolder, "Screenshot", ".png", null);
                if (!clip)
                {
                    File.WriteAllBytes(path, Captures.EncodePng(pixels, area.width, area.height));
                }
                // The report is stamped with local time, and the path to the packed report is
                // returned.
                return CaptureReports.Pack(path, note, metadata, log, server, world, DateTime.Now, pendingFolder, out dropped);
            }
        }

        /// <summary>Packs a capture report through ReportPack; dropped gets the count of older
        /// pending reports the pack had to drop.</summary>
        static string PackCaptureReport(PendingCapture capture, string note, bool clip, string log, JObject metadata,
            string server, string world, string filesFolder, string pendingFolder, byte[] pixels, RectInt area, ref int dropped)
        {
            var pack = new ReportPack
            {
                clip = clip, capture = capture, filesFolder = filesFolder, pixels = pixels, area = area, note = note,
                metadata = metadata, log = log, server = server, world = world, pendingFolder = pendingFolder,
            };
            string package = pack.Pack();
            dropped = pack.dropped;
            return package;
        }

        // The settings dialog's choices and their subscriptions.
        sealed class SettingsState
        {
            public List<Button> music;
            public Hud hud;
            public List<Button> shooChoices;
            public Dialog dialog;
            public Action showControls;

            internal void ShowMusic()
            {
                if (music != null)
                {
                    // Music is skipped when its buttons were never built. Choice 1 marks music on
                    // and choice 0 marks it off.
                    ShowChoice(music, MusicPlayer.Current.On ? 1 : 0);
                }
            }

            internal void ShooOff()
            {
                // The setting is only sent when it differs, so pressing the choice already shown
                // sends nothing.
                if (hud.controller.AccountClickShoo)
                {
                    hud.controller.SetClickShoo(false);
                }
            }

            internal void ShooOn()
            {
                if (!hud.controller.AccountClickShoo)
                {
                    hud.controller.SetClickShoo(true);
                }
            }

            internal void ShowShoo()
            {
                // Choice 1 marks click shoo on, matching ShooOn.
                ShowChoice(shooChoices, hud.controller.AccountClickShoo ? 1 : 0);
            }

            internal void OpenServers()
            {
                // The settings dialog closes before the server picker opens.
                hud.CloseDialog(dialog);
                hud.bootstrap.OpenServerPicker(null);
            }

            internal void Quit()
            {
                hud.AskQuit();
            }

            /// <summary>
            /// Removes each handler added for the settings dialog. ShowShoo and ShowMusic are
            /// removed by method group, and the controls handler only when one was stored.
            /// </summary>
            internal void Unsubscribe()
            {
                hud.controller.SettingsChanged -= ShowShoo;
                MusicPlayer.Changed -= ShowMusic;
                if (showControls != null)
                {
                    ControlScheme.Changed -= showControls;
                }
            }
        }

        // The controls section: scheme, slide speed and inversion choices.
        sealed partial class ControlsState
        {
            /// <summary>
            /// Must hold at least three speeds, because each picker below reads a fixed index.
            /// </summary>
            public float[] speeds;
            public List<Button> controlChoices;
            public List<Button> speedChoices;
            public List<Button> invertChoices;
            public Label controlsDetail;
            public VisualElement speedRow;
            public VisualElement invertRow;

            internal void PickFirstSpeed()
            {
                // Each speed choice writes one fixed entry straight to ControlScheme.SlideSpeed.
                ControlScheme.SlideSpeed = speeds[0];
            }

            internal void PickSecondSpeed()
            {
                ControlScheme.SlideSpeed = speeds[1];
            }

            internal void PickThirdSpeed()
            {
                ControlScheme.SlideSpeed = speeds[2];
            }
        }
    }
}
