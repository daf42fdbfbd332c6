/*
 * Runs scripted camera captures of the wildlife simulation as coroutines. RunScope finds creatures
 * by sampling their future poses on the wildlife clock, aims the camera with Aim, and writes PNG
 * stills or JPG frame runs. Per-shot screen positions gather in shots until WriteCreatures flushes
 * them to creatures.json. BehaviorScope replays one chosen creature through SetReview in front of
 * the camera, logging its pose, the nearest-creature result and a sampled sky colour for each
 * frame. The small scope classes hold a creature index and view settings and reach shared RunScope
 * state through perch.run, so each aim reads the current wildlife time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
public sealed partial class WindowScreenshot : MonoBehaviour
{
    private sealed partial class RunScope
    {
        public float gameFov;

        public SiteBootstrap bootstrap;
        public Camera camera;
        public Wildlife wildlife;
        public List<CreatureShot> shots;
        public string hourName;
        public string output;
        public float focusX;
        public float focusZ;

        /// One still of the subject, named for the hour, with where the subject fell in the frame.
        internal IEnumerator Shot(string name, Vector3 subject, uint species)
        {
            // Waiting for the end of the frame means rendering has finished before CanvasShot
            // reads the canvas.
            yield return new WaitForEndOfFrame();
            Texture2D shot = CanvasShot();
            // The -h suffix with hourName keeps captures of the same view at different hours
            // apart.
            File.WriteAllBytes(Path.Combine(output, name + "-h" + hourName + ".png"), shot.EncodeToPNG());
            Vector3 screen = camera.WorldToScreenPoint(subject);
            // The capture can be larger than the camera's pixel size, so screen coordinates are
            // scaled into image pixels; Max(1, ...) keeps a zero-width camera from dividing by
            // zero. For example, a 3840-wide shot from a 1920-wide camera gives scale 2.
            float scale = (float)shot.width / Mathf.Max(1, camera.pixelWidth);
            // Screen y counts up from the bottom while image rows count down, so y is flipped
            // against the shot height; a subject behind the camera (screen.z not positive) is
            // recorded as -1, -1.
            shots.Add(new CreatureShot
            {
                name = name + "-h" + hourName,
                hour = hourName,
                species = species,
                fov = camera.fieldOfView,
                distance = Vector3.Distance(camera.transform.position, subject),
                x = screen.z > 0f ? screen.x * scale : -1f,
                y = screen.z > 0f ? shot.height - screen.y * scale : -1f,
            });
            // Texture2D memory is not reclaimed by garbage collection alone, so each capture is
            // destroyed once encoded.
            Destroy(shot);
        }

        /// A run of frames re-aimed before each one, with the subject's screen position per frame.
        internal IEnumerator Motion(string name, int frames, Func<Vector3> subject, Action aim)
        {
            // The frames of a run go into a folder named like a still, with the same -h hour
            // suffix.
            string motion = Path.Combine(output, name + "-h" + hourName);
            Directory.CreateDirectory(motion);
            var times = new StringBuilder("frame,wildlifeSeconds,x,y\n");
            for (int frame = 0; frame < frames; frame++)
            {
                // aim runs before the end-of-frame wait so the camera is moved in the same frame
                // that gets captured.
                aim();
                yield return new WaitForEndOfFrame();
                Texture2D shot = CanvasShot();
                File.WriteAllBytes(Path.Combine(motion, $"frame-{frame:000}.jpg"), shot.EncodeToJPG(92));
                Vector3 screen = camera.WorldToScreenPoint(subject());
                float scale = (float)shot.width / Mathf.Max(1, camera.pixelWidth);
                // Invariant formatting keeps the decimal point a dot whatever the machine's
                // culture.
                times.Append(FormattableString.Invariant($"{frame},{wildlife.Time:0.0000},{screen.x * scale:0.0},{shot.height - screen.y * scale:0.0}\n"));
                Destroy(shot);
                // Yielding null resumes in the next frame's update, so the next aim happens before
                // that frame renders.
                yield return null;
            }
            // The CSV is written only after the last frame, so a run stopped midway leaves images
            // without it.
            File.WriteAllText(Path.Combine(motion, "frames.csv"), times.ToString());
        }

        /// <summary>
        /// Returns Vector3.zero when no pose exists at t, so callers measuring height or distance
        /// get the world origin rather than a failure.
        /// </summary>
        internal Vector3 PoseAt(int index, float t)
        {
            if (!wildlife.TryPose(index, t, out WildlifeFlight.Pose pose)) return Vector3.zero;
            return pose.position;
        }

        /// <summary>
        /// Samples every LoudnessWindow seconds from from to from + seconds inclusive; a missing
        /// pose or any non-resting sample rejects the creature.
        /// </summary>
        internal bool RestsFor(int index, float from, float seconds)
        {
            for (float t = from; t <= from + seconds; t += LoudnessWindow)
            {
                if (!wildlife.TryPose(index, t, out WildlifeFlight.Pose pose) || !pose.resting) return false;
            }
            return true;
        }

        internal Vector3 AwayFromHome(int index, Vector3 at)
        {
            Vector3 away = Vector3.ProjectOnPlane(at - wildlife.HomeOf(index), Vector3.up);
            // 0.0025 is 0.05 squared: within 5 cm of its home horizontally there is no stable
            // direction, so world forward is used. The negated comparison also sends NaN to that
            // fallback.
            if (!(away.sqrMagnitude > 0.0025f)) return Vector3.forward;
            return away.normalized;
        }

        /// <summary>
        /// Places the camera on a sphere of radius distance around the subject, tilting the offset
        /// up from direction by elevation degrees; direction must be a unit horizontal vector for
        /// the distance to hold. For example, elevation 41 at distance 3 puts the camera about 1.97
        /// m above and 2.26 m out.
        /// </summary>
        internal void Aim(Vector3 subject, Vector3 direction, float distance, float elevation, float fov)
        {
            float up = Mathf.Sin(elevation * Mathf.Deg2Rad);
            Vector3 flat = direction * Mathf.Cos(elevation * Mathf.Deg2Rad);
            camera.fieldOfView = fov;
            camera.transform.position = subject + (flat + Vector3.up * up) * distance;
            // LookAt comes after the move so the view points at the subject from the new position.
            camera.transform.LookAt(subject);
        }

        /// Square to the flyer's heading at t, or away from its home when it is not moving.
        internal Vector3 FlightSide(int flyer, float t)
        {
            // Heading is the horizontal change across one LoudnessWindow either side of t. Below 1
            // mm of movement (1e-06 is 0.001 squared), the direction away from home is used
            // instead.
            Vector3 heading = Vector3.ProjectOnPlane(PoseAt(flyer, t + LoudnessWindow) - PoseAt(flyer, t - LoudnessWindow), Vector3.up);
            if (!(heading.sqrMagnitude > 1e-06f)) return AwayFromHome(flyer, PoseAt(flyer, t));
            // Crossing up with the heading gives a horizontal vector at right angles to it, so the
            // camera sees the flyer side-on.
            return Vector3.Cross(Vector3.up, heading.normalized);
        }

        /// A site-frame point at height metres over the ground.
        internal Vector3 SitePoint(float x, float z, float height) => SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + height, z);

        internal float HeightAboveGround(Vector3 p)
        {
            // Ground height is looked up in site coordinates, so the Unity position is converted
            // first.
            var (x, z) = SiteFrame.FromUnity(p);
            return p.y - bootstrap.GroundY(x, z);
        }

        /// <summary>
        /// Walks the near creatures in NearIndex order. It returns the first of the wanted kind
        /// that is no more than below above ground now and keeps resting for hold seconds starting
        /// 0.1 s ahead, or -1 when none qualifies.
        /// </summary>
        internal int FindResting(bool bird, float hold, float below = float.MaxValue)
        {
            for (int n = 0; n < wildlife.NearCount; n++)
            {
                int index = wildlife.NearIndex(n);
                if (WildlifeFlight.IsBird(wildlife.SpeciesOf(index)) == bird
                    && HeightAboveGround(PoseAt(index, wildlife.Time)) <= below
                    && RestsFor(index, wildlife.Time + 0.1f, hold))
                {
                    return index;
                }
            }
            return -1;
        }

        /// The earliest near creature that goes from resting to flying, with the moment it lifts and the moment it is clear.
        internal (int index, float start, float end) FindTakeoff(bool bird, float earliest, float below = float.MaxValue)
        {
            (int index, float start, float end) best = (-1, float.MaxValue, 0f);
            // best.start begins at float.MaxValue so any takeoff found replaces it, and index -1
            // means none was found.
            for (int n = 0; n < wildlife.NearCount; n++)
            {
                int index = wildlife.NearIndex(n);
                if (WildlifeFlight.IsBird(wildlife.SpeciesOf(index)) != bird) continue;
                // The scan stops 25 s ahead or at the best start so far, so a later creature wins
                // only with an earlier takeoff.
                for (float t = wildlife.Time + earliest; t < wildlife.Time + 25f && t < best.start; t += LoudnessWindow)
                {
                    // A takeoff is a resting pose followed one LoudnessWindow later by a
                    // non-resting one; steps with a missing pose are skipped.
                    if (!wildlife.TryPose(index, t, out WildlifeFlight.Pose now) || !now.resting
                        || !wildlife.TryPose(index, t + LoudnessWindow, out WildlifeFlight.Pose next) || next.resting)
                    {
                        continue;
                    }
                    float clear = t + LoudnessWindow;
                    // clear advances while the creature keeps flying, up to PadClearance after the
                    // lift, and stops early if it rests again or no pose exists.
                    while (clear < t + PadClearance && wildlife.TryPose(index, clear, out WildlifeFlight.Pose flying) && !flying.resting)
                    {
                        clear += LoudnessWindow;
                    }
                    // Height is tested at the midpoint between lift and clear, so a takeoff that
                    // climbs above below there is dropped.
                    if (HeightAboveGround(PoseAt(index, (t + clear) * 0.5f)) <= below)
                    {
                        best = (index, t, clear);
                    }
                    // Only the first takeoff of each creature is considered, whether or not it
                    // passed the height test.
                    break;
                }
            }
            return best;
        }

        /// Waits for the wildlife clock, bounded in real time so a stalled clock cannot hang a capture.
        internal IEnumerator WaitUntil(float wildlifeTime, Action each)
        {
            // The wait is capped at 40 s of real time; when the cap ends it, the coroutine returns
            // without reaching wildlifeTime and the caller carries on.
            float limit = Time.realtimeSinceStartup + 40f;
            while (wildlife.Time < wildlifeTime && Time.realtimeSinceStartup < limit)
            {
                // each runs once per waited frame, for example to keep the camera re-aimed.
                each?.Invoke();
                yield return null;
            }
        }

        internal void WriteCreatures()
        {
            var json = new StringBuilder("[\n");
            for (int n = 0; n < shots.Count; n++)
            {
                CreatureShot shot = shots[n];
                // uint.MaxValue marks a shot with no species and is written as -1; widening to
                // long keeps every other uint exact.
                long species = shot.species == uint.MaxValue ? -1L : shot.species;
                // Names go in without JSON escaping, so they must not contain quotes or
                // backslashes; the last entry omits its comma to keep the array valid.
                json.Append(FormattableString.Invariant($"  {{\"name\": \"{shot.name}\", \"species\": {species}, \"distance\": {shot.distance:0.00}, \"fov\": {shot.fov:0.0}, \"x\": {shot.x:0.0}, \"y\": {shot.y:0.0}}}{(n + 1 < shots.Count ? "," : "")}\n"));
            }
            File.WriteAllText(Path.Combine(output, "creatures.json"), json.Append("]\n").ToString());
        }

        /// The home plant with the most low, roosting butterflies nearest the focus, photographed at several distances.
        internal IEnumerator Roost()
        {
            // Lets 30 s of wildlife time pass first, within WaitUntil's real-time cap.
            yield return WaitUntil(wildlife.Time + 30f, null);
            Vector3 focus = SitePoint(focusX, focusZ, 0f);

            // Groups non-bird creatures by exact home position, so only identical Vector3 homes
            // share a group.
            var homes = new Dictionary<Vector3, List<int>>();
            for (int i = 0; i < wildlife.CreatureCount; i++)
            {
                if (WildlifeFlight.IsBird(wildlife.SpeciesOf(i))) continue;
                Vector3 home = wildlife.HomeOf(i);
                if (!homes.TryGetValue(home, out List<int> list))
                {
                    homes[home] = list = new List<int>();
                }
                list.Add(i);
            }

            // A home qualifies only with at least two creatures that all rest for the next 3 s at
            // most 1 m above ground; the largest group wins, and ties go to the one horizontally
            // nearest the focus.
            KeyValuePair<Vector3, List<int>> roost = homes
                .Where(h => h.Value.Count >= 2 && h.Value.All(i =>
                    RestsFor(i, wildlife.Time, 3f) && HeightAboveGround(PoseAt(i, wildlife.Time)) <= 1f))
                .OrderByDescending(h => h.Value.Count)
                .ThenBy(h => FlatDistance(h.Key, focus))
                .FirstOrDefault();
            // FirstOrDefault on an empty sequence yields a pair with a null list, which is how no
            // match is detected.
            if (roost.Value == null)
            {
                Debug.Log($"Window creatures: no low home plant with two roosting butterflies ({homes.Count} homes).");
                yield break;
            }

            List<int> group = roost.Value;
            // The subject is the member with the most group mates within 15 cm of it.
            int subject = group
                .OrderByDescending(i => group.Count(j => j != i &&
                    Vector3.Distance(PoseAt(i, wildlife.Time), PoseAt(j, wildlife.Time)) < 0.15f))
                .First();
            Vector3 at = PoseAt(subject, wildlife.Time);

            var (x, z) = SiteFrame.FromUnity(roost.Key);
            var line = new StringBuilder();
            foreach (int i in group)
            {
                Vector3 p = PoseAt(i, wildlife.Time);
                // Every qualifying group has at least two members, so Min never gets an empty
                // sequence.
                float nearest = group.Where(j => j != i).Min(j => Vector3.Distance(p, PoseAt(j, wildlife.Time)));
                // The return value is ignored, so a missing pose logs default values.
                wildlife.TryPose(i, wildlife.Time, out WildlifeFlight.Pose pose);
                line.Append(FormattableString.Invariant($" species {wildlife.SpeciesOf(i)} resting {pose.resting} wing {pose.wing:0.00} nearest {nearest * SearchRadius:0.0} cm;"));
            }
            Debug.Log(FormattableString.Invariant($"Window creatures: roost of the plant at ({x:0.00}, {z:0.00}), {group.Count} butterflies:{line}"));

            // The camera looks from the side of the plant the subject sits on, falling back to
            // world forward within 5 cm of the home, as in AwayFromHome.
            Vector3 side = Vector3.ProjectOnPlane(at - roost.Key, Vector3.up);
            side = side.sqrMagnitude > 0.0025f ? side.normalized : Vector3.forward;

            var views = new (string name, float distance, float elevation)[]
            {
                ("roost-3m-41", 3f, 41f),
                ("roost-3m-eye", 3f, 5f),
                ("roost-1m-41", 1f, 41f),
                ("roost-0.5m-41", 0.5f, 41f),
            };
            foreach (var (name, distance, elevation) in views)
            {
                Aim(at, side, distance, elevation, gameFov);
                // StepsBefore frames pass after each aim before the shot is taken.
                for (int step = 0; step < StepsBefore; step++) yield return null;
                // Each shot runs as a nested coroutine, so the views are captured one after
                // another in the listed order.
                yield return Shot(name, at, wildlife.SpeciesOf(subject));
            }
        }
    }

    /// <summary>
    /// Holds the index of a chosen perched creature and the run it belongs to; PerchedAt reads its
    /// pose at the current wildlife time.
    /// </summary>
    private sealed class PerchScope
    {
        public int perched;
        public RunScope run;

        internal Vector3 PerchedAt() => run.PoseAt(perched, run.wildlife.Time);
    }

    /// <summary>
    /// View settings for one flyer; the fields are read on every aim, so changing side, distance or
    /// elevation between calls changes the next frame.
    /// </summary>
    private sealed class FlyerScope
    {
        public float distance;
        public float elevation;
        public int flyer;
        public Vector3 side;
        public PerchScope perch;

        internal Vector3 SideAt(float t) => perch.run.FlightSide(flyer, t);

        /// <summary>
        /// The camera follows the flyer's current position while keeping the stored side as a fixed
        /// bearing.
        /// </summary>
        internal void AimBefore() =>
            perch.run.Aim(perch.run.PoseAt(flyer, perch.run.wildlife.Time), side, distance, elevation, perch.run.gameFov);

        internal void AimAfter() =>
            perch.run.Aim(perch.run.PoseAt(flyer, perch.run.wildlife.Time), side, distance, elevation, perch.run.gameFov);
    }

    /// <summary>
    /// Ties a second creature index, again, to a flyer view; off2 is the time TurnScope passes to
    /// SideAt.
    /// </summary>
    private sealed class AgainScope
    {
        public float off2;
        public int again;
        public FlyerScope view;

        internal Vector3 AgainAt() => view.perch.run.PoseAt(again, view.perch.run.wildlife.Time);
    }

    private sealed class TurnScope
    {
        public Vector3 side2;
        public AgainScope turn;

        /// <summary>
        /// side2 comes from the heading of view.flyer, not again, at off2 + OwlLean. It is kept in
        /// the field so AimHeld reuses that bearing; both methods aim from 2.5 m at 8 degrees
        /// elevation.
        /// </summary>
        internal void AimTurning()
        {
            RunScope run = turn.view.perch.run;
            side2 = turn.view.SideAt(turn.off2 + OwlLean);
            run.Aim(run.PoseAt(turn.again, run.wildlife.Time), side2, 2.5f, 8f, run.gameFov);
        }

        internal void AimHeld()
        {
            RunScope run = turn.view.perch.run;
            run.Aim(run.PoseAt(turn.again, run.wildlife.Time), side2, 2.5f, 8f, run.gameFov);
        }
    }

    /// <summary>
    /// Aims the same way as FlyerScope, and FlyerAt gives a subject position that can be read fresh
    /// on each frame.
    /// </summary>
    private sealed class FlyerViewScope
    {
        public float distance;
        public float elevation;
        public int flyer;
        public Vector3 side;
        public PerchScope perch;

        internal void AimBefore() =>
            perch.run.Aim(perch.run.PoseAt(flyer, perch.run.wildlife.Time), side, distance, elevation, perch.run.gameFov);

        internal void AimDuring() =>
            perch.run.Aim(perch.run.PoseAt(flyer, perch.run.wildlife.Time), side, distance, elevation, perch.run.gameFov);

        internal Vector3 FlyerAt() => perch.run.PoseAt(flyer, perch.run.wildlife.Time);

        internal void AimAfter() =>
            perch.run.Aim(perch.run.PoseAt(flyer, perch.run.wildlife.Time), side, distance, elevation, perch.run.gameFov);
    }

    private sealed class BehaviorScope
    {
        /// <summary>
        /// A null onlyList admits every species; otherwise the species must appear in it as
        /// invariant decimal text.
        /// </summary>
        public string[] onlyList;
        public Wildlife wildlife;
        public string folder;
        public Vector3 at;
        public Camera camera;

        internal bool Wanted(int species) =>
            onlyList == null || Array.IndexOf(onlyList, species.ToString(CultureInfo.InvariantCulture)) >= 0;

        /// <summary>
        /// Unlike RestsFor, the window starts now and is half-open (t &lt; now + seconds); it
        /// returns the first near creature of the kind resting throughout, or -1.
        /// </summary>
        internal int RestingFor(bool bird, float seconds)
        {
            for (int n = 0; n < wildlife.NearCount; n++)
            {
                int index = wildlife.NearIndex(n);
                if (WildlifeFlight.IsBird(wildlife.SpeciesOf(index)) != bird) continue;
                bool still = true;
                for (float t = wildlife.Time; t < wildlife.Time + seconds && still; t += LoudnessWindow)
                {
                    still = wildlife.TryPose(index, t, out WildlifeFlight.Pose pose) && pose.resting;
                }
                if (still) return index;
            }
            return -1;
        }

        /// <summary>
        /// Finds the first near creature of the kind that changes from resting to flying between
        /// 0.5 and 20 s ahead. start is set 0.3 s earlier so a sequence begins while it still
        /// rests, and stays 0 when -1 is returned.
        /// </summary>
        internal int TakingOff(bool bird, out float start)
        {
            start = 0f;
            for (int n = 0; n < wildlife.NearCount; n++)
            {
                int index = wildlife.NearIndex(n);
                if (WildlifeFlight.IsBird(wildlife.SpeciesOf(index)) != bird) continue;
                for (float t = wildlife.Time + 0.5f; t < wildlife.Time + 20f; t += LoudnessWindow)
                {
                    if (wildlife.TryPose(index, t, out WildlifeFlight.Pose now) && now.resting
                        && wildlife.TryPose(index, t + LoudnessWindow, out WildlifeFlight.Pose next) && !next.resting)
                    {
                        start = t - 0.3f;
                        return index;
                    }
                }
            }
            return -1;
        }

        /// One creature replayed alone in front of the camera, every other frame saved, with its pose and the sky behind it logged.
        internal IEnumerator Sequence(string name, int index, float seconds, float distance, bool center)
        {
            // A negative index from the finders is logged and the sequence is skipped.
            if (index < 0)
            {
                Debug.Log("Window creatures: no creature for behavior-" + name + ".");
                yield break;
            }
            string motion = Path.Combine(folder, "behavior-" + name);
            Directory.CreateDirectory(motion);
            uint species = wildlife.SpeciesOf(index);
            // first is the starting pose, and later offsets are measured from it so the movement
            // is replayed around a fixed spot.
            wildlife.TryPose(index, wildlife.Time, out WildlifeFlight.Pose first);
            var log = new StringBuilder("frame,seconds,resting,wing,flap,look,nod,crouch,tail,x,y,z,nearestIndex,nearestDistance,nearestNear,skyR,skyG,skyB\n");
            float end = wildlife.Time + seconds;
            // The loop runs on wildlife time rather than a frame count, so the number of frames
            // depends on how fast that clock advances.
            for (int frame = 0; wildlife.Time < end; frame++)
            {
                wildlife.TryPose(index, wildlife.Time, out WildlifeFlight.Pose pose);
                // The frame delta passed to ToNear is clamped between 1/120 and 1/30 s.
                Wildlife.NearCreature near = Wildlife.ToNear(in pose, species, Mathf.Clamp(Time.smoothDeltaTime, 1f / 120f, 1f / 30f));
                Vector3 offset = center ? Vector3.zero : pose.position - first.position;
                // The creature is placed distance ahead of at along world forward plus its own
                // movement, or none when center is set; resting birds are lowered 3 cm.
                near.position = at + Vector3.forward * distance + offset
                    - (WildlifeFlight.IsBird(species) && pose.resting ? Vector3.up * 0.03f : Vector3.zero);
                // Only this one creature is handed to SetReview each frame.
                wildlife.SetReview(new[] { near });
                var (nearestIndex, nearestDistance, nearestNear) = wildlife.Nearest(camera.transform.position);
                log.Append(FormattableString.Invariant($"{frame},{wildlife.Time:0.000},{(pose.resting ? 1 : 0)},{pose.wing:0.00},{pose.flap:0.00},{pose.look:0.00},{pose.nod:0.00},{pose.crouch:0.00},{pose.tail:0.00},{offset.x:0.000},{offset.y:0.000},{offset.z:0.000},{nearestIndex},{nearestDistance:0.000},{(nearestNear ? 1 : 0)}"));
                yield return null;
                // Odd frames are not captured but get three empty sky columns, so every CSV row
                // has the same column count.
                if (frame % 2 != 0)
                {
                    log.Append(",,,\n");
                }
                else
                {
                    yield return new WaitForEndOfFrame();
                    Texture2D shot = CanvasShot();
                    // GetPixel counts y from the bottom, so the sky is read at the horizontal
                    // centre, StepsBefore pixels below the top row.
                    Color sky = shot.GetPixel(shot.width / 2, shot.height - StepsBefore);
                    log.Append(FormattableString.Invariant($",{sky.r:0.000},{sky.g:0.000},{sky.b:0.000}\n"));
                    // The saved image is a centred square three quarters of the shot height; for
                    // example, a 1920 by 1080 shot gives an 810-pixel square starting at (555,
                    // 135).
                    int size = shot.height * 3 / 4;
                    var crop = new Texture2D(size, size, TextureFormat.RGB24, false);
                    crop.SetPixels(shot.GetPixels((shot.width - size) / 2, (shot.height - size) / 2, size, size));
                    crop.Apply();
                    File.WriteAllBytes(Path.Combine(motion, $"frame-{frame:000}.jpg"), crop.EncodeToJPG(90));
                    Destroy(crop);
                    Destroy(shot);
                }
            }
            // The CSV is written only once the sequence's wildlife time has elapsed.
            File.WriteAllText(Path.Combine(motion, "poses.csv"), log.ToString());
        }

        /// <summary>
        /// Returns the first near creature of exactly this species whose stride exceeds 0.5 between
        /// 0.2 and 15 s ahead, sampled every 0.1 s, with start at that moment; otherwise -1 with
        /// start 0.
        /// </summary>
        internal int Striding(uint species, out float start)
        {
            start = 0f;
            for (int n = 0; n < wildlife.NearCount; n++)
            {
                int index = wildlife.NearIndex(n);
                if (wildlife.SpeciesOf(index) != species) continue;
                for (float t = wildlife.Time + 0.2f; t < wildlife.Time + 15f; t += 0.1f)
                {
                    if (wildlife.TryPose(index, t, out WildlifeFlight.Pose pose) && pose.stride > 0.5f)
                    {
                        start = t;
                        return index;
                    }
                }
            }
            return -1;
        }
    }

    private sealed class PostScope
    {
        public Vector3 post;

        /// <summary>
        /// Gives a flat ground height 1.7 m below the post for any x and z.
        /// </summary>
        internal float GroundBelowPost(float x, float z) => post.y - 1.7f;
    }

    /// <summary>
    /// Writes a full PNG named only by name, without the hour suffix RunScope adds.
    /// </summary>
    private sealed class CreditsScope
    {
        public string output;

        internal IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            Texture2D shot = CanvasShot();
            File.WriteAllBytes(Path.Combine(output, name + ".png"), shot.EncodeToPNG());
            Destroy(shot);
            Debug.Log("Window capture: credits/" + name + ".png");
        }
    }

    private sealed partial class PlacementScope
    {
        public SiteData site;
        public SiteBootstrap bootstrap;
        public List<(string, Vector2)> placed;
        public SiteCameraController camera;
        public string output;
        public Vector3 frameAt;
        public LivingWorld living;
        public AmbientScene scene;

        /// <summary>
        /// A linear scan of all cells by squared distance; First throws when the site has no cells.
        /// </summary>
        internal SiteData.Cell NearestCell(Vector2 at) =>
            site.CellsByIndex.Values.OrderBy(c => (new Vector2(c.x, c.z) - at).sqrMagnitude).First();

        /// Plantable ground outside any pasture, with nothing blocking it within 3 m.
        internal bool IsFree(Vector2 at)
        {
            SiteData.Cell cell = NearestCell(at);
            if (!cell.plantable || cell.pasture != null) return false;
            // Probes rings every 0.5 m out to 3 m, 12 points each, spaced 0.5236 rad (30 degrees)
            // apart; at radius 0 all 12 probe the centre itself.
            for (float radius = 0f; radius <= 3f; radius += 0.5f)
            {
                for (int step = 0; step < 12; step++)
                {
                    if (bootstrap.Animals.IsBlocked(at + new Vector2(Mathf.Cos(step * 0.5236f), Mathf.Sin(step * 0.5236f)) * radius))
                        return false;
                }
            }
            return true;
        }
    }
}
}
