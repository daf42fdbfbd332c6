/*
 * Turns mouse and touch input on the site map into selection changes, brush strokes, path stops,
 * held-cell events and tutorial log lines. LateUpdateSelectThenAct runs every frame as the entry
 * point. It handles touch first, routing taps to TouchTapWorld, long presses to TouchHeld and drag
 * boxes to TouchBoxFrame, and then the mouse, where the active mode decides in a fixed priority.
 * StepBack unwinds those same modes one layer per call. Shared fields carry state between frames:
 * the selections, the box rectangles, the cells painted this stroke, the stroke's op, the last
 * click and the centreHeld flag. For plants, TouchPlantShapes gives each plant a stick,
 * TouchPlantAt measures a screen point against those sticks, and TouchPlantHeld chooses which
 * cells to try.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, Presentation.ISiteSource, IHexPicker, IJobHost, Presentation.IJobSource, Presentation.ISelectionSource
    {
        /// <summary>Backspace or the world's back gesture: undo one layer at a time. An armed focus verb is disarmed; a camera
        /// follow stops; MoveHeld ends the move; PathActive cancels the picked path; ActiveBrush and BrushSelect the spray;
        /// PendingRaze the confirmation; then fence lines end; then the plant selection clears, and last the hex selection.</summary>
        public void StepBack()
        {
            // Every branch returns, so one call peels off exactly one layer, and the order of the
            // checks is the undo order.
            if (Focus?.Armed is not null)
            {
                // Only the armed verb is dropped and the focus itself stays; Changed tells
                // listeners to redraw.
                Focus.Armed = null;
                Changed?.Invoke();
                return;
            }
            if (cameraController.Following) { StopFollow(); return; }
            if (MoveHeld) { SetMoveHeld(false, false); return; }

            if (PathActive) { CancelPath(); return; }
            if (ActiveBrush != null) { EndBrush(); return; }
            if (BrushSelect) { BrushSelect = false; Changed?.Invoke(); return; }
            if (PendingRaze != null) { CancelRazeConfirmation(); return; }
            if (FenceLinesMode) { EndFenceLines(); return; }
            // Changed is raised here explicitly after the plant selection is cleared; the hex
            // selection is kept for a later step back.
            if (plantSelection.Count > 0) { ClearPlantSelection(); Changed?.Invoke(); return; }
            // This is reached only when every earlier layer is inactive.
            ClearSelection();
        }

        /// <summary>Field input each frame: touch taps, paint strokes, long presses and boxes, then the mouse - the right click
        /// opens the hex menu or steps back, the left button picks a path stop, paints with a brush, drags a box, or clicks;
        /// a second click with the same op in time selects what is similar to the clicked target.</summary>
        void LateUpdateSelectThenAct()
        {
            // A blocked frame stops painting, long presses, boxes and the mouse's right click and
            // brush input. Touch taps and plain clicks run their own dialog and cover checks.
            bool blocked = DialogOpen() || CoverShowing() || PhotoMode.Active;
            // Decor mode takes all field input this frame.
            if (DecorMode)
            {
                LateUpdateDecor(blocked);
                return;
            }

            if (cameraController.TouchTap is Vector2 tap)
            {
                // The first matching reason wins, and a non-null reason drops the tap.
                // DialogBlocksAt tests the tap's own point, so a tap beside an open dialog still
                // counts.
                string dropped = DialogBlocksAt(tap) ? "a dialog is open"
                    : CoverShowing() ? "the cover shows or the player sits"
                    : MoveHeld ? "Move is held" : null;
                // Without a tutorial both values stay default, so before is null and no log line
                // is written.
                var (tappedCell, before) = Tutorial == null ? default : (CellAt(Torlavex.UI.FixedCanvas.Pointer(tap)), TapLogState());
                if (dropped == null) TouchTapWorld(tap);
                // The tap is logged even when dropped, so the log shows why a tap did nothing.
                if (before != null) LogTutorialTap(tap, tappedCell, before, dropped);
            }
            if (cameraController.TouchPaint is (Vector2 paintFrom, Vector2 paintTo) && !blocked)
                TouchPaintStroke(paintFrom, paintTo);
            // Resetting the op and the painted set lets the next touch stroke choose its op and
            // repaint cells afresh.
            if (cameraController.TouchPaintEnded)
            {
                touchPaintOp = null;
                paintedThisStroke.Clear();
                EndSelectStroke();
            }
            // A box may not start while a move, brush, path or brush selection holds the input.
            bool boxAllowed = !blocked && !HoldOccupied;
            if (cameraController.TouchLongPress is Vector2 pressed && !blocked)
            {
                var pressedCell = CellAt(Torlavex.UI.FixedCanvas.Pointer(pressed));
                // A long press off the map is ignored.
                if (pressedCell != null) TouchHeld(pressed, pressedCell);
            }
            // This runs every frame, even when boxes are not allowed, so that a box still shown is
            // cleared.
            TouchBoxFrame(boxAllowed);

            var mouse = MouseInput.Current;
            // On a device without a mouse, input handling ends after the touch part.
            if (mouse is null) return;
            Vector2 window = mouse.position.ReadValue();
            // window stays in raw screen pixels for dialog hits and the double-click distance;
            // pointer is the canvas-mapped point used for picking.
            Vector2 pointer = Torlavex.UI.FixedCanvas.Pointer(window);

            // While Move is held, the left button is ignored and a right release only steps back.
            if (MoveHeld)
            {
                mouseBox = null;
                if (cameraController.RightClickReleased) StepBack();
                return;
            }
            if (cameraController.RightClickReleased && !blocked)
            {
                // The hex menu opens only when no step-back mode is active and the cell has no
                // pasture. If HexMenu returns false, the click falls through to StepBack.
                if (!StepBackHasMode && HexMenu != null)
                {
                    var menuCell = CellAt(pointer);
                    if (menuCell != null && menuCell.pasture == null && HexMenu(window, menuCell)) return;
                }
                StepBack();
                return;
            }

            Vector2? pressOrigin = cameraController.LeftPressOrigin;
            bool pressing = pressOrigin.HasValue;
            // Path mode takes every left release as a stop and never drags a box.
            if (PathActive)
            {
                mouseBox = null;
                if (cameraController.LeftClickReleased && !blocked) PathClick(pointer);
                return;
            }
            if ((ActiveBrush != null || BrushSelect) && !blocked)
            {
                mouseBox = null;
                // With the button neither down nor just released, the stroke is over; the state is
                // reset so the next press picks its op again.
                if (!pressing && !cameraController.LeftClickReleased)
                {
                    paintedThisStroke.Clear();
                    mouseStrokeOp = null;
                    EndSelectStroke();
                    return;
                }
                var under = CellAt(pointer);
                if (under != null)
                {
                    // A selection stroke fixes its op from its first cell. Pressing on a selected
                    // cell removes for the whole drag, and pressing anywhere else adds.
                    if (ActiveBrush == null && mouseStrokeOp == null)
                        mouseStrokeOp = selection.Contains(under.index) ? SelectOp.Remove : SelectOp.Add;
                    // Holding Alt forces removal whatever the stroke began with.
                    var op = KeyInput.Alt ? SelectOp.Remove : mouseStrokeOp ?? SelectOp.Add;
                    int size = ActiveBrush != null ? VerbBrushSize : BrushSize;
                    // paintedThisStroke.Add is false for a cell already painted this stroke, so a
                    // brush resting over the same cells across frames paints each of them once.
                    // Surroundings are never painted.
                    var painted = HexSelection.Brush(under, size, Site)
                        .Where(c => !Site.DrawnAsSurroundings(c) && paintedThisStroke.Add(c.index)).ToList();
                    if (painted.Count > 0)
                    {
                        if (ActiveBrush != null) PaintVerb(painted);
                        else
                        {
                            if (op == SelectOp.Add) BeginSelectStroke(under);
                            ApplySelection(painted.Select(c => c.index), op, true);
                        }
                    }
                }
                // Either a click release or a drag release ends the stroke.
                if (cameraController.LeftClickReleased || cameraController.LeftDragReleased)
                {
                    mouseStrokeOp = null;
                    EndStroke();
                }
                return;
            }

            if (cameraController.LeftDragging && pressing)
            {
                Vector2 origin = pressOrigin.Value;
                mouseBoxOrigin = origin;
                // The rectangle is normalised so a drag in any direction works: origin (100,200)
                // and pointer (40,260) give min (40,200) and max (100,260).
                mouseBox = Rect.MinMaxRect(Mathf.Min(origin.x, pointer.x), Mathf.Min(origin.y, pointer.y), Mathf.Max(origin.x, pointer.x), Mathf.Max(origin.y, pointer.y));
                if (Focus != null) ClearFocus();
                Changed?.Invoke();
                return;
            }
            if (cameraController.LeftDragReleased)
            {
                var dragged = mouseBox;
                mouseBox = null;
                if (dragged is Rect released && !blocked)
                    ApplySelection(HexesInBox(released.min, released.max, mouseBoxOrigin), OpFromModifiers(true), true);
                return;
            }
            mouseBox = null;
            // A plain click counts only on release and only when no dialog sits under the point
            // and the cover is hidden.
            if (!cameraController.LeftClickReleased || DialogBlocksAt(window) || CoverShowing()) return;

            float now = Time.unscaledTime;
            var clickOp = OpFromModifiers(false);
            // A double click needs the same op, less than 0.4 s of unscaled time and less than 6
            // screen pixels between clicks.
            bool doubleClick = clickOp == lastClickOp && now - lastClickTime < DoubleClickSeconds && (window - lastClickScreen).magnitude < DoubleClickPixels;
            // Setting the time to -10 after a double click stops a third click from pairing with
            // the second.
            lastClickTime = doubleClick ? -10f : now;
            lastClickOp = clickOp;
            lastClickScreen = window;
            if (doubleClick)
            {
                ClearFocus();
                bool toggle = clickOp == SelectOp.Toggle;
                // Only Replace and Toggle clicks pick a plant or post; other ops go straight to
                // cell similarity.
                var (target, targetCell, _) = clickOp == SelectOp.Replace || toggle
                    ? PickThing(viewCamera.ScreenPointToRay(pointer), window)
                    : default;
                if (target != null && target.Kind == "plant" && targetCell != null)
                {
                    // The selection taken before the pair's first click is handed over and then
                    // dropped.
                    SelectSpeciesNearby(target.Species, targetCell, selectedBeforeClick, toggle);
                    selectedBeforeClick = null;
                    return;
                }
                if (target != null && target.Kind == "post" && targetCell != null)
                {
                    SelectFenceRun(targetCell, toggle ? SelectOp.Add : SelectOp.Replace);
                    selectedBeforeClick = null;
                    return;
                }
                var similar = CellAt(pointer);
                if (similar != null)
                    SelectSimilar(similar, null, toggle ? SelectOp.Add : clickOp == SelectOp.Remove ? SelectOp.Remove : SelectOp.Replace);
                selectedBeforeClick = null;
                return;
            }
            // A snapshot is taken before each single click, so a following double click still has
            // the earlier selection.
            selectedBeforeClick = selection.Count > 0 ? new HashSet<string>(selection) : null;
            ClickWorld(viewCamera.ScreenPointToRay(pointer), window);
        }

        /// <summary>A tap on the field: a double tap that zooms selects the tapped cell when nothing else is going on; a path
        /// takes the tap as its stop; a brush paints under it; otherwise a tutorial mark, the sole selected cell's plants or a
        /// tap away from the selection are answered before the tap goes to ClickWorld.</summary>
        void TouchTapWorld(Vector2 window)
        {
            var screen = Torlavex.UI.FixedCanvas.Pointer(window);
            // A consumer of field taps swallows the tap unless it lands on a guide mark, so
            // tutorial marks stay tappable.
            if ((FieldTapTaken?.Invoke() ?? false) && !OnGuideMark(CellAt(screen))) return;

            // A zooming double tap selects the tapped cell only when nothing is selected and no
            // mode or animal is active. In every case the zoom consumes the tap.
            if (cameraController.TouchDoubleTap.HasValue && cameraController.DoubleTapZooms())
            {
                if (ActiveBrush == null && !BrushSelect && !PathActive && SelectedAnimal == null && selection.Count == 0)
                {
                    var tapped = CellAt(screen);
                    if (tapped != null) ApplySelection(new[] { tapped.index }, SelectOp.Replace, true);
                }
                return;
            }
            if (PathActive) { PathClick(screen); return; }
            if (ActiveBrush != null || BrushSelect)
            {
                var centre = CellAt(screen);
                if (centre == null)
                {
                    // A brush tap off the map ends the stroke and turns the brush off.
                    EndStroke();
                    StopBrush();
                    return;
                }
                int size = ActiveBrush != null ? VerbBrushSize : BrushSize;
                var cells = HexSelection.Brush(centre, size, Site).Where(c => !Site.DrawnAsSurroundings(c)).ToList();
                if (ActiveBrush != null) PaintVerb(cells);
                else
                {
                    // Each tap is its own stroke. If the centre is already selected, the tap
                    // removes the brush area; otherwise a stroke begins and the area is added.
                    if (!selection.Contains(centre.index)) BeginSelectStroke(centre);
                    ApplySelection(cells.Select(c => c.index), selection.Contains(centre.index) ? SelectOp.Remove : SelectOp.Add, true);
                }
                EndStroke();
                return;
            }

            var ray = viewCamera.ScreenPointToRay(screen);
            var (target, cell, _) = PickThing(ray, window);
            // In fence-lines mode, taps on selected cells or posts go to FenceLinesClick first.
            // When it returns false, the tap carries on below.
            if (FenceLinesMode && cell != null && (selection.Contains(cell.index) || IsPost(cell.index)) && FenceLinesClick(cell)) return;

            string kind = target?.Kind;
            // Taps on animals skip the shortcuts below and reach ClickWorld.
            bool atCreature = kind == "animals" || kind == "ambient";
            // A guide-mark tap selects its target unless that cell is already the sole selection.
            if (OnGuideMark(cell) && !atCreature && (selection.Count != 1 || !selection.Contains(cell.index)))
            {
                SelectClicked(target, cell);
                return;
            }
            // With one cell selected, tapping one of its plants picks just that plant. Tapping the
            // same cell's ground or a plant without hitting a stick deselects.
            if (selection.Count == 1 && SelectedCell is { } sole && !atCreature)
            {
                string plant = TouchPlantAt(screen, sole);
                if (plant != null)
                {
                    PickPlant(plant, PlantPick.Only, null);
                    if (SoundOn) ToneRequested?.Invoke(520f, 0.05f);
                    return;
                }
                if (cell?.index == sole.index && (target == null || target.Kind == "plant"))
                {
                    Deselect();
                    return;
                }
            }
            // A tap outside a multi-cell selection clears it instead of selecting, but only on a
            // new touch frame.
            if (selection.Count > 1 && cell != null && !selection.Contains(cell.index) && Torlavex.UI.InterfaceLayout.NewTouchFrame && !atCreature)
            {
                Deselect();
                return;
            }
            ClickWorld(ray, window);
        }

        /// <summary>Whether the cell is one the tutorial's guide marks.</summary>
        bool OnGuideMark(SiteData.Cell cell) => cell != null && Tutorial != null && GuideShown.Contains(cell.index);

        /// <summary>The selected hexes and plants, the first few of each, for the tutorial's tap log.</summary>
        string TapLogState()
        {
            string Listed(IReadOnlyCollection<string> ids) =>
                string.Join(",", ids.Take(4)) + (ids.Count > 4 ? $" and {ids.Count - 4} more" : "");
            return "hexes [" + Listed(Selection) + "], plants [" + Listed(PlantSelection) + "]";
        }

        void LogTutorialTap(Vector2 window, SiteData.Cell cell, string before, string dropped)
        {
            string where = cell == null ? "no hex" : OnGuideMark(cell) ? "the gold hex " + cell.index : "hex " + cell.index;
            string after = TapLogState();
            // Three outcomes are logged: dropped with its reason, unchanged, or the state before
            // and after.
            Debug.Log(dropped != null ? $"Tutorial: a tap on {where} at {window} was dropped: {dropped} ({before})."
                : after == before ? $"Tutorial: a tap on {where} at {window} changed nothing ({before})."
                : $"Tutorial: a tap on {where} at {window}: {before} before, {after} after.");
        }

        /// <summary>The plant at a cell whose stick is nearest the screen point, within its drawn width and a finger's reach.</summary>
        public string TouchPlantAt(Vector2 screen, SiteData.Cell cell)
        {
            if (cell == null || viewCamera == null) return null;
            float reach = 8f * Torlavex.UI.InterfaceLayout.Scale();    // pixels a finger can be off a plant and still hit it
            string best = null;
            float bestDistance = float.MaxValue;
            foreach (var (plantId, x, z, height, half) in TouchPlantShapes(cell))
            {
                float ground = bootstrap.GroundY(x, z);
                // The stick runs from the ground point to the plant's tip, and both ends are
                // projected to the screen.
                var screened = viewCamera.WorldToScreenPoint(SiteFrame.ToUnity(x, ground, z));
                var tipScreen = viewCamera.WorldToScreenPoint(SiteFrame.ToUnity(x, ground + height, z));
                // A plant with either end behind the camera is skipped.
                if (screened.z <= 0 || tipScreen.z <= 0) continue;
                var crown = SiteFrame.ToUnity(x, ground + height * 0.6f, z);
                // The hit width is the on-screen length of the half width, measured at 60% of the
                // height, plus the finger reach.
                var visible = Vector2.Distance(viewCamera.WorldToScreenPoint(crown + viewCamera.Right * half), viewCamera.WorldToScreenPoint(crown)) + reach;
                float distance = DistanceToSegment(screen, screened, tipScreen);
                // The nearest stick within its width wins; on a tie, the earlier plant stays.
                if (distance > visible || distance >= bestDistance) continue;
                best = plantId;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>The stick each plant at a cell is touched by: a placed plant stands at its position with a half width of a
        /// third of its height, a mapped one at each of its canopies with half the crown's diameter. Ground cover is left out.</summary>
        public IEnumerable<(string plantId, float x, float z, float height, float half)> TouchPlantShapes(SiteData.Cell cell)
        {
            if (canopiesById == null)
                canopiesById = (Site.mappedCanopies ?? new List<SiteData.MappedCanopy>())
                    .Where(canopy => canopy.id != null).GroupBy(canopy => canopy.id).ToDictionary(group => group.Key, group => group.First());
            foreach (JObject plant in SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World, cell.index)))
            {
                string id = (string)plant["id"];
                if (plant["position"] is JObject position)
                {
                    var entry = Catalog.Get((string)plant["species"]);
                    if (entry != null && entry.isGroundCover) continue;
                    var heights = View?.PlantHeights(plant);
                    double[] measured = heights == null ? null : heights.Select(h => (double)h).ToArray();
                    // The height is the stand height from SiteRules if there is one, else the
                    // catalog's mature height, else 1.5, and never below 0.3.
                    float stick = Mathf.Max(0.3f, (float)(SiteRules.PlantHeights(plant, entry, measured, MappedHeight(plant)).stand
                        ?? entry?.matureHeightMeters ?? 1.5));
                    // The half width is a third of the height but at least 0.4: a 3 m stick gives
                    // 1, and 0.9 m gives 0.4.
                    yield return (id, cell.x + ((float?)position["x"] ?? 0f), cell.z + ((float?)position["z"] ?? 0f),
                        stick, Mathf.Max(0.4f, stick / 3f));
                    continue;
                }
                // A plant with neither a position nor canopy ids yields no stick.
                if (plant["canopyIds"] is not JArray ids) continue;
                foreach (string canopyId in ids.Select(i => (string)i))
                {
                    if (canopyId == null || !canopiesById.TryGetValue(canopyId, out var canopy)) continue;
                    // The plant's mapped height is used before the canopy's own height, with a
                    // floor of 0.5; a crown of 4 m diameter gives a half width of 2.
                    float height = Mathf.Max(0.5f, MappedHeight(plant) ?? canopy.heightMeters);
                    yield return (id, canopy.x, canopy.z, height, Mathf.Max(0.5f, canopy.crownDiameterMeters / 2f));
                }
            }
        }

        /// <summary>The distance from a point to the nearest point of the segment from a to b.</summary>
        static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
        {
            var segment = b - a;
            // The projection of the point onto the segment is clamped to the ends. With a(0,0) and
            // b(10,0), the point (5,3) gives t 0.5 and distance 3, while (-4,3) clamps to a and
            // gives distance 5. A segment of near-zero length measures from a.
            float t = segment.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(point - a, segment) / segment.sqrMagnitude);
            return Vector2.Distance(point, a + segment * t);
        }

        /// <summary>
        /// True while a move, a verb brush, a path or a brush selection owns the pointer.
        /// </summary>
        bool HoldOccupied => MoveHeld || ActiveBrush != null || PathActive || BrushSelect;

        /// <summary>A long press on a cell: with the plant brush on it plants around the cell; otherwise, with nothing held,
        /// a fence post selects its run, a plant in reach raises PlantHeld and anything else HexHeld.</summary>
        void TouchHeld(Vector2 window, SiteData.Cell held)
        {
            // The plant brush runs even though HoldOccupied is true, because its own check comes
            // first.
            if (ActiveBrush == Verb.Plant && !MoveHeld && !PathActive)
            {
                TouchCentrePlant(held);
                return;
            }
            if (HoldOccupied) return;
            // Fence posts are checked before plants, so a long press on a post always selects its
            // run.
            if (IsPost(held.index)) { SelectFenceRun(held, SelectOp.Replace); return; }
            var plant = TouchPlantHeld(window, held);
            // PlantHeld is given the cell where the plant was found, which may be a neighbour of
            // the held cell.
            if (plant != null) PlantHeld?.Invoke(plant.Value.cell, plant.Value.id, window);
            else HexHeld?.Invoke(window, held);
        }

        /// <summary>Plants the verb brush around the held cell at once.</summary>
        void TouchCentrePlant(SiteData.Cell held)
        {
            var cells = HexSelection.Brush(held, VerbBrushSize, Site).Where(c => !Site.DrawnAsSurroundings(c)).ToList();
            // centreHeld stays set only while this paint runs, and finally clears it even if
            // painting throws.
            centreHeld = true;
            try
            {
                PaintVerb(cells);
                EndStroke();
            }
            finally
            {
                centreHeld = false;
            }
        }

        /// <summary>With a selection larger than the queue's limit, sets it again in ordinal order of its ids.</summary>
        void TrimSelectionToQueue()
        {
            // Nothing happens without a limit or within it. Sorting the ids ordinally gives a
            // fixed order that does not depend on culture.
            if (QueueLimit is long limit && selection.Count > limit)
                ApplySelection(selection.OrderBy(id => id, StringComparer.Ordinal).ToList(), SelectOp.Replace, true);
        }

        /// <summary>Plants the pouch slot's species over the selection; false when nothing is selected, the slot is empty or
        /// the tutorial has not unlocked planting.</summary>
        public bool CentrePlantSelection(int slot)
        {
            if (selection.Count == 0 || PouchSpecies(slot) == null) return false;
            if (Tutorial != null && !Tutorial.Unlocked(Verb.Plant)) return false;
            // Slots 5 and up report use of the pouch tool.
            if (slot >= 5) ToolUsed?.Invoke("pouch");
            TrimSelectionToQueue();
            // The planting runs with centreHeld set, just as the long-press brush does, and
            // finally clears it.
            centreHeld = true;
            try
            {
                PlantClick(slot);
            }
            finally
            {
                centreHeld = false;
            }
            return true;
        }

        /// <summary>
        /// Raised by a long press that hits no post and no plant, with the window point and the
        /// held cell.
        /// </summary>
        public event Action<Vector2, SiteData.Cell> HexHeld;
        /// <summary>
        /// Raised by a long press on a plant, with the plant's cell, its id and the window point.
        /// </summary>
        public event Action<SiteData.Cell, string, Vector2> PlantHeld;

        /// <summary>The plant a touch hold points at: the sole selected cell's plants are tried first, then the held cell's,
        /// then those of the held cell's neighbours.</summary>
        public (SiteData.Cell cell, string id)? TouchPlantHeld(Vector2 window, SiteData.Cell held)
        {
            var screen = Torlavex.UI.FixedCanvas.Pointer(window);
            // A missing neighbour list counts as empty, and ids absent from the site's cells are
            // skipped.
            var neighbours = (held.neighbors ?? new List<string>()).Select(n => Site.CellsByIndex.GetValueOrDefault(n)).Where(c => c != null);
            foreach (var candidate in (selection.Count == 1 && SelectedCell is { } sole ? new[] { sole, held } : new[] { held }).Concat(neighbours))
            {
                string id = TouchPlantAt(screen, candidate);
                if (id != null) return (candidate, id);
            }
            return null;
        }

        void TouchBoxFrame(bool allowed)
        {
            // a rectangle dragged across the field selects the field points it covers, replacing what is
            // selected; while the box is not allowed there is none
            if (cameraController.TouchBoxEnded is (Vector2 end, Vector2 box))
            {
                // A box selects only if one was shown while dragging and boxes are still allowed
                // when it ends.
                bool had = touchBox != null;
                touchBox = null;
                if (!had || !allowed) return;
                var a = Torlavex.UI.FixedCanvas.Pointer(end);
                var b = Torlavex.UI.FixedCanvas.Pointer(box);
                // The selection replaces the current one, and the box's end point is used as its
                // origin.
                ApplySelection(HexesInBox(a, b, a), SelectOp.Replace, true);
                Answered();
            }
            else if (cameraController.TouchBox is not (Vector2 from, Vector2 to) || !allowed)
            {
                touchBox = null;
            }
            else
            {
                var a = Torlavex.UI.FixedCanvas.Pointer(from);
                var b = Torlavex.UI.FixedCanvas.Pointer(to);
                bool started = touchBox == null;
                touchBox = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
                // Only the first frame of a box clears the focus and raises TouchBoxStarted; every
                // frame raises Changed.
                if (started) { ClearFocus(); TouchBoxStarted?.Invoke(); }
                Changed?.Invoke();
            }
        }
    }
}
