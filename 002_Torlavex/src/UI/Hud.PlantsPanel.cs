/*
 * Runs the Plants pull-out of the HUD, which has two groups. The look group finds the one plant
 * the selection points at and shows its computed look in four bars and sliders. Moving a slider
 * writes a device-only override into FieldHooks.PlantLooks.Override and flags that plant's visual,
 * and lookOverrideId tracks the single plant holding the override. The Trees group sends Dev tree
 * actions and the decay-rate switch through controller.DevAction. It keeps the pending id until
 * TreesDevResolved matches the server's answer, or until RefreshTreesSection gives up after 20 s
 * or a session change. RefreshPlantsPanel is the shared refresh path for both groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// One click-select look control: a small bar that shows the plant's look, and the slider that overrides it.
        /// </summary>
        private sealed class LookRow
        {
            public Label Value;
            public VisualElement Fill;
            public Slider Slider;
            /// <summary>
            /// Last fill fraction written to the bar's width, starting at 0; RefreshLookGroup
            /// restyles the bar only when the new computed value differs from it.
            /// </summary>
            public float FillShown;
        }

        /// <summary>
        /// Builds one row under parent; index picks the name and hint from LookNames and LookHints,
        /// and the caller passes in the slider so it keeps its own field for it.
        /// </summary>
        private LookRow LookControl(VisualElement parent, int index, Slider slider)
        {
            string key = LookNames[index].ToLowerInvariant();
            VisualElement goats = Box(parent, new[] { "goats-control", "look-control", "look-" + key });
            VisualElement top = Box(goats, new[] { "goats-control-top" });
            Text(top, LookNames[index], "goats-label");
            Label value = Text(top, "", "goats-value", "mono");
            VisualElement bar = Box(Box(goats, new[] { "look-bar" }), new[] { "look-bar-fill" });
            slider.AddToClassList("dev-slider");
            slider.AddToClassList("goats-slider");
            slider.name = "look-slider-" + key;
            slider.tooltip = "Override the look this plant draws · this device only, nothing goes to the server";
            slider.RegisterValueChangedCallback((ChangeEvent<float> change) =>
            {
                // Fires only on a real change of value; RefreshLookGroup moves sliders with
                // SetValueWithoutNotify, so its updates never start an override here.
                if (!Mathf.Approximately(change.newValue, change.previousValue)) LookSliderMoved();
            });
            goats.Add(slider);
            Text(goats, LookHints[index], "look-hint");
            return new LookRow { Value = value, Fill = bar, Slider = slider };
        }

        /// <summary>
        /// Whether the Plants section is open.
        /// </summary>
        public bool PlantsPanelOpen
        {
            get => PullOutOpen(plantsPanel);
            // Opening or closing goes through the shared pull-out helper, with RefreshPlantsPanel
            // as this panel's refresh.
            set => ShowListPullOut(plantsPanel, plantsToggle, "Plants", value, RefreshPlantsPanel);
        }

        private void ShowPlantsStatus(string text, bool problem)
        {
            // Does nothing before the panel is built; an empty text hides the line, and problem
            // sets the class that PlantsLinesForTest reads back.
            if (plantsStatus == null) return;
            plantsStatus.text = text;
            plantsStatus.EnableInClassList("gameplay-problem", problem);
            Show(plantsStatus, !string.IsNullOrEmpty(text));
            dirty = true;
        }

        // ------------------------------------------------------ the Plants panel: click-select plant look

        /// <summary>
        /// The plant this panel is about now and why not when there is none: one unambiguous selection, the plant picked
        /// in the hex or the single plant in it.
        /// </summary>
        private (IPlantVisual plant, string id, string why) LookTargetNow()
        {
            // The checks run in this order so that a multi-hex selection is refused before any
            // cell is looked at.
            if (controller == null || bootstrap?.View == null)
                return (null, null, "Select one plant: click its hex, or pick its row in the hex panel");
            if (controller.Selection.Count > 1)
                return (null, null, "Select one hex, then one plant in it");
            SiteData.Cell cell = controller.SelectedCell;
            if (cell == null || controller.Selection.Count == 0)
                return (null, null, "Select one plant: click its hex, or pick its row in the hex panel");
            IReadOnlyCollection<string> held = controller.PlantSelection;
            if (held.Count > 1) return (null, null, "Several plants here: pick one in the field or in the hex panel");
            // A picked plant wins over SelectedResidentId; when neither gives an id, the hex must
            // hold exactly one resident.
            string id = held.Count == 1 ? held.First() : controller.SelectedResidentId;
            if (id == null)
            {
                List<JObject> living = SiteRules.Residents(WorldCells.Hex(controller.World, cell.index));
                if (living.Count == 0) return (null, null, "No plant in this hex");
                if (living.Count > 1) return (null, null, "Several plants here: pick one in the field or in the hex panel");
                // Example: a hex with one resident and nothing picked targets that resident; with
                // two it returns the "Several plants" reason.
                id = (string)living[0]["id"];
            }
            IPlantVisual visual = bootstrap.View.PlantOf(id);
            // The id is still returned when the plant is not drawn, so RefreshLookOverride can
            // compare it with the override's id.
            return visual != null ? (visual, id, null) : (null, id, "This plant is not drawn yet");
        }

        /// <summary>
        /// Drops the look override once its plant is gone or stops being the selection, unless Keep is holding it.
        /// </summary>
        private void RefreshLookOverride()
        {
            if (lookOverrideId == null) return;
            // A plant that is no longer drawn always loses its override, even with Keep on.
            IPlantVisual kept = bootstrap?.View?.PlantOf(lookOverrideId);
            string id = LookTargetNow().id;
            // A missing Keep toggle counts as off.
            if (kept == null || (id != lookOverrideId && lookKeep?.value != true)) ClearLookOverride();
        }

        private void ClearLookOverride()
        {
            if (lookOverrideId == null) return;
            // The flag is cleared on the visual before the id is forgotten; the Override vector
            // itself is left as it was.
            IPlantVisual overridden = bootstrap?.View?.PlantOf(lookOverrideId);
            if (overridden != null) overridden.LookOverridden = false;
            lookOverrideId = null;
            dirty = true;
        }

        private void ResetLookOverride()
        {
            ClearLookOverride();
            // Redrawing right after clearing makes the sliders snap back to the computed look,
            // since they follow it whenever nothing is overridden.
            RefreshLookGroup();
        }

        /// <summary>
        /// A slider moved: overrides the plant (the selected one, or the one Keep is holding).
        /// </summary>
        private void LookSliderMoved()
        {
            (IPlantVisual plant, string id, string why) = LookTargetNow();
            // With no current target, Keep lets the sliders keep driving the plant that already
            // holds the override.
            if (plant == null && lookOverrideId != null && lookKeep.value)
            {
                plant = bootstrap?.View?.PlantOf(lookOverrideId);
                id = lookOverrideId;
            }
            if (plant == null) return;
            // Moving to another plant first clears the old plant's flag, so at most one plant is
            // ever overridden.
            if (lookOverrideId != null && lookOverrideId != id) ClearLookOverride();
            lookOverrideId = id;
            plant.LookOverridden = true;
            // All four sliders are written together, so the vector's components follow the slider
            // order: droop, pale, saturation, gloss.
            FieldHooks.PlantLooks.Override = new Vector4(
                lookDroop.value, lookPale.value, lookSaturation.value, lookGloss.value);
            dirty = true;
        }

        private void RefreshPlantsPanel()
        {
            if (plantsPanel == null) return;
            // Only the Trees group takes this flag; the look group stays usable offline because it
            // never talks to the server.
            bool enabled = controller.DeveloperToolsEnabled && controller.Session?.Connected == true && !datafileBusy && bootstrap.Director?.Traveling != true;
            RefreshTreesSection(enabled);
            RefreshLookGroup();
            RefreshListPullOut(plantsPanel, null);
        }

        private void RefreshLookGroup()
        {
            if (lookTargetLine == null) return;
            (IPlantVisual plant, string id, string why) = LookTargetNow();
            // The held plant is looked up only when the selection gives no plant, which is the
            // case Keep covers.
            IPlantVisual kept = plant == null && lookOverrideId != null ? bootstrap?.View?.PlantOf(lookOverrideId) : null;
            IPlantVisual shown = plant ?? kept;
            string shownId = plant != null ? id : lookOverrideId;
            // The panel overrides the plant under its target line: the selection, or one Keep is holding.
            bool overriding = shown != null && shownId == lookOverrideId;
            SetIfText(lookTargetLine, shown == null
                ? "Plant: none. " + why + "."
                : $"Plant: {SpeciesName(shown.Species)} ({shownId}){(plant == null ? ", deselected, override kept" : "")} · {shown.Look}");
            // With nothing shown, the bars use the values of GrowthLook.None.
            Vector4 computed = FieldHooks.PlantLooks.Values(shown != null ? shown.Look : GrowthLook.None);
            Vector4 shownLook = overriding ? FieldHooks.PlantLooks.Override : computed;
            for (int i = 0; i < lookRows.Length; i++)
            {
                LookRow row = lookRows[i];
                // Example: a computed 0.40 overridden to 0.75 reads "0.40 → 0.75"; without an
                // override only "0.40" shows.
                SetIfText(row.Value, shown == null ? "–" : overriding
                    ? $"{computed[i]:0.00} → {shownLook[i]:0.00}"
                    : $"{computed[i]:0.00}");
                // The bar always shows the computed look, never the override.
                float fill = shown == null ? 0f : computed[i];
                if (!Mathf.Approximately(fill, row.FillShown))
                {
                    row.FillShown = fill;
                    row.Fill.style.width = Length.Percent(fill * 100f);
                }
                // SetEnabled is called only when the state changes.
                if (row.Slider.enabledSelf != (shown != null)) row.Slider.SetEnabled(shown != null);
                // Unless this panel is showing its own override, the sliders follow the computed look.
                if (!overriding && !Mathf.Approximately(row.Slider.value, computed[i])) row.Slider.SetValueWithoutNotify(computed[i]);
            }
            // The state line adds the note about selection changes only while Keep is off.
            SetIfText(lookStateLine, overriding
                ? "Override on: this device only, nothing is sent to the server. Reset returns to the computed look"
                  + (lookKeep.value ? "." : "; so does a change of the selection, unless Keep is on.")
                : shown == null ? "" : "Move a slider to override this plant's look on this device only.");
            // Reset is enabled only while this panel's own override is shown.
            if (lookReset.enabledSelf != overriding) lookReset.SetEnabled(overriding);
        }

        /// <summary>Test: the plants panel's status line and error state.</summary>
        public (string text, bool problem) PlantsLinesForTest => (plantsStatus?.text, plantsStatus?.ClassListContains("gameplay-problem") ?? false);
        /// <summary>Test: the click-select look panel's target line, state line and override plant id.</summary>
        public (string target, string state, string overriding) LookLinesForTest => (lookTargetLine?.text, lookStateLine?.text, lookOverrideId);
        /// <summary>Test: the four look sliders, in look order.</summary>
        public Slider[] LookSlidersForTest => new[] { lookDroop, lookPale, lookSaturation, lookGloss };
        /// <summary>
        /// Test: the look group's Keep toggle and Reset button.
        /// </summary>
        public Toggle LookKeepForTest => lookKeep;
        public Button LookResetForTest => lookReset;
        /// <summary>Test: the Decay rate switch.</summary>
        public Toggle DecayRateToggleForTest => decayRateToggle;

        // --------------------- the Trees group: kill, fell and decay the selected hex's one plant

        /// <summary>The tree the Trees group is about.</summary>
        private struct TreeTarget
        {
            public string cell;
            public JObject plant;
            public bool dead;
            /// <summary>A living map palm or map tree that is not invasive stays.</summary>
            public bool Mapped;

            /// <summary>
            /// Target builds every TreeTarget, and it never marks a dead tree as Mapped.
            /// </summary>
            public TreeTarget(string cell, JObject plant, bool dead, bool mapped)
            {
                this.cell = cell;
                this.plant = plant;
                this.dead = dead;
                Mapped = mapped;
            }
        }

        /// <summary>A Dev tree click waiting on the server's verdict, and what to say about what it did.</summary>
        private sealed class TreePending
        {
            /// <summary>
            /// The DevPendingId of the request, which TreesDevResolved compares against the
            /// answer's id.
            /// </summary>
            public string id;
            public string type;
            public string what;
            public string name;
            public string species;
            /// <summary>
            /// Decay class before the click: the log's class, 6 for a standing trunk, and 0 for a
            /// living or not-yet-fallen tree.
            /// </summary>
            public int fromClass;
            /// <summary>Whether the log leaves a stump when it goes.</summary>
            public bool leavesTrunk;
            /// <summary>
            /// The session the request went out on; if the controller's session changes,
            /// RefreshTreesSection drops the wait.
            /// </summary>
            public WorldSession session;
            /// <summary>
            /// Realtime send stamp behind the 20 s no-answer timeout.
            /// </summary>
            public float sentAt;
        }

        private void BuildTreesSection(VisualElement rows)
        {
            PullOutHeading(rows, "Trees");
            // The switch starts from the world's rate at build time, and changes go to
            // SendDecayRate.
            decayRateToggle = Check(rows, "Decay Rate ×10", FallenTrees.WorldDecayRate(controller?.World) == 10L, SendDecayRate, "dev-toggle-row", "dev-label");
            decayRateToggle.name = "decay-rate-x10";
            decayRateToggle.parent.tooltip = "Decay Rate ×10: dead trees go bare, fall and decay 10× faster · whole world";
            treeTargetLine = Text(rows, "", "gameplay-line", "plants-tree-target");
            treeKill = Btn(rows, "Kill tree", () => SendTreeAction("debug.tree.kill", "Kill tree"), "dev-button", "plants-tree", "plants-tree-kill");
            treeFell = Btn(rows, "Fell now", () => SendTreeAction("debug.tree.fell", "Fell now"), "dev-button", "plants-tree", "plants-tree-fell");
            treeDecay = Btn(rows, "Advance decay one class", () => SendTreeAction("debug.tree.decay", "Advance decay"), "dev-button", "plants-tree", "plants-tree-decay");
            // Only these three go into treeButtons; the pueo button is built and refreshed on its
            // own.
            treeButtons.AddRange(new[] { treeKill, treeFell, treeDecay });
            pueoPerch = Btn(rows, "Pueo perch now", PueoPerchNow, "dev-button", "plants-tree", "plants-tree-pueo-perch");
        }

        /// <summary>What the Pueo perch now button needs, or null when a tree at least 3 m tall exists among the loaded cells.</summary>
        private string PueoProblem()
        {
            ILivingWorld living = bootstrap.Living;
            // No wildlife build yet is treated as still loading.
            if (living == null || living.WildlifeBuilds == 0) return "The wildlife is still loading";
            return living.PueoTrees.Count > 0 ? null : "Needs a tree at least 3 m tall";
        }

        private void PueoPerchNow()
        {
            string problem = PueoProblem();
            // Even with no problem found, PueoPerchNow may return nothing, and the message then
            // falls back to the tree-height reason.
            if (problem != null || bootstrap.Living.PueoPerchNow() is not { } perch)
            {
                ShowPlantsStatus("Pueo perch now: not started. " + (problem ?? "Needs a tree at least 3 m tall") + ".", true);
                return;
            }
            (PlantIndex.Plant tree, float distance) = perch;
            // The camera glides to the chosen tree's X and Z.
            bootstrap.CameraController?.GlideTo(new Vector2(tree.WorldX, tree.WorldZ));
            ShowPlantsStatus("Pueo perch now: the pueo flies to the tree nearest the view, the " + SpeciesName(tree.Species) + " ("
                + tree.Id + ", " + distance.ToString("0.0") + " m) in hex " + tree.Hex + ", and sits " + bootstrap.Dev.PueoDevSit.ToString("0") + " s.", false);
        }

        /// <summary>The Decay rate switch: sends the rate to the server, the switch showing the old rate until its answer comes back.</summary>
        private void SendDecayRate(bool on)
        {
            // This is the value the switch should show: the rate still awaiting an answer, or else
            // the world's rate.
            bool shown = (decayRateWanted ?? FallenTrees.WorldDecayRate(controller.World)) == 10L;
            // A click while the row is disabled or while a request is pending is undone, and
            // nothing is sent.
            if (!decayRateToggle.enabledInHierarchy || decayRateWanted != null) { decayRateToggle.SetValueWithoutNotify(shown); return; }
            long rate = on ? 10L : 1L;
            // When the world already has this rate, the switch already agrees with it, so nothing
            // is sent.
            if (rate == FallenTrees.WorldDecayRate(controller.World)) return;   // already what is wanted
            controller.DevAction(new JObject { ["type"] = "debug.tree.decayRate", ["rate"] = rate });
            // DevAction leaving no pending id means nothing went out, so the switch is put back.
            if (controller.DevPendingId == null) { decayRateToggle.SetValueWithoutNotify(shown); ShowPlantsStatus("Decay Rate ×10: not sent. " + DevResultText, true); return; }
            // While the request is pending, RefreshTreesSection shows this rate. Example: with the
            // world at 1 and the switch turned on, it shows on until the answer. A refusal clears
            // decayRateWanted, so the next refresh shows 1 again.
            decayRateWanted = rate;
            decayRateWantedId = controller.DevPendingId;
            decayRateWantedAt = Time.realtimeSinceStartup;
            ShowPlantsStatus("Decay Rate ×10 " + (on ? "on" : "off") + ": sent. Waiting for the server…", false);
            dirty = true;
        }

        /// <summary>Mapping keeps a living map palm or map tree that is not invasive.</summary>
        private bool KeptMapTree(JObject plant) => (bool?)plant?["preExisting"] == true
            && !FallenTrees.MappedCanDie(plant, SoilValue.StatusOf(controller.Catalog, (string)plant["species"], controller.Site?.Region ?? "hawaii"));

        /// <summary>
        /// Mapped is computed only for living trees.
        /// </summary>
        private TreeTarget Target(string cell, JObject plant, bool dead) => new TreeTarget(cell, plant, dead, !dead && KeptMapTree(plant));

        /// <summary>
        /// The one tree this group is about and why not when there is none: the picked tree, the hex's one dead tree,
        /// or its single living tree.
        /// </summary>
        private (TreeTarget? target, string why) TreeTargetNow()
        {
            SiteData.Cell cell = controller.SelectedCell;
            if (controller.Selection.Count > 1) return (null, "Select one hex, then one tree in it");
            if (cell == null || controller.Selection.Count == 0) return (null, "Select one tree: click it in the field or pick its row in the hex panel");
            JToken hex = WorldCells.Hex(controller.World, cell.index);
            // Living trees are this hex's entries of kind "tree".
            List<JObject> living = SiteRules.Entries(hex).Where(e => e.Item1 == "tree").Select(e => e.Item2).ToList();
            // Sorting by id with ordinal comparison makes dead[0] a stable choice.
            List<JObject> dead = FallenTrees.DeadTrees(hex).OrderBy(p => (string)p["id"], StringComparer.Ordinal).ToList();
            // Only picked ids that are trees in this hex count, so a picked non-tree plant is
            // ignored here.
            List<string> held = controller.PlantSelection.Where(id => living.Any(p => (string)p["id"] == id) || dead.Any(p => (string)p["id"] == id)).ToList();
            if (held.Count > 1) return (null, "Several trees here: pick one in the field or in the hex panel");
            string id = held.FirstOrDefault() ?? controller.SelectedResidentId;
            JObject chosenLiving = living.FirstOrDefault(p => (string)p["id"] == id);
            if (chosenLiving != null) return (Target(cell.index, chosenLiving, false), null);
            JObject chosenDead = dead.FirstOrDefault(p => (string)p["id"] == id);
            if (chosenDead != null) return (Target(cell.index, chosenDead, true), null);
            // With no matching pick, a dead tree comes before the living ones. Example: two living
            // trees and one dead tree target the dead one.
            if (dead.Count > 0) return (Target(cell.index, dead[0], true), null);
            if (living.Count == 1) return (Target(cell.index, living[0], false), null);
            if (living.Count == 0) return (null, "No tree in this hex");
            // With several living trees and none picked, the reason explains the case where every
            // one of them is a kept map tree.
            return (null, living.All(KeptMapTree)
                ? "Map palms and map trees that are not invasive stay · map kiawe can die and fall"
                : "Several trees here: pick one in the field or in the hex panel");
        }

        /// <summary>Sends one Dev tree action for the one hex.</summary>
        private void SendTreeAction(string type, string what)
        {
            (TreeTarget? chosen, string why) = TreeTargetNow();
            if (chosen == null) { ShowPlantsStatus(what + ": not sent. " + why + ".", true); return; }
            TreeTarget target = chosen.Value;
            string species = (string)target.plant["species"];
            string name = SpeciesName(species);
            FallenTrees.Phase? phase = target.dead ? Phase(target) : null;
            // The starting class comes from the dead tree's phase: for a log it is the class at
            // the world's rule time, for a trunk it is 6, and otherwise it is 0.
            int from = phase == FallenTrees.Phase.Log
                ? FallenTrees.ClassAt(TimesOf(target.plant), FallenTrees.RuleTime(controller.World))
                : phase == FallenTrees.Phase.Trunk ? 6 : 0;
            controller.DevAction(new JObject { ["type"] = type, ["cell"] = target.cell, ["plantId"] = (string)target.plant["id"] });
            // Nothing went out, so no wait is recorded.
            if (controller.DevPendingId == null) { ShowPlantsStatus(what + ": not sent. " + DevResultText, true); return; }
            treePending = new TreePending
            {
                id = controller.DevPendingId, type = type, what = what, name = name, species = species,
                fromClass = from, leavesTrunk = target.dead && FallenTrees.LeavesTrunk(target.plant), session = controller.Session, sentAt = Time.realtimeSinceStartup,
            };
            ShowPlantsStatus(what + ": sent for " + name + ". Waiting for the server…", false);
            dirty = true;
        }

        /// <summary>The fallen trees Dev buttons: the server said yes or no, and what to say about it.</summary>
        private void TreesDevResolved(string id, bool accepted, string reason)
        {
            // An answer to the decay-rate request is matched first, and it never touches
            // treePending.
            if (decayRateWantedId != null && id == decayRateWantedId)
            {
                bool on = decayRateWanted == 10L;
                decayRateWanted = null;
                decayRateWantedId = null;
                if (!accepted) ShowPlantsStatus("Decay Rate ×10 " + (on ? "on" : "off") + ": not done. " + GameText.DevProblem(reason), true);
                else ShowPlantsStatus(on
                    ? "Decay Rate ×10 is on: dead trees in this world age 10 times faster (a dying tree goes bare in " + Duration(18000L) + ")."
                    : "Decay Rate ×10 is off: dead trees age at the natural rate.", false);
                dirty = true;
                return;
            }
            TreePending pending = treePending;
            // Answers to other ids are ignored here, and treePending stays as it is.
            if (pending == null || id != pending.id) return;
            treePending = null;
            if (accepted) ShowPlantsStatus(TreeDone(pending), false);
            else ShowPlantsStatus(pending.what + ": not done. " + GameText.DevProblem(reason), true);
        }

        /// <summary>What the server did with the click, from the kind of tree it was.</summary>
        private string TreeDone(TreePending pending)
        {
            switch (pending.type)
            {
                case "debug.tree.kill":
                    // The times are worked out here with start time 0 and the world's current
                    // rate, so the durations in the message match that rate.
                    FallenTrees.Times times = FallenTrees.TimesOf(pending.species, 0L, controller.Site?.siteId, FallenTrees.WorldDecayRate(controller.World), false);
                    return pending.name + " killed: it dies over " + Duration(times.BareAt) + " and stands bare. If you planted it, it stays until a raze: a small plant stands, and a big tree falls " + Duration(times.FallAt - times.BareAt) + " later and its log stays. Other plants fall " + Duration(times.FallAt - times.BareAt) + " later. “Fell now” drops it at once.";
                case "debug.tree.fell":
                    return pending.name + " felled: it falls now.";
                default:
                    // A stump (class 6) is removed by decay.
                    if (pending.fromClass >= 6) return pending.name + " stump: gone.";
                    // Classes below 5 name the next class. Example: fromClass 2 gives
                    // ClassNames[3], and fromClass 0 is raised to index 1.
                    if (pending.fromClass < 5) return pending.name + " log: decay class " + ClassNames[Math.Max(1, pending.fromClass + 1)] + ".";
                    // A class 5 log either becomes a stump or goes, depending on leavesTrunk.
                    return pending.leavesTrunk ? pending.name + " log: a stump, for good." : pending.name + " log: gone.";
            }
        }

        private static string Duration(long ms)
        {
            // From 90 s up the value is given in minutes, and it is marked "about" when not whole.
            // Examples: 180000 gives "3 minutes", and 100000 (1.67) gives "about 2 minutes".
            if (ms >= 90000) return ms % 60000 == 0 ? string.Format("{0:N0} minutes", ms / 60000) : string.Format("about {0:N0} minutes", Math.Round(ms / 60000.0));
            // Below 90 s it rounds up to whole seconds with a minimum of 1. Examples: 18000 gives
            // "18 seconds", and 0 gives "1 seconds".
            return string.Format("{0:N0} seconds", Math.Max(1L, (ms + 999) / 1000));
        }

        /// <summary>The Trees group's rows for the selection, refreshed with the Plants panel.</summary>
        private void RefreshTreesSection(bool enabled)
        {
            if (treeTargetLine == null) return;
            TreePending pending = treePending;
            // A wait ends without an answer after 20 s of realtime, or as soon as the session is
            // no longer the one it was sent on.
            if (pending != null && (pending.session != controller.Session || Time.realtimeSinceStartup - pending.sentAt > 20f))
            {
                treePending = null;
                ShowPlantsStatus(pending.what + ": no answer from the server. Look at the tree line above before trying again.", true);
            }
            // The decay-rate wait has the same 20 s limit but no session check.
            if (decayRateWanted != null && Time.realtimeSinceStartup - decayRateWantedAt > 20f)
            {
                decayRateWanted = null;
                decayRateWantedId = null;
                ShowPlantsStatus("Decay Rate ×10: no answer from the server. The switch shows the world's rate.", true);
            }
            // The switch keeps showing the pending rate until its answer or its timeout.
            bool rate10 = (decayRateWanted ?? FallenTrees.WorldDecayRate(controller.World)) == 10L;
            if (decayRateToggle.value != rate10) decayRateToggle.SetValueWithoutNotify(rate10);
            // Enabling goes on the switch's parent row, the same element that carries the tooltip.
            if (decayRateToggle.parent.enabledSelf != enabled) decayRateToggle.parent.SetEnabled(enabled);
            (TreeTarget? target, string why) = TreeTargetNow();
            SetIfText(treeTargetLine, TreeLine(target, why));
            string killWhy = null, fellWhy = null, decayWhy = null;
            // Reasons are checked in priority order: not enabled, then a pending request, then no
            // target, then a kept map tree, then the tree's phase.
            if (!enabled) killWhy = fellWhy = decayWhy = "Needs a connected world with Dev actions on";
            else if (treePending != null) killWhy = fellWhy = decayWhy = "Waiting for the server's answer";
            else if (target == null) killWhy = fellWhy = decayWhy = why;
            else if (target.Value.Mapped) killWhy = fellWhy = decayWhy = "Map palms and map trees that are not invasive stay · map kiawe can die and fall";
            else
            {
                FallenTrees.Phase? phase = target.Value.dead ? Phase(target.Value) : null;
                // A null phase is a living tree, which can be killed or felled but not decayed.
                switch (phase)
                {
                    case FallenTrees.Phase.Dying: case FallenTrees.Phase.Snag: killWhy = "Already dead · “Fell now” drops it at once"; decayWhy = "Only a log decays · “Fell now” first"; break;
                    case FallenTrees.Phase.Log: case FallenTrees.Phase.Trunk: killWhy = fellWhy = "Already down · “Advance decay” ages the log, then takes the stump"; break;
                    case null: decayWhy = "Only a log decays · “Fell now” first"; break;
                    default: killWhy = fellWhy = decayWhy = "No tree in this hex"; break;
                }
            }
            // The kill tooltip follows the world's current rate, not a rate that is still pending.
            SetTreeButton(treeKill, killWhy, FallenTrees.WorldDecayRate(controller?.World) == 10L
                ? "Kill: leaves turn and drop over 18 s (Decay Rate ×10), then a bare snag until it falls"
                : "Kill: leaves turn and drop over 3 min, then a bare snag until it falls");
            SetTreeButton(treeFell, fellWhy, "Fell: the tree falls now");
            SetTreeButton(treeDecay, decayWhy, "Advance decay: the log ages one class · a class V log goes or leaves a stump");
            // The pueo button's reason comes only from PueoProblem and ignores the enabled flag
            // and any pending tree request.
            SetTreeButton(pueoPerch, PueoProblem(), "Pueo perch now: the pueo flies to the tree nearest the view and sits 30 s");
        }
    }
}
