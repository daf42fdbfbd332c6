/*
 * Runs a scripted pass over the Seed Bank's Storage page as a coroutine. It first sets up server
 * state with developer actions and submits, so the pouch's first species has at least 40 seeds
 * stored and an empty slot. It then opens the bank and drives the page through Act, reading
 * results back from the HUD's test accessors. Each step waits for ServerCaughtUp or a polled
 * condition before checking, so later checks see the state earlier steps left. The stored count is
 * re-read after each server-changing step, and expectations are written as differences from it.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // The Seed Bank's Storage page. The pouch's first species: stored, the picture's number,
        // the amount starting at 20, MAX = storage, Withdraw selected moving them and marking rows,
        // the bin's question, Manage pouch depositing back; then a fuller bank and the tools bar
        // at the end of a scrolled page. Desktop, or taps on a touch layout (-touchLayout).
        private System.Collections.IEnumerator StorageTest()
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;

            // Any value for -touchLayout turns on taps, and the touch layout is set up first so
            // every later lookup and Act works on that layout.
            if (LaunchArguments.Value("-touchLayout") != null)
            {
                playTouch = true;
                yield return TouchLayoutForTutorials();
            }

            // The layout name is used only in the log line below.
            string layout = playTouch ? LaunchArguments.Value("-touchLayout") : "desktop";
            Debug.Log($"SelfTest: Storage, window {Screen.width}×{Screen.height}, {(playTouch ? $"taps on the {layout} layout" : "clicks")}.");
            Check(controller.DeveloperToolsEnabled, "the authority allows developer actions (the test adds seeds)");
            // Without developer actions no seeds can be added, so the run stops after that failed
            // check.
            if (!controller.DeveloperToolsEnabled) yield break;
            // Screenshots are taken only in a windowed run that asks for them; every Shot call
            // below receives this flag.
            bool captures = !Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures");
            Hud.ResetSeedBankAskForTest();
            yield return WaitFor(ServerCaughtUp, 10f);

            // The first pouch slot holding a species is the one used for the whole test; with
            // none, the test ends.
            PouchSlotView slot = ViewModelNow().Pouch.FirstOrDefault(p => p.Species != null);
            Check(slot != null, "the pouch holds a species");
            if (slot == null) yield break;
            string species = slot.Species;
            // The loop adds seeds until stored plus dry-in-slot reaches 40, for at most 8 rounds.
            // It waits for the server after each add so the next test of the condition reads fresh
            // counts. Dry seeds count because the deposit below moves them into storage.
            for (int i = 0; i < 8 && SeedsOf(species) + DryIn(slot) < 40; i++)
            {
                controller.DevAction(new JObject { ["type"] = "debug.seeds.add", ["slotId"] = slot.SlotId, ["species"] = species });
                yield return WaitFor(ServerCaughtUp, 10f);
            }
            // All dry seeds in the slot go into the bank in one submission, which empties the slot
            // of dry seeds before the wait for 40 stored.
            if (DryIn(slot) > 0)
                controller.Submit(new JObject { ["type"] = "seed.deposit", ["items"] = new JArray(new JObject { ["species"] = species, ["quantity"] = DryIn(slot) }) }, null, true);
            yield return WaitFor(() => SeedsOf(species) >= 40, 10f);

            Check(SeedsOf(species) >= 40, $"the bank stores seeds of the pouch's first species ({slot.Name}, {SeedsOf(species)})");
            // A missing slot or "fresh" field reads as 0 and skips the discard. The slot must end
            // up empty because the Storage amount's starting value depends on it: 20 when empty, 0
            // when it holds seeds.
            int fresh = ((int?)SlotOf(slot.SlotId)?["fresh"]).GetValueOrDefault();
            if (fresh > 0)
                controller.Submit(new JObject { ["type"] = "seed.discard", ["source"] = "fresh", ["species"] = species, ["quantity"] = fresh }, null, true);
            yield return WaitFor(() => SlotSeeds(slot) == 0, 10f);
            Check(SlotSeeds(slot) == 0, $"that species' slot is empty ({slot.Name}, {SlotSeeds(slot)})");

            var overlay = hud.InterfaceRoot;
            // With touch and Frame5 the bank opens from the Menu card. Otherwise touch taps the
            // frame-bank cell and desktop clicks the overlay's button.
            if (playTouch && Hud.Frame5)
                yield return PressOnMenuCard("menu-seed-bank", "the Seed Bank on the Menu card", (card, what) => Act(card, what));
            else
                yield return Act(playTouch ? FrameCell("frame-bank") : overlay.Q<Button>(null, "seed-bank-button"), "the Seed Bank button");
            yield return WaitFor(() => hud.SeedBankShown, 5f);
            Check(hud.SeedBankShown, "the Seed Bank opens");
            if (!hud.SeedBankShown) yield break;

            var box = hud.SeedBankBoxForTest;
            // If the bank opens on another tab, the second sb-station button is taken as Storage.
            // ElementAtOrDefault gives null when there are fewer than two.
            if (hud.SeedBankTabForTest != "storage")
            {
                var tabs = box.Query<Button>(null, "sb-station").ToList();
                yield return Act(tabs.ElementAtOrDefault(1), "the Storage tab");
            }
            // A few frames let layout resolve, so resolvedStyle.display reflects what is shown.
            yield return Frames(6);
            var storage = box.Q(null, "sb-storage");
            Check(storage != null && storage.resolvedStyle.display == DisplayStyle.Flex,
                  "the Storage tab shows");
            Check(storage?.Query<Label>().ToList().All(l => !l.text.StartsWith("Storage –")) == true,
                  "the tab has no title line above the pouch (r731)");
            // The expected total comes from the raw store at the server's current time, with
            // grouping and a singular for one. For example, 1234 gives "Storage – 1,234 total
            // seeds" and 1 gives "Storage – 1 total seed".
            int stored1 = (int)SeedBench.StoredTotal(SeedStore(), controller.ServerNowMs);
            Check(hud.SeedBankBenchForTest.Item4 == $"Storage – {stored1:#,##0} total {(stored1 == 1 ? "seed" : "seeds")}",
                  $"the Storage tab says the total ({hud.SeedBankBenchForTest.Item4}; {stored1})");
            // Row tuples carry the species in Item1, the stored count as text in Item2 and the
            // amount in Item3. Item4 to Item7 are flags read further down.
            Check(hud.SeedBankStorageForTest.All(r => r.Item2 != "0"),
                  "only stored species have rows");
            var s = StorageRow(species);
            Check(s.Item1 == species && s.Item2 == $"{SeedsOf(species):#,##0}",
                  $"Storage lists the species with its stored count ({slot.Name}, {s.Item2}; {SeedsOf(species)})");
            Check(s.Item3 == 20, $"its amount starts at 20, as its slot is empty (r723; {s.Item3})");
            var apic = box.Q($"sb-store-pic-{species}");
            var num = apic?.Q<Label>(null, "sb-slot-number");
            // slot.Index is zero-based, so the first slot, at index 0, must show "1".
            Check(num != null && num.text == $"{slot.Index + 1}" && num.resolvedStyle.display == DisplayStyle.Flex,
                  $"its picture carries its slot's number ({num?.text})");
            CapturePage("on entry");

            yield return Shot("1-entry", captures);
            // Each button is scrolled into view before Act, so the pointer lands on a visible
            // element.
            yield return ScrollIntoView(box.Q($"sb-store-plus-{species}"));
            yield return Act(box.Q($"sb-store-plus-{species}"), "+10");
            // From the starting 20, +10 gives 30 and −10 brings it back to 20. MAX then sets it to
            // the whole stored count.
            Check(StorageRow(species).Item3 == 30, $"+10 raises the amount by 10 ({StorageRow(species).Item3})");
            yield return Act(box.Q($"sb-store-minus-{species}"), "−10");
            Check(StorageRow(species).Item3 == 20, $"−10 lowers it by 10 ({StorageRow(species).Item3})");
            yield return Act(box.Q($"sb-store-max-{species}"), "MAX");
            int stored = SeedsOf(species);
            Check(StorageRow(species).Item3 == stored, $"MAX gives everything stored ({StorageRow(species).Item3} of {stored})");
            // At MAX, Item5 (+10) and Item6 (MAX) must be off, while Item4 and Item7 stay on.
            Check(!StorageRow(species).Item5 && !StorageRow(species).Item6 && StorageRow(species).Item4 && StorageRow(species).Item7,
                  $"at MAX, +10 and MAX are faded (+10 {StorageRow(species).Item5}, MAX {StorageRow(species).Item6})");
            yield return Shot("2-max", captures);

            var stepper = box.Q<IntegerField>($"sb-store-amount-{species}");
            // Writing the field's value stands in for typing. stored + 50 must be cut to stored,
            // and 20 must be kept, which leaves 20 for the withdraw.
            stepper.value = stored + 50;
            yield return Frames(2);
            Check(StorageRow(species).Item3 == stored, $"a typed amount above what is stored becomes what is stored ({StorageRow(species).Item3})");
            stepper.value = 20;
            yield return Frames(2);
            Check(StorageRow(species).Item3 == 20, $"a typed 20 stays 20 ({StorageRow(species).Item3})");

            var withdraw = box.Q<Button>("seed-bank-withdraw-selected");
            Check(withdraw != null && withdraw.enabledInHierarchy, "Withdraw selected is on");
            // The sound counter is read before the click and compared after it, expecting exactly
            // one more.
            int withdrawsBefore = SeedBankSounds.Withdraws;
            Check(box.Q(null, "sb-pouch") == null && box.Q(null, "sb-other") == null,
                  "Storage has no pouch line (r778)");
            var manageBtn = box.Q<Button>("seed-bank-manage-pouch");
            // Manage pouch must share Withdraw's parent, match its height within half a point,
            // start at or after Withdraw's right edge and end within 1 pt of the parent's right
            // edge.
            Check(manageBtn != null && manageBtn.parent == withdraw.parent
                  && Mathf.Abs(manageBtn.layout.height - withdraw.layout.height) < 0.5f
                  && manageBtn.worldBound.xMin >= withdraw.worldBound.xMax
                  && manageBtn.parent.worldBound.xMax - manageBtn.worldBound.xMax < 1f,
                  $"Manage pouch stands right of Withdraw selected at the bar's end, as tall " +
                  $"({manageBtn?.layout.height:0.#} and {withdraw.layout.height:0.#} pt)");
            yield return ScrollIntoView(withdraw);
            // The third mark value is a counter; it must rise by exactly one after the click to
            // show a single shine.
            var marksBefore = hud.StorageMarksForTest.Item3;
            yield return Act(withdraw, "Withdraw selected");
            var marks = hud.StorageMarksForTest;
            // Item1 maps species to their row marks. Exactly one row may be marked, with −20,
            // matching the amount of 20 withdrawn.
            Check(marks.Item1.Count == 1 && marks.Item1.GetValueOrDefault(species) == "−20",
                  $"Withdraw selected marks the row that gave seeds with a red −20 ({string.Join(", ", marks.Item1.Select(m => $"{m.Key} {m.Value}"))})");
            Check(marks.Item2 == "+20" && marks.Item3 == marksBefore + 1,
                  $"and Manage pouch with a green +20, and it shines once ({marks.Item2}, {marks.Item3 - marksBefore})");
            yield return Frames(10);
            yield return Shot("3-after-withdraw", captures);
            // The slot count changes only once the server answers. ForceRefresh and the frames
            // after it rebuild the page before the checks read it.
            yield return WaitFor(() => SlotSeeds(slot) == 20, 10f);
            hud.ForceRefresh(); yield return Frames(4);
            Check(SeedBankSounds.Withdraws == withdrawsBefore + 1,
                  $"Withdraw selected plays its sound ({SeedBankSounds.Withdraws - withdrawsBefore})");
            Check(SlotSeeds(slot) == 20 && SeedsOf(species) == stored - 20,
                  $"it takes 20 into the slot ({SlotSeeds(slot)}) from storage ({stored} → {SeedsOf(species)})");
            Check(StorageRow(species).Item3 == 0, $"the amount goes back to 0, since the slot now holds seeds ({StorageRow(species).Item3})");
            // The total must be exactly 20 below the one read on entry, in the same format.
            Check(hud.SeedBankBenchForTest.Item4 == $"Storage – {stored1 - 20:#,##0} total {(stored1 - 20 == 1 ? "seed" : "seeds")}",
                  $"the total falls ({hud.SeedBankBenchForTest.Item4})");
            // New baseline for the discard, after the withdraw.
            stored = SeedsOf(species);

            yield return ScrollIntoView(box.Q($"sb-store-plus-{species}"));
            // The slot now holds 20, so the amount starts at 0. +10 makes it 10, the number the
            // bin's question must quote.
            yield return Act(box.Q($"sb-store-plus-{species}"), "+10 before the bin");
            yield return Act(box.Q<Button>($"sb-store-bin-{species}"), "the bin");
            var ask = overlay.Q("seed-bank-discard-question");
            var asked = ask?.Q<Label>(null, "sb-ask-title")?.text;
            Check(asked == $"Discarding 10 {controller.Catalog.Name(species)} seeds – are you sure?", $"the bin asks with the amount ({asked})");
            yield return Shot("4-discard", captures);
            yield return Act(ask?.Q<Button>("seed-bank-discard-yes"), "Yes");
            // Yes must remove exactly the 10 asked about.
            yield return WaitFor(() => SeedsOf(species) == stored - 10, 10f);
            Check(SeedsOf(species) == stored - 10, $"Yes discards the amount ({stored} → {SeedsOf(species)})");
            stored = SeedsOf(species);

            var manage = box.Q<Button>("seed-bank-manage-pouch");
            yield return ScrollIntoView(manage);
            Check(manage != null && InterfaceClick.PointOn(manage).HasValue, "the pointer over Manage pouch reaches it");
            yield return Act(manage, "Manage pouch");
            yield return Frames(4);
            // Deposit buttons are named by species and looked up on the overlay root, not in the
            // bank box.
            var deposit = overlay.Q<Button>($"seed-bank-deposit-{species}");
            Check(deposit != null && deposit.enabledInHierarchy,
                  $"Manage pouch has Deposit for the species, on with its dry seeds ({slot.Name})");
            Check(overlay.Q<Button>("seed-bank-deposit-all")?.enabledInHierarchy == true, "and Deposit all");
            if (playTouch)
            {
                // A tap target is named by its species: no key number on its picture.
                var packLabels = overlay.Query<Button>(null, "sb-slot").ToList()
                    .SelectMany(p => p.Query<Label>().ToList()
                        .Where(l => !l.ClassListContains("pouch-name") && !l.ClassListContains("seed-quantity")
                                    && !string.IsNullOrEmpty(l.text) && l.resolvedStyle.display != DisplayStyle.None)
                        .Select(l => $"{p.name} \"{l.text}\""))
                    .ToList();
                // Any label on a packet other than its name and quantity that is non-empty and
                // displayed counts as a key number. Each one is listed with its packet's name in
                // the message.
                Check(overlay.Q<Button>(null, "sb-slot") != null && packLabels.Count == 0,
                      "Manage pouch's packets show no key number" + (packLabels.Count > 0 ? $" (shown: {string.Join(", ", packLabels)})" : ""));
            }
            Check(overlay.Q<Label>(null, "inventory-text")?.text?.StartsWith("Choose a pouch") != true,
                  "Seeds you carry has no instruction line (r723)");
            yield return Shot("5-manage", captures);
            yield return Act(deposit, "Deposit");
            // The 20 withdrawn seeds are dry, so Deposit must empty the slot and add exactly 20
            // back.
            yield return WaitFor(() => SlotSeeds(slot) == 0 && SeedsOf(species) == stored + 20, 10f);
            Check(SlotSeeds(slot) == 0 && SeedsOf(species) == stored + 20,
                  $"Deposit puts the 20 dry seeds back ({stored} → {SeedsOf(species)}; slot {SlotSeeds(slot)})");
            // The close button differs by layout: a named one on touch, a class-matched one on
            // desktop.
            yield return Act(playTouch ? overlay.Q<Button>("seed-bank-manage-close") : overlay.Q<Button>(null, "inventory-close"), "closing Manage pouch");
            yield return Frames(4);
            hud.ForceRefresh(); yield return Frames(2);
            // With the slot empty again the amount is back to 20, so the second withdraw moves 20
            // for the Deposit all check.
            Check(StorageRow(species).Item3 == 20, $"the slot is empty again, so the amount is 20 again ({StorageRow(species).Item3})");
            yield return ScrollIntoView(withdraw);
            yield return Act(withdraw, "Withdraw selected, again");
            yield return WaitFor(() => SlotSeeds(slot) == 20, 10f);

            stored = SeedsOf(species);
            yield return ScrollIntoView(manage);
            yield return Act(manage, "Manage pouch, again");
            yield return Frames(4);
            yield return Act(overlay.Q<Button>("seed-bank-deposit-all", null), "Deposit all");
            yield return WaitFor(() => SlotSeeds(slot) == 0 && SeedsOf(species) == stored + 20, 10f);
            Check(SlotSeeds(slot) == 0 && SeedsOf(species) == stored + 20,
                  $"Deposit all puts the dry seeds back ({stored} → {SeedsOf(species)})");
            yield return Act(playTouch ? overlay.Q<Button>("seed-bank-manage-close") : overlay.Q<Button>(null, "inventory-close"), "closing Manage pouch");
            yield return Frames(4);

            // A fuller bank: up to four other species of the pouch, the second keeping 10 seeds in its slot.
            var others = ViewModelNow().Pouch.Where(p => p.Species != null && p.Species != species).Take(4).ToList();
            for (int i = 0; i < others.Count; i++)
            {
                var other = others[i];
                for (int k = 0; k < 4; k++)
                {
                    controller.DevAction(new JObject { ["type"] = "debug.seeds.add", ["slotId"] = other.SlotId, ["species"] = other.Species });
                    yield return WaitFor(ServerCaughtUp, 10f);
                }
                // For that second species, 10 are held back from the deposit. If it has 10 or
                // fewer dry seeds, dry is at most 0 and nothing is deposited.
                int dry = ((int?)SlotOf(other.SlotId)?["dry"]).GetValueOrDefault() - (i == 1 ? 10 : 0);
                if (dry > 0)
                    controller.Submit(new JObject { ["type"] = "seed.deposit", ["items"] = new JArray(new JObject { ["species"] = other.Species, ["quantity"] = dry }) }, null, true);
                yield return WaitFor(ServerCaughtUp, 10f);
            }
            // One more catch-up and a forced refresh, so the new rows and their dots are built
            // before they are read.
            yield return WaitFor(ServerCaughtUp, 10f);
            hud.ForceRefresh(); yield return Frames(6);

            var rowsNow = hud.SeedBankStorageForTest;
            Check(others.All(o => rowsNow.Any(r => r.Item1 == o.Species)),
                  $"Storage lists the pouch's other species too ({rowsNow.Count} rows)");
            // Every current row must have a dot with a status. An empty row list fails this check
            // too.
            var dots = rowsNow.Select(r => StorageDot(box, r.Item1)).ToList();
            Check(dots.Count > 0 && dots.All(d => d?.Status != null),
                  $"each Storage row shows its species' status dot ({dots.Count(d => d?.Status != null)} of {rowsNow.Count})");
            if (others.Count > 1)
                Check(rowsNow.FirstOrDefault(r => r.Item1 == others[1].Species).Item3 == 0,
                      "a species whose slot holds seeds starts at 0 (r723)");
            // On ph-short layouts, rows follow the tap height: 48 pt with ph-android, else 44. The
            // row itself is 4 pt taller, so 52 or 48, and each measure is allowed 0.6 pt of
            // tolerance.
            if (hud.InterfaceRoot.ClassListContains("ph-short"))
            {
                float tap = hud.InterfaceRoot.ClassListContains("ph-android") ? 48f : 44f;
                var row = box.Q($"sb-store-{species}");
                var pic = row?.Q(null, "sb-pic");
                var minus = row?.Q<Button>($"sb-store-minus-{species}");
                Check(row != null && Mathf.Abs(row.layout.height - (tap + 4f)) < 0.6f
                      && Mathf.Abs(pic.layout.height - tap) < 0.6f
                      && Mathf.Abs(minus.layout.height - tap) < 0.6f,
                      $"a narrow phone's row, picture and −10 take the tap height (want {tap + 4f:0}, {tap:0}, {tap:0} pt; " +
                      $"shown {row?.layout.height:0.#}, {pic?.layout.height:0.#}, {minus?.layout.height:0.#})");
            }
            CapturePage("with a fuller bank");
            yield return Shot("6-full", captures);

            var scroll = hud.SeedBankScroll;
            var tools = box.Q(null, "sb-store-tools");
            var place = box.Q(null, "sb-store-tools-place");
            Check(scroll != null && tools != null && place != null, "the Seed Bank has its scroll and the Sort and Withdraw selected bar");
            if (scroll != null && tools != null && place != null)
            {
                // The bar's place, measured in content coordinates, is how far down the page the
                // bar sits before any scrolling.
                float aboveBar = scroll.contentContainer.WorldToLocal(place.worldBound.position).y;
                VisualElement spacer = null;
                // If the scroll range (content minus viewport) is under aboveBar + 24, the page
                // cannot scroll past the bar's place. For example, a 600 viewport, aboveBar 300
                // and content 700 give a range of 100, under 324, so a 924 pt spacer is added. The
                // spacer ignores picking so it never takes pointer input.
                if (scroll.contentContainer.layout.height - scroll.contentViewport.layout.height < aboveBar + 24f)
                {
                    spacer = new VisualElement { name = "self-test-page-spacer", pickingMode = PickingMode.Ignore, style = { height = aboveBar + 24f + scroll.contentViewport.layout.height } };
                    scroll.contentContainer.Add(spacer);
                    yield return Frames(3);
                }
                // Asking for the full content height, more than the range, scrolls to the end.
                scroll.scrollOffset = new Vector2(0f, scroll.contentContainer.layout.height);
                yield return Frames(4);
                var viewB = scroll.contentViewport.worldBound;
                yield return Shot("7-scrolled", captures);
                string where = $"offset {scroll.scrollOffset.y:0.#} of {scroll.verticalScroller.highValue:0.#}, place {aboveBar:0.#} in the page, " +
                               $"bar {tools.worldBound.yMin:0.#}, page top {viewB.yMin:0.#}{(spacer != null ? ", a spacer at the end" : "")}";
                // The offset must pass the bar's place by more than 1 pt, so its natural spot is
                // out of view. The bar's top must then sit between 1 pt above and 4 pt below the
                // viewport's top.
                Check(scroll.scrollOffset.y > aboveBar + 1f, $"the page scrolls past the bar's place ({where})");
                Check(tools.worldBound.yMin >= viewB.yMin - 1f && tools.worldBound.yMin <= viewB.yMin + 4f,
                      $"scrolled to the end, Sort and Withdraw selected stay at the top ({where})");
                // The spacer is removed and the offset reset, so the page is left as it was before
                // the dialogs close.
                spacer?.RemoveFromHierarchy();
                scroll.scrollOffset = Vector2.zero;
                yield return Frames(2);
            }
            CapturePage("at the end");
            hud.CloseDialogsForTest();

            // The test's own helpers.
            bool ServerCaughtUp() => controller.Session.Pending.Count == 0;
            JObject SeedStore() => controller.SeedBank;
            JObject SlotOf(string slotId) => (controller.SeedBank?["pouch"] as JArray)?.OfType<JObject>().FirstOrDefault(p => (string)p["id"] == slotId);
            (string, string, int, bool, bool, bool, bool) StorageRow(string kind) => hud.SeedBankStorageForTest.FirstOrDefault(r => r.Item1 == kind);
            PlantStatusDot StorageDot(VisualElement bank, string kind) => bank.Q($"sb-store-{kind}")?.Q<PlantStatusDot>();
            // Logs what the Storage page shows.
            void CapturePage(string when) => Debug.Log($"SelfTest: Storage {when}: {hud.SeedBankBenchForTest.Item4}; rows "
                + string.Join("; ", hud.SeedBankStorageForTest.Select(r => $"{r.Item1} {r.Item2} (amount {r.Item3})")));
            System.Collections.IEnumerator Shot(string name, bool take)
            {
                if (take) yield return SaveWindow($"storage-{layout}-{name}");
            }
        }

        /// <summary>The bank's stored seeds of the species, at the server's time.</summary>
        private int SeedsOf(string species) =>
            (int)SeedBench.Stored(bootstrap.Controller.SeedBank, species, bootstrap.Controller.ServerNowMs);

        /// <summary>The seeds in the slot's pouch entry, dry plus fresh, with missing fields taken as 0.</summary>
        private int SlotSeeds(PouchSlotView slot) =>
            DryIn(slot) + ((int?)(bootstrap.Controller.SeedBank?["pouch"] as JArray)?.OfType<JObject>().FirstOrDefault(s => (string)s["id"] == slot.SlotId)?["fresh"] ?? 0);

        /// <summary>The dry seeds in the slot's pouch entry; 0 when the bank, the pouch or the entry is missing.</summary>
        private int DryIn(PouchSlotView slot) =>
            (int?)(bootstrap.Controller.SeedBank?["pouch"] as JArray)?.OfType<JObject>().FirstOrDefault(s => (string)s["id"] == slot.SlotId)?["dry"] ?? 0;
    }
}
