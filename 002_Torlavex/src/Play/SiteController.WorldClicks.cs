/*
 * Turns pointer rays over the site's ground into picks, selections and item cards, and names what
 * the pointer hovers for a tooltip. PickThing is the one raycast that ClickWorld, AnimalAt and
 * UpdateHoverThing all share, so a click, a verb button and the tooltip agree on what lies under
 * the pointer. ClickWorld branches on the modifier op. Toggle and add clicks edit the cell
 * selection. Plain clicks select an animal, a cell, or on a second click the plant in that cell.
 * Verbs from the popup act on the Focus set by SetFocus, felling needs two taps through Armed, and
 * most state changes end by raising Changed so the interface redraws.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        /// <summary>
        /// An unknown or null kind falls to the discard arm and reads "Building".
        /// </summary>
        public static string BuildingName(string kind) => kind switch
        {
            "container" => "Shipping container",
            "solar" => "Solar array",
            "tank" => "Water tank",
            "canopy" => "Shade canopy",
            "equipment" => "Equipment",
            "hip-roof" => "House",
            _ => "Building",
        };

        /// <summary>
        /// Keeps the fence segments whose '|'-separated parts include the post, so "a|b" matches
        /// post "b" but not "ab". Gives an empty list when the world or its fenceSegments array is
        /// absent.
        /// </summary>
        List<string> LinesAt(string post) => (World?["fenceSegments"] as JArray)?
            .Select(s => (string)s).Where(s => s.Split('|').Contains(post)).ToList()
            ?? new List<string>();


        /// <summary>Runs a verb chosen from the plant's popup.</summary>
        public void RunFocusVerb(FocusVerb verb)
        {
            // With nothing focused there is nothing for a verb to act on.
            if (Focus is not FocusTarget f) return;
            // Only verbs listed by FocusVerbs can run; a verb with no row yields the default row,
            // whose label is null.
            var row = FocusVerbs().FirstOrDefault(i => i.verb == verb);
            if (row.label == null) return;
            // A listed but disabled verb explains itself through ReportProblem instead of running.
            if (!row.enabled)
            {
                ReportProblem(FocusRefusal(verb, f));
                return;
            }
            // Pressing any other verb disarms a pending fell, so the next fell starts again from
            // its first tap.
            if (verb != FocusVerb.RazePlant && f.Armed != null)
            {
                f.Armed = null;
                Changed?.Invoke();
            }
            switch (verb)
            {
                case FocusVerb.RazePlant:
                    // Arm on the first tap, cut down and close on the second.
                    if (f.Armed != FocusVerb.RazePlant)
                    {
                        // First tap only arms, and Changed lets the popup show the armed state.
                        f.Armed = FocusVerb.RazePlant;
                        Changed?.Invoke();
                    }
                    else
                    {
                        // The local f keeps the cell and plant, so the focus can be cleared before
                        // the job starts; the job covers the focused cell and picks only that
                        // plant.
                        f.Armed = null;
                        ClearFocus();
                        StartJob(JobVerb.Raze, new List<string> { f.Cell.index },
                            new JobOptions { Picks = new List<string> { f.PlantId } });
                    }
                    break;
                // Selects that species everywhere it grows.
                case FocusVerb.SelectSpecies:
                    // Selection moves to every cell growing the focused plant's species.
                    SelectSpeciesEverywhere(f.Species, f.Cell);
                    break;
            }
        }

        // Why a verb won't run.
        static string FocusRefusal(FocusVerb verb, FocusTarget focus) =>
            "That doesn't work here.";

        // The species in the seed pouch slot, if any (inventory slots may be gaps).
        string PouchSpecies(int slot) =>
            ((SeedBank?["pouch"] as JArray)?.ElementAtOrDefault(slot) as JObject)?["species"] is { } s
                ? (string)s : null;

        /// <summary>What the ray points at: an animal, then an ambient creature, then a fallen
        /// stump, then a building, plant or fence post on the cell under the ground hit. The
        /// cell and the ground point come back alongside.</summary>
        (FocusTarget thing, Cell cell, Vector2? ground) PickThing(Ray ray, Vector2 window)
        {
            // The ground hit is optional; without it the ray can still land on animals or stumps.
            var hit = GroundHit(ray);
            // The cell comes from the hit point's x and y in the site frame, and is null when the
            // ground was missed.
            var cell = hit is { } h ? locator.Find(h.point.x, h.point.y) : null;
            // With no ground hit, creatures and stumps may be picked at any range.
            var distance = hit is { } g ? g.dist : float.MaxValue;
            // Ambient creatures only count in front of the ground, so nothing hidden below the
            // terrain is picked.
            var ambient = FieldHooks.AmbientAnimals.Invoke()?.Pick(ray, distance);
            // Reach shrinks to the ambient creature's distance, so a goat or cow wins only when it
            // is nearer than that creature.
            var reach = ambient is { } a ? a.distance : distance;
            // A cow is tried only when no goat answers.
            if ((View?.PickGoat(ray, reach) ?? View?.PickCow(ray, reach)) is { } animal)
                return (new FocusTarget { Kind = "animals", Animals = new List<string> { animal }, Cell = cell, Screen = window,
                    Ground = hit?.point ?? default }, cell, hit?.point);
            // Animals come first, then ambient creatures, then stumps. The order decides
            // overlapping picks.
            if (ambient is { } spotted)
                return (new FocusTarget { Kind = "ambient", AmbientId = spotted.id, Cell = cell, Screen = window,
                    Ground = hit?.point ?? default }, cell, hit?.point);
            // Stumps are matched against the full ground distance and return the stump's own cell
            // and point, not the ground cell.
            if (StumpPickUnder(ray, distance) is { } d)
                return (new FocusTarget { Kind = "plant", Cell = d.cell, PlantId = (string)d.trunk["id"],
                    Species = (string)d.trunk["species"], Screen = window, Ground = d.point }, d.cell, d.point);
            // Nothing hit and no ground cell: all three parts are null.
            if (cell == null) return (null, null, null);

            // Safe to unwrap, since cell is only set when the ground was hit.
            var at = hit.Value.point;

            // Buildings read before the residents.
            if (cell.infrastructure is { Count: > 0 } buildings)
                return (new FocusTarget { Kind = "building", Cell = cell,
                    BuildingKind = Site.infrastructure?.FirstOrDefault(s => s.id == buildings[0])?.kind,
                    Screen = window, Ground = at }, cell, at);

            // The resident nearest the point, free fallen trunks included.
            var hexMap = WorldCells.Hex(World, cell.index);
            // Fallen trunks not tied to a plant count as residents, so a tap can land on them too.
            var residents = SiteRules.Residents(hexMap);
            // Copied to a list so the count check and the merge below walk it only once.
            var trunks = FallenTrees.FreeTrunks(hexMap, Site?.siteId, FallenTrees.RuleTime(World)).ToList();
            if (residents.Count > 0 || trunks.Count > 0)
            {
                // The merged list is built only when trunks exist. Residents come first, so on
                // equal scores a resident beats a trunk.
                var pick = NearestResident(cell,
                    trunks.Count == 0 ? residents : residents.Concat(trunks).ToList(), at);
                return (new FocusTarget
                {
                    Kind = "plant",
                    Cell = cell,
                    PlantId = (string)pick["id"],
                    Species = (string)pick["species"],
                    Screen = window,
                    Ground = at,
                }, cell, at);
            }

            // A fence post is picked only on a cell with no building and no resident.
            if (IsPost(cell.index))
                return (new FocusTarget { Kind = "post", Cell = cell, Screen = window, Ground = at }, cell, at);

            // An empty cell still returns the cell and point, so a click can select it.
            return (null, cell, at);
        }

        // Stumps carry no collider: probe them in the hexes under the ray within reach,
        // keeping the nearest hit.
        (Cell cell, JObject trunk, Vector2 point)? StumpPickUnder(Ray ray, float end)
        {
            // Stump hit tests go through the decor registry; without it, or without a site, no
            // stump is picked and the cache is left unchanged.
            var registry = View?.Decor;
            if (registry == null || Site == null) return null;
            var pickWorld = World;
            // Same world object, reach and ray as the last call return the stored answer, so a
            // still pointer hovering each frame skips the hex walk.
            if (ReferenceEquals(pickWorld, stumpPickWorld) && end == stumpPickEnd
                && ray.origin.Equals(stumpPickRay.origin) && ray.direction.Equals(stumpPickRay.direction))
                return stumpPick;
            // The cache key is stored before the walk, and the answer is stored at the end.
            stumpPickWorld = pickWorld; stumpPickEnd = end; stumpPickRay = ray;
            // Fills stumpPickHexes in place with the hexes along the ray, capped at TreeRayMeters.
            HexesUnderRay(ray, Mathf.Min(end, TreeRayMeters), StumpRayHeight, stumpPickHexes);
            var now = FallenTrees.RuleTime(pickWorld);
            (Cell, JObject, Vector2)? best = null;
            // Hexes outside the site's cells, or with no hex data, are skipped.
            foreach (var index in stumpPickHexes)
            {
                if (!Site.CellsByIndex.TryGetValue(index, out var cell)) continue;
                var map = WorldCells.Hex(pickWorld, index);
                if (map is null) continue;
                foreach (var trunk in FallenTrees.StumpsOf(map, Site.siteId, now))
                    if (registry.StumpHit((string)trunk["id"], ray) is (var along, _, _, _) && along < end)
                    {
                        // The reach shrinks to each hit, so only nearer stumps replace the best.
                        // Hits at 12 then 9 keep 9, and a later 10 is ignored.
                        end = along;
                        // The hit point goes back into the site frame so it matches ground points
                        // from GroundHit.
                        var (px, pz) = SiteFrame.FromUnity(ray.GetPoint(along));
                        // A stump hosted by another record is reported as that record, falling
                        // back to the stump itself.
                        best = (cell, FallenTrees.HostedBy(map, (string)trunk["id"]) ?? trunk, new Vector2(px, pz));
                    }
            }
            // A miss (null) is cached too.
            return stumpPick = best;
        }

        /// <summary>The animal or ambient creature under a screen point, as the verb buttons
        /// read it; null where none stands.</summary>
        public string AnimalAt(Vector2 window)
            => PickThing(viewCamera.ScreenPointToRay(FixedCanvas.Pointer(window)), window).thing is { Kind: "animals" or "ambient" } thing
                ? thing.Kind == "animals" ? thing.Animals[0] : thing.AmbientId
                : null;

        /// <summary>
        /// True while any focus, selection, follow, move, path, brush, pending fell or fence-line
        /// state is active.
        /// </summary>
        bool StepBackHasMode => Focus != null || SelectedAnimal != null || cameraController.Following || MoveHeld || PathActive
                             || ActiveBrush != null || BrushSelect || PendingRaze != null || FenceLinesMode || plantSelection.Count > 0;

        void ClickWorld(Ray ray, Vector2 window)
        {
            // A tap already claimed through FieldTapTaken does nothing here.
            if (FieldTapTaken?.Invoke() ?? false) return;
        var op = OpFromModifiers();
            // One pick serves every branch below, so they all judge the same target.
            var (thing, cell, _) = PickThing(ray, window);

            // Toggle and add clicks never open cards or select animals; they only edit picks and
            // cells.
            if (op != SelectOp.Replace)
            {
                // A toggle click tries the fence lines, then a plant already picked, before
                // changing the cell selection.
                if (op == SelectOp.Toggle && FenceLinesClick(cell))
                    return;
                if (op == SelectOp.Toggle && ShiftClickPlant(thing, cell))
                    return;
                // A modified click off the ground does nothing.
                if (cell != null)
                    ApplySelection(new[] { cell.index }, op);
                return;
            }

            // A click on an animal selects it and opens its card.
            if (thing is { Kind: "animals" or "ambient" })
            {
                // The selection is cleared first, so the animal stands alone as what is selected.
                ClearSelection();
                SelectedAnimal = thing.Kind == "animals" ? thing.Animals[0] : thing.AmbientId;
                // SelectionTime is stamped with unscaled time, so it holds while the game is
                // paused or slowed.
                SelectionTime = Time.unscaledTime;
                SetFocus(thing);
                return;
            }

            // Any pick above came with a cell; only a bare miss reaches here.
            if (cell == null)
            {
                // Off the ground: nothing underneath the ray.
                ClearSelection();
                return;
            }

            // Plain click: the cell becomes the selection; a second plain click on the same
            // cell picks the plant beneath the pointer.
            var alreadySelected = selection.Count == 1 && selection.Contains(cell.index);
            // The first click selects the cell and the second click on a plant there picks it.
            // Clicks on another cell, or with several cells selected, reselect instead.
            if (thing is { Kind: "plant" } && alreadySelected)
            {
                PickPlant(thing.PlantId, PlantPick.Only);
                // Plays the same tone as a toggle-click plant pick.
                if (SoundOn) ToneRequested?.Invoke(520f, 0.05f);
                return;
            }
            SelectClicked(thing, cell);
        }

        /// <summary>Whatever a plain click picks, that cell becomes the selection; a plant
        /// becomes the selected resident, anything else gets the focus.</summary>
        void SelectClicked(FocusTarget thing, Cell cell)
        {
            // If ApplySelection refuses the cell, no resident or focus is set either.
            if (!ApplySelection(new[] { cell.index }, SelectOp.Replace)) return;
            if (thing == null)
            {
                // An empty cell plays a tone that differs from the plant pick.
                if (SoundOn) ToneRequested?.Invoke(420f, 0.05f);
                return;
            }

            if (thing.Kind == "plant")
            {
                // A plant only becomes the selected resident and opens no card; buildings, posts
                // and other targets get the focus.
                SelectedResidentId = thing.PlantId;
                return;
            }

            SetFocus(thing);
        }

        /// <summary>A toggle click on a plant in a selected cell, while plants are picked,
        /// toggles that plant (or its species) in the picks.</summary>
        bool ShiftClickPlant(FocusTarget thing, Cell cell)
        {
            // Returns false unless plants are already picked in a selected cell, so ClickWorld
            // falls back to toggling the cell.
            if (thing?.Kind != "plant" || cell == null || plantSelection.Count == 0 || !selection.Contains(cell.index))
                return false;
            // Picks hold species or plant ids depending on PlantRowsAreSpecies, and the toggle
            // follows that form.
            PickPlant(PlantRowsAreSpecies ? thing.Species : thing.PlantId, PlantPick.Toggle);
            if (SoundOn) ToneRequested?.Invoke(520f, 0.05f);
            return true;
        }

        /// <summary>Selects the cells around <paramref name="start"/> (or the earlier
        /// multi-cell selection when it holds the start) that grow the species, nearest
        /// first, and picks that species' plants there.</summary>
        void SelectSpeciesNearby(string species, Cell start, HashSet<string> before, bool add = false)
        {
            // Without add, an earlier selection of several cells that holds the start is searched.
            // Otherwise the brush of radius 2 around start is used, minus surroundings cells.
            // Cells sort by squared distance from start, and ties go by ordinal index: start (0,0)
            // with cells at (1,0) and (0,2) scores 1 and 4.
            var grid = (!add && before is { Count: > 1 } && before.Contains(start.index)
                    ? before.Select(id => Site.CellsByIndex.TryGetValue(id, out var c) ? c : null)
                        .Where(c => c != null).ToList()
                    : HexSelection.Brush(start, 2, Site)
                        .Where(c => !Site.DrawnAsSurroundings(c)).ToList())
                .Where(c => HasSpecies(c.index, species))
                .OrderBy(c => (c.x - start.x) * (c.x - start.x) + (c.z - start.z) * (c.z - start.z))
                .ThenBy(c => c.index, StringComparer.Ordinal)
                .Select(c => c.index)
                .ToList();
            // Nothing of that species here.
            if (grid.Count == 0) return;
            // When adding, the species already picked carry over.
            var pickedBefore = new HashSet<string>(StringComparer.Ordinal);
            // SelectedCell is read here before ApplySelection changes the selection. Plant-id
            // picks in that cell are turned into species so they can carry over.
            if (add && PlantRowsAreSpecies)
                pickedBefore.UnionWith(plantSelection);
            else if (add && !PlantRowsAreSpecies && SelectedCell is { } current)
                foreach (var plant in SiteRules.Residents(WorldCells.Hex(World, current.index)))
                    if (plantSelection.Contains((string)plant["id"]))
                        pickedBefore.Add((string)plant["species"]);
            // Adding keeps the earlier cells; otherwise the grid replaces them.
            ApplySelection(grid, add ? SelectOp.Add : SelectOp.Replace);
            if (selection.Count > 1)
            {
                // Over several cells the picks are species.
                SetPlantSelection(pickedBefore.Append(species));
            }
            else
            {
                // With one cell, the picks are that cell's plant ids whose species is the chosen
                // or a carried-over one.
                SetPlantSelection(SiteRules.Residents(WorldCells.Hex(World, selection.First()))
                    .Where(p => (string)p["species"] == species
                        || pickedBefore.Contains((string)p["species"]))
                    .Select(p => (string)p["id"]));
            }
            // Answered runs only once a selection was made; the empty-grid return skips it.
            Answered();
        }

        /// <summary>Who is standing in <paramref name="cell"/> right now: goats first, then
        /// cows, by their current cell; then the bridge animal, the chickens and adopted dogs
        /// where their nodes stand. Names as the card head speaks them.</summary>
        public List<(string id, string name)> AnimalsIn(Cell cell)
        {
            // A null cell gives an empty list.
            var found = new List<(string, string)>();
            if (cell == null) return found;
            // Goats and cows are matched by their recorded currentIndex, not by where their model
            // stands.
            foreach (var field in new[] { "goats", "cows" })
                foreach (JObject animal in (World?[field] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    if ((string)animal["currentIndex"] == cell.index && (string)animal["id"] is { } id)
                        found.Add((id, Capital(AnimalName(id))));
            // The dog joins in only once the field adopts her.
            var dogs = (World?["dogs"] as JArray)?.OfType<JObject>().Select(dog => (string)dog["id"])
                    .Where(FieldHooks.IsAdoptedDog) ?? Enumerable.Empty<string>();
            // These stand on their own nodes: the cell is the one under the node's position.
            foreach (var id in new[] { "bridge" }
                .Concat(Enumerable.Range(0, FieldHooks.AmbientAnimals.Invoke()?.ChickenCount ?? 0)
                    .Select(i => $"chicken:{i}"))
                .Concat(dogs))
            {
                // An animal whose Clickable answers false, or that has no root node, is left out.
                // A missing ambient source gives null rather than false, so the animal stays in.
                if (FieldHooks.AmbientAnimals.Invoke()?.Clickable(id) == false || AnimalRoot(id) is not { } node) continue;
                var (px, pz) = SiteFrame.FromUnity(node.transform.position);
                // The node's position is located back to a cell, so a chicken counts wherever it
                // has walked to.
                if (locator.Find(px, pz)?.index != cell.index) continue;
                // Chickens all read "Chicken"; the others go through AnimalName.
                found.Add((id, id.StartsWith("chicken:") ? "Chicken" : Capital(AnimalName(id))));
            }
            return found;
        }

        /// <summary>Opens an animal's card from the inspector chip: select the animal and
        /// raise its card, as a click would.</summary>
        public void SelectAnimal(string id)
        {
            // A null id changes nothing.
            if (id == null) return;
            var ambient = FieldHooks.IsAmbientAnimal(id);
            // The cell is read before ClearSelection runs and goes into the focus target.
            var cell = SelectedCell;
            ClearSelection();
            SelectedAnimal = id;
            SelectionTime = Time.unscaledTime;
            // Ambient creatures get an ambient target and others an animals target, matching what
            // PickThing builds for a click.
            SetFocus(ambient ? new FocusTarget { Kind = "ambient", AmbientId = id, Cell = cell }
                             : new FocusTarget { Kind = "animals", Animals = new List<string> { id }, Cell = cell });
        }

        /// <summary>What a fresh tap on the ground would target: the plant or animal
        /// under the pointer right now, the same raycast a plain click uses.</summary>
        public FocusTarget HoverThing { get; private set; }

        /// <summary>
        /// Runs each update with whether the pointer is over interface.
        /// </summary>
        void UpdateHoverThing(bool overInterface)
        {
            FocusTarget thing = null;
            // A captured hover target overrides the live raycast.
            if (captureHoverThing != null) thing = captureHoverThing;
            else if (!overInterface && MouseInput.Current is { } m && !MoveHeld && !PathActive
                && ActiveBrush == null && !BrushSelect)
            {
                // The live pick is skipped over interface and during move, path and brush modes,
                // so the hover is then empty.
                var window = m.position.ReadValue();
                thing = PickThing(viewCamera.ScreenPointToRay(FixedCanvas.Pointer(window)), window).thing;
            }

            // Chickens move every frame: redraw on what the tooltip names, not each position.
            var key = thing == null ? null : $"{thing.Kind}|{thing.PlantId}|{thing.AmbientId}|{thing.Cell?.index}|{string.Join(",", thing.Animals)}";
            // HoverThing is replaced every call, even when the key is unchanged.
            HoverThing = thing;
            if (key == hoverThingKey) return;
            hoverThingKey = key;
            // Changed is raised only when the named target changes, so a chicken walking under a
            // still pointer does not trigger a redraw every frame.
            Changed?.Invoke();
        }

        /// <summary>The bare name of what <see cref="HoverThing"/> targets, for the
        /// cursor tooltip.</summary>
        public string HoverThingName()
        {
            // The name is read from the last stored hover and does not raycast again.
            var thing = HoverThing;
            switch (thing?.Kind)
            {
                case "plant":
                    var hex = WorldCells.Hex(World, thing.Cell.index);
                    // The plant record supplies the seed count.
                    var plant = SiteRules.Residents(hex).FirstOrDefault(p => (string)p["id"] == thing.PlantId);
                    // An id found among free trunks rather than residents is named as a stump.
                    if (plant == null && FallenTrees.FreeTrunks(hex, Site?.siteId, FallenTrees.RuleTime(World))
                            .Any(trunk => (string)trunk["id"] == thing.PlantId))
                        return $"{Catalog.Name(thing.Species)} stump";
                    // A missing plant or seeds field counts as zero. Three seeds read "Name · 3
                    // ripe seeds", and zero shows the bare name.
                    var seeds = (int?)plant?["seeds"] ?? 0;
                    return $"{Catalog.Name(thing.Species)}{(seeds > 0 ? " · " + Plural(seeds, "ripe seed", "ripe seeds") : "")}";
                case "animals":
                    return Capital(AnimalsName(thing.Animals));
                case "ambient":
                    return thing.AmbientId.StartsWith("chicken:") ? "A chicken" : Capital(AnimalName(thing.AmbientId));
                case "post":
                    return "Fence post";
                case "building":
                    // A building whose kind was not found reads "Building".
                    return BuildingName(thing.BuildingKind);
                default:
                    return null;
            }
        }

        // Which resident of the cell a tap lands on: the one whose position lies nearest the
        // point; residents without a position count at the cell's centre, three units further off.
        static JObject NearestResident(Cell cell, List<JObject> residents, Vector2 point)
        {
            // Resident positions are relative to the cell, so the tap point is shifted by the
            // cell's x and z.
            var local = point - new Vector2(cell.x, cell.z);
            // The scores are distances, plus 3 for a resident with no position. For a tap at local
            // (1,0), a plant at (2,0) scores 1 and an unplaced one scores 1 + 3 = 4, so the placed
            // plant wins. OrderBy is stable, so ties keep list order. The list must be non-empty,
            // which PickThing ensures before calling.
            return residents.OrderBy(p =>
            {
                var at = p["position"];
                var spot = at != null ? new Vector2((float?)at["x"] ?? 0, (float?)at["z"] ?? 0) : Vector2.zero;
                float layer = at == null ? 3f : 0f;
                return (spot - local).magnitude + layer;
            }).First();
        }

        /// <summary>
        /// The single place the focus changes together with Changed, used by clicks and by
        /// SelectAnimal.
        /// </summary>
        void SetFocus(FocusTarget target)
        {
            Focus = target;
            Changed?.Invoke();
        }
    }
}
