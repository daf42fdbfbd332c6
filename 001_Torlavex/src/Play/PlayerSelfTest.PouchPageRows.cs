/*
 * Runs three coroutine checks on the Seed pouch. One compares the view model's pouch kinds with
 * the given kinds and with pending gifts. One drives the pouch page by taps and waits for the
 * controller's read-back after each tap. One measures the two pouch rows before, during and after
 * an animated swap. Results go through Check, so a failed check does not stop a step; a step ends
 * early only when an element it needs is missing. All steps share the bootstrap's Interface and
 * Controller and wait frames between a tap and the read so that layout and commands can settle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Presentation;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <Summary>
        /// Every kind given so far shows in the Seed pouch, and the pouch shows no seed that still waits for Accept.
        /// </Summary>
        IEnumerator PouchKindsChecks(List<string> kinds, string when)
        {
            // Empty slots carry a null Species and are dropped, so the list holds only the kinds
            // actually placed; repeats do no harm because only Contains and Any read it.
            var pouch = SiteViewModel.Build(bootstrap.Controller).Pouch.Select(s => s.Species).Where(id => id != null).ToList();
            // With no Tutorial the call gives null, which is not true, so no kind counts as
            // waiting; an empty kinds list passes the first half.
            Check(kinds.All(pouch.Contains) && !pouch.Any(id => bootstrap.Controller.Tutorial?.GiftPending(id) == true),
                  $"{when}: the pouch shows the kinds given so far ({string.Join(", ", kinds)}) and none that waits ({string.Join(", ", pouch)})");
            // The yield break makes this a coroutine that waits no frames, so callers can yield it
            // like the other steps.
            yield break;
        }

        /// <Summary>
        /// The Seed pouch page through a live tap: a slot, then a species in the gathering, taps send
        /// <c>AssignPouch</c> and the read-back fills the slot, the same species again Unassigns it, and the
        /// page's Back closes it.
        /// </Summary>
        IEnumerator PouchPageSteps()
        {
            var ui = bootstrap.Interface;
            var controller = bootstrap.Controller;
            var view = ViewModelNow();
            // Prefers the first empty slot so Assign fills a blank; when every slot is full it
            // takes the last one and keeps its species in before, to be put back later.
            var slot = view.Pouch.FirstOrDefault(p => p.Species == null) ?? view.Pouch.LastOrDefault();
            // Only a carried seed can be assigned, and the first one found is the species tested.
            var species = view.Carried.FirstOrDefault(c => c.Species != null && c.Seeds > 0)?.Species;
            Check(slot != null && species != null, $"the Seed pouch page has a slot and a species to assign ({slot?.SlotId}, {species})");
            // Dialogs are closed before leaving so later steps start with no page open.
            if (slot == null || species == null) { ui.CloseDialogsForTest(); yield break; }
            var before = slot.Species;

            yield return TapInterface(FrameCell($"pouch-slot-{slot.Index}"), "a slot on the Seed pouch page");
            // ForceRefresh and three frames let the selection class land before the check reads
            // it.
            ui.ForceRefresh();
            yield return Frames(3);
            Check(ui.PouchPageSlot == slot.SlotId && Element(e => e.name == $"pouch-slot-{slot.Index}")?.ClassListContains("fr-pouch-slot-selected") == true,
                  $"a tap selects the slot ({ui.PouchPageSlot})");

            var row = FrameCell("pouch-assign-" + species);
            // The row may lie outside the gathering's visible part, so it is scrolled into view
            // before the tap; a null row skips the scroll and goes to TapInterface as it is.
            if (row != null && row.GetFirstAncestorOfType<ScrollView>() is ScrollView gathering) { gathering.ScrollTo(row); yield return Frames(3); }
            yield return TapInterface(row, $"Assign for {species}", true);
            // Waits up to 10 seconds for the read-back; the Check then repeats the condition so
            // that a timeout is recorded as a failure.
            yield return WaitFor(() => ViewModelNow().Pouch.FirstOrDefault(p => p.Index == slot.Index)?.Species == species, 10f);
            Check(ViewModelNow().Pouch.FirstOrDefault(p => p.Index == slot.Index)?.Species == species, $"Assign puts {species} in slot {slot.Index + 1}");
            ui.ForceRefresh();
            yield return Frames(5);
            // The row is looked up again after the refresh because the page may rebuild it, and
            // its text must now read Unassign.
            var assigned = FrameCell("pouch-assign-" + species) as Button;
            Check(assigned != null && assigned.text == "Unassign", $"its row now reads Unassign ({assigned?.text})");
            if (assigned != null && assigned.GetFirstAncestorOfType<ScrollView>() is ScrollView again) { again.ScrollTo(assigned); yield return Frames(3); }
            yield return TapInterface(assigned, $"Unassign for {species}", true);
            yield return WaitFor(() => ViewModelNow().Pouch.FirstOrDefault(p => p.Index == slot.Index)?.Species == null, 10f);
            Check(ViewModelNow().Pouch.FirstOrDefault(p => p.Index == slot.Index)?.Species == null, "Unassign empties the slot again");
            // Puts the slot's earlier species back through the controller rather than by taps, so
            // a full pouch is left as it was; an empty slot has a null before and nothing is
            // restored.
            if (before != null) { controller.AssignPouch(slot.SlotId, before); yield return WaitFor(() => ViewModelNow().Pouch.FirstOrDefault(p => p.SlotId == slot.SlotId)?.Species == before, 10f); }

            yield return TapInterface(Element(e => e is Button && e.name == "page-back"), "Back on the Seed pouch page");
            yield return Frames(3);
            Check(!ui.PageOpen, "Back closes the Seed pouch page");
        }

        /// <Summary>
        /// Ten pouch slots in two rows on the player's own screen: the back row stands behind the front one, the
        /// swap arrow sits at the plan's place and flips the rows (once more, slower, when the frames ran slow),
        /// and a tap on the back row's edge brings it forward without taking a tool.
        /// </Summary>
        IEnumerator PouchRowsSteps(Rect swapPlan)
        {
            var ui = bootstrap.Interface;
            var ui_root = ui.InterfaceRoot;
            var rows = ui.PouchRowsForTest;
            Check(rows != null, "ten slots: the pouch stands in two rows");
            if (rows == null) { yield break; }
            // Starts from front row 0, so the rest boxes measured next belong to the unswapped
            // layout whatever an earlier step left.
            if (rows.Front != 0) { rows.Swap(animate: false); }
            yield return Frames(3);
            // rest holds the ten slot boxes at rest: indices 0 to 4 for the front row, 5 to 9 for
            // the back row.
            var rest = PouchRowBoxes();

            Visibility SlotPart(int slot, string part) => ui_root.Q($"frame-slot-{slot}").Q(className: part).resolvedStyle.visibility;

            // The spacing PouchRows draws from, measured in the rows' own root: slot k+5 stands behind slot k,
            // right and up.
            var step = rows.Root.LocalToWorld(new Vector2(rows.Right, -rows.Up)) - rows.Root.LocalToWorld(Vector2.zero);
            // One point of slack in each axis: with an identity transform, Right 10 and Up 6 give
            // a step of (10, -6), so slot 6 must lie within a point of that offset from slot 1.
            for (var k = 0; k < 5; k++)
            {
                var lead = rest[k + 5].position - rest[k].position;
                Check(Mathf.Abs(lead.x - step.x) <= 1f && Mathf.Abs(lead.y - step.y) <= 1f,
                      $"ten slots: slot {k + 6} stands behind slot {k + 1}, {rows.Right} right and {rows.Up} up, {step.x:0.#} and {-step.y:0.#} on the screen ({rest[k + 5]}, {rest[k]})");
            }
            // A lower child index is drawn first, so row 1 coming before row 0 in Root is painted
            // underneath it.
            Check(rows.Root.IndexOf(rows.Row(1)) < rows.Root.IndexOf(rows.Row(0)) && rows.Row(1).ClassListContains("pouch-row-back") && !rows.Row(0).ClassListContains("pouch-row-back"),
                  "ten slots: slots 6 to 10 are drawn behind slots 1 to 5, in shade");
            Check(SlotPart(5, "fr-slot-portrait") == Visibility.Hidden && SlotPart(0, "fr-slot-portrait") == Visibility.Visible,
                  "ten slots: the back row shows only its paper, the front row its picture");

            var swap = ui_root.Q<RoundButton>("frame-pouch-swap");
            const float gap = 2f, stroke = 1f, toScreen = 0.01f;
            var laid = ui_root.panel?.scaledPixelsPerPoint ?? 1f;
            // lay is how far the arrow may reach left over slot 5's right edge: the gap plus one
            // stroke in points. At 2 pixels per point it is 2 + 1/2 = 2.5; toScreen keeps the
            // divisor above zero.
            var lay = gap + stroke / Mathf.Max(toScreen, laid);
            var alignment = swap != null && Vector2.Distance(swap.worldBound.center, swapPlan.center) <= ClickRiseRatio
                && swap.worldBound.xMin >= rest[4].xMax - lay;
            Check(swap != null && swap.resolvedStyle.display == DisplayStyle.Flex && alignment,
                  $"ten slots: the swap arrow shows right of the front row, at the plan's place ({swap?.worldBound}, the plan {swapPlan}, slot 5 {rest[4]})");

            // The swap part cannot run without the arrow, and the failed Check above already
            // records that.
            if (swap == null) { yield break; }
            var film = PouchRowsFilm();
            if (film != null)
            {
                yield return Frames(SwayMaskLayer);
            }

            // The finally below makes StallEnd run even when the coroutine stops or is disposed
            // inside the try.
            StallBegin("pouch-rows-swap");
            var heights = new HashSet<int>();
            // turnedAt keeps, for each slot, the elapsed time at which it first dropped below half
            // its rest height.
            var turnedAt = new float?[10];
            var least = float.MaxValue;
            var took = 0f;
            var maxStep = 0f;
            // The swap's length plus half a second of slack.
            var budget = Torlavex.UI.PouchRows.SwapSeconds + 0.5f;

            IEnumerator TapSwap(string what)
            {
                yield return TapInterface(swap, what);
                while (rows.Swapping)
                {
                    var now = PouchRowBoxes();
                    // Counting distinct rounded heights shows how many in-between frames of the
                    // flip were seen; three or more count as a visible flip.
                    heights.Add(Mathf.RoundToInt(now[5].height));
                    least = Mathf.Min(least, now[5].height);
                    for (var k = 0; k < turnedAt.Length && k < now.Length; k++)
                    {
                        // With a rest height of 40, a slot counts as turned on the first frame it
                        // is under 20.
                        if (turnedAt[k] == null && now[k].height < rest[k].height * 0.5f) { turnedAt[k] = took; }
                    }
                    yield return null;
                    // Unscaled time keeps a changed timeScale from bending the measured durations.
                    took += Time.unscaledDeltaTime;
                    maxStep = Mathf.Max(maxStep, Time.unscaledDeltaTime);
                }
            }

            try
            {
                yield return TapSwap("the swap arrow");

                // The slow-frames fallback: when the frames ran slow and the flip did not show, the same swap once
                // more with the flip and the stagger slower by one factor; a filmed run never takes this branch.
                var flipped = heights.Count >= 3 && least < rest[5].height * 0.75f
                    && turnedAt[4] is float rightTurn && turnedAt[0] is float leftTurn && rightTurn < leftTurn;
                // The retry needs all of these: no film, a swap that finished with row 1 in front
                // within the budget, no visible flip, and a frame longer than 1/30 s.
                if (film == null && !rows.Swapping && rows.Front == 1 && took <= budget && !flipped && maxStep > 1f / 30f)
                {
                    // A longest frame of 0.06 s gives Ceil(2.4) = 3, so the flip and stagger run
                    // three times as long; the factor stays between 2 and 10.
                    var scale = Mathf.Clamp(Mathf.Ceil(maxStep / 0.025f), 2f, 10f);
                    Debug.Log($"SelfTest: ten slots: frames were slow during the swap (longest {maxStep * 1000f:0} ms; slot 6 in {heights.Count} heights, least {least:0.#} of {rest[5].height:0.#}); retrying once at {scale:0}x duration.");
                    // Brings row 0 back to the front so the retry swaps in the same direction as
                    // the first tap.
                    rows.Swap(animate: false);
                    yield return Frames(2);
                    heights.Clear();
                    Array.Clear(turnedAt, 0, turnedAt.Length);
                    least = float.MaxValue;
                    took = 0f;
                    maxStep = 0f;
                    budget = Torlavex.UI.PouchRows.SwapSeconds * scale + 0.5f;
                    var (flip, stagger) = (Torlavex.UI.PouchRows.FlipSeconds, Torlavex.UI.PouchRows.StaggerSeconds);
                    Torlavex.UI.PouchRows.FlipSeconds = flip * scale;
                    Torlavex.UI.PouchRows.StaggerSeconds = stagger * scale;
                    // The static timings are restored in finally so that later code sees the
                    // original values even if the retry stops part way.
                    try { yield return TapSwap("the swap arrow, slower for slow frames"); }
                    finally { Torlavex.UI.PouchRows.FlipSeconds = flip; Torlavex.UI.PouchRows.StaggerSeconds = stagger; }
                }
            }
            finally
            {
                StallEnd("pouch-rows-swap");
            }

            Check(!rows.Swapping && rows.Front == 1, $"ten slots: the swap arrow brings slots 6 to 10 forward (front row {rows.Front + 1})");
            Check(heights.Count >= 3 && least < rest[5].height * 0.75f && took <= budget,
                  $"ten slots: the rows flip over (slot 6 in {heights.Count} heights on the way, down to {least:0.#} of {rest[5].height:0.#}, {took:0.00} s)");
            Check(turnedAt[4] is float right && turnedAt[0] is float onTheLeft && right < onTheLeft,
                  $"ten slots: the flip starts at the right, by the swap arrow (slot 5 turned at {turnedAt[4]:0.000} s, slot 1 at {turnedAt[0]:0.000} s)");
            yield return Frames(2);

            var swapped = PouchRowBoxes();
            for (var k = 0; k < 5; k++)
            {
                // Each front and back pair must have traded places within a point, and slot 6 must
                // reach slot 1's full height within half a point.
                Check(Vector2.Distance(swapped[k + 5].position, rest[k].position) <= 1f
                      && Vector2.Distance(swapped[k].position, rest[k + 5].position) <= 1f
                      && Mathf.Abs(swapped[k + 5].height - rest[k].height) <= 0.5f,
                      $"ten slots: slot {k + 6} stands in slot {k + 1}'s place, flat, and slot {k + 1} behind it ({swapped[k + 5]}, {swapped[k]})");
            }
            Check(rows.Row(0).ClassListContains("pouch-row-back") && rows.Root.IndexOf(rows.Row(0)) < rows.Root.IndexOf(rows.Row(1)) && SlotPart(0, "fr-slot-portrait") == Visibility.Hidden && SlotPart(5, "fr-slot-portrait") == Visibility.Visible,
                  "ten slots: slots 1 to 5 are drawn behind now, in shade, and only their paper shows");
            yield return Frame5Snapshot("frame5-ten-slots-swapped", false);

            // Only the index of the first filled slot is compared after the tap.
            var before = ViewModelNow().Pouch.FirstOrDefault(p => p.Species != null)?.Index;
            var back = swapped[2];
            // The back slot stands Up higher than the front one, so a strip of that height shows
            // above it; this point lies mid-strip, for example 4 points below the top edge when Up
            // is 8.
            var at = new Vector2(back.center.x, back.yMin + rows.Up / 2f);
            yield return TapInterface(ui_root.Q("frame-slot-2"), "slot 3's edge, behind", false, false, at);
            // Waits at most two seconds; the Check repeats the condition so a timeout counts as a
            // failure.
            yield return WaitFor(() => rows.Front == 0, 2f);
            Check(rows.Front == 0, $"ten slots: a tap on the back row brings it forward (front row {rows.Front + 1})");
            Check(ViewModelNow().Pouch.FirstOrDefault(p => p.Species != null)?.Index == before, "ten slots: the tap on the back row takes no tool");
            // The film is ended only when one was started above.
            if (film != null) { yield return EndPouchRowsFilm(film); }
            yield return Frames(2);
        }
    }
}
