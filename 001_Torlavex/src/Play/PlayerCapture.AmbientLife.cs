/*
 * Drives a capture coroutine that finds moments of scripted animal behaviour in the flock's
 * precomputed segments and the roosters' recorded crows, points the camera at them and saves
 * stills or clips. Every scene is timed from one start on the animal clock, which a -lifeClock
 * argument can pin. The wall scenes search ahead block by block, and the night sits step the clock
 * in five-second strides. Goats and meteors are waited for in real time while the camera renders
 * each frame. The hour callback sets the light before each group, and a scene that finds nothing
 * logs a warning while the rest still run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>
        /// Without a flock it logs and ends before touching the clock or the light, so no scene at
        /// all is captured.
        /// </summary>
        private IEnumerator CaptureAmbientLife(Camera camera, Action<string> save, Action<float> hour)
        {
            var animals = bootstrap.Animals;
            var flock = animals?.Flock;
            if (flock == null)
            {
                Debug.LogWarning("Capture: -captureDog ambientlife skipped: this site has no chickens.");
                yield break;
            }

            // A value that fails to parse leaves ManualClock as it was; the invariant culture
            // makes a decimal point read the same on every machine.
            if (double.TryParse(LaunchArguments.Value("-lifeClock"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var pinned))
                animals.ManualClock = pinned;

            // A pinned clock wins over the live one.
            var start = animals.ManualClock ?? animals.Now;
            Debug.Log($"Capture: ambient life from the animal clock {start.ToString("0.###", CultureInfo.InvariantCulture)} (-lifeClock repeats it).");

            // Index of the first 600-second block after the one holding start: a start of 1234.5
            // gives floor(2.06) + 1 = 3. Thirty-six such blocks make the six hours the warnings
            // below speak of.
            var minute = (long)Math.Floor(start / ChickenFlock.BlockSeconds) + 1;

            // The wall: a chicken flying up onto it, one flying off it into the yard, one sitting on it.
            var spots = animals.Config.wallSpots;
            // The light is set before the spot check, so daylight holds even when the wall scenes
            // are skipped.
            hour(10.5f); // in clear daylight
            if (spots.Count == 0)
                Debug.LogWarning("Capture: life-wall skipped: this site has no wall spots (ambientAnimals.chickens.wallVisits).");
            else
            {
                (int chicken, ChickenFlock.Segment up, ChickenFlock.Segment down)? wallin = null;
                (int chicken, ChickenFlock.Segment sit)? wallsit = null;
                (int chicken, ChickenFlock.Segment away)? wallout = null;
                // Scans block by block, then chicken by chicken, and stops once all three kinds
                // are found; each kind keeps its first match, so earlier blocks and lower chicken
                // numbers win.
                for (var block = minute; block < minute + 36 && (wallin == null || wallsit == null || wallout == null); block++)
                {
                    for (var i = 0; i < flock.Count; i++)
                    {
                        if (!flock.Visits(i))
                            continue;
                        var visits = flock.Segments(i, block);
                        // Starts at 1 because a flight up is judged from the segment before the
                        // wall stretch; the other two kinds therefore never match a block's first
                        // segment.
                        for (var k = 1; k < visits.Count; k++)
                        {
                            // In the flight-off test, a squared distance under 0.0001 means the
                            // landing point lies within 0.01 of a spot's inside point.
                            var s = visits[k];
                            var wall = (s.marks & ChickenFlock.Marks.Wall) != 0;

                            // A flight up: a rising flutter, followed by a stretch on the wall.
                            if (wallin == null && wall && visits[k - 1].kind == ChickenFlock.Kind.Flutter && visits[k - 1].lift > 0.5f)
                                wallin = (i, visits[k - 1], s);

                            // Sitting on the wall for at least twelve seconds.
                            if (wallsit == null && wall && (s.marks & ChickenFlock.Marks.Sit) != 0 && s.end - s.start >= 12)
                                wallsit = (i, s);

                            // A flight off it: a flutter away that lands on the inside of a wall spot.
                            if (wallout == null && s.kind == ChickenFlock.Kind.Flutter && (s.marks & ChickenFlock.Marks.Away) != 0 &&
                                spots.Any(w => (w.inside - s.to).sqrMagnitude < 0.0001f))
                                wallout = (i, s);
                        }
                    }
                }

                if (wallin is { } c)
                {
                    // The spot is found from where the wall stretch begins, not from the flutter;
                    // the clip runs from 1.5 before the flutter starts to 4 after the wall stretch
                    // begins, on the animal clock.
                    var spot = NearestSpot(c.down.from);
                    Debug.Log($"Capture: life-wall: chicken {c.chicken} flies up at {c.up.start - start:0.0} s to the wall spot at {spot.wall}.");
                    var (from, to) = HonestCamera(spot, +1);
                    yield return OrbiterClip("life-wall", c.up.start - 1.5, c.down.start + 4, AdoptedChaseStep, () => From(c.chicken), Vector3.zero, from, to);
                }
                else
                    Debug.LogWarning("Capture: life-wall: no flight up onto a wall in the six hours after the start.");

                if (wallout is { } d)
                {
                    // The spot is the one whose inside point lies nearest the landing point, which
                    // the search already matched to within 0.01; the clip runs from 1.5 before
                    // take-off to 3 after the flutter ends.
                    var spot = spots.OrderBy(w => (w.inside - d.away.to).sqrMagnitude).First();
                    Debug.Log($"Capture: life-wallin: chicken {d.chicken} flies into the yard at {d.away.start - start:0.0} s at the wall spot at {spot.wall} " +
                              $"({(d.away.lift > 0 ? "straight over" : "from the wall's top")}).");
                    var (from, to) = HonestCamera(spot, -1);
                    yield return OrbiterClip("life-wallin", d.away.start - 1.5, d.away.end + 3, 0.15, () => From(d.chicken), Vector3.zero, from, to);
                }
                else
                    Debug.LogWarning("Capture: life-wallin: no flight into the yard in the six hours after the start.");

                if (wallsit is { } e)
                {
                    var spot = NearestSpot(e.sit.from);
                    // Seeks to the middle of the sit: a sit from 100 to 130 is shot at 115, which
                    // is always at least six seconds from either end because only sits of twelve
                    // or more were chosen.
                    yield return SeekClock((e.sit.start + e.sit.end) / 2);
                    yield return Settle(1d, 30);
                    var bird = From(e.chicken);
                    // The view stands toward the wall's outside, shifted 0.7 of the along vector,
                    // and looks slightly below the bird's position.
                    camera.transform.position = bird + FlatFrom(spot.outside - spot.wall + spot.along * 0.7f, 2.2f, 0.9f);
                    camera.transform.LookAt(bird - Vector3.up * 0.15f);
                    save("life-wallsit");

                    // The same wall-sit from the side: the view point along the wall, a little off it
                    // towards the outside and a little above its top.
                    var top = WallTop(spot.wall.x, spot.wall.y) + spot.top;
                    // The side camera sits 2.5 along the wall and 0.4 outward, 0.35 above the top,
                    // looking at the wall point 0.1 above the top; the flat (x, y) pair goes to
                    // ToUnity as its first and third arguments with the height between.
                    var side = spot.wall + spot.along * 2.5f;
                    var outward = spot.outside - spot.wall;
                    var camFlat = side + outward.normalized * 0.4f;
                    camera.transform.position = SiteFrame.ToUnity(camFlat.x, top + 0.35f, camFlat.y);
                    camera.transform.LookAt(SiteFrame.ToUnity(spot.wall.x, top + 0.1f, spot.wall.y));
                    save("life-wallsit-side");

                    // Sitting there reads honestly only with the numbers: the ground on both sides, the
                    // wall's top and where the bird is drawn.
                    var drawn = animals.Chickens[e.chicken].Root.transform.position;
                    Debug.Log($"Capture: life-wallsit: chicken {e.chicken} sits on the wall at {spot.wall}, {e.sit.start - start:0.0} s. " +
                              $"Ground outside {WallTop(spot.outside.x, spot.outside.y):0.00} m, at the wall {WallTop(spot.wall.x, spot.wall.y):0.00} m, inside {WallTop(spot.inside.x, spot.inside.y):0.00} m; " +
                              $"the wall's top {top:0.00} m; the bird drawn at ({drawn.x:0.00}, {drawn.y:0.00}, {drawn.z:0.00}), the spot at {SiteFrame.ToUnity(spot.wall.x, top, spot.wall.y)}.");
                }
                else
                    Debug.LogWarning("Capture: life-wallsit: no chicken sits on a wall in the six hours after the start.");
            }

            // The crows of the roosters: the calls recorded at the daytime pace, then one on a wall and
            // one on the ground.
            var crows = animals.Crows;
            if (crows == null)
                Debug.LogWarning("Capture: life-crow skipped: this site has no roosters.");
            else
            {
                // Every rooster's crows are recorded with the pace for 10.5, merged and sorted by
                // start, so the first wall crow and first ground crow are the earliest over all
                // roosters.
                var calm = RoosterVoice.Activity(10.5f); // the daytime pace
                var recorded = Enumerable.Range(0, crows.Roosters.Length).SelectMany(r => crows.Between(r, start, start + 6 * 3600, calm)).OrderBy(c => c.start).ToList();
                // Casting to Crow? lets FirstOrDefault give null when nothing matches, rather than
                // a default Crow.
                var wallCrow = recorded.Where(OnWall).Cast<Crow?>().FirstOrDefault();
                var groundCrow = recorded.Where(OnGround).Cast<Crow?>().FirstOrDefault();
                Debug.Log($"Capture: {recorded.Count} crows of {crows.Roosters.Length} roosters in the six hours after the start, {recorded.Count(OnWall)} on a wall.");

                // With no wall spots a missing wall crow is expected, so no warning is logged for
                // it.
                if (wallCrow is { } w)
                {
                    // The spot comes from the segment the rooster is in when the crow starts; the
                    // clip opens 1.2 plus AdoptedChaseStep before the crow and ends 0.4 after it.
                    var spot = NearestSpot(flock.SegmentAt(w.chicken, w.start).from);
                    Debug.Log($"Capture: life-wallcrow: rooster {w.chicken} crows {w.Clip} on the wall at {w.start - start:0.0} s ({w.why}).");
                    yield return OrbiterClip("life-wallcrow", w.start - 1.2f - AdoptedChaseStep, w.start + w.length + 0.4, 0.15,
                        () => From(w.chicken), FlatFrom(spot.outside - spot.wall + spot.along, 2.4f, 0.3f), null, null);
                }
                else if (spots.Count > 0)
                    Debug.LogWarning("Capture: life-wallcrow: no rooster crows on a wall in the six hours after the start.");

                if (groundCrow is { } g)
                {
                    // The view from the bird's side, so the head and the crest sit square in it.
                    var t = g.start - 1.2f - AdoptedChaseStep;
                    // The seek comes before the rooster's transform is read, so its right vector
                    // is the one at the clip's first moment, which is the same t.
                    yield return SeekClock(t);
                    var direction = animals.Chickens[g.chicken].Root.transform.right;
                    // The x and negated z of the bird's right axis give the flat side direction
                    // handed to FlatFrom.
                    var side = new Vector2(direction.x, -direction.z);
                    Debug.Log($"Capture: life-crow: rooster {g.chicken} crows {g.Clip} at {g.start - start:0.0} s ({g.why}).");
                    yield return OrbiterClip("life-crow", t, g.start + g.length + 0.4, 0.1,
                        () => From(g.chicken), FlatFrom(side, 1.8f, 0.55f), null, null);
                }
                else
                    Debug.LogWarning("Capture: life-crow: no rooster crows on the ground in the hour after the start.");
            }

            // At night: up to three chickens sitting at a stop in the half hour after the start, then
            // the goats lying down.
            hour(22f);
            var nestlings = new List<(int chicken, double at)>();
            // Steps from 120 to 1800 after the start in fives, keeping at most three distinct
            // chickens, each at the first moment it qualifies.
            for (var at = start + 120; at < start + 1800 && nestlings.Count < 3; at += 5)
            {
                for (var i = 0; i < flock.Count && nestlings.Count < 3; i++)
                {
                    if (nestlings.Any(x => x.chicken == i))
                        continue;
                    var s = flock.SegmentAt(i, at);
                    // A drowsy sit qualifies only with at least 3 behind and 6 ahead: a sit from
                    // 200 to 215 passes at 205 (5 in, 10 left) but not at 210 (5 left).
                    if ((s.marks & ChickenFlock.Marks.Drowse) != 0 && s.kind == ChickenFlock.Kind.Sit && at - s.start >= 3 && s.end - at >= 6)
                        nestlings.Add((i, at));
                }
            }
            if (nestlings.Count == 0)
                Debug.LogWarning("Capture: life-night-sit: no chicken at a stop where it sits at night in the half hour after the start.");
            for (var i = 0; i < nestlings.Count; i++)
            {
                var (chicken, at) = nestlings[i];
                // Seeks 1.5 before the chosen moment, then Settle runs before the bird's position
                // and heading are read.
                yield return SeekClock(at - 1.5);
                yield return Settle(1.5, 45);
                var direction = flock.Sample(chicken, at).forward;
                var position = From(chicken);
                // Taking (-y, x) turns the flat heading a quarter turn, so the camera looks from
                // the bird's side, pulled 0.4 toward its front.
                camera.transform.position = position + FlatFrom(new Vector2(-direction.y, direction.x) + direction * 0.4f, 1.5f, 0.35f);
                camera.transform.LookAt(position);
                save($"life-night-sit-{i}");
                Debug.Log($"Capture: life-night-sit-{i}: chicken {chicken} at {at - start:0} s ({(flock.Look(chicken).IsRooster ? "a rooster" : "a hen or young bird")}).");
            }

            var view = bootstrap.View;
            if (view == null)
                Debug.LogWarning("Capture: life-night-goat skipped: no world view.");
            else
            {
                // Renders every frame for 18 real seconds before the goats are counted, so the
                // count reflects them after that long at night.
                for (var deadline = Time.realtimeSinceStartup + 18f; Time.realtimeSinceStartup < deadline; )
                {
                    camera.Render();
                    yield return null;
                }
                // Only goats whose object exists and is active are counted; Item3 above 0.95
                // counts as lying, and at most two are shot.
                var taken = view.GoatsDrawn().Where(g => g.Item2 != null && g.Item2.activeInHierarchy).ToList();
                var lying = taken.Where(g => g.Item3 > 0.95f).Take(2).ToList();
                Debug.Log($"Capture: life-night-goat: {taken.Count(g => g.Item3 > 0.95f)} of {taken.Count} goats lie down after 18 s at night.");
                var stills = new List<(Vector3 position, Vector3 look)>();
                for (var i = 0; i < lying.Count; i++)
                {
                    var goat = lying[i].Item2.transform;
                    var look = goat.position + Vector3.up * 0.35f;
                    // The camera stands 3.2 to the goat's left, 1.2 ahead and 0.6 above a point
                    // 0.35 over the goat; each pose is kept so the day stills repeat it exactly.
                    var position = look - goat.right * 3.2f + goat.forward * 1.2f + Vector3.up * 0.6f;
                    stills.Add((position, look));
                    camera.transform.position = position;
                    camera.transform.LookAt(look);
                    yield return SettleView(camera);
                    save($"life-night-goat-{i}");
                    Debug.Log($"Capture: life-night-goat-{i}: {lying[i].Item1} at {goat.position}.");
                }
                // The same views by day.
                if (lying.Count > 0)
                {
                    // Day stills are taken only when a night still was, after two real seconds of
                    // rendering in daylight.
                    hour(10.5f);
                    for (var deadline = Time.realtimeSinceStartup + 2f; Time.realtimeSinceStartup < deadline; )
                    {
                        camera.Render();
                        yield return null;
                    }
                    for (var i = 0; i < stills.Count; i++)
                    {
                        camera.transform.position = stills[i].position;
                        camera.transform.LookAt(stills[i].look);
                        yield return SettleView(camera);
                        save($"life-day-goat-{i}");
                    }
                }
            }

            // Shooting stars over the site at night: up to four, each caught mid-flight.
            var stars = bootstrap.Lighting != null ? bootstrap.Lighting.Stars : null;
            if (ShootingStars.Launch != ShootingStars.Mode.Often || stars == null)
                Debug.LogWarning("Capture: life-meteor skipped: it needs -meteors often (and the star field).");
            else
            {
                hour(22f);
                var site = bootstrap.Site;
                // Centres on the mean cell position, or the origin when the site has no cells; the
                // camera stands 3.5 up and the x angle of -32 tilts it toward the sky.
                var ground = site is { cells: { Count: > 0 } } ? new Vector2(bootstrap.Site.cells.Average(c => c.x), bootstrap.Site.cells.Average(c => c.z)) : Vector2.zero;
                camera.transform.position = From(ground, 3.5f);
                camera.transform.rotation = Quaternion.Euler(-32, 60, 0);
                var taken = 0;
                // NaN never equals a start, so the first meteor is always eligible; afterwards
                // each meteor is saved at most once.
                var last = double.NaN;
                for (var deadline = Time.realtimeSinceStartup + 40f; taken < 4 && Time.realtimeSinceStartup < deadline; )
                {
                    camera.Render();
                    yield return null;
                    if (stars.Meteors.Current is { } m && m.start != last)
                    {
                        // Progress is measured on the unscaled clock: a meteor starting at 100 and
                        // lasting 2 reads 0.6 at 101.2, inside the 0.45 to 0.75 window, so it is
                        // saved.
                        var progress = (Time.unscaledTimeAsDouble - m.start) / m.seconds;
                        if (progress >= 0.45 && progress <= 0.75)
                        {
                            last = m.start;
                            save($"life-meteor-{taken}");
                            Debug.Log($"Capture: life-meteor-{taken}: {Vector3.Angle(m.from, m.to):0.0}° in {m.seconds:0.00} s, head light {m.brightness:0.00}.");
                            taken += 1;
                        }
                    }
                }
                if (taken < 4)
                    Debug.LogWarning($"Capture: life-meteor: only {taken} shooting stars in 40 s with -meteors often.");
            }
            // Ends in daylight whichever scenes ran, since the night scenes left the hour at 22.
            hour(10.5f);

            // An offset the distance out along a flat direction and the height up.
            Vector3 FlatFrom(Vector2 flat, float distance, float height) =>
                SiteFrame.ToUnity(flat.normalized.x * distance, height, flat.normalized.y * distance);
            float WallTop(float x, float z) => bootstrap.GroundY(x, z);
            AmbientAnimalsConfig.WallSpot NearestSpot(Vector2 at) => spots.OrderBy(w => (w.wall - at).sqrMagnitude).First();
            bool OnWall(Crow crow) => (flock.SegmentAt(crow.chicken, crow.start).marks & ChickenFlock.Marks.Wall) != 0;
            bool OnGround(Crow crow) => !OnWall(crow) && flock.SegmentAt(crow.chicken, crow.start).lift <= 0f;
            // A still camera 3 m off the wall on the side asked (+1 outside, -1 inside), 1.5 m along it, 1.2 m up.
            (Vector3 from, Vector3 to) HonestCamera(AmbientAnimalsConfig.WallSpot spot, int side)
            {
                var at = From(spot.wall + (spot.outside - spot.wall).normalized * (3f * side) + spot.along * 1.5f, 1.2f);
                return (at, at);
            }
            // Pins the animal clock at t and lets a frame draw it.
            IEnumerator SeekClock(double t)
            {
                animals.ManualClock = t;
                yield return null;
            }
            // Runs the pinned clock on by seconds over frames rendered frames.
            IEnumerator Settle(double seconds, int frames)
            {
                for (var i = 0; i < frames; i++)
                {
                    animals.ManualClock = (animals.ManualClock ?? animals.Now) + seconds / frames;
                    camera.Render();
                    yield return null;
                }
            }
            // Frames from..to of the animal clock, step apart, named NAME-NNN: the camera at the
            // subject plus offset, or moving from one place to the other, looking at the subject.
            IEnumerator OrbiterClip(string name, double from, double to, double step, Func<Vector3> subject, Vector3 offset,
                Vector3? first, Vector3? last)
            {
                var frame = 0;
                for (var t = from; t <= to; t += step)
                {
                    yield return SeekClock(t);
                    var bird = subject();
                    var share = (float)((t - from) / Math.Max(to - from, 1e-6));
                    camera.transform.position = first.HasValue ? Vector3.Lerp(first.Value, last ?? first.Value, share) : bird + offset;
                    camera.transform.LookAt(bird);
                    save($"{name}-{frame++:000}");
                }
            }
        }

        // Where a chicken is drawn, and a point the given height over the ground.
        Vector3 From(int chicken) => bootstrap.Animals.Chickens[chicken].Root.transform.position;
        Vector3 From(Vector2 flat, float height) => SiteFrame.ToUnity(flat.x, bootstrap.GroundY(flat.x, flat.y) + height, flat.y);
    }
}
