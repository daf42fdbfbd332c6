/*
 * Drives the HUD through a fixed sequence of menus at panel scales 1 and 1.5, records a Pair
 * comparing each menu's drawn text size with the control it opens from, and yields to the caller's
 * save routine with a name tagged by scale. Run is a coroutine: every step changes HUD state,
 * forces a refresh and waits several frames so layout and worldBound settle before Drawn reads
 * them. It first selects a patch of wild cells so the filter menu has rows, restores the tray and
 * dev bar scales after both passes, and ends with one settings measurement. A missing element
 * gives a NaN size rather than an exception, because First returns null on a null scope and Drawn
 * returns NaN on null.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    // Opens menus in the running game at the smallest and at the largest panel scale, records the size each menu's text is drawn
    // at against the control it opens from, and saves a screenshot of each.
    public static class MenuSizingProbe
    {
        // The size a label is drawn at, read from what is on screen rather than from the label's own measurement.
        public static float Drawn(VisualElement text)
        {
            // NaN marks a label that cannot be measured: null, not laid out yet, or zero height,
            // which would also divide by zero below.
            if (text == null || float.IsNaN(text.layout.height) || text.layout.height <= 0)
            {
                return float.NaN;
            }
            // Scales the resolved font size by how much the element is enlarged on screen, since
            // worldBound includes the transforms above it and layout does not: a 14 pt label laid
            // out 20 px tall and drawn 30 px tall reads 21.
            return text.resolvedStyle.fontSize * text.worldBound.height / text.layout.height;
        }

        // Waits the given number of frames.
        internal static IEnumerator Frames(int n)
        {
            // Yielding null resumes on the next frame; Run yields this enumerator itself, so it
            // runs as a nested coroutine and Run continues after n frames.
            for (int i = 0; i < n; i++)
            {
                yield return null;
            }
        }

        // One comparison the probe makes: the menu's own text against the control it opens from.
        public sealed class Pair
        {
            /// <summary>
            /// Child is the menu's text size and Of the opening control's, both from Drawn and NaN
            /// when the element was not found; Scale is the panel scale the pair was taken at.
            /// </summary>
            public string Menu;
            public string Parent;
            public float Scale;
            public float Child;
            public float Of;

            public override string ToString() =>
                Menu + " at " + Parent + " scale " + Scale.ToString("0.0#") + ": " + Child.ToString("0.0")
                    + " pt, parent " + Of.ToString("0.0") + " pt";
        }

        public static IEnumerator Run(Hud hud, SiteController controller, SiteBootstrap bootstrap, List<Pair> pairs,
            System.Func<string, IEnumerator> save)
        {
            var panel = hud.InterfaceRoot;
            // The scales the probe found, restored once both scales have been measured.
            var centres = new Dictionary<string, float>
            {
                ["tray"] = hud.PanelScaleOf("tray"),
                ["devbar"] = hud.PanelScaleOf("devbar"),
            };
            // Kept so that, if the dev bar had no size of its own before the probe, its scale is
            // reset after the passes.
            bool ownSize = hud.DevBarOwnSize;
            // The debug preference before the probe, put back after each debug strip step.
            bool menu = Torlavex.Presentation.DebugInfo.Preference;

            void AddPair(string menuName, string parent, float scale, VisualElement child, VisualElement of) =>
                pairs.Add(new Pair { Menu = menuName, Parent = parent, Scale = scale, Child = Drawn(child), Of = Drawn(of) });

            // ---- A selection in the site, so the filter menu's rows exist. ----
            var site = bootstrap.Site;
            Torlavex.Net.WorldCells.Of(controller.World);
            // Candidates are cells with wild fill and no infrastructure, at most 400, which bounds
            // the brush search below.
            var cells = site.ProjectCells
                .Where(c => c.wildFill is { Count: > 0 } && c.infrastructure.Count == 0).Take(400).ToList();
            // Prefers a cell whose radius-1 brush holds at least 5 wild cells, falling back to the
            // first candidate; with no candidate the probe ends having added no pair.
            var cell = cells.FirstOrDefault(c => HexSelection.Brush(c, 1, site).Count(n => n.wildFill is { Count: > 0 }) >= 5)
                ?? cells.FirstOrDefault();
            if (cell == null)
            {
                yield break;
            }
            var names = HexSelection.Brush(cell, 1, site).Select(c => c.index).ToList();
            bootstrap.CameraController.Frame(
                Torlavex.World.SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z), 40f, 0.9f, 0f);

            // The tag is "s1" or "s15", so a screenshot name reads, for example,
            // "tray-filter-menu-s15".
            foreach (float scale in new[] { 1f, 1.5f })
            {
                foreach (var pair in centres)
                {
                    // Both the tray and the dev bar are set to the same scale before each pass.
                    hud.SetPanelScale(pair.Key, scale, false);
                }
                hud.ForceRefresh();
                yield return Frames(8);
                string tag = "s" + (scale > 1 ? "15" : "1");

                // ---- The filter menu in the tray. ----
                controller.ApplySelection(names, SiteController.SelectOp.Replace, true);
                hud.ForceRefresh();
                yield return Frames(6);

                // Looked up after the selection exists; this verb label is the reference size for
                // both tray menus.
                var trigger = First(panel, "verb-label");
                hud.OpenFilterMenu(Verb.Collect, null);
                yield return Frames(6);
                var optionLabel = First(panel, "filter-option");
                AddPair("Collect filter menu", "tray", scale, optionLabel, trigger);
                yield return save("tray-filter-menu-" + tag);
                hud.CloseFilterMenu();

                // ---- The extra debug strip, whose button is hidden until debug is on. ----
                Torlavex.Presentation.DebugInfo.Preference = true;
                hud.ForceRefresh();
                yield return Frames(4);
                // Debug is switched on first because the strip's button is hidden until then, and
                // the click happens only when the strip is not shown, so it opens the strip rather
                // than closing it.
                if (hud.DebugInfoButton != null && !hud.DebugStripShown)
                {
                    InterfaceClick.Click(hud.DebugInfoButton, EventModifiers.None, 1);
                }
                hud.ForceRefresh();
                yield return Frames(6);
                AddPair("extra debug strip", "tray", scale, First(panel, "debug-strip-details"), trigger);
                yield return save("tray-debug-strip-" + tag);
                // Closing checks the same state, so the strip ends closed whatever it was before
                // the probe.
                if (hud.DebugInfoButton != null && hud.DebugStripShown)
                {
                    InterfaceClick.Click(hud.DebugInfoButton, EventModifiers.None, 1);
                }
                Torlavex.Presentation.DebugInfo.Preference = menu;

                // ---- The dev panel's interface pull-out. ----
                controller.ClearSelection();
                // The selection is cleared first; the first visible dev button is then the
                // reference for both dev panel pairs.
                hud.DevPanelOpen = true;
                hud.ForceRefresh();
                yield return Frames(6);
                var devTrigger = First(hud.DevPanelScroll, "dev-button");
                hud.InterfacePanelOpen = true;
                hud.ForceRefresh();
                yield return Frames(6);
                AddPair("Interface pull-out", "dev", scale,
                    First(hud.PullOutForTest("interface").Item1, "dev-label"), devTrigger);
                yield return save("dev-interface-" + tag);
                hud.InterfacePanelOpen = false;

                // ---- One item's popover. ----
                var addSeeds = hud.DevPanelScroll.Query<Button>().Where(b => b.text == "Add seeds").First();
                // The button is matched by its text; when it is missing, the pair is still added
                // from whatever popover text is visible, or NaN.
                if (addSeeds != null)
                {
                    InterfaceClick.Click(addSeeds, EventModifiers.None, 1);
                }
                yield return Frames(6);
                AddPair("Add seeds popover", "dev", scale, First(panel, "dev-popover-text"), devTrigger);
                yield return save("dev-add-seeds-" + tag);
                if (addSeeds != null)
                {
                    InterfaceClick.Click(addSeeds, EventModifiers.None, 1);
                }
                hud.DevPanelOpen = false;
                // The compact bar keeps its secondary row behind its Debug disclosure.
                if (hud.DevBarCompact)
                {
                    // Opens the compact bar's secondary row so the Debug disclosure below can be
                    // found.
                    hud.OpenDevBarMoreForTest(true);
                }
                yield return Frames(3);

                // ---- The debug messages panel, opened through the bar's Debug disclosure. ----
                var more = UnityEngine.UIElements.UQueryExtensions.Query<Button>(panel, className: "dev-bar-disclosure")
                    .Where(b => b.text.Contains("Debug")).First();
                // A missing disclosure leaves the reference NaN and skips both clicks.
                if (more != null)
                {
                    InterfaceClick.Click(more, EventModifiers.None, 1);
                }
                hud.ForceRefresh();
                yield return Frames(6);
                var messages = hud.InterfaceRoot.Q(null, "debug-messages-panel");
                // Falls back through message text, the empty-history label and the sync status,
                // whichever is visible, since the panel may hold no messages.
                var session = First(messages, "message-text") ?? First(messages, "history-empty") ?? First(messages, "sync-status");
                AddPair("debug messages panel", "devbar", scale, session, more);
                yield return save("devbar-messages-" + tag);
                if (more != null)
                {
                    InterfaceClick.Click(more, EventModifiers.None, 1);
                }
                hud.OpenDevBarMoreForTest(false);
                yield return Frames(3);

                // ---- The capture menu, which is also the dev bar's secondary row. ----
                hud.OpenCaptureMenuForTest(true);
                // The capture menu is opened through the HUD's test hook and compared with its
                // toggle.
                hud.ForceRefresh();
                yield return Frames(6);
                AddPair("capture menu", "devbar", scale,
                    First(hud.CaptureMenuElement, "capture-hide-ui"),
                    First(panel, "capture-menu-toggle"));
                yield return save("devbar-capture-menu-" + tag);
                hud.OpenCaptureMenuForTest(false);
                yield return Frames(3);
            }

            foreach (var pair in centres)
            {
                // Restores the tray and dev bar scales read before the first pass.
                hud.SetPanelScale(pair.Key, pair.Value, false);
            }
            if (!ownSize)
            {
                hud.ResetPanelScale("devbar", false);
            }

            // ---- The plant status colours, measured against the settings panel's item labels. ----
            hud.OpenSettingsForTest();
            // The settings item label is measured before the status colours open, as their
            // reference; Scale is written as 1 whatever the restored scales are.
            yield return Frames(6);
            float settingsLabel = Drawn(First(panel, "settings-item-label"));
            hud.OpenStatusColorsForTest();
            yield return Frames(6);
            pairs.Add(new Pair { Menu = "Plant status colours", Parent = "Settings", Scale = 1,
                Child = Drawn(First(panel, "status-color-word")), Of = settingsLabel });
            yield return save("settings-status-colours");
            hud.CloseDialogsForTest();
            hud.ForceRefresh();
            yield return Frames(3);
        }

        /// <summary>
        /// Skips elements hidden by display none or not laid out yet; the optional predicate
        /// narrows the match further.
        /// </summary>
        static VisualElement First(VisualElement scope, string className, System.Func<VisualElement, bool> also = null) => scope == null ? null :
            UQueryExtensions.Query<VisualElement>(scope, className: className)
                .Where(e => e.resolvedStyle.display != DisplayStyle.None && e.layout.height > 0 && (also == null || also(e)))
                .First();
    }
}
