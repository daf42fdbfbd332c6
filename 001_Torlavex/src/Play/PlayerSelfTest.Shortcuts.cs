/*
 * Plays the running game as a coroutine with simulated key presses and clicks, checking after each
 * one both the controller's state and the key hints the interface prints. It plants one tree
 * species on three hexes near an open area, then walks through each shortcut context in turn: a
 * plain selection, the raze confirmation, brush, fence line, move, filter menu, dialog, shortcut
 * sheet, the minus and 0 keys, the copy chord and a single-press run. The steps share state and
 * must run in this order, because the three planted hexes are reused throughout and each step sets
 * or clears the selection the next one relies on. Between a press and its check the code yields
 * frames or waits, so the input and any interface refresh have landed before anything is read.
 */
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>Drives the running game the way a player would - with the keyboard and mouse - and checks
    ///     whether what comes back is what a player would see.</summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Leaves early with yield break only when there is no open area or plantable tree, since
        /// every later step needs the planted hexes; other failed checks don't stop the run.
        /// </summary>
        private IEnumerator ShortcutTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var map = controller.Shortcuts;

            // 1. The shortcut table: a key used for two things at once could answer either.
            yield return Frames(5);
            // AllConflicts is called a second time only to list the conflicts in the message when
            // the count is not zero.
            Check(AllConflicts().Count == 0, "the shortcut map declares no conflict (" + string.Join("; ", AllConflicts()) + ")");

            // 2. A planted tree, and hexes to press it on.
            SiteData.Cell open = OpenArea();
            Check(open != null, "found an open area");
            if (open == null) yield break;
            var pouch = World?["seedBank"]?["pouch"] as JArray;
            // Takes the first non-null species in the pouch whose catalogue entry is a tree or a palm.
            var tree = pouch?.OfType<JObject>().Select(s => (string)s["species"]).Where(s => s != null)
                             .FirstOrDefault(id => controller.Catalog.Get(id) is { } kind && (kind.form == "tree" || kind.form == "palm"));
            Check(tree != null, "the pouch has a tree");
            if (tree == null) yield break;
            // Ten seeds is more than the three plantings below need.
            controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = tree, ["amount"] = 10 });
            // Radius 1 around the open cell; the first three hexes become hexes[0], [1] and [2],
            // which later steps use in turn.
            var hexes = HexSelection.Brush(open, 1, bootstrap.Site).Take(3).ToList();
            foreach (var cell in hexes)
                controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = tree,
                                                ["placement"] = "random" });
            // Waits up to 15 seconds for the plant intents to finish, so the hexes hold residents
            // before any raze is tried.
            yield return WaitFor(() => controller.Session.Pending.Count == 0, 15f);
            controller.SetRazeFilter("all");
            // The interface has to report the all filter before the raze confirmation's hints are
            // read.
            yield return WaitFor(() => controller.RazeFilter == "all", 3f);
            Frame(open, 3f);

            // 3. Esc, R and V around the raze confirmation. Each is checked by what the player is asked.
            yield return Frames(10);
            // Found by class, not by name, and kept for the whole test so later steps can read its
            // hint and click it.
            Button deselect = hud.InterfaceRoot.Q<Button>(null, "verb-deselect");
            controller.ApplySelection(new[] { hexes[0].index }, SiteController.SelectOp.Replace);
            yield return Frames(3);
            PlayerAsked(ShortcutContext.Site, "one hex selected");
            // A forced refresh and two frames let the key hints redraw before they are read.
            hud.ForceRefresh();
            yield return Frames(2);
            Check(KeyHint(deselect, "verb-key")?.text == "Esc", $"Deselect shows Esc on the site (\"{KeyHint(deselect, "verb-key")?.text}\")");

            yield return Press(Key.R);
            yield return Frames(3);
            PlayerAsked(ShortcutContext.RazeConfirm, "R asks");
            hud.ForceRefresh();
            yield return Frames(2);
            Button cancel = hud.InterfaceRoot.Q<Button>("raze-cancel");
            Button yes = hud.InterfaceRoot.Q<Button>("raze-ok");
            Button everything = hud.InterfaceRoot.Q<Button>("raze-all");
            // Besides the three inline keys, the Deselect and Raze verb hints must be blank, so
            // Esc and R each show on only one button while the confirmation is up.
            Check(KeyHint(cancel, "verb-key-inline")?.text == "Esc" && KeyHint(yes, "verb-key-inline")?.text == "R"
                  && KeyHint(everything, "verb-key-inline")?.text == "V" && everything?.Q<Label>(null, "verb-inline-label")?.text == "Everything"
                  && KeyHint(deselect, "verb-key")?.text == "" && KeyHint(hud.VerbButton(Verb.Raze), "verb-key")?.text == "",
                  $"in the raze confirmation Esc shows only on Cancel, R only on Yes, Raze, and V on Everything ({CopyOf(hud.InterfaceRoot)})");

            // Esc ends only the confirmation: the single selected hex stays selected.
            yield return Press(Key.Escape);
            Check(controller.PendingRaze == null && controller.Selection.Count == 1,
                  $"Esc cancels the raze and keeps the selection ({controller.Selection.Count} hexes)");
            yield return Press(Key.R);
            Check(controller.PendingRaze != null, "R asks again");
            // A click on Deselect does both jobs at once, cancelling the raze and emptying the
            // selection.
            yield return ClickInterface(deselect);
            Check(controller.PendingRaze == null && controller.Selection.Count == 0,
                  $"a click on Deselect cancels the raze and deselects ({controller.Selection.Count} hexes)");

            controller.ApplySelection(new[] { hexes[1].index }, SiteController.SelectOp.Replace);
            yield return Frames(3);
            yield return Press(Key.R);
            Check(controller.PendingRaze != null, "R asks for the second hex");
            // V answers at once, but the hex empties only once the world updates, hence the wait
            // of up to 15 seconds below.
            yield return Press(Key.V);
            Check(controller.PendingRaze == null, "V answers with Everything");
            yield return WaitFor(() => SiteRules.Residents(WorldCells.Hex(World, hexes[1].index)).Count == 0, 15f);
            Check(SiteRules.Residents(WorldCells.Hex(World, hexes[1].index)).Count == 0, "and Everything clears the hex");
            controller.ClearSelection();

            // 4. Brush, fence, move, and the first card's plain key.
            yield return Press(Key.B);
            PlayerAsked(ShortcutContext.Brush, "brush select");
            hud.ForceRefresh();
            yield return Frames(2);
            Check(KeyHint(deselect, "verb-key")?.text == "Esc", "with a brush on, Deselect shows Esc (it ends the brush)");
            yield return Press(Key.Escape);
            Check(!controller.BrushSelect, "Esc ends the brush");

            // A fence line needs a start hex selected before F.
            SelectFenceStartHex();
            yield return Press(Key.F);
            PlayerAsked(ShortcutContext.FenceLine, "the fence line");
            yield return Press(Key.Escape);
            Check(!controller.PathActive, "Esc ends the fence line");

            // Takes the first resident of the third hex; if there is none, the Move step is
            // recorded as a failed check rather than skipped.
            JObject planted = SiteRules.Residents(WorldCells.Hex(World, hexes[2].index)).FirstOrDefault();
            if (planted != null)
            {
                controller.ApplySelection(new[] { hexes[2].index }, SiteController.SelectOp.Replace);
                controller.PickPlant((string)planted["id"], PlantPick.Only, null);
                yield return Frames(3);
                yield return Press(Key.M);
                PlayerAsked(ShortcutContext.Move, "Move");
                yield return Press(Key.Escape);
                Check(!controller.MoveHeld, "Esc puts the tree back");
            }
            else Check(false, "a planted tree for Move");
            // Reselects one hex so the filter menu and dialog checks can prove Esc leaves exactly
            // one hex selected.
            controller.ApplySelection(new[] { hexes[2].index }, SiteController.SelectOp.Replace);
            yield return Frames(3);

            hud.OpenFilterMenu(Verb.Raze, null);
            yield return Frames(3);
            PlayerAsked(ShortcutContext.FilterMenu, "the filter menu");
            yield return Press(Key.Escape);
            Check(!hud.FilterMenuOpen && controller.Selection.Count == 1,
                  "Esc closes the filter menu and keeps the selection");
            hud.OpenSettingsForTest();
            yield return Frames(3);
            PlayerAsked(ShortcutContext.Dialog, "a dialog");
            yield return Press(Key.Escape);
            Check(!hud.DialogOpen && controller.Selection.Count == 1, "Esc closes the dialog and keeps the selection");
            hud.ForceRefresh();
            yield return Frames(2);

            // The first pouch card must print 1 outside any mode, and nothing once the fence line
            // is active.
            Check(PrintedKeyFor(Verb.Plant) == "1",
                  $"the first pouch card shows the map's key, 1 (\"{PrintedKeyFor(Verb.Plant)}\")");
            SelectFenceStartHex();
            yield return Press(Key.F);
            hud.ForceRefresh();
            yield return Frames(2);
            Check(controller.PathActive && PrintedKeyFor(Verb.Plant) == "",
                  $"in the fence line the pouch card shows no key (\"{PrintedKeyFor(Verb.Plant)}\")");
            // Ends the fence line so the shortcut sheet is opened from the site.
            yield return Press(Key.Escape);

            // 5. The shortcut sheet opens with ? and closes with it again.
            yield return WithKey(Key.LeftShift, Press(Key.Slash));
            Check(hud.ShortcutSheetOpen, "? opens the shortcut sheet");
            yield return Frames(3);
            yield return WithKey(Key.LeftShift, Press(Key.Slash));
            Check(!hud.ShortcutSheetOpen, "? again closes it");

            // 6. The minus key and 0, on two free hexes.
            var freeHexes = HexSelection.Brush(open, 2, bootstrap.Site)
                                        .Where(c => controller.Session.Pending.Count == 0 && !hexes.Any(p => p.index == c.index))
                                        .Take(2).ToList();
            Check(freeHexes.Count == 2, $"two free hexes for the minus key and 0 ({freeHexes.Count})");
            if (freeHexes.Count == 2)
            {
                yield return ZeroAndMinusKeys(hexes, freeHexes);
            }

            // 7. ⌘⇧C copies the ids of the selected hexes, with the Show Info setting held on; and the
            //    desktop layout's keys go to the site.
            bool seenInfo = DebugInfo.Preference;
            DebugInfo.Preference = true;
            controller.ApplySelection(new[] { hexes[0].index }, SiteController.SelectOp.Replace);
            yield return Frames(3);
            float copiedAt = controller.HexIdsCopiedAt;
            // Command, Shift and C go down in one state event and are all released by the empty
            // state that follows.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.LeftCommand, Key.LeftShift, Key.C));
            yield return Frames(2);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Frames(2);
            // A copy is expected only while the debug info is shown; then the copy time must have
            // moved past the one read before the chord.
            Check(!DebugInfo.Shown || controller.HexIdsCopiedAt > copiedAt,
                  $"⌘⇧C copies the selected hex ids (Show Extra Debug Info shown {DebugInfo.Shown})");
            DebugInfo.Preference = seenInfo;
            // After the release the context must be Idle, which shows the chord's keys did not
            // leave a mode behind.
            Check(controller.ShortcutContextNow == ShortcutContext.Site,
                  $"the desktop layout's keys go to the site ({controller.ShortcutContextNow})");

            // 8. One press, one run.
            controller.ClearSelection();
            yield return OnePressOneRun(hexes[0]);
            // Leaves the raze filter at invasive once the test ends.
            controller.SetRazeFilter("invasive");

            // The test's own helpers.
            System.Collections.Generic.List<string> AllConflicts() => System.Enum.GetValues(typeof(ShortcutContext)).Cast<ShortcutContext>()
                .SelectMany(context => map.Conflicts(context, false).Select(c => $"{c.a} and {c.b} in {context}")).ToList();
            void PlayerAsked(ShortcutContext context, string what) =>
                Check(controller.ShortcutContextNow == context, $"{what}: the keys answer {context} ({controller.ShortcutContextNow})");
            Label KeyHint(VisualElement button, string hintClass) => button?.Q<Label>(null, hintClass);
            // Every key hint shown, with its button.
            string CopyOf(VisualElement root) => string.Join(", ", root.Query<Label>().ToList()
                .Where(l => l.ClassListContains("verb-key") || l.ClassListContains("verb-key-inline"))
                .Select(l => $"{l.parent?.name}: \"{l.text}\""));
            // The key the first pouch card prints.
            string PrintedKeyFor(Verb verb) => hud.PouchCardForTest(0)?.Q<Label>(null, "verb-key")?.text ?? "";
        }
    }
}
