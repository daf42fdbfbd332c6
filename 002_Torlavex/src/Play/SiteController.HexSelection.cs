/*
 * Keeps the set of selected hex ids and everything that depends on it. ApplySelection filters and
 * caps incoming ids, then SelectionChanged bumps SelectionVersion, drops stale raze, plant, animal
 * and focus state, and syncs SelectedCell. Box drags and select strokes order their hexes in a
 * spiral around a start hex. Similar selection matches hexes against the start hex inside fence
 * and tutorial bounds and records its version so CurrentSimilar can tell whether it still holds.
 * Ribbon listing and the focus-card title read plant records from the world's per-hex JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Torlavex.Play
{
    using Ribbon = Ribbons.Ribbon;

    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        public event Action SkillsToggled;
        public event Action ShortcutSheetToggled;
        public event Action SendScreenshotRequested;
        public event Action RecordClipRequested;

        /// <summary>
        /// Each ribboned plant is kept only when the view places it in a selected hex and that
        /// hex's tree list holds an entry with the same id; species comes from that entry. The
        /// result is empty when ribbons are off, nothing is selected, there is no world or there
        /// are no ribbons.
        /// </summary>
        public List<(SiteData.Cell cell, string id, string species, Ribbon ribbon)> RibbonsInSelection()
        {
            var rows = new List<(SiteData.Cell, string, string, Ribbon)>();
            if (!RibbonsOn || selection.Count == 0 || World == null || Ribbons.Count(World) == 0)
                return rows;
            foreach (var (id, ribbon) in Ribbons.All(World))
            {
                if (View?.PlantCell(id) is string cid && selection.Contains(cid) && Site.CellsByIndex.TryGetValue(cid, out var cell)
                    && (Torlavex.Net.WorldCells.Hex(World, cid)?["plants"]?["trees"] is JArray trees)
                    && trees.OfType<JObject>().FirstOrDefault(p => (string)p["id"] == id) is JObject plant)
                    rows.Add((cell, id, (string)plant["species"], ribbon));
            }
            // Named ribbons come first because false sorts before true, then by name and then by
            // plant id, both ordinal; names "Oak", null and "Ash" come out as Ash, Oak, then the
            // unnamed one.
            return rows.OrderBy(r => r.Item4.Name == null).ThenBy(r => r.Item4.Name ?? "", StringComparer.Ordinal).ThenBy(r => r.Item2, StringComparer.Ordinal).ToList();
        }

        public void GoToRibbon(SiteData.Cell cell, string plantId)   // select the ribbon's hex, pick the plant, glide the camera to it
        {
            // A rejected selection stops before the plant pick and the glide. The selection must
            // be applied first, because SelectionChanged clears the plant selection and would undo
            // an earlier PickPlant.
            if (cell == null || !ApplySelection(new[] { cell.index }, SelectOp.Replace)) return;
            PickPlant(plantId, PlantPick.Only);
            cameraController?.GlideTo(new Vector2(cell.x, cell.z));
        }

        public IReadOnlyCollection<string> Selection => selection;
        /// <summary>
        /// Incremented on every SelectionChanged, even when the set ended up unchanged, so readers
        /// compare versions rather than contents.
        /// </summary>
        public int SelectionVersion { get; private set; }

        public FocusTarget Focus { get; private set; }   // what the focus card is about

        // The selection drag's screen rectangle: the touch one first, else the mouse one.
        public Rect? SelectionBox => touchBox ?? mouseBox;
        public event Action TouchBoxStarted;

        public bool BrushSelect { get; private set; }   // the next sweep reads as a box drag, not a camera pan
        /// <summary>
        /// The stored size is clamped on read, not overwritten: with brushSize 4 and three open
        /// sizes it reads 2, and it returns to 4 if the queue cap later allows it.
        /// </summary>
        public int BrushSize { get => Mathf.Min(brushSize, BrushSizesOpen - 1); private set => brushSize = value; }
        /// <summary>The queue cap for the current world, worked out at most once a frame; null when there is none.</summary>
        public long? QueueLimit { get {
            var w = World;
            // The cached value is reused only for the same world object within the same frame; a
            // new world or a new frame recomputes it.
            if (!ReferenceEquals(w, queueLimitWorld) || Time.frameCount != queueLimitFrame)
                (queueLimitWorld, queueLimitFrame, queueLimit) = (w, Time.frameCount, JobSchedule.QueueLimit(w));
            return queueLimit; } }
        /// <summary>How many brush sizes the queue cap allows.</summary>
        public int BrushSizesOpen => HexSelection.BrushSizesOpen(QueueLimit);
        /// <summary>Whether the queue cap allows the add-hexes brushes.</summary>
        public bool AddHexesOpen => HexSelection.AddHexesOpen(QueueLimit);

        // the picked brush verb
        public Verb? ActiveBrush { get; private set; }

        // the likeliest intended brush under the pointer right now
        public Verb? PointedVerb { get; private set; }

        public string LastResult { get; private set; }
        /// <summary>
        /// Besides clearing the result, this stamps LastResultTime and raises Changed.
        /// </summary>
        void Answered()   // state changed and nothing went wrong: clear the last result

        {
            LastResult = null;
            LastResultIsSummary = false;
            LastResultTime = Time.unscaledTime;
            Changed?.Invoke();
        }

        public SiteData.Cell SimilarStart { get; private set; }
        public SimilarMode? Similar { get; private set; }

        public List<SiteData.Cell> PathCorners { get; private set; }
        public bool PathActive => PathCorners != null;

        // Alt takes out; Shift toggles on a click and adds on a drag; otherwise the selection is replaced.
        static SelectOp OpFromModifiers(bool drag = false)
        {
            // Alt is checked first, so Alt with Shift still removes.
            if (KeyInput.Alt) return SelectOp.Remove;
            if (KeyInput.Shift) return drag ? SelectOp.Add : SelectOp.Toggle;
            return SelectOp.Replace;
        }

        public void StopBrush()
        {
            if (ActiveBrush.HasValue) EndBrush();
            if (BrushSelect)
            {
                BrushSelect = false;
                Answered();
            }
            // Changed is raised even when nothing was active; when BrushSelect was on, Answered
            // has already raised it once.
            Changed?.Invoke();
        }

        public void CancelMove()
        {
            if (!MoveHeld) return;
            SetMoveHeld(false, false);
            Answered();
        }

        public void CameraTurnThirds(int steps) => cameraController.TurnThirds(steps);

        public bool CameraGesture => cameraController != null && cameraController.CameraGestureActive;

        public bool HoverSelected => HoveredCell != null && selection.Contains(HoveredCell.index);

        // whether the current select stroke takes hexes out; null when no stroke is running
        public bool? StrokeTakesOut => mouseStrokeOp.HasValue ? mouseStrokeOp == SelectOp.Remove : (bool?)null;

        /// <summary>
        /// Returns false only when the tutorial filter rejects the whole request, and in that case
        /// the selection is left untouched.
        /// </summary>
        public bool ApplySelection(IEnumerable<string> ids, SelectOp op, bool queueCap = true)
        {
            // Null ids, ids not on the site and hexes drawn as surroundings are dropped before
            // anything else.
            var picked = ids.Where(id => id != null && Site.CellsByIndex.TryGetValue(id, out var cell) && !Site.DrawnAsSurroundings(cell)).ToList();
            var allowed = TutorialSelectionFilter(picked, op);
            if (allowed == null) return false;
            picked = allowed;
            // Replace empties the set first; Remove and Replace skip DropLookedAtHexes, and only
            // Add and Toggle call it.
            if (op == SelectOp.Replace) selection.Clear();
            else if (op != SelectOp.Remove) DropLookedAtHexes(picked);
            bool capped = false;
            long? limit = queueCap ? QueueLimit : null;
            int cap = HexSelection.SelectionCap(limit);
            foreach (var id in picked)
            {
                if (op == SelectOp.Remove || op == SelectOp.Toggle && selection.Contains(id))
                    selection.Remove(id);
                else
                {
                    // Reaching the cap breaks out of the whole loop, so later ids are not
                    // processed even if they were removals. With cap 3, {a,b} and Add [c,d,e], c
                    // is added, d sets capped, and e is never looked at.
                    if (selection.Count >= cap && !selection.Contains(id)) { capped = true; break; }
                    selection.Add(id);
                }
            }
            SelectionChanged();
            // The message appears only when there is no queue limit or it is at least 5000, so
            // smaller caps cut the selection without reporting it.
            if (capped && (limit ?? long.MaxValue) >= 5000)
                ReportProblem("You can select up to 5000 hexes. We kept the first 5000.");
            return true;
        }

        /// <summary>
        /// Unlike ClearSelection, this also cancels a pending raze confirmation and ends any brush
        /// or box-drag mode.
        /// </summary>
        public void Deselect()
        {
            CancelRazeConfirmation();
            if (ActiveBrush.HasValue) EndBrush();
            if (BrushSelect) BrushSelect = false;
            ClearSelection();
            Changed?.Invoke();
        }

        public void ClearSelection()
        {
            if (SelectedAnimal != null || Focus != null)
            {
                SelectedAnimal = null;
                Focus = null;
                Changed?.Invoke();
            }
            // With nothing selected and no SelectedCell there is nothing to clear, so the version
            // is not bumped.
            if (selection.Count == 0 && SelectedCell == null) return;
            selection.Clear();
            SelectionChanged();
        }

        void SelectionChanged()
        {
            SelectionVersion++;
            SelectionTime = Time.unscaledTime;
            // A pending raze survives only while the selection is exactly the set it asked about.
            if (PendingRaze != null && !razeAskedFor.SetEquals(selection)) CancelRazeConfirmation();
            ClearPlantSelection();
            if (selection.Count > 0) SelectedAnimal = null;
            if (Focus != null)
            {
                var kind = Focus.Kind;
                // Animal and ambient focus lasts only while nothing is selected. Every other kind
                // lasts only while the selection is exactly its own hex.
                if (kind == "animals" || kind == "ambient" ? selection.Count > 0 : selection.Count != 1 || !selection.Contains(Focus.Cell.index))
                    Focus = null;
            }
            // A selection of exactly one known hex becomes SelectedCell; any other count gives
            // null.
            var single = selection.Count == 1 && Site.CellsByIndex.TryGetValue(selection.First(), out var only) ? only : null;
            if (SelectedCell != single)
            {
                // When SelectedCell has to change, SelectCell is called and this method returns
                // without raising Changed itself.
                SelectCell(single);
                return;
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns the mean position of the selected hexes, skipping ids not on the site: (0,0) and
        /// (2,4) give (1,2). An empty selection falls back to SelectedCell, and no usable hex gives
        /// null.
        /// </summary>
        public Vector2? SelectionCenter()
        {
            if (selection.Count == 0)
            {
                var cell = SelectedCell;
                if (cell == null) return null;
                return new Vector2(cell.x, cell.z);
            }
            float x = 0f, z = 0f;
            int count = 0;
            foreach (var id in selection)
            {
                if (Site.CellsByIndex.TryGetValue(id, out var cell))
                {
                    x += cell.x;
                    z += cell.z;
                    count++;
                }
            }
            if (count == 0) return null;
            return new Vector2(x / count, z / count);
        }

        float ScreenDistance(SiteData.Cell cell, Vector2 canvas)
        {
            var p = viewCamera.WorldToScreenPoint(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z));
            // Squared pixel distance, used only for ordering, so the square root is not needed.
            return (new Vector2(p.x, p.y) - canvas).sqrMagnitude;
        }

        // the project hexes whose ground lies inside the screen box, spiralling out from the one nearest the origin
        List<string> HexesInBox(Vector2 cornerA, Vector2 cornerB, Vector2? origin = null)
        {
            var min = Vector2.Min(cornerA, cornerB);
            var max = Vector2.Max(cornerA, cornerB);
            var ids = new List<string>();
            foreach (var cell in Site.ProjectCells)
            {
                var p = viewCamera.WorldToScreenPoint(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z));
                // p.z > 0 drops ground points behind the camera, which would otherwise project
                // into the box mirrored.
                if (p.z > 0f && p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y)
                    ids.Add(cell.index);
            }
            if (ids.Count == 0) return ids;
            var start = origin ?? cornerA;
            // The hex nearest the origin, with ties broken by ordinal id, becomes the spiral
            // centre, so the same drag always gives the same order.
            var first = Site.CellsByIndex[ids.OrderBy(id => ScreenDistance(Site.CellsByIndex[id], start)).ThenBy(id => id, StringComparer.Ordinal).First()];
            return OrderedHexSet.SpiralSort(ids, id => SpiralKey(first, id));
        }

        void BeginSelectStroke(SiteData.Cell center)
        {
            // A stroke that is already running keeps its first hex; later calls are ignored until
            // EndSelectStroke.
            if (strokeFirst != null) return;
            strokeFirst = center;
            // The count at stroke start marks where this stroke's hexes begin in the ordered
            // selection.
            strokeTail = selection.Count;
        }

        void EndSelectStroke()
        {
            if (strokeFirst == null) return;
            var first = strokeFirst;
            strokeFirst = null;
            // Fewer than two hexes added by the stroke leaves nothing to reorder, and no change is
            // reported.
            if (selection.Count - strokeTail < 2) return;
            // Only the hexes added during the stroke are reordered around its first hex; earlier
            // ones keep their places.
            selection.ReorderFrom(strokeTail, id => SpiralKey(first, id));
            SelectionChanged();
        }

        List<string> WildNow(SiteData.Cell cell)
            => GroundCoverSlots.WildSpeciesNow(cell, Torlavex.Net.WorldCells.Hex(World, cell.index), Catalog);

        /// <summary>
        /// A null species is never wild.
        /// </summary>
        bool GrowsWild(SiteData.Cell cell, string species) => species != null && WildNow(cell).Contains(species);

        bool HasSpecies(string id, string species)
            => SiteRules.Entries(Torlavex.Net.WorldCells.Hex(World, id)).Any(e => (string)e.Plant["species"] == species);

        void SelectSpeciesEverywhere(string species, SiteData.Cell from)
        {
            // A start in a closed tutorial area selects only itself and reports the lock.
            if (SimilarFromClosed(from, SelectOp.Replace)) return;
            var bound = SimilarBound(from);
            var ids = Site.ProjectCells
                .Where(c => HasSpecies(c.index, species) && bound(c))
                .OrderBy(c => (c.x - from.x) * (c.x - from.x) + (c.z - from.z) * (c.z - from.z))
                .Select(c => c.index).ToList();
            ApplySelection(ids, SelectOp.Replace);
            Answered();
        }

        public List<SimilarMode> SimilarModes(SiteData.Cell cell)
        {
            var modes = new List<SimilarMode>();
            if (cell == null) return modes;
            var entries = SiteRules.Entries(Torlavex.Net.WorldCells.Hex(World, cell.index));
            // The order of the modes matters: SelectSimilar falls back to the first one, so trees
            // win over ground cover, wild grass and bare soil.
            if (entries.Any(e => e.Kind == "tree")) modes.Add(SimilarMode.Species);
            if (entries.Any(e => e.Kind != "tree")) modes.Add(SimilarMode.GroundCover);
            if (WildNow(cell).Count > 0) modes.Add(SimilarMode.WildGrass);
            // Bare soil requires no entries, no fence post and no infrastructure on the hex.
            if (entries.Count == 0 && !IsPost(cell.index) && (cell.infrastructure == null || cell.infrastructure.Count == 0)) modes.Add(SimilarMode.BareSoil);
            return modes;
        }

        public string SimilarLabel(SimilarMode mode, SiteData.Cell cell)
        {
            string id = SimilarKey(mode, cell).key;
            return mode == SimilarMode.Species ? "Same species: " + Catalog.Name(id) : mode == SimilarMode.GroundCover ? "Same ground cover: " + Catalog.Name(id) : mode == SimilarMode.WildGrass ? "Same wild grass: " + Catalog.Name(id) : "Bare soil";
        }

        (string key, Func<SiteData.Cell, bool> match) SimilarKey(SimilarMode mode, SiteData.Cell start)
        {
            var cells = Torlavex.Net.WorldCells.Of(World);
            // The seed is the start hex's first tree entry, or its first non-tree entry for
            // GroundCover; with no such entry the key is null.
            var seed = SiteRules.Entries(cells?[start.index])
                .FirstOrDefault(e => mode == SimilarMode.GroundCover ? e.Kind != "tree" : e.Kind == "tree").Plant;
            switch (mode)
            {
                // A hex matches Species only when it holds the seed species as a tree and
                // SiteRules.LifeDead is false for that hex.
                case SimilarMode.Species: { var species = (string)seed?["species"]; return (species, c => { var v = cells?[c.index]; return SiteRules.SpeciesIn(v, species, "tree") > 0 && !SiteRules.LifeDead(v); }); }
                case SimilarMode.GroundCover: { var species = (string)seed?["species"]; return (species, c => SiteRules.SpeciesIn(cells?[c.index], species, "groundCover") > 0); }
                // Wild grass matches on the first species growing wild at the start hex right now.
                case SimilarMode.WildGrass: { var species = WildNow(start).FirstOrDefault(); return (species, c => WildNow(c).Contains(species)); }
                // Bare soil matches hexes with no entries, no post aspect and no infrastructure,
                // the same test SimilarModes uses.
                default: return (null, c => { var v = cells?[c.index]; return SiteRules.Entries(v).Count == 0 && !IsPost(c.index) && ((c.infrastructure == null || c.infrastructure.Count == 0)); });
            }
        }

        // Similar's region, bounded by the fences and the tutorial.
        Func<SiteData.Cell, bool> SimilarBound(SiteData.Cell start)
            => HexSelection.SimilarBound(start, Tutorial, (World?["fencePosts"] as JArray)?.Select(p => (string)p), (World?["fenceSegments"] as JArray)?.Select(k => (string)k), Site);

        // A start hex in a closed tutorial area: select just that hex (unless taking out), report the lock, and return true.
        bool SimilarFromClosed(SiteData.Cell start, SelectOp op)
        {
            if (start == null || !TutorialCloses(start)) return false;
            if (op != SelectOp.Remove)
                ApplySelection(new List<string> { start.index }, op == SelectOp.Add ? SelectOp.Add : SelectOp.Replace);
            ReportProblem(GameText.Problem("area-locked"));
            Answered();
            return true;
        }

        /// <summary>Select every hex like the start hex, by the mode given (or the first that applies), within the start's region.</summary>
        public void SelectSimilar(SiteData.Cell start, SimilarMode? mode = null, SelectOp op = SelectOp.Replace)
        {
            // Similar does nothing while a path is being laid.
            if (PathActive) return;
            var modes = SimilarModes(start);
            if (modes.Count == 0) { ReportProblem(FieldHooks.TouchOnly ? "Nothing here to match. Hold land, a plant, or ground cover." : "Nothing here to match. Double-click land, a plant, or ground cover."); return; }
            if (SimilarFromClosed(start, op)) return;
            // A requested mode is used only when it applies to the start hex; otherwise the first
            // mode that applies is taken.
            var use = mode != null && modes.Contains((SimilarMode)mode) ? (SimilarMode)mode : modes[0];
            var (key, match) = SimilarKey(use, start);
            var bound = SimilarBound(start);
            // The search stops at 5000 hexes, and the cap in ApplySelection still applies
            // afterwards.
            var ids = HexSelection.Similar(start, c => !Site.DrawnAsSurroundings(c) && match(c) && bound(c), Site, 5000)
                .Select(c => c.index).ToList();
            ApplySelection(ids, op);
            SimilarStart = start;
            Similar = use;
            // Recorded after ApplySelection has bumped the version, so CurrentSimilar stays set
            // until the next selection change; Answered does not bump it.
            similarVersion = SelectionVersion;
            Answered();
        }

        /// <summary>The mode the current Similar ran, if no other selecting has happened since.</summary>
        public SimilarMode? CurrentSimilar => similarVersion == SelectionVersion ? Similar : null;

        public void ClearFocus()
        {
            if (Focus == null) return;
            Focus = null;
            Changed?.Invoke();
        }

        /// <summary>The actions the focus card offers, with their words.</summary>
        public List<(FocusVerb verb, string label, string key, bool enabled)> FocusVerbs() => Focus is not { Kind: "plant" } plant
            ? new List<(FocusVerb, string, string, bool)>()
            : new List<(FocusVerb, string, string, bool)>
            {
                (FocusVerb.RazePlant, plant.Armed == FocusVerb.RazePlant ? "Raze: press again" : "Raze", "R", plant.PlantId != null),
                (FocusVerb.SelectSpecies, "Select this species", "S", plant.Species != null),
            };

        /// <summary>The focus card's title for the current Focus, or null when there is none.</summary>
        public string FocusTitle()
        {
            var f = Focus;
            if (f == null) return null;
            switch (f.Kind)
            {
                case "plant":
                {
                    // The plant is looked up by id among the hex's residents; if it is missing,
                    // the title still shows size 1 with no seed or pre-existing parts.
                    var plant = SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World, f.Cell.index)).FirstOrDefault(p => (string)p["id"] == f.PlantId);
                    var pre = (bool?)plant?["preExisting"] == true ? " · was here before" : "";
                    var seeds = (int?)plant?["seeds"] ?? 0;
                    // The seed part is added only when the plant has at least one ripe seed.
                    var harvest = seeds > 0 ? " · " + Plural(seeds, "ripe seed", "ripe seeds") : "";
                    return $"{Catalog.Name(f.Species)} · size {(int?)plant?["growth"] ?? 1}{harvest}{pre}";
                }
                case "animals":
                    return Capital(AnimalsName(f.Animals));
                case "ambient":
                    // The bridge id and adopted dogs get their own titles; any other ambient id is
                    // titled as a chicken.
                    return f.AmbientId == "bridge" ? "Bridge · the patrol dog" : FieldHooks.IsAdoptedDog(f.AmbientId) ? AdoptedDogTitle(f.AmbientId) : "Chicken";
                case "post":
                    return $"Fence post · {Plural(LinesAt(f.Cell.index).Count, "line", "lines")}";
                case "building":
                    return BuildingName(f.BuildingKind);
            }
            return null;
        }

        /// <summary>
        /// Kinds are listed in PestKind.All order. A kind seen once reads "a" when it is the only
        /// id and "1" otherwise, and larger counts use the lowercased kind title. Ids that match no
        /// kind are not counted; if nothing matches, the result is "an animal".
        /// </summary>
        static string AnimalsName(List<string> ids)
        {
            var parts = PestKind.All
                .Select(kind => new { kind, count = ids.Count(id => PestKind.OfEntity(id) == kind) })
                .Where(p => p.count > 0)
                .Select(p => p.count == 1 ? (ids.Count == 1 ? "a " : "1 ") + p.kind.One : p.count + " " + p.kind.Title.ToLowerInvariant())
                .ToList();
            return parts.Count == 0 ? "an animal" : string.Join(" and ", parts);
        }
    }
}
