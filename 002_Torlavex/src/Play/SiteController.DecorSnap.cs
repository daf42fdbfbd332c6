/*
 * Works out where a connecting decor piece in hand should snap to the free ends of matching pieces
 * near it, and keeps that catch steady as the pointer moves. It also drafts and reshapes low stone
 * walls and runs each draft through the same placement checks a laid wall would face. For touch
 * screens it places the wall's grip and handles. Snap state lives in the decorSnap fields:
 * DecorSnapAt rebuilds it on each aim, EndDecorSnapForTurn turns the current catch into a hold,
 * and DropDecorSnap clears all of it. Wall refusals are cached against the draft, its version and
 * the lifted piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        /// <summary>
        /// Outside decor mode, or when the last aim hid the ends, this is the shared empty list
        /// rather than stale ends.
        /// </summary>
        public IReadOnlyList<DecorSnap.End> DecorFreeEnds => DecorMode && decorEndsShown ? decorFreeEnds : NoEnds;
        public bool DecorFreeForTest { get; set; }
        /// <summary>
        /// Alt only frees placement on the non-touch layout.
        /// </summary>
        public bool DecorPlacesFreely => DecorFreeForTest || DecorSnapOff || (!TouchLayout && KeyInput.Alt);
        public void AimDecorMoveForTest(Vector2 target) => AimDecorMove(target, null);

        /// <summary>
        /// Clears every part of the snap, including the hold, so the next DecorSnapAt starts
        /// without one.
        /// </summary>
        void DropDecorSnap()
        {
            decorSnap = null;
            decorSnapSpot = null;
            decorSnapHeld = null;
            decorEndsShown = false;
        }

        /// <summary>
        /// Turns the current catch into a hold at the pointer's present position and returns its
        /// heading, or null when nothing is caught. The hold lets the next DecorSnapAt keep the
        /// piece on this spot until the pointer moves away.
        /// </summary>
        int? EndDecorSnapForTurn()
        {
            (Cell, long, long, int)? spot = decorSnap is null ? null : decorSnapSpot;
            if (spot is null) return null;
            decorSnapHeld = (spot.Value.Item1, spot.Value.Item2, spot.Value.Item3, decorSnapPointer);
            decorSnap = null;
            decorSnapSpot = null;
            return spot.Value.Item4;
        }

        // Where this piece would catch right here: the nearby pieces whose free ends it matches,
        // or null when nothing catches or the spot would not hold it.
        (Cell, long, long, int)? DecorSnapAt(string id, Cell cell, long x, long z, int heading,
                                             Vector2 pointer, Vector3? at,
                                             ICollection<(string, long)> skip, DecorSnap.Snap? kept)
        {
            // Cleared first, so a call that ends in any refusal below leaves no stale catch
            // behind.
            decorSnap = null;
            decorSnapSpot = null;
            if (DecorSnapOff || !DecorConnects(id, out Decor.Entry kind, out DecorLooks.Look look)) { decorEndsShown = false; decorSnapHeld = null; return null; }
            decorEndsShown = true;
            decorFreeEnds.Clear();
            // Ends are gathered even when placing freely, so they can still be shown.
            decorFreeEnds.AddRange(DecorFreeEndsOf(DecorPiecesNear(cell, kind.Connects.Kind, skip)));
            decorSnapPointer = pointer;
            if (DecorPlacesFreely) { decorSnapHeld = null; return null; }
            // While the pointer stays within 0.3 of where the hold began (30 after scaling by
            // 100), the held spot is returned with the new heading. That path leaves decorSnap and
            // decorSnapSpot null. Once the pointer moves farther, the hold is dropped and a normal
            // catch runs.
            if (decorSnapHeld is (Cell hCell, long hX, long hZ, Vector2 hPointer))
                if ((pointer - hPointer).magnitude * 100f <= 30.0)
                    return (hCell, hX, hZ, heading);
                else decorSnapHeld = null;
            // Site centimetres: a cell centre at x = 2.5 with an offset of 40 gives 290.
            var mine = new DecorSnap.Piece {
                X = cell.x * 100.0 + x, Z = cell.z * 100.0 + z, Yaw = heading,
                Outline = kind.OutlineCm, Cut = kind.Connects.OutlineCm,
                Joins = look.Joins, Corners = look.Corners };
            var reach = DecorSnapReachCm(at);
            DecorSnap.Snap? found = null;
            // The catching hand keeps to the end it caught last, as long as that end is still near enough.
            if (kept is DecorSnap.Snap kept0)
                foreach (DecorSnap.End e in decorFreeEnds)
                    if (e.Same(kept0.Target) && DecorSnap.EndDistance(mine, e) <= reach + 30.0) { found = DecorSnap.Place(mine, e); break; }
            if (found is null) found = DecorSnap.Catch(mine, decorFreeEnds, reach);
            if (found is not DecorSnap.Snap got) return null;
            // The caught point may fall in a different cell than the one aimed at, so the cell is
            // looked up again in metres.
            var spot = locator.Find((float)(got.X / 100.0), (float)(got.Z / 100.0));
            if (spot is null) return null;
            // The offset is rounded relative to the centre of the cell that was found, not the
            // aimed cell.
            var (snapX, snapZ) = DecorSnap.Round(got, spot.x * 100.0, spot.z * 100.0);
            if (!DecorSnapFits(spot, snapX, snapZ)) return null;
            // Stored only once every check has passed.
            decorSnap = got;
            decorSnapSpot = (spot, snapX, snapZ, got.Yaw);
            return decorSnapSpot;
        }

        // The free ends of these pieces, reused while the pieces are the same as last time.
        List<DecorSnap.End> DecorFreeEndsOf(List<DecorSnap.Piece> pieces)
        {
            // Compared in order, so the same pieces in a new order count as changed and the ends
            // are worked out again.
            bool the_same = pieces.Count == decorEndsPieces.Count;
            for (int i = 0; the_same && i < pieces.Count; i++)
            {
                var p = pieces[i]; var q = decorEndsPieces[i];
                the_same = p.Key == q.Key && p.X == q.X && p.Z == q.Z && p.Yaw == q.Yaw
                           && p.Outline == q.Outline && p.Cut == q.Cut
                           && p.Joins == q.Joins && p.Corners == q.Corners;
            }
            // Returns the cached list instance itself; DecorSnapAt copies it into decorFreeEnds
            // rather than keeping it.
            if (the_same) return decorEndsFound;
            decorEndsFound = DecorSnap.FreeEnds(pieces);
            decorEndsPieces.Clear(); decorEndsPieces.AddRange(pieces);
            return decorEndsFound;
        }

        static bool DecorConnects(string id, out Decor.Entry entry, out DecorLooks.Look look)
        {
            look = null;
            // A null id is looked up as an empty string. A piece connects only if it has
            // connection data, an outline and a look with at least one join.
            if (!Decor.Catalog.TryGetValue(id ?? "", out entry) || entry.Connects is null || entry.OutlineCm is null) return false;
            look = DecorLooks.LookOf(id);
            return look?.Joins is { Length: > 0 };
        }

        // Every connecting piece of the same kind, here and in the cells around, in site centimetres.
        // Pieces named in skip are left out.
        List<DecorSnap.Piece> DecorPiecesNear(Cell cell, string kind, ICollection<(string, long)> skip)
        {
            var found = new List<DecorSnap.Piece>();
            var world = World;
            // The piece's own cell comes first, then its neighbours; a cell with no neighbour list
            // is searched alone.
            foreach (string index in (cell.neighbors ?? new List<string>()).Prepend(cell.index))
            {
                if (!Site.CellsByIndex.TryGetValue(index, out var spot)) continue;
                foreach (JObject piece in Decor.Items(WorldCells.Hex(world, index)))
                {
                    // Pieces that carry a floor or an "on" field are left out, as are pieces
                    // without integer x and z.
                    if (piece["floor"] != null || piece["on"] != null) continue;
                    if (!Decor.IsInt(piece["x"], out long x) || !Decor.IsInt(piece["z"], out long z)) continue;
                    (string, long) key = (index, (Decor.IsInt(piece["n"], out long n) ? n : 0));
                    if (skip != null && skip.Contains(key)) continue;
                    if (!DecorConnects((string)piece["item"], out var entry, out var look)
                        || !string.Equals(entry.Connects.Kind, kind, StringComparison.Ordinal)) continue;
                    found.Add(new DecorSnap.Piece { Key = key, X = spot.x * 100.0 + x, Z = spot.z * 100.0 + z,
                                                    Yaw = Degrees(Decor.IsInt(piece["yaw"], out long yaw) ? (int)yaw : 0),
                                                    Outline = entry.OutlineCm, Cut = entry.Connects.OutlineCm,
                                                    Joins = look.Joins, Corners = look.Corners });
                }
            }
            return found;
        }

        // The catching reach in centimetres: a finger's hold on screen measured at this spot, never less than the floor.
        float DecorSnapReachCm(Vector3? at)
        {
            // Falls back to the 30 cm floor when there is no standing point or no live camera.
            if (at is not Vector3 standing || viewCamera == null || !viewCamera.Alive) return 30f;
            Vector3 here = viewCamera.WorldToScreenPoint(standing);
            // A point behind the camera has no meaningful screen size.
            if (here.z <= 0f) return 30f;
            // Screen pixels covered by one step along the camera's right at this point.
            float axis = ((Vector2)viewCamera.WorldToScreenPoint(standing + viewCamera.Right) - (Vector2)here).magnitude;
            if (axis < 1e-3f) return 30f;
            // 24 points converted to pixels and divided by pixels per step, times 100 for
            // centimetres. For example, 2 pixels per point and 80 pixels per step gives 2400 × 2 /
            // 80 = 60 cm.
            return Mathf.Max(30f, 2400f * OrchidPixelsPerPoint / axis);
        }

        // The placing point itself is what gets put to the test, pushed a little past the edge first,
        // so that nothing lands on a spot that does not hold.
        static bool DecorSnapFits(Cell cell, long x, long z)
        {
            double px = x / 100.0, pz = z / 100.0;
            double dist = Math.Sqrt(px * px + pz * pz);
            // Pushes the point straight outward from the cell centre by the margin: (300, 400) cm
            // becomes (3, 4) m at distance 5, then is scaled to 5 plus the margin. A point exactly
            // at the centre is not moved.
            if (dist > 0) { px *= (dist + DecorEdgeMarginMeters) / dist; pz *= (dist + DecorEdgeMarginMeters) / dist; }
            var (cx, cz) = SiteRules.ClampPlantOffset(cell, px, pz);
            // The spot fits only if the clamp leaves the pushed point where it was.
            return Math.Abs(cx - px) < 1e-6 && Math.Abs(cz - pz) < 1e-6;
        }

        public WallDraft DecorWallDraft => decorWall;

        public int DecorWallSelectedPoint => decorWallPoint;
        public int DecorWallSelectedStretch => decorWallStretch;
        /// <summary>
        /// A selected point is a corner target only if it is an inner point, never an end. With
        /// nothing selected and no placed wall lifted, the draft's own corner target is used; in
        /// every other case the result is -1.
        /// </summary>
        public int DecorWallCornerTarget => decorWallPoint < 0 ? (decorWallStretch < 0 && decorWallEdit == null ? decorWall.CornerTarget : -1)
                                          : (decorWallPoint > 0 && decorWallPoint < decorWall.Points.Count - 1 ? decorWallPoint : -1);
        /// <summary>
        /// A selected point takes precedence over a selected stretch; with neither selected there
        /// is no label.
        /// </summary>
        public string DecorWallRemoveLabel => decorWallPoint >= 0 ? "Remove point" : decorWallStretch >= 0 ? "Remove stretch" : null;
        public bool DecorWallCanRemove => decorWallPoint >= 0 ? decorWall.CanRemovePoint(decorWallPoint)
                               : decorWallStretch >= 0 && decorWall.CanRemoveStretch(decorWallStretch);
        public bool DecorWallPiecesForTest { get; set; }

        // What the pointing shows over the wall being drawn. None of it is kept or laid.
        public Vector2? DecorWallHover { get; private set; }
        public (Vector2 from, Vector2 to, string id, Vector2? clear, Vector2? angle, float borrow, bool withAngle)? DecorWallSnapGuide { get; private set; }
        public (Vector2 square, Vector2 through, float from)? DecorWallTJoin { get; private set; }
        public bool DecorWallLoopGlow { get; private set; }
        public (Vector2 at, Vector2 from, string checks)? DecorWallLoupe { get; private set; }
        public (Vector2 at, string text)? DecorWallSegmentReadout { get; private set; }
        public Action DecorWallHeightToggle { get; set; }
        /// <summary>
        /// True only while the current press carries a stroke list.
        /// </summary>
        public bool DecorWallStroking => decorWallPress?.Item2 != null;
        public IReadOnlyList<Vector2> DecorWallStroke => decorWallPress?.Item2;

        // The wall's refusal, checked again only when the wall, its version or the piece in hand changes.
        public string DecorWallRefusal
        {
            get
            {
                // Comparing the draft by reference catches a switch between the new-wall draft and
                // a lifted one even when the version numbers match.
                var now = (decorWall, decorWall.Version, decorWallEdit);
                if (!ReferenceEquals(decorWallChecked.Item1, now.Item1) || decorWallChecked.Item2 != now.Item2 || decorWallChecked.Item3 != now.Item3)
                {
                    decorWallRefusal = CheckDecorWall();
                    decorWallChecked = now;
                }
                return decorWallRefusal;
            }
        }
        public bool DecorWallBuildable => decorWall.Points.Count >= 2 && DecorWallRefusal == null;
        /// <summary>
        /// Past 100 points the readout also gives the point count against 128.
        /// </summary>
        public string DecorWallReadout => decorWall.Points.Count <= 100
            ? string.Format("{0:0.0} m of {1:0} m", decorWall.Length, WallDraft.MaxLength)
            : string.Format("{0:0.0} m of {1:0} m, {2} of {3} points", decorWall.Length, WallDraft.MaxLength, decorWall.Points.Count, 128);
        public bool DecorWallLong => decorWall.Length >= 50f;
        public int DecorWallActionsForTest { get; private set; }

        // The wall and each of its split stretches put through the same checks as laying them would be.
        string CheckDecorWall()
        {
            // Fewer than two points draw no wall, so nothing is refused.
            if (decorWall.Points.Count < 2) return null;
            string shape = decorWall.ShapeProblem();
            if (shape != null) return shape;
            JObject world = World;
            long t = FallenTrees.RuleTime(world);
            var scratch = new Dictionary<string, JObject>(StringComparer.Ordinal);
            // A lifted wall is checked as a move from its placed record. A new wall is checked as
            // a fresh placement.
            if (decorWallEdit is { } placed)
            {
                // A null move means the first point lies in no cell of the site.
                if (DecorWallMove(placed, world, t, scratch) is not { } move) return "Outside your site.";
                if (move.Item2 != null) return DecorProblem(move.Item2);
            }
            else
            {
                if (DecorWallAction() is not { } action) return "Outside your site.";
                string refusal = DecorRefusal(action.Item1, action.Item2, world, t, WorldCells.Hex(world, action.Item1.index) as JObject, null, false, false);
                if (refusal != null) return DecorProblem(refusal);
            }
            // Each split is then checked on its own. When an earlier step left a cell in scratch,
            // that cell is read from scratch instead of the world.
            foreach (IReadOnlyList<WallDraft.Point> split in decorWall.Splits)
            {
                if (DecorWallActionOf(split, DecorWallPalette) is not { } part) return "Outside your site.";
                JObject hex = scratch.TryGetValue(part.Item1.index, out var held) ? held : WorldCells.Hex(world, part.Item1.index) as JObject;
                string refusal = DecorRefusal(part.Item1, part.Item2, world, t, hex, scratch, false, false);
                if (refusal != null) return DecorProblem(refusal);
            }
            return null;
        }

        /// <summary>
        /// A lifted wall keeps the palette stored in its record when that is an integer; otherwise
        /// the current palette is used.
        /// </summary>
        int DecorWallPalette => decorWallEdit is (string at, long heading) && DecorRecord((at, heading)) is JObject was
                                && Decor.IsInt(was["palette"], out long held) ? (int)held : DecorPalette;

        // The move that settles the piece in hand as the wall now stands, with the planner's refusal,
        // or null when the wall lies off the site.
        (DecorMoveStep, string)? DecorWallMove((string, long) placed, JObject world, long t, Dictionary<string, JObject> scratch)
        {
            if (DecorWallActionOf(decorWall.Points, DecorWallPalette) is not { } action) return null;
            DecorMoveStep step = new DecorMoveStep { From = placed, Place = action.Item2 };
            // Hex lookups prefer the scratch copy, so the planner sees changes it has already made
            // during this check.
            return (step, PlanMoveStep(step, placed, action.Item1, world, t,
                index => scratch.TryGetValue(index, out var v) ? v : WorldCells.Hex(world, index) as JObject, scratch));
        }

        (Cell, JObject)? DecorWallAction() => DecorWallActionOf(decorWall.Points, DecorPalette);

        // The action laying these points comes to, at the cell the first point stands on.
        (Cell, JObject)? DecorWallActionOf(IReadOnlyList<WallDraft.Point> points, int palette)
        {
            // Null with fewer than two points or no site, as well as when the first point is
            // outside every cell.
            if (points.Count < 2 || Site is null) return null;
            Vector2 first = points[0].At;
            Cell cell = locator.Find(first.x, first.y);
            if (cell is null) return null;
            // The action is tied to the cell of the first point, with that cell's centre rounded
            // to whole centimetres.
            return (cell, WallDraft.ActionOf(points, decorWall.HeightCm, cell.index, (long)Math.Round(cell.x * 100.0), (long)Math.Round(cell.z * 100.0),
                                             "low-stone-wall", palette));
        }
        // The draft while a new wall is drawn, the lifted piece while a placed one is reshaped.
        WallDraft decorWall => decorWallEdit is null ? decorWallPlace : decorWallEdited;
        /// <summary>
        /// With the place tool, the wall is in hand when the low stone wall is the chosen item and
        /// the test flag is off. With any other tool, it is in hand only while a placed wall is
        /// lifted and being edited.
        /// </summary>
        public bool DecorWallInHand => DecorMode && (DecorToolNow == DecorTool.Place
            ? DecorItem == "low-stone-wall" && !DecorWallPiecesForTest
            : decorWallEdit != null && decorWallEditing);
        public bool DecorWallHandlesShown => DecorWallInHand || (DecorEditing && decorWallEdit != null);
        public bool DecorWallEditingPlaced => DecorWallInHand && decorWallEdit != null;

        /// <summary>
        /// The hit reach in pixels: the touch hold pad on touch layouts, 9 points otherwise.
        /// </summary>
        float DecorWallReach => (TouchLayout ? DecorHoldPadPoints : 9f) * OrchidPixelsPerPoint;

        // On a phone, the grip beside the last point: out along the wall's last stretch, held a fixed
        // distance from the point on screen, with the direction it points in.
        public (Vector2, Vector2)? DecorWallGrip
        {
            get
            {
                var points = decorWall.Points;
                // Hidden while a press is under way, and when the last point is not the one in
                // hand.
                if (!TouchLayout || !DecorWallHandlesShown || !DecorWallLastInHand || decorWallPress.HasValue || points.Count == 0) return null;
                Vector2 end = points[points.Count - 1].At;
                if (DecorWallScreen(end) is not Vector2 at
                    || DecorWallScreen(end + Vector2.right) is not Vector2 east
                    || DecorWallScreen(end + Vector2.up) is not Vector2 north) return null;
                // Screen offsets of one metre along site x and site z at the last point.
                Vector2 alongX = east - at, alongZ = north - at;
                float cross = alongX.x * alongZ.y - alongZ.x * alongX.y;
                // A near-zero cross product means the ground is seen edge-on, so no outward
                // direction can be drawn.
                if (Mathf.Abs(cross) < 1e-4f) return null;
                Vector2 outward;
                if (points.Count >= 2 && (end - points[points.Count - 2].At).sqrMagnitude > 1e-6f)
                    outward = (end - points[points.Count - 2].At).normalized;
                else
                    outward = new Vector2(alongZ.y, -alongX.y).normalized * Mathf.Sign(cross);
                // Screen pixels per metre along the outward direction.
                float perMetre = (alongX * outward.x + alongZ * outward.y).magnitude;
                if (perMetre < 1e-3f) return null;
                // Returns a site position, not a screen one: 44 points out from the end. At 2
                // pixels per point and 88 pixels per metre, that is 1 m.
                return (end + outward * (DecorWallGripPoints * OrchidPixelsPerPoint / perMetre), outward);
            }
        }

        public bool DecorWallTakesFinger(Vector2 window)
        {
            // Cleared on every call, so a touch that misses leaves no claimed part behind.
            decorWallFinger = null;
            if (!TouchLayout || !DecorWallHandlesShown) return false;
            var hit = DecorWallHit(FixedCanvas.Pointer(window));
            // Only points, stretch dots and the grip claim the finger; any other hit is left to
            // the rest of the input.
            if (hit.Item1 != WallPart.Point && hit.Item1 != WallPart.Dot && hit.Item1 != WallPart.Grip) return false;
            decorWallFinger = hit;
            return true;
        }

        // The height the wall's marks are shown at: the top of the wall once it has a stretch.
        public float DecorWallMarkTop => decorWall.Points.Count < 2 ? 0f : decorWall.HeightCm / 100f;

        /// <summary>
        /// Lifts the site point to the standing height plus the mark top, then projects it. Null
        /// when there is no camera or decor view, or when the point lies behind or almost at the
        /// camera.
        /// </summary>
        public Vector2? DecorWallScreen(Vector2 at)
        {
            if (viewCamera == null || View?.Decor == null) return null;
            Vector3 up = SiteFrame.ToUnity(at.x, View.Decor.StandY(at.x, at.y) + DecorWallMarkTop, at.y);
            Vector3 on = viewCamera.WorldToScreenPoint(up);
            return on.z > 0.1f ? (Vector2?)new Vector2(on.x, on.y) : null;
        }

        // On only between two tops wide enough to be shown apart: drawing what cannot be shown, or a
        // marker where there is no joint to mark, is the same clutter as one that is merely wrong.
        public bool DecorWallDotShown(int segment)
        {
            var points = decorWall.Points;
            // A segment needs both of its end points to exist.
            if (segment < 0 || segment + 1 >= points.Count) return false;
            if (DecorWallScreen(points[segment].At) is not Vector2 a || DecorWallScreen(points[segment + 1].At) is not Vector2 b) return false;
            // Two ends closer than 44 points on screen get no dot.
            return (b - a).magnitude >= DecorWallDotSpacing * OrchidPixelsPerPoint;
        }
    }
}
