/*
 * Read-only contract the interface panels query for the current selection, tool and brush state,
 * hover and focus, path building, plant collection, ribbons and costs; nothing here has a setter,
 * and each member answers from state at the moment of the call. SelectionVersion lets a reader
 * cache answers and refetch only when it moves. Many members have default bodies that answer null,
 * false, zero or an empty list, so an implementer that skips them offers nothing to show.
 * PlantSelectionCollect's default instead derives its answer from PlantSelectionSeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using static Torlavex.Play.Ribbons;
using static Torlavex.World.SiteData;
using UnityEngine;

namespace Torlavex.Presentation
{
    // what the panels read, from the owner's definitive state (intent + confirmed effect)
    // every method here is a snapshot answer. No setter in this surface the one
    // name-keyed listing (AnimalsIn) is here because followed-animal choice is a confirmed
    // selection change, not a prediction; loan grading sides and the ask are journalist lead-ins, not selection

    //STORY:098
    //STORY:293
    //STORY:331
    //STORY:430
    //STORY:465
    //STORY:512
    //STORY:598
    //STORY:070
    //STORY:137
    //STORY:142
    //STORY:148
    //STORY:167
    //STORY:193
    //STORY:198
    //STORY:218
    //STORY:254
    //STORY:307
    //STORY:309
    //STORY:315
    //STORY:316
    //STORY:319
    //STORY:325
    //STORY:343
    //STORY:396
    //STORY:399
    //STORY:401
    //STORY:452
    //STORY:454
    //STORY:536
    //STORY:599
    //STORY:600
    //STORY:621
    //STORY:623
    //STORY:662
    //STORY:689
    //STORY:699

    // real members dispatch into Play's selection (inputs go through WorldCards);
    // the source interface stays, so the panels don't change shape

    public interface ISelectionSource
    {
        // ---- definitive read ----
        IReadOnlyCollection<string> Selection { get; }
        /// <summary>
        /// Because it only increases, any difference from a value a reader holds means at least one
        /// change since then, though not how many or which answers changed.
        /// </summary>
        int SelectionVersion { get; }     // strictly increasing across every owner mutation this service can invoke
        /// <summary>
        /// slot defaults to -1, the value an unset VerbView.Slot carries, so a row's Slot can be
        /// passed straight through.
        /// </summary>
        VerbPlan PlanVerb(Verb verb, int slot = -1);   // read-only: the hexes the verb would grade into (play/SelectionPlanning)
        Verb FenceVerb { get; }                        // read: whether the fence gate opens onto the field
        Verb? PointedVerb { get; }                     // read: the fence's outline names, before it is marked
        int PointedSlot { get; }                       // read: those outlines picked onto track, within Verb (nulls for width)
        string LastResult { get; }
        /// <summary>
        /// The default body answers false, so an implementer that never produces summaries need not
        /// declare this member.
        /// </summary>
        bool LastResultIsSummary => false;
        /// <summary>
        /// Each of these floats pairs a time with one reading, namely LastResult, the last problem,
        /// the selection and the pointed verb, so a panel can tell how recent each one is.
        /// </summary>
        float LastResultTime { get; }
        float LastProblemTime { get; }
        float SelectionTime { get; }
        float PointedTime { get; }
        FocusTarget Focus { get; }                        // the thing the menu stands on (placed fence a plant)
        /// <summary>
        /// Each tuple carries the first four fields of FocusItemView in the same order; Armed has
        /// no counterpart here.
        /// </summary>
        List<(FocusVerb verb, string label, string key, bool enabled)> FocusVerbs();   // its choices, when outlined
        string FocusTitle();                              // the stand's heading
        FocusTarget HoverThing { get; }                   // the thing the pointer stands on the heading's name, live, flashed the moment a change turns off the mode it names, then shed
        string HoverThingName();                          // that heading's words, flash included, by the order which decides what heads the block
        bool BrushSelect { get; }                             // the selection brush, by command or by its key
        // sizes, counted from HexSelection.BrushHexes length,
        // so adding a larger size needs no change here or in the adapters
        int BrushSizesOpen => HexSelection.BrushHexes.Length;
        /// <summary>
        /// The default BrushSizesOpen reads the static HexSelection.BrushHexes on every call, so
        /// every implementer reports the same count unless it overrides it.
        /// </summary>
        int BrushSize { get; }                                // the selection brush's hexes
        /// <summary>
        /// Defaults to true, so the painter is offered unless an implementer overrides this.
        /// </summary>
        bool AddHexesOpen => true;                            // the add-hexes painter, on the menu or with its key
        /// <summary>
        /// Kept apart from BrushSize: the selection brush and the active verb's brush each have
        /// their own size.
        /// </summary>
        int VerbBrushSize { get; }                            // the active track/fence/station brush's hexes
        /// <summary>
        /// Null when no brush is drawing; BrushName takes a non-null Verb, so a caller unwraps
        /// ActiveBrush before asking for its name.
        /// </summary>
        Verb? ActiveBrush { get; }                          // the brush drawing unconfirmed Play marks, null off → Play.Service.ActiveBrush
        string BrushName(Verb verb);                        // the naming vocabulary the UI speaks → Play.Service.BrushName
        bool PathActive { get; }                            // the unbuilt remainder indicates only while making a route → Play.Service.PathActive
        bool FenceLinesMode { get; }                        // walls off: each hex edged on its own selected sides, and what was edged, as outline names → Play.Service.FenceLinesMode
        /// <summary>
        /// Outline names of the edged lines; the read-only interface type gives panels no way to
        /// alter the list.
        /// </summary>
        IReadOnlyList<string> MarkedFenceLines { get; }
        List<Cell> PathCorners { get; }                     // the corners a builder draws along from where it stands → Play.Service.PathCorners
        int PathLegsBuilt { get; }                          // keys built so far in the current build; the HUD speaks turns from this → Play.Service.PathLegsBuilt
        (List<string> Corners, List<string> NewBuilds, string Reason) PathPreview();                                   // the corners the build would add: outline names from the live facing, when that facing would clear every overlaid wall → Play.Service.PathPreview
        string Hint { get; }                                // standing callout: the first ask a verb raised this frame, cleared at frame start, highest priority first: an owner hint where Play reported countdown, then the service's, then Visual's themes and first-play lines
        float HintTime { get; }                             // Unity.Time.time at the raise that has the floor
        /// <summary>
        /// A nullable UnityEngine.Rect, so having no selection box needs no sentinel rectangle.
        /// </summary>
        Rect? SelectionBox { get; }                         // null off → Play.Service.HasSelection
        SimilarMode? CurrentSimilar { get; }                  // the pending banner's mode; null off the preview
        Torlavex.World.SiteData.Cell SimilarStart { get; }   // the cell the pending banner names; default off the preview
        /// <summary>
        /// Takes the cell explicitly, so a panel can ask about any cell, not only SimilarStart.
        /// </summary>
        List<SimilarMode> SimilarModes(Cell cell);            // the modes current here, in a fixed order (Service enumerates fields)
        /// <summary>
        /// Pair this with SimilarModes for the same cell: a panel lists the modes from that call
        /// and labels each one with this.
        /// </summary>
        string SimilarLabel(SimilarMode mode, Cell cell);     // banner words sharing Play's SelectByRulesPhrase after "Select"
        // was the cell a standing post. The HUD adds "with its counterpart" only when the pair's other post is remembered and marked: the link the player sees (pair lines, 'S' switching, the UNLINKED warning) not the bare relationship the stored reference alone carries
        bool IsPost(string index);
        bool MoveHeld { get; }
        bool CameraGesture { get; }
        bool HoverSelected { get; }
        /// <summary>
        /// Nullable, so a reader has a third answer besides true and false and must handle it.
        /// </summary>
        bool? StrokeTakesOut { get; }
        bool BrushVerbIsTool { get; }                         // the active verb is a tool, not a natural mover → the menu prompt keeps its words
        (int done, int total)? JobProgressOf(Verb verb, int slot = -1);
        /// <summary>
        /// These two reads, like JobProgressOf above, take slot -1 by default, matching PlanVerb
        /// and VerbView.Slot.
        /// </summary>
        bool SelectionIsShownJob(Verb verb, int slot = -1);
        bool SelectionInsideJob(Verb verb, int slot = -1);

        // the read a data-driven level grades on, by the primitives level7 already provides, not a service of its own: the animal a level follows IS SelectionInsideJob(Verb.FollowAnimal) now
        // the species of the lone selection — not the selection AS a species, the word the species grading compared with; "" none selected, or a hex that is not an animal
        string SelectedAnimalName { get; }

        // the animal being followed, or "" — the same question the script's grading reads, which the HUD echoes: it must be THAT animal
        string FollowingName { get; }

        // the record message for the current selection
        SelectionTally Tally { get; }

        // Collection panel: species plus persistent mixes. Each read is named
        // for its defined set, without preview and with precondition discovery.
        IReadOnlyCollection<string> PlantSelection { get; }                 // rows.Selected(), species and mixes
        bool PlantRowsAreSpecies { get; }                  // true while the mode is species: PlantRow.Key are then plants; a sow keys by Cell|Species instead
        /// <summary>
        /// PlantSelection has no preview, while this falls back to one, so the two answers can
        /// differ for the same state.
        /// </summary>
        HashSet<string> PlantSelectionNow();                // first discovery falls through to an unsaved preview when no countable country exists
        /// <summary>
        /// Keys follow the set above. PlantSelectionCollect's default body is built on this
        /// dictionary, so its answer shapes Collect's targets unless Collect is overridden.
        /// </summary>
        Dictionary<string, int> PlantSelectionSeeds();       // same target-and-preview projection sown SSN slots first, optional animals one each
        // How many species the selection skips by the mode's filter: an invasive in a selection that named none, a native where an invasive was
        // named — those cells did change (the Check-sowing dialog's ask). Animals are never counted out — they are counted as they are
        int PlantSelectionSkippedByFilter();

        // everything below is a snapshot value, answered from committed Play state and the owning system's master configuration.
        // The shortcut hint for a config-backed id's base point ("Stop the current work (M)"), written from the current master.
        string ShortcutHint(string id);

        // the animals in a cell — confirmed occupancy, same animals as the selection
        List<(string id, string name)> AnimalsIn(Cell cell);

        // ---- the hex under the pointer's report ----
        // the animal the hex under the pointer offers to follow
        string HexAnimalToFollow();

        // the cost of a verb's one action, for the verb's row and tooltip: null where the verb has no single cost to show
        (long Gravel, long Wood)? VerbCost(Verb verb) => null;

        // the verb's per-day rate — gravel, wood, green waste, and the label the left panel speaks it by
        (long Amount, string Gravel, string Teaching)? VerbRate(Verb verb) => null;

        // the verb row's one effect sentence, with its wait-or-backlog flag — null where the text is the whole story (511/598)
        (int Work, int Timer)? VerbEffect(Verb verb) => null;

        // the brush read the service grades, for a left panel that never grades one itself.
        int FenceMendCount => 0;          // damaged hexes of the lead verb's fence, among the brush
        /// <summary>
        /// Defaults to false, as FenceMendCount above defaults to 0, so without an override a panel
        /// sees no mends and a closed gate.
        /// </summary>
        bool FenceAroundOpen => false;    // the Shift gate

        // what raze does beyond the stock — the selection's, or else the lone hex's, NOT the
        // selection and the lone hex together: right-click escapes the selection, so the lone hex's gain is the world the click would act on
        RazeGain? RazeEffect() => null;

        // the ribbons the SELECTION's post hexes are tied with, each with ITS OWN post cell — the hub's menu
        // (725 was reached from the carried gravel, which names no post), grouped BY RIBBON, 627: each ribbon's
        // target cells IN ONE ENTRY — none marked means none, says the service (6 related hexes are 6 marked,
        // on the hub's word — the groupings were the reported behavior)
        List<(Cell cell, string id, string species, Ribbon ribbon)> RibbonsInSelection() => new List<(Cell cell, string id, string species, Ribbon ribbon)>();

        // consent flags where needed; the player pressed Raze, not Yes
        bool RazeSkipsConfirmation => false;
        /// <summary>
        /// Like RazeSkipsConfirmation above, this defaults to false unless an implementer overrides
        /// it.
        /// </summary>
        bool RazeInvasiveAtOnce => false;       // the off switch: on, the invasive shelf is not asked about

        // all plant rows own their gate — a plant row's click also toggles the Select checkbox
        // and the callers were interchangeable
        bool CollectAll => false;                            // at 100 every undamaged kept animal gathers 30/day

        // Collect's targets: by default each selected kind's seed count, the kinds with any seeds counted as targets.
        Dictionary<string, (int take, int held)> PlantSelectionCollect(long fractionBp, out int targets)
        {
            // In the default body only PlantSelectionSeeds is read, so the result follows whatever
            // the seed projection answers, preview included.
            var seeds = PlantSelectionSeeds();
            // targets counts the keys with a positive seed count; zero or negative counts stay in
            // the dictionary but are not targets. Example: {a: 3, b: 0} gives targets 1.
            targets = seeds.Count(pair => pair.Value > 0);
            // Both tuple parts take the seed count, so that example returns a → (3, 3) and b → (0,
            // 0), with keys compared ordinally and case-sensitively; an empty seed map gives an
            // empty dictionary and targets 0.
            return seeds.ToDictionary(pair => pair.Key, pair => (pair.Value, pair.Value), StringComparer.Ordinal);
        }
    }
}
