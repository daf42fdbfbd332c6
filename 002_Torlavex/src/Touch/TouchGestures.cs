/*
 * Turns one frame of raw touches at a time into gesture results that the caller reads after each
 * Update. Update clears every output, separates touches still down from those that lifted, and
 * starts a gesture when no finger is tracked. It then drops lifted fingers, adds new ones and
 * hands the frame to OneFinger or TwoFingers, and calls Finish when the last finger lifts. Those
 * methods share per-gesture state: the tracked fingers, the peak finger count, the moved and
 * long-pressed flags, interface ownership, the edge mode and the two-finger mode. Each finger's
 * last position is stored only after the gesture methods run, so every delta they report is
 * measured from the previous frame.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torlavex.Touch
{
    // Classifies raw touches into the few gestures the cockpit uses. Plain C#, no
    // Unity input state.
    //
    //   * Tap             a quick, still touch.
    //   * Double-tap      two taps close together in time and place.
    //   * Long press      one finger held still for LongPressSeconds.
    //   * Two-finger tap  two fingers, quick and still, anywhere on the screen.
    //   * Two-finger hold two fingers kept still for TwoFingerHoldSeconds.
    //   * Pan             one finger over the scene flies the camera across the
    //                     land; two fingers moving together over it pan too.
    //   * Zoom            a change in the distance between two fingers.
    //   * Twist           a change in the angle of the line between two fingers.
    //
    // A gesture that begins over an interface is still followed, but it produces
    // no pan, no zoom, no twist, and none of its own gestures, so dragging a button
    // cannot move the land under the user's hand.
    //
    // A finger that begins in the left or right edge band and first moves more
    // vertically than sideways becomes an edge drag: its vertical movement is
    // reported as EdgeRise (left) or EdgeTilt (right) instead of a pan. A second
    // finger joining cancels it. Two fingers can also tilt when TwoFingerSlideTilts
    // is on and the pair, side by side, slides vertically without spreading or
    // turning; otherwise the pair pans, zooms and twists.
    //
    // All movement is measured per frame, so adding or lifting a finger does not
    // throw the camera. The caller must hand Update every touch that is still down.
    public sealed class TouchGestures
    {
        // How far, in points of the screen, a finger may wander and still count as
        // not having moved — the slop a touch is never perfectly still with.
        public float PixelsPerPoint = 1f;
        /// <summary>
        /// Update turns this into pixels as TapSlopPoints times PixelsPerPoint, for example 10
        /// times 2 gives 20 pixels.
        /// </summary>
        public float TapSlopPoints = 10f;

        // How long (seconds) a touch may last and still be a tap; and how long a
        // still finger is held before it is a long press.
        public float TapSeconds = 0.5f;
        /// <summary>
        /// The hold is measured from startTime, the first finger's DownAt, and is checked only
        /// while that finger has not moved beyond the slop.
        /// </summary>
        public float LongPressSeconds = 0.5f;

        // A second tap counts as a double-tap only if it follows the first within
        // this many seconds and within this many points (x PixelsPerPoint) of it.
        public float DoubleTapSeconds = 0.3f;
        /// <summary>
        /// The distance limit in pixels is DoubleTapSlopPoints times PixelsPerPoint, for example 30
        /// times 2 gives 60 pixels.
        /// </summary>
        public float DoubleTapSlopPoints = 30f;

        // Two fingers count as quick and still — a two-finger tap — only if both
        // are up within this long of the first going down; a pair that rotates or
        // zooms first is the camera gesture, not a tap.
        public float TwoFingerTapSeconds = 0.35f;

        // A two-finger drag can be a tilt or a transform once it moves; if it stays
        // still for this long with both fingers down, the transform is chosen.
        public float TwoFingerHoldSeconds = 0.35f;
        /// <summary>
        /// Consulted only when a pair is decided; when false, every moving pair becomes a
        /// transform.
        /// </summary>
        public bool TwoFingerSlideTilts;
        /// <summary>
        /// A band with zero width or height counts as absent, so the default zero Rect turns edge
        /// drags off for that side; bands are in the same screen coordinates as touch positions.
        /// </summary>
        public Rect LeftEdgeBand;
        public Rect RightEdgeBand;
        /// <summary>
        /// 0 on frames with no pan, 1 for a lone finger, and 2 for a pair or for the finger left
        /// over from a pair.
        /// </summary>
        public int PanFingers { get; private set; }
        /// <summary>
        /// Per-frame displacement in pixels; PanFrom is the point it is measured from.
        /// </summary>
        public Vector2 Pan { get; private set; }
        public Vector2 PanFrom { get; private set; }
        /// <summary>
        /// Midpoint of the pair, set only while two fingers are down and not cleared by Update, so
        /// it keeps its last value.
        /// </summary>
        public Vector2 Center { get; private set; }
        /// <summary>
        /// Ratio of last frame's finger distance to this frame's: spreading from 100 to 125 pixels
        /// gives 0.8, pinching gives more than 1, and 1 means no change.
        /// </summary>
        public float Zoom { get; private set; } = 1f;
        /// <summary>
        /// Signed angle change in radians since last frame, wrapped to the range -π to π.
        /// </summary>
        public float Twist { get; private set; }
        public float Tilt { get; private set; }
        /// <summary>
        /// Vertical pixel change this frame; EdgeBeganAt is set only on the frame that commits to
        /// the edge drag.
        /// </summary>
        public float EdgeRise { get; private set; }
        public float EdgeTilt { get; private set; }
        public Vector2? EdgeBeganAt { get; private set; }

        // The position of a finger that let go quickly and without moving, else
        // null; and the position of a second tap that completes a pair with one
        // that just happened, else null.
        public Vector2? Tap { get; private set; }
        /// <summary>
        /// On a double-tap frame Tap is also set, to the same position.
        /// </summary>
        public Vector2? DoubleTap { get; private set; }

        // Where a held finger's long press happened, or null.
        public Vector2? LongPress { get; private set; }

        // Two fingers came down quickly and still together.
        public bool TwoFingerTap { get; private set; }

        // Where a still pair of fingers was held for TwoFingerHoldSeconds. Null on
        // every other frame.
        public Vector2? TwoFingerHold { get; private set; }

        // True on the Update in which a gesture begins, unless it began over an
        // interface.
        public bool Began { get; private set; }

        // True on the Update on which the last finger lifted.
        public bool Ended { get; private set; }

        // Where this gesture began, on a frame that began one.
        public Vector2? BeganAt { get; private set; }

        // Where the last finger lifted, and whether it was a lone finger that was
        // not an edge drag.
        public (Vector2 Position, bool Quick)? Lifted { get; private set; }

        // Where a single moving finger is now, or null.
        public Vector2? DragPosition { get; private set; }

        // A single-finger drag that began with a long press, from where it began to
        // where it is now; and the same on the frame it ends.
        public (Vector2 From, Vector2 To)? HeldDrag { get; private set; }
        /// <summary>
        /// Set in Finish when a lone finger that was long pressed and then moved lifts.
        /// </summary>
        public (Vector2 From, Vector2 To)? HeldDragEnded { get; private set; }

        /// <summary>
        /// Stays false for a gesture that began over an interface, even while its fingers are
        /// tracked.
        /// </summary>
        public bool Active => fingers.Count > 0 && !interfaceOwned;

        /// <summary>
        /// Drops one finger between Updates without producing Ended or a tap; an unknown id does
        /// nothing, and removing the last finger clears the per-gesture flags.
        /// </summary>
        public void Release(int id)
        {
            if (!fingers.Remove(id))
                return;
            if (fingers.Count > 0) return;
            (interfaceOwned, moved, longPressed) = (false, false, false);
            mostFingers = 0;
            edgeMode = EdgeMode.None;
        }

        // The one uncontested finger, if there is one: its id, its start position,
        // the time it went down, and whether it has already moved or been long
        // pressed. Null if there are two fingers, if several have been in play, if
        // it began over an interface, or if none is down.
        public (int Id, Vector2 Position, float DownAt, bool Moved, bool LongPressed)? SoleFinger =>
            fingers.Count == 1 && mostFingers == 1 && !interfaceOwned
                ? System.Linq.Enumerable.Select(fingers, e =>
                    (e.Key, e.Value.Start, startTime, moved, longPressed)).First()
                : ((int, Vector2, float, bool, bool)?)null;

        /// <summary>
        /// The same band test the gesture start uses to choose an edge candidate.
        /// </summary>
        public bool InEdgeBand(Vector2 screen) =>
            (LeftEdgeBand.width > 0f && LeftEdgeBand.height > 0f && LeftEdgeBand.Contains(screen))
            || (RightEdgeBand.width > 0f && RightEdgeBand.height > 0f && RightEdgeBand.Contains(screen));

        /// <summary>
        /// Forgets every tracked finger and any pending first tap, so the next tap cannot complete
        /// a double-tap; the per-frame outputs stay as they are until the next Update clears them.
        /// </summary>
        public void Reset()
        {
            fingers.Clear();
            interfaceOwned = false;
            edgeMode = EdgeMode.None;
            lastTapTime = float.NegativeInfinity;
        }

        /// <summary>
        /// Start is where the finger went down and serves the slop tests; Last is its position as
        /// of the previous Update, which gives per-frame deltas.
        /// </summary>
        sealed class Finger
        {
            public Vector2 Start, Last;
        }

        // Feeds one frame's touches: those still down and those that lifted since
        // the last frame. `blocked` says whether a screen position is over an
        // interface.
        public void Update(IReadOnlyList<TouchPoint> touches, float now, System.Func<Vector2, bool> blocked)
        {
            // Every output is cleared first, so each one describes only this frame.
            Pan = Vector2.zero;
            PanFingers = 0;
            Zoom = 1f;
            Twist = 0f;
            Tilt = 0f;
            EdgeRise = 0f;
            EdgeTilt = 0f;
            EdgeBeganAt = null;
            Tap = DoubleTap = LongPress = null;
            TwoFingerTap = false;
            TwoFingerHold = null;
            Began = Ended = false;
            DragPosition = null;
            BeganAt = null;
            Lifted = null;
            HeldDrag = HeldDragEnded = null;
            float slop = TapSlopPoints * PixelsPerPoint;
            // The same list as touches until a lifted touch appears; then it is replaced once by a
            // filtered copy, and the reference comparison keeps that copy from being made again.
            var down = touches;
            TouchPoint? began = null;
            // Last frame's lifts move into liftsBefore, so a touch reported lifted with the same
            // id and time on two frames in a row, such as id 3 at 1.20, is not treated as new the
            // second time.
            liftsBefore.Clear();
            liftsBefore.AddRange(lifts);
            lifts.Clear();
            foreach (var touch in touches)
            {
                if (!touch.LiftedAt.HasValue)
                    continue;
                var liftedAt = touch.LiftedAt.Value;
                if (down == touches)
                    down = touches.Where(p => !p.Lifted).ToList();
                bool seenBefore = liftsBefore.Contains((touch.Id, liftedAt));
                lifts.Add((touch.Id, liftedAt));
                // Only the first untracked, newly lifted touch that carries a down time can begin
                // a gesture.
                if (!seenBefore && !fingers.ContainsKey(touch.Id)
                    && touch.DownAt.HasValue && began == null)
                    began = touch;
            }
            // A finger that went down and up within one frame only starts a
            // gesture when nothing else is in play.
            if (fingers.Count > 0 || down.Count > 0)
                began = null;
            // The quick touch when there is one, otherwise the first touch still down.
            TouchPoint? start = began ?? (down.Count > 0 ? down[0] : (TouchPoint?)null);
            // Runs only when no finger is tracked, that is, when a new gesture starts.
            if (fingers.Count == 0 && start is TouchPoint first)
            {
                // The first finger of a gesture: either the first one still down,
                // or one that went down and up within this frame, which is tracked
                // here so that its lift is handled below.
                var down2 = first;
                Vector2 at = down2.DownPosition ?? down2.Position;
                // The starting position alone decides interface ownership for the whole gesture; a
                // null callback blocks nothing.
                interfaceOwned = blocked != null
                    && blocked(at);
                // Durations count from the real touch-down when the touch carries one.
                startTime = down2.DownAt ?? now;
                mostFingers = 0;
                (moved, longPressed) = (false, false);
                mode = TwoFingerMode.Undecided;
                edgeMode = EdgeMode.None;
                if (!interfaceOwned)
                {
                    // A finger that begins in an edge band may become an edge drag.
                    if (LeftEdgeBand.width > 0f && LeftEdgeBand.height > 0f && LeftEdgeBand.Contains(at))
                        edgeMode = EdgeMode.LeftCandidate;
                    else if (RightEdgeBand.width > 0f && RightEdgeBand.height > 0f && RightEdgeBand.Contains(at))
                        edgeMode = EdgeMode.RightCandidate;
                }
                Began = !interfaceOwned;
                if (Began)
                    BeganAt = at;
                // A touch that went down and up this frame is absent from down, so it is inserted
                // here; the lift loop then finds it at once, and Finish can report its tap.
                if (began != null)
                {
                    fingers[down2.Id] = new Finger { Start = at, Last = at };
                    mostFingers = 1;
                }
            }

            // Lifted: tracked fingers whose id is no longer among those down.
            lifted.Clear();
            // A tracked finger counts as lifted when its id is no longer among the touches still
            // down.
            foreach (int id in fingers.Keys)
            {
                bool here = false;
                foreach (var touch in down)
                    if (touch.Id == id) here = true;
                if (!here) lifted.Add(id);
            }
            float? releasedAt = null;
            // For each lifted finger, the lift position replaces the stored position when the
            // touch carries one, a lone finger that ended beyond the slop counts as moved, and
            // releasedAt keeps the latest lift time so Finish measures the hold up to the lift
            // rather than to this frame.
            foreach (int id in lifted)
            {
                Finger finger = fingers[id];
                lastFingerPosition = finger.Last;
                foreach (var touch in touches)
                    if (touch.Id == id && touch.LiftedAt.HasValue)
                    {
                        float liftedAt = touch.LiftedAt.Value;
                        if (mostFingers == 1 && (touch.Position - finger.Start).magnitude > slop)
                            moved = true;
                        lastFingerPosition = touch.Position;
                        releasedAt = releasedAt.HasValue ? Mathf.Max(releasedAt.Value, liftedAt) : liftedAt;
                    }
                fingers.Remove(id);
            }
            bool added = false;
            foreach (var touch in down)
                if (!fingers.ContainsKey(touch.Id))
                {
                    // Start prefers the down position, so movement before the first Update still
                    // counts toward the slop.
                    fingers[touch.Id] = new Finger { Start = touch.DownPosition ?? touch.Position, Last = touch.Position };
                    added = true;
                }
            // A joining finger cancels an edge candidate or an edge drag that is under way.
            if (added && fingers.Count >= 2)
                edgeMode = EdgeMode.None;
            // Only when a pair forms, by a finger joining or by a lift that leaves two, are the
            // decision sums reset; the starting midpoint
            // and line come from the Last positions sorted by id, the same order Current uses.
            if ((added || lifted.Count > 0) && fingers.Count == 2)
            {
                mode = TwoFingerMode.Undecided;
                twoFingerTravel = Vector2.zero;
                twoFingerSpread = 0f;
                twoFingerTurn = 0f;
                twoFingerSince = now;
                var ends = fingers.OrderBy(entry => entry.Key).Select(entry => entry.Value.Last).ToList();
                twoFingerStartCenter = (ends[0] + ends[1]) / 2f;
                twoFingerStartLine = ends[1] - ends[0];
            }
            // The peak finger count of the gesture; it never drops until the gesture ends, and
            // taps, holds and SoleFinger depend on it.
            mostFingers = Mathf.Max(mostFingers, fingers.Count);

            // An interface-owned gesture still tracks its fingers but reaches none of this, so it
            // produces no Ended either; with three or more fingers nothing is dispatched.
            if (!interfaceOwned)
            {
                if (fingers.Count == 1)
                    OneFinger(down, now, slop);
                else if (fingers.Count == 2)
                    TwoFingers(down, slop, now);

                // Finish runs only on the frame that lifts the last finger.
                if (lifted.Count > 0 && fingers.Count == 0)
                    Finish(releasedAt ?? now, slop);
            }

            // Done after the gesture methods so that they compare with last frame's positions.
            foreach (var touch in down)
                if (fingers.TryGetValue(touch.Id, out var finger))
                    finger.Last = touch.Position;

            // Clears ownership and the edge state, so the next gesture starts fresh; moved and
            // longPressed reset when it begins.
            if (fingers.Count == 0)
            {
                interfaceOwned = false;
                edgeMode = EdgeMode.None;
            }
        }

        // One finger: an edge drag, a pan, or — once it has stayed still for
        // LongPressSeconds — a long press. Moving after a long press is a held drag
        // rather than a pan. A finger left over from two pans as a two-finger pan.
        void OneFinger(IReadOnlyList<TouchPoint> down, float now, float slop)
        {
            var touch = Current(down, 0);
            var finger = fingers[touch.Id];

            // A finger left after a pair only pans by its per-frame delta; it cannot tap, long
            // press or edge drag.
            if (mostFingers > 1)
            {
                PanFrom = finger.Last;
                Pan = touch.Position - finger.Last;
                PanFingers = 2;
                return;
            }
            // An active edge drag reports only vertical movement and ignores sideways movement.
            if (edgeMode == EdgeMode.Left || edgeMode == EdgeMode.Right)
            {
                float rise = touch.Position.y - finger.Last.y;
                if (edgeMode == EdgeMode.Left)
                    EdgeRise = rise;
                else
                    EdgeTilt = rise;
                return;
            }

            Vector2 from = finger.Last;
            // On the first frame past the slop the delta is taken from Start, so the movement
            // spent inside the slop is not lost: with Start (100,100), Last (105,100) and now
            // (112,100), slop 10, the pan is (12,0).
            if (!moved && (touch.Position - finger.Start).magnitude > slop)
            {
                moved = true;
                from = finger.Start;
                if (!longPressed
                    && (edgeMode == EdgeMode.LeftCandidate || edgeMode == EdgeMode.RightCandidate))
                {
                    var drag = touch.Position - from;
                    // Vertical movement wins ties: a first drag of (3,-11) becomes an edge drag
                    // with a value of -11.
                    if (Mathf.Abs(drag.y) >= Mathf.Abs(drag.x))
                    {
                        edgeMode = edgeMode == EdgeMode.LeftCandidate ? EdgeMode.Left : EdgeMode.Right;
                        EdgeBeganAt = touch.Position;
                        if (edgeMode == EdgeMode.Left)
                            EdgeRise = drag.y;
                        else
                            EdgeTilt = drag.y;
                        return;
                    }
                    // A first move that is more sideways drops the candidate for good, and the
                    // finger pans instead.
                    edgeMode = EdgeMode.None;
                }
            }
            if (moved)
            {
                DragPosition = touch.Position;
                // After a long press, movement is reported as a held drag from the press point
                // instead of a pan.
                if (longPressed)
                    HeldDrag = (longPressAt, touch.Position);
                else
                {
                    PanFrom = from;
                    Pan = touch.Position - from;
                    PanFingers = 1;
                }
                return;
            }
            // Fires once, only while the finger is still still, and clears any edge candidate so
            // later movement becomes a held drag.
            if (!longPressed && now - startTime >= LongPressSeconds)
            {
                longPressed = true;
                edgeMode = EdgeMode.None;
                longPressAt = touch.Position;
                LongPress = touch.Position;
            }
        }

        // Two fingers: once they move, either a tilt or a transform — the midpoint
        // moves the land, the change in their separation zooms it, the angle
        // between them twists it. Kept still long enough, a two-finger hold.
        void TwoFingers(IReadOnlyList<TouchPoint> down, float slop, float now)
        {
            // Sorted by id, so a and b keep their roles from frame to frame.
            var a = Current(down, 0);
            var b = Current(down, 1);
            var fa = fingers[a.Id];
            var fb = fingers[b.Id];

            Vector2 lastA = fa.Last;
            Vector2 lastB = fb.Last;
            Vector2 lastCenter = (lastA + lastB) / 2f;
            Vector2 center = (a.Position + b.Position) / 2f;
            Vector2 line = lastB - lastA;              // the line between them last frame
            Vector2 turned = b.Position - a.Position;  // and now
            // Pixel change in the fingers' distance, positive when they spread.
            float spread = turned.magnitude - line.magnitude;
            // DeltaAngle wraps the change, so a line crossing ±180 degrees gives a small step, not
            // a jump of about 360 degrees.
            float twist = Mathf.DeltaAngle(
                Mathf.Atan2(line.y, line.x) * Mathf.Rad2Deg,
                Mathf.Atan2(turned.y, turned.x) * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            Center = center;

            if (mode == TwoFingerMode.Undecided)
            {
                twoFingerTravel += center - lastCenter;
                twoFingerSpread += spread;
                twoFingerTurn += twist;
                // The turn becomes pixels as radians times half the span, the arc each finger
                // travels: travel (3,4) gives 5, spread 2, and 0.05 rad over 100 pixels gives 2.5,
                // for 9.5 in total, which stays undecided under a slop of 10.
                float total = twoFingerTravel.magnitude
                    + Mathf.Abs(twoFingerSpread) + Mathf.Abs(twoFingerTurn) * turned.magnitude / 2f;
                if (total <= slop)
                {
                    // A pair that stays still for TwoFingerHoldSeconds after the second finger
                    // joins, never more than two fingers, is a hold; marking it moved and
                    // committed to transform rules out a two-finger tap when it lifts.
                    if (now - twoFingerSince < TwoFingerHoldSeconds || mostFingers != 2)
                        return;
                    moved = true;
                    mode = TwoFingerMode.Transform;
                    TwoFingerHold = center;
                    return;
                }
                moved = true;
                // A tilt needs every test to pass, for example fingers 80 pixels apart side by
                // side, travel (2,-20), spread 4 (under 10) and turn 0.05 radians (under 0.15).
                bool sideways = Mathf.Abs(turned.x) > Mathf.Abs(turned.y);
                bool tilt = Mathf.Abs(twoFingerTravel.y) > 2f * Mathf.Abs(twoFingerTravel.x);
                bool straight = Mathf.Abs(twoFingerSpread) < 0.5f * Mathf.Abs(twoFingerTravel.y)
                    && Mathf.Abs(twoFingerTurn) < 0.15f;
                mode = TwoFingerSlideTilts && sideways && tilt && straight
                    ? TwoFingerMode.Tilt : TwoFingerMode.Transform;
                // Once decided, measure from where the pair started so the motion
                // spent deciding is not lost.
                lastCenter = twoFingerStartCenter;
                line = twoFingerStartLine;
                twist = twoFingerTurn;
            }

            if (mode == TwoFingerMode.Tilt)
            {
                Tilt = center.y - lastCenter.y;
                return;
            }

            // Lengths of 1 pixel or less would give a wild ratio, so Zoom stays at 1 then.
            if (turned.magnitude > 1f && line.magnitude > 1f)
                Zoom = line.magnitude / turned.magnitude;
            Twist = twist;
            PanFrom = lastCenter;
            Pan = center - lastCenter;
            PanFingers = 2;
        }

        // The last finger has lifted. Ended always; a double-tap if this is the
        // second quick, still touch of a pair, a tap if it was a quick, still,
        // lone one; a two-finger tap for a quick, still pair; and the end of a
        // held drag.
        void Finish(float now, float slop)
        {
            // An edge drag is reported as not quick in Lifted.
            bool edge = edgeMode == EdgeMode.Left || edgeMode == EdgeMode.Right;
            edgeMode = EdgeMode.None;
            Ended = true;
            Lifted = (lastFingerPosition, mostFingers == 1 && !edge);
            // Hold time runs from the gesture's start to the latest release.
            float held = now - startTime;
            if (mostFingers == 1 && !moved && !longPressed && held <= TapSeconds)
            {
                Vector2 at = lastFingerPosition;
                Tap = at;
                // Taps at 1.00 and 1.25, 20 pixels apart at one pixel per point, give 0.25 ≤ 0.3
                // and 20 ≤ 30, so the second is a double-tap; clearing lastTapTime makes a third
                // tap start a new pair.
                if (now - lastTapTime <= DoubleTapSeconds
                    && (at - lastTapPosition).magnitude <= DoubleTapSlopPoints * PixelsPerPoint)
                {
                    DoubleTap = at;
                    lastTapTime = float.NegativeInfinity;
                }
                else
                {
                    lastTapTime = now;
                    lastTapPosition = at;
                }
            }
            else if (mostFingers == 2 && !moved && held <= TwoFingerTapSeconds)
                TwoFingerTap = true;

            if (mostFingers == 1 && longPressed && moved)
                HeldDragEnded = (longPressAt, lastFingerPosition);
        }

        // The index-th tracked finger still down, ordered by id so neither swaps
        // sides from one frame to the next.
        TouchPoint Current(IReadOnlyList<TouchPoint> down, int index)
        {
            // Callers ask only for an index below the number of tracked fingers still down.
            var mine = new List<TouchPoint>(3);
            foreach (var touch in down)
                if (fingers.ContainsKey(touch.Id))
                    mine.Add(touch);
            mine.Sort((x, y) => x.Id.CompareTo(y.Id));
            return mine[index];
        }

        /// <summary>
        /// Keyed by touch id; it holds only the current gesture's fingers and is empty between
        /// gestures.
        /// </summary>
        readonly Dictionary<int, Finger> fingers = new Dictionary<int, Finger>();
        readonly List<int> lifted = new List<int>();
        /// <summary>
        /// Negative infinity means no first tap is waiting, so the double-tap time test always
        /// fails.
        /// </summary>
        float lastTapTime = float.NegativeInfinity;
        /// <summary>
        /// Id and lift time of touches lifted this frame, compared on the next frame to skip
        /// repeats.
        /// </summary>
        readonly List<(int, float)> lifts = new List<(int, float)>();
        readonly List<(int, float)> liftsBefore = new List<(int, float)>();

        /// <summary>
        /// Set at gesture start when the first position is over an interface, and cleared when the
        /// gesture ends.
        /// </summary>
        bool interfaceOwned;
        bool moved;
        bool longPressed;
        /// <summary>
        /// Peak number of fingers down at once during this gesture.
        /// </summary>
        int mostFingers;
        float startTime;
        /// <summary>
        /// When the second finger joined; the two-finger hold counts from here.
        /// </summary>
        float twoFingerSince;
        TwoFingerMode mode;
        EdgeMode edgeMode;
        /// <summary>
        /// Sums of midpoint travel, spread and turn while the pair is undecided, and the pair's
        /// starting midpoint and line.
        /// </summary>
        Vector2 twoFingerTravel;
        Vector2 twoFingerStartCenter;
        Vector2 twoFingerStartLine;
        float twoFingerSpread;
        float twoFingerTurn;
        Vector2 lastFingerPosition;
        /// <summary>
        /// Where the long press fired; HeldDrag and HeldDragEnded start from it.
        /// </summary>
        Vector2 longPressAt;
        Vector2 lastTapPosition;

        /// <summary>
        /// The candidates last until the first move past the slop, which either commits to Left or
        /// Right or returns to None.
        /// </summary>
        enum EdgeMode
        {
            None,
            LeftCandidate,
            RightCandidate,
            Left,
            Right,
        }

        /// <summary>
        /// Undecided until the pair moves past the slop or holds; the choice then lasts while the
        /// pair stays down.
        /// </summary>
        enum TwoFingerMode
        {
            Undecided,
            Tilt,
            Transform,
        }
    }
}
