/*
 * Keeps a wall outline as a list of points in metres, each marked as a corner or a curve point,
 * and changes it through taps, fitted strokes, point moves, insertions and removals. Each recorded
 * change first pushes a snapshot of points, height and split pieces onto the undo stack, and every
 * change bumps Version. Most edits end in Settle, which turns curve points that cannot bend into
 * corners. ShapeProblem checks the centimetre form from RulePoints against DecorWall.ShapeRefusal
 * and names a reason. The static SnapPoint and FindTJoin adjust a dragged point against the
 * previous stretch and other walls, FormatSegmentReadout describes the result, and ActionOf turns
 * points and height into one decor.place JSON record.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// A wall outline being drawn: the points chosen so far and the height applying to the
    /// whole wall. <see cref="Action(string, long, long, string, int)"/> turns it into the
    /// `decor.place` record that builds it.
    /// Every stretch between two points is straight and at most 9.5 m, safely below the 10 m
    /// limit: <see cref="Tap"/> splits a longer stretch into equal pieces.
    /// <see cref="Stroke"/> fits a traced curve with short straight stretches.
    /// </summary>
    public sealed class WallDraft
    {
        /// <summary>
        /// One point of the outline on the ground plane: At.x is world x and At.y is world z, as
        /// FromRecord builds it and RulePointsOf writes it out.
        /// </summary>
        public readonly struct Point
        {
            public readonly Vector2 At;
            /// <summary>
            /// True for a sharp turn; false for a curve point that the wall bends through.
            /// Centimetres writes it as 1 or 0 in the third value.
            /// </summary>
            public readonly bool Corner;
            /// <summary>False for points the draft added by itself (the pieces of a long tapped
            /// stretch, the points fitted to a stroke) rather than ones the player chose.</summary>
            public readonly bool Own;
            /// <summary>
            /// Own defaults to true, so every caller that leaves it out marks the point as chosen
            /// by the player.
            /// </summary>
            public Point(Vector2 at, bool corner, bool own = true) { At = at; Corner = corner; Own = own; }
        }

        /// <summary>
        /// The shortest stretch Tap and Stroke accept (12 cm). The snap helpers also use it as
        /// their smallest usable stretch.
        /// </summary>
        public const float LeastSegment = 0.12f;
        /// <summary>
        /// Tap splits longer gaps into equal pieces. For example, a 20 m gap gives CeilToInt(20 /
        /// 9.5) = 3 pieces of about 6.67 m each.
        /// </summary>
        public const float LongestSegment = 9.5f;
        /// <summary>
        /// The most one fitted stretch of a stroke may span, enforced in Fit.
        /// </summary>
        public const float CurveSpacing = 1f;
        /// <summary>
        /// The largest perpendicular distance, in metres, a fitted stretch may stray from the
        /// smoothed stroke, checked in Within.
        /// </summary>
        public const float FitTolerance = 0.02f;
        /// <summary>
        /// The stroke is resampled to points about 10 cm apart before smoothing and fitting.
        /// </summary>
        const float StrokeStep = 0.1f;
        /// <summary>
        /// Averaging reaches this many samples on each side, so a middle sample is the mean of 5.
        /// </summary>
        const int StrokeSmoothing = 2;
        /// <summary>How close the cursor has to be (in metres) to the first tapped point
        /// to drag onto it and close the wall into a ring.</summary>
        public const float LoopSnap = 0.3f;
        /// <summary>How far, in degrees, a drag may point away from a snap direction and
        /// still lock to it.</summary>
        public const float SoftSnapDegrees = 6f;
        /// <summary>How far, at most, the dragged end may be moved onto the locked direction (metres).</summary>
        public const float SoftSnapMinLengthPlaceholderGuard = 0f;
        /// <summary>
        /// TryAlign rejects a ray when the candidate lies farther than this from its projection
        /// onto that ray.
        /// </summary>
        public const float SoftSnapMaxOffset = 0.65f;
        /// <summary>The shortest distance from the stretch start at which offset snapping engages.</summary>
        public const float SoftSnapMinLength = 0.4f;
        /// <summary>How far another wall may be from the stretch start or the dragged end for
        /// the drag to align parallel to it (metres).</summary>
        public const float ParallelSearchRadius = 14f;
        /// <summary>How close the dragged end has to come to another wall, with the stretch
        /// running across it, to join the new wall into it (metres).</summary>
        public const float TJoinSnapRadius = 0.35f;
        /// <summary>
        /// A T-join end is pushed this far past the closest point on the other wall's segment,
        /// continuing the drag direction.
        /// </summary>
        public const float TJoinPushMeters = 0.02f;
        /// <summary>
        /// This exposes the live list. Undo, Redo, Load and RemoveStretch replace the list object,
        /// so callers should read it again after a change rather than keep a reference.
        /// </summary>
        public IReadOnlyList<Point> Points { get { return points; } }
        /// <summary>Pieces cut off the wall by <see cref="RemoveStretch"/>, each to be built
        /// as a wall of its own.</summary>
        public IReadOnlyList<IReadOnlyList<Point>> Splits { get { return splits; } }
        /// <summary>True once the wall has been tapped together (its last point lies back on its
        /// first): it is a closed loop, drawn and placed in full.</summary>
        public bool Loop { get { return IsLoop(points); } }
        /// <summary>
        /// A ring needs at least four entries (a triangle plus the repeated first point). Its last
        /// point must lie within 0.1 mm of the first, since the squared limit is 1e-8.
        /// </summary>
        static bool IsLoop(IReadOnlyList<Point> line) { return line.Count >= 4 && (line[line.Count - 1].At - line[0].At).sqrMagnitude < 1e-8f; }
        /// <summary>The longest wall a single `decor.place` can describe.</summary>
        public static float MaxLength { get { return 60f; } }
        /// <summary>
        /// The sum of straight distances between neighbouring points, recomputed on every read. Tap
        /// and Stroke compare it against MaxLength before adding.
        /// </summary>
        public float Length { get { float total = 0; for (int i = 1; i < points.Count; i++) total += (points[i].At - points[i - 1].At).magnitude; return total; } }
        public bool Edited { get { return undo.Count > 0; } }
        public bool Empty { get { return points.Count == 0; } }
        public bool CanUndo { get { return undo.Count > 0; } }
        public bool CanRedo { get { return redo.Count > 0; } }
        /// <summary>
        /// Changed bumps this on every change, including each MovePoint and SetHeightLive that
        /// records no undo step, so a view can redraw whenever it differs.
        /// </summary>
        public int Version { get; private set; }
        List<Point> points = new List<Point>();
        List<List<Point>> splits = new List<List<Point>>();
        // points, height and split pieces before each change
        readonly List<(List<Point> points, int heightCm, List<List<Point>> splits)> undo = new List<(List<Point>, int, List<List<Point>>)>();
        /// <summary>
        /// Holds the states that Undo left. Save clears it, so any new edit drops the redo branch.
        /// </summary>
        readonly List<(List<Point> points, int heightCm, List<List<Point>> splits)> redo = new List<(List<Point>, int, List<List<Point>>)>();
        /// <summary>
        /// SetHeight and SetHeightLive keep this between 40 and 120 cm.
        /// </summary>
        public int HeightCm { get; private set; } = 80;
        /// <summary>
        /// Records the state before an edit. Point is a struct, so the list copy is independent.
        /// Only the outer splits list is copied; the code here only ever replaces the pieces, never
        /// changes them in place.
        /// </summary>
        void Save()
        {
            // Ends any open height drag. Without this, a later EndHeight could pop this unrelated
            // entry as if it were the drag's own.
            heightDragging = false;
            undo.Add((new List<Point>(points), HeightCm, new List<List<Point>>(splits)));
            redo.Clear();
        }
        /// <summary>
        /// Every mutating path ends here so Version moves on.
        /// </summary>
        void Changed() { Version++; }
        /// <summary>
        /// True between BeginHeight and EndHeight. Save, Undo, Redo and Clear reset it.
        /// </summary>
        bool heightDragging;
        /// <summary>
        /// The height when the drag began. EndHeight compares the final height against it.
        /// </summary>
        int heightBeforeDrag;
        /// <summary>
        /// Taken by BeginMove and cleared by EndMove, Undo, Redo and Clear.
        /// </summary>
        bool moveStartedLoop;
        /// <summary>
        /// True while a move drag runs on a wall that was a closed ring when it began:
        /// <see cref="MovePoint"/> moves both of its ends together and <see cref="EndMove"/>
        /// joins them again.
        /// </summary>
        public bool MoveStartedLoop { get { return moveStartedLoop; } }
        /// <summary>
        /// Drops the history along with the points, so nothing from a previous wall can be undone
        /// into this one.
        /// </summary>
        public void Clear() { heightDragging = false; moveStartedLoop = false; points.Clear(); splits = new List<List<Point>>(); undo.Clear(); redo.Clear(); Changed(); }
        public bool Undo()
        {
            if (undo.Count == 0) return false;
            heightDragging = false;
            moveStartedLoop = false;
            // The live lists move to redo without a copy. That is sound because points and splits
            // are switched to the snapshot next, so nothing changes the stored lists afterwards.
            redo.Add((points, HeightCm, splits));
            var previous = undo[undo.Count - 1];
            points = previous.points;
            HeightCm = previous.heightCm;
            splits = previous.splits;
            undo.RemoveAt(undo.Count - 1);
            Changed();
            return true;
        }
        /// <summary>
        /// Mirrors Undo: the current state goes back onto undo uncopied and the newest redo entry
        /// becomes live.
        /// </summary>
        public bool Redo()
        {
            if (redo.Count == 0) return false;
            heightDragging = false;
            moveStartedLoop = false;
            undo.Add((points, HeightCm, splits));
            var next = redo[redo.Count - 1];
            points = next.points;
            HeightCm = next.heightCm;
            splits = next.splits;
            redo.RemoveAt(redo.Count - 1);
            Changed();
            return true;
        }
        /// <summary>Changes the height of the whole wall as one undo step. Returns false and
        /// records nothing for a value already in force.</summary>
        public bool SetHeight(int cm)
        {
            // Out-of-range values are pulled in: 150 becomes 120 and 20 becomes 40.
            cm = Math.Clamp(cm, 40, 120);
            if (cm == HeightCm) return false;
            Save();
            HeightCm = cm;
            // The wall's width depends on the height, so some curve points may no longer be round
            // enough and must become corners.
            Settle();
            Changed();
            return true;
        }

        /// <summary>The start of a drag of the height slider: the change so far goes onto the
        /// undo stack and from there every value the thumb passes is shown without being
        /// recorded. Paired with <see cref="SetHeightLive"/> and <see cref="EndHeight"/>.</summary>
        public void BeginHeight()
        {
            // A second BeginHeight during the same drag would push a second undo entry, so it is
            // ignored.
            if (heightDragging) return;
            Save();
            heightBeforeDrag = HeightCm;
            heightDragging = true;
        }

        /// <summary>A value the thumb passed during a height drag, applied without a new undo
        /// step. False for a value that does not change anything. Starts the drag itself if
        /// none is open, so one that never got its start cannot be lost.</summary>
        public bool SetHeightLive(int cm)
        {
            cm = Math.Clamp(cm, 40, 120);
            if (cm == HeightCm) return false;
            // Opening the drag here pushes the pre-drag state, so the gesture stays undoable even
            // if BeginHeight never arrived.
            if (!heightDragging) BeginHeight();
            HeightCm = cm;
            Settle();
            Changed();
            return true;
        }

        /// <summary>Ends the drag: if it put the height back where it started the whole gesture
        /// is off the undo stack, so a slide there and back leaves no trace.</summary>
        public void EndHeight()
        {
            if (!heightDragging) return;
            heightDragging = false;
            // The entry is dropped only when the height is back at its drag start and the newest
            // entry holds that same height. For example, begin at 80, slide to 100, return to 80:
            // the entry holding 80 is removed.
            if (HeightCm == heightBeforeDrag && undo.Count > 0 && undo[undo.Count - 1].heightCm == HeightCm)
                undo.RemoveAt(undo.Count - 1);
        }

        /// <summary>The index of the point selecting it would switch turn/curve, or -1 if
        /// there is none: wall begins/ends are always turn points, so one is only editable once two
        /// segments are drawn.</summary>
        public int CornerTarget { get { return points.Count < 3 ? -1 : points.Count - 2; } }

        /// <summary>Switches the turn/curve at a point. No-op at the begin and the end:
        /// a wall begins and ends with turns.</summary>
        public bool SwitchCorner(int index)
        {
            // Settle is not run here, so a point switched to curve stays a curve until an edit
            // that runs Settle. If it cannot bend, ShapeProblem reports it.
            if (index <= 0 || index >= points.Count - 1) return false;
            Save();
            points[index] = new Point(points[index].At, !points[index].Corner, points[index].Own);
            Changed();
            return true;
        }

        /// <summary>Replaces the draft with an existing wall's shape at the given height; the
        /// undo history starts over.</summary>
        public void Load(IEnumerable<Point> loaded, int heightCm) { Clear(); points = new List<Point>(loaded); HeightCm = heightCm; Changed(); }

        /// <summary>An existing wall's recorded points, in centimetres from its hex, turned
        /// into draft points in metres around that hex.</summary>
        public static List<Point> FromRecord(float hexX, float hexZ, long x, long z, JToken path)
        {
            // Each recorded entry is read as centimetre offsets x and z from the hex, with a third
            // value that is 1 for a corner.
            var recorded = DecorWall.Points(x, z, path);
            var loaded = new List<Point>();
            // For example, with hexX 12 m, an entry [250, -40, 1] becomes a corner at x 14.5 m and
            // z hexZ - 0.4 m.
            for (int i = 0; i < recorded.Length; i++)
                loaded.Add(new Point(new Vector2(hexX + recorded[i][0] / 100f, hexZ + recorded[i][1] / 100f),
                    recorded[i][2] == 1, true));
            // The first point is a corner unless the wall is a ring whose closing point is not
            // one; an open wall's last point is always a corner.
            bool wholeLoop = IsLoop(loaded);
            // This mirrors RulePointsOf, which writes a ring's first-point corner flag into the
            // last entry and always writes 0 into the first. The flag is read back from the last
            // entry here.
            loaded[0] = new Point(loaded[0].At, !wholeLoop || recorded[recorded.Length - 1][2] == 1, true);
            if (!wholeLoop) loaded[loaded.Count - 1] = new Point(loaded[loaded.Count - 1].At, true, true);
            return loaded;
        }

        /// <summary>Lays the wall the other way round: its drawing end becomes its other end.
        /// Only an open wall: a ring has no end to choose.</summary>
        public void Reverse()
        {
            // Not recorded on the undo stack. Corner flags travel with their points, so the wall's
            // shape is unchanged.
            if (Loop || points.Count < 2) return;
            points.Reverse();
            Changed();
        }

        /// <summary>Starts moving a point by dragging it: the whole
        /// drag is one undo step, because every <see cref="MovePoint"/> call during it only
        /// changes the one draft. A wall that was a closed ring on entry moves its endpoints
        /// as a pair (remembered in <see cref="MoveStartedLoop"/>); the pair reunites at the drag's
        /// final position on release.</summary>
        public void BeginMove()
        {
            // One snapshot for the whole drag. The MovePoint calls that follow record nothing, so
            // a single Undo restores the pre-drag shape.
            Save();
            // Taken when [move] is entered: a ring dragged out during the drag reports Loop as
            // false from MovePoint on, and the pair would otherwise never reunite at the end.
            moveStartedLoop = Loop;
        }

        /// <summary>Moves a point to a new spot; nothing for an index outside the draft.
        /// Between <see cref="BeginMove"/> and <see cref="EndMove"/> the whole drag keeps the
        /// one undo entry recorded when it began. On a wall that was a ring both ends move
        /// together.</summary>
        public void MovePoint(int index, Vector2 at)
        {
            if (index < 0 || index >= points.Count) return;
            // A wall that was a ring moves its two ends as a pair: grabbing either end, the
            // corner stays shared while the drag runs, and EndMove puts the pair back together.
            if (moveStartedLoop && (index == 0 || index == points.Count - 1))
            {
                // The other end of the pair: grabbing index 0 also moves the last point, and the
                // reverse.
                int twin = index == 0 ? points.Count - 1 : 0;
                points[twin] = new Point(at, points[twin].Corner, points[twin].Own);
            }
            points[index] = new Point(at, points[index].Corner, points[index].Own);
            Changed();
        }

        /// <summary>The move drag ended: an open wall whose end came back within
        /// <see cref="LoopSnap"/> of its start closes into a ring; a wall that is still a ring
        /// gets its ends joined as a corner. Then <see cref="Settle"/> re-checks the curve
        /// points.</summary>
        public void EndMove()
        {
            // Only a wall that began open closes here. For example, an end dropped 0.25 m from the
            // start of a 5-point wall is set exactly onto the start as a corner, making it a ring.
            if (!moveStartedLoop && points.Count >= 4 && (points[points.Count - 1].At - points[0].At).magnitude <= LoopSnap)
                points[points.Count - 1] = new Point(points[0].At, true, true);
            else if (Loop && points.Count >= 4)
                points[points.Count - 1] = new Point(points[0].At, true, true);
            moveStartedLoop = false;
            Settle();
            Changed();
        }

        /// <summary>Inserts a point into the stretch after point <paramref name="segment"/>;
        /// it is a corner only where both ends of the stretch are. Returns the new point's
        /// index, or -1 where nothing was inserted.</summary>
        public int InsertPoint(int segment, Vector2 at)
        {
            // The draft never grows past 128 points. A segment index must name a stretch that has
            // a point after it.
            if (segment < 0 || segment >= points.Count - 1 || points.Count >= 128) return -1;
            Save();
            // A point inserted between a corner and a curve point becomes a curve point. Settle is
            // not run, so it keeps that flag until a later edit.
            points.Insert(segment + 1, new Point(at, points[segment].Corner && points[segment + 1].Corner));
            Changed();
            return segment + 1;
        }

        /// <summary>Whether a point may be removed: an open wall keeps at least two points,
        /// a closed ring at least a triangle.</summary>
        public bool CanRemovePoint(int index) { return index >= 0 && index < points.Count && (Loop ? points.Count >= 5 : points.Count >= 3); }

        /// <summary>Removes a corner: the stretches on either side become one
        /// simple stretch between the points beside it.</summary>
        public bool RemovePoint(int index)
        {
            if (!CanRemovePoint(index)) return false;
            Save();
            // Removing the shared first/last point of a ring drops both copies and closes the
            // ring again on the new first point.
            if (Loop && (index == 0 || index == points.Count - 1))
            {
                // For example, removing index 0 from [A,B,C,D,A] drops both A entries to leave
                // [B,C,D], then closes on B to give [B,C,D,B].
                points.RemoveAt(points.Count - 1);
                points.RemoveAt(0);
                points.Add(points[0]);
            }
            else points.RemoveAt(index);
            Settle();
            Changed();
            return true;
        }

        /// <summary>Whether the stretch after point <paramref name="segment"/> can be removed:
        /// on a closed wall always, on an open one a middle stretch always and an end stretch
        /// only while at least three points remain.</summary>
        public bool CanRemoveStretch(int segment)
        {
            if (segment < 0 || segment >= points.Count - 1) return false;
            // On an open wall of 2 points, stretch 0 is both end stretches and the count is below
            // 3, so it cannot be removed.
            return Loop || (segment != 0 && segment != points.Count - 2) || points.Count >= 3;
        }

        /// <summary>Removes a stretch between two points: an end stretch goes with its end
        /// point, a middle one cuts the rest of the wall off into <see cref="Splits"/>;
        /// a closed wall opens into a path that starts right after the gap.</summary>
        public bool RemoveStretch(int segment)
        {
            if (!CanRemoveStretch(segment)) return false;
            Save();
            if (Loop)
            {
                // The ring without its repeated closing point. For example, [A,B,C,D,A] becomes
                // [A,B,C,D].
                var ring = points.GetRange(0, points.Count - 1);
                var opened = new List<Point>();
                // The walk starts right after the removed stretch. Removing stretch 1 (B to C)
                // gives [C,D,A,B], which is open between B and C.
                for (int i = 1; i <= ring.Count; i++) opened.Add(ring[(segment + i) % ring.Count]);
                points = opened;
            }
            else if (segment == 0)
            {
                // Dropping the first stretch drops the first point; the second point becomes the
                // start.
                points.RemoveAt(0);
            }
            else if (segment == points.Count - 2)
            {
                // Dropping the last stretch drops the drawing end.
                points.RemoveAt(points.Count - 1);
            }
            else
            {
                // The rest beyond the gap becomes its own piece, built as a separate wall.
                splits = new List<List<Point>>(splits) { points.GetRange(segment + 1, points.Count - segment - 1) };
                points = points.GetRange(0, segment + 1);
            }
            Changed();
            return true;
        }

        /// <summary>Adds a point straight ahead of the wall; a stretch longer than
        /// <see cref="LongestSegment"/> is split into equal pieces.
        /// Beyond the maximum length or point count it returns false and records nothing -- the wall stays full.
        /// Tapping back onto the first point (within <see cref="LoopSnap"/>) closes the wall into a ring.</summary>
        public bool Tap(Vector2 at)
        {
            // A ring accepts no more taps; the wall can only be edited in place.
            if (Loop) return false;
            if (points.Count > 0)
            {
                var from = points[points.Count - 1].At;
                // The first point can be a snap target only from 3 points on, so that closing
                // gives at least a triangle.
                if (points.Count >= 3 && (at - points[0].At).magnitude <= LoopSnap) at = points[0].At;
                float gap = (at - from).magnitude;
                // A gap under 12 cm, or one that would push the total past 60 m, is refused before
                // anything is recorded.
                if (gap < LeastSegment || Length + gap > MaxLength) return false;
                // For example, a 12 m gap gives chain 2: one in-between point at 6 m and then the
                // tapped point.
                int chain = Mathf.CeilToInt(gap / LongestSegment);
                // Checked before Save, so a refused tap leaves no undo entry.
                if (points.Count + chain > 128) return false;
                Save();
                // The in-between points are collinear curve points. Settle leaves them as curves
                // because their cross product is 0, which counts as round enough.
                for (int i = 1; i < chain; i++)
                    points.Add(new Point(Vector2.Lerp(from, at, i / (float)chain), false, false));
            }
            else Save();
            // A tapped point is always a corner and belongs to the player.
            points.Add(new Point(at, true));
            Settle();
            Changed();
            return true;
        }

        /// <summary>
        /// Adds a stroke -- a free curve across the terrain: it becomes straight stretches at
        /// most <see cref="CurveSpacing"/> long that follow it within <see cref="FitTolerance"/>.
        /// Returns false when nothing could be added: the stroke stayed near the start
        /// point, or the wall is already at its most points or its <see cref="MaxLength"/>.
        /// Several strokes in succession build one wall: the next one begins where
        /// the last ended. A stroke ending near the first point closes the wall into a ring.
        /// </summary>
        public bool Stroke(IReadOnlyList<Vector2> samples)
        {
            // Strokes are refused on a ring, in the same way as taps.
            if (Loop || samples == null || samples.Count == 0) return false;
            // Consecutive near-duplicates carry no direction and only add points that all snap to one spot.
            var line = new List<Vector2>();
            // A later stroke is seeded with the wall's end so fitting starts exactly there. That
            // seed is corners[0] and is not added again.
            if (points.Count > 0) line.Add(points[points.Count - 1].At);
            foreach (var sample in samples)
                if (line.Count == 0 || (sample - line[line.Count - 1]).sqrMagnitude > 1e-6f) line.Add(sample);
            // A stroke that never moved becomes a tap, but only on an empty draft. On a started
            // wall it adds nothing and returns false.
            if (line.Count < 2) return points.Count == 0 && Tap(samples[0]); // a tap is a point
            // Resampling evens out the spacing, smoothing removes finger jitter, and Fit reduces
            // the result to stretches of at most 1 m.
            var corners = Fit(Smoothed(Resampled(line)));
            var added = new List<Point>();
            float length = Length;
            // Distances are measured from the wall's end, or from the stroke's own first point on
            // an empty draft.
            Vector2 last = points.Count > 0 ? points[points.Count - 1].At : corners[0];
            // A first stroke starts with its own first point; a later one continues from the
            // wall's end.
            if (points.Count == 0) added.Add(new Point(corners[0], true));
            for (int i = 1; i < corners.Count; i++)
            {
                var p = corners[i];
                float gap = (p - last).magnitude;
                // Fitted points closer than 12 cm to the last kept one are skipped.
                if (gap < LeastSegment) continue;
                // Adding stops at the 60 m length or the 128-point limit; the stroke beyond that
                // is dropped.
                if (length + gap > MaxLength || points.Count + added.Count >= 128) break; // the rest could not be built anyway
                added.Add(new Point(p, false, false));
                length += gap;
                last = p;
            }
            // Nothing new was kept, so the draft is left untouched and nothing is recorded.
            if (added.Count == 0 || points.Count + added.Count < 1) return false;
            // A last fitted point just short of the stroke's end moves onto it, as long as the
            // stretch before it stays long enough.
            var stroke = line[line.Count - 1];
            // For example, if the last kept point lies 5 cm short of where the finger stopped, it
            // moves onto the end, provided the stretch from the point before stays at least 12 cm.
            float tail = (stroke - added[added.Count - 1].At).magnitude;
            if (tail > 0.0001f && tail < LeastSegment)
            {
                var before = added.Count > 1 ? added[added.Count - 2].At : (points.Count > 0 ? points[points.Count - 1].At : added[0].At);
                if ((stroke - before).magnitude >= LeastSegment)
                    added[added.Count - 1] = new Point(stroke, false);
            }
            // The stroke's end counts as a point the player chose.
            added[added.Count - 1] = new Point(added[added.Count - 1].At, false);
            // Ending within LoopSnap of the first point closes the wall into a ring.
            bool closeLoop = points.Count + added.Count >= 4 &&
                (added[added.Count - 1].At - (points.Count > 0 ? points[0].At : added[0].At)).magnitude <= LoopSnap;
            // Save comes only after every refusal, so a stroke that adds nothing leaves no undo
            // entry.
            Save();
            points.AddRange(added);
            // The closing point is set exactly onto the first so IsLoop recognises the ring, and
            // it becomes a corner.
            if (closeLoop) points[points.Count - 1] = new Point(points[0].At, true);
            Settle();
            Changed();
            return true;
        }

        /// <summary>Resamples a polyline to points evenly spaced about <see cref="StrokeStep"/>
        /// apart along its length.</summary>
        static List<Vector2> Resampled(List<Vector2> line)
        {
            // Total length along the polyline.
            float total = 0f;
            for (int i = 1; i < line.Count; i++) total += (line[i] - line[i - 1]).magnitude;
            // For example, 1.03 m gives round(10.3) = 10 steps of 0.103 m each. Below 5 cm the
            // result is only the two ends.
            int steps = Math.Max(1, Mathf.RoundToInt(total / StrokeStep));
            var resampled = new List<Vector2> { line[0] };
            int lower = 1;
            float below = 0f;
            for (int step = 1; step < steps; step++)
            {
                float at = total * step / steps;
                // Moves forward to the piece that contains the arc position at, keeping the length
                // before that piece in below.
                while (lower < line.Count - 1 && below + (line[lower] - line[lower - 1]).magnitude < at)
                {
                    below += (line[lower] - line[lower - 1]).magnitude;
                    lower++;
                }
                float span = (line[lower] - line[lower - 1]).magnitude;
                // A zero-length piece would divide by zero, so its start point is used instead.
                resampled.Add(Vector2.Lerp(line[lower - 1], line[lower], span > 0 ? (at - below) / span : 0));
            }
            // The exact last sample is kept, so the stroke ends where the finger did.
            resampled.Add(line[line.Count - 1]);
            return resampled;
        }

        /// <summary>A finger does not move in straight lines: each sample becomes the
        /// average of its neighbours so straight parts of the line stay straight while kinks the
        /// finger never walked smooth out.</summary>
        static List<Vector2> Smoothed(List<Vector2> line)
        {
            var smoothed = new List<Vector2>(line.Count);
            for (int i = 0; i < line.Count; i++)
            {
                // The window shrinks near the ends. Index 0 averages only itself and index 1
                // averages 3 samples, so both ends stay fixed and a continued stroke still starts
                // on the wall's end.
                int near = Math.Min(StrokeSmoothing, Math.Min(i, line.Count - 1 - i));
                var sum = Vector2.zero;
                for (int j = -near; j <= near; j++) sum += line[i + j];
                smoothed.Add(sum / (2 * near + 1));
            }
            return smoothed;
        }

        /// <summary>Fits the polyline with straight stretches: each follows the line within
        /// <see cref="FitTolerance"/> and spans at most <see cref="CurveSpacing"/>.</summary>
        static List<Vector2> Fit(List<Vector2> line)
        {
            var corners = new List<Vector2> { line[0] };
            // Greedy fitting: from each kept point, extend as far as the line stays within 1 m and
            // within tolerance, then continue from there.
            int at = 0;
            while (at < line.Count - 1)
            {
                int next = at + 1;
                for (int far = at + 2; far < line.Count; far++)
                {
                    // The first failure ends the search, so a stretch never skips over a sample
                    // that strays.
                    if ((line[far] - line[at]).magnitude > CurveSpacing || !Within(line, at, far)) break;
                    next = far;
                }
                // If even at + 2 fails, the next sample is taken, so progress never stalls.
                corners.Add(line[next]);
                at = next;
            }
            return corners;
        }

        /// <summary>Whether a wall between two sampled points follows everything the line between
        /// them did, within FitTolerance.</summary>
        static bool Within(List<Vector2> line, int from, int to)
        {
            var a = line[from];
            var axis = line[to] - a;
            float length = axis.magnitude;
            // Coincident ends give no direction, so the span is rejected and fitting stops
            // extending there.
            if (length < 1e-6f) return false;
            for (int i = from + 1; i < to; i++)
                if (Mathf.Abs((line[i].x - a.x) * axis.y - (line[i].y - a.y) * axis.x) / length > FitTolerance) return false;
            return true;
        }

        /// <summary>Turns a curve point into a corner where no curve can follow: the direction
        /// reverses there, or the circle through it and its neighbours is tighter than twice the
        /// wall's width. A turn sharper than a wall may take is left for
        /// <see cref="ShapeProblem"/> to name. Measured in whole centimetres.</summary>
        void Settle()
        {
            // The checks run in whole centimetres, the same integers RulePoints hands to the shape
            // rules.
            var all = Centimetres(points);
            // The width comes from the current height, which is why SetHeight reruns this.
            long width = DecorWall.Width(HeightCm);
            // The end points are skipped and corners are never turned back into curves; this only
            // adds corners.
            for (int i = 1; i < points.Count - 1; i++)
            {
                if (points[i].Corner) continue;
                var a = all[i - 1]; var b = all[i]; var c = all[i + 1];
                long ux = b[0] - a[0]; long uz = b[1] - a[1];
                long vx = c[0] - b[0]; long vz = c[1] - b[1];
                long dot = ux * vx + uz * vz;
                // The radius of the circle through a, b and c is |u||v||c-a| / (2|cross|).
                // Squaring R >= 2w gives uu·vv·|c-a|² >= 16·w²·cross².
                long uu = ux * ux + uz * uz; long vv = vx * vx + vz * vz;
                long ac = c[0] - a[0]; long ac2 = c[1] - a[1];
                long cross = ux * vz - uz * vx;                 // sign shows the turning way
                // For example, with w = 20, u = (100,0) and v = (100,50): 10000·12500·42500 ≈
                // 5.3e12, against 16·400·5000² = 1.6e11, so the point stays a curve.
                bool roundEnough = dot > 0 && uu * vv * (ac * ac + ac2 * ac2) >= 16L * width * width * cross * cross; // circumradius at least twice the width
                if (!roundEnough && !TooSharp(dot, uu, vv))
                    points[i] = new Point(points[i].At, true, points[i].Own);
            }
        }

        /// <summary>Whether the turn between two directions is more than 150 degrees.</summary>
        static bool TooSharp(long dot, long a2, long b2) { return dot < 0 && 4 * dot * dot > 3 * a2 * b2; }   // cos²θ > 3/4 while reversing
        /// <summary>
        /// Each point becomes [x cm, z cm, corner 1 or 0], rounded to the nearest centimetre.
        /// </summary>
        static long[][] Centimetres(IReadOnlyList<Point> points)
        {
            var rounded = new long[points.Count][];
            for (int i = 0; i < points.Count; i++)
                rounded[i] = new[] { (long)Math.Round(points[i].At.x * 100.0), (long)Math.Round(points[i].At.y * 100.0), points[i].Corner ? 1L : 0L };
            return rounded;
        }

        /// <summary>The wall's points in whole centimetres relative to the given origin, each
        /// with its corner flag; the first point's flag is cleared and the last one's is set
        /// only for a ring whose first point is a corner.</summary>
        public long[][] RulePoints(long originX = 0, long originZ = 0) { return RulePointsOf(points, originX, originZ); }
        /// <summary>Rule points of any point set, in the form <see cref="RulePoints"/> gives.</summary>
        public static long[][] RulePointsOf(IReadOnlyList<Point> points, long originX, long originZ)
        {
            var rule = Centimetres(points);
            bool loop = IsLoop(points);
            for (int i = 0; i < rule.Length; i++)
            {
                rule[i][0] -= originX;
                rule[i][1] -= originZ;
                // For example, ring [A,B,C,A] with A a corner gives first flag 0 and last flag 1.
                // An open wall gets 0 at both ends.
                if (i == 0) rule[i][2] = 0; else if (i == rule.Length - 1) rule[i][2] = loop && points[0].Corner ? 1 : 0;
            }
            return rule;
        }

        /// <summary>A message naming why the wall's shape is refused; null while
        /// <c>DecorWall.ShapeRefusal</c> accepts it.</summary>
        public string ShapeProblem()
        {
            // A single point or an empty draft is never reported.
            if (points.Count < 2) return null;
            var rule = RulePoints();
            // The checks below only pick a message for a shape the rules already refuse. The first
            // match wins, so their order sets which reason the player sees.
            if (DecorWall.ShapeRefusal(rule, HeightCm) == null) return null;
            if (Length > MaxLength) return "A wall is at most 60 m long.";
            for (int i = 1; i < rule.Length; i++)
            {
                long dx = rule[i][0] - rule[i - 1][0];
                long dz = rule[i][1] - rule[i - 1][1];
                long length2 = dx * dx + dz * dz;
                // At least 10 cm and at most 10 m per stretch.
                if (length2 < 10L * 10L) return "Two points are too close: move one, or Remove point.";
                if (length2 > 1000L * 1000L) return "A stretch is at most 10 m: add a point in it.";
            }
            for (int i = 1; i < rule.Length - 1; i++)
            {
                long ux = rule[i][0] - rule[i - 1][0], uz = rule[i][1] - rule[i - 1][1];
                long vx = rule[i + 1][0] - rule[i][0], vz = rule[i + 1][1] - rule[i][1];
                // This checks every inner point, corner or not.
                if (TooSharp(ux * vx + uz * vz, ux * ux + uz * uz, vx * vx + vz * vz)) return "Too sharp: a wall turns at most 150 degrees.";
                // A point that is not a corner is a curve between the points beside it, and a
                // direction reversed at it (dot ≤ 0) is one no curve can follow.
                if (rule[i][2] == 0 && ux * vx + uz * vz <= 0) return "Too sharp to bend: tap Corner.";
            }
            // Our own stretches must not cross each other. A closed ring shares its
            // closing piece with its first, so that pair is the ring joint, not a crossing.
            for (int s = 0; s + 1 < rule.Length; s++)
                for (int t = s + 2; t + 1 < rule.Length; t++)
                    if (!(Loop && s == 0 && t == rule.Length - 2) && Crosses(rule[s], rule[s + 1], rule[t], rule[t + 1]))
                        return "A wall cannot cross itself.";
            // Any refusal the checks above do not match falls back to this message.
            return "Too sharp to bend: tap Corner.";
        }

        static bool Crosses(long[] a, long[] b, long[] c, long[] d)
        {
            // The sign of the cross product tells on which side of line p–q the point r lies.
            int O(long[] p, long[] q, long[] r) => Math.Sign((q[0] - p[0]) * (r[1] - p[1]) - (q[1] - p[1]) * (r[0] - p[0]));
            // Two stretches cross when each one's ends lie on different sides of the other's line.
            return O(a, b, c) != O(a, b, d) && O(c, d, a) != O(c, d, b);
        }

        // Snapping while a stretch is dragged, with what a readout and guide need to show it.

        public enum SnapKind
        {
            /// <summary>
            /// The candidate came back unchanged.
            /// </summary>
            None,
            /// <summary>
            /// The point landed on the ring's start.
            /// </summary>
            Loop,
            /// <summary>
            /// The point was joined into another wall.
            /// </summary>
            TJoin,
            /// <summary>
            /// The stretch was turned to a set angle from the previous stretch.
            /// </summary>
            Angle,
            /// <summary>
            /// The stretch was aligned with another wall.
            /// </summary>
            Parallel,
        }

        /// <summary>
        /// A stretch of another wall, A to B in ground metres. Top only passes through into
        /// SnapResult for drawing the guide.
        /// </summary>
        public readonly struct WallSegment
        {
            public readonly Vector2 A, B;
            public readonly float Top;
            public WallSegment(Vector2 a, Vector2 b, float top = 0f) { A = a; B = b; Top = top; }
        }

        /// <summary>Everything the drag readout and snap guide need about one incremental snap,
        /// so the HUD can draw a guide only for the angle and wall lines that actually applied.</summary>
        public readonly struct SnapResult
        {
            /// <summary>
            /// Where the dragged point should go.
            /// </summary>
            public readonly Vector2 Point;
            public readonly SnapKind Kind;
            /// <summary>
            /// The guide line from the anchor, drawn 1.5 m past the snapped point.
            /// </summary>
            public readonly Vector2 GuideFrom, GuideTo;
            /// <summary>
            /// The unsigned snapped angle in degrees, or null when none applies.
            /// </summary>
            public readonly float? AngleDegrees;
            /// <summary>
            /// The hit on the other wall and that wall's unit direction.
            /// </summary>
            public readonly Vector2 TJoinAt, TJoinAlong;
            public readonly float TJoinTop;
            /// <summary>
            /// The ends of the wall that was aligned with, when the kind is Parallel.
            /// </summary>
            public readonly Vector2? ParallelFrom, ParallelTo;
            public readonly float ParallelTop;

            public SnapResult(Vector2 point, SnapKind kind = SnapKind.None, Vector2 guideFrom = default,
                Vector2 guideTo = default, float? angleDegrees = null, Vector2 tJoinAt = default,
                Vector2 tJoinAlong = default, float tJoinTop = 0f,
                Vector2? parallelFrom = null, Vector2? parallelTo = null, float parallelTop = 0f)
            {
                Point = point;
                Kind = kind;
                GuideFrom = guideFrom;
                GuideTo = guideTo;
                AngleDegrees = angleDegrees;
                TJoinAt = tJoinAt;
                TJoinAlong = tJoinAlong;
                TJoinTop = tJoinTop;
                ParallelFrom = parallelFrom;
                ParallelTo = parallelTo;
                ParallelTop = parallelTop;
            }
        }

        /// <summary>
        /// Offsets from the previous stretch. 180 is absent because a stretch cannot turn straight
        /// back.
        /// </summary>
        static readonly float[] SoftSnapAngles = { 0f, 45f, -45f, 90f, -90f, 135f, -135f };
        /// <summary>
        /// Without a previous stretch, angles are taken from the x axis, and all eight compass
        /// directions are allowed.
        /// </summary>
        static readonly float[] SoftSnapFirstAngles = { 0f, 45f, 90f, 135f, 180f, -135f, -90f, -45f };

        /// <summary>Snaps a dragged point: onto <paramref name="loopPoint"/> to close a ring,
        /// into another wall as a T-join, to whole multiples of <paramref name="stepDegrees"/>
        /// from the previous stretch (a turn of at most 150 degrees), or, with
        /// <paramref name="softAngles"/>, to whichever of a few angles from the previous stretch
        /// or of the directions of nearby walls lies closest in angle, within
        /// <see cref="SoftSnapDegrees"/> and <see cref="SoftSnapMaxOffset"/>; offset snapping never
        /// runs on a stretch shorter than <see cref="SoftSnapMinLength"/>.</summary>
        public static SnapResult SnapPoint(Vector2 candidate, Vector2? anchor, Vector2? prevDir,
            Vector2? loopPoint, bool canCloseLoop, IReadOnlyList<WallSegment> otherWalls, bool softAngles, float? stepDegrees = null, bool canTJoin = true)
        {
            // Closing the ring takes precedence over every other snap.
            if (canCloseLoop && loopPoint.HasValue)
            {
                var loop = loopPoint.Value;
                if ((candidate - loop).magnitude <= WallDraft.LoopSnap)
                    return new SnapResult(loop, SnapKind.Loop);
            }
            if (anchor.HasValue)
            {
                var from = anchor.Value;
                if (canTJoin)
                {
                    // A T-join comes next and wins over angle snaps.
                    var tJoin = FindTJoin(from, candidate, otherWalls, TJoinSnapRadius);
                    if (tJoin.HasValue)
                    {
                        var (hit, along, crossTop) = tJoin.Value;
                        var dir = hit - from;
                        // The result is pushed slightly past the hit along the drag direction.
                        var withDepth = hit + dir.normalized * TJoinPushMeters;
                        return new SnapResult(withDepth, SnapKind.TJoin, tJoinAt: hit, tJoinAlong: along, tJoinTop: crossTop);
                    }
                }
                var delta = candidate - from;
                float len = delta.magnitude;
                // Stepped snapping is used only when a positive step is given and the drag is at
                // least 12 cm long.
                if (stepDegrees.HasValue && stepDegrees.Value > 0f && len >= LeastSegment)
                {
                    // Without a usable previous stretch, angles are taken from the x axis.
                    var prev = prevDir is { sqrMagnitude: > 1e-6f } p ? p.normalized : Vector2.right;
                    float signedAngle = Mathf.Atan2(prev.x * delta.y - prev.y * delta.x, Vector2.Dot(prev, delta)) * Mathf.Rad2Deg;
                    // For example, with a step of 15 a drag at 47° gives round(3.13) · 15 = 45°.
                    float snapped = Mathf.Round(signedAngle / stepDegrees.Value) * stepDegrees.Value;
                    // With a step of 45, a drag at 160° rounds to 180°, which is then held at
                    // 150°.
                    if (prevDir.HasValue && Mathf.Abs(snapped) > 150f)
                        snapped = signedAngle >= 0f ? 150f : -150f;
                    float radians = snapped * Mathf.Deg2Rad;
                    var ray = new Vector2(prev.x * Mathf.Cos(radians) - prev.y * Mathf.Sin(radians),
                        prev.x * Mathf.Sin(radians) + prev.y * Mathf.Cos(radians));
                    // Only the direction is snapped; the dragged length is kept.
                    var point = from + ray * len;
                    return new SnapResult(point, SnapKind.Angle, guideFrom: from, guideTo: from + ray * (len + 1.5f),
                        angleDegrees: Mathf.Abs(snapped));
                }
                if (softAngles && len >= SoftSnapMinLength)
                {
                    // A unit direction. The length is at least 0.4 m, so this cannot divide by
                    // zero.
                    var dir = delta / len;
                    // Each direction within SoftSnapDegrees of the drag is tried; the one closest
                    // in angle wins and the drag is projected onto it.
                    float bestErr = SoftSnapDegrees + 0.001f;
                    SnapKind bestKind = SnapKind.None;
                    Vector2 bestRay = default;
                    float bestProj = 0f;
                    float? bestDeg = null;
                    Vector2? bestParA = null, bestParB = null;
                    float bestParTop = 0f;
                    void TryAlign(Vector2 ray, SnapKind kind, float? deg, Vector2? parA = null, Vector2? parB = null, float parTop = 0f)
                    {
                        float align = Vector2.Dot(dir, ray);
                        // Rays pointing away from the drag are ignored.
                        if (align <= 0f) return;
                        float err = Mathf.Acos(Mathf.Clamp(align, -1f, 1f)) * Mathf.Rad2Deg;
                        // Only a strictly better error replaces the best, so on a tie the earlier
                        // try wins and the angle offsets go before the walls.
                        if (err > SoftSnapDegrees || err >= bestErr) return;
                        float proj = Vector2.Dot(delta, ray);
                        // The length along the ray, which the snapped point keeps.
                        if (proj < LeastSegment) return;                                   // too short a stretch
                        if ((candidate - (from + ray * proj)).magnitude > SoftSnapMaxOffset) return;
                        bestErr = err;
                        bestKind = kind;
                        bestRay = ray;
                        bestProj = proj;
                        bestDeg = deg;
                        bestParA = parA;
                        bestParB = parB;
                        bestParTop = parTop;
                    }
                    var prev = prevDir is { sqrMagnitude: > 1e-6f } p ? p.normalized : Vector2.right;
                    // With no previous stretch, the eight compass directions are tried instead.
                    var offsets = prevDir.HasValue ? SoftSnapAngles : SoftSnapFirstAngles;
                    foreach (float deg in offsets)
                    {
                        float radians = deg * Mathf.Deg2Rad;
                        var ray = new Vector2(prev.x * Mathf.Cos(radians) - prev.y * Mathf.Sin(radians),
                            prev.x * Mathf.Sin(radians) + prev.y * Mathf.Cos(radians));
                        TryAlign(ray, SnapKind.Angle, Mathf.Abs(deg));
                    }
                    if (otherWalls != null)
                    {
                        for (int i = 0; i < otherWalls.Count; i++)
                        {
                            var other = otherWalls[i];
                            var o = other.B - other.A;
                            float olen = o.magnitude;
                            if (olen < LeastSegment) continue;
                            // Walls more than 14 m from both the anchor and the candidate are
                            // skipped.
                            if (DistanceToSegment(from, other.A, other.B) > ParallelSearchRadius &&
                                DistanceToSegment(candidate, other.A, other.B) > ParallelSearchRadius) continue;
                            var ray = o / olen;
                            // Both directions of the wall are tried, so its drawing direction does
                            // not matter.
                            TryAlign(ray, SnapKind.Parallel, null, other.A, other.B, other.Top);
                            TryAlign(-ray, SnapKind.Parallel, null, other.A, other.B, other.Top);
                        }
                    }
                    if (bestKind != SnapKind.None)
                    {
                        // The candidate is projected onto the winning ray.
                        var point = from + bestRay * bestProj;
                        return new SnapResult(point, bestKind, guideFrom: from, guideTo: from + bestRay * (bestProj + 1.5f),
                            angleDegrees: bestDeg, parallelFrom: bestParA, parallelTo: bestParB, parallelTop: bestParTop);
                    }
                }
            }
            // No snap applied: the point is returned as dragged.
            return new SnapResult(candidate);
        }

        public static (Vector2 point, Vector2 along, float crossTop)? FindTJoin(Vector2 from, Vector2 candidate,
            IReadOnlyList<WallSegment> otherWalls, float radius)
        {
            if (otherWalls == null || otherWalls.Count == 0) return null;
            (Vector2, Vector2, float)? result = null;
            // The start is just above the radius, so a wall exactly at the radius can still win.
            float best = radius + 0.0001f;
            for (int i = 0; i < otherWalls.Count; i++)
            {
                var other = otherWalls[i];
                var o = other.B - other.A;
                float olen2 = o.sqrMagnitude;
                if (olen2 < 1e-6f) continue;
                // t is clamped, so the closest point stays within the wall's two ends.
                float t = Mathf.Clamp01(Vector2.Dot(candidate - other.A, o) / olen2);
                var closest = other.A + o * t;
                float dist = (candidate - closest).magnitude;
                // The nearest qualifying wall wins.
                if (dist > radius || dist >= best) continue;
                var delta = closest - from;
                float dlen = delta.magnitude;
                // A hit within 12 cm of the anchor would make too short a stretch.
                if (dlen < LeastSegment) continue;
                var along = o / Mathf.Sqrt(olen2);
                var dir = delta / dlen;
                // The absolute value of the sine of the angle between the drag and the wall. At
                // least 0.5 means they meet at 30° or more.
                float align = Mathf.Abs(dir.x * along.y - dir.y * along.x);
                if (align < 0.5f) continue; // too shallow an angle to join into that wall
                best = dist;
                result = (closest, along, other.Top);
            }
            return result;
        }

        /// <summary>
        /// For example, 3.24 m at a 45° snap reads "3.2 m, 45°".
        /// </summary>
        public static string FormatSegmentReadout(Vector2 from, Vector2 to, Vector2? prevDir, SnapResult snap)
        {
            float len = (to - from).magnitude;
            if (snap.Kind == SnapKind.Loop)
                return len < LeastSegment ? "Close loop" : $"{len:F1} m · Close loop";
            if (snap.Kind == SnapKind.TJoin)
                return $"{len:F1} m · T-join";
            if (snap.Kind == SnapKind.Parallel)
                return $"{len:F1} m · Parallel";
            if (snap.Kind == SnapKind.Angle && snap.AngleDegrees is { } deg)
            {
                int rounded = Mathf.RoundToInt(deg);
                // The first stretch shows only its length, because its angle is measured from the
                // x axis rather than from a previous stretch.
                return prevDir.HasValue ? $"{len:F1} m, {rounded}°" : $"{len:F1} m";
            }
            if (prevDir.HasValue && prevDir.Value.sqrMagnitude > 1e-6f && len >= LeastSegment)
            {
                // An unsigned angle from 0 to 180 between the previous stretch and this one.
                int actual = Mathf.RoundToInt(Vector2.Angle(prevDir.Value.normalized, (to - from) / len));
                return $"{len:F1} m, {actual}°";
            }
            return $"{len:F1} m";
        }

        /// <summary>
        /// The distance to the closest point of segment a–b. A segment of near-zero length is
        /// treated as point a.
        /// </summary>
        static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float ab2 = ab.sqrMagnitude;
            if (ab2 < 1e-8f) return (p - a).magnitude;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab2);
            return (p - (a + ab * t)).magnitude;
        }

        /// <summary>The draft as one `decor.place` record (see <see cref="ActionOf"/>).</summary>
        public JObject Action(string cell, long hexX, long hexZ, string item, int palette)
        {
            return ActionOf(points, HeightCm, cell, hexX, hexZ, item, palette);
        }

        /// <summary>
        /// Builds one `decor.place` record from a set of points: the first point anchors it at
        /// x and z relative to the hex origin, the rest form its path, yaw is always 0, and
        /// <paramref name="heightCm"/> is written only when it differs from the default 80 cm.
        /// </summary>
        public static JObject ActionOf(IReadOnlyList<Point> points, int heightCm, string cell,
            long hexX, long hexZ, string item, int palette)
        {
            // Every point shifted against the hex origin; corners carry a third value 1.
            var rule = RulePointsOf(points, hexX, hexZ);
            // Every point after the first becomes [x, z], with a third value 1 added only for a
            // corner.
            var path = new JArray();
            for (int i = 1; i < rule.Length; i++)                // the first rides on x and z
                path.Add(rule[i][2] == 1
                    ? new JArray(rule[i][0], rule[i][1], rule[i][2])
                    : new JArray(rule[i][0], rule[i][1]));
            // For example, a first point at (12.5 m, 3.0 m) with hex origin (1000, 300) cm gives x
            // 250 and z 0.
            var action = new JObject { ["type"] = "decor.place", ["cell"] = cell, ["item"] = item, ["palette"] = palette,
                ["x"] = rule[0][0], ["z"] = rule[0][1], ["yaw"] = 0, ["path"] = path };
            // The height is written as a long.
            if (heightCm != 80) action["heightCm"] = (long)heightCm;
            return action;
        }
    }
}
