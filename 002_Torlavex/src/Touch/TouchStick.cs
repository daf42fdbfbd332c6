/*
 * Splits each frame's touches between a movement stick and the other gestures, and keeps an idle
 * resting place for the stick's ring. Update is called once a frame. It compares finger ids
 * against the previous frame to find new ones, lets either the field's sole finger or a newly
 * landed finger become the stick, and aims the knob and drive from that finger. It returns every
 * other touch but holds back the stick finger's lift events. The resting place is found by testing
 * points with Fits: first the preferred or last place, else a sorted grid scanned over several
 * frames. Reset returns all of this state to the start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Touch
{
    /// <summary>The on-screen movement stick. A finger that goes down in the field
    /// and never moves is a tap; past the slop it is a drag, and a drag in the
    /// field's left band makes a stick there — the thumb keeps driving the ground
    /// while the other hand keeps aiming.</summary>
    public sealed class TouchStick
    {
        /// <summary>Reach of the ring, as a share of its radius: the knob stops here.</summary>
        public const float Reach = 0.8f;

        /// <summary>How big the knob is, as a share of the ring's radius — small enough
        /// for a thumb to get around, big enough to read.</summary>
        public const float KnobShare = 0.42f;

        /// <summary>Where forward begins, as a share of reach — past this the drive
        /// ramps up to full at reach.</summary>
        public const float DeadZone = 0.12f;

        /// <summary>How much room the ring needs around it, as a share of its radius, so
        /// it never lands on another control.</summary>
        public const float ClearShare = 1.3000001f;

        /// <summary>How long the field's sole finger must have been down before the
        /// arrival of another finger settles which of them makes the stick.</summary>
        public const float SecondFingerSeconds = 0.2f;

        /// <summary>The band along the screen's left end in which a drag makes a
        /// stick.</summary>
        public const float ZoneShare = 0.4f;

        /// <summary>What is free of system gesture space, in screen pixels. The OS's own
        /// bars, corner buttons and rounded corners must never end up underneath the
        /// ring.</summary>
        public Rect SafeArea;

        /// <summary>How often the idle ring's resting place is checked again.</summary>
        public const float RestEverySeconds = 0.25f;

        /// <summary>How long to leave off looking once a whole zone scan has come up
        /// empty.</summary>
        public const float NoRoomSearchSeconds = 1f;

        /// <summary>How many candidate places, at most, one frame's looking at places to
        /// put the ring may test — the rest wait for the next frame.</summary>
        public const int SearchPlacesPerFrame = 16;
        /// <summary>
        /// Sentinel finger id meaning no finger; finger and pendingId hold it when nothing is
        /// tracked, and Held compares against it.
        /// </summary>
        private const int NoFinger = int.MinValue;

        /// <summary>
        /// Copied from Update's shown argument every frame; while false no stick is taken and Aim
        /// gives no drive.
        /// </summary>
        public bool Shown { get; private set; }

        /// <summary>Screen pixels per point.</summary>
        public float PixelsPerPoint = 1;

        /// <summary>The ring's radius, in points.</summary>
        public float RingPoints = 60;

        /// <summary>Whether something else already holds a finger landing at a point;
        /// such a finger never makes the stick.</summary>
        public Func<Vector2, bool> HoldsAt;

        /// <summary>
        /// True from the frame a finger is taken until the first frame its id is no longer among
        /// the unlifted touches.
        /// </summary>
        public bool Held => finger != NoFinger;

        /// <summary>Where the ring would go for the field's sole finger that may yet
        /// become the stick — the point to draw while it waits.</summary>
        public Vector2? Pending { get; private set; }

        /// <summary>The held stick's ring centre: where its finger went down, or the
        /// nearest clear place to it.</summary>
        public Vector2 Ring { get; private set; }

        /// <summary>The knob's screen position, within reach of the ring.</summary>
        public Vector2 Knob { get; private set; }
        /// <summary>
        /// Ring centre cached for pendingId, so Clear runs once when a finger first becomes pending
        /// rather than every frame it waits.
        /// </summary>
        private Vector2 pendingRing;
        /// <summary>
        /// Where the stick's finger went down; Aim measures the knob offset from here but draws it
        /// from Ring, which Clear may have moved away from this point.
        /// </summary>
        private Vector2 origin;
        /// <summary>
        /// Last rest actually found; unlike Rest it survives being cleared, so RestPlace can go
        /// back to it before paying for a scan.
        /// </summary>
        private Vector2? rested;

        /// <summary>The preferred rest, as a share of the work area from its lower-left
        /// corner.</summary>
        public static readonly Vector2 RestShare = new Vector2(0.10f, 0.27f);

        /// <summary>Where the idle ring rests; null while nowhere clear has been
        /// found.</summary>
        public Vector2? Rest { get; private set; }

        /// <summary>True once a whole scan found nowhere clear for the ring; no stick
        /// starts until a place is found again.</summary>
        public bool Covered { get; private set; }

        /// <summary>The held stick's drive, zero at rest and at most unit length.</summary>
        public Vector2 Move { get; private set; }
        /// <summary>
        /// With the defaults, 60 points at 1 pixel per point gives 60 pixels; every distance in
        /// aiming and placing scales from this.
        /// </summary>
        public float RingPixels => RingPoints * PixelsPerPoint;

        /// <summary>Where the field's sole finger was when it was taken over as the
        /// stick this frame; null otherwise.</summary>
        public Vector2? TookFromField { get; private set; }

        /// <summary>Forget every finger and return to the starting state.</summary>
        public void Reset()
        {
            // Both ids go back to the sentinel together, so no taken finger or stale pending ring
            // survives.
            finger = pendingId = NoFinger;
            Shown = false;
            Rest = Pending = TookFromField = null;
            Covered = false;
            Move = Vector2.zero;
            known.Clear();
            holding.Clear();
            stickLifts.Clear();
            stickLiftsBefore.Clear();
            // Negative infinity lets the next Update check the rest place and start a scan at
            // once; searchAt -1 means no scan is running.
            restDue = searchDue = float.NegativeInfinity;
            searchAt = -1;
        }

        /// <summary>Take the frame's touches, drive the stick from them, and return
        /// those left for the other gestures. <paramref name="screen"/> is the screen
        /// size in pixels; the band a stick is made in is relative to it.</summary>
        public List<TouchPoint> Update(
            IReadOnlyList<TouchPoint> down, bool shown, TouchGestures gestures,
            Func<Vector2, bool> blocked, Vector2 screen, float now)
        {
            Shown = shown;
            Pending = null;
            TookFromField = null;
            // The returned list is this same field, reused every frame, so its contents are only
            // good until the next Update.
            others.Clear();
            present.Clear();
            // Lift events the stick kept last frame move to stickLiftsBefore, so a lift reported
            // again this frame is still recognised and kept from the other gestures.
            stickLiftsBefore.Clear();
            stickLiftsBefore.AddRange(stickLifts);
            stickLifts.Clear();
            var newDown = false;
            // A hidden ring, or one for which no clear place was found, never starts a stick; a
            // stick already held keeps being aimed.
            var canStick = shown && !Covered;
            foreach (var t in down)
            {
                if (t.Lifted) continue;
                present.Add(t.Id);
                // known holds last frame's ids, so only fingers that landed since then set newDown
                // and reach the HoldsAt check.
                if (known.Contains(t.Id)) continue;
                newDown = true;

                // A new finger landing on something HoldsAt claims never makes the stick.
                var at = t.DownPosition ?? t.Position;
                // Only fingers landing in the left band are offered to HoldsAt; a claimed id stays
                // in holding while it is present, and the intersect below drops it once it lifts.
                if (canStick && HoldsAt is { } holds
                    && at.x < screen.x * ZoneShare && holds(at))
                    holding.Add(t.Id);
            }
            if (holding.Count > 0) holding.IntersectWith(present);

            // The stick's finger, if it lifted since the last frame.
            var lifted = NoFinger;
            // The stick's id missing from present means its finger lifted; the id is kept in
            // lifted so its lift event is swallowed below.
            if (finger != NoFinger && !present.Contains(finger))
            {
                lifted = finger;
                finger = NoFinger;
            }

            // The field's sole finger becomes the stick once it drags past the slop, or
            // when another finger arrives after it has been down a while.
            var from = gestures.SoleFinger;
            // The sole field finger qualifies only when gestures report it as not Pending and not
            // one of more, it is still down, nothing holds it, and its starting point is in the
            // band and not blocked.
            if (finger == NoFinger && canStick && from is { } solo && !solo.Moved
                && !solo.LongPressed && present.Contains(solo.Id) && !holding.Contains(solo.Id)
                && Takes(solo.Position, screen, blocked))
            {
                var moved = PositionOf(down, solo.Id);
                // Example with a slop of 10 points at 1 pixel per point: a finger 12 pixels from
                // its origin is taken; one 5 pixels away is taken only if another finger landed
                // this frame and it has been down at least 0.2 seconds.
                if ((moved - solo.Position).magnitude > gestures.TapSlopPoints * gestures.PixelsPerPoint
                    || newDown && now - solo.DownAt >= SecondFingerSeconds)
                {
                    // Take it from the gestures first, so it does not also pan or edit.
                    gestures.Release(solo.Id);
                    // Take gets the sole finger's origin as the down point, so the knob starts
                    // already offset by the distance dragged.
                    Take(solo.Id, solo.Position, moved, screen, blocked);
                    TookFromField = moved;
                    // Clearing from stops the loop below from also making a newly landed finger
                    // the stick or showing a pending ring.
                    from = null;
                }
            }

            foreach (var t in down)
            {
                if (t.Lifted)
                {
                    // A lift of the stick's finger stays the stick's, also in the
                    // following frames; other lifts pass on.
                    if (t.LiftedAt is { } at && (t.Id == lifted || stickLiftsBefore.Contains((t.Id, at))))
                        stickLifts.Add((t.Id, at));
                    else
                        others.Add(t);
                    continue;
                }
                // The stick's finger aims it.
                if (t.Id == finger) { Aim(t.Position); continue; }

                var start = t.DownPosition ?? t.Position;
                // A finger that landed this frame becomes the stick instead when the field's sole
                // finger is a different one, not one of more, and either still Pending or down at
                // least SecondFingerSeconds; the new finger's own down point must be in the band
                // and not blocked.
                if (finger == NoFinger && canStick && !known.Contains(t.Id) && !holding.Contains(t.Id)
                    && from is { } alone && alone.Id != t.Id && !alone.LongPressed
                    && (alone.Moved || now - alone.DownAt >= SecondFingerSeconds)
                    && Takes(start, screen, blocked))
                {
                    Take(t.Id, start, t.Position, screen, blocked);
                    // The taken finger is not passed on to the other gestures.
                    continue;
                }

                // The sole finger that may still become the stick shows where its ring
                // would go.
                if (finger == NoFinger && canStick && from is { } mover && !mover.Moved
                    && !mover.LongPressed && mover.Id == t.Id && !holding.Contains(t.Id)
                    && Takes(mover.Position, screen, blocked))
                {
                    // The ring place is worked out only when the pending finger changes.
                    if (pendingId != mover.Id)
                    {
                        pendingId = mover.Id;
                        pendingRing = Clear(mover.Position, screen, blocked) ?? mover.Position;
                    }
                    Pending = pendingRing;
                }

                // A pending finger still goes to the other gestures; only its ring place is shown
                // meanwhile.
                others.Add(t);
            }

            // Forget the pending finger once nothing is pending.
            if (Pending == null) pendingId = NoFinger;

            // Remember this frame's fingers for the next.
            known.Clear();
            // present is rebuilt from unlifted touches each frame, so known ends up holding
            // exactly the fingers down this frame.
            foreach (var id in present) known.Add(id);
            // Without a stick, or while hidden, the drive drops to zero, so nothing keeps moving
            // after the finger lifts.
            if (finger == NoFinger || !shown)
                Move = Vector2.zero;

            // Keep the idle ring's rest place up to date: go on with a running scan,
            // else check again now and then.
            if (!shown)
            {
                // Hiding drops the rest and abandons any running scan; a later scan has to start
                // again from RestPlace.
                Rest = null;
                searchAt = -1;
            }
            else if (searchAt >= 0)
                Search(screen, blocked, now);
            else if (now >= restDue)
            {
                // Checks happen at most every 0.25 seconds, while a running scan instead continues
                // every frame until it ends.
                restDue = now + RestEverySeconds;
                RestPlace(screen, blocked, now);
            }
            return others;
        }

        /// <summary>Whether a finger landing at <paramref name="at"/> takes it as a
        /// stick: in the band along the screen's left end, and not blocked.</summary>
        public static bool Takes(Vector2 at, Vector2 screen, Func<Vector2, bool> blocked) =>
            at.x < screen.x * ZoneShare && !blocked(at);

        /// <summary>The safe area, or the whole screen when it is not set.</summary>
        private Rect Area(Vector2 screen) =>
            SafeArea.width > 0 && SafeArea.height > 0 ? SafeArea : new Rect(0, 0, screen.x, screen.y);

        /// <summary>Where the ring would rather rest: <see cref="RestShare"/> of the work
        /// area, kept <see cref="ClearShare"/> of a radius off its left, bottom and top
        /// edges.</summary>
        public Vector2 Preferred(Vector2 screen)
        {
            // Area falls back to the full screen when SafeArea has no width or height.
            var s = Area(screen);
            var at = s.min + Vector2.Scale(RestShare, s.size);
            // The margin is the clearance plus half a pixel. Example: a 1000 by 500 screen and a
            // 60-pixel ring give a start at (100, 135) and a margin of 78.5, so neither clamp
            // moves it.
            var m = ClearShare * RingPixels + 1f / 2;
            at.x = Mathf.Max(at.x, s.xMin + m);
            // The Max keeps the upper bound from falling below the lower one, so on an area too
            // short for the ring the point sits at the bottom margin.
            at.y = Mathf.Clamp(at.y, s.yMin + m, Mathf.Max(s.yMin + m, s.yMax - m));
            return at;
        }
        /// <summary>
        /// Makes id the stick: the ring goes to the nearest clear place to start, or to start
        /// itself when none fits, and the knob is aimed from there.
        /// </summary>
        private void Take(int id, Vector2 start, Vector2 at, Vector2 screen, Func<Vector2, bool> blocked)
        {
            finger = id;
            pendingId = NoFinger;
            origin = start;
            Ring = Clear(start, screen, blocked) ?? start;
            Aim(at);
        }
        private void Aim(Vector2 at)
        {
            var side = at - origin;
            // Example: a 60-pixel ring gives a reach of 48 pixels, so a finger 100 pixels right of
            // origin puts the knob 48 pixels right of Ring.
            var length = Reach * RingPixels;
            var distance = side.magnitude;
            Knob = Ring + (distance > length ? side * (length / distance) : side);

            // Nothing inside the dead zone; past it the drive ramps up to full at reach.
            var share = distance / Mathf.Max(length, 0.001f);
            // 0.88 is one minus DeadZone, so drive climbs from 0 at the dead zone to 1 at reach.
            // Example: 24 pixels of a 48-pixel reach is a share of 0.5, giving a drive of about
            // 0.43.
            var drive = share <= DeadZone ? 0 : Mathf.Min(1, (share - DeadZone) / .88f);
            // Move points along the finger's offset with length drive; a zero offset gives zero
            // rather than a division by zero.
            Move = Shown && distance > 0 ? side / distance * drive : Vector2.zero;
        }

        /// <summary>Where the ring fits: at <paramref name="at"/> itself, or the first fit
        /// in 16 directions on eight rings, half a radius apart, around it; null when
        /// none fits.</summary>
        public Vector2? Clear(Vector2 at, Vector2 screen, Func<Vector2, bool> blocked)
        {
            // The finger's own spot wins whenever it fits, so the ring sits under the thumb if it
            // can.
            if (Fits(at, screen, blocked)) return at;
            var step = 0.5f * RingPixels;
            for (var ring = 1; ring <= 8; ring++)
            for (var a = 0; a < SearchPlacesPerFrame; a++)
            {
                // SearchPlacesPerFrame / 2 is 8, so the 16 angles are 22.5 degrees apart; with a
                // 60-pixel ring the circles run from 30 to 240 pixels out.
                var angle = a * Mathf.PI / (SearchPlacesPerFrame / 2);
                var offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (step * ring);
                // Nearer circles are tried first, and within a circle the first fitting angle
                // counting from the right wins, for at most 129 Fits calls.
                if (Fits(at + offset, screen, blocked)) return at + offset;
            }
            return null;
        }

        /// <summary>Settle the idle ring: at the preferred place when it fits, else where
        /// it rests or last rested, else start a scan of the zone — unless the last scan
        /// came up empty less than <see cref="NoRoomSearchSeconds"/> ago.</summary>
        private void RestPlace(Vector2 screen, Func<Vector2, bool> blocked, float now)
        {
            var preferred = Preferred(screen);
            // The preferred place is tried first at every check, so the ring moves back to it as
            // soon as it clears.
            if (Fits(preferred, screen, blocked))
            {
                rested = Rest = preferred;
                Covered = false;
            }
            else if (Rest is { } held && Fits(held, screen, blocked)) {}
            else if (Rest == null && rested is { } remembered && Fits(remembered, screen, blocked))
            {
                // The remembered place is tried only after Rest was cleared, so a current rest
                // that still fits is never swapped for it.
                Rest = remembered;
                Covered = false;
            }
            else
            {
                Rest = null;
                // Within a second of a scan that found nothing, no new scan starts and Covered
                // stays as that scan left it.
                if (now < searchDue) return;
                // The grid is rebuilt for each scan, so it follows changes in screen, safe area
                // and ring size.
                Places(screen, places);
                searchAt = 0;
                // The first batch is tested in this same frame; Update continues the rest in later
                // frames while searchAt is not -1.
                Search(screen, blocked, now);
            }
        }

        /// <summary>Look at places from where the scan left off — up to
        /// <see cref="SearchPlacesPerFrame"/> a frame: rest at the first fit and uncover
        /// the ring; or, once through the whole zone with nothing found, cover it and
        /// wait <see cref="NoRoomSearchSeconds"/> before looking again.</summary>
        private void Search(Vector2 screen, Func<Vector2, bool> blocked, float now)
        {
            // FirstFit advances searchAt by up to 16 places, leaving it on the fitting place or
            // past the last one tested.
            if (FirstFit(places, ref searchAt, SearchPlacesPerFrame, screen, blocked) is { } found)
            {
                rested = Rest = found;
                Covered = false;
                searchAt = -1;
                // A success lifts any wait, so a later empty check may start a scan right away.
                searchDue = float.NegativeInfinity;
            }
            else if (searchAt >= places.Count)
            {
                // Only a scan through every place marks the ring Covered, which stops new sticks
                // in Update.
                searchAt = -1;
                searchDue = now + NoRoomSearchSeconds;
                Covered = true;
            }
        }

        /// <summary>The place in the zone nearest the preferred one where the ring fits,
        /// scanned whole at once; null when there is none.</summary>
        public Vector2? SearchZone(Vector2 screen, Func<Vector2, bool> blocked)
        {
            // Uses a fresh list and a budget of the whole list, so it tests every place in one
            // call and leaves the running scan untouched.
            var list = new List<Vector2>();
            Places(screen, list);
            var at = 0;
            return FirstFit(list, ref at, list.Count, screen, blocked);
        }
        private Vector2? FirstFit(List<Vector2> list, ref int at, int budget,
            Vector2 screen, Func<Vector2, bool> blocked)
        {
            // at is advanced through ref, so a later call resumes at the next untested place; on a
            // fit it stays on that place.
            for (var checks = 0; checks < budget && at < list.Count; checks++, at++)
                if (Fits(list[at], screen, blocked)) return list[at];
            return null;
        }

        /// <summary>Fill <paramref name="into"/> with every place of a grid half a radius
        /// apart, aligned on the preferred place, that lies in the zone and the work
        /// area — sorted nearest the preferred place first.</summary>
        private void Places(Vector2 screen, List<Vector2> into)
        {
            into.Clear();
            var area = Area(screen);
            var preferred = Preferred(screen);
            var clear = ClearShare * RingPixels;
            var stride = 0.5f * RingPixels;
            // The negated test also returns on a NaN stride, not only zero or below, any of which
            // would keep the loops below from advancing.
            if (!(stride > 0)) return;
            // Steps back by whole strides so the grid lines up with the preferred place and starts
            // at the first line at least the clearance inside the area. Example: preferred x 100,
            // area from 0, clearance 78 and stride 30 give 100; preferred y 135 gives 105.
            var minX = preferred.x - Mathf.Floor((preferred.x - area.xMin - clear) / stride) * stride;
            var minY = preferred.y - Mathf.Floor((preferred.y - area.yMin - clear) / stride) * stride;
            // Columns run to the band's right end at 0.4 of the screen width, rows until the
            // clearance would pass the area's top.
            for (var x = minX; x <= screen.x * ZoneShare; x += stride)
            for (var y = minY; y + clear <= area.yMax; y += stride)
                into.Add(new Vector2(x, y));
            // Sorting by squared distance puts the places nearest the preferred place first, so a
            // scan rests at the nearest fit.
            into.Sort((a, b) => (a - preferred).sqrMagnitude.CompareTo((b - preferred).sqrMagnitude));
        }

        /// <summary>Whether the ring's footprint can sit at <paramref name="at"/>: inside
        /// the work area and the left band, with nothing blocked at its centre or on
        /// three circles around it.</summary>
        public bool Fits(Vector2 at, Vector2 screen, Func<Vector2, bool> blocked)
        {
            // Clearance is 1.3 radii; with a 60-pixel ring, about 78 pixels.
            var pixels = ClearShare * RingPixels;
            var area = Area(screen);
            // The cheap bounds come first, then blocked is sampled at the centre and on circles of
            // 1.03, 0.65 and 0.3 times the clearance with 40, 16 and 8 points, the inner two
            // turned half a step; on the right only the centre is held to the band.
            return
                at.x - pixels >= area.xMin && at.y - pixels >= area.yMin && at.y + pixels <= area.yMax
                && at.x <= screen.x * ZoneShare
                && !blocked(at)
                && Around(at, pixels * 1.03f, 40, 0, blocked)
                && Around(at, pixels * .65f, 16, .5f, blocked)
                && Around(at, pixels * .3f, 8, .5f, blocked);
        }

        /// <summary>Test <paramref name="count"/> points evenly spread on a circle of
        /// <paramref name="radius"/> around <paramref name="at"/>, returning false at the
        /// first that is blocked.</summary>
        private static bool Around(Vector2 at, float radius, int count, float offset, Func<Vector2, bool> blocked)
        {
            // Returns at the first blocked point, so a blocked spot costs fewer calls to blocked.
            for (var i = 0; i < count; i++)
            {
                // offset turns the points by a share of one step; 0.5 puts them halfway between
                // the unturned angles.
                var angle = (i + offset) * 2 * Mathf.PI / count;
                if (blocked(at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius)) return false;
            }
            return true;
        }
        /// <summary>
        /// Position of the id's unlifted touch, or zero when there is none; Update calls it only
        /// for an id in present, which holds unlifted touches alone.
        /// </summary>
        private static Vector2 PositionOf(IReadOnlyList<TouchPoint> down, int id)
        {
            foreach (var t in down)
                if (!t.Lifted && t.Id == id) return t.Position;
            return Vector2.zero;
        }

        /// <summary>
        /// Id of the stick's finger, or NoFinger while none is held.
        /// </summary>
        private int finger = NoFinger;
        /// <summary>
        /// Id whose ring place is cached in pendingRing.
        /// </summary>
        private int pendingId = NoFinger;
        private float restDue = float.NegativeInfinity;
        private float searchDue = float.NegativeInfinity;
        /// <summary>
        /// Index of the next place to test in places; -1 while no scan runs.
        /// </summary>
        private int searchAt = -1;
        /// <summary>
        /// Previous frame's unlifted ids, used to tell which fingers landed this frame.
        /// </summary>
        private readonly HashSet<int> known = new HashSet<int>();
        private readonly HashSet<int> present = new HashSet<int>();
        /// <summary>
        /// Ids that landed on something HoldsAt claims; kept until they lift.
        /// </summary>
        private readonly HashSet<int> holding = new HashSet<int>();
        private readonly List<TouchPoint> others = new List<TouchPoint>();
        /// <summary>
        /// Lift events kept from the other gestures this frame, as id and lift time; they become
        /// stickLiftsBefore next frame.
        /// </summary>
        private readonly List<(int, float)> stickLifts = new List<(int, float)>();
        private readonly List<(int, float)> stickLiftsBefore = new List<(int, float)>();
        /// <summary>
        /// Sorted grid of the running scan, filled by Places.
        /// </summary>
        private readonly List<Vector2> places = new List<Vector2>();
    }
}
