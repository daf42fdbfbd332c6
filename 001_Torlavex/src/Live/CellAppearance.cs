/*
 * Turns each ground cell's plant and soil state into a packed integer "look", then paints the cell
 * from that look and the current hover, selection, block and raze-tool marks. The packed look is
 * written into three per-cell fields (the green restoration level, the optional health yard and
 * the optional forest-floor soil level) and into the ground's own tint and ink. A full state
 * arrives in one of three ways: ApplyCells paints everything at once, ApplyCellChanges repaints
 * only the listed indices, and BeginApplyCells followed by repeated ContinueApplyCells calls
 * spreads the same work over frames. Every path keeps `shown` equal to what was last painted, so
 * an unchanged look is skipped. Flush then sends the accumulated changes to the GPU.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Torlavex.Ground;
using Torlavex.Play;
using Torlavex.World;
using Unity.Profiling;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Torlavex.Net;






namespace Torlavex.Live
{
    /// <summary>
    /// THE PAINTER'S ONLY DOOR TO THE GROUND — everything that changes what a cell looks
    /// like goes through here, and every one of them ends in that cell's own
    /// SetCellAppearance. Marks are a single current cell each, so they touch only the
    /// cell they were on and the one they land on.
    /// </summary>
    public sealed class CellAppearance : ICellMarks
    {
        /// <summary>
        /// The ink palette Refresh picks from: Ink for bare cells, RestoredInk once the growth band
        /// is above zero, HoverInk for a hovered cell that is not selected, and RazeInk for a
        /// hovered cell under the raze tool or marked blocked.
        /// </summary>
        private static readonly Color Ink = ThreeColor.Hex(0x506a49);
        private static readonly Color RestoredInk = ThreeColor.Hex(0x3a9244);
        private static readonly Color HoverInk = ThreeColor.Hex(0xd7f0a5);
        private static readonly Color RazeInk = ThreeColor.Hex(0xff4138);

        /// Signal-buffer plants can call into the ground before the first cell
        /// snapshot lands; an empty view keeps that callback honestly quiet.
        private static readonly WorldCells.View Empty = WorldCells.View.Of(new JObject());

        /// The view of what is standing — set by
        /// <see cref="ApplyCells(WorldCells.View, IReadOnlyDictionary{string, int})"/> from
        /// whichever cells message came last, full or diff alike — so a light change
        /// that replays live cells can still resolve a cell's plants out of it.
        private WorldCells.View cells = Empty;

        private readonly SiteData site;
        private readonly GroundBuilder ground;

        /// The look each cell is currently painted with.
        private readonly Dictionary<string, int> shown = new();
        /// <summary>
        /// Scratch list of indices to clear. Refresh removes entries from `shown`, so the stale
        /// keys are collected here first instead of being removed while `shown.Keys` is being
        /// enumerated.
        /// </summary>
        private readonly List<string> gone = new();

        /// <summary>
        /// Builds a fresh restoration field when none is passed and always creates its texture. A
        /// forest-floor field is built only when ForestFloor is enabled, so ForestFloor stays null
        /// otherwise.
        /// </summary>
        public CellAppearance(SiteData site, GroundBuilder ground,
            RestorationField restoration = null, GroundHealth health = null,
            RestorationField forestFloor = null)
        {
            LeakCensus.Track(this);
            this.site = site;
            this.ground = ground;
            Restoration = restoration ?? new RestorationField(site);
            Restoration.CreateTexture();
            Health = health;
            ForestFloor = forestFloor ?? (Ground.ForestFloor.Enabled ? Ground.ForestFloor.Field(site) : null);
            ForestFloor?.CreateTexture();
        }

        public RestorationField Restoration { get; }

        public GroundHealth Health { get; }

        /// <see cref="Torlavex.Ground.ForestFloor"/>'s subsoil — each cell's hidden living level,
        /// visible once the stock above is gone. Null where the forest floor is disabled.
        public RestorationField ForestFloor { get; }

        /// <summary>
        /// Disposes only the fields this instance holds; Health and ForestFloor may be null.
        /// </summary>
        public void Dispose()
        {
            Restoration.Dispose();
            Health?.Dispose();
            ForestFloor?.Dispose();
        }

        /// <summary>
        /// Every cell's raw appearance goes through its own path anyway, once, so any
        /// upload queued for it is, by definition, an exact copy being sent again; the
        /// fields are told to snap their next upload instead.
        /// </summary>
        private void Snap()
        {
            Restoration.SnapNextUpload();
            Health?.Field?.SnapNextUpload();
            ForestFloor?.SnapNextUpload();
        }

        /// <summary>
        /// Puts every existing plant's colour into the saturation field and every cell's
        /// tint onto its own cell — no re-rasterisation of anything. Only cells whose
        /// look changed are repainted, and cells no longer present are cleared.
        /// </summary>
        /// <remarks>
        /// Every cell goes through here once anyway, so an upload queued for it is by
        /// definition an exact copy being sent again (<see cref="Snap"/>).
        /// </remarks>
        public void ApplyCells(WorldCells.View worldCells, IReadOnlyDictionary<string, int> looks = null)
        {
            // An explicit null view falls back to the empty view, so later `cells[index]` lookups
            // in Refresh still have something to read.
            using var _ = PerfMarkers.ApplyCells.Auto();
            cells = worldCells ?? Empty;
            // With no looks passed in, every cell's look is derived from its state through Look
            // with no hex list, so the enhanced bit stays 0 on this path.
            if (looks is null)
            {
                var derived = new Dictionary<string, int>();
                foreach (var (index, state) in cells)
                    derived[index] = Look(state as JObject, null);
                looks = derived;
            }
            // Only the first application of any kind snaps the fields' next upload.
            if (!applied) { applied = true; Snap(); }
            // Only cells whose look differs from the one in `shown`, or that have never been
            // painted, are refreshed. A cell whose look is unchanged costs only one dictionary
            // lookup.
            foreach (var (id, look) in looks)
                if (!shown.TryGetValue(id, out var was) || was != look)
                    Refresh(id, look);
            // Any painted cell missing from the new set is refreshed with `removed`, which drops
            // it from `shown` and paints it bare.
            gone.Clear();
            foreach (var id in shown.Keys)
                if (!looks.ContainsKey(id)) gone.Add(id);
            foreach (var id in gone) Refresh(id, removed: true);
        }

        // ── the painted load ───────────────────────────────────────────────────────
        // Same work as the one-shot above — one `Refresh` per cell, every cell once,
        // nothing skipped — but handed over a budget of it at a time.

        /// The cells whose stored look differs from the one on the ground, or which the
        /// ground has a look for that the snapshot no longer holds — only the listed
        /// changed cells, instead of every cell in the world.
        public void ApplyCellChanges(WorldCells.View worldCells, IReadOnlyDictionary<string, int> looks, IEnumerable<string> changed)
        {
            using var _ = PerfMarkers.ApplyCells.Auto();
            // Unlike ApplyCells, this derives nothing and removes nothing outside `changed`. A
            // cell is touched only if its index is listed.
            cells = worldCells ?? Empty;
            foreach (var index in changed)
            {
                var here = looks.TryGetValue(index, out var look);
                var painted = shown.TryGetValue(index, out var was);
                // There are three cases. The index was painted but is now absent, so it is
                // removed. It is new, so it is painted with its look. It is present in both with a
                // different look, so it is repainted. Example: if "12" is painted with look 5 and
                // is now missing from looks, then here=false and painted=true, so Refresh("12",
                // null, removed: true) runs.
                if (here != painted || here && was != look) Refresh(index, here ? look : (int?)null, removed: !here);
            }
        }
        /// <summary>
        /// State of a spread-out apply. `pendingSet` is the full look set, kept for the final
        /// removal pass, and is null when nothing is queued. `pendingLooks` is a flat copy so the
        /// work can resume by position. `pendingNext` is the next position to paint.
        /// </summary>
        private IReadOnlyDictionary<string, int> pendingSet;
        private readonly List<KeyValuePair<string, int>> pendingLooks = new();
        private int pendingNext;
        /// <summary>
        /// Set once the first apply has run, so the first-apply snap happens only once.
        /// </summary>
        private bool applied;

        /// <summary>
        /// Queues every cell's look for <see cref="ContinueApplyCells"/> to paint a
        /// frame-budget at a time.
        /// </summary>
        public void BeginApplyCells(WorldCells.View worldCells, IReadOnlyDictionary<string, int> looks)
        {
            cells = worldCells ?? Empty;
            if (looks is null)
            {
                var derived = new Dictionary<string, int>();
                foreach (var (index, state) in cells)
                    derived[index] = Look(state as JObject, null);
                looks = derived;
            }
            if (!applied) { applied = true; Snap(); }
            // Copies the pairs out, so each ContinueApplyCells call can resume at `pendingNext`
            // instead of re-enumerating the dictionary.
            pendingLooks.Clear();
            foreach (var pair in looks) pendingLooks.Add(pair);
            pendingNext = 0;
            // Calling this again before the previous apply finishes discards the rest of that
            // apply and restarts at position 0.
            pendingSet = looks;
        }

        /// <summary>
        /// Does up to a frame-budget of <see cref="ApplyCells(WorldCells.View, IReadOnlyDictionary{string, int})"/>'s work, then
        /// hands the frame back until the next call — the painted world, one slice of
        /// the texturing per frame, and the spinner turning in between.
        /// </summary>
        /// <returns>True once the world is painted.</returns>
        public bool ContinueApplyCells(Stopwatch watch, double budgetMs)
        {
            // Nothing queued counts as painted.
            if (pendingSet is null) return true;
            using var _ = PerfMarkers.ApplyCells.Auto();
            var from = pendingNext;
            while (pendingNext < pendingLooks.Count)
            {
                // The clock is read only at positions that are multiples of 64. A call can
                // therefore run up to 63 refreshes past the budget, and it returns at once if the
                // budget is already spent at such a position. Example: with pendingNext = 128 and
                // 5 ms elapsed against a 4 ms budget, it reports the cells worked so far and
                // returns false.
                if ((pendingNext & 63) == 0 && watch.Elapsed.TotalMilliseconds >= budgetMs)
                {
                    LoadingStatus.Worked(pendingNext - from);
                    return false;
                }
                var (id, look) = pendingLooks[pendingNext++];
                if (!shown.TryGetValue(id, out var was) || was != look) Refresh(id, look);
            }
            LoadingStatus.Worked(pendingNext - from);
            // Stale cells are cleared only after every queued look has been painted, the same way
            // ApplyCells does it.
            gone.Clear();
            foreach (var id in shown.Keys)
                if (!pendingSet.ContainsKey(id)) gone.Add(id);
            foreach (var id in gone) Refresh(id, removed: true);

            // Clearing the queue makes later calls return true straight away.
            pendingSet = null;
            pendingLooks.Clear();
            // Unlike ApplyCells, the spread-out path snaps again after it finishes.
            Snap();
            return true;
        }

        // Bit layout of a look: bit 0 is healed, then three bits per band.
        private const int GrowthShift = 1;
        /// <summary>
        /// Look packs seven fields. Bit 0 is healed. Bits 1–3 hold the tallest planted tree's
        /// growth and bits 4–6 the planted tree count. Bit 7 is enhanced. Bits 8–10 hold native
        /// growth and bits 11–13 the native count. Bits 14–16 hold soil, which is clamped to 0–4.
        /// Each three-bit field is capped at 7.
        /// </summary>
        private const int CountShift = 4;
        private const int EnhancedShift = 7;
        private const int NativeGrowthShift = 8;
        private const int NativeCountShift = 11;
        private const int SoilShift = 14;

        /// <summary>One cell's tint band from what it holds — a state may carry none
        /// of it (a stale snapshot, or a test's) and reads as bare.</summary>
        public static int Look(JObject state, IReadOnlyList<PlantIndex.Plant> inHex = null)
        {
            // Both counts run over the one tree set — a pre-existing plant is
            // ground you started from, and this is the bar of what you made.
            var soil = 0;
            // Example: a healed cell with one planted tree at growth 2 and stored soil 3 packs as
            // 1 | 2<<1 | 1<<4 | 3<<14 = 49173.
            var tallest = 0; var planted = 0; var nativeGrowth = 0; var natives = 0;
            if (state?["plants"] is JObject live && live["trees"] is JArray trees)
                foreach (var item in trees)
                {
                    if (item is not JObject tree) continue;
                    // Trees flagged preExisting never count toward the growth or planted bands.
                    if ((bool?)tree["preExisting"] == true) continue;
                    // A tree with no growth value counts as growth 1.
                    tallest = Mathf.Max(tallest, (int?)tree["growth"] ?? 1); planted++;
                }
            // The stored soil value is the floor. Native plants can raise it below, but never
            // lower it.
            soil = Mathf.Max(soil, SoilValue.Stored(state) ?? 0);
            // The natives are tallied from the state only when no hex list is given. With a hex
            // list, that list replaces the state's plants for natives, soil and enhanced.
            if (inHex is null && state?["plants"] is JObject book)
            {
                void tally(JObject plant)
                {
                    // Only plants whose regionStatus is exactly "native" count. Non-natives and
                    // null entries add nothing.
                    if (plant is null || (string)plant["regionStatus"] != "native") return;
                    soil = Mathf.Max(soil, SoilValue.LevelOfStage((int?)plant["growth"] ?? 1));
                    // A pre-existing native still raises the soil level, but it is left out of the
                    // native growth and count.
                    if ((bool?)plant["preExisting"] == true) return;
                    nativeGrowth = Mathf.Max(nativeGrowth, (int?)plant["growth"] ?? 1);
                    natives++;
                }
                if (book["trees"] is JArray books) foreach (var item in books) tally(item as JObject);
                // Ground covers are tallied the same way as trees, so they raise the soil level
                // and add to the native counts.
                foreach (var plant in GroundCoverSlots.GroundCovers(state)) tally(plant);
            }
            var enhanced = false;
            // The trees counted from state above still feed the growth and planted bands even when
            // a hex list is given.
            if (inHex is not null)
                foreach (var plant in inHex)
                {
                    // In a hex reply the cover plants live in their own list — count them
                    // into the natives and into the soil.
                    if (plant.Status == "native") soil = Mathf.Max(soil, SoilValue.LevelOfStage(plant.Growth));
                    if (plant.PreExisting) continue;
                    // Enhanced is set if any non-pre-existing plant in the hex list is enhanced,
                    // whether or not it is native.
                    enhanced |= plant.Enhanced;
                    if (plant.Status != "native") continue;
                    nativeGrowth = Mathf.Max(nativeGrowth, plant.Growth);
                    natives++;
                }
            // Values above their field's cap saturate rather than spill into the next field. For
            // example, 9 planted trees are stored as 7.
            return
                (SoilValue.Healed(state) ? 1 : 0) |
                (Mathf.Min(tallest, 7) << GrowthShift) |
                (Mathf.Min(planted, 7) << CountShift) |
                (enhanced ? 1 << EnhancedShift : 0) |
                (Mathf.Min(nativeGrowth, 7) << NativeGrowthShift) |
                (Mathf.Min(natives, 7) << NativeCountShift) |
                (Mathf.Clamp(soil, 0, 4) << SoilShift);
        }

        /// <summary>The soil level a look carries, 0 to 4.</summary>
        public static int SoilOfLook(int look) => (look >> SoilShift) & 7;

        /// <summary>How green to paint a cell, 0 (bare) to 1 (dark enhanced) — one
        /// place's reading of all that a cell's look says.</summary>
        public static float Greenness(int look)
        {
            // The result depends only on the growth and planted bands and the enhanced bit.
            // Healed, soil and the native fields do not affect greenness.
            var growth = (look >> GrowthShift) & 7;
            var planted = (look >> CountShift) & 7;
            var enhanced = (look & 1 << EnhancedShift) != 0;
            // A zero in either band means bare, so the result is 0.
            if (planted == 0 || growth == 0) return 0f;
            // The planted count picks the base level (1, 2, ≥3 trees give 0.35, 0.6, 0.85;
            // enhanced gives 1). Growth, capped at 4, then scales it from half to full. Example: 2
            // trees at growth 3 give 0.6 × Lerp(0.5, 1, 2/3) = 0.6 × 0.833 = 0.5.
            return (enhanced ? 1f : planted >= 3 ? 0.85f : planted == 2 ? 0.6f : 0.35f)
                * Mathf.Lerp(0.5f, 1f, (Mathf.Min(growth, 4) - 1) / 3f);
        }
        // The four marks are currently-hover, currently-selection, currently-blocked, and
        // whether the player has picked the raze tool — all of which are this class's to
        // name now rather than each caller's to thread through: `Marks` hands the whole
        // set over as one, and the setters below are what the view reports into, each
        // swapping only the cell it replaces.
        private string hovered, selected, blocked;
        private bool razeTool;
        public (string Hovered, string Selected, string Blocked, bool RazeTool) Marks
        {
            // The setter assigns all four marks at once and repaints nothing. The
            // SetHovered/SetSelected/SetBlocked/SetRazeTool methods below are the ones that
            // repaint the affected cells.
            get => (hovered, selected, blocked, razeTool);
            set
            {
                hovered = value.Hovered; selected = value.Selected;
                blocked = value.Blocked; razeTool = value.RazeTool;
            }
        }

        public void SetHovered(string index) => Swap(ref hovered, index);
        public void SetSelected(string index) => Swap(ref selected, index);
        public void SetBlocked(string index) => Swap(ref blocked, index);
        /// <summary>
        /// Only the hovered cell shows the raze colour, so toggling the tool repaints that cell
        /// alone, and does nothing when the value is unchanged.
        /// </summary>
        public void SetRazeTool(bool active)
        {
            if (razeTool == active) return;
            razeTool = active;
            if (hovered is not null) Refresh(hovered);
        }

        /// <summary>
        /// Everything painted but not yet on the GPU goes up in one go.
        /// </summary>
        public void Flush()
        {
            // The ground's pending paint goes up first, then each field's pending upload. Health
            // and ForestFloor are skipped when absent.
            using var _ = PerfMarkers.CellFlush.Auto();
            ground?.Flush();
            Restoration.Upload();
            Health?.Field?.Upload();
            ForestFloor?.Upload();
        }

        /// <summary>
        /// The field is updated before either refresh, so the old cell repaints without the mark
        /// and the new one with it. Setting the same index again does nothing.
        /// </summary>
        private void Swap(ref string field, string index)
        {
            if (field == index) return;
            var previous = field;
            field = index;
            if (previous is not null) Refresh(previous);
            if (index is not null) Refresh(index);
        }

        /// <summary>
        /// With no look and not removed, the stored look is kept, or derived from state if the cell
        /// was never painted. This is the path the mark setters use.
        /// </summary>
        private void Refresh(string index, int? look = null, bool removed = false)
        {
            // Cells unknown to the site or the ground, and cells drawn as surroundings, return
            // here without touching `shown` or any field.
            if (ground is null || !site.CellsByIndex.TryGetValue(index, out var cell)
                || !ground.TryGetBaseColor(index, out var @base)) return;
            if (site.DrawnAsSurroundings(cell)) return;
            // The cell's state is only read when no look was handed in.
            var state = look is null && !removed ? cells[index] as JObject : null;
            // Removal, or the absence of both a look and a state, forgets the cell. It is then
            // painted as look 0, which is bare.
            if (removed || look is null && state is null) shown.Remove(index);
            else if (look is int value) shown[index] = value;
            else if (!shown.ContainsKey(index)) shown[index] = Look(state);
            var painted = shown.TryGetValue(index, out var paintedLook) ? paintedLook : 0;
            var band = (painted >> GrowthShift) & 7;
            // Healed comes from bit 0 of an explicit look. Otherwise it is read from the cell's
            // state. A removed cell is never healed.
            var healed = !removed && (look is int current ? (current & 1) != 0 : SoilValue.Healed(state));
            // Ground that is not drawn plantable is always painted poor, whatever its soil says.
            var poor = !site.DrawnPlantable(cell) || SoilValue.PoorGround(cell, healed);
            var tint = ThreeColor.Soil(@base, poor);
            // Any nonzero growth band gets at least 0.05 green, so a faint planting is never
            // invisible. Example: 1 tree at growth 1 gives 0.35 × 0.5 = 0.175. The forest-floor
            // value below maps soil 3 to 0.75.
            Restoration.Set(index, band > 0 ? Mathf.Max(Greenness(painted), 0.05f) : 0f);
            Health?.SetYard(index, GroundHealth.OfLook(painted));
            // The other hidden layer — the soil level the cell's look carries.
            ForestFloor?.Set(index, removed ? 0f : SoilOfLook(painted) / 4f);
            var isCurrent = hovered == index;
            var isSelected = selected == index;
            // One only — the razed colour wins, since it is what "remove this plant" means.
            var razed = isCurrent && (razeTool || blocked == index);
            // A hovered cell that is also selected keeps its normal ink unless razed.
            var lifted = isCurrent && !isSelected;
            var ink = razed ? RazeInk : lifted ? HoverInk : band > 0 ? RestoredInk : Ink;
            // The width argument is 0.5 only for a razed or lifted cell. The last argument is
            // growth band ÷ 4, so band 2 gives 0.5 and bands above 4 give more than 1.
            ground.SetCellAppearance(index, tint, ink, razed || lifted ? 0.5f : 0f, poor, band / 4f);
        }
    }
}
