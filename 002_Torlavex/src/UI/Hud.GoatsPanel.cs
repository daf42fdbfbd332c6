/*
 * Builds and runs three developer pull-out panels of the HUD: goat breeding and starvation tuning,
 * Interface preferences, and Reset actions, plus the shared code that tracks which pull-outs are
 * open. Goat values come from slider drags (held as drafts) or step buttons (sent at once).
 * SendGoatTuning posts a "debug.goats.tune" dev action through the controller, and GoatsDevResult
 * turns each Dev response into the panel's status line. RefreshGoatsPanel redraws from the world
 * state on each call and flushes a draft 0.3 s after its last change. Every pull-out opens and
 * closes through PullOutShown, which keeps openPullOuts ordered oldest first and closes the oldest
 * while the open ones don't fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.Tutorials;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>The Animals panel's slider row: label, live readout, a slider
        /// over the allowed range, and a row of step buttons.</summary>
        private SliderInt GoatsControl(string label, string name, int min, int max, int[] steps, Func<int, string> stepText, out Label value, Action<int> dragged, Action<int> stepped)
        {
            // The caller's name tags both the row and each step button's name, so rows with
            // different names give distinct button names.
            var box = Box(animalsRows, "goats-control", name);
            var top = Box(box, "goats-control-top");
            Text(top, label, "goats-label");
            // The readout starts empty and goes back through the out parameter for the caller to
            // fill.
            value = Text(top, "", "goats-value", "mono");
            var slider = new SliderInt(min, max);
            slider.AddToClassList("dev-slider");
            slider.AddToClassList("goats-slider");
            // Only real changes reach dragged. SetValueWithoutNotify, used when syncing from the
            // server, does not fire this callback, so redraws don't come back as drafts.
            slider.RegisterValueChangedCallback(change =>
            {
                if (change.newValue != change.previousValue) dragged(change.newValue);
            });
            box.Add(slider);
            var buttons = Box(box, "goats-steps");
            foreach (var step in steps)
            {
                var amount = step; // the step each button is bound to — no shared capture
                // A step of 10 on name "meals" gives "goats-step-meals+10". A step of -10 gives
                // "goats-step-meals-10", because the negative number already carries its minus
                // sign.
                Btn(buttons, stepText(step), () => stepped(amount),
                    "goats-step", $"goats-step-{name}{(step > 0 ? "+" : "")}{step}");
            }
            return slider;
        }

        /// <summary>Animals: goats for now. One system, one panel.</summary>
        public bool AnimalsPanelOpen
        {
            // Open means the panel has been built and lacks the "hidden" class, the same test
            // PullOutOpen uses.
            get => goatsPanel != null && !goatsPanel.ClassListContains("hidden");
            set
            {
                // Before the panel is built the setter does nothing, not even update the toggle
                // text.
                if (goatsPanel == null) return;
                Show(goatsPanel, value);
                animalsToggle.text = value ? "▼ Animals" : "▶ Animals";
                // Registering the open panel can close older pull-outs if they no longer all fit.
                PullOutShown(goatsPanel, value);
                if (value) // a fresh start: empty fields track the server
                    starveDraft = mealsDraft = null;
                // The refresh runs after the drafts are cleared, so the fields redraw from the
                // world values rather than from stale typed ones.
                if (value) RefreshGoatsPanel(force: true);
            }
        }

        private void StepGoats(string field, int step)
        {
            // A step adds to what the control shows now, or to the world value if the control is
            // null. The value is then clamped and sent at once.
            var (meals, seconds) = GoatTuning.Values(controller.World);
            if (field == "birthMeals")
            {
                // The pending draft is dropped so a later flush in RefreshGoatsPanel cannot
                // overwrite the stepped value.
                mealsDraft = null;
                // Meals are kept between 1 and ToolBloomMs, so a value of 1 stepped by -10 is sent
                // as 1.
                SendGoatTuning(field, Math.Clamp((goatsMeals?.value ?? meals) + step,
                    1, ToolBloomMs));
            }
            else
            {
                starveDraft = null;
                // Starvation seconds stay within 10..3600. For example, 15 stepped by -10 gives 5,
                // which is sent as 10, and 3595 stepped by +10 is sent as 3600.
                SendGoatTuning(field, Math.Clamp((goatsStarve?.value ?? seconds) + step,
                    10, 3600));
            }
        }

        private void SendGoatTuning(string field, int value)
        {
            var (meals, seconds) = GoatTuning.Values(controller.World);
            // A value equal to what the world already holds is never sent. For example, with the
            // world at 200 meals, a drag back to 200 only redraws, which snaps the slider back.
            if (field == "birthMeals" ? value == meals : value == seconds)
            {
                RefreshGoatsPanel(force: true); // snap back
                return;
            }
            goatsAwaiting = true; // the panel's default result, reported in-panel
            var action = new JObject { ["type"] = "debug.goats.tune", [field] = value };
            controller.DevAction(action);
            // A non-null DevPendingId means the action went out. Otherwise devResult already holds
            // the controller's immediate message, which is copied in, and the wait is dropped so a
            // later unrelated result isn't reported here.
            goatsStatus.text = controller.DevPendingId != null ? "Sent." : devResult.text;
            if (controller.DevPendingId == null) goatsAwaiting = false;
            RefreshGoatsPanel(force: true);
        }

        /// <summary>Returns the goat tuning to its defaults; unsent drafts are
        /// dropped and waiting changes are cancelled.</summary>
        private void ResetGoatTuning()
        {
            // Drafts are dropped first, so no refresh can send a typed value on top of the reset.
            mealsDraft = starveDraft = null;
            // Nothing is sent when the world holds no tuning.
            if (!GoatTuning.Tuned(controller.World))
            {
                goatsStatus.text = "Already at the defaults.";
                return;
            }
            goatsAwaiting = true; // the panel's default result, reported in-panel
            var action = new JObject { ["type"] = "debug.goats.tune", ["reset"] = true };
            // ForceDevAction reports whether the action was applied and how many waiting changes
            // it cancelled. With 2 cancelled the line reads "Sent. 2 waiting changes were
            // cancelled."
            var (applied, cancelled) = controller.ForceDevAction(action, false);
            goatsStatus.text = !applied ? devResult.text
                : cancelled > 0 ? $"Sent. {cancelled} waiting changes were cancelled." : "Sent.";
            // A refused reset leaves nothing to wait for, so the next Dev result is not claimed by
            // this panel.
            if (!applied) goatsAwaiting = false;
            RefreshGoatsPanel(force: true);
        }

        /// <summary>Every Dev response returns here; a refused freeze puts the
        /// freeze switch back to the drawn state.</summary>
        private void GoatsDevResult(string text)
        {
            // A non-null freezeWanted means a freeze switch change is outstanding. Any response
            // that starts with neither prefix counts as a refusal.
            if (freezeWanted != null && !text.StartsWith("Change queued") && !text.StartsWith("Server confirmed"))
            {
                // The server refused: the drawn meter (the truth until then).
                freezeWanted = null;
                if (freezeAnimals != null)
                {
                    // Restoring the switch without notifying keeps it from sending another freeze
                    // request.
                    freezeAnimals.SetValueWithoutNotify(AnimalsFrozen);
                    freezeNote.text = text;
                }
            }
            // "Change queued" is only a step along the way, so the status waits for a later
            // response. Responses that arrive while nothing is awaited are ignored.
            if (!goatsAwaiting || goatsStatus == null || text.StartsWith("Change queued")) return;
            goatsAwaiting = false;
            // A "Server confirmed…" response is shown as "Applied to every goat."; any other text
            // is shown as it came.
            goatsStatus.text = text.StartsWith("Server confirmed") ? "Applied to every goat." : text;
        }

        private void RefreshGoatsPanel(bool force = false)
        {
            var world = controller.World;
            // The freeze switch is synced on every refresh, before the goat fields.
            RefreshFreeze();
            var (meals, seconds) = GoatTuning.Values(world);
            float now = Time.unscaledTime;
            // A draft is sent 0.3 s after its last change.
            if (mealsDraft is { } d && now - d.at >= GoatsSendDelay)
            {
                // The draft is cleared before sending. SendGoatTuning calls back into this method,
                // which would otherwise send the same draft again without end.
                mealsDraft = null;
                SendGoatTuning("birthMeals", d.value);
                // Only one draft is flushed per call. The nested refresh inside SendGoatTuning
                // handles a starvation draft that is also due.
                return;
            }
            if (starveDraft is { } s && now - s.at >= 0.3f)
            {
                starveDraft = null;
                SendGoatTuning("starvationSeconds", s.value);
                return;
            }
            // The fields show the draft while one is being typed, else the server.
            if (mealsDraft == null && goatsMeals.value != meals) goatsMeals.SetValueWithoutNotify(meals);
            if (starveDraft == null && goatsStarve.value != seconds) goatsStarve.SetValueWithoutNotify(seconds);
            // The readout prefers the draft. With a draft of 150 and the world at 200 it reads
            // "150 meals for a kid".
            goatsMealsValue.text = $"{mealsDraft?.value ?? meals} meals for a kid";
            goatsStarveValue.text = $"{starveDraft?.value ?? seconds} s below empty";
            goatsNote.text = GoatTuning.Tuned(world)
                ? "tuned (defaults 200 meals, 120 s)"
                : "defaults";
            var herd = world?["goats"] as JArray;
            // A goat with a deathAt entry counts as dying. A herd of 12 with 2 such goats reads
            // "herd 10 goats (+2 dying)", and with no world the count is 0.
            var living = herd?.Count(g => g["deathAt"] == null) ?? 0;
            var dying = (herd?.Count ?? 0) - living;
            // A counter missing from the world shows as 0.
            goatsHerd.text = $"herd {living} goats{(dying > 0 ? $" (+{dying} dying)" : "")}" +
                $" · births {((long?)world?["goatBirths"]) ?? 0}" +
                $" · starved {((long?)world?["goatsStarved"]) ?? 0}" +
                $" · meals {((long?)world?["goatMeals"]) ?? 0}";
            // A null session counts as not connected, so all tuning controls are disabled.
            bool can = controller.DeveloperToolsEnabled && controller.Session is { Connected: true };
            // Close buttons and addGoat are left out here, so the panel can still be closed while
            // the other controls are disabled.
            goatsPanel.Query<Button>().Where(b => !b.ClassListContains("close-x") && b != addGoat)
                .ForEach(b => b.SetEnabled(can));
            goatsMeals.SetEnabled(can);
            goatsStarve.SetEnabled(can);
            // Reset is enabled only when there is a tuning to undo.
            goatsReset.SetEnabled(can && GoatTuning.Tuned(world));
            // The panel is placed again on every refresh, since its content may have changed its
            // size.
            PlacePullOut(goatsPanel, limitHeight: true);
        }

        /// <summary>Tracks a pull-out being shown or hidden: an opened panel
        /// claims its surface and joins the open list; a closed one releases
        /// it, and the Dev bar is refitted when the last pull-out closes.  While
        /// the open panels do not fit, the oldest is closed.</summary>
        private void PullOutShown(VisualElement panel, bool open)
        {
            // Removing first keeps each panel in the list once and moves a reopened panel to the
            // end, so index 0 is always the oldest shown.
            openPullOuts.Remove(panel); // most recently shown last
            // A panel with no registered surface gets the default value, which is passed to
            // Surfaces as is.
            pullOutSurfaces.TryGetValue(panel, out var surface);
            if (!open)
            {
                Surfaces.Closed(surface);
                // The Dev bar is refitted only when no pull-out remains and the Dev panel itself
                // is hidden.
                if (openPullOuts.Count == 0 && devPanel.ClassListContains("hidden"))
                    FitDevPanel();
                return;
            }
            Surfaces.Open(surface);
            openPullOuts.Add(panel);
            if (touchActive)
            {
                // The just-opened panel goes on top and is placed once laid
                // out, and again on each later resize.
                panel.BringToFront();
                panel.schedule.Execute(() => PlacePullOut(panel, limitHeight: true));
                // Add returns false on later openings, so the geometry callback is registered once
                // per panel, not on every open.
                if (placedOnGeometry.Add(panel))
                    panel.RegisterCallback<GeometryChangedEvent>(_ =>
                    {
                        // The callback stays registered after closing, so it checks again that
                        // touch is active and the panel is open.
                        if (touchActive && PullOutOpen(panel))
                            PlacePullOut(panel, limitHeight: true);
                    });
            }
            // The loop always keeps at least one panel, the newest, even if it alone doesn't fit.
            // Each pass shrinks the list because ClosePullOut always removes its panel.
            while (openPullOuts.Count > 1 && !PullOutsFit())
                // One close per pass, oldest first.
                ClosePullOut(openPullOuts[0]);
        }

        private void ClosePullOut(VisualElement panel)
        {
            // Going through each panel's setter updates its toggle text and releases its surface,
            // not just the list.
            if (panel == soundsPanel) SoundsPanelOpen = false;
            else if (panel == musicPanel) MusicPanelOpen = false;
            else if (panel == goatsPanel) AnimalsPanelOpen = false;
            else if (panel == graphicsPanel) GraphicsPanelOpen = false;
            else if (panel == interfacePanel) InterfacePanelOpen = false;
            else if (panel == resetPanel) ResetPanelOpen = false;
            else if (panel == shotsPanel) ShotsPanelOpen = false;
            else if (panel == playerPanel) PlayerPanelOpen = false;
            else if (panel == gameplayPanel) GameplayPanelOpen = false;
            else if (panel == plantsPanel) PlantsPanelOpen = false;
            openPullOuts.Remove(panel); // direct setters without a known panel
        }

        /// <summary>A pull-out's width: laid out if it has been, else its
        /// style's, else a per-panel estimate at the menu scale.</summary>
        private float PullOutWidth(VisualElement panel)
        {
            // Order of preference is the laid-out width, then the style width, then an estimate.
            // An unlaid goats panel at menu scale 1.25 is taken as 380 × 1.25 = 475.
            if (panel.worldBound.width > 0f) return panel.worldBound.width;
            if (panel.resolvedStyle.width > 0f) return panel.resolvedStyle.width;
            return (panel == soundsPanel ? 470f : panel == goatsPanel ? 380f : 300f) * MenuScale(panel);
        }

        /// <summary>Builds a hidden pull-out with a heading, a close button and
        /// a scrolling body; returns the element the rows go into.</summary>
        private VisualElement ListPullOut(string title, string name, Action close, out VisualElement panel, out ScrollView scroll)
        {
            // The panel starts hidden in the overlay layer. The shared "sounds-panel" class gives
            // every list pull-out the same styling.
            panel = Box(overlayLayer, "sounds-panel", "pull-out", name, "hidden");
            InheritSizing(panel, "dev", Vector2.zero);
            // Picking by position lets the panel take clicks itself rather than pass them through.
            panel.pickingMode = PickingMode.Position;
            var heading = Box(panel, "sounds-heading");
            Text(heading, title, "sounds-title", "mono");
            Box(heading, "pull-out-spacer");
            // The close button goes through the caller's action, so closing from here matches
            // closing from the toggle.
            CloseX(heading, "dev-pull-out-close", close, "close-x");
            scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("pull-out-scroll");
            panel.Add(scroll);
            // Rows go inside the scroll view, while a result line added straight to the panel
            // stays outside the scroll.
            return Box(scroll, "pull-out-rows");
        }

        private static Label PullOutHeading(VisualElement parent, string text) =>
            Text(parent, text, "pull-out-heading", "w7");

        private void ShowListPullOut(VisualElement panel, Button toggle, string name, bool open, Action refresh)
        {
            // Calls made before the panel is built are ignored.
            if (panel == null) return;
            Show(panel, open);
            toggle.text = (open ? "▼ " : "▶ ") + name;
            PullOutShown(panel, open);
            // The refresh runs only on opening, so the controls are synced each time the panel
            // appears.
            if (open) refresh();
        }

        private static bool PullOutOpen(VisualElement panel) =>
            panel != null && !panel.ClassListContains("hidden");

        /// <summary>Mirrors the last Dev result into a pull-out's result line,
        /// hidden while there is none, and re-places the panel.</summary>
        private void RefreshListPullOut(VisualElement panel, Label result)
        {
            // The result line copies devResult and is hidden while devResult is empty or null.
            if (result != null && result.text != devResult.text)
                result.text = devResult.text;
            if (result != null)
                Show(result, !string.IsNullOrEmpty(devResult.text));
            PlacePullOut(panel, limitHeight: true);
        }

        private void BuildInterfacePanel()
        {
            // The close button goes through InterfacePanelOpen, keeping the toggle text and the
            // open list in step.
            var rows = ListPullOut("Interface", "interface-panel", () => InterfacePanelOpen = false, out interfacePanel, out interfaceScroll);

            PullOutHeading(rows, "Buttons");
            Toggle toggle;
            // Each check writes its preference straight away and marks the HUD dirty. The toggle
            // is kept in a field so the refresh on open can resync it without firing this
            // callback.
            clearButtonsToggle = toggle = Check(rows, "Clear buttons", GlassStyle.Preference, value =>
            {
                GlassStyle.Preference = value;
                dirty = true;
            }, "dev-toggle-row", "dev-label");
            toggle.name = "clear-buttons";
            toggle.parent.tooltip = "Clear buttons: see-through discs, pouch, strip · touch only · off by default · saved here";

            PullOutHeading(rows, "Menus");
            seeThroughMenusToggle = toggle = Check(rows, "See-through menus", GlassStyle.Menus, value =>
            {
                GlassStyle.Menus = value;
                dirty = true;
            }, "dev-toggle-row", "dev-label");
            toggle.name = "see-through-menus-switch";
            toggle.parent.tooltip = "See-through menus: Decorations' green at half · touch only · off by default · saved here";
            // See-through menus can only be changed in the touch layout. This is checked again
            // every time the panel opens.
            toggle.SetEnabled(FlightControls.TouchLayout());

            PullOutHeading(rows, "Debug info");
            extraDebugToggle = toggle = Check(rows, "Show Extra Debug Info", DebugInfo.Preference, value =>
            {
                DebugInfo.Preference = value;
                dirty = true;
            }, "dev-toggle-row", "dev-label");
            toggle.name = "show-extra-debug-info";
            toggle.parent.tooltip = "Show Extra Debug Info: seed capacity, (i) strip, Copy (⌘⇧C) · off by default · saved here";

            PullOutHeading(rows, "Actions");
            realisticShooToggle = toggle = Check(rows, "Realistic Shoo", RealisticShoo.Preference, value =>
            {
                RealisticShoo.Preference = value;
                dirty = true;
            }, "dev-toggle-row", "dev-label");
            toggle.name = "realistic-shoo";
            toggle.parent.tooltip = "Realistic Shoo: revolver, gunshot · animals only run · off by default · saved here";

            PullOutHeading(rows, "Controls");
            fenceLineMarkToggle = toggle = Check(rows, "Fence line mark", FenceLineMark.On, value =>
            {
                FenceLineMark.On = value;
                dirty = true;
            }, "dev-toggle-row", "dev-label");
            toggle.name = "fence-line-mark-switch";
            toggle.parent.tooltip = "The line mark on Fence's rim; the other ways into the fence line work either way";
            toggle.SetEnabled(FlightControls.TouchLayout());

            PullOutHeading(rows, "Typeface");
            var row = Box(rows, "dev-row", "graphics-choice");
            Text(row, "Interface typeface", "dev-label", "graphics-choice-label");
            // The ids and the display names come from the same sequence, so a dropdown index maps
            // straight to an id. An unknown current typeface gives IndexOf -1, which Max turns
            // into the first entry.
            var typefaceIds = UiFonts.Typefaces.Select(face => face.Item1).ToList();
            typefaceChoice = new DropdownField(UiFonts.Typefaces.Select(face => face.Item2).ToList(),
                Mathf.Max(0, typefaceIds.IndexOf(UiFonts.Typeface)));
            typefaceChoice.name = "ui-typeface";
            typefaceChoice.AddToClassList("graphics-dropdown");
            typefaceChoice.tooltip = "Interface typeface: system fonts or one bundled font · system by default · saved here";
            typefaceChoice.RegisterValueChangedCallback(_ =>
            {
                // Clamping maps an index of -1 (no selection) to the first typeface. When
                // SetTypeface returns null, the line names the chosen typeface; otherwise its
                // returned text is shown.
                var id = typefaceIds[Mathf.Clamp(typefaceChoice.index, 0, typefaceIds.Count - 1)];
                devResult.text = UiFonts.SetTypeface(id) ?? "Typeface: " + UiFonts.Name(id) + ".";
                RefreshListPullOut(interfacePanel, interfaceResult);
            });
            row.Add(typefaceChoice);

            PullOutHeading(rows, "Loading screen");
            plainLoadingToggle = toggle = Check(rows, "Plain loading screen", PlainLoadingScreen.Forced, value =>
            {
                PlainLoadingScreen.Forced = value;
                dirty = true;
            }, "dev-toggle-row", "dev-label");
            toggle.name = "plain-loading-screen";
            toggle.parent.tooltip = "Plain loading screen: animals on every load, no picture · off by default · saved here";

            PullOutHeading(rows, "Panels");
            Btn(rows, "Reset panel sizes", ResetPanelScales, "dev-button", "reset-panel-sizes").tooltip =
                "Reset panel sizes: every panel and the Dev bar to normal size";

            PullOutHeading(rows, "Pouch");
            pouchUpgrade = Btn(rows, PouchToggleLabel(false), TogglePouch, "dev-button", "pouch-toggle");
            pouchUpgrade.tooltip = "Pouch: 5 or 10 species, all projects · to 5: slots 6–10 to Other seeds";

            // The result line sits on the panel itself, below the scroll, and stays hidden until
            // there is a Dev result.
            interfaceResult = Text(interfacePanel, "", "sounds-last", "pull-out-result", "hidden");
        }

        public bool InterfacePanelOpen
        {
            get => PullOutOpen(interfacePanel);
            // On opening, each control is resynced from its preference without notifying. The null
            // checks allow for controls that were never built.
            set => ShowListPullOut(interfacePanel, interfaceToggle, "Interface", value, () =>
            {
                clearButtonsToggle?.SetValueWithoutNotify(GlassStyle.Preference);
                seeThroughMenusToggle?.SetValueWithoutNotify(GlassStyle.Menus);
                seeThroughMenusToggle?.SetEnabled(FlightControls.TouchLayout());
                extraDebugToggle?.SetValueWithoutNotify(DebugInfo.Preference);
                realisticShooToggle?.SetValueWithoutNotify(RealisticShoo.Preference);
                fenceLineMarkToggle?.SetValueWithoutNotify(FenceLineMark.On);
                fenceLineMarkToggle?.SetEnabled(FlightControls.TouchLayout());
                typefaceChoice?.SetValueWithoutNotify(UiFonts.Name(UiFonts.Typeface));
                plainLoadingToggle?.SetValueWithoutNotify(PlainLoadingScreen.Forced);
                RefreshListPullOut(interfacePanel, interfaceResult);
            });
        }

        private void BuildResetPanel()
        {
            // The close button goes through ResetPanelOpen, as the Interface panel does through
            // its own setter.
            resetActions = ListPullOut("Reset", "reset-panel", () => ResetPanelOpen = false, out resetPanel, out resetScroll);

            PullOutHeading(resetActions, "This project");
            // The buttons are declared before their lambdas, so each click hands the
            // already-assigned button to its dialog as the opener.
            Button clearPlants = null;
            Button clearFences = null;
            Button resetMap = null;
            clearPlants = Btn(resetActions, "Clear all plants…", () => OpenClearDialog("plants", clearPlants), "dev-button", "clear-plants");
            clearPlants.tooltip = "Clear plants: player and wild, playable area · asks first · buildings, fences, seeds stay";
            clearFences = Btn(resetActions, "Clear all fences…", () => OpenClearDialog("fences", clearFences), "dev-button", "clear-fences");
            clearFences.tooltip = "Clear fences: player fences, playable area · asks first · buildings, plants, seeds stay";
            resetMap = Btn(resetActions, "Reset map to default…", () => OpenResetMap(resetMap), "dev-button", "reset-map");
            resetMap.tooltip = "Reset map: start state, pending changes cancelled · asks first";

            savedDataHeading = PullOutHeading(resetActions, "Saved data");
            clearStoredSeeds = Btn(resetActions, "Clear stored seeds…", () => OpenDataReset("stored-seeds", clearStoredSeeds), "dev-button", "clear-stored-seeds");
            clearStoredSeeds.tooltip = "Clear stored seeds: regional bank · asks first · server keeps a backup";
            clearHistory = Btn(resetActions, "Clear graph history…", () => OpenDataReset(null, clearHistory), "dev-button", "clear-history");
            clearHistory.tooltip = "Clear graph history: project or regional bank · asks first · server keeps a backup";

            PullOutHeading(resetActions, "This device");
            Button resetNewPlayer = null;
            // From this panel no callback is passed, so the result line is only written to
            // devResult.
            resetNewPlayer = Btn(resetActions, "Reset new-player state…", () => AskNewPlayerReset(resetNewPlayer, null), "dev-button", "reset-new-player");
            resetNewPlayer.tooltip = "Reset new-player state: first-time hints and intros return; the tutorials restart";

            resetResult = Text(resetPanel, "", "sounds-last", "pull-out-result", "hidden");
        }

        /// <summary>Asks before resetting the new-player state; in a tutorial
        /// site the changes still waiting for the server are named, as the
        /// reset cancels them.</summary>
        private void AskNewPlayerReset(Button opener, Action<string> done = null)
        {
            // Waiting changes are counted only in a tutorial site. For example, 2 pending session
            // actions plus 1 mass action give 3.
            int waiting = controller.Tutorial != null && SiteMode
                ? (controller.Session?.Pending.Count ?? 0) + MassActions.Waiting
                : 0;
            // With 3 waiting it reads "The 3 changes … are cancelled."; with 1 it reads "The 1
            // change … is cancelled."
            string cancelled = waiting > 0
                ? $" The {waiting} {(waiting == 1 ? "change" : "changes")} still waiting for the server {(waiting == 1 ? "is" : "are")} cancelled."
                : "";
            var dialog = ClearDialog("Reset new-player state and restart the tutorials?",
                "The game goes back to its first run: the planetary view offers the tutorial, and the backyard and Soldera start over at step 1. Other projects do not change." + cancelled,
                opener, out _);
            dialog.Box.AddToClassList("new-player-dialog");
            var actions = Box(dialog.Box, "clear-dialog-actions");
            // Cancel is set as the dialog's focus, ahead of the Reset button.
            dialog.Focus = Btn(actions, RazeCancelLabel, () => CloseDialog(dialog), "clear-dialog-button");
            Btn(actions, "Reset", () =>
            {
                // The dialog closes before the reset runs, and done receives the same result line
                // that goes to devResult.
                CloseDialog(dialog);
                var result = ResetNewPlayerState();
                done?.Invoke(result);
            }, "clear-dialog-button", "clear-dialog-confirm", "reset-new-player-confirm");
            OpenDialog(dialog, Here);
        }

        /// <summary>Forgets every first-time record, intro and tutorial
        /// progress on this device and restarts the tutorials; in a site the
        /// game heads back to its first run.  Returns the result line.</summary>
        public string ResetNewPlayerState()
        {
            string result;
            try
            {
                // The site id is read before anything is forgotten, and only while in site mode.
                string siteId = SiteMode ? controller.Tutorial?.Site.id : null;
                // The reported count is the sum of what each forget call returns.
                int forgotten = controller.ForgetFirstTimeRecords() + bootstrap.Dev.ForgetIntros()
                    + TutorialWelcome.Forget() + TutorialProgress.Forget();
                TechTree.SkillsAsideMemory.Forget();
                controller.ResetToolCards();
                ForgetToolCardState();
                frMissionKnown = false;
                // A restart is always marked. It is cleared only when a connected session restarts
                // the tutorial and the first item of the result is true.
                TutorialProgress.MarkRestart();
                if (siteId != null)
                {
                    if ((controller.Session?.Connected ?? false) && controller.RestartTutorial().Item1)
                        TutorialProgress.ClearRestart(siteId);
                }
                welcomeDecided = false;
                welcomeAt = -1f;
                // In a site, the return to the first run is flagged and timed, and BrandClicked is
                // raised if anything is subscribed.
                if (SiteMode)
                {
                    leavingForFirstRun = true;
                    leavingForFirstRunAt = Time.unscaledTime;
                    if (touchActive) CloseAllPages();
                    BrandClicked?.Invoke();
                }
                dirty = true;
                // With 1 forgotten it reads "(1 record)", otherwise "(N records)".
                result = $"New-player state reset ({forgotten} {(forgotten == 1 ? "record" : "records")}): the first-time hints, intros and the tutorials' welcome show again, and the tutorials start over.";
                UnityEngine.Debug.Log("Dev: " + result);
            }
            catch (Exception error)
            {
                // Any exception becomes the result line in place of the success text. devResult
                // and dirty are then set the same way in both cases.
                result = "Could not reset the new-player state: " + error.Message;
                UnityEngine.Debug.LogError("Dev: " + result);
            }
            devResult.text = result;
            dirty = true;
            return result;
        }
    }
}
