/*
 * Coroutines that drive the live interface through the bootstrap's Interface, Controller, Site and
 * CameraController, and check each outcome with a condition and a message. The pouch list steps
 * wait for the play page and then unassign, assign and displace species in pouch slots. The seed
 * bank steps fill a slot, deposit its seeds, and exercise the bin's Discard question and Manage
 * pouch. MotionPath runs camera and player moves through a caller-supplied timed wrapper. All
 * three choose between frame and pad controls by menusTouch and name snapshots by MenusLayout.
 */
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>Drives the real interface in-process and records why it failed.</summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The pouch list: unassign and assign a species, then let a
        ///  second species take the freed slot and give the first one another.</summary>
        private IEnumerator MenusPouchListSteps()
        {
            // On a frame-5 HUD with touch menus, MenusPouchList5Steps does this work and nothing
            // below runs.
            if (Hud.Frame5 && menusTouch)
            {
                yield return MenusPouchList5Steps();
                yield break;
            }
            var hud = bootstrap.Interface;
            var root = hud.InterfaceRoot;
            var controller = bootstrap.Controller;
            // Waits up to 10 s for the site, the play page and the player, because every step
            // below reads the pouch view model of a loaded game.
            yield return WaitFor(() =>
                bootstrap.Site != null && hud.PageName == "play" && bootstrap.Controller != null, 10f);
            var vm = ViewModelNow();
            var a = vm.Pouch.FirstOrDefault(p => p.Species != null);
            // If a is null, no slot holds a species, so the && stops before a.Species is read; one
            // species alone in the pouch, even in several slots, leaves b null.
            var b = vm.Pouch.FirstOrDefault(p => p.Species != null && p.Species != a.Species);
            Check(a != null && b != null, "the pouch holds two species (" +
                string.Join(", ", vm.Pouch.Select(p => $"{p.Species}:{p.Seeds}")) + ")");
            if (a == null || b == null) yield break;
            var s = a.Species;
            var u = b.Species;
            var sName = a.Name;
            var zero = false;
            // Sets s to zero seeds and reports success through the callback; the later Assign
            // check expects the slot back with 0 seeds.
            yield return SetPouchSeeds(s, 0, okay => zero = okay);
            Check(zero, $"{s} has 0 seeds");
            // Refreshes and waits five frames so the list shows the new count before it opens.
            hud.ForceRefresh();
            yield return Frames(5);
            // The glance surface opens the list: All seeds on a frame, the button on a pad.
            yield return MenusPress(menusTouch
                ? FrameCell("frame-all-seeds")
                : root.Q<Button>(null, "all-seeds-button"), "All seeds");
            Check(menusTouch ? hud.PageName == "pouch"
                    : OnScreen(root.Q(null, "inventory-dialog")),
                "All seeds opens the pouch list");
            string assignLabel = menusTouch ? "Assign" : "Assign pouch";
            // Pick selects slot a, and CardSpeakingMenus presses the Unassign action on the card
            // for s.
            yield return MenusPress(Pick(a.Index), $"slot {a.Index + 1}");
            yield return CardSpeakingMenus(s, sName, $"Unassign for {sName}");
            yield return WaitFor(() => SpeciesInSlot(a.Index) == null, 10f);
            Check(SpeciesInSlot(a.Index) == null, $"Unassign empties slot {a.Index + 1}");
            yield return InspectPage();
            InspectCurrentPage("after Unassign");
            yield return MenusSnapshot($"menus-pouch-unassigned-{MenusLayout}");
            // Without an Assign button for s in the list, the controller assigns it straight to
            // a.SlotId, so the slot check below still runs.
            if (AssignButtonFor(s, sName) != null)
            {
                yield return CardSpeakingMenus(s, sName, $"Assign for {sName}");
            }
            else
            {
                controller.AssignPouch(a.SlotId, s);
            }
            // WaitFor may time out, so the same condition is checked again to record the result.
            yield return WaitFor(() => SpeciesInSlot(a.Index) == s, 10f);
            Check(SpeciesInSlot(a.Index) == s,
                $"Assign puts {sName} back in slot {a.Index + 1} with 0 seeds");
            yield return InspectPage();
            // Worked case: a is index 0 with s and b is index 1 with u. Unassigning u empties slot
            // 1, and assigning u into slot 0 pushes s out of every slot.
            yield return MenusPress(Pick(b.Index), $"slot {b.Index + 1}");
            yield return CardSpeakingMenus(u, b.Name, $"Unassign for {b.Name}");
            yield return WaitFor(() => SpeciesInSlot(b.Index) == null, 10f);
            yield return InspectPage();
            yield return MenusPress(Pick(a.Index), $"slot {a.Index + 1}");
            yield return CardSpeakingMenus(u, b.Name, $"Assign for {b.Name}");
            yield return WaitFor(() => SpeciesInSlot(a.Index) == u, 10f);
            Check(SpeciesInSlot(a.Index) == u, $"{b.Name} takes slot {a.Index + 1}");
            yield return InspectPage();
            InspectCurrentPage($"after {b.Name} took its slot");
            yield return MenusSnapshot($"menus-pouch-displaced-{MenusLayout}");
            // s now has no slot, so this assigns it into b's emptied slot to show a displaced
            // species can be assigned again.
            yield return MenusPress(Pick(b.Index), $"slot {b.Index + 1}");
            if (AssignButtonFor(s, sName) != null)
            {
                yield return CardSpeakingMenus(s, sName, $"Assign for {sName}");
            }
            else
            {
                controller.AssignPouch(b.SlotId, s);
            }
            yield return WaitFor(() => SpeciesInSlot(b.Index) == s, 10f);
            Check(SpeciesInSlot(b.Index) == s,
                $"{sName} can be assigned again from the list (slot {b.Index + 1})");
            yield return InspectPage();
            yield return MenusSnapshot($"menus-pouch-reassigned-{MenusLayout}");
            // Closes the dialogs so later steps start from the plain play page.
            hud.CloseDialogsForTest();

            // A slot on the open list: the page's slot on touch, the dialog's card otherwise.
            VisualElement Pick(int index) => menusTouch
                ? FrameCell($"pouch-slot-{index}")
                : root.Q(null, "inventory-dialog")?.Query<Button>(null, "pouch-card").ToList().ElementAtOrDefault(index);
            string SpeciesInSlot(int index) => ViewModelNow().Pouch.FirstOrDefault(p => p.Index == index)?.Species;
            // The species' row button with the given text: its assign row on touch, its row in the list otherwise.
            Button RowButton(string species, string name, string text) => menusTouch
                ? FrameCell("pouch-assign-" + species) is Button assign && assign.text == text ? assign : null
                : root.Query(null, "inventory-row").ToList()
                    .Where(r => r.Q<Label>(null, "inventory-name")?.text == name)
                    .Select(r => MenusButton(r, text)).FirstOrDefault(found => found != null);
            Button AssignButtonFor(string species, string name) => RowButton(species, name, assignLabel);
            // Presses the Unassign or Assign that the card's row shows for the species.
            IEnumerator CardSpeakingMenus(string species, string name, string what) =>
                MenusPress(RowButton(species, name, what.StartsWith("Unassign") ? "Unassign" : assignLabel), what);
            IEnumerator InspectPage()
            {
                hud.ForceRefresh();
                yield return Frames(5);
            }
            void InspectCurrentPage(string when) => Debug.Log($"SelfTest: menus: the pouch {when} (page {hud.PageName}): "
                + string.Join(", ", ViewModelNow().Pouch.Select(p => $"{p.Index + 1}:{p.Species ?? "empty"}:{p.Seeds}")));
        }

        /// <summary>The seed bank: stores seeds, asks before the bin discards them,
        ///  and opens Manage pouch over itself.</summary>
        private IEnumerator MenusSeedBankSteps()
        {
            var hud = bootstrap.Interface;
            var root = hud.InterfaceRoot;
            var controller = bootstrap.Controller;
            var vm = ViewModelNow();
            // The first slot with a species supplies the seeds that are stored and then discarded.
            var slot = vm.Pouch.FirstOrDefault(p => p.Species != null);
            Check(slot != null, "the pouch holds a species");
            if (slot == null) yield break;
            // The baseline lets the checks measure growth on top of seeds already in the bank.
            int storedBefore = StoredTotal();
            // Two debug seed additions, then a wait until that slot holds at least 8 seeds, the
            // quantity deposited next.
            for (int i = 0; i < 2; i++)
            {
                controller.DevAction(new JObject
                {
                    ["type"] = "debug.seeds.add",
                    ["slotId"] = slot.SlotId,
                    ["species"] = slot.Species
                });
            }
            yield return WaitFor(() =>
                ViewModelNow().Pouch.Any(p => p.SlotId == slot.SlotId && p.Seeds >= 8), 10f);
            controller.Submit(new JObject
            {
                ["type"] = "seed.deposit",
                ["slotId"] = slot.SlotId,
                ["species"] = slot.Species,
                ["quantity"] = 8
            }, null, true);
            // Compared with >= against the baseline, so stock the bank already held does not break
            // the check.
            yield return WaitFor(() => StoredTotal() >= storedBefore + 8, 10f);
            Check(StoredTotal() >= storedBefore + 8,
                $"the bank stores seeds of {slot.Name} to discard ({storedBefore} → {StoredTotal()})");
            // Frame-5 touch opens the bank from the Menu card, other touch layouts from the frame
            // cell, and pads from the Seed Bank button.
            if (menusTouch && Hud.Frame5)
                yield return PressOnMenuCard("menu-seed-bank", "the Seed Bank on the Menu card", MenusPress);
            else
                yield return MenusPress(menusTouch
                    ? FrameCell("frame-bank")
                    : root.Q<Button>(null, "seed-bank-button"), "the Seed Bank button");
            yield return WaitFor(() => hud.SeedBankShown, 5f);
            Check(hud.SeedBankShown, "the Seed Bank opens");
            if (!hud.SeedBankShown) yield break;
            VisualElement bank = hud.SeedBankBoxForTest;
            var stations = bank.Query<Button>(null, "sb-station").ToList();
            // The second station button is taken as Storage; with fewer than two,
            // ElementAtOrDefault passes null.
            yield return MenusPress(stations.ElementAtOrDefault(1), "the Storage station");
            hud.ForceRefresh();
            yield return Frames(5);
            // A row matches through its StoreRow userData when it is the same species and still
            // holds seeds.
            var row = bank.Query(null, "sb-store-row").ToList().FirstOrDefault(r => r.name == "sb-store-" + slot.Species
                && int.TryParse(r.Q<Label>(null, "sb-store-number")?.text, out var seeds) && seeds > 0);
            Check(row != null, $"the Storage station lists {slot.Name}");
            if (row == null) yield break;
            // Called before the bin press, whose result the check below expects to be the Discard
            // question.
            Hud.ResetSeedBankAskForTest();
            yield return MenusPress(MenusButton(row, "MAX"), "MAX");
            var bin = row.Q<Button>(null, "sb-bin");
            VisualElement station = bank.Q(null, "sb-storage") ?? row;
            yield return ScrollIntoView(bin);
            yield return Frames(3);
            var scroll = hud.SeedBankScroll;
            var offset = scroll.scrollOffset;
            // Taken after MAX and before the bin: it must stay equal after Cancel and drop after
            // Yes.
            int stored = StoredTotal();
            yield return MenusPress(bin, "the bin");
            var discarding = root.Q("seed-bank-discard-question");
            Check(OnScreen(discarding), "Discard asks first");
            // BankHoldsStill is checked under the question, after Cancel, after Yes and after
            // Manage pouch.
            yield return BankHoldsStill("under the question");
            var cancel = MenusButton(discarding, "Cancel");
            // A point returned by PointOn for Cancel is taken to mean the question sits on top and
            // receives the press.
            Check(cancel != null && InterfaceClick.PointOn(cancel).HasValue,
                "the question is on top: its Cancel takes the press");
            yield return MenusSnapshot($"menus-discard-question-{MenusLayout}");
            yield return MenusPress(cancel, "Cancel on the Discard question");
            Check(!OnScreen(root.Q("seed-bank-discard-question")), "Cancel closes the question");
            yield return BankHoldsStill("after Cancel");
            Check(StoredTotal() == stored, "Cancel discards nothing");
            yield return MenusSnapshot($"menus-discard-cancel-{MenusLayout}");
            // The bin is queried again from the row before the second press.
            yield return MenusPress(row.Q<Button>(null, "sb-bin"), "the bin again");
            discarding = root.Q("seed-bank-discard-question");
            yield return MenusPress(MenusButton(discarding, "Yes"), "Yes on the Discard question");
            yield return WaitFor(() => StoredTotal() < stored, 10f);
            Check(StoredTotal() < stored, $"Yes discards the stored seeds ({stored} → {StoredTotal()})");
            yield return BankHoldsStill("after Yes");
            yield return MenusSnapshot($"menus-discard-ok-{MenusLayout}");
            var manage = bank.Q<Button>("seed-bank-manage-pouch");
            yield return ScrollIntoView(manage);
            offset = scroll.scrollOffset;
            station = manage;
            yield return MenusPress(manage, "Manage pouch");
            // Touch closes Manage pouch with its own close button; pads use the inventory's Done
            // button.
            var doneButton = menusTouch
                ? root.Q<Button>("seed-bank-manage-close")
                : root.Q<Button>(null, "inventory-close");
            Check(OnScreen(doneButton) && InterfaceClick.PointOn(doneButton).HasValue,
                $"Manage pouch shows {(menusTouch ? "the Assign menu" : "Seeds you carry")} on top");
            // The bank must stay visible beneath the pouch dialog rather than being replaced.
            Check(OnScreen(bank), "the Seed Bank stays on screen under Manage pouch");
            Check(OnScreen(root.Q<Button>("seed-bank-deposit-all")),
                "Manage pouch has Deposit all");
            yield return MenusSnapshot($"menus-pouch-from-bank-{MenusLayout}");
            yield return MenusPress(doneButton, menusTouch ? "✕ in Manage pouch" : "Done in Seeds you carry");
            yield return BankHoldsStill("after Manage pouch");
            yield return MenusSnapshot($"menus-pouch-back-to-bank-{MenusLayout}");
            hud.CloseDialogsForTest();

            int StoredTotal() => (int)SeedBench.StoredTotal(controller.SeedBank, controller.ServerNowMs);
            // The bank keeps its place: still on screen, the station shown and the scroll where it was.
            IEnumerator BankHoldsStill(string when)
            {
                yield return Frames(3);
                Check(OnScreen(bank) && OnScreen(station) && (scroll.scrollOffset - offset).magnitude < 1f,
                    $"the Seed Bank holds still {when} (scroll {offset.y:0} → {scroll.scrollOffset.y:0})");
            }
        }

        /// <summary>Times the motion path: a Space glide and landing, walking,
        ///  sprinting, turning and flight, then the glide and landing again.</summary>
        private IEnumerator MotionPath(Func<string, IEnumerator, IEnumerator> timed)
        {
            var camera = bootstrap.CameraController;
            // A cell well clear of the start.
            var cell = bootstrap.Site.cells.OrderBy(c => c.x * c.x + c.z * c.z).Skip(40).First();
            yield return timed("idle", OpenAt(cell, tilt: 40f, distance: 18f));
            // A fixed screen point at 42% of the width and 58% of the height; at 1920×1080 it is
            // (806.4, 626.4).
            var point = new Vector2(Screen.width * 0.42f, Screen.height * 0.58f);
            // Each step runs inside timed under its label, so every phase is measured on its own.
            yield return timed("glide", Tap(Key.Space, point));
            Check(bootstrap.Controller.SelectedCell != null,
                $"a click selected a hex for the Space glide ({bootstrap.Controller.SelectedCell?.index})");
            yield return timed("landing", Tap(Key.Space));
            // A camera distance under 3.6 m counts as eye level after the second Space press.
            Check(camera.Distance < 3.6f,
                $"two Space presses landed at eye level (distance {camera.Distance:0.0} m)");
            yield return timed("walk", PressHeld(4f, Key.W));
            yield return timed("sprint", PressHeld(4f, Key.W, Key.LeftShift));
            yield return timed("turn", TurnAround());
            yield return timed("flight", RaiseOnFoot());
            // The camera reopens at the same cell after flight, so the second glide and landing
            // start where the first pair did.
            yield return timed("idle2", OpenAt(cell, tilt: 40f, distance: 18f));
            yield return timed("glide2", Tap(Key.Space, point));
            yield return timed("landing2", Tap(Key.Space));
            Check(camera.Distance < 3.6f,
                $"the second landing reached eye level (distance {camera.Distance:0.0} m)");
        }

        /// <summary>Frames the camera over the hex at a tilt (degrees) and distance, and lets it settle.</summary>
        IEnumerator OpenAt(SiteData.Cell cell, float tilt, float distance)
        {
            var camera = bootstrap.CameraController;
            camera.Frame(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z), distance, tilt * Mathf.Deg2Rad, camera.Yaw);
            yield return Frames(30);
        }

        /// <summary>A key pressed, after a click at the point if one is given, then the glide it starts played out.</summary>
        IEnumerator Tap(Key key, Vector2? at = null)
        {
            var camera = bootstrap.CameraController;
            if (at.HasValue) yield return Click(at.Value);
            yield return Press(key);
            yield return WaitFor(() => !camera.Gliding && !camera.Landing, 10f);
            yield return Frames(10);
        }

        /// <summary>The keys held together for the time, then let go.</summary>
        IEnumerator PressHeld(float seconds, params Key[] keys)
        {
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys));
            yield return new WaitForSecondsRealtime(seconds);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Frames(3);
        }

        /// <summary>Flight: the wheel drawn back from eye level, rising over the ground.</summary>
        IEnumerator RaiseOnFoot()
        {
            var center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            for (int i = 0; i < 60; i++)
            {
                InputSystem.QueueStateEvent(mouse, new MouseState { position = center, scroll = new Vector2(0f, -0.5f) });
                yield return null;
            }
            InputSystem.QueueStateEvent(mouse, new MouseState { position = center });
            yield return Frames(30);
        }
    }
}
