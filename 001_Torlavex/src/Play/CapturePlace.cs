/*
 * Finds a place and heading where a filmed subject's ground is accepted, its rise stays within
 * bounds and every camera view sees it, then clears wild fill in the way and checks again. Find
 * chooses a start, gathers one sight model around it and feeds Pick a stream of tries: route
 * places, the asked focus, or nearby cells nearest first. Pick calls Refuse for each place and
 * heading. Refuse samples the subject with Poses and Placed and tests sight lines from Lines. The
 * shared near sight holds only the crowns around the current place, so Watched must refilter them
 * before each place is refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// Where a capture stands: a place and a heading at which the subject's ground is acceptable and every view sees
    /// the subject, found among nearby cells, a route's places or a place asked on the command line.
    /// </summary>
    public static partial class CapturePlace
    {
        /// <summary>How far from the start, in site metres, a capture looks for a place.</summary>
        public const float SearchRadius = 90f;

        /// <summary>How many places one capture tries before it says why it found none.</summary>
        public const int MostPlaces = 600;

        /// <summary>The spacing of a subject's sampled poses along a straight path, and the distance after which a path keeps a pose.</summary>
        public const float PathStep = 1.5f;

        /// <summary>The launch option that stands the capture at a place, in site metres, instead of searching: "X,Z", for example "31,-19".</summary>
        public const string FocusFlag = "-captureFocus";

        /// <summary>How <see cref="Found.By"/> says a capture stood at the finder's chosen route.</summary>
        public const string RouteBy = "the finder among its route's places";

        /// <summary>
        /// Where the maker asks the capture to stand, or null to let it search: <see cref="FocusFlag"/> "X,Z" in site metres.
        /// </summary>
        public static Vector2? Focus()
        {
            // A null value means the flag was not given, so the capture searches.
            var value = LaunchArguments.Value(FocusFlag);
            if (value == null)
            {
                return null;
            }
            // Exactly two comma-separated numbers are accepted: "31,-19" gives (31, -19), while
            // "31" or "1,2,3" logs an error and returns null, so the capture searches instead of
            // stopping.
            var parts = value.Split(',');
            if (parts.Length == 2
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            {
                return new Vector2(x, z);
            }
            Debug.LogError($"Capture place: {FocusFlag} {value}: give X,Z in site metres, for example {FocusFlag} 31,-19.");
            return null;
        }

        /// <summary>The right of a heading: the heading turned a quarter.</summary>
        public static Vector2 RightOf(Vector2 heading)
            => new Vector2(-heading.y, heading.x);

        /// <summary>
        /// The headings a capture is tried at: the asked heading and seven others, each turned as the shot record aims.
        /// </summary>
        public static List<Vector2> Headings(Vector2 asked)
        {
            // The yaw is in radians from the x axis: an asked heading of (0,1) gives π/2. Each
            // turned yaw goes back through cos and sin, so every heading is unit length whatever
            // the asked length.
            var yaw = Mathf.Atan2(asked.y, asked.x);
            var headings = new List<Vector2>();
            for (var index = 0; index < 8; index++)
            {
                var turned = ShotRecord.AimYawAt(yaw, index);
                headings.Add(new Vector2(Mathf.Cos(turned), Mathf.Sin(turned)));
            }
            return headings;
        }

        /// <summary>
        /// The subject's poses along a span: its path's poses within the span, or a straight walk from behind the stand
        /// to ahead of it sampled every <see cref="PathStep"/>.
        /// </summary>
        public static List<Pose> Poses(Subject subject, float from = float.NegativeInfinity, float to = float.PositiveInfinity)
        {
            var poses = new List<Pose>();
            // A given path always wins over Behind and Ahead. Only poses with Along inside the
            // span, both ends inclusive, are kept, in the path's order.
            if (subject.Path != null)
            {
                foreach (var pose in subject.Path)
                {
                    if (pose.Along >= from && pose.Along <= to)
                    {
                        poses.Add(pose);
                    }
                }
                return poses;
            }
            // The straight walk runs from Behind metres back to Ahead metres forward, cut to the
            // asked span.
            var behind = Mathf.Max(-subject.Behind, from);
            var ahead = Mathf.Min(subject.Ahead, to);
            // A span that misses the walk gives no poses, so a view watching outside it checks
            // nothing.
            if (ahead < behind)
            {
                return poses;
            }
            // At least one step, so at least two poses: Behind 3 and Ahead 3 span 6 m, 6 / 1.5 = 4
            // steps, five poses at -3, -1.5, 0, 1.5 and 3; a 4 m span rounds up to 3 steps of 1.33
            // m.
            var steps = Mathf.Max(1, Mathf.CeilToInt((ahead - behind) / PathStep));
            for (var step = 0; step <= steps; step++)
            {
                // A zero-length span would divide nothing, so both poses sit at the same point.
                var along = ahead - behind < 0.0001f ? behind : Mathf.Lerp(behind, ahead, step / (float)steps);
                // A straight pose stands on the heading line, Along equal to Ahead, facing
                // straight ahead.
                poses.Add(new Pose(along, along, 0f, new Vector2(1f, 0f)));
            }
            return poses;
        }

        /// <summary>Where a pose stands, and which way it faces, when the capture stands at a place and faces a heading.</summary>
        public static (Vector2 Position, Vector2 Facing) Placed(Vector2 place, Vector2 heading, Pose pose)
        {
            // Ahead runs along the heading and Right across it: place (10,0), heading (0,1), pose
            // Ahead 2 and Right 1 gives right (-1,0) and position (9,2). The pose's facing is
            // turned from the heading's frame into site axes the same way.
            heading = heading.normalized;
            var right = RightOf(heading);
            return (place + heading * pose.Ahead + right * pose.Right, (heading * pose.Facing.x + right * pose.Facing.y).normalized);
        }

        /// <summary>
        /// A subject's path from a run of points and their headings, relative to a place and a heading: the first and
        /// last points, and every point at least <see cref="PathStep"/> from the last kept one or turned thirty degrees
        /// or more from it.
        /// </summary>
        public static List<Pose> PathOf(IReadOnlyList<(Vector2 Point, Vector2 Heading)> points, Vector2 place, Vector2 heading,
            float startAlong = 0f)
        {
            heading = heading.normalized;
            var right = RightOf(heading);
            var path = new List<Pose>();
            // Along sums every step between consecutive points, dropped ones included, so it
            // measures distance walked rather than distance between kept poses.
            var along = startAlong;
            // These defaults are never compared, since the first point is always kept and sets
            // them.
            var lastPoint = default(Vector2);
            var lastFacing = default(Vector2);
            for (var index = 0; index < points.Count; index++)
            {
                var (point, facing) = points[index];
                if (index > 0)
                {
                    along += (point - points[index - 1].Point).magnitude;
                }
                // Distance and angle are measured from the last kept point, not the previous one,
                // so small steps accumulate until they reach 1.5 m or 30 degrees.
                var keep = index == 0 || index == points.Count - 1
                    || (point - lastPoint).magnitude >= PathStep
                    || Vector2.Angle(facing, lastFacing) >= 30f;
                if (keep)
                {
                    var offset = point - place;
                    // Projecting the offset and facing onto the heading and its right inverts
                    // Placed for a unit heading.
                    path.Add(new Pose(along, Vector2.Dot(offset, heading), Vector2.Dot(offset, right),
                        new Vector2(Vector2.Dot(facing, heading), Vector2.Dot(facing, right))));
                    lastPoint = point;
                    lastFacing = facing;
                }
            }
            return path;
        }

        /// <summary>
        /// Every line of sight a capture must have: for each view and each pose it watches, the view's eye and the
        /// subject's points at each of its heights.
        /// </summary>
        public static IEnumerable<(View, float, Vector3, Vector3[])> Lines(Vector2 place, Vector2 heading, Subject subject,
            IReadOnlyList<View> views, Func<float, float, float> ground)
        {
            heading = heading.normalized;
            var right = RightOf(heading);
            foreach (var view in views)
            {
                // Each view only checks the poses inside its own watch span.
                foreach (var pose in Poses(subject, view.WatchFrom, view.WatchTo))
                {
                    var (position, facing) = Placed(place, heading, pose);
                    var groundY = ground(position.x, position.y);
                    // A view from the place stays fixed relative to the place and heading;
                    // otherwise it moves with the pose, offset along the pose's own facing.
                    var standsOn = view.FromPlace ? place : position;
                    var at = view.FromPlace
                        ? place + right * view.Right + heading * view.Ahead
                        : position + RightOf(facing) * view.Right + facing * view.Ahead;
                    // The eye's height is Up above the ground at the place, or under the subject
                    // for a moving view, not the ground under the eye itself.
                    var eye = SiteFrame.ToUnity(at.x, ground(standsOn.x, standsOn.y) + view.Up, at.y);
                    var targets = new Vector3[subject.Heights.Count];
                    for (var index = 0; index < targets.Length; index++)
                    {
                        // Targets sit at each of the subject's heights above the ground under the
                        // pose.
                        targets[index] = SiteFrame.ToUnity(position.x, groundY + subject.Heights[index], position.y);
                    }
                    // Lines are yielded lazily, one per view and pose, so a caller that stops
                    // early skips the rest.
                    yield return (view, pose.Along, eye, targets);
                }
            }
        }

        /// <summary>
        /// Why a capture cannot stand at a place facing a heading, or null where it can: ground refused under the subject
        /// or beside it, ground rising more than the subject allows, or a view that sees none of the subject's heights.
        /// </summary>
        public static string Refuse(Vector2 place, Vector2 heading, Subject subject, IReadOnlyList<View> views,
            Func<float, float, float> ground, Func<Vector2, string> refuseGround, Func<Vector3, Vector3, string> blocker)
        {
            heading = heading.normalized;
            var lowest = float.MaxValue;
            var highest = float.MinValue;
            // Ground is checked over the whole path, not a view's span.
            foreach (var pose in Poses(subject))
            {
                // Three points per pose: on the path and Clearance to either side, across the
                // pose's facing.
                foreach (var side in new[] { 0f, -subject.Clearance, subject.Clearance })
                {
                    var (position, facing) = Placed(place, heading, pose);
                    var point = position + RightOf(facing) * side;
                    // A null refuseGround skips ground refusal; the first refused point ends the
                    // check at once.
                    var refused = refuseGround?.Invoke(point);
                    if (refused != null)
                    {
                        return "ground at " + Number(point.x) + "," + Number(point.y) + ": " + refused;
                    }
                    var height = ground(point.x, point.y);
                    lowest = Mathf.Min(lowest, height);
                    highest = Mathf.Max(highest, height);
                }
            }
            // Rise is the spread between the highest and lowest sampled ground, not a slope:
            // heights from 1.0 to 1.6 with MaxRise 0.5 refuse with 0.6. With no poses the spread
            // is negative and passes.
            if (highest - lowest > subject.MaxRise)
            {
                return "ground: it rises " + Number(highest - lowest) + " m along the path, more than " + Number(subject.MaxRise);
            }
            foreach (var (view, along, eye, targets) in Lines(place, heading, subject, views, ground))
            {
                string blocked = null;
                // One visible height is enough for a line; when all are blocked, the last height's
                // reason is reported.
                foreach (var target in targets)
                {
                    blocked = blocker(eye, target);
                    if (blocked == null)
                    {
                        break;
                    }
                }
                if (blocked != null)
                {
                    // The "view " prefix and " at " marker shape how Kind groups this refusal.
                    return "view " + view.Name + " at " + Number(along) + " m along: " + blocked;
                }
            }
            return null;
        }

        /// <summary>The first place and heading among places, each tried at every one of the headings, where nothing refuses the capture.</summary>
        public static (Found, string) Pick(IEnumerable<Vector2> places, IReadOnlyList<Vector2> headings, Subject subject,
            IReadOnlyList<View> views, Func<float, float, float> ground, Func<Vector2, string> refuseGround,
            Func<Vector3, Vector3, string> blocker, int most = MostPlaces)
            => Pick(places.Select(place => (place, headings)), subject, views, ground, refuseGround, blocker, most);

        /// <summary>
        /// The first try, a place and its headings, where nothing refuses the capture; or null and why none was found:
        /// how many places were tried, the first refusal and the commonest kinds of refusal.
        /// </summary>
        public static (Found, string) Pick(IEnumerable<(Vector2, IReadOnlyList<Vector2>)> tries, Subject subject,
            IReadOnlyList<View> views, Func<float, float, float> ground, Func<Vector2, string> refuseGround,
            Func<Vector3, Vector3, string> blocker, int most = MostPlaces)
        {
            // Tried counts places, not headings; most limits places.
            var tried = 0;
            var mostHeadings = 0;
            // The first refusal in try order is kept; Find orders its search nearest first.
            string nearest = null;
            var kinds = new Dictionary<string, int>(StringComparer.Ordinal);

            // Kinds are ranked by count, ties broken by name: counts 5, 5 and 2 with top 2 give
            // the two fives in name order.
            string Common(int top)
                => string.Join(", ", kinds
                    .OrderByDescending(kind => kind.Value)
                    .ThenBy(kind => kind.Key, StringComparer.Ordinal)
                    .Take(top)
                    .Select(kind => $"{kind.Value} {kind.Key}"));

            foreach (var (place, facings) in tries)
            {
                // The limit is checked after the next try is taken, so a lazy source is advanced
                // once past the last place counted.
                if (tried >= most)
                {
                    break;
                }
                tried++;
                mostHeadings = Mathf.Max(mostHeadings, facings.Count);
                foreach (var facing in facings)
                {
                    var why = Refuse(place, facing, subject, views, ground, refuseGround, blocker);
                    if (why == null)
                    {
                        // PassedOver carries the kinds refused before this success, earlier
                        // headings of this same place included.
                        return (new Found
                        {
                            Place = place,
                            Heading = facing.normalized,
                            By = "the finder",
                            Tried = tried,
                            PassedOver = Common(6),
                        }, null);
                    }
                    if (nearest == null)
                    {
                        nearest = Number(place.x) + "," + Number(place.y) + " heading " + Number(facing.x) + "," + Number(facing.y) + ": " + why;
                    }
                    var kind = Kind(why);
                    kinds[kind] = kinds.TryGetValue(kind, out var seen) ? seen + 1 : 1;
                }
            }
            // An empty source of tries gets its own message, since there is no nearest refusal to
            // report.
            return (null, tried == 0
                ? "no place to try for " + subject.Name
                : string.Format("no clear place for {0}: {1} places tried with {2} headings; the nearest: {3}; refused by {4}",
                    subject.Name, tried, mostHeadings, nearest, Common(4)));
        }

        /// <summary>A refusal reduced to its kind, so refusals of the same sort at different places count together.</summary>
        private static string Kind(string why)
        {
            // "ground at X,Z: reason" loses its coordinates, so the same ground reason counts once
            // across places.
            if (why.StartsWith("ground at ", StringComparison.Ordinal))
            {
                return "ground: " + why.Substring(why.IndexOf(": ", StringComparison.Ordinal) + 2);
            }
            // Only the rise message starts with "ground:" without " at ".
            if (why.StartsWith("ground:", StringComparison.Ordinal))
            {
                return "ground rise";
            }
            // A view refusal such as "view wide at 4.5 m along: …" splits into the head before "
            // at " and the reason after the first ": ".
            var colon = why.IndexOf(": ", StringComparison.Ordinal);
            var at = why.IndexOf(" at ", StringComparison.Ordinal);
            var head = at > 0 ? why.Substring(0, at) : why;
            var reason = colon >= 0 ? why.Substring(colon + 2) : why;
            // The first word found wins, in this order, so "under the ground" is not folded into
            // "ground".
            foreach (var word in new[] { "under the ground", "crown", "building", "ground", "wild" })
            {
                if (reason.Contains(word))
                {
                    return head + ": " + word;
                }
            }
            // A reason with none of the words groups by view alone.
            return head;
        }

        /// <summary>Whether a world hex holds trees or ground covers.</summary>
        private static bool Planted(JToken hex)
        {
            // A null hex or one with no plants object counts as unplanted.
            if (hex?["plants"] is JObject plants)
            {
                // Either list being non-empty is enough; a missing list counts as empty.
                return (plants["trees"] as JArray)?.Count > 0 || (plants["groundCovers"] as JArray)?.Count > 0;
            }
            return false;
        }

        /// <summary>
        /// Rounds to two places with invariant culture, so -19.456 prints as "-19.46" whatever the
        /// machine's locale.
        /// </summary>
        private static string Number(float value)
            => Math.Round((double)value, 2).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Finds where the capture stands, razes the wild fill in the way of its subject and its views, waits for the
        /// razes to settle, checks the place again and hands it to <paramref name="done"/>, or null where none was found.
        /// </summary>
        public static IEnumerator Find(SiteBootstrap bootstrap, Subject subject, IReadOnlyList<View> views, Vector2 heading,
            Action<Found> done, IReadOnlyList<(Vector2, IReadOnlyList<Vector2>)> places = null)
        {
            // bootstrap may be null here; done is then called with null.
            var site = bootstrap != null ? bootstrap.Site : null;
            var controller = bootstrap != null ? bootstrap.Controller : null;
            // done is called with null on every failure, so callers must handle a null Found.
            if (site?.cells == null || controller?.Locator == null)
            {
                Debug.LogError("Capture place: refused: " + subject.Name + ": the site or its controller is not loaded.");
                done(null);
                yield break;
            }
            // realtimeSinceStartup keeps counting while timeScale is zero, so the search time is
            // wall time.
            var started = Time.realtimeSinceStartup;
            // A route overrides the focus flag, which is then not read at all.
            var routeGiven = places != null && places.Count > 0;
            var focus = routeGiven ? null : Focus();
            Vector2 start;
            // The start is the route's first place, the focus, the site's start cell, or else the
            // first cell, in that order.
            if (routeGiven)
            {
                start = places[0].Item1;
            }
            else if (focus.HasValue)
            {
                start = focus.Value;
            }
            else if (site.startCell != null && site.CellsByIndex.TryGetValue(site.startCell, out var startCell))
            {
                start = new Vector2(startCell.x, startCell.z);
            }
            else
            {
                start = new Vector2(site.cells[0].x, site.cells[0].z);
            }
            var world = controller.World;

            // A cell is wild when it has no infrastructure and its world hex has no trees or
            // ground covers; only such cells are razed.
            bool Wild(SiteData.Cell cell)
                => cell != null
                    && (cell.infrastructure == null || cell.infrastructure.Count <= 0)
                    && !Planted(WorldCells.Hex(world, cell.index));

            // A straight walk reaches Behind plus Ahead; a path reaches its farthest pose by
            // |Ahead| + |Right|.
            var reach = subject.Path == null
                ? subject.Behind + subject.Ahead
                : subject.Path.Select(pose => Mathf.Abs(pose.Ahead) + Mathf.Abs(pose.Right)).DefaultIfEmpty(0f).Max();
            // Adding the widest view offset and 2 m gives the margin around a place: a 3 m behind,
            // 6 m ahead walk with a view at right 4, ahead -5 gives 9 + 9 + 2 = 20.
            var around = reach + views.Select(view => Mathf.Abs(view.Right) + Mathf.Abs(view.Ahead)).DefaultIfEmpty(0f).Max() + 2f;
            var eye = SiteFrame.ToUnity(start.x, bootstrap.GroundY(start.x, start.y), start.y);
            // A route reaches its farthest place from the first, a focus only itself, a search
            // SearchRadius.
            var radius = routeGiven
                ? places.Max(place => (place.Item1 - start).magnitude)
                : focus.HasValue ? 0f : SearchRadius;
            // The sight is gathered once around the start and reused for every try.
            var all = ShotRecord.SightOf(bootstrap, eye, new[] { eye }, null, radius + around);
            var blocks = all.Blocks;
            // The search sight shares the gathered blocks but builds its cover with a predicate
            // true only for wild cells.
            var near = new ShotRecord.Sight
            {
                GroundY = bootstrap.GroundY,
                Cover = ShotRecord.CoverOf(bootstrap, index => site.CellsByIndex.TryGetValue(index, out var cell) && Wild(cell), null),
            };
            near.Blocks.AddRange(blocks);
            // Remembers which place near.Crowns was last filtered for.
            Vector2? crownsFor = null;
            // A zero heading falls back to (1,0) so the yaw is defined.
            var round = Headings(heading.sqrMagnitude > 0f ? heading : Vector2.right);

            // A route place with null or no headings is tried at the full round.
            IReadOnlyList<Vector2> HeadingsOr(IReadOnlyList<Vector2> given)
                => given == null || given.Count <= 0 ? round : given;

            IEnumerable<(Vector2, IReadOnlyList<Vector2>)> Tries()
            {
                if (routeGiven)
                {
                    foreach (var (place, given) in places)
                    {
                        yield return (place, HeadingsOr(given));
                    }
                }
                else if (focus.HasValue)
                {
                    yield return (focus.Value, round);
                }
                else
                {
                    // Cells within SearchRadius of the start, nearest first, so the first cell
                    // that passes is the nearest one.
                    var nearby = site.cells
                        .Where(cell => (new Vector2(cell.x, cell.z) - start).sqrMagnitude <= SearchRadius * SearchRadius)
                        .OrderBy(cell => (new Vector2(cell.x, cell.z) - start).sqrMagnitude);
                    foreach (var cell in nearby)
                    {
                        yield return (new Vector2(cell.x, cell.z), round);
                    }
                }
            }

            void CrownsNear(Vector2 place)
            {
                // Consecutive tries at one place keep the crowns already filtered.
                if (crownsFor == place)
                {
                    return;
                }
                crownsFor = place;
                near.Crowns.Clear();
                foreach (var crown in all.Crowns)
                {
                    // Crown centres are in Unity coordinates: their x is compared with site x and
                    // their negated z with site z, each widened by around plus Half.x.
                    if (Mathf.Abs(crown.Centre.x - place.x) <= around + crown.Half.x
                        && Mathf.Abs(-crown.Centre.z - place.y) <= around + crown.Half.x)
                    {
                        near.Crowns.Add(crown);
                    }
                }
            }

            // Crowns are refiltered as each place is pulled, before Pick refuses it, because Sees
            // reads near.
            IEnumerable<(Vector2, IReadOnlyList<Vector2>)> Watched(IEnumerable<(Vector2, IReadOnlyList<Vector2>)> tries)
            {
                foreach (var (place, facings) in tries)
                {
                    CrownsNear(place);
                    yield return (place, facings);
                }
            }

            string Sees(Vector3 viewer, Vector3 target) => ShotRecord.Blocker(viewer, target, near);

            // The search refuses ground through RefuseGround as well as blocked views.
            var (found, why) = Pick(Watched(Tries()), subject, views, bootstrap.GroundY,
                point => RefuseGround(site, controller, world, point), Sees, MostPlaces);
            var searched = Time.realtimeSinceStartup - started;

            // A route or focus that fails still yields a place: a second pass drops only the
            // ground refusal, keeping rise and sight checks, and takes the first place and heading
            // every view sees.
            if (found == null && (routeGiven || focus.HasValue))
            {
                (Vector2, Vector2)? clear = null;
                foreach (var (place, facings) in Watched(Tries()).Take(MostPlaces))
                {
                    foreach (var facing in facings)
                    {
                        if (Refuse(place, facing, subject, views, bootstrap.GroundY, null, Sees) == null)
                        {
                            clear = (place, facing.normalized);
                            break;
                        }
                    }
                    if (clear.HasValue)
                    {
                        break;
                    }
                }
                // With no such place, the asked place and its first heading stand.
                var asked = routeGiven ? places[0].Item1 : focus.Value;
                var askedHeadings = routeGiven ? HeadingsOr(places[0].Item2) : round;
                var askedAt = routeGiven ? "its route's first place" : FocusFlag;
                var stands = clear.HasValue
                    ? "it stands at " + Number(clear.Value.Item1.x) + "," + Number(clear.Value.Item1.y)
                        + " heading " + Number(clear.Value.Item2.x) + "," + Number(clear.Value.Item2.y) + ", where every view sees it"
                    : "the first heading stays";
                Debug.LogWarning("Capture place: " + subject.Name + " at " + askedAt + " " + Number(asked.x) + "," + Number(asked.y)
                    + ": " + why + "; " + stands + ".");
                // By stays unset here and is filled below from route or focus.
                found = new Found
                {
                    Place = clear.HasValue ? clear.Value.Item1 : asked,
                    Heading = clear.HasValue ? clear.Value.Item2 : askedHeadings[0].normalized,
                    Tried = routeGiven ? Mathf.Min(places.Count, MostPlaces) : 1,
                };
            }
            if (found != null)
            {
                // Pick or the second pass may have left near.Crowns filtered for another place, so
                // they are refiltered for the found one.
                CrownsNear(found.Place);
            }
            // Only a search without route or focus can arrive here with no place.
            if (found == null)
            {
                Debug.LogError("Capture place: refused: " + why + ". Give " + FocusFlag + " X,Z to stand it elsewhere.");
                done(null);
                yield break;
            }
            // A search keeps the By that Pick gave.
            if (routeGiven)
            {
                found.By = RouteBy;
            }
            else if (focus.HasValue)
            {
                found.By = FocusFlag;
            }

            // The same three points per pose that Refuse sampled mark wild cells to raze; Razed is
            // a set, so repeats collapse.
            foreach (var pose in Poses(subject))
            {
                foreach (var side in new[] { 0f, -subject.Clearance, subject.Clearance })
                {
                    var (position, facing) = Placed(found.Place, found.Heading, pose);
                    var point = position + RightOf(facing) * side;
                    var cell = controller.Locator.Find(point.x, point.y);
                    if (cell != null && Wild(cell))
                    {
                        found.Razed.Add(cell.index);
                    }
                }
            }
            foreach (var (_, _, viewEye, targets) in Lines(found.Place, found.Heading, subject, views, bootstrap.GroundY))
            {
                foreach (var target in targets)
                {
                    // Each sight line is sampled in steps of 0.05 from eye to target.
                    for (var step = 0f; step <= 1f; step += 0.05f)
                    {
                        var point = Vector3.Lerp(viewEye, target, step);
                        var (x, z) = SiteFrame.FromUnity(point);
                        // Only samples lower than 1.75 m above the ground mark their wild cell.
                        if (point.y - bootstrap.GroundY(x, z) < 1.75f)
                        {
                            var cell = controller.Locator.Find(x, z);
                            if (cell != null && Wild(cell))
                            {
                                found.Razed.Add(cell.index);
                            }
                        }
                    }
                }
            }
            foreach (var index in found.Razed)
            {
                // One raze command is submitted per marked hex.
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = index, ["target"] = "all" }, null, true);
            }

            // Waits one frame at a time for the session's pending queue to empty, giving up after
            // 10 seconds, then waits a further half second.
            var until = Time.realtimeSinceStartup + 10f;
            while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
            {
                yield return null;
            }
            until = Time.realtimeSinceStartup + 0.5f;
            while (Time.realtimeSinceStartup < until)
            {
                yield return null;
            }

            // The recheck builds its cover without the wild-only predicate and reuses the search's
            // blocks and crowns.
            var check = new ShotRecord.Sight
            {
                GroundY = bootstrap.GroundY,
                Cover = ShotRecord.CoverOf(bootstrap, null, null),
            };
            check.Blocks.AddRange(near.Blocks);
            check.Crowns.AddRange(near.Crowns);
            var after = Refuse(found.Place, found.Heading, subject, views, bootstrap.GroundY, null,
                (viewer, target) => ShotRecord.Blocker(viewer, target, check));
            // A failed recheck only warns; the capture is still handed on.
            if (after != null)
            {
                Debug.LogWarning(string.Format("Capture place: {0} at {1}: after the raze of {2} hexes, {3}; its rows will say so.",
                    subject.Name, found, found.Razed.Count, after));
            }
            var passed = string.IsNullOrEmpty(found.PassedOver) ? "" : "; the nearer places' tries were refused by " + found.PassedOver;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "Capture place: {0} at {1}; razed {2} hexes of wild fill; searched in {3:0.0} s{4}.",
                subject.Name, found, found.Razed.Count, searched, passed));
            // The place is recorded in its ToString form before done is called.
            ShotRecord.SetPlace(found.ToString());
            done(found);
        }

        /// <summary>A camera's stand relative to the subject, or to the place where <see cref="FromPlace"/>, and the span of the path it watches.</summary>
        public readonly struct View
        {
            /// <summary>
            /// The name appears in refusal messages and is the head Kind groups by.
            /// </summary>
            public readonly string Name;
            /// <summary>
            /// Right and Ahead are measured from the place and heading when FromPlace, otherwise
            /// from the pose along its facing; Up is above the ground under the place or under the
            /// subject.
            /// </summary>
            public readonly float Right;
            public readonly float Ahead;
            public readonly float Up;
            /// <summary>
            /// The watched span of Along, both ends inclusive; the infinite defaults watch the
            /// whole path.
            /// </summary>
            public readonly float WatchFrom;
            public readonly float WatchTo;
            public readonly bool FromPlace;

            public View(string name, float right, float ahead, float up, bool fromPlace = false,
                float watchFrom = float.NegativeInfinity, float watchTo = float.PositiveInfinity)
            {
                Name = name;
                Right = right;
                Ahead = ahead;
                Up = up;
                FromPlace = fromPlace;
                WatchFrom = watchFrom;
                WatchTo = watchTo;
            }
        }

        /// <summary>One pose of the subject: how far along its path, where relative to the place and heading, and which way it faces.</summary>
        public readonly struct Pose
        {
            /// <summary>
            /// Along is distance along the path, the value that view watch spans test.
            /// </summary>
            public readonly float Along;
            public readonly float Ahead;
            public readonly float Right;
            public readonly Vector2 Facing;

            public Pose(float along, float ahead, float right, Vector2 facing)
            {
                Along = along;
                Ahead = ahead;
                Right = right;
                // A zero facing becomes straight ahead; any other is made unit length.
                Facing = facing.sqrMagnitude > 0f ? facing.normalized : new Vector2(1f, 0f);
            }
        }

        /// <summary>What a capture films: a straight walk or a path, the heights its views must see and the ground it needs.</summary>
        public sealed class Subject
        {
            /// <summary>
            /// Behind and Ahead, both taken as positive distances, shape the straight walk only
            /// while Path is null.
            /// </summary>
            public float Behind;
            public float Ahead;
            public IReadOnlyList<Pose> Path;
            public string Name = "subject";
            /// <summary>
            /// Views need to see any one of these heights; the default is a single one at 0.3 m.
            /// </summary>
            public IReadOnlyList<float> Heights = new float[] { 0.3f };
            /// <summary>
            /// Clearance is the sideways distance of the extra ground samples and raze points.
            /// </summary>
            public float Clearance = 1f;
            /// <summary>
            /// The infinite default means ground rise never refuses.
            /// </summary>
            public float MaxRise = float.PositiveInfinity;
        }

        /// <summary>Where a capture stands, how it was chosen, and the hexes razed for it.</summary>
        public sealed class Found
        {
            public Vector2 Place;
            public Vector2 Heading;
            public string By;
            public int Tried;

            /// <summary>
            /// At walks straight along the heading, not along a subject's path.
            /// </summary>
            public Vector2 At(float along)
                => Place + Heading * along;

            /// <summary>
            /// A focus shows only the flag; otherwise the chooser and count, as in "31,-19 heading
            /// 1,0, by the finder (12 places tried)".
            /// </summary>
            public override string ToString()
                => string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##} heading {2:0.##},{3:0.##}, by {4}",
                    Place.x, Place.y, Heading.x, Heading.y,
                    By == FocusFlag
                        ? FocusFlag
                        : string.Format("{0} ({1} places tried)", By == RouteBy ? RouteBy : "the finder", Tried));

            /// <summary>
            /// Stays empty unless Pick recorded refusals before its success.
            /// </summary>
            public string PassedOver = "";
            /// <summary>
            /// Hex indices compared ordinally, each razed once.
            /// </summary>
            public readonly HashSet<string> Razed = new HashSet<string>(StringComparer.Ordinal);
        }
    }
}
