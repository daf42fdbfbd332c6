/*
 * Turns the current site, its view model and a selection source into one SelectView snapshot,
 * which is built afresh on each call. Build fills the counts first and then the plant rows and
 * collect totals, because the title, the Collect button's problem and the line under the verbs all
 * read those fields afterwards. The local helpers AddVerb and AddCost append verb buttons in a
 * fixed order and then annotate them, and later steps reach the button just added by taking the
 * last element of Verbs. The pointer label and the line are worked out last, from the finished
 * view and the source's timestamps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Tutorials;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using Ribbons = Torlavex.Play.Ribbons;

namespace Torlavex.Presentation
{
    /// <summary>
    /// What the shell draws when something is selected: the title, the rows, the counts,
    /// the verb buttons with their labels, keys, costs and tooltips, the brush and
    /// fence-line state, the pointer, and the line under the verbs - a preview, the
    /// result of the last action, or a hint. Built once a frame from a site, its view
    /// model and a selection source.
    /// </summary>
    public sealed class SelectView
    {
        /// <summary>
        /// Build sets this to true, so a view that is only default-constructed leaves it false.
        /// </summary>
        public bool Active;

        // Counts.
        public int Hexes, Poor, Goats, Cows, FencePosts, PlantCount;
        /// <summary>
        /// Copied from the tally's CollectSeeds, which the debug strip presents as ripe seeds after
        /// the collect filter.
        /// </summary>
        public int SelectionCollectSeeds;
        /// <summary>
        /// Comes from the site's tutorial and is false when there is none. In multi-hex rows, this
        /// gate makes planted species with no seeds read "no seeds yet".
        /// </summary>
        public bool SeedsGated;

        // The line under the verbs, and the brush and path state.
        public string Line;
        /// <summary>
        /// BuildLine sets this to one of "preview", "problem", "result", "summary" or "hint". Build
        /// then clears Line whenever the kind is "hint".
        /// </summary>
        public string LineKind;
        public bool BrushSelect;
        public bool PathActive;
        /// <summary>
        /// The number of hexes one brush stroke covers. It is looked up in HexSelection.BrushHexes
        /// with the verb brush's size index while a verb brush is on, and with the selection
        /// brush's index otherwise.
        /// </summary>
        public int BrushHexes;
        /// <summary>
        /// The per-unit fertilizer amount, formatted by Materials.Tenths. It is null when the
        /// source reports no rate for Fertilize.
        /// </summary>
        public string FertilizeEach;
        /// <summary>
        /// The display name of the verb brush that is on, or null when none is on. BuildPointer and
        /// BuildLine both test it for null.
        /// </summary>
        public string ActiveBrush;

        // A row for every plant or kind of plant in the hexes, and the collect
        // button's tooltip.
        public List<PlantRowView> PlantRows = new List<PlantRowView>();
        /// <summary>
        /// True when the focused thing names the title. In that case HexSuffix is never filled.
        /// </summary>
        public bool FocusOverridesHexTitle;
        /// <summary>
        /// The fence marker and the hex's labels, joined with " · ". It is null when neither
        /// applies.
        /// </summary>
        public string HexSuffix;
        public bool PlantRowsAreSpecies;
        /// <summary>
        /// PlantsPicked counts the picked rows. The collect counts for picks are only filled when
        /// something is picked and stay zero otherwise.
        /// </summary>
        public int PlantsPicked, CollectSkippedPicks, CollectPickedTargets;
        /// <summary>
        /// The seeds a collect would take. It stays null until BuildPlantRows reaches its collect
        /// step, which it skips when no hex is selected, so the Collect button then reads as having
        /// nothing to take.
        /// </summary>
        public int? CollectCount;
        /// <summary>
        /// The ripe seeds held by the same targets. Previews use it as the "of" figure.
        /// </summary>
        public int? CollectHeldCount;
        /// <summary>
        /// Lines for each species, then notes about the fraction and the filter, joined with
        /// newlines. It is null when there are no lines.
        /// </summary>
        public string CollectTooltip;

        // The rows' keys, texts and selection, joined: it changes when any row does.
        public string RowsKey;
        /// <summary>
        /// Build chooses the title in this order of preference: the focus, the selected animal,
        /// "Nothing selected", an all-fence selection, and finally a hex count with poor soil and
        /// labels.
        /// </summary>
        public string Title;
        /// <summary>
        /// All three debug-strip strings stay null unless debug info is shown and at least one hex
        /// is selected.
        /// </summary>
        public string DebugId;
        public string DebugDetails;
        public string DebugTooltip;
        /// <summary>
        /// True when Deselect has something to clear: hexes, an animal, a focus, the selection
        /// brush or a verb brush.
        /// </summary>
        public bool CanClear;
        /// <summary>
        /// Each entry holds a mode, its label and whether it is the mode now in use. The list is
        /// filled only when the source has both a current mode and a start.
        /// </summary>
        public List<(SimilarMode, string, bool)> SimilarModes = new List<(SimilarMode, string, bool)>();
        // The verb buttons, and what each of them does to what is selected.
        public List<VerbView> Verbs = new List<VerbView>();

        // The focused thing's own actions - each with its label, keyboard key, and
        // whether it is armed.
        public List<FocusItemView> FocusItems = new List<FocusItemView>();
        /// <summary>
        /// Starts at every brush size, and Build overwrites it with the source's value.
        /// </summary>
        public int BrushSizesOpen = HexSelection.BrushHexes.Length;
        public bool AddHexesOpen = true;
        /// <summary>
        /// An index into HexSelection.BrushHexes, chosen the same way as for BrushHexes.
        /// </summary>
        public int BrushSizeIndex;

        // The selected animal, and the one the camera follows.
        public string Animal;
        /// <summary>
        /// The name of the animal the camera follows. A non-null value marks the Follow button as
        /// active.
        /// </summary>
        public string Following;

        // What follows the pointer across the land.
        public string PointerLabel;
        /// <summary>
        /// Set to "move" while a tree is held and to "path" while a fence line is being drawn.
        /// Otherwise it is left null.
        /// </summary>
        public string Mode;
        /// <summary>
        /// The number of corners placed and legs built on the fence line. These are filled only in
        /// "path" mode.
        /// </summary>
        public int PathCorners, PathLegs;
        /// <summary>
        /// BuildPointer sets this to "default", "hand", "move" or "crosshair".
        /// </summary>
        public string Cursor = "default";

        // The selection box and the latest hint.
        public System.Nullable<Rect> Box;
        public string Hint;
        /// <summary>
        /// Seconds since the source's hint time, measured on the unscaled clock so that time
        /// scaling does not slow it.
        /// </summary>
        public float HintAge;

        /// <summary>How long the last action's own line outlasts an unchanged selection.</summary>
        public const float ResultSeconds = 8f;

        /// <summary>
        /// Fills a new view in dependency order. The tally is updated before anything reads it.
        /// Plant rows come before the title and the Collect button, which read PlantsPicked and
        /// CollectCount. All verbs are added before the key swap, the pointer and the line, which
        /// read the finished list.
        /// </summary>
        public static SelectView Build(SiteViewModel model, ISiteSource site, ISelectionSource source)
        {
            var view = new SelectView { Active = true };
            var world = site.World;
            var catalog = site.Catalog;
            var tally = source.Tally;
            // Worked out once and passed both to the tally and to BuildPlantRows, so the counts
            // and the tooltip use the same share.
            var collectFraction = CollectFractionBp(
                world, site.Site, source.CollectAll);
            // Every count read below comes from this call, which also receives the selection
            // version and the collect filter.
            tally.Update(world, site.Site, catalog, source.Selection,
                source.SelectionVersion, model.CollectFilter, collectFraction);
            view.Hexes = tally.Hexes;
            view.Poor = tally.Poor;
            view.FencePosts = tally.FencePosts;
            // Sums the counts of every kind key, wild kinds included. The debug strip's plant
            // count leaves the "wild:" keys out.
            var plantCount = 0;
            foreach (var kind in tally.Kinds.Values)
            {
                plantCount += kind.Count;
            }
            view.PlantCount = plantCount;
            view.SelectionCollectSeeds = tally.CollectSeeds;
            view.SeedsGated = Tutorial.Of(site.Site, site.World)?.SeedsGated ?? false;
            (view.Goats, view.Cows) = site.AnimalsIn(source.Selection);
            // This must run before the title and the verbs. It sets PlantsPicked, CollectCount,
            // CollectSkippedPicks and CollectTooltip, which the Collect button and BuildLine read.
            BuildPlantRows(view, model, site, source, collectFraction);
            (view.DebugId, view.DebugDetails, view.DebugTooltip) = BuildDebugStrip(view, model, tally);

            // The patterns both test for null and bind the values. If either value is missing, the
            // list stays empty.
            if (source.CurrentSimilar is { } current && source.SimilarStart is { } start)
            {
                foreach (var mode in source.SimilarModes(start))
                {
                    view.SimilarModes.Add((mode, source.SimilarLabel(mode, start), mode == current));
                }
            }
            view.Animal = source.SelectedAnimalName;
            view.Following = source.FollowingName;
            var focus = source.Focus;
            var onPost = focus?.Kind == "post";
            // The focus always names the title for animals and ambient things. For any other focus
            // it does so only when exactly one hex is selected.
            var focusTitle = focus != null
                && (focus.Kind == "animals" || focus.Kind == "ambient" || view.Hexes == 1);
            // Means two or more hexes that are all fence posts. A single post hex does not count,
            // so it keeps the ordinary hex title.
            var fenceHexes = view.Hexes > 1 && view.FencePosts == view.Hexes;
            List<string> labels = null;
            // Labels are used only when the view model's selected hex is the one and only hex in
            // the source's selection. This stops a model hex that no longer matches from labelling
            // a different selection.
            if (view.Hexes == 1 && model.Selection is { } hexView
                && hexView.Labels != null && hexView.Labels.Count > 0
                && source.Selection.Count == 1 && source.Selection.Contains(hexView.Index))
            {
                labels = hexView.Labels;
            }
            view.FocusOverridesHexTitle = focusTitle;
            if (!focusTitle && view.Hexes > 0)
            {
                var suffix = new List<string>();
                if (fenceHexes)
                {
                    suffix.Add("fence");
                }
                if (labels != null)
                {
                    suffix.AddRange(labels);
                }
                view.HexSuffix = suffix.Count > 0 ? string.Join(" · ", suffix) : null;
            }
            // Example: with 3 hexes, 1 poor, no labels, no focus and no animal, the title is
            // SiteRules.Count(3) and "hexes", then " · ", SiteRules.Count(1) and "poor soil". A
            // single hex with labels adds them after a further " · ".
            view.Title = focusTitle ? source.FocusTitle()
                : view.Animal != null ? Capital(view.Animal)
                : view.Hexes == 0 ? "Nothing selected"
                : fenceHexes ? SiteRules.Count(view.Hexes) + " fence hexes"
                : SiteRules.Count(view.Hexes) + " " + (view.Hexes == 1 ? "hex" : "hexes")
                    + (view.Poor > 0 ? " · " + SiteRules.Count(view.Poor) + " poor soil" : "")
                    + (labels != null ? " · " + string.Join(" · ", labels) : "");
            view.CanClear = view.Hexes > 0 || view.Animal != null || focus != null
                || source.BrushSelect || source.ActiveBrush.HasValue;

            // An entry is armed when its verb equals the focus's armed verb. With no focus, no
            // entry is armed.
            foreach (var (focusVerb, focusLabel, focusKey, focusEnabled) in source.FocusVerbs())
            {
                view.FocusItems.Add(new FocusItemView
                {
                    Verb = focusVerb,
                    Label = focusLabel,
                    Key = focusKey,
                    Enabled = focusEnabled,
                    Armed = focus != null && focus.Armed == focusVerb
                });
            }

            // selected gates most verbs. tool lets the pouch slots and the four brush-capable
            // verbs work even with nothing selected.
            var selected = view.Hexes > 0;
            var tool = source.BrushVerbIsTool;
            // Adds one Plant button per pouch slot, in pouch order, before the fixed verbs, so the
            // fixed verbs come after all the slots.
            foreach (var slot in model.Pouch)
            {
                // A slot is enabled only when it has a species and at least one seed. It is active
                // only while the plant brush is on and the slot's species is the site's current
                // species. An empty slot gets the "Empty" label and a fixed tooltip.
                view.Verbs.Add(new VerbView
                {
                    Verb = Verb.Plant,
                    Slot = slot.Index,
                    Key = source.ShortcutHint(SiteController.VerbShortcutId(Verb.Plant, slot.Index)) ?? "",
                    Species = slot.Species,
                    Label = slot.Species == null ? "Empty" : slot.Name,
                    Enabled = (selected || tool) && slot.Species != null && slot.Seeds > 0,
                    Active = source.ActiveBrush == Verb.Plant
                        && slot.Species != null && slot.Species == site.Species,
                    Tooltip = slot.Species == null
                        ? "Empty pouch · All seeds: choose a species"
                        : tool
                            ? Tips.PlantTool(slot.Name, slot.Seeds)
                            : Tips.PlantSelection(slot.Name, slot.Seeds, Hud.PouchKeyLabel(slot.Index))
                });
            }

            var fenceAround = source.FenceVerb == Verb.FenceAround;
            var mends = source.FenceMendCount;
            // The label becomes "Done" while a fence line is being drawn in line mode. Because &&
            // binds tighter than ||, the button is enabled when there are mends, always in line
            // mode, or in around mode only with a selection whose FenceAround plan has no problem.
            AddVerb(Verb.Fence, !fenceAround && source.PathActive ? "Done" : "Fence",
                mends > 0 ? Tips.FenceMend(mends, source.FenceAroundOpen)
                : fenceAround ? "Fence around (F): selected hexes · Shift+F: fence line · keeps existing lines"
                : source.PathActive ? "Fencing: click each corner · “Done” or Esc: end"
                : onPost ? "Fence (F): start fencing from this post"
                : view.Hexes == 1 ? "Fence (F): start fencing here, then click each corner"
                : view.Hexes == 0 && source.FenceAroundOpen
                    ? "Fence around (F): select hexes to fence around them · Shift+F: fence line"
                : "Fence (F): select a hex to start fencing",
                mends > 0 || (!fenceAround
                    || selected && source.PlanVerb(Verb.FenceAround, -1).Problem == null),
                !fenceAround && source.PathActive);
            // Indexes the last button, which is the Fence button just added.
            // FenceEntry.ShowsAround decides between the two icon names.
            view.Verbs[view.Verbs.Count - 1].Icon = FenceEntry.ShowsAround(source.FenceVerb,
                view.Hexes, source.PathActive, source.FenceAroundOpen) ? "fence-around" : "fence-line";
            // While mends are pending, the unit words change to broken segments, so the effect
            // counts what would be mended rather than new lines.
            AddCost(view.Verbs[view.Verbs.Count - 1], "wood",
                mends > 0 ? "broken segment" : "line",
                mends > 0 ? "broken segments" : "lines");

            AddVerb(Verb.Fertilize, "Fertilize", "Fertilize (G): selected hexes · Shift+G: brush",
                selected && source.PlanVerb(Verb.Fertilize, -1).Problem == null,
                source.ActiveBrush == Verb.Fertilize);
            AddCost(view.Verbs[view.Verbs.Count - 1], "fertilizer", "hex", "hexes");

            // "is not > 0" holds when CollectCount is null or at most zero. With nothing to take,
            // the message depends on picks: if the filter skipped every pick, the filter message
            // is used; otherwise the picks have no ripe seeds; without picks, the hexes have none.
            // With seeds to take, a missing bank is the only remaining problem.
            var collectProblem = view.CollectCount is not > 0
                ? view.PlantsPicked > 0
                    ? view.CollectSkippedPicks >= view.PlantsPicked
                        ? SiteController.CollectFilterSkipsPicks(view.CollectSkippedPicks)
                        : "The picked plants have no ripe seeds yet."
                    : "No ripe seeds here yet."
                : !site.BankAvailable ? GameText.Problem("Server unavailable") : null;
            // The reason is passed only when something is selected. Without a selection, AddVerb
            // falls back to the Collect plan's own problem.
            AddVerb(Verb.Collect, "Collect", view.CollectTooltip,
                selected && collectProblem == null,
                source.ActiveBrush == Verb.Collect,
                selected ? collectProblem : null);

            AddVerb(Verb.Raze, "Raze",
                source.RazeInvasiveAtOnce ? "Raze (R): invasive plants, at once"
                : view.PlantsPicked > 0
                    ? source.RazeSkipsConfirmation
                        ? "Raze (R): picked plants by filter, at once (“Skip confirmation” is on)"
                        : "Raze (R): picked plants, by filter · R again: confirm · Shift+R: now"
                    : source.RazeSkipsConfirmation
                        ? "Raze (R): by raze filter, at once (“Skip confirmation” is on)"
                        : "Raze (R): by raze filter · R again: confirm · Shift+R: now",
                selected && source.PlanVerb(Verb.Raze, -1).Problem == null,
                source.ActiveBrush == Verb.Raze);
            // Shows the raze gain only when the button is still enabled after AddVerb's tool and
            // job overrides, and only when the gain text is non-empty. The gain goes into Effect
            // and onto an extra tooltip line.
            if (selected && view.Verbs[view.Verbs.Count - 1].Enabled
                && source.RazeEffect() is { } gain && gain.Text.Length > 0)
            {
                var raze = view.Verbs[view.Verbs.Count - 1];
                raze.Effect = gain.Text;
                raze.Gain = gain;
                raze.Tooltip = raze.Tooltip + "\n" + Tips.RazeGives(gain.Text);
            }

            // Shoo acts on the single selected animal only when no hexes are selected and the
            // focus kind is "animals". Otherwise it acts on the goats and cows in the selected
            // hexes.
            var shooAnimal = view.Animal != null && view.Hexes == 0 && focus?.Kind == "animals";
            // The reason text is shown only if the button ends up disabled. A selected animal that
            // cannot be shooed gets its own message, and a hex selection without goats or cows
            // gets another.
            AddVerb(Verb.Shoo, "Shoo",
                shooAnimal ? Tips.ShooAnimal(view.Animal) : "Shoo (H): goats and cows in selection",
                shooAnimal || selected && view.Goats + view.Cows > 0,
                source.ActiveBrush == Verb.Shoo,
                view.Animal != null && !shooAnimal ? "Shoo only works on goats and cows."
                : selected ? "No goats or cows here." : null);
            view.Verbs[view.Verbs.Count - 1].Icon = RealisticShoo.ShooIcon;

            // Needs exactly one hex whose view-model entry has a movable tree id. The button is
            // never active here, because the move state appears through Mode.
            AddVerb(Verb.Move, "Move", "Move (M): planted tree · drag, then Confirm",
                view.Hexes == 1 && model.Selection?.MovableTreeId != null, false,
                "Click a tree you planted, then “Move”.");

            // Enabled by either the selected animal or an animal in the hex that can be followed.
            // It shows as active while the camera follows anything.
            var hexAnimal = source.HexAnimalToFollow();
            AddVerb(Verb.Follow, "Follow",
                view.Animal != null ? Tips.FollowAnimal(view.Animal)
                : hexAnimal != null ? "Follow (F): goat or cow here · F again: next"
                : "Follow (F): click an animal first",
                view.Animal != null || hexAnimal != null,
                view.Following != null,
                "Click an animal first: a goat, a cow, a dog or a chicken.");

            // Always enabled, so the selection brush can be started with nothing selected.
            AddVerb(Verb.Brush, "Add hexes",
                "Add hexes (B): click or drag to add or take out hexes · Shift+B: 1, 7, 19 · Esc: end",
                true, source.BrushSelect);

            // In fence-line mode, the tooltip counts the marked lines and the button shows as
            // active.
            AddVerb(Verb.Delete, "Delete",
                source.FenceLinesMode
                    ? Tips.DeleteMarked(SiteRules.Count(source.MarkedFenceLines.Count))
                    : "Delete (Del): posts in selection and their lines · Shift+Del: mark lines",
                selected && source.PlanVerb(Verb.Delete, -1).Problem == null,
                source.FenceLinesMode,
                selected ? null : "Select some fence posts first.");

            // Fence and Follow share one key: Follow takes it when there is an animal
            // to follow.
            var followKey = view.Animal != null || hexAnimal != null;
            // The binding is read once and given to only one of the two buttons, and the other
            // shows no key. When there is an animal, Fence shows no key and Follow shows the fence
            // binding.
            var fenceKey = source.ShortcutHint("fence") ?? "";
            foreach (var button in view.Verbs)
            {
                if (button.Verb == Verb.Fence)
                {
                    button.Key = followKey ? "" : fenceKey;
                }
                else if (button.Verb == Verb.Follow)
                {
                    button.Key = followKey ? fenceKey : "";
                }
            }

            view.BrushSelect = source.BrushSelect;
            // A verb brush keeps its own size index, separate from the selection brush. The array
            // is indexed directly, so either index must lie within HexSelection.BrushHexes.
            view.BrushHexes = HexSelection.BrushHexes[source.ActiveBrush.HasValue
                ? source.VerbBrushSize
                : source.BrushSize];
            view.ActiveBrush = source.ActiveBrush is { } brush ? source.BrushName(brush) : null;
            view.PathActive = source.PathActive;
            // Only the first part of the rate, the per-unit amount, is kept here.
            view.FertilizeEach = source.VerbRate(Verb.Fertilize) is { } fertilizer
                ? Materials.Tenths(fertilizer.Item1) : null;
            view.BrushSizeIndex = source.ActiveBrush.HasValue
                ? source.VerbBrushSize
                : source.BrushSize;
            view.BrushSizesOpen = source.BrushSizesOpen;
            view.AddHexesOpen = source.AddHexesOpen;
            // A held tree takes precedence over a fence line when setting Mode.
            if (source.MoveHeld)
            {
                view.Mode = "move";
            }
            else if (source.PathActive)
            {
                view.Mode = "path";
                // A null corner list counts as zero corners.
                view.PathCorners = source.PathCorners?.Count ?? 0;
                view.PathLegs = source.PathLegsBuilt;
            }
            view.Box = source.SelectionBox;
            view.Hint = source.Hint;
            view.HintAge = Time.unscaledTime - source.HintTime;
            (view.Line, view.LineKind) = BuildLine(site, source, view);
            // Hint-kind lines are removed from Line, so only previews, problems, results and
            // summaries reach it. LineKind still records "hint".
            if (view.LineKind == "hint")
            {
                view.Line = null;
            }
            (view.PointerLabel, view.Cursor) = BuildPointer(source, view);
            return view;

            // Annotates a button already in the list. With a selection and a positive first effect
            // value, Effect reads "4 of 9 hexes" when the second value is smaller and "9 hexes"
            // otherwise. The unit is singular only when the first value is 1. If the source
            // reports a cost, a cost line is appended to the tooltip.
            void AddCost(VerbView verb, string material, string unit, string units)
            {
                if (selected && source.VerbEffect(verb.Verb) is { Item1: > 0 } effect)
                {
                    var unitLabel = effect.Item1 == 1 ? unit : units;
                    verb.EffectShort = effect.Item2 < effect.Item1;
                    verb.Effect = verb.EffectShort
                        ? $"{SiteRules.Count(effect.Item2)} of {SiteRules.Count(effect.Item1)} {unitLabel}"
                        : $"{SiteRules.Count(effect.Item1)} {unitLabel}";
                }
                // With no cost there is no cost line, but the Effect set above is kept.
                if (source.VerbCost(verb.Verb) is not { } cost)
                {
                    return;
                }
                var rate = source.VerbRate(verb.Verb);
                // The shortfall flag is true when what is held (Item2) is below the cost (Item1).
                // A missing rate passes null for both of its parts.
                verb.Tooltip += "\n" + Tips.Cost(Materials.Tenths(cost.Item1),
                    Materials.Tenths(cost.Item2), material, cost.Item2 < cost.Item1,
                    rate == null ? null : Materials.Tenths(rate.Value.Item1), rate?.Item2);
            }

            // Appends one button after applying overrides in order: tool mode, then a running job,
            // then the problem. The problem is worked out only for a button that ends up disabled,
            // so any override that enables a button also clears its reason.
            void AddVerb(Verb verb, string label, string tooltip, bool enabled,
                bool active = false, string reason = null)
            {
                // In tool mode these four verbs are always clickable and get a tooltip of their
                // own. A trailing ellipsis is trimmed from the label before it goes into the tip.
                if (tool && (verb == Verb.Fertilize || verb == Verb.Collect
                    || verb == Verb.Raze || verb == Verb.Shoo))
                {
                    enabled = true;
                    tooltip = Tips.VerbAsTool(label.TrimEnd('…'));
                }
                // A verb with a job under way: its button shows the job, or joins the
                // selection to it.
                if (source.JobProgressOf(verb, -1) is { } progress && source.ActiveBrush != verb)
                {
                    // The job overrides are skipped while this verb's own brush is on. With no
                    // selection, or when the selection is the shown job or lies inside it, the
                    // button shows the job. Otherwise a button that is already enabled offers to
                    // join the job and counts the plan's targets.
                    var name = label.TrimEnd('…');
                    if (!selected)
                    {
                        enabled = true;
                        tooltip = Tips.JobShow(name, progress.Item1, progress.Item2);
                    }
                    else if (source.SelectionIsShownJob(verb, -1))
                    {
                        enabled = true;
                        tooltip = Tips.JobShown(name, progress.Item1, progress.Item2);
                    }
                    else if (source.SelectionInsideJob(verb, -1))
                    {
                        enabled = true;
                        tooltip = Tips.JobShow(name, progress.Item1, progress.Item2);
                    }
                    else if (enabled)
                    {
                        tooltip = Tips.JobJoin(name, source.PlanVerb(verb, -1).Targets.Count);
                    }
                }
                // A passed reason wins over the plan's problem. An enabled button never has a
                // problem, whatever its plan says.
                var problem = enabled ? null : reason ?? source.PlanVerb(verb, -1).Problem;
                // The key shown is the shortcut's current binding where the verb has one.
                var shortcut = SiteController.VerbShortcutId(verb, -1);
                view.Verbs.Add(new VerbView
                {
                    Verb = verb,
                    Label = label,
                    Key = shortcut == null
                        ? SiteController.VerbKey(verb, -1)
                        : source.ShortcutHint(shortcut) ?? "",
                    Enabled = enabled,
                    Active = active,
                    Reason = problem,
                    Tooltip = problem == null ? tooltip : problem + "\n" + tooltip
                });
            }
        }

        /// <summary>
        /// One hex with a view-model hex gives that hex's id, its soil and seed details, and a
        /// tooltip. Any other selection gives a summary of the counts already in the view and the
        /// tally.
        /// </summary>
        private static (string, string, string) BuildDebugStrip(SelectView view,
            SiteViewModel model, SelectionTally tally)
        {
            if (!DebugInfo.Shown || view.Hexes == 0)
            {
                return (null, null, null);
            }
            // Hexes is at least 1 at this point, so "<= 1" means exactly one.
            if (view.Hexes <= 1 && model.Selection is { } hex)
            {
                var parts = new List<string>();
                if (hex.WeedPressure != null)
                {
                    parts.Add("Weed pressure: " + hex.WeedPressure);
                }
                if (hex.NativeSeeds != null)
                {
                    parts.Add("Seeds in soil: " + (hex.NativeSeeds.Count > 0
                        ? string.Join(", ", hex.NativeSeeds) : "none"));
                }
                parts.Add(hex.Fertilized ? "Fertilized" : "Not fertilized");
                // Ground cover is shown out of a fixed three slots.
                parts.Add($"Ground cover {hex.GroundCoverSlots}/3");
                if (hex.SoilLevel is { } soil)
                {
                    parts.Add(SoilValue.Line(soil));
                }
                var tooltip = "Seeds in soil: native species · Soil quality: 1 to 4, or its ground · Copy (⌘⇧C): hex id"
                    + (hex.SoilTooltip != null ? "\n" + hex.SoilTooltip : "");
                return ("Hex " + hex.Index, string.Join(" · ", parts), tooltip);
            }
            // Counts only planted kinds by leaving out keys that start with "wild:". The result
            // can therefore be lower than PlantCount.
            var plants = tally.Kinds
                .Where(pair => !pair.Key.StartsWith("wild:", StringComparison.Ordinal))
                .Sum(pair => pair.Value.Count);
            var lines = new List<string>
            {
                SiteRules.Count(view.Poor) + " poor soil",
                SiteRules.Count(plants) + " " + (plants == 1 ? "plant" : "plants"),
                SiteRules.Count(tally.CollectSeeds) + " ripe "
                    + (tally.CollectSeeds == 1 ? "seed" : "seeds") + " (filtered)"
            };
            if (view.FencePosts > 0)
            {
                lines.Add(SiteRules.Count(view.FencePosts) + " fence "
                    + (view.FencePosts == 1 ? "post" : "posts"));
            }
            return (SiteRules.Count(view.Hexes) + " hexes", string.Join(" · ", lines),
                Tips.DebugStripHexes(SiteRules.Count(view.Hexes)));
        }

        /// <summary>
        /// Null and empty strings are returned unchanged. Otherwise only the first character is
        /// upper-cased, using the invariant culture.
        /// </summary>
        internal static string Capital(string text)
        {
            return string.IsNullOrEmpty(text)
                ? text
                : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Fills PlantRows, RowsKey and the collect totals. A single hex lists each plant
        /// separately, while several hexes give one row per species and wildness. One hex with no
        /// view-model hex, or no hexes at all, gives no rows.
        /// </summary>
        private static void BuildPlantRows(SelectView view, SiteViewModel model,
            ISiteSource site, ISelectionSource source, long collectFractionBp)
        {
            var catalog = site.Catalog;
            var tally = source.Tally;
            var picked = source.PlantSelectionNow();
            view.PlantsPicked = picked.Count;
            view.PlantRowsAreSpecies = source.PlantRowsAreSpecies;
            var debug = DebugInfo.Shown;

            // Needs both exactly one hex and a selected hex in the view model. Without the model
            // hex, the multi-hex branch below does not apply either.
            if (view.Hexes == 1 && model.Selection is { } hex)
            {
                // The catalog's species, then any species in the hex it does not list.
                var entries = catalog.Species.Concat(hex.Groups
                    .Where(g => catalog.Get(g.Species) == null)
                    .Select(g => new SpeciesCatalog.Entry { id = g.Species, name = g.Name }));
                // Rows follow catalog order first, then the species in the hex that the catalog
                // does not list, in group order.
                foreach (var entry in entries)
                {
                    var group = hex.Groups.FirstOrDefault(g => g.Species == entry.id);
                    // Every resident row of a species carries the ids of all residents of that
                    // species as its SpeciesKeys.
                    var keys = group?.Residents.Select(r => r.Id).ToList() ?? new List<string>();
                    foreach (var resident in group?.Residents ?? new List<ResidentView>())
                    {
                        // Ribbons are looked up only while SiteController.RibbonsOn is set. A
                        // named ribbon replaces the plant's name, and Text then shows the species
                        // name in parentheses.
                        var ribbon = SiteController.RibbonsOn
                            ? Ribbons.Of(site.World, resident.Id) : null;
                        var ribbonName = ribbon?.Name;
                        var label = ribbonName != null
                            ? $"{ribbonName} ({Name(entry)})" : Name(entry);
                        var slowed = Tips.SlowedShort(resident.ShadeSpeed, resident.CrowdSpeed);
                        // Text joins the label, the size, the seed text and any slowdown with " -
                        // ". Example: outside debug, a plant of size 2 holding 3 seeds reads "Name
                        // - Size 2 - 3 seeds".
                        view.PlantRows.Add(new PlantRowView
                        {
                            Key = resident.Id,
                            Species = entry.id,
                            Name = ribbonName ?? Name(entry),
                            Status = Status(entry.id),
                            Selected = picked.Contains(resident.Id),
                            SpeciesKeys = keys,
                            RibbonColor = ribbon?.Color,
                            Text = $"{label} - Size {resident.Size} - {SeedText(resident.Seeds, resident.SeedCapacity, debug)}"
                                + (slowed != null ? " - " + slowed : ""),
                            Tooltip = Tips.Slowed(resident.ShadeSpeed,
                                resident.ShadeDiesInMs, resident.CrowdSpeed),
                            Middle = resident.HeightNow != null
                                ? $"{resident.Size} · {resident.HeightNow}" : $"{resident.Size}",
                            SeedsShort = resident.SeedCapacity > 0
                                ? $"{resident.Seeds}/{resident.SeedCapacity}" : "—"
                        });
                    }

                    // Adds at most one wild row per species, keyed "wild:" plus the species id.
                    // The size is left out at stage 0, and the slot count shows only when it is
                    // above 1.
                    if (hex.Wild?.FirstOrDefault(w => w.Species == entry.id) is { } wild)
                    {
                        var key = "wild:" + entry.id;
                        var stage = wild.Stage > 0 ? $" - Size {wild.Stage}" : "";
                        var extra = wild.Slots > 1 ? $" ×{wild.Slots}" : "";
                        view.PlantRows.Add(new PlantRowView
                        {
                            Key = key,
                            Species = entry.id,
                            Name = entry.name,
                            Status = Status(entry.id),
                            Wild = true,
                            Selected = picked.Contains(key),
                            SpeciesKeys = new List<string> { key },
                            Text = $"{entry.name}{extra}{stage} - " +
                                SeedText(wild.Seeds, wild.SeedCapacity, debug),
                            Middle = wild.Slots > 1 ? $"wild ×{wild.Slots}" : "wild",
                            SeedsShort = wild.SeedCapacity > 0
                                ? $"{wild.Seeds}/{wild.SeedCapacity}" : "—"
                        });
                    }
                }

                // Stumps of fallen trees in the hex.
                var world = site.World;
                // Stumps need the world data. FreeTrunks receives this hex's cell from the world,
                // the site id and the world's rule time.
                if (world != null)
                {
                    foreach (JObject trunk in FallenTrees.FreeTrunks(
                        Torlavex.Net.WorldCells.Hex(world, hex.Index), site.Site?.siteId,
                        FallenTrees.RuleTime(world)))
                    {
                        // Each trunk supplies an id and a species. A species missing from the
                        // catalog shows its raw id.
                        var id = (string)trunk["id"];
                        var species = (string)trunk["species"];
                        var catalogEntry = catalog.Get(species);
                        var name = catalogEntry != null ? Name(catalogEntry) : species;
                        view.PlantRows.Add(new PlantRowView
                        {
                            Key = id,
                            Species = species,
                            Name = $"{name} stump",
                            Status = Status(species),
                            Selected = picked.Contains(id),
                            SpeciesKeys = new List<string> { id },
                            Text = $"{name} stump",
                            Middle = "stump",
                            SeedsShort = "—"
                        });
                    }
                }
                // Ribboned plants first: named ones by name, then unnamed, then the rest
                // in their own order.
                if (view.PlantRows.Any(r => r.RibbonColor != null))
                {
                    // Sorts with key 0 for named ribbons, 1 for unnamed ribbons and 2 for rows
                    // with no ribbon, then by ribbon name in ordinal order, then by original
                    // position. Example: [plain A, unnamed ribbon B, ribbon "Z" C, ribbon "M" D]
                    // becomes [D, C, B, A].
                    view.PlantRows = view.PlantRows.Select((row, order) => (row, order))
                        .OrderBy(r => r.row.RibbonColor == null ? 2
                            : Ribbons.Of(site.World, r.row.Key)?.Name == null ? 1 : 0)
                        .ThenBy(r => r.row.RibbonColor == null ? ""
                            : Ribbons.Of(site.World, r.row.Key)?.Name ?? "", StringComparer.Ordinal)
                        .ThenBy(r => r.order).Select(r => r.row).ToList();
                }
                // Animals are added after the sort, so they always come last. A hex index that is
                // missing from the site's cells gives no animal rows.
                if (site.Site.CellsByIndex.TryGetValue(hex.Index, out var cell))
                {
                    foreach (var (id, name) in source.AnimalsIn(cell))
                    {
                        view.PlantRows.Add(new PlantRowView
                        {
                            Key = id,
                            Name = name,
                            Animal = true,
                            Text = name,
                            SpeciesKeys = new List<string> { id }
                        });
                    }
                }
            }
            else if (view.Hexes > 1)
            {
                // Ribbon rows come first and are keyed "ribbon:" plus the plant id. They carry the
                // cell and the plant for the select-and-go action named in the tooltip. The name
                // falls back to the species id, then to "Tree".
                foreach (var (cell, plant, species, ribbon) in source.RibbonsInSelection())
                {
                    var name = catalog.Get(species) is { } ribbonEntry
                        ? Name(ribbonEntry) : species ?? "Tree";
                    var key = "ribbon:" + plant;
                    view.PlantRows.Add(new PlantRowView
                    {
                        Key = key,
                        Species = species,
                        Name = ribbon.Name ?? name,
                        Status = Status(species),
                        RibbonColor = ribbon.Color,
                        RibbonRow = true,
                        RibbonCell = cell,
                        RibbonPlant = plant,
                        SpeciesKeys = new List<string> { key },
                        Text = ribbon.Name != null ? $"{ribbon.Name} ({name})" : $"{name} with a ribbon",
                        Tooltip = "Select this tree and go to it",
                        Middle = "× 1",
                        SeedsShort = "—"
                    });
                }

                var seedsGated = Tutorial.Of(site.Site, site.World)?.SeedsGated ?? false;
                // Only catalog species get rows here, at most two each: the planted row first,
                // then the wild row, and only for kinds the tally holds.
                foreach (var entry in catalog.Species)
                {
                    foreach (var wild in new[] { false, true })
                    {
                        var key = wild ? "wild:" + entry.id : entry.id;
                        if (!tally.Kinds.TryGetValue(key, out var kind))
                        {
                            continue;
                        }
                        var countText = "×" + SiteRules.Count(kind.Count);
                        view.PlantRows.Add(new PlantRowView
                        {
                            Key = key,
                            Species = entry.id,
                            Name = wild ? entry.name : Name(entry),
                            Status = Status(entry.id),
                            Wild = wild,
                            Selected = picked.Contains(key),
                            SpeciesKeys = new List<string> { key },
                            Text = $"{(wild ? entry.name : Name(entry))} {countText} - " +
                                SeedTallyText(kind.Seeds, seedsGated && !wild),
                            Middle = wild ? "wild" : "× " + SiteRules.Count(kind.Count),
                            SeedsShort = kind.Seeds > 0
                                ? SiteRules.CompactCount(kind.Seeds) : "—"
                        });
                    }
                }
            }
            // Built from every row's key, text and selected flag, so a change to any one of them
            // changes the key. An empty row list gives an empty string.
            view.RowsKey = string.Join(";", view.PlantRows.Select(r => $"{r.Key}:{r.Text}:{r.Selected}"));
            // With nothing selected, CollectCount, CollectHeldCount and CollectTooltip all stay
            // null.
            if (view.Hexes == 0)
            {
                return;
            }
            // Per species: the seeds a collect takes, and the ripe seeds held.
            Dictionary<string, (int, int)> collect;
            // With picks, the source works out the collect for just those picks and reports how
            // many targets they cover. Otherwise the take and held counts for each species come
            // from the tally, with a take of 0 where the tally has no take entry.
            if (picked.Count > 0)
            {
                collect = source.PlantSelectionCollect(collectFractionBp, out var targets);
                view.CollectPickedTargets = targets;
            }
            else
            {
                collect = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
                foreach (var pair in tally.CollectBySpecies)
                {
                    collect[pair.Key] = (tally.CollectTakeBySpecies.GetValueOrDefault(pair.Key),
                        pair.Value);
                }
            }
            // Example: species A with (4, 10) and species B with (0, 3) give a take of 4 and a
            // held count of 13. The tooltip lists only A, because B takes nothing.
            var take = collect.Values.Sum(v => v.Item1);
            var held = collect.Values.Sum(v => v.Item2);
            view.CollectCount = take;
            view.CollectHeldCount = held;
            // Lists catalog species in catalog order, then species ids the catalog does not list,
            // sorted in ordinal order. Both include only species whose take is above zero.
            var lines = catalog.Species
                .Where(e => collect.TryGetValue(e.id, out var counts) && counts.Item1 > 0)
                .Select(e => CollectSpeciesLine(Name(e), collect[e.id].Item1, collect[e.id].Item2))
                .Concat(collect.Keys
                    .Where(id => catalog.Get(id) == null && collect[id].Item1 > 0)
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .Select(id => CollectSpeciesLine(id, collect[id].Item1, collect[id].Item2)))
                .ToList();
            var fractionNote = CollectFractionNote(take, held, collectFractionBp);
            if (fractionNote != null)
            {
                lines.Add(fractionNote);
            }
            // The tally's skip note applies only when nothing is picked. When plants are picked,
            // the note about skipped picks below takes its place.
            if (picked.Count == 0 && tally.CollectSkipped > 0)
            {
                lines.Add($"Skips {SiteRules.Count(tally.CollectSkipped)} invasive {(tally.CollectSkipped == 1 ? "plant" : "plants")} (collect filter).");
            }
            view.CollectSkippedPicks = picked.Count > 0
                ? source.PlantSelectionSkippedByFilter()
                : 0;
            if (view.CollectSkippedPicks > 0)
            {
                // The word is "species" for species rows whether the count is one or more, and
                // "plant" or "plants" otherwise.
                lines.Add($"Skips {SiteRules.Count(view.CollectSkippedPicks)} picked invasive {(view.CollectSkippedPicks == 1 ? (view.PlantRowsAreSpecies ? "species" : "plant") : (view.PlantRowsAreSpecies ? "species" : "plants"))} (collect filter).");
            }
            view.CollectTooltip = lines.Count > 0 ? string.Join("\n", lines) : null;

            string Status(string species)
            {
                // Species missing from the catalog read as "native". A site with no region uses
                // the default region string.
                return catalog.Get(species)?.Status(site.Site?.Region ?? "hawaii") ?? "native";
            }

            string Name(SpeciesCatalog.Entry entry)
            {
                // Display names go through TutorialNames.Display, which gets the site and the
                // world along with the id and the catalog name.
                return TutorialNames.Display(site.Site, site.World, entry.id, entry.name);
            }
        }

        /// <summary>The share of ripe seeds a collect takes, in ten-thousandths.</summary>
        public static long CollectFractionBp(
            JObject world, SiteData site, bool collectAll)
        {
            // 10000 means the whole share. Collect-all and a tutorial that collects all seeds both
            // force it. Otherwise the world's "collect.fractionBp" value is used, or 10000 when no
            // value comes back.
            return collectAll ? 10000
                : (Tutorial.Of(site, world)?.CollectsAllSeeds ?? false) ? 10000
                : GameplayConfig.WorldValues(world)?["collect.fractionBp"] ?? 10000;
        }

        /// <summary>Seeds one collection would take from a plan.</summary>
        public static int CollectPlanTake(SiteRules.CollectPlan plan, long fractionBp)
        {
            // A null plan takes nothing.
            if (plan == null)
            {
                return 0;
            }
            var take = 0;
            // Each planted entry's "seeds" field (0 when absent) and each wild count go through
            // SiteRules.CollectTake separately, and the results are added up. Amounts of zero or
            // less are skipped.
            foreach (var p in plan.Planted)
            {
                var seeds = (long?)p["seeds"] ?? 0;
                if (seeds > 0)
                {
                    take += (int)SiteRules.CollectTake(seeds, fractionBp);
                }
            }
            foreach (var (_, count) in plan.Wild)
            {
                if (count > 0)
                {
                    take += (int)SiteRules.CollectTake(count, fractionBp);
                }
            }
            return take;
        }

        /// <summary>The collect tooltip's first line.</summary>
        public static string CollectPreviewText(int take, int held,
            int targets, long fractionBp, string one = "hex", string many = "hexes")
        {
            var target = $"{SiteRules.Count(targets)} {(targets == 1 ? one : many)}";
            // The partial wording needs both a fraction below 10000 and a take smaller than held.
            // Example: a take of 3 from 6 held at 5000 reads "Collect 3 of 6 ripe seeds from …"
            // with "half per plant". At any other partial fraction it names how many are left,
            // here 3.
            return fractionBp < 10000 && take < held
                ? $"Collect {SiteRules.Count(take)} of {SiteRules.Count(held)} ripe seeds from {target} ({(fractionBp == 5000 ? "half per plant" : $"leaves {SiteRules.Count(held - take)}")})."
                : $"Collect {SiteRules.Count(take)} ripe {(take == 1 ? "seed" : "seeds")} from {target}.";
        }

        /// <summary>One species' line in the tooltip.</summary>
        public static string CollectSpeciesLine(string speciesName,
            int take, int held)
        {
            // When the take covers everything held, only the take is shown. Otherwise the line
            // reads "take of held".
            return take >= held
                ? $"{speciesName}: {SiteRules.Count(take)}"
                : $"{speciesName}: {SiteRules.Count(take)} of {SiteRules.Count(held)}";
        }

        /// <summary>
        /// Where the player can take all seeds, when a collect leaves some behind.
        /// Null when the collect takes them all.
        /// </summary>
        public static string CollectFractionNote(
            int take, int held, long fractionBp)
        {
            // Returns text only when the share is partial and the take really leaves seeds behind.
            return fractionBp >= 10000 || take >= held
                ? null : $"“Collect all seeds” in Collect filter";
        }

        /// <summary>Seed meter's short line.</summary>
        public static string SeedText(int seeds, int capacity, bool debug)
        {
            // A capacity of zero or less reads "no seeds yet" whatever the seed count. Debug mode
            // adds the capacity as "seeds/capacity".
            return capacity <= 0
                ? "no seeds yet"
                : !debug
                    ? $"{seeds} {(seeds == 1 ? "seed" : "seeds")}"
                    : $"{seeds}/{capacity} seeds";
        }

        /// <summary>A species row's seed line, wild or not.</summary>
        public static string SeedTallyText(long seeds, bool held)
        {
            // When held is true and there are no seeds, this returns SeedText's "no seeds yet".
            // Otherwise it gives the count, with "seed" only when the count is exactly 1.
            return held && seeds <= 0
                ? SeedText(0, 0, debug: false)
                : $"{SiteRules.Count(seeds)} {(seeds == 1 ? "seed" : "seeds")}";
        }

        /// <summary>
        /// What the pointer names, and the cursor: the move or fence line under way,
        /// the active tool, or what a click with the held modifiers would do.
        /// </summary>
        static (string, string) BuildPointer(ISelectionSource source,
            SelectView view)
        {
            // Checks run in priority order: a held tree, then a fence line, a verb brush, the
            // selection brush, modifier clicks, a hovered thing, and finally nothing.
            if (source.MoveHeld)
            {
                return ("Move: drag the tree · Enter: confirm · Esc: put back", "move");
            }
            if (source.PathActive)
            {
                if ((source.PathCorners?.Count ?? 0) == 0)
                {
                    return ("Fence line: click the start", "crosshair");
                }
                // A placement problem from the preview outranks a wood shortfall, which in turn
                // outranks a preview that has no legs yet.
                var (nodes, legs, freeProblem) = source.PathPreview();
                if (freeProblem != null)
                {
                    return (Tips.FenceCannot(GameText.ShortProblem(freeProblem, null).TrimEnd('.').ToLowerInvariant()), "crosshair");
                }
                if (source.VerbCost(Verb.Fence) is { } cost && cost.Item2 < cost.Item1)
                {
                    return (Tips.FenceNeedsWood(Materials.Tenths(cost.Item1),
                        Materials.Tenths(cost.Item2)), "crosshair");
                }
                if (legs.Count == 0)
                {
                    return ("Fence: click the next corner · F or Esc: done", "crosshair");
                }
                // Counts the preview's nodes that are not yet posts. Once any legs are built, the
                // first node is skipped.
                var free = nodes.Skip(source.PathLegsBuilt > 0 ? 1 : 0)
                    .Count(id => !source.IsPost(id));
                var wood = source.VerbCost(Verb.Fence) is { } woodCost
                    ? Materials.Tenths(woodCost.Item1) : null;
                // Touch-only input gets the tap-again wording. The leg count, free-node count and
                // wood figure are the same either way.
                return (FieldHooks.TouchOnly
                    ? Tips.FenceTapAgain(legs.Count, free, wood)
                    : Tips.FenceBuild(legs.Count, free, wood), "crosshair");
            }
            if (view.ActiveBrush != null)
            {
                return (Tips.ToolPointer(view.ActiveBrush), "crosshair");
            }
            // Modifiers are ignored while the camera is being moved or Command is held.
            var (add, alt) = source.CameraGesture || KeyInput.Command
                ? (false, false) : Modifiers();
            // Alt with a non-empty selection takes hexes out. Otherwise the current stroke's mode
            // decides, or, before any stroke, whether the hovered hex is already selected.
            if (view.BrushSelect)
            {
                return (alt && source.Selection.Count > 0
                        || (source.StrokeTakesOut ?? source.HoverSelected)
                    ? "Add hexes: click or drag to take out"
                    : "Add hexes: click or drag to add", "crosshair");
            }
            if (alt && source.HoverSelected)
            {
                return ("Option-click: deselect", "crosshair");
            }
            if (add)
            {
                return ("Shift-click: select or deselect more", "crosshair");
            }
            if (source.HoverThing != null)
            {
                return (source.HoverThingName(), "hand");
            }
            return (null, "default");
        }

        /// <summary>
        /// Shift is the add modifier and Alt is the take-out one.
        /// </summary>
        static (bool, bool) Modifiers()
        {
            return (KeyInput.Shift, KeyInput.Alt);
        }

        /// <summary>" 1.2 g fertilizer, 8 g per hex." - the cost of a planned fence or fertilizing.</summary>
        public static string CostSentence(ISelectionSource source, Verb verb,
            string material, Verb planned)
        {
            // Returns an empty string unless the planned verb is FenceAround or Fertilize and both
            // a cost and a rate exist. Other plans therefore get no sentence.
            var result = "";
            if (planned is Verb.FenceAround or Verb.Fertilize
                && source.VerbCost(verb) is {} costs
                && source.VerbRate(verb) is {} rates)
            {
                result = " " + Materials.Tenths(costs.Item1) + " " + material
                    + ", " + Materials.Tenths(rates.Item1) + " per "
                    + rates.Item2 + ".";
                // When what is held falls short, how many units it still pays for.
                if (costs.Item2 < costs.Item1 && rates.Item1 > 0)
                {
                    // Divides what is held by the per-unit rate and names the unit in the singular
                    // or the plural. A zero rate skips this step.
                    var units = costs.Item2 / rates.Item1;
                    result += $" {Materials.Tenths(costs.Item2)} held pays for {units} {(units == 1 ? rates.Item2 : rates.Item3)}.";
                }
            }
            return result;
        }

        /// <summary>
        /// The one line under the verbs and the seed tray: the selection's plan for the
        /// pointed action, or the last action, or the hint - the first of them.
        /// </summary>
        static (string, string) BuildLine(ISiteSource site,
            ISelectionSource source, SelectView view)
        {
            // The newer of the last result and the last problem counts only if it came at or after
            // the moment pointing began and is younger than ResultSeconds. In that case it wins
            // over the pointed preview.
            var lastTime = Mathf.Max(source.LastResultTime, source.LastProblemTime);
            var hasResult = lastTime >= source.PointedTime
                && Time.unscaledTime - lastTime < ResultSeconds;
            // A verb that acts as a tool says nothing until it is used.
            if (source.PointedVerb is { } toolVerb && !hasResult && source.BrushVerbIsTool
                && toolVerb is Verb.Plant or Verb.Fertilize
                    or Verb.Collect or Verb.Raze or Verb.Shoo)
            {
                // Tool verbs return the hint kind, which Build then removes from Line.
                return (null, "hint");
            }
            if (source.PointedVerb is { } verb && !hasResult)
            {
                // When plants are picked, Collect gets its own preview, built from the fields
                // BuildPlantRows set rather than from the Collect plan.
                if (verb == Verb.Collect && view.PlantsPicked > 0)
                {
                    if (view.CollectCount is not > 0)
                    {
                        return (view.CollectSkippedPicks >= view.PlantsPicked
                            ? SiteController.CollectFilterSkipsPicks(view.CollectSkippedPicks)
                            : "The picked plants have no ripe seeds yet.", "problem");
                    }
                    if (!site.BankAvailable)
                    {
                        return (GameText.Problem("Server unavailable"), "problem");
                    }
                    // The held count falls back to the take when no held count was set.
                    var held = view.CollectHeldCount
                        ?? view.CollectCount.Value;
                    return (CollectPreviewText(view.CollectCount.Value,
                        held, view.CollectPickedTargets,
                        CollectFractionBp(site.World, site.Site, source.CollectAll),
                        view.PlantRowsAreSpecies ? "picked species" : "picked plant",
                        view.PlantRowsAreSpecies ? "picked species" : "picked plants"
                    ), "preview");
                }

                var plan = source.PlanVerb(verb, source.PointedSlot);
                // Raze keeps its preview text even when its plan has a problem. For every other
                // verb, the problem replaces the preview.
                if (plan.Problem != null && plan.Verb != Verb.Raze)
                {
                    return (plan.Problem, "problem");
                }

                // Fertilize plans are costed in fertilizer and all other plans in wood against the
                // Fence cost. CostSentence adds nothing unless the plan's verb is FenceAround or
                // Fertilize.
                return (plan.Text + CostSentence(source,
                    plan.Verb == Verb.Fertilize ? Verb.Fertilize : Verb.Fence,
                    plan.Verb == Verb.Fertilize ? "fertilizer" : "wood",
                    plan.Verb), "preview");
            }
            // A problem is shown only while it is young, no older than the last result and no
            // older than the current selection. A new selection therefore hides both problems and
            // results.
            if (site.LastProblem != null
                && Time.unscaledTime - source.LastProblemTime < ResultSeconds
                && source.LastProblemTime >= source.LastResultTime
                && source.LastProblemTime >= source.SelectionTime)
            {
                return (site.LastProblem, "problem");
            }
            if (Time.unscaledTime - source.LastResultTime < ResultSeconds
                && source.LastResult != null
                && source.LastResultTime >= source.SelectionTime)
            {
                return (source.LastResult, source.LastResultIsSummary
                    ? "summary" : "result");
            }
            // The remaining hints follow a fixed priority: marking fence lines, drawing a path,
            // moving a tree, a verb brush, the selection brush, a focused building, an animal,
            // selected hexes, and finally nothing selected.
            if (source.FenceLinesMode)
            {
                return (SiteRules.Count(source.MarkedFenceLines.Count) + " fence "
                    + (source.MarkedFenceLines.Count == 1 ? "line" : "lines")
                    + " marked (green). Del deletes them, one each second,"
                    + " and the posts left without a line. Shift + Del grows them by up to 20 at"
                    + " each open end. Shift-click a post to mark its lines too, or a marked post"
                    + " to unmark it. Esc keeps the selection.", "hint");
            }
            if (source.PathActive)
            {
                return ((source.PathCorners?.Count ?? 0) == 0
                    ? "Fence line: click where the fence starts. Each click after"
                    + " that builds a line to it."
                    : $"Fence line: {source.PathLegsBuilt} {(source.PathLegsBuilt == 1 ? "line" : "lines")}"
                    + " built. Click the next corner, or “Done”.", "hint");
            }
            if (source.MoveHeld)
            {
                return ("Move: drag the tree in its hex, or use the arrow keys. "
                    + "“Confirm” (or Enter) places it. × (or Esc) puts it back.", "hint");
            }
            if (view.ActiveBrush != null)
            {
                return ($"{view.ActiveBrush} is on: click or drag on the land"
                    + $" ({view.BrushHexes} {(view.BrushHexes == 1 ? "hex" : "hexes")} at a time)."
                    + " Esc or “Deselect” turns it off.", "hint");
            }
            if (view.BrushSelect)
            {
                return ("Start on a selected hex to take hexes out. B or Esc turns"
                    + " “Add hexes” off.", "hint");
            }
            if (source.Focus is { Kind: "building" })
            {
                return ("Buildings stay. Plants and fence posts cannot stand in"
                    + " their hexes.", "hint");
            }
            if (view.Animal != null)
            {
                return (view.Following != null
                    ? $"Following {view.Animal}."
                    : "Choose an action, or press its key.", "hint");
            }
            if (view.Hexes > 0)
            {
                return ("Choose an action, or press its key. A pouch card plants"
                    + " that species.", "hint");
            }
            return ("Click land, a plant or an animal, or drag for an area. An"
                + " action chosen now stays on as a tool.", "hint");
        }
    }
}
