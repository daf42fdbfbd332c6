/*
 * Drives the developer menu's reset stage as a coroutine. It opens the jobs view, presses
 * clear-plants and then reset-map, answers each confirmation dialog found by its title, waits for
 * the result message, and takes screenshots named by the current layout. When a question is not
 * found, the press and result steps for it are skipped. On touch runs outside the tablet layout,
 * the reset confirmation is first checked at the small phone landscape size before it is pressed.
 */
using System.Linq;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        // The "Reset this map" stage: clear all plants, then reset the map, answering each confirm question.
        private System.Collections.IEnumerator MenusDevResetSteps()
        {
            var hud = bootstrap.Interface; var root = hud.InterfaceRoot; var controller = bootstrap.Controller;
            yield return MenusEnterJobs(hud, root, controller);
            yield return MenusPress(MenusButton(root, null, "clear-plants"), "Clear all plants…");
            string text;
            var confirm = MenusQuestion("Clear plants?", out text);
            yield return MenusSnapshot("menus-clear-plants-question-" + MenusLayout);
            if (confirm != null)
            {
                yield return MenusPress(confirm, "Clear plants");
                yield return MenusAwaitResult("Plants cleared", "Clear all plants");
                // Waits up to 10 seconds for the result text to empty before the done snapshot.
                yield return WaitFor(() => hud.DevResultText == "", 10f);    // the toast fades
                yield return MenusSnapshot("menus-clear-plants-done-" + MenusLayout);
            }
            // Each action starts from the jobs view, so it is entered again before the reset.
            yield return MenusEnterJobs(hud, root, controller);
            yield return MenusPress(MenusButton(root, null, "reset-map"), "Reset map to default…");
            var resetQuestion = MenusQuestion("Reset this map to its start?", out text);
            Check(text.StartsWith("Your changes here are lost."), $"the question says the changes are lost ({text})");
            yield return MenusSnapshot("menus-reset-question-" + MenusLayout);
            if (resetQuestion != null)
            {
                // This check runs before the press, while the confirmation dialog is still open.
                if (menusTouch && !TabletLayoutNow)
                    yield return MenusOnPhone(resetQuestion, "menus-reset-question-android-small-landscape");
                // The button's own label is passed as its expected text.
                yield return MenusPress(resetQuestion, resetQuestion.text);
                yield return MenusAwaitResult("Map reset", "Reset map");
                Check(hud.DevResultText == "Map reset to default.", $"the authority confirms the reset ({hud.DevResultText})");
                yield return MenusSnapshot("menus-reset-done-" + MenusLayout);
                hud.CloseDialogsForTest();    // leave the dialogs behind clean
                // On touch runs the dev panel stays open.
                if (!menusTouch) hud.DevPanelOpen = false;
            }
        }

        // Rebuild the interface at the small Android landscape size, check the confirm label
        // stays on screen there, then restore the layout.
        private System.Collections.IEnumerator MenusOnPhone(UnityEngine.UIElements.Button confirm, string name)
        {
            var hud = bootstrap.Interface;
            var profile = Torlavex.UI.InterfaceLayout.Find("android-small-landscape").Value;
            // Width and height are rounded to whole pixels, and the last callback clears the
            // simulated layout.
            yield return AtSize(UnityEngine.Mathf.RoundToInt(profile.Width), UnityEngine.Mathf.RoundToInt(profile.Height), profile.Scale,
                () => WaitForQuestion(name),
                () => Check(MenusOnScreen(confirm), $"{name}: the confirm label sits on screen"),
                () => Torlavex.UI.InterfaceLayout.Simulate(null));
            // The refresh and the frame wait let the interface rebuild at the restored layout
            // before the reset is pressed.
            hud.ForceRefresh();
            yield return Frames(HudJobsStopAsksAbove);    // let the refresh settle
        }

        /// <summary>Opens the Dev panel's Reset pull-out, where Clear all plants and Reset map stand,
        /// once the controller sends nothing more.</summary>
        private System.Collections.IEnumerator MenusEnterJobs(Torlavex.UI.Hud hud, UnityEngine.UIElements.VisualElement root, SiteController controller)
        {
            yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
            hud.DevPanelOpen = true;
            hud.ResetPanelOpen = true;
            hud.ForceRefresh();
            yield return WaitFor(() => MenusButton(root, null, "clear-plants") != null, 2f);
            yield return Frames(5);
        }

        /// <summary>The open question with this title: its confirming button (the last of its buttons) and
        /// its first text; null and an empty text when no such question is on top.</summary>
        private UnityEngine.UIElements.Button MenusQuestion(string title, out string text)
        {
            var box = bootstrap.Interface.TopDialogForTest;
            bool titled = box != null && box.Query<UnityEngine.UIElements.Label>(className: "dialog-title").ToList().Any(l => l.text == title);
            text = titled ? box.Query<UnityEngine.UIElements.Label>(className: "dialog-text").ToList().FirstOrDefault()?.text ?? "" : "";
            return titled ? box.Query<UnityEngine.UIElements.Button>().ToList().LastOrDefault(Displayed) : null;
        }

        /// <summary>Waits for the Dev panel's result line to say what the action did.</summary>
        private System.Collections.IEnumerator MenusAwaitResult(string result, string what)
        {
            var hud = bootstrap.Interface;
            yield return WaitFor(() => hud.DevResultText?.StartsWith(result) == true, 10f);
            Check(hud.DevResultText?.StartsWith(result) == true, $"{what}: the Dev panel says {result} ({hud.DevResultText})");
        }

        /// <summary>Lets the question lay out at the size, then keeps its picture.</summary>
        private System.Collections.IEnumerator WaitForQuestion(string name)
        {
            yield return WaitFor(() => bootstrap.Interface.TopDialogForTest != null, 2f);
            yield return Frames(HudJobsStopAsksAbove);
            SaveSized(name);
        }

        /// <summary>On a panel, displayed, and wholly inside the interface's root.</summary>
        private bool MenusOnScreen(UnityEngine.UIElements.VisualElement element)
        {
            var root = bootstrap.Interface.InterfaceRoot.worldBound;
            var box = element?.worldBound ?? default;
            return OnScreen(element) && box.xMin >= root.xMin && box.yMin >= root.yMin && box.xMax <= root.xMax && box.yMax <= root.yMax;
        }
    }
}
