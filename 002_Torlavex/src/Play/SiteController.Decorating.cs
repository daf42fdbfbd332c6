/*
 * Holds the decorating mode's state: whether it is on, whether a press places or edits, which item
 * is held with its palette, variant and light colours, and which placed items are selected.
 * SetDecorMode and SetDecorTool are the entry points, and both cancel in-progress height, turn,
 * move and press work and clear the ghost and selection before switching, so no half-done gesture
 * carries across. Palette, variant and light colours are remembered per item in dictionaries, so
 * choosing an item again restores them. The strip methods read the current light through
 * DecorLightChoice and write through SetDecorLightStrip, sharing the run state of quick presses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Tutorials;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play
{
    /// <summary>
    /// Decorating mode: choosing, placing and editing items, and setting their lights.
    /// </summary>
    public sealed partial class SiteController
    {
        /// <summary>
        /// Changed only through SetDecorMode, which also resets the tool, selection and ghost.
        /// </summary>
        public bool DecorMode { get; private set; }
        /// <summary>What a press on the canvas does while decorating: put something down, or move what is there (ADR 0049).</summary>
        public DecorTool DecorToolNow { get; private set; }
        /// <summary>True when a press will take something up rather than put one down.</summary>
        public bool DecorEditing => DecorMode && DecorToolNow == DecorTool.Edit;
        /// <summary>What the next placement puts down. The last choice persists.</summary>
        public string DecorItem { get => decorItem ??= DefaultDecorItem(); private set => decorItem = value; }
        /// <summary>Nothing is held on purpose (see HoldNoDecor) until an item is chosen again or the mode changes.</summary>
        public bool DecorHoldsNothing { get; private set; }

        /// <summary>Stop holding an item: back to placing, with nothing in hand.</summary>
        public void HoldNoDecor()
        {
            if (!DecorMode) return;
            SetDecorTool(DecorTool.Place);
            ResetOrchidPress();
            // Set after SetDecorTool, which leaves this flag alone; ChooseDecorEntry and
            // SetDecorMode clear it again.
            DecorHoldsNothing = true;
            DecorGhost = null;
            DropDecorSnap();
            DecorLightTesting = false;
            View?.Decor?.HideGhost();
            Changed?.Invoke();
        }
        /// <summary>The choice is on offer: unlocked in the game and ours to decide (ADR 0036).</summary>
        public bool DecorateOpen => DecorateInApp && Tutorial?.DecorateUnlocked != false;
        /// <summary>The first listed look that is not a plant, else the first entry that is neither retired, a plant nor a flower.</summary>
        private static string DefaultDecorItem() =>
            Live.DecorLooks.Ordered.FirstOrDefault(look => Live.DecorLooks.Listed(look) && !(Decor.Catalog.TryGetValue(look.Id ?? "", out var e) && e.IsPlant))?.Id
            ?? Decor.Entries.FirstOrDefault(e => !e.Retired && !e.IsPlant && !e.IsFlower)?.Id;
        /// <summary>
        /// Index into the held item's palettes, always clamped to 0..Palettes-1 when an item is
        /// chosen.
        /// </summary>
        public int DecorPalette { get; private set; }
        public int DecorVariant { get; private set; }
        public int DecorYaw { get; private set; }
        /// <summary>The chosen item's light colours, or null for its default.</summary>
        public IReadOnlyList<int> DecorLightColors { get; private set; }
        /// <summary>The placed items selected for editing (ADR 0048).</summary>
        public IReadOnlyList<(string item, long uid)> DecorSelection => decorSelection;
        /// <summary>
        /// The most recently added selection, or null when nothing is selected.
        /// </summary>
        public (string item, long uid)? DecorSelected => decorSelection.Count > 0 ? decorSelection[^1] : null;
        /// <summary>Every decoration action this session sent. Public only so the placement scenes can assert on it.</summary>
        public int DecorActionsSentForTest { get; private set; }
        /// <summary>Where the next item will be, if a press would place it (for the inspector read-back).</summary>
        public (Cell cell, long x, long z, string tree, int yaw, string problem, long? floor,
            long? on, string stump, long? host, long? spot)? DecorGhost { get; private set; }
        public int DecorPlacedForTest { get; private set; }

        public void SetDecorMode(bool on)
        {
            // A repeated call does nothing, so the clearing below runs only on a real switch.
            if (DecorMode == on) return;
            // Turning off hides the wall and, on the next branch, cancels height, turn and move
            // work and stops the light test and its view.
            if (!on) HideDecorWall();
            // Turning on is refused unless decorating is open, and first ends every other tool's
            // state: a held move, the route, the brush, a raze confirmation, the plant and hex
            // selections.
            if (on) { if (!DecorateOpen) return; if (MoveHeld) SetMoveHeld(false); if (PathActive) CancelPath(); if (ActiveBrush != null) EndBrush(); BrushSelect = false; if (PendingRaze != null) CancelRazeConfirmation(); if (plantSelection.Count > 0) ClearPlantSelection(); ClearSelection(); }
            else { CancelDecorHeight(); FlushDecorTurn(); CancelDecorMove(); DecorLightTesting = false; View?.Decor?.TestLights(null); }
            ResetOrchidPress();
            DecorMode = on;
            // Either way the mode starts on Place with a free hand, no selection and no press or
            // touch in flight.
            DecorToolNow = DecorTool.Place;
            DecorHoldsNothing = false;
            decorSelection.Clear();
            DecorGhost = null;
            decorPress = null;
            decorPressItem = null;
            decorTouchPoint = null;
            decorTouchRay = null;
            DropDecorSnap();
            View?.Decor?.SetMode(on);
            // On entry the held item's remembered variant is restored, or one is drawn.
            if (on) PickDecorVariant();
            Changed?.Invoke();
        }

        public void ToggleDecorMode() => SetDecorMode(!DecorMode);

        /// <summary>Switch what a press on the canvas does: put something down, or move what is there.</summary>
        public void SetDecorTool(DecorTool tool)
        {
            // Ignored outside decorating or when the tool is already the one asked for.
            if (!DecorMode || DecorToolNow == tool) return;
            decorPressStart = null;
            CancelDecorHeight();
            FlushDecorTurn();
            CancelDecorMove();
            ResetOrchidPress();
            DecorToolNow = tool;
            DecorGhost = null;
            DropDecorSnap();
            decorPress = null;
            decorPressItem = null;
            decorTouchPoint = null;
            // The selection is cleared on every tool switch and the view is told, along with hover
            // and ghost.
            decorSelection.Clear();
            View?.Decor?.Select(decorSelection);
            View?.Decor?.Hover(null);
            View?.Decor?.HideGhost();
            Changed?.Invoke();
        }

        public void ToggleDecorTool() => SetDecorTool(DecorToolNow == DecorTool.Place ? DecorTool.Edit : DecorTool.Place);

        /// <summary>
        /// Back one step while decorating: with the key, first a wall in hand; then the height being set,
        /// a held orchid press, a move, a held press, the lights page, the selection and the catalogue.
        /// With the key and nothing else to go back from, the last back handler runs.
        /// </summary>
        public void DecorStepBack(bool key = false)
        {
            // Each step handles one thing and returns, so repeated backs unwind from the most
            // immediate state outward; the wall step applies only to the key.
            if (key && DecorWallInHand && !decorWall.Empty) { CancelDecorWall(); return; }
            if (DecorHeightOn) { CancelDecorHeight(); return; }
            if (OrchidPressHeld) { CancelOrchidPress(); return; }
            if (DecorMoving) { CancelDecorMove(); DropDecorPress(); return; }
            if (decorPress != null) { DropDecorPress(); return; }
            // The lights and catalogue pages close through handlers that return true when they
            // closed something; a missing handler counts as nothing to close.
            if (DecorLightsClose?.Invoke() == true) return;
            if (decorSelection.Count > 0) { SetDecorSelection(null); return; }
            if (DecorCatalogueClose?.Invoke() == true) return;
            if (key) DecorBackLast?.Invoke();
        }

        /// <summary>Lift what is held without acting on it, remembering whether the press is still down.</summary>
        private void DropDecorPress()
        {
            decorPress = null;
            decorPressItem = null;
            // The press counts as spent while the camera still holds a left press origin, meaning
            // it is still down.
            decorPressSpent = cameraController.LeftPressOrigin != null;
        }

        /// <summary>The species the held plant tile carries, or null for any other item.</summary>
        public string DecorSpecies { get; private set; }

        /// <summary>A species' name as the catalogue shows it.</summary>
        public string DecorSpeciesName(string species) => species == null ? null
            : TutorialNames.Display(Site, World, species, Catalog?.Get(species)?.name ?? species);

        /// <summary>What the catalogue lists a species as: a seedling until it is unnamed in the tutorial.</summary>
        public string DecorSeedlingName(string species) => species == null ? null
            : TutorialNames.Unnamed(Site, World, species) ? DecorSpeciesName(species) : DecorSpeciesName(species) + " seedling";

        /// <summary>The first plant tile's item id that is not retired.</summary>
        public static string DecorPlantItem =>
            Decor.Entries.FirstOrDefault(entry => entry.IsPlant && !entry.Retired)?.Id;

        public void ChooseDecor(string id, int palette = -1)
        {
            // Null, unknown and retired ids are ignored; palette -1 keeps the one remembered for
            // the item.
            if (id == null || !Decor.Catalog.TryGetValue(id, out var entry) || entry.Retired) return;
            // A plant carries the species chosen last; with none chosen yet it cannot be held.
            if (entry.IsPlant) { if (DecorSpecies == null && lastDecorSpecies == null) return; DecorSpecies = DecorSpecies ?? lastDecorSpecies; }
            else DecorSpecies = null;
            ChooseDecorEntry(id, entry, palette);
        }

        /// <summary>The catalogue's Plants category chose a species: hold the plant tile carrying it.</summary>
        public void ChooseDecorPlant(string species)
        {
            // Needs a species and a live plant item; the species is kept as the last one so a
            // later ChooseDecor of the plant tile can hold it, and the palette resets to 0.
            if (species == null || DecorPlantItem is not { } id || !Decor.Catalog.TryGetValue(id, out var entry)) return;
            DecorSpecies = lastDecorSpecies = species;
            ChooseDecorEntry(id, entry, 0);
        }

        private void ChooseDecorEntry(string id, Decor.Entry entry, int palette)
        {
            DecorItem = id;
            DecorHoldsNothing = false;
            // A given palette is clamped to the item's range and remembered: 5 on an item with 3
            // palettes stores 2.
            if (palette >= 0) decorPaletteOf[id] = Mathf.Clamp(palette, 0, entry.Palettes - 1);
            // Palette and light colours are remembered per item, the palette defaulting to the first.
            DecorPalette = decorPaletteOf.TryGetValue(id, out var p) ? Mathf.Clamp(p, 0, entry.Palettes - 1) : 0;
            DecorLightColors = decorLightColorsOf.TryGetValue(id, out var c) ? c : null;
            // A new choice starts the tree turn at zero and drops any snap before the variant is
            // chosen.
            decorTreeTurn = 0;
            DropDecorSnap();
            PickDecorVariant();
            Changed?.Invoke();
        }

        /// <summary>How many distinct looks an item has: its mesh's versions for a flower, else one.</summary>
        private int DecorVersions(string id) => Decor.Catalog.TryGetValue(id ?? "", out var e) && e.IsFlower
            ? Mathf.Max(1, View?.Decor?.FlowerVersions(id) ?? 1) : 1;

        /// <summary>Capture intent: the variant the next placement of this item will use.</summary>
        public void SetDecorVariantForTest(int variant)
        {
            // Out-of-range variants are ignored: 3 is refused for a flower with 3 versions.
            if (DecorItem is not { } id || variant < 0 || variant >= DecorVersions(id)) return;
            DecorVariant = decorVariantOf[id] = variant;
        }

        /// <summary>The held item's variant: the remembered one, or after a placement a new one (ADR 0050).</summary>
        private void PickDecorVariant(int placed = -1)
        {
            var item = DecorItem;
            var count = item == null ? 1 : DecorVersions(item);
            // Single-look items always hold variant 0.
            if (count <= 1) { DecorVariant = 0; return; }
            // Without a placement a remembered, still valid variant is kept; after a placement, or
            // with none kept, a new one is drawn and remembered.
            if (placed < 0 && decorVariantOf.TryGetValue(item, out var kept) && kept < count)
                { DecorVariant = kept; return; }
            DecorVariant = decorVariantOf[item] = NextDecorVariant(decorVariantRandom, count, placed);
        }

        /// <summary>The next variant to hold for an item with this many looks, never the one held.</summary>
        public static int NextDecorVariant(System.Random random, int count, int last)
        {
            if (count <= 1) return 0;
            // An out-of-range last, such as -1, draws from every variant.
            if (last < 0 || last >= count) return random.Next(count);
            var pick = random.Next(count - 1);
            // Drawing from count-1 and shifting picks at or above last up by one gives each other
            // variant equal odds and never repeats last: count 4, last 1, draws 0, 1, 2 give 0, 2,
            // 3.
            return pick < last ? pick : pick + 1;
        }

        /// <summary>
        /// Carry the variant and species of the record being replaced over to its placement. Test seam.
        /// </summary>
        internal static void KeepVariantAndSpecies(JObject place, JToken record)
        {
            // Copies leave the record unchanged; fields the record lacks are not added to the
            // placement.
            if (record["variant"] != null) place["variant"] = record["variant"].DeepClone();
            if (record["species"] != null) place["species"] = record["species"].DeepClone();
        }

        public void SetDecorLightColors(IReadOnlyList<int> colors)
        {
            // An empty list is treated as null, the item's default, and the choice is remembered
            // or forgotten for the held item.
            DecorLightColors = colors != null && colors.Count > 0 ? colors : null;
            if (DecorItem != null)
            {
                if (DecorLightColors != null) decorLightColorsOf[DecorItem] = DecorLightColors;
                else decorLightColorsOf.Remove(DecorItem);
            }
            Changed?.Invoke();
        }

        /// <summary>The light the next change is about: the selected items' while editing, else the held
        /// item's; null when a selected item gives no light (ADR 0061).</summary>
        public (Live.DecorLooks.Look look, IReadOnlyList<int> colors)? DecorLightChoice()
        {
            // Holding nothing outside editing leaves no light to change.
            if (!DecorEditing && DecorHoldsNothing) return null;
            if (DecorEditing)
            {
                JObject record = null;
                // Every selected item that still has a record must give light, or the whole answer
                // is null; the first record found supplies the look and colours.
                foreach (var point in decorSelection)
                {
                    var found = DecorRecord(point);
                    if (found == null) continue;
                    if (!DecorGivesLight((string)found["item"])) return null;
                    record ??= found;
                }
                var look = record == null ? null : Live.DecorLooks.LookOf((string)record["item"]);
                return look?.Light == null ? null
                    : (look, decorStripPending ?? Live.DecorLooks.LightColorsOf(look, record["lightColors"]));
            }
            var light = DecorItem != null && DecorGivesLight(DecorItem)
                ? Live.DecorLooks.LookOf(DecorItem) : null;
            // The held item uses its chosen colours, falling back to the look's defaults.
            return light?.Light == null ? null : (light, DecorLightColors ?? light.Light.Colors);
        }

        /// <summary>Whether this item has a light in the catalogue (ADR 0063).</summary>
        private static bool DecorGivesLight(string id) =>
            Decor.Catalog.TryGetValue(id, out var entry) && entry.Light != null;

        /// <summary>The box the last press on the strip went to.</summary>
        public int DecorLightBox { get; set; }
        /// <summary>The light test is running (ADR 0065).</summary>
        public bool DecorLightTesting { get; private set; }
        /// <summary>Where the light test's sequence stands by server time, or -1 while it is off (ADR 0066).</summary>
        public int DecorLightCursor => DecorLightTesting ? Live.DecorLooks.LightSquareAt(ServerNowMs) : -1;

        public void ToggleDecorLightTest()
        {
            // The test cannot start without a light to show, but can always stop.
            if (!DecorLightTesting && DecorLightChoice() == null) return;
            DecorLightTesting = !DecorLightTesting;
            // The ghost stands at the screen's middle so the test shows without a finger on the canvas.
            if (DecorLightTesting) StandDecorGhost();
            Changed?.Invoke();
        }

        /// <summary>Stand the in-hand ghost where a ray through the screen's middle meets the ground (ADR 0065).</summary>
        private void StandDecorGhost()
        {
            // Places a ghost only when holding an item in place mode and the view has no ghost
            // showing.
            if (DecorEditing || DecorHoldsNothing || viewCamera == null || View?.Decor is not { GhostShown: false }) return;
            var ray = viewCamera.ScreenPointToRay(FixedCanvas.Pointer(new Vector2(Screen.width / 2f, Screen.height / 2f)));
            var aim = GroundHit(ray)?.Item1;
            if (aim == null && !DecorOnTree) return; // nothing it could stand on, and nothing it is over
            // The centre ray is stored as the touch point and ray, as if a finger were there,
            // before aiming.
            decorTouchPoint = aim;
            decorTouchRay = ray;
            AimDecor(aim, ray);
        }

        /// <summary>
        /// The light the in-hand ghost shows: outside the light test, the colour of the box last pressed;
        /// otherwise the chosen colours.
        /// </summary>
        private IReadOnlyList<int> DecorGhostLightColors()
        {
            // Outside the test the ghost shows one colour, the last pressed box of the 12-box
            // strip, clamped to 0..11.
            if (!DecorLightTesting && DecorLightChoice() is { } choice)
                return new[] { Live.DecorLooks.StripOf(choice.colors)[Mathf.Clamp(DecorLightBox, 0, 11)] };
            return DecorLightColors;
        }

        /// <summary>Press one box of the strip: quick presses on the same box step it on from where the run
        /// began (ADR 0062).</summary>
        public void PressDecorLightBox(int box)
        {
            if (DecorLightChoice() is not { } choice || box < 0 || box >= 12) return;
            var now = Time.unscaledTime;
            // A new run starts on another box, after 0.3 s unscaled time, or when a step or fill
            // has cleared the start; each press recomputes from the strip kept at the run's start,
            // so a third quick press on box 4 applies three presses to that strip.
            if (box != decorPressBox || now - decorPressAt > DecorDoublePressSeconds || decorPressStart == null)
            { decorPressBox = box; decorPresses = 0; decorPressStart = Live.DecorLooks.StripOf(choice.colors); }
            decorPresses++;
            decorPressAt = now;
            DecorLightBox = box;
            SetDecorLightStrip(choice.look, Live.DecorLooks.StripAfterPresses(decorPressStart, box, decorPresses));
        }

        /// <summary>Add or take a colour off one box, a whole turn at a time (ADR 0075).</summary>
        public void StepDecorLightBox(int box, int by)
        {
            if (DecorLightChoice() is not { } choice || box < 0 || box >= 12) return;
            DecorLightBox = box;
            decorPressStart = null; // a manual step is its own decision, not part of a run of presses
            var strip = Live.DecorLooks.StripOf(choice.colors);
            // Wraps within 0..OrchidFloorTries-1; adding OrchidFloorTries first keeps the sum
            // non-negative for by = -1, so with a count of 4, box value 0 minus 1 gives 3.
            strip[box] = (strip[box] + by + OrchidFloorTries) % OrchidFloorTries;
            SetDecorLightStrip(choice.look, strip);
        }

        /// <summary>
        /// Apply two presses' worth to one box at once (ADR 0075).
        /// </summary>
        public void FillDecorLightStrip(int box)
        {
            if (DecorLightChoice() is not { } choice || box < 0 || box >= 12) return;
            DecorLightBox = box;
            decorPressStart = null; // a fill is its own decision, not part of a run of presses
            // Two presses applied to the current strip, not to a run's starting strip.
            SetDecorLightStrip(choice.look, Live.DecorLooks.StripAfterPresses(Live.DecorLooks.StripOf(choice.colors), box, 2));
        }
    }
}
