/*
 * Drives the yard chickens on a manually set animal clock and saves frames of them through the
 * `save` callback, logging each frame. `CaptureYardChickens` first takes one still from each of
 * three named site shots at the first whole second a chicken sits well inside that view. It then
 * searches the flock's segments for a walk that detours round an obstacle, and for a flight with
 * lift. It films each one it finds by jumping the clock and stepping it in fixed increments. Every
 * capture step sets `animals.ManualClock` through `JumpTo` or `Advance`, and the local helpers
 * share `animals`, `flock` and `camera`.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>
        /// Films the yard's chickens on the animal clock. It takes one frame from each of the site's named shots once a chicken is in view.
        /// It follows a chicken walking round a trunk or stem, and a chicken flying over a fence, followed by close-up and ground-level
        /// frames of the takeoff.
        /// </summary>
        private IEnumerator CaptureYardChickens(Camera camera, Action<string> save)
        {
            var animals = bootstrap.Animals;
            // The ground the animals stand on.
            var ground = DrawnGround.Standing(bootstrap.GroundY);
            var flock = animals?.Flock;
            // Only flock indices for which `UsesLive` holds are filmed. A missing `Animals` or
            // `Flock` gives an empty list, and the whole capture is skipped.
            var chickens = flock == null ? Array.Empty<int>() : Enumerable.Range(0, flock.Count).Where(flock.UsesLive).ToArray();
            if (chickens.Length == 0)
            {
                Debug.LogWarning("Capture: -captureDog yardchickens skipped: this site has no yard chickens (ambientAnimals.chickens.flocks with walksAroundPlantings; the backyard has them).");
                yield break;
            }
            // Parsing uses the invariant culture, so a value like 12.5 reads the same under any
            // locale. An absent or unparseable `-yardClock` leaves the clock unchanged.
            if (double.TryParse(LaunchArguments.Value("-yardClock"), NumberStyles.Float, CultureInfo.InvariantCulture, out var pinned))
                animals.ManualClock = pinned;
            // Every search below is measured from this time. It is the pinned manual clock if one
            // is set, otherwise `Now`.
            var start = animals.ManualClock ?? animals.Now;
            Debug.Log($"Capture: yard chickens from the animal clock {start.ToString("0.###", CultureInfo.InvariantCulture)} (-yardClock repeats it).");
            // `flock` cannot be null here, because `chickens` is empty whenever it is.
            var live = flock!.Live;
            Debug.Log($"Capture: yard chickens {string.Join(", ", chickens)}; the live world has {live.Count} shapes (version {live.Version}).");
            var shots = SiteShots.Load(bootstrap.Site?.siteId);
            // Saved because each named shot sets its own field of view. It is restored once the
            // shots are done.
            var fieldOfView = camera.fieldOfView;
            // one frame from each named shot: the first second within the hour after the start at which a chicken is well inside the view
            foreach (var id in new[] { "eye", "yard-edge", "concept-a" })
            {
                var shot = shots?.shots.FirstOrDefault(s => s.id == id);
                if (shot == null)
                {
                    Debug.LogWarning($"Capture: yard-shot-{id} skipped: the site has no shot '{id}'.");
                    continue;
                }
                var (position, rotation) = SiteShots.Pose(shot, (x, y) => ground(x, y));
                camera.transform.SetPositionAndRotation(position, rotation);
                // The shot stores a horizontal angle, but Unity's camera takes a vertical one, so
                // it is converted with the current aspect ratio.
                camera.fieldOfView = SiteShots.VerticalFov(shot.horizontalFovDegrees, camera.aspect);
                double? at = null;
                int shown = -1;
                // Tries whole seconds from start+1 to start+3599 and stops at the first second any
                // chicken qualifies. Chickens are tried in index order, so the lowest qualifying
                // index wins.
                for (var t = start + 1; t < start + 3600 && at == null; t++)
                    foreach (var chicken in chickens)
                    {
                        // The sample point is 0.25 m above the ground. In viewport coordinates x
                        // and y run 0 to 1 across the image, and z is the distance in front of the
                        // camera.
                        var p = camera.WorldToViewportPoint(Lifted(flock.Sample(chicken, t).position, 0.25f));
                        // A chicken counts only if it is 3 to 25 m ahead and inside a margin: 12%
                        // on each side and 10% at top and bottom.
                        if (p.z < 3f || p.z > 25f || p.x < 0.12f || p.x > 0.88f || p.y < 0.1f || p.y > 0.9f)
                            continue;
                        at = t;
                        shown = chicken;
                        break;
                    }
                if (at == null)
                {
                    Debug.LogWarning($"Capture: no yard chicken in the view {id} in the hour after {start:0} s.");
                    continue;
                }
                // The clock is set and the view settled before saving, so the saved frame shows
                // the found second.
                yield return JumpTo(at.Value);
                yield return SettleView(camera);
                save($"yard-shot-{id}");
                Debug.Log($"Capture: yard-shot-{id}: chicken {shown} at {flock.Sample(shown, at.Value).position} ({at.Value - start:0} s after the start).");
            }
            camera.fieldOfView = fieldOfView;
            // one chicken walking round a trunk or a stem: two consecutive walk trips, each with a clear line, whose shortcut is blocked
            var window = (long)Math.Floor(start / ChickenFlock.BlockSeconds) + 1;
            (int chicken, ChickenFlock.Segment first, ChickenFlock.Segment second)? round = null;
            for (var minute = window; minute < window + 36 && round == null; minute++)
                foreach (var chicken in chickens)
                {
                    var trips = new System.Collections.Generic.List<ChickenFlock.Segment>();
                    // Consecutive walk segments whose directions have a dot product above 0.9999
                    // (under about 0.8°) are merged into one trip. The merged trip keeps the
                    // earlier `from` and `start` and takes the later `to` and `end`.
                    foreach (var segment in flock.Segments(chicken, minute))
                    {
                        if (trips.Count > 0)
                        {
                            var last = trips[^1];
                            if (last.kind == ChickenFlock.Kind.Walk && segment.kind == ChickenFlock.Kind.Walk)
                            {
                                var heading = (last.to - last.from).normalized;
                                if (Vector2.Dot(heading, (segment.to - segment.from).normalized) > 0.9999f)
                                {
                                    last.to = segment.to;
                                    last.end = segment.end;
                                    trips[^1] = last;
                                    continue;
                                }
                            }
                        }
                        trips.Add(segment);
                    }
                    // A pair of walk trips qualifies only if each leg is at least 0.4 m long. The
                    // straight shortcut from the first start to the second end must have bit value
                    // 2 set in `Along`, while each leg's own line returns 0.
                    for (var i = 1; i < trips.Count && round == null; i++)
                    {
                        var a = trips[i - 1];
                        var b = trips[i];
                        if (a.kind != ChickenFlock.Kind.Walk || b.kind != ChickenFlock.Kind.Walk
                            || Vector2.Distance(a.from, a.to) < 0.4f || Vector2.Distance(b.from, b.to) < 0.4f)
                            continue;
                        if ((live.Along(a.from, b.to, ChickenFlock.Clearance) & 2) != 0 && live.Along(a.from, a.to, ChickenFlock.Clearance) == 0 && live.Along(b.from, b.to, ChickenFlock.Clearance) == 0)
                            round = (chicken, a, b);
                    }
                    if (round != null)
                        break;
                }
            if (round != null)
            {
                var (chicken, first, second) = round.Value;
                var heading = (second.to - first.from).normalized;
                // Starts 5 s before the first leg ends, but never before that leg starts.
                yield return JumpTo(Math.Max(first.start, first.end - 5));
                yield return FrameBehind(first.to, heading);
                // Covers up to 5 s past the corner, or to the end of the second leg if sooner,
                // plus 1 s, at 0.25 s a frame, clamped to 8–48. For example, first 90–100 and
                // second ending at 103: clock 95, (103 − 95 + 1) / 0.25 = 36 frames.
                var frames = Mathf.Clamp(Mathf.CeilToInt((float)(Math.Min(second.end, first.end + 5) - animals.ManualClock.Value + 1) / 0.25f), 8, 48);
                for (var step = 0; step < frames; step++)
                {
                    save($"yard-trunk-{step:00}");
                    var state = flock.Sample(chicken, animals.ManualClock.Value);
                    Debug.Log($"Capture: yard-trunk-{step:00}: at {state.position}, {state.velocity.magnitude:0.00} m/s, facing {state.forward}, {Eye(chicken)}.");
                    // Each step moves the animal clock 0.25 s, then lets four frames render.
                    yield return Advance(0.25, 4);
                }
                Debug.Log($"Capture: yard-trunk: chicken {chicken} walks round at {first.to} ({first.end - start:0} s after the start), {frames} frames.");
            }
            else
                Debug.LogWarning("Capture: no yard chicken walks round a trunk or stem in the six hours after the start (does the yard have plants past stage 1?).");
            // one chicken flying over a fence: the flight from the side, then close-up and ground-level frames of the takeoff
            (int chicken, ChickenFlock.Segment flight)? overFence = null;
            // 72 consecutive values from `window`, twice the walk search.
            for (var minute = window; minute < window + 72 && overFence == null; minute++)
                foreach (var chicken in chickens)
                {
                    // The lift test on the returned value is what decides whether a flight was
                    // found in this block.
                    var flight = flock.Segments(chicken, minute).FirstOrDefault(s => s.kind == ChickenFlock.Kind.Flutter && s.lift > 0f);
                    if (flight.lift > 0f)
                    {
                        overFence = (chicken, flight);
                        break;
                    }
                }
            if (overFence != null)
            {
                var (chicken, flight) = overFence.Value;
                var heading = (flight.to - flight.from).normalized;
                yield return JumpTo(flight.start - 1);
                // The side camera sits 4.5 m off the flight's midpoint, aimed at half the lift
                // height.
                yield return FrameSide((flight.from + flight.to) * 0.5f, heading, 4.5f, flight.lift * 0.5f);
                // Runs from 1 s before takeoff to 0.6 s after landing, at 0.1 s a frame. A 2 s
                // flight gives about 36 frames.
                var frames = Mathf.CeilToInt((float)(flight.end - flight.start + 1.6) / 0.1f);
                for (var t = 0; t < frames; t++)
                {
                    save($"yard-fence-{t:00}");
                    var state = flock.Sample(chicken, animals.ManualClock.Value);
                    Debug.Log($"Capture: yard-fence-{t:00}: {state.height:0.00} m up, {state.velocity.magnitude:0.00} m/s, crouch {state.crouch:0.00}{(state.flapping ? ", flapping" : "")}, over {live.At(state.position)}, {Eye(chicken)}.");
                    yield return Advance(0.1, 3);
                }
                Debug.Log($"Capture: yard-fence: chicken {chicken} flies {Vector2.Distance(flight.from, flight.to):0.0} m over a fence, {flight.lift:0.00} m up, at {flight.from} ({flight.start - start:0} s after the start), {frames} frames.");
                // the close camera goes to the side and distance from which most points of the flight have a clear line of sight
                var drawn = animals.Chickens[chicken];
                // The flight heading rotated a quarter turn anticlockwise in the site plane. The
                // log calls its positive side "left".
                var across = new Vector2(-heading.y, heading.x);
                var watch = new[] { flight.from - heading * 0.5f, flight.from, (flight.from + flight.to) * 0.5f, flight.to, flight.to + heading * 0.5f };
                float closeSide = 1f, closeDistance = 1.6f;
                var clear = -1;
                // Nearer distances and the +1 side are tried first. Only a strictly higher count
                // replaces the pick, so ties keep the earlier choice. Starting `clear` at −1 means
                // the first candidate is always taken, and the search stops once all five points
                // are clear.
                foreach (var distance in new[] { 1.6f, 2f, 2.5f })
                {
                    foreach (var side in new[] { 1f, -1f })
                    {
                        var visible = watch.Count(p => live.Along(p + across * side * distance, p, 0f) == 0);
                        if (visible > clear)
                        {
                            closeSide = side;
                            closeDistance = distance;
                            clear = visible;
                        }
                    }
                    if (clear == watch.Length)
                        break;
                }
                Debug.Log($"Capture: yard-fence-close camera {closeDistance:0.0} m to the {(closeSide > 0 ? "left" : "right")} of the flight; {clear} of {watch.Length} lines of sight clear.");
                var flightAcross = SiteFrame.ToUnity(across.x * closeSide, 0f, across.y * closeSide).normalized;
                // Two stills 2 s before takeoff: one at the chosen side and distance 0.4 m up,
                // then one 1.1 m sideways, 1.2 m ahead and 1.3 m up.
                yield return JumpTo(flight.start - 2);
                PlaceClose(closeDistance, 0.4f, 0f);
                yield return SettleView(camera);
                save("yard-ground-close");
                PlaceClose(1.1f, 1.3f, 1.2f);
                yield return SettleView(camera);
                save("yard-ground-above");
                yield return JumpTo(flight.start - 0.4);
                // Runs from 0.4 s before takeoff to 0.3 s after landing, at 0.025 s a frame.
                var closeFrames = Mathf.CeilToInt((float)(flight.end - flight.start + 0.7) / 0.025f);
                for (var t = 0; t < closeFrames; t++)
                {
                    // The camera is re-placed every frame because it follows the drawn chicken's
                    // transform. `Advance(0, 1)` lets one frame render without moving the clock
                    // before saving.
                    PlaceClose(closeDistance, 0.4f, 0f);
                    yield return Advance(0, 1);
                    save($"yard-fence-close-{t:000}");
                    var state = flock.Sample(chicken, animals.ManualClock.Value);
                    // A drawn chicken may have no wings, and the log records that case.
                    var wings = drawn.Wings;
                    Debug.Log($"Capture: yard-fence-close-{t:000}: {animals.ManualClock.Value - flight.start:0.000} s, {state.height:0.00} m up, crouch {state.crouch:0.00}{(state.flapping ? ", flapping" : "")}"
                        + (wings == null ? ", no wings" : $", wings {(wings.Shown ? "out" : "in")}, fold {wings.Fold:0.00}, roll {wings.Roll(0):0}°") + ".");
                    yield return Advance(0.025, 2);
                }
                Debug.Log($"Capture: yard-fence-close: {closeFrames} frames from {-0.4:0.0} s before the takeoff, every 0.025 s.");

                // Offsets are measured from the rendered chicken's transform, not from the flock
                // sample. Sideways uses the chosen clear side and ahead follows the flight
                // heading.
                void PlaceClose(float sideways, float up, float ahead)
                {
                    var target = drawn.Root.transform.position;
                    var along = SiteFrame.ToUnity(heading.x, 0f, heading.y).normalized;
                    camera.transform.position = target + flightAcross * sideways + along * ahead + Vector3.up * up;
                    camera.transform.LookAt(target);
                }
            }
            else
                Debug.LogWarning("Capture: no yard chicken flies over a fence in the twelve hours after the start (does the yard have a fence?).");

            // Maps a site point (x, y) to Unity space at ground height plus `up`. The site's
            // second coordinate is passed as Unity's third.
            Vector3 Lifted(Vector2 site, float up) => SiteFrame.ToUnity(site.x, ground(site.x, site.y) + up, site.y);

            // Uses `ManualClock.Value`, so it relies on `JumpTo` having set the clock first, as
            // every caller does.
            IEnumerator Advance(double seconds, int frameCount)
            {
                animals.ManualClock = animals.ManualClock.Value + seconds;
                for (var i = 0; i < frameCount; i++)
                    yield return null;
            }

            IEnumerator JumpTo(double time)
            {
                animals.ManualClock = time;
                yield return null;
            }

            // Reports how far the chicken's point 0.25 m above ground is from the camera, and its
            // angle off the camera's forward axis.
            string Eye(int which)
            {
                var target = Lifted(animals.Flock.Sample(which, animals.ManualClock.Value).position, 0.25f);
                var toTarget = target - camera.transform.position;
                return $"{toTarget.magnitude:0.00} m from the camera, {Vector3.Angle(camera.transform.forward, toTarget):0}° off its axis";
            }

            // `sideways` is the same quarter-turn perpendicular as `across`, so this camera is
            // always on the positive side.
            IEnumerator FrameSide(Vector2 centre, Vector2 direction, float offset, float up)
            {
                var target = Lifted(centre, up);
                var sideways = SiteFrame.ToUnity(-direction.y, 0f, direction.x).normalized;
                camera.transform.position = target + sideways * offset;
                camera.transform.LookAt(target);
                yield return SettleView(camera);
            }

            // Places the camera 3 m back along the direction and 1.5 m above ground there, looking
            // at the centre 0.25 m up.
            IEnumerator FrameBehind(Vector2 centre, Vector2 direction)
            {
                var target = Lifted(centre, 0.25f);
                camera.transform.position = Lifted(centre - direction * 3f, 1.5f);
                camera.transform.LookAt(target);
                yield return SettleView(camera);
            }
        }
    }
}
