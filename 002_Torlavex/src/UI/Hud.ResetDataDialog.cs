/*
 * Builds three pieces of the interface inside the Hud: a row of decor swatches, a confirmation
 * dialog for a developer data reset, and pointer handlers for the pet preview view. The swatch row
 * keeps the shown colour in the shared decorColourShown field. It redraws its preview and name
 * through local functions that close over the row's elements. The reset dialog takes an identity
 * snapshot when it opens and rechecks it, along with the controller's capabilities and session,
 * before and after the awaited server call. The preview handlers track one dragging pointer in
 * shared fields and turn its movement into orbit, height-pan or zoom calls on DogLabHost.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using static Torlavex.Live.DecorLooks;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        //  ─── the menu's decor swatches ───
        // One cell per palette option, with the shown colour's name beside
        // the grid. Hovering a cell shows its name and its colour on the
        // preview; leaving shows the chosen one's again. The chosen cell
        // carries the "decor-swatch-chosen" class.
        void DecorSwatches(VisualElement into, string prefix, Look look,
            System.Action<int> choose)
        {
            var row = new VisualElement();
            row.AddToClassList("decor-swatch-row");
            // preview and named stay null unless the look is a colour look, and every function
            // that touches them runs only on that path.
            VisualElement preview = null;
            Label named = null;
            // Set from plantCount below; it stays negative only when the count was unknown at
            // build time, which is the one case the scheduled poll handles.
            int plantsNamed = -1;
            void paintPreview(int palette)
            {
                // A negative palette, meaning nothing is shown, falls back to the look's first
                // picture. When DecorPicture returns null the image is cleared and the swatch
                // colour fills the preview; otherwise the colour is reset so the picture shows.
                var a = palette >= 0 ? DecorPicture(look, palette) : DecorPicture(look, 0);
                preview.style.backgroundImage = a != null
                    ? new StyleBackground(a) : new StyleBackground(StyleKeyword.None);
                preview.style.backgroundColor = a != null
                    ? new StyleColor(StyleKeyword.Null) : (StyleColor)look.Swatch(palette);
                // The preview records in userData which palette it is showing.
                preview.userData = palette;
            }
            void refresh()
            {
                // An out-of-range shown index, such as -1 before any choice, blanks the name but
                // still repaints the preview.
                named.text = decorColourShown >= 0 && decorColourShown < look.Palettes.Count
                    ? ColourWords(look, decorColourShown, plantsNamed) : "";
                paintPreview(decorColourShown);
            }
            var buttons = new List<VisualElement>();
            // Stores the index in the Hud-wide field, toggles the chosen class by matching each
            // cell's name, and redraws; with prefix "hat" and shown 2, only the cell named "hat-2"
            // is marked.
            void markChosen(int shown)
            {
                decorColourShown = shown;
                foreach (var b in buttons)
                    b.EnableInClassList("decor-swatch-chosen", b.name == $"{prefix}-{shown}");
                refresh();
            }
            if (look.IsColour)
            {
                preview = new VisualElement();
                preview.AddToClassList("decor-swatch-preview");
                preview.AddToClassList("decor-swatch");
                row.Add(preview);
                named = new Label();
                named.AddToClassList("decor-swatch-name");
                row.Add(named);
            }
            // A picture look gets a single cell showing its first picture; a colour look gets one
            // cell per palette.
            int count = look.IsColour ? look.Palettes.Count : 1;
            for (int i = 0; i < count; ++i)
            {
                // Copied so each closure captures its own index rather than the shared loop
                // variable.
                int index = i;
                var button = new VisualElement();
                button.name = $"{prefix}-{index}";
                button.AddToClassList("decor-swatch");
                if (!look.IsColour)
                {
                    button.AddToClassList("decor-swatch-picture");
                    button.style.backgroundImage = new StyleBackground(DecorPicture(look, 0));
                    button.style.backgroundColor = new StyleColor(StyleKeyword.None);
                }
                else
                {
                    button.style.backgroundImage = new StyleBackground(StyleKeyword.Null);
                    button.style.backgroundColor = look.Swatch(index);
                }
                row.Add(button);
                buttons.Add(button);
                // A tap plays selection feedback, notifies the optional decorColourShow listener,
                // then hands the index to the caller's choose callback; this handler does not mark
                // the cell itself.
                SwitchTap(button, () => {
                    Feedback.Raise(Feedback.Kind.Selection);
                    decorColourShow?.Invoke(index);
                    choose(index);
                });
                if (look.IsColour)
                {
                    // Hovering changes only the name and preview and leaves decorColourShown
                    // untouched, so leaving restores the chosen colour.
                    button.RegisterCallback<PointerEnterEvent>(e => {
                        if (e.pointerType == PointerType.touch) // a finger's enter is its down
                            return;
                        named.text = ColourWords(look, index, plantsNamed);
                        paintPreview(index);
                    });
                }
            }
            into.Add(row);
            if (look.IsColour)
            {
                // The colour names depend on the plant count, so the preview
                // is redrawn once the world reports its plants.
                plantsNamed = plantCount;
                // Polls every 250 ms and acts at most once: when the count was negative at build
                // time and has since turned positive.
                row.schedule.Execute(() => {
                    if (plantsNamed >= 0 || plantCount <= 0)
                        return;
                    plantsNamed = plantCount;
                    refresh();
                }).Every(250).Until(() => plantsNamed >= 0);
                // Registered on the container rather than the row, so leaving the whole area
                // restores the chosen colour's name and preview.
                into.RegisterCallback<PointerLeaveEvent>(e => refresh());
                // Applies the current shared choice so the chosen class and preview are correct on
                // first build.
                markChosen(decorColourShown);
            }
        }

        /// <summary>The plants the world reports, or -1 before its first view.</summary>
        int plantCount => current?.Stewardship?.Plants ?? -1;

        // A swatch cell's tap.
        static void SwitchTap(VisualElement cell, Action tapped) => cell.RegisterCallback<ClickEvent>(_ => tapped());

        // A developer tool's dialog, opened with its header; returns it and the box to fill.
        (Dialog, VisualElement) FreshDialog(string title, Action closed)
        {
            var box = Box(null, "help-dialog", "glass");
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help", OnClose = closed, Parent = "dev" };
            dialog.Focus = DialogHeader(box, dialog, "DEVELOPER TOOL", title);
            OpenDialog(dialog, Here);
            return (dialog, box);
        }

        // A dialog's scrolling middle; its footer row follows it into whatever holds it.
        static VisualElement DialogBody(out VisualElement footer)
        {
            var body = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            body.AddToClassList("dialog-body");
            var row = footer = Box(null, "clear-dialog-actions");
            body.RegisterCallback<AttachToPanelEvent>(_ => { if (row.parent == null) body.parent?.Insert(body.parent.IndexOf(body) + 1, row); });
            return body;
        }

        static Label DialogLabel(VisualElement parent) => Text(parent, "", "dialog-text", "clear-dialog-text");

        // Developer tool: clears one chosen scope of saved data after a
        // confirmation. The confirm button is live only while a scope is
        // chosen, the session may still reset, and the project the dialog
        // was opened for is still the current one.
        void OpenResetDeveloperDataDialog(Button opener, string target = null)
        {
            // Refuses to open unless developer tools are on, the capabilities report debugResets
            // as true, the session is connected, no datafile work is running and the director is
            // not travelling. A missing capabilities object or key counts as false.
            if (!controller.DeveloperToolsEnabled
                || (bool?)controller.Capabilities?["debugResets"] != true
                || controller.Session?.Connected != true
                || datafileBusy || bootstrap.Director?.Traveling == true)
                return;
            // The callback given to FreshDialog returns focus to the button that opened the
            // dialog.
            var (dialog, host) = FreshDialog("Confirm Reset", () => ReturnFocus(opener));
            var content = DialogBody(out var footer);
            host.Add(content);
            var title = DialogLabel(content);
            var description = DialogLabel(content);
            DropdownField scope = null;
            // With a fixed target the menu is never built, so scope stays null; every later use is
            // either null-conditional or sits behind target.
            if (target == null)
            {
                scope = new DropdownField(new List<string> {
                    "Choose exactly one scope…", "Project graph history…",
                    "Regional graph history…" }, 0);
                scope.AddToClassList("decor-tool-select");
                content.Add(scope);
            }
            var warning = DialogLabel(content);
            var status = DialogLabel(footer);
            var cancel = new Button { text = "Cancel" };
            var confirm = new Button();
            footer.Add(cancel);
            footer.Add(confirm);
            // Snapshot taken at opening. current() compares its first item by reference and the
            // other three by value to detect a change of project or saved data.
            var identity = ResetIdentity();
            bool busy = false;
            // Maps menu items 1 and 2 to scope names; item 0, the prompt, yields null, which keeps
            // confirm disabled.
            string selected() => target ?? (scope.index == 1 ? "project-history"
                : scope.index == 2 ? "regional-history" : null);
            bool current()
            {
                var now = ResetIdentity();
                return ReferenceEquals(now.Item1, identity.Item1) && now.Item2 == identity.Item2
                    && now.Item3 == identity.Item3 && now.Item4 == identity.Item4;
            }
            // The same conditions as the opening guard, plus no request from this dialog in
            // flight.
            bool available() => controller.DeveloperToolsEnabled
                && (bool?)controller.Capabilities?["debugResets"] == true
                && controller.Session?.Connected == true && !datafileBusy
                && bootstrap.Director?.Traveling != true && !busy;
            void state()
            {
                confirm.SetEnabled(selected() != null && available() && current());
                // The stale-identity message is held back while a request runs, so it does not
                // overwrite the waiting text.
                if (!busy && !current())
                    status.text = "The project or saved data changed. Press “Cancel”, then "
                        + "open this confirmation again.";
            }
            void rename()
            {
                // Title, button text and body follow the scope, and the default case covers the
                // unchosen prompt; "stored-seeds" is reachable only through target.
                var chosen = selected();
                (var titleText, var buttonText, var body) = chosen switch {
                    "stored-seeds" => ("Clear regional stored seeds?", "Clear stored seeds",
                        "Remove all stored seeds from your regional bank, shared across its projects. Carried seeds, fresh seeds, pouches, and accession history remain. Processing jobs continue and can add stored seeds later. Graph history remains."),
                    "project-history" => ("Clear current-project graph history?", "Clear project graph history",
                        "Remove graph measurements for the current project only. Regional-bank graphs and status messages remain. Plants, animals, fences, seeds, and accession history remain."),
                    "regional-history" => ("Clear regional-bank graph history?", "Clear regional graph history",
                        "Remove graph measurements for your regional bank across its projects. Project graphs and status messages remain. Stored seeds, carried seeds, fresh seeds, pouches, jobs, and accession history remain."),
                    _ => ("Clear graph history?", "Choose a scope", "Choose exactly one scope. This does not clear status messages or accession history.")
                };
                title.text = titleText;
                confirm.text = buttonText;
                description.text = body;
                // Graph scopes add a note on how graphs restart after clearing.
                warning.text = "The server saves a recovery backup before clearing data. There is no Undo button."
                    + (chosen == "project-history" || chosen == "regional-history"
                        ? " Started graphs resume from a new baseline. Unstarted graphs remain unstarted." : "");
                state();
            }
            cancel.clicked += () => {
                // Ignored while a request runs; the button is also disabled then.
                if (!busy)
                    CloseDialog(dialog);
            };
            scope?.RegisterValueChangedCallback(_ => rename());
            confirm.clicked += async () => {
                var chosen = selected();
                // Rechecked at click time because conditions may have changed since the button was
                // last enabled; state() then updates the button and message.
                if (chosen == null || !available() || !current())
                {
                    state();
                    return;
                }
                // The button text is kept so the result line can name the finished reset.
                string label = confirm.text;
                // busy is set before state() runs so confirm is disabled, and Escape is blocked so
                // the dialog stays open while the server works.
                busy = true;
                cancel.SetEnabled(false);
                scope?.SetEnabled(false);
                dialog.BlockEscape = true;
                status.text = "Waiting for the server. Do not close this page.";
                state();
                try
                {
                    string done = await ResetDeveloperData(chosen);
                    // If the dialog closed or the identity changed during the await, the result is
                    // dropped without touching the dialog; finally still clears busy.
                    if (!dialogs.Contains(dialog) || !current())
                        return;
                    // With label "Clear project graph history" and done "b1", this reads "Clear
                    // project graph history: server confirmed. Recovery backup: b1."
                    devResult.text = label + ": server confirmed. Recovery backup: "
                        + done + ".";
                    Toast.ShowInfo(chosen switch { "stored-seeds" => "Stored seeds cleared.",
                        "project-history" => "Project graph history cleared.",
                        _ => "Regional graph history cleared." }, 4f, null);
                    dialog.BlockEscape = false;
                    CloseDialog(dialog);
                }
                catch (Exception e)
                {
                    // The error is shown only when the same dialog is still open for the same
                    // identity; the dialog stays open so the user can retry or cancel.
                    if (dialogs.Contains(dialog) && current())
                        status.text = "Reset not confirmed: " + e.Message;
                }
                finally
                {
                    // Runs on success, failure and early return, restoring the controls and
                    // recomputing confirm.
                    busy = false;
                    dialog.BlockEscape = false;
                    cancel.SetEnabled(true);
                    scope?.SetEnabled(true);
                    state();
                }
            };
            // Fills the texts and button state once at opening.
            rename();
        }

        void DogLabDragOrbit(VisualElement viewEl)
        {
            // Touch or the left, right or middle mouse button starts a drag; right, middle or
            // Shift makes it a height pan instead of an orbit. Capture keeps moves arriving
            // outside the view.
            viewEl.RegisterCallback<PointerDownEvent>(e => {
                if (e.pointerType == PointerType.touch || e.button == 0
                    || e.button == 1 || e.button == 2)
                {
                    dogLabDragPointer = e.pointerId;
                    dogLabDragPos = e.position;
                    dogLabDragPanHeight = e.shiftKey || e.button == 1 || e.button == 2;
                    viewEl.CapturePointer(dogLabDragPointer);
                    e.StopPropagation();
                }
            });
            viewEl.RegisterCallback<PointerMoveEvent>(e => {
                // Only the pointer that started the drag is followed, and -1 means none.
                if (e.pointerId != dogLabDragPointer)
                    return;
                var host = DogLabHost;
                if (host == null)
                    return;
                // The stored position is updated on every move, so delta is the step since the
                // last event.
                var delta = (Vector2)e.position - dogLabDragPos;
                dogLabDragPos = e.position;
                if (dogLabDragPanHeight)
                {
                    // A height pan marks the active preset as custom.
                    dogLabActivePreset = "custom";
                    // Each pixel of vertical movement gives 0.002, so 50 pixels pans by 0.1.
                    host.DogPanHeight(delta.y * 0.002f);
                }
                else
                {
                    // Orbit scales with the view width, floored at 240: a full-width horizontal
                    // drag passes 360 and a vertical one 140. For example, 120 px across a
                    // 480-wide view passes 90.
                    float w = viewEl.worldBound.width;
                    // worldBound can be NaN or zero before layout, so the resolved style width is
                    // tried next.
                    if (float.IsNaN(w) || w <= 0)
                        w = viewEl.resolvedStyle.width;
                    float width = !float.IsNaN(w) && w > 240f ? w : 240f;
                    host.DogOrbit(delta.x / width * 360f, delta.y / width * 140f);
                }
                e.StopPropagation();
            });
            // Releases capture if still held and ends the drag; other pointers are ignored.
            void drop(int pid)
            {
                if (pid != dogLabDragPointer)
                    return;
                if (viewEl.HasPointerCapture(pid))
                    viewEl.ReleasePointer(pid);
                dogLabDragPointer = -1;
            }
            viewEl.RegisterCallback<PointerUpEvent>(e => {
                if (e.pointerId == dogLabDragPointer)
                {
                    drop(e.pointerId);
                    e.StopPropagation();
                }
            });
            viewEl.RegisterCallback<PointerCancelEvent>(e => {
                if (e.pointerId == dogLabDragPointer)
                {
                    drop(e.pointerId);
                    e.StopPropagation();
                }
            });
            // If capture is lost another way, the drag ends without a release call.
            viewEl.RegisterCallback<PointerCaptureOutEvent>(a => dogLabDragPointer = -1);
            viewEl.RegisterCallback<WheelEvent>(e => {
                var host = DogLabHost;
                if (host == null)
                    return;
                dogLabActivePreset = "custom";
                // The wheel works without a drag: it scales the vertical delta by 0.05 and also
                // marks the preset custom.
                host.DogZoom(e.delta.y * 0.05f);
                e.StopPropagation();
            });
        }
    }
}
